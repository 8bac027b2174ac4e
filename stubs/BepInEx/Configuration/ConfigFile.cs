// Stand-in for BepInEx's ConfigFile (only the members the plugins use): settings kept in memory and written to a .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// The entry for section/key: the one bound before, else a new one holding the (clamped) default. Saves the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase old = entries.Find(e => e.Section == section && e.Key == key);
            if (old != null)
            {
                return (ConfigEntry<T>)old;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes every entry, grouped by section, with its description and acceptable values.
        /// </summary>
        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in section)
                {
                    sb.Append("## ").AppendLine(e.Description.Description.Replace("\n", "\n## "));
                    sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                    if (e.Description.AcceptableValues != null)
                    {
                        sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    }
                    string value = e.BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture);
                    sb.Append(e.Key).Append(" = ").AppendLine(value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
