/*
 * Records how much physical damage armour removed from the latest hit on the local player. The
 * RPC_Damage patch marks the current thread as handling such a hit. The ApplyArmor patch compares
 * blunt, slash and pierce damage before and after armour, skipping evasion forecasts.
 */
using System;
using HarmonyLib;

namespace PassiveTree
{
    public static class DefenceLedger
    {
        [ThreadStatic] private static bool incoming;
        public static float LastPreventedPhysical { get; private set; }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Incoming
        {
            /// <summary>
            /// Saves the previous flag in __state and puts it back in Finalizer, so a nested call
            /// or an exception cannot leave the flag set.
            /// </summary>
            private static void Prefix(Character __instance, out bool __state)
            {
                __state = incoming;
                incoming = __instance != null && __instance == Player.m_localPlayer;
                if (incoming) LastPreventedPhysical = 0;
            }
            private static void Finalizer(bool __state) { incoming = __state; }
        }

        private static float Physical(HitData h)
        {
            return h.m_damage.m_blunt + h.m_damage.m_slash + h.m_damage.m_pierce;
        }

        [HarmonyPatch(typeof(HitData), "ApplyArmor", new Type[] { typeof(float) })]
        private static class Armour
        {
            private static void Prefix(HitData __instance, out float __state)
            {
                // -1 marks calls that are not counted: a hit on something other than the local
                // player, or a forecast.
                __state = incoming && !EvasionForecast.Active ? Physical(__instance) : -1;
            }
            private static void Postfix(HitData __instance, float __state)
            {
                if (__state < 0) return;
                // For example 100 physical damage before armour and 60 after record 40.
                LastPreventedPhysical = DefenceMath.Safe(__state - Physical(__instance));
            }
        }
    }
}
