// Stand-in for BepInEx, the plug-in loader, which can't be had here. Plain: plug-in attributes, a
// plug-in base that gets its logger and settings before Awake, and a console logger. Its settings
// file is real: BepInEx/config/<GUID>.cfg under the working folder, read on start and written on
// every change, so a user can edit it between runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        /// <summary>
        /// Flags is dropped here; BepInEx keeps it and skips plug-ins whose hard dependencies are
        /// missing, which Chainloader.Load here never checks.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // Without BepInPlugin this throws NullReferenceException; BepInEx throws
            // InvalidOperationException naming the missing attribute.
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // What the loader does for a plug-in type: an object with the plug-in on it (so Awake runs),
        // recorded under its GUID.
        public static T Load<T>() where T : BaseUnityPlugin, new()
        {
            BepInPlugin meta = typeof(T).GetCustomAttribute<BepInPlugin>();
            var host = new GameObject("BepInEx_Manager");
            PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            T plugin = host.AddComponent<T>();
            PluginInfos[meta.GUID].Instance = plugin;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Every line written, with its level, for the host's part to read.
        public static readonly List<string> History = new List<string>();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            History.Add(line);
            Console.WriteLine(line);
        }
        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Not checked here; BepInEx rejects sections and keys holding characters such as newlines,
        /// quotes or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile file;
        private T _value;
        public T Value
        {
            get => _value;
            set
            {
                // Saves on every set, even when the value is unchanged; BepInEx skips unchanged
                // values and raises SettingChanged, which this stub lacks.
                _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                file?.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; kept and written back.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            // Another T under the same key adds a second entry here, where BepInEx's Bind throws a
            // cast error.
            if (_entries.FirstOrDefault(e => e.Definition.Equals(definition)) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T> { Definition = definition, Description = configDescription, DefaultValue = defaultValue };
            T value = defaultValue;
            if (_orphans.TryGetValue(definition, out string text))
            {
                // Convert.ChangeType can't make enums and only FormatException is caught, so an
                // enum setting throws here; BepInEx parses enums and keeps the default, with a
                // warning, on bad text.
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
                _orphans.Remove(definition);
            }
            _entries.Add(entry);
            entry.Value = value;
            entry.file = this;
            Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key)
        {
            bool removed = _entries.RemoveAll(e => e.Definition.Equals(key)) > 0 | _orphans.Remove(key);
            Save();
            return removed;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var lines = new List<string>();
            // Sections keep their order of first use and no header is written; BepInEx sorts
            // sections by name under a plug-in header.
            var sections = _entries.Select(e => e.Definition.Section).Concat(_orphans.Keys.Select(k => k.Section)).Distinct();
            foreach (string section in sections)
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in _entries.Where(e => e.Definition.Section == section))
                {
                    lines.Add("## " + e.Description.Description);
                    lines.Add("# Setting type: " + e.DefaultValue.GetType().Name);
                    lines.Add("# Default value: " + Format(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) lines.Add(e.Description.AcceptableValues.ToDescriptionString());
                    lines.Add(e.Definition.Key + " = " + Format(e.BoxedValue));
                    lines.Add("");
                }
                foreach (var o in _orphans.Where(o => o.Key.Section == section))
                {
                    lines.Add(o.Key.Key + " = " + o.Value);
                    lines.Add("");
                }
            }
            File.WriteAllLines(_path, lines);
        }

        /// <summary>
        /// A bool is written True or False here, where BepInEx writes true or false.
        /// </summary>
        private static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
