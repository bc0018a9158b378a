/*
 * Turns the current progress's cooldown-recovery stat into a speed multiplier. Of divides plain
 * durations by it, and a Harmony prefix speeds up the local player's Forsaken power timer by it.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Cooldowns
    {
        public static float Rate(Subject kind)
        {
            StatSet s;
            try
            {
                s = Progress.Current?.Stats;
            }
            catch (System.Exception) { return 1f; }
            // A bonus of 0.25 gives rate 1.25, so Of(10) returns 8 seconds. The 0.5 floor means a
            // cooldown can at most double. Missing or failing stats give rate 1.
            return s == null ? 1f : Mathf.Max(0.5f, 1f + s.Get(Stat.CooldownRecoveryPct, Subjects.Of(kind)));
        }

        public static float Of(float seconds, Subject kind = Subject.PassiveEffect)
        {
            return seconds <= 0f ? seconds : seconds / Rate(kind);
        }

        [HarmonyPatch(typeof(Player), "UpdateGuardianPower")]
        private static class Forsaken
        {
            private static void Prefix(Player __instance, ref float dt)
            {
                if (__instance == Player.m_localPlayer)
                {
                    // Scaling the elapsed time, rather than the cooldown itself, makes the timer
                    // run faster.
                    dt *= Rate(Subject.ForsakenPower);
                }
            }
        }
    }
}
