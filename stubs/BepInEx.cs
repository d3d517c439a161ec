// Stand-in for the BepInEx mod loader's API: plug-in attributes, the plug-in base class, its console
// logger and its .cfg file under BepInEx/config in the working folder.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to the console, whereas in BepInEx log entries go to the registered log
        /// listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        public string Description { get; }

        /// <summary>
        /// The acceptable values and tags are dropped here, whereas BepInEx keeps the acceptable
        /// values on the entry and restricts its Value to them.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues, params object[] tags) { Description = description; }
    }

    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it, whereas in BepInEx it also raises SettingChanged and,
        /// by default, saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        readonly string _path;

        public ConfigFile(string path) { _path = path; }

        // Reads "Key = value" under "[section]"; a key the file lacks is written with its default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var lines = new List<string>(File.Exists(_path) ? File.ReadAllLines(_path) : Array.Empty<string>());
            string current = null;
            int sectionEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    if (current == section) sectionEnd = i + 1;
                    continue;
                }
                if (current != section) continue;
                if (line.Length > 0) sectionEnd = i + 1;
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0 || line.Substring(0, eq).Trim() != key) continue;
                try { return new ConfigEntry<T> { Value = Parse<T>(line.Substring(eq + 1).Trim()) }; }
                catch (Exception) { return new ConfigEntry<T> { Value = defaultValue }; }
            }

            var entry = new[] { "## " + description.Description, key + " = " + defaultValue };
            if (sectionEnd < 0) { lines.Add("[" + section + "]"); lines.AddRange(entry); lines.Add(""); }
            else lines.InsertRange(sectionEnd, entry);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }

        static T Parse<T>(string text) =>
            typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }
}
