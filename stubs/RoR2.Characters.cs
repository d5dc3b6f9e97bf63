// Stand-in for the game's masters and bodies (RoR2): ownership, inventories, spawning and respawning, death,
// deployables, and the Drone Operator's drone parts. Not the game: only what the plug-in and the rest of the
// stand-in use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EntityStates;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2;

public class CharacterMaster : MonoBehaviour
{
    private static readonly List<CharacterMaster> instancesList = new();

    public static ReadOnlyCollection<CharacterMaster> readOnlyInstancesList { get; } = instancesList.AsReadOnly();

    public MasterIndex masterIndex = MasterIndex.None;
    public GameObject bodyPrefab;
    /// <summary>
    /// The survivor the player picked, set when they first become another one.
    /// </summary>
    public GameObject originalBodyPrefab;
    public bool destroyOnBodyDeath = true;

    private CharacterBody body;
    private List<DeployableInfo> deployables;

    public Inventory inventory => GetComponent<Inventory>();
    public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
    public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

    private void Awake()
    {
        deployables = new();
        instancesList.Add(this);
    }

    private void OnDestroy() => instancesList.Remove(this);

    public CharacterBody GetBody() => body;

    public GameObject GetBodyObject() => body ? body.gameObject : null;

    /// <summary>
    /// Ends the current body, if any, and spawns a new one of bodyPrefab with its feet at the position.
    /// </summary>
    public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
    {
        if (body) Destroy(body.gameObject);
        body = Instantiate(bodyPrefab, footPosition, rotation).GetComponent<CharacterBody>();
        body.master = this;
        return body;
    }

    /// <summary>
    /// Becomes another survivor where the body stands; the Drone Operator's drones learn whether they still
    /// belong to one.
    /// </summary>
    public void TransformBody(string bodyName)
    {
        if (!originalBodyPrefab) originalBodyPrefab = bodyPrefab;
        bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
        Respawn(body ? body.footPosition : Vector3.zero, Quaternion.identity, true);

        var droneTech = bodyPrefab.GetComponent<DroneTechRepairQueue>();
        foreach (var repairMaster in Object.FindObjectsOfType<DroneRepairMaster>())
            if (repairMaster.ownerMaster == this) repairMaster.SetOwnedByDroneTech(droneTech);
    }

    public List<DeployableInfo> GetDeployables() => deployables;

    public void AddDeployable(Deployable deployable, DeployableSlot slot)
    {
        deployable.ownerMaster = this;
        deployables.Add(new DeployableInfo { deployable = deployable, slot = slot });
    }

    internal void RemoveDeployable(Deployable deployable) => deployables.RemoveAll(info => ReferenceEquals(info.deployable, deployable));

    public bool IsDeployableLimited(DeployableSlot slot) => deployables.Count(info => info.slot == slot) >= GetDeployableSameSlotLimit(slot);

    public int GetDeployableSameSlotLimit(DeployableSlot slot) => slot == DeployableSlot.EngiTurret ? 2 : 1;
}

public class CharacterBody : MonoBehaviour
{
    [Flags]
    public enum BodyFlags
    {
        None = 0,
        Drone = 1,
    }

    public BodyIndex bodyIndex = BodyIndex.None;
    public BodyFlags bodyFlags;
    public HullClassification hullClassification;
    /// <summary>
    /// The entity state the body enters when it dies; without one, it stays where it fell.
    /// </summary>
    public Type deathState;
    public bool isGhost;
    public bool hasExtraLife;
    public CharacterMaster master;

    public HealthComponent healthComponent => GetComponent<HealthComponent>();
    public Vector3 footPosition => transform.position;
    public Vector3 corePosition => transform.position + Vector3.up;

    // A master destroyed on body death goes when its dead body ends, not when a stage ends the body.
    private void OnDestroy()
    {
        if (!healthComponent.alive && master && master.destroyOnBodyDeath) Destroy(master.gameObject);
    }
}

public class HealthComponent : MonoBehaviour
{
    public bool alive { get; private set; } = true;

