// Stand-in for the BepInEx plug-in loader: plug-in config files. A ConfigFile keeps typed entries
// bound by section and key, reads saved values back from its .cfg file and rewrites the file after
// each Bind and each change of a value, with the invariant culture. Entries found in the file but
// not (yet) bound are kept and written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = Check(section);
            Key = Check(key);
        }

        private static string Check(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0 || s.StartsWith("#") || s.IndexOfAny(new[] { '=', '\n', '\r', '[', ']' }) >= 0)
                throw new ArgumentException("Section or key '" + s + "' is empty or holds a character the file can't keep");
            return s;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = def;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? "";
        }

        public string GetSerializedValue() => ConfigFile.ToText(BoxedValue, SettingType);

        /// <summary>Sets the value from file text; text that doesn't parse changes nothing and gives false.</summary>
        public bool SetSerializedValue(string text)
        {
            if (!ConfigFile.TryParse(text, SettingType, out object value)) return false;
            BoxedValue = value;
            return true;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, string description)
            : base(file, def, typeof(T), defaultValue, description) => m_value = defaultValue;

        /// <summary>Setting a different value saves the file.</summary>
        public T Value
        {
            get => m_value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                // In this stub a new value raises no SettingChanged event and no acceptable-values
                // check is applied, unlike BepInEx's ConfigEntry.
                m_value = value;
                ConfigFile.OnEntryChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly object m_lock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        private bool m_loading;

        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        /// <summary>When true (the default) a changed value saves the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// The entry for section/key: holding the file's value when it has one that parses, else the
        /// default. Binding the same section and key again gives the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            Type t = typeof(T);
            // This stub binds only strings, enums and IConvertible types, while BepInEx binds any
            // type that has a registered TomlTypeConverter, including Unity's Vector3 and Color.
            if (t != typeof(string) && !t.IsEnum && !typeof(IConvertible).IsAssignableFrom(t))
                throw new ArgumentException("Settings of type " + t.Name + " are not supported");
            var def = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (m_lock)
            {
                if (m_entries.TryGetValue(def, out ConfigEntryBase old))
                    return old as ConfigEntry<T> ?? throw new InvalidOperationException(def + " is already bound as " + old.SettingType.Name);
                m_entries[def] = entry = new ConfigEntry<T>(this, def, defaultValue, description);
                if (m_orphans.TryGetValue(def, out string text))
                {
                    m_orphans.Remove(def);
                    m_loading = true;
                    try { entry.SetSerializedValue(text); } finally { m_loading = false; }
                }
            }
            // In this stub Bind always saves the file, even when SaveOnConfigSet is false, whereas
            // BepInEx's Bind saves only when SaveOnConfigSet is true.
            Save();
            return entry;
        }

        public void Save()
        {
            lock (m_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, Render(), new UTF8Encoding(false));
            }
        }

        /// <summary>Reads the file again: bound entries take its values, the rest is kept as written.</summary>
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            lock (m_lock)
            {
                m_orphans.Clear();
                m_loading = true;
                try
                {
                    string section = null;
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        int eq = line.IndexOf('=');
                        if (line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                        else if (eq > 0 && section != null)
                        {
                            ConfigDefinition def;
                            try { def = new ConfigDefinition(section, line.Substring(0, eq)); }
                            catch (ArgumentException) { continue; }
                            string text = line.Substring(eq + 1).Trim();
                            if (m_entries.TryGetValue(def, out ConfigEntryBase e)) e.SetSerializedValue(text);
                            else m_orphans[def] = text;
                        }
                    }
                }
                finally { m_loading = false; }
            }
        }

        internal void OnEntryChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet && !m_loading) Save();
        }

        // Header line, then sections sorted by name, each entry as its comments and "Key = Value".
        private string Render()
        {
            // In this stub the header is one line with the plug-in's name, version and GUID,
            // whereas BepInEx writes a "created by plugin" line and a separate "Plugin GUID" line.
            var sb = new StringBuilder("## Settings file for ");
            sb.Append(OwnerMetadata != null
                ? OwnerMetadata.Name + " " + OwnerMetadata.Version + " (" + OwnerMetadata.GUID + ")"
                : Path.GetFileNameWithoutExtension(ConfigFilePath)).Append('\n');
            var all = m_entries.Keys.Concat(m_orphans.Keys);
            foreach (var group in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append("\n[").Append(group.Key).Append("]\n");
                foreach (ConfigDefinition def in group.OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    sb.Append('\n');
                    if (m_entries.TryGetValue(def, out ConfigEntryBase e))
                    {
                        if (e.Description.Length > 0)
                            foreach (string d in e.Description.Replace("\r", "").Split('\n')) sb.Append("## ").Append(d).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ToText(e.DefaultValue, e.SettingType)).Append('\n');
                        if (e.SettingType.IsEnum)
                            sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    }
                    sb.Append(def.Key).Append(" = ").Append(e != null ? e.GetSerializedValue() : m_orphans[def]).Append('\n');
                }
            }
            return sb.ToString();
        }

        internal static string ToText(object value, Type type)
        {
            if (value == null) return "";
            if (value is bool b) return b ? "true" : "false";
            string s = value is IFormattable f && !type.IsEnum ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
            return s.Replace("\r", " ").Replace("\n", " ");
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            text = (text ?? "").Trim();
            try
            {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) return Enum.TryParse(type, text, true, out value);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return false;
            }
        }
    }
}
