using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using static PassiveTree.Gems.GemCatalog;

namespace PassiveTree.Gems
{
    // What one placed gem turns out to be, for a scheme.
    public sealed class Node
    {
        public Cell Cell;
        public GemInstance Gem;
        public GemDef Def { get { return this.Gem.Def; } }
        public NodeState State;
        public readonly List<string> Why = new List<string>();   // why not, in order — the UI puts this on the gem
        public Node Input;                                       // the trigger an effect is wired to
        public readonly List<Node> Effects = new List<Node>();   // effects this trigger feeds,
        public readonly List<Node> Supports = new List<Node>();  // supports next to an effect,
        public readonly List<Node> Curses = new List<Node>();    // curses a Circle feeds,
        public readonly List<Node> Supporting = new List<Node>(); // what a support acts on
        public SupportMods Mods = new SupportMods();
        public float Capacity;     // what it spends on the board
        public float Reserve;      // eitr it holds on a working aura
        public float Surcharge;    // eitr a working trigger's payload adds per swing

        public bool Works { get { return this.State == NodeState.Working; } }
    }

    public sealed class Scheme
    {
        public readonly Dictionary<string, Node> Nodes = new Dictionary<string, Node>();
        public float Capacity;
        public float CapacityUsed;
        public float Reserved;      // eitr held down by working auras
        public float AttackSurcharge;  // effects fed to an attack or a bow shot
        public float BlockSurcharge;

        public bool OverCapacity { get { return this.CapacityUsed > this.Capacity + 0.001f; } }

        public IEnumerable<Node> Working(Role r)
        {
            return this.Nodes.Values.Where(n => n.Works && n.Def.Role == r);
        }

        public IEnumerable<Node> Triggers(TriggerEvent e)
        {
            return this.Nodes.Values.Where(n => n.Works && n.Def.Role == Role.Trigger && n.Def.Event == e);
        }
    }

    // The board rules, as pure functions.
    public static class GemBoard
    {
        // one hex, six neighbours; centre cell plus rings 1–2 = 19 cells
        public static readonly (int, int)[] Dirs = { (1, 0), (0, 1), (-1, 1), (-1, 0), (0, -1), (1, -1) };

        /// <summary>
        /// Cell order is the fixed order every rule below relies on: centre, then ring 1, then ring
        /// 2, each ring walked the same way.
        /// </summary>
        public static readonly Cell[] Cells = Build();

        static Cell[] Build()
        {
            var list = new List<Cell>();
            // the start sockets: four open, the rest have to be unlocked
            var open = new HashSet<(int, int)> { (0, 0), (1, 0), (-1, 1), (0, -1) };
            list.Add(new Cell("c00", 0, 0, true));
            int n = 1;
            for (int ring = 1; ring <= 2; ring++)
            {
                // Each ring starts at Dirs[4] times the ring number and walks the six sides; ring
                // 1 gives c01–c06, ring 2 gives c07–c18.
                int q = Dirs[4].Item1 * ring, r = Dirs[4].Item2 * ring;
                for (int side = 0; side < 6; side++)
                    for (int step = 0; step < ring; step++)
                    {
                        // Ids are two digits, so ordinal order matches build order up to c99.
                        list.Add(new Cell("c" + n.ToString("00", CultureInfo.InvariantCulture), q, r, open.Contains((q, r))));
                        n++;
                        q += Dirs[side].Item1;
                        r += Dirs[side].Item2;
                    }
            }
            return list.ToArray();
        }

        static Dictionary<string, Cell> byId;

        public static Cell CellOf(string id)
        {
            // The id lookup is built lazily on first use.
            if (byId == null)
            {
                byId = new Dictionary<string, Cell>();
                foreach (Cell c in Cells) byId[c.Id] = c;
            }
            Cell found;
            return id != null && byId.TryGetValue(id, out found) ? found : null;
        }

