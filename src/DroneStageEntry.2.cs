using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace DroneRespawn
{
    /// <summary>
    /// Some stages keep allies out. There a player's drones that carry over are respawned near
    /// the player spawn point.
    /// </summary>
    public static class DroneStageEntry
    {
        public static void Hook()
        {
            On.RoR2.Stage.RespawnAllNPCs += Stage_RespawnAllNPCs;
        }


        private static void Stage_RespawnAllNPCs(On.RoR2.Stage.orig_RespawnAllNPCs orig, Stage self)
        {
            orig.Invoke(self);

            // Runs after the original respawn, only on the server, only in stages that keep allies
            // out.
            if (!NetworkServer.active || !DroneRespawnPlugin.DronesEnterEveryStage.Value || !self.sceneDef || !self.sceneDef.suppressNpcEntry)
            {
                return;
            }

            Transform spawnTransform = self.GetPlayerSpawnTransform();
            ReadOnlyCollection<CharacterMaster> instances = CharacterMaster.readOnlyInstancesList;
            for (int i = 0; i < instances.Count; i++)
            {
                CharacterMaster master = instances[i];
                // A drone that has a body, or that doesn't carry over between stages, is not
                // respawned again.
                if (!IsPlayerDrone(master) || master.GetBodyObject() || !Util.IsDontDestroyOnLoad(master.gameObject))
                {
                    //Only a player's drones that have no body and carry over between stages.
                    continue;
                }

                // With no player spawn point, drones respawn at the world origin.
                Vector3 position = Vector3.zero;
                Quaternion rotation = Quaternion.identity;
                if (spawnTransform)
                {
                    position = spawnTransform.position;
                    rotation = spawnTransform.rotation;

                    //Near the spawn point, on the drone's node graph.
                    BaseAI ai = master.GetComponent<BaseAI>();
                    CharacterBody prefabBody = master.bodyPrefab ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
                    NodeGraph nodeGraph = ai && prefabBody ? ai.GetDesiredSpawnNodeGraph() : null;
                    if (nodeGraph)
                    {
                        List<NodeGraph.NodeIndex> nodes = new List<NodeGraph.NodeIndex>();
                        // Looks for nodes 10 to 100 units from the spawn point that fit the
                        // drone's hull; if there are none, the drone uses the spawn point itself.
                        nodeGraph.FindNodesInRange(position, 10f, 100f, (HullMask)(1 << (int)prefabBody.hullClassification), nodes);
                        if (nodes.Count > 0)
                        {
                            nodeGraph.GetNodePosition(nodes[Random.Range(0, nodes.Count)], out position);
                        }
                    }
                }

                master.Respawn(position, rotation, true);
            }
        }


        private static bool IsPlayerDrone(CharacterMaster master)
        {
            if (!master || !master.bodyPrefab || !master.minionOwnership)
            {
                return false;
            }

            CharacterMaster owner = master.minionOwnership.ownerMaster;
            // Only masters whose body prefab carries the Drone flag and whose owner is a player
            // count.
            return owner && owner.playerCharacterMasterController && master.bodyPrefab.TryGetComponent<CharacterBody>(out CharacterBody body) && (body.bodyFlags & CharacterBody.BodyFlags.Drone) != 0;
        }
    }
}
