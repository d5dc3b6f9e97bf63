// Stand-in for the game's hook assembly (namespaces On.*): for each hooked method, its orig_/hook_ delegates and
// the event to subscribe to. The game's method runs through the chain: each handler gets as orig the handler added
// before it, the first gets the game's own body.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace On
{
    internal sealed class HookChain<T> where T : Delegate
    {
        private readonly T original;
        private readonly List<(Delegate hook, Func<T, T> wrap)> hooks = new();

        internal HookChain(T original)
        {
            this.original = Invoke = original;
            HookChains.resets.Add(() => Rebuild(null));
        }

        /// <summary>
        /// The head of the chain, which the game's method calls.
        /// </summary>
        internal T Invoke { get; private set; }

        internal void Add(Delegate hook, Func<T, T> wrap)
        {
            hooks.Add((hook, wrap));
            Invoke = wrap(Invoke);
        }

        internal void Rebuild(Delegate removed)
        {
            // Removing here drops every registration equal to the handler at once, and
            // unsubscribing null clears the whole chain; MonoMod removes only the latest
            // registration per unsubscribe and ignores a null handler.
            hooks.RemoveAll(entry => removed == null || entry.hook.Equals(removed));
            Invoke = original;
            foreach (var (_, wrap) in hooks) Invoke = wrap(Invoke);
        }
    }

    internal static class HookChains
    {
        internal static readonly List<Action> resets = new();

        /// <summary>
        /// A new process starts with no hooks.
        /// </summary>
        internal static void ResetAll() => resets.ForEach(reset => reset());
    }
}

namespace On.EntityStates.Drone
{
    public static class DeathState
    {
        public delegate void orig_OnEnter(global::EntityStates.Drone.DeathState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Drone.DeathState self);
        public delegate void orig_OnImpactServer(global::EntityStates.Drone.DeathState self, Vector3 contactPoint);
        public delegate void hook_OnImpactServer(orig_OnImpactServer orig, global::EntityStates.Drone.DeathState self, Vector3 contactPoint);
        public delegate void orig_OnExit(global::EntityStates.Drone.DeathState self);
        public delegate void hook_OnExit(orig_OnExit orig, global::EntityStates.Drone.DeathState self);

        internal static readonly HookChain<orig_OnEnter> onEnter = new(self => self.OrigOnEnter());
        internal static readonly HookChain<orig_OnImpactServer> onImpactServer = new((self, contactPoint) => self.OrigOnImpactServer(contactPoint));
        internal static readonly HookChain<orig_OnExit> onExit = new(self => self.OrigOnExit());

        public static event hook_OnEnter OnEnter
        {
            add => onEnter.Add(value, orig => self => value(orig, self));
            remove => onEnter.Rebuild(value);
        }

        public static event hook_OnImpactServer OnImpactServer
        {
            add => onImpactServer.Add(value, orig => (self, contactPoint) => value(orig, self, contactPoint));
            remove => onImpactServer.Rebuild(value);
        }

        public static event hook_OnExit OnExit
        {
            add => onExit.Add(value, orig => self => value(orig, self));
            remove => onExit.Rebuild(value);
        }
    }

    public static class DTDroneDeathState
    {
        public delegate void orig_Explode(global::EntityStates.Drone.DTDroneDeathState self);
        public delegate void hook_Explode(orig_Explode orig, global::EntityStates.Drone.DTDroneDeathState self);
        public delegate void orig_OnImpactServer(global::EntityStates.Drone.DTDroneDeathState self, Vector3 contactPoint);
        public delegate void hook_OnImpactServer(orig_OnImpactServer orig, global::EntityStates.Drone.DTDroneDeathState self, Vector3 contactPoint);

        internal static readonly HookChain<orig_Explode> explode = new(self => self.OrigExplode());
        internal static readonly HookChain<orig_OnImpactServer> onImpactServer = new((self, contactPoint) => self.OrigOnImpactServer(contactPoint));

        public static event hook_Explode Explode
        {
            add => explode.Add(value, orig => self => value(orig, self));
            remove => explode.Rebuild(value);
        }

        public static event hook_OnImpactServer OnImpactServer
        {
            add => onImpactServer.Add(value, orig => (self, contactPoint) => value(orig, self, contactPoint));
            remove => onImpactServer.Rebuild(value);
        }
    }
}