        public static Cell At(int q, int r)
        {
            // A linear scan over the cells, which is cheap on a board this size.
            foreach (Cell c in Cells) if (c.Q == q && c.R == r) return c;
            return null;
        }

        public static IEnumerable<Cell> Neighbours(Cell c)
        {
            foreach (var d in Dirs)
            {
                Cell n = At(c.Q + d.Item1, c.R + d.Item2);
                if (n != null) yield return n;
            }
        }

        public static bool Adjacent(Cell a, Cell b)
        {
            foreach (var d in Dirs)
                if (a.Q + d.Item1 == b.Q && a.R + d.Item2 == b.R) return true;
            return false;
        }

        // Why a trigger does not feed an effect, or null. The reason is shown on the effect.
        public static string WhyNotFeed(GemDef trigger, GemDef effect)
        {
            if (trigger.Role != Role.Trigger || effect.Role != Role.Effect) return L.Id("gem.why.not-pair", "Not a trigger and an effect");
            // Every bit the effect needs must be provided; the first missing need, checked in this
            // order, names the reason.
            if ((effect.Needs & ~trigger.Provides) != 0)
            {
                if ((effect.Needs & Ctx.Incoming) != 0) return L.Id("gem.why.needs-incoming", "Needs an incoming hit: block or parry");
                if ((effect.Needs & Ctx.Projectile) != 0) return L.Id("gem.why.needs-shot", "Needs a shot: a hit trigger");
                if ((effect.Needs & Ctx.Death) != 0) return L.Id("gem.why.needs-death", "Needs a kill: a kill trigger");
                if ((effect.Needs & Ctx.BleedLeft) != 0) return L.Id("gem.why.needs-bleed", "Needs a bleeding kill");
                if ((effect.Needs & Ctx.Target) != 0) return L.Id("gem.why.needs-target", "Needs a living target");
                return L.Id("gem.why.context", "The trigger does not give what the effect needs");
            }
            // NeedsAny is met by any one of its bits.
            if (effect.NeedsAny != Ctx.None && (effect.NeedsAny & trigger.Provides) == 0) return L.Id("gem.why.needs-target", "Needs a living target");
            // the fire death effect feeds only on a burning kill, a narrower thing than every kill
            if (effect.Id == "effect-death-fire" && trigger.Event != TriggerEvent.KillBurning) return L.Id("gem.why.needs-burning", "Needs a burning kill");
            return null;
        }

        // whether a support reaches an aura or an effect — kind-specific
        public static bool Supports(GemDef support, GemDef target)
        {
            if (support.Role != Role.Support) return false;
            // An effect takes a support when their tags overlap; aura-self never reaches an
            // effect.
            if (target.Role == Role.Effect) return (support.Accepts & target.Tags) != 0 && support.Id != "aura-self";
            if (target.Role != Role.Aura) return false;

            if (target.Gifts) return true;                              // a ward takes any gift support
            // A Circle of Malice takes only these four supports, whatever their tags.
            if (target.Malice) return support.Id == "support-curse-power" || support.Id == "wide" || support.Id == "economy" || support.Id == "duration";
            if (support.Id == "aura-self") return (target.Tags & Tag.BuffAura) != 0;
            return (support.Accepts & target.Tags) != 0;
        }

