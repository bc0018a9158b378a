using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator HRunIt(Player p)
        {
            ErrStart();
            // Reset so the closing summary counts only the problems raised by this test.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HPurgeMine(p); HTests(true);
            // A null here means the key was absent, and the finally block then removes the key
            // instead of writing it back.
            var savedMarks = p.m_customData.TryGetValue("pt.halls.marks", out var t1) ? t1 : null;
            var savedApplied = p.m_customData.TryGetValue("pt.halls.applied", out var t2) ? t2 : null;
            // The player ID is formatted with the invariant culture, so the key's digits do not
            // depend on the machine's locale.
            var worldKey = "pov_hallsgrant_" + p.GetPlayerID().ToString(System.Globalization.CultureInfo.InvariantCulture);
            var savedGrant = WorldKeys.Get(worldKey, out var t3) ? t3 : null;
            // Cleared so the character starts with no halls marks and no grant; the pair check
            // after the loop expects exactly 2 granted from this clean start.
            p.m_customData.Remove("pt.halls.marks"); p.m_customData.Remove("pt.halls.applied");
            WorldKeys.Remove(worldKey);
            // Root names left out of the leftover count below, which counts only other PT_Halls
            // roots.
            var single = new HashSet<string> { "PT_HallsWindow", "PT_HallsFade", "PT_HallsHud", "PT_HallsHazardFx", "PT_HallsClassChoice",
                "PT_HallsRelicShelf" };
            // Lists active-scene roots whose names start with PT_Halls (ordinal compare) and are
            // not in the excluded set.
            List<string> HallsRootsLeft() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()
                .Select(g => g.name)
                .Where(n => n.StartsWith("PT_Halls", StringComparison.Ordinal) && !single.Contains(n))
                .ToList();
            int HallsRootCount() => HallsRootsLeft().Count;
            var records0 = HRunRecords();
            // Baselines for the per-run deltas and for the growth check after the loop.
            var worldCount = ZDOMan.instance.NrOfObjects();
            var objectCount = HSceneObjects();
            var sceneCount = HOtherZdos();
            var interiors0 = CreatureLevels.InteriorCount;
            Line($"  before: {records0} run record(s), {worldCount} world objects, {objectCount} scene objects, {HallsRootCount()} halls roots, {interiors0} interior areas");
            var perRun = new List<(int World, int Scene)>();
            // Stays at -1 until the first won run at level 19 or above records the granted points.
            var pointsAfterTier = -1;
            Dictionary<string, int> census1 = null;
            try
            {
                // A training run, a tier I won, a tier I renounced, a
                // second training run and a second tier I.
                var cases = new[]
                {
                    (Level: 10, What: "training"),
                    (Level: 30, What: "tier I"),
                    (Level: 30, What: "tier I, renounced early"),
                    (Level: 10, What: "training again"),
                    (Level: 30, What: "tier I again"),
                };
                for (var k = 0; k < cases.Length; k++)
                {
                    var (level, what) = cases[k];
                    // After each arena teleport and halls entry, p is re-read from
                    // Player.m_localPlayer so later calls use the current local player.
                    yield return ToArena(Player.m_localPlayer);
                    p = Player.m_localPlayer;
                    var gate = HGate(p, level);
                    yield return W(1f);
                    yield return HEnter(p, gate, false);
                    p = Player.m_localPlayer;
                    var run = HallsRun.Mine;
                    // A run counts only if one exists with status 0; otherwise the failure is
                    // recorded, the gate is removed and the loop goes on to the next case.
                    if (run == null || run.Status != 0)
                    {
                        Ac(false, $"run {k + 1} ({what}): no fresh run at the gate (status {run?.Status})");
                        if (gate != null && gate.Zdo != null) { HRemove(gate.Zdo, gate.gameObject); }
                        continue;
                    }

                    var runRoot = run.Root;
                    var runId = run.Id;
                    var won = false;
                    if (what.Contains("renounced"))
                    {
                        // A way through the higher floor the run still
                        // has; the renounce against it is what is tested.
                        bool quit;
                        // Sets floor 1 to a watch-and-seals route, then asks to quit and waits up
                        // to 4 seconds for the callback, whatever its result.
                        run.TestStage(HRoute(1, Trial.Watch, Trial.Seals), 0, p.GetPlayerID(), p.GetPlayerName());
                        yield return HIntoRoom(run, 25f);
                        yield return W(1f);
                        quit = false; run.Ask(HallsRun.Act.Quit, 0, 0, (ok, msg) => quit = true);
                        yield return Until(() => quit, 4f);
                        HallsUse.Leave(run, Player.m_localPlayer);
                    }
                    else
                    {
                        run.TestStage(HRoute(1, Trial.Boss), 0, p.GetPlayerID(), p.GetPlayerName());
                        yield return HIntoRoom(run, 25f);
                        yield return HSolve(Player.m_localPlayer, run, 120f);
                        // Phase 3 is taken as a win; the altar step runs only when the run also
                        // has a tier above 0, so training runs skip it.
                        won = run.Phase == 3;
                        if (won && run.Tier > 0)
                        {
                            yield return HAltar(run, 1);
                        }
                        // Whatever the floor ended with, the way out
                        // leads out.
                        HallsUse.Leave(run, Player.m_localPlayer);
                    }

                    // Waits up to 60 seconds until the player is below height 3000 and not
                    // teleporting.
                    yield return Until(() => Player.m_localPlayer.transform.position.y < 3000f && !Player.m_localPlayer.IsTeleporting(), 60f);
                    // Waits until the run is no longer this player's and, unless it was renounced,
                    // the record count is back to the baseline or lower.
                    yield return Until(() => (HallsRun.Mine == null || !Equals(HallsRun.Mine.Id, runId)) && (what.Contains("renounced") || HRunRecords() <= records0), 45f);
                    yield return W(2f);
                    // Nothing left behind: item zdos in the slot, the
                    // halls roots, the interior areas.
                    var inSlot = HItemZdos(runRoot);
                    var rootsAt = HallsRootCount();
                    if (rootsAt > 0) { Line("    left behind: " + string.Join(AgComma, HallsRootsLeft())); }
                    // Takes out the growth in HOtherZdos since the baseline; e.g. 1000 objects
                    // with other zdos at 50 against 40 before gives 990.
                    var worldDelta = ZDOMan.instance.NrOfObjects() - (HOtherZdos() - sceneCount);
                    var sceneDelta = HSceneObjects();
                    perRun.Add((worldDelta, sceneDelta));
                    // Empty string when there is no EnvMan or no forced environment, so IsOurs
                    // always gets a non-null name.
                    var envForced = EnvMan.instance != null ? EnvMan.instance.m_forceEnv ?? "" : "";
                    if (level >= 19 && won)
                    {
                        if (pointsAfterTier < 0) { pointsAfterTier = HallsPoints.Granted(Player.m_localPlayer); }
                    }
                    // The census after run 1 is the baseline for the growth listing.
                    if (k == 0) { census1 = HCensus(); }
                    // The "+0;-0" format always shows a sign, so zero prints as +0 and a drop of 5
                    // as -5.
                    Line($"  run {k + 1} ({what}, level {level}): {(won ? "won" : "left")}; records {HRunRecords()}, items left in the slot {inSlot}, halls roots {rootsAt}, interior areas {CreatureLevels.InteriorCount}, forced env '{envForced}', world objects {worldDelta} ({worldDelta - worldCount:+0;-0}), scene objects {sceneDelta} ({sceneDelta - objectCount:+0;-0}), pairs {HallsPoints.Granted(Player.m_localPlayer) / 2}");
                    var renounced = what.Contains("renounced");
                    Ac(inSlot == 0 && rootsAt == 0 && CreatureLevels.InteriorCount <= interiors0 && !HallsAtmosphere.IsOurs(envForced)
                        // A renounced run leaves one for its members who
                        // are not this save's; the run record stays open
                        // for them.
                        && (renounced || !(HRunRecords() > records0)),
                        $"run {k + 1}: nothing left behind (items {inSlot}, halls roots {rootsAt}, interiors {CreatureLevels.InteriorCount} of {interiors0} before, env '{envForced}', records {HRunRecords()} of {records0} before{(renounced ? " - a renounced run waits for its living members" : "")})");

                    if (gate != null && gate.Zdo != null) { HRemove(gate.Zdo, gate.gameObject); }
                }
                // Nothing grows across the runs.
                if (perRun.Count >= 3)
                {
                    // Growth compares the last run with the first; the limits are 80 world objects
                    // and 400 scene objects.
                    var wGrow = perRun[perRun.Count - 1].World - perRun[0].World;
                    var sGrow = perRun[perRun.Count - 1].Scene - perRun[0].Scene;
                    if (census1 != null)
                    {
                        // Keys missing from the run-1 census count from 0; only growths over 10
                        // are listed, largest first, at most 8.
                        var big = HCensus().Select(kv => (n: kv.Key, c: kv.Value - (census1.TryGetValue(kv.Key, out var c0) ? c0 : 0))).Where(x => x.c > 10)
                            .OrderByDescending(x => x.c).Take(8).ToList();
                        Line("  grown since run 1: " + (big.Count == 0 ? "nothing over 10" : string.Join(AgComma, big.Select(x => $"{x.n} +{x.c}"))));
                    }
                    Ac(wGrow < 80 && sGrow < 400, $"nothing grows run after run: world objects {wGrow:+0;-0}, scene objects {sGrow:+0;-0} from run 1 to run {perRun.Count}");
                }

                // Passes only if the first won tier run left 2 granted and the later tier run
                // added nothing.
                Ac(pointsAfterTier == 2 && HallsPoints.Granted(Player.m_localPlayer) == 2,
                    $"the floor's pair once per character: {pointsAfterTier} after the first tier run, {HallsPoints.Granted(Player.m_localPlayer)} after all");

                Line($"  swept: {HallsSweep.ItemsRemoved} item(s), {HallsSweep.RunsRemoved} run(s), {HallsSweep.MobsRemoved} creature(s)");
            }
            finally
            {
                HTests(false);
                HCleanup();
                var me = Player.m_localPlayer;
                if (me != null)
                {
                    if (savedMarks != null) { me.m_customData["pt.halls.marks"] = savedMarks; }
                    else { me.m_customData.Remove("pt.halls.marks"); }
                    if (savedApplied != null) { me.m_customData["pt.halls.applied"] = savedApplied; }
                    else { me.m_customData.Remove("pt.halls.applied"); }
                }
                // WorldKeys.Set takes the key and its value in one string, separated by a space.
                if (savedGrant != null) { WorldKeys.Set(worldKey + " " + savedGrant); }
                else { WorldKeys.Remove(worldKey); }
                Line("  hallsrepeat: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
            var last = Player.m_localPlayer;
            // Above height 3000 the player is taken to be still in the halls, so they are sent
            // back to the arena.
            if (last != null && last.transform.position.y > 3000f)
            {
                yield return ToArena(last);
            }
        }
    }
}
