// Stand-in for BepInEx: plug-in attributes, BaseUnityPlugin, the Chainloader's plug-in table, a
// ManualLogSource that writes to the console, and a ConfigFile that reads and writes a real .cfg
// file with sections, descriptions, defaults and clamped value ranges.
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
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped in this stub, unlike BepInEx, whose attribute keeps the
        /// dependency GUID and flags so the chainloader can order and check plug-ins.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Folder of the .cfg files; the host sets it.</summary>
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("BepInPlugin attribute missing on " + GetType());
            // Info is always a new PluginInfo in this stub, so it is not the object that
            // Chainloader.Load puts in PluginInfos. BepInEx reuses that table's entry when the
            // GUID is already in it.
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads one plug-in as the chainloader does: its entry goes into PluginInfos, then the
        /// component is added to the manager object so its Awake runs.
        /// </summary>
        public static T Load<T>(GameObject manager) where T : BaseUnityPlugin
        {
            var meta = typeof(T).GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = meta };
            PluginInfos[meta.GUID] = info;
            T plugin = manager.AddComponent<T>();
            info.Instance = plugin;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// This stub has no All member; BepInEx defines All as the union of every level.
    /// </summary>
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        /// <summary>Every line written by any source, for hosts that show the log.</summary>
        public static event Action<LogLevel, string, string> Written;
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data)
        {
            // Lines go straight to the console and to the Written event, which BepInEx lacks.
            // BepInEx instead hands each log event to its registered listeners.
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
            Written?.Invoke(level, SourceName, data?.ToString());
        }
        /// <summary>
        /// Only the info, warning and error helpers exist here; BepInEx also has LogDebug,
        /// LogMessage and LogFatal.
        /// </summary>
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T min, T max)
        {
            // Equal bounds pass this check in this stub, while BepInEx throws unless min is
            // strictly below max.
            if (max.CompareTo(min) < 0) throw new ArgumentException("max must not be below min");
            MinValue = min; MaxValue = max;
        }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() => $"# Acceptable value range: From {TomlTypeConverter.Write(MinValue)} to {TomlTypeConverter.Write(MaxValue)}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        { Description = description ?? ""; AcceptableValues = acceptableValues; }
    }

    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = description ?? new ConfigDescription(""); }
        protected object ClampValue(object v) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;
        public string GetSerializedValue() => TomlTypeConverter.Write(BoxedValue);
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = TomlTypeConverter.Read(text, SettingType); }
            catch (Exception e) { Console.WriteLine($"[Warning:BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored: {e.Message}"); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription description)
            : base(file, def, typeof(T), defaultValue, description) { value = (T)ClampValue(defaultValue); }
        public T Value
        {
            get => value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                // In this stub, every change that survives clamping saves the file, and there is
                // no SettingChanged event. BepInEx raises SettingChanged and saves only while
                // SaveOnConfigSet is on.
                ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public IEnumerable<ConfigDefinition> Keys => entries.Keys;

        public ConfigFile(string path, bool saveOnInit, BepInPlugin owner = null)
        {
            ConfigFilePath = Path.GetFullPath(path);
            this.owner = owner;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(text);
                else orphans[def] = text;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system");
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            entries[def] = entry;
            if (orphans.Remove(def, out string text)) entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null) sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}").AppendLine($"## Plugin GUID: {owner.GUID}").AppendLine();
            var all = entries.Select(e => (e.Key, e.Value.Description.Description, e.Value)).ToList();
            foreach (var o in orphans) all.Add((o.Key, null, null));
            foreach (var group in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"[{group.Key}]").AppendLine();
                foreach (var (def, description, entry) in group)
                {
                    if (entry == null) { sb.AppendLine($"{def.Key} = {orphans[def]}").AppendLine(); continue; }
                    if (!string.IsNullOrEmpty(description)) sb.AppendLine("## " + description.Replace("\n", "\n## "));
                    sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                    sb.AppendLine("# Default value: " + TomlTypeConverter.Write(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    else if (entry.SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    sb.AppendLine($"{def.Key} = {entry.GetSerializedValue()}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    /// <summary>Turns setting values to and from the text written in the file.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// This stub accepts only six kinds of setting. BepInEx's converter also handles the other
        /// numeric types and Unity value types such as Color and Vector3.
        /// </summary>
        public static bool CanConvert(Type t) => t == typeof(string) || t == typeof(bool) || t == typeof(int) || t == typeof(float) || t.IsEnum || t == typeof(KeyboardShortcut);
        public static string Write(object v) => v switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
            null => "",
            _ => v.ToString(),
        };
        public static object Read(string text, Type t)
        {
            if (t == typeof(string)) return text;
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (t == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            throw new ArgumentException("unsupported type " + t);
        }
    }

    /// <summary>A main key with optional modifier keys that must be held with it.</summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        private readonly KeyCode[] modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; this.modifiers = modifiers; }

        private bool ModifiersHeld() => Modifiers.All(Input.GetKey);
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        public static KeyboardShortcut Deserialize(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text == "Not set") return Empty;
            // In this stub, a key name that does not parse throws; SetSerializedValue then catches
            // it and the setting keeps its value. BepInEx instead logs the failure and returns
            // Empty.
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
        public override bool Equals(object o) => o is KeyboardShortcut k && k.MainKey == MainKey && k.Modifiers.SequenceEqual(Modifiers);
        public override int GetHashCode() => MainKey.GetHashCode();
    }
}
