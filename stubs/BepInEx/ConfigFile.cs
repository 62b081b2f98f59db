// Stand-in for BepInEx (not the real loader): a config file of [Section] and "Key = Value" lines. Bind
// reads the value the file holds, or writes the default there, so a user changes a setting by editing
// the file before the game starts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key a second time adds a second entry here, so Save
            // writes that key twice; BepInEx instead hands back the entry it already holds.
            var entry = new ConfigEntry<T>(section, key, description, defaultValue);
            if (_values.TryGetValue(section + "." + key, out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase e in _entries)
            {
                if (e.Section != section)
                {
                    section = e.Section;
                    sb.Append('[').Append(section).Append("]\n\n");
                }
                // Only the description line is written here, while BepInEx also writes the
                // setting's type and default value as comment lines above each key.
                sb.Append("## ").Append(e.Description).Append('\n');
                sb.Append(e.Key).Append(" = ").Append(e.ValueText).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string ValueText { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, string description, T value)
        {
            Section = section;
            Key = key;
            Description = description;
            Value = value;
        }

        public T Value { get; set; }

        internal override string ValueText => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }
}
