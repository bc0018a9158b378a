/*
 * Plays five halls runs back to back and checks after each that nothing stays in the world, then
 * checks across runs that object counts do not climb and that the floor reward is granted only
 * once. Before the runs it saves the player's halls marks and applied data and the world grant
 * key, then clears them so the grant count starts from nothing. Each run makes a gate, enters,
 * solves or renounces, leaves, waits for cleanup, and records counts. The finally block puts the
 * saved data and key back whatever the outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using PassiveTree.Encounters.Halls;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator HallsRepeatStep(Player p)
    {
        ErrStart();
        // Resetting the problem count makes the OK or problem total at the end cover only this
        // step.
        acBad = 0;
        SelfTest.Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        HPurgeMine(p);
        HTests(true);
        // A null saved value means the key was absent, so the finally block removes the key rather
        // than writing null back.
        string mks = p.m_customData.TryGetValue("pt.halls.marks", out var a) ? a : null, apl = p.m_customData.TryGetValue("pt.halls.applied", out var b) ? b : null;
        // Invariant culture keeps the player id's digits the same under any locale, so the key
        // matches the one the grant code reads.
        string gk = "pov_hallsgrant_" + p.GetPlayerID().ToString(CultureInfo.InvariantCulture);
        string gv = WorldKeys.Get(gk, out var c) ? c : null;
        p.m_customData.Remove("pt.halls.marks"); p.m_customData.Remove("pt.halls.applied"); WorldKeys.Remove(gk);
        // These roots are excluded from the leftover check, so only other top-level PT_Halls
        // objects count as left behind.
        var single = new HashSet<string> { "PT_HallsWindow", "PT_HallsFade", "PT_HallsHud", "PT_HallsHazardFx", "PT_HallsClassChoice", "PT_HallsRelicShelf" };
        List<string> HallsLeft() => UnityEngine.Object.FindObjectsOfType<Transform>()
            .Where(t => t.parent == null && t.name.StartsWith("PT_Halls", StringComparison.Ordinal) && !single.Contains(t.name))
            .Select(t => t.name).ToList();
        int HallsRoots() => HallsLeft().Count;
        // Baselines for every later comparison; runs are measured against these and not against
        // each other.
        int records0 = HRecordCount(), objs0 = ZDOMan.instance.NrOfObjects(), scene0 = SceneRoots(), uncounted0 = UncountedObjects(), interiors0 = CreatureLevels.InteriorCount;
        Line($"  before: {records0} run record(s), {objs0} world objects, {scene0} scene objects, {HallsRoots()} halls roots, {interiors0} interior areas");
        var pairs = new List<(int objects, int roots)>();
        int grantedFirst = -1;
        Dictionary<string, int> census1 = null;
        try
        {
            var runs = new (int level, string what)[] { (10, "training"), (30, "tier I"), (30, "tier I, renounced early"), (10, "training again"), (30, "tier I again") };
            for (int run = 0; run < runs.Length; run += 1)
            {
                var (level, what) = runs[run];
                yield return ToArena(Player.m_localPlayer);
                // The local player is fetched again after every teleport rather than reusing the
                // old reference.
                p = Player.m_localPlayer;
                var gate = HGate(p, level);
                yield return W(1);
                yield return HEnter(p, gate, false);
                p = Player.m_localPlayer;
                var run2 = HallsRun.Mine;
                // A missing run counts as a problem and adds no pair, so a failed run can drop
                // pairs below the three the growth check needs.
                if (run2 == null || run2.Status != HallsRun.Active) { Ac(false, $"run {run + 1} ({what}): no fresh run at the gate (status {run2?.Status})"); if (gate != null && gate.Zdo != null) HRemove(gate.Zdo, gate.gameObject); continue; }
                var from = run2.Root;
                var id = run2.Id;
                bool won = false;
                if (what.Contains("renounced"))
                {
                    // Step into the first room and then renounce the pact before anything is solved.
                    run2.TestStage(HRoute(1, new[] { Trial.Watch, Trial.Seals }), 0, p.GetPlayerID(), p.GetPlayerName());
                    yield return HIntoRoom(run2, 25f);
                    yield return W(1);
                    bool quit = false;
                    // The callback only marks that an answer arrived; whether the quit succeeded
                    // is not checked before leaving.
                    run2.Ask(HallsRun.Act.Quit, 0, 0, (ok, said) => quit = true);
                    yield return Until(() => quit, 4);
                    HallsUse.Leave(run2, Player.m_localPlayer);
                }
                else
                {
                    run2.TestStage(HRoute(1, new[] { Trial.Boss }), 0, p.GetPlayerID(), p.GetPlayerName());
                    yield return HIntoRoom(run2, 25f);
                    yield return HSolve(Player.m_localPlayer, run2, 120);
                    won = run2.Phase == HallsRun.PTreasury;
                    if (won && run2.Tier > 0) yield return HAltar(run2, 1);
                    HallsUse.Leave(run2, Player.m_localPlayer);
                }
                // The test treats heights above 3000 as the halls, so this waits until the player
                // is back below that and has finished teleporting.
                yield return Until(() => Player.m_localPlayer.transform.position.y < 3000f && !Player.m_localPlayer.IsTeleporting(), 60);
                // A renounced run is exempt from the record count because its record waits for
                // living members.
                yield return Until(() => HallsRoots() == 0 && (what.Contains("renounced") || HRecordCount() <= records0) && (HallsRun.Mine == null || HallsRun.Mine.Id != id), 45);
                yield return W(2);
                int left = HItemZdos(from);
                int rootsLeft = HallsRoots();
                if (rootsLeft > 0) Line("    left behind: " + string.Join(AgComma, HallsLeft()));
                // Growth in uncounted objects is taken off the total. For example, 5000 objects
                // with 12 more uncounted than at the start gives 4988.
                int objs = ZDOMan.instance.NrOfObjects() - (UncountedObjects() - uncounted0), scene = SceneRoots();
                pairs.Add((objs, scene));
                string weather = EnvMan.instance == null ? "" : EnvMan.instance.m_forceEnv ?? "";
                if (level >= 19 && won && grantedFirst < 0) grantedFirst = HallsPoints.Granted(Player.m_localPlayer);
                if (run == 0) census1 = ObjectCounts();
                // The +0;-0 format always shows a sign, as in +3 or -2. The pairs value is the
                // granted count halved.
                Line($"  run {run + 1} ({what}, level {level}): {(won ? "won" : "left")}; records {HRecordCount()}, items left in the slot {left}, halls roots {rootsLeft}, interior areas {CreatureLevels.InteriorCount}, forced env '{weather}', world objects {objs} ({objs - objs0:+0;-0}), scene objects {scene} ({scene - scene0:+0;-0}), pairs {HallsPoints.Granted(Player.m_localPlayer) / 2}");
                bool renounced = what.Contains("renounced");
                Ac(left == 0 && rootsLeft == 0 && CreatureLevels.InteriorCount <= interiors0 && !HallsAtmosphere.IsOurs(weather) && (renounced || HRecordCount() <= records0), $"run {run + 1}: nothing left behind (items {left}, halls roots {rootsLeft}, interiors {CreatureLevels.InteriorCount} of {interiors0} before, env '{weather}', records {HRecordCount()} of {records0} before{(renounced ? " - a renounced run waits for its living members" : "")})");
                // Removing the gate keeps it from adding to the next run's object count.
                if (gate != null && gate.Zdo != null) HRemove(gate.Zdo, gate.gameObject);
            }
            if (pairs.Count >= 3)
            {
                // Growth is the last run's count minus the first run's, not the baseline, so the
                // first run's setup cost is left out.
                int objSpread = pairs[pairs.Count - 1].objects - pairs[0].objects, sceneSpread = pairs[pairs.Count - 1].roots - pairs[0].roots;
                if (census1 != null)
                {
                    // Types absent after run 1 count from 0. Only growth over 10 is listed,
                    // largest first, at most eight.
                    var grew = ObjectCounts().Select(x => (x.Key, x.Value - (census1.TryGetValue(x.Key, out var before) ? before : 0))).Where(x => x.Item2 > 10).OrderByDescending(x => x.Item2).Take(8).ToList();
                    Line("  grown since run 1: " + (grew.Count == 0 ? "nothing over 10" : string.Join(AgComma, grew.Select(x => x.Item1 + " +" + x.Item2))));
                }
                Ac(objSpread < 80 && sceneSpread < 400, $"nothing grows run after run: world objects {objSpread:+0;-0}, scene objects {sceneSpread:+0;-0} from run 1 to run {pairs.Count}");
            }
            // A count of 2 after the first tier run that is still 2 after the second shows the
            // reward was granted once per character.
            Ac(grantedFirst == 2 && HallsPoints.Granted(Player.m_localPlayer) == 2, $"the floor's pair once per character: {grantedFirst} after the first tier run, {HallsPoints.Granted(Player.m_localPlayer)} after all");
            Line($"  swept: {HallsSweep.ItemsRemoved} item(s), {HallsSweep.RunsRemoved} run(s), {HallsSweep.MobsRemoved} creature(s)");
        }
        finally
        {
            HTests(false); HCleanup();
            var lp = Player.m_localPlayer;
            if (lp != null) { if (mks != null) lp.m_customData["pt.halls.marks"] = mks; else lp.m_customData.Remove("pt.halls.marks"); if (apl != null) lp.m_customData["pt.halls.applied"] = apl; else lp.m_customData.Remove("pt.halls.applied"); }
            // The saved value is written back as the key and value joined by one space.
            if (gv != null) WorldKeys.Set(gk + " " + gv); else WorldKeys.Remove(gk);
            Line("  hallsrepeat: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
        var end = Player.m_localPlayer;
        // If the player ends up still in the halls, they are taken back to the arena.
        if (end != null && end.transform.position.y > 3000) yield return ToArena(end);
    }
}
