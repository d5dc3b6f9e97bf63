/*
 * Exercises the static extension points that other mods use. There are two kinds of exemption, a
 * predicate over master and body or a drone definition, plus return time modifiers that change the
 * seconds by reference. Each test registers its handlers and removes them again in a finally
 * block. The registrations are static, so without that step they would carry into later tests that
 * start the host again.
 */
using System;
using RoR2;
using Xunit;

namespace DroneRespawn.Tests;

public class DroneRespawnAPITests
{
    /// <summary>
    /// Maps a body name to its drone definition through its body index, then its drone index.
    /// </summary>
    private static DroneDef DroneDefOf(string bodyName) => DroneCatalog.GetDroneDef(DroneCatalog.GetDroneIndexFromBodyIndex(BodyCatalog.FindBodyIndex(bodyName)));

    [Fact]
    public void ModExemptsDronesAndChangesTheReturnTime()
    {
        Host.Start();
        Func<CharacterMaster, CharacterBody, bool> noTurrets = (master, body) => body.bodyIndex == BodyCatalog.FindBodyIndex("Turret1Body");
        DroneRespawnAPI.ReturnTimeModifier halve = (CharacterMaster master, CharacterBody body, ref float seconds) => seconds /= 2;
        DroneRespawnAPI.AddExemption(noTurrets);
        DroneRespawnAPI.AddExemption(DroneDefOf("MegaDroneBody"));
        DroneRespawnAPI.ModifyReturnTime += halve;
        try
        {
            // 40 seconds is a Drone1's usual 80 (2 seconds per gold × 40 gold) after the halving
            // modifier.
            Assert.InRange(Host.DestroyAndTimeReturn(Host.Summon("Drone1Master")).Value, 39.9f, 40.1f);
            // An exempt drone is not brought back within the step limit, and its broken form
            // stays.
            Assert.Null(Host.DestroyAndTimeReturn(Host.Summon("Turret1Master"), 100));
            Assert.Null(Host.DestroyAndTimeReturn(Host.Summon("MegaDroneMaster"), 800));
            // Both exempt kinds leave a broken form, hence 2.
            Assert.Equal(2, Host.BrokenForms());
        }
        finally
        {
            DroneRespawnAPI.RemoveExemption(noTurrets);
            DroneRespawnAPI.RemoveExemption(DroneDefOf("MegaDroneBody"));
            DroneRespawnAPI.ModifyReturnTime -= halve;
        }
    }

    [Fact]
    public void FailingHandlersAreLoggedAndRemovedExemptionsNoLongerApply()
    {
        Host.Start();
        Func<CharacterMaster, CharacterBody, bool> throws = (master, body) => throw new InvalidOperationException("exemption broke");
        Func<CharacterMaster, CharacterBody, bool> all = (master, body) => true;
        DroneRespawnAPI.ReturnTimeModifier fails = (CharacterMaster master, CharacterBody body, ref float seconds) => throw new InvalidOperationException("modifier broke");
        DroneRespawnAPI.ReturnTimeModifier halve = (CharacterMaster master, CharacterBody body, ref float seconds) => seconds /= 2;
        DroneRespawnAPI.AddExemption(throws);
        DroneRespawnAPI.AddExemption(all);
        DroneRespawnAPI.AddExemption(DroneDefOf("Drone1Body"));
        DroneRespawnAPI.ModifyReturnTime += fails;
        DroneRespawnAPI.ModifyReturnTime += halve;
        try
        {
            // Removed, the exemptions let the drone come back; the one that throws counts as not exempt.
            DroneRespawnAPI.RemoveExemption(all);
            DroneRespawnAPI.RemoveExemption(DroneDefOf("Drone1Body"));
            float? seconds = null;
            var log = Host.CaptureLog(() => seconds = Host.DestroyAndTimeReturn(Host.Summon("Drone1Master")));

            // Still 40: the failing modifier is logged and skipped, and the halving one registered
            // after it still applies.
            Assert.InRange(seconds.Value, 39.9f, 40.1f);
            // An exemption that throws is caught and reported in the log, and the drone is treated
            // as not exempt.
            Assert.Contains("An exemption failed: System.InvalidOperationException: exemption broke", log);
            Assert.Contains("A return time modifier failed: System.InvalidOperationException: modifier broke", log);
        }
        finally
        {
            DroneRespawnAPI.RemoveExemption(throws);
            DroneRespawnAPI.ModifyReturnTime -= fails;
            DroneRespawnAPI.ModifyReturnTime -= halve;
        }
    }
}
