using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Values keyed by Stat: native adds, flat and increased alternates, a multiplicative more, and
    /// rule rows that hold only under their gates, subjects or sources. Add(s,f) keeps meaning flat.
    /// </summary>
    public class StatSet
    {
        public StatSource Stamp;
        public ItemDrop.ItemData StampItem;
        // The umbrella stat a specific stat also counts under.
        static Stat? Umbrella(Stat s)
        {
            switch (s)
            {
                case Stat.AttackSpeedPct:
                case Stat.CastSpeedPct: return Stat.SkillSpeedPct;
                case Stat.ArmorPct:
                case Stat.EvasionRatingPct:
                case Stat.ShieldPct: return Stat.DefencesPct;
                default: return null;
            }
        }

        // A key reads as itself and its umbrella.
        static bool Covers(Stat key, Stat s) => key == s || Umbrella(s) == key;

        float SumUmbrella(Stat s)
        {
            Stat? u = Umbrella(s);
            return u.HasValue ? Sum(u.Value) : 0f;
        }

        readonly Dictionary<Stat, float> v = new Dictionary<Stat, float>();
        readonly Dictionary<Stat, float> more = new Dictionary<Stat, float>();
        readonly Dictionary<Stat, float> altFlat = new Dictionary<Stat, float>();
        readonly Dictionary<Stat, float> altInc = new Dictionary<Stat, float>();
        readonly List<Rule> rules = new List<Rule>();
        readonly List<CreditRow> credits = new List<CreditRow>();
        // The rule rows covering each stat, cached until the rule list changes.
        readonly Dictionary<Stat, Rule[]> covering = new Dictionary<Stat, Rule[]>();
        // The rule rows keyed exactly on one stat.
        readonly Dictionary<Stat, Rule[]> keyed = new Dictionary<Stat, Rule[]>();
        static readonly Rule[] NoRules = new Rule[0];
        // Depth-capped: sourced rows reading one another stop at four rather than recursing without end.
        [ThreadStatic] static int depth;
        bool anyAlt;
        int indexedRules;
        void RulesChanged() { covering.Clear(); keyed.Clear(); indexedRules = rules.Count; }

        /// <summary>
        /// A count check is enough because rows are only appended or cleared, and every clear calls
        /// RulesChanged.
        /// </summary>
        void Fresh() { if (indexedRules != rules.Count) RulesChanged(); }

        Rule[] Covering(Stat s)
        {
            Fresh();
            Rule[] hit;
            if (covering.TryGetValue(s, out hit)) return hit;
            List<Rule> found = null;
            foreach (Rule r in rules)
                if (Covers(r.Key, s)) (found ?? (found = new List<Rule>())).Add(r);
            hit = found == null ? NoRules : found.ToArray();
            covering[s] = hit;
            return hit;
        }

        Rule[] Keyed(Stat s)
        {
            Fresh();
            Rule[] hit;
            if (keyed.TryGetValue(s, out hit)) return hit;
            List<Rule> found = null;
            foreach (Rule r in rules)
                if (r.Key == s) (found ?? (found = new List<Rule>())).Add(r);
            hit = found == null ? NoRules : found.ToArray();
            keyed[s] = hit;
            return hit;
        }

        // The rule rows as mods, alike rows merged by summing their values; more rows stay apart.
        public IEnumerable<Mod> Rules
        {
            get
            {
                List<Rule> merged = new List<Rule>();
                for (int i = 0; i < rules.Count; i++)
                {
                    Rule r = rules[i];
                    // Index into merged of a row alike to r, or -1; merging is pairwise, so later
                    // alike rows fold into the first one kept.
                    int same = -1;
                    for (int m = 0; m < merged.Count; m++)
                        if (SameSummaryRule(merged[m], r)) { same = m; break; }
                    if (same < 0)
                    {
                        merged.Add(r);
                        continue;
                    }
                    // Rule is a struct, so the summed copy has to be written back into the list or
                    // the merge is lost.
                    Rule m0 = merged[same];
                    m0.Value += r.Value;
                    merged[same] = m0;
                }
                foreach (Rule r in merged)
                    yield return new Mod(r.Key, r.Value, false)
                    {
                        Form = r.F, Gates = r.Gates, Overs = r.Overs, Source = r.Source,
                        From = r.From, Per = r.Each, Cooldown = r.Cooldown, Cap = r.Cap
                    };
            }
        }
        static bool SameSummaryRule(Rule a, Rule b) =>
            a.F != Form.More && b.F != Form.More &&
            a.Key == b.Key && a.F == b.F && a.Source == b.Source &&
            a.From == b.From && a.Each == b.Each && a.Cooldown == b.Cooldown &&
            a.Cap == b.Cap && SameGates(a.Gates, b.Gates) && SameOvers(a.Overs, b.Overs);

        public void AddAll(IEnumerable<KeyValuePair<Stat, float>> mods)
        {
            foreach (KeyValuePair<Stat, float> kv in mods) Add(kv.Key, kv.Value);
        }

        public IEnumerable<KeyValuePair<Stat, float>> All => v;
        public IEnumerable<KeyValuePair<Stat, float>> AllMore => more;
        public IEnumerable<Mod> AllAlt
        {
            get
            {
                foreach (KeyValuePair<Stat, float> kv in altFlat) yield return new Mod(kv.Key, kv.Value, false) { Form = Form.Flat };
                foreach (KeyValuePair<Stat, float> kv in altInc) yield return new Mod(kv.Key, kv.Value, false) { Form = Form.Inc };
            }
        }
        public void Clear()
        {
            // RulesChanged follows rules.Clear so the stored row count becomes zero and stale
            // cached arrays are dropped.
            v.Clear(); more.Clear(); rules.Clear(); RulesChanged(); altFlat.Clear(); altInc.Clear();
            anyAlt = false; Version++;
            credits.Clear();
            Stamp = StatSource.Other;
            StampItem = null;
        }

        public StatSet With(IEnumerable<Mod> extra)
        {
            // The copy shares the Rule values and their gate and subject arrays; its later adds
            // are credited to gems.
            StatSet s = new StatSet { Situational = Situational };
            foreach (KeyValuePair<Stat, float> kv in v) s.v[kv.Key] = kv.Value;
            foreach (KeyValuePair<Stat, float> kv in more) s.more[kv.Key] = kv.Value;
            foreach (KeyValuePair<Stat, float> kv in altFlat) s.altFlat[kv.Key] = kv.Value;
            foreach (KeyValuePair<Stat, float> kv in altInc) s.altInc[kv.Key] = kv.Value;
            s.anyAlt = anyAlt;
            s.rules.AddRange(rules);
            s.credits.AddRange(credits);
            // Both caches are rebuilt on the copy, and indexedRules is set to its row count.
            s.RulesChanged();
            s.Stamp = StatSource.Gem;
            if (extra != null) s.AddAll(extra);
            return s;
        }

        // A conditional stat: a stat held at some level, held by some condition while doing something.
        struct Rule
        {
            public StatSource Group;
            public ItemDrop.ItemData Item;
            public Stat Key;
            public float Value;
            public Form F;
            public Gate[] Gates;
            public Subject[] Overs;
            public Stat Source;
            public AffixSource From;
            public float Each;
            public float Count;
            public float Cooldown;
            public float Cap;
            public bool Conditional => Gates != null && Gates.Length > 0
                || Overs != null && Overs.Length > 0;
            public bool Sourced { get { return From != AffixSource.Flat; } }
            // Fires only if its every gate is up.
            public bool Holds()
            {
                // Null gates always hold; a row with subjects but no gates still counts as
                // conditional.
                if (Gates == null) return true;
                for (int i = 0; i < Gates.Length; i++) if (!Conditions.Active(Gates[i])) return false;
                return true;
            }

            // Whether a read made on a given event may fire: with an event named, only a row gated on
            // that event answers.
            public bool OnEvent(Trigger after)
            {
                if (after == Trigger.None) return true;
                // A row with no gates never answers a named event.
                if (Gates == null) return false;
                for (int i = 0; i < Gates.Length; i++)
                    if (Gates[i].IsEvent && Gates[i].After == after) return true;
                return false;
            }

            // Still inside its own internal cooldown on the event being asked about.
            public bool Cooling(Trigger now) =>
                Cooldown > 0f && now != Trigger.None && !RowCooldowns.Ready(Key, now, Cooldown);
        }

        // The native adds to s alone.
        public float Sum(Stat s) { float x; return v.TryGetValue(s, out x) ? x : 0f; }

        public int Version { get; private set; }

        struct CreditRow
        {
            public Stat Key;
            public Form F;
            public float Value;
            public StatSource Group;
            public ItemDrop.ItemData Item;
        }

        // Whether s has an add, a more, an alt slot or a rule row keyed on it.
        public bool Mentions(Stat s)
        {
            Stat c = Attrs.Canon(s);
            if (v.ContainsKey(c) || more.ContainsKey(c) || altFlat.ContainsKey(c) || altInc.ContainsKey(c)) return true;
            return Keyed(c).Length > 0;
        }

        // Where the value came from, for the per-source breakdown.
        void Credit(Stat s, Form f, float v)
        {
            var row = new CreditRow { Key = s, F = f, Value = v };
            row.Group = Stamp;
            row.Item = StampItem;
            credits.Add(row);
        }

        // Indexed by StatSource.
        public static SourcePart[] NewParts()
        {
            // Eleven slots, one for each StatSource index; More starts at 1 because that part
            // multiplies rather than adds.
            SourcePart[] p = new SourcePart[11];
            for (int i = 0; i < p.Length; i++) p[i].More = 1f;
            return p;
        }

        static void Into(ref SourcePart p, Form f, float value)
        {
            // A more part multiplies in clamped, as in AddMore; every other form adds.
            if (f == Form.More) { p.More *= Mathf.Max(0f, 1f + value); return; }
            if (f == Form.Flat) p.Flat += value;
            else if (f == Form.Inc) p.Inc += value;
            else p.Native += value;
        }

        public void SourceParts(Stat s, Subjects doing, SourcePart[] into) =>
            SourceRows(s, doing, (g, item, f, v) => Into(ref into[(int)g], f, v));

        // Each row contributing to s, with its source, item, form and value.
        public void SourceRows(Stat s, Subjects doing, Action<StatSource, ItemDrop.ItemData, Form, float> each)
        {
            // A slotted read skips the pooled credits.
            if (!doing.OnlySlotted)
                for (int i = 0; i < credits.Count; i++)
                {
                    CreditRow c = credits[i];
                    if (Covers(c.Key, s)) each(c.Group, c.Item, c.F, c.Value);
                }
            Rule[] rows = Covering(s);
            for (int i = 0; i < rows.Length; i++)
            {
                Rule r = rows[i];
                if (!doing.FitsAll(r.Overs) || !doing.Accepts(r.Overs)) continue;
                if (r.Conditional && (!Situational || !r.Holds())) continue;
                // Credits are reported raw, while rule rows are reported with the doubling and
                // steps already applied.
                float v = r.Value * Twice(r);
                if (r.Sourced)
                {
                    // depth is per thread and shared by every sourced read, so a source that reads
                    // another sourced stat nests at most four deep and deeper rows add nothing.
                    if (depth >= 4) continue;
                    depth++;
                    try { v *= Steps(r); }
                    finally { depth--; }
                }
                each(r.Group, r.Item, r.F, v);
            }
        }

        // One mod's display parts: only the rows that match this mod.
        public void SourceParts(Mod m, SourcePart[] into) =>
            SourceRows(m, (g, item, f, v) => Into(ref into[(int)g], f, v));

        public void SourceRows(Mod m, Action<StatSource, ItemDrop.ItemData, Form, float> each)
        {
            // A plain mod is its own credit row.
            if (!m.AnyCond && !m.AnyOver && m.From == AffixSource.Flat)
            {
                for (int i = 0; i < credits.Count; i++)
                {
                    CreditRow c = credits[i];
                    if (c.Key == m.Key && c.F == m.Form) each(c.Group, c.Item, c.F, c.Value);
                }
                return;
            }
            for (int i = 0; i < rules.Count; i++)
            {
                Rule r = rules[i];
                if (r.Key != m.Key || r.F != m.Form) continue;
                if (r.From != m.From || r.Source != m.Source) continue;
                // Each was stored floored at 0.0001, so Per is floored the same way before
                // comparing.
                if (r.Each != Mathf.Max(0.0001f, m.Per) || r.Cooldown != m.Cooldown || r.Cap != m.Cap) continue;
                if (!SameGates(r.Gates, m.Gates) || !SameOvers(r.Overs, m.Overs)) continue;
                each(r.Group, r.Item, r.F, r.Value);
            }
        }

        public bool Situational = true;

        public bool HasConditional { get { for (int i = 0; i < rules.Count; i++) if (rules[i].Conditional) return true; return false; } }
        public bool HasSources { get { for (int i = 0; i < rules.Count; i++) if (rules[i].Sourced) return true; return false; } }

        public float Total(Stat s) => Sum(s) + SumUmbrella(s) + RuleSum(s, Form.Native);

        // A slotted read counts only the rule rows, not the set-wide adds.
        public float Total(Stat s, Subjects doing) =>
            (doing.OnlySlotted ? 0f : Sum(s) + SumUmbrella(s)) + RuleSum(s, Form.Native, doing);
        float RuleSum(Stat s, Form form) => RuleSum(s, form, Subjects.None);

        float RuleSum(Stat s, Form form, Subjects doing)
        {
            float sum = 0f;
            Rule[] rows = Covering(s);
            for (int i = 0; i < rows.Length; i++)
            {
                Rule r = rows[i];
                if (r.F != form) continue;
                // A read made on an event takes only rows gated on that event and skips rows still
                // in their cooldown for it; a read with no event passes every row.
                if (!doing.FitsAll(r.Overs) || !doing.Accepts(r.Overs) || !r.OnEvent(doing.Event) || r.Cooling(doing.Event)) continue;
                if (r.Conditional && (!Situational || !r.Holds())) continue;
                // Plain rows skip the depth guard; only sourced rows can recurse through Steps.
                if (!r.Sourced) { sum += r.Value * Twice(r); continue; }
                if (depth >= 4) continue;
                depth++;
                try { sum += r.Value * Twice(r) * Steps(r); }
                finally { depth--; }
            }

            // A legacy stat's read also sums the rows of the mechanic it aliases, for slot-blind reads only.
            if (doing.Empty && !doing.OnlySlotted) sum += AliasSum(s, form);
            return sum;
        }

        // The sourced rows keyed on s that draw from the given source.
        public float FromSource(Stat s, AffixSource from, Subjects doing)
        {
            float sum = 0f;
            Rule[] rows = Keyed(s);
            for (int i = 0; i < rows.Length; i++)
            {
                Rule r = rows[i];
                if (r.From != from || !r.Sourced) continue;
                if (!doing.FitsAll(r.Overs) || !doing.Accepts(r.Overs)) continue;
                if (r.Conditional && (!Situational || !r.Holds())) continue;
                if (depth >= 4) continue;
                depth++;
                try { sum += r.Value * Steps(r); }
                finally { depth--; }
            }
            return sum;
        }

        // The step count of a sourced rule row, capped, and floored where its source counts whole units.
        float Steps(Rule p)
        {
            // Steps are the source value over Each, where Each is floored at 0.0001 to avoid
            // dividing by zero: a source of 250 with Each 100 gives 2.5 steps, capped by Cap when
            // Cap is above zero, then floored to 2 where the source counts whole units.
            float steps = (p.From == AffixSource.Stat
                ? Get(p.Source)
                : p.From == AffixSource.AdditionalProjectilesFromNode ? p.Count
                : AffixSources.Read(p.From, p.Source, this)) / Mathf.Max(0.0001f, p.Each);
            if (p.Cap > 0f) steps = Mathf.Min(steps, p.Cap);
            return AffixSources.Whole(p.From) ? Mathf.Floor(steps) : steps;
        }

        // The bare native value of the mechanic and its keyed rule rows, scaled by the alias factor.
        float AliasSum(Stat s, Form form)
        {
            LegacyModules.Alias a;
            if (!LegacyModules.Reads(s, out a)) return 0f;
            Form mf = AliasForm(s, a.Mechanic, form);
            float sum = 0f;
            if (a.Bare && mf == Form.Native) sum += Sum(a.Mechanic) * a.K;
            // Without rule rows only the bare native share can count.
            if (rules.Count == 0) return sum;
            Rule[] rows = Keyed(a.Mechanic);
            for (int i = 0; i < rows.Length; i++)
            {
                Rule r = rows[i];
                if (r.F != mf || !a.Matches(r.Overs)) continue;
                if (r.Conditional && (!Situational || !r.Holds())) continue;
                if (!r.Sourced) { sum += r.Value * a.K; continue; }
                if (depth >= 4) continue;
                depth++;
                try { sum += r.Value * Steps(r) * a.K; }
                finally { depth--; }
            }
            return sum;
        }

        static Form AliasForm(Stat legacy, Stat mech, Form form)
        {
            // The legacy stat's native form is mapped to the mechanic: a form equal to the
            // mechanic's native form reads as Native in its rows.
            Form f = form == Form.Native ? Attrs.NativeForm(legacy) : form;
            return f == Attrs.NativeForm(mech) ? Form.Native : f;
        }

        // A row over charged attacks counts twice where charged attacks double their rows.
        static float Twice(Rule r)
        {
            // Any row listing ChargedAttack counts double when ChargedAttacks.DoublesRows is set.
            if (r.Overs == null || Array.IndexOf(r.Overs, Subject.ChargedAttack) < 0) return 1f;
            return ChargedAttacks.DoublesRows ? 2f : 1f;
        }

        public float Alt(Stat s, Form form) => Alt(s, form, Subjects.None);

        // A slotted read skips the set-wide alt adds; the rule rows fold through their own scope.
        public float Alt(Stat s, Form form, Subjects doing)
        {
            // Nothing flat or increased was ever added, so there is nothing to fold; this skips
            // the rule scan.
            if (!anyAlt) return 0f;
            Dictionary<Stat, float> alts = form == Form.Flat ? altFlat : altInc;
            // The set-wide alt of s and of its umbrella are summed; rule rows are then read
            // through RuleSum under the same scope.
            float local = !doing.OnlySlotted && alts.TryGetValue(s, out var a) ? a : 0f;
            Stat? u = Umbrella(s);
            if (u.HasValue && !doing.OnlySlotted && alts.TryGetValue(u.Value, out float a2)) local += a2;
            return local + RuleSum(s, form, doing);
        }

        public float Flat(Stat s) => Flat(s, Subjects.None);

        // The flat side of s: its paired flat stat, itself if it is flat by nature, else its flat alternate.
        public float Flat(Stat s, Subjects doing)
        {
            Stat? pair = Attrs.PairFlat(s);
            if (pair.HasValue) return Get(pair.Value, doing);
            return Attrs.NativeForm(s) == Form.Flat ? Get(s, doing) : Alt(s, Form.Flat, doing);
        }

        public float Apply(Stat s, float baseValue) => Apply(s, baseValue, Subjects.None);

        // A base value with the flat adds, the increase and the more of s applied.
        public float Apply(Stat s, float baseValue, Subjects doing)
        {
            Stat key = Attrs.Canon(s);
            Stat? pair = Attrs.PairFlat(s);
            float flat, inc;
            if (pair.HasValue)
            {
                flat = Total(pair.Value, doing);
                inc = Total(key, doing);
            }
            else if (Attrs.NativeForm(key) == Form.Flat)
            {
                flat = Total(key, doing);
                inc = Alt(key, Form.Inc, doing);
            }
            else
            {
                flat = Alt(key, Form.Flat, doing);
                inc = Total(key, doing);
            }
            // Increase and more clamp at zero, so the result never turns negative unless baseValue
            // plus flat is: base 10, flat 5, inc 0.5, more 1.2 gives 15 * 1.5 * 1.2 = 27.
            return (baseValue + flat) * Mathf.Max(0f, 1f + inc) * MulOf(key, doing);
        }

        public float Get(Stat s) => Get(s, Subjects.None);

        /// <summary>What <c>s</c> reads under <c>doing</c>: its total, the alternates, then the more.</summary>
        public float Get(Stat s, Subjects doing)
        {
            float sum = Total(s, doing);
            // The more share is read before the alternates are folded in, and then scales the
            // whole sum, alternates included.
            float more = MoreShare(s, doing);              // the more share multiplies ALL adds
            if (anyAlt)
            {
                if (Attrs.NativeForm(s) == Form.Flat)
                {
                    float inc = Alt(s, Form.Inc, doing);
                    if (inc != 0f) sum *= Mathf.Max(0f, 1f + inc);
                }
                else if (Attrs.Unit(s) != Unit.None)
                {
                    float flat = Alt(s, Form.Flat, doing);
                    // A flat alternate on a unit stat is scaled by one plus the sum: sum 0.2 with
                    // flat 0.1 gives 0.2 + 0.1 * 1.2 = 0.32.
                    if (flat != 0f) sum += flat * (1f + sum);
                }
            }
            // A zero more returns the sum as it is, and stats in MoreDamage.Hand never take the
            // more here.
            if (more == 0f || MoreDamage.Hand.Contains(s)) return sum;
            float total = Mathf.Max(0f, 1f + more);
            // Lowering and base-scaling stats take the more on one plus the sum; every other stat
            // keeps the plain multiply.
            return StatText.Lowers(s) || StatText.ScalesBase(s)
                ? (1f + sum) * total - 1f
                : sum * total;
        }

        public bool Has(Stat s)
        {
            // Positive only: a stat that reads zero or below counts as absent.
            return Get(s) > 0f;
        }

        public void Add(Stat s, float f)
        {
            // The conversion runs first, so s and f may name another stat and value by the time
            // they are stored and credited.
            LegacyEvasion.Convert(ref s, ref f);
            // A skill cooldown stat goes through AddAll instead, so SkillCooldown.Live can reshape
            // it before it is stored.
            if (SkillCooldown.Is(s)) { AddAll(new[] { new Mod(s, f, false) }); return; }
            v[s] = Sum(s) + f;
            Version++;
            Credit(s, Form.Native, f);
        }

        static bool SameGates(Gate[] a, Gate[] b)
        {
            if (a == b) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i].When != b[i].When || a[i].Threshold != b[i].Threshold
                    || a[i].After != b[i].After || a[i].Over != b[i].Over) return false;
            return true;
        }

        static bool SameOvers(Subject[] a, Subject[] b)
        {
            if (a == b) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        public void AddMore(Stat s, float f)
        {
            float cur;
            // Mores compound: a held 0.5 and a new 0.2 give (1.5 * 1.2) - 1 = 0.8. A factor under
            // -1 clamps to 0, so the layer reads -1 and stays there.
            more[s] = (1f + (more.TryGetValue(s, out cur) ? cur : 0f)) * Mathf.Max(0f, 1f + f) - 1f;
            Version++;
            Credit(s, Form.More, f);
        }

        public float MoreShare(Stat s) => MoreShare(s, Subjects.None);

        public float MoreShare(Stat s, Subjects doing)
        {
            float b;
            float local = !doing.OnlySlotted && more.TryGetValue(s, out b) ? b : 0f;
            Stat? u = Umbrella(s);
            if (u.HasValue && !doing.OnlySlotted && more.TryGetValue(u.Value, out float b2))
                local = (1f + local) * Mathf.Max(0f, 1f + b2) - 1f;
            if (rules.Count == 0) return local;
            float result = 1f + local;
            bool gated = false;
            Rule[] rows = Covering(s);
            for (int i = 0; i < rows.Length; i++)
            {
                Rule r = rows[i];
                if (r.F != Form.More) continue;
                if (!doing.FitsAll(r.Overs) || !doing.Accepts(r.Overs) || r.Cooling(doing.Event)) continue;
                if (r.Conditional && (!Situational || !r.Holds())) continue;
                if (!r.Sourced) { result *= Mathf.Max(0f, 1f + r.Value * Twice(r)); gated = true; continue; }
                if (depth >= 4) continue;
                depth++;
                try
                {
                    result *= MorePer(r.Value * Twice(r), Steps(r));
                    gated = true;
                }
                finally { depth--; }
            }
            if (doing.Empty && !doing.OnlySlotted && LegacyModules.Reads(s, out LegacyModules.Alias a))
            {
                Rule[] keyed = Keyed(a.Mechanic);
                for (int i = 0; i < keyed.Length; i++)
                {
                    Rule m = keyed[i];
                    if (m.F != Form.More || !a.Matches(m.Overs)) continue;
                    if (m.Conditional && (!Situational || !m.Holds())) continue;
                    // Alias rows are read without the depth guard and without Twice, unlike the
                    // covering rows above.
                    result *= m.Sourced ? MorePer(m.Value, Steps(m)) : Mathf.Max(0f, 1f + m.Value);
                    gated = true;
                }
            }
            // With no rule row applied the plain layer share is returned as it is; once any row
            // applies, the product of every factor minus one is returned.
            return gated ? result - 1f : local;
        }

        // The multiplier of a sourced more row over its step count.
        public static float MorePer(float v, float steps) => steps > 0f ? Mathf.Max(0f, 1f + v * steps) : 1f;

        // The read multiplier for s under doing: 1 for a stat no more scales.
        public float MulOf(Stat s) => MulOf(s, Subjects.None);

        public float MulOf(Stat s, Subjects doing)
        {
            float m = MoreShare(s, doing);
            return m == 0f ? 1f : Mathf.Max(0f, 1f + m);
        }

        // Conditional, sourced and subject-bound mods become rule rows; the rest land in the more,
        // alt or native layers.
        public void AddAll(IEnumerable<Mod> mods)
        {
            Version++;
            foreach (Mod m in mods)
            {
                Mod inert = SkillCooldown.Live(m);
                var canon = Attrs.Normalize(inert.Key, inert.Form);
                Stat key = canon.Item1;
                Form fr = canon.Item2;
                float mv = Attrs.LegacyValue(inert.Key, inert.Value);
                if (fr == Form.Flat || fr == Form.Inc) anyAlt = true;
                // Anything with a gate, a subject or a non-flat source becomes a rule row,
                // whatever its form; only unbound mods reach the layered dictionaries.
                if (inert.AnyCond || inert.From != AffixSource.Flat || inert.AnyOver)
                {
                    rules.Add(new Rule
                    {
                        Group = Stamp, Item = StampItem, Key = key, Value = mv, F = fr, Gates = inert.Gates, Overs = inert.Overs,
                        Source = inert.Source,
                        From = inert.From,
                        Each = Mathf.Max(0.0001f, inert.Per),
                        Count = inert.Count,
                        Cooldown = inert.Cooldown,
                        Cap = inert.Cap
                    });
                    // Any added row drops both index caches; Fresh also catches changes by
                    // comparing against the row count.
                    RulesChanged();
                }
                else if (fr == Form.More) AddMore(key, mv);
                else if (fr == Form.Flat)
                {
                    float cur0;
                    altFlat[key] = (altFlat.TryGetValue(key, out cur0) ? cur0 : 0f) + mv;
                    Credit(key, Form.Flat, mv);
                }
                else if (fr == Form.Inc)
                {
                    float cur1;
                    altInc[key] = (altInc.TryGetValue(key, out cur1) ? cur1 : 0f) + mv;
                    Credit(key, Form.Inc, mv);
                }
                else Add(key, mv);
            }
        }

        public bool HasSource(AffixSource from)
        {
            for (int i = 0; i < rules.Count; i++) if (rules[i].From == from) return true;
            return false;
        }

        // Whether a positive gated row on this stat answers a read after the event.
        public bool HasEventRow(Stat stat, Trigger after)
        {
            Stat want = Attrs.Canon(stat);
            foreach (var r in Covering(want))
                if (r.Value > 0f && r.Gates != null && r.OnEvent(after)) return true;
            // Canon may differ from the asked stat, so rows keyed on either name are checked.
            if (want != stat)
                foreach (var r in Covering(stat))
                    if (r.Value > 0f && r.Gates != null && r.OnEvent(after)) return true;
            return false;
        }

        // Starts the internal cooldown on every row with one that this event just earned.
        public void Spend(Stat stat, Trigger t)
        {
            if (t == Trigger.None) return;
            foreach (var r in Covering(Attrs.Canon(stat)))
                if (r.Cooldown > 0f && r.Value != 0f && r.OnEvent(t) && !r.Cooling(t) && r.Holds())
                    RowCooldowns.Start(r.Key, t);
        }

        // Whether any row gated on the next attack after this event is ready; starts the cooldown
        // of those that have one.
        public bool SpendArming(Trigger t)
        {
            Fresh();
            bool any = false;
            foreach (Rule r in rules)
            {
                if (r.Gates == null || r.Value == 0f) continue;
                bool gated = false;
                for (int i = 0; i < r.Gates.Length; i++)
                    if (r.Gates[i].When == Condition.NextAttackAfter && r.Gates[i].After == t) gated = true;
                if (!gated) continue;
                // A row with no cooldown arms every time and starts no timer.
                if (r.Cooldown <= 0f) { any = true; continue; }
                // Ready and Start are keyed by stat and trigger, so rows on the same stat share
                // one timer.
                if (RowCooldowns.Ready(r.Key, t, r.Cooldown)) { RowCooldowns.Start(r.Key, t); any = true; }
            }
            return any;
        }

        // Whether any row here reads the next attack after the named event.
        public bool Arms(Trigger t)
        {
            foreach (Rule r in rules)
            {
                if (r.Gates == null) continue;
                for (int i = 0; i < r.Gates.Length; i++)
                    if (r.Gates[i].When == Condition.NextAttackAfter && r.Gates[i].After == t) return true;
            }
            return false;
        }

        // Whether a row keyed on this stat carries this subject.
        public bool HasSlot(Stat stat, Subject subject)
        {
            Stat key = Attrs.Canon(stat);
            for (int i = 0; i < rules.Count; i++)
                if (rules[i].Key == key && rules[i].Overs != null && Array.IndexOf(rules[i].Overs, subject) >= 0) return true;
            return false;
        }

        // Whether any rule row reads the named condition.
        public bool HasRule(Condition c)
        {
            for (int i = 0; i < rules.Count; i++)
            {
                var g = rules[i].Gates;
                if (g != null) for (int k = 0; k < g.Length; k++) if (g[k].When == c) return true;
            }
            return false;
        }
    }
}
