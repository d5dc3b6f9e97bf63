using RoR2;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace DroneRespawn
{
    /// <summary>
    /// A destroyed player drone leaves a broken one to repair. Instead it comes back next
    /// to its owner after a while, the way the Drone Operator's drones do, also one lost over a pit.
    /// </summary>
    public static class DroneReturn
    {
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
        /// Drones waiting to come back, in the order they were taken over; they are kept only on
        /// the server and cleared at each run start.
        /// </summary>
        private static readonly List<LostDrone> lostDrones = new List<LostDrone>();
        /// <summary>
        /// Ties a dying drone's record to its death state without keeping the state alive; an entry
        /// that is never taken over goes away with its state.
        /// </summary>
        private static readonly ConditionalWeakTable<EntityStates.EntityState, LostDrone> dyingDrones = new ConditionalWeakTable<EntityStates.EntityState, LostDrone>();

        private static bool Active => NetworkServer.active && DroneRespawnPlugin.Enabled.Value;


        private static void Run_onRunStartGlobal(Run run)
        {
            lostDrones.Clear();
        }


        /// <summary>
        /// Remembers what the drone was carrying when its death starts.
        /// </summary>
        private static void DeathState_OnEnter(On.EntityStates.Drone.DeathState.orig_OnEnter orig, EntityStates.Drone.DeathState self)
        {
            orig.Invoke(self);
            // Items and equipment are read after the original enter, while the master and
            // inventory still exist and before any impact can remove them.
            LostDrone lost = Active && self.characterBody ? Note(self.characterBody, ReturnTime(self)) : null;
            if (lost != null)
            {
                dyingDrones.Add(self, lost);
            }
        }


        private static void TurretDeathState_OnEnter(On.EntityStates.Turret1.DeathState.orig_OnEnter orig, EntityStates.Turret1.DeathState self)
        {
            orig.Invoke(self);
            LostDrone lost = Active && self.characterBody ? Note(self.characterBody, ReturnTime(self)) : null;
            if (lost != null)
            {
                // Turrets are put back on the ground under the owner rather than hovering above
                // them.
                lost.onGround = true;
                dyingDrones.Add(self, lost);
            }
        }


        private static LostDrone Note(CharacterBody body, float returnSeconds)
        {
            CharacterMaster master = body.master;
            CharacterMaster owner = master && master.minionOwnership.ownerMaster && master.minionOwnership.ownerMaster.playerCharacterMasterController
                ? master.minionOwnership.ownerMaster : null;
            // Only a minion whose owner is a player is tracked; repair-managed drones and exempt
            // ones are left to the game.
            if (owner == null || master.GetComponent<DroneRepairMaster>() || DroneRespawnAPI.IsExempt(master, body))
            {
                //Not a player's drone, or one that is left to the game.
                return null;
            }

            GameObject masterPrefab = MasterCatalog.GetMasterPrefab(master.masterIndex);
            if (masterPrefab == null)
            {
                return null;
            }

            LostDrone lost = new LostDrone
            {
                owner = owner,
                masterPrefab = masterPrefab,
                equipment = master.inventory ? master.inventory.currentEquipmentIndex : EquipmentIndex.None,
                returnSeconds = DroneRespawnAPI.GetReturnTime(master, body, returnSeconds)
            };
            if (master.inventory)
            {
                foreach (ItemIndex item in ItemCatalog.allItems)
                {
                    int count = master.inventory.GetItemCountPermanent(item);
                    if (count > 0)
                    {
                        lost.items[item] = count;
                    }
                }
            }

            return lost;
        }


        /// <summary>
        /// A drone that is taken over skips the impact, which would leave a broken drone.
        /// </summary>
        private static void DeathState_OnImpactServer(On.EntityStates.Drone.DeathState.orig_OnImpactServer orig, EntityStates.Drone.DeathState self, Vector3 contactPoint)
        {
            if (!TakeOver(self))
            {
                orig.Invoke(self, contactPoint);
            }
        }


        /// <summary>
        /// A drone that leaves its death state without an impact is taken over here too.
        /// </summary>
        private static void DeathState_OnExit(On.EntityStates.Drone.DeathState.orig_OnExit orig, EntityStates.Drone.DeathState self)
        {
            TakeOver(self);
            orig.Invoke(self);
        }


        /// <summary>
        /// Marks the repair object as spawned, so the game spawns no broken drone.
        /// </summary>
        private static bool TakeOver(EntityStates.Drone.DeathState self)
        {
            // Ghosts, drones with an extra life, and deaths already handled spawn nothing broken,
            // so they are never taken over.
            if (!Active || self.spawnedRepairObject || self.isGhost || self.hasExtraLife || !TakeOver((EntityStates.EntityState)self))
            {
                return false;
            }

            //So the game spawns no broken drone.
            self.spawnedRepairObject = true;
            return true;
        }


        /// <summary>
        /// A destroyed turret leaves no broken one either.
        /// </summary>
        private static void TurretDeathState_OnExit(On.EntityStates.Turret1.DeathState.orig_OnExit orig, EntityStates.Turret1.DeathState self)
        {
            if (Active && self.deadFormToSpawnOnDeath && !self.isGhost && !self.hasExtraLife && TakeOver((EntityStates.EntityState)self))
            {
                //So the game spawns no broken turret.
                self.deadFormToSpawnOnDeath = null;
            }

            orig.Invoke(self);
        }


        private static bool TakeOver(EntityStates.EntityState self)
        {
            // The record is removed as it is taken over, so an impact followed by an exit queues
            // the drone only once.
            if (!dyingDrones.TryGetValue(self, out LostDrone lost))
            {
                return false;
            }

            dyingDrones.Remove(self);
            // The countdown starts when the drone is taken over, not when its death began.
            lost.returnTime = Run.instance.fixedTime + lost.returnSeconds;
            lostDrones.Add(lost);
            return true;
        }


        private static float ReturnTime(EntityStates.Drone.DeathState deathState)
        {
            CharacterBody body = deathState.characterBody;
            DroneDef droneDef = DroneCatalog.GetDroneDef(DroneCatalog.GetDroneIndexFromBodyIndex(body.bodyIndex));
            // A drone with no broken card in its definition falls back to a legacy card found by
            // body name.
            return ReturnTime(droneDef && droneDef.droneBrokenSpawnCard ? droneDef.droneBrokenSpawnCard
                : LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscBroken" + BodyCatalog.GetBodyName(body.bodyIndex).Replace("Body", "")),
                deathState.costCoefficient * (1f + deathState.droneUpgradeCount * 0.2f));
        }


        private static float ReturnTime(EntityStates.Turret1.DeathState deathState)
        {
            return ReturnTime(deathState.deadFormToSpawnOnDeath, 1f);
        }


        private static float ReturnTime(SpawnCard spawnCard, float costCoefficient)
        {
            PurchaseInteraction purchaseInteraction = spawnCard && spawnCard.prefab ? spawnCard.prefab.GetComponent<PurchaseInteraction>() : null;
            if (!purchaseInteraction || purchaseInteraction.costType != CostTypeIndex.Money)
            {
                //An Equipment Drone's Broken card costs an equipment, and not every drone is paid
                //for in gold.
                return DroneRespawnPlugin.EquipmentDroneSeconds.Value;
            }

            // A negative seconds-per-gold setting is clamped to zero, so the drone comes back at
            // once.
            return Mathf.Max(0f, DroneRespawnPlugin.SecondsPerGold.Value) * purchaseInteraction.cost * costCoefficient;
        }


        private static void RoR2Application_onFixedUpdate()
        {
            if (!NetworkServer.active || lostDrones.Count == 0 || Run.instance == null)
            {
                return;
            }

            // The loop runs backwards so RemoveAt doesn't skip the entry that follows.
            for (int i = lostDrones.Count - 1; i >= 0; --i)
            {
                LostDrone lost = lostDrones[i];
                //The owner left the run. Nothing can give it back a body, so there is nothing left to keep it for.
                if (lost.owner == null)
                {
                    lostDrones.RemoveAt(i);
                    continue;
                }

                CharacterBody ownerBody = lost.owner.GetBody();
                // A drone whose owner is dead or bodiless stays in the list and comes back once
                // the owner respawns, even after its time is up.
                if (ownerBody == null || !ownerBody.healthComponent.alive || Run.instance.fixedTime < lost.returnTime)
                {
                    continue;
                }

                lostDrones.RemoveAt(i);
                Return(lost, ownerBody);
            }
        }


        private static void Return(LostDrone drone, CharacterBody ownerBody)
        {
            Vector3 position = ownerBody.footPosition + Vector3.up * 2f;
            // Only a ground drone is dropped onto the floor within 100 units below the owner; if
            // nothing is hit, it spawns 2 units above the owner's feet.
            if (drone.onGround && Physics.Raycast(ownerBody.corePosition, Vector3.down, out RaycastHit raycastHit, 100f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                position = raycastHit.point;
            }

            MasterSummon masterSummon = new MasterSummon
            {
                masterPrefab = drone.masterPrefab,
                position = position,
                rotation = Quaternion.identity,
                summonerBodyObject = ownerBody.gameObject,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true
            };
            CharacterMaster newDrone = masterSummon.Perform();
            if (newDrone == null)
            {
                return;
            }

            // Items are topped up to the remembered counts, so the ones a fresh drone starts with
            // aren't doubled.
            foreach ((ItemIndex item, int count) in drone.items)
            {
                int extra = count - newDrone.inventory.GetItemCountPermanent(item);
                if (extra > 0)
                {
                    newDrone.inventory.GiveItemPermanent(item, extra);
                }
            }

            if (drone.equipment != EquipmentIndex.None)
            {
                newDrone.inventory.SetEquipmentIndex(drone.equipment, newDrone.inventory.activeEquipmentLocation);
            }
        }


        private class LostDrone
        {
            public CharacterMaster owner;
            public GameObject masterPrefab;
            public Dictionary<ItemIndex, int> items = new Dictionary<ItemIndex, int>();
            public EquipmentIndex equipment;
            public float returnTime;
            public float returnSeconds;
            public bool onGround;
        }
    }
}
