// Stand-in for BepInEx (the plug-in loader): Paths, plug-in attributes, BaseUnityPlugin, the
// config file with its entries and keyboard shortcuts, and log sources. Own code written from the
// plug-in's calls; ConfigFile writes and reads a real .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// ConfigPath here has a public setter and defaults to a config folder under the current
    /// directory; in BepInEx it cannot be set by plug-ins and points at the config folder inside
    /// the game's BepInEx folder.
    /// </summary>
    public static class Paths
    {
        /// <summary>The folder that holds the plug-ins' .cfg files and their data; the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            string guid = metadata?.GUID ?? GetType().FullName;
            // Passes true for saveOnInit, so a missing .cfg is written as soon as the plug-in is
            // built; BepInEx passes false here.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
            Logger = new ManualLogSource(metadata?.Name ?? GetType().Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels; BepInEx's LogLevel is a flags enum that also has levels such as Debug,
    /// Message and Fatal.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
    }

    /// <summary>Prints each message as "[Level:Source] message".</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>Where the lines go; standard output unless the host says otherwise.</summary>
        public static Action<string> Writer { get; set; } = Console.WriteLine;

        /// <summary>
        /// Writes each line straight to Writer; BepInEx instead hands each message to its
        /// registered log listeners.
        /// </summary>
        public void Log(LogLevel level, object data) => Writer("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description ?? string.Empty;
        }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string GetSerializedValue() => TomlConverter.Write(BoxedValue, SettingType);

        internal void SetSerializedValue(string text)
        {
            if (TomlConverter.TryRead(text, SettingType, out object value))
            {
                SetValueSilently(value);
            }
        }

        internal abstract void SetValueSilently(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            // The setter saves the file on a change but raises no SettingChanged event and applies
            // no acceptable-value range, both of which BepInEx's ConfigEntry has.
            set
            {
                if (Equals(_value, value))
                {
                    return;
                }

                _value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void SetValueSilently(object value) => _value = (T)value;
    }

    /// <summary>
    /// A .cfg file: [Section] headers with "Key = value" lines, each after its description as
    /// "## ..." comments. Bind reads a saved value when the file has one and writes the file.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Accepts any T without the supported-type check BepInEx makes, and binding the same
        /// section and key again with another T makes a second entry, where BepInEx reuses the
        /// stored entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntry<T> existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(entry => entry.Definition.Section == section && entry.Definition.Key == key);
            if (existing != null)
            {
                return existing;
            }

            ConfigEntry<T> created = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (_orphans.TryGetValue((section, key), out string saved))
            {
                created.SetSerializedValue(saved);
                _orphans.Remove((section, key));
            }

            _entries.Add(created);
            if (SaveOnConfigSet)
            {
                Save();
            }

            return created;
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        public void Reload()
        {
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int split = line.IndexOf('=');
                if (split <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, split).Trim();
                string value = line.Substring(split + 1).Trim();
                ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
                if (entry != null)
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    _orphans[(section, key)] = value;
                }
            }
        }

        public void Save()
        {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            StringBuilder builder = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> group in _entries.GroupBy(entry => entry.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                builder.AppendLine("[" + group.Key + "]");
                builder.AppendLine();
                foreach (ConfigEntryBase entry in group)
                {
                    if (!string.IsNullOrEmpty(entry.Description?.Description))
                    {
                        builder.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                    }

                    builder.AppendLine("# Setting type: " + entry.SettingType.Name);
                    builder.AppendLine("# Default value: " + TomlConverter.Write(entry.DefaultValue, entry.SettingType));
                    builder.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    builder.AppendLine();
                }
            }

            foreach (KeyValuePair<(string, string), string> orphan in _orphans)
            {
                builder.AppendLine("[" + orphan.Key.Item1 + "]");
                builder.AppendLine(orphan.Key.Item2 + " = " + orphan.Value);
                builder.AppendLine();
            }

            File.WriteAllText(ConfigFilePath, builder.ToString());
        }
    }

    /// <summary>A main key with modifiers, written like "F6" or "LeftControl + F6", "None" when empty.</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _allKeys = new[] { mainKey }.Concat(modifiers ?? Array.Empty<KeyCode>()).ToArray();
        }

        public static KeyboardShortcut Empty => new KeyboardShortcut(KeyCode.None);

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => _allKeys != null ? _allKeys.Skip(1) : Enumerable.Empty<KeyCode>();

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() =>
            MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(key => key.ToString()));

        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                KeyCode[] keys = text.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part, true))
                    .ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
            }
            catch (ArgumentException)
            {
                return Empty;
            }
        }
    }

    internal static class TomlConverter
    {
        internal static string Write(object value, Type type)
        {
            switch (value)
            {
                case null:
                    return string.Empty;
                case bool flag:
                    return flag ? "true" : "false";
                case float single:
                    return single.ToString(CultureInfo.InvariantCulture);
                case double number:
                    return number.ToString(CultureInfo.InvariantCulture);
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string))
                {
                    value = text;
                }
                else if (type == typeof(KeyboardShortcut))
                {
                    value = KeyboardShortcut.Deserialize(text);
                }
                else if (type.IsEnum)
                {
                    value = Enum.Parse(type, text, true);
                }
                else
                {
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }

                return true;
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is InvalidCastException || exception is OverflowException)
            {
                return false;
            }
        }
    }
}
