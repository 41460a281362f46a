// Stand-in for BepInEx.Configuration.ConfigFile: a real .cfg file of [Section] blocks and
// "Key = Value" lines. Values already in the file are read when an entry is bound; the file is
// then written back with every bound entry (description, type, default and value) and keeps the
// lines that nothing bound.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string section, string key), string> _read = new Dictionary<(string, string), string>();
        private readonly List<IConfigLine> _entries = new List<IConfigLine>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            IConfigLine bound = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries.Add(entry);
            if (_read.TryGetValue((section, key), out string text)) entry.SetSerialized(text);
            Save();
            return entry;
        }

        /// <summary>Writes every bound entry, and the values read that nothing bound, section by section.</summary>
        internal void Save()
        {
            var sections = _entries.Select(e => e.Section).Concat(_read.Keys.Select(k => k.section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            // Unlike BepInEx, whose saved file opens with comment lines naming the owning plugin
            // and its GUID, this stub writes no header, so the file begins at the first section.
            var b = new StringBuilder();
            foreach (string section in sections)
            {
                b.Append('[').Append(section).Append("]\n\n");
                foreach (IConfigLine e in _entries.Where(e => e.Section == section))
                {
                    if (e.Description.Length > 0) b.Append("## ").Append(e.Description.Replace("\n", "\n## ")).Append('\n');
                    b.Append("# Setting type: ").Append(e.TypeName).Append('\n');
                    b.Append("# Default value: ").Append(e.DefaultText).Append('\n');
                    if (e.Acceptable != null) b.Append("# ").Append(e.Acceptable).Append('\n');
                    b.Append(e.Key).Append(" = ").Append(e.ValueText).Append("\n\n");
                }
                foreach (var read in _read.Where(r => r.Key.section == section && !_entries.Any(e => e.Section == section && e.Key == r.Key.key)))
                    b.Append(read.Key.key).Append(" = ").Append(read.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, b.ToString());
        }
    }

    /// <summary>What the file writer needs from an entry of any type.</summary>
    internal interface IConfigLine
    {
        string Section { get; }
        string Key { get; }
        string Description { get; }
        string TypeName { get; }
        string DefaultText { get; }
        string ValueText { get; }
        string Acceptable { get; }
    }
}
