/*
 * Runs in-game self-tests as coroutines that drive the game's own objects: one measures adrenaline
 * gains outside and inside a dungeon built by a real run and checks the run's grave seats, record
 * writer, gate replies and victory save; another checks that walls stop area swings. A third runs
 * the selected boss checks and puts the changed settings back. Every step shares the acBad counter
 * and the ErrStart/ErrStop error capture, so each must reset acBad and call ErrStart before its
 * checks and report through Line at the end. Cleanup sits in finally blocks, so it also runs when
 * a check leaves the try early for the summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
  /// The test that instantiates the real prefabs and fires the real skill code, one at a time, and
  /// reports — without a player watching around the clock. It drives the same objects the game uses,
  /// in code, in game, on a stopwatch.
  public static partial class SelfTest
  {
    /// <summary>t1112: the adrenaline part. One number per act, apart: outside, and in the halls on a
    /// dungeon-made floor. Then the lobby's grave seats, the writer's record, an unknown gate's answer
    /// and the save that follows a victory.</summary>
    static IEnumerator Halls1112Step(Player p)
    {
      ErrStart();
      acBad = 0;
      Clear(p);
      p.SetGodMode(true);
      yield return ToArena(p);
      HmPurgeMine(p);
      // The rest of the step works on the local player read fresh after the arena trip and the
      // purge, not on the argument.
      p = Player.m_localPlayer;
      long me = p.GetPlayerID();
      // Two more party ids made from our own, distinct from it and from each other, so the party
      // has three members without other players present.
      long mate = me + 5151;
      long third = me + 9393;
      Vector3 home = p.transform.position;
      try
      {
        float[] outside = new float[3];
        // An iterator cannot return a value, so the nested coroutine hands its three readings back
        // through this callback before the next line runs.
        yield return Adren1112(Player.m_localPlayer, "outside", (r) => { outside = r; });
        HallMap map = HmDeepMap();
        hmTestMaps.Add(map.Id);
        var made = HmLaunch(map, me);
        Ac(made.ok, "a run launched: " + made.reason);
        HallMapRun run = null;
        yield return HmEnterLobby(Player.m_localPlayer, map, (x) => { run = x; });
        Ac(run != null, "the run's lobby is here");
        if (run == null) goto summary;
        // t1112-6301: the party line is set here, as the real ceremony does
        run.Z.Set("hm.party", me + "," + mate + "," + third);
        yield return W(2f);
        // The two-second wait gives the run time to stamp itself: the record must be owned here,
        // name this player as writer, and carry a stamp under two seconds old.
        Ac(run.nview.IsOwner() && run.Z.GetLong("hm.wpid") == me && HallMapRun.Now - run.T("hm.wt") < 2d,
          "the writer standing in the slot stamps itself: writer " + (run.Z.GetLong("hm.wpid") == me) + ", " +
          (HallMapRun.Now - run.T("hm.wt")).ToString("0.0") + " s ago");
        var inParty = new List<long> { me, mate };
        // The cases differ in one argument at a time against a party list holding only me and
        // mate: a stamp aged 1.0 keeps, 5.0 does not; third, absent from the list, loses even
        // while fighting; a false first argument loses at once.
        Ac(HallMapRun.WriterKeeps(true, mate, 1.0, false, inParty),
          "a fresh stamp of a member out of sight keeps the record with them (no taking from the far end of the map)");
        Ac(HallMapRun.WriterKeeps(true, mate, 1.0, true, inParty),
          "while the run is fought a living writer keeps it too");
        Ac(!HallMapRun.WriterKeeps(true, third, 1.0, true, inParty),
          "a fallen writer is taken from by the living while they fight (the old rule)");
        Ac(!HallMapRun.WriterKeeps(true, mate, 5.0, false, inParty),
          "a writer that stopped stamping (left the slot) is taken over after a few seconds");
        Ac(!HallMapRun.WriterKeeps(false, mate, 1.0, false, inParty),
          "a record with no owner (its writer left the world) is taken at once");
        // t1112-6301: three members' graves have three seats in the lobby
        var seats = new[] { me, mate, third }.Select((id) => run.GraveSpot(id, 0)).ToList();
        float closest = float.MaxValue;
        // Every pair of the three seats is compared (three pairs), and the smallest horizontal
        // distance must exceed ArenaFlat.
        for (int i = 0; i < seats.Count; i++) for (int j = i + 1; j < seats.Count; j++)
            closest = Mathf.Min(closest, HallsRooms.Flat(seats[i], seats[j]));
        Ac(closest > ArenaFlat, "three members' graves have three seats in the lobby: the closest two " + closest.ToString("0.0") + " m apart");
        Ac(seats.All((s) => run.InLobby(s)), "every seat is in the lobby: " + string.Join(", ", seats.Select((s) => run.Local(s).ToString("0.0"))));
        var again = run.GraveSpot(me, 1);
        Ac(seats.All((s) => HallsRooms.Flat(s, again) > ArenaFlat), "a second grave of the same member takes a seat of its own too (" + run.Local(again).ToString("0.0") + ")");
        // With the party ordered mate, me, this member's place is 1; an id outside the party, 777
        // here, must land at 6 or beyond.
        Ac(HallMapRun.GravePlace(new List<long> { mate, me }, me) == 1 && HallMapRun.GravePlace(new List<long> { mate, me }, 777) >= 6,
          "the seat is the member's place in the party, one from outside it sits past the party");
        // a fellow's grave near the run does not move this member's seat
        var first = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player_tombstone"), seats[1], Quaternion.identity);
        first.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_owner, mate);
        yield return W(0.5f);
        Ac(HallsRooms.Flat(run.GraveSpot(me, 0), seats[0]) < 0.01f && HallsRooms.Flat(run.GraveSpot(me, 0), first.transform.position) > ArenaFlat,
          "a fellow's grave in the lobby does not move this member's seat, nor share it");
        ZNetScene.instance.Destroy(first);
        // Waits up to a minute for the door value 2 and the built grid; the check after it reports
        // the state either way.
        yield return Until(() => run.Door == 2 && run.gridBuilt, 60f);
        Ac(run.gridBuilt, "the dungeon stands (" + run.gridCells + " cells), door " + run.Door);
        // The offset is in the plan's own coordinates, 0.6 up and 4 back from the entry, and World
        // turns it into a world position.
        Move(Player.m_localPlayer, run.World(run.Plan.Entry.At + new Vector3(0, 0.6f, -4f)));
        yield return W(2f);
        float[] inside = new float[3];
        yield return Adren1112(Player.m_localPlayer, "in the dungeon", (r) => { inside = r; });
        string[] acts = new[] { "a direct gain", "a hit taken", "a hit given" };
        // Only a loss is flagged: an act that gives nothing outside may give nothing inside, but
        // one that gave 0.5 outside and 0 inside fails.
        for (int i = 0; i < 3; i++)
          Ac(inside[i] > 0f || outside[i] <= 0f, "t2271 " + acts[i] + ": " + inside[i].ToString("0.00") + " in the dungeon, " + outside[i].ToString("0.00") + " outside");

        // an ask for a gate nobody knows is answered «gone», and never also «silent»
        HallMapUI.Heard.Clear();
        HallsGate.TestAsk(new ZDOID(424242L, 987654u));
        yield return Until(() => HallMapUI.Heard.Contains("gate-gone") || HallMapUI.Heard.Contains("gate-silent"), 8f);
        Ac(HallMapUI.Heard.Contains("gate-gone") && HallMapUI.Message("gate-gone").Length > 0,
          "an unknown gate is answered «gone»: heard [" + string.Join(", ", (IEnumerable<string>)HallMapUI.Heard) + "], «" + HallMapUI.Message("gate-gone") + "»");
        // The extra wait lets a late «silent» arrive if it was going to, so its absence below
        // means something.
        yield return W(6.5f);
        Ac(!HallMapUI.Heard.Contains("gate-silent"), "an answered ask never adds «the halls did not answer»");

        // a victory asks for exactly one save
        int saves0 = HallMapServer.SaveRequests;
        // Ownership is claimed so that this status write is made as the record's owner; the save
        // count taken just before is the baseline.
        run.nview.ClaimOwnership();
        run.Z.Set("hm.status", 4);
        // Once the count rises the check demands exactly one more than the baseline.
        yield return Until(() => HallMapServer.SaveRequests > saves0, 6f);
        Ac(HallMapServer.SaveRequests == saves0 + 1,
          "the victory saved the world and the characters at once (" + (HallMapServer.SaveRequests - saves0) + " save(s))");
      }
      finally
      {
        Player p3 = Player.m_localPlayer;
        // Adrenaline is zeroed, and the player is brought back home only when still above 3000 in
        // height, where the test left them.
        if (p3 != null) { p3.m_adrenaline = 0; if (p3.transform.position.y > 3000) p3.TeleportTo(home + Vector3.up, Quaternion.identity, true); }
        HmCleanup();
        Clear(Player.m_localPlayer);
      }
      // The step's summary: OK when no check failed, and the errors captured since ErrStart.
      summary:
      Line("  halls1112: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
    }
  }
}
