/*
 * Tests Drone Operator drones destroyed while their owner is, for a while, a different survivor.
 * Such a drone is kept and comes back when the owner is a Drone Operator again. It is lost if the
 * owner's own survivor is not a Drone Operator or the setting is off.
 */
using RoR2;
using UnityEngine;
using Xunit;

namespace DroneRespawn.Tests;

public class DroneTechDronesTests
{
    /// <summary>
    /// A Drone Operator's drone destroyed while its owner is a Commando for a while.
    /// </summary>
    private static CharacterMaster DroneDestroyedDuringSwap(bool ownSurvivorIsDroneTech, bool dronesWait = true)
    {
        Host.Start();
        DroneRespawnPlugin.DroneTechDronesWait.Value = dronesWait;
        var player = Host.Player;
        // Setting the body prefab makes Drone Operator the player's own survivor, while
        // TransformBody only changes the body for a while.
        if (ownSurvivorIsDroneTech) player.bodyPrefab = BodyCatalog.FindBodyPrefab("DroneTechBody");
        else player.TransformBody("DroneTechBody");
        player.Respawn(Vector3.zero, Quaternion.identity);
        var drone = Host.Summon("DTGunnerDroneMaster");
        drone.inventory.GiveItemPermanent(Host.Item("Syringe"), 2);

        player.TransformBody("CommandoBody");
        // The drone may already be gone after the swap, so it is only destroyed if it still
        // exists.
        if (drone) Host.Destroy(drone);
        return drone;
    }

    [Fact]
    public void DroneComesBackWhenItsOwnerIsADroneOperatorAgain()
    {
        var drone = DroneDestroyedDuringSwap(true);
        Assert.True(drone);
        Assert.False(drone.GetBody());

        Host.Player.TransformBody("DroneTechBody");
        Assert.Equal(new Vector3(0, 2, 0), drone.GetBody().footPosition);
        Assert.Equal(2, drone.inventory.GetItemCountPermanent(Host.Item("Syringe")));
    }

    [Theory]
    [InlineData(false, true)] // A Drone Operator only for a while.
    [InlineData(true, false)] // The setting off.
    public void DroneIsLost(bool ownSurvivorIsDroneTech, bool dronesWait) => Assert.False(DroneDestroyedDuringSwap(ownSurvivorIsDroneTech, dronesWait));
}
