// Stand-in for the mod loader's settings (BepInEx.Configuration): a working .cfg file of sections and "Key = value" lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Only null is rejected here, whereas the loader's ConfigDefinition also throws on a
        /// section or key holding characters that would break the file, such as '=', square
        /// brackets, quotes, backslashes, tabs or newlines.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty one in this stub, whereas the loader's
            // ConfigDescription throws ArgumentNullException for it.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>Values from MinValue to MaxValue; Clamp moves a value outside into the range.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds are accepted here, so a range of one value works, whereas the loader
            // throws unless minValue is strictly below maxValue.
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

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    /// <summary>Only the listed values; Clamp turns any other into the first.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("No acceptable values");
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are of another type than the setting");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Console.WriteLine("[Warning:BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value); }
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null) return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value)) return;
                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>A settings file: Bind gives an entry holding the value read from the file or its default; Save writes the file.</summary>
    public class ConfigFile
    {
        private readonly object ioLock = new object();
        private bool loading;
        private readonly BepInPlugin owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ICollection<ConfigDefinition> Keys { get { lock (ioLock) return entries.Keys.ToList(); } }
        public ConfigEntryBase this[ConfigDefinition key] { get { lock (ioLock) return entries[key]; } }

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>Reads the file again: values of bound entries are set, the rest are kept as orphaned entries.</summary>
        public void Reload()
        {
            // The loader's ConfigFile raises a ConfigReloaded event after a reload; this stub has
            // no such event, so nothing is told that the file was read again.
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                loading = true;
                try
                {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
                }
                finally { loading = false; }
            }
        }

        /// <summary>Writes every bound and orphaned entry, by section, as "Key = value".</summary>
        public void Save()
        {
            lock (ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                if (owner != null)
                {
                    sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                    sb.AppendLine("## Plugin GUID: " + owner.GUID);
                    sb.AppendLine();
                }
                var all = entries.Select(e => (def: e.Key, entry: e.Value, value: e.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
                foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine("[" + group.Key + "]");
                    sb.AppendLine();
                    foreach (var x in group)
                    {
                        if (x.entry != null)
                        {
                            if (!string.IsNullOrEmpty(x.entry.Description.Description))
                                sb.AppendLine("## " + x.entry.Description.Description.Replace("\n", "\n## "));
                            sb.AppendLine("# Setting type: " + x.entry.SettingType.Name);
                            sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(x.entry.DefaultValue, x.entry.SettingType));
                            if (x.entry.Description.AcceptableValues != null)
                                sb.AppendLine(x.entry.Description.AcceptableValues.ToDescriptionString());
                        }
                        sb.AppendLine(x.def.Key + " = " + x.value);
                        sb.AppendLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            lock (ioLock)
            {
                if (entries.TryGetValue(configDefinition, out ConfigEntryBase found)) return (ConfigEntry<T>)found;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string raw))
                {
                    loading = true;
                    try { entry.SetSerializedValue(raw); } finally { loading = false; }
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
        {
            if (changedEntryBase is null) throw new ArgumentNullException(nameof(changedEntryBase));
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntryBase));
            if (SaveOnConfigSet && !loading) Save();
        }
    }

    /// <summary>A key with the modifier keys held with it; as text "Main + Mod1 + Mod2".</summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            allKeys = new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(k => k != mainKey && k != KeyCode.None).Distinct()).ToArray();
        }

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => (allKeys ?? new KeyCode[0]).Skip(1);

        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", allKeys.Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string str)
        {
            string[] parts = (str ?? "").Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            if (parts.Length == 0) return Empty;
            // An unknown key name makes Enum.Parse throw here, and the entry's SetSerializedValue
            // then prints a warning and keeps the old value; the loader's Deserialize instead
            // catches the error itself and returns Empty.
            KeyCode[] keys = parts.Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }));
        public override bool Equals(object obj) => obj is KeyboardShortcut k && MainKey == k.MainKey && Modifiers.SequenceEqual(k.Modifiers);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : allKeys.Aggregate(17, (h, k) => h * 31 + (int)k);
    }

    /// <summary>Turns setting values into the file's text and back.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Any struct with public float fields counts as convertible in this stub, whereas the
        /// loader only converts types it has a registered converter for, such as Unity's vectors,
        /// Quaternion and Color, plus enums.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut)
            || (type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr)) || type == typeof(decimal) || FloatFields(type).Length > 0;

        public static string ConvertToString(object value, Type valueType)
        {
            if (value == null) return "";
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType.IsEnum) return value.ToString();
            if (value is IFormattable f && (valueType.IsPrimitive || valueType == typeof(decimal))) return f.ToString(null, CultureInfo.InvariantCulture);
            FieldInfo[] fields = FloatFields(valueType);
            if (fields.Length > 0)
                return "{" + string.Join(",", fields.Select(fi => "\"" + fi.Name + "\":" + ((float)fi.GetValue(value)).ToString("R", CultureInfo.InvariantCulture))) + "}";
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            value = value ?? "";
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType.IsPrimitive || valueType == typeof(decimal)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            FieldInfo[] fields = FloatFields(valueType);
            if (fields.Length > 0)
            {
                object boxed = Activator.CreateInstance(valueType);
                foreach (Match m in Regex.Matches(value, "\"?(\\w+)\"?\\s*:\\s*([-+0-9.eE]+|NaN|-?Infinity)"))
                {
                    FieldInfo fi = fields.FirstOrDefault(x => x.Name == m.Groups[1].Value);
                    fi?.SetValue(boxed, float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                }
                return boxed;
            }
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        // Unity's value types (Vector2, Color ...) are written as {"x":1,"y":2} from their float fields.
        private static FieldInfo[] FloatFields(Type type) =>
            type.IsValueType && !type.IsPrimitive && !type.IsEnum
                ? type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.FieldType == typeof(float)).ToArray()
                : new FieldInfo[0];

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }
}
