/*
 * Maps each ailment to the damage type that drives it and turns damage into a 0-to-1 share against
 * health. A Harmony prefix on ApplyDamage drops burning ticks on frozen targets and counts them in
 * FrozenTicks. The same prefix scales burning and freezing hits on the local player by their
 * ailment multiplier from the progression stats.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class AilmentDamage
{
    /// <summary>
    /// Incremented once for each burning tick dropped on a frozen target. Nothing in this class
    /// resets it.
    /// </summary>
    internal static int FrozenTicks;

    /// <summary>
    /// Negative components are raised to 0, and ailments without a mapped damage type give 0.
    /// </summary>
    public static float Component(HitData.DamageTypes damage, Subject ailment)
    {
        switch (ailment)
        {
            case Subject.Bleeding: return Mathf.Max(0f, damage.m_slash);
            case Subject.Impale: return Mathf.Max(0f, damage.m_pierce);
            case Subject.Corrosion: return Mathf.Max(0f, damage.m_blunt);
            case Subject.Burning: return Mathf.Max(0f, damage.m_fire);
            case Subject.Chill: return Mathf.Max(0f, damage.m_frost);
            case Subject.Shock: return Mathf.Max(0f, damage.m_lightning);
            case Subject.Poisoning: return Mathf.Max(0f, damage.m_poison);
        }
        return 0f;
    }

    public static bool FrozenBurn(Character target, HitData hit)
        => target != null && hit != null && hit.m_hitType == HitData.HitType.Burning && DamageNet.Has(target, SEMan.s_statusEffectFrost);

    /// <summary>
    /// Returns 1 when there is no current progress. Otherwise it is max(0, 1 + increase) times the
    /// more multiplier. For example, an increase of −0.3 with MulOf 0.8 gives 0.7 × 0.8 = 0.56.
    /// </summary>
    public static float OnYou(Subject ailment)
    {
        StatSet set = Progress.Current?.Stats;
        if (set == null) return 1f;
        Subjects who = Subjects.Of(ailment, Subject.Self).Require(Subject.Self, Subject.None);
        return Mathf.Max(0f, 1f + set.Get(Stat.AilmentDamagePct, who)) * set.MulOf(Stat.AilmentDamagePct, who);
    }

    /// <summary>
    /// Returns damage as a fraction of base health, divided by the threshold and raised by the
    /// increase, clamped to 0–1. Base health 200, damage 30, threshold 0.5 and increase 0.2 give
    /// 0.15 / 0.5 × 1.2 = 0.36. The floors on health and threshold prevent division by zero, and a
    /// negative increase counts as none.
    /// </summary>
    public static float Grip(float damage, float baseHealth, float threshold, float increased)
    {
        if (damage <= 0f) return 0f;
        float baseHp = Mathf.Max(1f, baseHealth);
        float thr = Mathf.Max(0.0001f, threshold);
        return Mathf.Clamp01(damage / baseHp / thr * (1f + Mathf.Max(0f, increased)));
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    private static class Frozen
    {
        /// <summary>
        /// Runs before other prefixes, so a skipped burn tick never reaches them. Returning false
        /// cancels ApplyDamage for that hit.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (FrozenBurn(__instance, hit)) { FrozenTicks++; return false; }
            if (__instance != null && hit != null && __instance == Player.m_localPlayer
                && (hit.m_hitType == HitData.HitType.Burning || hit.m_hitType == HitData.HitType.Freezing))
            {
                float less = OnYou(hit.m_hitType == HitData.HitType.Burning ? Subject.Burning : Subject.Chill);
                // Modify scales every damage type in the hit. It is skipped when the multiplier is
                // effectively 1, so unmodified hits pass unchanged.
                if (!Mathf.Approximately(less, 1f)) hit.m_damage.Modify(less);
            }
            return true;
        }
    }
}
