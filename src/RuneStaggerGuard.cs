/*
 * Halves incoming stagger while a ward holds. For the local player, it also raises the stagger
 * threshold and speeds stagger recovery by an amount taken from the energy shield's maximum.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>Stagger taken while a ward or an energy shield holds is halved, and
/// the local player's stagger threshold grows by part of the shield.</summary>
public static class RuneStaggerGuard
{
    public const float Share = 0.5f;

    /// <summary>
    /// Checks run in order: an applied ward above 0.01 counts for anyone. For the local player, the
    /// energy shield counts when enabled, and RuneWard is never consulted. Every other character is
    /// warded only if RuneWard.Holds says so.
    /// </summary>
    static bool Warded(Character c)
    {
        if (c == null) return false;
        if (AppliedWard.LeftOn(c) > 0.01f) return true;
        if (c == Player.m_localPlayer) return Plugin.ShieldEnabled.Value && EnergyShield.Current > 0.01f;
        return RuneWard.Holds(c);
    }

    /// <summary>The stagger the local player's energy shield adds to the threshold.
    /// Zero for anyone else.</summary>
    public static float ShieldPart(Character c)
    {
        if (c == null || c != Player.m_localPlayer || !Plugin.ShieldEnabled.Value) return 0f;
        // The amount scales with the shield's maximum, not what is left of it. Example: a maximum
        // of 100, a tunable of 0.5 and a stagger factor of 0.5 add 25 to the threshold.
        return Mathf.Max(0f, EnergyShield.Max) * Tunables.Of("stagger.rune-shield") * c.m_staggerDamageFactor;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage))]
    static class Character_AddStaggerDamage
    {
        static void Prefix(Character __instance, ref float damage)
        {
            if (damage <= 0f || !Warded(__instance)) return;
            // Halving happens before the damage is added to the stagger meter, so a warded hit
            // builds half as much stagger.
            damage *= Share;
        }
    }

    /// <summary>The shield's part is added to the stagger threshold.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetStaggerTreshold))]
    static class Threshold
    {
        static void Postfix(Character __instance, ref float __result) { __result += ShieldPart(__instance); }
    }

    /// <summary>And stagger drains faster by a fifth of the shield's part a second.</summary>
    [HarmonyPatch(typeof(Character), "UpdateStagger")]
    static class Recover
    {
        static void Postfix(Character __instance, float dt)
        {
            float part = ShieldPart(__instance);
            // Draining at a fifth of the part per second means a part of 25 removes an extra 5
            // stagger each second, never going below zero.
            if (part > 0f) __instance.m_staggerDamage = Mathf.Max(0f, __instance.m_staggerDamage - part / 5f * dt);
        }
    }
}
