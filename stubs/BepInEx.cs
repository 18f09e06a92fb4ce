// Stand-in for BepInEx, which no registry serves. It holds only what the plugin, the example and
// the tests call: the plugin base class with its logger and config file, the plugin attribute,
// the config folder, .cfg files read and written as BepInEx lays them out, and a console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        /// <summary>The folder of the plugins' .cfg files; the loader sets it.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// Reads "[Section]" and "Key = Value" lines; a missing file is written with every bound
    /// entry, each under its description as a comment.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly bool created;
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, Func<string> Text, string Description)> bound =
            new List<(string, string, Func<string>, string)>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            created = !File.Exists(path);
            if (created) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    read[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>The entry with the file's value, or the default when the file has none it can read.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            try
            {
                if (read.TryGetValue(section + "." + key, out string text))
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
            bound.Add((section, key, () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture).ToLowerInvariant(), description));
            if (created) Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var section in new SortedSet<string>(bound.ConvertAll(b => b.Section)))
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (var entry in bound.FindAll(b => b.Section == section))
                {
                    lines.Add("## " + entry.Description);
                    lines.Add(entry.Key + " = " + entry.Text());
                    lines.Add("");
                }
            }
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints every level to the console, as "[Level  :Source] message".</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
