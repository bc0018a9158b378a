/*
 * Tracks reload cycles by the weapon item kept in cycle. The QueueReloadAction prefix records
 * whether the local player had no reload queued yet, and only then does the postfix find the new
 * reload action, open a cycle for its item, raise ReloadStart and roll the chance. An open cycle
 * for the same item stops a re-queued reload from rolling again until SetWeaponLoaded or a local
 * spawn clears it.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// ---------- Instant Reload ----------
//
// When the local player queues a reload, ReloadStart fires and InstantActionChance is rolled once
// per reload cycle. On success the reload's stamina and eitr drain are charged up front and the
// queued action is emptied so it completes at once. The cycle ends when the weapon is loaded.

public static class InstantReload
{
    /// <summary>
    /// Item of the open reload cycle; null when none is open.
    /// </summary>
    private static ItemDrop.ItemData cycle;

    /// <summary>
    /// Returns the first reload action in the queue, or null when none is queued.
    /// </summary>
    private static Player.MinorActionData Queued(Player player)
    {
        foreach (Player.MinorActionData action in player.m_actionQueue) { if (action.m_type == Player.MinorActionData.ActionType.Reload) { return action; } }
        return null;
    }

    [HarmonyPatch(typeof(Player), "QueueReloadAction")]
    private static class Queue
    {
        private static void Prefix(Player __instance, out bool __state)
        {
            // The prefix runs before the reload is queued, so a reload already waiting makes this
            // false and the postfix does nothing.
            __state = __instance == Player.m_localPlayer && Queued(__instance) == null;
        }

        private static void Postfix(Player __instance, bool __state)
        {
            if (!__state) { return; }
            Player.MinorActionData action = InstantReload.Queued(__instance);
            // A reload of the cycle's own item returns here, before the trigger fires or the
            // chance is rolled.
            if (action == null || action.m_item == null || action.m_item == InstantReload.cycle) { return; }

            // The cycle opens and ReloadStart fires even when there are no stats to roll with.
            InstantReload.cycle = action.m_item;
            EventNet.Local(Trigger.ReloadStart);

            StatSet stats = Progress.Current?.Stats;
            if (stats == null) { return; }
            Subjects fighting = Subjects.Fighting(WeaponAffixes.For(action.m_item, true, false, __instance));
            // Example: with a clamped chance of 0.25, a roll of 0.3 returns here and a roll of 0.1
            // goes on to the instant reload.
            float chance = StatText.Clamp(Stat.InstantActionChance, stats.Get(Stat.InstantActionChance, fighting.On(Trigger.ReloadStart)));
            if (chance <= 0f || Random.value >= chance) { return; }

            // The stat is spent only after a successful roll.
            stats.Spend(Stat.InstantActionChance, Trigger.ReloadStart);

            // Charge the full drain now, then empty the action so it completes at once.
            if (action.m_staminaDrain > 0f) { __instance.UseStamina(action.m_staminaDrain * action.m_duration); }
            // Drains are rates over the action's duration: a stamina drain of 4 over 2.5 seconds
            // charges 10 at once.
            if (action.m_eitrDrain > 0f) { __instance.UseEitr(action.m_eitrDrain * action.m_duration); }
            // Zeroing the drains after charging them keeps the emptied action from charging a
            // second time.
            action.m_staminaDrain = 0f;
            action.m_eitrDrain = 0f;
            action.m_duration = 0f;
        }
    }

    [HarmonyPatch(typeof(Player), "SetWeaponLoaded")]
    private static class Loaded
    {
        private static void Postfix(Player __instance, ItemDrop.ItemData weapon)
        {
            // Any weapon loaded by the local player closes the cycle, not only the cycle's own
            // item.
            if (__instance == Player.m_localPlayer && weapon != null) { cycle = null; }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class Fresh
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) { cycle = null; }
        }
    }
}
