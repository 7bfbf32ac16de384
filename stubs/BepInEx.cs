// Stand-in for the mod loader (BepInEx) and the one HarmonyX member the plug-in calls: only the members the plug-in uses.
// The config file is real: <Paths.ConfigPath>/<guid>.cfg, read at load and written as [Section] and "key = value" lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are dropped here; BepInEx keeps the dependency's GUID and minimum version
        /// and checks them before it loads the plug-in.
        /// </summary>
        public BepInDependency(string guid, string minVersion) { }
    }

    public static class Paths
    {
        /// <summary>The writable config folder; the host sets it before loading plug-ins.</summary>
        public static string ConfigPath { get; set; } = "config";
    }

    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Goes only to the console here; BepInEx passes each message to its log listeners, the
        /// disk log among them.
        /// </summary>
        void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{source}] {data}");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
        public ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string section, string key), string> stored = new Dictionary<(string, string), string>();
        readonly Dictionary<(string section, string key), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Contains('=') && !line.StartsWith("#")) stored[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>A key bound twice gives the same entry; a new key is written to the file at once.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out var known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(defaultValue, configDescription ?? new ConfigDescription(""));
            if (stored.TryGetValue((section, key), out var text)) entry.BoxedValue = ConfigEntryBase.Parse(text, typeof(T));
            entries[(section, key)] = entry;
            Save();
            return entry;
        }
        public void Save()
        {
            foreach (var pair in entries) stored[pair.Key] = ConfigEntryBase.Format(pair.Value.BoxedValue);
            var lines = new List<string>();
            foreach (var group in stored.GroupBy(p => p.Key.section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var p in group)
                {
                    // Only a ## description line goes above each key here; BepInEx also writes the
                    // setting type, default value and acceptable values as # comments.
                    if (entries.TryGetValue(p.Key, out var e) && e.Description.Description != "") lines.Add("## " + e.Description.Description);
                    lines.Add(p.Key.key + " = " + p.Value);
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; set; }
        /// <summary>
        /// Enums fail here, since Convert.ChangeType cannot turn a string into one; BepInEx's
        /// TomlTypeConverter parses them.
        /// </summary>
        internal static object Parse(string text, Type type) =>
            type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        internal static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(T defaultValue, ConfigDescription description) { Description = description; Value = defaultValue; }
        public T Value
        {
            get => value;
            // Setting a value here neither raises SettingChanged nor saves the file, as BepInEx
            // does by default.
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    /// <summary>One key: IsPressed while held, IsDown in the frame it went down.</summary>
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        /// <summary>
        /// Modifiers are dropped here; BepInEx keeps them, requires them held for IsDown and
        /// IsPressed, and writes them out with the main key.
        /// </summary>
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => MainKey = mainKey;
        public bool IsPressed() => UnityEngine.Input.GetKey(MainKey);
        public bool IsDown() => UnityEngine.Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
        public static KeyboardShortcut Deserialize(string text) => new KeyboardShortcut(Enum.TryParse(text, out KeyCode key) ? key : KeyCode.None);
    }
}

namespace BepInEx
{
    /// <summary>HarmonyX (shipped with the loader): UnpatchSelf, handed on to Lib.Harmony's UnpatchAll with the instance's own id.</summary>
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