        // The whole scheme on the board as given: same board, same character — same result.
        public static Scheme Resolve(BoardState b, float capacity, float rawMaxEitr, float reserveEfficiency, float fullEitr = -1)
        {
            // Reserves count from the full eitr; with no full value given, full is raw.
            if (fullEitr < 0) fullEitr = rawMaxEitr;

            var s = new Scheme { Capacity = capacity };

            // 1  place what is there
            foreach (Cell c in Cells)
            {
                GemInstance g = b.At(c.Id);
                // A gem on a locked cell is ignored, as if the cell were empty.
                if (g != null && b.IsOpen(c.Id)) s.Nodes[c.Id] = new Node { Cell = c, Gem = g };
            }

            Node N(Cell c)
            {
                Node n;
                return c != null && s.Nodes.TryGetValue(c.Id, out n) ? n : null;
            }

            // 2  every effect is wired to one neighbour: the chosen trigger if it can feed it, else the
            //    first that can. A Circle feeds only a curse.
            foreach (Node e in s.Nodes.Values.Where(n => n.Def.Role == Role.Effect).OrderBy(n => n.Cell.Id, StringComparer.Ordinal).ToArray())
            {
                var fed = new List<Node>();
                string whyNot = null;
                foreach (Cell c in Neighbours(e.Cell))
                {
                    Node n = N(c);
                    if (n == null) continue;
                    if (n.Def.Role == Role.Trigger)
                    {
                        string why = WhyNotFeed(n.Def, e.Def);
                        if (why == null) fed.Add(n);
                        else if (whyNot == null) whyNot = why;
                    }
                    else if (n.Def.Malice && e.Def.IsCurse) fed.Add(n);
                }
                if (fed.Count == 0)
                {
                    // Inert means a trigger is adjacent but cannot feed this effect; Idle means
                    // nothing is there to feed it. Only the first refusal is kept.
                    e.State = whyNot != null ? NodeState.Inert : NodeState.Idle;
                    e.Why.Add(whyNot ?? (e.Def.IsCurse ? L.Id("gem.why.curse-no-input", "No trigger or Circle of Malice next to it") : L.Id("gem.why.no-trigger", "No trigger next to it")));
                    continue;
                }

                Node pick = null;
                string chosen;
                if (b.Input.TryGetValue(e.Cell.Id, out chosen))
                    pick = fed.FirstOrDefault(x => x.Cell.Id == chosen);
                // A chosen input that is absent or cannot feed falls back to the first that can,
                // so a stale choice never unwires an effect.
                e.Input = pick ?? fed[0];
                if (e.Input.Def.Malice) e.Input.Curses.Add(e);
                else e.Input.Effects.Add(e);
            }

            // 3  supports reach what they reach
            foreach (Node sp in s.Nodes.Values.Where(n => n.Def.Role == Role.Support).OrderBy(n => n.Cell.Id, StringComparer.Ordinal).ToArray())
            {
                foreach (Cell c in Neighbours(sp.Cell))
                {
                    Node n = N(c);
                    if (n == null) continue;
                    // Supports never act on other supports or on triggers.
                    if (n.Def.Role == Role.Support || n.Def.Role == Role.Trigger) continue;
                    if (Supports(sp.Def, n.Def)) { sp.Supporting.Add(n); n.Supports.Add(sp); }
                }
                if (sp.Supporting.Count == 0)
                {
                    sp.State = NodeState.Idle;
                    sp.Why.Add(L.Id("gem.why.no-target", "Nothing next to it takes this support"));
                }
            }

            // Triggers wired only to curses through a Circle do not exist; a trigger with no
            // effects is idle.
            foreach (Node t in s.Nodes.Values.Where(n => n.Def.Role == Role.Trigger))
                if (t.Effects.Count == 0)
                {
                    t.State = NodeState.Idle;
                    t.Why.Add(L.Id("gem.why.no-effect", "No compatible effect next to it"));
                }

            // support mods are folded once, here, so a scheme carries its numbers
            foreach (Node e in s.Nodes.Values)
                foreach (Node sp in e.Supports)
                    e.Mods.Add(SupportOn(sp.Gem, e.Def));

            // 4  capacity: each node's spend — a support's is per target it serves
            foreach (Node n in s.Nodes.Values)
            {
                float cost = n.Def.P("capacity");
                // A support serving three targets costs three times its capacity; one serving none
                // still costs one share.
                n.Capacity = n.Def.Role == Role.Support ? cost * Mathf.Max(1, n.Supporting.Count) : cost;
                s.CapacityUsed += n.Capacity;
            }

            // 5  auras reserve one by one in cell order; what no longer fits is suspended.
            //    Off is stored on the board.
            float total = 0f;
            // Cell-id order decides which auras keep their eitr when not all fit: earlier cells
            // reserve first.
            foreach (Node a in s.Nodes.Values.Where(n => n.Def.Role == Role.Aura).OrderBy(n => n.Cell.Id, StringComparer.Ordinal).ToArray())
            {
                a.Reserve = ReserveOf(a, reserveEfficiency, fullEitr);
                // An aura switched off reserves nothing, yet its Reserve is still set so the UI
                // can show it.
                if (!b.On.Contains(a.Cell.Id)) { a.State = NodeState.Off; a.Why.Add(L.Id("gem.why.off", "Switched off")); continue; }
                // An idle Circle or ward still goes on to reserve eitr if it fits.
                if (a.Def.Malice && a.Curses.Count == 0) { a.State = NodeState.Idle; a.Why.Add(L.Id("gem.why.no-curse", "No curse next to it")); }
                if (a.Def.Gifts && a.Supports.Count == 0) { a.State = NodeState.Idle; a.Why.Add(L.Id("gem.why.no-support", "No support next to it")); }

                // Each aura is checked against what is left of raw eitr after the auras before it.
                if (!Reservation.Fits(fullEitr, rawMaxEitr - total, a.Reserve))
                {
                    a.State = NodeState.Suspended;
                    a.Why.Add(string.Format(L.Id("gem.why.eitr", "Not enough maximum eitr to reserve {0}"), Mathf.CeilToInt(a.Reserve)));
                    continue;
                }
                // A suspended aura adds nothing to the total, so a later, cheaper aura can still
                // fit.
                total += a.Reserve;
            }
            s.Reserved = total;

            // 5b  an effect whose Circle does not work does not work either
            foreach (Node e in s.Nodes.Values.Where(n => n.Def.Role == Role.Effect && n.Input != null && n.Input.Def.Malice))
                if (!NodeWorks(e.Input))
                {
                    e.State = NodeState.Idle;
                    e.Why.Add(L.Id("gem.why.circle-off", "Its Circle of Malice is not working"));
                }

            // 6  over capacity: nothing works, and no aura holds eitr
            if (s.OverCapacity)
            {
                foreach (Node n in s.Nodes.Values)
                {
                    // Off, Inert and Suspended keep their state, but every node gets the capacity
                    // reason first.
                    if (n.State == NodeState.Working || n.State == NodeState.Idle) n.State = NodeState.OverCapacity;
                    n.Why.Insert(0, L.Id("gem.why.capacity", "The board is over capacity"));
                }
                // Over capacity, no eitr stays reserved, though each aura's Reserve remains for
                // display.
                s.Reserved = 0;
            }

            // 7  a working trigger's payload adds what it feeds to its own cost
            foreach (Node t in s.Nodes.Values.Where(n => n.Works && n.Def.Role == Role.Trigger))
            {
                float costPer = t.Def.P("cost");
                float suport = Tunables.Of("gem.board.support-cost");
                float sum = 0;
                foreach (Node e in t.Effects)
                {
                    if (!e.Works) continue;  // an effect that does not work is not paid
                    // supports add; a duration raise adds half its share
                    sum += (costPer + suport * e.Supports.Count) * e.Mods.CostMore
                           * (1f + e.Mods.DurationInc * 0.5f * (e.Def.Tags.HasFlag(Tag.Duration) ? 1 : 0));
                }
                t.Surcharge = sum;
                // Block and parry payloads are charged to blocking; every other event is charged
                // to attacks.
                if (t.Def.Event == TriggerEvent.Block || t.Def.Event == TriggerEvent.Parry) s.BlockSurcharge += sum;
                else s.AttackSurcharge += sum;
            }

            return s;
        }

