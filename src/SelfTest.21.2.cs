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
        private static void MapValidate()
        {
            Func<RoomType, string> Forest = t => "PT_HallRoom_" + t + "_Forest";
            Line("  -- validate");
            var m = new HallMap { W = 6, H = 7, EntryC = 2, BossC = 3, Level = 20, Biome = Theme.Forest };
            // Clears the bit at index 2 * W, which is row 2, column 0 when cells are laid row by
            // row. Here that is bit 12 on a 6-wide board. WhyNotPlace at (0, 2) below depends on
            // this being the one closed cell.
            m.Mask = HallMapBoard.MaskFallback(m) & ~(1UL << (2 * m.W));     // one closed cell: column 0, row 2
            var swamp = HallMapDefs.Get("PT_HallRoom_Armory_Swamp");
            Ac(HallMapBoard.WhyNotPlace(m, 1, 1, swamp) == null,
                "any room goes into any halls (owner 05.11.2026): a Swamp room (level 43) fits a level 20 board");
            Ac(HallMapBoard.WhyNotPlace(m, 0, 2, HallMapDefs.Get(Forest(RoomType.Armory))) != null, "a closed cell refuses");
            // Row 6 is H - 1 and is held back for the boss room. Cell (2, 0) is the entry because
            // EntryC is 2. Both must refuse even an ordinary Forest room.
            Ac(HallMapBoard.WhyNotPlace(m, 0, 6, HallMapDefs.Get(Forest(RoomType.Armory))) != null
                && HallMapBoard.WhyNotPlace(m, 2, 0, HallMapDefs.Get(Forest(RoomType.Armory))) != null, "the reserved boss row and the entry refuse");
            var bad = HallMapBoard.Validate(m);
            // With no cells, Validate reports a negative PathRooms. That separates "cannot pack"
            // from a path of zero rooms.
            Ac(!bad.Ok && bad.PathRooms < 0, "an empty board cannot be packed: " + bad.Why);
            // a full way in: six rooms from the entry, the boss room at the head
            foreach (var t in new[] { (2, 1), (2, 2), (2, 3), (3, 3), (3, 4), (3, 5) })
                m.Cells.Add(new MapCell { C = t.Item1, R = t.Item2, Room = Forest(t.Item2 % 2 == 0 ? RoomType.Open : RoomType.Armory) });
            m.Cells.Add(new MapCell { C = 3, R = 6, Room = "PT_HallRoom_BossRoom_Forest" });
            var good = HallMapBoard.Validate(m);
            // Six rooms fill rows 1 to 5 of a 7-row board. The boss room is not counted in
            // PathRooms.
            Ac(good.Ok && good.PathRooms == 6, $"a full way packs: {good.PathRooms} rooms ({good.Why ?? "ok"})");
            m.Cells.Add(new MapCell { C = 5, R = 1, Room = Forest(RoomType.Forge) });     // an island: no door joins it
            var lost = HallMapBoard.Validate(m);
            Ac(!lost.Ok && lost.At(5, 1).Any(), "a room not joined to the entrance is named: " + lost.Why);
            // Drops the island at column 5 so the later checks start again from a board that
            // validates.
            m.Cells.RemoveAll(x => x.C == 5);
            Tunables.TestSet("halls.map.min-path", 9);
            { var too = HallMapKnobs.MinPathOf(m); Ac(too == m.H - 2, "the minimum way never asks more than the board's height holds: " + too); }
            // Clears the test value so the cap does not leak into later tests.
            Tunables.TestSet("halls.map.min-path", null);
            // a full way with no fight room is refused
            var fights = HallMapDefs.Rooms.Where(d => d.Biome == Theme.Forest).ToList();
            var was = fights.Select(d => d.Fight).ToList();
            try { foreach (var d in fights) d.Fight = false; var no = HallMapBoard.Validate(m); Ac(!no.Ok, "a way without a fight room is refused: " + no.Why); }
            finally { for (int i = 0; i < fights.Count; i++) fights[i].Fight = was[i]; }
            // the Deep North is a biome like the others
            m.Biome = Theme.North;
            var north = HallMapBoard.Validate(m); Ac(north.Ok, "a Deep North entrance is a biome like the others: " + north.Why);
            m.Biome = Theme.Forest;
            // a room above the board's level is not named: there is no level at placement
            m.Cells.Add(new MapCell { C = 1, R = 2, Room = "PT_HallRoom_Armory_Swamp" });     // Swamp: level 43, an early board is 20
            var soft = HallMapBoard.Validate(m); Ac(!soft.At(1, 2).Any(), "a high room on an early board is not named (owner 05.11.2026, no level at placement): " + soft.Why);
        }

        /// <summary>
        /// Sums stacks over every inventory slot. Items with no drop prefab are skipped, since they
        /// cannot match an id.
        /// </summary>
        private static int Have(Player p, string id) => p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == id).Sum(i => i.m_stack);
        private static ItemDrop.ItemData One(Player p, string id) => p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == id);
        // the client's packets not yet applied
        private static int Pend(Player p) => HallMapClient.Unapplied(p);
        /// <summary>
        /// Waits until the client has applied every packet, giving up after 6 seconds. The short
        /// pause afterward lets the window's session catch up before the next check reads the
        /// board.
        /// </summary>
        private static IEnumerator Settled(Player p)
        {
            yield return Until(() => Pend(p) == 0, 6f);
            yield return W(0.3f);
        }

        // The rune of the last logged entry that ended in ":1", or "" when there is none.
        private static string FindLoggedRune(string g, Player p)
        {
            var session = HallMapServer.Peek(g, p.GetPlayerID());
            var last = session?.Log.LastOrDefault(x => x.EndsWith(":1"));
            if (last == null) return "";
            // Keeps only the part before the first colon. A line such as "X:1" gives "X".
            return last.Substring(0, last.IndexOf(':'));
        }

        // An open cell beside a filled room that is not the boss, and the first closed cell below the boss row.
        private static (int, int) FreeOpen(HallMap b)
        {
            // Rows 0 and H - 1 are skipped because they hold the entry and the boss. A cell beside
            // only the boss does not count, since the boss does not extend the way. Returns (-1,
            // -1) when no such cell exists.
            for (int r = 1; r < b.H - 1; r++)
                for (int c = 0; c < b.W; c++)
                {
                    if (HallMapBoard.KindOf(b, c, r) != HallMapBoard.CellKind.Open) continue;
                    foreach (var s in HallMapBoard.Sides)
                    {
                        var (dc, dr) = HallMap.Delta(s);
                        if (b.Filled(c + dc, r + dr) && !b.IsBoss(c + dc, r + dr)) return (c, r);
                    }
                }
            return (-1, -1);
        }
        private static (int, int) ClosedCell(HallMap b)
        {
            for (int r = 0; r < b.H - 1; r++)
                for (int c = 0; c < b.W; c++)
                    if (HallMapBoard.KindOf(b, c, r) == HallMapBoard.CellKind.Closed) return (c, r);
            // When nothing is closed below the boss row, it falls back to (0, H - 1), a cell in
            // the boss row that also refuses placement.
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
            // Index 0 of the open route is taken to be the entry, so the first placeable cell is
            // index 1.
            var start = HallMapBoard.OpenRoute(s.Board)[1];
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("PT_HallRoom_Armory_Swamp"), 1);  // a later biome goes onto any board
            // The count is read after the item is added, so success means exactly one copy was
            // spent.
            int swamp = Have(p, "PT_HallRoom_Armory_Swamp");
            HallMapClient.Spend(p.GetInventory(), One(p, "PT_HallRoom_Armory_Swamp"), gLow, HallMapServer.Op.Place, -1, start.Item1, start.Item2);
            yield return Settled(p);
            Ac(Have(p, "PT_HallRoom_Armory_Swamp") == swamp - 1 && HallMapWindow.Session.Board.Cells.Count == 1,
                "a later biome's room goes onto an early board (" + (HallMapClient.LastWhy ?? "placed") + ")");
            HallMapWindow.Close();
            // a Deep North book takes every biome's room as well
            HallMapWindow.Open(gNorth);
            // The check also matches the gate, because the session of the board just closed may
            // still be there for a moment.
            yield return Until(() => HallMapWindow.Session != null && HallMapWindow.Session.Gate == gNorth, 5f);
            yield return W(0.4f);
            s = HallMapWindow.Session; if (s == null || s.Gate != gNorth) { Ac(false, "the Deep North book did not open"); yield break; }
            start = HallMapBoard.OpenRoute(s.Board)[1];
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("PT_HallRoom_Armory_Ash"), 1);
            int ash = Have(p, "PT_HallRoom_Armory_Ash");
            HallMapClient.Spend(p.GetInventory(), One(p, "PT_HallRoom_Armory_Ash"), gNorth, HallMapServer.Op.Place, -1, start.Item1, start.Item2);
            yield return Settled(p);
            Ac(Have(p, "PT_HallRoom_Armory_Ash") == ash - 1 && HallMapWindow.Session.Board.Cells.Count == 1,
                "a Deep North book takes rooms like any other (owner 07.11.2026): " + (HallMapClient.LastWhy ?? "placed"));
            HallMapWindow.Close();
        }

        // The unique rooms: four exist as items, the room merchant never offers one, only elites roll them,
        // two copies go onto one board, and packing takes them into the map.
        private static IEnumerator MapUniques(Player p, string g)
        {
            Line("  -- uniques");
            var uniques = HallMapDefs.Uniques.ToList();
            Ac(uniques.Count == 4 && uniques.All(u =>
                { var pr = ObjectDB.instance.GetItemPrefab(u.Id)?.GetComponent<ItemDrop>(); return pr != null && pr.m_itemData.m_shared.m_maxStackSize == 1 && Rarity.Of(pr.m_itemData) == ItemRarity.Unique; }),
               $"the {uniques.Count} unique rooms exist as items: stack 1, unique rarity");
            foreach (var u in uniques)
            {
                var item = ObjectDB.instance.GetItemPrefab(u.Id).GetComponent<ItemDrop>();
                Ac(item.m_itemData.GetTooltip().Contains(HallMapItems.RuleText(u)), $"{u.Id}: «{item.m_itemData.m_shared.m_name}», the tooltip names its rule");
            }
            var bosses = HallMapDefs.Rooms.Where(r => r.Type == RoomType.BossRoom && r.Hildir == null).ToList();
            var bossTip = bosses.Count > 0 ? ObjectDB.instance.GetItemPrefab(bosses[0].Id)?.GetComponent<ItemDrop>()?.m_itemData.GetTooltip() ?? "" : "";
            Ac(bosses.Count == HallMapDefs.Biomes.Length && bosses.All(b => ObjectDB.instance.GetItemPrefab(b.Id) != null)
               && bossTip.Contains(HallMapItems.Gives(RoomType.BossRoom)), $"{bosses.Count} extra boss rooms, their tooltip: never the ascension pair");
            bool any = false;
            // Uses 200 seeds at level 999, so every room is offerable. A single unique in any
            // stock fails the check.
            for (int seed = 0; seed < 200; seed++) any |= HallMapShop.Make("t", seed, 999).Any(d => d.Unique);
            Ac(!any && !HallMapShop.Offerable(999).Any(d => d.Unique), "the room merchant never offers a unique room (200 stocks)");
            // unique rooms drop only from elites, and only from their level
            var plain = CurrencyRolls(p, "Swamp", 60, "creature", 4000, 30f);
            var clean = CurrencyRolls(p, "Swamp", 60, "elite", 4000, 30f);
            var ash = CurrencyRolls(p, "BlackForest", 19, "elite", 4000, 30f);
            // Black Forest at level 19 must yield none. This shows the level limit holds even for
            // elites.
            Ac(fun(plain) == 0 && fun(clean) > 0 && clean.Keys.Where(k => k.StartsWith("PT_HallRoomU_")).All(k => HallMapDefs.Get(k).MinLevel <= 60) && fun(ash) == 0,
               $"unique rooms only from elites and bosses, from their level: plain {fun(plain)}, Swamp elite {fun(clean)} ({string.Join(",", clean.Keys.Where(k => k.StartsWith("PT_HallRoomU_")))}), Black Forest elite {fun(ash)}");
            // two copies of one room go onto one board
            HallMapServer.TestGates[g] = new HallMapServer.GateInfo { Found = true, Level = 200, Biome = Theme.Ash, Pos = ((Component)p).transform.position };
            HallMapWindow.Open(g);
            yield return Until(() => HallMapWindow.Session != null && HallMapWindow.Session.Gate == g, 6f);
            yield return W(0.6f);
            var s = HallMapWindow.Session;
            if (s == null) { Ac(false, "no book"); yield break; }
            var route = HallMapBoard.OpenRoute(s.Board).Skip(1).ToList();
            foreach (var u in uniques) p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(u.Id), 1);
            // Uniques stack to 1, so the second copy takes its own slot. The count check that
            // follows relies on this.
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(uniques[0].Id), 1);                // two copies, one book
            Ac(p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab?.name == uniques[0].Id) == 2, "two copies of a unique take two slots (stack 1)");
            for (int i = 0; i < route.Count; i++)
            {
                var holds = i == 0 ? uniques[0].Id : i == 1 ? uniques[1].Id : "PT_HallRoom_Armory_Ash";
                // Route cells after the first two get an Ash Armory room added just before they
                // are placed. Every cell on the route gets filled, so the board can be packed.
                if (i >= 2) p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(holds), 1);
                HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, holds), route[i].Item1, route[i].Item2);
                yield return Settled(p);
            }
            s = HallMapWindow.Session;
            Ac(s.Board.RoomAt(route[0].Item1, route[0].Item2) == uniques[0].Id && s.Board.RoomAt(route[1].Item1, route[1].Item2) == uniques[1].Id,
               "both unique rooms stand on the board");
            HallMapWindow.TestRedraw(); yield return W(0.6f);
            var cell = HallMapWindow.TestCell(route[0].Item1, route[0].Item2);
            Ac(cell != null && cell.Frame.color == HallMapItems.UniqueColour, "a unique cell is framed in the unique colour on the board");
            // a second copy of the SAME unique goes on too
            var (fc, fr) = FreeOpen(s.Board);
            int had = Have(p, uniques[0].Id);
            HallMapClient.Spend(p.GetInventory(), One(p, uniques[0].Id), g, HallMapServer.Op.Place, -1, fc, fr);
            yield return Settled(p);
            Ac(Have(p, uniques[0].Id) == had - 1 && HallMapWindow.Session.Board.RoomAt(fc, fr) == uniques[0].Id,
                "a second copy of the same unique goes on the map too (no limit, owner 04.11)");
            yield return PutTop(p);
            yield return Shot("hallmaps-uniques");
            // pack: the unique rooms go into the map, and the map's tooltip names them
            HallMapWindow.Pack(); yield return Until(() => HallMapWindow.Session?.Phase == MapPhase.Map, 5f); yield return W(0.6f);
            s = HallMapWindow.Session;
            // Three uniques means two copies of uniques[0] plus one of uniques[1]. An empty board
            // after packing shows the rooms moved into the map.
            Ac(s.Phase == MapPhase.Map && s.Map.Cells.Count(x => HallMapDefs.Get(x.Room)?.Unique == true) == 3 && Have(p, uniques[1].Id) == 0 && s.Board.Cells.Count == 0,
               "packing consumes the unique rooms into the map");
            Ac(HallMapItems.MapTip(s.Map).Contains(HallMapItems.UniqueName(uniques[0])), "the map's tooltip names the unique room");
            HallMapWindow.Close();
        }

        // State kept in a file across a game restart.
        private static string RsFile => Path.Combine(Paths.ConfigPath, "pov-hmrestart.txt");
        private static Dictionary<string, string> RsRead()
        {
            var d = new Dictionary<string, string>();
            // A line counts only if its "=" is not the first character. A later duplicate key
            // overwrites an earlier one. A missing or unreadable file gives an empty dictionary.
            try { foreach (var l in File.ReadAllLines(RsFile)) { var e = l.IndexOf('='); if (e > 0) d[l.Substring(0, e)] = l.Substring(e + 1); } }
            catch { }
            return d;
        }
        private static void RsWrite(Dictionary<string, string> d) => File.WriteAllLines(RsFile, d.Select(kv => kv.Key + "=" + kv.Value));
        private static void Kill()
        {
            // a forced kill: neither the world nor the character is saved
            Line("  (the game process is killed now - no world save, no character save)");
            // The log is written before the kill, because nothing runs after Process.Kill.
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, nt.ToString());
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
        private static IEnumerator PutTop(Player p, string room = "PT_HallRoom_BossRoom_Ash")     // a boss room on the board's top row
        {
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(room), 1);
            var b = HallMapWindow.Session.Board;
            // Places the room at column BossC in the top row, H - 1, which is the cell held back
            // for the boss.
            HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, room), b.BossC, b.H - 1);
            yield return Settled(p);
        }
        private static string CD(Player p, string k) { return p.m_customData.TryGetValue(k, out var v) ? v : ""; }
        private static IEnumerator QuitSaved()
        {
            Line("  hallmaps: quitting to desktop - world and character saved by the game");
            // The log is written first because Application.Quit ends the process.
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, nt.ToString());
            Application.Quit();
            while (true) yield return W(1f);
        }
        private static string Bag(Player p, params string[] ids) => string.Join(",", ids.Select(id => id + ":" + Have(p, id)));
    }
}
