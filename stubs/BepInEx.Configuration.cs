// Stand-in for BepInEx's configuration (BepInEx.Configuration): a config file that really binds,
// reads, converts and saves its entries as [Section] and Key = Value lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Entries in bind order. The file is read when it is made; only Save writes it.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _stored = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public ICollection<ConfigDefinition> Keys => _entries.Select(e => e.Definition).ToList();
        public ConfigEntryBase this[ConfigDefinition key] => _entries.First(e => e.Definition.Equals(key));

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (!File.Exists(ConfigFilePath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    var split = line.IndexOf('=');
                    _stored[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            var existing = _entries.FirstOrDefault(e => e.Definition.Equals(definition));
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_stored.TryGetValue(definition, out var text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// BepInEx also writes a file header and lines for setting type, default value and
        /// acceptable values; this stub writes only the description and the value.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var writer = new StreamWriter(ConfigFilePath))
            {
                foreach (var section in _entries.Select(e => e.Definition.Section).Distinct())
                {
                    writer.WriteLine($"[{section}]");
                    writer.WriteLine();
                    foreach (var entry in _entries.Where(e => e.Definition.Section == section))
                    {
                        if (!string.IsNullOrEmpty(entry.Description.Description)) writer.WriteLine("## " + entry.Description.Description);
                        writer.WriteLine($"{entry.Definition.Key} = {ConfigEntryBase.ToText(entry.BoxedValue)}");
                        writer.WriteLine();
                    }
                }
            }
        }
    }

    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Unlike BepInEx, which rejects sections and keys containing characters such as = or
        /// newlines, this stub accepts any text.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        /// <summary>
        /// Culture-invariant text of a value, as the file holds it.
        /// </summary>
        internal static string ToText(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Sets the value from its file text; text that does not convert leaves the value as it is.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = FromText(value, SettingType);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Config] {Definition.Key} kept its value: \"{value}\" is not a {SettingType.Name} ({e.Message})");
            }
        }

        internal static object FromText(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// A plain property in this stub. BepInEx's setter clamps the value to its acceptable
        /// values, raises SettingChanged and saves the file when SaveOnConfigSet is on; here none
        /// of that happens.
        /// </summary>
        public T Value { get; set; }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            Value = defaultValue;
        }
    }

    /// <summary>
    /// A main key with held modifiers; its text is "K + LeftControl" and reads back the same.
    /// </summary>
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));

        /// <summary>
        /// Bad text throws here, whereas BepInEx's Deserialize logs the error and returns an empty
        /// shortcut.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
