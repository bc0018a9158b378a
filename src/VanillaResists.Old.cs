/*
 * Turns vanilla resistance modifiers on the local player into resistance points and applies them
 * through the tree's own resistance curve, leaving weaknesses to vanilla. Read records every
 * modifier list merged while the player's final modifiers are built, using a prefix on
 * DamageModifiers.Apply, and sums points per damage type. Mitigate scales each converted damage
 * type of an incoming hit and marks the hit in a weak table. At vanilla's damage step and in the
 * block forecast, a marked hit gains points from the block's modifiers and has its resistances
 * cleared so they count once. Thread-static counters around BlockAttack and AddBlockTooltip tell
 * these steps when a block is underway, and a tooltip patch replaces vanilla's modifier text with
 * point rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

// Vanilla resistance modifiers become resistance points on the passive tree's own scale and
// are applied through the same resistance curve; weaknesses stay vanilla's. Tooltip rows show
// the converted values.

public static class VanillaResists
{
    /// <summary>
    /// Non-null only while Read calls GetDamageModifiers; RecordSource appends each list applied
    /// during that call.
    /// </summary>
    [ThreadStatic] private static List<List<HitData.DamageModPair>> recording;
    /// <summary>
    /// Nesting depth of Humanoid.BlockAttack on this thread; above zero means the damage step
    /// belongs to a block.
    /// </summary>
    [ThreadStatic] private static int blocking;
    /// <summary>
    /// Same depth for AddBlockTooltip; while it is above zero, rows read as while blocking and the
    /// warmth line is hidden.
    /// </summary>
    [ThreadStatic] private static int blockTooltip;
    /// <summary>
    /// Set while TooltipText calls vanilla's tooltip builder, so TooltipRows lets the original run
    /// instead of recursing.
    /// </summary>
    [ThreadStatic] private static bool inside;

    // ---- what is converted ----

    // In table order.
    public static readonly HitData.DamageType[] Types =
    {
        HitData.DamageType.Blunt,
        HitData.DamageType.Slash,
        HitData.DamageType.Pierce,
        HitData.DamageType.Fire,
        HitData.DamageType.Frost,
        HitData.DamageType.Lightning,
        HitData.DamageType.Poison,
        HitData.DamageType.Spirit,
    };

    /// <summary>
    /// Words and Names run parallel to Types and are indexed through IndexOf: Words builds
    /// localization keys and Names gives the English fallbacks.
    /// </summary>
    private static readonly string[] Words =
    {
        "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit",
    };

    private static readonly string[] Names =
    {
        "Blunt", "Slash", "Pierce", "Fire", "Frost", "Lightning", "Poison", "Spirit",
    };

    /// <summary>
    /// Hits mitigated by Mitigate, each with its stats and point sums; the weak table lets an entry
    /// go once its HitData is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<HitData, Marked> marks =
        new ConditionalWeakTable<HitData, Marked>();

    public static bool Converts(HitData.DamageType t)
    {
        return IndexOf(t) >= 0;
    }

    public static string Word(HitData.DamageType t)
    {
        int i = IndexOf(t);
        return i < 0 ? null : Words[i];
    }

    /// <summary>
    /// Damage types outside the eight converted ones map to Subject.None.
    /// </summary>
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

    /// <summary>
    /// A subject without a converted type maps to Chop, which IndexOf does not find, so Ledger.Of
    /// gives 0 for it.
    /// </summary>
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

    /// <summary>
    /// Linear search over the eight types; -1 for any other, which callers turn into 0, null or an
    /// empty string.
    /// </summary>
    private static int IndexOf(HitData.DamageType t)
    {
        for (int i = 0; i < Types.Length; i++)
        {
            if (Types[i] == t)
            {
                return i;
            }
        }
        return -1;
    }

    // ---- the ledger ----

    // The resistance points one player's vanilla modifiers give, by damage type, and the
    // merged final modifiers.
    public sealed class Ledger
    {
        /// <summary>
        /// Indexed like Types and filled by Read.
        /// </summary>
        internal readonly float[] points = new float[Types.Length];

        /// <summary>
        /// Set by Read from GetDamageModifiers; left at its default when Read gets a null player.
        /// </summary>
        public HitData.DamageModifiers Final;

        public float Of(HitData.DamageType t)
        {
            int i = IndexOf(t);
            return i < 0 ? 0f : points[i];
        }

        public float Of(Subject s)
        {
            return Of(TypeOf(s));
        }

        // The damage factor of the final modifier's weakness.
        public float WeakFactor(HitData.DamageType t)
        {
            // For example, a final Weak frost gives 1.5, while a resistance or Normal gives 1.
            return Weakness(Final.GetModifier(t));
        }
    }

    /// <summary>
    /// Per-hit state from Mitigate: the stats used for the curve and, in Types order, the total
    /// resistance points per type, which ShieldPoints raises in place.
    /// </summary>
    private sealed class Marked
    {
        public StatSet Stats;
        public readonly float[] Sum = new float[Types.Length];
    }

    // ---- what a modifier means ----

    public static bool IsResist(HitData.DamageModifier m)
    {
        // Immune counts as a resistance here, so it earns points and is cleared by Suppress like
        // the others.
        return m == HitData.DamageModifier.VeryResistant || m == HitData.DamageModifier.Resistant
            || m == HitData.DamageModifier.SlightlyResistant || m == HitData.DamageModifier.Immune;
    }

    public static bool IsWeak(HitData.DamageModifier m)
    {
        return m == HitData.DamageModifier.VeryWeak || m == HitData.DamageModifier.Weak
            || m == HitData.DamageModifier.SlightlyWeak;
    }

    /// <summary>
    /// Only the four resistant modifiers yield points, read from tunables; weaknesses and Normal
    /// give 0.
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

    /// <summary>
    /// Damage multiplier for weaknesses: 1.25, 1.5 or 2, and 1 for everything else.
    /// </summary>
    public static float Weakness(HitData.DamageModifier m)
    {
        switch (m)
        {
            case HitData.DamageModifier.Weak: return 1.5f;
            case HitData.DamageModifier.VeryWeak: return 2f;
            default: return m == HitData.DamageModifier.SlightlyWeak ? 1.25f : 1f;
        }
    }

    // The frost resistances that earn the warmth line; Immune excluded.
    public static bool Warms(HitData.DamageModifier m)
    {
        return m == HitData.DamageModifier.SlightlyResistant || m == HitData.DamageModifier.Resistant
            || m == HitData.DamageModifier.VeryResistant;
    }

    // ---- reading self ----

    // The player's own modifiers plus every list applied while the final modifiers are built
    // each add their points. Where the final merge differs from the sources, the points follow
    // the difference; a final that is no resistance gives none.
    public static Ledger Read(Player p)
    {
        Ledger l = new Ledger();
        if (p == null)
        {
            return l;
        }

        List<List<HitData.DamageModPair>> nested = new List<List<HitData.DamageModPair>>();
        recording = nested;
        try
        {
            l.Final = p.GetDamageModifiers(null);
        }
        finally
        {
            // Recording must be cleared before the lists are applied again below. Those Apply
            // calls pass through RecordSource too and would otherwise add to nested while it is
            // being enumerated. The finally also clears it if GetDamageModifiers throws.
            recording = null;
        }

        // Rebuilds the merge from the base modifiers plus the recorded lists, in recorded order,
        // so it can be compared with Final.
        HitData.DamageModifiers canceled = p.m_damageModifiers.Clone();
        // Each source adds its own points, so two lists that both give Resistant fire add the
        // resistant points twice.
        AddSource(l, p.m_damageModifiers);
        foreach (List<HitData.DamageModPair> list in nested)
        {
            HitData.DamageModifiers m = new HitData.DamageModifiers();
            m.Apply(list);
            AddSource(l, m);
            canceled.Apply(list);
        }

        for (int i = 0; i < Types.Length; i++)
        {
            HitData.DamageModifier fin = l.Final.GetModifier(Types[i]);
            // A final that is no resistance, such as a weakness, cancels every source's points for
            // that type.
            if (!IsResist(fin))
            {
                l.points[i] = 0f;
            }
            else
            {
                HitData.DamageModifier with = canceled.GetModifier(Types[i]);
                // When Final differs from the rebuilt merge, the points move by the difference of
                // the two modifiers' points, never below zero. For example, a rebuilt Resistant
                // against a final VeryResistant adds the very tunable minus the resistant one.
                if (fin != with)
                {
                    l.points[i] = Mathf.Max(0f, l.points[i] + Points(fin) - Points(with));
                }
            }
        }
        return l;
    }

    /// <summary>
    /// Only resistant modifiers add points; a weakness in a source adds nothing rather than
    /// subtracting.
    /// </summary>
    private static void AddSource(Ledger l, HitData.DamageModifiers source)
    {
        for (int i = 0; i < Types.Length; i++)
        {
            HitData.DamageModifier m = source.GetModifier(Types[i]);
            if (IsResist(m))
            {
                l.points[i] += Points(m);
            }
        }
    }

    /// <summary>
    /// Types outside the eight are left unchanged.
    /// </summary>
    private static void Set(ref HitData.DamageModifiers m, HitData.DamageType t,
        HitData.DamageModifier g)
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
    /// Unlisted types read as 0.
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
    /// Multiplies one damage field in place; other types are ignored.
    /// </summary>
    private static void Scale(ref HitData.DamageTypes d, HitData.DamageType t, float k)
    {
        switch (t)
        {
            case HitData.DamageType.Blunt: d.m_blunt *= k; break;
            case HitData.DamageType.Slash: d.m_slash *= k; break;
            case HitData.DamageType.Pierce: d.m_pierce *= k; break;
            case HitData.DamageType.Fire: d.m_fire *= k; break;
            case HitData.DamageType.Frost: d.m_frost *= k; break;
            case HitData.DamageType.Lightning: d.m_lightning *= k; break;
            case HitData.DamageType.Poison: d.m_poison *= k; break;
            case HitData.DamageType.Spirit: d.m_spirit *= k; break;
        }
    }

    // ---- the applied engine ----

    // Each converted type of the hit is scaled by the resistance curve of the tree's own
    // resistance, less the attacker's penetration, plus the vanilla points. The hit is marked,
    // so vanilla's damage step leaves its resistances out.
    internal static void Mitigate(Player player, HitData hit, StatSet s, float rpen)
    {
        // The ledger is read fresh for every hit, so equipment or effects that changed since the
        // last hit count.
        Ledger l = Read(player);
        Marked mark = new Marked
        {
            Stats = s,
        };

        // Penetration is subtracted once from each type's own total. Fire, frost and lightning get
        // their stat plus the elemental stat less rpen, poison its stat less rpen without the
        // elemental share, spirit only -rpen, and the physical types nothing. For example, fire
        // 20, elemental 10 and rpen 5 give an own total of 25 before vanilla points are added.
        float elem = s.Get(Stat.ElementalResistPct) - rpen;
        Layer(hit, mark, l, HitData.DamageType.Fire, s.Get(Stat.FireResistPct) + elem);
        Layer(hit, mark, l, HitData.DamageType.Frost, s.Get(Stat.FrostResistPct) + elem);
        Layer(hit, mark, l, HitData.DamageType.Poison, s.Get(Stat.PoisonResistPct) - rpen);
        Layer(hit, mark, l, HitData.DamageType.Lightning, s.Get(Stat.LightningResistPct) + elem);
        Layer(hit, mark, l, HitData.DamageType.Spirit, -rpen);
        Layer(hit, mark, l, HitData.DamageType.Blunt, 0f);
        Layer(hit, mark, l, HitData.DamageType.Slash, 0f);
        Layer(hit, mark, l, HitData.DamageType.Pierce, 0f);

        // ConditionalWeakTable.Add throws on an existing key, so an earlier mark for this hit is
        // removed first and the latest mitigation wins.
        marks.Remove(hit);
        marks.Add(hit, mark);
    }

    /// <summary>
    /// The sum is stored in the mark before scaling so ShieldPoints can continue from it. If the
    /// curve returns 0.4 for that sum, 100 damage of the type becomes 60.
    /// </summary>
    private static void Layer(HitData hit, Marked m, Ledger l, HitData.DamageType t, float own)
    {
        int i = IndexOf(t);
        float sum = m.Sum[i] = own + l.points[i];
        Scale(ref hit.m_damage, t, 1f - Resistances.Of(m.Stats, SubjectOf(t), sum));
    }

    // The shield's resistances add their points on top of the marked sums, and the hit is
    // rescaled by the change.
    private static void ShieldPoints(HitData hit, Marked m, HitData.DamageModifiers shield)
    {
        // Only types whose block modifier is a resistance gain points. Each is rescaled by the
        // ratio of the new factor to the old, because the old factor was already applied in Layer.
        // With before 0.6 and after 0.5, the damage is multiplied by about 0.833.
        for (int i = 0; i < Types.Length; i++)
        {
            float p = Points(shield.GetModifier(Types[i]));
            if (p <= 0f)
            {
                continue;
            }
            Subject s = SubjectOf(Types[i]);
            float before = 1f - Resistances.Of(m.Stats, s, m.Sum[i]);
            m.Sum[i] += p;
            float after = 1f - Resistances.Of(m.Stats, s, m.Sum[i]);
            // A factor near zero means almost all the damage is already gone; the ratio would
            // divide by it, so the hit is left as it is.
            if (before > 0.0001f)
            {
                Scale(ref hit.m_damage, Types[i], after / before);
            }
        }
    }

    // At vanilla's damage step for the local player's marked hit: while blocking, the block's
    // modifiers add their points; resistances are suppressed so they do not apply twice.
    internal static HitData.DamageModifiers AtDamageStep(HitData hit, Character target,
        HitData.DamageModifiers mods)
    {
        // Anything other than a marked hit on the local player passes through with vanilla's
        // modifiers unchanged.
        Marked m;
        if (hit == null || target == null || target != Player.m_localPlayer
            || !marks.TryGetValue(hit, out m))
        {
            return mods;
        }
        // Shield points are added only while BlockAttack is running on this thread.
        if (blocking > 0)
        {
            ShieldPoints(hit, m, mods);
        }
        // Resistances are cleared for every marked hit because Layer already applied them;
        // weaknesses stay for vanilla.
        return Suppress(mods);
    }

    // The block forecast: the same shield points for a marked hit, then vanilla's resistance.
    internal static void ForecastShield(HitData hit, List<HitData.DamageModPair> list)
    {
        // The list is merged into fresh modifiers. An unmarked hit gets vanilla's resistance with
        // them unchanged, and the weakness output is discarded either way.
        HitData.DamageModifiers mods = new HitData.DamageModifiers();
        mods.Apply(list);
        Marked m;
        if (marks.TryGetValue(hit, out m))
        {
            ShieldPoints(hit, m, mods);
            mods = Suppress(mods);
        }
        HitData.DamageModifier weak;
        hit.ApplyResistance(mods, out weak);
    }

    // Whether the hit was mitigated here.
    internal static bool Marks(HitData hit)
    {
        Marked m;
        return hit != null && marks.TryGetValue(hit, out m);
    }

    // Resistances cleared to normal; weaknesses kept.
    public static HitData.DamageModifiers Suppress(HitData.DamageModifiers mods)
    {
        // Works on a clone, so the caller's modifiers stay as they were; only the eight converted
        // types are touched.
        HitData.DamageModifiers m = mods.Clone();
        for (int i = 0; i < Types.Length; i++)
        {
            if (IsResist(m.GetModifier(Types[i])))
            {
                Set(ref m, Types[i], HitData.DamageModifier.Normal);
            }
        }
        return m;
    }

    // ---- lines ----

    // Resistance as a resistance label, weakness as damage taken.
    public static string Label(HitData.DamageType t)
    {
        // Unconverted types give an empty string; the localization key ends in the lowercase word.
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
    /// For example, 0.25 gives +25% and 0.125 gives +12.5%, with at most one decimal.
    /// </summary>
    public static string PointsValue(float p)
    {
        return "+" + (p * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// For example, 1.25 gives ×1.25 and 2 gives ×2.
    /// </summary>
    public static string WeakValue(float k)
    {
        return "×" + k.ToString("0.##", CultureInfo.InvariantCulture);
    }

    public static string Warmth
    {
        get
        {
            return L.Id("resist.vanilla.warmth", "Protects from Cold and Freezing");
        }
    }

    /// <summary>
    /// Null for unconverted types and for Normal. A resistance row shows its points, a weakness row
    /// its damage factor, and only resistance rows take the while-blocking wording.
    /// </summary>
    public static string Row(HitData.DamageType t, HitData.DamageModifier g, bool whileBlocking)
    {
        int i = IndexOf(t);
        if (i < 0 || !IsResist(g) && !IsWeak(g))
        {
            return null;
        }
        string text = IsResist(g)
            ? string.Format(L.Id("resist.vanilla.row." + Words[i], "{0} " + Names[i] + " resistance"),
                Number(PointsValue(Points(g))))
            : string.Format(L.Id("resist.vanilla.weakrow." + Words[i], "{0} " + Names[i] + " damage taken"),
                Number(WeakValue(Weakness(g))));
        return whileBlocking && IsResist(g) ? Blocking(text) : text;
    }

    /// <summary>
    /// Wraps the number of a row in a rich-text orange color tag.
    /// </summary>
    private static string Number(string v)
    {
        return "<color=orange>" + v + "</color>";
    }

    // Converted types as rows, the warmth line for a frost resistance outside the block
    // tooltip, the remaining types through vanilla's own text.
    private static string TooltipText(List<HitData.DamageModPair> mods)
    {
        // Unconverted types with a non-Normal modifier are collected for vanilla's text, while
        // Normal ones are dropped.
        if (mods == null || mods.Count == 0)
        {
            return "";
        }

        // When the item tooltip shows the list itself, the rows are left out here.
        bool own = ItemTooltip.OwnResistList(mods);
        StringBuilder sb = new StringBuilder();
        List<HitData.DamageModPair> leftover = null;
        bool warmth = false;
        bool holding = blockTooltip > 0;
        foreach (HitData.DamageModPair p in mods)
        {
            if (!Converts(p.m_type))
            {
                if (p.m_modifier != HitData.DamageModifier.Normal)
                {
                    (leftover ?? (leftover = new List<HitData.DamageModPair>())).Add(p);
                }
                continue;
            }
            // With own set, the converted rows, and so the warmth line, are skipped, while
            // unconverted types still go to vanilla's text.
            if (own)
            {
                continue;
            }
            string line = Row(p.m_type, p.m_modifier, holding);
            if (line != null)
            {
                sb.Append('\n').Append(line);
            }
            // Frost rows decide the warmth line; an Immune frost shows its row but earns no
            // warmth.
            if (p.m_type == HitData.DamageType.Frost && Warms(p.m_modifier))
            {
                warmth = true;
            }
        }
        // The warmth line is left out of the block tooltip.
        if (warmth && !holding)
        {
            sb.Append('\n').Append(Warmth);
        }

        if (leftover != null)
        {
            // Vanilla's own text for the remaining types, without re-entering here.
            inside = true;
            // The finally clears the flag even if vanilla's builder throws, so later tooltips are
            // replaced again.
            try
            {
                sb.Append(SE_Stats.GetDamageModifiersTooltipString(leftover));
            }
            finally
            {
                inside = false;
            }
        }
        return sb.ToString();
    }

    // ---- hooks ----

    // Every list applied while Read builds the final modifiers.
    [HarmonyPatch(typeof(HitData.DamageModifiers), "Apply")]
    private static class RecordSource
    {
        /// <summary>
        /// __0 is the list passed to Apply; the reference itself is added to the recording.
        /// </summary>
        private static void Prefix(List<HitData.DamageModPair> __0)
        {
            if (recording != null && __0 != null)
            {
                recording.Add(__0);
            }
        }
    }

    /// <summary>
    /// A counter rather than a flag keeps nested BlockAttack calls counted until the outermost one
    /// ends. The first-priority prefix raises it before other prefixes run, the finalizer lowers it
    /// even when BlockAttack throws, and the guard keeps it from going negative.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    private static class InBlock
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            blocking++;
        }

        private static void Finalizer()
        {
            if (blocking > 0)
            {
                blocking--;
            }
        }
    }

    /// <summary>
    /// Same counting around AddBlockTooltip, so modifier text built inside it is shown as while
    /// blocking.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "AddBlockTooltip")]
    private static class InBlockTooltip
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            blockTooltip++;
        }

        private static void Finalizer()
        {
            if (blockTooltip > 0)
            {
                blockTooltip--;
            }
        }
    }

    /// <summary>
    /// Replaces vanilla's modifier tooltip with TooltipText and skips the original, except while
    /// TooltipText itself calls it.
    /// </summary>
    [HarmonyPatch(typeof(SE_Stats), "GetDamageModifiersTooltipString")]
    private static class TooltipRows
    {
        private static bool Prefix(List<HitData.DamageModPair> __0, ref string __result)
        {
            if (inside)
            {
                return true;
            }
            __result = TooltipText(__0);
            return false;
        }
    }
}
