/*
 * Runs a coroutine self-test of halls entrances and map runs against the live scene, logging every
 * check through Ac and ending with one summary line. It first places an entrance beside the camp
 * twice, once on open ground and once with the near ring covered by wards, and measures where the
 * new gate lands. It then spawns two test gates, writes party, status and death fields straight
 * onto the run's ZDO, and checks which answer and position ServerEnter gives at each gate. Last,
 * it launches a deep map, moves the local player into the grid, arena and lobby, and checks the
 * login hold and when the halls finish. Gates and wards live in locals so the finally block can
 * remove any that remain if the walk stops early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>One walk through the entrances and their runs, every step written to the log:
        ///   t2220: an entrance stands beside the camp at its distance, with no building near it, and
        ///        with the near ring under wards it stands farther out, clear of every ward.
        ///   t2226: gate A opens a lobby of its own, a living member of an unfinished run of A is asked
        ///        to leave it at gate B, gate A leads back into that run, a fallen member whose fellow
        ///        fights on waits in that run's lobby, and a grave behind A is reached only through A
        ///        until A's entrance is gone.
        ///   t2213 / t2239: a member logging in inside a running or won map stays where it stands, and
        ///        the halls end only when the server sees nobody inside.</summary>
        private static IEnumerator HmGateSession(Player p)
        {
            // ErrStart pairs with ErrStop in the finally line, and acBad is zeroed so that line
            // reports only the problems counted during this walk.
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);

            HmPurgeMine(p);
            // These are declared outside the try so the finally block can still see whatever was
            // created before an early exit.
            HallsGate gateA = null;
            HallsGate gateB = null;
            HallsGate beside = null;
            List<ZDO> made = new List<ZDO>();
            GameObject grave = null;
            Vector2s zone = default(Vector2s);
            bool placed = false;
            List<GameObject> wards = new List<GameObject>();
            try
            {
                HallMapRun run = null;
                long me = p.GetPlayerID();
                // A made-up second party member whose id is offset from the player's own, so the
                // two never match; for example 1000 becomes 5242.
                long fellow = me + 4242L;
                Vector3 c0 = p.transform.position;
                zone = ZoneSystem.GetZone(c0);
                // Snapshot of the gates already in the scene; newGate returns the nearest gate to
                // c0 that is not in the snapshot, or null when none was added.
                HashSet<HallsGate> before = new HashSet<HallsGate>(
                    UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None));
                Func<HallsGate> newGate = () => UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None)
                    .Where(g => !before.Contains(g))
                    .OrderBy(g => Vector3.Distance(g.transform.position, c0))
                    .FirstOrDefault();

                // The one-second wait gives the placed gate time to appear before newGate looks
                // for it.
                placed = HallsGate.PlaceBeside(zone, c0, Heightmap.FindBiome(c0));
                yield return W(1f);

                beside = newGate();
                // A missing gate gives -1, which fails the 15 to 215 m check; a distance above 100
                // m is reported as the farther pass.
                float c = beside != null ? HallsRooms.Flat(beside.transform.position, c0) : -1f;
                List<Piece> pieces = new List<Piece>();
                // Any player-placed piece within 14 m of the new entrance fails the check.
                if (beside != null) { Piece.GetAllPiecesInRadius(beside.transform.position, 14f, pieces); }
                Ac(placed && beside != null && c >= 15f && c <= 215f
                    && !pieces.Any(x => x != null && x.IsPlacedByPlayer()),
                    string.Format("t2220: an entrance stands beside the place in the camp, {0:0} m away{1}, no building within 14 m",
                        c, c > 100f ? " (a farther pass: the near ring had no ground)" : ""));
                // The gate is removed before the ward pass so it cannot be taken for the second
                // placement.
                if (beside != null)
                {
                    ZNetScene.instance.Destroy(beside.gameObject);
                    beside = null;
                }
                // After the gate is removed, the test key is set with a trailing space and a pin
                // is noted at c0; the same pair of calls follows the ward pass.
                WorldKeys.Set(HallsGate.TestKey(zone) + " ");
                Encounters.Pins.Note(Encounters.Pins.Kind.Halls, HallsGate.TestKey(zone), c0, 0f, "", false, true, Encounters.Pins.Overlay.None, false);
                yield return W(0.5f);

                GameObject wardPrefab = ZNetScene.instance.GetPrefab("guard_stone");
                if (wardPrefab != null)
                {
                    // i = -1 puts one ward on c0 itself and i = 0..7 put eight on a 70 m ring
                    // every 45 degrees, nine wards in all; i = 2, for example, sits at 90 degrees.
                    for (int i = -1; i < 8; i++)
                    {
                        Vector3 at = i < 0 ? c0 : c0 + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 70f;
                        float height;
                        // When no solid height is found the ward keeps c0's height.
                        if (ZoneSystem.instance.GetSolidHeight(at, out height, 1000)) { at.y = height; }
                        wards.Add(UnityEngine.Object.Instantiate(wardPrefab, at, Quaternion.identity));
                    }
                    yield return W(0.5f);

                    // The snapshot is retaken so newGate picks only the gate from this second
                    // placement.
                    before = new HashSet<HallsGate>(UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None));
                    bool placedFar = HallsGate.PlaceBeside(zone, c0, Heightmap.FindBiome(c0));
                    yield return W(1f);

                    beside = newGate();
                    c = beside != null ? HallsRooms.Flat(beside.transform.position, c0) : -1f;
                    // This pass needs more than 100 m, and the gate must stand outside every
                    // enabled ward area, tested with zero extra radius.
                    Ac(placedFar && beside != null && c > 100f && c <= 215f
                        && PrivateArea.m_allAreas.All(a => a == null || !a.IsEnabled() || !a.IsInside(beside.transform.position, 0f)),
                        string.Format("t2220: with the near ring under wards the entrance stands farther out: {0:0} m, clear of every ward", c));
                    if (beside != null)
                    {
                        ZNetScene.instance.Destroy(beside.gameObject);
                        beside = null;
                    }
                    foreach (GameObject ward in wards)
                    {
                        if (ward != null) { ZNetScene.instance.Destroy(ward); }
                    }
                    wards.Clear();
                    WorldKeys.Set(HallsGate.TestKey(zone) + " ");
                    Encounters.Pins.Note(Encounters.Pins.Kind.Halls, HallsGate.TestKey(zone), c0, 0f, "", false, true, Encounters.Pins.Overlay.None, false);
                    yield return W(0.5f);
                }
                else
                {
                    // Without the ward prefab the whole ward pass is recorded as one failure and
                    // skipped.
                    Ac(false, "t2220: no ward prefab");
                }

                Vector3 fw = Fw(p);
                // Cross(up, fw) is horizontal and square to the facing, so gate B stands 14 m to
                // the side of gate A, both 9 m ahead.
                Vector3 side = Vector3.Cross(Vector3.up, fw);
                // The random suffix in 0..99998 keeps each test gate's name apart from gates left
                // by earlier walks.
                gateA = SpawnTestGate(p.transform.position + fw * 9f, "t2226a" + UnityEngine.Random.Range(0, 99999).ToString());
                gateB = SpawnTestGate(p.transform.position + fw * 9f + side * 14f, "t2226b" + UnityEngine.Random.Range(0, 99999).ToString());
                ZDO zdoA = gateA.Zdo;
                ZDO zdoB = gateB.Zdo;
                string keyA = HallsGate.KeyOf(zdoA);
                string keyB = HallsGate.KeyOf(zdoB);
                yield return W(0.5f);

                // The first entry at A must answer "new" and send the player to that run's lobby
                // spawn.
                var (atA, howA) = HallMapRun.ServerEnter(zdoA, me, "Me", true, null);
                ZDO runA = HallMapRun.LiveOf(keyA);
                if (runA != null) { made.Add(runA); }
                Ac(howA == "new" && runA != null && atA == HallMapRun.LobbySpawn(runA), "t2226: gate A opens a lobby of its own: «" + howA + "»");
                // Every later check needs run A; stopping here still runs the finally block.
                if (runA == null) { yield break; }

                // Both ids go into the comma-separated party and status 3 is set, so at gate B the
                // answer must start with "leave:" plus this run name and a bar, with no run made
                // for B.
                runA.Set("hm.party", me.ToString() + "," + fellow.ToString());
                runA.Set("hm.status", 3);
                runA.Set("hm.run", "hm-t2226");
                var (atB, howB) = HallMapRun.ServerEnter(zdoB, me, "Me", true, null);
                Ac(atB == Vector3.zero && howB.StartsWith("leave:hm-t2226|") && HallMapRun.LiveOf(keyB) == null && HallMapRun.Unfinished(runA, me),
                    "t2226: a living member of an unfinished run of A at gate B is not taken into A's run - asked to leave it first: «" + howB + "»");
                var (atBack, howBack) = HallMapRun.ServerEnter(zdoA, me, "Me", true, null);
                Ac(howBack == "rejoin" && atBack == HallMapRun.LobbySpawn(runA), "t2226: gate A still leads back into the unfinished run: «" + howBack + "»");
                // Listing the player as dead while the fellow stays in the party gives the
                // "fellows" case: any gate, here B, leads to A's lobby.
                runA.Set("hm.dead", me.ToString());
                var (atFellows, howFellows) = HallMapRun.ServerEnter(zdoB, me, "Me", true, null);
                Ac(howFellows == "fellows" && atFellows == HallMapRun.LobbySpawn(runA),
                    "t2226: the fallen whose fellow fights on still waits in that run's lobby from any gate (owner 02.11): «" + howFellows + "»");

                // Status 4, closed, a party of only the fellow and no dead end the player's part
                // in run A, so only the grave below still ties the player to it.
                runA.Set("hm.status", 4);
                runA.Set("hm.closed", true);
                runA.Set("hm.party", fellow.ToString());
                runA.Set("hm.dead", "");
                GameObject gravePrefab = ZNetScene.instance.GetPrefab("Player_tombstone");
                Vector3 graveAt = HallMapRun.LobbySpawn(runA);
                grave = UnityEngine.Object.Instantiate(gravePrefab, graveAt, Quaternion.identity);
                grave.GetComponent<TombStone>().Setup(p.GetPlayerName(), me);
                Rigidbody body = grave.GetComponent<Rigidbody>();
                // A kinematic body keeps physics from moving the grave off graveAt, which the
                // later position checks compare against.
                if (body != null) { body.isKinematic = true; }
                grave.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 2);
                ZDO graveZdo = grave.GetComponent<ZNetView>().GetZDO();
                yield return W(0.5f);

                // The run that B opens is kept in made so it is removed with A's run.
                var (atNew, howNew) = HallMapRun.ServerEnter(zdoB, me, "Me", true, null);
                ZDO runB = HallMapRun.LiveOf(keyB);
                if (runB != null) { made.Add(runB); }
                // Gate B must open a new run rather than send the player to the grave behind A.
                Ac(howNew == "new" && atNew != graveAt, "t2226: a grave behind gate A does not pull its owner in through gate B: «" + howNew + "»");
                var (atGrave, howGrave) = HallMapRun.ServerEnter(zdoA, me, "Me", true, null);
                Ac(howGrave == "grave" && atGrave == graveAt, "t2226: gate A leads to the grave: «" + howGrave + "»");
                // Destroying A's gate object is what lets the next entry at B lead to the grave.
                ZNetScene.instance.Destroy(gateA.gameObject);
                gateA = null;
                yield return W(0.5f);

                var (atAny, howAny) = HallMapRun.ServerEnter(zdoB, me, "Me", true, null);
                Ac(howAny == "grave" && atAny == graveAt, "t2226: with the entrance of A gone, the grave comes up through any gate: «" + howAny + "»");
                // Each created run is taken into this client's ownership, removed from the live
                // set, then destroyed through its scene object or, without one, as a bare ZDO.
                foreach (ZDO zdo in made)
                {
                    if (!zdo.IsOwner()) { zdo.SetOwner(ZDOMan.GetSessionID()); }
                    HallMapRun.RemoveLive(zdo);
                    ZNetView view = ZNetScene.instance.FindInstance(zdo);
                    if (view != null) { ZNetScene.instance.Destroy(view.gameObject); }
                    else { ZDOMan.instance.DestroyZDO(zdo); }
                }
                made.Clear();
                // The grave is cleared the same way, only while its ZDO is still valid.
                if (graveZdo != null && graveZdo.IsValid())
                {
                    ZNetView view = ZNetScene.instance.FindInstance(graveZdo);
                    if (!graveZdo.IsOwner()) { graveZdo.SetOwner(ZDOMan.GetSessionID()); }
                    if (view != null) { ZNetScene.instance.Destroy(view.gameObject); }
                    else { ZDOMan.instance.DestroyZDO(graveZdo); }
                }
                grave = null;

                HallMap deep = HmDeepMap();
                // The deep map's id is kept in hmTestMaps.
                hmTestMaps.Add(deep.Id);
                var launched = HmLaunch(deep, me);
                Ac(launched.Item1, "the deep map launched: " + launched.Item2);
                run = null;
                // The callback sets run; a null run means no lobby was reached and the walk ends.
                yield return HmEnterLobby(p, deep, r => run = r);
                if (run == null)
                {
                    Ac(false, "no lobby");
                    yield break;
                }
                yield return Until(() => run.Plan != null, 60f);

                // The player is put 6 m back and 0.5 m up from the plan's entry, given in
                // run-local coordinates that World turns into world space.
                Move(Player.m_localPlayer, run.World(run.Plan.Entry.At + new Vector3(0f, 0.5f, -6f)));
                yield return Until(() => run.InGrid(Player.m_localPlayer.transform.position), 8f);

                // LoginLast is emptied first so the wait ends only on the answer from this Hold.
                HallMapRunDeath.LoginLast = "";
                HallMapRunDeath.Hold(Player.m_localPlayer);
                yield return Until(() => HallMapRunDeath.LoginLast.Length > 0, 15f);
                yield return W(1f);

                Vector3 pos = Player.m_localPlayer.transform.position;
                Ac(run.Status == 3 && run.InGrid(pos) && !run.InLobby(pos),
                    string.Format("t2213: a living member who logs in inside a running dungeon stays in it: «{0}», {1:0}", HallMapRunDeath.LoginLast, run.Local(pos)));
                // Status 4 and a fresh grid-seen time are written before the arena check that the
                // summary calls a won run.
                run.Z.Set("hm.status", 4);
                run.SetT("hm.gridseen", HallMapRun.Now);
                yield return W(0.5f);

                // The player stands SweepRadius along z from the arena point, then waits before
                // the next login hold.
                Move(Player.m_localPlayer, run.World(run.Plan.ArenaAt + new Vector3(0f, 0.5f, SweepRadius)));
                yield return W(4f);
                HallMapRunDeath.LoginLast = "";
                HallMapRunDeath.Hold(Player.m_localPlayer);
                yield return Until(() => HallMapRunDeath.LoginLast.Length > 0, 15f);
                yield return W(1f);

                // The run is refreshed from Mine when one is set.
                run = HallMapRun.Mine ?? run;
                // Finishing counts as true once the map's record is gone or the run is no longer
                // valid.
                Func<bool> finishing = () => HallMapDemo.FindRecord(deep.Id) == null || !run.Valid;
                pos = Player.m_localPlayer.transform.position;
                Ac(run.Valid && run.InGrid(pos) && run.Plan.InArena(run.Local(pos)),
                    string.Format("t2213: a member who did not fall and logs in in the arena of a won run stays there: «{0}», {1:0}", HallMapRunDeath.LoginLast, run.Local(pos)));
                yield return W(5f);

                run = HallMapRun.Mine ?? run;
                // Five seconds after the arena login, the won halls must still stand and the
                // player still be in the grid.
                Ac(!finishing() && run.InGrid(Player.m_localPlayer.transform.position),
                    string.Format("t2239: a member stands in the arena: the won halls stand, nobody is moved (finishing {0})", finishing()));
                // With NoServerFinish set, only this client, owning the run from the lobby with
                // nobody in the grid, could end the halls, and the check requires that it does
                // not.
                HallMapRun.NoServerFinish = true;
                Move(Player.m_localPlayer, run.LobbySpawnWorld);
                yield return W(3f);
                yield return Until(() => HallMapRun.Mine != null && HallMapRun.Mine.Valid && HallMapRun.Mine.nview.IsOwner(), 10f);
                yield return W(4f);

                run = HallMapRun.Mine ?? run;
                Ac(!finishing() && run.Valid && run.nview.IsOwner() && run.InLobby(Player.m_localPlayer.transform.position),
                    string.Format("t2239: the writer (this client, in the lobby, nobody in the grid) does not end the halls on its own view (finishing {0}, writer here {1})",
                        finishing(), run.Valid && run.nview.IsOwner()));
                // Clearing the flag hands the finish back to the server, which must end the halls
                // within 10 s.
                HallMapRun.NoServerFinish = false;
                yield return Until(() => finishing(), 10f);
                Ac(finishing(), "t2239: the server sees nobody inside: the door comes down");
            }
            finally
            {
                // The flag is cleared here too, so an early exit never leaves the server finish
                // switched off.
                HallMapRun.NoServerFinish = false;
                if (gateA != null) { ZNetScene.instance.Destroy(gateA.gameObject); }
                if (gateB != null) { ZNetScene.instance.Destroy(gateB.gameObject); }
                if (beside != null) { ZNetScene.instance.Destroy(beside.gameObject); }
                foreach (GameObject ward in wards)
                {
                    if (ward != null) { ZNetScene.instance.Destroy(ward); }
                }
                wards.Clear();
                Line("  halls gates: " + (acBad == 0 ? "OK" : acBad.ToString() + " problem(s)") + "; errors: " + ErrStop());
            }
        }
    }
}
