/*
 * Defers status changes to a safe point. Later appends jobs to a shared list, and a Harmony
 * postfix on Player.Update flushes that list only for the local player, so jobs run there on the
 * main thread.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace PassiveTree
{
    /// <summary>Status edits deferred to a safe point on the main thread.
    ///
    /// Queued jobs run after the local player's Player.Update, so they never land inside
    /// another walk over the status list.</summary>
    public static class StatusQueue
    {
        private static readonly List<Action> pending = new List<Action>();

        /// <summary>Queues a job for the next local Player.Update.</summary>
        public static void Later(Action job)
        {
            // Null jobs are dropped here, so Flush never has to check for them.
            if (job != null) { pending.Add(job); }
        }

        /// <summary>Runs every queued job once; a failing job is logged and does not stop the rest.</summary>
        private static void Flush()
        {
            if (pending.Count == 0) { return; }
            // Snapshotting and then clearing means a job queued by a running job waits for the
            // next flush instead of growing this loop.
            var batch = pending.ToArray();
            pending.Clear();
            foreach (var job in batch)
            {
                try { job(); }
                catch (Exception ex) { Plugin.Log?.LogWarning("Status not applied: " + ex.Message); }
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update
        {
            private static void Postfix(Player __instance)
            {
                if (ReferenceEquals(__instance, Player.m_localPlayer)) { Flush(); }
            }
        }
    }
}
