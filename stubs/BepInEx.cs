// Stand-in for the BepInEx mod loader's plug-in API (BepInEx, BepInEx.Configuration): the plug-in
// attribute, BaseUnityPlugin with its Config, and a config file of [Section] and Key = value lines,
// read at Bind and written whenever a value is set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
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

    public static class Paths
    {
        /// <summary>The folder of the plug-ins' config files; the host and each test set their own.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected BaseUnityPlugin() => Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string path;
        // Sections and keys keep the order they were first seen in.
        readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>();
        readonly Dictionary<(string, string), string> notes = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) Set(section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim(), false);
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            notes[(section, key)] = description;
            T value = defaultValue;
            if (sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out string text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            var entry = new ConfigEntry<T>(this, section, key);
            entry.Value = value;
            return entry;
        }

        internal void Set(string section, string key, string value, bool save = true)
        {
            if (!sections.TryGetValue(section, out var keys)) sections[section] = keys = new Dictionary<string, string>();
            keys[key] = value;
            if (!save) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Each key gets only its "## description" line here. BepInEx also writes the setting's
            // type and default value above each key, with "#" lines.
            File.WriteAllLines(path, sections.SelectMany(s => new[] { "[" + s.Key + "]" }
                .Concat(s.Value.SelectMany(k => (notes.TryGetValue((s.Key, k.Key), out string n) ? new[] { "## " + n } : new string[0])
                    .Append(k.Key + " = " + k.Value))).Append("")));
        }
    }

    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile file;
        readonly string section, key;
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key) { this.file = file; this.section = section; this.key = key; }
        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                file.Set(section, key, value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }
    }
}
