/*
 * Tests a player leaving an unfinished hall map run of their own will, first by calling the server
 * entry directly and then through the client prompt. The coroutine spawns two test gates and opens
 * lobbies at them, then edits run records to set up each case: a fellow member, a fallen member,
 * another party. It checks the answer word and spawn point each entry returns, and the run
 * record's status, quit list and closed flag afterwards. It also watches RunEnded to check that a
 * spent map is reported exactly once. Every record it finds is gathered in one list, so the
 * finally block can remove records, gates and the swapped RunEnded callback even after an early
 * exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // ---------------------------------------------------------------
        // hmleave: a player leaves an unfinished hall map run of their own will
        //
        // At another gate, or with alt + use at the lobby's way out, one is asked
        // first whether he wishes to leave his run. The run goes on; it fails only
        // when nobody is left alive in it.
        // ---------------------------------------------------------------
        private static IEnumerator HmLeaveRun(Player p)
        {
            ErrStart();
            // Counts failed checks for the summary line written in the finally block.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);

            HallsGate gA = null, gB = null;
            List<ZDO> made = new List<ZDO>();
            // Each map id and success flag reported through RunEnded during the test, so later
            // checks can count how often one map ended.
            List<ValueTuple<string, bool>> ended = new List<ValueTuple<string, bool>>();
            // The previous handler is kept so the finally block can put it back; until then every
            // run end goes only into the list below.
            Action<string, bool> endedWas = HallMapApi.RunEnded;
            HallMapApi.RunEnded = (mapId, ok) =>
            {
                if (ended == null) ended = new List<ValueTuple<string, bool>>();
                ended.Add(new ValueTuple<string, bool>(mapId ?? "", ok));
            };
            // Finds a run record from a gate key by splitting at the first colon. The text before
            // it selects the registry and the text after it is matched against hm.mapid. So
            // "abc:xyz" returns the first "abc" record whose hm.mapid is "xyz". Every record found
            // is remembered in the cleanup list, which is why later calls discard the result.
            Func<string, ZDO> recordOf = key =>
            {
                if (string.IsNullOrEmpty(key)) return null;
                int colon = key.IndexOf(':');
                // No colon, or a colon at the start with an empty prefix, gives no record.
                if (colon <= 0) return null;
                string prefix = key.Substring(0, colon);
                string id     = key.Substring(colon + 1);
                foreach (ZDO z in ZdoRegistry.Of(prefix, null))
                {
                    if (z.GetString("hm.mapid", "") == id)
                    {
                        if (!made.Contains(z)) made.Add(z);
                        return z;
                    }
                }
                return null;
            };
            try
            {
                // player ids for the mate, another party and a third player
                int      guard  = UnityEngine.Random.Range(0, 99999);
                long pa = p.GetPlayerID();
                // Made-up ids for the others, spread 200000 apart, with the random guard kept
                // below 100000 so they never collide. With pa = 1000 and guard = 42 this gives pb
                // = 201042, pc = 401042 and pd = 601042.
                long pb = pa + 200000L + guard;
                long pc = pa + 400000L + guard;
                long pd = pa + 600000L + guard;

                // old graves of this character left in hall slots by earlier runs are removed
                int                    cleared = 0;
                foreach (ZDO old in ZdoRegistry.Of("Player_tombstone").ToList())
                {
                    if (old.GetLong(ZDOVars.s_owner, 0L) != pa) continue;
                    // Graves at or below height 3000 are in the open world and are kept;
                    // everything this test treats as a hall slot lies above 3000.
                    if (old.GetPosition().y <= 3000f) continue;
                    // Ownership is taken before destroying, so the object or its record can be
                    // removed from this session.
                    if (!old.IsOwner()) old.SetOwner(ZDOMan.GetSessionID());
                    ZNetView opv = ZNetScene.instance.FindInstance(old);
                    if (opv != null) ZNetScene.instance.Destroy(opv.gameObject);
                    else             ZDOMan.instance.DestroyZDO(old);
                    cleared++;
                }
                if (cleared > 0) Line("  removed " + cleared + " old grave(s) of this character in hall slots");

                Vector3 fw    = Fw(p);
                Vector3 side  = Vector3.Cross(Vector3.up, fw);
                // Gate B stands 14 m to the side of gate A, so the two gates stay apart in the
                // arena.
                gA = SpawnTestGate(p.transform.position + fw * 9f, "leaveA" + guard);
                gB = SpawnTestGate(p.transform.position + fw * 9f + side * 14f, "leaveB" + guard);

                ZDO zA = gA.Zdo, zB = gB.Zdo;
                string keyA = HallsGate.KeyOf(zA), keyB = HallsGate.KeyOf(zB);

                yield return W(0.5f);

                // ---- A: nobody is in a run yet, a lobby opens at once -------------
                // The other member of the party is set on the record right after.
                string a1           = HallMapRun.ServerEnter(zA, pa, "Me", true).Item2;
                ZDO    recA = recordOf(keyA);
                Ac(a1 == "new" && recA != null,
                   "gate A opens a lobby: «" + a1 + "»");
                // Without a record none of the later steps can run; the finally block still runs
                // on this yield break.
                if (recA == null) yield break;
                string runA = "hm-tleave" + guard;
                // Drops the first three characters, so "hm-tleave42" gives the map id "tleave42".
                string mapA = runA.Substring(3);
                // Turns the new lobby into an active two-member run of this player and the mate,
                // so later entries count as taking part in an unfinished run.
                recA.Set("hm.party",   pa + "," + pb);
                recA.Set("hm.names",   pa + ":Me;" + pb + ":Mate");
                recA.Set("hm.status",  HallMapRun.SActive);
                recA.Set("hm.run",     runA);
                recA.Set("hm.mapid",   mapA);

                // ---- another party's lobby at gate A --------------------------------
                var other = HallMapRun.ServerEnter(zA, pc, "Other", true);
                string otherLobby = other.Item2;
                ZDO recOther = recordOf(keyA);
                if (recOther != null)
                {
                    recOther.Set("hm.party",  pc.ToString());
                    recOther.Set("hm.status", HallMapRun.SActive);
                    recOther.Set("hm.run",    "hm-tleavex" + guard);
                }
                // A snapshot of the other party's record, compared at the end to show that leaving
                // A never touched it.
                string otherBefore = recOther != null ? RunState(recOther) : AgNone;

                // ---- A at GATE A again: rejoins, no question ----------------------
                var r1 = HallMapRun.ServerEnter(zA, pa, "Me", true);
                string a3 = r1.Item2;
                // A rejoin must return A's lobby spawn as the point to move to.
                Ac(a3 == "rejoin" && r1.Item1 == HallMapRun.LobbySpawn(recA),
                   "through A's own gate: back into the run, no question: «" + a3 + "»");

                // ---- one who is in no run opens B's own lobby ----------------------
                string a2 = HallMapRun.ServerEnter(zB, pd, "S", true).Item2;
                ZDO recB = recordOf(keyB);
                Ac(a2 == "new",
                   "one who is in no unfinished run gets no question at gate B: «" + a2 + "»");

                // ---- A's member at gate B: asked first whether to leave A, no move,
                // no new lobby, A unchanged ------------------------------------------
                var asked = HallMapRun.ServerEnter(zB, pa, "Me", true);
                Vector3 askedAt = asked.Item1; string a5 = asked.Item2;
                // A zero position means no move; the answer must name A's run after "leave:", A
                // must still be unfinished for this player, and gate B must still find the same
                // record as before.
                Ac(askedAt == Vector3.zero && a5.StartsWith("leave:" + runA + "|")
                   && HallMapRun.Unfinished(recA, pa) && recordOf(keyB) == recB,
                   "a living member of A's run at gate B is asked first: no move, no new lobby, A unchanged: «" + a5 + "»");

                // ---- a yes for another run is no yes for A: asked again -----------
                var r4 = HallMapRun.ServerEnter(zB, pa, "Me", true, "hm-elsewhere");
                Vector3 knownAt = r4.Item1; string a6 = r4.Item2;
                Ac(knownAt == Vector3.zero && a6.StartsWith("leave:")
                   && HallMapRun.Unfinished(recA, pa),
                   "a «yes» to another run is no «yes» to this one: asked again: «" + a6 + "»");

                // ---- yes: in through B, out of A, the mate still alive in A --------
                var r5 = HallMapRun.ServerEnter(zB, pa, "Me", true, runA);
                Vector3 splitAt = r5.Item1; string a7 = r5.Item2;
                // Called only so that B's new record joins the cleanup list.
                recordOf(keyB);
                Ac(a7 == "new" && splitAt != Vector3.zero
                   && QuitMembers(recA).Contains(pa)
                   && recA.GetInt("hm.status", 0) == HallMapRun.SActive && !recA.GetBool("hm.closed", false),
                   "«yes»: in through B («" + a7 + "»), quit in A (" + recA.GetString("hm.quit", "")
                   + "); the fellow alive - A goes on (status " + recA.GetInt("hm.status", 0) + ")");

                // ---- one who left A neither rejoins it nor waits in its lobby -------
                var r6 = HallMapRun.ServerEnter(zA, pa, "Me", true);
                string a8 = r6.Item2;
                recordOf(keyA);
                Ac(a8 != "rejoin" && a8 != "fellows",
                   "one who left neither rejoins A nor waits in its lobby: «" + a8 + "»");

                // ---- the fallen fellow waits in A's lobby while a member lives -----
                recA.Set("hm.quit", "");
                recA.Set("hm.dead", pb.ToString());
                var r7 = HallMapRun.ServerEnter(zB, pb, "Mate", true);
                Vector3 ab2 = r7.Item1; string a9 = r7.Item2;
                Ac(a9 == "fellows" && ab2 == HallMapRun.LobbySpawn(recA),
                   "the fallen fellow is held to A's lobby while a member lives: «" + a9 + "»");

                // ---- through gate B again: the client asks first with the game's
                // yes/no popup ------------------------------------------------------
                Vector3 stoodAt = PlayerPos();
                // Cleared so that only messages from here on are seen.
                HallMapUI.Heard.Clear();
                HallsGate.Enter(gB, Player.m_localPlayer, true);
                yield return Until(() => HallMapLeave.Asking, 6f);
                Ac(HallMapLeave.Asking && UnifiedPopup.IsVisible(),
                   "at gate B the client asks first (the game's yes/no popup)");
                // The first prompt is answered no; the wait gives any unwanted teleport time to
                // show up before the position is checked.
                HallMapLeave.Answer(false);
                yield return W(2.5f);

                // ---- «no»: nothing changes, the player stays in A's run -----------
                Ac(!HallMapLeave.Asking && !UnifiedPopup.IsVisible()
                   && HallsRooms.Flat(PlayerPos(), stoodAt) < 3f
                   && PlayerPos().y < 3000f
                   && HallMapRun.Unfinished(recA, pa),
                   "«no»: nothing happens - the player stays (" + HallsRooms.Flat(PlayerPos(), stoodAt).ToString("0.0") + " m), still in A's run");
                // the prompt is opened again by the next Enter
                HallsGate.Enter(gB, Player.m_localPlayer, true);
                yield return Until(() => HallMapLeave.Asking, 6f);
                Ac(HallMapLeave.Asking, "asked again at the next use");
                HallMapLeave.Answer(true);
                // Waits until the player is above 3000, not teleporting and inside the lobby of
                // their current run, for at most SweepRadius seconds.
                yield return Until(() => PlayerPos().y > 3000f
                                   && !Player.m_localPlayer.IsTeleporting()
                                   && HallMapRun.Mine != null && HallMapRun.Mine.InLobby(PlayerPos()), SweepRadius);
                HallMapRun mine = HallMapRun.Mine;
                // The lobby opened through the client path is added for cleanup as well.
                if (mine != null && mine.Z != null && !made.Contains(mine.Z)) made.Add(mine.Z);
                Ac(mine != null && mine.GateId == keyB && mine.InLobby(PlayerPos()),
                   "«yes»: in through gate B, in B's lobby (" + (mine != null ? mine.GateId : AgNone) + ")");
                // With the mate dead and this player gone, A must now be closed rather than merely
                // active.
                Ac(QuitMembers(recA).Contains(pa) && recA.GetInt("hm.status", 0) == HallMapRun.SClosed
                   && recA.GetBool("hm.closed", false),
                   "out of A for good, and with nobody alive left A failed at once: status " + recA.GetInt("hm.status", 0)
                   + ", quit " + recA.GetString("hm.quit", "") + ", closed " + recA.GetBool("hm.closed", false));

                // with nobody alive left in A, A's map is spent: RunEnded once, as for
                // any failure
                yield return Until(() => ended.Any(e => e.Item1 == mapA), 6f);
                // The ending must be reported exactly once for mapA, and as a failure.
                Ac(ended.Count(e => e.Item1 == mapA) == 1 && !ended.First(e => e.Item1 == mapA).Item2,
                   "the map is spent as for any failure - RunEnded once: " + string.Join(AgComma, ended.Select(e => e.Item1 + ":" + e.Item2)));

                // ---- the fallen fellow is free now ----------------------------------
                var r9 = HallMapRun.ServerEnter(zB, pb, "Mate", true);
                Vector3 abB2 = r9.Item1; string aA = r9.Item2;
                recordOf(keyB);
                // With A closed, the fallen mate must no longer be sent to A's lobby spawn.
                Ac(aA != "fellows" && abB2 != HallMapRun.LobbySpawn(recA),
                   "the fallen fellow is free: no more waiting in A's lobby («" + aA + "»); the word he got there: «" + HallMapUI.Message("lost") + "»");

                // ---- another party's run is untouched -------------------------------
                Ac(recOther != null && RunState(recOther) == otherBefore,
                   "another party's run is untouched: " + otherBefore + " -> " + (recOther != null ? RunState(recOther) : AgNone)
                   + " (its lobby: «" + otherLobby + "»)");

                // ---- gate A: the failed run takes nobody back -----------------------
                string aB = HallMapRun.ServerEnter(zA, pa, "Me", true).Item2;
                recordOf(keyA);
                // Entering A now must not rejoin, hold the player with fellows or ask a leave
                // question.
                Ac(aB != "rejoin" && aB != "fellows" && !aB.StartsWith("leave:"),
                   "gate A: the failed run takes nobody back: «" + aB + "»");

                // ---- leave B's lobby through its way out ----------------------------
                if (mine != null)
                {
                    // Uses the lobby's way out straight after arriving and waits to be back below
                    // 3000.
                    HallMapUse.Leave(mine, Player.m_localPlayer);
                    yield return Until(() => PlayerPos().y < 3000f
                                       && !Player.m_localPlayer.IsTeleporting(), SweepRadius);
                    yield return W(2f);
                }
                Ac(PlayerPos().y < 3000f,
                   string.Format("the way out of B's lobby used right after landing leads to the world ({0:0})", PlayerPos()));

                // ---- a launched map with a fallen mate: the way out in the lobby
                // offers to leave the run, and alt + use there asks first ------------
                var m = HallMapDemo.Make(Theme.Ash, 0, 0, null, "");
                hmTestMaps.Add(m.Id);
                var launched = HmLaunch(m, pa);
                Ac(launched.Item1, "a map launched: " + launched.Item2);
                ZDO recm              = HallMapDemo.FindRecord(m.Id);
                if (recm == null) { Ac(false, "no record"); yield break; }
                recm.Set("hm.party", pa + "," + pb);
                recm.Set("hm.dead",  pb.ToString());
                HallMapRun run = null;
                yield return HmEnterLobby(Player.m_localPlayer, m, r => run = r);
                if (run == null) { Ac(false, "no lobby"); yield break; }
                yield return W(1f);
                // The first world-exit prop of the lobby; its hover text must offer leaving the
                // run.
                HallMapProp way = HmProps(run, HmKind.WorldExit).FirstOrDefault();
                string hT = way != null ? way.GetHoverText() : "";
                Ac(way != null && hT.Contains(L.Id("enc.hmap.use.leave-run", "Leave the run")),
                   "the way out offers «Leave the run» to a living member: «" + hT.Replace("\n", " / ") + "»");
                if (way == null) yield break;
                // The true argument is the alt + use variant, which must open the yes/no prompt
                // rather than leave at once.
                HallMapUse.Interact(way, Player.m_localPlayer, true);
                yield return Until(() => HallMapLeave.Asking, 3f);
                Ac(HallMapLeave.Asking && UnifiedPopup.IsVisible(), "alt + use at the way out asks first");
                HallMapLeave.Answer(false);
                yield return W(2f);
                // After no, the player is still in the lobby, may still leave, and the run is
                // still in lobby status.
                Ac(run.InLobby(PlayerPos()) && run.MayLeave(pa) && recm.GetInt("hm.status", 0) == HallMapRun.SLobby,
                   "«no»: still in the lobby and in the run");
                HallMapUI.Heard.Clear();
                HallMapUse.Interact(way, Player.m_localPlayer, true);
                yield return Until(() => HallMapLeave.Asking, 3f);
                HallMapLeave.Answer(true);
                yield return Until(() => PlayerPos().y < 3000f && !Player.m_localPlayer.IsTeleporting(), SweepRadius);
                yield return W(1f);
                Ac(PlayerPos().y < 3000f, string.Format("«yes»: out to the world at the gate ({0:0})", PlayerPos()));
                // With the mate dead, leaving closes the launched run as a failure.
                Ac(QuitMembers(recm).Contains(pa) && recm.GetInt("hm.status", 0) == HallMapRun.SClosed
                   && recm.GetBool("hm.closed", false),
                   "left for good; nobody alive - the run failed: status " + recm.GetInt("hm.status", 0) + ", quit " + recm.GetString("hm.quit", ""));
                // Both messages must have been heard since the clear before the second use.
                Ac(HallMapUI.Heard.Contains("lost") && HallMapUI.Heard.Contains("you-left"),
                   "those in the lobby hear the run is lost, the leaver that it is lost to them: " + string.Join(AgComma, HallMapUI.Heard));

                // the launched map is spent as for any failure: RunEnded once
                yield return Until(() => ended.Any(e => e.Item1 == m.Id), 6f);
                Ac(ended.Count(e => e.Item1 == m.Id) == 1 && !ended.First(e => e.Item1 == m.Id).Item2,
                   "the launched map is spent: RunEnded once, failure");
            }
            finally
            {
                // ---- cleanup --------------------------------------------------------
                if (HallMapLeave.Asking) HallMapLeave.Answer(false);
                HallMapApi.RunEnded = endedWas;
                // Each record is handled in its own try, so one failing removal does not stop the
                // rest.
                foreach (ZDO z in made)
                {
                    try
                    {
                        // Ownership is claimed before removal, as for the old graves above.
                        if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                        HallMapRun.RemoveLive(z);
                        ZNetView zv = ZNetScene.instance.FindInstance(z);
                        if (zv != null) ZNetScene.instance.Destroy(zv.gameObject);
                        else            ZDOMan.instance.DestroyZDO(z);
                    }
                    catch
                    {
                    }
                }
                foreach (HallsGate g in new HallsGate[] { gA, gB })
                {
                    if (g == null) continue;
                    ZNetView gv = g.GetComponent<ZNetView>();
                    // A gate is destroyed only while its view is still valid, after claiming
                    // ownership.
                    if (gv != null && gv.IsValid())
                    {
                        gv.ClaimOwnership();
                        ZNetScene.instance.Destroy(g.gameObject);
                    }
                }
                Player me = Player.m_localPlayer;
                // A player left above 3000 is still in a hall slot and is sent back to the arena,
                // if one was recorded.
                if (me != null && me.transform.position.y > 3000f)
                {
                    Vector3 back = arena ?? Vector3.zero;
                    if (back != Vector3.zero) me.TeleportTo(back + Vector3.up, Quaternion.identity, true);
                }
                HmCleanup();
                Line("  hmleave1111: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }

        // The ids that left the run of this record (hm.quit).
        static List<long> QuitMembers(ZDO z) => HallMapRun.Ids(z.GetString(HallMapRun.KQuit, ""));

        // Status, party, dead, quit and closed of a run record, to compare it before and after.
        static string RunState(ZDO z) => z.GetInt(HallMapRun.KStatus, 0) + "|" + z.GetString(HallMapRun.KParty, "") + "|"
            + z.GetString(HallMapRun.KDead, "") + "|" + z.GetString(HallMapRun.KQuit, "") + "|" + z.GetBool(HallMapRun.KClosed, false);
    }
}
