/*
 * Reads and writes the eight damage pools of a HitData.DamageTypes by kind, and grows them by the
 * percentage increases in a StatSet. TypeIncrease and ShotIncrease add a kind's own rows to its
 * elemental or physical group row. Increase and Scale then multiply each pool, and Grown lets
 * damage that Conversion moved into a kind also take its source kind's increase, read from a
 * Conversion.Converted record. Layer stacks further increases onto the running sums that Increase
 * returns, so Layer is called after Increase and is given its result. Pools are indexed by their
 * position in All throughout.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>The eight Valheim damage kinds as an ordered set.</summary>
    public static class DamageModel
    {
        /// <summary>In declaration order of HitData.DamageTypes.</summary>
        public static readonly DmgType[] All =
        {
            DmgType.Blunt, DmgType.Slash, DmgType.Pierce,
            DmgType.Fire, DmgType.Frost, DmgType.Lightning, DmgType.Poison, DmgType.Spirit,
        };

        /// <summary>How many damage kinds there are.</summary>
        public const int Count = 8;

        public static bool IsPhysical(DmgType t)
        {
            return t == DmgType.Blunt || t == DmgType.Slash || t == DmgType.Pierce;
        }

        public static bool IsElemental(DmgType t)
        {
            return t == DmgType.Fire || t == DmgType.Frost || t == DmgType.Lightning;
        }

        /// <summary>
        /// Any kind not matched above, Spirit included, reads the spirit pool; Set below falls back
        /// the same way.
        /// </summary>
        public static float Get(ref HitData.DamageTypes d, DmgType t)
        {
            switch (t)
            {
                case DmgType.Blunt: return d.m_blunt;
                case DmgType.Slash: return d.m_slash;
                case DmgType.Pierce: return d.m_pierce;
                case DmgType.Fire: return d.m_fire;
                case DmgType.Frost: return d.m_frost;
                case DmgType.Lightning: return d.m_lightning;
                case DmgType.Poison: return d.m_poison;
                default: return d.m_spirit;
            }
        }

        public static void Set(ref HitData.DamageTypes d, DmgType t, float v)
        {
            switch (t)
            {
                case DmgType.Blunt: d.m_blunt = v; break;
                case DmgType.Slash: d.m_slash = v; break;
                case DmgType.Pierce: d.m_pierce = v; break;
                case DmgType.Fire: d.m_fire = v; break;
                case DmgType.Frost: d.m_frost = v; break;
                case DmgType.Lightning: d.m_lightning = v; break;
                case DmgType.Poison: d.m_poison = v; break;
                default: d.m_spirit = v; break;
            }
        }

        /// <summary>The subject meaning this damage kind.</summary>
        public static Subject SubjectOf(DmgType t)
        {
            switch (t)
            {
                case DmgType.Slash: return Subject.Slashing;
                case DmgType.Pierce: return Subject.Piercing;
                case DmgType.Blunt: return Subject.Blunt;
                case DmgType.Fire: return Subject.Fire;
                case DmgType.Frost: return Subject.Frost;
                case DmgType.Lightning: return Subject.Lightning;
                case DmgType.Poison: return Subject.Poison;
                default: return Subject.Spirit;
            }
        }

        /// <summary>The `% increased damage` rows of one subject.</summary>
        public static float Slot(StatSet s, Subject over)
        {
            // A null stat set counts as no increase; SlotFlat and the shot lookups below follow
            // the same rule.
            return s == null ? 0f : s.Get(Stat.DamagePct, Subjects.Of(over).Slotted());
        }

        /// <summary>The flat part of the damage rows of one subject.</summary>
        public static float SlotFlat(StatSet s, Subject over)
        {
            return s == null ? 0f : s.Flat(Stat.DamagePct, Subjects.Of(over).Slotted());
        }

        /// <summary>One overtype's flat feed for the subject of the shot.</summary>
        public static float ShotFlat(StatSet s, Subject over, Subject shot)
        {
            // No stats, or no shot subject, gives zero; otherwise only rows that name both the
            // overtype and the shot count.
            return s == null || shot == Subject.None
                ? 0
                : s.Flat(Stat.DamagePct, Subjects.Of(over, shot).Require(over, shot));
        }

        /// <summary>Percent-of-base shot increase on one hit type.</summary>
        public static float ShotIncrease(StatSet s, DmgType t, Subject shot)
        {
            if (s == null || shot == Subject.None) return 0f;
            Func<Subject, float> row = over => s.Get(Stat.DamagePct, Subjects.Of(over, shot).Require(over, shot));
            // The kind's own row plus its group row: fire, frost and lightning also take the
            // Elemental row, blunt, slash and pierce take the Physical row, and poison and spirit
            // take nothing more.
            return row(SubjectOf(t)) + (IsElemental(t) ? row(Subject.Elemental) : IsPhysical(t) ? row(Subject.Physical) : 0f);
        }

        /// <summary>`% increased <kind> damage` for one hit, group rows included.</summary>
        public static float TypeIncrease(StatSet s, DmgType t)
        {
            if (s == null) return 0f;
            float typed = Slot(s, SubjectOf(t));
            // Same grouping as ShotIncrease, but read from the plain slotted rows; for example
            // fire 20% plus elemental 10% gives 0.3.
            if (IsElemental(t)) return typed + Slot(s, Subject.Elemental);
            if (IsPhysical(t)) return typed + Slot(s, Subject.Physical);
            return typed;
        }

        /// <summary>Layers each kind's `% increased` on top of what the hit already has; returns each
        /// kind's total increase.</summary>
        public static float[] Increase(ref HitData.DamageTypes d, StatSet s, float have)
        {
            return Increase(ref d, s, have, null);
        }

        public static float[] Increase(ref HitData.DamageTypes d, StatSet s, float have, Conversion.Converted conv)
        {
            float[] vals = new float[Count];
            float[] adds = new float[Count];
            // Every increase is read before any pool changes, because Grown mixes a source kind's
            // increase into the chunk that landed in the target kind.
            for (int i = 0; i < Count; i++) adds[i] = TypeIncrease(s, All[i]);
            for (int i = 0; i < Count; i++)
            {
                DmgType t = All[i];
                Set(ref d, t, Grown(Get(ref d, t), i, adds, conv, add => Effects.LayerOn(have, add)));
                // The returned sums are the running totals Layer expects, one per kind in All
                // order.
                vals[i] = have + adds[i];
            }

            return vals;
        }

        /// <summary>Each converted chunk was damage of its source kind too, so the source kind's increases
        /// apply to it in the target kind as well; the rest of the pool grows as itself.</summary>
        private static float Grown(float v, int i, float[] adds, Conversion.Converted conv, Func<float, float> factor)
        {
            // Empty or negative pools skip the conversion split and take only their own factor.
            if (v <= 0f) return v * factor(adds[i]);
            // The index i is matched against Converted entries, which Conversion stores under the
            // kind's integer value, so the two line up only while each DmgType's value equals its
            // position in All.
            float chunk = conv != null ? Mathf.Min(v, conv.Into(i)) : 0f;
            if (chunk <= 0f) return v * factor(adds[i]);
            float total = conv.Into(i);
            // If the pool now holds less than was converted into it, k shrinks every source's
            // chunk in proportion; for example 10 left of 20 converted gives k = 0.5.
            float k = total > 0f ? chunk / total : 0f;
            float grown = (v - chunk) * factor(adds[i]);
            for (int j = 0; j < Count; j++)
            {
                float v2 = conv.From(j, i) * k;
                // Example with factor 1 + add: a fire pool of 30, of which 20 came from slash,
                // with fire +50% and slash +30%, gives 10 × 1.5 + 20 × 1.8 = 51.
                if (v2 > 0f) grown += v2 * factor(adds[i] + adds[j]);
            }

            return grown;
        }

        /// <summary>Layers one more increase onto every kind and onto the total, chop and pickaxe damage;
        /// returns the new sums.</summary>
        public static float[] Layer(ref HitData.DamageTypes d, float[] sums, float add)
        {
            // Total, chop and pickaxe damage have no kind of their own, so they are scaled with
            // the first sum in the array, the blunt one.
            float factor = Effects.LayerOn(sums[0], add);
            d.m_damage *= factor;
            d.m_chop *= factor;
            d.m_pickaxe *= factor;
            float[] totals = new float[Count];
            for (int i = 0; i < Count; i++)
            {
                Set(ref d, All[i], Get(ref d, All[i]) * Effects.LayerOn(sums[i], add));
                // sums needs at least Count entries; each one grows by the same add, so the next
                // Layer call layers on top of this one.
                totals[i] = sums[i] + add;
            }

            return totals;
        }

        /// <summary>Puts a flat add on the biggest pool, else on blunt.</summary>
        public static void AddToMain(ref HitData.DamageTypes d, Func<DmgType, float> amount)
        {
            DmgType main = DmgType.Blunt;
            float best = 0f;
            for (int i = 0; i < Count; i++)
            {
                float v = Get(ref d, All[i]);
                // Strict greater-than keeps the earliest kind in All order on a tie, and leaves
                // blunt when every pool is zero or negative.
                if (v > best) { best = v; main = All[i]; }
            }

            // amount is given the chosen kind, and the result is clamped, so a negative add can
            // empty the pool but not drive it below zero.
            Set(ref d, main, Mathf.Max(0f, Get(ref d, main) + amount(main)));
        }

        /// <summary>Multiplies each pool by one plus the common and its own increases; a converted chunk
        /// also takes its source kind's increases.</summary>
        public static void Scale(ref HitData.DamageTypes d, StatSet s, float common)
        {
            Scale(ref d, s, common, null);
        }

        public static void Scale(ref HitData.DamageTypes d, StatSet s, float common, Conversion.Converted conv,
            Subject shot = Subject.None)
        {
            float[] adds = new float[Count];
            // Unlike Increase, the shot subject's rows join each kind's increase here.
            for (int i = 0; i < Count; i++) adds[i] = TypeIncrease(s, All[i]) + ShotIncrease(s, All[i], shot);
            for (int i = 0; i < Count; i++)
            {
                DmgType t = All[i];
                float v = Get(ref d, t);
                // Pools at or below zero are left untouched, and the factor is clamped at zero, so
                // a large negative increase empties a pool instead of flipping its sign.
                if (v > 0f) Set(ref d, t, Grown(v, i, adds, conv, add => Mathf.Max(0f, 1f + common + add)));
            }
        }
    }
}
