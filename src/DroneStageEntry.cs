using System.Collections.Generic;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace DroneRespawn;

/// <summary>
/// Stages that keep allies out leave the players' drones behind; this spawns those drones there too when the stage
/// respawns its NPCs.
/// </summary>
public static class DroneStageEntry
{
    public static void Hook()
    {
        On.RoR2.Stage.RespawnAllNPCs += Stage_RespawnAllNPCs;
    }

    private static void Stage_RespawnAllNPCs(On.RoR2.Stage.orig_RespawnAllNPCs orig, Stage self)
    {
        // Runs after orig, so drones orig already spawned have bodies and are skipped below.
        orig(self);

        // Only stages whose scene keeps NPCs from entering.
        if (!NetworkServer.active || !DroneRespawnPlugin.DronesEnterEveryStage.Value || !self.sceneDef || !self.sceneDef.suppressNpcEntry) return;

        var spawnPoint = self.GetPlayerSpawnTransform();
        var masters = CharacterMaster.readOnlyInstancesList;
        for (var i = 0; i < masters.Count; i++)
        {
            var master = masters[i];
            if (!IsPlayerDrone(master) || master.GetBodyObject() || !Util.IsDontDestroyOnLoad(master.gameObject)) continue; // Not a player's drone, already spawned, or not carried over between stages.

            // Without a player spawn point, the drone spawns at the world origin.
            var position = Vector3.zero;
            var rotation = Quaternion.identity;
            if (spawnPoint)
            {
                position = spawnPoint.position;
                rotation = spawnPoint.rotation;

                // A node of the drone's own node graph near the players' spawn, fitting its hull.
                var baseAI = master.GetComponent<BaseAI>();
                var bodyPrefabBody = master.bodyPrefab ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
                var nodeGraph = baseAI && bodyPrefabBody ? baseAI.GetDesiredSpawnNodeGraph() : null;
                if (nodeGraph)
                {
                    var nodes = new List<NodeGraph.NodeIndex>();
                    // Nodes 10 to 100 units from the spawn point that fit the body's hull. The
                    // mask is one bit per hull class, e.g. class 1 gives mask 2.
                    nodeGraph.FindNodesInRange(position, 10, 100, (HullMask)(1 << (int)bodyPrefabBody.hullClassification), nodes);
                    // If no node fits, the spawn point itself is used.
                    if (nodes.Count > 0) nodeGraph.GetNodePosition(nodes[Random.Range(0, nodes.Count)], out position);
                }
            }
            master.Respawn(position, rotation, true);
        }
    }

    /// <summary>
    /// A master owned by a player whose body is a drone.
    /// </summary>
    private static bool IsPlayerDrone(CharacterMaster master)
    {
        if (!master || !master.bodyPrefab || !master.minionOwnership) return false;

        var ownerMaster = master.minionOwnership.ownerMaster;
        // The drone flag is read from the body prefab, since these masters have no body yet.
        return ownerMaster && ownerMaster.playerCharacterMasterController && master.bodyPrefab.TryGetComponent<CharacterBody>(out var body) && (body.bodyFlags & CharacterBody.BodyFlags.Drone) != 0;
    }
}
