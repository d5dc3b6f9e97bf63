using RoR2;
using System;
using System.Collections.Generic;

namespace DroneRespawn
{
    /// <summary>
    /// How other mods keep a drone from coming back, or change how long it takes to come back.
    /// </summary>
    public static class DroneRespawnAPI
    {
        /// <param name="seconds">How long the drone takes to come back.</param>
        public delegate void ReturnTimeModifier(CharacterMaster droneMaster, CharacterBody droneBody, ref float seconds);

        /// <summary>
        /// Lets other mods change how long a drone takes to come back.
        /// <para>Called on the server.</para>
        /// </summary>
        public static event ReturnTimeModifier ModifyReturnTime;


        private static readonly List<Func<CharacterMaster, CharacterBody, bool>> exemptions = new List<Func<CharacterMaster, CharacterBody, bool>>();
        private static readonly HashSet<DroneDef> exemptDrones = new HashSet<DroneDef>();


        public static void AddExemption(Func<CharacterMaster, CharacterBody, bool> isExempt)
        {
            // A null or already added exemption is ignored, so the same delegate is never asked
            // twice.
            if (isExempt != null && !exemptions.Contains(isExempt))
            {
                exemptions.Add(isExempt);
            }
        }

        public static void RemoveExemption(Func<CharacterMaster, CharacterBody, bool> isExempt)
        {
            exemptions.Remove(isExempt);
        }

        public static void AddExemption(DroneDef droneDef)
        {
            if (droneDef != null)
            {
                exemptDrones.Add(droneDef);
            }
        }

        public static void RemoveExemption(DroneDef droneDef)
        {
            exemptDrones.Remove(droneDef);
        }


        /// <summary>
        /// Definition exemptions are checked first; then each callback in order, and the first one
        /// to say true wins.
        /// </summary>
        internal static bool IsExempt(CharacterMaster droneMaster, CharacterBody droneBody)
        {
            DroneDef droneDef = droneBody != null ? DroneCatalog.GetDroneDef(DroneCatalog.GetDroneIndexFromBodyIndex(droneBody.bodyIndex)) : null;
            if (droneDef != null && exemptDrones.Contains(droneDef))
            {
                return true;
            }

            // Iterates a copy, so a callback may add or remove exemptions while the list is being
            // read.
            foreach (Func<CharacterMaster, CharacterBody, bool> exemption in exemptions.ToArray())
            {
                try
                {
                    if (exemption(droneMaster, droneBody))
                    {
                        return true;
                    }
                }
                catch (Exception exception)
                {
                    Log.LogError($"An exemption failed: {exception}");
                }
            }

            return false;
        }


        /// <summary>
        /// Modifiers run in subscription order, each seeing the time the one before left.
        /// </summary>
        internal static float GetReturnTime(CharacterMaster droneMaster, CharacterBody droneBody, float seconds)
        {
            if (ModifyReturnTime == null)
            {
                return seconds;
            }

            // Each modifier is called on its own, so one that throws is logged and the rest still
            // run, keeping the last good value.
            foreach (ReturnTimeModifier modifier in ModifyReturnTime.GetInvocationList())
            {
                try
                {
                    modifier(droneMaster, droneBody, ref seconds);
                }
                catch (Exception exception)
                {
                    Log.LogError($"A return time modifier failed: {exception}");
                }
            }

            return seconds;
        }
    }
}
