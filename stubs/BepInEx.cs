// Stand-in for BepInEx: plug-in attributes, BaseUnityPlugin, a chainloader that loads a game folder's
// BepInEx/plugins and the stand-in mods, config files under BepInEx/config and console log sources. Not BepInEx.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos[metadata.GUID];
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Bootstrap.Chainloader.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        internal static string ConfigPath { get; private set; }

        /// <summary>
        /// Loads the stand-in mods and every plug-in .dll under GAME_FOLDER/BepInEx/plugins, each after the
        /// plug-ins it depends on; one whose hard dependency is missing is skipped.
        /// </summary>
        public static void Start(string gameFolder)
        {
            ManualLogSource log = new ManualLogSource("BepInEx");
            ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            Directory.CreateDirectory(ConfigPath);
            string pluginFolder = Path.Combine(gameFolder, "BepInEx", "plugins");

            List<Type> pending = PluginTypes(typeof(Chainloader).Assembly).ToList();
            if (Directory.Exists(pluginFolder))
            {
                foreach (string file in Directory.GetFiles(pluginFolder, "*.dll", SearchOption.AllDirectories))
                {
                    pending.AddRange(PluginTypes(Assembly.LoadFrom(file)));
                }
            }

            GameObject manager = new GameObject("BepInEx_Manager");
            while (pending.Count > 0)
            {
                // The first plug-in none of whose dependencies still waits; in a cycle, simply the first.
                Type next = pending.FirstOrDefault(type => type.GetCustomAttributes<BepInDependency>()
                    .All(dependency => !pending.Any(other => other.GetCustomAttribute<BepInPlugin>().GUID == dependency.DependencyGUID))) ?? pending[0];
                pending.Remove(next);

                BepInPlugin metadata = next.GetCustomAttribute<BepInPlugin>();
                BepInDependency missing = next.GetCustomAttributes<BepInDependency>()
                    .FirstOrDefault(dependency => dependency.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(dependency.DependencyGUID));
                if (missing != null)
                {
                    log.LogError("Could not load [" + metadata.Name + "] because its dependency " + missing.DependencyGUID + " is missing.");
                    continue;
                }

                log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                PluginInfo info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(next);
            }
            log.LogInfo("Chainloader startup complete");
        }

        private static IEnumerable<Type> PluginTypes(Assembly assembly)
        {
            return assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(BaseUnityPlugin)) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() != null);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Setting Value changes only this object and leaves the file alone; BepInEx's ConfigEntry
        /// raises SettingChanged and saves the file when its Value is set.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>A .cfg file: "[Section]" lines, "## description" comments and "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _written = new Dictionary<string, string>();
        private readonly SortedDictionary<string, string> _entries = new SortedDictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// saveOnInit is ignored: a missing file is first written at the first Bind, whereas
        /// BepInEx saves it at once when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _written[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>Reads the value the file holds for the key, else the default, and writes the file back with it.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string written;
            T value = _written.TryGetValue(section + "\n" + key, out written)
                ? (T)Convert.ChangeType(written, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            _entries[section + "\n" + key] = "## " + description + "\n# Setting type: " + typeof(T).Name +
                "\n# Default value: " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture) +
                "\n" + key + " = " + Convert.ToString(value, CultureInfo.InvariantCulture) + "\n";
            Save();
            // Each call returns a new entry, even for a key bound before; BepInEx hands back the
            // entry it already made for that key.
            return new ConfigEntry<T>(value);
        }

        private void Save()
        {
            // Only keys bound in this run are written, so keys read from the file but never bound
            // are dropped; BepInEx keeps those as orphaned entries and writes them back.
            StringBuilder text = new StringBuilder();
            string section = null;
            foreach (KeyValuePair<string, string> entry in _entries)
            {
                string entrySection = entry.Key.Substring(0, entry.Key.IndexOf('\n'));
                if (entrySection != section)
                {
                    section = entrySection;
                    text.Append("[" + section + "]\n\n");
                }
                text.Append(entry.Value + "\n");
            }
            File.WriteAllText(_path, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints "[Level:Source] text" lines to the console.</summary>
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + _sourceName + "] " + data);
        }
    }
}
