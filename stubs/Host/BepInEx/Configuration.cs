// Stand-in for BepInEx 5's configuration: ConfigFile (a real .cfg text file with sections, comment
// lines and "Key = value"), its entries with SettingChanged, descriptions and the acceptable-value
// ranges. Values are written with the invariant culture; enums by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>A setting's place in the file: its section and key.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section.Trim();
            Key = key.Trim();
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>A setting's description and acceptable values.</summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are ignored in this stub, unlike BepInEx, which keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    /// <summary>Limits the values a setting accepts.</summary>
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>Values from MinValue to MaxValue; others are clamped into the range.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        /// <summary>
        /// BepInEx writes this line as "# Acceptable value range: From min to max", so the .cfg
        /// text here differs from the real file.
        /// </summary>
        public override string ToDescriptionString() =>
            "# Range: " + TomlText.Write(MinValue) + " to " + TomlText.Write(MaxValue);
    }

    /// <summary>A bound setting, without its value type.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Raised when the value changes (set in code or re-read from the file).</summary>
        public event EventHandler SettingChanged;

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? new ConfigDescription("");
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("AcceptableValues are for " + Description.AcceptableValues.ValueType + ", not " + settingType);
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlText.Write(BoxedValue);

        /// <summary>Parses a value from the file; an unreadable one is reported and ignored.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlText.Read(value, SettingType); }
            catch (Exception ex)
            {
                ConfigFile.Log.LogWarning($"{ConfigFile.ConfigFilePath}: [{Definition.Section}] {Definition.Key} = {value} is unreadable ({ex.Message}); it stays {GetSerializedValue()}");
            }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender)
        {
            SettingChanged?.Invoke(sender, EventArgs.Empty);
            ConfigFile.OnSettingChanged(sender, this);
        }

        internal void WriteDescription(StringBuilder sb)
        {
            foreach (string line in Description.Description.Split('\n'))
                if (line.Trim().Length > 0) sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
            // BepInEx also writes a "# Setting type:" line and labels the default "# Default
            // value:", so descriptions here are shorter than the real ones.
            sb.Append("# Default: ").Append(TomlText.Write(DefaultValue)).Append('\n');
            if (Description.AcceptableValues != null)
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum)
                sb.Append(SettingType.IsDefined(typeof(FlagsAttribute), false) ? "# Any of, comma-separated: " : "# One of: ")
                    .Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        }
    }

    /// <summary>A bound setting holding a value of type T.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }

        /// <summary>Setting a different value raises SettingChanged (and saves when the file says so).</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>A plug-in's settings and their .cfg file.</summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;

        /// <summary>Values read from the file whose settings are not bound (yet).</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        /// <summary>Whether setting a value writes the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>Binds a setting: takes its value from the file if there, else writes it there.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlText.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase old))
                return old as ConfigEntry<T> ?? throw new InvalidOperationException(configDefinition + " is already bound as " + old.SettingType);
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out string text))
            {
                OrphanedEntries.Remove(configDefinition);
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                try { entry.SetSerializedValue(text); }
                finally { SaveOnConfigSet = save; }
            }
            else if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Writes every setting (and any unbound value read from the file).</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                // BepInEx writes a different header: "## Settings file was created by plugin" with
                // the name and version, then a "## Plugin GUID:" line.
                sb.Append("# Settings of ").Append(_owner.Name).Append(' ').Append(_owner.Version).Append(" (").Append(_owner.GUID).Append(")\n\n");
            }
            var all = _entries.Keys.Select(d => (d, e: _entries[d], v: (string)null))
                .Concat(OrphanedEntries.Select(o => (d: o.Key, e: (ConfigEntryBase)null, v: o.Value)));
            foreach (var section in all.GroupBy(x => x.d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var x in section.OrderBy(x => x.d.Key, StringComparer.Ordinal))
                {
                    x.e?.WriteDescription(sb);
                    sb.Append(x.d.Key).Append(" = ").Append(x.e != null ? x.e.GetSerializedValue() : x.v).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>Re-reads the file: a changed value changes its entry (raising SettingChanged).</summary>
        public void Reload()
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0 || section.Length == 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq));
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
            }
            finally { SaveOnConfigSet = save; }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            // This stub only saves here, unlike BepInEx, whose ConfigFile also raises its own
            // SettingChanged event with the changed entry.
            if (SaveOnConfigSet) Save();
        }
    }

    /// <summary>Text form of setting values (the .cfg's TOML-like syntax).</summary>
    internal static class TomlText
    {
        private static readonly Type[] Plain =
        {
            typeof(string), typeof(bool), typeof(int), typeof(long), typeof(float), typeof(double),
        };

        /// <summary>
        /// This stub converts only these six types and enums, while BepInEx's converter also
        /// handles types such as Unity colours and vectors and KeyboardShortcut, so binding those
        /// throws here.
        /// </summary>
        public static bool CanConvert(Type t) => t.IsEnum || Plain.Contains(t);

        public static string Write(object value) => value switch
        {
            null => "",
            string s => Escape(s),
            bool b => b ? "true" : "false",
            IFormattable f when !(value is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        public static object Read(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }
}
