using System;
using System.Collections.Generic;
using HarmonyLib;

namespace PassiveTree;

/// <summary>
/// Встаём в такт Update локального игрока: отложенные статусы ставятся
/// там, а не посреди чужого прохода по списку активных эффектов.
///
/// Под выстрелом не встаём: сначала доходят удары, и только потом статус.
/// </summary>
public static class StatusQueue
{
    static readonly List<Action> pending = new();

    /// <summary>
    /// Null jobs are ignored.
    /// </summary>
    public static void Later(Action job)
    {
        if (job != null) pending.Add(job);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    static class Player_Update
    {
        static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) Flush();
        }
    }

    static void Flush()
    {
        if (pending.Count == 0)
            return;

        // Snapshot before clearing. Jobs queued while the flush runs wait for the next local
        // Update instead of running in this loop.
        var jobs = pending.ToArray();
        pending.Clear();

        foreach (var job in jobs)
        {
            // One failing job is logged and skipped, and the rest still run.
            try { job(); }
            catch (Exception ex) { Plugin.Log?.LogWarning("Статус не встал: " + ex.Message); }
        }
    }
}
