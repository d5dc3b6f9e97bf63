// Stand-in for the game's run, stages and world (RoR2): the fixed step, the run's clock, moving to a stage,
// state machines, spawn cards, purchases and node graphs. Not the game: only what the plug-in and the rest of the
// stand-in use.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.Navigation;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    public static class RoR2Application
    {
        public static event Action onFixedUpdate;

        /// <summary>
        /// One step of the engine's fixed update: the state machines update, the run's clock advances, then
        /// onFixedUpdate fires.
        /// </summary>
        public static void FixedStep()
        {
            foreach (var stateMachine in Object.FindObjectsOfType<EntityStateMachine>())
                if (stateMachine) stateMachine.FixedUpdate();
            if (Run.instance) Run.instance.fixedTime += Time.fixedDeltaTime;
            onFixedUpdate?.Invoke();
        }

        /// <summary>
        /// A new game process: no objects, no handlers, no hooks.
        /// </summary>
        internal static void StartProcess()
        {
            Object.DestroyScene(true);
            onFixedUpdate = null;
            Run.ClearEvents();
            On.HookChains.ResetAll();
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public static event Action<Run> onRunStartGlobal;

        public float fixedTime { get; internal set; }

        private void Awake()
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
            onRunStartGlobal?.Invoke(this);
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(instance, this)) instance = null;
        }

        internal static void ClearEvents() => onRunStartGlobal = null;

        /// <summary>
        /// Loads the next stage's scene, which ends every object but the DontDestroyOnLoad ones, and starts the stage.
        /// </summary>
        public void AdvanceStage(SceneDef nextScene)
        {
            DestroyScene(false);
            new GameObject("Stage").AddComponent<Stage>().Begin(nextScene);
        }
    }

    public class SceneDef : ScriptableObject
    {
        public bool suppressNpcEntry;
        public Vector3 playerSpawnPosition;
        public NodeGraph groundNodes;
        public NodeGraph airNodes;
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }

        public SceneDef sceneDef;
        private Transform playerSpawnTransform;

        internal void Begin(SceneDef scene)
        {
            instance = this;
            sceneDef = scene;
            playerSpawnTransform = new GameObject("PlayerSpawnPoint").transform;
            playerSpawnTransform.position = scene.playerSpawnPosition;
            foreach (var master in CharacterMaster.readOnlyInstancesList.ToArray())
                if (master.playerCharacterMasterController) master.Respawn(playerSpawnTransform.position, playerSpawnTransform.rotation);
            RespawnAllNPCs();
        }

        public Transform GetPlayerSpawnTransform() => playerSpawnTransform;

        public void RespawnAllNPCs() => On.RoR2.Stage.respawnAllNPCs.Invoke(this);

        // The masters that carried over come in at the players' spawn point, unless the scene keeps NPCs out.
        internal void OrigRespawnAllNPCs()
        {
            if (sceneDef.suppressNpcEntry) return;
            foreach (var master in CharacterMaster.readOnlyInstancesList.ToArray())
                if (!master.playerCharacterMasterController && !master.GetBodyObject() && Util.IsDontDestroyOnLoad(master.gameObject))
                    master.Respawn(playerSpawnTransform.position, playerSpawnTransform.rotation, true);
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public EntityState state { get; private set; }

        public void SetState(EntityState newState)
        {
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        internal void FixedUpdate() => state?.FixedUpdate();

        // A state is left when its object ends.
        private void OnDestroy()
        {
            var leaving = state;
            state = null;
            leaving?.OnExit();
        }
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;

        public GameObject DoSpawn(Vector3 position, Quaternion rotation) => Object.Instantiate(prefab, position, rotation);
    }

    public enum CostTypeIndex
    {
        None,
        Money,
        Equipment,
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public CostTypeIndex costType;
        public int cost;
    }
}

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public GraphType desiredSpawnNodeGraphType;

        public NodeGraph GetDesiredSpawnNodeGraph()
        {
            var scene = Stage.instance ? Stage.instance.sceneDef : null;
            return !scene ? null : desiredSpawnNodeGraphType == GraphType.Air ? scene.airNodes : scene.groundNodes;
        }
    }
}

namespace RoR2.Navigation
{
    public enum GraphType
    {
        Ground,
        Air,
    }

    public class NodeGraph : ScriptableObject
    {
        public struct Node
        {
            public Vector3 position;
            public HullMask forbiddenHulls;
        }

        public struct NodeIndex
        {
            public int nodeIndex;
        }

        public Node[] nodes = Array.Empty<Node>();

        /// <summary>
        /// The nodes from minRange to maxRange away that none of the hulls in the mask is kept from.
        /// </summary>
        public void FindNodesInRange(Vector3 position, float minRange, float maxRange, HullMask hullMask, List<NodeIndex> dest)
        {
            for (var i = 0; i < nodes.Length; i++)
            {
                var distance = Vector3.Distance(nodes[i].position, position);
                if (distance >= minRange && distance <= maxRange && (nodes[i].forbiddenHulls & hullMask) == 0) dest.Add(new NodeIndex { nodeIndex = i });
            }
        }

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            var found = nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodes.Length;
            position = found ? nodes[nodeIndex.nodeIndex].position : Vector3.zero;
            return found;
        }
    }
}