        // How much eitr an aura holds while it works: a share of the character's full eitr plus a
        // flat rate per support it has, and for a Circle a rate per curse it feeds, raised by the
        // curse-power supports on those curses. Efficiency lowers it, to no less than a tenth.
        public static float ReserveOf(Node a, float efficiency, float fullEitr)
        {
            GemDef d = a.Def;
            // A negative full eitr counts as zero.
            float flat = d.P("reserve-share") * Mathf.Max(0, fullEitr);
            // A ward uses its own per-support rate; other auras use the board-wide tunable.
            float rate = d.Gifts ? d.P("per-support") : Tunables.Of("gem.board.support-reserve");
            flat += rate * a.Supports.Count;

            if (d.Malice)
            {
                flat += d.P("per-curse") * a.Curses.Count;

                foreach (Node curse in a.Curses)
                    foreach (Node sup in curse.Supports)
                        if (sup.Def.Id == "support-curse-power") flat += GemCatalog.Value(sup.Def, "shorter", sup.Gem.Rank) * d.P("per-curse");
            }

            flat *= a.Mods.CostMore;   // a cost mod is an eitr mod, and this is eitr
            // Efficiency at 0.9 or above leaves a tenth; for example, 40 eitr at 0.95 efficiency
            // holds 4.
            return Mathf.Max(0, flat * Mathf.Max(0.1f, 1f - efficiency));
        }

