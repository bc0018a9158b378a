using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Secondary-attack statistic family. The secondary origin is carried by the attack
/// itself — Harmony records it in a ConditionalWeakTable at <see cref="Attack.Start"/>
/// — and the cost closure reads that origin directly. The bonus routes ride
/// <see cref="Subject.AltAttack"/> and are empty unless the local attack was started
/// as secondary, so every note and card is identity on the primary attack.
/// </summary>
public static class SecondaryAttacks
{
    sealed class Origin { public bool Secondary; }

    /// Attack identity, not geometry: the projectile prefab of a primary and a
    /// secondary attack can be the same object.
    static readonly ConditionalWeakTable<Attack, Origin> origins =
        new ConditionalWeakTable<Attack, Origin>();

    /// <summary>
    /// Thread-static state restored on every exit by finalizers, so nested or throwing calls do not
    /// leak state.
    /// </summary>
    [ThreadStatic] static bool starting;
    [ThreadStatic] internal static bool ForceNext;
    [ThreadStatic] static Attack producing;

    /// Projector seam: the analytic simulator declares the attack it computes, exactly
    /// like <see cref="CombatCategories.Assume"/>. Null on the live path, where the
    /// origin table and StartAttack's own answer decide.
    [ThreadStatic] internal static bool? Assume;

    public static bool Eligible(bool local, bool requested)
        => local && requested;

    /// Secondary origin of one attack: only ever true for the local player. An attack
    /// whose origin was never recorded (constructed outside Attack.Start) falls back to
    /// the StartAttack trigger that formed it, then to the live Humanoid flag — the
    /// last reads the very value StartAttack just assigned.
    public static bool Secondary(Attack attack)
    {
        if (attack == null || attack.m_character != Player.m_localPlayer) return false;
        // A declared assumption overrides the recorded origin, but only for the local player's
        // attacks.
        if (Assume.HasValue) return Assume.Value;
        if (origins.TryGetValue(attack, out var origin)) return origin.Secondary;
        // Inside a secondary StartAttack an unrecorded attack counts as secondary.
        if (starting) return true;
        var owner = attack.m_character;
        // Checked only after the recorded and in-progress answers; it needs the attack to be the
        // owner's current one.
        return owner != null && owner.m_currentAttack == attack && owner.m_currentAttackIsSecondary;
    }

    /// Whether the actor's live attack is a secondary one: the projectile burst being
    /// fired, the attack being started, or its current attack. Only ever true for the
    /// local player, never for a foreign actor.
    public static bool IsCurrent(Character actor)
    {
        // Foreign actors are excluded even when they are the local player object.
        if (actor == null || actor != Player.m_localPlayer || WeaponAffixes.Foreign(actor))
            return false;
        if (Assume.HasValue) return Assume.Value;
        // During a projectile burst the firing attack decides, not the current attack.
        if (producing != null) return Secondary(producing);
        if (starting) return true;
        var owner = actor as Humanoid;
        return owner != null && Secondary(owner.m_currentAttack);
    }

    /// Percent bonus of one stat read through the AltAttack context — 0 unless the
    /// attack is secondary.
    public static float Bonus(bool secondary, StatSet stats, Stat stat)
    {
        if (!secondary || stats == null) return 0f;
        return stats.Get(stat, Subjects.Of(Subject.AltAttack).Slotted());
    }

    /// Additive flat bonus of one stat read through the AltAttack context.
    public static float BonusFlat(bool secondary, StatSet stats, Stat stat)
    {
        if (!secondary || stats == null) return 0f;
        return stats.Flat(stat, Subjects.Of(Subject.AltAttack).Slotted());
    }

    /// Final cost factor of a secondary attack, given the cost percentage already
    /// applied and the secondary bonus.
    public static float CostFactor(float alreadyApplied, float secondaryBonus)
        => CombatCategories.AdditionalCostFactor(alreadyApplied, secondaryBonus);

    /// Stamps origins at the choke point every attack publisher reaches. A no-op for
    /// non-local actors.
    [HarmonyPatch(typeof(Attack), "Start")]
    static class Attack_Start_Origin
    {
        [HarmonyPriority(Priority.First)]
        static void Prefix(Attack __instance, Humanoid character)
        {
            if (character == null || character != Player.m_localPlayer) return;
            // Removed first because ConditionalWeakTable.Add throws on an existing key, and an
            // attack object can be started again.
            origins.Remove(__instance);
            origins.Add(__instance, new Origin
            {
                Secondary = Eligible(
                    character == Player.m_localPlayer, starting || ForceNext)
            });
        }
    }

    /// Holds the attack firing a projectile burst for the duration of the burst,
    /// nested firings included, and restores the outer one on exit.
    [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
    static class Attack_ProjectileOrigin
    {
        static void Prefix(Attack __instance, out Attack __state)
        {
            __state = producing;
            producing = __instance;
        }

        /// <summary>
        /// The finalizer runs even if firing throws, so producing never stays pointing at a
        /// finished burst.
        /// </summary>
        static void Finalizer(Attack __state) => producing = __state;
    }

    /// Stamps the intended kind of a StartAttack only for the local player, and
    /// restores the outer value on every exit, reentrants included.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    static class Humanoid_StartAttack
    {
        [HarmonyPriority(Priority.First)]
        static void Prefix(Humanoid __instance, bool secondaryAttack, out bool __state)
        {
            __state = starting;
            // Non-local callers reset the flag to false, so their nested attacks are not seen as
            // secondary.
            starting = __instance == Player.m_localPlayer && secondaryAttack;
        }

        static void Finalizer(bool __state) => starting = __state;
    }

    /// Scales the stamina cost of a secondary attack by the secondary cost bonus.
    /// Placed at Priority.Last so every other cost postfix has already adjusted the
    /// result before this multiplies it.
    [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
    static class Attack_GetAttackStamina
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Attack __instance, ref float __result)
        {
            // Free or negative costs and primary attacks are left unchanged.
            if (__result <= 0f || !Secondary(__instance)) return;
            var stats = Progress.Current?.Stats;
            if (stats == null) return;
            float s = stats.Get(Stat.CostPct,
                Subjects.Of(Subject.AltAttack).Slotted());
            if (s == 0) return;
            WeaponProfile p = WeaponAffixes.For(__instance);
            // The already-applied percentage depends on the weapon kind: spells use the bare cost,
            // others the attack cost, plus stamina and weapon bonuses.
            float a = (p.Combat == CombatCategory.Spell
                    ? CombatCategories.BareCost(stats)
                    : stats.Get(Stat.CostPct, Subjects.Of(Subject.Attack)))
                + CombatCategories.StaminaBonus(p.Combat, stats)
                + WeaponAffixes.CostBonus(p, stats);
            __result = __result * CostFactor(a, s);
        }
    }
}
