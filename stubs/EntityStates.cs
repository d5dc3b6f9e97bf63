// Stand-in for the game's entity states (EntityStates): the base state, deaths of drones, turrets and the Drone
// Operator's drones, and the Drone Combiner's merge. Not the game: only what the plug-in and the rest of the
// stand-in use.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;

        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;

        public static void Destroy(Object obj) => Object.Destroy(obj);
    }

    public class GenericCharacterDeath : EntityState
    {
        private const float fallSpeed = 20;
        /// <summary>
        /// A body that falls below this height has fallen into a pit and ends there.
        /// </summary>
        private const float killPlaneHeight = -100;

        public bool isGhost;
        public bool hasExtraLife;

        public override void OnEnter()
        {
            base.OnEnter();
            isGhost = characterBody.isGhost;
            hasExtraLife = characterBody.hasExtraLife;
        }

        /// <summary>
        /// One step of a dead flier's fall; true when it hits the ground.
        /// </summary>
        protected bool FallToGround(out Vector3 contactPoint)
        {
            var step = fallSpeed * Time.fixedDeltaTime;
            var hitGround = Physics.Raycast(transform.position, Vector3.down, out var hit, step, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            contactPoint = hitGround ? hit.point : transform.position + Vector3.down * step;
            transform.position = contactPoint;
            if (transform.position.y < killPlaneHeight) Destroy(gameObject);
            return hitGround;
        }
    }
}

namespace EntityStates.Drone
{
    public class DeathState : GenericCharacterDeath
    {
        public bool spawnedRepairObject;
        public int droneUpgradeCount;
        public float costCoefficient = 1;

        public override void OnEnter() => On.EntityStates.Drone.DeathState.onEnter.Invoke(this);

        internal void OrigOnEnter()
        {
            base.OnEnter();
            var inventory = characterBody.master ? characterBody.master.inventory : null;
            droneUpgradeCount = inventory ? inventory.GetItemCountPermanent(DLC3Content.Items.DroneUpgradeHidden.itemIndex) : 0;
            var droneDef = DroneCatalog.GetDroneDef(DroneCatalog.GetDroneIndexFromBodyIndex(characterBody.bodyIndex));
            if (droneDef) costCoefficient = droneDef.costCoefficient;
        }

        // The drone falls until it hits the ground, where it leaves its broken form and ends.
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!FallToGround(out var contactPoint)) return;
            if (NetworkServer.active) OnImpactServer(contactPoint);
            Destroy(gameObject);
        }

        public virtual void OnImpactServer(Vector3 contactPoint) => On.EntityStates.Drone.DeathState.onImpactServer.Invoke(this, contactPoint);

        // Leaves the broken drone where it hit, once.
        internal void OrigOnImpactServer(Vector3 contactPoint)
        {
            if (spawnedRepairObject) return;
            spawnedRepairObject = true;
            var card = LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscBroken" + BodyCatalog.GetBodyName(characterBody.bodyIndex).Replace("Body", ""));
            if (card) card.DoSpawn(contactPoint, Quaternion.identity);
        }

        public override void OnExit() => On.EntityStates.Drone.DeathState.onExit.Invoke(this);

        internal void OrigOnExit()
        {
            base.OnExit();
            if (gameObject) Destroy(gameObject);
        }
    }

    /// <summary>
    /// A Drone Operator's drone falls until it hits the ground, and explodes there.
    /// </summary>
    public class DTDroneDeathState : GenericCharacterDeath
    {
        public bool hasImpacted;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!hasImpacted && FallToGround(out var contactPoint) && NetworkServer.active) OnImpactServer(contactPoint);
        }

        public virtual void OnImpactServer(Vector3 contactPoint) => On.EntityStates.Drone.DTDroneDeathState.onImpactServer.Invoke(this, contactPoint);

        internal void OrigOnImpactServer(Vector3 contactPoint)
        {
            if (hasImpacted) return;
            hasImpacted = true;
            Explode();
        }

        public virtual void Explode() => On.EntityStates.Drone.DTDroneDeathState.explode.Invoke(this);

        // The body ends; its master goes with it when it is destroyed on body death.
        internal void OrigExplode() => Destroy(gameObject);
    }
}

namespace EntityStates.Turret1
{
    /// <summary>
    /// A turret stands a moment, then ends and leaves its dead form where it stood.
    /// </summary>
    public class DeathState : GenericCharacterDeath
    {
        private const float duration = 1;

        public SpawnCard deadFormToSpawnOnDeath;

        public override void OnEnter() => On.EntityStates.Turret1.DeathState.onEnter.Invoke(this);

        internal void OrigOnEnter()
        {
            base.OnEnter();
            deadFormToSpawnOnDeath = LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscBrokenTurret1");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && NetworkServer.active) Destroy(gameObject);
        }

        public override void OnExit() => On.EntityStates.Turret1.DeathState.onExit.Invoke(this);

        internal void OrigOnExit()
        {
            base.OnExit();
            if (deadFormToSpawnOnDeath) deadFormToSpawnOnDeath.DoSpawn(transform.position, Quaternion.identity);
            if (gameObject) Destroy(gameObject);
        }
    }
}

namespace EntityStates.DroneCombiner
{
    /// <summary>
    /// The Drone Combiner Station merges two drones: one ends, the other is upgraded.
    /// </summary>
    public class DroneCombinerCombining : EntityState
    {
        public CharacterBody toDestroy;
        public CharacterBody toUpgrade;

        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active) StartDroneCombineSequence();
        }

        public void StartDroneCombineSequence() => On.EntityStates.DroneCombiner.DroneCombinerCombining.startDroneCombineSequence.Invoke(this);

        internal void OrigStartDroneCombineSequence()
        {
            var destroyedMaster = toDestroy.master;
            Destroy(toDestroy.gameObject);
            if (destroyedMaster) Destroy(destroyedMaster.gameObject);
            toUpgrade.master.inventory.GiveItemPermanent(DLC3Content.Items.DroneUpgradeHidden.itemIndex);
        }
    }
}
