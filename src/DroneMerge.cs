using EntityStates.DroneCombiner;
using RoR2;
using UnityEngine.Networking;

namespace DroneRespawn;

/// <summary>
/// When the Drone Combiner Station merges two drones, the one it keeps gets the higher count of each item of the two,
/// and the equipment of the other if it has none.
/// </summary>
public static class DroneMerge
{
    public static void Hook()
    {
        On.EntityStates.DroneCombiner.DroneCombinerCombining.StartDroneCombineSequence += DroneCombinerCombining_StartDroneCombineSequence;
    }
    
    private static void DroneCombinerCombining_StartDroneCombineSequence(On.EntityStates.DroneCombiner.DroneCombinerCombining.orig_StartDroneCombineSequence orig, DroneCombinerCombining self)
    {
        // Server only, and before orig, while the drone to be destroyed can still be read.
        if (NetworkServer.active && DroneRespawnPlugin.MergedDronesKeepItems.Value)
            KeepItems(self.toDestroy, self.toUpgrade);

        orig(self);
    }

    private static void KeepItems(CharacterBody removed, CharacterBody kept)
    {
        var droppedInventory = removed && removed.master ? removed.master.inventory : null;
        var keptInventory = kept && kept.master ? kept.master.inventory : null;
        if (!droppedInventory || !keptInventory) return;

        foreach (var itemIndex in ItemCatalog.allItems)
        {
            // The hidden upgrade item is left as it is.
            if (itemIndex == DLC3Content.Items.DroneUpgradeHidden.itemIndex) continue;

            // Tops up to the higher count rather than adding. E.g. 3 on the removed drone and 1 on
            // the kept one gives 2 more, 3 in all; if the kept one has more, nothing changes.
            var missing = droppedInventory.GetItemCountPermanent(itemIndex) - keptInventory.GetItemCountPermanent(itemIndex);
            if (missing > 0) keptInventory.GiveItemPermanent(itemIndex, missing);
        }

        // The kept drone's own equipment is never replaced.
        if (keptInventory.currentEquipmentIndex == EquipmentIndex.None && droppedInventory.currentEquipmentIndex != EquipmentIndex.None)
            keptInventory.SetEquipmentIndex(droppedInventory.currentEquipmentIndex, keptInventory.activeEquipmentLocation);
    }
}
