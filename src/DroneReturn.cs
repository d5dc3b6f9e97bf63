/*
 * Brings a player-owned drone or turret back next to its owner some time after it dies. When the
 * drone's death state is entered, Note takes a snapshot of the owner, master prefab, permanent
 * items, equipment, deployable slot and delay. That snapshot is kept in dyingDrones under the
 * state. At the point where the state would leave a broken drone, TakeOver blocks that and moves
 * the snapshot to lostDrones with an absolute due time. On each fixed update the server summons
 * every due drone whose owner is alive and restores its items and equipment.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DroneRespawn;

/// <summary>
/// Lets a player's destroyed drones and turrets come back next to their owner after a while, with their items and
/// equipment, instead of leaving a broken one.
/// </summary>
public static class DroneReturn
{
    /// <summary>
    /// Snapshot taken at death; returnSeconds is the delay, and returnTime is the run time it falls
    /// due, set only when the death state hands it over.
    /// </summary>
    private class LostDrone
    {
        public CharacterMaster owner;
        public GameObject masterPrefab;
        public Dictionary<ItemIndex, int> items = new();
        public EquipmentIndex equipment;
        public float returnTime;
        public float returnSeconds;
        /// <summary>
        /// A turret, which is set back down on the ground below its owner.
        /// </summary>
        public bool onGround;
        /// <summary>
        /// The owner's deployable slot the drone took, if any; it only comes back while the owner has room in it.
        /// </summary>
        public DeployableSlot? slot;
    }

    /// <summary>
    /// Drones waiting to return; cleared at each run start, so records from an earlier run are
    /// never summoned.
    /// </summary>
    private static readonly List<LostDrone> lostDrones = new();

    /// <summary>
    /// Drones in their death state that are to come back, until the death state would leave a broken one.
    /// </summary>
    private static readonly ConditionalWeakTable<EntityState, LostDrone> dyingDrones = new();

    public static void Hook()
    {
        On.EntityStates.Drone.DeathState.OnEnter += DeathState_OnEnter;
        On.EntityStates.Drone.DeathState.OnImpactServer += DeathState_OnImpactServer;
        On.EntityStates.Drone.DeathState.OnExit += DeathState_OnExit;
        On.EntityStates.Turret1.DeathState.OnEnter += TurretDeathState_OnEnter;
        On.EntityStates.Turret1.DeathState.OnExit += TurretDeathState_OnExit;
        RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        Run.onRunStartGlobal += Run_onRunStartGlobal;
    }

    /// <summary>
    /// Only the server tracks and returns drones, and only while enabled; otherwise every hook just
    /// runs the original.
    /// </summary>
    private static bool Active => NetworkServer.active && DroneRespawnPlugin.Enabled.Value;

    private static void Run_onRunStartGlobal(Run run) => lostDrones.Clear();

    private static void DeathState_OnEnter(On.EntityStates.Drone.DeathState.orig_OnEnter orig, EntityStates.Drone.DeathState self)
    {
        orig(self);

        // Note returns null for drones that don't qualify, and those die as usual.
        if (Active && self.characterBody && Note(self.characterBody, ReturnTime(self)) is { } lostDrone) dyingDrones.Add(self, lostDrone);
    }

    private static void TurretDeathState_OnEnter(On.EntityStates.Turret1.DeathState.orig_OnEnter orig, EntityStates.Turret1.DeathState self)
    {
        orig(self);

        if (Active && self.characterBody && Note(self.characterBody, ReturnTime(self)) is { } lostDrone)
        {
            // Turrets are marked so that Return sets them down on the ground.
            lostDrone.onGround = true;
            dyingDrones.Add(self, lostDrone);
        }
    }

    private static LostDrone Note(CharacterBody body, float returnSeconds)
    {
        var master = body.master;
        // Only minions whose owner master has a PlayerCharacterMasterController qualify, so drones
        // owned by non-players or by no one are ignored.
        var owner = master && master.minionOwnership.ownerMaster && master.minionOwnership.ownerMaster.playerCharacterMasterController
            ? master.minionOwnership.ownerMaster
            : null;
        // Masters carrying DroneRepairMaster or MasterSuicideOnTimer, and API-exempt drones, are
        // left to die as usual.
        if (owner == null || master.GetComponent<DroneRepairMaster>() || master.GetComponent<MasterSuicideOnTimer>() || DroneRespawnAPI.IsExempt(master, body)) return null;

        var masterPrefab = MasterCatalog.GetMasterPrefab(master.masterIndex);
        if (masterPrefab == null) return null;

        var lostDrone = new LostDrone
        {
            owner = owner,
            masterPrefab = masterPrefab,
            equipment = master.inventory ? master.inventory.currentEquipmentIndex : EquipmentIndex.None,
            returnSeconds = DroneRespawnAPI.GetReturnTime(master, body, returnSeconds),
            slot = GetSlot(owner, body),
        };
        // Only permanent counts above zero are stored; a drone without an inventory returns with
        // just what its prefab gives.
        if (master.inventory)
            foreach (var itemIndex in ItemCatalog.allItems)
            {
                var count = master.inventory.GetItemCountPermanent(itemIndex);
                if (count > 0) lostDrone.items[itemIndex] = count;
            }
        return lostDrone;
    }

    /// <summary>
    /// The slot under which the owner holds the drone as a deployable, if it does.
    /// </summary>
    private static DeployableSlot? GetSlot(CharacterMaster owner, CharacterBody body)
    {
        var deployable = body.GetComponent<Deployable>();
        // A deployable held by another master counts as having no slot, so the drone returns
        // regardless of any slot limit.
        if (deployable == null || deployable.ownerMaster != owner) return null;

        foreach (var deployableInfo in owner.GetDeployables())
            if (deployableInfo.deployable == deployable) return deployableInfo.slot;
        return null;
    }

    private static void DeathState_OnImpactServer(On.EntityStates.Drone.DeathState.orig_OnImpactServer orig, EntityStates.Drone.DeathState self, Vector3 contactPoint)
    {
        // When the drone is claimed, the original impact handling is skipped, so no broken drone
        // is left.
        if (!TakeOver(self)) orig(self, contactPoint);
    }

    private static void DeathState_OnExit(On.EntityStates.Drone.DeathState.orig_OnExit orig, EntityStates.Drone.DeathState self)
    {
        // This covers drones that exit their death state without an impact; after an impact
        // spawnedRepairObject is already set, so this call does nothing.
        TakeOver(self);
        orig(self);
    }

    private static bool TakeOver(EntityStates.Drone.DeathState self)
    {
        // Ghosts, drones with an extra life and states that already spawned their repair object
        // keep the original outcome.
        if (!Active || self.spawnedRepairObject || self.isGhost || self.hasExtraLife || !TakeOver((EntityState)self)) return false;

        // Marking the repair object as spawned makes later hook calls on this state return early.
        self.spawnedRepairObject = true;
        return true;
    }

    private static void TurretDeathState_OnExit(On.EntityStates.Turret1.DeathState.orig_OnExit orig, EntityStates.Turret1.DeathState self)
    {
        // deadFormToSpawnOnDeath is cleared before the original exit runs, so the exit has no dead
        // form to spawn.
        if (Active && self.deadFormToSpawnOnDeath && !self.isGhost && !self.hasExtraLife && TakeOver(self)) self.deadFormToSpawnOnDeath = null;

        orig(self);
    }

    private static bool TakeOver(EntityState self)
    {
        // The record is removed before queuing, so the same state can't queue the drone twice.
        if (!dyingDrones.TryGetValue(self, out var lostDrone)) return false;

        dyingDrones.Remove(self);
        // The due time is absolute: a death at 300 s with an 80 s delay falls due at 380 s.
        lostDrone.returnTime = Run.instance.fixedTime + lostDrone.returnSeconds;
        lostDrones.Add(lostDrone);
        return true;
    }

    private static float ReturnTime(EntityStates.Drone.DeathState deathState)
    {
        var body = deathState.characterBody;
        var droneDef = DroneCatalog.GetDroneDef(DroneCatalog.GetDroneIndexFromBodyIndex(body.bodyIndex));
        // Uses the DroneDef's broken spawn card, or else a legacy resource path built from the
        // body name without "Body". Each upgrade adds 20%: with two upgrades and a cost
        // coefficient of 1, the factor is 1.4, so 40 gold at 2 s per gold gives 112 s.
        return ReturnTime(droneDef && droneDef.droneBrokenSpawnCard ? droneDef.droneBrokenSpawnCard : LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscBroken" + BodyCatalog.GetBodyName(body.bodyIndex).Replace("Body", "")),
            deathState.costCoefficient * (1 + deathState.droneUpgradeCount * .2f));
    }

    /// <summary>
    /// Turrets price their dead-form card with a coefficient of 1.
    /// </summary>
    private static float ReturnTime(EntityStates.Turret1.DeathState deathState) => ReturnTime(deathState.deadFormToSpawnOnDeath, 1);

    private static float ReturnTime(SpawnCard spawnCard, float costCoefficient)
    {
        var purchaseInteraction = spawnCard && spawnCard.prefab ? spawnCard.prefab.GetComponent<PurchaseInteraction>() : null;
        // A missing card or purchase interaction, or a cost that isn't money, gives the fixed
        // EquipmentDroneSeconds.
        if (!purchaseInteraction || purchaseInteraction.costType != CostTypeIndex.Money) return DroneRespawnPlugin.EquipmentDroneSeconds.Value;

        // The prefab's base cost is used, so 2 s per gold times 350 gold is 700 s; a negative rate
        // is clamped to 0.
        return Mathf.Max(0, DroneRespawnPlugin.SecondsPerGold.Value) * purchaseInteraction.cost * costCoefficient;
    }

    private static void RoR2Application_onFixedUpdate()
    {
        if (!NetworkServer.active || lostDrones.Count == 0 || Run.instance == null) return;

        // Walks backwards so that RemoveAt doesn't skip any entries.
        for (var i = lostDrones.Count - 1; i >= 0; i--)
        {
            var lostDrone = lostDrones[i];
            // If the owner master has been destroyed, the drone is dropped for good.
            if (lostDrone.owner == null)
            {
                lostDrones.RemoveAt(i);
                continue;
            }

            var ownerBody = lostDrone.owner.GetBody();
            // A dead or missing owner body pauses the drone's return; it comes back at the first
            // fixed update after the due time in which the owner is alive.
            if (ownerBody == null || !ownerBody.healthComponent.alive || Run.instance.fixedTime < lostDrone.returnTime) continue;

            // The record is removed before Return, so a drone that can't come back now, for
            // example because its slot is full, is never retried.
            lostDrones.RemoveAt(i);
            Return(lostDrone, ownerBody);
        }
    }

    private static void Return(LostDrone lostDrone, CharacterBody ownerBody)
    {
        if (lostDrone.slot.HasValue && lostDrone.owner.IsDeployableLimited(lostDrone.slot.Value)) return; // The owner has filled the slot since.

        // Drones appear 2 units above the owner's feet; turrets drop to the first ground within
        // 100 units below the owner's core, and keep the 2-unit position if none is hit.
        var position = ownerBody.footPosition + Vector3.up * 2;
        if (lostDrone.onGround && Physics.Raycast(ownerBody.corePosition, Vector3.down, out var hit, 100, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) position = hit.point;

        // ignoreTeamMemberLimit lets the drone come back even when the team is at its member cap.
        var newMaster = new MasterSummon
        {
            masterPrefab = lostDrone.masterPrefab,
            position = position,
            rotation = Quaternion.identity,
            summonerBodyObject = ownerBody.gameObject,
            ignoreTeamMemberLimit = true,
            useAmbientLevel = true,
        }.Perform();
        if (newMaster == null) return;

        // Puts the drone back into the owner's slot it took before.
        var bodyObject = lostDrone.slot.HasValue ? newMaster.GetBodyObject() : null;
        var deployable = bodyObject ? bodyObject.GetComponent<Deployable>() : null;
        if (deployable != null) lostDrone.owner.AddDeployable(deployable, lostDrone.slot.Value);

        foreach (var (itemIndex, count) in lostDrone.items)
        {
            // Items are topped up to the stored count rather than added: a stored 3 with 1 already
            // granted by the prefab gives 2 more.
            var missing = count - newMaster.inventory.GetItemCountPermanent(itemIndex);
            if (missing > 0) newMaster.inventory.GiveItemPermanent(itemIndex, missing);
        }
        // The stored equipment replaces whatever the new master started with.
        if (lostDrone.equipment != EquipmentIndex.None) newMaster.inventory.SetEquipmentIndex(lostDrone.equipment, newMaster.inventory.activeEquipmentLocation);
    }
}
