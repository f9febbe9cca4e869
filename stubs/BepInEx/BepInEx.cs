// Stand-in for the BepInEx mod loader's plug-in API, written for this project from what src/
// calls: the plug-in attributes, BaseUnityPlugin with its Logger, Config and Info, and Paths.
// The host loads plug-ins with PluginLoader, as the mod loader does.
using System;
using System.Collections.Generic;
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
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    /// <summary>Folders under BepInEx/ in the current directory.</summary>
    public static class Paths
    {
        /// <summary>
        /// Rooted at the current directory, where BepInEx roots these folders at the game's install
        /// folder.
        /// </summary>
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            // This stub only reads the file, where BepInEx's ConfigFile also writes it, with the
            // bound defaults, when settings are bound or changed.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }

    /// <summary>Finds the [BepInPlugin] classes in the DLLs of a folder and adds each to a new GameObject.</summary>
    public static class PluginLoader
    {
        /// <summary>
        /// The BepInEx chainloader puts every plug-in on one manager object and orders plug-ins by
        /// their BepInDependency attributes. Here, each plug-in gets its own GameObject named by
        /// its GUID, and plug-ins load in the order their files and types come.
        /// </summary>
        public static List<BaseUnityPlugin> LoadFrom(string folder)
        {
            var plugins = new List<BaseUnityPlugin>();
            foreach (string dll in Directory.GetFiles(folder, "*.dll"))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (Exception) { continue; }
                foreach (Type t in types)
                {
                    BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    var go = new GameObject(meta.GUID);
                    plugins.Add((BaseUnityPlugin)go.AddComponent(t));
                }
            }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        private void Log(string level, object data) => System.Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
        internal ConfigEntry(T value) { Value = value; }
    }

    /// <summary>Reads "[Section]" and "Key = value" lines; keys that are missing keep their defaults.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) m_values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (m_values.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception) { }
            }
            return new ConfigEntry<T>(value);
        }
    }
}
