// Stand-in for the loader's settings file (BepInEx.Configuration): entries bound by section and key, kept in a plain ini file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        string Description { get; }
        string Text { get; set; }
        string DefaultText { get; }
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        private readonly T defaultValue;
        private readonly string section, key, description;
        /// <summary>
        /// Value is a plain property in this stub, so setting it neither raises SettingChanged nor
        /// saves the file, unlike the library, which does both when the file's SaveOnConfigSet is
        /// on.
        /// </summary>
        public T Value { get; set; }
        string IConfigEntry.Section => section;
        string IConfigEntry.Key => key;
        string IConfigEntry.Description => description;

        internal ConfigEntry(string section, string key, T defaultValue, string description)
        {
            this.section = section;
            this.key = key;
            this.description = description;
            Value = this.defaultValue = defaultValue;
        }

        string IConfigEntry.DefaultText => Write(defaultValue);

        // A text that does not read as T leaves the value as it is.
        string IConfigEntry.Text
        {
            get => Write(Value);
            set
            {
                // Unlike the library, this stub logs no warning when it drops a text it cannot
                // read.
                try { Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value, true) : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException) { }
            }
        }

        private static string Write(T value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly List<IConfigEntry> entries = new();
        // Every value of the file by section and key, kept even when nothing binds it.
        private readonly Dictionary<(string Section, string Key), string> values = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (File.Exists(path))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                    else if (line.IndexOf('=') is var at and > 0) values[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // This stub adds a second entry when a key is already bound with another type, where
            // the library throws an ArgumentException.
            if (entries.Find(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (values.TryGetValue((section, key), out string text)) ((IConfigEntry)entry).Text = text;
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            foreach (IConfigEntry entry in entries) values[(entry.Section, entry.Key)] = entry.Text;
            var text = new StringBuilder();
            foreach (var section in values.GroupBy(pair => pair.Key.Section))
            {
                text.Append(text.Length == 0 ? "" : "\n").Append('[').Append(section.Key).Append("]\n");
                foreach (var ((_, key), value) in section)
                {
                    if (entries.Find(e => e.Section == section.Key && e.Key == key) is { } entry)
                        text.Append("\n## ").Append(entry.Description).Append("\n# Default value: ").Append(entry.DefaultText).Append('\n');
                    text.Append(key).Append(" = ").Append(value).Append('\n');
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}
