/*
 * Wraps a fixed list of Player frame methods with a finalizer. An exception thrown by one of them
 * on the local player is reported and dropped; other players' exceptions propagate. A separate
 * Awake postfix resets a player's spirit modifier from Immune to Normal.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

[HarmonyPatch]
internal static class PlayerFrameGuard
{
    /// <summary>
    /// Skips names that cannot be resolved or that are declared on a base type, rather than failing
    /// the patch.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var name in Steps)
        {
            MethodInfo m = null;
            try { m = AccessTools.Method(typeof(Player), name); }
            catch (Exception) { }
            if (m != null && m.DeclaringType == typeof(Player)) yield return m;
        }
    }

    static readonly string[] Steps =
    {
        "UpdateActionQueue", "PlayerAttackInput", "UpdateAttach", "UpdateDoodadControls",
        "UpdateCrouch", "UpdateDodge", "UpdateCover", "UpdateStations", "UpdateGuardianPower",
        "UpdateBaseValue", "UpdateTeleport", "AutoPickup", "EdgeOfWorldKill",
        "UpdateBiome", "UpdateStealth", "UpdateModifiers", "UpdateFood", "UpdateEnvStatusEffects",
    };

    [HarmonyPriority(Priority.First)]
    static Exception Finalizer(Player __instance, Exception __exception, MethodBase __originalMethod)
    {
        if (__exception == null) return null;
        // Exceptions on other players are rethrown unchanged.
        if (__instance == null || __instance != Player.m_localPlayer) return __exception;
        Guard.Report("кадр игрока: " + (__originalMethod?.Name ?? "?"), __exception);
        return null;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Awake))]
internal static class PlayerSpirit
{
    static void Postfix(Player __instance)
    {
        if (__instance != null
            && __instance.m_damageModifiers.m_spirit == HitData.DamageModifier.Immune)
            __instance.m_damageModifiers.m_spirit = HitData.DamageModifier.Normal;
    }
}
