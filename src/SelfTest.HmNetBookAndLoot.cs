/*
 * Runs in-game test coroutines that drive the hall-map feature through the same calls a player
 * makes, check outcomes with Ac and log details with Line. HmNetBookLaunch builds and launches a
 * map. It stocks room items, opens the book's window, fills the open route with HmNetPut, places
 * the top room with HmNetTop and links secret rooms with HmNetConnect. HmNetLoot then clears a
 * fight room and checks that chests opened by player B through HmNetCmd text commands, and by the
 * local player A, each drop loot. The helpers share the static HallMapWindow.Session and poll it
 * with timed waits, because placements and phase changes arrive asynchronously.
 */
namespace PassiveTree;
using System.Collections;
using System.Linq;
using UnityEngine;
using HarmonyLib;
public static partial class SelfTest {
    static IEnumerator HmNetLoot(PassiveTree.Encounters.HallMaps.HallMapRun run, long me, long b) {
        string sB = "";
        // Takes only fight cells on the main path and prefers a Gemcutter room, falling back to
        // the first fight room found.
        var rooms = run.Plan.MainPath().Select(i => run.Plan.Cell(i)).Where(c => c != null && c.Fight).ToList();
        var room = rooms.FirstOrDefault(c => c.Room.Type == PassiveTree.Encounters.HallMaps.RoomType.Gemcutter) ?? rooms.FirstOrDefault();
        if (room == null) { Ac(false, "no fight room on the main path"); yield break; }
        Line($"  the room: {room.Room.Id} ({room.Room.Type}), cell {room.Index}");
        // A walks to a spot offset by (-3, 0, -3) from the room centre, and B is sent 2 units
        // further along x so the two players do not stand on the same point.
        var g1 = room.At + new Vector3(-3, 0, -3);
        yield return HmWalk(run, run.World(g1), 40f, (ok, s) => { }, keepBag: true);
        // Coordinates are formatted with the invariant culture so the command text always uses a
        // dot as decimal separator, whatever the machine's locale.
        yield return HmNetCmd($"walk {(g1.x+2).ToString(System.Globalization.CultureInfo.InvariantCulture)} 0 {g1.z.ToString(System.Globalization.CultureInfo.InvariantCulture)}", s => sB = s, 90);
        // Waits up to 8 s for cell state 1, which the loop below treats as the fight being under
        // way.
        yield return Until(() => run.CellState(room.Index) == 1, 8f);
        yield return W(3f);
        // Kills every mob in the cell each half second for at most 90 s, stopping as soon as the
        // state leaves 1; the check after it expects state 2 for a cleared room.
        for (float t = 0; t < 90f && run.CellState(room.Index) == 1; t += 0.5f) {
            foreach (var m in run.Mobs(room.Index)) m.Damage(HKill(Player.m_localPlayer, m.transform.position));
            yield return W(0.5f);
        }
        yield return W(2f);
        var chests = run.Count(room.Index, PassiveTree.Encounters.HallMaps.HallMapRun.Src.Chest);
        Ac(run.CellState(room.Index) == 2 && chests >= 2, $"the room cleared with its chests: state {run.CellState(room.Index)}, chests {chests}");
        // With fewer than two chests there is no separate chest for each player, so the loot
        // checks stop here.
        if (chests < 2) yield break;
        yield return HmNetCmd($"open {room.Index} 0", s => sB = s, 30);
        // HmItemsIn counts the items reported in B's reply text to the open command.
        int nB = HmItemsIn(sB);
        Ac(sB.Contains("taken True") && nB > 0, $"B opens chest 0: the chest is taken and its loot falls for B ({sB})");
        var chest0 = HmProps(run, PassiveTree.Encounters.HallMaps.HmKind.Chest).FirstOrDefault(x => x.Cell == room.Index && x.Idx == 0);
        yield return W(2f);
        // near is -1 when chest 0 has no prop on this client; otherwise it counts item drops
        // within 8 units of that chest.
        var near = chest0 == null ? -1 : UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Count(d => d != null && Vector3.Distance(d.transform.position, chest0.transform.position) < 8f);
        // Passes trivially when B reported no items; for example nB 3 needs at least 3 drops near
        // the chest.
        Ac(nB <= 0 || near >= nB, $"A sees B's loot lying there too: {near} item(s) near chest 0");
        string sA = "";
        // A opens chest 1 itself, so each player takes a different chest.
        yield return HmNetOpen(run, room.Index, 1, s => sA = s);
        Line("    A opens chest 1: " + sA);
        Ac(sA.Contains("taken True") && HmItemsIn(sA) > 0, $"A opens chest 1: the chest is taken and its loot falls for A ({HmItemsIn(sA)} item(s))");
    }
    /// <summary>
    /// Tries up to four times while the session board still shows cell (c, r) empty, giving up when
    /// no inventory item has the given prefab name. After each placement it waits for Settled and
    /// then polls up to 3 s in quarter-second steps.
    /// </summary>
    static IEnumerator HmNetPut(Player p, string room, int c, int r) {
        for (int k = 0; k < 4 && PassiveTree.Encounters.HallMaps.HallMapWindow.Session?.Board?.RoomAt(c, r) == null; k++) {
            var it = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == room);
            if (it == null) yield break;
            if (k > 0) yield return W(1f);
            PassiveTree.Encounters.HallMaps.HallMapWindow.PlaceFrom(PassiveTree.Encounters.HallMaps.HallMapWindow.Session, p.GetInventory(), it, c, r);
            yield return Settled(p);
            float b = 0; while (b < 3f && PassiveTree.Encounters.HallMaps.HallMapWindow.Session?.Board?.RoomAt(c, r) == null) { yield return W(0.25f); b += 0.25f; }
        }
        // Still empty after the retries, so the client's last refusal reason is logged.
        if (PassiveTree.Encounters.HallMaps.HallMapWindow.Session?.Board?.RoomAt(c, r) == null)
            Line($"    cell ({c}, {r}) stays empty: «{PassiveTree.Encounters.HallMaps.HallMapClient.LastWhy}»");
    }
    static IEnumerator HmNetConnect(Player p) {
        // OpenPath is private on HallMapBoard and is reached by reflection; a null result ends the
        // method without changes.
        var path = AccessTools.Method(typeof(PassiveTree.Encounters.HallMaps.HallMapBoard), "OpenPath");
        // Up to three passes, since filling one path can change which problems the next validation
        // reports.
        for (int pass = 0; pass < 3; pass++) {
            var b = PassiveTree.Encounters.HallMaps.HallMapWindow.Session?.Board;
            if (b == null || path == null) break;
            // Keeps only problems tied to a cell (C >= 0) whose placed room is a secret room.
            var probs = PassiveTree.Encounters.HallMaps.HallMapBoard.Validate(b).Problems
                .Where(x => x.C >= 0 && b.RoomAt(x.C, x.R) != null && PassiveTree.Encounters.HallMaps.HallMapSecrets.Is(b.RoomAt(x.C, x.R))).ToList();
            if (probs.Count == 0) break;
            foreach (var pr in probs) {
                // Arguments are the board, the entry column on row 0, the problem cell and a
                // trailing null; the result is a list of (column, row) cells, or null when no way
                // exists.
                var way = path.Invoke(null, new object[] { b, b.EntryC, 0, pr.C, pr.R, null }) as System.Collections.Generic.List<(int, int)>;
                if (way == null) { Line($"    secret room ({pr.C}, {pr.R}): no open way to it"); continue; }
                // Skips the first cell of the returned path, and below also every cell that is
                // already occupied.
                foreach (var (cc, cr) in way.Skip(1)) {
                    if (PassiveTree.Encounters.HallMaps.HallMapWindow.Session.Board.RoomAt(cc, cr) != null) continue;
                    // Each empty cell on the way gets one freshly added Meadows armory room, which
                    // HmNetPut then places.
                    var extra = ObjectDB.instance.GetItemPrefab("PT_HallRoom_Armory_Meadows");
                    if (extra != null) p.GetInventory().AddItem(extra, 1);
                    yield return HmNetPut(p, "PT_HallRoom_Armory_Meadows", cc, cr);
                }
            }
        }
    }
    /// <summary>
    /// Writes one log line with board size, entry and boss cells (boss on the top row H - 1), the
    /// route, every placed cell with its name prefix stripped, and the validation result.
    /// </summary>
    static void HmNetBoardLine(System.Collections.Generic.List<(int, int)> route) {
        var b = PassiveTree.Encounters.HallMaps.HallMapWindow.Session?.Board;
        if (b == null) { Line("    board: no session"); return; }
        var chk = PassiveTree.Encounters.HallMaps.HallMapBoard.Validate(b);
        Line($"    board {b.W}x{b.H}, entry ({b.EntryC}, 0), boss ({b.BossC}, {b.H - 1}); " +
             $"route {string.Join(" ", route.Select(x => $"({x.Item1},{x.Item2})"))}; " +
             "cells " + string.Join(" ", b.Cells.Select(x => $"({x.C},{x.R})={x.Room?.Replace("PT_HallRoom_","")}")) +
             "; check: " + (chk.Ok ? "ok" : string.Join("; ", chk.Problems.Select(x => $"({x.C},{x.R}) {x.Text}"))));
    }
    /// <summary>
    /// Adds one Forest boss room to the inventory and tries up to three times to place it at
    /// (BossC, H - 1), polling up to 4 s after each send.
    /// </summary>
    static IEnumerator HmNetTop(Player p, PassiveTree.Encounters.HallMaps.BuildSession sess) {
        var top = ObjectDB.instance.GetItemPrefab("PT_HallRoom_BossRoom_Forest");
        if (top == null) { Ac(false, "no PT_HallRoom_BossRoom_Forest"); yield break; }
        p.GetInventory().AddItem(top, 1);
        var it = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == "PT_HallRoom_BossRoom_Forest");
        bool sent = false;
        for (int k = 0; k < 3 && PassiveTree.Encounters.HallMaps.HallMapWindow.Session?.Board?.RoomAt(sess.Board.BossC, sess.Board.H - 1) == null; k++) {
            // Cleared before every attempt so the logged refusal belongs to the latest try.
            PassiveTree.Encounters.HallMaps.HallMapClient.LastWhy = null;
            yield return W(1f);
            // The item is looked up again each try because an earlier send may have used it; the
            // loop stops once it is gone.
            it = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == "PT_HallRoom_BossRoom_Forest");
            if (it == null) break;
            sent = PassiveTree.Encounters.HallMaps.HallMapWindow.PlaceFrom(PassiveTree.Encounters.HallMaps.HallMapWindow.Session, p.GetInventory(),
            it, sess.Board.BossC, sess.Board.H - 1);
            yield return Settled(p);
            float q = 0; while (q < 4f && PassiveTree.Encounters.HallMaps.HallMapWindow.Session?.Board?.RoomAt(sess.Board.BossC, sess.Board.H - 1) == null) { yield return W(0.5f); q += 0.5f; }
        }
        var bb = PassiveTree.Encounters.HallMaps.HallMapWindow.Session?.Board;
        Line($"    top cell ({sess.Board.BossC}, {sess.Board.H - 1}): sent {sent}, item {it != null}, now {bb?.RoomAt(sess.Board.BossC, sess.Board.H - 1) ?? "empty"}, refusal «{PassiveTree.Encounters.HallMaps.HallMapClient.LastWhy}»");
    }
    /// Builds a map end to end through the book and launches it.
    static IEnumerator HmNetBookLaunch(Player p, PassiveTree.Encounters.HallMaps.HallMapRun run) {
        var book = HmProps(run, PassiveTree.Encounters.HallMaps.HmKind.Book).FirstOrDefault();
        if (book == null) { Ac(false, "no book"); yield break; }
        // Walks to a point 1.8 units in front of the book and turns the player towards it before
        // interacting.
        yield return HmWalk(run, book.transform.position - book.transform.forward * 1.8f, 30f, (ok, s) => { }, keepBag: true);
        p = Player.m_localPlayer;
        HLook(p, book.transform.position);
        // Gives 3 of each Treasury and Armory room for Meadows and Forest, 12 items when all four
        // prefabs exist.
        foreach (var th in new[] { PassiveTree.Encounters.Halls.Theme.Meadows, PassiveTree.Encounters.Halls.Theme.Forest })
            foreach (var ty in new[] { PassiveTree.Encounters.HallMaps.RoomType.Treasury, PassiveTree.Encounters.HallMaps.RoomType.Armory }) {
                var pre = ObjectDB.instance.GetItemPrefab("PT_HallRoom_" + ty + "_" + th);
                if (pre != null) p.GetInventory().AddItem(pre, 3);
            }
        book.Interact(p, false, false);
        yield return Until(() => PassiveTree.Encounters.HallMaps.HallMapWindow.Session != null && PassiveTree.Encounters.HallMaps.HallMapWindow.IsOpen, 8f);
        yield return W(1f);
        var sess = PassiveTree.Encounters.HallMaps.HallMapWindow.Session;
        if (sess == null) { Ac(false, "the book opened no session"); yield break; }
        // Building only happens while the session is not yet in the Map phase; otherwise the
        // method goes straight to the launch.
        if (sess.Phase != PassiveTree.Encounters.HallMaps.MapPhase.Map) {
            foreach (var (gc, gr) in
                PassiveTree.Encounters.HallMaps.HallMapBoard.OpenRoute(sess.Board).Skip(1).ToList()) {
                var it = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name.StartsWith("PT_HallRoom_"));
                if (it == null) break;
                yield return HmNetPut(p, it.m_dropPrefab.name, gc, gr);
            }
            yield return HmNetTop(p, sess);
            yield return HmNetConnect(p);
            HmNetBoardLine(PassiveTree.Encounters.HallMaps.HallMapBoard.OpenRoute(sess.Board).Skip(1).ToList());
            // AskPack is private and called by reflection; afterwards any visible popup is
            // dismissed and the private asking field reset before Pack is called directly.
            var skew = AccessTools.Method(typeof(PassiveTree.Encounters.HallMaps.HallMapWindow), "AskPack");
            skew?.Invoke(null, null);
            yield return W(2f);
            if (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
            AccessTools.Field(typeof(PassiveTree.Encounters.HallMaps.HallMapWindow), "asking")?.SetValue(null, false);
            PassiveTree.Encounters.HallMaps.HallMapWindow.Pack();
            yield return Until(() => PassiveTree.Encounters.HallMaps.HallMapWindow.Session?.Phase == PassiveTree.Encounters.HallMaps.MapPhase.Map, 20f);
        }
        PassiveTree.Encounters.HallMaps.HallMapWindow.AskLaunch();
        // A launch is judged by run.HasRun within 30 s; otherwise the phase and last refusal are
        // logged.
        yield return Until(() => run.HasRun, 30f);
        if (!run.HasRun) Line("    not launched: phase " + (PassiveTree.Encounters.HallMaps.HallMapWindow.Session?.Phase.ToString() ?? "no session") + ", last refusal «" + PassiveTree.Encounters.HallMaps.HallMapClient.LastWhy + "»");
        yield return W(2f);
        PassiveTree.Encounters.HallMaps.HallMapWindow.Close();
        yield return W(1f);
    }
    /// <summary>
    /// Reports run id, status, door state with seconds since its last change, the owner ("me" when
    /// this peer owns the net view, else the owner id), the player's area and the living list.
    /// </summary>
    static string HmRsState(PassiveTree.Encounters.HallMaps.HallMapRun run) {
        var p = Player.m_localPlayer;
        if (run == null) return "no run here" + (p != null ? $" (at {p.transform.position:0})" : "");
        // Anywhere neither in the lobby nor in the grid is reported as "slot".
        string where = p == null ? "-" : run.InLobby(p.transform.position) ? "lobby" : run.InGrid(p.transform.position) ? "grid" : "slot";
        return $"run {run.RunId} status {run.Status} door {run.Door} ({PassiveTree.Encounters.HallMaps.HallMapRun.Now - run.DoorSince:0.0} s ago) owner {(run.nview.IsOwner() ? "me" : run.Z.GetOwner().ToString(System.Globalization.CultureInfo.InvariantCulture))}, me in the {where}, living [{string.Join(",", run.Living)}]";
    }
    /// <summary>
    /// Stores the next phase, a text snapshot of nt and the current failure count acBad, and sets
    /// the wait flags before the server RPC is sent. If there is no server RPC, nothing is sent but
    /// the flags stay set.
    /// </summary>
    static void HmRestartHost(int next) {
        Line($"  -- the host restarts (phase {next})");
        rsPhase = next;
        rsBefore = nt.ToString();
        rsBad = acBad;
        hmRestartWait = true;
        LetDie = true;
        ZNet.instance.GetServerRPC()?.Invoke("PT_QAHostRestart", 0);
    }
}
