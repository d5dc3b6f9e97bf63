// Stand-in for the game's content and catalogs (RoR2): a small set of its items, equipment, survivors, drones and
// turrets with their masters, bodies and broken forms, and two stages. Not the game's content: just enough of it
// for the plug-in's jobs.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.CharacterAI;
using RoR2.Navigation;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2;

public enum ItemIndex { None = -1 }

public enum EquipmentIndex { None = -1 }

public enum BodyIndex { None = -1 }

public enum MasterIndex { None = -1 }

public enum DroneIndex { None = -1 }

public class ItemDef : ScriptableObject
{
    public ItemIndex itemIndex;
}

public class EquipmentDef : ScriptableObject
{
    public EquipmentIndex equipmentIndex;
}

public class DroneDef : ScriptableObject
{
    public DroneIndex droneIndex;
    public GameObject bodyPrefab;
    public SpawnCard droneBrokenSpawnCard;
    public float costCoefficient = 1;
}

public static class ItemCatalog
{
    public static IEnumerable<ItemIndex> allItems => GameContent.items.Select(item => item.itemIndex);

    public static ItemDef GetItemDef(ItemIndex itemIndex) => GameContent.items.ElementAtOrDefault((int)itemIndex);

    public static ItemIndex FindItemIndex(string name) => GameContent.items.FirstOrDefault(item => item.name == name)?.itemIndex ?? ItemIndex.None;
}

public static class EquipmentCatalog
{
    public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex) => GameContent.equipment.ElementAtOrDefault((int)equipmentIndex);

    public static EquipmentIndex FindEquipmentIndex(string name) =>
        GameContent.equipment.FirstOrDefault(equipment => equipment.name == name)?.equipmentIndex ?? EquipmentIndex.None;
}

public static class BodyCatalog
{
    public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => GameContent.bodies.ElementAtOrDefault((int)bodyIndex);

    public static string GetBodyName(BodyIndex bodyIndex) => GetBodyPrefab(bodyIndex)?.name;

    public static GameObject FindBodyPrefab(string name) => GameContent.bodies.FirstOrDefault(body => body.name == name);

    public static BodyIndex FindBodyIndex(string name) => FindBodyPrefab(name)?.GetComponent<CharacterBody>().bodyIndex ?? BodyIndex.None;
}

public static class MasterCatalog
{
    public static GameObject GetMasterPrefab(MasterIndex masterIndex) => GameContent.masters.ElementAtOrDefault((int)masterIndex);

    public static GameObject FindMasterPrefab(string name) => GameContent.masters.FirstOrDefault(master => master.name == name);
}

public static class DroneCatalog
{
    public static DroneIndex GetDroneIndexFromBodyIndex(BodyIndex bodyIndex) =>
        GameContent.drones.FirstOrDefault(drone => drone.bodyPrefab.GetComponent<CharacterBody>().bodyIndex == bodyIndex)?.droneIndex ?? DroneIndex.None;

    public static DroneDef GetDroneDef(DroneIndex droneIndex) => GameContent.drones.ElementAtOrDefault((int)droneIndex);
}

public static class SceneCatalog
{
    public static SceneDef FindSceneDef(string name) => GameContent.scenes.FirstOrDefault(scene => scene.name == name);
}

public static class LegacyResourcesAPI
{
    /// <summary>
    /// Only the broken spawn cards that BrokenCard registers can be loaded here; any other path
    /// gives null, where the game's resources hold many more assets.
    /// </summary>
    public static T Load<T>(string path) where T : Object => GameContent.resources.TryGetValue(path, out var asset) ? asset as T : null;
}

public static class DLC3Content
{
    public static class Items
    {
        public static readonly ItemDef DroneUpgradeHidden = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("DroneUpgradeHidden"));
    }
}

internal static class GameContent
{
    internal static readonly List<ItemDef> items = new();
    internal static readonly List<EquipmentDef> equipment = new();
    internal static readonly List<GameObject> bodies = new();
    internal static readonly List<GameObject> masters = new();
    internal static readonly List<DroneDef> drones = new();
    internal static readonly List<SceneDef> scenes = new();
    internal static readonly Dictionary<string, Object> resources = new();

