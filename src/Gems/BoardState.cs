/*
 * Keeps the player's gem board: which cells are unlocked, the gem in each cell, the trigger each
 * effect is wired to, which auras are on, and receipts. The whole board round-trips through one
 * pipe-separated string. Fresh starts a board with only the start sockets unlocked. Parse rebuilds
 * a board from the string and drops unlocked ids and gem cells that GemBoard.CellOf does not know.
 * Copy serializes and then parses again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PassiveTree.Gems
{
    // The board: the part the player builds, versioned and saved as one string. Cells hold a gem or
    // nothing; the start sockets are open from the board, more are unlocked later.
    public sealed class BoardState
    {
        /// <summary>
        /// Written after the "v" prefix. Parse accepts only versions 1 through this value.
        /// </summary>
        public const int Schema = 1;

        public int Revision;
        public readonly HashSet<string> Unlocked = new HashSet<string>();
        public readonly Dictionary<string, GemInstance> Cells = new Dictionary<string, GemInstance>();  // cell id → gem
        public readonly Dictionary<string, string> Input = new Dictionary<string, string>();            // effect cell → chosen trigger cell
        public readonly HashSet<string> On = new HashSet<string>();                                     // auras switched on
        public readonly List<string> Receipts = new List<string>();

        public static BoardState Fresh()
        {
            var b = new BoardState();
            foreach (Cell c in GemBoard.Cells) if (c.StartOpen) b.Unlocked.Add(c.Id);
            return b;
        }

        public bool IsOpen(string cell)
        {
            return this.Unlocked.Contains(cell);
        }

        public GemInstance At(string cell)
        {
            GemInstance g;
            // A null id or an empty cell both give null, so callers can pass a missing neighbour
            // id.
            return cell != null && this.Cells.TryGetValue(cell, out g) ? g : null;
        }

        // v<schema>|<revision>|<unlocked,cells,…>|<cell>=<gem>;…|<effect>=<trigger>;…|<aura cells>|<receipts>
        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append("v").Append(Schema).Append('|').Append(this.Revision.ToString(CultureInfo.InvariantCulture)).Append('|');
            // Sets and maps are written in ordinal order, so the same board always gives the same
            // string, whatever the insertion order.
            sb.Append(string.Join(",", this.Unlocked.OrderBy(x => x, StringComparer.Ordinal))).Append('|');
            sb.Append(string.Join(";", this.Cells.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + k.Value.Raw))).Append('|');
            sb.Append(string.Join(";", this.Input.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + k.Value))).Append('|');
            sb.Append(string.Join(",", this.On.OrderBy(x => x, StringComparer.Ordinal))).Append('|');
            // Only the last 32 receipts are kept. With 40 receipts, the first 8 are skipped.
            sb.Append(string.Join(",", this.Receipts.Skip(Math.Max(0, this.Receipts.Count - 32))));
            return sb.ToString();
        }

        public static BoardState Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            var parts = raw.Split('|');
            // Six sections are required; the seventh, receipts, may be absent.
            if (parts.Length < 6 || !parts[0].StartsWith("v", StringComparison.Ordinal)) return null;
            int schema;
            if (!int.TryParse(parts[0].Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out schema)) return null;
            if (schema < 1 || schema > Schema) return null;  // a board from a newer schema is refused
            var b = new BoardState();
            int rev;
            // A revision that does not parse leaves Revision at 0 instead of rejecting the board.
            if (int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out rev)) b.Revision = rev;
            foreach (string id in parts[2].Split(','))
                if (GemBoard.CellOf(id) != null) b.Unlocked.Add(id);
            // Start sockets are added back even when the saved list leaves them out.
            foreach (Cell c in GemBoard.Cells) if (c.StartOpen) b.Unlocked.Add(c.Id);   // the start sockets are always open
            foreach (string pair in parts[3].Split(';'))
            {
                int eq = pair.IndexOf('=');
                // A result of 0 or less skips the single empty entry that splitting an empty
                // section gives, and skips pairs with an empty cell id.
                if (eq <= 0) continue;
                string cell = pair.Substring(0, eq);
                GemInstance gem = GemInstance.Parse(pair.Substring(eq + 1));
                if (gem != null && GemBoard.CellOf(cell) != null) b.Cells[cell] = gem;
            }
            foreach (string pair in parts[4].Split(';'))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                // Entries are stored without checks; Resolve falls back to the first feeding
                // neighbour when the chosen trigger cannot feed.
                b.Input[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }
            foreach (string id in parts[5].Split(',')) if (id.Length > 0) b.On.Add(id);
            if (parts.Length > 6) foreach (string r in parts[6].Split(',')) if (r.Length > 0) b.Receipts.Add(r);
            return b;
        }

        public BoardState Copy()
        {
            // If the round trip fails, a fresh board is returned, so Copy never gives null.
            return Parse(this.Serialize()) ?? Fresh();
        }
    }
}