        static bool NodeWorks(Node n)
        {
            return n != null && n.Works;
        }

        // What one support gem does to one target, read from the catalog at its placed rank
        public static SupportMods SupportOn(GemInstance sp, GemDef target)
        {
            GemDef d = sp.Def;
            int r = sp.Rank;
            float V(string p) { return Value(d, p, r); }
            var m = new SupportMods();
            m.Rows.AddRange(Rows(d, r));

            switch (d.Id)
            {
                case "extra-projectile":
                case "chain":
                case "pierce":
                    m.DamageMore = 1f - V("less");
                    break;
                case "wide":
                    m.AreaInc = V("area");
                    // Wide on an aura without the Damage tag takes its penalty from effect instead
                    // of damage.
                    if (target.Role == Role.Aura && (target.Tags & Tag.Damage) == 0)
                        m.EffectInc = -V("less");                                   // a non-damage aura loses effect instead
                    else
                        m.DamageMore = 1f - V("less");
                    break;
                case "duration":
                    m.DurationInc = V("longer");
                    m.CostMore = 1f + V("cost");
                    // Duration stretches a curse by the same fraction it adds to duration.
                    if (target.IsCurse) m.CurseDurationMore = 1f + V("longer");
                    break;
                case "buildup":
                    m.BuildupMore = 1f + V("more");
                    m.DamageMore = 1f - V("less");
                    break;
                case "economy":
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
                    m.SelfOnly = true;
                    m.EffectInc = V("more");
                    break;
                case "ailment-burst":
                    m.BurstShare = V("share");
                    break;
                case "support-shock":
                    m.ShockMore = 1f + V("more");
                    break;
                case "support-heart":
                    m.HeartLifeShare = V("life");
                    m.HeartSelfShare = V("self");
                    break;
                case "support-curse-power":
                    m.CurseEffectInc = V("more");
                    if (target.IsCurse) m.CurseDurationMore = 1f - V("shorter");
                    break;
            }
            return m;
        }

        // capacity: a small start plus growth from spent points, capped, and flat rows added
        public static float CapacityOf(int spentPoints, float flatRows)
        {
            // Per is at least one, so the division below can never be by zero.
            float per = Mathf.Max(1, Tunables.Of("gem.board.capacity-per-points"));
            // For example, 25 points at 10 per point give 2 growth, capped by the growth maximum;
            // negative points count as zero.
            float growth = Mathf.Min(Tunables.Of("gem.board.capacity-growth-max"), Mathf.Floor(Mathf.Max(0, spentPoints) / per));
            // Flat rows can be negative, but total capacity never drops below zero.
            return Mathf.Max(0, Tunables.Of("gem.board.capacity") + growth + flatRows);
        }
    }
}
