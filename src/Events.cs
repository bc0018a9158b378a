using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{

    // Login tables are cleared, or the previous character's last-hit time would leak in.
    public static class Events
    {
        /// <summary>
        /// Shared across all targets; Clear resets it along with the other tables.
        /// </summary>
        private static readonly ConsecutiveTargetHits consecutive = new ConsecutiveTargetHits();

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class ExitWorld { private static void Prefix() => Events.Clear(); }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Fresh
        {
            private static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) Events.Clear(); }
        }

        public static void HitTarget(Character target)
        {
            // The hit count needed is never below 2 even if the tunable is set lower, and the hits
            // must fall within a 3-second window.
            if (target != null && consecutive.Record(target.GetInstanceID(), Time.time,
                    Mathf.Max(2, Mathf.RoundToInt(Tunables.Of("consecutive.hits"))), 3f))
                Mark(Trigger.ConsecutiveHits);
        }

        /// <summary>
        /// The table is indexed directly by (int)Trigger, so every trigger value must stay below
        /// 64.
        /// </summary>
        private const int Slots = 64;

        private static float[] NewTable()
        {
            var a = new float[Slots];
            // Starting at -1000 puts every trigger about 1000 seconds in the past, so Recently is
            // false until it is first marked.
            for (int i = 0; i < Slots; i++) a[i] = -1000f;
            return a;
        }

        private static readonly float[]                   last  = NewTable();
        private static readonly Dictionary<int, float>    aimed = new Dictionary<int, float>();
        private static readonly Dictionary<Trigger, Queue<float>> counts = new Dictionary<Trigger, Queue<float>>();

        /// <summary>
        /// The subject takes the low 9 bits, so Subject values must stay below 512 or keys collide.
        /// For example, trigger 3 with subject 5 gives (3 &lt;&lt; 9) | 5 = 1541.
        /// </summary>
        private static int Slot(Trigger t, Subject over) => ((int)t << 9) | (int)over;

        public static void Mark(Trigger t)
        {
            if (t == Trigger.None) return;
            // The plain form also feeds Count and link collection, which the aimed form below does
            // not.
            last[(int)t] = Time.time;
            Counted(t);
        if (Link.Collecting) Link.Count("t." + t, 1); }

        // a trigger aimed at something — an ignite at whom, a kill of what
        public static void Mark(Trigger t, Subject over)
        {
            if (t == Trigger.None) return;
            last[(int)t] = Time.time;
            // With no subject, only the plain timestamp is updated, and Since(t, Nothing) falls
            // back to it.
            if (over != Subject.Nothing) aimed[Slot(t, over)] = Time.time;
        }

        // seconds since the trigger last happened
        public static float Since(Trigger t) => t == Trigger.None ? 1000f : Time.time - last[(int)t];

        // "kill an enemy shot you" asks for a kill *of that archer*, not of anything
        public static float Since(Trigger t, Subject over)
        {
            // A missing trigger or a never-aimed slot reads as 1000 seconds ago, well outside any
            // window.
            if (t == Trigger.None) return 1000f;
            if (over == Subject.Nothing) return Since(t);
            return aimed.TryGetValue(Slot(t, over), out var at) ? Time.time - at : 1000f;
        }

        /// <summary>
        /// A window of zero or less means the 3-second default.
        /// </summary>
        public static bool Recently(Trigger t, float window = 0f)
            => t != Trigger.None && Since(t) <= (window > 0f ? window : 3f);
        public static bool Recently(Trigger t, Subject over, float window = 0f)
            => t != Trigger.None && Since(t, over) <= (window > 0f ? window : 3f);

        public static void Clear()
        {
            // Resets to the same far-past sentinel that NewTable uses.
            for (int i = 0; i < Slots; i++) last[i] = -1000f;
            aimed.Clear();
            consecutive.Clear();
            PassiveTree.Evasion.Reset();
            counts.Clear();
        }

        // How many times the trigger has happened in the last `window` seconds — for "if you kill
        // three enemies in a fight". Bounded, so a node can't leak memory.
        // Hits on one target can stand closer than a swing time; the rule treats that as one stroke.
        public static int Count(Trigger t, float window, float gap = 0f)
        {
            // A trigger never counted reads as 0 without creating a queue.
            if (!counts.TryGetValue(t, out var q)) return 0;
            while (q.Count > 0 && Time.time - q.Peek() > window) q.Dequeue();
            // With a gap, hits closer together than it are merged. For example, times 0, 0.2 and
            // 1.0 with a gap of 0.5 count as 2.
            if (gap <= 0f) return q.Count;
            int n = 0; float last = float.NegativeInfinity;
            foreach (var at in q) if (at - last >= gap) { n++; last = at; }
            return n;
        }

        private static void Counted(Trigger t)
        {
            // The queue keeps only the newest 16 stamps, so Count never exceeds 16.
            if (!counts.TryGetValue(t, out var q)) counts[t] = q = new Queue<float>();
            q.Enqueue(Time.time);
            while (q.Count > 16) q.Dequeue();   // few enough that the values stay exact
        }
    }
}
