// Stand-in for BepInEx 5: the plug-in attribute and base class, a ConfigFile that really reads and
// writes its .cfg (bound entries, orphaned entries, removal, save), and log sources that hand their
// lines to listeners. Written from the plug-in's calls; not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>
    /// Gives the plug-in the BepInEx surface it calls. A plug-in's constructor reads its
    /// BepInPlugin attribute, opens a log source under its name and opens a ConfigFile at
    /// config/&lt;GUID&gt;.cfg. Binding an entry takes any value already read from the file for
    /// that section and key. When SaveOnConfigSet is on, every bind and every value change writes
    /// the whole file again. Log lines go straight from a ManualLogSource to each listener in
    /// Logger.Listeners.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public static class Paths
    {
        /// <summary>The game's folder; the host sets it, the working folder by default.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are taken unchecked here, unlike BepInEx, whose ConfigDefinition throws
        /// ArgumentException for an empty key or one holding characters the .cfg layout cannot
        /// store, such as '=' or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description; }
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = new ConfigDescription(description);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string GetSerializedValue() => TypeConverter.ToText(BoxedValue);
        /// <summary>
        /// Only a FormatException is swallowed here. An unknown enum name (ArgumentException) or an
        /// int too large for its type (OverflowException) escapes to the caller. BepInEx instead
        /// catches any exception and logs a warning.
        /// </summary>
        internal void SetSerializedValue(string text)
        {
            try { BoxedValue = TypeConverter.FromText(text, SettingType); }
            catch (FormatException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, string description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    internal static class TypeConverter
    {
        internal static string ToText(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable x: return x.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? string.Empty;
            }
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A .cfg file: "[Section]" headers, "## description" comments and "Key = Value" lines.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file whose keys nothing has bound yet.</summary>
        protected internal Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            _entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out string text))
            {
                entry.SetSerializedValue(text);
                OrphanedEntries.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) => _entries.Remove(key);

        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else OrphanedEntries[definition] = value;
            }
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                text.AppendLine($"## Plugin GUID: {_owner.GUID}");
                text.AppendLine();
            }
            var all = _entries.Select(e => (def: e.Key, entry: e.Value, value: (string)null))
                .Concat(OrphanedEntries.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
            foreach (var group in all.GroupBy(e => e.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + group.Key + "]");
                text.AppendLine();
                foreach (var (def, entry, value) in group)
                {
                    if (entry != null)
                    {
                        if (!string.IsNullOrEmpty(entry.Description.Description))
                            text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + TypeConverter.ToText(entry.DefaultValue));
                    }
                    text.AppendLine(def.Key + " = " + (entry != null ? entry.GetSerializedValue() : value));
                    text.AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(object sender, LogEventArgs e)
        {
            foreach (ILogListener listener in Listeners.ToArray()) listener.LogEvent(sender, e);
        }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(this, new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
