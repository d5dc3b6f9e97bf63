using RoR2;
using RoR2.Scripts.GameBehaviors;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DroneRespawn
{
    /// <summary>
    /// Items that do nothing on a drone. The Drone Upgrade Station's picker leaves these out.
    /// </summary>
    public static class DroneItems
    {
        /// <summary>
        /// Installs the picker hook once; the setting is read on each call, so switching it off
        /// takes effect without a restart.
        /// </summary>
        public static void Hook()
        {
            On.RoR2.PickupPickerController.GetGeneratedOptionsFromInteractor += PickupPickerController_GetGeneratedOptionsFromInteractor;
        }


        /// <summary>
        /// Each call yields the definitions afresh, so a content pack loaded late is still seen.
        /// </summary>
        private static IEnumerable<ItemDef> UselessItems()
        {
            yield return RoR2Content.Items.TreasureCache;
            yield return DLC1Content.Items.TreasureCacheVoid;
            yield return DLC1Content.Items.FreeChest;
            yield return DLC2Content.Items.LowerPricedChests;
            yield return DLC2Content.Items.ExtraShrineItem;
            yield return RoR2Content.Items.Squid;
            yield return DLC2Content.Items.OnLevelUpFreeUnlock;
            yield return RoR2Content.Items.ScrapWhite;
            yield return RoR2Content.Items.ScrapGreen;
            yield return RoR2Content.Items.ScrapRed;
            yield return RoR2Content.Items.ScrapYellow;
            yield return DLC1Content.Items.RegeneratingScrap;
            yield return DLC1Content.Items.GoldOnHurt;
            yield return DLC2Content.Items.BarrageOnBoss;
        }


        private static List<PickupPickerController.Option> PickupPickerController_GetGeneratedOptionsFromInteractor(On.RoR2.PickupPickerController.orig_GetGeneratedOptionsFromInteractor orig, PickupPickerController self, Interactor activator)
        {
            List<PickupPickerController.Option> result = orig.Invoke(self, activator);
            // Only the Drone Upgrade Station's picker is filtered; every other picker's options
            // pass through unchanged. A null list from the original is passed on as it is.
            if (result != null && DroneRespawnPlugin.NoUselessItemsForDrones.Value && self.GetComponent<AssemblyStationController>())
            {
                // Items whose content pack isn't loaded come back null and are skipped, so the set
                // holds only real indices.
                HashSet<ItemIndex> useless = new HashSet<ItemIndex>(
                    UselessItems().Where(item => item).Select(item => item.itemIndex));

                // An option whose pickup is not an item maps to ItemIndex.None, which is never in
                // the set, so equipment and other pickups stay.
                result.RemoveAll(option => useless.Contains(PickupCatalog.GetPickupDef(option.pickup.pickupIndex)?.itemIndex ?? ItemIndex.None));
            }

            return result;
        }
    }
}
