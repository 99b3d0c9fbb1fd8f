// Stand-in for BepInEx's configuration file: binds entries and reads and writes them as a .cfg text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are not checked here, whereas BepInEx's ConfigDefinition throws an
        /// ArgumentException for names holding characters such as '=', brackets or line breaks, or
        /// with surrounding spaces.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>
        /// Values read from the file that no entry is bound to yet; a later Bind takes its value
        /// from here, and Save writes them back unchanged.
        /// </summary>
        private readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        /// <summary>
        /// When set, every Bind and every changed value saves the file.
        /// </summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// Any T is accepted here, whereas BepInEx's Bind throws an ArgumentException when
        /// TomlTypeConverter has no converter for T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? ConfigDescription.Empty);
            entries[definition] = entry;
            if (orphaned.Remove(definition, out string text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public bool Remove(ConfigDefinition key) => entries.Remove(key);

        /// <summary>
        /// Reads "[Section]" headers and "Key = value" lines; "#" lines are comments. Bound entries
        /// take their values, the rest are kept as orphaned.
        /// </summary>
        public void Reload()
        {
            orphaned.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                orphaned[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
            foreach (ConfigEntryBase entry in entries.Values)
                if (orphaned.Remove(entry.Definition, out string text)) entry.SetSerializedValue(text);
        }

        /// <summary>
        /// Each entry gets only its description, range and value lines here, whereas BepInEx also
        /// writes a file header and "# Setting type" and "# Default value" lines for every entry.
        /// </summary>
        public void Save()
        {
            List<string> lines = new List<string>();
            foreach (string section in entries.Keys.Concat(orphaned.Keys).Select(key => key.Section).Distinct().OrderBy(name => name, StringComparer.Ordinal))
            {
                lines.Add("[" + section + "]");
                foreach (ConfigEntryBase entry in entries.Values.Where(entry => entry.Definition.Section == section))
                {
                    lines.Add("");
                    if (!string.IsNullOrEmpty(entry.Description.Description)) lines.Add("## " + entry.Description.Description.Replace("\n", "\n## "));
                    if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                    lines.Add(entry.Definition.Key + " = " + entry.GetSerializedValue());
                }
                foreach (KeyValuePair<ConfigDefinition, string> pair in orphaned.Where(pair => pair.Key.Section == section))
                {
                    lines.Add("");
                    lines.Add(pair.Key.Key + " = " + pair.Value);
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
