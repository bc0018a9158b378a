/*
 * Turns per-type penetration into damage multipliers against the engine's resistance tiers.
 * PenetrationValues holds four sanitized, non-negative amounts. PenetrationMath maps a tier to the
 * fraction it resists and adds penetration back to get a multiplier. It scales the hit's elemental
 * and poison damage by that multiplier, passes Normal for those types to the native
 * ApplyResistance, and then works out the significant modifier from the unscaled damage.
 */
using System;

namespace PassiveTree
{
    /// <summary>
    /// Penetration per type, as amounts added to the damage multiplier; the constructor turns NaN,
    /// infinity and negatives into zero, so every field is finite and at least zero.
    /// </summary>
    public readonly struct PenetrationValues
    {
        public readonly float Fire;
        public readonly float Frost;
        public readonly float Lightning;
        public readonly float Poison;

        public PenetrationValues(float fire, float frost, float lightning, float poison)
        {
            Fire = Safe(fire);
            Frost = Safe(frost);
            Lightning = Safe(lightning);
            Poison = Safe(poison);
        }

        private static float Safe(float v)
        {
            return (float.IsNaN(v) || float.IsInfinity(v)) ? 0f : Math.Max(0f, v);
        }

        public bool Any => Fire > 0f || Frost > 0f || Lightning > 0f || Poison > 0f;

        /// <summary>
        /// Types without a field, spirit among them, get zero.
        /// </summary>
        public float Of(HitData.DamageType t)
        {
            switch (t)
            {
                case HitData.DamageType.Fire: return Fire;
                case HitData.DamageType.Frost: return Frost;
                case HitData.DamageType.Lightning: return Lightning;
                case HitData.DamageType.Poison: return Poison;
                default: return 0f;
            }
        }
    }

    // Penetration adds back what resistance takes away: SlightlyResistant
    // 25 percent resisted, Resistant 50, VeryResistant 75, Immune 100; weak
    // tiers take extra. Penetration only ever weakens resistance; it never
    // grants extra resistance.
    public static class PenetrationMath
    {
        /// <summary>
        /// Returns false only for Ignore, which Multiplier turns into zero damage; Normal and any
        /// unlisted tier resist nothing.
        /// </summary>
        public static bool Resistance(HitData.DamageModifier modifier, out float resistance)
        {
            switch (modifier)
            {
                case HitData.DamageModifier.Ignore:
                    resistance = 0f;
                    return false;
                case HitData.DamageModifier.Immune:
                    resistance = 1f;
                    return true;
                case HitData.DamageModifier.VeryResistant:
                    resistance = 0.75f;
                    return true;
                case HitData.DamageModifier.Resistant:
                    resistance = 0.5f;
                    return true;
                case HitData.DamageModifier.SlightlyResistant:
                    resistance = 0.25f;
                    return true;
                case HitData.DamageModifier.SlightlyWeak:
                    resistance = -0.25f;
                    return true;
                case HitData.DamageModifier.Weak:
                    resistance = -0.5f;
                    return true;
                case HitData.DamageModifier.VeryWeak:
                    // VeryWeak doubles damage: 1 - (-1) = 2.
                    resistance = -1f;
                    return true;
                default:
                    resistance = 0f;
                    return true;
            }
        }

        /// <summary>
        /// The result is 1 - r + penetration and never below zero: VeryResistant (0.75) with 0.5
        /// penetration gives 0.75, Immune with 0.25 gives 0.25, Weak with none gives 1.5.
        /// </summary>
        public static float Multiplier(HitData.DamageModifier modifier, float penetration)
        {
            if (!Resistance(modifier, out float r))
                return 0f;
            if (float.IsNaN(penetration) || float.IsInfinity(penetration))
                penetration = 0f;
            return Math.Max(0f, 1f - r + Math.Max(0f, penetration));
        }

        // Nearest engine table bucket.
        public static HitData.DamageModifier Display(float multiplier)
        {
            // Every multiplier above 1 shows as Weak, so 1.25 and 2 alike map there; exactly 1
            // shows as Normal.
            if (multiplier <= 0f) return HitData.DamageModifier.Immune;
            if (multiplier < 0.5f) return HitData.DamageModifier.VeryResistant;
            if (multiplier < 0.75f) return HitData.DamageModifier.Resistant;
            if (multiplier < 1f) return HitData.DamageModifier.SlightlyResistant;
            if (multiplier > 1f) return HitData.DamageModifier.Weak;
            return HitData.DamageModifier.Normal;
        }

