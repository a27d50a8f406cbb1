// Stand-in of the mod loader (BepInEx): a small working replacement of the parts the plug-in calls.
// It loads a plug-in type as the loader does, keeps a settings file per plug-in and prints log lines.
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
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    /// <summary>Folders of the loader; the host's part sets the config folder.</summary>
    public static class Paths
    {
        public static string ConfigPath;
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
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false)[0];
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        /// <summary>Loads a plug-in type as the loader does: its component on a new object, so Awake runs.</summary>
        public static PluginInfo LoadPlugin(Type pluginType)
        {
            // BepInDependency attributes are not read here, so a missing hard dependency does not
            // stop the load, unlike the real loader, which skips a plug-in whose hard dependency
            // is absent.
            var meta = (BepInPlugin)pluginType.GetCustomAttributes(typeof(BepInPlugin), false)[0];
            var info = new PluginInfo { Metadata = meta };
            PluginInfos[meta.GUID] = info;
            var go = new GameObject(meta.Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            // Each plug-in gets its own new object in this stub, while the real loader adds every
            // plug-in as a component of one shared manager object.
            info.Instance = (BaseUnityPlugin)go.AddComponent(pluginType);
            return info;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to standard output, unlike the real source, which raises a log event
        /// that the loader's listeners format and write.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine("[" + level + " : " + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }
        protected ConfigEntryBase(ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description;
        }
        internal string Text => BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// This is a plain property in the stub: setting it neither raises SettingChanged nor saves
        /// the file, as the real entry can.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue => Value;
        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, typeof(T), defaultValue, description) { Value = defaultValue; }
    }

    /// <summary>Settings file at the given path: values saved there are read, missing ones are written with their default.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<ConfigDefinition, string> saved = new Dictionary<ConfigDefinition, string>();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    saved[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T>(def, defaultValue, new ConfigDescription(description));
            if (saved.TryGetValue(def, out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            // Binding the same section and key again makes a fresh entry that replaces the first,
            // whereas the real ConfigFile hands back the entry already bound.
            entries[def] = entry;
            Save();
            return entry;
        }

        void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in entries.Values.GroupBy(e => e.Definition.Section))
            {
                sb.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (var e in group)
                    sb.AppendLine("## " + e.Description.Description).AppendLine(e.Definition.Key + " = " + e.Text).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }
    }
}
