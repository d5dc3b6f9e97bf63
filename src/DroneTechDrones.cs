/*
 * Lets a drone owned by a player who is only temporarily not a Drone Tech survive its death state
 * and come back later. When ownership moves away from a Drone Tech, such drones have
 * destroyOnBodyDeath cleared. Drones of owners whose own survivor is not a Drone Tech are
 * destroyed outright. A drone dying while its owner is in that temporary state skips the normal
 * explosion and is parked in waiting. Once SetOwnedByDroneTech(true) runs for a parked drone with
 * no body, it is respawned beside its owner.
 */
using EntityStates;
using EntityStates.Drone;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace DroneRespawn
{
	public static class DroneTechDrones
	{
		// Drone repair masters kept alive while their owner is not a Drone Tech,
		// so that they can be returned once the owner is a Drone Tech again.
		static readonly HashSet<DroneRepairMaster> waiting = new HashSet<DroneRepairMaster>();

		public static void Hook()
		{
			On.RoR2.DroneRepairMaster.SetOwnedByDroneTech += DroneRepairMaster_SetOwnedByDroneTech;
			On.EntityStates.Drone.DTDroneDeathState.Explode += DTDroneDeathState_Explode;
			On.EntityStates.Drone.DTDroneDeathState.OnImpactServer += DTDroneDeathState_OnImpactServer;
		}
		/// <summary>
		/// All hooks fall through to the game's own behaviour unless this runs on the server and
		/// the wait option is on.
		/// </summary>
		static bool Active => NetworkServer.active && DroneRespawnPlugin.DroneTechDronesWait.Value;

		static bool IsDroneTech(GameObject bodyPrefab) => bodyPrefab && bodyPrefab.GetComponent<DroneTechRepairQueue>();
		// Falls back to the current body prefab when no original one is set.
		static GameObject OwnSurvivor(CharacterMaster owner) => owner.originalBodyPrefab ? owner.originalBodyPrefab : owner.bodyPrefab;
		// Whether the owner is currently not a Drone Tech, but its own survivor is.
		static bool IsDroneTechForLater(CharacterMaster owner)
		{
			var ownerBody = owner ? owner.GetBody() : null;
			return ownerBody && !ownerBody.GetComponent<DroneTechRepairQueue>() && IsDroneTech(OwnSurvivor(owner));
		}

		static void DroneRepairMaster_SetOwnedByDroneTech(
			On.RoR2.DroneRepairMaster.orig_SetOwnedByDroneTech orig, DroneRepairMaster self, bool ownedByDroneTech)
		{
			orig(self, ownedByDroneTech);
			if (!Active || !self.droneMaster || !self.ownerMaster)
				return;
			if (ownedByDroneTech) {
				// Remove is true only for parked drones, and the body check keeps a drone that
				// still has a body from being respawned.
				if (waiting.Remove(self) && !self.droneMaster.GetBody())
					Return(self);
			} else
				if (IsDroneTechForLater(self.ownerMaster))
					self.droneMaster.destroyOnBodyDeath = false;
				else if (!IsDroneTech(OwnSurvivor(self.ownerMaster))) {
					// Neither the current body nor the owner's own survivor is a Drone Tech, so
					// the drone's body and master are destroyed on the network.
					if (self.droneMaster.GetBody() is var droneBody && droneBody)
						NetworkServer.Destroy(droneBody.gameObject);
					NetworkServer.Destroy(self.droneMaster.gameObject);
                }
        }
		static void Return(DroneRepairMaster repairMaster)
		{
			var ownerBody = repairMaster.ownerMaster.GetBody();
			if (!ownerBody)
				return;
			// The body prefab is reset to the drone's default body index before respawning, 2
			// units above the owner's feet.
			repairMaster.droneMaster.bodyPrefab = BodyCatalog.GetBodyPrefab(repairMaster.defaultBodyIndex);
			repairMaster.droneMaster.Respawn(ownerBody.footPosition + Vector3.up * 2, Quaternion.identity, false);
		}

		static bool KeepsMaster(DTDroneDeathState deathState)
		{
			var droneMaster = deathState.characterBody ? deathState.characterBody.master : null;
			if (!Active || !droneMaster || !droneMaster.TryGetComponent(out DroneRepairMaster repairMaster) ||
				!IsDroneTechForLater(droneMaster.minionOwnership.ownerMaster))
				return false;
			// Entries whose Unity objects were destroyed compare false and are dropped first.
			waiting.RemoveWhere(other => !other);
			waiting.Add(repairMaster);
			return true;
		}

		static void DTDroneDeathState_Explode(On.EntityStates.Drone.DTDroneDeathState.orig_Explode orig, DTDroneDeathState self)
		{
			if (KeepsMaster(self))
				EntityState.Destroy(self.gameObject);
			else
				orig(self);
		}

		static void DTDroneDeathState_OnImpactServer(On.EntityStates.Drone.DTDroneDeathState.orig_OnImpactServer orig, DTDroneDeathState self, Vector3 contactPoint)
		{
			// hasImpacted is set before destroying so this impact is not handled a second time.
			if (!self.hasImpacted && KeepsMaster(self)) {
				self.hasImpacted = true;
				EntityState.Destroy(self.gameObject);
			} else
				orig(self, contactPoint);
		}
	}
}
