/*
 * Suppresses ZLog.Log output while an action passed to Run executes; depth counts nested Run calls
 * so muting lasts until the outermost one ends.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // While a wrapped action runs, lines sent through ZLog.Log are dropped.
    public static partial class QuietLog
    {
        static int depth;

        public static bool On => depth > 0;

        // Writes one line to the plugin's log.
        public static void Summary(string line)
        {
            Plugin.Log?.LogInfo(line);
        }

        public static void Run(System.Action act)
        {
            depth++;
            // The finally block lowers depth even when act throws, so logging is never left muted.
            try { act(); }
            finally { depth--; }
        }

        [HarmonyPatch(typeof(ZLog), nameof(ZLog.Log))]
        static class Mute
        {
            static bool Prefix() => depth == 0;
        }
    }
}
