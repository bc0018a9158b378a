/*
 * Holds one character's board with its text record, plus the node graph and totals an evaluation
 * derives from it. BoardState.Serialize writes eight '|'-separated sections in a fixed order, and
 * Parse reads them back. On the way in, Parse drops unknown cell ids, re-grants start-open cells
 * and re-reads every gem through GemInstance.Parse, which may re-rank older records. Copy relies
 * on that round trip. Node and Scheme carry the derived view, and Scheme queries working nodes by
 * role or trigger event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Gems
{
    /// <summary>
    /// A character's board: the opened cells, the gems in them, dormant records, pad inputs, the on and
    /// off sets and recent receipts. Serialize and Parse hold the wire format.
    /// </summary>
    public sealed class BoardState
    {
        /// <summary>
        /// Highest version Parse accepts in section 0; a record tagged with a larger number is
        /// rejected whole.
        /// </summary>
        public const int Schema = 1;

        /// <summary>
        /// Left at 0 when Parse cannot read section 1 as a number.
        /// </summary>
        public int Revision;
        public readonly HashSet<string> Unlocked = new HashSet<string>();
        public readonly Dictionary<string, GemInstance> Cells = new Dictionary<string, GemInstance>();
        /// <summary>
        /// Raw text kept for cells whose gem type the catalog cannot resolve; it is written back
        /// unchanged unless a live gem holds the same cell.
        /// </summary>
        public readonly Dictionary<string, string> Dormant = new Dictionary<string, string>();
        /// <summary>
        /// Parse splits each entry at its first '=', so a key must not contain '=' while a value
        /// may; neither may contain ';' or '|'.
        /// </summary>
        public readonly Dictionary<string, string> Input = new Dictionary<string, string>(); // pads: cell → item
        public readonly HashSet<string> On = new HashSet<string>();  // switched on
        public readonly HashSet<string> Off = new HashSet<string>(); // explicitly off
        /// <summary>Recent receipts, oldest first; the wire form keeps the last 32.</summary>
        public readonly List<string> Receipts = new List<string>();

        /// <summary>
        /// Only start-open cells are unlocked; every other collection is empty and Revision is 0.
        /// </summary>
        public static BoardState Fresh()
        {
            BoardState s = new BoardState();
            foreach (Cell c in GemBoard.Cells)
                if (c.StartOpen) s.Unlocked.Add(c.Id);
            return s;
        }

        /// <summary>
        /// The home cell counts as open without being unlocked, and a sealed cell stays closed even
        /// when its id is in Unlocked.
        /// </summary>
        public bool IsOpen(string cell) { return GemBoard.IsHome(cell) || (Unlocked.Contains(cell) && !GemBoard.IsSealed(cell)); }

        public GemInstance At(string cell)
        {
            GemInstance g;
            // The null check matters because Dictionary.TryGetValue throws on a null key; an empty
            // cell also yields null.
            return cell != null && Cells.TryGetValue(cell, out g) ? g : null;
        }

        /// <summary>"v1|rev|unlocked|cells|input|on|receipts|off". Keys within each list section sorted, so the
        /// same board always serializes to the same text. Each gem's raw is the 4-field “Id~Iid~Rank~Rev” form
        /// (GemInstance.Raw), so rank, rev, and iid round-trip losslessly; a dormant record rides
        /// in the same section as its stored text.</summary>
        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("v").Append(Schema).Append('|')
              .Append(Revision.ToString(CultureInfo.InvariantCulture)).Append('|');
            // Ordinal sorting makes the text independent of HashSet order and of culture.
            sb.Append(string.Join(",", Unlocked.OrderBy(x => x, StringComparer.Ordinal))).Append('|');
            // A dormant entry is left out when Cells has the same key, so each cell appears once.
            // For example, cell "a" holding both a gem and a dormant record writes only its gem's
            // Raw.
            sb.Append(string.Join(";", Cells.Select(k => new KeyValuePair<string, string>(k.Key, k.Value.Raw))
                .Concat(Dormant.Where(k => !Cells.ContainsKey(k.Key))).OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + k.Value))).Append('|');
            sb.Append(string.Join(";", Input.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + k.Value))).Append('|');
            sb.Append(string.Join(",", On.OrderBy(x => x, StringComparer.Ordinal))).Append('|');
            // Receipts are not sorted; the last 32 go out in stored order. With 40 stored, entries
            // 8 through 39 are written, and the list itself is not trimmed.
            sb.Append(string.Join(",", Receipts.Skip(Math.Max(0, Receipts.Count - 32)))).Append('|'); // cap the wire form
            // No trailing '|', so the text has exactly eight sections.
            sb.Append(string.Join(",", Off.OrderBy(x => x, StringComparer.Ordinal)));
            return sb.ToString();
        }

        public static BoardState Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            string[] p = raw.Split('|');
            // Sections 6 and 7 are optional, so older six- or seven-section records still load.
            if (p.Length < 6 || !p[0].StartsWith("v", StringComparison.Ordinal)) return null;
            // The version must parse and lie in 1..Schema, so "v0" and "v2" both return null.
            int schema; if (!int.TryParse(p[0].Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out schema) || schema < 1 || schema > Schema) return null;
            BoardState s = new BoardState();
            int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Revision);
            foreach (string id in p[2].Split(','))
                if (GemBoard.CellOf(id) != null) s.Unlocked.Add(id);
            // the cells a fresh board opens are re-granted on every load
            foreach (Cell c in GemBoard.Cells) if (c.StartOpen) s.Unlocked.Add(c.Id);
            // Splitting at the first '=' lets the gem record itself hold '='. Keyless entries are
            // skipped, including the single empty string an empty section splits into.
            foreach (string kv in p[3].Split(';'))
            {
                int eq = kv.IndexOf('=');
                if (eq <= 0) continue;
                string cell = kv.Substring(0, eq), rec = kv.Substring(eq + 1);
                // The record is parsed before its cell is checked, so a merged record on an
                // unknown cell still increments GemInstance.Merges.
                var gem = GemInstance.Parse(rec);
                if (GemBoard.CellOf(cell) == null) continue;
                // A failed parse stays dormant only if its type id has a '.' after the first
                // character; other unreadable records are dropped.
                if (gem != null) s.Cells[cell] = gem;
                // a record the catalog does not carry stays in the cell as itself rather than vanishing
                else if (rec.Split('~')[0].IndexOf('.') > 0) s.Dormant[cell] = rec;
            }
            foreach (string kv in p[4].Split(';'))
            {
                int eq = kv.IndexOf('=');
                // Input entries are not checked against the board, and a repeated key keeps its
                // last value.
                if (eq > 0) s.Input[kv.Substring(0, eq)] = kv.Substring(eq + 1);
            }
            foreach (string id in p[5].Split(','))
                if (id.Length > 0) s.On.Add(id);
            // later fields; shorter records parse with the defaults
            if (p.Length > 6) foreach (string n in p[6].Split(','))
                if (n.Length > 0) s.Receipts.Add(n);
            // Sections beyond the eighth are ignored.
            if (p.Length > 7) foreach (string id in p[7].Split(','))
                if (id.Length > 0) s.Off.Add(id);
            return s;
        }

        /// <summary>
        /// Because the copy comes from a text round trip, it shares no GemInstance with the
        /// original and drops receipts past the last 32. The ?? Fresh() fallback returns a fresh
        /// board rather than null when Parse rejects the text.
        /// </summary>
        public BoardState Copy() { return Parse(Serialize()) ?? Fresh(); }
    }

    /// <summary>
    /// A derived node: which board cell, which gem, the state evaluation decided for it, and the support
    /// modifiers applied to it. Why holds the reasons for its state.
    /// </summary>
    public sealed class Node
    {
        public Cell Cell;
        public GemInstance Gem;
        /// <summary>
        /// Dereferences Gem, so a node without a gem throws here.
        /// </summary>
        public GemDef Def { get { return Gem.Def; } }          // the resolved type
        /// <summary>Its working level (GemLevels.Working).</summary>
        public int Rank { get { return GemLevels.Working(Gem); } }
        /// <summary>
        /// Only NodeState.Working makes Works true, and Scheme's queries count only such nodes.
        /// </summary>
        public NodeState State;
        public readonly List<string> Why = new List<string>();
        public readonly List<Node> Effects = new List<Node>();    // what this gem acts on
        public readonly List<Node> Supports = new List<Node>();   // supports acting on it
        public readonly List<Node> Curses = new List<Node>();
        public readonly List<Node> Supporting = new List<Node>(); // nodes it supports
        public SupportMods Mods = new SupportMods();
        public Node Input;                                        // a pad's resolved input
        public float Capacity;
        public float Reserve;
        public float Surcharge;  // this gem's cost increment
        public bool Works { get { return State == NodeState.Working; } }
    }

    /// <summary>
    /// One evaluation's outcome: the nodes, the seated hands, and capacity and reserve.
    /// </summary>
    public sealed class Scheme
    {
        /// <summary>
        /// The first seated hand, or null when there is none.
        /// </summary>
        public Node Hand { get { return Hands.Count > 0 ? Hands[0] : null; } }
        public readonly Dictionary<string, Node> Nodes = new Dictionary<string, Node>();
        public readonly Dictionary<string, string> Dormant = new Dictionary<string, string>(); // records the catalog lacks
        public readonly Dictionary<string, string> ItemHands = new Dictionary<string, string>(); // item → cell
        public readonly List<Node> Hands = new List<Node>();
        public float Capacity, CapacityUsed, Reserved;
        public float AttackSurcharge, BlockSurcharge;
        /// <summary>
        /// The 0.001 margin absorbs float rounding: with Capacity 10, a use of 10.0005 is not over
        /// but 10.002 is.
        /// </summary>
        public bool OverCapacity { get { return CapacityUsed > Capacity + 0.001f; } }
        /// <summary>
        /// Both queries are lazy, filter Nodes again on each enumeration and read Def, so every
        /// node must carry a gem.
        /// </summary>
        public IEnumerable<Node> Working(Role r) { return Nodes.Values.Where(n => n.Works && n.Def.Role == r); }
        public IEnumerable<Node> Triggers(TriggerEvent e) { return Nodes.Values.Where(n => n.Works && n.Def.Role == Role.Trigger && n.Def.Event == e); }
    }
}
