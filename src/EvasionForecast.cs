/*
 * Estimates how much health a hit would cost the player, working on a clone of the hit.
 * HealthDamage replays the mitigation in order: incoming effects and glancing, difficulty scaling
 * for creature attackers, a simulated block, then resistances, armour, ward, endurance and energy
 * shield. Active stays raised for the whole forecast, and it and ArmorPen.Pending are put back in
 * finally even if a step throws. Evasion.TryEvade uses the result to size an evade's stamina cost.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

internal static class EvasionForecast
{
    [ThreadStatic] internal static bool Active;

    internal static float HealthDamage(Player p, HitData source, Character attacker, StatSet stats)
    {
        if (p == null || source == null) return 0f;

        HitData h = source.Clone();
        float pen = ArmorPen.Pending;
        // The old value is kept so that a nested forecast puts back the outer one rather than
        // clearing it.
        bool was = Active; Active = true;

        try
        {
            bool hasBlock = Glancing.WillMeetBlock(p, h);
            bool onPlayer = attacker != null && !attacker.IsPlayer();
            // Glancing counts here only when no block meets the hit; with a block it applies
            // later, and only if the block fails and MasteryGlancing1 is held.
            float glancingChance = !hasBlock && attacker != null ? Glancing.Peek(source, stats) : 0f;

            // The incoming multipliers, base resistance, and chip damage.
            Effects.MitigateIncoming(p, h, stats, attacker, glancingChance);

            if (onPlayer && Game.instance != null)
            {
                h.ApplyModifier(Game.instance.GetDifficultyDamageScalePlayer(p.transform.position));
                h.ApplyModifier(Game.m_enemyDamageRate);
            }

            if (hasBlock && !Block(p, h, stats)
                && stats.Has(Stat.MasteryGlancing1))
                h.m_damage.Modify(1f - Glancing.Peek(source, stats));

            // Now the downstream, in Character.Damage's order: the ward sheds before the endurance clamp, the shield after it, each on what is left.
            h.ApplyResistance(VanillaResists.Suppress(p.GetDamageModifiers(p.GetWeakSpot(h.m_weakSpot))), out var _);
            h.ApplyArmor(p.GetBodyArmor());
            // Poison and spirit count as damage over time, which the ward does not shed.
            float dot = Mathf.Max(0f, h.m_damage.m_poison) + Mathf.Max(0f, h.m_damage.m_spirit);
            float hit = h.GetTotalDamage();
            float ward = Mathf.Min(AppliedWard.LeftOn(p), Mathf.Max(0f, hit - dot));
            if (hit > dot && ward > 0f)
            {
                float kp = h.m_damage.m_poison, ks = h.m_damage.m_spirit;
                h.m_damage.m_spirit = h.m_damage.m_poison = 0f;
                // Only the other damage types are scaled, since poison and spirit are zeroed and
                // then restored. Example: hit 100, dot 20, ward 30 gives the factor 50/80, which
                // leaves 50 plus 20 = 70.
                h.m_damage.Modify((hit - dot - ward) / (hit - dot));
                h.m_damage.m_poison = kp; h.m_damage.m_spirit = ks;
            }
            hit = h.GetTotalDamage();
            float beforeEndurance = Endurance.DamageAfter(p, stats, hit);
            // Scaling h, not just the total, keeps the dot share right for the shield step.
            if (hit > 0f) h.m_damage.Modify(beforeEndurance / hit);
            if (Plugin.ShieldEnabled.Value && EnergyShield.Max > 0f)
            {
                dot = Mathf.Max(0f, h.m_damage.m_poison) + Mathf.Max(0f, h.m_damage.m_spirit);
                // The shield takes only non-dot damage: 70 with 20 dot and a shield of 30 leaves
                // 20 + 20 = 40.
                beforeEndurance = dot + Mathf.Max(0f, beforeEndurance - dot - EnergyShield.Current);
            }
            return DefenceMath.Safe(beforeEndurance);
        }
        finally
        {
            ArmorPen.Pending = pen; Active = was;
        }
    }

    /// <summary>
    /// Simulates a block without spending stamina or stagger. It returns true, and removes the
    /// absorbed damage from hit, only when stamina stays above zero after the cost and the guard
    /// would not break.
    /// </summary>
    private static bool Block(Player p, HitData hit, StatSet stats)
    {
        var blocker = p.GetCurrentBlocker();
        if (blocker == null) return false;

        bool parry = Combat.IsParry(p, hit);
        float block = blocker.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking));
        if (parry)
        {
            block *= blocker.m_shared.m_timedBlockBonus;
            p.GetSEMan()?.ModifyTimedBlockBonus(ref block);
        }
        // The shield's own damage modifiers apply before the block.
        if (blocker.m_shared.m_damageModifiers.Count > 0) VanillaResists.ForecastShield(hit, blocker.m_shared.m_damageModifiers);
        var after = hit.m_damage.Clone();
        after.ApplyArmor(block);
        float absorbed = hit.GetTotalBlockableDamage() - after.GetTotalBlockableDamage();
        float staminaCost = parry
            ? p.m_perfectBlockStaminaDrain
            : p.m_blockStaminaDrain * Mathf.Clamp01(block > 0f ? absorbed / block : 0f);
        staminaCost *= 1f + p.GetEquipmentBlockStaminaModifier();
        p.GetSEMan()?.ModifyBlockStaminaUsage(staminaCost, ref staminaCost, false);
        float stagger = after.GetTotalStaggerDamage();
        if (AppliedWard.LeftOn(p) > 0.01f || (Plugin.ShieldEnabled.Value && EnergyShield.Current > 0.01f))
            stagger *= 0.5f;
        if (stats.Has(Stat.SteadfastStaggerGuard) && Endurance.Active(p, stats))
            stagger *= 1f - Endurance.Reduction(stats);

        if (stats.Has(Stat.MasteryStaggerres2))
        {
            float maximum = stagger * Tunables.Of("footing.share");
            float needed = maximum * Tunables.Of("footing.stamina-per-stagger");
            // The stamina paid is capped at what remains after the block cost, and stagger falls
            // in the same proportion as paid is to needed.
            float paid = Mathf.Min(needed, Mathf.Max(0f, p.GetStamina() - staminaCost));
            if (needed > 0f)
            {
                stagger -= maximum * paid / needed;
                staminaCost += paid;
            }
        }

        p.GetSEMan()?.ModifyStagger(stagger, ref stagger);
        bool brokeGuard = p.m_staggerDamageFactor > 0f && p.m_staggerDamage + stagger >= p.GetStaggerTreshold();
        bool offers = p.GetStamina() - staminaCost > 0f && !brokeGuard;
        if (offers) hit.BlockDamage(absorbed);
        return offers;
    }
}
