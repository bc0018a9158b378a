/*
 * Resolves a player's gem board into a Scheme that says which gems link, what they occupy and
 * reserve, and why any of them do not work. Build lays out a fixed 19-cell hex grid, and per-gem
 * home cells sit off it so they never link. Fill then runs a fixed sequence of passes over the
 * board's open cells, and each later pass relies on the states and links the earlier ones set. The
 * passes are: dormancy, trigger-to-effect links, support links, off switches, capacity, eitr
 * reservation, gem dependencies, Circle curses, over-capacity and surcharges. While a resolve
 * runs, the Scheme being filled is exposed through Resolving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Gems;

/// <summary>
///     The player's gem board: a hex grid of a centre cell and two rings
///     around it, plus a home cell per gem off the grid. Resolving it decides
///     which gems link, what they cost and which of them work.
/// </summary>
public static class GemBoard
{
    /// <summary>Axial directions: the six hex neighbours.</summary>
    public static readonly (int dq, int dr)[] Dirs = [(1, 0), (0, 1), (-1, 1), (-1, 0), (0, -1), (1, -1)];

    /// <summary>The shape of the board: the centre cell and two rings around it.</summary>
    public static readonly Cell[] Cells = Build();

    /// <summary>
    /// Walks ring 1 from (0,-1) through (1,-1), (1,0), (0,1), (-1,1) and (-1,0) as c01 to c06, then
    /// ring 2 from (0,-2) as c07 to c18, after c00 at the centre. The result is 19 cells whose
    /// two-digit ids sort ordinally in walk order, which the id-ordered passes in Fill rely on.
    /// </summary>
    private static Cell[] Build()
    {
        List<Cell> cells = [];
        // The centre and ring-1 cells c01, c03 and c05 are flagged by the fourth Cell argument.
        HashSet<(int, int)> start = [(0, 0), (1, 0), (-1, 1), (0, -1)];
        // These are the six corners of ring 2, c07, c09, c11, c13, c15 and c17, so SealedCount
        // comes to six.
        HashSet<(int, int)> sealedCells = [(2, 0), (0, 2), (-2, 2), (-2, 0), (0, -2), (2, -2)];
        cells.Add(new Cell("c00", 0, 0, start.Contains((0, 0)), false));
        int n = 1;
        for (int ring = 1; ring <= 2; ring++)
        {
            // Each ring starts at its corner along Dirs[4] and walks the six
            // sides, so ids are stable.
            int q = Dirs[4].dq * ring;
            int r = Dirs[4].dr * ring;
            for (int side = 0; side < 6; side++)
                for (int step = 0; step < ring; step++)
                {
                    // The "00" format keeps ids at two digits, so "c10" sorts after "c09" under
                    // the ordinal comparer.
                    cells.Add(new Cell("c" + (n++).ToString("00", CultureInfo.InvariantCulture), q, r,
                        start.Contains((q, r)), sealedCells.Contains((q, r))));
                    q += Dirs[side].dq;
                    r += Dirs[side].dr;
                }
        }

        return [.. cells];
    }

    /// <summary>
    /// Built lazily on the first CellOf call and never rebuilt, which is sound because Cells is
    /// fixed once the class initialises.
    /// </summary>
    private static Dictionary<string, Cell> byId;

    public static Cell CellOf(string id)
    {
        if (byId == null)
        {
            byId = [];
            foreach (Cell c in Cells) byId[c.Id] = c;
        }

        // A null id finds nothing. A grid id returns its Cell, a "home:" id returns its cached
        // home Cell, and anything else returns null.
        return id != null && byId.TryGetValue(id, out Cell cell) ? cell : IsHome(id) ? HomeCell(id) : null;
    }

    // ---- homes ----
    //
    // A gem's starting place is a cell of its own, off the grid: it is never
    // in Neighbours. Home ids follow the gem, not the board: "home:<def-id>".

    public const string HomePrefix = "home:";

    public static string HomeOf(GemDef g) => HomePrefix + g.Id;

    /// <summary>
    /// Item-granted gems take their home id from ItemGrants, and every other gem takes "home:" plus
    /// its def id.
    /// </summary>
    public static string HomeOf(GemInstance g) => ItemGrants.IsItemGrant(g) ? ItemGrants.HomeOf(g) : HomeOf(g.Def);

    /// <summary>
    /// Strips the prefix and anything from the first '@' on, so "home:x@y" looks up "x" in the
    /// catalog. Non-home ids return null.
    /// </summary>
    public static GemDef GemOfHome(string id)
    {
        if (!IsHome(id)) return null;
        string s = id.Substring(HomePrefix.Length);
        int at = s.IndexOf('@');
        return GemCatalog.Find(at >= 0 ? s.Substring(0, at) : s);
    }

    /// <summary>
    /// Caches one Cell per home id, so repeated look-ups of the same home return the same instance.
    /// </summary>
    private static readonly Dictionary<string, Cell> homes = [];

    private static Cell HomeCell(string id)
    {
        // Home cells sit at (99,99), far outside the radius-2 grid, so At, Neighbours and Adjacent
        // never pair them with a grid cell or with each other.
        if (!homes.TryGetValue(id, out Cell c)) homes[id] = c = new Cell(id, 99, 99, true, false);
        return c;
    }

    public static bool IsHome(string id) => id != null && id.StartsWith(HomePrefix, StringComparison.Ordinal);

    /// <summary>
    /// A home id is never sealed, and an unknown id is not sealed either.
    /// </summary>
    public static bool IsSealed(string id)
    {
        Cell c = IsHome(id) ? null : CellOf(id);
        return c != null && c.Sealed;
    }

    /// <summary>How many cells are flagged sealed.</summary>
    public static int SealedCount
    {
        get
        {
            int n = 0;
            foreach (Cell c in Cells) n += c.Sealed ? 1 : 0;
            return n;
        }
    }

    /// <summary>
    /// Does a linear scan of the 19 cells and returns null for any coordinate off the grid.
    /// </summary>
    public static Cell At(int q, int r)
    {
        foreach (Cell c in Cells)
            if (c.Q == q && c.R == r)
                return c;
        return null;
    }

    /// <summary>
    /// Yields in Dirs order and only cells that exist, so an edge cell yields fewer than six, and
    /// Fill's passes inherit this order.
    /// </summary>
    public static IEnumerable<Cell> Neighbours(Cell c)
    {
        foreach ((int dq, int dr) in Dirs)
        {
            Cell n = At(c.Q + dq, c.R + dr);
            if (n != null)
                yield return n;
        }
    }

    /// <summary>
    /// Compares coordinates only, so a cell is never adjacent to itself, because no direction is
    /// (0,0).
    /// </summary>
    public static bool Adjacent(Cell a, Cell b)
    {
        foreach ((int dq, int dr) in Dirs)
            if (a.Q + dq == b.Q && a.R + dr == b.R)
                return true;
        return false;
    }

    /// <summary>Why an action cannot feed a trigger, or null when it may.</summary>
    public static string WhyNotFeed(GemDef trigger, GemDef effect)
    {
        // Only a trigger beside an effect can form a pair, and every other role pairing is refused
        // first.
        if (trigger.Role != Role.Trigger || effect.Role != Role.Effect)
            return L.Id("gem.why.not-pair", "Not a trigger and an effect");
        // Needs holds bits that must all be provided. The message reports the first missing
        // context, in the order incoming, projectile, death, bleed and target. For example, if
        // needs is Projectile|Target and provides is Target, the result is the shot message.
        if ((effect.Needs & ~trigger.Provides) != 0)
            return
                (effect.Needs & ~trigger.Provides & Ctx.Incoming) != 0 ? L.Id("gem.why.needs-incoming", "Needs an incoming hit: block or parry")
                : (effect.Needs & ~trigger.Provides & Ctx.Projectile) != 0 ? L.Id("gem.why.needs-shot", "Needs a shot: a hit trigger")
                : (effect.Needs & ~trigger.Provides & Ctx.Death) != 0 ? L.Id("gem.why.needs-death", "Needs a kill: a kill trigger")
                : (effect.Needs & ~trigger.Provides & Ctx.BleedLeft) != 0 ? L.Id("gem.why.needs-bleed", "Needs a bleeding kill")
                : (effect.Needs & ~trigger.Provides & Ctx.Target) != 0 ? L.Id("gem.why.needs-target", "Needs a living target")
                : L.Id("gem.why.context", "The trigger does not give what the effect needs");
        // NeedsAny is met by any one of its bits, and zero means no such requirement.
        if (effect.NeedsAny != 0 && (effect.NeedsAny & trigger.Provides) == 0)
            return L.Id("gem.why.needs-target", "Needs a living target");
        return null;
    }

    /// <summary>Whether a support gem can support the target gem.</summary>
    public static bool Supports(GemDef support, GemDef target)
    {
        // Checks run in a fixed order and the first decisive one wins. Moving a check changes
        // which gems a support can reach.
        if (support.Role != Role.Support) return false;
        // These three ids only ever support a target that carries the Damage tag.
        if (support.Id is "chain" or "ailment-burst" or "echo" && (target.Tags & Tag.Damage) == 0) return false;
        // A trigger takes only meta supports, and a meta support takes only targets whose tags
        // share Meta with its Accepts.
        if (target.Role == Role.Trigger) return support.Meta;
        if (support.Meta) return (support.Accepts & target.Tags & Tag.Meta) != 0;
        // A borrowed-weapon support needs a target that takes some weapon type and whose own tags
        // carry Damage.
        if (BorrowedTypes.Row(support.Id) >= 0
            && (target.Takes == 0 || (target.OwnTags & Tag.Damage) == 0)) return false;
        // A target that already takes the weapon type gains nothing from it.
        int my = BorrowedTypes.Row(support.Id);
        if (my >= 0 && (target.Takes & BorrowedTypes.All[my].Type) != 0) return false;
        // A Raven target accepts any borrowed-weapon support that passed the checks above,
        // skipping the row and role checks below.
        if ((target.OwnTags & Tag.Raven) != 0 && BorrowedTypes.Row(support.Id) >= 0) return true;
        // A support with rows must match Requires fully, must hit none of Refuses, and its rows
        // must reach the target.
        if (support.Rows.Count > 0)
        {
            if ((target.Tags & support.Requires) != support.Requires || (target.Tags & support.Refuses) != 0) return false;
            if (!Reaches(support, target)) return false;
        }

        if (target.Role == Role.Effect) return (support.Accepts & target.Tags) != 0
                                               && support.Id != "aura-self";

        // Techniques and gifts test a trial rank-1 instance through SupportOn, because acceptance
        // depends on what the support would actually change on this target.
        if (target.Role is Role.Technique or Role.Gift)
            return target.Chips.Length != 0
                   && (support.Accepts & target.Tags) != 0
                   && support.Id != "aura-self"
                   && BearerReads(SupportOn(new GemInstance { Def = support, Rank = 1 }, target), target)
                   // A construct takes only a support that writes rows.
                   && ((target.Tags & Tag.Construct) == 0
                       || GemTechniques.WritesRows(SupportOn(new GemInstance { Def = support, Rank = 1 }, target)))
                   // A meta spell takes only a support that links it.
                   && ((target.Tags & Tag.MetaSpell) == 0
                       || LinksMetaSpell(SupportOn(new GemInstance { Def = support, Rank = 1 }, target)));
        // Any role other than effect, technique, gift or aura is refused.
        if (target.Role != Role.Aura) return false;
        // A gift aura takes row-less supports and aura supports.
        if (target.Gifts)
            return support.Rows.Count == 0 || support.IsAuraSupport;
        // A Malice aura takes exactly these four support ids.
        if (target.Malice)
            return support.Id is "support-curse-power" or "wide" or "economy" or "duration";
        // aura-self goes only on buff auras, and other supports go by the overlap of Accepts and
        // the target's tags.
        return support.Id == "aura-self"
            ? (target.Tags & Tag.BuffAura) != 0
            : (support.Accepts & target.Tags) != 0;
    }

    /// <summary>Whether a support's nodes reach what it sits next to.</summary>
    private static bool Reaches(GemDef support, GemDef target)
    {
        // An aura support reaches only buff auras.
        if (support.IsAuraSupport) return target.Role == Role.Aura && (target.Tags & Tag.BuffAura) != 0;
        // For other roles, the first row not marked Receivers decides, and a support whose rows
        // are all Receivers reaches nothing.
        if (target.Role is Role.Technique or Role.Gift) return true;
        foreach (GemDef.SupportRow s in support.Rows)
            if (!s.Receivers)
                return NodeReads(s.Row);
        return false;
    }

    /// <summary>Whether a stat of a support's own node is one a receiver reads.</summary>
    private static bool NodeReads(Mod m)
    {
        // Unlisted stats never count as read.
        switch (m.Key)
        {
            case Stat.DamagePct:
            case Stat.AilmentDamagePct:
            case Stat.LinkRangePct:
            case Stat.EffectDurationPct:
            case Stat.ResourceLeechPct:
            case Stat.ForkChance:
            case Stat.Siphon:
                // These stats count only when the row carries no affix source.
                return m.From == AffixSource.None;
            case Stat.AilmentBuildPct:
            case Stat.AilmentEffectPct:
                // A null Overs means the row applies to every subject. Otherwise at least one
                // subject must be one of CrossAilments.Kinds.
                if (m.Overs == null) return true;
                foreach (Subject k in m.Overs)
                    if (Array.IndexOf(CrossAilments.Kinds, k) >= 0)
                        return true;
                return false;
        }

        return false;
    }

    /// <summary>Whether a support links a meta spell: it writes rows or changes the cost.</summary>
    private static bool LinksMetaSpell(SupportMods m) =>
        GemTechniques.WritesRows(m) || m.CostMore != 1f;

    // Whether the bearer reads a support: rows it writes, a changed cost, or a
    // burst, echo or chain on a skill that shoots.
    private static bool BearerReads(SupportMods m, GemDef t) =>
        GemTechniques.WritesRows(m) || m.CostMore != 1f
        || (m.BurstShare > 0 || m.EchoShare > 0 || m.ChainMore != 1f) && SkillReach.Shoots(t);

    /// <summary>
    /// Points at the Scheme being filled for the length of a Resolve call and returns to the outer
    /// one afterwards, so nested resolves each see their own Scheme.
    /// </summary>
    internal static Scheme Resolving { get; private set; }

    /// <summary>
    ///     Resolves every chain on the board.
    ///     <paramref name="capacity" /> is the player's total gem capacity;
    ///     once the gems' footprints pass it, the board is over capacity.
    ///     <see cref="Scheme" /> carries everything a caller reads off a resolve.
    /// </summary>
    public static Scheme Resolve(BoardState b, float capacity, float rawMaxEitr, float reserveEfficiency,
        float fullEitr = -1f)
    {
        // Any negative fullEitr, the default included, falls back to rawMaxEitr.
        if (fullEitr < 0f) fullEitr = rawMaxEitr;
        Scheme s = new() { Capacity = capacity };
        Scheme outer = Resolving;
        Resolving = s;
        // The finally block restores the outer Scheme even when Fill throws.
        try { return Fill(s, b, rawMaxEitr, reserveEfficiency, fullEitr); }
        finally { Resolving = outer; }
    }

    private static Scheme Fill(Scheme s, BoardState b, float rawMaxEitr, float reserveEfficiency, float fullEitr)
    {
        // Maps a cell to its live node. Null cells, and cells that are empty, closed or dormant,
        // give null.
        Node N(Cell c)
        {
            return c != null && s.Nodes.TryGetValue(c.Id, out Node n) ? n : null;
        }

        // What the player wears, planted before the cells walk.
        foreach (KeyValuePair<string, string> k in ItemGrants.Awake(b))
            s.ItemHands[k.Key] = k.Value;
        // Open cells with gems.
        foreach (Cell c in Cells)
        {
            // Only grid cells get nodes, so home cells never take part in linking.
            GemInstance g = b.At(c.Id);
            if (g == null || !b.IsOpen(c.Id)) continue;
            // Dormancy reads ItemHands, which is why the worn items are planted before this loop.
            string x = ItemGrants.Dormant(g, s.ItemHands);
            if (x != null)
            {
                // A dormant spell beside a working trigger still takes part.
                if (!g.Def.IsSpell || !BesideMeta(b, c, s.ItemHands))
                {
                    // A dormant gem gets a reason but no node, so nothing links to it. It still
                    // counts toward capacity later.
                    s.Dormant[c.Id] = x;
                    continue;
                }
            }

            s.Nodes[c.Id] = new Node { Cell = c, Gem = g };
        }

        // Link the triggers and their actions.
        foreach (Node n in s.Nodes.Values.Where(n => n.Def.Role == Role.Effect).OrderBy(n => n.Cell.Id, StringComparer.Ordinal))
        {
            // Effects are visited in cell-id order, which is ring-walk order, so a tie always
            // resolves the same way.
            List<Node> inputs = [];
            // Keeps only the first refusal reason among neighbouring triggers, shown when no input
            // is found.
            string why = null;
            foreach (Cell nc in Neighbours(n.Cell))
            {
                Node nb = N(nc);
                if (nb == null)
                    continue;
                if (nb.Def.Role == Role.Trigger)
                {
                    string lack = WhyNotFeed(nb.Def, n.Def);
                    if (lack == null)
                        inputs.Add(nb);
                    else
                        why ??= lack;
                }
                else if ((nb.Def.Malice || nb.Def.CurseHost) && n.Def.IsCurse)
                {
                    inputs.Add(nb); // A curse rides its host or its Circle.
                }
            }

            // A spell with no input skips the off check below, so the off switch only affects
            // spells that have an input.
            if (inputs.Count == 0 && n.Def.IsSpell)
            {
                // Nothing next to it: a ready spell of its own.
                s.Hands.Add(n);
                continue;
            }

            if (inputs.Count > 0 && b.Off.Contains(n.Cell.Id))
            {
                n.State = NodeState.Off;
                n.Why.Add(L.Id("gem.why.off", "Switched off"));
                continue;
            }

            // With no input the effect is Unfit if a trigger was next to it but refused it, and
            // Idle if no trigger was there.
            if (inputs.Count == 0)
            {
                n.State = why != null ? NodeState.Incompatible : NodeState.Idle;
                n.Why.Add(why
                          ?? (n.Def.IsCurse
                              ? L.Id("gem.why.curse-no-input", "No trigger or Circle of Malice next to it")
                              : L.Id("gem.why.no-trigger", "No trigger next to it")));
                continue;
            }

            // Several adjacent: the player chose, else the first in placement order.
            Node chosen = null;
            // A stored pick that is no longer a valid input is ignored.
            if (b.Input.TryGetValue(n.Cell.Id, out string pick))
                chosen = inputs.FirstOrDefault(x => x.Cell.Id == pick);

            // inputs[0] is the first valid neighbour in Dirs order around the effect.
            n.Input = chosen ?? inputs[0];
            // Curses go to the host's Curses and everything else to the trigger's Effects. These
            // lists drive the idle checks and the reserve and surcharge sums.
            if (n.Input.Def.Malice || n.Input.Def.CurseHost)
                n.Input.Curses.Add(n); // Rides the Circle.
            else
                n.Input.Effects.Add(n);
        }

        // Link the supports and their carriers.
        foreach (Node sp in s.Nodes.Values.Where(n => n.Def.Role == Role.Support).OrderBy(n => n.Cell.Id, StringComparer.Ordinal))
        {
            bool rejected = false;
            foreach (Cell nc in Neighbours(sp.Cell))
            {
                Node nb = N(nc);
                // Supports never carry other supports.
                if (nb == null || nb.Def.Role == Role.Support)
                    continue;
                if (nb.Def.Role == Role.Trigger && !sp.Def.Meta)
                    continue; // Only a meta support takes a trigger.

                if (!Supports(sp.Def, nb.Def))
                    continue;
                // Supports are visited in cell-id order, so the lower-id copy of a support wins
                // and later copies of the same id are turned away.
                if (nb.Supports.Any(x => x.Def.Id == sp.Def.Id))
                {
                    rejected = true;
                    continue; // No doubling a support into one gem.
                }

                sp.Supporting.Add(nb);
                nb.Supports.Add(sp);
            }

            // The rejected flag only picks the message, and applies only when the support ended up
            // carrying nothing.
            if (sp.Supporting.Count == 0)
            {
                sp.State = NodeState.Idle;
                sp.Why.Add(rejected
                           ? L.Id("gem.why.same-support", "Its neighbour already has this support")
                           : L.Id("gem.why.no-target", "Nothing next to it takes this support"));
            }
        }

        // Switching a meta gem off also switches off any spells it wakes.
        foreach (Node m in s.Nodes.Values.Where(n => n.Def.Role == Role.Trigger))
            if (b.Off.Contains(m.Cell.Id))
            {
                // This runs after linking, so a switched-off trigger still holds its effects and
                // can idle them.
                m.State = NodeState.Off;
                m.Why.Add(L.Id("gem.why.off", "Switched off"));
                foreach (Node e in m.Effects)
                    if (e.State == NodeState.Working)
                    {
                        e.State = NodeState.Idle;
                        e.Why.Add(L.Id("gem.why.meta-off", "Its meta gem is switched off"));
                    }
            }

        // A trigger with no spell to trigger stands idle.
        foreach (Node n in s.Nodes.Values.Where(n => n.Def.Role == Role.Trigger && n.State != NodeState.Off))
            if (n.Effects.Count == 0)
            {
                // Off triggers are excluded here, so their Off state and reason stay as they are.
                n.State = NodeState.Idle;
                n.Why.Add(L.Id("gem.why.no-spell", "No spell next to it that it can trigger"));
            }

        // A curse host with an empty Curses list goes idle whatever its role.
        foreach (Node c in s.Nodes.Values.Where(n => n.Def.CurseHost))
            if (c.Curses.Count == 0)
            {
                c.State = NodeState.Idle;
                c.Why.Add(L.Id("gem.why.no-curse", "No curse next to it"));
            }

        // Roll each carrier's support modifiers together.
        foreach (Node a in s.Nodes.Values)
        foreach (Node sp in a.Supports)
            a.Mods.Add(SupportOn(sp.Gem, a.Def));

        // Footprints against capacity.
        foreach (Node n in s.Nodes.Values)
        {
            // A support's footprint scales with the gems it carries, and any other gem's footprint
            // is its own capacity value.
            float cap = n.Def.P("capacity");
            int sizes = n.Supporting.Count;
            // A support also counts the dormant gems next to it that it would
            // support.
            if (n.Def.Role == Role.Support)
                foreach (Cell nc in Neighbours(n.Cell))
                {
                    // Dormant neighbours have no node, so they are read straight from the board
                    // and run through the same checks as the live linking pass.
                    if (!s.Dormant.ContainsKey(nc.Id))
                        continue;
                    GemInstance nb = b.At(nc.Id);
                    if (nb?.Def == null || nb.Def.Role == Role.Support) continue;
                    if (nb.Def.Role == Role.Trigger && !n.Def.Meta) continue;
                    if (Supports(n.Def, nb.Def)) sizes++;
                }
            // A support grows with the gems it carries; an unfed one counts one size.
            n.Capacity = n.Def.Role == Role.Support ? cap * Mathf.Max(1, sizes) : cap;
            s.CapacityUsed += n.Capacity;
        }

        // A dormant gem still takes its share of the capacity.
        foreach (string cell in s.Dormant.Keys)
        {
            // Dormant gems have no node, so their footprint is added here at face value.
            GemInstance g = b.At(cell);
            if (g?.Def != null)
                s.CapacityUsed += g.Def.P("capacity");
        }

        // Triggers and auras share one running total in cell-id order, so lower-id cells claim
        // eitr first and later ones may be suspended.
        float reserved = 0f;
        foreach (Node n in s.Nodes.Values.Where(n => n.Def.Role == Role.Aura || n.Def.Role == Role.Trigger)
                     .OrderBy(n => n.Cell.Id, StringComparer.Ordinal))
        {
            if (n.Def.Role == Role.Trigger)
            {
                // Triggers that are already off or idle reserve nothing.
                if (n.State != NodeState.Working) continue;

                // A meta gem's reserve is recomputed on every resolve.
                n.Reserve = MetaEnergy.Reserve(n, reserveEfficiency);
                // A trigger whose reserve is zero or less takes none of the total.
                if (n.Reserve <= 0f) continue;
                // The remaining headroom is rawMaxEitr minus what earlier cells reserved.
                if (!Reservation.Fits(fullEitr, rawMaxEitr - reserved, n.Reserve))
                {
                    // A suspended trigger idles its still-active effects, so they stop working
                    // along with it.
                    n.State = NodeState.Suspended;
                    n.Why.Add(
                        string.Format(L.Id("gem.why.eitr",
                            "Not enough maximum eitr to reserve {0}"), Mathf.CeilToInt(n.Reserve)));
                    foreach (Node e in n.Effects)
                        if (e.State == NodeState.Working)
                        {
                            e.State = NodeState.Idle;
                            e.Why.Add(L.Id("gem.why.meta-waits", "Its meta gem waits for eitr"));
                        }

                    continue;
                }

                reserved += n.Reserve;
                continue;
            }

            // The reserve is computed before the switch check, so a switched-off aura still
            // reports what it would cost.
            n.Reserve = ReserveOf(n, reserveEfficiency, fullEitr);
            // Auras are opt-in through On, while triggers and effects are opt-out through Off.
            if (!b.On.Contains(n.Cell.Id)) { n.State = NodeState.Off; n.Why.Add(L.Id("gem.why.off", "Switched off")); continue; }
            // An idle Malice or gift aura still falls through to reserve, because the idle
            // branches do not continue.
            if (n.Def.Malice && n.Curses.Count == 0) { n.State = NodeState.Idle; n.Why.Add(L.Id("gem.why.no-curse", "No curse next to it")); }
            if (n.Def.Gifts && n.Supports.Count == 0) { n.State = NodeState.Idle; n.Why.Add(L.Id("gem.why.no-support", "No support next to it")); }
            // Not fitting in the remaining eitr suspends the aura and adds nothing to the total.
            if (!Reservation.Fits(fullEitr, rawMaxEitr - reserved, n.Reserve)) { n.State = NodeState.Suspended; n.Why.Add(string.Format(L.Id("gem.why.eitr", "Not enough maximum eitr to reserve {0}"), Mathf.CeilToInt(n.Reserve))); continue; }
            reserved += n.Reserve;
        }

        // Over capacity, this total is zeroed further down.
        s.Reserved = reserved;

        // A gem that needs another gem working on the board.
        foreach (Node n in s.Nodes.Values.Where(n => n.Def.NeedsGemId != null)
                     .OrderBy(n => n.Cell.Id, StringComparer.Ordinal))
        {
            // Runs after reservation, so a gem's dependency is judged against states that include
            // suspensions.
            if (n.State != NodeState.Working)
                continue;
            // Only the first node with the needed def id is consulted, even when several are on
            // the board.
            Node offer = s.Nodes.Values.FirstOrDefault(h => h.Def.Id == n.Def.NeedsGemId);
            if (offer == null || !offer.Works)
            {
                n.State = NodeState.Idle;
                n.Why.Add(string.Format(L.Id("gem.why.needs",
                    "Needs {0} working on the board"), GemCatalog.Name(GemCatalog.Find(n.Def.NeedsGemId))));
            }
        }

        // A curse on a Circle of Malice works only while its Circle works,
        // decided here where the Circle's state is settled.
        foreach (Node c in s.Nodes.Values.Where(n => n.Def.Role == Role.Effect && n.Input != null
                     && n.Input.Def.Malice))
            if (!NodeWorks(c.Input))
            {
                // This runs after the Malice reservation, so a Circle that was suspended or
                // switched off also stops its curses.
                c.State = NodeState.Idle;
                c.Why.Add(L.Id("gem.why.circle-off", "Its Circle of Malice is not working"));
            }

        if (s.OverCapacity)
            foreach (Node n in s.Nodes.Values)
            {
                // Off, Suspended and Unfit states are kept, but every node still gets the capacity
                // reason placed first.
                if (n.State is NodeState.Working or NodeState.Idle)
                    n.State = NodeState.OverCapacity;
                n.Why.Insert(0, L.Id("gem.why.capacity", "The board is over capacity"));
            }

        // An over-capacity board reserves nothing. A working trigger with an
        // extension charges a surcharge for each working effect it feeds.
        if (s.OverCapacity)
            s.Reserved = 0f;
        // Only working triggers that have an Ext charge a surcharge.
        foreach (Node n in s.Nodes.Values.Where(n => n.Works && n.Def.Role == Role.Trigger && n.Def.Ext != null))
        {
            float baseC = n.Def.P("cost");
            float surchargeC = Tunables.Of("gem.board.support-cost");
            float eachC = 0f;
            // A base cost of zero or less leaves Surcharge and the totals untouched.
            if (!(baseC <= 0f))
            {
                foreach (Node e in n.Effects)
                    if (e.Works)
                        eachC += (baseC + surchargeC * e.Supports.Count) * e.Mods.CostMore;
                n.Surcharge = eachC;
                // Only Block and Attack payers add to a Scheme total, while any other payer only
                // sets its own Surcharge.
                if (n.Def.Paid == PaidBy.Block)
                    s.BlockSurcharge += eachC;
                else if (n.Def.Paid == PaidBy.Attack)
                    s.AttackSurcharge += eachC;
            }
        }

        // A hand that does not work comes off the list.
        s.Hands.RemoveAll(n => !n.Works);

        // Hands is filtered last, so it reflects every state change made above.
        return s;
    }

    /// <summary>Whether a node is there and working.</summary>
    private static bool NodeWorks(Node n) => n != null && n.Works;

    /// <summary>Whether a working trigger stands next to the cell.</summary>
    private static bool BesideMeta(BoardState b, Cell c, Dictionary<string, string> awake)
    {
        // Reads the board directly because nodes do not exist yet during the dormancy pass. A
        // neighbouring trigger counts only if it is open and not dormant itself.
        foreach (Cell nc in Neighbours(c))
        {
            GemInstance nb = b.At(nc.Id);
            if (nb != null && b.IsOpen(nc.Id) && nb.Def.Role == Role.Trigger && ItemGrants.Dormant(nb, awake) == null)
                return true;
        }

        return false;
    }

    /// <summary>Whether a gem next to the cell would feed the gem being placed.</summary>
    internal static bool Fed(BoardState b, Cell c, GemDef e)
    {
        // Mirrors the linking rule of Fill for a gem about to be placed, using raw board contents
        // instead of nodes.
        foreach (Cell nc in Neighbours(c))
        {
            GemInstance nb = b.At(nc.Id);
            // An item grant feeds nothing of the player's placement.
            if (nb == null || !b.IsOpen(nc.Id) || ItemGrants.IsItemGrant(nb))
                continue;
            // Either a trigger that WhyNotFeed accepts, or a curse beside a Malice or curse host,
            // counts as feeding.
            if (nb.Def.Role == Role.Trigger && WhyNotFeed(nb.Def, e) == null
                || (nb.Def.Malice || nb.Def.CurseHost) && e.IsCurse)
                return true;
        }

        return false;
    }

    /// <summary>
    ///     How much a gem's supports add to its reserve: a tunable share per
    ///     support. A gift aura's supports add none.
    /// </summary>
    public static float SupportReserveInc(Node a)
    {
        // The tunable is floored at zero. For example, 0.1 with three supports gives 0.3, which
        // the callers apply as ×1.3.
        return a == null || a.Def.Gifts
            ? 0f
            : Mathf.Max(0f, Tunables.Of("gem.board.support-reserve-inc")) * a.Supports.Count;
    }

    /// <summary>A gem's reserve share, including what its supports add.</summary>
    public static float ReserveShare(Node a) =>
        a == null
            ? 0f
            : a.Def.P("reserve-share") * (1f + SupportReserveInc(a)) * a.Mods.CostMore;

    public static float ReserveOf(Node a, float efficiency, float fullEitr)
    {
        GemDef d = a.Def;
        // The base is the share times the full eitr. For example, share 0.1 of 200 gives 20.
        float r = d.P("reserve-share") * Mathf.Max(0f, fullEitr);
        // A gift aura adds a flat amount per support instead of scaling by SupportReserveInc.
        if (d.Gifts)
            r += d.P("per-support") * a.Supports.Count;
        else
            r *= 1f + SupportReserveInc(a);

        if (d.Malice)
        {
            // A Circle reserves per curse it holds, and more for each curse
            // power support on those curses.
            r += d.P("per-curse") * a.Curses.Count;
            // Each curse-power support on a held curse adds its "shorter" value at its own rank,
            // times per-curse.
            foreach (Node c in a.Curses)
                foreach (Node sp in c.Supports)
                    if (sp.Def.Id == "support-curse-power")
                        r += GemCatalog.Value(sp.Def, "shorter", sp.Gem.Rank) * d.P("per-curse");
        }

        // Continuing the example, two supports at an increment of 0.1 give 24, CostMore 1 keeps
        // 24, and an efficiency of 0.25 gives ×0.75 = 18.
        r *= a.Mods.CostMore;
        // The factor never drops below 0.1, so any efficiency of 0.9 or more still pays a tenth of
        // the reserve.
        r *= Mathf.Max(0.1f, 1f - efficiency);
        return Mathf.Max(0f, r);
    }

    /// <summary>What a support does to the gem it sits next to.</summary>
    public static SupportMods SupportOn(GemInstance sp, GemDef target)
    {
        // Supports also calls this with a trial rank-1 instance, so the result must depend only on
        // the def, the rank and the target.
        GemDef def = sp.Def;
        int r = sp.Rank;

        float V(string p)
        {
            return GemCatalog.Value(def, p, r);
        }

        // The support's catalog rows first, then the rule its own id names.
        SupportMods m = new();
        // Catalog rows always come first, and the id-specific rule then adds to or adjusts them.
        m.Rows.AddRange(GemCatalog.Rows(def, r));
        switch (def.Id)
        {
            case "extra-projectile":
            case "pierce":
                // "Less" values become multipliers, so a value of 0.25 gives DamageMore 0.75.
                m.DamageMore = 1f - V("less");
                break;
            case "chain":
                m.ChainMore = 1f - V("less");
                break;
            case "wide":
                // Always grows the area. A non-damage aura pays with lower effect, and anything
                // else pays with less damage.
                m.AreaInc = V("area");
                if (target.Role == Role.Aura && (target.Tags & Tag.Damage) == 0)
                    m.EffectInc = -V("less"); // An aura without damage loses effect instead.
                else
                    m.DamageMore = 1f - V("less");
                break;
            case "duration":
                m.DurationInc = V("longer");
                // For example, a "cost" of 0.2 makes CostMore 1.2, which then scales both reserves
                // and surcharges.
                m.CostMore = 1f + V("cost");
                if (target.IsCurse) m.CurseDurationMore = 1f + V("longer");
                break;
            case "buildup":
                m.BuildupMore = 1f + V("more");
                m.DamageMore = 1f - V("less");
                break;
            case "economy":
                // A "cheaper" of 0.3 gives CostMore 0.7, paid for with a slower cooldown.
                m.CostMore = 1f - V("cheaper");
                m.CooldownMore = 1f + V("slower");
                break;
            case "minion-life":
                m.MinionLifeInc = V("life");
                m.MinionDamageMore = 1f - V("less");
                break;
            case "knockback":
                m.KnockbackInc = V("push");
                m.CooldownMore = 1f + V("slower");
                break;
            case "aura-self":
                m.SelfOnly = true; // The aura reaches the player alone,
                m.EffectInc = V("more"); // and is stronger.
                break;
            case "ailment-burst":
                m.BurstShare = V("share");
                break;
            case "echo":
                m.EchoShare = V("share");
                break;
            case "support-shock":
                m.ShockMore = 1f + V("more");
                break;
            case "support-heart":
                m.HeartLifeShare = V("life");
                m.HeartSelfShare = V("self");
                break;
            case "support-curse-power":
                m.CurseEffectMore = 1f + V("more");
                if (target.IsCurse) m.CurseDurationMore = 1f - V("shorter");
                break;
            case "meta-surge":
                m.Rows.Add(new Mod(Stat.EnergyGainPct, V("gain")) { Form = Form.Inc });
                break;
            case "meta-spare":
                m.Rows.Add(new Mod(Stat.EnergyKeepChance, V("keep")) { Form = Form.Flat });
                break;
            default:
                {
                    // Ids the switch does not name fall back in order to a borrowed weapon row,
                    // then content rows, then the def's Ext.
                    int bRow = BorrowedTypes.Row(def.Id);
                    if (bRow >= 0)
                        m.TakeWeapon(bRow, V("share"));
                    else if (def.Rows.Count > 0)
                        m.Rows.AddRange(def.RowsAt(r, false)); // Content-defined rows.
                    else if (def.Ext != null)
                        def.Ext.Support(m, target, r);
                    break;
                }
        }

        return m;
    }

    /// <summary>How big the board is: a base, more as the player spends, flat grants from gifts.</summary>
    public static float CapacityOf(int spentPoints, float flatRows)
    {
        // The divisor is floored at 1, so a tunable at zero or below cannot divide by zero.
        float per = Mathf.Max(1f, Tunables.Of("gem.board.capacity-per-points"));
        // For example, 35 points at 10 per step give floor(3.5) = 3, capped at the growth maximum.
        // Negative spending counts as zero.
        float ring = Mathf.Min(Tunables.Of("gem.board.capacity-growth-max"),
            Mathf.Floor(Mathf.Max(0, spentPoints) / per));
        // The base, the growth and the flat grants add up, and a negative total is clamped to
        // zero.
        return Mathf.Max(0f, Tunables.Of("gem.board.capacity") + ring + flatRows);
    }
}
