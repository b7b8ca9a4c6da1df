// Stand-in for BepInEx's configuration: a settings file of [Section] blocks and "Key = value" lines
// that the plugin binds, a player edits, and the next load reads back. Values are written and read
// with the invariant culture and kept to their acceptable values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string filePath;
        // Values read from the file, by section and key, until a Bind claims them.
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            filePath = configPath;
            if (File.Exists(filePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        private void Reload()
        {
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(filePath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    fileValues[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, whereas BepInEx returns
        /// the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (fileValues.TryGetValue((section, key), out string text))
            {
                try
                {
                    // Kept without saving or raising SettingChanged: the Save below writes it once.
                    entry.Keep((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (Exception exception) when (exception is FormatException || exception is InvalidCastException || exception is OverflowException)
                {
                    // A value that does not parse leaves the default in place.
                }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        // The Configuration Manager finds a setting by section and key and sets its Value.
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            return entry != null;
        }

        /// <summary>
        /// Only the description and the value are written, without the setting type, default value
        /// and acceptable-values lines that BepInEx adds.
        /// </summary>
        public void Save()
        {
            string folder = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            using (var writer = new StreamWriter(filePath))
            {
                // Sections are written in name order, which is why a debug section is named "ZZZ".
                foreach (var section in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    writer.WriteLine();
                    foreach (ConfigEntryBase entry in section)
                    {
                        writer.WriteLine("## " + entry.Description.Description);
                        writer.WriteLine(entry.Key + " = " + entry.SerializedValue);
                        writer.WriteLine();
                    }
                }
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract string SerializedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public T DefaultValue { get; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (!Keep(value))
                    return;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        // Stores the value kept to the acceptable values; false when that leaves it unchanged.
        internal bool Keep(T candidate)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            T kept = acceptable == null ? candidate : (T)acceptable.Clamp(candidate, DefaultValue);
            if (EqualityComparer<T>.Default.Equals(value, kept))
                return false;
            value = kept;
            return true;
        }

        public override string SerializedValue =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value, object defaultValue);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The minimum is not checked against the maximum here, unlike BepInEx, which throws when
        /// the minimum is above the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value, object defaultValue)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        // A value outside the list falls back to the setting's default.
        public override object Clamp(object value, object defaultValue) =>
            AcceptableValues.Contains((T)value) ? value : defaultValue;
    }
}