namespace On.EntityStates.Turret1
{
    public static class DeathState
    {
        public delegate void orig_OnEnter(global::EntityStates.Turret1.DeathState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Turret1.DeathState self);
        public delegate void orig_OnExit(global::EntityStates.Turret1.DeathState self);
        public delegate void hook_OnExit(orig_OnExit orig, global::EntityStates.Turret1.DeathState self);

        internal static readonly HookChain<orig_OnEnter> onEnter = new(self => self.OrigOnEnter());
        internal static readonly HookChain<orig_OnExit> onExit = new(self => self.OrigOnExit());

        public static event hook_OnEnter OnEnter
        {
            add => onEnter.Add(value, orig => self => value(orig, self));
            remove => onEnter.Rebuild(value);
        }

        public static event hook_OnExit OnExit
        {
            add => onExit.Add(value, orig => self => value(orig, self));
            remove => onExit.Rebuild(value);
        }
    }
}

namespace On.EntityStates.DroneCombiner
{
    public static class DroneCombinerCombining
    {
        public delegate void orig_StartDroneCombineSequence(global::EntityStates.DroneCombiner.DroneCombinerCombining self);
        public delegate void hook_StartDroneCombineSequence(orig_StartDroneCombineSequence orig, global::EntityStates.DroneCombiner.DroneCombinerCombining self);

        internal static readonly HookChain<orig_StartDroneCombineSequence> startDroneCombineSequence = new(self => self.OrigStartDroneCombineSequence());

        public static event hook_StartDroneCombineSequence StartDroneCombineSequence
        {
            add => startDroneCombineSequence.Add(value, orig => self => value(orig, self));
            remove => startDroneCombineSequence.Rebuild(value);
        }
    }
}

namespace On.RoR2
{
    public static class DroneRepairMaster
    {
        public delegate void orig_SetOwnedByDroneTech(global::RoR2.DroneRepairMaster self, bool ownedByDroneTech);
        public delegate void hook_SetOwnedByDroneTech(orig_SetOwnedByDroneTech orig, global::RoR2.DroneRepairMaster self, bool ownedByDroneTech);

        internal static readonly HookChain<orig_SetOwnedByDroneTech> setOwnedByDroneTech = new((self, owned) => self.OrigSetOwnedByDroneTech(owned));

        public static event hook_SetOwnedByDroneTech SetOwnedByDroneTech
        {
            add => setOwnedByDroneTech.Add(value, orig => (self, owned) => value(orig, self, owned));
            remove => setOwnedByDroneTech.Rebuild(value);
        }
    }

    public static class Stage
    {
        public delegate void orig_RespawnAllNPCs(global::RoR2.Stage self);
        public delegate void hook_RespawnAllNPCs(orig_RespawnAllNPCs orig, global::RoR2.Stage self);

        internal static readonly HookChain<orig_RespawnAllNPCs> respawnAllNPCs = new(self => self.OrigRespawnAllNPCs());

        public static event hook_RespawnAllNPCs RespawnAllNPCs
        {
            add => respawnAllNPCs.Add(value, orig => self => value(orig, self));
            remove => respawnAllNPCs.Rebuild(value);
        }
    }

    public static class PickupPickerController
    {
        public delegate List<global::RoR2.PickupPickerController.Option> orig_GetGeneratedOptionsFromInteractor(global::RoR2.PickupPickerController self, global::RoR2.Interactor activator);
        public delegate List<global::RoR2.PickupPickerController.Option> hook_GetGeneratedOptionsFromInteractor(orig_GetGeneratedOptionsFromInteractor orig, global::RoR2.PickupPickerController self, global::RoR2.Interactor activator);

        internal static readonly HookChain<orig_GetGeneratedOptionsFromInteractor> getGeneratedOptionsFromInteractor = new((self, activator) => self.OrigGetGeneratedOptionsFromInteractor(activator));

        public static event hook_GetGeneratedOptionsFromInteractor GetGeneratedOptionsFromInteractor
        {
            add => getGeneratedOptionsFromInteractor.Add(value, orig => (self, activator) => value(orig, self, activator));
            remove => getGeneratedOptionsFromInteractor.Rebuild(value);
        }
    }
}
