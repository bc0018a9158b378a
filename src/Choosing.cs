/*
 * Lets other code register callbacks that report whether a choice window is open. Each Update for
 * the owning local player writes the combined answer into a ZDO bool. A postfix on BaseAI.IsEnemy
 * reads that bool and drops enemy status between a flagged player and a non-player. Because the
 * check reads the ZDO, it applies on every machine, not only on the one where the window lives.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class Choosing
{
    static readonly int Key = "pt_choosing".GetStableHashCode();
    static readonly List<System.Func<bool>> windows = new();

    public static void Window(System.Func<bool> open)
    {
        // Null callbacks are ignored, and the same delegate instance is registered only once.
        if (open != null && !windows.Contains(open)) windows.Add(open);
    }

    static bool AnyOpen()
    {
        // A callback that throws counts as closed; the first one that returns true ends the
        // search.
        foreach (var w in windows) { try { if (w()) return true; } catch { } }
        return false;
    }

    public static bool Is(Character c)
    {
        // Non-players, and players whose net view is missing or invalid, never count as choosing.
        if (c is not Player p || p.m_nview == null || !p.m_nview.IsValid()) return false;
        return p.m_nview.GetZDO().GetBool(Key, false);
    }

    // Copied to the ZDO while a choice window is open, so that other machines can read it;
    // the windows themselves are only known locally.
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    static class Follow
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || __instance.m_nview == null
                || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;

            // A dead player is never flagged, even with a window open.
            bool open = !__instance.IsDead() && AnyOpen();
            var zdo = __instance.m_nview.GetZDO();
            // The ZDO is written only when the value changes, not on every frame.
            if (zdo.GetBool(Key, false) != open) zdo.Set(Key, open);
        }
    }

    // While a player has a choice window open, the AI does not count that player as an enemy.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    static class NotNow
    {
        static void Postfix(Character a, Character b, ref bool __result)
        {
            if (!__result) return;
            bool playerA = a is Player, playerB = b is Player;
            // Only a player paired with a non-player is affected; two players, or two non-players,
            // keep the game's own result.
            if (playerA == playerB) return;

            if (Choosing.Is(playerA ? a : b)) __result = false;
        }
    }
}
