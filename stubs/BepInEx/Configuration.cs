// Stand-in for BepInEx.Configuration: a .cfg file of bound settings, read, clamped and saved as BepInEx does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// One settings file. Reads the file once on creation; values found there become orphans until a
    /// Bind of the same section and key adopts them. Saves the whole file on every new Bind and on
    /// every changed value; orphans are written back until removed.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly string _path;
        private readonly OrderedDictionary<ConfigDefinition, ConfigEntryBase> _entries = new OrderedDictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly OrderedDictionary<ConfigDefinition, string> _orphans = new OrderedDictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = Path.GetFullPath(configPath);
            if (File.Exists(_path))
            {
                Load();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        /// <summary>Definitions of the bound entries, in bind order.</summary>
        public ICollection<ConfigDefinition> Keys => _entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        /// <summary>
        /// Returns the entry already bound under section/key, or binds a new one that takes the
        /// file's value (clamped) when the file has it, then saves the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            // Adopted before the entry is registered, so taking the file's value is not a change.
            if (_orphans.Remove(definition, out string fileValue))
            {
                entry.SetSerializedValue(fileValue);
            }
            _entries.Add(definition, entry);
            Save();
            return entry;
        }

        /// <summary>Drops a bound entry or an orphan read from the file; true if either was there.</summary>
        public bool Remove(ConfigDefinition key)
        {
            bool bound = _entries.Remove(key);
            bool orphan = _orphans.Remove(key);
            return bound || orphan;
        }

        /// <summary>Writes every section (sorted), its bound entries in bind order, then its orphans.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            IEnumerable<string> sections = _entries.Keys.Concat(_orphans.Keys).Select(d => d.Section)
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append(']').Append('\n').Append('\n');
                foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    entry.WriteDescription(text);
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n').Append('\n');
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphans.Where(o => o.Key.Section == section))
                {
                    text.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n').Append('\n');
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Saves after a value of a registered entry changed.</summary>
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (_entries.ContainsKey(entry.Definition))
            {
                Save();
            }
        }

        /// <summary>Reads "[Section]" and "Key = value" lines; lines starting with '#' are comments.</summary>
        private void Load()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                {
                    continue;
                }
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    _orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }
    }

    /// <summary>Section and key of a setting; equal when both match exactly.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public override string ToString() => Section + "." + Key;
    }

    /// <summary>Description text, optional value limits and free tags (returned as passed in).</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    /// <summary>Limits a setting's values; out-of-limit values are clamped.</summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        /// <summary>The "# Acceptable ..." comment line written above the setting.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Values from MinValue to MaxValue inclusive.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("minValue must be lower than maxValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigEntryBase.Serialize(MinValue) + " to " + ConfigEntryBase.Serialize(MaxValue);
        }
    }

    /// <summary>One of a fixed list of values; anything else becomes the first one.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
            {
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            }
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override object Clamp(object value)
        {
            return value is T v && AcceptableValues.Any(a => a.Equals(v)) ? value : AcceptableValues[0];
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => ConfigEntryBase.Serialize(a)));
        }
    }

    /// <summary>A bound setting without its value type.</summary>
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("", null);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>The value as the file holds it: invariant culture, enums by name, bools as true/false.</summary>
        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>Takes a value as the file holds it; text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = SettingType == typeof(string) ? value
                    : SettingType.IsEnum ? Enum.Parse(SettingType, value, true)
                    : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                Logging.Logger.Write(Logging.LogLevel.Warning, "Config", $"Config value of setting \"{Definition}\" could not be parsed and will be ignored: {value}");
            }
        }

        internal static string Serialize(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Writes the "## description", type, default and acceptable-values comment lines.</summary>
        internal void WriteDescription(StringBuilder text)
        {
            foreach (string line in Description.Description.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0))
            {
                text.Append("## ").Append(line).Append('\n');
            }
            text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(Serialize(DefaultValue)).Append('\n');
            if (Description.AcceptableValues != null)
            {
                text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            }
            else if (SettingType.IsEnum)
            {
                text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            }
        }
    }

    /// <summary>A bound setting of type T; setting Value clamps it, raises SettingChanged and saves.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value))
                {
                    return;
                }
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value)
        {
            return Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }
}
