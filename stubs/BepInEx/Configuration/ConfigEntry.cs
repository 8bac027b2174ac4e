// Stand-in for BepInEx's ConfigEntry<T>: a setting's value; setting it clamps it, saves the file and raises SettingChanged.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, typeof(T), description)
        {
            typedValue = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return typedValue; }
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value))
                {
                    return;
                }
                typedValue = value;
                // Always saves here, whereas BepInEx saves only when the file's SaveOnConfigSet is
                // on and also raises the ConfigFile's own SettingChanged, which this stub never
                // does.
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        private T Clamp(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }
}
