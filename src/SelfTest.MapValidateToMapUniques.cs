/*
 * Runs in-game checks of the hall-map feature, from pure board rules down to live placement
 * through the map window and packing a built board into a map. MapValidate builds a board in
 * memory and calls the board validator directly. MapLevels and MapUniques open real sessions and
 * place rooms by spending inventory items, then wait in Settled until the client reports no
 * unapplied operations before checking. The small helpers count inventory stacks, find free or
 * closed cells, and persist key=value state in a config file. Kill and QuitSaved end the game, the
 * first without saving and the second through a normal quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static void MapValidate()
        {
            string Forest(PassiveTree.Encounters.HallMaps.RoomType t) { return "PT_HallRoom_" + t + "_Forest"; }
            Line("  -- validate");
            // A 6 by 7 board with the entry in column 2 and the boss in column 3, so row 0 holds
            // the entry and row 6 (H - 1) is the reserved boss row.
            var b = new PassiveTree.Encounters.HallMaps.HallMap { W = 6, H = 7, EntryC = 2, BossC = 3, Level = 20, Biome = PassiveTree.Encounters.Halls.Theme.Forest };
            // Clearing bit 12 of the fallback mask closes one cell; the "closed cell refuses"
            // check at column 0, row 2 expects a closed cell there.
            b.Mask = PassiveTree.Encounters.HallMaps.HallMapBoard.MaskFallback(b) & ~(1ul << 12);
            var hi = PassiveTree.Encounters.HallMaps.HallMapDefs.Get("PT_HallRoom_Armory_Swamp");
            Ac(PassiveTree.Encounters.HallMaps.HallMapBoard.WhyNotPlace(b, 1, 1, hi) == null, "any room goes into any halls (owner 05.11.2026): a Swamp room (level 43) fits a level 20 board");
            Ac(PassiveTree.Encounters.HallMaps.HallMapBoard.WhyNotPlace(b, 0, 2, PassiveTree.Encounters.HallMaps.HallMapDefs.Get(Forest(PassiveTree.Encounters.HallMaps.RoomType.Armory))) != null, "a closed cell refuses");
            Ac(PassiveTree.Encounters.HallMaps.HallMapBoard.WhyNotPlace(b, 0, 6, PassiveTree.Encounters.HallMaps.HallMapDefs.Get(Forest(PassiveTree.Encounters.HallMaps.RoomType.Armory))) != null
                && PassiveTree.Encounters.HallMaps.HallMapBoard.WhyNotPlace(b, 2, 0, PassiveTree.Encounters.HallMaps.HallMapDefs.Get(Forest(PassiveTree.Encounters.HallMaps.RoomType.Armory))) != null,
                "the reserved boss row and the entry refuse");
            var emptyChk = PassiveTree.Encounters.HallMaps.HallMapBoard.Validate(b);
            Ac(!emptyChk.Ok && emptyChk.PathRooms < 0, "an empty board cannot be packed: " + emptyChk.Why);
            // Six connected cells lead from under the entry to under the boss: odd rows get a
            // Vault and even rows an Armory, so rows 1, 3, 3, 5 are Vaults and rows 2, 4 are
            // Armories.
            var cells = new List<(int c, int r)> { (2, 1), (2, 2), (2, 3), (3, 3), (3, 4), (3, 5) };
            foreach (var cr in cells)
            {
                b.Cells.Add(new PassiveTree.Encounters.HallMaps.MapCell { C = cr.c, R = cr.r,
                    Room = Forest(cr.r % 2 == 0 ? PassiveTree.Encounters.HallMaps.RoomType.Armory : PassiveTree.Encounters.HallMaps.RoomType.Treasury) });
            }
            // The boss room sits at column BossC = 3, row H - 1 = 6; PathRooms is expected to be
            // 6, so the boss cell is not counted.
            b.Cells.Add(new PassiveTree.Encounters.HallMaps.MapCell { C = 3, R = 6, Room = "PT_HallRoom_BossRoom_Forest" });
            var chk = PassiveTree.Encounters.HallMaps.HallMapBoard.Validate(b);
            Ac(chk.Ok && chk.PathRooms == 6, $"a full way packs: {chk.PathRooms} rooms ({chk.Why ?? "ok"})");
            // Column 5, row 1 touches no placed cell, so it is cut off from the entrance; it is
            // removed again before the next checks.
            b.Cells.Add(new PassiveTree.Encounters.HallMaps.MapCell { C = 5, R = 1, Room = Forest(PassiveTree.Encounters.HallMaps.RoomType.Forge) });
            var orphan = PassiveTree.Encounters.HallMaps.HallMapBoard.Validate(b);
            Ac(!orphan.Ok && orphan.At(5, 1).Any(), "a room not joined to the entrance is named: " + orphan.Why);
            b.Cells.RemoveAll(x => x.C == 5);
            // A minimum path of 9 is more than a 7-row board can hold, so MinPathOf is expected to
            // cap it at H - 2 = 5; passing null afterwards clears the test value.
            Tunables.TestSet("halls.map.min-path", 9f);
            Ac(PassiveTree.Encounters.HallMaps.HallMapKnobs.MinPathOf(b) == b.H - 2,
                    "the minimum way never asks more than the board's height holds: " + PassiveTree.Encounters.HallMaps.HallMapKnobs.MinPathOf(b));
            Tunables.TestSet("halls.map.min-path", null);
            var fights = PassiveTree.Encounters.HallMaps.HallMapDefs.Rooms
                .Where(d => d.Biome == PassiveTree.Encounters.Halls.Theme.Forest).ToList();
            // Fight flags are saved by index so the loop in the finally block can put each one
            // back on the same definition.
            var saved = fights.Select(f => f.Fight).ToList();
            try
            {
                foreach (var d in fights) d.Fight = false;
                var without = PassiveTree.Encounters.HallMaps.HallMapBoard.Validate(b);
                Ac(!without.Ok, "a way without a fight room is refused: " + without.Why);
            }
            finally { for (int i = 0; i < fights.Count; i++) fights[i].Fight = saved[i]; }
            // The board still holds Forest rooms, so this passes only if rooms from another region
            // are accepted on a North board.
            b.Biome = Theme.North;
            var north = PassiveTree.Encounters.HallMaps.HallMapBoard.Validate(b);
            Ac(north.Ok, "a Deep North entrance is a biome like the others: " + north.Why);
            b.Biome = Theme.Forest;
            // Column 1, row 2 joins the path at (2, 2), so only the room's own level could get it
            // flagged.
            b.Cells.Add(new PassiveTree.Encounters.HallMaps.MapCell { C = 1, R = 2, Room = "PT_HallRoom_Armory_Swamp" });
            var high = PassiveTree.Encounters.HallMaps.HallMapBoard.Validate(b);
            Ac(!high.At(1, 2).Any(), "a high room on an early board is not named (owner 05.11.2026, no level at placement): " + high.Why);
        }

        /// <summary>
        /// Waits up to 6 seconds for every spent item to be applied, then lets a further
        /// ArenaBumpsMax pass, so checks after a placement see the updated session.
        /// </summary>
        static IEnumerator Settled(Player p)
        {
            yield return Until(() => Pend(p) == 0, 6f);
            yield return W(ArenaBumpsMax);
        }

        /// <summary>
        /// Scans rows 1 to H - 2, so it never returns a cell in row 0 or the boss row. The result
        /// is the first open cell that has a filled, non-boss neighbour on any side, or (-1, -1) if
        /// none.
        /// </summary>
        static (int c, int r) FreeOpen(HallMap b)
        {
            for (int r = 1; r < b.H - 1; r++)
            for (int c = 0; c < b.W; c++)
            {
                if (HallMapBoard.KindOf(b, c, r) != HallMapBoard.CellKind.Open) continue;
                foreach (var side in HallMapBoard.Sides)
                {
                    var (dc, dr) = HallMap.Delta(side);
                    if (b.Filled(c + dc, r + dr) && !b.IsBoss(c + dc, r + dr)) return (c, r);
                }
            }
            return (-1, -1);
        }

        static IEnumerator MapUniques(Player p, string g)
        {
            Line("  -- uniques");
            // Exactly four unique rooms are expected, each with an item prefab of stack size 1 and
            // unique rarity.
            var uniques = HallMapDefs.Uniques.ToList();
            Ac(uniques.Count == 4 && uniques.All(u =>
            {
                var item = ObjectDB.instance.GetItemPrefab(u.Id)?.GetComponent<ItemDrop>();
                return item != null && item.m_itemData.m_shared.m_maxStackSize == 1
                    && Rarity.Of(item.m_itemData) == ItemRarity.Unique;
            }), $"the {uniques.Count} unique rooms exist as items: stack 1, unique rarity");
            foreach (var u in uniques)
            {
                var item = ObjectDB.instance.GetItemPrefab(u.Id).GetComponent<ItemDrop>();
                Ac(item.m_itemData.GetTooltip(-1).Contains(HallMapItems.RuleText(u)),
                    $"{u.Id}: «{item.m_itemData.m_shared.m_name}», the tooltip names its rule");
            }
            // Boss rooms with no Hildir entry are the extra boss rooms; one is expected per biome,
            // and the first one's tooltip is checked for the boss-room text.
            var extra = HallMapDefs.Rooms.Where(r => r.Type == RoomType.BossRoom && r.Hildir == null).ToList();
            var extraTip = extra.Count > 0
                ? ObjectDB.instance.GetItemPrefab(extra[0].Id)?.GetComponent<ItemDrop>()?.m_itemData.GetTooltip(-1) ?? "" : "";
            Ac(extra.Count == HallMapDefs.Biomes.Length && extra.All(b => ObjectDB.instance.GetItemPrefab(b.Id) != null)
                && extraTip.Contains(HallMapItems.Gives(RoomType.BossRoom)),
                $"{extra.Count} extra boss rooms, their tooltip: never the ascension pair");
            bool leaked = false;
            // Each of 200 stock seeds at level 999 is checked, so a unique room showing up only
            // now and then would still be caught.
            for (int i = 0; i < 200; i++)
                leaked |= HallMapShop.Make("t", i, 999).Any(d => d.Unique);
            Ac(!leaked && !HallMapShop.Offerable(999).Any(d => d.Unique), "the room merchant never offers a unique room (200 stocks)");
            var plain = CurrencyRolls(p, "Swamp", 60, "creature", 4000, 30f);
            var elite = CurrencyRolls(p, "Swamp", 60, "elite", 4000, 30f);
            var early = CurrencyRolls(p, "BlackForest", 19, "elite", 4000, 30f);
            Ac(iwb(plain) == 0 && iwb(elite) > 0
                && elite.Keys.Where(k => k.StartsWith("PT_HallRoomU_")).All(k => HallMapDefs.Get(k).MinLevel <= 60)
                && iwb(early) == 0,
                $"unique rooms only from elites and bosses, from their level: plain {iwb(plain)}, Swamp elite {iwb(elite)} ({string.Join(",", elite.Keys.Where(k => k.StartsWith("PT_HallRoomU_")))}), Black Forest elite {iwb(early)}");
            // A test gate at level 200 in the Ash biome, at the player's position, is registered
            // before the window opens so the session is built for it.
            PassiveTree.Encounters.HallMaps.HallMapServer.TestGates[g] = new PassiveTree.Encounters.HallMaps.HallMapServer.GateInfo { Found = true, Level = 200, Biome = PassiveTree.Encounters.Halls.Theme.Ash, Pos = p.transform.position };
            HallMapWindow.Open(g);
            yield return Until(() => HallMapWindow.Session != null && HallMapWindow.Session.Gate == g, 6f);
            yield return W(0.6f);
            var s = HallMapWindow.Session;
            if (s == null) { Ac(false, "no book"); yield break; }
            // Skip(1) drops the route's starting cell, so route[0] and route[1] are the first two
            // placeable cells.
            var route = HallMapBoard.OpenRoute(s.Board).Skip(1).ToList();
            foreach (var u in uniques) p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(u.Id), 1);
            // A second copy of uniques[0] is added, so after the loop places one copy a spare is
            // left for the FreeOpen placement below.
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(uniques[0].Id), 1);
            Ac(p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab?.name == uniques[0].Id) == 2,
                "two copies of a unique take two slots (stack 1)");
            for (int i = 0; i < route.Count; i++)
            {
                // The first two route cells get uniques[0] and uniques[1]; every later cell gets a
                // freshly added Ash armory.
                var id = i == 0 ? uniques[0].Id : i == 1 ? uniques[1].Id : "PT_HallRoom_Armory_Ash";
                if (i >= 2) p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(id), 1);
                HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, id), route[i].c, route[i].r);
                yield return Settled(p);
            }
            s = HallMapWindow.Session;
            Ac(s.Board.RoomAt(route[0].c, route[0].r) == uniques[0].Id && s.Board.RoomAt(route[1].c, route[1].r) == uniques[1].Id,
                "both unique rooms stand on the board");
            HallMapWindow.TestRedraw();
            yield return W(0.6f);
            var cell = HallMapWindow.TestCell(route[0].c, route[0].r);
            Ac(cell != null && cell.Frame.color == HallMapItems.UniqueColour, "a unique cell is framed in the unique colour on the board");
            var free = FreeOpen(s.Board);
            int had = Have(p, uniques[0].Id);
            HallMapClient.Spend(p.GetInventory(), One(p, uniques[0].Id), g, HallMapServer.Op.Place, -1, free.c, free.r, null);
            yield return Settled(p);
            Ac(Have(p, uniques[0].Id) == had - 1 && HallMapWindow.Session.Board.RoomAt(free.c, free.r) == uniques[0].Id,
                "a second copy of the same unique goes on the map too (no limit, owner 04.11)");
            // The Ash boss room fills the top cell before packing.
            yield return PutTop(p, "PT_HallRoom_BossRoom_Ash");
            yield return Shot("hallmaps-uniques", ArenaBumpsMax);
            HallMapWindow.Pack();
            yield return Until(() => HallMapWindow.Session?.Phase == MapPhase.Map, 5f);
            yield return W(0.6f);
            s = HallMapWindow.Session;
            // Three unique cells are expected on the map: two of uniques[0] and one of uniques[1];
            // uniques[2] and uniques[3] stay in the inventory. Packing is also expected to empty
            // the board.
            Ac(s.Phase == MapPhase.Map && s.Map.Cells.Count(x => HallMapDefs.Get(x.Room)?.Unique == true) == 3
                && Have(p, uniques[1].Id) == 0 && s.Board.Cells.Count == 0,
                "packing consumes the unique rooms into the map");
            Ac(HallMapItems.MapTip(s.Map).Contains(HallMapItems.UniqueName(uniques[0])), "the map's tooltip names the unique room");
            HallMapWindow.Close();
        }
        static Dictionary<string, string> RsRead()
        {
            var d = new Dictionary<string, string>();
            // Each line is split at its first '=', so values may contain '='. Lines with no '=' or
            // with an empty key are skipped, and a repeated key keeps its last value. A missing or
            // unreadable file gives an empty dictionary.
            try { foreach (var line in File.ReadAllLines(RsFile)) { var i = line.IndexOf('='); if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1); } } catch { }
            return d;
        }
    }
}
