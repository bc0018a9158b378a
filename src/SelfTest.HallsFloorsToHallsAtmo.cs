/*
 * Two coroutine self-test steps for the Halls encounter. The first checks how many floors and
 * bosses a route has for each biome, the floor boss prefab names and the per-player points ledger,
 * then runs a boss floor in a live run and checks the altar grant. The second enters a run, visits
 * each floor's room and checks its environment, post-processing and dust, then leaves and checks
 * that the outside state comes back. Both steps follow the same order: reset the error capture and
 * the problem counter, enter god mode in the arena, turn test mode on, and in finally turn it off,
 * clean up and report. `p` is re-read from `Player.m_localPlayer` after entering, so the reference
 * stays current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using PassiveTree.Compat;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using HD = PassiveTree.Encounters.Halls.HallsDefs;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator HallsFloorsStep(Player p)
        {
            ErrStart();
            // Reset here so the summary in finally counts only this step's problems.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HPurgeMine(p);
            // Saves the character's marks, applied and sub.active values and the world grant key
            // before the test changes them, so finally can restore them; null means the entry was
            // absent, and it is then removed again.
            var marksWas = p.m_customData.TryGetValue("pt.halls.marks", out var m0) ? m0 : null;
            var appliedWas = p.m_customData.TryGetValue("pt.halls.applied", out var a0) ? a0 : null;
            var classWas = p.m_customData.TryGetValue("pt.sub.active", out var s0) ? s0 : null;
            var grantKey = "pov_hallsgrant_" + p.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            var grantsWas = WorldKeys.Get(grantKey, out var g0) ? g0 : null;
            // Start from an empty ledger so the expected totals below (2, 4, 6) hold.
            WorldKeys.Remove(grantKey);
            p.m_customData.Remove("pt.halls.marks");
            p.m_customData.Remove("pt.halls.applied");
            HTests(true);
            // Passes null for this tunable, the same call the atmosphere step uses in finally to
            // undo its own setting.
            Tunables.TestSet("halls.floor-rooms", null);
            try
            {
                /* floor counts: one boss per biome floor, and no trial offered before its floor */
                var cases = new[] { (Heightmap.Biome.Meadows, 1), (Heightmap.Biome.BlackForest, 1), (Heightmap.Biome.Swamp, 2), (Heightmap.Biome.Mountain, 3), (Heightmap.Biome.Plains, 4), (Heightmap.Biome.Mistlands, 5), (Heightmap.Biome.AshLands, 6), (Heightmap.Biome.DeepNorth, 7) };
                foreach (var (b, f) in cases)
                {
                    // Clamped so a biome whose level is zero or less still gives level 1 and at
                    // least one floor.
                    var level = Mathf.Max(1, BiomeLevels.Of(b));
                    var tier = HD.TierOf(level);
                    // A fixed seed per level makes each biome's route the same on every run.
                    var route = Encounters.Halls.Route.Make(1234 + level, tier, HD.FloorsOfLevel(level));
                    // Lists each non-boss node whose trial is not unlocked on its floor as
                    // "key@floor"; the check needs this list empty.
                    var unlocked = route.Nodes.Where(n => !n.IsBoss && !HD.Unlocked(n.Trial, n.Floor)).Select(n => HD.TrialKey(n.Trial) + "@" + n.Floor).ToList();
                    // For example, Swamp must give a 2-floor route with 2 boss nodes.
                    Ac(route.Floors == f && route.Nodes.Count(n => n.IsBoss) == f && unlocked.Count == 0,
                        $"{b} (level {level}): {route.Floors} floor(s), {route.Nodes.Count(n => n.IsBoss)} boss(es) - expected {f}; trials before their floor: {(unlocked.Count == 0 ? AgNone : string.Join(",", unlocked))}; floor 1 offers {string.Join(",", route.Nodes.Where(n => n.Floor == 1 && !n.IsBoss).Select(n => HD.TrialKey(n.Trial)).Distinct())}");
                }
                // Diagnostic output only; nothing in this loop is asserted.
                for (var f = 1; f <= 7; f++)
                    Line($"  floor {f} ({Encounters.Halls.HallsRooms.BiomeKey[f]}): boss {Encounters.Halls.HallsBosses.Prefab(f) ?? "missing"}, room set {Encounters.Halls.HallsRooms.BiomeName(Encounters.Halls.HallsRooms.Kind.Room, f, Encounters.Halls.Trial.Watch)} or floor{Encounters.Halls.HallsRooms.SetOf(f)}");
                // Floors 1 to 7 must map to PoV_HallsBoss1 to PoV_HallsBoss7.
                Ac(Enumerable.Range(1, 7).All(f => Encounters.Halls.HallsBosses.Prefab(f) == "PoV_HallsBoss" + f), "a floor boss for every biome floor");
                /* the ledger: one grant per pair, idempotent, under the player's key */
                Ac(Encounters.Halls.HallsPoints.Apply(p, "fl-a", 1) == 1 && Encounters.Halls.HallsPoints.Granted(p) == 2, "floor 1's altar: pair 1, +2");
                Ac(Encounters.Halls.HallsPoints.Apply(p, "fl-a", 1) == 0 && Encounters.Halls.HallsPoints.Apply(p, "fl-b", 1) == 0, "floor 1 again (same or another run): nothing");
                Ac(Encounters.Halls.HallsPoints.Apply(p, "fl-c", 2) == 1 && Encounters.Halls.HallsPoints.Granted(p) == 4, "floor 2: pair 2, +2");
                Ac(Encounters.Halls.HallsPoints.Apply(p, "fl-d", 4) == 1 && Encounters.Halls.HallsPoints.Granted(p) == 6, "floor 4 without floor 3: pair 4 only, +2 (no pairs given blindly)");
                Ac(Encounters.Halls.HallsPoints.Marks(p).SetEquals(new[] { 1, 2, 4 }) && p.m_customData["pt.halls.marks"] == "1,2,4",
                    "the ledger on the character: " + p.m_customData["pt.halls.marks"]);
                // Clear the ledger again so the live altar below can grant pair 1 afresh.
                p.m_customData.Remove("pt.halls.marks");
                p.m_customData.Remove("pt.halls.applied");
                WorldKeys.Remove(grantKey);
                /* in the run: one floor, one boss fight, one altar: it takes once, a second ask is refused, and the sign over the taken altar goes */
                var entrance = HGate(p, 30);
                yield return W(1f);
                yield return HEnter(Player.m_localPlayer, entrance, false);
                p = Player.m_localPlayer;
                var run = Encounters.Halls.HallsRun.Mine;
                // A yield break inside try still runs the finally block, so restoration happens
                // even when no run exists.
                if (run == null) { Ac(false, "no run"); yield break; }
                // Stages a one-floor route whose only trial is the boss.
                run.TestStage(HRoute(1, Encounters.Halls.Trial.Boss), 0, p.GetPlayerID(), p.GetPlayerName());
                yield return HIntoRoom(run, 25f);
                yield return HSolve(Player.m_localPlayer, run, 120);
                // The assertion treats phase 3 as the boss having fallen.
                Ac(run.Phase == 3, $"the floor's boss fell (phase {run.Phase})");
                var before = Encounters.Halls.HallsPoints.Granted(Player.m_localPlayer);
                // Waits up to 8 s for a shrine prop to appear after the fight.
                yield return Until(() => HProps(run, Encounters.Halls.PropKind.Shrine).Count > 0, 8f);
                var altar = HProps(run, Encounters.Halls.PropKind.Shrine).FirstOrDefault();
                if (altar != null)
                {
                    // Places the player 5 units behind the altar and looking at it, for the
                    // screenshot; skipped when no altar appeared.
                    Move(Player.m_localPlayer, altar.transform.position + Vector3.back * 5f + Vector3.up * 0.4f);
                    HLook(Player.m_localPlayer, altar.transform.position + Vector3.up * 2f);
                    yield return W(0.8f);
                    yield return Shot("hallsfloors-altar-mark", 0.3f);
                }
                yield return HAltar(run, 1);
                // The grant is awaited for up to 6 s instead of read at once.
                yield return Until(() => Encounters.Halls.HallsPoints.Granted(Player.m_localPlayer) > before, 6f);
                var first = Player.m_localPlayer;
                Ac(Encounters.Halls.HallsPoints.Has(first, 1) && Encounters.Halls.HallsPoints.Granted(first) == before + 2, $"the altar of floor 1 gave pair 1: {before} -> {Encounters.Halls.HallsPoints.Granted(first)}");
                // Starts true, so if the refusal callback has not run within the wait, the check
                // fails.
                var again = true;
                run.Ask(Encounters.Halls.HallsRun.Act.Altar, 0, 1, (ok, _) => again = ok);
                yield return W(0.6f);
                Ac(!again, "the same altar twice: refused by the run's owner");
                var shrine = HProps(run, Encounters.Halls.PropKind.Shrine).FirstOrDefault();
                yield return W(0.5f);
                // A missing Mark object also counts as no sign.
                Ac(shrine != null && (shrine.Mark == null || !shrine.Mark.activeSelf), "no quest sign over a taken altar");
            }
            finally
            {
                HTests(false);
                HCleanup();
                // Read fresh here, since the player object may differ from `p` after entering and
                // leaving.
                var p4 = Player.m_localPlayer;
                if (p4 != null)
                {
                    if (marksWas != null) p4.m_customData["pt.halls.marks"] = marksWas; else p4.m_customData.Remove("pt.halls.marks");
                    if (appliedWas != null) p4.m_customData["pt.halls.applied"] = appliedWas; else p4.m_customData.Remove("pt.halls.applied");
                    if (classWas != null) p4.m_customData["pt.sub.active"] = classWas; else p4.m_customData.Remove("pt.sub.active");
                }
                // Restores the world key with Set, passing the key and the saved value joined by a
                // space; with no saved value, the key is removed.
                if (grantsWas != null) WorldKeys.Set(grantKey + " " + grantsWas); else WorldKeys.Remove(grantKey);
                Line("  hallsfloors: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
            var back = Player.m_localPlayer;
            // Still above y 3000 means still inside the halls, so the player is moved back to the
            // arena.
            if (back != null && back.transform.position.y > 3000f) yield return ToArena(back);
        }

        /* === the floors' own sky, fog and dust: swapped in inside, back where they were on leaving === */

        private static IEnumerator HallsAtmoStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HPurgeMine(p);
            HTests(true);
            // Turns the halls atmosphere on for this step; finally sets it back to null.
            Tunables.TestSet("halls.atmosphere", 1f);
            // Recorded only to appear in the final message, not compared.
            var envOut = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment()?.m_name : "";
            try
            {
                var gate = HGate(p, 200);
                yield return W(1f);
                yield return HEnter(Player.m_localPlayer, gate, false);
                p = Player.m_localPlayer;
                var run = Encounters.Halls.HallsRun.Mine;
                if (run == null) { Ac(false, "no run"); yield break; }
                /* every floor's room, reached through the lobby: the floor's own environment, post-processing and dust in the room, and ours again back in the lobby */
                var floors = Mathf.Max(1, Encounters.Halls.HallsRooms.Floors);
                // Checks floors 1 to 5 exactly, regardless of how many floors the loop below
                // visits.
                Ac(EnvMan.instance != null && Enumerable.All(Enumerable.Range(1, 5), f => EnvMan.instance.GetEnv(Encounters.Halls.HallsAtmosphere.EnvName(f)) != null), "five floor environments registered with the game");
                for (var f = 1; f <= floors; f++)
                {
                    // Each pass stages a route for floor f with the Watch and Seals trials, then
                    // enters its room.
                    run.TestStage(HRoute(f, Encounters.Halls.Trial.Watch, Encounters.Halls.Trial.Seals), 0, p.GetPlayerID(), p.GetPlayerName());
                    yield return HIntoRoom(run, 25f);
                    p = Player.m_localPlayer;
                    // Gives the environment, post-processing and dust 2.5 s to switch in before
                    // they are read.
                    yield return W(2.5f);
                    var roomEnv = EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "";
                    // Dust counts only when a PT_HallsDust particle system sits inside the run's
                    // room.
                    var hasDust = Enumerable.Any(UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None), x => x.name == "PT_HallsDust" && run.InRoom(x.transform.position));
                    Ac(roomEnv == Encounters.Halls.HallsAtmosphere.EnvName(f) && Encounters.Halls.HallsAtmosphere.PostApplied && hasDust, $"floor {f} room: environment {roomEnv} (wanted {Encounters.Halls.HallsAtmosphere.EnvName(f)}), post-processing {Encounters.Halls.HallsAtmosphere.PostApplied}, dust {hasDust}; fog {RenderSettings.fogDensity:0.000}");
                    HLook(p, run.World(Encounters.Halls.HallsRun.RoomAt, new Vector3(0f, 1f, 20f)));
                    if (GameCamera.instance != null) GameCamera.instance.m_distance = 6f;
                    yield return Shot("hallsatmo-floor" + f + "-room", 0.4f);
                    // Uses the room's Back prop to return to the lobby; with none, the wait below
                    // just times out after 15 s.
                    var back = Enumerable.FirstOrDefault(HProps(run, Encounters.Halls.PropKind.Back));
                    if (back != null) back.Interact(p, false, false);
                    yield return Until(() => run.InLobby(Player.m_localPlayer.transform.position), 15f);
                    yield return W(2f);
                    roomEnv = EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "";
                    // The lobby must also show one of the halls' own environments.
                    Ac(Encounters.Halls.HallsAtmosphere.IsOurs(roomEnv), $"floor {f} lobby: environment {roomEnv}");
                    yield return Shot("hallsatmo-floor" + f + "-lobby", 0.4f);
                }
                /* and out again: once the move has registered, the game's own environment and post-processing are back and nothing is forced */
                Encounters.Halls.HallsUse.Leave(run, Player.m_localPlayer);
                // Waits up to 60 s for the player to be below y 3000 and not teleporting.
                yield return Until(() => Player.m_localPlayer.transform.position.y < 3000f && !Player.m_localPlayer.IsTeleporting(), 60f);
                var outNow = Player.m_localPlayer.transform.position.y < 3000f;
                // Then allows up to 12 s more for the environment and post-processing to switch
                // back.
                yield return Until(() => !Encounters.Halls.HallsAtmosphere.IsOurs(EnvMan.instance.GetCurrentEnvironment()?.m_name) && !Encounters.Halls.HallsAtmosphere.PostApplied, 12f);
                var outEnv = EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "";
                if (!outNow) Line("  ! the way out did not finish in 60 s (the game's area-ready at the gate)");
                // Also requires that no environment is left forced on EnvMan.
                Ac(!Encounters.Halls.HallsAtmosphere.IsOurs(outEnv) && !Encounters.Halls.HallsAtmosphere.PostApplied && string.IsNullOrEmpty(EnvMan.instance.m_forceEnv), $"outside again: environment {outEnv} (was {envOut}), forced '{EnvMan.instance.m_forceEnv}', post-processing restored {!Encounters.Halls.HallsAtmosphere.PostApplied}");
            }
            finally
            {
                HTests(false);
                Tunables.TestSet("halls.atmosphere", null);
                HCleanup();
                // Called in finally so the halls atmosphere is let go even when a check failed or
                // the step broke off early.
                Encounters.Halls.HallsAtmosphere.Release();
                Line("  hallsatmo: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
            var back2 = Player.m_localPlayer;
            // Same return to the arena as in the floors step, when the player is still inside.
            if (back2 != null && back2.transform.position.y > 3000f) yield return ToArena(back2);
        }
    }
}
