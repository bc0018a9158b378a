/*
 * Two profilers for the mod's own cost, read out as text. Perf gathers named durations added
 * through Took and frames counted through Frame since Start, and Line lists the six largest.
 * PerfDeep instead wraps the assembly's patch methods and MonoBehaviour updates with a timing
 * prefix and finalizer through its own Harmony instance. Its Report gives per-frame cost until
 * Stop removes those wrappers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace PassiveTree
{
    // Timing of the mod's own steps over a measured window, reported to
    // players. Enabled while pt_perf is on; near free otherwise.
    public static class Perf
    {
        /// <summary>
        /// Gates Frame only; Took records whether or not it is set.
        /// </summary>
        public static bool On;
        private static readonly Dictionary<string, double> spent = new Dictionary<string, double>();
        private static readonly Dictionary<string, int> calls = new Dictionary<string, int>();
        private static readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// Seconds on clock at Start; the clock keeps running across restarts, so each window is
        /// measured by difference.
        /// </summary>
        private static double startedAt;
        private static int frames;

        /// <summary>
        /// Clears totals and opens a new window; the clock is started only the first time.
        /// </summary>
        public static void Start()
        {
            spent.Clear();
            calls.Clear();
            frames = 0;
            if (!clock.IsRunning)
                clock.Start();
            startedAt = clock.Elapsed.TotalSeconds;
            On = true;
        }

        public static void Stop()
        {
            On = false;
        }

        /// <summary>
        /// Adds ms to the named step's total and one to its call count, starting both from zero for
        /// a new name.
        /// </summary>
        public static void Took(string what, double ms)
        {
            double accumulated;
            spent.TryGetValue(what, out accumulated);
            spent[what] = accumulated + ms;
            int count;
            calls.TryGetValue(what, out count);
            calls[what] = count + 1;
        }

        public static void Frame()
        {
            if (On)
                frames++;
        }

        /// <summary>
        /// Reports on the window since Start even after Stop, provided a frame was counted; Stop
        /// does not freeze the elapsed time, so the seconds keep growing.
        /// </summary>
        public static string Line()
        {
            if (!On && frames == 0)
                return "sampling not on: pt_perf on, walk near enemies, then pt_perf";
            // Held to at least a millisecond, so the rates below never divide by zero.
            double seconds = Mathf.Max(0.001f, (float)(clock.Elapsed.TotalSeconds - startedAt));
            List<KeyValuePair<string, double>> list = new List<KeyValuePair<string, double>>(spent);
            list.Sort((a, b) => b.Value.CompareTo(a.Value));
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("over {0:0.#} s: frames {1} ({2:0.#}/s), creatures nearby {3}", new object[]
            {
                seconds, frames, frames / seconds, Creatures()
            }));
            double total = 0.0;
            foreach (KeyValuePair<string, double> pair in list)
                total += pair.Value;
            // Milliseconds over seconds, divided by ten, is a percentage: 50 ms in 10 s gives 0.5%
            // of time.
            sb.Append(string.Format(", mod steps {0:0.#} ms ({1:0.##}% of time)",
                total, total / seconds / 10.0));
            int shown = 0;
            foreach (KeyValuePair<string, double> pair in list)
            {
                // The list is sorted largest first, so this shows at most six steps and stops at
                // the first one under a millisecond.
                if (shown++ >= 6 || pair.Value < 1.0)
                    break;
                int count;
                calls.TryGetValue(pair.Key, out count);
                sb.Append(string.Format("\n  {0}: {1:0.#} ms in {2} calls",
                    pair.Key, pair.Value, count));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Counts living characters other than players.
        /// </summary>
        private static int Creatures()
        {
            List<Character> all = Character.GetAllCharacters();
            if (all == null)
                return 0;
            int count = 0;
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && !all[i].IsPlayer() && !all[i].IsDead())
                    count++;
            return count;
        }
    }

    // Deep profiler: wraps this assembly's Harmony patch methods and the
    // update methods of its MonoBehaviours with a Stopwatch prefix and
    // finalizer to accumulate inclusive time per method. Stop removes every
    // patch it made.
    public static class PerfDeep
    {
        /// <summary>
        /// Non-null exactly while the wrappers are in place; UnpatchSelf removes only the patches
        /// this instance applied.
        /// </summary>
        private static Harmony h;
        private static int frame0;
        private static double t0;
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Per original method: total ms, call count and slowest call in ms.
        /// </summary>
        private static readonly Dictionary<MethodBase, (double, int, double)> spent =
            new Dictionary<MethodBase, (double, int, double)>();

        public static bool Running => (object)h != null;

        // Patches every static Prefix, Postfix or Finalizer on a HarmonyPatch
        // type in this assembly and every method marked HarmonyPrefix or
        // HarmonyPostfix, then the Update/LateUpdate/FixedUpdate/OnGUI declared
        // on each MonoBehaviour subclass. Skips generic definitions. Returns
        // the patch count.
        public static int Start()
        {
            // A second Start while running patches nothing and returns 0.
            if ((object)h != null)
                return 0;
            h = new Harmony("prirazo.pathofselnotix.perfdeep");
            spent.Clear();
            frame0 = UnityEngine.Time.frameCount;
            t0 = clock.Elapsed.TotalSeconds;
            // Priority.First makes the timing prefix run before any other prefix on the same
            // method.
            var pre = new HarmonyMethod(typeof(PerfDeep), nameof(Begin)) { priority = Priority.First };
            int n = 0;
            foreach (var ty in typeof(PerfDeep).Assembly.GetTypes())
            {
                if (ty == typeof(PerfDeep)) continue;
                bool hasSig = ty.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0;
                const BindingFlags any = BindingFlags.Static
                    | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                foreach (var m in ty.GetMethods(any))
                {
                    bool ours = (hasSig && (m.Name == "Prefix" || m.Name == "Postfix"
                        || m.Name == "Finalizer"))
                        || m.GetCustomAttributes(typeof(HarmonyPrefix), false).Length > 0
                        || m.GetCustomAttributes(typeof(HarmonyPostfix), false).Length > 0;
                    if (!ours || m.IsGenericMethodDefinition || m.ContainsGenericParameters) continue;
                    try
                    {
                        // The finalizer runs even when the wrapped method throws, which keeps the
                        // start stack balanced.
                        h.Patch(m, prefix: pre, finalizer: new HarmonyMethod(typeof(PerfDeep), nameof(Done)));
                        n++;
                    }
                    catch (Exception)
                    {
                        // Unpatchable method; leave it unwrapped.
                    }
                }
                // Only MonoBehaviour subclasses get their own parameterless update methods
                // wrapped; inherited ones are left out by DeclaredOnly.
                if (!typeof(UnityEngine.MonoBehaviour).IsAssignableFrom(ty)) continue;
                foreach (string name in new[] { "Update", "LateUpdate", "FixedUpdate", "OnGUI" })
                {
                    var mb = ty.GetMethod(name, BindingFlags.Instance | BindingFlags.DeclaredOnly
                        | BindingFlags.Public | BindingFlags.NonPublic
                        , null, System.Type.EmptyTypes, null);
                    if (mb == null || mb.IsGenericMethodDefinition || ty.ContainsGenericParameters)
                        continue;
                    try
                    {
                        h.Patch(mb, prefix: pre, finalizer: new HarmonyMethod(typeof(PerfDeep), nameof(Done)));
                        n++;
                    }
                    catch (Exception) { }
                }
            }
            return n;
        }

        /// <summary>
        /// Start ticks per thread, kept on a stack so that nested wrapped calls each pop their own
        /// start.
        /// </summary>
        [ThreadStatic]
        private static Stack<long> starts;

        private static void Begin() => (starts ?? (starts = new Stack<long>())).Push(clock.ElapsedTicks);

        private static void End()
        {
        }

        private static void Done(MethodBase __originalMethod)
        {
            if (starts == null || starts.Count == 0) return;
            // Inclusive time: a nested wrapped call counts for both the caller and the callee.
            double ms = (clock.ElapsedTicks - starts.Pop()) * 1000.0
                / Stopwatch.Frequency;
            // The start is popped before this check, so the stack stays balanced even when no
            // original method is given.
            if (__originalMethod == null) return;
            spent.TryGetValue(__originalMethod, out (double, int, double) cur);
            spent[__originalMethod] = (cur.Item1 + ms, cur.Item2 + 1, Math.Max(cur.Item3, ms));
        }

        public static string Report(int top = 25)
        {
            return Report(top, false);
        }

        // Top inclusive-time contributors, per-frame costs. byPeak sorts by the
        // worst single call instead of the total: a hitch is a tall spike, a big
        // total can be a thousand cheap calls.
        public static string Report(int top, bool byPeak)
        {
            // At least one millisecond and one frame, so the per-frame and per-second figures stay
            // finite.
            double seconds = Mathf.Max(0.001f, (float)(clock.Elapsed.TotalSeconds - t0));
            int frames = Mathf.Max(1, UnityEngine.Time.frameCount - frame0);
            var list = new List<KeyValuePair<MethodBase, (double, int, double)>>(spent);
            if (byPeak)
                list.Sort((a, b) => b.Value.Item3.CompareTo(a.Value.Item3));
            else
                list.Sort((a, b) => b.Value.Item1.CompareTo(a.Value.Item1));
            double total = 0;
            foreach (var kv in list)
                total += kv.Value.Item1;
            var sb = new StringBuilder();
            sb.Append($"perf: {seconds:0.#} s, {frames} frames ({frames / seconds:0.#} fps), " +
                $"mod patches {total:0.#} ms = {total / frames:0.###} ms/frame");
            // Each line gives ms per frame from the total, calls per frame, and the slowest single
            // call.
            for (int i = 0; i < list.Count && i < top; i++)
            {
                var k = list[i].Key;
                var (ms, count, peak) = list[i].Value;
                sb.Append($"\n  {k.DeclaringType?.FullName}.{k.Name}: {ms / frames:0.###} ms/frame, " +
                    $"{(float)count / (float)frames:0.#} calls/frame, slowest call {peak:0.#} ms");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Removes every wrapper; a later Start clears the totals and begins a new window.
        /// </summary>
        public static void Stop()
        {
            h?.UnpatchSelf();
            h = null;
        }
    }
}
