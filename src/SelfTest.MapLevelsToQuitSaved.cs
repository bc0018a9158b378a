/*
 * Helpers and steps for an in-game self-test of hall-map boards. Inventory items are counted and
 * found by their drop prefab name. The level check opens a board window, puts a later biome's room
 * on the second cell of the board's open route, and checks that exactly one item was spent and the
 * board holds one cell, first for an early gate and then for a Deep North gate. Test state can be
 * written to a config file, and the game can end either by a forced kill with no saving or by a
 * normal quit that lets the game save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        /// <summary>
        /// Adds up the stacks of every item whose drop prefab is named id, skipping items with no
        /// drop prefab; stacks of 3 and 2 give 5, and no match gives 0.
        /// </summary>
        private static int Have(Player p, string id) => p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == id).Sum(i => i.m_stack);
        /// <summary>
        /// Returns the first matching item, or null when the player has none.
        /// </summary>
        private static ItemDrop.ItemData One(Player p, string id) => p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == id);
        // the client's packets not yet applied
        private static int Pend(Player p) => HallMapClient.Unapplied(p);

        // The rune of the last logged entry that ended in ":1", or "" when there is none.
        private static string FindLoggedRune(string g, Player p)
        {
            // When Peek returns null, the null-conditional chain leaves last null and the method
            // returns "".
            var session = HallMapServer.Peek(g, p.GetPlayerID());
            var last = session?.Log.LastOrDefault(x => x.EndsWith(":1"));
            if (last == null) return "";
            // Cuts at the first colon, so "abc:1" gives "abc".
            return last.Substring(0, last.IndexOf(':'));
        }
        /// <summary>
        /// Scans rows from the bottom and columns left to right, leaving out the top row, and
        /// returns the first closed cell as (column, row).
        /// </summary>
        private static (int, int) ClosedCell(HallMap b)
        {
            for (int r = 0; r < b.H - 1; r++)
                for (int c = 0; c < b.W; c++)
                    if (HallMapBoard.KindOf(b, c, r) == HallMapBoard.CellKind.Closed) return (c, r);
            // With no closed cell, it falls back to column 0 of the top row.
            return (0, b.H - 1);
        }

        // Rooms of later biomes go onto an early board and onto a Deep North board.
        private static IEnumerator MapLevels(Player p, string gLow, string gNorth)
        {
            Line("  -- levels");
            HallMapWindow.Open(gLow);
            yield return Until(() => HallMapWindow.Session != null, 5f);
            yield return W(0.4f);
            var s = HallMapWindow.Session;
            // Takes the route's second entry as (column, row), so the route must have at least two
            // entries.
            var start = HallMapBoard.OpenRoute(s.Board)[1];
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("PT_HallRoom_Armory_Swamp"), 1);  // a later biome goes onto any board
            // The count is taken before spending, so the check below can require exactly one
            // fewer.
            int swamp = Have(p, "PT_HallRoom_Armory_Swamp");
            HallMapClient.Spend(p.GetInventory(), One(p, "PT_HallRoom_Armory_Swamp"), gLow, HallMapServer.Op.Place, -1, start.Item1, start.Item2, null);
            yield return Settled(p);
            // Requiring one cell only holds on a board that had no cells before this placement.
            Ac(Have(p, "PT_HallRoom_Armory_Swamp") == swamp - 1 && HallMapWindow.Session.Board.Cells.Count == 1,
                "a later biome's room goes onto an early board (" + (HallMapClient.LastWhy ?? "placed") + ")");
            HallMapWindow.Close();
            // a Deep North book takes every biome's room as well
            HallMapWindow.Open(gNorth);
            // Waiting on the gate as well keeps the earlier session from being taken for the new
            // one.
            yield return Until(() => HallMapWindow.Session != null && HallMapWindow.Session.Gate == gNorth, 5f);
            yield return W(0.4f);
            // On failure, the coroutine ends here and the Ash placement is skipped.
            s = HallMapWindow.Session; if (s == null || s.Gate != gNorth) { Ac(false, "the Deep North book did not open"); yield break; }
            start = HallMapBoard.OpenRoute(s.Board)[1];
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("PT_HallRoom_Armory_Ash"), 1);
            int ash = Have(p, "PT_HallRoom_Armory_Ash");
            HallMapClient.Spend(p.GetInventory(), One(p, "PT_HallRoom_Armory_Ash"), gNorth, HallMapServer.Op.Place, -1, start.Item1, start.Item2, null);
            yield return Settled(p);
            Ac(Have(p, "PT_HallRoom_Armory_Ash") == ash - 1 && HallMapWindow.Session.Board.Cells.Count == 1,
                "a Deep North book takes rooms like any other (owner 07.11.2026): " + (HallMapClient.LastWhy ?? "placed"));
            HallMapWindow.Close();
        }

        // State kept in a file across a game restart.
        private static string RsFile => Path.Combine(Paths.ConfigPath, "pov-hmrestart.txt");
        /// <summary>
        /// Writes one key=value line per entry and replaces the file's earlier content.
        /// </summary>
        private static void RsWrite(Dictionary<string, string> d) => File.WriteAllLines(RsFile, d.Select(kv => kv.Key + "=" + kv.Value));
        private static void Kill()
        {
            // a forced kill: neither the world nor the character is saved
            Line("  (the game process is killed now - no world save, no character save)");
            // The text is written before the kill because no code runs after it.
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, nt.ToString());
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
        private static IEnumerator PutTop(Player p, string room = "PT_HallRoom_BossRoom_Ash")     // a boss room on the board's top row
        {
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(room), 1);
            var b = HallMapWindow.Session.Board;
            // Needs an open window session, and places at the board's BossC column on row H-1.
            HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, room), b.BossC, b.H - 1);
            yield return Settled(p);
        }
        /// <summary>
        /// A missing key reads as "".
        /// </summary>
        private static string CD(Player p, string k) { return p.m_customData.TryGetValue(k, out var v) ? v : ""; }
        private static IEnumerator QuitSaved()
        {
            Line("  hallmaps: quitting to desktop - world and character saved by the game");
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, nt.ToString());
            // The endless wait below keeps this coroutine from returning, so the caller never goes
            // on while the game shuts down.
            Application.Quit();
            while (true) yield return W(1f);
        }
        /// <summary>
        /// For ids "A" and "B", this gives "A:2,B:0".
        /// </summary>
        private static string Bag(Player p, params string[] ids) => string.Join(",", ids.Select(id => id + ":" + Have(p, id)));
    }
}
