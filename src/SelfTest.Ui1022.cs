/*
 * Runs as one coroutine in three stages: timed opens of the main and crafting trees, a profiled
 * open of each, and a check of the label on a switched-off crafting option. It first waits up to a
 * minute for both background tree builds. Each timed open records the call time, the worst frame
 * after it, gen-0 collections and the heap change. The profiler stage uses a temporary Harmony
 * instance with U22Wrap, and the u22On flag gates what gets recorded into u22Stats and u22Stack.
 * The ok helper counts every failure, and ErrStart pairs with ErrStop for the closing summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator Ui1022Step(Player p)
        {
            var bad = 0;
            ErrStart();

            // Records a pass or a fail line and increments bad on a fail, so the closing line can
            // give a total.
            void ok(bool cond, string what)
            {
                if (!cond) bad++;
                Line((cond ? "  ok: " : "  FAIL: ") + what);
            }

            var w = UI.TreeWindow.Instance;
            // Nothing can be measured without the window, so the coroutine ends after this single
            // failure.
            if (w == null) { ok(false, "no tree window"); yield break; }

            // wait for the background builds of both trees, capped at a minute
            for (var s = 0f; s < 60f && (w.Building || w.TestCraftBuilding); s += 0.5f) yield return W(0.5f);
            Line($"  background builds done: main {!w.Building}, craft {!w.TestCraftBuilding}");

            // Two rounds over both trees give four timed opens; only round 1 takes screenshots.
            for (var open = 1; open <= 2; open++)
                foreach (var craft in new[] { false, true })
                {
                    // Closing first means each ToggleTree call starts from a closed window.
                    if (UI.TreeWindow.IsOpen) { w.Close(); yield return W(0.5f); }
                    var gc0 = GC.CollectionCount(0); var heap0 = GC.GetTotalMemory(false);
                    var sw = Stopwatch.StartNew();
                    w.ToggleTree(craft);
                    var call = sw.Elapsed.TotalMilliseconds;
                    var worst = 0f; var frames = 0;
                    sw = Stopwatch.StartNew();
                    // Frames are watched for at least 2 s. For the crafting tree, watching
                    // continues while its build is still running, up to 30 s.
                    while (sw.Elapsed.TotalSeconds < 2.0 || (craft && w.TestCraftBuilding && sw.Elapsed.TotalSeconds < 30))
                    {
                        yield return null;
                        frames++;
                        worst = Mathf.Max(worst, Time.unscaledDeltaTime);
                    }

                    var gc = GC.CollectionCount(0) - gc0;
                    // The heap delta can come out negative if a collection ran, which is why the
                    // message prints it with an explicit sign.
                    var heap = GC.GetTotalMemory(false) - heap0;
                    var opened = UI.TreeWindow.IsOpen;
                    // the call plus the worst frame after it must stay under 1.5 s
                    var fast = opened && call + worst * 1000f < 1500;
                    ok(fast, $"t1520 {(craft ? "craft" : "main")} tree open #{open}: call {call:0} ms, worst frame after {worst * 1000f:0} ms over {frames} frames, GC {gc}, heap {heap / 1048576f:+0.0;-0.0} MB");
                    if (open == 1) yield return Shot("ui1022-" + (craft ? "craft" : "main"), ArenaBumpsMax);
                }
            if (UI.TreeWindow.IsOpen) { w.Close(); yield return W(0.5f); }

            // open-path profiler: wrap the hot methods, open both windows, print the table
            var h = new Harmony("pov.selftest.ui1022");
            try
            {
                Line("  profiler wrapped " + U22Wrap(h) + " methods");
                foreach (var craft in new[] { false, true })
                {
                    if (UI.TreeWindow.IsOpen) { w.Close(); yield return W(0.5f); }
                    // Stats are reset per tree so each report covers only that tree's open.
                    u22Stats.Clear();
                    u22Stack.Clear();           // drop any frame stranded by an exception
                    u22On = true;
                    w.ToggleTree(craft);
                    for (var i = 0; i < 30; i++)
                    {
                        // Clearing the stack every frame stops entries from carrying over between
                        // frames.
                        u22Stack.Clear();
                        yield return null;
                    }
                    u22On = false;
                    U22Report(craft ? "craft open (+30 frames)" : "main open (+30 frames)");
                }
            }
            finally
            {
                // The flag is cleared before unpatching, so recording is off even when the loop
                // ended in an exception.
                u22On = false;
                // An unpatch failure is only logged, so the label check still runs.
                try { h.UnpatchSelf(); }
                catch (Exception e) { Line("  (profiler unpatch: " + e.GetType().Name + ")"); }
            }

            // t1522: the (disabled) suffix goes through L.Id, and a switched-off mastery shows as Disabled
            if (UI.TreeWindow.IsOpen) { w.Close(); yield return W(0.5f); }
            {
                // A switch whose option is not Broken is chosen because the check expects the
                // disabled label rather than the broken one.
                var entry = CraftMasterySwitches.All.FirstOrDefault(e => e.Option != null && !e.Option.Broken);
                if (entry == null) ok(false, "t1522: no craft mastery switch found");
                else
                {
                    var n = CraftTree.SearchNodes.Values.FirstOrDefault(x => x.Options.Any(o => o == entry.Option));
                    // If no search node holds the switch, n is null and oi is -1.
                    var oi = n != null ? n.Options.IndexOf(entry.Option) : -1;
                    var keep = entry.Config.Value;   // put the player's switch back afterwards
                    try
                    {
                        entry.Config.Value = true;
                        var on = w.TestCraftOptionState(n, oi);
                        entry.Config.Value = false;
                        var off = w.TestCraftOptionState(n, oi);
                        // Rich-text tags such as colour markup are stripped before comparing with
                        // the translated text.
                        var label = Regex.Replace(off.Item2, "<[^>]+>", "").Trim();
                        ok(on.Item1 != UI.TreeWindow.RowPick.Disabled
                           && off.Item1 == UI.TreeWindow.RowPick.Disabled
                           && label == L.Id("ui.tree.disabled", "(disabled)")
                           && !label.Contains("broken"),
                            $"t1522 '{entry.Option.Title}' on: {on.Item1} '{on.Item2.Trim()}', off: {off.Item1} '{label}' (expected Disabled, '(disabled)')");
                        // Printed for inspection only and never counted as a failure.
                        Line("  t1522 russian label: " + L.Id("ui.tree.disabled", "(disabled)") + " / broken stays: " + L.Id("ui.tree.broken", "(broken)"));
                    }
                    finally { entry.Config.Value = keep; }
                }
            }
            Line("  ui1022: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            // ErrStop closes the capture opened by ErrStart and reports what was logged in
            // between.
            Line("  errors: " + ErrStop());
        }
    }
}
