/*
 * Runs one long coroutine that checks how stacked room items go from the player's bag onto a hall
 * map board. It registers a test gate, opens its board, refills the bag with six armory rooms and
 * two treasury rooms, then drives inventory and board clicks in a fixed order. After each step it
 * checks the cursor, the bag, the board and the server's copy with Ac. The phases share the
 * inventory's drag state and depend on each other: cells filled by the first loop are the ones the
 * replacement and right-click checks use, and SetupDragItem(null, null, 1) empties the cursor
 * between phases.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine.EventSystems;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// g is the gate whose board takes the rooms; gLow is a second gate whose board is expected to
    /// refuse the armory room. The waits between clicks leave time for the server round trip and
    /// the redraw.
    /// </summary>
    private static IEnumerator MapStack(Player p, string g, string gLow)
    {
        Line("  -- stack");
        // Registers the gate as already found at level 200 so the window can open a board for g.
        HallMapServer.TestGates[g] = new HallMapServer.GateInfo
        {
            Found = true,
            Level = 200,
            Biome = Theme.Ash,
            Pos = p.transform.position,
        };

        var inv = InventoryGui.instance;
        HallMapWindow.Open(g);
        yield return Until(() => HallMapWindow.IsOpen
                                 && HallMapWindow.Session != null, 6f);
        yield return W(0.6f);
        var s = HallMapWindow.Session;
        // If the session still has not appeared after the wait, one failure is recorded and the
        // rest of the test is skipped.
        if (s == null)
        {
            Ac(false, "no book");
            yield break;
        }

        string A = "PT_HallRoom_Armory_Ash";
        string TR = "PT_HallRoom_Treasury_Ash";
        // Removes every room item first so that Have counts only the rooms added below. ToList
        // copies the items so that removing them does not change the list being looped over.
        foreach (var room in p.GetInventory().GetAllItems().Where(i => HallMapItems.IsRoom(i)).ToList())
            p.GetInventory().RemoveItem(room);
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(A), 6);
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(TR), 2);
        // Passes only when all six armory rooms merged into a single item: one item with that
        // prefab and a total of 6.
        Ac(p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == A) == 1
           && Have(p, A) == 6,
            $"{6} identical rooms lie in ONE bag cell");

        var stackItem = One(p, A);
        // Select imitates a plain left click on the bag cell, which should lift the whole stack.
        inv.OnSelectedItem(inv.m_playerGrid, stackItem, stackItem.m_gridPos, InventoryGrid.Modifier.Select);
        Ac(inv.m_dragItem == stackItem && inv.m_dragAmount == 6,
            $"LMB on the stack lifts all {6} onto the cursor (cursor {inv.m_dragAmount})");

        // Каждый клик левой кнопкой по свободной клетке ставит одну комнату.
        var route = HallMapBoard.OpenRoute(s.Board).Skip(1).ToList();
        var steps = new List<string>();
        bool oneEach = true;
        // At most four clicks, fewer if the route is shorter. After click n all four counts move
        // together: at n = 2 the expected string is 4/4/2/2. The bag count matches the cursor
        // because the lifted stack is still counted by Have.
        for (int n = 1; n <= 4 && n <= route.Count; n++)
        {
            ClickCell(HallMapWindow.TestCell(route[n - 1].Item1, route[n - 1].Item2),
                PointerEventData.InputButton.Left);
            yield return Settled(p);
            yield return W(0.2f);
            int cursor = inv.m_dragItem != null ? inv.m_dragAmount : 0;
            int bag = Have(p, A);
            int board = HallMapWindow.Session.Board.Cells.Count(c => c.Room == A);
            var server = HallMapServer.Peek(g, p.GetPlayerID());
            // -1 stands for "no server record", and it always fails the check below.
            int reserve = server == null ? -1 : server.Board.Cells.Count(c => c.Room == A);
            steps.Add($"{cursor}/{bag}/{board}/{reserve}");
            oneEach &= cursor == 6 - n && bag == 6 - n && board == n && reserve == n;
        }
        Ac(oneEach, "each LMB on a free cell places ONE, the rest stays on the cursor (cursor/bag/board/server reserve: "
                    + string.Join(" ", steps) + ")");

        // Отказ по закрытой, зарезервированной, входной и босс-клетке не трогает курсор.
        int kept = inv.m_dragAmount;
        // CellOf scans row by row and returns the first cell of a kind, or null. Kinds that are
        // missing from this board are skipped and so go unchecked.
        var bb = HallMapWindow.Session.Board;

        (int, int)? CellOf(HallMapBoard.CellKind kind)
        {
            for (int y = 0; y < bb.H; y++)
                for (int x = 0; x < bb.W; x++)
                    if (HallMapBoard.KindOf(bb, x, y) == kind)
                        return (x, y);
            return null;
        }

        var refused = new List<string>();
        foreach (var kind in new[]
                 {
                     HallMapBoard.CellKind.Closed, HallMapBoard.CellKind.Reserved,
                     HallMapBoard.CellKind.Entry, HallMapBoard.CellKind.Boss,
                 })
        {
            var cell = CellOf(kind);
            if (!cell.HasValue)
                continue;
            // Cleared so that a reason left over from an earlier click is not credited to this
            // one.
            HallMapClient.LastWhy = null;
            ClickCell(HallMapWindow.TestCell(cell.Value.Item1, cell.Value.Item2),
                PointerEventData.InputButton.Left);
            yield return W(0.4f);
            HallMapWindow.TestRedraw();
            yield return W(ArenaBumpsMax);
            bool ok = inv.m_dragItem == stackItem && inv.m_dragAmount == kept && Have(p, A) == kept;
            // When LastWhy is null, "§" is searched for instead, because Contains(null) would
            // throw. An empty reason is then reported as not shown.
            refused.Add(kind + (ok ? " kept" : " LOST") + " «" + HallMapClient.LastWhy + "»"
                        + (HallMapWindow.TestSummary.Contains(HallMapClient.LastWhy ?? "§") ? " shown" : " NOT SHOWN"));
        }
        // If none of the four kinds exists on the board, the list is empty and this check passes.
        Ac(refused.All(x => x.Contains(" kept") && x.Contains(" shown")),
            "a refused cell keeps the cursor amount, the reason shown: " + string.Join("; ", refused));

        // Занятая клетка заменяется, старая комната возвращается в сумку.
        inv.SetupDragItem(null, null, 1);
        var treasury = One(p, TR);
        inv.OnSelectedItem(inv.m_playerGrid, treasury, treasury.m_gridPos, InventoryGrid.Modifier.Select);
        int bagBefore = Have(p, A);
        int cursorBefore = inv.m_dragAmount;
        // route[0] holds an armory from the first loop. Placing a treasury there should return
        // that armory to the bag, so bag 2 becomes 3 and the cursor 2 becomes 1.
        ClickCell(HallMapWindow.TestCell(route[0].Item1, route[0].Item2), PointerEventData.InputButton.Left);
        yield return Settled(p);
        yield return W(ArenaFlat);
        Ac(HallMapWindow.Session.Board.RoomAt(route[0].Item1, route[0].Item2) == TR
           && Have(p, A) == bagBefore + 1
           && inv.m_dragAmount == cursorBefore - 1
           && inv.m_dragItem == treasury,
            $"a taken cell is replaced: the old room back in the bag ({bagBefore} -> {Have(p, A)}), the cursor {cursorBefore} -> {inv.m_dragAmount}");

        // Правый клик со стопкой возвращает её в сумку целиком.
        inv.SetupDragItem(null, null, 1);
        // The stack is fetched again because the armory count changed after the replacement; stack
        // records the new total for the next two checks.
        stackItem = One(p, A);
        int stack = Have(p, A);
        inv.OnSelectedItem(inv.m_playerGrid, stackItem, stackItem.m_gridPos, InventoryGrid.Modifier.Select);
        var target = HallMapWindow.TestCell(route[1].Item1, route[1].Item2);
        string before = HallMapWindow.Session.Board.RoomAt(route[1].Item1, route[1].Item2);
        // A right click should drop the whole stack back into the bag and leave route[1] as it
        // was.
        ClickCell(target, PointerEventData.InputButton.Right);
        yield return W(0.8f);
        Ac(inv.m_dragItem == null && Have(p, A) == stack
           && HallMapWindow.Session.Board.RoomAt(route[1].Item1, route[1].Item2) == before,
            $"right-click with a stack: the stack back in the bag intact ({Have(p, A)}), the cell untouched");

        // Закрытие инвентаря возвращает стопку на место.
        stackItem = One(p, A);
        inv.OnSelectedItem(inv.m_playerGrid, stackItem, stackItem.m_gridPos, InventoryGrid.Modifier.Select);
        // Hiding the inventory with a stack on the cursor should leave the stack in a single bag
        // cell.
        inv.Hide();
        yield return W(0.8f);
        Ac(inv.m_dragItem == null && Have(p, A) == stack
           && p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == A) == 1,
            $"Escape (the inventory closes): the stack back in its cell intact ({Have(p, A)})");

        HallMapWindow.Open(g);
        yield return Until(() => HallMapWindow.IsOpen && HallMapWindow.Session != null, 5f);
        yield return W(0.6f);

        // Комната выше уровня доски отклоняется.
        HallMapWindow.Open(gLow);
        yield return Until(() => HallMapWindow.IsOpen && HallMapWindow.Session != null, 5f);
        yield return W(0.6f);
        var low = HallMapWindow.Session;
        // Index 1 picks the same cell that Skip(1) made first on the main board.
        var first = HallMapBoard.OpenRoute(low.Board)[1];
        stackItem = One(p, A);
        inv.OnSelectedItem(inv.m_playerGrid, stackItem, stackItem.m_gridPos, InventoryGrid.Modifier.Select);
        int lifted = inv.m_dragAmount;
        HallMapClient.LastWhy = null;
        ClickCell(HallMapWindow.TestCell(first.Item1, first.Item2), PointerEventData.InputButton.Left);
        yield return W(0.6f);
        // Passes only if nothing was placed, the cursor and bag are unchanged and a reason was
        // set.
        Ac(inv.m_dragAmount == lifted && Have(p, A) == stack && low.Board.Cells.Count == 0
           && (HallMapClient.LastWhy ?? "").Length > 0,
            "a room above the board's level is refused, the cursor unchanged: «" + HallMapClient.LastWhy + "»");
        inv.SetupDragItem(null, null, 1);

        // То же с геймпада.
        HallMapWindow.Open(g);
        yield return Until(() => HallMapWindow.IsOpen && HallMapWindow.Session != null, 5f);
        yield return W(0.6f);
        // Takes up to two route cells that are still empty after the mouse checks.
        var free = HallMapBoard.OpenRoute(HallMapWindow.Session.Board).Skip(1)
            .Where(x => HallMapWindow.Session.Board.RoomAt(x.Item1, x.Item2) == null)
            .Take(2).ToList();
        // Turns on the simulated controller for this phase; it is turned off before the result is
        // recorded.
        PadSim.On = true;
        yield return PadPick(One(p, A));
        int padStack = Have(p, A);
        yield return Press("JoyButtonA");
        Ac(inv.m_dragItem != null && inv.m_dragAmount == padStack,
            $"controller: A on the stack lifts all {padStack}");
        yield return ToGroup(true);
        var padSteps = new List<string>();
        bool padOneEach = true;
        int placed = 0;
        foreach (var cell in free)
        {
            placed++;
            yield return PadTo(cell.Item1, cell.Item2);
            yield return Press("JoyButtonA");
            yield return Settled(p);
            yield return W(0.2f);
            int cursor = inv.m_dragItem != null ? inv.m_dragAmount : 0;
            padSteps.Add(cursor + "/" + Have(p, A));
            // After the k-th press, padStack - k rooms must remain on both the cursor and in the
            // bag, and the cell must now hold an armory.
            padOneEach &= cursor == padStack - placed && Have(p, A) == padStack - placed
                          && HallMapWindow.Session.Board.RoomAt(cell.Item1, cell.Item2) == A;
        }
        PadSim.On = false;
        // Also fails when fewer than two free cells were found, even if every press matched.
        Ac(padOneEach && free.Count == 2,
            "controller: A on each free cell places one, the rest stays on the cursor (cursor/bag: "
            + string.Join(" ", padSteps) + ")");

        // Empties any leftover cursor before the window closes so that the stack is not left
        // lifted.
        if (inv.m_dragItem != null)
            inv.SetupDragItem(null, null, 1);
        HallMapWindow.Close();
    }
}
