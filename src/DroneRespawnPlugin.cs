/*
 * Registers the plugin, binds its seven config entries in Awake and then installs each feature's
 * hooks. The entries are static fields, so the hooks can read them from anywhere. The shown hooks
 * read .Value each time they run, so a changed setting applies at the next drone death, merge,
 * stage start or station use. ItemStringParser is required for the plugin to load. The in-lobby
 * config mod is optional and is only used when it is present.
 */
using BepInEx;
using BepInEx.Configuration;

namespace DroneRespawn;

/// <summary>
/// A soft dependency only affects load order; without that mod the plugin still loads and the
/// in-lobby registration below is skipped.
/// </summary>
[BepInDependency("com.KingEnderBrine.InLobbyConfig", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Def.ItemStringParser", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
public class DroneRespawnPlugin : BaseUnityPlugin
{
    public const string PluginGUID = "SampleAuthor.DroneRespawn";
    public const string PluginAuthor = "SampleAuthor";
    public const string PluginName = "DroneRespawn";
    public const string PluginVersion = "1.1.3";

    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<float> SecondsPerGold;
    public static ConfigEntry<float> EquipmentDroneSeconds;
    public static ConfigEntry<bool> MergedDronesKeepItems;
    public static ConfigEntry<bool> DroneTechDronesWait;
    public static ConfigEntry<bool> DronesEnterEveryStage;
    public static ConfigEntry<string> UpgradeStationBlacklist;

    public void Awake()
    {
        // Log is set up first, so the hooks and the blacklist parsing can write to it.
        Log.Init(Logger);

        Enabled = Config.Bind("Main", "Enabled", true,
            "A player's destroyed drone or turret leaves no broken one but comes back next to its owner after a while, like the Drone Operator's drones, also a drone lost over a pit. It keeps its items and equipment.");
        // DroneReturn multiplies this by the repair's gold cost and by a coefficient that grows
        // 20% per combiner upgrade; a negative value counts as 0.
        SecondsPerGold = Config.Bind("Main", "Seconds per gold", 2f,
            "How long a destroyed drone or turret takes to come back, per gold it costs to buy before the difficulty raises it, e.g. 2 makes it 80 seconds for a Gunner Drone (40 gold), 700 for a TC-280 (350 gold) and 70 for a Gunner Turret (35 gold). Each upgrade from the Drone Combiner Station adds 20%, as it does to the price.");
        // Used whenever the repair has no purchase interaction or its cost type isn't money.
        EquipmentDroneSeconds = Config.Bind("Main", "Equipment Drone seconds", 100f,
            "How long an Equipment Drone takes to come back, whose repair costs an equipment rather than gold; also any other drone whose repair isn't paid in gold.");
        MergedDronesKeepItems = Config.Bind("Drone Combiner Station", "Merged drones keep items", true,
            "When the Drone Combiner Station merges two drones, the one it keeps gets the higher count of each item of the two, not their sum, and the other's equipment if it has none. Normally the other drone's items are lost.");
        DroneTechDronesWait = Config.Bind("Drone Operator", "Drones wait for their Drone Operator", true,
            "A Drone Operator's drone that is destroyed while they are another survivor for a while, e.g. during a survivor swap, comes back as it was once they are a Drone Operator again, instead of being lost with its items. A player who was a Drone Operator only for a while loses the drones once they are their own survivor again.");
        DronesEnterEveryStage = Config.Bind("Stages", "Drones enter every stage", false,
            "Your drones also come along into the stages that normally keep allies out, e.g. the Bazaar or Void Fields.");
        // Only read when the Drone Upgrade Station builds its choices, and only reparsed when the
        // text or run changes.
        UpgradeStationBlacklist = Config.Bind("Items", "Drone Upgrade Station blacklist", DroneItems.DefaultBlacklist,
            "Items the Drone Upgrade Station doesn't offer, as item names joined by &, in the item string format of ItemStringParser. Empty to offer every item. The default leaves out items that do nothing on a drone, e.g. Rusted Key, Sale Star or Roll of Pennies, and items that spawn allies, e.g. Queen's Gland, so each drone holding one would add its own.");

        // Mirrors these config entries into the in-lobby config screen, only when that mod was
        // detected.
        if (ModCompatibilityInLobbyConfig.enabled)
            ModCompatibilityInLobbyConfig.CreateFromBepInExConfigFile(Config, "Drone Respawn");

        // The hooks are installed after every entry is bound, since their handlers read the
        // entries.
        DroneReturn.Hook();
        DroneMerge.Hook();
        DroneTechDrones.Hook();
        DroneStageEntry.Hook();
        DroneItems.Hook();
    }
}
