// Stand-in for the BepInEx mod loader (namespaces BepInEx, BepInEx.Configuration, BepInEx.Logging): a small
// working replacement written from the plug-in's calls. Config files are really written, read back and clamped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        // Host-facing: the host points these at its data folder before starting the plug-in.
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        /// <summary>
        /// BepInEx sets ConfigPath and CachePath itself from the game folder and offers plug-ins no
        /// setter. In this stub both are public settable properties, with defaults under the
        /// program's own folder.
        /// </summary>
        public static string CachePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "cache");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// guid and version are dropped in this stub, so only Name can be read back, unlike
        /// BepInEx, which keeps all three as GUID, Name and Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The dependency GUID is ignored in this stub, so nothing is checked or ordered. BepInEx
        /// records it and loads a plug-in only after the ones it depends on.
        /// </summary>
        public BepInDependency(string dependencyGuid) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource logger;
        // The log source is named after the plug-in's BepInPlugin name (or its type name without one).
        protected ManualLogSource Logger => logger ??= new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes straight to the console, unlike BepInEx, which hands each message to its
        /// registered log listeners.
        /// </summary>
        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue must be at least minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() =>
            "# Acceptable values: From " + TomlText.Write(MinValue) + " to " + TomlText.Write(MaxValue);
    }

    // A main key plus held modifiers; its text form is "Main + Mod1 + Mod2", e.g. "V + LeftAlt".
    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = (modifiers ?? Array.Empty<KeyCode>()).ToArray();
        }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        public static KeyboardShortcut Parse(string text)
        {
            var keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    // Value <-> text conversion for the config file: invariant culture, lower-case bools, enums by name.
    internal static class TomlText
    {
        internal static string Write(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f when !(value is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static object Read(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType;
            DefaultValue = defaultValue; Description = description ?? new ConfigDescription("");
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlText.Write(BoxedValue);
        // Sets the value from its config-file text (clamped like any other set).
        public void SetSerializedValue(string text) => BoxedValue = TomlText.Read(text, SettingType);
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        internal void WriteTo(StringBuilder builder)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (var line in Description.Description.Split('\n')) builder.Append("## ").AppendLine(line.TrimEnd('\r'));
            builder.Append("# Setting type: ").AppendLine(SettingType.Name);
            builder.Append("# Default value: ").AppendLine(TomlText.Write(DefaultValue));
            if (Description.AcceptableValues != null) builder.AppendLine(Description.AcceptableValues.ToDescriptionString());
            builder.Append(Definition.Key).Append(" = ").AppendLine(GetSerializedValue());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = (T)ClampValue(defaultValue);
        }
        public event EventHandler SettingChanged;
        // Setting clamps to the acceptable range; a real change fires this entry's and the file's SettingChanged.
        public T Value
        {
            get => value;
            set
            {
                var clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, by section then key (kept and written back even when nothing binds them).
        private readonly Dictionary<string, Dictionary<string, string>> stored = new Dictionary<string, Dictionary<string, string>>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler SettingChanged;
        public IReadOnlyList<ConfigEntryBase> Entries => entries;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Binds an entry: a value already in the file wins over the default (clamped either way).
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = Find(section, key);
            if (existing != null) return existing as ConfigEntry<T> ?? throw new ArgumentException($"{section}.{key} is already bound with type {existing.SettingType.Name}");
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries.Add(entry);
            if (stored.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var text)) ApplyStored(entry, text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Reads the file again and applies its values to the bound entries.
        public void Reload()
        {
            stored.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                if (!stored.TryGetValue(section, out var keys)) stored[section] = keys = new Dictionary<string, string>();
                keys[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            foreach (var entry in entries.ToList())
                if (stored.TryGetValue(entry.Definition.Section, out var keys) && keys.TryGetValue(entry.Definition.Key, out var text))
                    ApplyStored(entry, text);
        }

        // Writes every section in first-bound order; each entry's comments, then "Key = Value", blank line between.
        public void Save()
        {
            var sections = entries.Select(e => e.Definition.Section).Concat(stored.Keys).Distinct().ToList();
            var builder = new StringBuilder();
            foreach (var section in sections)
            {
                builder.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var entry in entries.Where(e => e.Definition.Section == section)) { entry.WriteTo(builder); builder.AppendLine(); }
                if (stored.TryGetValue(section, out var keys))
                    foreach (var pair in keys.Where(p => Find(section, p.Key) == null))
                        builder.Append(pair.Key).Append(" = ").AppendLine(pair.Value).AppendLine();
            }
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, builder.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (SaveOnConfigSet) Save();
        }

        private ConfigEntryBase Find(string section, string key) =>
            entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);

        private static void ApplyStored(ConfigEntryBase entry, string text)
        {
            try { entry.SetSerializedValue(text); }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is OverflowException)
            {
                System.Console.WriteLine($"[Warning:    Config] {entry.Definition}: could not read \"{text}\", keeping {entry.GetSerializedValue()}");
            }
        }
    }
}

// Setting attributes read by configuration tools; IsAdminOnly marks an entry that the server syncs to clients.
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
