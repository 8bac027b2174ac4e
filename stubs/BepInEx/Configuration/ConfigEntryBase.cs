// Stand-in for BepInEx's ConfigEntryBase (only the members the plugins use): one bound setting of a config file.
using System;

namespace BepInEx.Configuration
{
    public abstract partial class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            SettingType = settingType;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }

        internal string Section { get; }

        internal string Key { get; }

        public Type SettingType { get; }

        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }
    }
}
