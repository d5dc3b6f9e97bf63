using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using InLobbyConfig;
using ItemStringParser;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The game's state is one per process, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DroneRespawn.Tests;

/// <summary>
/// Does the host's part: a new game in a folder of its own, whose chainloader loads the plug-ins, then a run with
/// ground and a player standing on it at the origin.
/// </summary>
internal static class Host
{
    public static CharacterMaster Player { get; private set; }

    public static string Start(string folder = null)
    {
        folder ??= Directory.CreateTempSubdirectory().FullName;
        Chainloader.Start(folder, typeof(InLobbyConfigPlugin), typeof(ItemStringParserPlugin), typeof(DroneRespawnPlugin));
        new GameObject("Run").AddComponent<Run>();
        var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal }.AddComponent<BoxCollider>();
        ground.size = new Vector3(200, 1, 200);
        ground.transform.position = new Vector3(0, -.5f, 0);
        Player = Object.Instantiate(MasterCatalog.FindMasterPrefab("PlayerMaster")).GetComponent<CharacterMaster>();
        Player.Respawn(Vector3.zero, Quaternion.identity);
        return folder;
    }

    public static string ConfigPath(string folder) => Path.Combine(folder, "BepInEx", "config", "SampleAuthor.DroneRespawn.cfg");

    public static void EditSetting(string folder, string key, string value) =>
        File.WriteAllText(ConfigPath(folder), Regex.Replace(File.ReadAllText(ConfigPath(folder)), $"^{key} = .*$", $"{key} = {value}", RegexOptions.Multiline));

    /// <summary>
    /// A drone hovering beside the player, owned by the player, else by a turret of no one's.
    /// </summary>
    public static CharacterMaster Summon(string masterName, bool ownedByPlayer = true) => new MasterSummon
    {
        masterPrefab = MasterCatalog.FindMasterPrefab(masterName),
        position = new Vector3(3, 4, 0),
        summonerBodyObject = ownedByPlayer ? Player.GetBody().gameObject : new MasterSummon { masterPrefab = MasterCatalog.FindMasterPrefab("Turret1Master") }.Perform().GetBodyObject(),
    }.Perform();

    public static ItemIndex Item(string name) => ItemCatalog.FindItemIndex(name);

    /// <summary>
    /// Fixed steps until done or the seconds are up; how long that took.
    /// </summary>
    public static float StepUntil(Func<bool> done, float maxSeconds)
    {
        var start = Run.instance.fixedTime;
        while (!done() && Run.instance.fixedTime - start < maxSeconds) RoR2Application.FixedStep();
        return Run.instance.fixedTime - start;
    }

    /// <summary>
    /// The player's drone of this kind that has a body, if any.
    /// </summary>
    public static CharacterMaster DroneOfKind(MasterIndex kind) =>
        CharacterMaster.readOnlyInstancesList.FirstOrDefault(master => master.masterIndex == kind && master.minionOwnership.ownerMaster == Player && master.GetBody());

    /// <summary>
    /// Destroys the drone, and steps until its body has ended.
    /// </summary>
    public static void Destroy(CharacterMaster drone)
    {
        var body = drone.GetBody();
        body.healthComponent.Suicide();
        StepUntil(() => !body, 10);
    }

    /// <summary>
    /// Destroys the drone; how long after its body ended a drone of its kind came back, or null if none did within
    /// the seconds given.
    /// </summary>
    public static float? DestroyAndTimeReturn(CharacterMaster drone, float maxSeconds = 150)
    {
        Destroy(drone);
        var waited = StepUntil(() => DroneOfKind(drone.masterIndex), maxSeconds);
        return DroneOfKind(drone.masterIndex) ? waited : null;
    }

    public static int BrokenForms() => Object.FindObjectsOfType<PurchaseInteraction>().Length;

    public static string CaptureLog(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return log.ToString();
    }
}
