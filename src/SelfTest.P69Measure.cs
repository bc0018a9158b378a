/*
 * Measures the cost of the mod's frame work from inside a running game session. Perf1020 builds a
 * crafting scene, installs timing patches and then runs P20Run three times: with the cache,
 * without it, and with other mods' patches lifted. Every patch, spawned object and cache switch is
 * undone in a finally block. The P69 helpers wrap the mod's own per-frame hooks in a stopwatch and
 * count log lines by kind. P69Measure reports those figures over a span of frames, and P69Closed
 * checks that the mod's cameras and canvases are shut.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // silent Pre/Post around every wrapped hook
        static void P69Pre(out long __state)
        {
            // A zero state marks a call made while measuring was off. Harmony passes __state from
            // this prefix to the postfix of the same wrapped method.
            __state = p69On ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        }

        static void P69Post(long __state, MethodBase __originalMethod)
        {
            // Calls that started while measuring was off, or that lack an original method, are
            // skipped.
            if (__state == 0 || __originalMethod == null) return;
            long t = System.Diagnostics.Stopwatch.GetTimestamp() - __state;
            // The first call creates the stat entry. Its label comes from p69Names when present;
            // otherwise the declaring type's full name is joined to the method name.
            if (!p69Stats.TryGetValue(__originalMethod, out var s)) p69Stats[__originalMethod] = s = new P69Stat { Name = p69Names.TryGetValue(__originalMethod, out var n) ? n : __originalMethod.DeclaringType?.FullName + "." + __originalMethod.Name };
            s.Ticks += t;
            s.Calls++;
        }

        // wraps our own hooks on the frame methods, then the frame methods of this assembly's MonoBehaviours; returns how many methods ended up wrapped
        static int P69Wrap(Harmony h)
        {
            // The prefix at 800 starts the clock before most hooks, and the postfix at 0 stops it
            // after normal-priority postfixes.
            HarmonyMethod pre = new HarmonyMethod(typeof(SelfTest), "P69Pre") { priority = 800 }, post = new HarmonyMethod(typeof(SelfTest), "P69Post") { priority = 0 };
            var todo = new HashSet<MethodBase>();
            foreach (var m in HarmonyLib.Harmony.GetAllPatchedMethods().ToList())
            {
                // Only patched methods whose name is listed in P69Frame are examined.
                if (m == null || Array.IndexOf(P69Frame, m.Name) < 0) continue;
                var info = HarmonyLib.Harmony.GetPatchInfo(m);
                if (info == null) continue;
                foreach (var f in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
                {
                    if (f.owner != "prirazo.pathofselnotix" || f.PatchMethod == null || !todo.Add(f.PatchMethod)) continue;
                    p69Names[f.PatchMethod] = m.DeclaringType?.Name + "." + m.Name + " <- " + f.PatchMethod.DeclaringType?.FullName?.Replace("PassiveTree.", "") + "." + f.PatchMethod.Name;
                }
            }
            Type[] types;
            // If some types fail to load, the ones that did load are still scanned.
            try { types = typeof(Plugin).Assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
            {
                if (t == null || t.IsGenericTypeDefinition || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                foreach (var nm in new[] { "Update", "LateUpdate", "FixedUpdate", "OnGUI" })
                {
                    // DeclaredOnly with no parameters finds only the parameterless frame method
                    // declared on the type itself, so an inherited Update is not picked up again
                    // through a subclass.
                    var m = t.GetMethod(nm, BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (m == null || m.IsAbstract || m.ContainsGenericParameters || !todo.Add(m)) continue;
                    p69Names[m] = t.FullName?.Replace("PassiveTree.", "") + "." + nm;
                }
            }
            int n = 0;
            foreach (var m in todo)
            {
                // A method that cannot be patched is logged by label and left out of the returned
                // count.
                try { h.Patch(m, pre, post); n++; }
                catch (Exception e) { Line("  (not wrapped " + (p69Names.TryGetValue(m, out var nm) ? nm : m.Name) + ": " + e.GetType().Name + ")"); }
            }
            return n;
        }

        /// <summary>
        /// Times the wrapped hooks over a number of frames and prints the frame cost, the log
        /// deltas, the 15 costliest hooks and per-method hook groups.
        /// </summary>
        static System.Collections.IEnumerator P69Measure(string what, int frames)
        {
            p69Stats.Clear();
            // Baselines are taken so the report shows only the log lines raised during this span.
            int font0 = p69Font, attach0 = p69Attach, logs0 = p69Logs;
            p69On = true;
            float total = 0, worst = 0;
            int n = 0;
            for (int i = 0; i < frames; i++)
            {
                yield return null;
                float dt = Time.unscaledDeltaTime;
                total += dt;
                worst = Mathf.Max(worst, dt);
                n++;
            }
            p69On = false;
            // tms converts stopwatch ticks to milliseconds; with a frequency of 10,000,000 per
            // second, one tick is 0.0001 ms.
            double a = 1.0 / Math.Max(1, n), tms = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Nested wrapped hooks count in both the inner and the outer entry, so this sum can be
            // more than the real cost.
            double ours = p69Stats.Values.Sum(s => s.Ticks) * tms * a;
            Line("  " + what + ": " + n + " frames, frame avg " + (total / Math.Max(1, n) * 1000).ToString("0.00") + " ms, worst " + (worst * 1000).ToString("0.0") + " ms; our wrapped hooks "
                + ours.ToString("0.000") + " ms/frame (nested hooks counted in each); log lines " + (p69Logs - logs0) + ", TMP font warnings " + (p69Font - font0) + ", missing attach " + (p69Attach - attach0));
            foreach (var s in p69Stats.Values.OrderByDescending(x => x.Ticks).Take(15))
                Line("    " + (s.Ticks * tms * a).ToString("0.000").PadLeft(8) + " ms/frame  " + (s.Calls * a).ToString("0.#").PadLeft(5) + " calls/frame  " + s.Name);
            // each patched method's share: the sum of every hook we saw on it
            foreach (var g in p69Stats.Values.Where(x => x.Name.Contains(" <- ")).GroupBy(x => x.Name.Substring(0, x.Name.IndexOf(" <- "))).Where(g => g.Count() >= 8).OrderByDescending(g => g.Sum(x => x.Ticks)).Take(4))
                Line("    all " + g.Count() + " hooks on " + g.Key + ": " + (g.Sum(x => x.Ticks) * tms * a).ToString("0.000") + " ms/frame, the cheapest " + (g.Min(x => x.Ticks) * tms * a * 1000).ToString("0.0") + " us/frame");
        }

        // an object's own path up to a few ancestors, so a hunt names the mod that owns it
        static string P69Path(Transform t, int depth)
        {
            var names = new List<string>();
            // Walks up the parents until it reaches depth names or the root, then reverses them so
            // the path reads from the top down. For Root/A/B/C with depth 3, the path is "A/B/C".
            for (var p = t; p != null && names.Count < depth; p = p.parent) names.Add(p.name);
            names.Reverse();
            return string.Join("/", names);
        }
    }
}
