/*
 * Runs a scripted self-test, as a coroutine, of leaving an unfinished hall-map run, and counts
 * failed checks in acBad. It builds two gates, A and B, fills A's run record by hand with a real
 * player and made-up party ids, and drives HallMapRun.ServerEnter directly to check the server's
 * answers. It then repeats the flow on the client through the yes/no popup, and finally on the way
 * out of a launched map's lobby. HallMapApi.RunEnded is swapped for a recorder so each failure
 * report can be counted. Everything created, the hook and the player's position are restored in
 * the finally block, even when the test stops early.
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
        private static IEnumerator HmLeave1111Step(Player p)
        {
            //hmleave1111 - leaving one's own unfinished run: through another gate, and through the run's way out.
            ErrStart();
            // The count is reset here because the summary in the finally block reports acBad as
            // this test's problem count.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            HallsGate hoster = null;
            HallsGate stranger = null;
            // Collects run objects the test creates, so the finally block can destroy them whether
            // or not a check stopped the test early.
            List<ZDO> made = new List<ZDO>();
            List<(string map, bool ok)> ended = new List<(string map, bool ok)>();
            // The previous handler is kept so the finally block can put it back. While the test
            // runs, every report only lands in the ended list.
            Action<string, bool> endedWas = HallMapApi.RunEnded;
            HallMapApi.RunEnded = (map, ok) => ended.Add((map, ok));
            try
            {
                string mapA = null;
                HallMapRun run = null;
                // The random suffix keeps ids, gate names and run ids from clashing with those
                // left by earlier runs of this test.
                int r = UnityEngine.Random.Range(0, 99999);
                long pid = p.GetPlayerID();
                // The three made-up players sit in separate bands above the real id, so they never
                // equal pid or each other. For example, pid 1000 and r 5 give mate 201005, other
                // 401005 and dead 601005.
                long mate = pid + 200000L + r, other = pid + 400000L + r, dead = pid + 600000L + r;

                //  Graves this character left in hall slots are removed first.
                int graves = 0;
                // The registry result is copied with ToList because graves are destroyed while the
                // loop runs.
                foreach (ZDO g in ZdoRegistry.Of("Player_tombstone", null).ToList())
                {
                    // Only this character's graves count, and only those above y 3000, the height
                    // used throughout for hall slots.
                    if (g.GetLong(ZDOVars.s_owner, 0L) != pid || g.GetPosition().y <= 3000f) continue;
                    // Ownership is taken before destroying, so the removal acts on an object this
                    // session owns.
                    if (!g.IsOwner()) g.SetOwner(ZDOMan.GetSessionID());
                    ZNetView gv = ZNetScene.instance.FindInstance(g);
                    // A grave with a loaded instance is destroyed through the scene, which also
                    // removes its ZDO. One that is not loaded has only its ZDO destroyed.
                    if (gv != null) ZNetScene.instance.Destroy(gv.gameObject); else ZDOMan.instance.DestroyZDO(g);
                    graves++;
                }
                if (graves > 0) Line($"  removed {graves} old grave(s) of this character in hall slots");
                Vector3 fw = Fw(p), across = Vector3.Cross(Vector3.up, fw);
                hoster = Hs(p.transform.position + fw * 9f, "leaveA" + r);
                // Gate B stands 14 m to the side of gate A, and both are 9 m ahead of the player.
                stranger = Hs(p.transform.position + fw * 9f + across * 14f, "leaveB" + r);
                ZDO aZ = hoster.Zdo, bZ = stranger.Zdo;
                string keyA = HallsGate.KeyOf(aZ), keyB = HallsGate.KeyOf(bZ);
                // Waits half a second before the gates are used.
                yield return W(0.5f);

                //  Gate A opens a lobby: our own map and our whole party.
                string ea = HallMapRun.ServerEnter(aZ, pid, "Me", true, null).Item2;
                ZDO rec = acMap(keyA);
                Ac(ea == "new" && rec != null, "gate A opens a lobby: «" + ea + "»");
                // Without A's record none of the later checks can run, so the test ends here and
                // the finally block still cleans up.
                if (rec == null) yield break;
                string id = "hm-tleave" + r;
                // Substring(3) drops the leading "hm-". With r 42, id is "hm-tleave42" and mapA is
                // "tleave42", the map name later matched in RunEnded reports.
                mapA = id.Substring(3);
                rec.Set("hm.party", pid + "," + mate);
                rec.Set("hm.names", $"{pid}:Me;{mate}:Mate");
                // Status 3 is the value the later checks treat as a run that goes on. A failed run
                // shows 5 together with hm.closed.
                rec.Set("hm.status", 3);
                rec.Set("hm.run", id);
                rec.Set("hm.mapid", mapA);

                //  Another party keeps its own run going meanwhile.
                string oMsg = HallMapRun.ServerEnter(aZ, other, "Other", true, null).Item2;
                ZDO rb = acMap(keyA);
                // The second lobby is given its own party and run id. Its status text is kept in
                // bWas so the end of the test can show that A's failure left it alone.
                if (rb != null) { rb.Set("hm.party", other.ToString()); rb.Set("hm.status", 3); rb.Set("hm.run", "hm-tleavex" + r); }
                string bWas = rb != null ? acStatus(rb) : AgNone;

                //  a brother over gate A again - into the run, no question.
                (Vector3 ea2, string aMsg) = HallMapRun.ServerEnter(aZ, pid, "Me", true, null);
                Ac(aMsg == "rejoin" && ea2 == HallMapRun.LobbySpawn(rec), "through A's own gate: back into the run, no question: «" + aMsg + "»");

                //  One who is in no unfinished run gets no question at all.
                string cMsg = HallMapRun.ServerEnter(bZ, dead, "S", true, null).Item2;
                acMap(keyB);
                Ac(cMsg == "new", "one who is in no unfinished run gets no question at gate B: «" + cMsg + "»");

                //  A living member at gate B is asked first: no move, no lobby, nothing marked.
                (Vector3 ed, string dMsg) = HallMapRun.ServerEnter(bZ, pid, "Me", true, null);
                // A zero position means the server sent nobody anywhere. The reply must begin
                // "leave:" followed by A's run id and a bar, and gate B must still have no lobby.
                Ac(ed == Vector3.zero && dMsg.StartsWith("leave:" + id + "|") &&
                    HallMapRun.Unfinished(rec, pid) && acMap(keyB) == null,
                    "a living member of A's run at gate B is asked first: no move, no new lobby, A unchanged: «" + dMsg + "»");
                (Vector3 edb, string dMsgb) = HallMapRun.ServerEnter(bZ, pid, "Me", true, "hm-elsewhere");
                Ac(edb == Vector3.zero && dMsgb.StartsWith("leave:") &&
                    HallMapRun.Unfinished(rec, pid), "a «yes» to another run is no «yes» to this one: asked again: «" + dMsgb + "»");

                //  «yes»: in through B, and A goes on among those left in it.
                (Vector3 eb, string bMsg) = HallMapRun.ServerEnter(bZ, pid, "Me", true, id);
                acMap(keyB);
                // Leaving keeps the player in A's party list. A stays at status 3 and open because
                // the mate is still alive at this point.
                Ac(bMsg == "new" && eb != Vector3.zero && acParty(rec).Contains(pid) &&
                    rec.GetInt("hm.status", 0) == 3 && !rec.GetBool("hm.closed", false),
                    $"«yes»: in through B («{bMsg}»), quit in A ({rec.GetString("hm.quit", "")}); the fellow alive - A goes on (status {rec.GetInt("hm.status", 0)})");
                string before = HallMapRun.ServerEnter(aZ, pid, "Me", true, null).Item2;
                acMap(keyA);
                Ac(before != "rejoin" && before != "fellows", "one who left neither rejoins A nor waits in its lobby: «" + before + "»");

                //  A fallen fellow is held to A's lobby while a member lives.
                rec.Set("hm.quit", "");
                rec.Set("hm.dead", mate.ToString());
                (Vector3 ee, string eMsg) = HallMapRun.ServerEnter(bZ, mate, "Mate", true, null);
                // The dead mate is sent back to A's lobby spawn instead of into gate B.
                Ac(eMsg == "fellows" && ee == HallMapRun.LobbySpawn(rec), "the fallen fellow is held to A's lobby while a member lives: «" + eMsg + "»");

                //  The client half: the game's own yes/no box at gate B. «no» leaves the player where he is.
                Vector3 beforeP = PlayerSpot();
                // Heard is cleared so later checks see only messages raised from here on.
                HallMapUI.Heard.Clear();
                HallsGate.Enter(stranger, Player.m_localPlayer, true);
                // Waits up to 6 seconds for the question. The check on the next line reports a
                // timeout as a failure.
                yield return Until(() => HallMapLeave.Asking, 6f);
                Ac(HallMapLeave.Asking && UnifiedPopup.IsVisible(), "at gate B the client asks first (the game's yes/no popup)");
                HallMapLeave.Answer(false);
                yield return W(2.5f);
                // The player must still be within 3 m of the spot measured before the gate was
                // used, and still below the hall height.
                Ac(!HallMapLeave.Asking && !UnifiedPopup.IsVisible() && HallsRooms.Flat(PlayerSpot(), beforeP) < 3f &&
                    PlayerSpot().y < 3000f && HallMapRun.Unfinished(rec, pid),
                    string.Format("«no»: nothing happens - the player stays ({0:0.0} m), still in A's run", HallsRooms.Flat(PlayerSpot(), beforeP)));

                //  «yes» - in B's lobby, and with nobody alive left A fails at once.
                HallsGate.Enter(stranger, Player.m_localPlayer, true);
                yield return Until(() => HallMapLeave.Asking, 6f);
                Ac(HallMapLeave.Asking, "asked again at the next use");
                HallMapLeave.Answer(true);
                // Arrival counts only when the player is above the hall height, no longer
                // teleporting, and inside the lobby of the run the client now holds, or after 40
                // seconds.
                yield return Until(() => PlayerSpot().y > 3000f && !Player.m_localPlayer.IsTeleporting() &&
                                         HallMapRun.Mine != null && HallMapRun.Mine.InLobby(PlayerSpot()), 40f);
                HallMapRun mine = HallMapRun.Mine;
                // The new lobby's object is recorded once for removal in the finally block.
                if (mine != null && mine.Z != null && !made.Contains(mine.Z)) made.Add(mine.Z);
                Ac(mine != null && mine.GateId == keyB && mine.InLobby(PlayerSpot()),
                    "«yes»: in through gate B, in B's lobby (" + (mine != null ? mine.GateId : AgNone) + ")");
                // Now the player has quit and the mate is dead, so nobody alive remains. A must be
                // at status 5 and closed at once.
                Ac(acParty(rec).Contains(pid) && rec.GetInt("hm.status", 0) == 5 && rec.GetBool("hm.closed", false),
                    $"out of A for good, and with nobody alive left A failed at once: status {rec.GetInt("hm.status", 0)}, quit {rec.GetString("hm.quit", "")}, closed {rec.GetBool("hm.closed", false)}");

                //  The report comes at the server's pace - waited for.
                yield return Until(() => ended.Any(e => e.map == mapA), 6f);
                Ac(ended.Count(e => e.map == mapA) == 1 && !ended.First(e => e.map == mapA).ok,
                    "the map is spent as for any failure - RunEnded once: " + string.Join(AgComma, ended.Select(e => e.map + ":" + e.ok)));
                (Vector3 ef, string fMsg) = HallMapRun.ServerEnter(bZ, mate, "Mate", true, null);
                acMap(keyB);
                Ac(fMsg != "fellows" && ef != HallMapRun.LobbySpawn(rec), "the fallen fellow is free: no more waiting in A's lobby («" + fMsg + "»); the word he got there: «" + HallMapUI.Message("lost") + "»");
                Ac(rb != null && acStatus(rb) == bWas, "another party's run is untouched: " + bWas + " -> " + (rb != null ? acStatus(rb) : AgNone) + " (its lobby: «" + oMsg + "»)");
                string a2 = HallMapRun.ServerEnter(aZ, pid, "Me", true, null).Item2;
                acMap(keyA);
                // Nobody may rejoin a failed run, be held to its lobby, or be asked about leaving
                // it.
                Ac(a2 != "rejoin" && a2 != "fellows" && !a2.StartsWith("leave:"), "gate A: the failed run takes nobody back: «" + a2 + "»");

                //  The way out of B's lobby, right after landing, leads to the world.
                if (mine != null)
                {
                    // Uses B's way out straight after arrival. The wait allows 40 seconds for the
                    // return below the hall height, plus 2 more to settle.
                    HallMapUse.Leave(mine, Player.m_localPlayer);
                    yield return Until(() => PlayerSpot().y < 3000f && !Player.m_localPlayer.IsTeleporting(), 40f);
                    yield return W(2f);
                }
                Ac(PlayerSpot().y < 3000f, string.Format("the way out of B's lobby used right after landing leads to the world ({0:0})", PlayerSpot()));

                //  A launched map: the way out offers «Leave the run» and asks first.
                var demo = HallMapDemo.Make(Theme.Ash, 0, 0, null, "");
                // The demo map's id is added to hmTestMaps alongside the other maps this test
                // creates.
                hmTestMaps.Add(demo.Id);
                var launched = HmLaunch(demo, pid);
                Ac(launched.Item1, "a map launched: " + launched.Item2);
                ZDO launchedRec = HallMapDemo.FindRecord(demo.Id);
                if (launchedRec == null)
                {
                    Ac(false, "no record");
                    yield break;
                }
                launchedRec.Set("hm.party", pid + "," + mate);
                // The party's only other member is dead, so the player leaving leaves nobody alive
                // and the run must fail.
                launchedRec.Set("hm.dead", mate.ToString());
                run = null;
                // The callback hands back the entered run. It stays null if entering failed, which
                // the check below catches.
                yield return HmEnterLobby(Player.m_localPlayer, demo, got => run = got);
                if (run == null)
                {
                    Ac(false, "no lobby");
                    yield break;
                }
                yield return W(1f);
                HallMapProp exit = HmProps(run, HmKind.WorldExit).FirstOrDefault();
                string hover = exit != null ? exit.GetHoverText() : "";
                Ac(exit != null && hover.Contains(L.Id("enc.hmap.use.leave-run", "Leave the run")),
                    "the way out offers «Leave the run» to a living member: «" + hover.Replace("\n", " / ") + "»");
                if (exit == null) yield break;
                // The last argument requests the alternate use, which the check below expects to
                // bring the question.
                HallMapUse.Interact(exit, Player.m_localPlayer, true);
                yield return Until(() => HallMapLeave.Asking, 3f);
                Ac(HallMapLeave.Asking && UnifiedPopup.IsVisible(), "alt + use at the way out asks first");
                HallMapLeave.Answer(false);
                yield return W(2f);
                // Status 2 is the launched run's value while in its lobby. Declining must leave
                // that value as it was.
                Ac(run.InLobby(PlayerSpot()) && run.MayLeave(pid) && launchedRec.GetInt("hm.status", 0) == 2, "«no»: still in the lobby and in the run");

                //  «yes»: out to the world, the run failed, and each hears his word.
                HallMapUI.Heard.Clear();
                HallMapUse.Interact(exit, Player.m_localPlayer, true);
                yield return Until(() => HallMapLeave.Asking, 3f);
                HallMapLeave.Answer(true);
                yield return Until(() => PlayerSpot().y < 3000f && !Player.m_localPlayer.IsTeleporting(), 40f);
                yield return W(1f);
                Ac(PlayerSpot().y < 3000f, string.Format("«yes»: out to the world at the gate ({0:0})", PlayerSpot()));
                Ac(acParty(launchedRec).Contains(pid) && launchedRec.GetInt("hm.status", 0) == 5 && launchedRec.GetBool("hm.closed", false),
                    string.Format("left for good; nobody alive - the run failed: status {0}, quit {1}", launchedRec.GetInt("hm.status", 0), launchedRec.GetString("hm.quit", "")));
                // Both messages are expected: "lost" for those in the lobby, and "you-left" for
                // the player who left.
                Ac(HallMapUI.Heard.Contains("lost") && HallMapUI.Heard.Contains("you-left"),
                    "those in the lobby hear the run is lost, the leaver that it is lost to them: " + string.Join(AgComma, HallMapUI.Heard));
                yield return Until(() => ended.Any(e => e.map == demo.Id), 6f);
                Ac(ended.Count(e => e.map == demo.Id) == 1 && !ended.First(e => e.map == demo.Id).ok, "the launched map is spent: RunEnded once, failure");
            }
            finally
            {
                // An open question is declined so its popup does not stay on screen after the
                // test.
                if (HallMapLeave.Asking) HallMapLeave.Answer(false);
                HallMapApi.RunEnded = endedWas;
                // Each object gets its own try, so one failed removal does not stop the rest.
                // Errors there are dropped.
                foreach (ZDO z in made)
                {
                    try
                    {
                        if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                        HallMapRun.RemoveLive(z);
                        ZNetView nv = ZNetScene.instance.FindInstance(z);
                        if (nv != null) ZNetScene.instance.Destroy(nv.gameObject);
                        else ZDOMan.instance.DestroyZDO(z);
                    }
                    catch { }
                }
                // Gates are null when the test stopped before they were built. Ownership is
                // claimed before each gate is destroyed.
                foreach (HallsGate gate in new[] { hoster, stranger })
                {
                    if (gate == null) continue;
                    ZNetView gv = gate.GetComponent<ZNetView>();
                    if (gv != null && gv.IsValid()) { gv.ClaimOwnership(); ZNetScene.instance.Destroy(gate.gameObject); }
                }
                Player q = Player.m_localPlayer;
                if (q != null && q.transform.position.y > 3000f)
                {
                    // A player still in a hall slot is sent back to the arena. If no arena is
                    // known, the position stays zero and no teleport happens.
                    Vector3 a = arena ?? Vector3.zero;
                    if (a != Vector3.zero) q.TeleportTo(a + Vector3.up, Quaternion.identity, true);
                }
                HmCleanup();
                // Reports OK or the number of failed checks, and stops the error capture begun
                // with ErrStart.
                Line("  hmleave1111: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }
    }

}
