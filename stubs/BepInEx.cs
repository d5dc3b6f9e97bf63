// Stand-in for BepInEx: the chainloader, plug-in attributes, settings files and log sources. Not BepInEx:
// only what the plug-in and the rest of the stand-in use, working the same way.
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
        /// <summary>
        /// The version stays the string that is given here; BepInEx's BepInPlugin parses it into a
        /// System.Version.
        /// </summary>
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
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

    public static class Paths
    {
        public static string GameRootPath { get; internal set; }
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = new("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// Starts the game in <paramref name="gameFolder"/>, each time as a new process, and loads the plug-ins among
        /// the types given: dependencies first, none whose hard dependency is missing.
        /// </summary>
        public static void Start(string gameFolder, params Type[] types)
        {
            RoR2.RoR2Application.StartProcess();
            PluginInfos.Clear();
            Paths.GameRootPath = gameFolder;

            var plugins = types.Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(type => type.GetCustomAttribute<BepInPlugin>().GUID);
            var order = new List<Type>();
            void Visit(Type type)
            {
                if (order.Contains(type)) return;
                foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                    if (plugins.TryGetValue(dependency.DependencyGUID, out var dependencyType)) Visit(dependencyType);
                order.Add(type);
            }
            foreach (var type in plugins.Values) Visit(type);

            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (var type in order)
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }

                var info = PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                try
                {
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                    log.LogInfo($"Loaded [{metadata.Name} {metadata.Version}]");
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(metadata.GUID);
                    log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {e}");
                }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        /// <summary>
        /// The section and key are kept as given here; BepInEx's ConfigDefinition throws on
        /// characters such as =, square brackets or new lines.
        /// </summary>
        internal ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, defaultValue, description) => value = defaultValue;

        /// <summary>
        /// Setting a value saves it to the file.
        /// </summary>
        public T Value
        {
            get => value;
            // Each set saves the file here, even when the value is unchanged, and no
            // SettingChanged event is raised; BepInEx returns early on an equal value and saves
            // only through that change.
            set
            {
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override Type SettingType => typeof(T);

        public override object BoxedValue
        {
            get => Value;
            // A string is converted to T here; BepInEx's BoxedValue setter only casts, so a value
            // of another type throws there.
            set => Value = Parse(value);
        }

        /// <summary>
        /// Takes the value saved in the file, without saving it again.
        /// </summary>
        internal void Load(string text) => value = Parse(text);

        private static T Parse(object value) => (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A settings file in BepInEx's plain format: [Section], then for each setting its ## description,
    /// # Default value and Key = value.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        private readonly Dictionary<(string, string), string> fileValues = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                var section = "";
                foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
                {
                    var equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                    else if (!line.StartsWith("#") && equals > 0) fileValues[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ICollection<ConfigEntryBase> Values => entries.Values;

        /// <summary>
        /// The value saved in the file, else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            entries[(section, key)] = entry;
            if (fileValues.TryGetValue((section, key), out var text)) entry.Load(text);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var writer = new StreamWriter(ConfigFilePath);
            // Only bound settings are written here, so values that were read from the file but not
            // yet bound are dropped on the first save; BepInEx writes such orphaned entries back.
            // No "# Setting type" line or plug-in header is written either.
            foreach (var section in entries.Values.GroupBy(entry => entry.Definition.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                writer.WriteLine();
                foreach (var entry in section)
                {
                    writer.WriteLine($"## {entry.Description}");
                    writer.WriteLine($"# Default value: {ToText(entry.DefaultValue)}");
                    writer.WriteLine($"{entry.Definition.Key} = {ToText(entry.BoxedValue)}");
                    writer.WriteLine();
                }
            }
        }

        private static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes to the console, as BepInEx's console log does.
    /// </summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogError(object data) => Log("Error", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogInfo(object data) => Log("Info", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
