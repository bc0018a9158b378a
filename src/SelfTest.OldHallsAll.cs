/*
 * A coroutine that runs one dungeon self-test. It makes a level-80 gate, enters a fresh run, and
 * then, for each floor, stages every trial in HallsDefs.Trials, then the way-back room, then the
 * boss room. Each room is judged by one Room call that raises ok or bad. Ac checks, the hSeen name
 * list and HallsFade.BlackTime are shared with the helper routines. ErrStart must come before the
 * work and ErrStop is read in the finally block, while HTests(true) is undone there too, so every
 * exit path leaves test mode. After the summary, a player left above y 3000 is sent back to the
 * arena.
 */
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

        private static IEnumerator HallsAllStep(Player p)
        {
            ErrStart();
            // The finally summary reports acBad, so zeroing it here limits that count to problems
            // raised during this step.
            acBad = 0;
            int ok = 0, bad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HPurgeMine(p);
            HTests(true);
            // A yield break inside this try still runs the finally block, so the time scale, test
            // mode and cleanup are restored even when the run is rejected early.
            try
            {
                HallsGate gate = HGate(p, 80);
                yield return W(1f);
                yield return HEnter(Player.m_localPlayer, gate, false);
                // The local player is read again after every transport, because later checks use
                // p's position and call methods on p.
                p = Player.m_localPlayer;
                HallsRun run = HallsRun.Mine;
                if (run == null) { Ac(false, "no run"); yield break; }
                Ac(run.Level == 80 && run.Status == 0,
                    string.Format("a fresh run of this gate: level {0} (gate 80), status {1}", run.Level, run.Status));
                // Only a fresh run at the requested level is worth testing, so any other level or
                // status ends the step; the Ac failure above has already been counted.
                if (run.Level != 80 || run.Status != 0) { yield break; }
                long playerId = p.GetPlayerID();
                string playerName = p.GetPlayerName();
                // At least one floor is walked, even when HallsRooms.Floors is zero or negative.
                int floors = Mathf.Max(1, HallsRooms.Floors);
                Ac(HProps(run, PropKind.Portal).Any(prop => prop.Info() is HallsRun ri && ri.Trial == HallsRun.Trial_None),
                    "the first hall has its exit portal");
                for (int chain = 1; chain <= floors; chain++)
                {
                    Trial[] route = HallsDefs.Trials;
                    foreach (Trial want in route)
                    {
                        string where = string.Format("floor{0}/{1}", chain, HallsDefs.TrialKey(want));
                        HNoMenu(where);
                        yield return HRecover(run);
                        // TestStage places the run directly in the room that HRoute picks for this
                        // floor and trial, so the trials don't have to be cleared in play order.
                        run.TestStage(HRoute(chain, want), 0, playerId, playerName);
                        float elapsed = Time.realtimeSinceStartup;
                        // BlackTime is zeroed so the value in this room's report covers only this
                        // move.
                        HallsFade.BlackTime = 0f;
                        yield return HIntoRoom(run, 25f);
                        p = Player.m_localPlayer;
                        float move = Time.realtimeSinceStartup - elapsed;
                        // The move time is measured in real seconds, so time scale has no effect
                        // on it. For example, 2.10 s logs this warning and later fails quick,
                        // which uses the same 1.75 s limit.
                        if (move > 1.75f || p.IsTeleporting()) { Line(string.Format("  ! {0}: the move into the room took {1:0.00} s (teleporting {2})", where, move, p.IsTeleporting())); }
                        // A room the player did not reach counts as failed, and continue goes on
                        // to the next trial on the same floor.
                        if (run.Phase != 1 || !run.InRoom(p.transform.position))
                        {
                            Room(where, false, "not in the room: " + run.Diagnose(), ref ok, ref bad);
                            continue;
                        }
                        // Freshness counts Halls bodies, PoV_Halls item drops and HallsCreature
                        // mobs within HallsRooms.Width of the room centre. Any nonzero total is
                        // logged here and later fails the room through fresh.
                        int before = UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).Count(body => body.name.StartsWith("Halls") && Vector3.Distance(body.transform.position, run.RoomMid) <= HallsRooms.Width);
                        int items = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(drop => drop.name.StartsWith("PoV_Halls") && Vector3.Distance(drop.transform.position, run.RoomMid) <= HallsRooms.Width);
                        int mobs = run.Mobs().Count(mob => mob.GetComponent<HallsCreature>() != null && Vector3.Distance(mob.transform.position, run.RoomMid) <= HallsRooms.Width);
                        bool fresh = before + items + mobs == 0;
                        if (!fresh) { Line(string.Format("  ! {0}: left from the room before - {1} bodies, {2} items, {3} creatures", where, before, items, mobs)); }
                        // The way-back prop is looked for before solving, while the room is still
                        // in its entry state.
                        bool wayBack = HProps(run, PropKind.Back).Any();
                        // hSeen is emptied so the names joined into the failure messages below
                        // come only from this room's solve.
                        hSeen.Clear();
                        yield return HSolve(p, run, 120f);
                        p = Player.m_localPlayer;
                        if (run.Phase != 2) { Room(where, false, "not finished in 120 s: " + run.Diagnose(), ref ok, ref bad); continue; }
                        // The 2.5 s pause happens before drops are counted on the floor.
                        yield return W(2.5f);
                        int spilled = HVanillaDrops(run);
                        if (spilled > 0) { Room(where, false, string.Format("{0} vanilla drop(s) of {1} on the floor", spilled, string.Join(",", hSeen)), ref ok, ref bad); continue; }

                        // The chest count is read from the run's Z under R("ch", 0). A missing key
                        // gives 0, and then the chest loop is skipped.
                        int chests = run.Z.GetInt(run.R("ch", 0), 0);
                        int heldOpen = 0, heldShort = 0;
                        for (int i = 0; i < chests; i++)
                        {
                            // Each chest is asked to open twice: the first ask must succeed and
                            // the second must be refused. again starts true, so a reply that never
                            // comes within 4 s counts as not refused.
                            bool opened = false, again = true, firstDone = false, secondDone = false;
                            run.Ask(HallsRun.Act.Open, 0, i, delegate (bool success, string msg)
                            {
                                opened = success;
                                firstDone = true;
                            });
                            yield return Until(() => firstDone, 4f);
                            run.Ask(HallsRun.Act.Open, 0, i, delegate (bool success, string msg)
                            {
                                again = success;
                                secondDone = true;
                            });
                            yield return Until(() => secondDone, 4f);
                            // With 3 chests that each open once and refuse a second time, heldOpen
                            // and heldShort are both 3. Any first reply that is missing or failed
                            // leaves opened false and the room fails.
                            if (opened) { heldOpen++; }
                            if (!again) { heldShort++; }
                        }
                        // Going on needs an open exit and door 1 in the run's door list.
                        bool wayOn = run.ExitOpen && run.Doors().Contains(1);
                        Layout layout = run.RoomLayout;
                        int gRequire = HallsSuite.Gates(layout).Count;
                        int gBits = run.Z.GetInt(run.R("gates", 0), 0);
                        // gBits is a bit mask, and only bits 0 to gRequire-1 are counted. With
                        // gRequire 3 and gBits 0b101, gOpened is 2, so a suite room fails clean.
                        int gOpened = Enumerable.Count(Enumerable.Range(0, gRequire), g => (gBits & (1 << g)) != 0);
                        string sweep = HallsSuite.IsSuite(layout) ? string.Format(", suite {0} chambers, gates opened {1}/{2}", HallsSuite.Chambers(layout).Count, gOpened, gRequire) : "";
                        // Rooms that are not suites always pass this check.
                        bool clean = !HallsSuite.IsSuite(layout) || gOpened == gRequire;
                        bool quick = move <= 1.75f;
                        int breakables = run.Z.GetInt(run.R("brk", 0), 0);
                        int breakablesBase = Mathf.RoundToInt(Tunables.Of("halls.breakables-base"));
                        int racksBase = Mathf.RoundToInt(Tunables.Of("halls.racks-base"));
                        List<(string, int)> loot = HallsLoot.Racks(run.Z.GetString(run.R("rk", 0), ""));
                        bool tookOnce = true;
                        string got = "";
                        // The rack test takes from rack 0 twice, and only the first take may
                        // succeed. Fixed 0.4 s waits are used instead of Until, so a slower reply
                        // leaves took false and fails tookOnce. With no racks, tookOnce stays
                        // true.
                        if (loot.Count > 0)
                        {
                            bool took = false, tookAgain = true;
                            run.Ask(HallsRun.Act.Take, 0, 0, delegate (bool success, string msg) { took = success; });
                            yield return W(0.4f);
                            run.Ask(HallsRun.Act.Take, 0, 0, delegate (bool success, string msg) { tookAgain = success; });
                            yield return W(0.4f);
                            tookOnce = took && !tookAgain;
                            got = loot[0].Item1 + " x" + loot[0].Item2;
                        }
                        // Breakables must reach their base count and racks must reach theirs. For
                        // example, 4 breakables against a base of 5 fails looted.
                        bool looted = (breakables >= breakablesBase && !(loot.Count < racksBase)) & tookOnce;
                        // Every flag must hold for the room to count as finished. The details
                        // string begins with the suite part, minus its leading comma, when there
                        // is one.
                        Room(where, (wayBack && heldOpen == chests && heldShort == chests) & wayOn & quick & looted & clean & fresh,
                            sweep.TrimStart(',', ' ') + ((sweep.Length > 0) ? "; " : "") + string.Format("{0} chest(s) opened once {1}/{2}, refused again {3}/{4}, breakables {5} (base {6}), racks {7} (base {8}, {9}, once {10}), way on {11}, way back {12}, move in {13:0.00} s, black {14:0.0} s", chests, heldOpen, chests, heldShort, chests, breakables, breakablesBase, loot.Count, racksBase, got, tookOnce, wayOn, wayBack, move, HallsFade.BlackTime), ref ok, ref bad);
                    }

                    string via = string.Format("floor{0}/way-back", chain);
                    HNoMenu(via);
                    yield return HRecover(run);
                    // The way-back room is staged through HRoute with Watch and Seals for this
                    // floor.
                    run.TestStage(HRoute(chain, Trial.Watch, Trial.Seals), 0, playerId, playerName);
                    yield return HIntoRoom(run, 25f);
                    p = Player.m_localPlayer;
                    // Waits up to 6 s for the player to be within 7 m of the room centre before
                    // looking for the way back.
                    yield return Until(() => Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, run.RoomMid) <= 7f, 6f);
                    // Back props whose Info is a string ending in ":Trial" are skipped, and the
                    // first of the rest is used.
                    HallsProp wayBack2 = HProps(run, PropKind.Back).FirstOrDefault(prop => !(prop.Info() is string text && text.EndsWith(":Trial")));
                    string hoverTo = (wayBack2 != null) ? wayBack2.GetHoverText() : "";
                    bool found = wayBack2 != null;
                    yield return W(3f);
                    string framed = "";
                    bool inFrame = wayBack2 != null && HWayBackInFrame(run, wayBack2, out framed);
                    if (wayBack2 != null && !inFrame) { Line("  ! " + via + ": the way back is not in its @entry aperture: " + framed); }
                    if (wayBack2 != null) { wayBack2.Interact(p, false, false); }
                    // Waits up to 25 s for phase 2, for the player to be gone, or for the player
                    // to be at least 16 m from the room centre with no HallsWalk component.
                    yield return Until(() => run.Phase == 2 || Player.m_localPlayer == null || (Vector3.Distance(Player.m_localPlayer.transform.position, run.RoomMid) >= 16f && Player.m_localPlayer.GetComponent<HallsWalk>() == null), 25f);
                    List<int> doors = run.Doors();
                    bool backPortal = HProps(run, PropKind.Portal).Any(prop => prop.Info() is HallsRun ri && ri.Trial == HallsRun.Trial_None);
                    bool closed = !doors.Contains(0);
                    // With doors left the run should report status 1, and with none it should
                    // report status 4.
                    bool status = ((doors.Count > 0) ? (run.Status == 1) : (run.Status == 4));
                    bool warned = hoverTo.Contains(L.Id("enc.halls.back-warn", "You cannot come back into this room"));
                    bool home = Player.m_localPlayer != null && run.InLobby(Player.m_localPlayer.transform.position);
                    Room(via, found & inFrame & warned & home & closed & status & backPortal, string.Format("way back found {0}, in its frame {1}, warning {2}, back in the Keeper's hall {3}, abandoned door closed {4}, status ok {5} (doors left {6}, node {7}, status {8}), its portal {9}", found, inFrame, warned, home, closed, status, string.Join(",", doors), run.Node, run.Status, backPortal), ref ok, ref bad);

                    string boss = string.Format("floor{0}/boss+treasury", chain);
                    HNoMenu(boss);
                    yield return HRecover(run);
                    run.TestStage(HRoute(chain, Trial.Boss), 0, playerId, playerName);
                    yield return HIntoRoom(run, 25f);
                    p = Player.m_localPlayer;
                    hSeen.Clear();
                    yield return HSolve(p, run, 120f);
                    p = Player.m_localPlayer;
                    // A name starting with PoV_HallsBoss is preferred, and otherwise the first
                    // seen name is used.
                    string slain = hSeen.FirstOrDefault(n => n.StartsWith("PoV_HallsBoss")) ?? hSeen.FirstOrDefault();
                    yield return W(2.5f);
                    int dropped = HVanillaDrops(run);
                    // Here continue skips the rest of this floor and starts the next one.
                    if (dropped > 0) { Room(boss, false, string.Format("{0} vanilla drop(s) of {1}", dropped, string.Join(",", hSeen)), ref ok, ref bad); continue; }
                    if (run.Phase != 3) { Room(boss, false, "the guardian did not fall in 120 s: " + run.Diagnose(), ref ok, ref bad); continue; }
                    // Treasury chests use room index 99, both for the count key and for the Open
                    // asks.
                    int boxes = run.Z.GetInt(run.R("ch", 99), 0);
                    int tOnce = 0, tRefused = 0;
                    yield return W(1f);
                    for (int ti = 0; ti < boxes; ti++)
                    {
                        bool opened = false, again = true;
                        run.Ask(HallsRun.Act.Open, 99, ti, delegate (bool success, string msg) { opened = success; });
                        yield return W(0.4f);
                        run.Ask(HallsRun.Act.Open, 99, ti, delegate (bool success, string msg) { again = success; });
                        yield return W(0.4f);
                        if (opened) { tOnce++; }
                        if (!again) { tRefused++; }
                    }
                    bool backSeen = HProps(run, PropKind.Portal).Any(prop => prop.Info() is HallsRun ri && ri.Trial == HallsRun.Trial_None);
                    // The treasury portal screenshot is taken only on the first floor. The player
                    // stands 4 m in front of the portal and looks 1.5 m above its base.
                    if (chain == 1)
                    {
                        HallsProp way = HProps(run, PropKind.Portal).FirstOrDefault(prop => prop.Info() is HallsRun ri && ri.Trial == HallsRun.Trial_None);
                        if (way != null)
                        {
                            Move(p, way.transform.position + way.transform.forward * 4f + Vector3.up * 0.4f);
                            HLook(p, way.transform.position + Vector3.up * 1.5f);
                            yield return W(0.8f);
                            yield return Shot("hallsall-treasury-portal", ArenaBumpsMax);
                        }
                    }
                    // The boss name must be exactly PoV_HallsBoss followed by the floor number.
                    // The biome key index is clamped to 1 to 7, so floors above 7 report the
                    // seventh key.
                    Room(boss, (boxes > 0 && tOnce == boxes && tRefused == boxes) & backSeen && (slain ?? "") == "PoV_HallsBoss" + chain, string.Format("boss {0} (want PoV_HallsBoss{1}, the {2} boss), treasury chests {3}/{4} once, portal {5}", slain ?? "none seen", chain, HallsRooms.BiomeKey[Mathf.Clamp(chain, 1, 7)], tOnce, boxes, backSeen), ref ok, ref bad);
                }
                Line(string.Format("  hallsall rooms: {0} finished, {1} failed", ok, bad));
            }
            finally
            {
                // Time scale is set back to 1 whatever happened during the solves.
                Time.timeScale = 1f;
                HTests(false);
                HCleanup();
                if (Player.m_localPlayer != null)
                {
                    Clear(Player.m_localPlayer);
                }
                Line("  hallsall: " + ((acBad != 0) ? (acBad + " problem(s)") : "OK") + "; errors: " + ErrStop());
            }
            Player local = Player.m_localPlayer;
            // This runs after the finally block, so the summary line is already written before the
            // player is sent back to the arena.
            if (local != null && local.transform.position.y > 3000f)
            {
                yield return ToArena(local);
            }
        }
    }
}
