// Stand-in for BepInEx, the plug-in loader: the plug-in base class with its logger and its config
// file, kept in BepInEx's own form in Paths.ConfigPath/<GUID>.cfg.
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
        public readonly string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public readonly string DependencyGUID;
        /// <summary>
        /// The flags argument is dropped in this stub; BepInEx keeps it in the attribute's Flags.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { DependencyGUID = guid; }
    }

    public static class Paths { public static string ConfigPath; }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string name;
        public ManualLogSource(string name) { this.name = name; }
        public void LogInfo(object data) { System.Console.WriteLine("[Info   :" + name + "] " + data); }
        public void LogWarning(object data) { System.Console.WriteLine("[Warning:" + name + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> found = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        // Reads the values that the file holds, so that Bind takes them over the defaults.
        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) found[section + "|" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice gives a second entry in this stub, and Save
        /// writes it twice; BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, description, defaultValue);
            string text;
            if (found.TryGetValue(section + "|" + key, out text))
            {
                // A value that does not parse keeps the default.
                try { entry.value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so values read from the file but never bound are lost on
        /// save; BepInEx writes those back as well.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.section))
            {
                sb.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var e in section) sb.AppendLine("## " + e.description).AppendLine(e.key + " = " + e.Text).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string section, key, description;
        internal abstract string Text { get; }
    }

    // Setting the value saves the file, as BepInEx does by default.
    public class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        internal T value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
        {
            this.file = file; this.section = section; this.key = key; this.description = description; this.value = value;
        }

        /// <summary>
        /// In this stub every set saves, even an equal value; BepInEx skips an unchanged value and
        /// raises SettingChanged.
        /// </summary>
        public T Value { get { return value; } set { this.value = value; file.Save(); } }

        internal override string Text
        {
            get { return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture); }
        }
    }
}