    static GameContent()
    {
        foreach (var name in new[]
        {
            "TreasureCache", "TreasureCacheVoid", "FreeChest", "LowerPricedChests", "ExtraShrineItem", "Squid", "OnLevelUpFreeUnlock",
            "ScrapWhite", "ScrapGreen", "ScrapRed", "ScrapYellow", "RegeneratingScrap", "GoldOnHurt", "BarrageOnBoss", "DroneWeapons",
            "DronesDropDynamite", "BeetleGland", "RoboBallBuddy", "TitanGoldDuringTP", "VoidMegaCrabItem", "DroneUpgradeHidden",
            "Syringe", "Hoof",
        })
            items.Add(new ItemDef { name = name, itemIndex = (ItemIndex)items.Count });
        foreach (var name in new[] { "CommandMissile", "Fruit" })
            equipment.Add(new EquipmentDef { name = name, equipmentIndex = (EquipmentIndex)equipment.Count });

        // The survivors, and the master a player plays through.
        Master("PlayerMaster", Body("CommandoBody", CharacterBody.BodyFlags.None, null, HullClassification.Human, typeof(Interactor)), null, typeof(PlayerCharacterMasterController))
            .destroyOnBodyDeath = false;
        Body("DroneTechBody", CharacterBody.BodyFlags.None, null, HullClassification.Human, typeof(Interactor), typeof(DroneTechRepairQueue));

        // Drones, turrets and their broken forms. The Missile Drone's card is found only by its path.
        Drone("Drone1", HullClassification.Human, CostTypeIndex.Money, 40, true, typeof(Deployable));
        Drone("MegaDrone", HullClassification.Golem, CostTypeIndex.Money, 350, true);
        Drone("EquipmentDrone", HullClassification.Human, CostTypeIndex.Equipment, 1, true);
        Drone("MissileDrone", HullClassification.Human, CostTypeIndex.Money, 60, false);
        Master("Turret1Master", Body("Turret1Body", CharacterBody.BodyFlags.None, typeof(EntityStates.Turret1.DeathState), HullClassification.Human), GraphType.Ground);
        BrokenCard("Turret1", CostTypeIndex.Money, 35);

        // The Drone Operator's drone, whose master outlives its body while a Drone Operator owns it.
        var droneTechDrone = Body("DTGunnerDroneBody", CharacterBody.BodyFlags.Drone, typeof(EntityStates.Drone.DTDroneDeathState), HullClassification.Human);
        var droneTechDroneMaster = Master("DTGunnerDroneMaster", droneTechDrone, GraphType.Air, typeof(DroneRepairMaster));
        droneTechDroneMaster.destroyOnBodyDeath = false;
        droneTechDroneMaster.GetComponent<DroneRepairMaster>().defaultBodyIndex = droneTechDrone.GetComponent<CharacterBody>().bodyIndex;

        // A stage that lets allies in, and one that keeps them out, with air nodes near, at and past the range
        // that drones are placed in, the one in range too narrow for a large hull.
        scenes.Add(new SceneDef { name = "golemplains" });
        scenes.Add(new SceneDef
        {
            name = "bazaar",
            suppressNpcEntry = true,
            playerSpawnPosition = new Vector3(20, 0, 0),
            airNodes = new NodeGraph
            {
                nodes = new[]
                {
                    new NodeGraph.Node { position = new Vector3(22, 5, 0) },
                    new NodeGraph.Node { position = new Vector3(20, 10, 40), forbiddenHulls = HullMask.Golem },
                    new NodeGraph.Node { position = new Vector3(20, 10, 200) },
                },
            },
        });
    }

    private static GameObject Body(string name, CharacterBody.BodyFlags flags, Type deathState, HullClassification hull, params Type[] components)
    {
        var prefab = GameObject.CreatePrefab(name);
        var body = prefab.AddComponent<CharacterBody>();
        body.bodyIndex = (BodyIndex)bodies.Count;
        body.bodyFlags = flags;
        body.deathState = deathState;
        body.hullClassification = hull;
        prefab.AddComponent<HealthComponent>();
        prefab.AddComponent<EntityStateMachine>();
        foreach (var component in components) prefab.AddComponent(component);
        bodies.Add(prefab);
        return prefab;
    }

    private static CharacterMaster Master(string name, GameObject bodyPrefab, GraphType? spawnNodeGraph, params Type[] components)
    {
        var prefab = GameObject.CreatePrefab(name);
        var master = prefab.AddComponent<CharacterMaster>();
        master.masterIndex = (MasterIndex)masters.Count;
        master.bodyPrefab = bodyPrefab;
        prefab.AddComponent<Inventory>();
        prefab.AddComponent<MinionOwnership>();
        if (spawnNodeGraph is { } graph) prefab.AddComponent<BaseAI>().desiredSpawnNodeGraphType = graph;
        foreach (var component in components) prefab.AddComponent(component);
        masters.Add(prefab);
        return master;
    }

    private static SpawnCard BrokenCard(string name, CostTypeIndex costType, int cost)
    {
        var prefab = GameObject.CreatePrefab("Broken" + name);
        var purchaseInteraction = prefab.AddComponent<PurchaseInteraction>();
        purchaseInteraction.costType = costType;
        purchaseInteraction.cost = cost;
        var card = new SpawnCard { name = "iscBroken" + name, prefab = prefab };
        resources["SpawnCards/InteractableSpawnCard/" + card.name] = card;
        return card;
    }

    private static void Drone(string name, HullClassification hull, CostTypeIndex costType, int cost, bool cardInDroneDef, params Type[] bodyComponents)
    {
        var body = Body(name + "Body", CharacterBody.BodyFlags.Drone, typeof(EntityStates.Drone.DeathState), hull, bodyComponents);
        Master(name + "Master", body, GraphType.Air);
        var card = BrokenCard(name, costType, cost);
        drones.Add(new DroneDef { name = name, droneIndex = (DroneIndex)drones.Count, bodyPrefab = body, droneBrokenSpawnCard = cardInDroneDef ? card : null });
    }
}
