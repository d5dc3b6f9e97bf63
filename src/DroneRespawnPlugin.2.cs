using BepInEx;
using BepInEx.Configuration;
using RoR2.Scripts.GameBehaviors;
using System;

namespace DroneRespawn
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(ModCompatibilityInLobbyConfig.PluginGUID, BepInDependency.DependencyFlags.SoftDependency)]
    public class DroneRespawnPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is built from the author and name constants, so renaming either changes the
        /// identity other plugins depend on.
        /// </summary>
        public const string PluginGUID = PluginAuthor + "." + PluginName;
        public const string PluginAuthor = "ExampleAuthor";
        public const string PluginName = "DroneRespawn";
        public const string PluginVersion = "1.0.1";

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> SecondsPerGold;
        public static ConfigEntry<float> EquipmentDroneSeconds;
        public static ConfigEntry<bool> MergedDronesKeepItems;
        public static ConfigEntry<bool> DroneTechDronesWait;
        public static ConfigEntry<bool> DronesEnterEveryStage;
        public static ConfigEntry<bool> NoUselessItemsForDrones;


        public void Awake()
        {
            Log.Init(Logger);

            // Settings are bound before the lobby config reads the file and before any hook can
            // read a value.
            Enabled = Config.Bind("Main", "Enabled", true, "A player's destroyed drone or turret leaves no broken one but comes back next to its owner after a while, like the Drone Operator's drones, also a drone lost over a pit. It keeps its items and equipment.");
            // The time is seconds per gold times the base price times the upgrade factor, e.g. 1
            // second per gold on a 40 gold drone with two upgrades gives 40 × 1.4 = 56 seconds.
            SecondsPerGold = Config.Bind("Main", "Seconds per gold", 1f, "How long a destroyed drone or turret takes to come back, per gold it costs to buy before the difficulty raises it, e.g. 40 seconds for a Gunner Drone (40 gold), 350 for a TC-280 (350 gold) and 35 for a Gunner Turret (35 gold). Each upgrade from the Drone Combiner Station adds 20%, as it does to the price.");
            EquipmentDroneSeconds = Config.Bind("Main", "Equipment Drone seconds", 100f, "How long an Equipment Drone takes to come back, whose repair costs an equipment rather than gold; also any other drone whose repair isn't paid in gold.");
            MergedDronesKeepItems = Config.Bind("Drone Combiner Station", "Merged drones keep items", true, "When the Drone Combiner Station merges two drones, the one it keeps gets the higher count of each item of the two, not their sum, and the other's equipment if it has none. Normally the other drone's items are lost.");
            DroneTechDronesWait = Config.Bind("Drone Operator", "Drones wait for their Drone Operator", true, "A Drone Operator's drone that is destroyed while they are another survivor for a while, e.g. during a survivor swap, comes back as it was once they are a Drone Operator again, instead of being lost with its items. A player who was a Drone Operator only for a while loses the drones once they are their own survivor again.");
            DronesEnterEveryStage = Config.Bind("Stages", "Drones enter every stage", false, "Your drones also come along into the stages that normally keep allies out, e.g. the Bazaar or Void Fields.");
            NoUselessItemsForDrones = Config.Bind("Items", "No useless items for drones", true, "The Drone Upgrade Station doesn't offer items that do nothing on a drone, e.g. Rusted Key, Sale Star or Roll of Pennies. The README lists them all.");

            // InLobbyConfig is a soft dependency, so its bridge is touched only when that mod is
            // loaded.
            if (ModCompatibilityInLobbyConfig.enabled)
            {
                ModCompatibilityInLobbyConfig.CreateFromBepInExConfigFile(Config, "Drone Respawn");
            }

            // Hooks go in after the settings are bound, since each handler reads them.
            DroneReturn.Hook();
            DroneMerge.Hook();
            DroneTechDrones.Hook();
            DroneStageEntry.Hook();
            DroneItems.Hook();
        }
    }
}
