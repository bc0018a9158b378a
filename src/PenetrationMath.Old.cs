/*
 * Holds per-hit penetration amounts and the arithmetic that turns a damage modifier plus
 * penetration into a damage multiplier. PenetrationValues clamps its four amounts on construction.
 * PenetrationMath maps each modifier to a resistance fraction, adds penetration to get a
 * multiplier, and maps multipliers back to a displayed modifier. Apply scales penetrated elemental
 * damage in place and marks those modifiers Normal in a working set, so the resistance step does
 * not apply them again. It then recomputes the significant modifier from the penetrated
 * multipliers.
 */
using System;

namespace PassiveTree
{
    /// <summary>
    /// Amounts added to the damage multiplier for each elemental type; default is all zeros.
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

        // NaN/±∞ из чужого пакета и отрицательные значения заменяются нулём.
        private static float Safe(float v) => float.IsNaN(v) || float.IsInfinity(v) ? 0f : Math.Max(0f, v);

        /// <summary>
        /// When this is false, Apply takes the plain resistance path.
        /// </summary>
        public bool Any => Fire > 0f || Frost > 0f || Lightning > 0f || Poison > 0f;

        /// <summary>
        /// Damage types other than the four elements carry no penetration.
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

    public static class PenetrationMath
    {
        public static bool Resistance(HitData.DamageModifier modifier, out float resistance)
        {
            // Returns false only for Ignore. Normal and any unlisted value count as zero
            // resistance, and negative fractions are weaknesses, so VeryWeak gives -1.
            switch (modifier)
            {
                case HitData.DamageModifier.Ignore: resistance = 0f; return false;
                case HitData.DamageModifier.Immune: resistance = 1f; return true;
                case HitData.DamageModifier.VeryResistant: resistance = 0.75f; return true;
                case HitData.DamageModifier.Resistant: resistance = 0.5f; return true;
                case HitData.DamageModifier.SlightlyResistant: resistance = 0.25f; return true;
                case HitData.DamageModifier.SlightlyWeak: resistance = -0.25f; return true;
                case HitData.DamageModifier.Weak: resistance = -0.5f; return true;
                case HitData.DamageModifier.VeryWeak: resistance = -1f; return true;
                default: resistance = 0f; return true;
            }
        }

        public static float Multiplier(HitData.DamageModifier modifier, float penetration)
        {
            // Ignored damage multiplies to zero.
            if (!Resistance(modifier, out float resistance)) return 0f;
            if (float.IsNaN(penetration) || float.IsInfinity(penetration)) penetration = 0f;
            // Penetration adds to the multiplier, and the result is floored at zero. Example:
            // Immune (1) with 0.3 gives 0.3; Weak (-0.5) with 0.2 gives 1.7; VeryWeak with no
            // penetration gives 2.
            return Math.Max(0f, 1f - resistance + Math.Max(0f, penetration));
        }

        public static HitData.DamageModifier Display(float multiplier)
        {
            // Buckets: 0 or less is Immune, below 0.5 VeryResistant, below 0.75 Resistant, below 1
            // SlightlyResistant, above 1 Weak, and exactly 1 Normal. SlightlyWeak and VeryWeak are
            // never returned.
            return multiplier <= 0f ? HitData.DamageModifier.Immune
                : multiplier < 0.5f ? HitData.DamageModifier.VeryResistant
                : multiplier < 0.75f ? HitData.DamageModifier.Resistant
                : multiplier < 1f ? HitData.DamageModifier.SlightlyResistant
                : multiplier > 1f ? HitData.DamageModifier.Weak
                : HitData.DamageModifier.Normal;
        }

        public static void Apply(HitData hit, HitData.DamageModifiers modifiers, PenetrationValues p, out HitData.DamageModifier significant)
        {
            // With no penetration, the hit goes through ApplyResistance untouched.
            if (!p.Any)
            {
                hit.ApplyResistance(modifiers, out significant);
                return;
            }

            HitData.DamageTypes original = hit.m_damage;
            HitData.DamageModifiers effective = modifiers.Clone();
            // Penetration is folded into each elemental damage amount, and the matching modifier
            // in the working set becomes Normal.
            Resolve(ref hit.m_damage.m_fire, ref effective.m_fire, p.Fire);
            Resolve(ref hit.m_damage.m_frost, ref effective.m_frost, p.Frost);
            Resolve(ref hit.m_damage.m_lightning, ref effective.m_lightning, p.Lightning);
            Resolve(ref hit.m_damage.m_poison, ref effective.m_poison, p.Poison);
            hit.ApplyResistance(effective, out significant);
            // The significant modifier from ApplyResistance is replaced by one computed by
            // Significant from original, the caller's modifiers and the penetration.
            significant = Significant(original, modifiers, p);
        }

        private static void Resolve(ref float damage, ref HitData.DamageModifier modifier, float penetration)
        {
            // Zero penetration, no damage of this type, or Ignore leave both the damage and the
            // modifier untouched.
            if (penetration <= 0f || damage <= 0f || modifier == HitData.DamageModifier.Ignore) return;
            // Example: 100 fire against Resistant with 0.2 penetration becomes 100 × 0.7 = 70, and
            // the modifier becomes Normal so the resistance is not applied a second time.
            damage *= Multiplier(modifier, penetration);
            modifier = HitData.DamageModifier.Normal;
        }

        private static void Count(float damage, HitData.DamageModifier modifier, float penetration,
            ref float normal, ref float resistant, ref float weak, ref float immune)
        {
            // Damage with an Ignore modifier goes into no bucket.
            if (damage <= 0f || !Resistance(modifier, out _)) return;
            float multiplier = Multiplier(modifier, penetration);
            if (multiplier <= 0f) immune += damage;
            else if (multiplier < 1f) resistant += damage;
            else if (multiplier > 1f) weak += damage;
            else normal += damage;
        }

        private static HitData.DamageModifier Significant(HitData.DamageTypes d, HitData.DamageModifiers m, PenetrationValues p)
        {
            // Untyped m_damage starts in the normal bucket; only the four elemental types get
            // penetration.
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
            // Immune is the fallback. Later checks override earlier ones, so on ties Weak beats
            // Resistant, which beats Normal, and Immune wins only when it exceeds all three.
            // Example: 40 resistant and 40 weak give Weak.
            HitData.DamageModifier significant = HitData.DamageModifier.Immune;
            if (normal >= resistant && normal >= immune && normal >= weak) significant = HitData.DamageModifier.Normal;
            if (resistant >= weak && resistant >= immune && resistant >= normal) significant = HitData.DamageModifier.Resistant;
            if (weak >= resistant && weak >= immune && weak >= normal) significant = HitData.DamageModifier.Weak;
            return significant;
        }
    }
}
