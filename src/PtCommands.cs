/*
 * Two profilers for the mod. Perf sums milliseconds and call counts under names that callers pass
 * to Took, and counts frames through Frame. Its Line summarizes the costliest steps alongside
 * frame rate and the number of living non-player characters. PerfDeep instead patches the mod's
 * own Harmony patch methods and MonoBehaviour update methods at runtime with a timing prefix and
 * finalizer. Its Report then ranks those methods per frame, and Stop removes the timing patches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Замер шагов мода по именам: время и число вызовов, итог по кадрам и существам рядом.
    /// </summary>
    public static class Perf
    {
        /// <summary>
        /// Only gates Frame; Took records regardless of this flag.
        /// </summary>
        public static bool On;
        /// <summary>
        /// Clock reading taken at Start; Line measures elapsed time from it.
        /// </summary>
        private static double startedAt;
        private static int frames;

        private static readonly Dictionary<string, double> spent = new Dictionary<string, double>();
        private static readonly Dictionary<string, int> calls = new Dictionary<string, int>();
        private static readonly Stopwatch clock = new Stopwatch();

        public static void Start()
        {
            spent.Clear();
            calls.Clear();
            frames = 0;
            // Stopwatch.Start resumes without resetting, so startedAt is taken as a baseline
            // rather than assuming zero.
            if (!clock.IsRunning) clock.Start();
            startedAt = clock.Elapsed.TotalSeconds;
            On = true;
        }

        public static void Stop()
        {
            On = false;
            // Stopping the clock freezes elapsed time, so a Line after Stop reports the finished
            // window.
            clock.Stop();
        }

        public static void Took(string what, double ms)
        {
            spent.TryGetValue(what, out double total);
            spent[what] = total + ms;
            calls.TryGetValue(what, out int n);
            calls[what] = n + 1;
        }

        public static void Frame()
        {
            if (On) frames++;
        }

        public static string Line()
        {
            // Before any session this returns a usage hint. After Stop, the last results stay
            // readable because frames is kept.
            if (!On && frames == 0)
                return "замер не включён: pt_perf on, походить рядом с врагами, потом pt_perf";
            // Elapsed time is floored at 1 ms to keep the rates finite.
            double elapsed = Mathf.Max(0.001f, (float)(clock.Elapsed.TotalSeconds - startedAt));
            var rows = new List<KeyValuePair<string, double>>(spent);
            rows.Sort((a, b) => b.Value.CompareTo(a.Value));
            var sb = new StringBuilder();
            sb.Append(string.Format("за {0:0.#} с: кадров {1} ({2:0.#}/с), существ рядом {3}",
                elapsed, frames, frames / elapsed, Creatures()));
            double total = 0;
            foreach (var kv in rows) total += kv.Value;
            // Percent of wall time is ms / seconds / 10; for example, 500 ms over 10 s is 5%.
            sb.Append(string.Format(", шаги мода {0:0.#} мс ({1:0.##}% времени)", total, total / elapsed / 10.0));
            int shown = 0;
            foreach (var kv in rows)
            {
                // Rows are sorted by time, so the loop stops after six rows or at the first step
                // under 1 ms.
                if (shown++ >= 6 || kv.Value < 1.0) break;
                calls.TryGetValue(kv.Key, out int n);
                sb.Append(string.Format("\n  {0}: {1:0.#} мс за {2} вызовов", kv.Key, kv.Value, n));
            }
            return sb.ToString();
        }

        private static int Creatures()
        {
            List<Character> all = Character.GetAllCharacters();
            if (all == null) return 0;
            int n = 0;
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && !all[i].IsPlayer() && !all[i].IsDead()) n++;
            return n;
        }
    }

    /// <summary>
    /// Замер стоимости Harmony-патчей и Update-методов мода по отдельным методам.
    /// Включается на время замера и снимается после.
    /// </summary>
    public static class PerfDeep
    {
        /// <summary>
        /// A separate Harmony instance, so Stop removes only the timing patches; non-null means a
        /// session is running.
        /// </summary>
        private static Harmony h;
        private static int frame0;
        private static double t0;
        /// <summary>
        /// Per-thread stack of start ticks; nested timed calls pop their own start first.
        /// </summary>
        [ThreadStatic] private static Stack<long> starts;

        public static bool Running => h != null;

        public static int Start()
        {
            // A second Start while running patches nothing and returns 0.
            if (h != null) return 0;
            h = new Harmony("prirazo.pathofselnotix.perfdeep");
            spent.Clear();
            frame0 = Time.frameCount;
            t0 = clock.Elapsed.TotalSeconds;
            // Priority.First makes the timing prefix run before other prefixes on the same method.
            var pre = new HarmonyMethod(typeof(PerfDeep), nameof(Begin)) { priority = Priority.First };
            int n = 0;
            foreach (Type t in typeof(PerfDeep).Assembly.GetTypes())
            {
                if (t == typeof(PerfDeep)) continue;
                // Methods named Prefix, Postfix or Finalizer are picked only in types carrying
                // HarmonyPatch; methods with the prefix or postfix attributes are picked in any
                // type.
                bool patched = t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0;
                foreach (MethodInfo m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static
                    | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    bool byName = patched && (m.Name == "Prefix" || m.Name == "Postfix" || m.Name == "Finalizer");
                    bool annotated = m.GetCustomAttributes(typeof(HarmonyPrefix), false).Length > 0
                        || m.GetCustomAttributes(typeof(HarmonyPostfix), false).Length > 0;
                    // Generic methods cannot be patched as open definitions, so they are skipped.
                    if (!(byName || annotated) || m.IsGenericMethodDefinition || m.ContainsGenericParameters) continue;
                    // Methods that fail to patch are skipped, and n counts only successful
                    // patches.
                    try { h.Patch(m, prefix: pre, finalizer: new HarmonyMethod(
                        typeof(PerfDeep), nameof(Done))); n++; }
                    catch (Exception) { }
                }
                // Unity update and OnGUI callbacks declared on MonoBehaviour types are timed as
                // well.
                if (!typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                foreach (string name in new[] { "Update", "LateUpdate", "FixedUpdate", "OnGUI" })
                {
                    MethodInfo m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance
                        | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (m == null || m.IsGenericMethodDefinition || t.ContainsGenericParameters) continue;
                    try { h.Patch(m, prefix: pre, finalizer: new HarmonyMethod(
                        typeof(PerfDeep), nameof(Done))); n++; }
                    catch (Exception) { }
                }
            }
            return n;
        }

        // Миллисекунды, число вызовов и самый долгий вызов по методам.
        private static readonly Dictionary<MethodBase, (double ms, int calls, double peakMs)> spent
            = new Dictionary<MethodBase, (double, int, double)>();
        /// <summary>
        /// Started when the class loads and never stopped; Start takes t0 from it.
        /// </summary>
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>
        /// Pushes the tick count when a timed method is entered.
        /// </summary>
        private static void Begin()
        {
            (starts ?? (starts = new Stack<long>())).Push(clock.ElapsedTicks);
        }

        private static void End() { }

        // Финализатор вызывается и при исключении, поэтому замер закрывается всегда.
        private static void Done(MethodBase __originalMethod)
        {
            // Without a pushed start, nothing is recorded.
            if (starts == null || starts.Count == 0) return;
            // Ticks become milliseconds as the difference × 1000 / Frequency.
            double ms = (clock.ElapsedTicks - starts.Pop()) * 1000.0 / Stopwatch.Frequency;
            // The start is popped even when the method is unknown, which keeps the stack paired.
            if (__originalMethod == null) return;
            spent.TryGetValue(__originalMethod, out var v);
            // Adds the time, counts the call and keeps the longest single call.
            spent[__originalMethod] = (v.ms + ms, v.calls + 1, Math.Max(v.peakMs, ms));
        }

        public static string Report(int top = 25) => Report(top, false);

        public static string Report(int top, bool byPeak)
        {
            // Elapsed time is floored at 1 ms and frames at 1, so the per-frame and per-second
            // figures never divide by zero.
            double elapsed = Math.Max(0.001f, (float)(clock.Elapsed.TotalSeconds - t0));
            int frames = Math.Max(1, Time.frameCount - frame0);
            var rows = new List<KeyValuePair<MethodBase, (double ms, int n, double peak)>>(spent);
            // byPeak ranks by the slowest single call instead of by total time.
            if (byPeak) rows.Sort((a, b) => b.Value.peak.CompareTo(a.Value.peak));
            else rows.Sort((a, b) => b.Value.ms.CompareTo(a.Value.ms));
            double total = 0;
            foreach (var kv in rows) total += kv.Value.ms;
            var sb = new StringBuilder();
            sb.Append(string.Format("perf: {0:0.#} s, {1} frames ({2:0.#} fps), mod patches {3:0.#} ms = {4:0.###} ms/frame",
                elapsed, frames, frames / elapsed, total, total / frames));
            for (int i = 0; i < rows.Count && i < top; i++)
            {
                MethodBase m = rows[i].Key;
                var v = rows[i].Value;
                sb.Append(string.Format("\n  {0}.{1}: {2:0.###} ms/frame, {3:0.#} calls/frame, slowest call {4:0.#} ms",
                    m.DeclaringType?.FullName, m.Name, v.ms / frames, (float)v.n / frames, v.peak));
            }
            return sb.ToString();
        }

        public static void Stop()
        {
            // Recorded times stay after unpatching until the next Start clears them.
            h?.UnpatchSelf();
            h = null;
        }
    }
}
