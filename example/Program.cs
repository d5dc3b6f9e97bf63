// Does the host's part, in the stand-in: with the current folder as the game folder, the chainloader loads the
// plug-ins, then one short scene: a player's Gunner Drone is destroyed and comes back.
using System;
using System.IO;
using BepInEx.Bootstrap;
using DroneRespawn;
using ItemStringParser;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

// Both plug-in types go in one call, so the chainloader can order them by their dependencies; the
// current folder becomes the game folder, and the settings files are written under its
// BepInEx/config.
Chainloader.Start(Directory.GetCurrentDirectory(), typeof(ItemStringParserPlugin), typeof(DroneRespawnPlugin));
Console.WriteLine($"Plug-ins loaded: {string.Join(", ", Chainloader.PluginInfos.Keys)}");

// The Run must exist first, because the loop below reads Run.instance.fixedTime both as its clock
// and for the times it prints.
new GameObject("Run").AddComponent<Run>();
var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal }.AddComponent<BoxCollider>();
ground.size = new Vector3(200, 1, 200);
// A box of height 1 centred at y = -0.5 puts the top face of the 200 by 200 ground at y = 0.
ground.transform.position = new Vector3(0, -.5f, 0);

var player = Object.Instantiate(MasterCatalog.FindMasterPrefab("PlayerMaster")).GetComponent<CharacterMaster>();
var playerBody = player.Respawn(Vector3.zero, Quaternion.identity);
// The drone is summoned from the player's body; the loop below finds the returned drone as a
// master whose owner is the player.
var drone = new MasterSummon { masterPrefab = MasterCatalog.FindMasterPrefab("Drone1Master"), position = new Vector3(3, 4, 0), summonerBodyObject = playerBody.gameObject }.Perform();
// The three Syringes and the missile equipment are printed again at the end, to show what the
// returned drone carries.
drone.inventory.GiveItemPermanent(ItemCatalog.FindItemIndex("Syringe"), 3);
drone.inventory.SetEquipmentIndex(EquipmentCatalog.FindEquipmentIndex("CommandMissile"), 0);

Console.WriteLine($"{Run.instance.fixedTime:F1} s: the Gunner Drone is destroyed at {drone.GetBody().footPosition}");
drone.GetBody().healthComponent.Suicide();
CharacterMaster back = null;
// The loop runs for at most 300 seconds of game time and ends at the first master, other than the
// destroyed drone, that the player owns.
while (Run.instance.fixedTime < 300 && back == null)
{
    RoR2Application.FixedStep();
    foreach (var master in CharacterMaster.readOnlyInstancesList)
        if (master != drone && master.minionOwnership.ownerMaster == player) back = master;
}

if (back == null)
{
    Console.WriteLine("The drone did not come back.");
    return 1;
}
Console.WriteLine($"{Run.instance.fixedTime:F1} s: it is back at {back.GetBody().footPosition}, beside its owner at {playerBody.footPosition}, " +
    $"with {back.inventory.GetItemCountPermanent(ItemCatalog.FindItemIndex("Syringe"))} Syringe and {EquipmentCatalog.GetEquipmentDef(back.inventory.currentEquipmentIndex).name}");
Console.WriteLine($"Broken drones left: {Object.FindObjectsOfType<PurchaseInteraction>().Length}");
return 0;
