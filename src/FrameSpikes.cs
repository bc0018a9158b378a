/*
 * Watches frame times while the local player is in the world and logs a summary every 5 minutes
 * when slow frames occurred. Frame must be called once per frame. Took is called by timed steps
 * during the frame and keeps only the slowest one, which Frame reads and clears. A frame of 120 ms
 * or more is a spike; it records whether a gen-0 collection happened since the previous frame and
 * blames the slowest step if it took 20 ms or more. StartDeep also runs PerfDeep hook timing for
 * 90 s, and Frame logs and stops it when time is up.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static class FrameSpikes
    {
        private static int gcSeen = -1;
        private static float since = -1f;
        private static int spikes, withGc;
        private static float worst;
        private static float nextLine;
        private static long heapAtFirst;
        private static string slowest;
        private static double slowestMs;
        public const float SpikeMs = 120f;
        private static readonly Dictionary<string, double> frameSteps = new Dictionary<string, double>();
        private static readonly Dictionary<string, int> blamed = new Dictionary<string, int>();

        public static void Took(string what, double ms)
        {
            if (ms > slowestMs) { slowestMs = ms; slowest = what; }
        }

        public static void Frame()
        {
            float dt = Time.unscaledDeltaTime * 1e3f;
            int collections = GC.CollectionCount(0);
            // Only a change in the gen-0 count counts as a collection; the first call just records
            // the baseline.
            bool gc = gcSeen >= 0 && collections != gcSeen;
            gcSeen = collections;
            string named = slowest;
            double namedMs = slowestMs;
            slowest = null;
            slowestMs = 0;
            // Leaving the world clears since, so the next entry starts a new grace period and heap
            // baseline.
            if (Player.m_localPlayer == null) { since = -1f; return; }
            if (since < 0f)
            {
                since = Time.unscaledTime;
                heapAtFirst = GC.GetTotalMemory(false);
                nextLine = since + 3e2f;
                return;
            }
            // Skips the first 120 seconds after entry; SpikeMs is compared with a time in seconds
            // here.
            if (Time.unscaledTime - since < SpikeMs) return;
            if (dt >= SpikeMs)
            {
                spikes++;
                if (gc) withGc++;
                if (dt > worst) worst = dt;
                if (named != null && namedMs >= 2e1f)
                {
                    int n; blamed.TryGetValue(named, out n); blamed[named] = n + 1;
                }
            }

            Deep();
            if (Time.unscaledTime >= nextLine)
            {
                nextLine = Time.unscaledTime + 3e2f;
                // Counters are reset only after a report, and a window without spikes logs
                // nothing.
                if (spikes > 0) { Report(); Reset(); }
            }
        }

        public const int WarnSpikes = 10;

        private static void Report()
        {
            string line = "[Кадры] " + Line();
            // Warns when a step was blamed or there were at least WarnSpikes spikes; otherwise it
            // logs at info level.
            if (blamed.Count > 0 || spikes >= WarnSpikes) Plugin.Log?.LogWarning(line);
            else Plugin.Log?.LogInfo(line);
        }

        private static float deepUntil = -1f;

        public static string StartDeep()
        {
            // Refuses while PerfDeep is running or an earlier window has not been reported yet.
            if (PerfDeep.Running || deepUntil > 0f) return "hook timing is already running";
            try
            {
                int hooks = PerfDeep.Start();
                deepUntil = Time.unscaledTime + 9e1f;
                return "timing " + hooks + " hooks for 90 s (the game stalls for a few seconds now and when it ends); the report goes to the log";
            }
            catch (Exception err)
            {
                // On failure, stops PerfDeep and returns the exception message as the reply.
                PerfDeep.Stop();
                return err.Message;
            }
        }

        private static void Deep()
        {
            // Runs only from Frame past the grace period, so the report waits until the player is
            // in the world after the 90 s window.
            if (deepUntil <= 0f || Time.unscaledTime < deepUntil) return;
            deepUntil = -1f;
            try { Plugin.Log?.LogWarning("[Кадры] hooks by their slowest call over 90 s: " + PerfDeep.Report(15, true)); }
            catch (Exception err) { Plugin.Log?.LogWarning("[Кадры] " + err.Message); }
            PerfDeep.Stop();
        }

        private static void Reset()
        {
            spikes = withGc = 0; worst = 0f;
            blamed.Clear();
        }

        public static string Line()
        {
            long heap = GC.GetTotalMemory(false);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(string.Format("frames over {0:0} ms in the last 5 min: {1} (worst {2:0} ms), with a garbage collection in them: {3}; ",
                SpikeMs, spikes, worst, withGc));
            // Both figures use integer division into whole MB; the change since entry is signed,
            // e.g. +12 or -3.
            sb.Append(string.Format("mono heap {0} MB ({1:+0;-0;0} MB since entering the world)", heap / 1048576L, (heap - heapAtFirst) / 1048576L));
            if (blamed.Count > 0)
            {
                List<KeyValuePair<string, int>> all = new List<KeyValuePair<string, int>>(blamed);
                all.Sort((a, b) => b.Value.CompareTo(a.Value));
                sb.Append("; our step over 20 ms in them:");
                // Lists up to five steps, most blamed first, each as its name followed by x and
                // its count.
                for (int i = 0; i < all.Count && i < 5; i++) sb.Append(' ').Append(all[i].Key).Append(" x").Append(all[i].Value).Append(',');
            }
            else sb.Append("; none of our frame steps took over 20 ms in them");
            return sb.ToString();
        }
    }
}
