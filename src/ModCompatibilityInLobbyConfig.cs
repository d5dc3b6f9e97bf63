/*
 * Detects the InLobbyConfig plugin and registers a BepInEx config file with it.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using InLobbyConfig;
using InLobbyConfig.Fields;
using System.Runtime.CompilerServices;

namespace DroneRespawn
{
    public static class ModCompatibilityInLobbyConfig
    {
        static bool? _enabled;
        public static bool enabled
        {
            get
            {
                // The plugin lookup runs on first access only; the result is cached.
                if (_enabled == null)
                    _enabled = Chainloader.PluginInfos.ContainsKey("com.KingEnderBrine.InLobbyConfig");

                return _enabled.Value;
            }
        }

        /// <summary>
        /// Kept out of line so InLobbyConfig types are only needed when this method runs, after
        /// checking enabled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void CreateFromBepInExConfigFile(ConfigFile config, string displayName)
        {
            var field = ConfigFieldUtilities.CreateFromBepInExConfigFile(config, displayName);
            ModConfigCatalog.Add(field);
        }
    }
}
