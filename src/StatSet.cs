/*
 * Accumulates one character's stat bonuses and answers reads of them. Plain native, More, Flat and
 * Inc additions land in per-stat dictionaries. Any gated, subject-scoped or computed mod becomes a
 * Rule in a list. Total, Alt, MoreShare and Get combine the buckets, the umbrella's buckets and
 * the applying rules, and Apply folds them into a base value. Two rule indexes rebuild lazily
 * whenever the rule count moves, Version rises on every mutation, and every addition is recorded
 * with the current Stamp and StampItem so SourceRows and LineRows can split a read by source.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

/// <summary>One character's stats: a sum of buckets per Stat, plus rules that gate what they carry.</summary>
public partial class StatSet
{
    /// <summary>
    /// Computed rules read their source through Steps, which can call Get and re-enter the rule
    /// walks. Each computed row raises depth first and is skipped once depth reaches this limit, so
    /// a source that reads back into itself stops after four nested levels.
    /// </summary>
    private const int MaxNesting = 4;

    /// Rule indexes: `covering` is by queried stat (every rule whose key covers it — an umbrella
    /// row binds once instead of once per child read); `keyed` is by row key (Alias + Live). Both
    /// rebuild when the rule count changes, and Clear drops both with the rules.
    private readonly Dictionary<Stat, Rule[]> covering = new Dictionary<Stat, Rule[]>();
    /// <summary>
    /// Both indexes also cache misses as NoRules, so repeated reads of a stat with no rules never
    /// rescan the list.
    /// </summary>
    private readonly Dictionary<Stat, Rule[]> keyed = new Dictionary<Stat, Rule[]>();
    /// Whether conditional rules count when their gates hold (the default) or never — a set
    /// read without the situation sees only what holds unconditionally.
    public bool Situational = true;
    /// <summary>
    /// Set by AddAll for any Flat or Inc mod, rule rows included, and reset only by Clear; Alt uses
    /// it to skip the alternate buckets entirely.
    /// </summary>
    private bool anyAlt;
    /// <summary>
    /// Rule count at the last index rebuild; a mismatch with rules.Count is the only signal that
    /// covering and keyed are stale.
    /// </summary>
    private int indexedRules;
    /// <summary>
    /// Static, so shared by every StatSet on a thread, and ThreadStatic, so each thread counts its
    /// own; every increment pairs with a decrement in a finally block, so an exception in Steps
    /// does not leave the budget spent.
    /// </summary>
    [ThreadStatic]
    private static int depth;
    /// <summary>
    /// Read by Credit and AddAll at the moment of each addition, so it must be set before the mods
    /// it should label are added; Clear resets it to Other.
    /// </summary>
    public StatSource Stamp;
    public ItemDrop.ItemData StampItem;

    /// <summary>
    /// Native-form bucket per stat, the plain running sum that Sum reads; Flat and Inc additions
    /// never land here.
    /// </summary>
    private readonly Dictionary<Stat, float> v = new Dictionary<Stat, float>();
    /// <summary>
    /// Compounded More per stat, stored as the product of its (1 + f) factors minus one.
    /// </summary>
    private readonly Dictionary<Stat, float> more = new Dictionary<Stat, float>();
    /// <summary>
    /// Alternate Flat share per stat, summed plainly and read by Alt; altInc below works the same
    /// for Inc.
    /// </summary>
    private readonly Dictionary<Stat, float> altFlat = new Dictionary<Stat, float>();
    private readonly Dictionary<Stat, float> altInc = new Dictionary<Stat, float>();
    /// <summary>
    /// Gated, subject-scoped and computed rows in the order added; AddAll appends and Clear
    /// empties, and nothing edits a row in place.
    /// </summary>
    private readonly List<Rule> rules = new List<Rule>();
    /// <summary>
    /// One row per bucket addition with its form, value and stamp, so attribution survives the
    /// buckets being summed; rules carry their own Group and Item instead.
    /// </summary>
    private readonly List<CreditRow> credits = new List<CreditRow>();
    /// <summary>
    /// Shared empty result for index lookups with no match, so a miss allocates nothing.
    /// </summary>
    private static readonly Rule[] NoRules = new Rule[0];

    /// The umbrella stat whose buckets and rules also apply to `s`.
    private static Stat? Umbrella(Stat s) => s switch
    {
        Stat.AttackSpeedPct or Stat.CastSpeedPct => Stat.SkillSpeedPct,
        Stat.MoveSpeedPct or Stat.SwimSpeedPct or Stat.DodgeSpeedPct => Stat.SkillSpeedPct,
        Stat.ArmorPct or Stat.EvasionRatingPct or Stat.ShieldPct
            => Stat.DefencesPct,
        _ => null,
    };

    /// <summary>
    /// A row keyed on `key` applies to a read of `s` when it is the same stat or `s`'s umbrella. A
    /// DefencesPct row covers an ArmorPct read, but an ArmorPct row does not cover a DefencesPct
    /// read.
    /// </summary>
    private static bool Covers(Stat key, Stat s) => key == s || Umbrella(s) == key;

    /// <summary>
    /// Adds the umbrella's native bucket to a child read; a stat without an umbrella adds 0, so an
    /// umbrella read sees only its own bucket.
    /// </summary>
    private float SumUmbrella(Stat s)
        => Umbrella(s) is { } u ? Sum(u) : 0f;

    /// <summary>
    /// Raw native bucket only, with no umbrella and no rules; a stat never added reads 0.
    /// </summary>
    public float Sum(Stat s) => v.TryGetValue(s, out var x) ? x : 0f;

    /// Every rule whose key covers `s`, computed once per queried stat over the rules known
    /// so far — covering owns the umbrella fan-out so it binds once, not once per child.
    private Rule[] Covering(Stat s)
    {
        // Must run before the cache lookup, or an array built before the last rule was appended
        // would be returned without it.
        Fresh();
        if (covering.TryGetValue(s, out var hit)) return hit;

        // The list is allocated only on the first match, so an uncovered stat costs no list.
        List<Rule> found = null;
        foreach (var r in rules)
            if (Covers(r.Key, s)) (found ??= new List<Rule>()).Add(r);

        var list = found == null ? NoRules : found.ToArray();
        covering[s] = list;
        return list;
    }

    /// The rules keyed by `s` itself — Alias's mechanic side and Live, built once per key.
    private Rule[] Keyed(Stat s)
    {
        Fresh();
        if (keyed.TryGetValue(s, out var hit)) return hit;

        List<Rule> found = null;
        // Exact key equality only: an umbrella row is not returned for a child stat here, unlike
        // Covering.
        foreach (var r in rules)
            if (r.Key == s) (found ??= new List<Rule>()).Add(r);

        var list = found == null ? NoRules : found.ToArray();
        keyed[s] = list;
        return list;
    }

    /// A single Add appends and nothing else edits rules in place, so the indexes
    /// rebuild when the count moves. This is the one place either index is written.
    private void RulesChanged()
    {
        covering.Clear();
        keyed.Clear();
        // Recording the count here makes Fresh a no-op until the next append or Clear.
        indexedRules = rules.Count;
    }

    private void Fresh()
    {
        if (indexedRules != rules.Count) RulesChanged();
    }

    /// Whether any rule is gated at all — lets a consumer skip its gate walk outright when
    /// the character carries no gated rule (the common case).
    public bool HasConditional
    {
        get
        {
            // Scans on every call, uncached; Conditional also counts subject-scoped rows, so a
            // rule with subjects and no gates makes this true.
            foreach (var r in rules)
                if (r.Conditional) return true;
            return false;
        }
    }

    /// Whether a read could be non-zero beyond the plain buckets: some row on `s` (its raw key
    /// or the mechanic a legacy alias reads) is gated, computed, on a cooldown, or names the
    /// charged attack or a gem chip.
    public bool Live(Stat s)
    {
        // With no rules nothing beyond the buckets can apply, and returning early skips touching
        // the index.
        if (rules.Count == 0) return false;
        foreach (var r in Covering(s))
            if (LiveRow(r)) return true;
        // A legacy stat also checks the rules keyed on its mechanic, since AliasSum adds those
        // rows to a legacy read.
        if (LegacyModules.Reads(s, out var a))
            foreach (var r in Keyed(a.Mechanic))
                if (LiveRow(r)) return true;
        return false;
    }

    /// <summary>
    /// A row is live with at least one gate, a computed source, a cooldown, or the charged attack
    /// or a gem chip among its subjects; &amp;&amp; binds before ||, so each clause stands alone.
    /// </summary>
    private static bool LiveRow(Rule r)
        => r.Gates != null && r.Gates.Length > 0
           || r.Sourced
           || r.Cooldown > 0f
           || r.Overs != null && (Array.IndexOf(r.Overs, Subject.ChargedAttack) >= 0 || OwnOfGem(r.Overs));
    private static bool OwnOfGem(Subject[] o) { foreach (var s in o) if (Gems.GemScope.IsChip(s)) return true; return false; }

    /// Whether any rule carries a computed source.
    public bool HasSources
    {
        get
        {
            foreach (var r in rules)
                if (r.Sourced) return true;
            return false;
        }
    }

    /// <summary>
    /// Native form only: raw bucket, umbrella bucket, then native-form rules and any alias share.
    /// An ArmorPct bucket of 0.2 and a DefencesPct bucket of 0.1 read 0.3 before rules.
    /// </summary>
    public float Total(Stat s) => Sum(s) + SumUmbrella(s) + RuleSum(s, Form.Native);

    /// Total over the whole set AND the rows that fit `doing` (a projectile row on a shot).
    public float Total(Stat s, Subjects doing)
        => (doing.OnlySlotted ? 0f : Sum(s) + SumUmbrella(s)) + RuleSum(s, Form.Native, doing);

    private float RuleSum(Stat s, Form form) => RuleSum(s, form, Subjects.None);
    /// <summary>
    /// Rows of the asked form count only when they fit and accept `doing`, fire on its event, are
    /// not cooling, and either are unconditional or hold while Situational; a plain row adds Value
    /// through Twice.
    /// </summary>
    private float RuleSum(Stat s, Form form, Subjects doing)
    {
        float sum = 0f;
        foreach (var r in Covering(s))
            if (r.F == form && doing.FitsAll(r.Overs) && doing.Accepts(r.Overs) && r.OnEvent(doing.Event)
                && !r.Cooling(doing.Event)
                && (!r.Conditional || Situational && r.Holds()))
                if (!r.Sourced)
                    sum += r.Value * Twice(r);
                else if (depth < MaxNesting)
                {
                    // Steps may re-enter this walk, so depth rises first; a computed row found at
                    // the limit adds nothing instead of recursing.
                    depth++;
                    try { sum += r.Value * Twice(r) * Steps(r); }
                    finally { depth--; }
                }

        // The alias share joins only a read with no subjects that is not slotted-only, so
        // subject-scoped and slotted reads leave the mechanic's rows out.
        if (doing.Empty && !doing.OnlySlotted)
            sum += AliasSum(s, form);
        return sum;
    }

    /// All computed rules on `s` from one source that apply in `doing` — situational like Total.
    public float FromSource(Stat s, AffixSource from, Subjects doing)
    {
        float sum = 0f;
        // Exact-key lookup, so umbrella rows are excluded, and no event, cooldown or Twice check
        // applies; only Sourced rows from `from` add, each as Value times Steps.
        foreach (var r in Keyed(s))
            if (r.From == from && r.Sourced && doing.FitsAll(r.Overs) && doing.Accepts(r.Overs)
                && (!r.Conditional || Situational && r.Holds()) && depth < MaxNesting)
            {
                depth++;
                try { sum += r.Value * Steps(r); }
                finally { depth--; }
            }
        return sum;
    }

    /// A legacy key read through its mechanic (Alias): the mechanic's own buckets and its
    /// row rules, at a scale, in the form the legacy name means.
    private float AliasSum(Stat s, Form form)
    {
        // A stat that LegacyModules does not read through a mechanic has no alias share.
        if (!LegacyModules.Reads(s, out var a)) return 0f;
        var f = AliasForm(s, a.Mechanic, form); // what survives of the ask on the mechanic's own path
        float sum = 0f;
        // The mechanic's raw bucket counts only for a Bare alias whose ask resolves to Native,
        // scaled by K: a mechanic bucket of 10 with K 0.5 adds 5.
        if (a.Bare && f == Form.Native) sum += Sum(a.Mechanic) * a.K;
        if (rules.Count == 0) return sum;
        // Rows keyed exactly on the mechanic, filtered by the alias's Matches on subjects rather
        // than the caller's Subjects, with no event or cooldown check.
        foreach (var r in Keyed(a.Mechanic))
            if (r.F == f && a.Matches(r.Overs)
                && (!r.Conditional || Situational && r.Holds()))
                if (!r.Sourced)
                    sum += r.Value * a.K;
                else if (depth < MaxNesting)
                {
                    depth++;
                    try { sum += r.Value * Steps(r) * a.K; }
                    finally { depth--; }
                }
        return sum;
    }

    /// The form an ask takes on the mechanic's own path: Native when it matches the
    /// mechanic's native form, otherwise the asked (or legacy native) form.
    private static Form AliasForm(Stat legacy, Stat mech, Form form)
    {
        // Asking a legacy stat with native form Inc for Native, when the mechanic's native form is
        // Flat, yields Inc and reads the mechanic's Inc rows; when both native forms agree the ask
        // becomes Native.
        var have = form == Form.Native ? Attrs.NativeForm(legacy) : form;
        return have == Attrs.NativeForm(mech) ? Form.Native : have;
    }

    /// A row naming the charged attack counts twice while charged attacks double rows.
    private static float Twice(Rule r)
        => r.Overs != null && Array.IndexOf(r.Overs, Subject.ChargedAttack) >= 0
           && ChargedAttacks.DoublesRows ? 2f : 1f;

    /// How many steps of a computed rule's source stand: the source read over Per,
    /// capped, and floored where the source counts in whole steps.
    private float Steps(Rule p)
    {
        // Stat/increases-of/fan-out are still this set's OWN rows with their own walks;
        // every other source is read through AffixSources.
        float read = p.From == AffixSource.Stat ? Get(p.Source)
            : p.From == AffixSource.IncreasesOf
                ? Get(p.Source, p.Overs is { Length: > 0 } o ? Subjects.Of(o) : Subjects.None)
            : p.From == AffixSource.AdditionalProjectilesFromNode ? p.Count
            : AffixSources.Read(p.From, p.Source, this);
        float per = Mathf.Max(0.0001f, p.Each); // never divide by zero
        // A source reading 25 with Each 10 gives 2.5 steps; a Cap of 2 lowers that to 2, and a
        // whole-step source floors 2.5 to 2 even without a cap. A Cap of zero or below means
        // uncapped.
        float steps = read / per;
        if (p.Cap > 0f) steps = Mathf.Min(steps, p.Cap);
        return AffixSources.Whole(p.From) ? Mathf.Floor(steps) : steps;
    }

    /// Repeated Alts sum (flat 2 + flat 3 = 5), so a resolve can publish several rows per stat.
    public float Alt(Stat s, Form form) => Alt(s, form, Subjects.None);
    /// <summary>
    /// Any form other than Flat selects the Inc dictionary. A slotted-only read skips both buckets
    /// and returns only the rule share.
    /// </summary>
    public float Alt(Stat s, Form form, Subjects doing)
    {
        // The vast majority of reads carry no Flat/Inc row at all.
        if (!anyAlt) return 0f;
        var dict = form == Form.Flat ? altFlat : altInc;
        // doing.OnlySlotted reads only the rules, never the buckets.
        float sum = !doing.OnlySlotted && dict.TryGetValue(s, out var v) ? v : 0f;
        // The umbrella's same-form bucket joins a child read, as SumUmbrella does for the native
        // form.
        if (Umbrella(s) is { } u && !doing.OnlySlotted && dict.TryGetValue(u, out var uv)) sum += uv;
        return sum + RuleSum(s, form, doing);
    }

    public float Flat(Stat s) => Flat(s, Subjects.None);
    /// <summary>
    /// A legacy name with a flat twin reads that twin's full Get, a natively flat stat reads its
    /// own full Get, and any other stat reads only its alternate Flat share.
    /// </summary>
    public float Flat(Stat s, Subjects doing)
    {
        // Legacy-only read names: the flat side is the stat that owns the number.
        if (Attrs.PairFlat(s) is { } pair) return Get(pair, doing);
        return Attrs.NativeForm(s) == Form.Flat ? Get(s, doing) : Alt(s, Form.Flat, doing);
    }

    /// Applies flat, increased and more to a base value, reading `s` through its canonical stat.
    public float Apply(Stat s, float baseValue) => Apply(s, baseValue, Subjects.None);
    /// <summary>
    /// Computes (base + flat) × max(0, 1 + inc) × More, with the stats supplying flat and inc
    /// chosen by form. Base 100, flat 20, inc 0.5 and More 0.1 give 120 × 1.5 × 1.1 = 198.
    /// </summary>
    public float Apply(Stat s, float baseValue, Subjects doing)
    {
        var canon = Attrs.Canon(s);
        float flat, inc;
        if (Attrs.PairFlat(s) is { } pair) { flat = Total(pair, doing); inc = Total(canon, doing); }
        else if (Attrs.NativeForm(canon) == Form.Flat) { flat = Total(canon, doing); inc = Alt(canon, Form.Inc, doing); }
        else { flat = Alt(canon, Form.Flat, doing); inc = Total(canon, doing); }
        // The increased factor is floored at zero, so a total below −100% zeroes the value instead
        // of flipping its sign.
        return (baseValue + flat) * Mathf.Max(0f, 1f + inc) * MulOf(canon, doing);
    }

    /// Total with every form: the native total, the alternate Flat/Inc buckets, then the
    /// More multiplier. Stats that lower or scale a base compound over that base.
    public float Get(Stat s) => Get(s, Subjects.None);
    public float Get(Stat s, Subjects doing)
    {
        // Starts from the native total and the More share, folds in the alternate bucket that
        // differs from the native form, then applies More.
        float raw = Total(s, doing), mo = MoreShare(s, doing);
        if (anyAlt)
            if (Attrs.NativeForm(s) == Form.Flat)
            {
                var inc = Alt(s, Form.Inc, doing);
                // A flat stat with native total 10 and Inc 0.3 reads 10 × 1.3 = 13.
                if (inc != 0f) raw *= Mathf.Max(0f, 1f + inc);
            }
            else if (Attrs.Unit(s) != AttrUnit.Quantity)
            {
                var flat = Alt(s, Form.Flat, doing);
                // The alternate flat scales with the stat's own total: 0.1 over a total of 0.5
                // gives 0.5 + 0.1 × 1.5 = 0.65. Stats with unit Number take no alternate Flat
                // here.
                if (flat != 0f) raw += flat * (1f + raw);
            }
        // A zero More share, or a stat in MoreDamage.Hand, returns the total with no More factor.
        if (mo == 0f || MoreDamage.Hand.Contains(s)) return raw;
        float mult = Mathf.Max(0f, 1f + mo); // floored — past -100% a mult <0 flips every hit healing
        if (StatText.Lowers(s) || StatText.ScalesBase(s))
            return (1f + raw) * mult - 1f; // raises the BASE then scales it
        return raw * mult;
    }

    /// Used as a mod check — "does this character carry anything on this stat".
    public bool Has(Stat s) => Get(s) > 0f;

    /// <summary>
    /// LegacyEvasion.Convert may rewrite both stat and value first. Skill cooldown and leech stats
    /// go through AddAll to take its normalizing path, and AddAll sends plain native mods back
    /// here.
    /// </summary>
    public void Add(Stat s, float f)
    {
        LegacyEvasion.Convert(ref s, ref f);
        if (SkillCooldown.Is(s)) { AddAll(new[] { new Mod(s, f) }); return; }
        if (Leech.IsOld(s) || s == Stat.ResourceLeechPct) { AddAll(new[] { new Mod(s, f) }); return; }
        v[s] = Sum(s) + f;
        Version++;
        Credit(s, Form.Native, f);
    }

    /// Records a bucket addition under the current stamp, for per-source attribution.
    private void Credit(Stat s, Form f, float value)
    {
        // The stamp is copied at this moment, so changing Stamp later does not relabel earlier
        // rows.
        credits.Add(new CreditRow { Key = s, F = f, Value = value, Group = Stamp, Item = StampItem });
    }

    /// One part per source, each starting with a neutral More factor.
    public static SourcePart[] NewParts()
    {
        // Slots are indexed by a StatSource cast to int; More starts at 1 because it multiplies,
        // while the additive fields keep the struct default of zero.
        var parts = new SourcePart[11];
        for (int i = 0; i < parts.Length; i++) parts[i].More = 1f;
        return parts;
    }

    /// <summary>
    /// More multiplies its factor floored at zero, Flat and Inc add to their own fields, any other
    /// form adds to Native. More rows of 0.2 and 0.5 leave More at 1.2 × 1.5 = 1.8.
    /// </summary>
    private static void Into(ref SourcePart p, Form f, float value)
    {
        if (f == Form.More) { p.More *= Mathf.Max(0f, 1f + value); return; }
        if (f == Form.Flat) { p.Flat += value; return; }
        if (f == Form.Inc) { p.Inc += value; return; }
        p.Native += value;
    }

    /// Splits what `s` reads in `doing` into its sources.
    public void SourceParts(Stat s, Subjects doing, SourcePart[] into)
    {
        // Each row lands at its source's numeric value, so `into` must be long enough for every
        // StatSource that appears.
        SourceRows(s, doing, (g, item, f, value) => Into(ref into[(int)g], f, value));
    }

    /// Every bucket credit and applying rule on `s`, with its source, item, form and value.
    public void SourceRows(Stat s, Subjects doing, Action<StatSource, ItemDrop.ItemData, Form, float> each)
    {
        // Credits are skipped for a slotted-only read, as the totals skip the buckets, and matched
        // through Covers so umbrella additions show under a child read.
        if (!doing.OnlySlotted)
            foreach (var c in credits)
                if (Covers(c.Key, s)) each(c.Group, c.Item, c.F, c.Value);

        // Unlike RuleSum, this walk applies no event or cooldown check and reports rows of every
        // form, each tagged with its form.
        foreach (var r in Covering(s))
            if (doing.FitsAll(r.Overs) && doing.Accepts(r.Overs)
                && (!r.Conditional || Situational && r.Holds()))
            {
                float value = r.Value * Twice(r);
                if (r.Sourced)
                {
                    // At the nesting limit a computed row is left out of the report, as it is left
                    // out of the totals.
                    if (depth >= MaxNesting) continue;
                    depth++;
                    try { value *= Steps(r); }
                    finally { depth--; }
                }
                each(r.Group, r.Item, r.F, value);
            }
    }

    /// Splits one mod line into its sources.
    public void SourceParts(Mod m, SourcePart[] into)
    {
        SourceRows(m, (g, item, f, value) => Into(ref into[(int)g], f, value));
    }

    /// The stored rows equal to one mod line: bucket credits for a plain mod, rules otherwise.
    public void SourceRows(Mod m, Action<StatSource, ItemDrop.ItemData, Form, float> each)
    {
        // A mod with no gates, no subjects and no computed source was stored as bucket credits, so
        // every credit with the same key and form is reported, not only this mod's own.
        if (!m.AnyCond && !m.AnyOver && m.From == AffixSource.None)
        {
            foreach (var c in credits)
                if (c.Key == m.Key && c.F == m.Form) each(c.Group, c.Item, c.F, c.Value);
            return;
        }

        // Any other mod became a rule, matched on every stored field but value; Per is floored as
        // AddAll floors it so Each compares equal, and gates and subjects must match in order.
        foreach (var r in rules)
            if (r.Key == m.Key && r.F == m.Form && r.From == m.From && r.Source == m.Source
                && r.Each == Mathf.Max(0.0001f, m.Per) && r.Cooldown == m.Cooldown && r.Cap == m.Cap
                && SameGates(r.Gates, m.Gates) && SameOvers(r.Overs, m.Overs))
                each(r.Group, r.Item, r.F, r.Value);
    }

    /// The rows on `s` behind one displayed line: same subjects and gates in any order,
    /// More rows or the others. A sourced More row reports its stacked factor minus one.
    public void LineRows(Stat s, Subject[] overs, Gate[] gates, bool more, Action<StatSource, ItemDrop.ItemData, Form, float> each)
    {
        // Bucket credits carry no subjects or gates, so they belong only to a line with neither.
        if ((overs == null || overs.Length == 0) && (gates == null || gates.Length == 0))
            foreach (var c in credits)
                if (Covers(c.Key, s) && (c.F == Form.More) == more) each(c.Group, c.Item, c.F, c.Value);

        // A rule matches the line by More versus not, and by subject and gate sets compared
        // without regard to order.
        foreach (var r in Covering(s))
            if ((r.F == Form.More) == more && SameChipSet(r.Overs, overs) && SameGateSet(r.Gates, gates))
            {
                float value = r.Value * Twice(r);
                if (r.Sourced)
                {
                    if (depth >= MaxNesting) continue;
                    depth++;
                    // A More row of 0.1 over 3 steps reports 1.3 − 1 = 0.3; a Flat row of 2 over 3
                    // steps reports 6.
                    try { value = r.F == Form.More ? MorePer(value, Steps(r)) - 1f : value * Steps(r); }
                    finally { depth--; }
                }
                each(r.Group, r.Item, r.F, value);
            }
    }

    /// <summary>
    /// Membership both ways: null equals empty and duplicates are ignored, so [A, A] matches [A].
    /// </summary>
    private static bool SameChipSet(Subject[] a, Subject[] b)
    {
        int na = a != null ? a.Length : 0;
        int nb = b != null ? b.Length : 0;
        if (na == 0 || nb == 0) return na == nb;
        foreach (var s in a) if (Array.IndexOf(b, s) < 0) return false;
        foreach (var s in b) if (Array.IndexOf(a, s) < 0) return false;
        return true;
    }

    /// <summary>
    /// The same set comparison for gates, matching every gate field; order and duplicates do not
    /// matter.
    /// </summary>
    private static bool SameGateSet(Gate[] a, Gate[] b)
    {
        bool In(Gate g, Gate[] all)
        {
            foreach (var x in all)
                if (x.When == g.When && x.Threshold == g.Threshold && x.After == g.After && x.Over == g.Over && x.Not == g.Not) return true;
            return false;
        }

        int na = a != null ? a.Length : 0;
        int nb = b != null ? b.Length : 0;
        if (na == 0 || nb == 0) return na == nb;
        foreach (var g in a) if (!In(g, b)) return false;
        foreach (var g in b) if (!In(g, a)) return false;
        return true;
    }

    /// Revision bumped on every mutation; caches key their memos on it.
    public int Version { get; private set; }
    /// Whether this set already carries any bucket or rule for `s`.
    public bool Mentions(Stat s)
    {
        // Checks the canonical stat's four buckets and the rules keyed exactly on it; an
        // umbrella's buckets and rules do not count for a child.
        var c = Attrs.Canon(s);
        return v.ContainsKey(c) || more.ContainsKey(c) || altFlat.ContainsKey(c) || altInc.ContainsKey(c)
               || Keyed(c).Length > 0;
    }

    /// Compounds like More — (1+a)(1+f)−1 — each factor floored at zero.
    public void AddMore(Stat s, float f)
    {
        // An existing 0.2 then f = 0.5 stores 1.2 × 1.5 − 1 = 0.8; an f of −1.5 floors its factor
        // to 0 and stores −1 whatever came before.
        more[s] = (1f + (more.TryGetValue(s, out var v) ? v : 0f)) * Mathf.Max(0f, 1f + f) - 1f;
        Version++;
        Credit(s, Form.More, f);
    }
    public float MoreShare(Stat s) => MoreShare(s, Subjects.None);
    /// Compounds the bucket with the covering rules — the same walk Covering
    /// does for the queried stat — so an umbrella More row reaches a child read.
    public float MoreShare(Stat s, Subjects doing)
    {
        // doing.OnlySlotted reads only the rules — see Alt.
        float raw = !doing.OnlySlotted && more.TryGetValue(s, out var v) ? v : 0f;
        // The umbrella's More compounds into the child's rather than adding to it.
        if (Umbrella(s) is { } u && !doing.OnlySlotted && more.TryGetValue(u, out var uv)) raw = (1f + raw) * Mathf.Max(0f, 1f + uv) - 1f;
        // With no rules the bucket share is the answer and the index is not touched.
        if (rules.Count == 0) return raw;
        float mult = 1f + raw; bool anyRule = false;
        foreach (var r in Covering(s))
            if (r.F == Form.More && doing.FitsAll(r.Overs) && doing.Accepts(r.Overs) && r.OnEvent(doing.Event)
                && !r.Cooling(doing.Event)
                && (!r.Conditional || Situational && r.Holds()))
                if (!r.Sourced)
                { mult *= Mathf.Max(0f, 1f + r.Value * Twice(r)); anyRule = true; }
                else if (depth < MaxNesting)
                {
                    depth++;
                    try { mult *= MorePer(r.Value * Twice(r), Steps(r)); anyRule = true; }
                    finally { depth--; }
                }
        // The mechanic's More rows join only a read with no subjects that is not slotted-only, as
        // in AliasSum, but without the K scale or Twice.
        if (doing.Empty && !doing.OnlySlotted && LegacyModules.Reads(s, out var a))
            foreach (var r in Keyed(a.Mechanic))
                if (r.F == Form.More && a.Matches(r.Overs)
                    && (!r.Conditional || Situational && r.Holds()))
                    if (!r.Sourced)
                    { mult *= Mathf.Max(0f, 1f + r.Value); anyRule = true; }
                    else if (depth < MaxNesting)
                    {
                        depth++;
                        try { mult *= MorePer(r.Value, Steps(r)); anyRule = true; }
                        finally { depth--; }
                    }
        // If no rule factor applied, the bucket share returns unchanged.
        return anyRule ? mult - 1f : raw;
    }

    /// A stacked More per source step — floored, like AddMore's, past −100%; no steps is no factor.
    public static float MorePer(float v, float steps) => steps > 0f ? Mathf.Max(0f, 1f + v * steps) : 1f;

    public float MulOf(Stat s) => MulOf(s, Subjects.None);
    /// <summary>
    /// A share of exactly zero returns 1; otherwise the factor is floored at zero, so −1.2 gives 0
    /// and 0.25 gives 1.25.
    /// </summary>
    public float MulOf(Stat s, Subjects doing)
    {
        float m = MoreShare(s, doing);
        return m != 0f ? Mathf.Max(0f, 1f + m) : 1f;
    }

    /// Flat and Inc go to their own dictionaries — never into v.
    public void AddAll(IEnumerable<Mod> mods)
    {
        // Bump the revision before adding.
        Version++;
        foreach (var raw in mods)
        {
            var m0 = Leech.Live(SkillCooldown.Live(raw)); // dynamic rates decide at the fold (see SkillCooldown)
            // Normalize may map key and form to a canonical pair, while LegacyValue scales the
            // value from the original key.
            var (key, fo) = Attrs.Normalize(m0.Key, m0.Form);
            // The legacy twin takes the value in its own scale.
            var value = Attrs.LegacyValue(m0.Key, m0.Value);
            // Flat/Inc flip the flag (Alt reads it).
            if (fo == Form.Flat || fo == Form.Inc) anyAlt = true;
            // A gated, computed or subject-scoped row becomes a rule.
            if (m0.AnyCond || m0.From != AffixSource.None || m0.AnyOver)
            {
                // The rule copies the current Stamp and StampItem, and Each is floored at 0.0001
                // so Steps never divides by zero.
                rules.Add(new Rule
                {
                    Group = Stamp, Item = StampItem,
                    Key = key, Value = value, F = fo, Gates = m0.Gates, Overs = m0.Overs,
                    Source = m0.Source, From = m0.From,
                    Each = Mathf.Max(0.0001f, m0.Per), Count = m0.Count, Cooldown = m0.Cooldown, Cap = m0.Cap,
                });
                // Clearing the indexes right after the append leaves them empty and matched to the
                // new count, so the next read rebuilds them.
                RulesChanged();
            }
            else if (fo == Form.More) AddMore(key, value);
            else if (fo == Form.Flat) { altFlat[key] = (altFlat.TryGetValue(key, out var v) ? v : 0f) + value; Credit(key, Form.Flat, value); }
            else if (fo == Form.Inc) { altInc[key] = (altInc.TryGetValue(key, out var v) ? v : 0f) + value; Credit(key, Form.Inc, value); }
            else Add(key, value);
        }
    }

    /// Whether a rule from this source sits on this set.
    public bool HasSource(AffixSource from) { foreach (var r in rules) if (r.From == from) return true; return false; }

    /// Whether a rule grants a positive gain of `stat` (canonical or legacy) gated to fire on `after`.
    public bool HasEventRow(Stat stat, Trigger after)
    {
        // A qualifying row has a positive value, a non-null gates array and an event gate naming
        // `after`; with Trigger.None OnEvent passes every row, so any positive row with gates
        // counts.
        foreach (var r in Covering(Attrs.Canon(stat)))
            if (r.Value > 0f && r.Gates != null && r.OnEvent(after)) return true;
        if (Attrs.Canon(stat) != stat)
            foreach (var r in Covering(stat)) // the legacy rows gate the canonical gain too
                if (r.Value > 0f && r.Gates != null && r.OnEvent(after)) return true;
        return false;
    }

    /// Spend `stat`'s cooldown: starts the clock on every row of that stat with a cooldown that fires on `t`,
    /// isn't cooling yet and holds. A no-op when the trigger is None. See RowCooldowns.
    public void Spend(Stat stat, Trigger t)
    {
        if (t == Trigger.None) return;
        // Spending ignores Situational: a conditional row starts its clock whenever its gates
        // hold. The clock is keyed by the row's own Key, so a covering umbrella row starts the
        // umbrella's clock.
        foreach (var r in Covering(Attrs.Canon(stat)))
            if (r.Cooldown > 0f && r.Value != 0f && r.OnEvent(t) && !r.Cooling(t)
                && (!r.Conditional || r.Holds()))
                RowCooldowns.Start(r.Key, t);
    }

    /// Whether any non-zero row armed by the next attack after `t` fires now. A row without a cooldown
    /// always fires; a row with one fires only when its clock is ready, and then starts it.
    public bool SpendArming(Trigger t)
    {
        if (indexedRules != rules.Count) RulesChanged();
        bool any = false;
        foreach (var r in rules)
        {
            if (r.Gates == null || r.Value == 0f) continue;
            bool a = false;
            // A row is armed when any of its gates is NextAttackAfter `t`; the scan keeps going
            // after the first match.
            foreach (var c in r.Gates) if (c.When == Condition.NextAttackAfter && c.After == t) a = true;
            // Every armed row with a ready clock starts it, even after an earlier row already set
            // `any`, so all such rows spend together.
            if (a && r.Cooldown <= 0f) any = true;
            else if (a && RowCooldowns.Ready(r.Key, t, r.Cooldown)) { RowCooldowns.Start(r.Key, t); any = true; }
        }
        return any;
    }

    /// Whether any rule's gate observes the next attack after `t`, regardless of whether the row carries a Cooldown.
    public bool Arms(Trigger t)
    {
        // Unlike SpendArming, this ignores Value and cooldowns and starts no clock.
        foreach (var r in rules)
            if (r.Gates != null)
                foreach (var c in r.Gates)
                    if (c.When == Condition.NextAttackAfter && c.After == t) return true;
        return false;
    }

    /// Whether any rule carries this exact stat+subject slot (a "with the charged attack" row).
    public bool HasSlot(Stat stat, Subject subject)
    {
        // Compares against the canonical stat, so a legacy name finds rows stored under its
        // canonical key.
        foreach (var r in rules)
            if (r.Key == Attrs.Canon(stat) && r.Overs != null && Array.IndexOf(r.Overs, subject) >= 0) return true;
        return false;
    }

    /// Whether any rule's gates name this condition — the gate paths' "are there any gated rules at all?" shortcut.
    public bool HasRule(Condition c)
    {
        foreach (var r in rules)
            if (r.Gates != null)
                foreach (var g in r.Gates)
                    if (g.When == c) return true;
        return false;
    }
    /// <summary>
    /// Ordered comparison, unlike SameGateSet: the same gates in another order do not match. The
    /// same reference, including both null, matches.
    /// </summary>
    static bool SameGates(Gate[] a, Gate[] b)
    {
        if (a == b) return true;
        if (a == null || b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i].When != b[i].When || a[i].Threshold != b[i].Threshold || a[i].After != b[i].After || a[i].Over != b[i].Over || a[i].Not != b[i].Not) return false;
        return true;
    }
    static bool SameOvers(Subject[] a, Subject[] b)
    {
        if (a == b) return true;
        if (a == null || b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }
    /// <summary>
    /// More rows never merge, since summed More values differ from their compounded factor: 0.2 and
    /// 0.5 sum to 0.7 but compound to 0.8. Value, Group and Item may differ.
    /// </summary>
    static bool SameSummaryRule(Rule a, Rule b) =>
        a.F != Form.More && b.F != Form.More &&
        a.Key == b.Key && a.F == b.F && a.Source == b.Source && a.From == b.From && a.Each == b.Each
        && a.Cooldown == b.Cooldown && a.Cap == b.Cap && SameGates(a.Gates, b.Gates) && SameOvers(a.Overs, b.Overs);

    public void AddAll(IEnumerable<KeyValuePair<Stat, float>> mods)
    {
        // Each pair goes through Add, so it is a native-form value with Add's conversions and
        // rerouting.
        foreach (var kv in mods) Add(kv.Key, kv.Value);
    }

    /// <summary>
    /// These expose the live dictionaries, not copies; adding while enumerating them throws.
    /// </summary>
    public IEnumerable<KeyValuePair<Stat, float>> All => v;
    public IEnumerable<KeyValuePair<Stat, float>> AllMore => more;
    public IEnumerable<Mod> AllAlt
    {
        get
        {
            // Flat entries come first, then Inc, each as a fresh Mod.
            foreach (var kv in altFlat) yield return new Mod(kv.Key, kv.Value) { Form = Form.Flat };
            foreach (var kv in altInc) yield return new Mod(kv.Key, kv.Value) { Form = Form.Inc };
        }
    }

    /// The stored rules, with rows equal on everything but their value merged into one.
    public IEnumerable<Mod> Rules
    {
        get
        {
            // Rules equal on everything but their value show as one row
            // with the summed value — which the rule engine reads the same.
            var merged = new List<Rule>();
            foreach (var r in rules)
            {
                // Rule is a struct, so the merged entry is copied out, summed and written back,
                // leaving the stored rules untouched.
                int at = merged.FindIndex(x => SameSummaryRule(x, r));
                if (at < 0) merged.Add(r); else { var x = merged[at]; x.Value += r.Value; merged[at] = x; }
            }
            foreach (var r in merged)
                yield return new Mod(r.Key, r.Value) { Form = r.F, Gates = r.Gates, Overs = r.Overs, Source = r.Source, From = r.From, Per = r.Each, Cooldown = r.Cooldown, Cap = r.Cap };
        }
    }

    public void Clear()
    {
        // RulesChanged after rules.Clear resets indexedRules to zero and drops every cached array,
        // so no removed rule survives in the indexes.
        v.Clear(); more.Clear(); rules.Clear(); RulesChanged(); altFlat.Clear(); altInc.Clear(); anyAlt = false;
        Version++; // the accumulated composition changed — caches keyed on the revision must rebuild
        // Credits and the stamp die with the composition they described.
        credits.Clear(); Stamp = StatSource.Other; StampItem = null;
    }

    /// A copy plus extra mods: a clone carrying the source's composition, for an assembler
    /// that applies a decision of its own on top.
    public StatSet With(IEnumerable<Mod> extra)
    {
        // The clone takes the source's buckets, flag, rules and credits, then adds `extra` under
        // the Gem stamp with no item, leaving the source unchanged. AddRange copies each Rule
        // struct, but gate and subject arrays stay shared; Version is not copied.
        var set = new StatSet { Situational = Situational };
        foreach (var kv in v) set.v[kv.Key] = kv.Value;
        foreach (var kv in more) set.more[kv.Key] = kv.Value;
        foreach (var kv in altFlat) set.altFlat[kv.Key] = kv.Value;
        foreach (var kv in altInc) set.altInc[kv.Key] = kv.Value;
        set.anyAlt = anyAlt;
        set.rules.AddRange(rules);
        set.credits.AddRange(credits);
        // Matches the clone's indexes to the copied rule count before the extra mods append more.
        set.RulesChanged();
        set.Stamp = StatSource.Gem; // extra mods are credited to the gem source
        if (extra != null) set.AddAll(extra);
        return set;
    }

    /// <summary>
    /// A stored row, a value type: changing one needs a copy written back, as Rules does.
    /// </summary>
    private partial struct Rule
    {
        // Origin of the row, for per-source attribution.
        public StatSource Group;
        public ItemDrop.ItemData Item;

        public Stat Key;
        public float Value;
        public Form F;                // More factor, or Flat/Inc alternate bucket
        public Gate[] Gates;          // null = unconditional; each gate is a counter's state
        public Subject[] Overs;       // fit tokens: Axe, Hit, Melee, Mod (see Form1Parser)
        // Computed: value × source/Per, whole, at most Cap.
        // From names the source; Source is the reading stat, the rest their data.
        public Stat Source;
        public AffixSource From;
        public float Each, Count, Cooldown, Cap; // Per's divisor; Count = source term; Cooldown = the row's clock
        /// <summary>
        /// Non-empty gates or non-empty subjects make a row conditional, so a subject-scoped row is
        /// skipped by reads while Situational is false.
        /// </summary>
        public bool Conditional => (Gates != null && Gates.Length > 0) || (Overs != null && Overs.Length > 0);
        public bool Sourced => From != AffixSource.None;
        /// Whether every gate currently holds (see Conditions).
        public bool Holds()
        {
            // With no gates the row holds; an empty array also holds, since the loop finds nothing
            // to fail.
            if (Gates == null) return true;
            foreach (var c in Gates) if (!Conditions.Active(c)) return false;
            return true;
        }
        /// Without a trigger every row applies; with one, only a row with an event gate naming it.
        public bool OnEvent(Trigger after)
        {
            if (after == Trigger.None) return true;
            // With a trigger, a row without gates never applies, so event reads see only
            // event-gated rows.
            if (Gates == null) return false;
            foreach (var c in Gates) if (c.IsEvent && c.After == after) return true;
            return false;
        }
        /// Whether this row's cooldown clock is still running at `now` (RowCooldowns). A row with no
        /// Cooldown, or read outside a trigger, never cools.
        public bool Cooling(Trigger now) => Cooldown > 0f && now != Trigger.None && !RowCooldowns.Ready(Key, now, Cooldown);
    }

    /// <summary>
    /// The same origin fields as Rule, without gates or subjects, since a bucket addition carries
    /// neither.
    /// </summary>
    private struct CreditRow
    {
        public Stat Key;
        public Form F;
        public float Value;
        public StatSource Group;
        public ItemDrop.ItemData Item;
    }
}
