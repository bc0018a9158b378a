/*
 * Records, for each attacker's ZDOID, the last time that attacker landed a direct hit on the local
 * player. Hit then answers whether a character did so within a tunable window. The RPC_Damage
 * postfix feeds Mark, and world shutdown clears the table.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Targets an enemy hit us recently. Marked from the real damage call
    // (RPC_Damage) rather than HP deltas.
    public static class RecentAttackers
    {
        /// <summary>
        /// Time of the last hit, keyed by attacker id. Entries outlive the window until pruned, so
        /// Hit checks their age on every read.
        /// </summary>
        static readonly Dictionary<ZDOID, float> marks = new Dictionary<ZDOID, float>();

        internal static readonly Tunables.Knob[] Knobs = new[] {
            new Tunables.Knob("recent.attacker-window", Stat.CritDamagePct,
                "Enemies that hit you recently: how long a hit taken marks its attacker", 4f, false, "s") };

        public static void Mark(Character attacker)
        {
            // Players are marked only when PVP is enabled.
            if (attacker == null || (attacker.IsPlayer() && !attacker.IsPVPEnabled())) return;
            ZDOID id = attacker.GetZDOID();
            if (id == ZDOID.None) return;
            // A repeated hit only refreshes the stored time.
            marks[id] = Time.time;
            // The window is tunable, so the prune matches it.
            if (marks.Count > 64)
            {
                // Pruning runs only past 64 entries and removes only those older than the window,
                // so the table can stay above 64 while all its marks are recent.
                var stale = new List<ZDOID>();
                float w = Tunables.Of("recent.attacker-window");
                foreach (var kv in marks)
                    if (Time.time - kv.Value > w) stale.Add(kv.Key);
                foreach (var id2 in stale) marks.Remove(id2);
            }
        }

        public static bool Hit(Character c)
        {
            if (c == null || marks.Count == 0) return false;
            float t;
            // Example: with a 4 s window, a mark made 3.5 s ago counts and one made 4.2 s ago does
            // not.
            return marks.TryGetValue(c.GetZDOID(), out t)
                && Time.time - t <= Tunables.Of("recent.attacker-window");
        }

        // Marks the attacker once the damage RPC has run on the local player.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class Taken
        {
            static void Postfix(Character __instance, HitData hit)
            {
                // Only direct hits that carry an attacker count, and damage the player deals to
                // itself is ignored.
                if (__instance == null || __instance != Player.m_localPlayer
                    || hit == null || !HitKinds.IsDirect(hit) || !hit.HaveAttacker()) return;
                var a = hit.GetAttacker();
                if (a != null && a != __instance) RecentAttackers.Mark(a);
            }
        }

        // The marks are world-scoped: drop them with the rest of the world state.
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        static class ExitWorld
        {
            static void Prefix() { marks.Clear(); }
        }
    }
}
