/*
 * Removes blacklisted items from the choices offered by a pickup picker that sits on an object
 * with an AssemblyStationController. The blacklist text from the config is parsed through
 * ItemStringParser into a set of item indices. That set is cached along with the text and the Run
 * it was built for, so it is rebuilt only when either of them changes. The hook first lets the
 * game build the option list and then deletes matching entries from that list in place.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Scripts.GameBehaviors;

namespace DroneRespawn;

/// <summary>
/// Keeps the items of a configurable blacklist out of the choices the Drone Upgrade Station offers.
/// </summary>
public static class DroneItems
{
    /// <summary>
    /// Default value of the blacklist config entry: item names joined by &amp;, in the format
    /// ItemStringParser reads.
    /// </summary>
    public const string DefaultBlacklist = "TreasureCache & TreasureCacheVoid & FreeChest & LowerPricedChests & ExtraShrineItem &" +
        " Squid & OnLevelUpFreeUnlock & ScrapWhite & ScrapGreen & ScrapRed & ScrapYellow & RegeneratingScrap & GoldOnHurt &" +
        " BarrageOnBoss & DroneWeapons & DronesDropDynamite & BeetleGland & RoboBallBuddy & TitanGoldDuringTP & VoidMegaCrabItem";

    /// <summary>
    /// Cache of the parsed blacklist; parsedBlacklist and parsedRun record the config text and the
    /// Run it was last built from.
    /// </summary>
    private static readonly HashSet<ItemIndex> blacklist = new();
    private static string parsedBlacklist;
    private static Run parsedRun;

    public static void Hook()
    {
        On.RoR2.PickupPickerController.GetGeneratedOptionsFromInteractor += PickupPickerController_GetGeneratedOptionsFromInteractor;
    }

    private static HashSet<ItemIndex> Blacklist()
    {
        var blacklistSource = DroneRespawnPlugin.UpgradeStationBlacklist.Value;
        // If the text and the active run are unchanged, the cached set is returned as is; either
        // change triggers a rebuild.
        if (blacklistSource == parsedBlacklist && Run.instance == parsedRun)
            return blacklist;

        parsedBlacklist = blacklistSource;
        parsedRun = Run.instance;
        // The set is cleared before the empty check, so an emptied config gives an empty set that
        // removes nothing.
        blacklist.Clear();
        if (string.IsNullOrWhiteSpace(blacklistSource))
            return blacklist;

        var pickupCounts = new Dictionary<PickupIndex, int>();
        try
        {
            // A parse failure is only logged; the cache keys are already updated, so the same text
            // isn't parsed again until it or the run changes.
            ItemStringParser.ItemStringParser.ParseItemString(blacklistSource, pickupCounts, Log.GetSource(), false, -1);
        }
        catch (Exception e)
        {
            Log.LogError($"Could not read the Drone Upgrade Station blacklist: {e.Message}");
        }

        foreach (var (pickupIndex, count) in pickupCounts)
            if (count > 0 && PickupCatalog.GetPickupDef(pickupIndex)?.itemIndex is { } item && item != ItemIndex.None) blacklist.Add(item);
        return blacklist;
    }

    private static List<PickupPickerController.Option> PickupPickerController_GetGeneratedOptionsFromInteractor(
        On.RoR2.PickupPickerController.orig_GetGeneratedOptionsFromInteractor orig, PickupPickerController self, Interactor activator)
    {
        var options = orig(self, activator);
        // Pickers on any other object keep every option.
        if (options != null && self.GetComponent<AssemblyStationController>())
        {
            var blacklisted = Blacklist();
            options.RemoveAll(option =>
            {
                // Options that aren't items map to ItemIndex.None, which the set never holds, so
                // they stay.
                var item = PickupCatalog.GetPickupDef(option.pickup.pickupIndex)?.itemIndex ?? ItemIndex.None;
                return blacklisted.Contains(item);
            });
        }
        return options;
    }
}
