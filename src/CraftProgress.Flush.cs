/*
 * Two Harmony patches on Player flush craft progress from the object Progress.Peek returns: each
 * Update postfix passes false, and the Save prefix passes true before the game saves.
 */
namespace PassiveTree
{
    using HarmonyLib;
    using UnityEngine;

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class CraftProgressFlush
    {
        private static void Postfix(Player __instance)
        {
            // Every Player's Update runs this postfix, so only the local player flushes each
            // frame.
            if (__instance == Player.m_localPlayer)
            {
                Progress peeked = Progress.Peek(__instance);
                // A null Progress or Craft skips the flush.
                if (peeked != null && peeked.Craft != null)
                {
                    peeked.Craft.FlushIfDirty(false);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Save")]
    internal static class CraftProgressBeforeSave
    {
        private static void Prefix(Player __instance)
        {
            // There is no local-player check here, so whichever player is saved gets flushed.
            Progress peeked = Progress.Peek(__instance);
            if (peeked != null && peeked.Craft != null)
            {
                peeked.Craft.FlushIfDirty(true);
            }
        }
    }
}
