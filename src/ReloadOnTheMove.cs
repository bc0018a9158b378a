using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Reloading while stepping slowed the player down. With the skill, a reload no longer slows,
/// and a jump, run or roll no longer cancels it.
/// </summary>
public static class ReloadOnTheMove
{
    /// <summary>
    /// A jump or a roll starts by wiping the whole queue, which is what cancelled the reload. It
    /// has to wipe it still, or the roll never happens, but while this is held only the reload
    /// survives those calls.
    /// </summary>
    private static int keep;

    private static bool Mine(Player p) => p != null && p == Player.m_localPlayer;

    /// <summary>Only a skilled player has it, and nobody else loses anything for that.</summary>
    public static bool Has(Player p)
        => Mine(p) && Progress.Current?.Stats?.Has(Stat.ReloadWhileMoving) == true;

    /// <summary>
    /// Only the first action in the queue is the one being carried out, so a reload further back
    /// does not count.
    /// </summary>
    private static bool HeadIsReload(Player p)
        => p.m_actionQueue.Count > 0 && p.m_actionQueue[0].m_type == Player.MinorActionData.ActionType.Reload;

    /// <summary>
    /// A reload counts when it is first in line. With nothing queued, a held weapon that needs
    /// reloading counts as well.
    /// </summary>
    public static bool Active(Player p)
    {
        if (!Has(p))
        {
            return false;
        }
        if (HeadIsReload(p))
        {
            return true;
        }
        // A queue headed by something other than a reload blocks the fallback to the held weapon
        // below.
        if (p.m_actionQueue.Count > 0)
        {
            return false;
        }
        ItemDrop.ItemData weapon = p.GetCurrentWeapon();
        return weapon != null && weapon.m_shared.m_attack.m_requiresReload;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.InMinorActionSlowdown))]
    private static class Slowdown
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (__result && ReloadOnTheMove.Active(__instance))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.CheckRun))]
    private static class Run
    {
        private static void Prefix(Player __instance, out bool __state)
        {
            // Running and jumping keep the reload only for a player with the skill.
            __state = Has(__instance) && HeadIsReload(__instance);
            if (__state)
            {
                keep++;
            }
        }

        /// <summary>
        /// A finalizer runs even when the patched method throws, so the hold is always given back
        /// and never gets stuck above zero.
        /// </summary>
        private static void Finalizer(bool __state)
        {
            if (__state && keep > 0)
            {
                keep--;
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnJump))]
    private static class Jump
    {
        private static void Prefix(Player __instance, out bool __state)
        {
            __state = Has(__instance) && HeadIsReload(__instance);
            if (__state)
            {
                keep++;
            }
        }

        private static void Finalizer(bool __state)
        {
            if (__state && keep > 0)
            {
                keep--;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateDodge")]
    private static class Roll
    {
        private static void Prefix(Player __instance, out bool __state)
        {
            // Rolling keeps the reload only for a player with the skill.
            __state = Has(__instance) && HeadIsReload(__instance);
            if (__state)
            {
                keep++;
            }
        }

        private static void Finalizer(bool __state)
        {
            if (__state && keep > 0)
            {
                keep--;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "ClearActionQueue")]
    private static class Clear
    {
        /// <summary>Inside the keep only the reload survives; outside of it, the game is unchanged.</summary>
        private static bool Prefix(Player __instance)
        {
            // Outside a hold, or for another player, the game's own clearing runs unchanged.
            if (keep <= 0 || !Mine(__instance))
            {
                return true;
            }
            // Every queued action apart from reloads is dropped, which still lets the jump or roll
            // go ahead.
            __instance.m_actionQueue.RemoveAll(a => a.m_type != Player.MinorActionData.ActionType.Reload);
            return false;
        }
    }
}
