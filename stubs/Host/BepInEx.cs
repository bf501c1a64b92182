/*
 * Stand-in for BepInEx 6's IL2CPP loader: the plugin attributes, BasePlugin (its log source, its
 * config file and AddComponent), the chainloader's plugin list, the config file (really written to
 * and read from <config folder>/<GUID>.cfg) and logging. Only what the mod and its host call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public object Instance { get; internal set; }
    }

    /// <summary>Where config files live; the host points it at a folder of its own.</summary>
    public static class Paths
    {
        /// <summary>
        /// Here the host may set the config folder, unlike BepInEx, where the loader sets it and
        /// plugins can only read it.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new IL2CPPChainloader();
        public Dictionary<string, PluginInfo> Plugins { get; } = new Dictionary<string, PluginInfo>();
    }

    /// <summary>
    /// Made by the loader for each plugin: the log source is named after the plugin, the config
    /// file sits in the config folder under the GUID, and the plugin joins the chainloader's list.
    /// </summary>
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            Log = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            // The file is written at once here when it does not exist, unlike BepInEx's
            // BasePlugin, which opens its config without saving on init.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            // The plugin joins the chainloader's list as soon as it is constructed here, unlike
            // BepInEx, where the chainloader adds each plugin's info as it loads plugins.
            IL2CPPChainloader.Instance.Plugins[meta.GUID] = new PluginInfo { Metadata = meta, Instance = this };
        }

        public abstract void Load();

        /// <summary>Puts a T on a new object that Unity's loop keeps updating.</summary>
        public T AddComponent<T>() where T : UnityEngine.Component
        {
            // Each call makes its own object here, unlike BepInEx's IL2CPP loader, which registers
            // the type with IL2CPP and puts the component on one shared manager object.
            var go = new UnityEngine.GameObject(typeof(T).Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override bool IsValid(object value) => Clamp(value).Equals(value);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>(); }
    }

    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// The section and key are not checked here, unlike BepInEx, which throws on characters
        /// that would break the file, such as '=' or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? new ConfigDescription(""); }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => _value = (T)ClampValue(defaultValue);

        /// <summary>Clamped to the acceptable range; a real change is raised and saved at once.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Turns setting values into the file's text and back, invariant culture.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Strings are written as they are here, unlike BepInEx, which escapes backslashes, quotes
        /// and line breaks in string values.
        /// </summary>
        public static string ConvertToString(object value, Type type) =>
            type == typeof(bool) ? ((bool)value ? "true" : "false")
            : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture)
            : value?.ToString() ?? "";

        public static object ConvertToValue(string text, Type type) =>
            type == typeof(string) ? text
            : type == typeof(bool) ? bool.Parse(text)
            : type.IsEnum ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One .cfg file: [Section] headers, "## description" comments and "Key = value" lines. Values
    /// read from the file wait for their setting to be bound; ones never bound are kept and
    /// written back.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            if (_orphans.TryGetValue(def, out var saved))
            {
                _orphans.Remove(def);
                try { SetQuietly(entry, saved); } catch (Exception) { /* a value that doesn't parse keeps the default */ }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        private void SetQuietly(ConfigEntryBase entry, string text)
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try { entry.SetSerializedValue(text); }
            finally { SaveOnConfigSet = save; }
        }

        /// <summary>Reads the file again; bound settings take its values and raise their change.</summary>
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
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out var entry))
                {
                    try { SetQuietly(entry, value); } catch (Exception) { }
                }
                else _orphans[def] = value;
            }
        }

        /// <summary>Writes every setting, bound or only read, grouped by section.</summary>
        public void Save()
        {
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            void Add(string section, string text)
            {
                if (!sections.TryGetValue(section, out var list)) sections[section] = list = new List<string>();
                list.Add(text);
            }
            foreach (var (def, entry) in _entries)
            {
                var text = "";
                if (entry.Description.Description.Length > 0) text += "## " + entry.Description.Description + Environment.NewLine;
                // This stub writes no "# Acceptable value range" comment and no file header naming
                // the plugin, both of which BepInEx writes.
                text += "# Setting type: " + entry.SettingType.Name + Environment.NewLine
                    + "# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType) + Environment.NewLine
                    + def.Key + " = " + entry.GetSerializedValue() + Environment.NewLine;
                Add(def.Section, text);
            }
            foreach (var (def, value) in _orphans) Add(def.Section, def.Key + " = " + value + Environment.NewLine);

            var writer = new System.Text.StringBuilder();
            foreach (var (section, texts) in sections)
            {
                writer.Append('[').Append(section).Append(']').AppendLine().AppendLine();
                foreach (var t in texts) writer.Append(t).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, writer.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    /// <summary>The log: every source writes here, and a host may listen.</summary>
    public static class Logger
    {
        /// <summary>Raised for every line logged: level, source name, text.</summary>
        public static event Action<LogLevel, string, string> Written;
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            var text = data?.ToString() ?? "";
            Console.WriteLine($"[{level,-7}:{source,10}] {text}");
            Written?.Invoke(level, source, text);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
