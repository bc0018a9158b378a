/*
 * Reduces the movement penalty from equipment for the local player only, by a fraction from the
 * player's stats, and adds the speed this saves back onto the game's jog and run speed factors.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
public static class EquipmentMovement {
    /// <summary>
    /// Positive modifiers and a NaN reduction pass through unchanged, and the reduction is clamped
    /// to between 0 and 1; for example, -0.1 with 0.4 gives -0.06.
    /// </summary>
    public static float ReducePenalty(float modifier, float reduction) {
        if (modifier >= 0f || float.IsNaN(reduction)) return modifier;
        return modifier * (1f - Math.Min(1f, Math.Max(0f, reduction)));
    }
    static float SavedSpeed(Player player) {
        if (player == null || player != Player.m_localPlayer) return 0f;
        var stats = Progress.Current?.Stats;
        if (stats == null) return 0f;
        var original = player.GetEquipmentMovementModifier();
        return ReducePenalty(original, stats.Get(Stat.EquipmentMovePenaltyReductionPct)) - original;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetJogSpeedFactor))]
    static class Player_GetJogSpeedFactor {
        static void Postfix(Player __instance, ref float __result) { __result += SavedSpeed(__instance); }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.GetRunSpeedFactor))]
    static class Player_GetRunSpeedFactor {
        static void Postfix(Player __instance, ref float __result) {
            var saved = SavedSpeed(__instance);
            if (saved == 0f) return;
            var athletics = __instance.GetSkills().GetSkillFactor(Skills.SkillType.Run);
            // For example, skill factor 0.5 and 0.04 saved add (1 + 0.125) × 1.5 × 0.04 = 0.0675.
            __result += (1f + athletics * .25f) * 1.5f * saved;
        }
    }
}
}
