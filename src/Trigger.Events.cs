/*
 * Records when each trigger last fired, both overall and against a given subject, so passive
 * effects can ask how long ago it fired or whether it fired within a window. Mark writes the
 * times, Since and Recently read them, and Count reads a short per-trigger history that only the
 * one-argument Mark fills. All state is static and shared for the session. Clear wipes it and is
 * called by Harmony patches when the network shuts down and when the local player spawns.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Events
    {
        private static readonly ConsecutiveTargetHits consecutive = new ConsecutiveTargetHits();
        /// <summary>
        /// last is indexed directly by (int)t, so every Trigger value must be below 64 or Mark
        /// throws.
        /// </summary>
        private const int Slots = 64;
        /// <summary>
        /// Every slot starts at -1000 so an unfired trigger reads as long ago: at Time.time 5,
        /// Since gives 1005 and Recently is false.
        /// </summary>
        private static readonly float[] last = NewTable();
        private static readonly Dictionary<int, float> aimed = new Dictionary<int, float>();

        private static readonly Dictionary<Trigger, Queue<float>> counts
            = new Dictionary<Trigger, Queue<float>>();

        public static void HitTarget(Character target)
        {
            if (target == null) return;
            // The tunable is rounded and raised to at least 2, so 3.4 gives 3 and 1 gives 2.
            int wanted = Mathf.Max(2, Mathf.RoundToInt(Tunables.Of("consecutive.hits")));
            if (consecutive.Record(target.GetInstanceID(), Time.time, wanted,
                3f)) Mark(Trigger.ConsecutiveHits);
        }

        private static float[] NewTable()
        {
            float[] t = new float[Slots];
            for (int i = 0; i < Slots; i++) t[i] = -1000f;
            return t;
        }

        private static int Slot(Trigger t, Subject over)
        {
            // The trigger goes above bit 9 and the subject into the low 9 bits, so trigger 3 with
            // subject 5 gives 3*512+5 = 1541. Keys stay distinct only while Subject values are
            // below 512.
            return (int)t << 9 | (int)over;
        }

        /// <summary>
        /// Only this overload feeds Count, Link and RavensVeil.
        /// </summary>
        public static void Mark(Trigger t)
        {
            if (t == Trigger.None) return;
            last[(int)t] = Time.time;
            Counted(t);
            if (Link.Collecting) Link.Count("t." + t.ToString(), 1);
            RavensVeil.Mark(t);
        }

        /// <summary>
        /// Writes only the timestamps: nothing is queued for Count and no other class is told.
        /// </summary>
        public static void Mark(Trigger t, Subject over)
        {
            if (t == Trigger.None) return;
            last[(int)t] = Time.time;
            if (over != Subject.None) aimed[Slot(t, over)] = Time.time;
        }

        public static float Since(Trigger t)
        {
            return t == Trigger.None ? 1000f : Time.time - last[(int)t];
        }

        /// <summary>
        /// Subject.None falls back to the overall time. A subject never marked reads as 1000
        /// seconds ago.
        /// </summary>
        public static float Since(Trigger t, Subject over)
        {
            if (t == Trigger.None) return 1000f;
            if (over == Subject.None) return Since(t);
            float time;
            return aimed.TryGetValue(Slot(t, over), out time) ? Time.time - time : 1000f;
        }

        public static bool Recently(Trigger t, float window = 0f)
        {
            // A window of zero or less means 3 seconds. A trigger marked at 10.0 and asked about
            // at 12.5 gives 2.5, so the result is true.
            return t != Trigger.None && Since(t) <= (window > 0f
                ? window : 3f);
        }

        public static bool Recently(Trigger t, Subject over,
            float window = 0f)
        {
            return t != Trigger.None && Since(t, over) <= (window > 0f
                ? window : 3f);
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ExitWorld
        {
            private static void Prefix() { Events.Clear(); }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Fresh
        {
            private static void Postfix(Player __instance)
            {
                // Other players spawning must not wipe the local player's timers.
                if (__instance == Player.m_localPlayer) Events.Clear();
            }
        }

        public static void Clear()
        {
            RavensVeil.ResetDefence();
            for (int i = 0; i < Slots; i++) last[i] = -1000f;
            aimed.Clear();
            consecutive.Clear();
            Evasion.Reset();
            counts.Clear();
        }

        /// <summary>
        /// Times older than the window are dequeued from the shared queue for good, so a later call
        /// with a wider window sees only what survived this one.
        /// </summary>
        public static int Count(Trigger t, float window, float gap = 0f)
        {
            Queue<float> times;
            if (!counts.TryGetValue(t, out times)) return 0;
            while (times.Count > 0 && Time.time - times.Peek() > window) times.Dequeue();
            if (gap <= 0f) return times.Count;
            // A client can see two marks for one event: its own and the
            // host's copy of it. The second lands inside the gap and
            // counts for nothing.
            int n = 0;
            // The local last starts at negative infinity so the first time always counts. With gap
            // 0.2, the times 1.00, 1.05 and 2.00 count as 2.
            float last = float.NegativeInfinity;
            foreach (float time in times)
            {
                if (time - last >= gap)
                {
                    n++;
                    last = time;
                }
            }
            return n;
        }

        /// <summary>
        /// Keeps at most 16 times per trigger, so Count never exceeds 16 whatever the window.
        /// </summary>
        private static void Counted(Trigger t)
        {
            Queue<float> times;
            if (!counts.TryGetValue(t, out times)) counts[t] = times = new Queue<float>();
            times.Enqueue(Time.time);
            while (times.Count > 16) times.Dequeue();
        }
    }
}
