/*
 * Covers the core behaviour: a destroyed player-owned drone is respawned after a delay taken from
 * its repair cost, keeps its items and equipment, and leaves no broken form. Other tests pin where
 * the drone reappears and how upgrades or the fixed Equipment Drone time change the delay. They
 * also cover waiting while the owner is dead and dropping the wait when the owner or run goes
 * away. Finally they check the cases left to the game and the deployable slot the drone goes back
 * into.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DroneRespawn.Tests;

public class DroneReturnTests
{
    [Fact]
    public void DestroyedDroneComesBackWithItsItemsAndEquipmentLeavingNoBrokenDrone()
    {
        Host.Start();
        var drone = Host.Summon("Drone1Master");
        drone.inventory.GiveItemPermanent(Host.Item("Syringe"), 3);
        drone.inventory.SetEquipmentIndex(EquipmentCatalog.FindEquipmentIndex("Fruit"), 0);

        // 2 seconds per gold × 40 gold.
        Assert.InRange(Host.DestroyAndTimeReturn(drone).Value, 79.9f, 80.1f);
        // The returned drone is looked up by master kind rather than through the old reference.
        var back = Host.DroneOfKind(drone.masterIndex);
        Assert.Equal(3, back.inventory.GetItemCountPermanent(Host.Item("Syringe")));
        Assert.Equal(EquipmentCatalog.FindEquipmentIndex("Fruit"), back.inventory.currentEquipmentIndex);
        // A flying drone is expected two units above the origin, while the turret in the next test
        // stands at the origin itself.
        Assert.Equal(new Vector3(0, 2, 0), back.GetBody().footPosition);
        Assert.Equal(0, Host.BrokenForms());
    }

    [Fact]
    public void DestroyedTurretComesBackOnTheGroundBelowItsOwnerLeavingNoBrokenTurret()
    {
        Host.Start();
        var turret = Host.Summon("Turret1Master");

        // 70 seconds is 35 gold at 2 seconds per gold, so the turret's own repair cost sets the
        // time.
        Assert.InRange(Host.DestroyAndTimeReturn(turret).Value, 69.9f, 70.1f);
        Assert.Equal(Vector3.zero, Host.DroneOfKind(turret.masterIndex).GetBody().footPosition);
        Assert.Equal(0, Host.BrokenForms());
    }

    [Fact]
    public void DroneLostOverAPitComesBack()
    {
        Host.Start();
        var drone = Host.Summon("Drone1Master");
        // Moves the drone out to x = 500, over the pit the test name refers to.
        drone.GetBody().transform.position = new Vector3(500, 4, 0);

        Assert.NotNull(Host.DestroyAndTimeReturn(drone));
    }

    [Theory]
    [InlineData("EquipmentDroneMaster", 0, 100)] // Not paid in gold: Equipment Drone seconds.
    [InlineData("MissileDroneMaster", 0, 120)] // Its card found by path: 2 × 60 gold.
    [InlineData("Drone1Master", 2, 112)] // 2 × 40 gold × 1.4.
    public void ReturnTimeFollowsTheRepairCost(string masterName, int upgrades, float seconds)
    {
        Host.Start();
        var drone = Host.Summon(masterName);
        drone.inventory.GiveItemPermanent(DLC3Content.Items.DroneUpgradeHidden.itemIndex, upgrades);

        Assert.InRange(Host.DestroyAndTimeReturn(drone).Value, seconds - .1f, seconds + .1f);
    }

    [Fact]
    public void DroneWaitsWhileItsOwnerIsDead()
    {
        Host.Start();
        var drone = Host.Summon("Drone1Master");
        // Kills the player first, so the drone is destroyed while its owner is dead.
        Host.Player.GetBody().healthComponent.Suicide();

        Assert.Null(Host.DestroyAndTimeReturn(drone, 100));
        Host.Player.Respawn(Vector3.zero, Quaternion.identity);
        // One fixed step after the owner respawns is enough for the waiting drone to come back.
        RoR2Application.FixedStep();
        Assert.True(Host.DroneOfKind(drone.masterIndex));
    }

    [Theory]
    [InlineData("owner gone")]
    [InlineData("new run")]
    public void WaitingDroneIsDropped(string when)
    {
        Host.Start();
        var drone = Host.Summon("Drone1Master");
        Host.Destroy(drone);

        var player = Host.Player;
        // Both destroying the owner and replacing the run must end the wait.
        if (when == "owner gone") Object.Destroy(player.gameObject);
        else
        {
            Object.Destroy(Run.instance.gameObject);
            new GameObject("Run").AddComponent<Run>();
        }
        // The condition never holds, so the game runs the whole limit and the drone has every
        // chance to return.
        Host.StepUntil(() => false, 100);
        // No master of that kind is left, so the drone was dropped rather than kept waiting.
        Assert.DoesNotContain(CharacterMaster.readOnlyInstancesList, master => master.masterIndex == drone.masterIndex);
    }

    [Theory]
    [InlineData("disabled")]
    [InlineData("no player owner")]
    [InlineData(nameof(DroneRepairMaster))]
    [InlineData(nameof(MasterSuicideOnTimer))]
    public void DroneIsLeftToTheGame(string why)
    {
        Host.Start();
        // The second argument gives the drone a player owner in every case but one.
        var drone = Host.Summon("Drone1Master", why != "no player owner");
        if (why == "disabled") DroneRespawnPlugin.Enabled.Value = false;
        // A drone that already carries a DroneRepairMaster or MasterSuicideOnTimer is left to
        // them.
        if (why == nameof(DroneRepairMaster)) drone.gameObject.AddComponent<DroneRepairMaster>();
        if (why == nameof(MasterSuicideOnTimer)) drone.gameObject.AddComponent<MasterSuicideOnTimer>();

        Assert.Null(Host.DestroyAndTimeReturn(drone, 100));
        // The broken form stays, as the game itself would leave it.
        Assert.Equal(1, Host.BrokenForms());
    }

    [Fact]
    public void DroneGoesBackIntoItsDeployableSlotUnlessItFilledSince()
    {
        Host.Start();
        var drone = Host.Summon("Drone1Master");
        Host.Player.AddDeployable(drone.GetBody().GetComponent<Deployable>(), DeployableSlot.EngiTurret);

        Assert.NotNull(Host.DestroyAndTimeReturn(drone));
        drone = Host.DroneOfKind(drone.masterIndex);
        // The returned drone's Deployable takes the EngiTurret slot again.
        Assert.Equal(drone.GetBody().GetComponent<Deployable>(), Host.Player.GetDeployables().Single(info => info.slot == DeployableSlot.EngiTurret).deployable);

        Host.Destroy(drone);
        // The slot holds two.
        for (var i = 0; i < 2; i++)
            Host.Player.AddDeployable(Host.Summon("Drone1Master").GetBody().GetComponent<Deployable>(), DeployableSlot.EngiTurret);
        // Both places were taken by new drones while the first one waited, so it is not brought
        // back and only the two new drones of that kind remain.
        Host.StepUntil(() => false, 100);
        Assert.Equal(2, CharacterMaster.readOnlyInstancesList.Count(master => master.masterIndex == drone.masterIndex));
    }
}
