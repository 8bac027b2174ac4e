// Stand-in for BepInEx's ConfigFile (only the members the plugins use): settings read from and written to a .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // The values saved in the file, by section and key, that Bind takes over the defaults.
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            string section = "";
            foreach (string line in File.Exists(configPath) ? File.ReadAllLines(configPath) : new string[0])
            {
                string l = line.Trim();
                int eq = l.IndexOf('=');
                if (l.StartsWith("[") && l.EndsWith("]"))
                {
                    section = l.Substring(1, l.Length - 2);
                }
                else if (!l.StartsWith("#") && eq > 0)
                {
                    saved[section + "\n" + l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// The entry for section/key: the one bound before, else a new one holding the (clamped) value saved in the
        /// file, or the default when the file has none or one that does not read as T. Saves the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase old = entries.Find(e => e.Section == section && e.Key == key);
            if (old != null)
            {
                return (ConfigEntry<T>)old;
            }
            T value = defaultValue;
            if (saved.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    value = (T)Parse(text, typeof(T));
                }
                catch (Exception)
                {
                    // As in BepInEx, a value that does not read as T leaves the default.
                }
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, value, configDescription);
            entries.Add(entry);
            Save();
            return entry;
        }

        // The text that Save writes, read back: "LeftShift + E" for a shortcut, else the invariant form.
        private static object Parse(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut))
            {
                KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
                return new KeyboardShortcut(keys.Last(), keys.Take(keys.Length - 1).ToArray());
            }
            return type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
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
