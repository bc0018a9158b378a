/*
 * Runs one coroutine step of the halls self-test. It places dungeon entrances beside the player's
 * spot, first on open ground and then with guard stones around it. It then builds two gates and
 * asks HallMapRun.ServerEnter where each one sends the player while the run record behind gate A
 * is edited by hand: party, status, dead list and a grave. After that it launches a deep map,
 * enters its lobby, and checks where HallMapRunDeath.Hold puts a member logging in inside the
 * running grid or in a won arena, and when won halls close. Everything it creates is kept in
 * locals and in g, so the finally block can remove what is left however the step ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Every check is recorded through Ac; acBad is reset at the start and read once by the
        /// summary line at the end.
        /// </summary>
        private static IEnumerator Halls1111Step(Player p)
        {
            var g = new cag();
            ErrStart();
            // Starts the problem count at zero, so the summary reports only this step's failures.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true); // the doors are laid at the place the player is: it must not be killed while they are being set up
            yield return ToArena(p); // the guard stones need a flat empty place

            // Runs before the first gate is placed, so the player begins the step with no halls
            // run of its own.
            HmPurgeMine(p);
            HallsGate gateA = null;
            HallsGate gateB = null;
            // These are set before the try block, so the finally block can see every object made
            // so far, even if the step stops early.
            g.beside = null;
            g.made = new List<ZDO>();
            GameObject grave = null; // the grave the t2226 test lays
            Vector2s zone = default(Vector2s);
            bool placed = false;
            var wards = new List<GameObject>();
            try
            {
                var qa = new cai();
                long soloId = p.GetPlayerID();
                // A second member id that always differs from the player's own. It is used for the
                // fellow who keeps fighting and for the party that no longer includes the player.
                long partyId = soloId + 4242;
                qa.c0 = p.transform.position;
                zone = ZoneSystem.GetZone(qa.c0);
                // Gates that exist before placement are recorded, so the new entrance can be
                // picked out afterwards by set difference.
                qa.before = new HashSet<HallsGate>(UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None));
                placed = HallsGate.PlaceBeside(zone, qa.c0, Heightmap.FindBiome(qa.c0), false);
                yield return W(1f);
                // Of the gates that were not in the recorded set, the one with the smallest flat
                // distance to the spot is taken as the entrance just placed.
                g.beside = UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None).Where(x => !qa.before.Contains(x)).OrderBy(x => HallsRooms.Flat(x.transform.position, qa.c0)).FirstOrDefault();
                float d = g.beside != null ? HallsRooms.Flat(g.beside.transform.position, qa.c0) : -1f;
                var near = new List<Piece>();
                if (g.beside != null) Piece.GetAllPiecesInRadius(g.beside.transform.position, 14f, near);
                // The accepted distance is 15 to 215 m, and any distance over 100 m is labelled as
                // the farther pass. For example, 180 m passes and gets the note, while 12 m fails.
                // Any player-built piece within 14 m also fails the check.
                Ac(placed && g.beside != null && d >= 15f && d <= 215f && !near.Any(x => x != null && x.IsPlacedByPlayer()), $"t2220: an entrance stands beside the place in the camp, {d:0} m away{(d > 100f ? " (a farther pass: the near ring had no ground)" : "")}, no building within 14 m");
                // The entrance is removed straight after the check, and g.beside is cleared so the
                // finally block does not destroy it a second time.
                if (g.beside != null) { ZNetScene.instance.Destroy(g.beside.gameObject); g.beside = null; }
                WorldKeys.Set(HallsGate.TestKey(zone) + " ");
                Pins.Note(Pins.Kind.Halls, HallsGate.TestKey(zone), qa.c0, 0f, "", false, true, Pins.Overlay.None, false);
                yield return W(0.5f);

                // real guard stones: one at the spot and eight in a ring 70 m out
                GameObject gs = ZNetScene.instance.GetPrefab("guard_stone");
                if (gs != null)
                {
                    // i = -1 puts a stone on the spot itself. i = 0..7 turn Vector3.forward by 0,
                    // 45, …, 315 degrees, giving eight stones spaced evenly on a 70 m ring.
                    for (int i = -1; i < 8; i++)
                    {
                        Vector3 at = i < 0 ? qa.c0 : qa.c0 + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 70f;
                        // If a solid height is found, the stone is set onto the ground there.
                        // Otherwise it keeps the spot's own height.
                        if (ZoneSystem.instance.GetSolidHeight(at, out float ch, 1000)) at.y = ch;
                        wards.Add(UnityEngine.Object.Instantiate(gs, at, Quaternion.identity));
                    }
                    yield return W(0.5f);

                    // with the ward UP the same spot is re-placed: the entrance must not stand on that same ground (the ring there has the ward) and must find a free one clear of it
                    qa.before = new HashSet<HallsGate>(UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None));
                    bool replaced = HallsGate.PlaceBeside(zone, qa.c0, Heightmap.FindBiome(qa.c0), false);
                    yield return W(1f);
                    g.beside = UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None).Where(x => !qa.before.Contains(x)).OrderBy(x => HallsRooms.Flat(x.transform.position, qa.c0)).FirstOrDefault();
                    float dd = g.beside != null ? HallsRooms.Flat(g.beside.transform.position, qa.c0) : -1f;
                    // This time the entrance must be farther than 100 m, which is beyond the
                    // warded 70 m ring. Every area in PrivateArea.m_allAreas must also pass
                    // g.acma.
                    Ac(replaced && g.beside != null && dd > 100f && dd <= 215f && PrivateArea.m_allAreas.All(g.acma), $"t2220: with the near ring under wards the entrance stands farther out: {dd:0} m, clear of every ward");
                    if (g.beside != null) { ZNetScene.instance.Destroy(g.beside.gameObject); g.beside = null; }
                    // The stones are removed here and the list is cleared, so the finally loop has
                    // nothing left to destroy on the normal path.
                    foreach (GameObject ward in wards) if (ward != null) ZNetScene.instance.Destroy(ward);
                    wards.Clear();
                    WorldKeys.Set(HallsGate.TestKey(zone) + " ");
                    Pins.Note(Pins.Kind.Halls, HallsGate.TestKey(zone), qa.c0, 0f, "", false, true, Pins.Overlay.None, false);
                    yield return W(0.5f);
                }
                else Ac(false, "t2220: no ward prefab");

                // two gates in front of the player, 14 m apart
                Vector3 fw = Fw(p);
                // This is perpendicular to fw in the horizontal plane. When fw is +z, side is +x,
                // so gate B stands 14 m to the side of gate A, and both are 9 m ahead.
                Vector3 side = Vector3.Cross(Vector3.up, fw);
                // Random.Range(int, int) excludes its upper bound, so the suffix runs from 0 to
                // 99998 and gives each run of the test fresh gate names.
                gateA = ivr(p.transform.position + fw * 9f, "t2226a" + UnityEngine.Random.Range(0, 99999));
                gateB = ivr(p.transform.position + fw * 9f + side * 14f, "t2226b" + UnityEngine.Random.Range(0, 99999));
                ZDO zdoA = gateA.Zdo;
                ZDO zdoB = gateB.Zdo;
                string keyA = HallsGate.KeyOf(zdoA);
                string keyB = HallsGate.KeyOf(zdoB);
                yield return W(0.5f);

                var (posA, resA) = HallMapRun.ServerEnter(zdoA, soloId, "Me", true, null);
                ZDO runA = g.aclz(keyA);
                if (runA != null) g.made.Add(runA);
                Ac(resA == "new" && runA != null && posA == HallMapRun.LobbySpawn(runA), "t2226: gate A opens a lobby of its own: «" + resA + "»");
                // Without a run record the remaining gate checks cannot work. The finally block
                // still runs after this yield break.
                if (runA == null) yield break;
                // The record is edited by hand into a running state: the player plus a second
                // member, status 3 and a run name. The leave reply that follows must include that
                // run name.
                runA.Set("hm.party", soloId + "," + partyId);
                runA.Set("hm.status", 3);
                runA.Set("hm.run", "hm-t2226");
                var (posB, resB) = HallMapRun.ServerEnter(zdoB, soloId, "Me", true, null);
                // Gate B must refuse with a leave reply naming run A. It must return no position,
                // create no run for B, and leave run A unfinished for the player.
                Ac(posB == Vector3.zero && resB.StartsWith("leave:hm-t2226|") && g.aclz(keyB) == null && HallMapRun.Unfinished(runA, soloId), "t2226: a living member of an unfinished run of A at gate B is not taken into A's run - asked to leave it first: «" + resB + "»");
                var (backAt, backRes) = HallMapRun.ServerEnter(zdoA, soloId, "Me", true, null);
                Ac(backRes == "rejoin" && backAt == HallMapRun.LobbySpawn(runA), "t2226: gate A still leads back into the unfinished run: «" + backRes + "»");
                // The player is now listed as dead while the second member is still alive. Any
                // gate must then send the player to A's lobby.
                runA.Set("hm.dead", soloId.ToString());
                var (fellAt, fellRes) = HallMapRun.ServerEnter(zdoB, soloId, "Me", true, null);
                Ac(fellRes == "fellows" && fellAt == HallMapRun.LobbySpawn(runA), "t2226: the fallen whose fellow fights on still waits in that run's lobby from any gate (owner 02.11): «" + fellRes + "»");
                // The run is closed and the party changed so it no longer contains the player.
                // From here on, only the grave links the player to run A.
                runA.Set("hm.status", 4);
                runA.Set("hm.closed", true);
                runA.Set("hm.party", partyId.ToString());
                runA.Set("hm.dead", "");
                GameObject tomb = ZNetScene.instance.GetPrefab("Player_tombstone");
                Vector3 gravePos = HallMapRun.LobbySpawn(runA);
                grave = UnityEngine.Object.Instantiate(tomb, gravePos, Quaternion.identity);
                grave.GetComponent<TombStone>().Setup(p.GetPlayerName(), soloId);
                Rigidbody rb = grave.GetComponent<Rigidbody>();
                // Making the body kinematic keeps the grave from falling or sliding away from
                // gravePos, which the later checks compare against exactly.
                if (rb != null) rb.isKinematic = true;
                // This gives the grave some contents, so it is not an empty tombstone.
                grave.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 2);
                ZDO graveZdo = grave.GetComponent<ZNetView>().GetZDO();
                yield return W(0.5f);

                var (newAt, newRes) = HallMapRun.ServerEnter(zdoB, soloId, "Me", true, null);
                ZDO runB = g.aclz(keyB);
                if (runB != null) g.made.Add(runB);
                // Gate B must open a new run of its own, not lead to the grave behind A. If runB
                // exists, it is added to g.made for removal.
                Ac(newRes == "new" && newAt != gravePos, "t2226: a grave behind gate A does not pull its owner in through gate B: «" + newRes + "»");
                var (graveAt, graveRes) = HallMapRun.ServerEnter(zdoA, soloId, "Me", true, null);
                Ac(graveRes == "grave" && graveAt == gravePos, "t2226: gate A leads to the grave: «" + graveRes + "»");
                // Destroying gate A leaves its key with no entrance, which sets up the next check:
                // the grave must then come up through B.
                ZNetScene.instance.Destroy(gateA.gameObject);
                gateA = null;
                yield return W(0.5f);

                var (anyAt, anyRes) = HallMapRun.ServerEnter(zdoB, soloId, "Me", true, null);
                Ac(anyRes == "grave" && anyAt == gravePos, "t2226: with the entrance of A gone, the grave comes up through any gate: «" + anyRes + "»");
                foreach (ZDO z in g.made)
                {
                    // This client takes ownership first, so it can remove the live entry and
                    // destroy the record.
                    if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                    HallMapRun.RemoveLive(z);
                    ZNetView nv = ZNetScene.instance.FindInstance(z);
                    // When no instance is loaded for the record, the ZDO itself is destroyed
                    // instead.
                    if (nv != null) ZNetScene.instance.Destroy(nv.gameObject);
                    else ZDOMan.instance.DestroyZDO(z);
                }
                // The list is emptied so the finally block does not remove these records a second
                // time.
                g.made.Clear();
                if (graveZdo != null && graveZdo.IsValid())
                {
                    ZNetView gv = ZNetScene.instance.FindInstance(graveZdo);
                    if (!graveZdo.IsOwner()) graveZdo.SetOwner(ZDOMan.GetSessionID());
                    if (gv != null) ZNetScene.instance.Destroy(gv.gameObject);
                    else ZDOMan.instance.DestroyZDO(graveZdo);
                }
                // Set to null so the finally block skips the grave it has already removed.
                grave = null;

                HallMap map = HmDeepMap();
                // The map id is recorded for HmCleanup at the end of the step.
                hmTestMaps.Add(map.Id);
                var launched = HmLaunch(map, soloId);
                Ac(launched.Item1, "the deep map launched: " + launched.Item2);
                qa.run = null;
                yield return HmEnterLobby(p, map, qa.acmh);
                if (qa.run == null) { Ac(false, "no lobby"); yield break; }
                yield return Until(qa.acmi, 60f);
                // The player is moved to 6 m behind the plan's entry point in run-local
                // coordinates, 0.5 m up, and qa.run.World turns that into a world position.
                Move(Player.m_localPlayer, qa.run.World(qa.run.Plan.Entry.At + new Vector3(0f, 0.5f, -6f)));
                yield return Until(qa.acmj, 8f);
                // LoginLast is cleared first, so the wait after Hold only ends on a new login
                // result, with a 15 s limit.
                HallMapRunDeath.LoginLast = "";
                HallMapRunDeath.Hold(Player.m_localPlayer);
                yield return Until(() => HallMapRunDeath.LoginLast.Length > 0, 15f);
                yield return W(1f);
                Vector3 pos = Player.m_localPlayer.transform.position;
                Ac(qa.run.Status == 3 && qa.run.InGrid(pos) && !qa.run.InLobby(pos), $"t2213: a living member who logs in inside a running dungeon stays in it: «{HallMapRunDeath.LoginLast}», {qa.run.Local(pos):0}");
                // Status 4 and a fresh hm.gridseen time turn the run into a won run, ready for the
                // arena login check.
                qa.run.Z.Set("hm.status", 4);
                qa.run.SetT("hm.gridseen", HallMapRun.Now);
                yield return W(0.5f);

                // The player is placed 40 m past the arena point in run-local coordinates before
                // the second simulated login.
                Move(Player.m_localPlayer, qa.run.World(qa.run.Plan.ArenaAt + new Vector3(0f, 0.5f, 40f)));
                yield return W(4f);
                HallMapRunDeath.LoginLast = "";
                HallMapRunDeath.Hold(Player.m_localPlayer);
                yield return Until(() => HallMapRunDeath.LoginLast.Length > 0, 15f);
                yield return W(1f);
                // If HallMapRun.Mine is null, the run held so far is kept.
                qa.run = HallMapRun.Mine ?? qa.run;
                qa.hr = HallMapDemo.FindRecord(map.Id);
                pos = Player.m_localPlayer.transform.position;
                Ac(qa.run.Valid && qa.run.InGrid(pos) && qa.run.Plan.InArena(qa.run.Local(pos)), $"t2213: a member who did not fall and logs in in the arena of a won run stays there: «{HallMapRunDeath.LoginLast}», {qa.run.Local(pos):0}");
                yield return W(5f);

                qa.run = HallMapRun.Mine ?? qa.run;
                Ac(!qa.acmk() && qa.run.InGrid(Player.m_localPlayer.transform.position), $"t2239: a member stands in the arena: the won halls stand, nobody is moved (finishing {qa.acmk()})");
                // Server-side finishing is blocked, so the next check sees only what this client
                // does while it owns the run from the lobby.
                HallMapRun.NoServerFinish = true;
                Move(Player.m_localPlayer, qa.run.LobbySpawnWorld);
                yield return W(3f);
                // The check waits until this client owns the run's view, so the check below really
                // tests the owning client.
                yield return Until(() => HallMapRun.Mine != null && HallMapRun.Mine.Valid && HallMapRun.Mine.nview.IsOwner(), 10f);
                yield return W(4f);
                qa.run = HallMapRun.Mine ?? qa.run;
                Ac(!qa.acmk() && qa.run.Valid && qa.run.nview.IsOwner() && qa.run.InLobby(Player.m_localPlayer.transform.position), $"t2239: the writer (this client, in the lobby, nobody in the grid) does not end the halls on its own view (finishing {qa.acmk()}, writer here {qa.run.Valid && qa.run.nview.IsOwner()})");
                // Server finishing is turned back on. The halls must then end within 10 s, once
                // the server sees nobody inside.
                HallMapRun.NoServerFinish = false;
                yield return Until(qa.acml, 10f);
                Ac(qa.acmk(), "t2239: the server sees nobody inside: the door comes down");
            }
            finally
            {
                // This reset also runs when the step ends early, so finishing is never left
                // blocked.
                HallMapRun.NoServerFinish = false;
                foreach (GameObject ward in wards) if (ward != null) ZNetScene.instance.Destroy(ward);
                foreach (ZDO z in g.made)
                {
                    // Each record is removed inside its own try block, so a failure on one still
                    // lets the rest be cleaned up.
                    try
                    {
                        if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                        HallMapRun.RemoveLive(z);
                        ZNetView nv = ZNetScene.instance.FindInstance(z);
                        if (nv != null) ZNetScene.instance.Destroy(nv.gameObject);
                        else ZDOMan.instance.DestroyZDO(z);
                    }
                    catch
                    {
                    }
                }
                if (grave != null)
                {
                    ZNetView view = grave.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        // The grave and gates are taken into this client's ownership before being
                        // destroyed. Invalid views are skipped.
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(grave);
                    }
                }
                foreach (HallsGate gate in new[] { gateA, gateB, g.beside })
                {
                    if (gate == null) continue;
                    ZNetView gateView = gate.GetComponent<ZNetView>();
                    if (gateView != null && gateView.IsValid())
                    {
                        gateView.ClaimOwnership();
                        ZNetScene.instance.Destroy(gate.gameObject);
                    }
                }
                Player lp = Player.m_localPlayer;
                // A player left above 3000 m is sent 1 m above the arena spot. If arena has no
                // value or is zero, the player is not moved.
                if (lp != null && lp.transform.position.y > 3000f)
                {
                    Vector3 home = arena ?? Vector3.zero;
                    if (home != Vector3.zero) lp.TeleportTo(home + Vector3.up, Quaternion.identity, true);
                }
                HmCleanup();
                // The summary reports OK only when acBad is 0, and otherwise gives the count of
                // problems. ErrStop closes the window that ErrStart opened at the top of the step.
                Line("  halls1111: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }
    }
}