    public void Suicide()
    {
        if (!alive) return;
        alive = false;
        var body = GetComponent<CharacterBody>();
        if (body.deathState != null) GetComponent<EntityStateMachine>().SetState((EntityState)Activator.CreateInstance(body.deathState));
    }
}

public class Inventory : MonoBehaviour
{
    private Dictionary<ItemIndex, int> itemCounts = new();

    // A copy of a prefab starts with the prefab's items, in its own dictionary.
    private void Awake() => itemCounts = new(itemCounts);

    public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;

    /// <summary>
    /// The stand-in's inventories have one equipment slot.
    /// </summary>
    public uint activeEquipmentLocation => 0;

    public int GetItemCountPermanent(ItemIndex itemIndex) => itemCounts.TryGetValue(itemIndex, out var count) ? count : 0;

    public void GiveItemPermanent(ItemIndex itemIndex, int count = 1) => itemCounts[itemIndex] = GetItemCountPermanent(itemIndex) + count;

    public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex, uint slot) => currentEquipmentIndex = newEquipmentIndex;
}

public class MinionOwnership : MonoBehaviour
{
    public CharacterMaster ownerMaster;
}

public class PlayerCharacterMasterController : MonoBehaviour
{
    // A player's master goes with them from stage to stage.
    private void Awake() => DontDestroyOnLoad(gameObject);
}

public class MasterSuicideOnTimer : MonoBehaviour
{
}

/// <summary>
/// The stand-in has no team member limit and no levels, so ignoreTeamMemberLimit and useAmbientLevel change nothing.
/// </summary>
public class MasterSummon
{
    public GameObject masterPrefab;
    public Vector3 position;
    public Quaternion rotation;
    public GameObject summonerBodyObject;
    public bool ignoreTeamMemberLimit;
    public bool useAmbientLevel;

    public CharacterMaster Perform()
    {
        var master = Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
        var summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
        if (summoner && summoner.master)
        {
            master.minionOwnership.ownerMaster = summoner.master;
            // A player's minions carry over between stages with them.
            if (Util.IsDontDestroyOnLoad(summoner.master.gameObject)) Object.DontDestroyOnLoad(master.gameObject);
        }
        master.Respawn(position, rotation);
        return master;
    }
}

public enum DeployableSlot
{
    EngiTurret,
}

public struct DeployableInfo
{
    public Deployable deployable;
    public DeployableSlot slot;
}

public class Deployable : MonoBehaviour
{
    public CharacterMaster ownerMaster;

    private void OnDestroy()
    {
        if (ownerMaster) ownerMaster.RemoveDeployable(this);
    }
}

/// <summary>
/// Marks a Drone Operator's body.
/// </summary>
public class DroneTechRepairQueue : MonoBehaviour
{
}

/// <summary>
/// On a Drone Operator's drone's master.
/// </summary>
public class DroneRepairMaster : MonoBehaviour
{
    public BodyIndex defaultBodyIndex = BodyIndex.None;

    public CharacterMaster droneMaster => GetComponent<CharacterMaster>();
    public CharacterMaster ownerMaster => droneMaster.minionOwnership.ownerMaster;

    public void SetOwnedByDroneTech(bool ownedByDroneTech) => On.RoR2.DroneRepairMaster.setOwnedByDroneTech.Invoke(this, ownedByDroneTech);

    // A Drone Operator repairs its drones, so their masters outlive their bodies; anyone else's are lost with them.
    internal void OrigSetOwnedByDroneTech(bool ownedByDroneTech) => droneMaster.destroyOnBodyDeath = !ownedByDroneTech;
}

public enum HullClassification
{
    Human,
    Golem,
    BeetleQueen,
}

[Flags]
public enum HullMask
{
    None = 0,
    Human = 1,
    Golem = 2,
    BeetleQueen = 4,
}

public struct LayerIndex
{
    public static readonly LayerIndex world = new() { intVal = 11 };

    public int intVal;

    public int mask => 1 << intVal;
}

public static class Util
{
    public static bool IsDontDestroyOnLoad(GameObject go) => go.dontDestroyOnLoad;
}
