// Stand-in for the BepInEx plugin loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the
// plugin attribute, a base class that gives a plugin its config file and logger, and a config file
// that is really read and written ("[Section]" then "Key = value" lines, "#" starting a comment).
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
        /// <summary>
        /// Version is dropped here; BepInEx keeps it on the attribute as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Serialized { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, T defaultValue) { this.file = file; value = defaultValue; }

        public T Value
        {
            get { return value; }
            set { this.value = value; if (file.SaveOnConfigSet) file.Save(); }
        }

        internal override string Serialized
        {
            get { return Convert.ToString(value, CultureInfo.InvariantCulture); }
            set { this.value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<string, string> fromFile = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly string path;
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                    {
                        int eq = line.IndexOf('=');
                        fromFile[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            else if (saveOnInit) Save();
        }

        // The file's value wins over the default; a value that does not parse keeps the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = "")
        {
            // Binding the same section and key twice adds a second entry here, and both are saved;
            // BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            if (fromFile.TryGetValue(section + "." + key, out string text))
            {
                try { entry.Serialized = text; }
                catch (FormatException) { Console.WriteLine("[Warning:BepInEx] bad value for " + key + ": " + text); }
            }
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Writes only sections, descriptions and values; BepInEx's own file also carries a header,
        /// plus setting type and default value lines.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in group)
                {
                    lines.Add("## " + e.Description);
                    lines.Add(e.Key + " = " + e.Serialized);
                    lines.Add("");
                }
            }
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + sourceName + "] " + data); }
    }
}
