// Stand-in for BepInEx's ConfigFile (a real .cfg reader/writer; not BepInEx's code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file of "[Section]" blocks holding "Key = value" lines. Values the user edited in the
    /// file win over the defaults; every Bind and every changed value rewrites the whole file.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries =
            new Dictionary<(string, string), ConfigEntryBase>();
        // Kept in bind order so the written file lists a section's entries as the plug-in declares them.
        private readonly List<ConfigEntryBase> _order = new List<ConfigEntryBase>();
        // Lines read from the file that no Bind has claimed yet; written back so other settings survive.
        private readonly Dictionary<(string Section, string Key), string> _orphans =
            new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>As in BepInEx: on by default, so each Bind or value change saves the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var id = (section, key);
            if (_entries.TryGetValue(id, out var existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new ArgumentException($"[{section}] {key} is already bound as {existing.SettingType.Name}.");
            }

            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue,
                configDescription ?? new ConfigDescription(""));
            _entries[id] = entry;
            _order.Add(entry);
            // The orphan is dropped first, so the save a changed value triggers does not list the key twice.
            if (_orphans.TryGetValue(id, out string text))
            {
                _orphans.Remove(id);
                entry.SetSerializedValue(text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: bound entries take the file's values, the rest are kept as orphans.</summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                string[] split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2) continue;
                var id = (section, split[0].Trim());
                string value = split[1].Trim();
                if (_entries.TryGetValue(id, out var entry)) entry.SetSerializedValue(value);
                else _orphans[id] = value;
            }
        }

        /// <summary>Writes every section in alphabetical order, each entry with its description block.</summary>
        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var lines = _order.Select(e => (e.Definition.Section, e.Definition.Key, Entry: e, Value: e.GetSerializedValue()))
                .Concat(_orphans.Select(o => (o.Key.Section, o.Key.Key, Entry: (ConfigEntryBase)null, Value: o.Value)));

            var sb = new StringBuilder();
            foreach (var group in lines.GroupBy(l => l.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"[{group.Key}]");
                foreach (var l in group)
                {
                    sb.AppendLine();
                    l.Entry?.WriteDescription(sb);
                    sb.AppendLine($"{l.Key} = {l.Value}");
                }
                sb.AppendLine();
            }
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }
    }
}
