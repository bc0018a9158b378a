/*
 * Drives a coroutine self-test of dragging a stack of hall-room items from the player's bag onto a
 * hall map board, checking each outcome with Ac. It registers a test gate at the player's
 * position, opens its map, and seeds the bag with 6 of one room and 2 of another. It then clicks
 * free cells, refused cells, a taken cell, right-clicks, closes the inventory, tries a second
 * lower-level gate, and finally repeats placement through simulated controller input. After
 * placements it compares the cursor amount, the bag count, the client board and the server's
 * session, so one room must appear exactly once across them. Steps build on each other, since
 * later checks read cells filled by earlier placements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using PassiveTree.Encounters.HallMaps;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Logger = Jotunn.Logger;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Takes g as the gate under test and gLow as a second gate opened later for the level
        /// refusal; p supplies the inventory and cursor being exercised.
        /// </summary>
        private static IEnumerator StackCase(string g, string gLow, Player p)
        {
            Line("  -- stack");
            // Marks g as found at level 200 with the Ash theme at the player's spot; the _Ash room
            // prefabs below are placed on this gate and expected to be accepted.
            HallMapServer.TestGates[g] = new HallMapServer.GateInfo
            {
                Found = true,
                Level = 200,
                Biome = Encounters.Halls.Theme.Ash,
                Pos = p.transform.position
            };
            InventoryGui gui = InventoryGui.instance;
            HallMapWindow.Open(g);
            // Waits up to 6 seconds for the map to show g, then pauses so the window finishes
            // building its session.
            yield return Until(() => MapOpenFor(g), 6f);
            yield return W(0.6f);

            BuildSession session = HallMapWindow.Session;
            // Without a session there is no board to click, so the failure is recorded and the
            // test ends.
            if (session == null) { Ac(false, "no book"); yield break; }

            string room = "PT_HallRoom_Armory_Ash";
            string other = "PT_HallRoom_Treasury_Ash";
            // ToList copies the matches first so removing items does not change the collection
            // being enumerated; clearing all rooms makes the counts below exact.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems().Where(i => HallMapItems.IsRoom(i)).ToList())
            {
                p.GetInventory().RemoveItem(it);
            }
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(room), 6);
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(other), 2);
            // Both parts must hold: one inventory entry for the room and a total of 6, i.e. the
            // six stack in a single slot.
            Ac(p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == room) == 1 && Have(p, room) == 6, string.Format("{0} identical rooms lie in ONE bag cell", 6));

            ItemDrop.ItemData stack = One(p, room);
            // A Select click on the slot should put the whole stack on the cursor, checked next.
            gui.OnSelectedItem(gui.m_playerGrid, stack, stack.m_gridPos, InventoryGrid.Modifier.Select);
            Ac(gui.m_dragItem == stack && gui.m_dragAmount == 6, string.Format("LMB on the stack lifts all {0} onto the cursor (cursor {1})", 6, gui.m_dragAmount));

            // The first cell of the open route is skipped; the remaining cells are the placement
            // targets, in route order.
            List<(int, int)> route = HallMapBoard.OpenRoute(session.Board).Skip(1).ToList();
            List<string> log = new List<string>();
            bool ok = true;
            // The bound on route.Count keeps a short route from indexing past its end; pass n
            // expects cursor and bag at 6-n and board and server at n, e.g. the third click should
            // log 3/3/3/3.
            for (int n = 1; n <= 4 && n <= route.Count; n++)
            {
                ClickCell(HallMapWindow.TestCell(route[n - 1].Item1, route[n - 1].Item2), PointerEventData.InputButton.Left);
                yield return Settled(p);
                yield return W(0.2f);
                // An empty cursor counts as 0, so a stack that ran out still compares correctly.
                int cursor = gui.m_dragItem != null ? gui.m_dragAmount : 0;
                int bag = Have(p, room);
                int board = HallMapWindow.Session.Board.Cells.Count(c => c.Id == room);
                BuildSession s = HallMapServer.Peek(g, p.GetPlayerID());
                // -1 marks a missing server session, which can never equal n and so fails the
                // check.
                int server = s != null ? s.Board.Cells.Count(c => c.Id == room) : -1;
                log.Add(string.Format("{0}/{1}/{2}/{3}", cursor, bag, board, server));
                ok &= cursor == 6 - n && bag == 6 - n && board == n && server == n;
            }
            Ac(ok, "each LMB on a free cell places ONE, the rest stays on the cursor (cursor/bag/board/server reserve: " + string.Join(" ", log) + ")");

            // held is what is left on the cursor after the placements, e.g. 2 when all four clicks
            // succeeded; every refused click must leave it at this value.
            int held = gui.m_dragAmount;
            var shownBoard = HallMapWindow.Session.Board;
            List<string> refusals = new List<string>();
            HallMapBoard.CellKind[] kinds =
            {
                HallMapBoard.CellKind.Closed,
                HallMapBoard.CellKind.Reserved,
                HallMapBoard.CellKind.Entry,
                HallMapBoard.CellKind.Boss
            };
            // A kind with no cell on this board is skipped and adds no entry to refusals.
            for (int n = 0; n < kinds.Length; n++)
            {
                HallMapBoard.CellKind kind = kinds[n];
                (int, int)? cell = FirstCellOf(shownBoard, kind);
                if (!cell.HasValue) continue;
                // Cleared so the reason read afterwards can only come from this click.
                HallMapClient.LastWhy = null;
                ClickCell(HallMapWindow.TestCell(cell.Value.Item1, cell.Value.Item2), PointerEventData.InputButton.Left);
                yield return W(0.4f);
                // Redraws the window so its summary includes the new reason before the check reads
                // it.
                HallMapWindow.TestRedraw();
                yield return W(0.3f);
                bool kept = gui.m_dragItem == stack && gui.m_dragAmount == held && Have(p, room) == held;
                // When no reason was set, the summary is searched for "§" instead, so a missing
                // reason normally counts as not shown.
                refusals.Add(kind.ToString() + (kept ? " kept" : " LOST") + " «" + HallMapClient.LastWhy + "»" + (HallMapWindow.TestSummary.Contains(HallMapClient.LastWhy ?? "§") ? " shown" : " NOT SHOWN"));
            }
            Ac(refusals.All(x => x.Contains(" kept") && x.Contains(" shown")), "a refused cell keeps the cursor amount, the reason shown: " + string.Join("; ", refusals));

            // Empties the cursor before the other room is picked up.
            gui.SetupDragItem(null, null, 1);
            ItemDrop.ItemData swap = One(p, other);
            gui.OnSelectedItem(gui.m_playerGrid, swap, swap.m_gridPos, InventoryGrid.Modifier.Select);
            int bagBefore = Have(p, room);
            int cursorBefore = gui.m_dragAmount;
            // route[0] already holds a placed room, so dropping the other room here should swap
            // them: the old room returns to the bag (+1) and the cursor loses one.
            ClickCell(HallMapWindow.TestCell(route[0].Item1, route[0].Item2), PointerEventData.InputButton.Left);
            yield return Settled(p);
            yield return W(ArenaFlat);
            Ac(HallMapWindow.Session.Board.RoomAt(route[0].Item1, route[0].Item2) == other && Have(p, room) == bagBefore + 1 && gui.m_dragAmount == cursorBefore - 1 && gui.m_dragItem == swap, string.Format("a taken cell is replaced: the old room back in the bag ({0} -> {1}), the cursor {2} -> {3}", bagBefore, Have(p, room), cursorBefore, gui.m_dragAmount));

            gui.SetupDragItem(null, null, 1);
            stack = One(p, room);
            int bagCount = Have(p, room);
            gui.OnSelectedItem(gui.m_playerGrid, stack, stack.m_gridPos, InventoryGrid.Modifier.Select);
            HallMapWindow.Cell rb = HallMapWindow.TestCell(route[1].Item1, route[1].Item2);
            string secondRoom = HallMapWindow.Session.Board.RoomAt(route[1].Item1, route[1].Item2);
            // A right-click while holding the whole stack should cancel the drag, not place
            // anything.
            ClickCell(rb, PointerEventData.InputButton.Right);
            yield return W(0.8f);
            Ac(gui.m_dragItem == null && Have(p, room) == bagCount && HallMapWindow.Session.Board.RoomAt(route[1].Item1, route[1].Item2) == secondRoom, string.Format("right-click with a stack: the stack back in the bag intact ({0}), the cell untouched", Have(p, room)));

            stack = One(p, room);
            gui.OnSelectedItem(gui.m_playerGrid, stack, stack.m_gridPos, InventoryGrid.Modifier.Select);
            // Hiding the inventory mid-drag should put the stack back into its single slot with
            // its count intact.
            gui.Hide();
            yield return W(0.8f);
            Ac(gui.m_dragItem == null && Have(p, room) == bagCount && p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == room) == 1, string.Format("Escape (the inventory closes): the stack back in its cell intact ({0})", Have(p, room)));

            // Reopens g and waits for its session before switching to gLow, so gLow's board is the
            // one shown next.
            HallMapWindow.Open(g);
            yield return Until(() => HallMapWindow.IsOpen && HallMapWindow.Session != null, 5f);
            yield return W(0.6f);
            HallMapWindow.Open(gLow);
            yield return Until(() => MapOpenFor(gLow), 5f);
            yield return W(0.6f);

            BuildSession low = HallMapWindow.Session;
            (int, int) lhs = HallMapBoard.OpenRoute(low.Board)[1];
            stack = One(p, room);
            gui.OnSelectedItem(gui.m_playerGrid, stack, stack.m_gridPos, InventoryGrid.Modifier.Select);
            int lowCursor = gui.m_dragAmount;
            HallMapClient.LastWhy = null;
            ClickCell(HallMapWindow.TestCell(lhs.Item1, lhs.Item2), PointerEventData.InputButton.Left);
            yield return W(0.6f);
            // Refusal is judged by the cursor and bag not changing, gLow's board staying empty,
            // and a non-empty reason being recorded.
            Ac(gui.m_dragAmount == lowCursor && Have(p, room) == bagCount && low.Board.Cells.Count == 0 && (HallMapClient.LastWhy ?? "").Length > 0, "a room above the board's level is refused, the cursor unchanged: «" + HallMapClient.LastWhy + "»");

            gui.SetupDragItem(null, null, 1);
            HallMapWindow.Open(g);
            yield return Until(() => MapOpenFor(g), 5f);
            yield return W(0.6f);

            // Picks the first two route cells after the first one that still hold no room; the
            // loop needs exactly two.
            List<(int, int)> free = HallMapBoard.OpenRoute(HallMapWindow.Session.Board).Skip(1)
                .Where(x => HallMapWindow.Session.Board.RoomAt(x.Item1, x.Item2) == null)
                .Take(2).ToList();
            // Turns on simulated controller input for the pad steps; it is turned off again after
            // the loop.
            PadSim.On = true;
            yield return PadPick(One(p, room));
            int padBag = Have(p, room);
            yield return Press("JoyButtonA");
            // Pressing A on the stack should lift all of it, so the cursor amount must equal the
            // bag count.
            Ac(gui.m_dragItem != null && gui.m_dragAmount == padBag, string.Format("controller: A on the stack lifts all {0}", padBag));
            yield return ToGroup(true);

            List<string> padLog = new List<string>();
            bool padOk = true;
            int placed = 0;
            foreach ((int, int) target in free)
            {
                placed++;
                yield return PadTo(target.Item1, target.Item2);
                yield return Press("JoyButtonA");
                yield return Settled(p);
                yield return W(0.2f);
                int cursor = gui.m_dragItem != null ? gui.m_dragAmount : 0;
                padLog.Add(cursor + "/" + Have(p, room));
                // placed runs 1 then 2, so with padBag 3 the log should read 2/2 then 1/1, and
                // each target cell must now hold the room.
                padOk &= cursor == padBag - placed && Have(p, room) == padBag - placed && HallMapWindow.Session.Board.RoomAt(target.Item1, target.Item2) == room;
            }
            PadSim.On = false;
            // Requiring free.Count == 2 makes a board with too few free cells fail instead of
            // passing with no placements.
            Ac(padOk && free.Count == 2, "controller: A on each free cell places one, the rest stays on the cursor (cursor/bag: " + string.Join(" ", padLog) + ")");
            // Drops any leftover cursor item before the window closes.
            if (gui.m_dragItem != null)
            {
                gui.SetupDragItem(null, null, 1);
            }
            HallMapWindow.Close();
        }
    }
}