        /// <summary>
        /// Damage is scaled before the native call, and the penetrated types' modifiers are set to
        /// Normal so the engine leaves the scaled amounts as they are; adjusted is a copy, so the
        /// caller's modifiers stay as passed.
        /// </summary>
        public static void Apply(HitData hit, HitData.DamageModifiers modifiers, PenetrationValues p,
            out HitData.DamageModifier significant)
        {
            if (!p.Any)
            {
                hit.ApplyResistance(modifiers, out significant);
                return;
            }
            // Keeps the damage as it was before scaling, for Significant.
            HitData.DamageTypes original = hit.m_damage;
            HitData.DamageModifiers adjusted = modifiers.Clone();
            Resolve(ref hit.m_damage.m_fire, ref adjusted.m_fire, p.Fire);
            Resolve(ref hit.m_damage.m_frost, ref adjusted.m_frost, p.Frost);
            Resolve(ref hit.m_damage.m_lightning, ref adjusted.m_lightning, p.Lightning);
            Resolve(ref hit.m_damage.m_poison, ref adjusted.m_poison, p.Poison);
            hit.ApplyResistance(adjusted, out significant);
            // Recompute the significant modifier over the native modifiers
            // and the original damage.
            significant = Significant(original, modifiers, p);
        }

        /// <summary>
        /// Zero damage, zero penetration and Ignore are skipped; otherwise 10 fire against
        /// Resistant with 0.2 penetration becomes 10 × 0.7 = 7 at Normal.
        /// </summary>
        private static void Resolve(ref float damage, ref HitData.DamageModifier modifier, float penetration)
        {
            if (penetration <= 0f || damage <= 0f || modifier == HitData.DamageModifier.Ignore)
                return;
            damage *= Multiplier(modifier, penetration);
            modifier = HitData.DamageModifier.Normal;
        }

        /// <summary>
        /// Adds damage to the bucket its penetrated multiplier falls in; Ignore types and zero
        /// damage count nowhere.
        /// </summary>
        private static void Count(float damage, HitData.DamageModifier modifier, float penetration,
            ref float normal, ref float resistant, ref float weak, ref float immune)
        {
            if (damage <= 0f || !Resistance(modifier, out _))
                return;
            float m = Multiplier(modifier, penetration);
            if (m <= 0f) immune += damage;
            else if (m < 1f) resistant += damage;
            else if (m > 1f) weak += damage;
            else normal += damage;
        }

        /// <summary>
        /// Sums the original damage per outcome, with untyped m_damage always counted as Normal and
        /// penetration applied only to the four typed elements.
        /// </summary>
        private static HitData.DamageModifier Significant(HitData.DamageTypes d, HitData.DamageModifiers m,
            PenetrationValues p)
        {
            float normal = d.m_damage, resistant = 0f, weak = 0f, immune = 0f;
            Count(d.m_blunt, m.m_blunt, 0f, ref normal, ref resistant, ref weak, ref immune);
            Count(d.m_slash, m.m_slash, 0f, ref normal, ref resistant, ref weak, ref immune);
            Count(d.m_pierce, m.m_pierce, 0f, ref normal, ref resistant, ref weak, ref immune);
            Count(d.m_chop, m.m_chop, 0f, ref normal, ref resistant, ref weak, ref immune);
            Count(d.m_pickaxe, m.m_pickaxe, 0f, ref normal, ref resistant, ref weak, ref immune);
            Count(d.m_fire, m.m_fire, p.Fire, ref normal, ref resistant, ref weak, ref immune);
            Count(d.m_frost, m.m_frost, p.Frost, ref normal, ref resistant, ref weak, ref immune);
            Count(d.m_lightning, m.m_lightning, p.Lightning, ref normal, ref resistant, ref weak, ref immune);
            Count(d.m_poison, m.m_poison, p.Poison, ref normal, ref resistant, ref weak, ref immune);
            Count(d.m_spirit, m.m_spirit, 0f, ref normal, ref resistant, ref weak, ref immune);
            Count(d.m_nonPlayer, m.m_nonPlayer, 0f, ref normal, ref resistant, ref weak, ref immune);
            // Later checks override earlier ones, so ties go to Weak, then Resistant, then Normal;
            // Immune wins only when it strictly exceeds the rest. With no damage at all every
            // check passes and the result is Weak.
            HitData.DamageModifier best = HitData.DamageModifier.Immune;
            if (normal >= resistant && normal >= weak && normal >= immune) best = HitData.DamageModifier.Normal;
            if (resistant >= weak && resistant >= immune && resistant >= normal) best = HitData.DamageModifier.Resistant;
            if (weak >= resistant && weak >= immune && weak >= normal) best = HitData.DamageModifier.Weak;
            return best;
        }
    }
}
