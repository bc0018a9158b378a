/*
 * Three Harmony patches on the stat status effect's regeneration modifiers share one rule. Each
 * prefix saves the incoming value in __state. Each postfix then checks On: the effect is the local
 * player's Wet, the passive is held and WetInversion is not active. If so, it turns any reduction
 * into an equal increase.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// With the matching passive, the local player's Wet status raises health,
/// stamina and eitr regeneration by as much as it would have lowered them.
/// </summary>
public static class DampBlessing
{
    private static bool On(StatusEffect se) =>
        se != null &&
        se.m_character == Player.m_localPlayer &&
        se.NameHash() == SEMan.s_statusEffectWet &&
        Progress.Current?.Stats?.Has(Stat.InvertWetResourcePenalties) == true &&
        !WetInversion.Active;

    /// <summary>
    /// Only a lowered, positive value is mirrored. Example: 1.0 reduced to 0.75 becomes 1.0 * (2 -
    /// 0.75) = 1.25. Increases and non-positive starting values pass through unchanged.
    /// </summary>
    private static void Flip(float before, ref float after)
    {
        if (before > 0f && after < before)
        {
            after = before * (2f - after / before);
        }
    }

    [HarmonyPatch(typeof(SE_Stats), "ModifyHealthRegen")]
    private static class Hp
    {
        private static void Prefix(ref float regenMultiplier, out float __state)
        {
            // __state carries the value from before the original method ran into the postfix.
            __state = regenMultiplier;
        }

        private static void Postfix(SE_Stats __instance, float __state, ref float regenMultiplier)
        {
            if (On(__instance))
            {
                Flip(__state, ref regenMultiplier);
            }
        }
    }

    [HarmonyPatch(typeof(SE_Stats), "ModifyStaminaRegen")]
    private static class St
    {
        private static void Prefix(ref float staminaRegen, out float __state)
        {
            __state = staminaRegen;
        }

        private static void Postfix(SE_Stats __instance, float __state, ref float staminaRegen)
        {
            if (On(__instance))
            {
                Flip(__state, ref staminaRegen);
            }
        }
    }

    [HarmonyPatch(typeof(SE_Stats), "ModifyEitrRegen")]
    private static class Ei
    {
        private static void Prefix(ref float staminaRegen, out float __state)
        {
            __state = staminaRegen;
        }

        private static void Postfix(SE_Stats __instance, float __state, ref float staminaRegen)
        {
            if (On(__instance))
            {
                Flip(__state, ref staminaRegen);
            }
        }
    }
}
