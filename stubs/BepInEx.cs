// Stand-in for BepInEx 5: the plug-in attributes and base class, the .cfg file (really read and
// written), the console log source and a chainloader that loads a plug-in DLL.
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
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess(string ProcessName) : Attribute
    {
        public string ProcessName { get; } = ProcessName;
    }

    public sealed class PluginInfo(string location)
    {
        public string Location { get; } = location;
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo(GetType().Assembly.Location);
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Adds each plug-in class of the DLL to one manager object.</summary>
        public static void LoadPlugins(string dllPath)
        {
            var manager = new GameObject("BepInEx_Manager");
            // Every class with BepInPlugin is added, with no check of BepInProcess, dependencies
            // or repeated GUIDs, all of which the BepInEx chainloader applies before it loads a
            // plug-in.
            foreach (var (type, metadata) in Assembly.LoadFrom(dllPath).GetTypes()
                .Select(t => (t, t.GetCustomAttribute<BepInPlugin>())).Where(p => p.Item2 != null))
            {
                new ManualLogSource("BepInEx").LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                manager.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string? description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public ConfigDefinition Definition { get; } = definition;
        public string? Description { get; } = description;
        internal abstract string Serialized { get; }
        internal abstract void Deserialize(string text);
    }

    public sealed class ConfigEntry<T>(ConfigFile file, ConfigDefinition definition, T defaultValue, string? description)
        : ConfigEntryBase(file, definition, description)
    {
        private T value = defaultValue;

        /// <summary>Setting it saves the file while SaveOnConfigSet is on.</summary>
        public T Value
        {
            get => value;
            // The file is saved on each assignment, even of an equal value, and no SettingChanged
            // event is raised, where BepInEx skips an equal value and raises that event.
            set
            {
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        internal override string Serialized => Convert.ToString(value, CultureInfo.InvariantCulture)!;

        // Enums by name; a value that does not parse keeps the default.
        internal override void Deserialize(string text)
        {
            try { value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException or ArgumentException) { }
        }
    }

    /// <summary>An INI file of [Section] headers, "Key = Value" lines and # comments.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = [];
        // Values read that no Bind has claimed; Save keeps them.
        private readonly Dictionary<ConfigDefinition, string> orphans = [];
        private readonly string path;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!File.Exists(path))
            {
                if (saveOnInit) Save();
                return;
            }
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => !l.StartsWith("#")))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.IndexOf('=') is > 0 and var split)
                    orphans[new(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string? description = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            if (orphans.TryGetValue(definition, out var text)) entry.Deserialize(text);
            orphans.Remove(definition);
            entries[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) => entries.Remove(key);

        /// <summary>
        /// Only section headers, descriptions and values are written; BepInEx also writes a file
        /// header and, for each setting, comments giving its type and default value.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            var values = entries.Values.Select(e => (e.Definition, Text: e.Serialized, e.Description))
                .Concat(orphans.Select(o => (Definition: o.Key, Text: o.Value, Description: (string?)null)));
            foreach (var section in values.GroupBy(v => v.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{section.Key}]");
                foreach (var (definition, text, description) in section)
                {
                    lines.Add("");
                    if (description != null) lines.Add($"## {description}");
                    lines.Add($"{definition.Key} = {text}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, lines);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit { }
}
