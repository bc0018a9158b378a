/*
 * Harmony postfixes add back to the local player's jog and run speed factors the part of the
 * equipment movement penalty that the EquipmentMovePenaltyReductionPct stat cancels; SavedSpeed
 * works out that part, and the run patch also scales it by run skill.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Move freely in your armour.</summary>
    public static class EquipmentMovement
    {
        /// <summary>
        /// Only a negative modifier shrinks, and reduction is clamped to 0..1: -0.2 with 0.25 gives
        /// -0.15, and with 2 it gives 0. A NaN reduction leaves the modifier unchanged.
        /// </summary>
        public static float ReducePenalty(float modifier, float reduction)
        {
            if (modifier >= 0 || float.IsNaN(reduction)) return modifier;
            return modifier * (1 - System.Math.Min(1, System.Math.Max(0, reduction)));
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetJogSpeedFactor))]
        static class Player_GetJogSpeedFactor
        {
            static void Postfix(Player __instance, ref float __result)
            {
                __result += SavedSpeed(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetRunSpeedFactor))]
        static class Player_GetRunSpeedFactor
        {
            static void Postfix(Player __instance, ref float __result)
            {
                float saved = SavedSpeed(__instance);
                if (saved == 0) return;
                float skill = __instance.GetSkills().GetSkillFactor(Skills.SkillType.Run);
                // Skill 0.4 with saved 0.05 adds (1 + 0.1) × 1.5 × 0.05 = 0.0825.
                __result += (1 + skill * 0.25f) * 1.5f * saved;
            }
        }

        static float SavedSpeed(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return 0;
            var stats = Progress.Current?.Stats;
            if (stats == null) return 0;
            float native = player.GetEquipmentMovementModifier();
            float saved = ReducePenalty(native, stats.Get(Stat.EquipmentMovePenaltyReductionPct)) - native;
            return saved;
        }
    }
}
