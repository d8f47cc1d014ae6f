// Stand-in for BepInEx 5, the loader: the plugin attribute, BaseUnityPlugin with its Logger and
// Config, a console ManualLogSource and a ConfigFile kept in <config folder>/<GUID>.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config; the host may point it elsewhere.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // One ConfigFile per file, so that a plug-in loaded again binds the same entries.
        private static readonly Dictionary<string, ConfigFile> Files = new();

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            string path = Path.Combine(Paths.ConfigPath, info.GUID + ".cfg");
            if (!Files.TryGetValue(path, out var config))
            {
                Files[path] = config = new ConfigFile(path);
            }

            Config = config;
        }

        public ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to the console. In BepInEx a log source raises an event, and registered
        /// listeners such as the console and the log file write it out.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            File = file;
            Section = section;
            Key = key;
            Description = description;
        }

        internal ConfigFile File { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal string Description { get; }
        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description)
            : base(file, section, key, description) => _value = value;

        public event EventHandler? SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }

                _value = value;
                File.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string Serialized => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<string, string> _stored = new();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!System.IO.File.Exists(path))
            {
                return;
            }

            string section = string.Empty;
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _stored[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (var bound in _entries)
            {
                if (bound.Section == section && bound.Key == key)
                {
                    return (ConfigEntry<T>)bound;
                }
            }

            // A stored text that Convert.ChangeType cannot turn into T throws here, while BepInEx
            // logs a warning and keeps the default. BepInEx also parses through its own TOML
            // converters rather than Convert.
            T value = _stored.TryGetValue(section + "." + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            var entry = new ConfigEntry<T>(this, section, key, value, description);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            string? section = null;
            foreach (var entry in _entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    text.Append('[').Append(section).AppendLine("]").AppendLine();
                }

                text.Append("## ").AppendLine(entry.Description);
                text.Append(entry.Key).Append(" = ").AppendLine(entry.Serialized).AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
