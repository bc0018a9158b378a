using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    // Stats added beyond the fixed Stat enum, numbered from a stable hash of their id.
    public static class CustomStats
    {
        private const int Base = 2000000;
        private const int Span = 8000000;
        private static readonly Dictionary<string, Stat> byId = new Dictionary<string, Stat>(StringComparer.Ordinal);
        private static readonly HashSet<int> numbers = new HashSet<int>();

        public static bool Has(int stat)
        {
            return numbers.Contains(stat);
        }

        public static bool Known(int stat)
        {
            return numbers.Contains(stat) || System.Enum.IsDefined(typeof(Stat), stat);
        }

        public static bool Find(string id, out Stat stat)
        {
            // When the id is not found, stat still holds this placeholder, so callers must check
            // the return value before using it.
            stat = Stat.MaxHealthFlat;
            return id != null && byId.TryGetValue(id, out stat);
        }

        public static IEnumerable<string> Ids
        {
            get { return byId.Keys; }
        }

        public static bool Add(string id, string text, bool percent, bool flag)
        {
            // A duplicate id is refused before a number is taken, so the first registration keeps
            // its stat and text.
            if (byId.ContainsKey(id))
            {
                return false;
            }
            // The hash is cast to uint before the modulo so a negative hash still lands in range;
            // every number falls in [2000000, 9999999]. For example, a hash of -1 becomes
            // 4294967295, which leaves 6967295, giving stat 8967295.
            int value = Base + (int)((uint)StringExtensionMethods.GetStableHashCode(id) % Span);
            // Two ids can hash to the same number. The later one is then refused and left out of
            // byId, so it can never be found.
            if (!numbers.Add(value))
            {
                return false;
            }
            Stat stat = (Stat)value;
            byId[id] = stat;
            StatText.AddCustom(stat, text, percent, flag);
            return true;
        }
    }

    // Damage changes that read one hit's eight damage types: apply an increase, or multiply a layer onto one hit.
    public static class DamageModel
    {
        public const int Count = 8;
        public static readonly DmgType[] All = { DmgType.Blunt, DmgType.Slash, DmgType.Pierce, DmgType.Fire, DmgType.Frost, DmgType.Lightning, DmgType.Poison, DmgType.Spirit };

        public static bool IsPhysical(DmgType t)
        {
            return t == DmgType.Blunt || t == DmgType.Slash || t == DmgType.Pierce;
        }

        public static bool IsElemental(DmgType t)
        {
            return t == DmgType.Fire || t == DmgType.Frost || t == DmgType.Lightning;
        }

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

        public static float Slot(StatSet s, Subject over)
        {
            return s != null ? s.Get(Stat.DamagePct, Subjects.Of(over).Slotted()) : 0f;
        }

        public static float SlotFlat(StatSet s, Subject over)
        {
            return s != null ? s.Flat(Stat.DamagePct, Subjects.Of(over).Slotted()) : 0f;
        }

        // A flat increase keyed by the shot and the damage type as well.
        public static float ShotFlat(StatSet s, Subject over, Subject shot)
        {
            return s != null && shot != Subject.None ? s.Flat(Stat.DamagePct, Subjects.Of(over, shot).Require(over, shot)) : 0f;
        }

        // What a DAMAGE by a shot sums for one damage type: the type's own row plus the group's row, keyed with the shot.
        public static float ShotIncrease(StatSet s, DmgType t, Subject shot)
        {
            if (s == null || shot == Subject.None)
            {
                return 0f;
            }
            float Row(Subject over)
            {
                return s.Get(Stat.DamagePct, Subjects.Of(over, shot).Require(over, shot));
            }
            return Row(SubjectOf(t)) + (IsElemental(t) ? Row(Subject.Elemental) : IsPhysical(t) ? Row(Subject.Physical) : 0f);
        }

        // The total increase (%, decimal) a damage-type row contributes: the bare row plus the shared physical/elemental row.
        public static float TypeIncrease(StatSet s, DmgType t)
        {
            if (s == null)
            {
                return 0f;
            }
            float own = Slot(s, SubjectOf(t));
            if (IsElemental(t))
            {
                return own + Slot(s, Subject.Elemental);
            }
            return IsPhysical(t) ? own + Slot(s, Subject.Physical) : own;
        }

        // Applies each type's "of that type" increase (a multiplier: 1 + its percentages) and returns the totals.
        public static float[] Increase(ref HitData.DamageTypes d, StatSet s, float have)
        {
            return Increase(ref d, s, have, null);
        }

        // With a conversion, the damage moved into a type is increased by its source's increase as well as its own.
        public static float[] Increase(ref HitData.DamageTypes d, StatSet s, float have, Conversion.Converted conv)
        {
            float[] totals = new float[Count];
            float[] adds = new float[Count];
            for (int i = 0; i < Count; i++)
            {
                adds[i] = TypeIncrease(s, All[i]);
            }
            for (int i = 0; i < Count; i++)
            {
                DmgType t = All[i];
                // Unlike Scale, this runs for every type, including zero and negative values.
                Set(ref d, t, Grown(Get(ref d, t), i, adds, conv, add => Effects.LayerOn(have, add)));
                // The totals are the summed increases per type (have plus the type's rows), not
                // damage amounts. Layer takes these as its sums.
                totals[i] = have + adds[i];
            }
            return totals;
        }

        /// <summary>
        /// Splits a type's damage into the part that was already there and the part converted into
        /// it. The converted part is scaled by its own increase plus its source's increase, so a
        /// source's increase follows the damage it moved.
        /// </summary>
        private static float Grown(float v, int i, float[] adds, Conversion.Converted conv, Func<float, float> factor)
        {
            // Zero or negative damage is scaled by the type's own factor only and is never treated
            // as converted.
            if (v <= 0f)
            {
                return v * factor(adds[i]);
            }
            float moved = conv != null ? Mathf.Min(v, conv.Into(i)) : 0f;
            if (moved <= 0f)
            {
                return v * factor(adds[i]);
            }
            float into = conv.Into(i);
            // If the type now holds less than was converted into it, each source's contribution is
            // scaled down by the same fraction. For example, 30 moved in with 20 remaining gives
            // frac = 2/3, so a 15 from slash counts as 10.
            float frac = into > 0f ? moved / into : 0f;
            float damage = (v - moved) * factor(adds[i]);
            for (int e = 0; e < Count; e++)
            {
                float part = conv.From(e, i) * frac;
                if (part > 0f)
                {
                    damage += part * factor(adds[i] + adds[e]);
                }
            }
            return damage;
        }

        // Multiplies a layer onto the damage and onto overall damage, damage by tool and damage type, and returns the totals.
        public static float[] Layer(ref HitData.DamageTypes d, float[] sums, float add)
        {
            // The general damage, chop and pickaxe values use the first slot's total, which is
            // Blunt in All order, rather than a total of their own.
            float damageFactor = Effects.LayerOn(sums[0], add);
            d.m_damage *= damageFactor;
            d.m_chop *= damageFactor;
            d.m_pickaxe *= damageFactor;
            float[] totals = new float[Count];
            for (int i = 0; i < Count; i++)
            {
                Set(ref d, All[i], Get(ref d, All[i]) * Effects.LayerOn(sums[i], add));
                // Each total keeps adding layers, so a later Layer call stacks onto this one's
                // sums.
                totals[i] = sums[i] + add;
            }
            return totals;
        }

        // Changes the hit's main damage: how much a modifier is worth is decided by a callback that works out the type it is in.
        public static void AddToMain(ref HitData.DamageTypes d, Func<DmgType, float> amount)
        {
            DmgType main = DmgType.Blunt;
            float biggest = 0f;
            for (int i = 0; i < Count; i++)
            {
                float v = Get(ref d, All[i]);
                // The comparison is strict, so on a tie the earlier type in All order wins. A hit
                // with no positive damage falls back to Blunt.
                if (v > biggest)
                {
                    biggest = v;
                    main = All[i];
                }
            }
            // Clamped at zero so a negative modifier can empty the main type but never drive it
            // below zero.
            Set(ref d, main, Mathf.Max(0f, Get(ref d, main) + amount(main)));
        }

        // Scales each damage type by the common increase plus its own increase; a shot adds its damage type's rows
        // keyed to the shot.
        public static void Scale(ref HitData.DamageTypes d, StatSet s, float common)
        {
            Scale(ref d, s, common, null);
        }

        public static void Scale(ref HitData.DamageTypes d, StatSet s, float common, Conversion.Converted conv, Subject shot = Subject.None)
        {
            float[] own = new float[Count];
            for (int i = 0; i < Count; i++)
            {
                own[i] = TypeIncrease(s, All[i]) + ShotIncrease(s, All[i], shot);
            }
            for (int i = 0; i < Count; i++)
            {
                DmgType t = All[i];
                float v = Get(ref d, t);
                // Types with no positive damage are skipped and left untouched, including negative
                // values.
                if (v <= 0f)
                {
                    continue;
                }
                // The factor is clamped at zero, so increases that sum below -100% empty the type
                // instead of flipping its sign.
                Set(ref d, t, Grown(v, i, own, conv, add => Mathf.Max(0f, 1f + common + add)));
            }
        }
    }

    // Damage moved to another type, and damage gained as extra of another type.
    public static class Conversion
    {
        private static readonly DmgType[] Targets = { DmgType.Fire, DmgType.Frost, DmgType.Lightning, DmgType.Poison, DmgType.Spirit, DmgType.Blunt, DmgType.Slash, DmgType.Pierce };
        private static readonly (DmgType, Subject)[] Physical = { (DmgType.Blunt, Subject.Blunt), (DmgType.Slash, Subject.Slashing), (DmgType.Pierce, Subject.Piercing) };
        private static readonly (DmgType, Subject)[] SlamOrder = { (DmgType.Slash, Subject.Slashing), (DmgType.Pierce, Subject.Piercing), (DmgType.Blunt, Subject.Blunt) };
        // Sources a gain may be taken from: all physical damage, or one physical type.
        private static readonly Subject[] GainSources = { Subject.Physical, Subject.Blunt, Subject.Slashing, Subject.Piercing };

        // The damage moved on one hit: From is what went from one type to another, Into is the total a type received.
        public sealed class Converted
        {
            /// <summary>
            /// An 8×8 table flattened row by row: from*Count + to. For example, from 2 to 5 is
            /// entry 21.
            /// </summary>
            readonly float[] moved = new float[DamageModel.Count * DamageModel.Count];
            readonly float[] into = new float[DamageModel.Count];
            public bool Any { get; private set; }

            public float From(int from, int to)
            {
                return moved[from * DamageModel.Count + to];
            }

            public float Into(int to)
            {
                return into[to];
            }

            public void Add(int from, int to, float v)
            {
                // Non-positive amounts are dropped, so Any is true only once damage has actually
                // moved.
                if (v <= 0f)
                {
                    return;
                }
                moved[from * DamageModel.Count + to] += v;
                into[to] += v;
                Any = true;
            }

            public void Scale(float k)
            {
                for (int i = 0; i < moved.Length; i++)
                {
                    moved[i] *= k;
                }
                for (int i = 0; i < into.Length; i++)
                {
                    into[i] *= k;
                }
            }

            /// <summary>
            /// Scales one column and its received total together, so Into(to) stays equal to the
            /// sum of From(*, to).
            /// </summary>
            public void ScaleInto(int to, float k)
            {
                for (int from = 0; from < DamageModel.Count; from++)
                {
                    moved[from * DamageModel.Count + to] *= k;
                }
                into[to] *= k;
            }
        }

        public static float Share(StatSet s, Subject from, DmgType to)
        {
            return Share(s, from, to, null);
        }

        public static float Share(StatSet s, Subject from, DmgType to, Subjects? action)
        {
            if (s == null)
            {
                return 0f;
            }
            // A row is keyed both ways: the source is the damage taken, the target is the type conversion aims at.
            // A conversion between two damage types only arises where one slot carries both, so it is keyed to its own pair.
            Subject target = DamageModel.SubjectOf(to);
            Subjects ov = action ?? default(Subjects);
            ov.Add(from);
            ov.Add(target);
            // When the source is a single damage type, the slot's source must be exactly that
            // type. A Physical source accepts any slot whose target matches.
            bool typed = SubjectGroups.Of(from) == SubjectGroup.DamageType;
            return s.Get(Stat.Conversion, ov.Slotted().Where(o =>
                o != null && Array.IndexOf(o, from) >= 0 && Array.IndexOf(o, target) >= 0 && DamagePair(o, out Subject src, out Subject dst) && dst == target && (!typed || src == from)));
        }

        // The two damage types a conversion works between among a slot's subjects; a lone type other than physical
        // is taken as aimed at from physical. Returns false when there is no target.
        public static bool DamagePair(Subject[] overs, out Subject from, out Subject to)
        {
            from = Subject.None;
            to = Subject.None;
            if (overs == null)
            {
                return false;
            }
            // Only the first two damage-type subjects count, in slot order: the first is the
            // source and the second the target. Any further ones are ignored.
            foreach (Subject o in overs)
            {
                if (SubjectGroups.Of(o) != SubjectGroup.DamageType)
                {
                    continue;
                }
                if (from == Subject.None)
                {
                    from = o;
                }
                else if (to == Subject.None)
                {
                    to = o;
                }
            }
            // A slot naming only Physical has no target, so it yields false.
            if (to == Subject.None && from != Subject.None && from != Subject.Physical)
            {
                to = from;
                from = Subject.Physical;
            }
            return to != Subject.None;
        }

        // Converts a hit's physical damage into other types and adds what it gains as extra.
        public static void Hit(ref HitData.DamageTypes d, StatSet s)
        {
            Hit(ref d, s, null);
        }

        // Gains are read from the hit before conversion and added after it.
        public static void Hit(ref HitData.DamageTypes d, StatSet s, Subjects? action)
        {
            Hit(ref d, s, action, null, false);
        }

        public static void Hit(ref HitData.DamageTypes d, StatSet s, Subjects? action, Converted conv, bool slam = false)
        {
            if (s == null)
            {
                return;
            }
            // Gains are read from the hit as it was before anything converts, so conversion never
            // changes how much extra is gained.
            float[] gains = Gains(ref d, s, action);
            float[] share = new float[Targets.Length];
            for (int i = 0; i < Targets.Length; i++)
            {
                // rows from all physical damage, never aimed at a physical type
                share[i] = DamageModel.IsPhysical(Targets[i]) ? 0f : Mathf.Max(0f, Share(s, Subject.Physical, Targets[i], action));
            }
            float[] added = new float[Targets.Length];
            // All zeros: slash and pierce in a slam convert by their own rows only, while blunt
            // still takes the shared physical share.
            float[] whole = slam ? new float[Targets.Length] : null; // a slam leaves out the rows from all physical damage
            foreach ((DmgType type, Subject chip) in slam ? SlamOrder : Physical)
            {
                // Read before this type converts. Damage converted into a physical type by an
                // earlier type sits in added until after the loop, so it is never converted a
                // second time.
                float v = DamageModel.Get(ref d, type);
                if (slam && type != DmgType.Blunt)
                {
                    Convert(ref d, type, chip, v, s, action, whole, added, conv);
                    Slams.FoldOne(ref d, type, conv);
                }
                else
                {
                    Convert(ref d, type, chip, v, s, action, share, added, conv);
                }
            }
            // Converted damage is added only after every source has been processed, so the order
            // of sources cannot chain conversions.
            for (int i = 0; i < Targets.Length; i++)
            {
                if (added[i] > 0f)
                {
                    DamageModel.Set(ref d, Targets[i], DamageModel.Get(ref d, Targets[i]) + added[i]);
                }
            }
            for (int i = 0; i < DamageModel.Count; i++)
            {
                AddExtra(ref d, DamageModel.All[i], gains[i]);
            }
            // Folding happens last, after conversion and gains have both been added.
            if (slam)
            {
                Slams.Fold(ref d, conv);
            }
        }

        // no damage yields anywhere when there are no rows to yield to: an empty hit stays empty.
        private static void Convert(ref HitData.DamageTypes d, DmgType type, Subject chip, float v, StatSet s, Subjects? action, float[] whole, float[] adds, Converted conv)
        {
            if (v <= 0f)
            {
                return;
            }
            float total = 0f;
            float[] sh = new float[Targets.Length];
            for (int j = 0; j < Targets.Length; j++)
            {
                // A type never converts into itself.
                if (Targets[j] == type)
                {
                    continue;
                }
                // the shared share passed in plus this type's own conversion row
                sh[j] = whole[j] + Mathf.Max(0f, Share(s, chip, Targets[j], action));
                total += sh[j];
            }
            // With no rows, the type keeps its damage unchanged and nothing is recorded in conv.
            if (total <= 0f)
            {
                return;
            }
            // what the rows ask for is never more than the damage being moved
            float k = total > 1f ? 1f / total : 1f;
            float moved = 0f;
            for (int j = 0; j < Targets.Length; j++)
            {
                float add = v * sh[j] * k;
                adds[j] += add;
                moved += add;
                if (conv != null)
                {
                    conv.Add((int)type, (int)Targets[j], add);
                }
            }
            // Clamped so rounding from the normalisation cannot leave a small negative remainder.
            DamageModel.Set(ref d, type, Mathf.Max(0f, v - moved));
        }

        public static void AddExtra(ref HitData.DamageTypes d, DmgType to, float amount)
        {
            if (amount > 0f)
            {
                DamageModel.Set(ref d, to, DamageModel.Get(ref d, to) + amount);
            }
        }

        // Splits reflected damage among the types the thorns conversion rows aim at; what is left lands as pierce.
        // Each type then gains extra damage by its thorns gain rows.
        public static HitData.DamageTypes Thorns(float amount, StatSet s)
        {
            HitData.DamageTypes r = default;
            // Zero or negative reflected damage returns an empty hit, with no pierce and no gains.
            if (amount <= 0f)
            {
                return r;
            }
            float total = 0f;
            float[] share = new float[Targets.Length];
            for (int i = 0; i < Targets.Length; i++)
            {
                // pierce takes no share: it gets what is left
                share[i] = Targets[i] == DmgType.Pierce ? 0f : Mathf.Max(0f, ThornsShare(s, Targets[i]));
                total += share[i];
            }
            // Same normalisation as Convert. For example, 100 reflected with a fire share of 0.3
            // gives 30 fire and 70 pierce. Shares summing to 1 or more leave no pierce.
            float k = total > 1f ? 1f / total : 1f;
            float given = 0f;
            for (int i = 0; i < Targets.Length; i++)
            {
                float part = amount * share[i] * k;
                if (part > 0f)
                {
                    DamageModel.Set(ref r, Targets[i], part);
                    given += part;
                }
            }
            r.m_pierce = Mathf.Max(0f, amount - given);
            for (int i = 0; i < Targets.Length; i++)
            {
                // Gains are taken from the full reflected amount, not from each type's part after
                // the split. For example, a 0.2 frost gain on 100 adds 20 frost, even with no
                // frost share.
                AddExtra(ref r, Targets[i], amount * Mathf.Max(0f, ThornsGain(s, Targets[i])));
            }
            return r;
        }

        // the share of reflected damage a type's thorns conversion rows take
        public static float ThornsShare(StatSet s, DmgType to)
        {
            return s != null ? Share(s, Subject.Thorns, to) : 0f;
        }

        // the extra a type gains from reflected damage: its thorns rows, plus a fixed bonus for elemental or poison thorns
        public static float ThornsGain(StatSet s, DmgType to)
        {
            if (s == null)
            {
                return 0f;
            }
            bool poison = s.Has(Stat.ThornsPoison);
            // Poison takes precedence: with both stats, only the poison bonus applies.
            bool elemental = !poison && s.Has(Stat.ThornsElemental);
            float total = s.Get(Stat.GainAsExtra, Subjects.Of(Subject.Thorns, DamageModel.SubjectOf(to)).Slotted());
            if (to == DmgType.Fire || to == DmgType.Frost || to == DmgType.Lightning)
            {
                return total + (elemental ? 0.15f : 0f);
            }
            return to == DmgType.Poison ? total + (poison ? 0.4f : 0f) : total;
        }

        // What each damage type gains as extra: from all physical damage or one physical type by rows that name both
        // source and target, and from all damage by rows keyed with FromAllDamage. Rows keyed with Thorns are left out.
        public static float[] Gains(ref HitData.DamageTypes d, StatSet s, Subjects? action)
        {
            float[] gains = new float[DamageModel.Count];
            if (s == null)
            {
                return gains;
            }
            float physical = d.m_blunt + d.m_slash + d.m_pierce;
            // With no physical damage on the hit, no gain from physical sources applies. Gains
            // from all damage are still computed below.
            for (int i = 0; i < DamageModel.Count && physical > 0f; i++)
            {
                Subject target = DamageModel.SubjectOf(DamageModel.All[i]);
                foreach (Subject src in GainSources)
                {
                    // A type does not gain from itself, for example blunt from blunt. The Physical
                    // source is also skipped for the group's own subject.
                    if (src == target)
                    {
                        continue;
                    }
                    float have = src == Subject.Physical ? physical : DamageModel.Get(ref d, src == Subject.Blunt ? DmgType.Blunt : src == Subject.Slashing ? DmgType.Slash : DmgType.Pierce);
                    if (have <= 0f)
                    {
                        continue;
                    }
                    Subjects ov = action ?? default(Subjects);
                    ov.Add(src);
                    ov.Add(target);
                    Subject from = src;
                    // Rows keyed with Thorns or FromAllDamage are left to their own paths. The
                    // row's source must match this source exactly, so Physical rows and
                    // single-type rows never count twice.
                    float rate = s.Get(Stat.GainAsExtra, ov.Slotted().Where(o =>
                        o != null && Array.IndexOf(o, Subject.Thorns) < 0 && Array.IndexOf(o, Subject.FromAllDamage) < 0 && DamagePair(o, out Subject source, out Subject dst) && source == from && dst == target));
                    if (rate > 0f)
                    {
                        gains[i] += have * rate;
                    }
                }
            }
            float allDamage = 0f;
            for (int i = 0; i < DamageModel.Count; i++)
            {
                // Negative types are counted as zero so they cannot lower the base for gains from
                // all damage.
                allDamage += Mathf.Max(0f, DamageModel.Get(ref d, DamageModel.All[i]));
            }
            if (allDamage > 0f)
            {
                for (int i = 0; i < DamageModel.Count; i++)
                {
                    Subject target = DamageModel.SubjectOf(DamageModel.All[i]);
                    Subjects ov = action ?? default(Subjects);
                    ov.Add(Subject.FromAllDamage);
                    ov.Add(target);
                    float rate = s.Get(Stat.GainAsExtra, ov.Slotted().Require(Subject.FromAllDamage, Subject.None).Where(o =>
                        o != null && Array.IndexOf(o, target) >= 0 && Array.IndexOf(o, Subject.Thorns) < 0));
                    if (rate > 0f)
                    {
                        // The base includes every type, including the one gaining, and is measured
                        // before conversion.
                        gains[i] += allDamage * rate;
                    }
                }
            }
            return gains;
        }
    }
}
