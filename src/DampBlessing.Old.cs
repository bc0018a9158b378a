/*
 * Reverses the wet status effect's regeneration penalties for the local player. Harmony prefixes
 * save each health, stamina and eitr regen value before SE_Stats changes it, and the postfixes
 * compare it with the result. When On confirms that the effect is the local player's wet effect,
 * the InvertWetResourcePenalties stat is held and WetInversion is not active, Flip turns a
 * reduction into an equal bonus.
 */
using System;
using HarmonyLib;

namespace PassiveTree
{
    public static class DampBlessing
    {
        static bool On(StatusEffect se)
        {
            if (se == null || se.m_character != Player.m_localPlayer || se.NameHash() != SEMan.s_statusEffectWet) return false;
            return Progress.Current?.Stats?.Has(Stat.InvertWetResourcePenalties) == true && !WetInversion.Active;
        }

        static void Flip(float before, ref float after)
        {
            // A non-positive start value would divide by zero, and an unchanged or raised value
            // has no penalty to invert.
            if (before <= 0f || after >= before) return;
            // The reduction is mirrored around the start value: a start of 1 reduced to 0.75
            // becomes 1 × (2 − 0.75) = 1.25.
            after = before * (2f - after / before);
        }

        [HarmonyPatch(typeof(SE_Stats), "ModifyHealthRegen")]
        static class Hp
        {
            static void Prefix(ref float regenMultiplier, out float __state) { __state = regenMultiplier; }
            static void Postfix(SE_Stats __instance, float __state, ref float regenMultiplier)
            { if (On(__instance)) Flip(__state, ref regenMultiplier); }
        }

        [HarmonyPatch(typeof(SE_Stats), "ModifyStaminaRegen")]
        static class St
        {
            static void Prefix(ref float staminaRegen, out float __state) { __state = staminaRegen; }
            static void Postfix(SE_Stats __instance, float __state, ref float staminaRegen)
            { if (On(__instance)) Flip(__state, ref staminaRegen); }
        }

        [HarmonyPatch(typeof(SE_Stats), "ModifyEitrRegen")]
        static class Ei
        {
            static void Prefix(ref float staminaRegen, out float __state) { __state = staminaRegen; }
            static void Postfix(SE_Stats __instance, float __state, ref float staminaRegen)
            { if (On(__instance)) Flip(__state, ref staminaRegen); }
        }
    }
}
