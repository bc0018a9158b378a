using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using Jotunn.Entities;
using Jotunn.Utils;
namespace PassiveTree;
public static partial class SelfTest
{
    // The hallmaps restart check: one process per stage, the state recorded in a file between them, the game
    // quit saved or killed.
    static IEnumerator MapRestart(Player p, string stage)
    {
        Line("  -- restart " + stage);
        p.SetGodMode(true);
        HallMapClient.NoSave = false;
        HallMapServer.TestGates[RsGate] = new HallMapServer.GateInfo
            { Found = true, Level = 200, Biome = Theme.Ash, Pos = new Vector3(0, 30, 0) };
        // Item and rune prefab names shared by every stage; Bag lists them in this order so
        // recorded and current strings compare as equal.
        string A = "PT_HallRoom_Armory_Ash", O = "PT_HallRoom_OreHall_Ash", B = "PT_HallRoom_Burial_Ash";
        string Sp = "PT_RuneOfSpark", We = "PT_RuneOfWeaving", Ja = "PT_RuneOfJarl", As = "PT_RuneOfAscent";
        // The record written by the earlier stage; rs1 overwrites it.
        var last = RsRead();
        yield return W(6);

        if (stage == "rs1")
        {
            Clear(p);
            // A session left by an earlier failed run would make the draft and owed counts below
            // wrong, so it is removed and checked before anything else.
            HallMapServer.Forget(RsGate, p.GetPlayerID());   // a session left by a failed earlier run
            yield return W(1);
            if (HallMapServer.Peek(RsGate, p.GetPlayerID()) != null) { Ac(false, "the old session could not be removed"); yield break; }
            // Clears the per-character txn, receipt and gate keys so no earlier transaction
            // replays into this run.
            foreach (var k in new[] { "pt.hmap.txn", "pt.hmap.got", "pt.hmap.gates" }) p.m_customData.Remove(k);
            yield return OpenFreshSession();
            var session = HallMapWindow.Session;
            if (session == null) { Ac(false, "no book"); yield break; }
            var route = HallMapBoard.OpenRoute(session.Board).Skip(1).ToList();
            // route.Count + 3 Armories: enough for every route cell with some left over.
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(A), route.Count + 3);
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(O), 1);
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(B), 1);
            foreach (var rn in new[] { Sp, We, Ja, As }) p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(rn), 1);
            Line("    given: " + Bag(p, A, O, B, Sp, We, Ja, As));
            // Stops at Count - 1, so the last route cell stays empty and TakeOff has one placed
            // room to lift again.
            for (int i = 0; i < route.Count - 1; i++)        // all but the last room, so TakeOff has one to pick up again
            {
                HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, A), route[i].c, route[i].r);
                yield return Settled(p);
            }
            // A full bag when the last placed room is taken off: the room is owed.
            for (int i = 0; i < 64 && p.GetInventory().HaveEmptySlot(); i++) Give(p, "Club");
            // Maxing the Armory stack stops the returned room merging into it.
            foreach (var it in p.GetInventory().GetAllItems()) if (it.m_dropPrefab?.name == A) it.m_stack = it.m_shared.m_maxStackSize;
            // The loop above placed route[0] to route[Count-2], so this is the last placed cell.
            var lastCell = route[route.Count - 2];
            HallMapWindow.TakeOff(HallMapWindow.Session, lastCell.c, lastCell.r);
            yield return Settled(p);
            yield return W(1);
            session = HallMapWindow.Session;
            // Both the session and the client must see exactly one owed room, or the restart has
            // nothing to prove.
            Ac(session.Owing.Count == 1 && HallMapClient.Waiting(session) == 1, $"a draft of {session.Board.Cells.Count} rooms, one taken off into a full bag: owed {session.Owing.Count}");
            var rec = new Dictionary<string, string>
            {
                ["ver"] = session.Version.ToString(),
                ["cells"] = string.Join(";", session.Board.Cells.Select(x => $"{x.C},{x.R},{x.Room}")),
                ["bag"] = Bag(p, A, O, B, Sp, We, Ja, As),
                ["route"] = string.Join(";", route.Select(x => x.c + "," + x.r)),
            };
            // Version, cell list, bag and route are what rs2 compares and rebuilds from after the
            // restart.
            last = rec;
            RsWrite(last);
            HallMapWindow.Close();
            Line($"    recorded: v{last["ver"]}, bag {last["bag"]}, owed {session.Owing.Count}, txn {CD(p, "pt.hmap.txn")}, got {CD(p, "pt.hmap.got")}");
            Line("  hallmaps " + stage + ": " + (acBad == 0 ? "OK" : acBad + " problem(s)"));
            yield return QuitSaved();
        }

        else if (stage == "rs2")
        {
            Line("    on login: bag " + Bag(p, A, O, B, Sp, We, Ja, As) + ", txn " + CD(p, "pt.hmap.txn") + ", got " + CD(p, "pt.hmap.got") + ", gates " + CD(p, "pt.hmap.gates"));
            yield return OpenFreshSession();
            var session = HallMapWindow.Session;
            if (session == null) { Ac(false, "no book"); yield break; }
            Line($"    session: v{session.Version} (recorded {(last.TryGetValue("ver", out var rv) ? rv : "")}), cells {session.Board.Cells.Count}, owed {session.Owing.Count}, bag now {Bag(p, A, O, B, Sp, We, Ja, As)} (recorded {(last.TryGetValue("bag", out var rb) ? rb : "")})");
            // Version, cell layout, owed count and bag must all match the record, so a restart
            // neither dropped nor duplicated a room or an item.
            Ac(session.Phase == MapPhase.Board && session.Version.ToString() == last["ver"]
                && string.Join(";", session.Board.Cells.Select(x => $"{x.C},{x.R},{x.Room}")) == last["cells"]
                && session.Owing.Count == 1 && Bag(p, A, O, B, Sp, We, Ja, As) == last["bag"],
                $"after a restart: the same draft v{session.Version} ({session.Board.Cells.Count} rooms), the room still owed, the bag unchanged");
            // The Clubs from the earlier stage go, the bag has room.
            foreach (var cl in p.GetInventory().GetAllItems().Where(it => it.m_dropPrefab?.name == "Club").ToList()) p.GetInventory().RemoveItem(cl);
            // Five short of a full stack leaves room for the owed Armory to land in the bag.
            foreach (var it in p.GetInventory().GetAllItems()) if (it.m_dropPrefab?.name == A) it.m_stack = 5;       // five rooms away from a full stack
            int baseA = Have(p, A);
            // Within the owing window it comes back once; the repeat sweeps are idempotent.
            HallMapClient.Resend();
            yield return W(2);
            HallMapClient.Resend();
            yield return W(2);
            Ac(Have(p, A) == baseA + 1 && HallMapWindow.Session.Owing.Count == 0, $"room in the bag: the owed room arrives once ({baseA} -> {Have(p, A)})");
            // The draft is rebuilt and packed, then the two plain runes are applied.
            var route = last["route"].Split(';').Select(x => { var v = x.Split(','); return (Col: int.Parse(v[0]), Row: int.Parse(v[1])); }).ToList();
            // Only empty cells are filled; the cell taken off in rs1 is the one expected to be
            // empty.
            foreach (var cl in route)
                if (HallMapWindow.Session.Board.RoomAt(cl.Col, cl.Row) == null)
                {
                    HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, A), cl.Col, cl.Row);
                    yield return Settled(p);
                }
            foreach (var cl in new[] { O, B })
            {
                // Each extra room takes any free open cell, since the route is already full.
                var free = FreeOpen(HallMapWindow.Session.Board);
                HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, cl), free.c, free.r);
                yield return Settled(p);
            }
            yield return PutTop(p, "PT_HallRoom_BossRoom_Ash");
            // Pack: the server saves its world on Pack.
            int saves0 = HallMapServer.SaveRequests;
            float worst = 0;
            HallMapWindow.Pack();
            // Waits at most 40 frames for the phase to turn to Map, then 20 more, tracking the
            // longest frame so a stall from the synchronous world save shows in the report.
            for (int i = 0; i < 40 && HallMapWindow.Session?.Phase != MapPhase.Map; i++) { yield return null; worst = Mathf.Max(worst, Time.unscaledDeltaTime); }
            for (int i = 0; i < 20; i++) { yield return null; worst = Mathf.Max(worst, Time.unscaledDeltaTime); }
            Ac(HallMapWindow.Session.Phase == MapPhase.Map && HallMapServer.SaveRequests == saves0 + 1, $"packed; the server saved the world at once (next frame, «Sealing the map...» on screen): the worst frame around it {worst * 1000:0} ms");
            foreach (var rn in new[] { Sp, We })
            {
                var c = One(p, rn);
                if (c == null) { Line("    no " + rn + " in the bag"); continue; }
                HallMapWindow.ApplyRune(HallMapWindow.Session, p.GetInventory(), c);
                yield return Settled(p);
                Line("    " + rn + ": " + HallMapClient.LastWhy);
            }
            session = HallMapWindow.Session;
            Ac(session.Map.Affixes.Count == 2, "two runes on the pinned map");
            last["map"] = session.Map.Encode();
            last["ver"] = session.Version.ToString();
            last["bag"] = Bag(p, A, O, B, Sp, We, Ja, As);
            RsWrite(last);
            HallMapWindow.Close();
            Line("  hallmaps " + stage + ": " + (acBad == 0 ? "OK" : acBad + " problem(s)"));
            yield return QuitSaved();
        }

        else if (stage == "rs3")
        {
            yield return OpenFreshSession();
            var session = HallMapWindow.Session;
            if (session == null) { Ac(false, "no book"); yield break; }
            Ac(session.Phase == MapPhase.Map && session.Map.Encode() == last["map"] && session.Version.ToString() == last["ver"]
                && Bag(p, A, O, B, Sp, We, Ja, As) == last["bag"] && HallMapWindow.TestMapShown,
                $"after a restart: the same pinned map and affixes, the same version, no rune spent twice");
            Ac(HallMapClient.Receipts(p) == 0 && HallMapClient.Unapplied(p) == 0, $"the saved world settled every receipt ({HallMapClient.Receipts(p)} left)");
            // A frozen-client gap: hold the send, spend the Jarl rune, read it as a waiting txn, kill before it lands.
            HallMapClient.TestHold = true;
            // With TestHold set, the spend is recorded in the character data but not sent, so the
            // txn stays waiting for the kill that follows; the hold is cleared right after so
            // later sends go through.
            HallMapClient.Spend(p.GetInventory(), One(p, Ja), RsGate, HallMapServer.Op.Rune, session.Version, 0, 0, null);
            HallMapClient.TestHold = false;
            // The bag is rewritten after the spend so the next stage compares against a bag
            // without the Jarl rune.
            last["bag"] = Bag(p, A, O, B, Sp, We, Ja, As);
            RsWrite(last);
            Ac(HallMapClient.Unapplied(p) == 1 && Have(p, Ja) == 0, "the Jarl rune left the bag, its txn waits (character saved)");
            yield return W(2);
            // Killed, not quit, so the world never saves after the held spend and the next login
            // must replay the waiting txn.
            Kill();
        }

        else if (stage == "rs4")
        {
            yield return OpenFreshSession();
            yield return W(3);
            var session = HallMapWindow.Session;
            if (session == null) { Ac(false, "no book"); yield break; }
            Ac(session.Map.Affixes.Count == 3 && Have(p, Ja) == 0 && HallMapClient.Unapplied(p) == 0,
                $"after the kill: the waiting Jarl txn applied once on login ({session.Map.Affixes.Count} affixes, Jarl in bag {Have(p, Ja)})");
            // And now the Ascent rune: the applied answer comes back, the txn closes with the next world save.
            HallMapWindow.ApplyRune(HallMapWindow.Session, p.GetInventory(), One(p, As));
            yield return Settled(p);
            yield return W(0.5f);
            session = HallMapWindow.Session;
            Ac(session.Map.Affixes.Count == 4 && Have(p, As) == 0 && HallMapClient.Receipts(p) >= 1,
                $"Ascent applied by the server ({session.Map.Affixes.Count} affixes); the client keeps its receipts until a world save ({HallMapClient.Receipts(p)})");
            last["map"] = session.Map.Encode();
            last["bag"] = Bag(p, A, O, B, Sp, We, Ja, As);
            RsWrite(last);
            yield return W(2);
            Kill();
        }

        else if (stage == "rs5")
        {
            yield return OpenFreshSession();
            yield return W(4);
            var session = HallMapWindow.Session;
            if (session == null) { Ac(false, "no book"); yield break; }
            // The Ascent transaction before that kill may or may not have been saved: either way the map and the
            // bag must match what was recorded.
            HallMapServer.Peek(RsGate, p.GetPlayerID());
            Ac(session.Map.Encode() == last["map"] && Bag(p, A, O, B, Sp, We, Ja, As) == last["bag"] && HallMapClient.Unapplied(p) == 0,
                $"a kill before the world save: the rolled-back server got the receipts on login and holds the same map again ({session.Map.Affixes.Count} affixes; {(session.Map.Encode() == last["map"] ? "identical" : "DIFFERENT: " + session.Map.Encode() + " vs " + last["map"])}), no rune spent twice");
            // And a world save now settles the rest: the client closes its remembered txns.
            ZNet.instance.Save(true, false, false);
            yield return W(2);
            HallMapWindow.Close();
            // Reopening the book is what makes the client read the settled state after the save.
            HallMapWindow.Open(RsGate);
            yield return W(2);
            Ac(HallMapClient.Receipts(p) == 0, $"after a world save the receipts are settled ({HallMapClient.Receipts(p)})");
            HallMapWindow.Close();
            // Clears the server session and the character keys so a later rs1 starts from nothing.
            HallMapServer.Forget(RsGate, p.GetPlayerID());
            foreach (var k in new[] { "pt.hmap.txn", "pt.hmap.got", "pt.hmap.gates" }) p.m_customData.Remove(k);
            // A missing or locked record file must not fail the last stage.
            try { File.Delete(RsFile); } catch { }
        }
    }

    /// <summary> One controller button press through the pad simulation, then three frames. </summary>
    static IEnumerator Press(string b) { SelfTest.PadSim.Press(b); yield return null; yield return null; yield return null; }

    static IEnumerator PadTo(int c, int r)
    {
        // Twenty steps at most; each press moves one cell, column first and then row, until sel
        // matches.
        for (int guard = 0; guard < 20; guard++)
        {
            // sel is a private static (col, row) tuple read through reflection.
            var (col, row) = ((int, int))AccessTools.Field(typeof(HallMapWindow), "sel").GetValue(null);
            if (col == c && row == r) yield break;
            yield return Press(col < c ? "JoyDPadRight" : col > c ? "JoyDPadLeft" : row < r ? "JoyDPadUp" : "JoyDPadDown");
        }
    }

    /// <summary> The controller path on the real book panel: pick a room from the bag, RB to the book, D-pad cell
    /// by cell, A places, replaces and takes off; X packs the map, arms a rune and launches the dungeon. </summary>
    static IEnumerator MapPad(Player p, string g)
    {
        Line("  -- controller");
        HallMapServer.TestGates[g] = new HallMapServer.GateInfo { Found = true, Level = 200, Biome = Theme.Ash, Pos = p.transform.position };
        var gui = InventoryGui.instance;
        HallMapWindow.Open(g);
        yield return Until(delegate { return HallMapWindow.Session != null && HallMapWindow.Session.Gate == g; }, 6);
        yield return W(0.6f);
        var session = HallMapWindow.Session;
        if (session == null) { Ac(false, "no book"); yield break; }
        var route = HallMapBoard.OpenRoute(session.Board).Skip(1).ToList();
        string A = "PT_HallRoom_Armory_Ash", T = "PT_HallRoom_Treasury_Ash";
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(A), route.Count + 2);
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(T), 2);
        SelfTest.PadSim.On = true;
        // Pick a room off the bag grid (the game's own gamepad A with the bag in front), step to the book, put it down.
        yield return PadPick(One(p, A));
        yield return Press("JoyButtonA");
        Ac(gui.m_dragItem != null && gui.m_dragItem.m_dropPrefab.name == A, "A on a room in the bag picks it up (the game's own gamepad path)");
        yield return ToGroup(true);
        Ac(CraftGroup(), "RB switches to the book");
        int a0 = Have(p, A);
        yield return PadTo(route[0].c, route[0].r);
        yield return Press("JoyButtonA");
        yield return Settled(p);
        Ac(HallMapWindow.Session.Board.RoomAt(route[0].c, route[0].r) == A && Have(p, A) == a0 - 1, "D-pad to the cell, A: the room is placed");
        // Ends any drag left over, so the next pick starts from an empty cursor.
        if (gui.m_dragItem != null) gui.SetupDragItem(null, null, 1);
        // Back in the bag, another room on a taken cell, A: replaced, the old room comes back into the grid.
        yield return PadPick(One(p, T));
        yield return Press("JoyButtonA");
        Ac(gui.m_dragItem != null && gui.m_dragItem.m_dropPrefab.name == T, $"back in the bag (LB), A picks up another room ({gui.m_dragItem?.m_dropPrefab?.name}, group {gui.ActiveGroup})");
        yield return ToGroup(true);
        yield return PadTo(route[0].c, route[0].r);
        yield return Press("JoyButtonA");
        yield return Settled(p);
        yield return W(1);
        Ac(HallMapWindow.Session.Board.RoomAt(route[0].c, route[0].r) == T && Have(p, A) == a0,
            $"A with another room on a taken cell replaces it, the old room comes back (cell {HallMapWindow.Session.Board.RoomAt(route[0].c, route[0].r)}, A {Have(p, A)}/{a0}, group {gui.ActiveGroup})");
        if (gui.m_dragItem != null) gui.SetupDragItem(null, null, 1);          // end the drag the replacement started
        // And the last part: A on the replaced cell with nothing in the cursor takes the room off, back into the bag.
        int t0 = Have(p, T);
        // The cursor is still on the replaced cell, so this A acts on the room placed there.
        yield return Press("JoyButtonA");
        yield return Settled(p);
        yield return W(1);
        Ac(HallMapWindow.Session.Board.RoomAt(route[0].c, route[0].r) == null && Have(p, T) == t0 + 1 && HallMapWindow.IsOpen,
            "A with nothing in hand takes the room off, back to the bag");
        SelfTest.PadSim.On = false;
        yield return W(0.5f);
        Line($"    after X: book open {HallMapWindow.IsOpen}, inventory {InventoryGui.IsVisible()}, session {HallMapWindow.Session != null}, popup {UnifiedPopup.IsVisible()}");
        // The book may have closed along the way; reopening restores the placed session.
        if (HallMapWindow.Session == null)
        {
            HallMapWindow.Open(g);                                       // the book closed: reopen what was placed
            yield return Until(delegate { return HallMapWindow.Session != null; }, 5);
        }
        // Fills the whole route by direct calls; the pad path is only tested again for Pack, rune
        // and launch.
        for (int i = 0; i < route.Count; i++)
        {
            var c = One(p, A);
            if (c == null) { Ac(false, "no room left to place"); yield break; }
            HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), c, route[i].c, route[i].r);
            yield return Settled(p);
        }
        yield return PutTop(p, "PT_HallRoom_BossRoom_Ash");
        // From an empty cursor: the craft button opens «Pack the map», A confirms.
        SelfTest.PadSim.On = true;
        yield return ToGroup(true);
        yield return Press("JoyButtonX");
        yield return W(0.3f);
        // Read before A is pressed, because confirming closes the popup.
        bool popup = UnifiedPopup.IsVisible();
        yield return Press("JoyButtonA");
        yield return Until(delegate { return HallMapWindow.Session?.Phase == MapPhase.Map; }, 5);
        if (HallMapWindow.Session == null) { Ac(false, $"the book closed (inventory {InventoryGui.IsVisible()})"); yield break; }
        Ac(popup && HallMapWindow.Session.Phase == MapPhase.Map,
            $"X (the craft key) presses «Pack the map», A confirms the game's popup (popup {popup}, phase {HallMapWindow.Session.Phase})");
        // If the popup took the A press itself, the game's popup may still be open and is closed
        // here.
        if (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();                 // the confirmation, if the popup itself wanted the A key
        // A rune on the pinned map: one try, and X again presses «Launch the dungeon».
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("PT_RuneOfSpark"), 1);
        yield return PadPick(One(p, "PT_RuneOfSpark"));
        yield return Press("JoyButtonX");
        Ac(Identify.ArmedItem != null, "X on the rune puts it on the cursor");
        yield return ToGroup(true);
        yield return Press("JoyButtonA");
        yield return Settled(p);
        Ac(HallMapWindow.Session.Map.Affixes.Count == 1 && Have(p, "PT_RuneOfSpark") == 0, "A on the book applies it to the pinned map");
        int calls = 0;
        // Launch goes through a stub that counts calls and reports success, so exactly one launch
        // is checked and no real dungeon starts.
        HallMapApi.ServerLaunch = (map, party, done) => { calls++; done(true, "padrun"); };
        yield return Press("JoyButtonX");
        yield return W(1.5f);
        Ac(calls == 1 && HallMapWindow.Session.Phase == MapPhase.Running, $"X presses «Launch the dungeon» ({calls} launch, phase {HallMapWindow.Session.Phase})");
        SelfTest.PadSim.On = false;
        HallMapWindow.Close();
    }

    static void ClickCell(HallMapWindow.Cell cell, PointerEventData.InputButton b)
    {
        // Sends a click with the chosen mouse button straight to the cell's click handler, without
        // any pointer movement.
        var ev = new PointerEventData(EventSystem.current) { button = b };
        ExecuteEvents.Execute(cell.gameObject, ev, ExecuteEvents.pointerClickHandler);
    }
}
