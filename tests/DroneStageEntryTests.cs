/*
 * Checks stage entry with the setting on: a carried-over drone of a player is placed on an air
 * node near the spawn point of a stage that keeps allies out. In every other case placement is
 * left to the game. The test then checks that the drone's body was spawned at most once.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace DroneRespawn.Tests;

public class DroneStageEntryTests
{
    [Fact]
    public void DroneEntersAStageThatKeepsAlliesOutOnAFittingNodeInRange()
    {
        Host.Start();
        DroneRespawnPlugin.DronesEnterEveryStage.Value = true;
        var drone = Host.Summon("Drone1Master");

        Run.instance.AdvanceStage(SceneCatalog.FindSceneDef("bazaar"));
        // The bazaar's one air node 10 to 100 units from the spawn point that a small hull fits.
        Assert.Equal(new Vector3(20, 10, 40), drone.GetBody().footPosition);
    }

    [Theory]
    [InlineData("setting off", "bazaar", "Drone1Master", null)]
    [InlineData("stage lets allies in", "golemplains", "Drone1Master", "(0.0, 0.0, 0.0)")]
    [InlineData("drone of no player", "bazaar", "Drone1Master", null)]
    [InlineData("no fitting node", "bazaar", "MegaDroneMaster", "(20.0, 0.0, 0.0)")]
    public void OtherwiseTheGameDecides(string why, string scene, string masterName, string position)
    {
        Host.Start();
        DroneRespawnPlugin.DronesEnterEveryStage.Value = why != "setting off";
        var drone = Host.Summon(masterName, why != "drone of no player");
        // Carried over, with its owner.
        Object.DontDestroyOnLoad(drone.gameObject);
        Object.DontDestroyOnLoad(drone.minionOwnership.ownerMaster.gameObject);

        Run.instance.AdvanceStage(SceneCatalog.FindSceneDef(scene));
        // Spawned once, if at all.
        Assert.Equal(position, drone.GetBodyObject()?.transform.position.ToString());
        // Counting bodies catches a second body being spawned for the same master.
        Assert.Equal(position == null ? 0 : 1, Object.FindObjectsOfType<CharacterBody>().Count(body => body.master == drone));
    }
}
