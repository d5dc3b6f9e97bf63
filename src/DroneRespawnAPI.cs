/*
 * Lets other mods keep chosen drones from coming back and change how long the others take.
 * Exemptions are registered as predicates or as DroneDef entries. IsExempt checks the DroneDef set
 * first and then each predicate. GetReturnTime passes the seconds through every ModifyReturnTime
 * subscriber in turn. A callback that throws is logged and skipped, so the remaining callbacks
 * still run.
 */
using System;
using System.Collections.Generic;
using RoR2;

namespace DroneRespawn;

/// <summary>
/// For mods that decide which of a player's destroyed drones come back, and how quickly.
/// </summary>
public static class DroneRespawnAPI
{
    /// <summary>
    /// Called once for each destroyed drone that is to come back, with the time in seconds it would come back in,
    /// which it may alter.
    /// </summary>
    public delegate void ReturnTimeModifier(CharacterMaster droneMaster, CharacterBody droneBody, ref float seconds);

    /// <summary>
    /// Subscribers run in subscription order, each seeing the value the previous one left: one
    /// doubling 80 to 160 and another adding 10 gives 170.
    /// </summary>
    public static event ReturnTimeModifier ModifyReturnTime;

    private static readonly List<Func<CharacterMaster, CharacterBody, bool>> exemptions = new();
    private static readonly HashSet<DroneDef> exemptDrones = new();

    public static void AddExemption(Func<CharacterMaster, CharacterBody, bool> isExempt)
    {
        // Null and duplicate delegates are ignored, so a predicate added twice is gone after one
        // removal.
        if (isExempt != null && !exemptions.Contains(isExempt)) exemptions.Add(isExempt);
    }

    public static void RemoveExemption(Func<CharacterMaster, CharacterBody, bool> isExempt) => exemptions.Remove(isExempt);

    public static void AddExemption(DroneDef droneDef)
    {
        if (droneDef != null) exemptDrones.Add(droneDef);
    }

    public static void RemoveExemption(DroneDef droneDef) => exemptDrones.Remove(droneDef);

    internal static bool IsExempt(CharacterMaster droneMaster, CharacterBody droneBody)
    {
        // A null body, or a body without a DroneDef, skips the DroneDef check and goes straight to
        // the predicates.
        var droneDef = droneBody != null ? DroneCatalog.GetDroneDef(DroneCatalog.GetDroneIndexFromBodyIndex(droneBody.bodyIndex)) : null;
        if (droneDef != null && exemptDrones.Contains(droneDef)) return true;

        // Iterates over a copy, so a predicate that adds or removes exemptions doesn't disturb the
        // loop.
        foreach (var exemption in exemptions.ToArray())
        {
            try
            {
                if (exemption(droneMaster, droneBody)) return true;
            }
            catch (Exception e)
            {
                Log.LogError($"An exemption failed: {e}");
            }
        }
        return false;
    }

    internal static float GetReturnTime(CharacterMaster droneMaster, CharacterBody droneBody, float seconds)
    {
        // Without subscribers the seconds pass through unchanged.
        if (ModifyReturnTime == null) return seconds;

        foreach (ReturnTimeModifier modifier in ModifyReturnTime.GetInvocationList())
        {
            try
            {
                modifier(droneMaster, droneBody, ref seconds);
            }
            catch (Exception e)
            {
                Log.LogError($"A return time modifier failed: {e}");
            }
        }
        return seconds;
    }
}
