/*
 * Checks how a Drone Combiner Station merge treats the inventories of the two drones. It does this
 * by putting the combining entity state on a new state machine, with one drone to destroy and one
 * to upgrade. The first test expects the kept drone to end with the higher permanent count of each
 * item and exactly one upgrade. It also expects the kept drone to take the removed drone's
 * equipment only when it had none. The second test expects the removed drone's items to be dropped
 * when the setting is off.
 */
using EntityStates.DroneCombiner;
using RoR2;
using UnityEngine;
using Xunit;

namespace DroneRespawn.Tests;

public class DroneMergeTests
{
    private static CharacterMaster Merge(CharacterMaster removed, CharacterMaster kept)
    {
        // The tests read the results straight after this call, so the merge is expected to happen
        // as the state is entered.
        new GameObject("DroneCombinerStation").AddComponent<EntityStateMachine>()
            .SetState(new DroneCombinerCombining { toDestroy = removed.GetBody(), toUpgrade = kept.GetBody() });
        return kept;
    }

    [Fact]
    public void KeptDroneGetsTheHigherCountOfEachItemAndAnEquipmentIfItHasNone()
    {
        Host.Start();
        var removed = Host.Summon("Drone1Master");
        var kept = Host.Summon("Drone1Master");
        removed.inventory.GiveItemPermanent(Host.Item("Syringe"), 3);
        kept.inventory.GiveItemPermanent(Host.Item("Syringe"), 1);
        kept.inventory.GiveItemPermanent(Host.Item("Hoof"), 2);
        removed.inventory.GiveItemPermanent(DLC3Content.Items.DroneUpgradeHidden.itemIndex, 2);
        removed.inventory.SetEquipmentIndex(EquipmentCatalog.FindEquipmentIndex("Fruit"), 0);

        Merge(removed, kept);
        Assert.False(removed);
        Assert.Equal(3, kept.inventory.GetItemCountPermanent(Host.Item("Syringe")));
        Assert.Equal(2, kept.inventory.GetItemCountPermanent(Host.Item("Hoof")));
        // The removed drone carried two hidden upgrades and the kept one had none, yet the kept
        // drone is expected to hold exactly 1.
        Assert.Equal(1, kept.inventory.GetItemCountPermanent(DLC3Content.Items.DroneUpgradeHidden.itemIndex));
        Assert.Equal(EquipmentCatalog.FindEquipmentIndex("Fruit"), kept.inventory.currentEquipmentIndex);

        // An equipment the kept drone has is never replaced.
        var other = Host.Summon("Drone1Master");
        other.inventory.SetEquipmentIndex(EquipmentCatalog.FindEquipmentIndex("CommandMissile"), 0);
        Assert.Equal(EquipmentCatalog.FindEquipmentIndex("Fruit"), Merge(other, kept).inventory.currentEquipmentIndex);
    }

    [Fact]
    public void WithTheSettingOffTheOtherDronesItemsAreLost()
    {
        Host.Start();
        DroneRespawnPlugin.MergedDronesKeepItems.Value = false;
        var removed = Host.Summon("Drone1Master");
        removed.inventory.GiveItemPermanent(Host.Item("Syringe"), 3);

        var kept = Merge(removed, Host.Summon("Drone1Master"));
        Assert.Equal(0, kept.inventory.GetItemCountPermanent(Host.Item("Syringe")));
        // The merge still grants its upgrade when the removed drone's items are not carried over.
        Assert.Equal(1, kept.inventory.GetItemCountPermanent(DLC3Content.Items.DroneUpgradeHidden.itemIndex));
    }
}
