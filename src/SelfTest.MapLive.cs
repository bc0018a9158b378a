/*
 * Drives the hall-map feature end to end as one coroutine for gate g: it opens the window, fills
 * the board's open route from the bag, then pushes the client's transaction paths through
 * replayed, stale, held, refused, replacing and owed cases. After that it packs the board into a
 * map, crafts the map with runes, reopens it and launches a run. HallMapWindow.Session is read
 * again after every action rather than kept in one reference, and every check compares bag counts
 * taken before the action with counts taken after it. Later stages build on earlier ones: packing
 * needs the placed board, runes need the packed map, and the launch needs the crafted map. The
 * stages share the player's inventory and the static state of HallMapClient, HallMapWindow and
 * HallMapApi.ServerLaunch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine.EventSystems;

namespace PassiveTree
{
    // «hallmaps-selftest» (B15b): the same process the player uses. The window opens for real, slots are
    // filled through PlaceFrom (the very call that clicking the bag does), draft edits go through the
    // client like any action, and the transaction log is forced back (a duplicate txn, a second editor's
    // stale action, a spend whose message never arrived, the resend after the client's «crash») — the
    // server applies each exactly once and the answer comes from its log. Then pack (the reserved cells
    // are consumed), craft with every rune on the map itself, reopen, and launch: a refusal keeps the map
    // in its cell, a grant is handed to the run side once, the run's end spends it — and the look through
    // hallmaps-map.png and hallmaps-runes.png (the map's own modifier lines).
    public static partial class SelfTest
    {
        private static IEnumerator MapLive(Player p, string g, Func<string, bool> want)
        {
            // room(n) cycles through the five kinds, so n = 7 gives kinds[2] and
            // "PT_HallRoom_Burial_Ash"; con() sums the stock over all five names, so it counts
            // every ash room whatever its kind.
            var kinds = new[] { "Armory", "OreHall", "Burial", "Treasury", "Forge" };
            string room(int n) => "PT_HallRoom_" + kinds[n % kinds.Length] + "_Ash";
            int con() => kinds.Sum(k => Have(p, "PT_HallRoom_" + k + "_Ash"));
            // Reads the session at the moment of the call, so it is used only after packing;
            // before that Map is null and the Affixes access would throw.
            int affixes() => HallMapWindow.Session.Map.Affixes.Count;
            // Arms the named rune by right-clicking it when the bag holds one, then left-clicks
            // the pinned map cell. If none is held, the right-click is skipped and the map cell is
            // still clicked.
            IEnumerator rune(string name)
            {
                var armed = One(p, name);
                if (armed != null)
                    InventoryGui.instance.OnRightClickItem(InventoryGui.instance.m_playerGrid, armed, armed.m_gridPos);
                HallMapWindow.Click(HallMapWindow.TestMapCell, PointerEventData.InputButton.Left);
                yield return Settled(p);
            }

            Line("  -- txn");
            HallMapWindow.Open(g);
            // Without a session none of the later steps can run, so a failed wait records one
            // failed check and ends the coroutine.
            yield return Until(() => HallMapWindow.Session != null, 6f);
            yield return W(0.6f);
            var s = HallMapWindow.Session;
            if (s == null)
            {
                Ac(false, "the book opened no session");
                yield break;
            }
            Ac(HallMapWindow.IsOpen && HallMapWindow.TestBoardShown && InventoryGui.IsVisible(),
               "the book opens in the inventory's crafting panel with the board");

            // The route's first cell is skipped and room(n) goes to route[n]. The bag gets
            // route.Count + 6 rooms, and any six consecutive n cover all five kinds, so every kind
            // keeps at least one spare for the later stale, held, closed-cell and replace steps.
            var route = HallMapBoard.OpenRoute(s.Board).Skip(1).ToList();
            for (var n = 0; n < route.Count + 6; n++) p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(room(n)), 1);
            // c0 is taken before placing and d1 after it, so c0 - d1 must equal route.Count:
            // exactly one room left the bag per placed cell, with nothing pending.
            var c0 = con();
            for (var n = 0; n < route.Count; n++)
            {
                var o = One(p, room(n));
                s = HallMapWindow.Session;
                HallMapWindow.PlaceFrom(s, p.GetInventory(), o, route[n].Item1, route[n].Item2);
                yield return Settled(p);
            }

            s = HallMapWindow.Session;
            var d1 = con();
            Ac(s.Board.Cells.Count == route.Count && c0 - d1 == route.Count && Pend(p) == 0,
               route.Count + " rooms placed through the server: board " + s.Board.Cells.Count +
               ", bag -" + (c0 - d1) + ", pending " + Pend(p));
            // The server's own copy must hold the same cell count and the same version as the
            // shown session.
            var before = HallMapServer.Peek(g, p.GetPlayerID());
            Ac(before != null && before.Board.Cells.Count == route.Count && before.Version == s.Version,
               "the server's session is the shown one (v" + before?.Version + "/" + s.Version + ")");

            // The last txn sent again: the server answers it from its log.
            var last = HallMapClient.LastTxn;
            var end = route[route.Count - 1];
            // Reuses the id of the last applied transaction with the last route cell and room. The
            // check compares the version with before.Version and the bag with d1, so any second
            // apply or refund would show.
            HallMapClient.Send(g, HallMapServer.Op.Place, last, -1, end.Item1, end.Item2, room(route.Count - 1), 1, null);
            yield return W(1f);
            s = HallMapWindow.Session;
            var d2 = con();
            Ac(s.Board.Cells.Count == route.Count && d2 == d1 && before != null && s.Version == before.Version,
               "a duplicate txn is answered from the log: nothing twice, nothing back");

            // A second editor's action, one step behind: refused, the room comes back.
            var side = FreeOpen(s.Board);
            var item = One(p, room(0));
            var h = Have(p, room(0));
            // Sent one version behind the current one. The check only asks that the room(0) count
            // ends where it began and that the cell stays empty.
            HallMapClient.Spend(p.GetInventory(), item, g, HallMapServer.Op.Place, s.Version - 1, side.Item1, side.Item2, null);
            yield return Settled(p);
            s = HallMapWindow.Session;
            Ac(Have(p, room(0)) == h && s.Board.RoomAt(side.Item1, side.Item2) == null,
               "a second editor's stale action is refused («" + HallMapClient.LastWhy + "») and its room comes back");

            // A spend held before its message: the room leaves the bag, the commit keeps it pending,
            // one resend later it is applied exactly once — and a resend after that changes nothing.
            HallMapClient.TestHold = true;
            h = Have(p, room(1));
            HallMapClient.Spend(p.GetInventory(), One(p, room(1)), g, HallMapServer.Op.Place, s.Version, side.Item1, side.Item2, null);
            HallMapClient.TestHold = false;
            // Checked with no yield in between, so the bag change and the pending entry are
            // visible before any server answer.
            Ac(Pend(p) == 1 && Have(p, room(1)) == h - 1, "a spend held before its message: the room left the bag, one txn pending");
            HallMapClient.Resend();
            yield return Settled(p);
            s = HallMapWindow.Session;
            Ac(Pend(p) == 0 && s.Board.RoomAt(side.Item1, side.Item2) == room(1) && Have(p, room(1)) == h - 1,
               "the resend after the «crash» applies it once, nothing comes back");
            // Re-adds a pending entry carrying HallMapClient.LastTxn, an id the server has already
            // applied. The resend must then be answered from the log, with no refund and no second
            // room(1) on the board.
            HallMapClient.TestAddPending(new HallMapClient.Pending { Id = HallMapClient.LastTxn, Op = HallMapServer.Op.Place, Item = room(1), Count = 1, Gate = g, C = side.Item1, R = side.Item2 });
            HallMapClient.Resend();
            yield return Settled(p);
            s = HallMapWindow.Session;
            Ac(Pend(p) == 0 && Have(p, room(1)) == h - 1 && s.Board.Cells.Count(e => e.Room == room(1)) == 1,
               "a lost answer: the resend is answered from the log, the room not given back, not placed twice");

            // A pending txn on a closed cell: the server refuses it and the room comes back.
            var closed = ClosedCell(s.Board);
            h = Have(p, room(2));
            // When ClosedCell finds no cell (Item1 < 0), this step is skipped and records no
            // check.
            if (closed.Item1 >= 0)
            {
                HallMapClient.TestHold = true;
                // The placement goes to a closed cell while held, and is then released by Resend.
                // The room(2) count must return to h.
                HallMapClient.Spend(p.GetInventory(), One(p, room(2)), g, HallMapServer.Op.Place, -1, closed.Item1, closed.Item2, null);
                HallMapClient.TestHold = false;
                HallMapClient.Resend();
                yield return Settled(p);
                Ac(Have(p, room(2)) == h, "a pending txn the server refuses gives its room back (" + HallMapClient.LastWhy + ")");
            }

            // Replace = remove + spend, one click.
            s = HallMapWindow.Session;
            h = Have(p, room(1));
            var h3 = Have(p, room(3));
            // side already holds room(1). One PlaceFrom onto it must leave room(3) in the cell,
            // room(1) one higher and room(3) one lower in the bag, and nothing owed.
            HallMapWindow.PlaceFrom(s, p.GetInventory(), One(p, room(3)), side.Item1, side.Item2);
            yield return Settled(p);
            yield return W(1f);
            s = HallMapWindow.Session;
            Ac(s.Board.RoomAt(side.Item1, side.Item2) == room(3) && Have(p, room(1)) == h + 1 && Have(p, room(3)) == h3 - 1 && s.Owing.Count == 0,
               "replace: the new room in, the old one back in the bag (owed " + s.Owing.Count + ")");

            // A full bag: the room taken off cannot be added, it waits owed; with room it is added, once, and claimed.
            var junk = new List<ItemDrop.ItemData>();
            // Fills empty slots with swords, up to 64, stopping early if Give returns null. The
            // swords are kept in junk so they can be removed afterwards.
            for (var n = 0; n < 64 && p.GetInventory().HaveEmptySlot(); n++)
            {
                var o = Give(p, "SwordIron");
                if (o == null) break;
                junk.Add(o);
            }
            // Tops every room stack up to its max stack size, so the bag has no free slot and no
            // stack can take the room that is taken off.
            foreach (var k in kinds)
            {
                var o = One(p, "PT_HallRoom_" + k + "_Ash");
                while (o != null && o.m_stack < o.m_shared.m_maxStackSize) o.m_stack++;
            }
            h = Have(p, room(3));
            // With the bag full, the room taken off must stay owed. The check asks for one owed
            // entry, one waiting, an unchanged room(3) count, and the summary text logged.
            HallMapWindow.TakeOff(s, side.Item1, side.Item2);
            yield return W(1.5f);
            s = HallMapWindow.Session;
            Ac(s.Board.RoomAt(side.Item1, side.Item2) == null && s.Owing.Count == 1 && HallMapClient.Waiting(s) == 1 && Have(p, room(3)) == h,
               "a full bag: the room taken off stays owed (" + s.Owing.Count + ", waiting " + HallMapClient.Waiting(s) +
               ") and the window says so: " + HallMapWindow.TestSummary.Replace("\n", " | "));
            // Removing the swords and capping room stacks at 3 makes space again; a stack raised
            // to 50 above drops back to 3.
            foreach (var j in junk) p.GetInventory().RemoveItem(j);
            foreach (var k in kinds)
            {
                var o = One(p, "PT_HallRoom_" + k + "_Ash");
                if (o != null && o.m_stack > 3) o.m_stack = 3;
            }
            h = Have(p, room(3));
            // The resend must add the owed room exactly once (h + 1) and clear Owing.
            HallMapClient.Resend();
            yield return W(1.5f);
            s = HallMapWindow.Session;
            Ac(s.Owing.Count == 0 && Have(p, room(3)) == h + 1, "room in the bag again: the owed room is added once and claimed (" + s.Owing.Count + " owed)");

            // The version and cell count are recorded, then the client's session cache is cleared,
            // so the reopened draft can only come from the server.
            var ver = s.Version;
            var cells = s.Board.Cells.Count;
            HallMapWindow.Close();
            yield return W(0.5f);
            HallMapClient.Sessions.Clear();
            HallMapWindow.Open(g);
            yield return Until(() => HallMapWindow.Session != null, 5f);
            yield return W(0.5f);
            s = HallMapWindow.Session;
            Ac(s != null && s.Version == ver && s.Board.Cells.Count == cells && HallMapWindow.TestBoardShown, "closed and reopened (the client's copy dropped): the same draft");
            HallMapWindow.TestRedraw();
            yield return W(0.5f);
            yield return Shot("hallmaps-board", ArenaBumpsMax);

            // Each stage gate uses OR over its own name and every later one, so asking for a later
            // stage also runs all the stages before it.
            if (!want("pack") && !want("runes") && !want("reopen")) yield break;

            Line("  -- pack");
            // The boss room goes to column BossC of the last row (H - 1); OreHall and Burial then
            // take free open cells.
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("PT_HallRoom_BossRoom_Ash"), 1);
            HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, "PT_HallRoom_BossRoom_Ash"),
                HallMapWindow.Session.Board.BossC, HallMapWindow.Session.Board.H - 1);
            yield return Settled(p);
            foreach (var k in new[] { "OreHall", "Burial" })
            {
                var f = FreeOpen(HallMapWindow.Session.Board);
                HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, "PT_HallRoom_" + k + "_Ash"), f.Item1, f.Item2);
                yield return Settled(p);
            }
            s = HallMapWindow.Session;
            // The plan is kept as sorted "C,R,Room" strings, so it compares with the packed map's
            // cells regardless of order.
            var plan = s.Board.Cells.Select(x => x.C + "," + x.R + "," + x.Room).OrderBy(x => x).ToList();
            var held = con();
            HallMapWindow.Pack();
            yield return Until(() => HallMapWindow.Session?.Phase == MapPhase.Map, 5f);
            yield return W(0.8f);
            s = HallMapWindow.Session;
            var map = s.Map;
            Ac(s.Phase == MapPhase.Map && map != null && s.Board.Cells.Count == 0,
               "packed: phase " + s.Phase + ", the reserved rooms consumed");
            Ac(map != null && map.Cells.Select(x => x.C + "," + x.R + "," + x.Room).OrderBy(x => x).SequenceEqual(plan) &&
                   map.Level == 200 && map.Biome == Theme.Ash && map.Boss == "Fader" && map.Affixes.Count == 0,
               "the map holds the plan, level " + map?.Level + ", " + map?.Biome + ", boss " + map?.Boss);
            // held was counted after the placements, so packing may only consume rooms already on
            // the board and must take nothing more from the bag.
            Ac(con() == held, "packing took nothing more from the bag");
            Ac(HallMapWindow.TestMapShown && !HallMapWindow.TestBoardShown &&
                   HallMapWindow.TestHint == L.Id("enc.hmap.rune-hint", "Use runes to enchant the halls with modifiers and increase rewards"),
               "the board gave way to the pinned map cell and the rune hint: «" + HallMapWindow.TestHint + "»");

            // The map cannot be taken out of its cell: neither by clicks nor by an «extract» RPC.
            var gui = InventoryGui.instance;
            HallMapWindow.Click(HallMapWindow.TestMapCell, PointerEventData.InputButton.Left);
            HallMapWindow.Click(HallMapWindow.TestMapCell, PointerEventData.InputButton.Right);
            var gotAns = false;
            var okAns = true;
            // The callback records whether an answer arrived and its ok flag. The check needs an
            // answer with ok false and the same map Id still in the session.
            HallMapClient.Send(g, HallMapServer.Op.Extract, "", -1, 0, 0, "", 0, (ok, why, session) => { gotAns = true; okAns = ok; });
            yield return Until(() => gotAns, 4f);
            Ac(!HallMapItems.HeldAnywhere(Player.m_localPlayer) && InventoryGui.instance.m_dragItem == null && gotAns && !okAns && map != null && HallMapWindow.Session.Map?.Id == map.Id,
               "the map cannot be taken: clicks leave the cursor and bag empty of it, the server refuses an «extract» RPC");
            // Replays after packing: a Pack under txn "pdup", a NewBoard, and a Take at the first
            // plan cell. For plan[0] = "2,5,…" the Take targets column 2, row 5; it falls back to
            // 0,0 when the plan is empty.
            HallMapClient.Send(g, HallMapServer.Op.Pack, "pdup", -1, 0, 0, "", 0, null);
            HallMapClient.Send(g, HallMapServer.Op.NewBoard, "", -1, 0, 0, "", 0, null);
            HallMapClient.Send(g, HallMapServer.Op.Take, "", -1,
                plan.Count > 0 ? int.Parse(plan[0].Split(',')[0]) : 0,
                plan.Count > 0 ? int.Parse(plan[0].Split(',')[1]) : 0, "", 0, null);
            yield return W(1f);
            s = HallMapWindow.Session;
            Ac(s.Phase == MapPhase.Map && s.Map.Id == map.Id && HallMapServer.PlanOf(s.Map) == HallMapServer.PlanOf(map) && s.Owing.Count == 0,
               "after packing no pack again, no new board and no room back");
            yield return Shot("hallmaps-map", ArenaBumpsMax);

            if (!want("runes") && !want("reopen")) yield break;

            Line("  -- runes");
            // Compared at the end of crafting to show that no rune touched the plan part of the
            // map.
            var planId = HallMapServer.PlanOf(map);
            // Two Spark (one to be refused) and four Ascent (three fill, one refused) are added,
            // with one of each other rune.
            foreach (var r in new[] { "PT_RuneOfInsight", "PT_RuneOfSpark", "PT_RuneOfSpark", "PT_RuneOfChange", "PT_RuneOfWeaving", "PT_RuneOfJarl", "PT_RuneOfAscent", "PT_RuneOfAscent", "PT_RuneOfAscent", "PT_RuneOfAscent", "PT_GreatRuneOfOblivion", "PT_GreatRuneOfFate" })
                p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(r), 1);
            var insight = Have(p, "PT_RuneOfInsight");
            yield return rune("PT_RuneOfInsight");
            Ac(affixes() == 0 && Have(p, "PT_RuneOfInsight") == insight, "Insight does not act on a map (nothing spent)");
            // Spark is armed by hand here rather than through rune(), so the cursor state can be
            // checked between the right-click and the left-click.
            var spark = One(p, "PT_RuneOfSpark");
            gui.OnRightClickItem(gui.m_playerGrid, spark, spark.m_gridPos);
            Ac(Identify.ArmedItem == spark, "right-click on the Rune of Spark puts it on the cursor");
            HallMapWindow.Click(HallMapWindow.TestMapCell, PointerEventData.InputButton.Left);
            yield return Settled(p);
            Ac(affixes() == 1 && Have(p, "PT_RuneOfSpark") == 1 && Identify.ArmedItem == null,
               "left-click on the map: Spark gives a normal map its first modifier (" + affixes() + "), one rune spent, the cursor clear");
            yield return rune("PT_RuneOfSpark");
            Ac(affixes() == 1 && Have(p, "PT_RuneOfSpark") == 1, "a second Spark is refused on a magic map, the rune stays");
            var was = HallMapWindow.Session.Map.Affixes.Select(a => a.Id).ToList();
            yield return rune("PT_RuneOfChange");
            Ac(affixes() >= 1 && affixes() <= 2 && Have(p, "PT_RuneOfChange") == 0,
               "Change rerolls a magic map into 1-2 modifiers (" + string.Join(",", was) + " -> " +
               string.Join(",", HallMapWindow.Session.Map.Affixes.Select(a => a.Id)) + ")");
            // Weaving runs only when Change left a single modifier, so both branches reach two
            // before Jarl, and the check after Jarl expects three.
            if (affixes() == 1)
            {
                yield return rune("PT_RuneOfWeaving");
                Ac(affixes() == 2, "Weaving adds the second modifier");
            }
            yield return rune("PT_RuneOfJarl");
            Ac(affixes() == 3, "the Jarl makes it rare (" + affixes() + ")");
            // Three Ascent raise three modifiers to six; the fourth must be refused and leave one
            // Ascent in the bag.
            for (var n = 0; n < 3; n++) yield return rune("PT_RuneOfAscent");
            Ac(affixes() == 6, "Ascent fills a rare map up to six (" + affixes() + ")");
            yield return rune("PT_RuneOfAscent");
            Ac(affixes() == 6 && Have(p, "PT_RuneOfAscent") == 1, "a seventh modifier is impossible: the rune stays (" + HallMapClient.LastWhy + ")");
            var families = HallMapWindow.Session.Map.Affixes.Select(a => MapAffixes.Get(a.Id).Family).ToList();
            Ac(families.Distinct().Count() == families.Count, "no family twice on one map");
            var coded = HallMapWindow.Session.Map.Encode();
            // The encoded map is compared before and after a Rune op sent with the txn id returned
            // by FindLoggedRune; any change means the op was applied twice.
            HallMapClient.Send(g, HallMapServer.Op.Rune, FindLoggedRune(g, p), -1, 0, 0, "PT_RuneOfAscent", 1, null);
            yield return W(1f);
            Ac(HallMapWindow.Session.Map.Encode() == coded, "a rune txn resent changes nothing");
            yield return rune("PT_GreatRuneOfOblivion");
            Ac(affixes() == 5, "Oblivion removes one (" + affixes() + ")");
            // rolls carries id, tier and roll, while tiers carries only id and tier. Fate must
            // keep the tiers sequence and change at least one roll.
            var rolls = HallMapWindow.Session.Map.Affixes.Select(a => a.Id + a.Tier + ":" + a.Roll).ToList();
            var tiers = HallMapWindow.Session.Map.Affixes.Select(a => a.Id + a.Tier).ToList();
            yield return rune("PT_GreatRuneOfFate");
            var now = HallMapWindow.Session.Map.Affixes;
            var rerolled = now.Select(a => a.Id + a.Tier + ":" + a.Roll).ToList();
            Ac(now.Select(a => a.Id + a.Tier).SequenceEqual(tiers) && !rolls.SequenceEqual(rerolled), "Fate rerolls the numbers inside the tiers");
            Ac(HallMapServer.PlanOf(HallMapWindow.Session.Map) == planId, "crafting never changed the plan, level, biome or boss");
            Line("    map: " + string.Join(" / ", HallMapWindow.Session.Map.Affixes.Select(a => HallMapAffixes.Line(a, false))));
            yield return Shot("hallmaps-runes", ArenaBumpsMax);

            if (!want("reopen")) yield break;

            Line("  -- reopen / launch");
            // The encoded map is kept, and the client cache is cleared before reopening, so the
            // match must come from the server.
            var mapCode = HallMapWindow.Session.Map.Encode();
            HallMapWindow.Close();
            HallMapClient.Sessions.Clear();
            yield return W(0.4f);
            HallMapWindow.Open(g);
            yield return Until(() => HallMapWindow.Session != null, 5f);
            yield return W(0.5f);
            Ac(HallMapWindow.TestMapShown && HallMapWindow.Session.Map.Encode() == mapCode,
               "reopened after dropping the client's copy: the same pinned cell, the same affixes");

            // With no run side, the launch must be refused with a non-empty reason while the
            // session stays in the Map phase.
            HallMapApi.ServerLaunch = null;
            HallMapWindow.AskLaunch();
            yield return W(1f);
            Ac(HallMapWindow.Session.Phase == MapPhase.Map && (HallMapClient.LastWhy ?? "").Length > 0,
               "no run side: «" + HallMapClient.LastWhy + "», the map stays");

            // The run side calls done(false, …); the map must keep State 0 and its cell.
            HallMapApi.ServerLaunch = (m, party, done) => { done(false, "test refusal"); };
            HallMapWindow.AskLaunch();
            yield return W(1f);
            Ac(HallMapWindow.Session.Phase == MapPhase.Map && HallMapWindow.Session.Map.State == 0, "a failing launch leaves the map in its cell");

            var calls = 0;
            HallMap got = null;
            List<long> partyGot = null;
            // Counts calls and keeps the map and party it was handed. done(true, "testrun-1")
            // supplies the run id that the session must show, and party[0] must be the opener's
            // id.
            HallMapApi.ServerLaunch = (m, party, done) =>
            {
                calls++;
                got = m;
                partyGot = party;
                done(true, "testrun-1");
            };
            HallMapWindow.AskLaunch();
            yield return W(1f);
            s = HallMapWindow.Session;
            Ac(s.Phase == MapPhase.Running && s.RunId == "testrun-1" && calls == 1 && got != null && got.Id == map.Id && partyGot != null && partyGot[0] == p.GetPlayerID(),
               "a launch hands the same map and the opener first to the run side (" + calls + " call, run " + s.RunId + ")");
            // A second launch while running must not reach the delegate, so calls stays 1.
            HallMapWindow.AskLaunch();
            yield return W(1f);
            Ac(calls == 1, "one map, one run: a second launch does not reach the run side");
            // The spare Ascent left after the refused seventh modifier must still be in the bag
            // after this click.
            yield return rune("PT_RuneOfAscent");
            Ac(Have(p, "PT_RuneOfAscent") == 1, "no crafting while the halls are open (the rune stays)");
            // Ending the run for map.Id must move the session to Spent; only then does NewBoard
            // return to the Board phase with no map.
            HallMapServer.RunEnded(map.Id, true);
            yield return W(1f);
            Ac(HallMapWindow.Session.Phase == MapPhase.Spent, "the run's end spends the map");
            HallMapWindow.NewBoard();
            yield return W(1f);
            Ac(HallMapWindow.Session.Phase == MapPhase.Board && HallMapWindow.Session.Map == null && HallMapWindow.TestBoardShown,
               "a spent map gives way to a new board");
        }
    }
}
