/*
 * Starts a one-time coroutine from a postfix on the main menu's Start. The coroutine walks every
 * tree node and, for each one, asks UiKit for its icon and, if the node has a theme, its halo art.
 * A static flag limits this to one run per process. The coroutine yields every forty nodes and
 * logs a summary when it finishes.
 */
using System.Collections;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.UI;

/// <summary>
/// Warms the icon cache from the main menu, before the tree screen is first
/// opened. The work is sliced across frames, forty nodes per slice.
/// </summary>
public static class TreePreload
{
    /// <summary>
    /// Set as soon as Warm begins and never cleared, so the menu patch can start at most one pass.
    /// </summary>
    private static bool done;

    [HarmonyPatch(typeof(FejdStartup), "Start")]
    private static class Menu
    {
        private static void Postfix(FejdStartup __instance)
        {
            // A null instance could not host the coroutine, and done skips every menu visit after
            // the first.
            if (done || __instance == null) return;
            // The coroutine runs on the menu object, so Unity stops it if that object is destroyed
            // or deactivated mid-pass.
            __instance.StartCoroutine(Warm());
        }
    }

    private static IEnumerator Warm()
    {
        // Arm up front so a later return to the main menu never starts a
        // second pass, even if this one fails.
        done = true;
        Stopwatch clock = Stopwatch.StartNew();
        double work = 0;
        int n = 0;
        int frames = 0;
        Stopwatch step = new();
        // Iterates a copy of the node values, so a change to Tree.Nodes during a yield cannot
        // invalidate the enumeration.
        foreach (Node node in new System.Collections.Generic.List<Node>(Tree.Nodes.Values))
        {
            step.Restart();
            try
            {
                UiKit.NodeIcon(node);
                string theme = UiKit.ThemeOf(node);
                if (theme != null) UiKit.V2Art("halo", theme);
            }
            catch (System.Exception e)
            {
                // A failing node is logged and skipped, so one bad icon does not end the whole
                // pass.
                LogOnce.Say("[Tree]", $"preload: {e.Message}");
            }
            // Only the slices are charged against the frame time; the yield's
            // own wait belongs to everything else the game is doing that frame.
            work += step.Elapsed.TotalMilliseconds;
            // Example: with 100 nodes it yields after the 40th and 80th, so frames is 2 and the
            // last 20 nodes finish in the final frame with no yield after them.
            if (++n % 40 == 0) { frames++; yield return null; }
        }
        // n = nodes visited. frames = slices. work = CPU spent on those slices.
        // wall clock = how long warming held its coroutine, not extra CPU.
        Plugin.Log?.LogInfo($"[Tree] menu image preload: nodes {n}, " +
            $"work {work / 1000:0.00} s, frames {frames}, wall clock {clock.Elapsed.TotalSeconds:0.0} s");
    }
}
