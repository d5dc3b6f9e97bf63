// Stand-in for the InLobbyConfig mod: a plug-in the chainloader can load, and a catalog of mods' settings, built from
// their settings files, whose fields read and set the settings. Not the mod: only what DroneRespawn calls, and what
// that needs.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace InLobbyConfig
{
    [BepInPlugin("com.KingEnderBrine.InLobbyConfig", "InLobbyConfig", "1.0.0")]
    public class InLobbyConfigPlugin : BaseUnityPlugin
    {
        // The catalog is filled afresh by the mods loaded after this one.
        private void Awake() => ModConfigCatalog.entries.Clear();
    }

    public class ModConfigEntry
    {
        public string DisplayName;
        public readonly Dictionary<string, List<Fields.ConfigField>> SectionFields = new();
    }

    public static class ModConfigCatalog
    {
        internal static readonly List<ModConfigEntry> entries = new();

        public static IReadOnlyList<ModConfigEntry> readOnlyEntries => entries;

        public static void Add(ModConfigEntry entry) => entries.Add(entry);
    }
}

namespace InLobbyConfig.Fields
{
    /// <summary>
    /// A field in the lobby for one setting, of any type it has (bool, float, string).
    /// </summary>
    public class ConfigField
    {
        private readonly ConfigEntryBase entry;

        internal ConfigField(ConfigEntryBase entry) => this.entry = entry;

        public string DisplayName => entry.Definition.Key;

        public object Value
        {
            get => entry.BoxedValue;
            set => entry.BoxedValue = value;
        }
    }

    public static class ConfigFieldUtilities
    {
        /// <summary>
        /// An entry with a field for each setting of the file, under its section.
        /// </summary>
        public static ModConfigEntry CreateFromBepInExConfigFile(ConfigFile file, string displayName)
        {
            var modEntry = new ModConfigEntry { DisplayName = displayName };
            foreach (var entry in file.Values)
            {
                if (!modEntry.SectionFields.TryGetValue(entry.Definition.Section, out var fields))
                    modEntry.SectionFields[entry.Definition.Section] = fields = new();
                fields.Add(new ConfigField(entry));
            }
            return modEntry;
        }
    }
}
