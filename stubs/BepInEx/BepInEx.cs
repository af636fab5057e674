// Stand-in for the BepInEx mod loader: plug-in attributes, the base plug-in class, the
// chainloader that creates each plug-in and calls its Awake, and the config file that reads and
// writes <config dir>/<plugin GUID>.cfg.
using System;
using System.Collections.Generic;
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Marks a plug-in as installed, as if the loader had found it.</summary>
        public static void AddInstalled(string guid) =>
            PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };

        /// <summary>Creates every [BepInPlugin] class of the assembly on the manager object, which
        /// runs its Awake.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var manager = GameObject.Find("BepInEx_Manager") ?? new GameObject("BepInEx_Manager");
            var loaded = new List<BaseUnityPlugin>();
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = assembly.Location };
                var plugin = (BaseUnityPlugin)manager.AddComponent(type);
                PluginInfos[meta.GUID] = plugin.Info;
                loaded.Add(plugin);
            }
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only warnings and errors exist in this stub, and both go to the world log. The BepInEx
    /// ManualLogSource also has LogInfo, LogDebug, LogMessage and others, and it hands each entry
    /// to its log listeners.
    /// </summary>
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) => this.source = source;
        public void LogWarning(object data) => World.log($"[Warning:{source}] {data}");
        public void LogError(object data) => World.log($"[Error  :{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) => Description = description;
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        internal abstract string Serialize();
        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        public override Type SettingType => typeof(T);
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                // This stub saves on every change of value, ignoring SaveOnConfigSet, and never
                // clamps. In BepInEx, a change saves only when SaveOnConfigSet is true, and a
                // value is first clamped by the entry's acceptable values.
                ConfigFile?.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void Init(T v) => value = v;
        internal override string Serialize() => TomlValue.Write(value);
        internal override void Parse(string text) => value = (T)TomlValue.Read(text, typeof(T));
    }

    static class TomlValue
    {
        public static string Write(object v) => v switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(System.Globalization.CultureInfo.InvariantCulture),
            double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
            KeyboardShortcut k => k.ToString(),
            _ => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture),
        };
        public static object Read(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(s);
            return Convert.ChangeType(s, t, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        readonly Dictionary<(string, string), string> orphans = new();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigDefinition> Keys => entries.Select(e => e.Definition);

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            Reload();
            if (saveOnInit) Save();
        }

        /// <summary>
        /// BepInEx's Reload clears the orphans and pushes each value it reads into an entry already
        /// bound under that section and key. This stub only adds what it reads to the orphans, so
        /// entries that are already bound keep their values.
        /// </summary>
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int i = line.IndexOf('=');
                    orphans[(section, line[..i].Trim())] = line[(i + 1)..].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T> { Definition = new ConfigDefinition(section, key), Description = configDescription, DefaultValue = defaultValue };
            entry.Init(defaultValue);
            if (orphans.TryGetValue((section, key), out var text))
            {
                try { entry.Parse(text); } catch (FormatException) { entry.Init(defaultValue); }
                orphans.Remove((section, key));
            }
            entries.Add(entry);
            entry.ConfigFile = this;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var w = new StreamWriter(ConfigFilePath);
            if (owner != null) w.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
            foreach (var group in entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.WriteLine($"[{group.Key}]\n");
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) w.WriteLine("## " + e.Description.Description.Replace("\n", "\n## "));
                    w.WriteLine($"# Setting type: {e.SettingType.Name}");
                    w.WriteLine($"# Default value: {TomlValue.Write(e.DefaultValue)}");
                    w.WriteLine($"{e.Definition.Key} = {e.Serialize()}\n");
                }
            }
            // Orphans go after all bound sections, each under its own header, so the same section
            // can appear twice. BepInEx writes orphans and bound entries together, grouped by
            // section.
            foreach (var o in orphans) w.WriteLine($"[{o.Key.Item1}]\n{o.Key.Item2} = {o.Value}\n");
        }
    }

    /// <summary>
    /// Only a main key is kept here; the BepInEx KeyboardShortcut also holds modifier keys.
    /// </summary>
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;
        public static KeyboardShortcut Empty => new(KeyCode.None);
        public override string ToString() => MainKey == KeyCode.None ? "" : MainKey.ToString();
        public static KeyboardShortcut Deserialize(string s) => string.IsNullOrEmpty(s) ? Empty : new KeyboardShortcut(Enum.Parse<KeyCode>(s, true));
    }
}
