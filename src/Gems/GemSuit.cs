/*
 * Decides which skill gems the player can use right now. Hotbar reads the first inventory row and
 * Board lists the gems in open board cells. Fits tests one gem by its role: techniques and spells
 * are checked against hotbar items, while triggers and supports are checked against board gems.
 * Sections groups the given support gems under each board gem they attach to.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>Which gems suit what the player carries and what the board holds:
    /// the hotbar, the open board cells, and the supports each socketed gem can
    /// take.</summary>
    public static class GemSuit
    {
        /// <summary>The palette is the first row of the hotbar.</summary>
        public const int HotbarSlots = 8;

        /// <summary>
        /// Reads columns 0 to 7 of inventory row 0 and skips empty slots and items without shared
        /// data. A null player or inventory yields an empty list, never null.
        /// </summary>
        public static List<ItemDrop.ItemData> Hotbar(Player p)
        {
            var items = new List<ItemDrop.ItemData>();
            var inv = p?.GetInventory();
            if (inv == null) return items;
            for (var x = 0; x < HotbarSlots; x++)
            {
                var it = inv.GetItemAt(x, 0);
                if (it?.m_shared != null) items.Add(it);
            }
            return items;
        }

        public static bool Fits(Player p, GemDef g, List<ItemDrop.ItemData> bar, List<GemDef> board)
        {
            if (g == null || p == null) return false;
            switch (g.Role)
            {
                case Role.Technique:
                    return bar.Any(it => GemGrants.OnItem(g, p, it));
                case Role.Effect:
                    if (!g.IsCastSpell) return false;
                    // Staff-spell gems only need some caster item on the bar. Gems that replace an
                    // ability use the same item check as techniques.
                    if (StaffSpells.Of(g) != null)
                        return bar.Any(SpellGems.Caster);
                    if (g.Replaces != ActionSlot.None)
                        return bar.Any(it => GemGrants.OnItem(g, p, it));
                    return bar.Any(it => SpellGems.MayCast(g, it));
                case Role.Trigger:
                    // A trigger fits when at least one effect gem on the board draws no refusal
                    // reason from WhyNotFeed.
                    return board.Any(e => e.Role == Role.Effect
                        && GemBoard.WhyNotFeed(g, e) == null);
                case Role.Support:
                    return board.Any(t => GemBoard.Supports(g, t));
            }
            return false;
        }

        public static List<(string Cell, GemDef Def)> Board()
        {
            var s = GemPlayer.State;
            var list = new List<(string, GemDef)>();
            if (s == null) return list;
            foreach (var cell in GemBoard.Cells)
            {
                var gi = s.At(cell.Id);
                // Cells are visited in GemBoard.Cells order, and a gem socketed in a closed cell
                // is left out.
                if (gi?.Def != null && s.IsOpen(cell.Id)) list.Add((cell.Id, gi.Def));
            }
            return list;
        }

        public static List<(string Cell, GemDef Target, List<GemDef> Supports)> Sections(
            IEnumerable<GemDef> supports)
        {
            var sup = supports.Where(s => s.Role == Role.Support).ToList();
            var chips = new List<(string, GemDef, List<GemDef>)>();
            foreach (var (cell, t) in Board())
            {
                // Support gems on the board are never targets, and targets with no matching
                // support are dropped, so every returned list is non-empty.
                if (t.Role == Role.Support) continue;
                var fits = sup.Where(s => GemBoard.Supports(s, t)).ToList();
                if (fits.Count > 0) chips.Add((cell, t, fits));
            }
            return chips;
        }
    }
}
