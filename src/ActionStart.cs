/*
 * Remembers whether health, stamina and eitr were full when the local player's attack began, so
 * full-pool conditions can stay true for the whole swing after the attack spends them. The
 * StartAttack prefix captures the flags and sets Beginning. Its postfix or finalizer restores the
 * earlier values when the attack did not start or threw. The per-frame Update postfix stamps Ended
 * when attacking stops and clears the flags one second later. Each change calls
 * Conditions.Invalidate so the cached mask is rebuilt.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class ActionStart
{
    private static bool was;

    public static bool Health;
    public static bool Stamina;
    public static bool Eitr;
    /// <summary>
    /// Starting at -10 means Time.time - Ended is already at least 10, so no one-second grace
    /// window is open before the first attack.
    /// </summary>
    public static float Ended = -10f;

    internal static bool Beginning;

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    private static class Begin
    {
        private static void Prefix(Humanoid __instance,
            out (bool mine, bool h, bool s, bool e, bool was) __state)
        {
            var player = __instance as Player;
            var mine = player != null && player == Player.m_localPlayer;
            // The tuple keeps the earlier values, Beginning included, so Postfix and Finalizer
            // restore them instead of resetting to false.
            __state = (mine, Health, Stamina, Eitr, Beginning);
            if (!mine)
                return;
            Health = Levels.IsFull(
                player.GetHealth(),
                player.GetMaxHealth());
            Stamina = Levels.IsFull(
                player.GetStamina(),
                player.GetMaxStamina());
            Eitr = Levels.IsFull(
                player.GetEitr(),
                player.GetMaxEitr());
            Beginning = true;
            Conditions.Invalidate();
        }

        // An attack that did not start restores the flags captured before it.
        private static void Postfix(bool __result,
            (bool mine, bool h, bool s, bool e, bool was) __state)
        {
            if (!__state.mine)
                return;
            if (!__result)
            {
                Health = __state.h;
                Stamina = __state.s;
                Eitr = __state.e;
            }
            if (__result)
                Ended = Time.time;
            Beginning = __state.was;
            Conditions.Invalidate();
        }

        private static void Finalizer(
            System.Exception __exception,
            (bool mine, bool h, bool s, bool e, bool was) __state)
        {
            if (__exception == null || !__state.mine)
                return;
            Health = __state.h; Stamina = __state.s; Eitr = __state.e;
            Beginning = __state.was;
            Conditions.Invalidate();
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Track
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
                return;
            var attacking =
                __instance.InAttack() || __instance.IsDrawingBow();
            if (was && !attacking)
                Ended = Time.time;
            // Flags clear only once a full second has passed since the last attack ended, the same
            // span Mask treats as still acting.
            if (!attacking && Time.time - Ended >= 1f)
                Eitr = Stamina = Health = false;
            was = attacking;
        }
    }
}
