// Stand-in for BepInEx 6 (IL2CPP): the plug-in attribute, paths, logging, the config file and
// the BasePlugin that BepInEx creates and loads.
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, while BepInEx's attribute parses it and
        /// exposes it as Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder inside the game's folder.</summary>
        public static string BepInExRootPath { get; set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console as "[Level  :Source] message".</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        /// <summary>
        /// Writes straight to the console here, whereas BepInEx hands each message to its
        /// registered log listeners, such as the console and disk logs.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Nothing checks that min is below max here, while BepInEx's range throws when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
    }

    /// <summary>A setting. Values read or set pass through the description's acceptable values.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value = default!;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue!, description) => Value = defaultValue;

        public T Value
        {
            get => _value;
            // Setting a value here only clamps it; BepInEx also raises SettingChanged and, with
            // SaveOnConfigSet on by default, rewrites the file.
            set => _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value!);
        }

        public override object BoxedValue => _value!;
    }

    /// <summary>A .cfg file: read when opened, written again with every entry bound.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.IndexOf('=') is int eq and > 0)
                    _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key twice adds a second entry here, whereas BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (_read.TryGetValue((section, key), out string? text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            var text = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{group.Key}]").AppendLine();
                foreach (var e in group)
                {
                    text.AppendLine("## " + e.Description.Description)
                        .AppendLine("# Setting type: " + e.DefaultValue.GetType().Name)
                        .AppendLine("# Default value: " + Format(e.DefaultValue));
                    text.AppendLine($"{e.Key} = {Format(e.BoxedValue)}").AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture)!;
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>What BepInEx creates for a plug-in class before it calls <see cref="Load"/>.</summary>
    public abstract class BasePlugin
    {
        private static GameObject? _manager;

        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Directory.CreateDirectory(Paths.ConfigPath);
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Registers the type with Il2Cpp and adds it to BepInEx's manager object, which
        /// survives scene loads.</summary>
        public T AddComponent<T>() where T : Component
        {
            ClassInjector.RegisterTypeInIl2Cpp<T>();
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            return _manager.AddComponent<T>();
        }
    }
}
