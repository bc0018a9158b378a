/*
 * Drives the hall-map book end to end on a live player at gate g, checking each step's result and
 * stopping at the first stage the want predicate does not ask for. It first places rooms through
 * the window and client, then tests transaction replay, stale versions, held and resent spends,
 * replacing a room, and a full bag owing a room. Later stages pack the board into a map, craft it
 * with runes and launch it through a swapped HallMapApi.ServerLaunch delegate. Every stage builds
 * on the board or map left by the one before. The session is re-read from HallMapWindow.Session
 * after each wait rather than reused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    /// <summary>
    /// Asking for "reopen" also runs the pack and runes stages, because each later gate only ends
    /// the coroutine when none of the later stages is wanted.
    /// </summary>
    static IEnumerator Hallmaps(Player p, string g, Func<string, bool> want)
    {
      Line("  -- txn");
      HallMapWindow.Open(g);
      // Waits up to six seconds for a session; if none comes, the null check below ends the test
      // instead of failing later on a null board.
      yield return Until(() => HallMapWindow.Session != null, 6f);
      yield return W(0.6f);
      var s = HallMapWindow.Session;
      if (s == null) { Ac(false, "the book opened no session"); yield break; }
      Ac(HallMapWindow.IsOpen && HallMapWindow.TestBoardShown &&
        InventoryGui.IsVisible(), "the book opens in the inventory's " +
        "crafting panel with the board");

      // The open route's first cell is skipped, so only the remaining route cells receive a room
      // here.
      var open = HallMapBoard.OpenRoute(s.Board).Skip(1).ToList();
      string[] kinds = { "Armory", "OreHall", "Burial", "Treasury", "Forge" };
      // Adds six more rooms than there are open cells, cycling through the five kinds. With four
      // open cells, ten rooms are added (two of each kind), which leaves spares of Room(0) to
      // Room(3) for the later steps.
      for (int i = 0; i < open.Count + 6; i++)
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(Room(i)), 1);
      // Counts the bag across all five kinds, so the drop after placing can be compared with the
      // number of cells placed.
      int before = kinds.Sum(k => Have(p, "PT_HallRoom_" + k + "_Ash"));

      for (int i = 0; i < open.Count; i++)
      {
        var it = One(p, Room(i));
        // The session is fetched again before each placement because a settled placement can leave
        // a different session object in the window.
        s = HallMapWindow.Session;
        HallMapWindow.PlaceFrom(s, p.GetInventory(), it,
          open[i].Item1, open[i].Item2);
        yield return Settled(p);
      }
      s = HallMapWindow.Session;
      int after = kinds.Sum(k => Have(p, "PT_HallRoom_" + k + "_Ash"));
      Ac(s.Board.Cells.Count == open.Count && before - after == open.Count &&
        Pend(p) == 0, string.Format("{0} rooms placed through the server: " +
        "board {1}, bag -{2}, pending {3}", open.Count, s.Board.Cells.Count,
        before - after, Pend(p)));
      // Reads the server's own copy for this gate and player; its cell count and version must
      // equal the client's.
      var pso = HallMapServer.Peek(g, p.GetPlayerID());
      Ac(pso != null && pso.Board.Cells.Count == open.Count &&
        pso.Version == s.Version, string.Format(
        "the server's session is the shown one (v{0}/{1})", pso?.Version,
        s.Version));
      // The same txn id asked twice is answered from the log, not
      // served twice: the board and the bag stay.
      string txn = HallMapClient.LastTxn;
      // Replays the last transaction id for the last placed cell; the bag total and the version
      // must be unchanged afterwards.
      var lastCell = open[open.Count - 1];
      HallMapClient.Send(g, HallMapServer.Op.Place, txn, -1, lastCell.Item1,
        lastCell.Item2, Room(open.Count - 1), 1, null);
      yield return W(1f);
      s = HallMapWindow.Session;
      int now = kinds.Sum(k => Have(p, "PT_HallRoom_" + k + "_Ash"));
      Ac(s.Board.Cells.Count == open.Count && now == after &&
        pso != null && s.Version == pso.Version,
        "a duplicate txn is answered from the log: nothing twice, nothing back");

      // The stale spend uses the version one below the current one on a still-free open cell; the
      // room must return, leaving the count at had and the cell empty.
      var side = FreeOpen(s.Board);
      var first = One(p, Room(0));
      int had = Have(p, Room(0));
      HallMapClient.Spend(p.GetInventory(), first, g, HallMapServer.Op.Place,
        s.Version - 1, side.Item1, side.Item2, null);
      yield return Settled(p);
      s = HallMapWindow.Session;
      Ac(Have(p, Room(0)) == had && s.Board.RoomAt(side.Item1, side.Item2) == null,
        "a second editor's stale action is refused («" + HallMapClient.LastWhy +
        "») and its room comes back");

      // TestHold is on only around the Spend call, so the room leaves the bag and the transaction
      // stays pending unsent; it is turned off before the resend so that Resend can deliver it.
      HallMapClient.TestHold = true;
      had = Have(p, Room(1));
      HallMapClient.Spend(p.GetInventory(), One(p, Room(1)), g,
        HallMapServer.Op.Place, s.Version, side.Item1, side.Item2, null);
      HallMapClient.TestHold = false;
      Ac(Pend(p) == 1 && Have(p, Room(1)) == had - 1,
        "a spend held before its message: the room left the bag, one txn pending");
      HallMapClient.Resend();
      yield return Settled(p);
      s = HallMapWindow.Session;
      Ac(Pend(p) == 0 && s.Board.RoomAt(side.Item1, side.Item2) == Room(1) &&
        Have(p, Room(1)) == had - 1,
        "the resend after the «crash» applies it once, nothing comes back");

      // Re-adds the already applied transaction as pending, as if its answer had been lost; the
      // resend must leave exactly one cell at side and not refund the room.
      HallMapClient.TestAddPending(new HallMapClient.Pending {
        Id = HallMapClient.LastTxn, Op = HallMapServer.Op.Place,
        Item = Room(1), Count = 1, Gate = g,
        C = side.Item1, R = side.Item2 });
      HallMapClient.Resend();
      yield return Settled(p);
      s = HallMapWindow.Session;
      Ac(Pend(p) == 0 && Have(p, Room(1)) == had - 1 &&
        s.Board.Cells.Count(x => x.C == side.Item1 && x.R == side.Item2) == 1,
        "a lost answer: the resend is answered from the log, the room " +
        "not given back, not placed twice");

      // ClosedCell's first coordinate is negative when there is no closed cell, and then this
      // refusal step is skipped.
      var closed = ClosedCell(s.Board);
      had = Have(p, Room(2));
      if (closed.Item1 >= 0)
      {
        HallMapClient.TestHold = true;
        HallMapClient.Spend(p.GetInventory(), One(p, Room(2)), g,
          HallMapServer.Op.Place, -1, closed.Item1, closed.Item2, null);
        HallMapClient.TestHold = false;
        HallMapClient.Resend();
        yield return Settled(p);
        Ac(Have(p, Room(2)) == had, "a pending txn the server refuses " +
          "gives its room back (" + HallMapClient.LastWhy + ")");
      }

      // Places Room(3) on the cell that holds Room(1): Room(1) must come back (+1), Room(3) must
      // leave (-1), and nothing may stay owed.
      s = HallMapWindow.Session;
      had = Have(p, Room(1));
      int replaced = Have(p, Room(3));
      HallMapWindow.PlaceFrom(s, p.GetInventory(), One(p, Room(3)),
        side.Item1, side.Item2);
      yield return Settled(p);
      yield return W(1f);
      s = HallMapWindow.Session;
      Ac(s.Board.RoomAt(side.Item1, side.Item2) == Room(3) &&
        Have(p, Room(1)) == had + 1 && Have(p, Room(3)) == replaced - 1 &&
        s.Owing.Count == 0, string.Format("replace: the new room in, the old " +
        "one back in the bag (owed {0})", s.Owing.Count));

      // Fills empty slots with iron swords, at most 64 and stopping when Give returns null, then
      // tops every room stack up to its maximum so the removed room has nowhere to go.
      var taken = new List<ItemDrop.ItemData>();
      for (int i = 0; i < 64 && p.GetInventory().HaveEmptySlot(); i++)
      {
        var f = Give(p, "SwordIron");
        if (f == null) break;
        taken.Add(f);
      }
      foreach (var k in kinds)
      {
        var r = One(p, "PT_HallRoom_" + k + "_Ash");
        while (r != null && r.m_stack < r.m_shared.m_maxStackSize) r.m_stack++;
      }
      had = Have(p, Room(3));
      // Taking a room off with the bag full must leave it owed and waiting once, with the Room(3)
      // count unchanged.
      HallMapWindow.TakeOff(s, side.Item1, side.Item2);
      yield return W(1.5f);
      s = HallMapWindow.Session;
      Ac(s.Board.RoomAt(side.Item1, side.Item2) == null && s.Owing.Count == 1 &&
        HallMapClient.Waiting(s) == 1 && Have(p, Room(3)) == had,
        string.Format("a full bag: the room taken off stays owed ({0}, " +
        "waiting {1}) and the window says so: {2}", s.Owing.Count,
        HallMapClient.Waiting(s), HallMapWindow.TestSummary.Replace("\n", " | ")));
      // Frees the bag again by removing the swords and capping each room stack at three before the
      // owed room is resent.
      foreach (var f in taken) p.GetInventory().RemoveItem(f);
      foreach (var k in kinds)
      {
        var r = One(p, "PT_HallRoom_" + k + "_Ash");
        if (r != null && r.m_stack > 3) r.m_stack = 3;
      }
      had = Have(p, Room(3));
      HallMapClient.Resend();
      yield return W(1.5f);
      s = HallMapWindow.Session;
      // The owed room must arrive exactly once: Owing empties and the Room(3) count rises by one.
      Ac(s.Owing.Count == 0 && Have(p, Room(3)) == had + 1, string.Format(
        "room in the bag again: the owed room is added once and claimed " +
        "({0} owed)", s.Owing.Count));

      // Keeps the version and cell count, then clears the client's sessions after closing, so the
      // reopen must rebuild the same draft from the server.
      int ver = s.Version;
      int cells = s.Board.Cells.Count;
      HallMapWindow.Close();
      yield return W(0.5f);
      HallMapClient.Sessions.Clear();
      HallMapWindow.Open(g);
      yield return Until(() => HallMapWindow.Session != null, 5f);
      yield return W(0.5f);
      s = HallMapWindow.Session;
      Ac(s != null && s.Version == ver && s.Board.Cells.Count == cells &&
        HallMapWindow.TestBoardShown, "closed and reopened (the client's " +
        "copy dropped): the same draft");
      HallMapWindow.TestRedraw();
      yield return W(0.5f);
      yield return Shot("hallmaps-board", 0.3f);

      if (!want("pack") && !want("runes") && !want("reopen")) yield break;
      Line("  -- pack");
      // The boss room goes to column BossC on the board's last row, H - 1; two more rooms then
      // fill free open cells.
      p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("PT_HallRoom_BossRoom_Ash"), 1);
      HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(),
        One(p, "PT_HallRoom_BossRoom_Ash"), HallMapWindow.Session.Board.BossC,
        HallMapWindow.Session.Board.H - 1);
      yield return Settled(p);
      string[] packed = { "OreHall", "Burial" };
      for (int i = 0; i < packed.Length; i++)
      {
        var f = FreeOpen(HallMapWindow.Session.Board);
        HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(),
          One(p, "PT_HallRoom_" + packed[i] + "_Ash"), f.Item1, f.Item2);
        yield return Settled(p);
      }
      s = HallMapWindow.Session;
      // Each cell becomes a sorted "C,R,Room" string, such as "3,5,PT_HallRoom_Forge_Ash", so the
      // board and the packed map can be compared regardless of order.
      var cellList = s.Board.Cells.Select(x => x.C + "," + x.R + "," +
        x.Room).OrderBy(x => x).ToList();
      // The bag total before packing must match the total after, since packing uses only rooms
      // already on the board.
      int boardBefore = kinds.Sum(k => Have(p, "PT_HallRoom_" + k + "_Ash"));
      HallMapWindow.Pack();
      yield return Until(() => HallMapWindow.Session?.Phase ==
        MapPhase.Map, 5f);
      yield return W(0.8f);
      s = HallMapWindow.Session;
      var mp = s.Map;
      // After packing, the board is empty and the map holds the same cells, level 200, the Ash
      // theme, the boss "Fader" and no affixes yet.
      Ac(s.Phase == MapPhase.Map && mp != null && s.Board.Cells.Count == 0,
        string.Format("packed: phase {0}, the reserved rooms consumed", s.Phase));
      Ac(mp != null && cellList.SequenceEqual(mp.Cells.Select(x => x.C +
        "," + x.R + "," + x.Room).OrderBy(x => x)) && mp.Level == 200 &&
        mp.Biome == PassiveTree.Encounters.Halls.Theme.Ash && mp.Boss == "Fader" &&
        mp.Affixes.Count == 0, string.Format("the map holds the plan, " +
        "level {0}, {1}, boss {2}", mp?.Level, mp?.Biome, mp?.Boss));
      Ac(kinds.Sum(k => Have(p, "PT_HallRoom_" + k + "_Ash")) == boardBefore,
        "packing took nothing more from the bag");
      Ac(HallMapWindow.TestMapShown && !HallMapWindow.TestBoardShown &&
        HallMapWindow.TestHint == L.Id("enc.hmap.rune-hint",
        "Use runes to enchant the halls with modifiers and increase rewards"),
        "the board gave way to the pinned map cell and the rune hint: «" +
        HallMapWindow.TestHint + "»");

      // Kept for the right-click that arms a rune in the rune stage.
      var invUi = InventoryGui.instance;
      // Left and right clicks on the pinned map cell must leave nothing on the cursor or in the
      // bag; okAns starts true, so only an actual refusal answer makes the extract check pass.
      HallMapWindow.Click(HallMapWindow.TestMapCell, PointerEventData.InputButton.Left);
      HallMapWindow.Click(HallMapWindow.TestMapCell, PointerEventData.InputButton.Right);
      bool gotAns = false;
      bool okAns = true;
      HallMapClient.Send(g, HallMapServer.Op.Extract, "", -1, 0, 0, "", 0,
        (ok, why, answered) => { gotAns = true; okAns = ok; });
      yield return Until(() => gotAns, 4f);
      Ac(!HallMapItems.HeldAnywhere(Player.m_localPlayer) &&
        InventoryGui.instance.m_dragItem == null && gotAns && !okAns &&
        mp != null && HallMapWindow.Session.Map?.Id == mp.Id, "the map cannot be taken: " +
        "clicks leave the cursor and bag empty of it, the server refuses " +
        "an «extract» RPC");
      // Sends a second pack, a new board and a take on the first packed cell, parsed from
      // cellList[0] with 0,0 as a fallback; the map, its plan and the empty Owing list must
      // survive all three.
      HallMapClient.Send(g, HallMapServer.Op.Pack, "pdup", -1, 0, 0, "", 0, null);
      HallMapClient.Send(g, HallMapServer.Op.NewBoard, "", -1, 0, 0, "", 0, null);
      HallMapClient.Send(g, HallMapServer.Op.Take, "", -1,
        cellList.Count > 0 ? int.Parse(cellList[0].Split(',')[0]) : 0,
        cellList.Count > 0 ? int.Parse(cellList[0].Split(',')[1]) : 0,
        "", 0, null);
      yield return W(1f);
      s = HallMapWindow.Session;
      Ac(s.Phase == MapPhase.Map && s.Map.Id == mp.Id &&
        HallMapServer.PlanOf(s.Map) == HallMapServer.PlanOf(mp) &&
        s.Owing.Count == 0, "after packing no pack again, no new board " +
        "and no room back");
      yield return Shot("hallmaps-map", 0.3f);

      if (!want("runes") && !want("reopen")) yield break;
      Line("  -- runes");
      // The plan string is captured before crafting so the final check can show that runes changed
      // only the affixes.
      string planKeepBefore = HallMapServer.PlanOf(mp);
      // Two Sparks and four Ascents are added: one Spark is spent and the second refused (one
      // left), and three Ascents fill the map while the fourth is refused (one left).
      foreach (var rune in new[] { "PT_RuneOfInsight", "PT_RuneOfSpark",
        "PT_RuneOfSpark", "PT_RuneOfChange", "PT_RuneOfWeaving",
        "PT_RuneOfJarl", "PT_RuneOfAscent", "PT_RuneOfAscent",
        "PT_RuneOfAscent", "PT_RuneOfAscent", "PT_GreatRuneOfOblivion",
        "PT_GreatRuneOfFate" })
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(rune), 1);
      var insight = Have(p, "PT_RuneOfInsight");
      yield return DropOn("PT_RuneOfInsight");
      Ac(fum() == 0 && Have(p, "PT_RuneOfInsight") == insight,
        "Insight does not act on a map (nothing spent)");
      // The armed item is checked directly after a right-click here, before the left-click on the
      // map spends it.
      var spark0 = One(p, "PT_RuneOfSpark");
      invUi.OnRightClickItem(invUi.m_playerGrid, spark0, spark0.m_gridPos);
      Ac(Identify.ArmedItem == spark0, "right-click on the Rune of Spark " +
        "puts it on the cursor");
      HallMapWindow.Click(HallMapWindow.TestMapCell, PointerEventData.InputButton.Left);
      yield return Settled(p);
      Ac(fum() == 1 && Have(p, "PT_RuneOfSpark") == 1 && Identify.ArmedItem == null,
        string.Format("left-click on the map: Spark gives a normal map its " +
        "first modifier ({0}), one rune spent, the cursor clear", fum()));
      yield return DropOn("PT_RuneOfSpark");
      Ac(fum() == 1 && Have(p, "PT_RuneOfSpark") == 1,
        "a second Spark is refused on a magic map, the rune stays");
      var modsBefore = HallMapWindow.Session.Map.Affixes.Select(a => a.Id).ToList();
      yield return DropOn("PT_RuneOfChange");
      Ac(fum() >= 1 && fum() <= 2 && Have(p, "PT_RuneOfChange") == 0,
        "Change rerolls a magic map into 1-2 modifiers (" +
        string.Join(",", modsBefore) + " -> " + string.Join(",",
        HallMapWindow.Session.Map.Affixes.Select(a => a.Id)) + ")");
      // Change leaves one or two modifiers; Weaving runs only when there is one, so the Jarl
      // always starts from two and reaches three.
      if (fum() == 1)
      {
        yield return DropOn("PT_RuneOfWeaving");
        Ac(fum() == 2, "Weaving adds the second modifier");
      }
      yield return DropOn("PT_RuneOfJarl");
      Ac(fum() == 3, string.Format("the Jarl makes it rare ({0})", fum()));
      for (int i = 0; i < 3; i++) yield return DropOn("PT_RuneOfAscent");
      // Three Ascents take the rare map from three modifiers to six.
      Ac(fum() == 6, string.Format("Ascent fills a rare map up to six ({0})", fum()));
      yield return DropOn("PT_RuneOfAscent");
      Ac(fum() == 6 && Have(p, "PT_RuneOfAscent") == 1,
        "a seventh modifier is impossible: the rune stays (" +
        HallMapClient.LastWhy + ")");
      // Looks up each affix's family; the distinct count equals the total only if no family
      // repeats.
      var fams = HallMapWindow.Session.Map.Affixes.Select(a =>
        MapAffixes.Get(a.Id).Family).ToList();
      Ac(fams.Distinct().Count() == fams.Count,
        "no family twice on one map");
      // Replays a logged rune transaction and compares the encoded map before and after; the
      // encoding must be identical.
      var six = HallMapWindow.Session.Map.Encode();
      HallMapClient.Send(g, HallMapServer.Op.Rune, FindLoggedRune(g, p), -1,
        0, 0, "PT_RuneOfAscent", 1, null);
      yield return W(1f);
      Ac(HallMapWindow.Session.Map.Encode() == six, "a rune txn resent changes nothing");
      yield return DropOn("PT_GreatRuneOfOblivion");
      Ac(fum() == 5, string.Format("Oblivion removes one ({0})", fum()));
      // Captures ids with tiers and rolls, and ids with tiers alone. After Fate, the tiers must
      // match while at least one roll differs.
      var rollsBefore = HallMapWindow.Session.Map.Affixes.Select(a =>
        a.Id + a.Tier + ":" + a.Roll).ToList();
      var tiersBefore = HallMapWindow.Session.Map.Affixes.Select(a =>
        a.Id + a.Tier).ToList();
      yield return DropOn("PT_GreatRuneOfFate");
      var affixes = HallMapWindow.Session.Map.Affixes;
      var rollsAfter = affixes.Select(a => a.Id + a.Tier + ":" + a.Roll).ToList();
      Ac(affixes.Select(a => a.Id + a.Tier).SequenceEqual(tiersBefore) &&
        !rollsBefore.SequenceEqual(rollsAfter),
        "Fate rerolls the numbers inside the tiers");
      Ac(HallMapServer.PlanOf(HallMapWindow.Session.Map) == planKeepBefore,
        "crafting never changed the plan, level, biome or boss");
      Line("    map: " + string.Join(" / ", HallMapWindow.Session.Map.Affixes
        .Select(a => HallMapAffixes.Line(a, false))));
      yield return Shot("hallmaps-runes", 0.3f);

      if (!want("reopen")) yield break;
      Line("  -- reopen / launch");
      // The encoded map is compared after a reopen with the client's sessions cleared, so the
      // affixes must come back from the server.
      var encoded = HallMapWindow.Session.Map.Encode();
      HallMapWindow.Close();
      HallMapClient.Sessions.Clear();
      yield return W(0.4f);
      HallMapWindow.Open(g);
      yield return Until(() => HallMapWindow.Session != null, 5f);
      yield return W(0.5f);
      Ac(HallMapWindow.TestMapShown && HallMapWindow.Session.Map.Encode() == encoded,
        "reopened after dropping the client's copy: the same pinned cell, " +
        "the same affixes");

      // With no launch delegate, a launch must fail with a non-empty reason, and the phase stays
      // Map; the ?? guards a null reason.
      HallMapApi.ServerLaunch = null;
      HallMapWindow.AskLaunch();
      yield return W(1f);
      Ac(HallMapWindow.Session.Phase == MapPhase.Map &&
        (HallMapClient.LastWhy ?? "").Length > 0,
        "no run side: «" + HallMapClient.LastWhy + "», the map stays");

      // A delegate that answers failure must leave the map in state 0 and in the Map phase.
      HallMapApi.ServerLaunch = (map, party, done) => done(false, "test refusal");
      HallMapWindow.AskLaunch();
      yield return W(1f);
      Ac(HallMapWindow.Session.Phase == MapPhase.Map &&
        HallMapWindow.Session.Map.State == 0,
        "a failing launch leaves the map in its cell");

      int calls = 0;
      HallMap got = null;
      List<long> partyGot = null;
      // Records each call's map and party and answers success with run id "testrun-1"; the party
      // list must start with the opener's player id.
      HallMapApi.ServerLaunch = (map, party, done) =>
      {
        calls++;
        got = map;
        partyGot = party;
        done(true, "testrun-1");
      };
      HallMapWindow.AskLaunch();
      yield return W(1f);
      s = HallMapWindow.Session;
      Ac(s.Phase == MapPhase.Running && s.RunId == "testrun-1" && calls == 1 &&
        got != null && got.Id == mp.Id && partyGot != null &&
        partyGot[0] == p.GetPlayerID(), string.Format("a launch hands the " +
        "same map and the opener first to the run side ({0} call, run {1})",
        calls, s.RunId));
      // A second launch for a running map must not reach the delegate, so calls stays at one.
      HallMapWindow.AskLaunch();
      yield return W(1f);
      Ac(calls == 1, "one map, one run: a second launch does not reach the run side");
      // The last Ascent is dropped while running; the count stays at one because crafting is
      // refused.
      yield return DropOn("PT_RuneOfAscent");
      Ac(Have(p, "PT_RuneOfAscent") == 1,
        "no crafting while the halls are open (the rune stays)");
      // Ending the run for this map id moves the session to Spent, after which NewBoard returns it
      // to an empty Board phase.
      HallMapServer.RunEnded(mp.Id, true);
      yield return W(1f);
      Ac(HallMapWindow.Session.Phase == MapPhase.Spent, "the run's end spends the map");
      HallMapWindow.NewBoard();
      yield return W(1f);
      Ac(HallMapWindow.Session.Phase == MapPhase.Board &&
        HallMapWindow.Session.Map == null && HallMapWindow.TestBoardShown,
        "a spent map gives way to a new board");

      // Cycles through the five kinds by index: Room(5) is Armory again, and Room(7) is Burial.
      string Room(int i) => "PT_HallRoom_" + kinds[i % kinds.Length] + "_Ash";

      // Arms the rune with a right-click when one is in the bag, then left-clicks the map cell;
      // when the rune is missing, the click still happens with nothing armed.
      IEnumerator DropOn(string rune)
      {
        var it = One(p, rune);
        if (it != null)
          InventoryGui.instance.OnRightClickItem(InventoryGui.instance.m_playerGrid,
            it, it.m_gridPos);
        HallMapWindow.Click(HallMapWindow.TestMapCell, PointerEventData.InputButton.Left);
        yield return Settled(p);
      }
    }
  }
}
