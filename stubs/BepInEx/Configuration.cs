// Stand-in for the mod loader's configuration (BepInEx.Configuration): a ConfigFile that binds
// typed entries to section/key pairs, writes the whole file whenever an entry is bound or set,
// clamps values to their AcceptableValueRange, and reads the file again on Reload.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }

        internal override object Clamp(object value)
        {
            var item = (T)value;
            return item.CompareTo(_min) < 0 ? _min : item.CompareTo(_max) > 0 ? _max : item;
        }

        internal override string Describe() => $"# Acceptable value range: From {ConfigFile.Write(_min)} to {ConfigFile.Write(_max)}";
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>
    /// Only a main key is kept here, and IsDown and ToString use that key alone; BepInEx's
    /// KeyboardShortcut also carries modifier keys, which must be held and are written as "Key +
    /// Modifier".
    /// </summary>
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;
        public KeyCode MainKey { get; }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal abstract object BoxedValue { get; set; }
        internal Type SettingType;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file) => _file = file;

        /// <summary>Setting clamps to the acceptable range and writes the file.</summary>
        public T Value
        {
            get => _value;
            // This stub writes the file on every set, even when the value is unchanged, and raises
            // no SettingChanged event; BepInEx ignores a value equal to the current one and saves
            // only when SaveOnConfigSet is on.
            set { BoxedValue = value; _file.Save(); }
        }

        internal override object BoxedValue
        {
            get => _value;
            set => _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : (T)value;
        }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Read();
        }

        private string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Holds the file's value for the key, else the default, and writes the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key again adds a second entry here, and Save then
            // writes that key twice; BepInEx instead returns the entry already bound.
            var entry = new ConfigEntry<T>(this)
            {
                Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue, SettingType = typeof(T)
            };
            entry.BoxedValue = defaultValue;
            Load(entry);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file again into every bound entry.</summary>
        public void Reload()
        {
            Read();
            foreach (ConfigEntryBase entry in _entries) Load(entry);
        }

        private void Load(ConfigEntryBase entry)
        {
            if (!_stored.TryGetValue((entry.Section, entry.Key), out string text)) return;
            try { entry.BoxedValue = Parse(text, entry.SettingType); }
            catch (Exception error) when (error is FormatException || error is ArgumentException || error is OverflowException) { }
        }

        private void Read()
        {
            _stored = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) _stored[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var group in _entries.GroupBy(entry => entry.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in group.OrderBy(entry => entry.Key, StringComparer.Ordinal))
                {
                    text.Append("## ").Append(entry.Description?.Description).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(Write(entry.DefaultValue)).Append('\n');
                    if (entry.Description?.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.Describe()).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(Write(entry.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Write(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        private static object Parse(string text, Type type)
        {
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(KeyboardShortcut)) return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true));
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
