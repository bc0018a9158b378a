/*
 * Runs a fresh level-80 hall gate on the local player as a coroutine self-test and reports each
 * room as finished or failed. For every floor it stages each trial room alone with TestStage,
 * enters it, solves it and audits it: leftovers, chests, gates, breakables and racks. It then
 * stages a way-back room and walks the player back to the Keeper's hall, and stages a boss room
 * and audits its treasury. Results go through the local Room function, which feeds the ok/bad
 * counters and Ac. The finally block undoes the test setup however the run ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Plays a fresh run of a hall gate on the local player, floor by floor: every trial
        /// room, the way back to the Keeper's hall, and the boss with its treasury. Each room
        /// is checked and reported as finished or failed; the player is cleared afterwards.
        /// </summary>
        public static IEnumerator HallsAll(Player p)
        {
            // acBad is reset here because the finally block reports it as this run's problem
            // count, paired with ErrStart/ErrStop for the error tally.
            ErrStart();
            acBad = 0;
            int ok = 0;
            int bad = 0;
            // The player is cleared, made invulnerable and moved to the arena before any hall is
            // created.
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);

            HPurgeMine(p);
            HTests(true);
            try
            {
                // The gate is made at level 80, which the check below requires the run to report.
                HallsGate gate = HGate(p, 80);
                yield return W(1f);
                yield return HEnter(Player.m_localPlayer, gate, false);
                // Entering can leave a different local player object, so p is reread from
                // Player.m_localPlayer after each step that moves the player.
                p = Player.m_localPlayer;
                HallsRun run = HallsRun.Mine;
                if (run == null)
                {
                    Ac(false, "no run");
                    // Jumping to home still passes through the finally block, so cleanup and the
                    // summary line happen even on this early exit.
                    goto home;
                }
                Ac(run.Level == 80 && run.Status == 0,
                    string.Format("a fresh run of this gate: level {0} (gate 80), status {1}", run.Level, run.Status));
                if (run.Level != 80 || run.Status != 0)
                {
                    goto home;
                }
                long id = p.GetPlayerID();
                string name = p.GetPlayerName();
                // Clamped to at least one floor, so a Floors value of 0 or below still tests floor
                // 1.
                int floors = Mathf.Max(1, HallsRooms.Floors);
                Ac(HProps(run, PropKind.Portal).Any(prop => run.InLobby(prop.transform.position)), "the first hall has its exit portal");

                // Each floor runs every trial room, then the way-back room, then the boss and
                // treasury room, each staged on its own.
                for (int floor = 1; floor <= floors; floor++)
                {
                    foreach (Trial trial in HallsDefs.Trials)
                    {
                        string room = string.Format("floor{0}/{1}", floor, HallsDefs.TrialKey(trial));
                        HNoMenu(room);
                        yield return HRecover(run);
                        run.TestStage(HRoute(floor, new Trial[] { trial }), 0, id, name);
                        float t0 = Time.realtimeSinceStartup;
                        // BlackTime is zeroed so the reported black time covers only this room's
                        // move in.
                        HallsFade.BlackTime = 0f;
                        yield return HIntoRoom(run, 25f);
                        p = Player.m_localPlayer;
                        float moveIn = Time.realtimeSinceStartup - t0;
                        // A move over 1.75 s is only logged here, but it also sets quick to false
                        // below, which fails the room.
                        if (moveIn > 1.75f || p.IsTeleporting())
                        {
                            Line(string.Format("  ! {0}: the move into the room took {1:0.00} s (teleporting {2})", room, moveIn, p.IsTeleporting()));
                        }
                        // Phase 1 is what this check requires on entry; phase 2 is required after
                        // solving and phase 3 after the boss.
                        if (run.Phase != 1 || !run.InRoom(p.transform.position))
                        {
                            Room(room, false, "not in the room: " + run.Diagnose());
                            continue;
                        }
                        // Bodies, items and creatures already inside the room before solving are
                        // counted; any of them makes clean false and fails the room.
                        int bodies = UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).Count(body => run.InRoom(body.transform.position));
                        int items = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(item => run.InRoom(item.transform.position));
                        int mobs = run.Mobs(-1, -1).Count(mob => run.InRoom(mob.transform.position));
                        bool clean = bodies + items + mobs == 0;
                        if (!clean)
                        {
                            Line(string.Format("  ! {0}: left from the room before - {1} bodies, {2} items, {3} creatures", room, bodies, items, mobs));
                        }
                        // The way-back prop is looked for before solving, while the room is fresh.
                        bool wayBack = HProps(run, PropKind.Back).Any();
                        // hSeen is emptied so it only names what appeared during this room's
                        // solve, for the drop message.
                        hSeen.Clear();
                        yield return HSolve(p, run, 120f);
                        p = Player.m_localPlayer;
                        if (run.Phase != 2)
                        {
                            Room(room, false, "not finished in 120 s: " + run.Diagnose());
                            continue;
                        }
                        // The 2.5 s pause gives drops time to land before they are counted.
                        yield return W(2.5f);
                        int drops = HVanillaDrops(run);
                        if (drops > 0)
                        {
                            Room(room, false, string.Format("{0} vanilla drop(s) of {1} on the floor", drops, string.Join(",", hSeen)));
                            continue;
                        }

                        // The chest count comes from Z under R("ch", 0); the treasury below reads
                        // the same key with 99.
                        int chests = run.Z.GetInt(run.R("ch", 0), 0);
                        int opened = 0;
                        int refused = 0;
                        // Every chest is opened twice: the first must succeed and the second must
                        // be refused. first starts false and second true, so a reply that misses
                        // the 4 s wait counts as a failure on both.
                        for (int chest = 0; chest < chests; chest++)
                        {
                            bool first = false;
                            bool second = true;
                            bool firstDone = false;
                            bool secondDone = false;
                            run.Ask(HallsRun.Act.Open, 0, chest, (okay, msg) => { first = okay; firstDone = true; });
                            yield return Until(() => firstDone, 4f);
                            run.Ask(HallsRun.Act.Open, 0, chest, (okay, msg) => { second = okay; secondDone = true; });
                            yield return Until(() => secondDone, 4f);
                            if (first)
                            {
                                opened++;
                            }
                            if (!second)
                            {
                                refused++;
                            }
                        }

                        // The way on counts as open only when ExitOpen is set and door 1 is still
                        // listed.
                        bool wayOn = run.ExitOpen && run.Doors().Contains(1);
                        Layout layout = run.RoomLayout;
                        int gateCount = HallsSuite.Gates(layout).Count;
                        int gBits = run.Z.GetInt(run.R("gates", 0), 0);
                        // Counts set bits of the gate mask below gateCount; for example, mask
                        // 0b101 with 3 gates gives 2 open. Bits at gateCount or above are ignored.
                        int gatesOpen = Enumerable.Range(0, gateCount).Count(g => (gBits & (1 << g)) != 0);
                        string suite = HallsSuite.IsSuite(layout)
                            ? string.Format(", suite {0} chambers, gates opened {1}/{2}", HallsSuite.Chambers(layout).Count, gatesOpen, gateCount)
                            : "";
                        // Rooms that are not suites pass this check without any gates.
                        bool suiteOk = !HallsSuite.IsSuite(layout) || gatesOpen == gateCount;
                        bool quick = moveIn <= 1.75f;
                        int breakables = run.Z.GetInt(run.R("brk", 0), 0);
                        int breakablesBase = Mathf.RoundToInt(Tunables.Of("halls.breakables-base"));
                        int racksBase = Mathf.RoundToInt(Tunables.Of("halls.racks-base"));
                        List<(string, int)> racks = HallsLoot.Racks(run.Z.GetString(run.R("rk", 0), ""));
                        bool takenOnce = true;
                        string rack = "";
                        // Rack 0 is taken from twice, with fixed 0.4 s waits: the first must
                        // succeed and the second fail. With no racks, takenOnce stays true, but
                        // stocked still needs at least racksBase racks.
                        if (racks.Count > 0)
                        {
                            bool first = false;
                            bool second = true;
                            run.Ask(HallsRun.Act.Take, 0, 0, (okay, msg) => first = okay);
                            yield return W(0.4f);
                            run.Ask(HallsRun.Act.Take, 0, 0, (okay, msg) => second = okay);
                            yield return W(0.4f);
                            takenOnce = first && !second;
                            rack = racks[0].Item1 + " x" + racks[0].Item2;
                        }
                        // Breakables and racks are compared against the rounded tunable bases.
                        bool stocked = breakables >= breakablesBase && racks.Count >= racksBase && takenOnce;
                        // The room passes only if all eight checks hold. The suite text loses its
                        // leading ", " and is followed by "; " only when present.
                        Room(room,
                            wayBack && opened == chests && refused == chests && wayOn && quick && stocked && suiteOk && clean,
                            suite.TrimStart(',', ' ') + (suite.Length > 0 ? "; " : "") +
                            string.Format("{0} chest(s) opened once {1}/{2}, refused again {3}/{4}, breakables {5} (base {6}), racks {7} (base {8}, {9}, once {10}), way on {11}, way back {12}, move in {13:0.00} s, black {14:0.0} s",
                                chests, opened, chests, refused, chests, breakables, breakablesBase, racks.Count, racksBase, rack, takenOnce, wayOn, wayBack, moveIn, HallsFade.BlackTime));
                    }

                    string wayBackRoom = string.Format("floor{0}/way-back", floor);
                    HNoMenu(wayBackRoom);
                    yield return HRecover(run);
                    // The way-back test stages a route of Watch then Seals on the same floor.
                    run.TestStage(HRoute(floor, new Trial[] { Trial.Watch, Trial.Seals }), 0, id, name);
                    yield return HIntoRoom(run, 25f);
                    p = Player.m_localPlayer;
                    // Waits up to 6 s for any Back prop, then takes the first one inside the room.
                    yield return Until(() => HProps(run, PropKind.Back).Count > 0, 6f);
                    HallsProp back = HProps(run, PropKind.Back).FirstOrDefault(prop => run.InRoom(prop.transform.position));
                    string hover = back != null ? back.GetHoverText() : "";
                    bool found = back != null;
                    // After a 3 s pause, the frame check runs only when a prop was found and fills
                    // frame with its detail.
                    yield return W(3f);
                    string frame = "";
                    bool inFrame = back != null && HWayBackInFrame(run, back, out frame);
                    if (back != null && !inFrame)
                    {
                        Line("  ! " + wayBackRoom + ": the way back is not in its @entry aperture: " + frame);
                    }
                    if (back != null)
                    {
                        // Interacting sends the player back; the wait below allows up to 25 s to
                        // reach the lobby.
                        back.Interact(p, false, false);
                    }
                    yield return Until(() => Player.m_localPlayer != null && run.InLobby(Player.m_localPlayer.transform.position), 25f);
                    List<int> doors = run.Doors();
                    bool portal = HProps(run, PropKind.Portal).Any(prop => run.InLobby(prop.transform.position));
                    // Door 0 must be gone from the door list, which is how the abandoned room's
                    // door counts as closed.
                    bool closed = !doors.Contains(0);
                    // While doors remain, the status must be 1; with none left it must be 4.
                    bool statusOk = doors.Count > 0 ? run.Status == 1 : run.Status == 4;
                    // The hover text must contain the string L.Id returns for this key and
                    // fallback.
                    bool warned = hover.Contains(L.Id("enc.halls.back-warn", "You cannot come back into this room"));
                    bool inLobby = Player.m_localPlayer != null && run.InLobby(Player.m_localPlayer.transform.position);
                    Room(wayBackRoom, found && inFrame && warned && inLobby && closed && statusOk && portal,
                        string.Format("way back found {0}, in its frame {1}, warning {2}, back in the Keeper's hall {3}, abandoned door closed {4}, status ok {5} (doors left {6}, node {7}, status {8}), its portal {9}",
                            found, inFrame, warned, inLobby, closed, statusOk, string.Join(",", doors), run.Node, run.Status, portal));

                    string bossRoom = string.Format("floor{0}/boss+treasury", floor);
                    HNoMenu(bossRoom);
                    yield return HRecover(run);
                    run.TestStage(HRoute(floor, new Trial[] { Trial.Boss }), 0, id, name);
                    yield return HIntoRoom(run, 25f);
                    p = Player.m_localPlayer;
                    hSeen.Clear();
                    yield return HSolve(p, run, 120f);
                    p = Player.m_localPlayer;
                    // Prefers the first seen name starting with PoV_HallsBoss and otherwise takes
                    // whatever was seen first; with nothing seen it is null.
                    string boss = hSeen.FirstOrDefault(n => n.StartsWith("PoV_HallsBoss")) ?? hSeen.FirstOrDefault();
                    yield return W(2.5f);
                    int bossDrops = HVanillaDrops(run);
                    // Drops are checked before the phase, so a room that drops vanilla loot is
                    // reported for that even if the boss did not fall.
                    if (bossDrops > 0)
                    {
                        Room(bossRoom, false, string.Format("{0} vanilla drop(s) of {1}", bossDrops, string.Join(",", hSeen)));
                        // continue moves on to the next floor and skips the treasury checks.
                        continue;
                    }
                    if (run.Phase != 3)
                    {
                        Room(bossRoom, false, "the guardian did not fall in 120 s: " + run.Diagnose());
                        continue;
                    }
                    int treasury = run.Z.GetInt(run.R("ch", 99), 0);
                    int openedOnce = 0;
                    int refusedAgain = 0;
                    yield return W(1f);
                    // Each treasury chest is opened twice with fixed waits, counting one success
                    // and one refusal per chest.
                    for (int chest = 0; chest < treasury; chest++)
                    {
                        bool first = false;
                        bool second = true;
                        run.Ask(HallsRun.Act.Open, 99, chest, (okay, msg) => first = okay);
                        yield return W(0.4f);
                        run.Ask(HallsRun.Act.Open, 99, chest, (okay, msg) => second = okay);
                        yield return W(0.4f);
                        if (first)
                        {
                            openedOnce++;
                        }
                        if (!second)
                        {
                            refusedAgain++;
                        }
                    }
                    bool treasuryPortal = HProps(run, PropKind.Portal).Any(prop => run.InRoom(prop.transform.position));
                    // Only floor 1 takes a screenshot: the player stands 4 units in front of the
                    // portal and 0.4 up, looking 1.5 above it.
                    if (floor == 1)
                    {
                        HallsProp shown = HProps(run, PropKind.Portal).FirstOrDefault(prop => run.InRoom(prop.transform.position));
                        if (shown != null)
                        {
                            Move(p, shown.transform.position + shown.transform.forward * 4f + Vector3.up * 0.4f);
                            HLook(p, shown.transform.position + Vector3.up * 1.5f);
                            yield return W(0.8f);
                            yield return Shot("hallsall-treasury-portal", 0.3f);
                        }
                    }
                    // Passes only with at least one chest, every chest opened once and refused
                    // again, a portal in the room, and a boss named exactly PoV_HallsBoss plus the
                    // floor number. BiomeKey is indexed with the floor clamped to 1–7, so floor 9
                    // shows entry 7.
                    Room(bossRoom,
                        treasury > 0 && openedOnce == treasury && refusedAgain == treasury && treasuryPortal && (boss ?? "") == "PoV_HallsBoss" + floor,
                        string.Format("boss {0} (want PoV_HallsBoss{1}, the {2} boss), treasury chests {3}/{4} once, portal {5}",
                            boss ?? "none seen", floor, HallsRooms.BiomeKey[Mathf.Clamp(floor, 1, 7)], openedOnce, treasury, treasuryPortal));
                }
                // The counts come only from Room calls, so Ac checks made outside Room show in
                // acBad but not here.
                Line(string.Format("  hallsall rooms: {0} finished, {1} failed", ok, bad));
            }
            finally
            {
                // The finally block restores the time scale and the test mode on every exit,
                // including the early jumps out, and clears whichever object is the local
                // player at that point.
                Time.timeScale = 1f;
                HTests(false);
                HCleanup();
                // There may be no local player at this point, so the clear is skipped then.
                if (Player.m_localPlayer != null)
                {
                    Clear(Player.m_localPlayer);
                }
                // ErrStop closes the error window opened by ErrStart at the start.
                Line("  hallsall: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }

            // Reached after the finally block on both the normal path and the goto jumps; the
            // player is sent back to the arena only when standing above height 3000.
            home:
            Player last = Player.m_localPlayer;
            if (last != null && last.transform.position.y > 3000f)
            {
                yield return ToArena(last);
            }

            // Room captures ok and bad, so each call adds to exactly one of them and passes its
            // verdict and reason to Ac.
            void Room(string what, bool good, string why)
            {
                if (good)
                {
                    ok++;
                }
                else
                {
                    bad++;
                }
                Ac(good, what + ": " + why);
            }
        }
    }
}
