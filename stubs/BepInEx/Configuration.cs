// Stand-in for BepInEx.Configuration (plain C#): a .cfg file of [Section] and Key = Value lines whose
// entries are read when bound and written back when bound or changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        public T DefaultValue { get; }

        public T Value
        {
            get => value;
            set { this.value = value; file.Save(); }
        }

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description, string stored)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
            // A stored text that cannot be parsed gives default(T) here. BepInEx instead logs a
            // warning and keeps the entry's default value.
            value = stored == null ? defaultValue : Parse(stored);
        }

        public override string Serialized => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

        static T Parse(string text)
        {
            try
            {
                return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidCastException)
            {
                return default;
            }
        }
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains('='))
                    {
                        int split = line.IndexOf('=');
                        stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                    }
                }
            }
            // Save writes only bound entries, so keys read from the file but not yet bound are
            // dropped from it. BepInEx also writes such orphaned entries back.
            if (saveOnInit) Save();
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here. BepInEx returns the
        /// entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            stored.TryGetValue((section, key), out string text);
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description, text);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            if (!SaveOnConfigSet) return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                writer.WriteLine("[" + group.Key + "]");
                writer.WriteLine();
                foreach (ConfigEntryBase entry in group)
                {
                    writer.WriteLine("## " + entry.Description);
                    writer.WriteLine(entry.Key + " = " + entry.Serialized);
                    writer.WriteLine();
                }
            }
        }
    }
}
