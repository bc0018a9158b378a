/*
 * Decides whether a local player's attack is a secondary one. A prefix on Humanoid.StartAttack
 * raises a thread-static flag while a secondary attack starts, and a prefix on Attack.Start reads
 * it, or ForceNext, to record the attack's origin in a weak table. A prefix on the projectile
 * burst marks the attack producing it. Secondary and IsCurrent check, in order, an explicit
 * assumption, the recorded or producing attack, the starting flag, and finally the humanoid's own
 * secondary flag. Every patch restores the previous value in a finalizer, so nested or failing
 * calls leave no stale state.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Tells a secondary attack apart from a primary, so its rolls and strikes can carry their own gates.
//
// Only the local player's own attacks. Someone else's secondary is theirs to roll and strike with.
public static partial class SecondaryAttacks
{
    [ThreadStatic] private static bool starting;
    [ThreadStatic] internal static bool ForceNext;

    // The attack currently firing its projectile burst.
    [ThreadStatic] private static Attack producing;

    // A test or a cast may state the whole attack rather than arrange the gate and the flag around it.
    [ThreadStatic] internal static bool? Assume;

    // Whether each local attack was started as a secondary, recorded when it started.
    private static readonly ConditionalWeakTable<Attack, Origin> origins = new();

    public static bool Eligible(bool local, bool requested) => local && requested;

    // Whether the local player's attack is a secondary: the assumption first, then the recorded
    // origin, then a starting secondary, then the humanoid's own flag for its current attack.
    public static bool Secondary(Attack attack)
    {
        // Other players' attacks are never secondary here, even when an assumption is set.
        if (attack is null || attack.m_character != Player.m_localPlayer) return false;
        if (Assume.HasValue) return Assume.Value;
        if (origins.TryGetValue(attack, out Origin origin)) return origin.Secondary;
        // Covers an attack checked during StartAttack before Attack.Start has recorded its origin.
        if (starting) return true;
        Humanoid owner = attack.m_character;
        return owner != null && ReferenceEquals(owner.m_currentAttack, attack) && owner.m_currentAttackIsSecondary;
    }

    // What `Humanoid.m_currentAttackIsSecondary` says, for the local player, pose-built producer or not.
    public static bool IsCurrent(Character actor)
    {
        // Foreign actors are excluded before the assumption is read.
        if (actor == null || actor != Player.m_localPlayer || WeaponAffixes.Foreign(actor)) return false;
        if (Assume.HasValue) return Assume.Value;
        if (producing != null) return Secondary(producing);
        if (starting) return true;                       // the attack being started right now
        return actor is Humanoid attacker && Secondary(attacker.m_currentAttack);
    }

    // Remembered here rather than written to the attack; the origin is recorded as the attack starts.
    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    private static class Attack_Start_Origin
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Attack __instance, Humanoid character)
        {
            if (character == null || character != Player.m_localPlayer) return;
            // Add throws on a key already present, so a restarted attack's old origin is removed
            // first.
            origins.Remove(__instance);
            // The prefix has already returned for anyone other than the local player, so the
            // origin follows only the starting flag or ForceNext.
            origins.Add(__instance, new Origin { Secondary = Eligible(character == Player.m_localPlayer, starting || ForceNext) });
        }
    }

    // What the producer is doing is recorded around the burst it fires.
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    private static class Attack_ProjectileOrigin
    {
        private static void Prefix(Attack __instance, out Attack __state)
        {
            // The outer producer is kept in the state and restored by the finalizer, which runs
            // even if the burst throws.
            __state = producing;
            producing = __instance;
        }

        private static void Finalizer(Attack __state) => producing = __state;
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class Humanoid_StartAttack
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Humanoid __instance, bool secondaryAttack, out bool __state)
        {
            __state = starting;
            // A prefix at first priority sets the flag before any other patch on StartAttack sees
            // the call.
            starting = __instance == Player.m_localPlayer && secondaryAttack;
        }

        private static void Finalizer(bool __state) => starting = __state;
    }

    private sealed class Origin { public bool Secondary; }
}
