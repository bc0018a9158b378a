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
public static partial class SecondaryAttacks
{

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
