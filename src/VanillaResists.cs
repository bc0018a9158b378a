/*
 * Turns the game's tiered resist modifiers for eight damage types into summed resistance points.
 * It applies them as percentage mitigation to hits on the local player and rewrites resist
 * tooltips to show points and weakness multipliers. Read captures every modifier list applied
 * while the player's modifiers are computed and sums points per source into a Ledger. Mitigate
 * scales each damage type from that ledger and the player's stats, then marks the hit.
 * AtDamageStep and ForecastShield act only on marked hits: they add shield points and reset resist
 * tiers to Normal, so the game's tiers never cut the same damage twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static class VanillaResists
    {
        /// <summary>
        /// Points per type come from Read. Final is the modifier set the game computed for the
        /// player, and a type's points stay at zero unless its final tier is a resist.
        /// </summary>
        public sealed class Ledger
        {
            public HitData.DamageModifiers Final;

            /// <summary>
            /// Types outside the converted list, such as Chop, have no slot and read as 0.
            /// </summary>
            public float Of(HitData.DamageType t)
            {
                int index = IndexOf(t);
                return index >= 0 ? points[index] : 0f;
            }

            /// <summary>
            /// Subjects with no damage type map to Chop through TypeOf, so they read as 0.
            /// </summary>
            public float Of(Subject s) { return Of(TypeOf(s)); }

            /// <summary>
            /// Multiplier for the final tier: 1 for resist or Normal, and 1.25 to 2 for the weak
            /// tiers.
            /// </summary>
            public float WeakFactor(HitData.DamageType t) { return Weakness(Final.GetModifier(t)); }

            /// <summary>
            /// Filled only by Read; a fresh Ledger holds zeros.
            /// </summary>
            internal readonly float[] points = new float[Types.Length];
        }

        /// <summary>
        /// Sets the index shared by Words, Names, Ledger points and Marked.Sum, so reordering one
        /// of these arrays without the others mislabels types.
        /// </summary>
        public static readonly HitData.DamageType[] Types = new HitData.DamageType[]
        {
            HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
            HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
            HitData.DamageType.Poison, HitData.DamageType.Spirit
        };

        private static readonly string[] Words = { "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit" };
        private static readonly string[] Names = { "Blunt", "Slash", "Pierce", "Fire", "Frost", "Lightning", "Poison", "Spirit" };

        /// <summary>
        /// Set only while Read's GetDamageModifiers call runs; while it is non-null, the
        /// RecordSource prefix appends each list passed to DamageModifiers.Apply. It is
        /// thread-static, so one thread's recording never picks up another thread's Apply calls.
        /// </summary>
        [ThreadStatic] private static List<List<HitData.DamageModPair>> recording;
        /// <summary>
        /// Depth counters rather than flags, so nested calls unwind correctly. The InBlock and
        /// InBlockTooltip prefixes raise them and their finalizers lower them.
        /// </summary>
        [ThreadStatic] private static int blocking;
        [ThreadStatic] private static int blockTooltip;
        /// <summary>
        /// True while TooltipText asks the game's own formatter for leftover types, so the
        /// TooltipRows prefix lets the original run instead of recursing.
        /// </summary>
        [ThreadStatic] private static bool inside;

        private static int IndexOf(HitData.DamageType t)
        {
            for (int i = 0; i < Types.Length; i++) if (Types[i] == t) return i;
            return -1;
        }

        public static bool Converts(HitData.DamageType t) { return IndexOf(t) >= 0; }

        public static string Word(HitData.DamageType t)
        {
            int index = IndexOf(t);
            return index >= 0 ? Words[index] : null;
        }

        public static Subject SubjectOf(HitData.DamageType t)
        {
            switch (t)
            {
                case HitData.DamageType.Blunt: return Subject.Blunt;
                case HitData.DamageType.Slash: return Subject.Slashing;
                case HitData.DamageType.Pierce: return Subject.Piercing;
                case HitData.DamageType.Fire: return Subject.Fire;
                case HitData.DamageType.Frost: return Subject.Frost;
                case HitData.DamageType.Lightning: return Subject.Lightning;
                case HitData.DamageType.Poison: return Subject.Poison;
                case HitData.DamageType.Spirit: return Subject.Spirit;
                default: return Subject.None;
            }
        }

        private static HitData.DamageType TypeOf(Subject s)
        {
            switch (s)
            {
                case Subject.Blunt: return HitData.DamageType.Blunt;
                case Subject.Slashing: return HitData.DamageType.Slash;
                case Subject.Piercing: return HitData.DamageType.Pierce;
                case Subject.Fire: return HitData.DamageType.Fire;
                case Subject.Frost: return HitData.DamageType.Frost;
                case Subject.Lightning: return HitData.DamageType.Lightning;
                case Subject.Poison: return HitData.DamageType.Poison;
                case Subject.Spirit: return HitData.DamageType.Spirit;
                default: return HitData.DamageType.Chop;
            }
        }

        public static bool IsResist(HitData.DamageModifier m)
        {
            // Immune counts as a resist, so it earns points and is suppressed like the graded
            // tiers.
            return m == HitData.DamageModifier.Resistant || m == HitData.DamageModifier.VeryResistant
                || m == HitData.DamageModifier.Immune || m == HitData.DamageModifier.SlightlyResistant;
        }

        public static bool IsWeak(HitData.DamageModifier m)
        {
            return m == HitData.DamageModifier.Weak || m == HitData.DamageModifier.VeryWeak
                || m == HitData.DamageModifier.SlightlyWeak;
        }

        /// <summary>
        /// Tier point values come from tunables. Normal, the weak tiers and any other tier give 0,
        /// so they never add to a ledger.
        /// </summary>
        public static float Points(HitData.DamageModifier m)
        {
            switch (m)
            {
                case HitData.DamageModifier.SlightlyResistant: return Tunables.Of("resist.vanilla.slight");
                case HitData.DamageModifier.Resistant: return Tunables.Of("resist.vanilla.resistant");
                case HitData.DamageModifier.VeryResistant: return Tunables.Of("resist.vanilla.very");
                case HitData.DamageModifier.Immune: return Tunables.Of("resist.vanilla.immune");
                default: return 0f;
            }
        }

        public static float Weakness(HitData.DamageModifier m)
        {
            switch (m)
            {
                case HitData.DamageModifier.Weak: return 1.5f;
                case HitData.DamageModifier.VeryWeak: return 2f;
                case HitData.DamageModifier.SlightlyWeak: return 1.25f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Immune is left out, so only the three graded frost resists add the warmth line.
        /// </summary>
        public static bool Warms(HitData.DamageModifier m)
        {
            return m == HitData.DamageModifier.SlightlyResistant
                || m == HitData.DamageModifier.Resistant || m == HitData.DamageModifier.VeryResistant;
        }

        /// <summary>
        /// Adds one source's tier points per type; a weak tier adds nothing rather than
        /// subtracting.
        /// </summary>
        private static void AddSource(Ledger l, HitData.DamageModifiers source)
        {
            for (int i = 0; i < Types.Length; i++)
            {
                HitData.DamageModifier m = source.GetModifier(Types[i]);
                if (!IsResist(m)) continue;
                l.points[i] += Points(m);
            }
        }

        public static Ledger Read(Player p)
        {
            Ledger l = new Ledger();
            // A null player yields all-zero points and a default Final.
            if (p == null) return l;
            List<List<HitData.DamageModPair>> sources = new List<List<HitData.DamageModPair>>();
            // Every list passed to DamageModifiers.Apply during the call is captured. The finally
            // clears the hook even if the call throws, so later Apply calls are not recorded.
            recording = sources;
            try { l.Final = p.GetDamageModifiers(null); }
            finally { recording = null; }
            // vanilla starts from the base modifiers and reapplies each recorded list, rebuilding
            // the tier the recorded sources alone would give. These Apply calls run after
            // recording is cleared, so they are not captured.
            HitData.DamageModifiers vanilla = p.m_damageModifiers.Clone();
            AddSource(l, p.m_damageModifiers);
            foreach (List<HitData.DamageModPair> list in sources)
            {
                // Each list gets its own empty modifier set, so each source's tiers are counted on
                // their own and their points add up.
                HitData.DamageModifiers each = new HitData.DamageModifiers();
                each.Apply(list);
                AddSource(l, each);
                vanilla.Apply(list);
            }
            for (int i = 0; i < Types.Length; i++)
            {
                HitData.DamageModifier final = l.Final.GetModifier(Types[i]);
                // A final tier that is not a resist wipes the summed points, so the type ends at
                // zero even when several sources resist it.
                if (!IsResist(final)) { l.points[i] = 0f; continue; }
                HitData.DamageModifier bare = vanilla.GetModifier(Types[i]);
                // A final tier that differs from the rebuilt one was changed outside the recorded
                // lists, so the points shift by the tier difference and never drop below 0. For
                // example, a sum of 0.3 with a rebuilt Resistant and a final VeryResistant becomes
                // 0.3 + Points(VeryResistant) - Points(Resistant).
                if (final == bare) continue;
                l.points[i] = Mathf.Max(0f, l.points[i] + Points(final) - Points(bare));
            }
            return l;
        }

        /// <summary>
        /// Works on a clone and resets only the resist tiers of converted types to Normal, so
        /// weaknesses and other types still reach the game's damage step.
        /// </summary>
        public static HitData.DamageModifiers Suppress(HitData.DamageModifiers mods)
        {
            HitData.DamageModifiers m = mods.Clone();
            for (int i = 0; i < Types.Length; i++)
                if (IsResist(m.GetModifier(Types[i]))) Set(ref m, Types[i], HitData.DamageModifier.Normal);
            return m;
        }

        /// <summary>
        /// Taken by ref so the caller's copy is the one changed; types outside the list fall
        /// through untouched.
        /// </summary>
        private static void Set(ref HitData.DamageModifiers m, HitData.DamageType t, HitData.DamageModifier g)
        {
            switch (t)
            {
                case HitData.DamageType.Blunt: m.m_blunt = g; break;
                case HitData.DamageType.Slash: m.m_slash = g; break;
                case HitData.DamageType.Pierce: m.m_pierce = g; break;
                case HitData.DamageType.Fire: m.m_fire = g; break;
                case HitData.DamageType.Frost: m.m_frost = g; break;
                case HitData.DamageType.Lightning: m.m_lightning = g; break;
                case HitData.DamageType.Poison: m.m_poison = g; break;
                case HitData.DamageType.Spirit: m.m_spirit = g; break;
            }
        }

        /// <summary>
        /// Types outside the converted list read as 0.
        /// </summary>
        private static float Damage(HitData.DamageTypes d, HitData.DamageType t)
        {
            switch (t)
            {
                case HitData.DamageType.Blunt: return d.m_blunt;
                case HitData.DamageType.Slash: return d.m_slash;
                case HitData.DamageType.Pierce: return d.m_pierce;
                case HitData.DamageType.Fire: return d.m_fire;
                case HitData.DamageType.Frost: return d.m_frost;
                case HitData.DamageType.Lightning: return d.m_lightning;
                case HitData.DamageType.Poison: return d.m_poison;
                case HitData.DamageType.Spirit: return d.m_spirit;
                default: return 0f;
            }
        }

        /// <summary>
        /// Multiplies one damage field in place; the other fields, and types outside the list, stay
        /// as they were.
        /// </summary>
        private static void Scale(ref HitData.DamageTypes d, HitData.DamageType t, float k)
        {
            switch (t)
            {
                case HitData.DamageType.Blunt: d.m_blunt *= k; return;
                case HitData.DamageType.Slash: d.m_slash *= k; return;
                case HitData.DamageType.Pierce: d.m_pierce *= k; return;
                case HitData.DamageType.Fire: d.m_fire *= k; return;
                case HitData.DamageType.Frost: d.m_frost *= k; return;
                case HitData.DamageType.Lightning: d.m_lightning *= k; return;
                case HitData.DamageType.Poison: d.m_poison *= k; return;
                case HitData.DamageType.Spirit: d.m_spirit *= k; return;
            }
        }

        /// <summary>
        /// Must run before the game's damage step for the hit. It scales hit.m_damage directly and
        /// stores the per-type totals that AtDamageStep and ForecastShield need.
        /// </summary>
        internal static void Mitigate(Player player, HitData hit, StatSet s, float rpen)
        {
            Ledger l = Read(player);
            Marked m = new Marked { Stats = s };
            // own is the shared elemental stat minus rpen. Fire, frost and lightning add it to
            // their own stat. Poison only subtracts rpen, and spirit gets only -rpen. The physical
            // types get neither a stat nor rpen, so they rest on ledger points alone.
            float own = s.Get(Stat.ElementalResistPct) - rpen;
            Layer(hit, m, l, HitData.DamageType.Fire, s.Get(Stat.FireResistPct) + own);
            Layer(hit, m, l, HitData.DamageType.Frost, s.Get(Stat.FrostResistPct) + own);
            Layer(hit, m, l, HitData.DamageType.Poison, s.Get(Stat.PoisonResistPct) - rpen);
            Layer(hit, m, l, HitData.DamageType.Lightning, s.Get(Stat.LightningResistPct) + own);
            Layer(hit, m, l, HitData.DamageType.Spirit, -rpen);
            Layer(hit, m, l, HitData.DamageType.Blunt, 0f);
            Layer(hit, m, l, HitData.DamageType.Slash, 0f);
            Layer(hit, m, l, HitData.DamageType.Pierce, 0f);
            // ConditionalWeakTable.Add throws on an existing key, so any earlier entry for this
            // hit is removed first and the newest totals win.
            marks.Remove(hit);
            marks.Add(hit, m);
        }

        /// <summary>
        /// The stat value plus the ledger points passes through Broken, is stored in Sum for later
        /// shield steps, and sets the share of damage kept. For example, if Resistances.Of gives
        /// 0.4 for that total, 100 fire becomes 60.
        /// </summary>
        private static void Layer(HitData hit, Marked m, Ledger ledger, HitData.DamageType t, float own)
        {
            int index = IndexOf(t);
            float broken = m.Sum[index] = RarityMods4.Strikes.Broken(own + ledger.points[index]);
            Scale(ref hit.m_damage, t, 1f - Resistances.Of(m.Stats, SubjectOf(t), broken));
        }

        /// <summary>
        /// Adds a shield's tier points onto the totals Layer stored and rescales by the ratio of
        /// kept shares, so the hit ends as if both had been summed from the start rather than
        /// reduced twice. For example, kept shares of 0.6 before and 0.5 after turn 60 into 50, the
        /// same as 100 × 0.5.
        /// </summary>
        private static void ShieldPoints(HitData hit, Marked m, HitData.DamageModifiers shield)
        {
            for (int i = 0; i < Types.Length; i++)
            {
                float points = Points(shield.GetModifier(Types[i]));
                if (points <= 0f) continue;
                Subject s = SubjectOf(Types[i]);
                float before = 1f - Resistances.Of(m.Stats, s, m.Sum[i]);
                // Sum grows in place, so the shield's points are counted once for each call on the
                // same hit.
                m.Sum[i] += points;
                float after = 1f - Resistances.Of(m.Stats, s, m.Sum[i]);
                // When nothing was kept, the ratio would divide by zero, so the damage stays at
                // zero and only the total rises.
                if (before > 0.0001f) Scale(ref hit.m_damage, Types[i], after / before);
            }
        }

        /// <summary>
        /// Returns the modifiers unchanged unless the target is the local player and Mitigate
        /// marked this hit. While a BlockAttack call runs, the given modifiers' resist points are
        /// added first. Either way, resists come back as Normal, so the game applies only
        /// weaknesses.
        /// </summary>
        internal static HitData.DamageModifiers AtDamageStep(HitData hit, Character target, HitData.DamageModifiers mods)
        {
            Marked m;
            if (hit == null || target == null || target != Player.m_localPlayer || !marks.TryGetValue(hit, out m)) return mods;
            if (blocking > 0) ShieldPoints(hit, m, mods);
            return Suppress(mods);
        }

        /// <summary>
        /// Builds modifiers from the list and applies them through the game's ApplyResistance. A
        /// marked hit first gets the points added and its resists suppressed; an unmarked hit takes
        /// the tiers unchanged. The resulting tier is discarded.
        /// </summary>
        internal static void ForecastShield(HitData hit, List<HitData.DamageModPair> list)
        {
            HitData.DamageModifiers mods = new HitData.DamageModifiers();
            mods.Apply(list);
            Marked m;
            if (marks.TryGetValue(hit, out m))
            {
                ShieldPoints(hit, m, mods);
                mods = Suppress(mods);
            }
            HitData.DamageModifier ignored;
            hit.ApplyResistance(mods, out ignored);
        }

        /// <summary>
        /// True only after Mitigate has run for this hit.
        /// </summary>
        internal static bool Marks(HitData hit)
        {
            Marked m;
            return hit != null && marks.TryGetValue(hit, out m);
        }

        public static string Label(HitData.DamageType t)
        {
            int i = IndexOf(t);
            return i < 0 ? "" : L.Id("resist.vanilla.label." + Words[i], Names[i] + " resistance");
        }

        public static string WeakLabel(HitData.DamageType t)
        {
            int i = IndexOf(t);
            return i < 0 ? "" : L.Id("resist.vanilla.weaklabel." + Words[i], Names[i] + " damage taken");
        }

        public static string Blocking(string label)
        {
            return string.Format(L.Id("resist.vanilla.blocking", "{0} while blocking"), label);
        }

        /// <summary>
        /// Points are fractions shown as a percent in the invariant culture: 0.15 gives "+15%" and
        /// 0.125 gives "+12.5%".
        /// </summary>
        public static string PointsValue(float p)
        {
            return "+" + (p * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// 1.25 gives "×1.25" and 2 gives "×2". The invariant culture keeps a decimal point
        /// regardless of locale.
        /// </summary>
        public static string WeakValue(float k)
        {
            return "×" + k.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static string Warmth
        {
            get { return L.Id("resist.vanilla.warmth", "Protects from Cold and Freezing"); }
        }

        /// <summary>
        /// Returns null for unconverted types and for tiers that neither resist nor weaken, so
        /// callers skip them. Resist rows show the tier's points and weak rows show the damage
        /// multiplier; only resist rows get the blocking wrapper.
        /// </summary>
        public static string Row(HitData.DamageType t, HitData.DamageModifier g, bool whileBlocking)
        {
            int i = IndexOf(t);
            if (i < 0) return null;
            if (!IsResist(g) && !IsWeak(g)) return null;
            string row = IsResist(g)
                ? string.Format(L.Id("resist.vanilla.row." + Words[i], "{0} " + Names[i] + " resistance"), Number(PointsValue(Points(g))))
                : string.Format(L.Id("resist.vanilla.weakrow." + Words[i], "{0} " + Names[i] + " damage taken"), Number(WeakValue(Weakness(g))));
            if (whileBlocking && IsResist(g)) row = Blocking(row);
            return row;
        }

        private static string Number(string v) { return "<color=orange>" + v + "</color>"; }

        /// <summary>
        /// Writes converted rows first, then the warmth line at most once, then the game's own text
        /// for leftover types. When ItemTooltip.OwnResistList returns true, converted types give no
        /// rows here and only leftovers are printed.
        /// </summary>
        private static string TooltipText(List<HitData.DamageModPair> mods)
        {
            if (mods == null || mods.Count == 0) return "";
            bool own = ItemTooltip.OwnResistList(mods);
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            List<HitData.DamageModPair> rest = null;
            bool warm = false;
            bool blocked = blockTooltip > 0;
            foreach (HitData.DamageModPair p in mods)
            {
                if (!Converts(p.m_type))
                {
                    // Unconverted types with a real tier are collected for the game's formatter;
                    // Normal entries are dropped.
                    if (p.m_modifier != HitData.DamageModifier.Normal) (rest ?? (rest = new List<HitData.DamageModPair>())).Add(p);
                    continue;
                }
                if (own) continue;
                string row = Row(p.m_type, p.m_modifier, blocked);
                if (row != null) b.Append('\n').Append(row);
                if (p.m_type == HitData.DamageType.Frost && Warms(p.m_modifier)) warm = true;
            }
            // The warmth line appears once even with several frost resists, and never in block
            // tooltips.
            if (warm && !blocked) b.Append('\n').Append(Warmth);
            if (rest != null)
            {
                // inside makes the patched formatter run its original body, and the finally resets
                // it if that body throws.
                inside = true;
                try { b.Append(SE_Stats.GetDamageModifiersTooltipString(rest)); }
                finally { inside = false; }
            }
            return b.ToString();
        }

        /// <summary>
        /// Captures each list passed to DamageModifiers.Apply, but only while Read has set
        /// recording.
        /// </summary>
        [HarmonyPatch(typeof(HitData.DamageModifiers), "Apply")]
        private static class RecordSource
        {
            private static void Prefix(List<HitData.DamageModPair> __0)
            {
                if (recording != null && __0 != null) recording.Add(__0);
            }
        }

        /// <summary>
        /// Holds the stats and per-type totals from Mitigate, which ShieldPoints later raises;
        /// indexed like Types.
        /// </summary>
        private sealed class Marked
        {
            public StatSet Stats;
            public readonly float[] Sum = new float[Types.Length];
        }

        /// <summary>
        /// Weak keys let an entry vanish once its hit is collected, so nothing here removes entries
        /// after use.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, Marked> marks =
            new ConditionalWeakTable<HitData, Marked>();

        /// <summary>
        /// Priority.First raises the counter before other prefixes run, and the finalizer lowers it
        /// even when BlockAttack throws, so blocking is nonzero only during the call.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class InBlock
        {
            [HarmonyPriority(Priority.First)] static void Prefix() { blocking++; }
            static void Finalizer() { if (blocking > 0) blocking--; }
        }

        /// <summary>
        /// Counts block tooltips the same way; while the count is nonzero, resist rows get the
        /// blocking wrapper and the warmth line is hidden.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "AddBlockTooltip")]
        private static class InBlockTooltip
        {
            [HarmonyPriority(Priority.First)] static void Prefix() { blockTooltip++; }
            static void Finalizer() { if (blockTooltip > 0) blockTooltip--; }
        }

        /// <summary>
        /// Replaces the game's resist tooltip text with TooltipText, except when TooltipText itself
        /// set inside.
        /// </summary>
        [HarmonyPatch(typeof(SE_Stats), "GetDamageModifiersTooltipString")]
        private static class TooltipRows
        {
            static bool Prefix(List<HitData.DamageModPair> __0, ref string __result)
            {
                if (inside) return true;
                __result = TooltipText(__0);
                return false;
            }
        }
    }
}
