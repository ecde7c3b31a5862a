// Stand-in for BepInEx.Configuration: a .cfg file of [Section] and "key = value" lines, saved on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; set; }

        internal static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            this.file = file;
            Section = section; Key = key; Description = description; DefaultValue = defaultValue;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            // Every set saves the whole file, even when the value is unchanged, and no
            // SettingChanged event is raised; BepInEx skips unchanged values and raises
            // SettingChanged.
            set { this.value = value; file.Save(); }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal void Load(string text)
        {
            try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { value = (T)DefaultValue; }
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (stored.TryGetValue((section, key), out var text)) entry.Load(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            // Only bound entries are written, so keys that were read from the file but never bound
            // are lost on the first save; BepInEx keeps such orphaned entries.
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").AppendLine(e.Description.Replace("\n", "\n## "));
                    sb.Append("# Default value: ").AppendLine(ConfigEntryBase.Text(e.DefaultValue));
                    sb.Append(e.Key).Append(" = ").AppendLine(ConfigEntryBase.Text(e.BoxedValue)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
