using EntityStates.DroneCombiner;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DroneRespawn
{
    /// <summary>
    /// The Drone Combiner Station merges two drones, destroying one and upgrading the other.
    /// Normally the other keeps no items of the one that is destroyed, and none of its equipment.
    /// </summary>
    public static class DroneMerge
    {
        public static void Hook()
        {
            On.EntityStates.DroneCombiner.DroneCombinerCombining.StartDroneCombineSequence += DroneCombinerCombining_StartDroneCombineSequence;
        }


        private static void DroneCombinerCombining_StartDroneCombineSequence(On.EntityStates.DroneCombiner.DroneCombinerCombining.orig_StartDroneCombineSequence orig, DroneCombinerCombining self)
        {
            // Items are copied before the original runs, while the drone to be destroyed still has
            // its master and inventory.
            if (NetworkServer.active && DroneRespawnPlugin.MergedDronesKeepItems.Value)
            {
                KeepItems(self.toDestroy, self.toUpgrade);
            }

            orig.Invoke(self);
        }


        /// <summary>
        /// Gives the kept drone the higher count of each item, not the sum: with 3 of an item on
        /// the removed drone and 1 on the kept one, the kept one gets 2 more, ending at 3.
        /// </summary>
        private static void KeepItems(CharacterBody removed, CharacterBody kept)
        {
            Inventory removedInventory = removed && removed.master ? removed.master.inventory : null;
            Inventory keptInventory = kept && kept.master ? kept.master.inventory : null;
            // If either drone has no master or inventory, nothing is copied and the merge goes on
            // as normal.
            if (!removedInventory || !keptInventory)
            {
                return;
            }

            foreach (ItemIndex item in ItemCatalog.allItems)
            {
                // The hidden upgrade item is left to the merge itself, so copying it can't add to
                // the upgrade count.
                if (item == DLC3Content.Items.DroneUpgradeHidden.itemIndex)
                {
                    continue;
                }

                int extra = removedInventory.GetItemCountPermanent(item) - keptInventory.GetItemCountPermanent(item);
                if (extra > 0)
                {
                    keptInventory.GiveItemPermanent(item, extra);
                }
            }

            // Equipment is moved only into an empty slot; a kept drone's own equipment is never
            // replaced.
            if (keptInventory.currentEquipmentIndex == EquipmentIndex.None && removedInventory.currentEquipmentIndex != EquipmentIndex.None)
            {
                keptInventory.SetEquipmentIndex(removedInventory.currentEquipmentIndex, keptInventory.activeEquipmentLocation);
            }
        }
    }
}
