// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging,
// BepInEx.Bootstrap): plugin base class and attributes, a real .cfg ConfigFile, log sources and a
// small loader. A plain stand-in written for this project from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            try { this.Version = new Version(Version); }
            catch { this.Version = null; }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; protected set; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() { return Metadata.Name + " " + Metadata.Version; }
    }

    // Folders of the loader. The host may point them elsewhere before loading plug-ins.
    public static class Paths
    {
        /// <summary>
        /// Defaults to a config folder under the working directory, and the host can set it. In
        /// BepInEx this path is read-only and lies under the BepInEx folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // As the loader does: metadata from the class's [BepInPlugin], set up before Awake runs.
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null)
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName +
                    " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info))
            {
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
                Chainloader.PluginInfos[meta.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    // The stand-in's loader: loads one plug-in DLL and starts its [BepInPlugin] class.
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static BaseUnityPlugin LoadPlugin(string dllPath)
        {
            string full = Path.GetFullPath(dllPath);
            string simple = AssemblyName.GetAssemblyName(full).Name;
            Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == simple)
                ?? Assembly.LoadFrom(full);
            // Only the first [BepInPlugin] class found in the DLL is started, and
            // [BepInDependency] is never read. BepInEx starts every plug-in class it finds, orders
            // them by their dependencies, and skips any plug-in whose dependency is missing.
            Type type = asm.GetTypes().FirstOrDefault(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract
                && Attribute.IsDefined(t, typeof(BepInPlugin)));
            if (type == null) throw new InvalidOperationException("No [BepInPlugin] class in " + full);
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            // A plug-in loads once per process.
            if (PluginInfos.TryGetValue(meta.GUID, out PluginInfo known) && known.Instance)
                return known.Instance;
            PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = full };
            // Each plug-in gets a GameObject of its own, named after the plug-in. BepInEx adds
            // every plug-in as a component of one shared manager object.
            var go = new GameObject(meta.Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return (BaseUnityPlugin)go.AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; protected set; }
        public LogLevel Level { get; protected set; }
        public ILogSource Source { get; protected set; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() { return string.Format("[{0,-7}:{1}] {2}", Level, Source.SourceName, Data); }
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, e);
            // Every line goes straight to Logger.Publish, so a source made with new and never
            // added to Logger.Sources (such as ConfigFile.Log) still reaches the console and
            // Logger.LogEvent. In BepInEx, listeners hear only the sources registered in
            // Logger.Sources.
            Logger.Publish(this, e);
        }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }

    // Every source's lines go to the console and to LogEvent (tests listen there).
    public static class Logger
    {
        public static readonly List<ILogSource> Sources = new List<ILogSource>();
        public static event EventHandler<LogEventArgs> LogEvent;
        public static bool WriteToConsole = true;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var s = new ManualLogSource(sourceName);
            Sources.Add(s);
            return s;
        }

        internal static void Publish(object sender, LogEventArgs e)
        {
            if (WriteToConsole) Console.WriteLine(e.ToString());
            LogEvent?.Invoke(sender, e);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key)
        {
            Check(section);
            Check(key);
            Section = section;
            Key = key;
        }
        static void Check(string s)
        {
            if (s == null) throw new ArgumentNullException();
            if (s != s.Trim() || s.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                throw new ArgumentException("Cannot use whitespace at the ends or any of the characters = \\n \\t \\ \" ' [ ] in a section or key: " + s);
        }
        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section.GetHashCode() * 397) ^ Key.GetHashCode(); }
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) { return Equals(a, b); }
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) { return !Equals(a, b); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " +
                TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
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

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() { return TomlTypeConverter.ConvertToString(BoxedValue, SettingType); }

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " +
                    e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null) return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender) { ConfigFile.OnSettingChanged(sender, this); }

        public virtual void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Replace("\r", "").Split('\n'))
                    writer.WriteLine("## " + line);
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get { return typedValue; }
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(this));
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    // The .cfg file: [Section] headers, "## description" and "# ..." comment lines, "Key = value".
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose entry has not been bound (yet); kept and saved back.
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;
        bool loading;
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new ArgumentException("The setting " + configDefinition + " is already bound with type " + existing.SettingType.Name);
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (orphans.TryGetValue(configDefinition, out string saved))
            {
                loading = true;
                try { entry.SetSerializedValue(saved); }
                finally { loading = false; }
                orphans.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            loading = true;
            try
            {
                orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    ConfigDefinition def;
                    try { def = new ConfigDefinition(section, key); }
                    catch (ArgumentException) { continue; }
                    if (entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else orphans[def] = value;
                }
            }
            finally { loading = false; }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var all = entries.Select(p => new { p.Key, entry = p.Value, value = (string)null })
                .Concat(orphans.Select(p => new { p.Key, entry = (ConfigEntryBase)null, value = p.Value }));
            using (var w = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
            {
                if (owner != null)
                {
                    w.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                    w.WriteLine("## Plugin GUID: " + owner.GUID);
                    w.WriteLine();
                }
                foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine("[" + section.Key + "]");
                    foreach (var item in section.OrderBy(x => x.Key.Key, StringComparer.Ordinal))
                    {
                        w.WriteLine();
                        item.entry?.WriteDescription(w);
                        w.WriteLine(item.Key.Key + " = " + (item.entry != null ? item.entry.GetSerializedValue() : item.value));
                    }
                    w.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (!loading && SaveOnConfigSet && entries.ContainsKey(changed.Definition)) Save();
        }
    }

    // Text form of config values (invariant culture).
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            // Only strings, bools, enums, KeyboardShortcut and the built-in numeric types are
            // accepted, so Bind throws for anything else. BepInEx also converts Unity's Color,
            // Vector2, Vector3, Vector4 and Quaternion.
            return type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut)
                || type == typeof(float) || type == typeof(double) || type == typeof(decimal) || type == typeof(int)
                || type == typeof(uint) || type == typeof(long) || type == typeof(ulong) || type == typeof(short)
                || type == typeof(ushort) || type == typeof(byte) || type == typeof(sbyte);
        }

        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (type.IsEnum) return value.ToString();
            if (type == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(double)) return ((double)value).ToString(CultureInfo.InvariantCulture);
            if (CanConvert(type)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert from type " + type);
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (type == typeof(string)) return Unescape(value);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (CanConvert(type)) return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert to type " + type);
        }

        static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
        }

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }

    // A key with optional modifier keys, read from UnityEngine.Input. Text form: "F5", "LeftControl + X".
    public struct KeyboardShortcut
    {
        static readonly KeyCode[] modifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand, KeyCode.RightCommand
        };
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None && modifiers != null && modifiers.Length > 0)
                throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
            MainKey = mainKey;
            this.modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return modifiers ?? new KeyCode[0]; } }

        bool ModifiersHeld()
        {
            foreach (KeyCode k in Modifiers) if (!Input.GetKey(k)) return false;
            return true;
        }
        /// <summary>
        /// The shortcut fires when the main key goes down and its own modifiers are held; other
        /// held modifier keys do not stop it. In BepInEx, IsDown is false while a modifier key
        /// outside the shortcut is held.
        /// </summary>
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld(); }

        public string Serialize()
        {
            if (MainKey == KeyCode.None) return "None";
            return string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString()));
        }

        // The main key is the one part that is not a modifier key (else the last part).
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = str.Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
                if (keys.Length == 0) return Empty;
                KeyCode[] plain = keys.Where(k => !modifierKeys.Contains(k)).ToArray();
                KeyCode main = plain.Length == 1 ? plain[0] : keys[keys.Length - 1];
                return new KeyboardShortcut(main, keys.Where(k => k != main).ToArray());
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogError("Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public override string ToString() { return MainKey == KeyCode.None ? "Not set" : Serialize(); }
        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut o && MainKey == o.MainKey && Modifiers.SequenceEqual(o.Modifiers);
        }
        public override int GetHashCode()
        {
            int h = (int)MainKey;
            foreach (KeyCode k in Modifiers) h = h * 31 + (int)k;
            return h;
        }
    }
}
