// Stand-in for BepInEx.Configuration (not referenced): ConfigFile binding entries to a real .cfg file, with ranges and descriptions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract partial class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
    }

    public partial class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract partial class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; SettingType = settingType; DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => ConfigFile.Format(BoxedValue);
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        public void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (var line in Description.Description.Split('\n')) sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ConfigFile.Format(DefaultValue)).Append('\n');
            if (Description.AcceptableValues != null) sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description) { value = (T)ClampValue(defaultValue); }
        public T Value
        {
            get => value;
            set
            {
                var clamped = (T)ClampValue(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public partial class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        readonly Dictionary<(string, string), string> orphaned = new Dictionary<(string, string), string>();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// The stub accepts any T and any section or key text. BepInEx throws for a type its TOML
        /// converter cannot handle, and for sections or keys that contain characters such as '=' or
        /// brackets.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries[(section, key)] = entry;
            if (orphaned.TryGetValue((section, key), out var text))
            {
                orphaned.Remove((section, key));
                if (TryParse(text, typeof(T), out var parsed)) entry.BoxedValue = parsed;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var key = line.Substring(0, eq).Trim();
                var text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue((section, key), out var entry))
                {
                    // A value that fails to parse is dropped silently here, whereas BepInEx logs a
                    // warning.
                    if (TryParse(text, entry.SettingType, out var parsed)) entry.BoxedValue = parsed;
                }
                else orphaned[(section, key)] = text;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
                sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n')
                  .Append("## Plugin GUID: ").Append(owner.GUID).Append('\n').Append('\n');
            var all = entries.Keys.Select(k => (k.Item1, k.Item2, entry: entries[k], text: (string)null))
                .Concat(orphaned.Select(o => (o.Key.Item1, o.Key.Item2, entry: (ConfigEntryBase)null, text: o.Value)));
            foreach (var group in all.GroupBy(x => x.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append(']').Append('\n').Append('\n');
                foreach (var x in group.OrderBy(x => x.Item2, StringComparer.Ordinal))
                {
                    x.entry?.WriteDescription(sb);
                    sb.Append(x.Item2).Append(" = ").Append(x.entry != null ? x.entry.GetSerializedValue() : x.text).Append('\n').Append('\n');
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Format(object value)
        {
            if (value == null) return "";
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            // Only IConvertible types parse through Convert.ChangeType here. BepInEx uses its own
            // TOML converters, which also cover Unity types such as Color and Vector3.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        static bool TryParse(string text, Type type, out object value)
        {
            try { value = Parse(text, type); return true; }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException) { value = null; return false; }
        }
    }
}
