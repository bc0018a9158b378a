/*
 * A coroutine self-test that runs against the live world, one stage after another. It wakes a
 * burial ship and checks the server's claim and the first wave, then checks that Encounter.Ground
 * keeps its spots off a real crypt's exterior. It places a halls gate beside the arena and checks
 * which way the gate faces, then checks that Unstick frees a player boxed into solid rock. Last,
 * it launches a demo hall map and follows a summoned follower through the shut great door and a
 * sealed room. acBad is zeroed at the start and read in the finally block to report the problem
 * count, and god mode is held on until that same block.
 */
using System;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static System.Collections.IEnumerator World1110Step(Player p)
        {
            // Starts collecting errors, which ErrStop hands back for the closing report line.
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);

            Vector3 arena = p.transform.position;
            Vector3 awayDir = Fw(p);
            // The ship's spot is 14 m out from the arena along Fw; if no solid height is found,
            // the spot keeps the arena's own height.
            Vector3 at = arena + awayDir * 14f;
            float gy;
            if (ZoneSystem.instance.GetSolidHeight(at, out gy, 1000))
            {
                at.y = gy;
            }

            Vector3 atish = at;
            float heading = 180f;
            // Adding 180 to the yaw of awayDir turns the ship around, so it faces back toward the
            // player.
            BurialShip ship = BurialShip.SpawnAt(atish, heading + Quaternion.LookRotation(awayDir).eulerAngles.y, BurialShip.Cargo.Warrior, BurialShip.Hazard.None, 3);
            Ac(ship != null, "t2202: a ship placed");
            if (ship != null)
            {
                yield return W(1f);
                ZDO live = ship.GetComponent<ZNetView>().GetZDO();
                // The record's revision is read before and after Interact, so the difference
                // counts the writes made during the wake-up call alone.
                uint r0 = live.DataRevision;
                ship.Interact(p, false, false);
                uint passed = live.DataRevision - r0;
                Ac(ship.StateNow == 1 && live.GetOwner() == ZDOMan.GetSessionID(), string.Format("t2202: woken by the server's claim, owner the waker (state {0})", ship.StateNow));
                // Exactly 2 is the expected count: the server's own state and "by" writes, with
                // nothing extra from the claim's callback.
                Ac(passed == 2, string.Format("t2202: the claim's callback wrote nothing (record's revision +{0}, 2 are the server's own state and by; more would outrank the server's update on a remote client)", passed));
                // Waits up to 10 s for any living ship mob to appear before the guardians are
                // counted.
                yield return Until(delegate
                {
                    return Character.GetAllCharacters().Any((Character c) => c != null && !c.IsDead() && BurialShip.IsMob(c));
                }, 10f);
                int guards = Character.GetAllCharacters().Count((Character c) => c != null && !c.IsDead() && BurialShip.IsMob(c));
                Ac(guards > 0 && ship.Wave == 1, string.Format("t2202: the first wave stands: {0} guardians, wave {1}", guards, ship.Wave));
                // ToList takes a snapshot first, so destroying mobs does not disturb the list
                // being walked.
                foreach (Character g in Character.GetAllCharacters().ToList())
                {
                    if (g != null && BurialShip.IsMob(g))
                    {
                        ZNetScene.instance.Destroy(g.gameObject);
                    }
                }

                ZNetScene.instance.Destroy(ship.gameObject);
                yield return W(0.5f);
            }

            // A real crypt for the sweep below to work against.
            ZoneSystem.LocationInstance crypt = ZoneSystem.instance.m_locationInstances.Values
                .Where(li => li.m_location != null && li.m_location.m_exteriorRadius >= 11f
                             && li.m_location.m_prefabName.StartsWith("Crypt"))
                .OrderBy(li => Vector3.Distance(li.m_position, arena)).FirstOrDefault();
            // LocationInstance is a struct, so FirstOrDefault on no match gives a default whose
            // m_location is null; that is why the check tests m_location and not crypt itself.
            Ac(crypt.m_location != null, "t2189: a real crypt found in the world's plan" + (crypt.m_location != null ? string.Format(" ({0}, exterior {1:0})", crypt.m_location.m_prefabName, crypt.m_location.m_exteriorRadius) : ""));
            if (crypt.m_location != null)
            {
                Ac(Encounter.NearLocation(crypt.m_position, 5f), "t2189: the crypt's origin counts as taken");

                // The fixed seed 7 makes the 60 tries repeat the same spots on every run.
                System.Random rng0 = new System.Random(7);
                int kept = 0, bad = 0;
                // nearest starts at 1e9, so the first kept spot replaces it; if no spot is kept,
                // the message shows that starting value.
                float bound = crypt.m_location.m_exteriorRadius, nearest = 1e9f;
                int tries = 60;
                for (int i = 0; i < tries; i++)
                {
                    Vector3? g = Encounter.Ground(crypt.m_position, 45f, 5f, 16, rng0, 1.6f, 14f);
                    if (!g.HasValue)
                    {
                        continue;
                    }

                    ++kept;
                    float d0 = HallsRooms.Flat(g.Value, crypt.m_position);
                    nearest = Mathf.Min(nearest, d0);
                    // A spot fails when it lies within the exterior radius plus 14 m of the
                    // crypt's origin; for example, an exterior of 12 m gives a bound of 26 m.
                    if (d0 < bound + 14f)
                    {
                        ++bad;
                    }
                }

                Ac(bad == 0, string.Format("t2189: Ground kept every spot clear of the crypt's exterior: {0} found, {1} inside {2:0} m, the nearest at {3:0.0}", kept, bad, bound + 14f, nearest));
            }

            Vector3 center = arena;
            bool found = false;
            Vector2s zone = default(Vector2s);
            // Tries points 90 m out in the four flat directions and keeps the first one where
            // PlaceBeside succeeds; zone keeps that point's zone for the world key set below.
            foreach (Vector3 dir in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
            {
                Vector3 w = arena + dir * 90f;
                zone = ZoneSystem.GetZone(w);
                if (HallsGate.PlaceBeside(zone, w, Heightmap.FindBiome(w)))
                {
                    found = true;
                    center = w;
                    break;
                }
            }

            Ac(found, "t2189: an entrance found ground beside the place");
            if (found)
            {
                yield return W(1f);
                HallsGate best = null;
                float bd = 1e9f;
                // Takes the gate nearest the chosen point, which must stand between 14 m and 110 m
                // away: beside the place, not on it.
                foreach (HallsGate g in UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None))
                {
                    float d = Vector3.Distance(g.transform.position, center);
                    if (d < bd)
                    {
                        bd = d;
                        best = g;
                    }
                }

                Ac(best != null && bd >= 14f && bd <= 110f, string.Format("t2189: the gate stands beside, not on: {0:0.0} m", bd));
                if (best != null)
                {
                    Vector3 outward = best.transform.position - center;
                    outward.y = 0f;
                    // Compares the gate's back direction with the unit direction from the place to
                    // the gate; a door whose way out points straight away from the place gives 1,
                    // and one pointing straight back gives -1.
                    float lum = Vector3.Dot(best.transform.rotation * Vector3.back, outward.normalized);
                    Ac(lum > LumShare, string.Format("t2189: the way out of the door leads away from the place (dot {0:0.00})", lum));

                    ZNetScene.instance.Destroy(best.gameObject);
                }

                WorldKeys.Set(HallsGate.TestKey(zone) + " ");
            }

            // Puts the player one metre above the arena and waits a second to settle, so the
            // landing read next is open ground.
            Move(p, arena + Vector3.up);
            yield return W(1f);
            Vector3 free = p.transform.position;
            // On a landing with nothing in the way, Unstick must report that it moved nothing.
            Ac(!HallsGate.Unstick(p, free), "t2189: an open landing is left alone");

            // A 4 m solid cube centred one metre above the landing buries the player's position;
            // SyncTransforms lets physics queries see the cube before the next physics step.
            GameObject box = new GameObject("PT_TestBlock");
            box.transform.position = free + Vector3.up * 1f;
            box.layer = LayerMask.NameToLayer("static_solid");
            box.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 4f);
            Physics.SyncTransforms();
            yield return W(0.2f);
            Ac(!Encounter.Standable(p.transform.position), "t2189: a body in a rock is not a landing");
            bool moved = HallsGate.Unstick(p, free);
            Vector3 q = p.transform.position;
            // Unstick must report a move, and the new spot must be standable and within 16 m,
            // measured flat, of the old landing.
            Ac(moved && Encounter.Standable(q) && HallsRooms.Flat(q, free) <= 16f, string.Format("t2189: moved to free ground {0:0.0} m away", HallsRooms.Flat(q, free)));
            UnityEngine.Object.Destroy(box);
            yield return W(0.3f);


            // ---------------------------------------------------------------- maps ---

            HallMap twomu = HallMapDemo.Make(Theme.Ash, 0, 0, null);
            // Tracked before a check can fail, so a failure still cleans up.
            hmTestMaps.Add(twomu.Id);

            // Declared outside the try, so the finally block can destroy the summoned follower
            // whichever way the block is left.
            GameObject skel = null;
            try
            {
                var launched = HmLaunch(twomu, p.GetPlayerID());
                Ac(launched.Item1, "t2198: demo launched: " + launched.Item2);

                HallMapRun run = null;
                // The callback hands back the run; run stays null when the lobby was not entered,
                // and the stage stops there.
                yield return HmEnterLobby(p, twomu, r => run = r);
                if (run == null)
                {
                    Ac(false, "t2198: in the lobby");
                    yield break;
                }

                // Waits up to 90 s for the great door to reach state 2 before walking in.
                yield return Until(() => run.Door == 2, 90f);

                // Into the entry cell by walking it, not by a teleport.
                bool walked = false;
                string how = "";
                // The walk target is 6 m back along local z from the entry cell's point, turned
                // into world space by run.World.
                yield return HmWalk(run, run.World(run.Plan.Entry.At + new Vector3(0f, 0f, -6f)),
                    SweepRadius, (ok, s) =>
                    {
                        walked = ok;
                        how = s;
                    });
                // The walk must succeed, and the run must then be in status 3.
                Ac(walked && run.Status == 3,
                    string.Format("t2198: into the entry cell: {0}; run {1}", how, run.Status));

                GameObject monsterObj = ZNetScene.instance.GetPrefab("Skeleton_Friendly");
                Ac(monsterObj != null, "t2198: the game's summon prefab");
                if (monsterObj != null)
                {
                    // The follower spawns 18 m back along local z from the lobby point and 0.6 m
                    // up, then is told to follow the player.
                    skel = UnityEngine.Object.Instantiate(
                        monsterObj,
                        run.World(HallMapPlan.Lobby + new Vector3(0f, 0.6f, -18f)),
                        Quaternion.identity);
                    MonsterAI ai = skel.GetComponent<MonsterAI>();
                    ai.SetFollowTarget(p.gameObject);
                    Character body = skel.GetComponent<Character>();
                    yield return W(0.5f);

                    Line(string.Format("  t2198: follower placed, in the lobby {0}, door {1}",
                        run.InLobby(body.transform.position), run.Door));

                    // Waits up to 20 s for the great door to come down, door state 0, behind the
                    // party.
                    yield return Until(() => run.Door == 0, 20f);
                    Ac(run.Door == 0, "t2198: the great door came down behind the party");

                    yield return W(1.5f);
                    float d0 = Vector3.Distance(body.transform.position, p.transform.position);
                    // After the door shuts, the follower must be inside the grid and within 6 m of
                    // the player.
                    Ac(run.InGrid(body.transform.position) && d0 < 6f,
                        string.Format("t2198: the follower came through the shut great door to its leader ({0:0.0} m)", d0));

                    PlacedCell fight = run.Plan.Cells.First(c => c.Fight);
                    Vector3 beyond = fight.At + new Vector3(16f, 0.5f, 0f);
                    // The AI is turned off so the follower cannot walk in by itself; it is set 16
                    // m along local x from the fight cell's point, outside the room.
                    ai.enabled = false;
                    Move(body.gameObject.GetComponent<Character>(), run.World(beyond));
                    Physics.SyncTransforms();
                    yield return W(0.2f);
                    Move(p, run.World(fight.At + Vector3.up * 0.5f));
                    // Moving the player onto the fight cell should seal it (cell state 1) within 8
                    // s; after that the follower should have been brought inside the hall beside
                    // the player.
                    yield return Until(() => run.CellState(fight.Index) == 1, 8f);
                    Ac(run.CellState(fight.Index) == 1, "t2198: the room sealed");
                    yield return W(1.5f);
                    Vector3 local = run.Local(body.transform.position) - fight.At;
                    Ac(HallMapRun.InHall(run.Local(body.transform.position), fight)
                        && Vector3.Distance(body.transform.position, p.transform.position) < 6f,
                        string.Format("t2198: the follower behind the seal was put beside its leader (local {0:0.0}, {1:0.0} m)",
                            local, Vector3.Distance(body.transform.position, p.transform.position)));
                }
            }
            finally
            {
                // Runs on the early yield break as well, so the follower, the test maps and god
                // mode are cleaned up and the summary line still prints.
                if (skel != null) ZNetScene.instance.Destroy(skel);
                HmCleanup();
                p.SetGodMode(false);
                Line("  world1110: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }

        /// <summary>Puts the character at the spot, its rigidbody too, and stops
        /// the rigidbody's motion.</summary>
        private static void Move(Character c, Vector3 at)
        {
            // Both the transform and the rigidbody get the new spot, and the rigidbody's velocity
            // is cleared so it carries no old motion into the next physics step.
            c.transform.position = at;
            Rigidbody body = c.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = at;
                body.linearVelocity = Vector3.zero;
            }
        }
    }
}
