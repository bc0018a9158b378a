/*
 * Runs as a coroutine that first waits up to 60 seconds for the main and craft background builds,
 * then opens each tree twice. Each open is timed, along with the slowest frame after it, gen-0
 * collections and heap change. A Harmony instance then wraps tree methods via U22Wrap, and u22On
 * gates collection over each opening plus 30 frames before U22Report prints it. A craft mastery
 * switch is then flipped on and off to compare the row states. Every failed check passes through
 * Bad, and the final summary reports the count.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // UI.1022: open/close the main and craft tree a few times, measuring the call, the worst frame after it and the allocation counters,
        // then profile the opening with the wrapped tree methods, and check how a switched-off craft mastery option is shown.
        public static IEnumerator UI1022()
        {
            ErrStart();
            int bad = 0;
            void Bad(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok: " : "  BAD: ") + what);
            }
            TreeWindow tw = TreeWindow.Instance;
            // Without a window nothing below can run, so the test records one failure and stops.
            if (tw == null) { Bad(false, "no tree window"); yield break; }
            float t = 0f;
            while (t < 60f && (tw.Building || tw.TestCraftBuilding))
            {
                yield return W(0.5f);
                t += 0.5f;
            }
            Line("  background builds done: main " + (!tw.Building) + ", craft " + (!tw.TestCraftBuilding));
            for (int round = 1; round <= 2; round++)
            {
                foreach (bool craft in new[] { false, true })
                {
                    // Closing first makes ToggleTree open the tree, so every measurement covers an
                    // opening rather than a close.
                    if (TreeWindow.IsOpen) { tw.Close(); yield return W(0.5f); }
                    int gc0 = GC.CollectionCount(0);
                    long heap0 = GC.GetTotalMemory(false);
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    tw.ToggleTree(craft);
                    double first = sw.Elapsed.TotalMilliseconds;
                    t = 0f;
                    int frames = 0;
                    var wall = System.Diagnostics.Stopwatch.StartNew();
                    // Waits at least 2 seconds, and for the craft tree up to 30 seconds while its
                    // build is still running; t keeps the largest unscaled frame time seen.
                    while (wall.Elapsed.TotalSeconds < 2.0 || (craft && tw.TestCraftBuilding && wall.Elapsed.TotalSeconds < 30.0)) { yield return null; frames++; t = Mathf.Max(t, Time.unscaledDeltaTime); }
                    int dGC = GC.CollectionCount(0) - gc0;
                    long dHeap = GC.GetTotalMemory(false) - heap0;
                    // Passes only if the window is open and the call plus the worst frame stay
                    // under 1500 ms, e.g. 400 ms + 0.9 s = 1300 ms passes, 700 ms + 0.9 s = 1600
                    // ms fails.
                    bool ok = TreeWindow.IsOpen && first + t * 1000f < 1500.0;
                    Bad(ok, string.Format("t1520 {0} tree open #{1}: call {2:0} ms, worst frame after {3:0} ms over {4} frames, GC {5}, heap {6:+0.0;-0.0} MB",
                        craft ? "craft" : "main", round, first, t * 1000f, frames, dGC, dHeap / 1048576f));
                    if (round == 1) yield return Shot("ui1022-" + (craft ? "craft" : "main"), 0.3f);
                }
            }
            if (TreeWindow.IsOpen) { tw.Close(); yield return W(0.5f); }
            var h = new Harmony("pov.selftest.ui1022");
            try
            {
                int wrapped = U22Wrap(h);
                Line("  profiler wrapped " + wrapped + " methods");
                foreach (bool craft in new[] { false, true })
                {
                    if (TreeWindow.IsOpen) { tw.Close(); yield return W(0.5f); }
                    u22Stats.Clear(); u22Stack.Clear();
                    u22On = true;
                    tw.ToggleTree(craft);
                    // The stack is emptied every frame so nothing left on it carries into the next
                    // frame.
                    for (int f = 0; f < 30; f++) { u22Stack.Clear(); yield return null; }
                    u22On = false;
                    U22Report(craft ? "craft open (+30 frames)" : "main open (+30 frames)");
                }
            }
            finally
            {
                // Runs even if the coroutine is stopped early, so the flag is cleared and the
                // patches removed; an unpatch error is only logged.
                u22On = false;
                try { h.UnpatchSelf(); } catch (Exception e) { Line("  (profiler unpatch: " + e.GetType().Name + ")"); }
            }
            if (TreeWindow.IsOpen) { tw.Close(); yield return W(0.5f); }

            // UI.1022 t1522: with the option off a branch reads as "(disabled)", never as "(broken)"
            var entry = CraftMasterySwitches.All.FirstOrDefault(e => e.Option != null && !e.Option.Broken);
            if (entry == null)
            {
                Bad(false, "t1522: no craft mastery switch found");
            }
            else
            {
                var node = CraftTree.SearchNodes.Values.FirstOrDefault(n => n.Options.Contains(entry.Option));
                // If no node holds the option, idx is -1 and the state check receives a null node.
                int idx = node != null ? node.Options.IndexOf(entry.Option) : -1;
                // The user's setting is saved here and restored in the finally whatever the checks
                // do.
                bool was = entry.Config.Value;
                try
                {
                    entry.Config.Value = true;
                    var on = tw.TestCraftOptionState(node, idx);
                    entry.Config.Value = false;
                    var off = tw.TestCraftOptionState(node, idx);
                    // Rich-text tags are stripped so the label can be compared with the plain
                    // localized text.
                    string offPlain = System.Text.RegularExpressions.Regex.Replace(off.Item2, "<[^>]+>", "").Trim();
                    Bad(on.Item1 != TreeWindow.RowPick.Disabled && off.Item1 == TreeWindow.RowPick.Disabled && offPlain == L.Id("ui.tree.disabled", "(disabled)") && !offPlain.Contains("broken"),
                        "t1522 '" + entry.Option.Title + "' on: " + on.Item1 + " '" + on.Item2.Trim() + "', off: " + off.Item1 + " '" + offPlain + "' (expected Disabled, '(disabled)')");
                    Line("  t1522 russian label: " + L.Id("ui.tree.disabled", "(disabled)") + " / broken stays: " + L.Id("ui.tree.broken", "(broken)"));
                }
                finally { entry.Config.Value = was; }
            }

            Line("  ui1022: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
