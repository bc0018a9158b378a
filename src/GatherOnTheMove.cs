/*
 * Lets the local player keep walking while picking things up. A Harmony prefix on the interact
 * animation replaces the usual pick-up animation with a bare animator trigger and opens a
 * 1.5-second window in the shared `until` field. A postfix on the minor-action slowdown check then
 * reports no slowdown until that window closes. The prefix has to fire first, because it is the
 * only thing that sets `until`.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // "Gather on the Move": with this stat, picking something up plays the
    // interact animation without stopping you. For a second and a half after
    // the pick-up, the minor-action slowdown is lifted.
    public static class GatherOnTheMove
    {
        /// <summary>
        /// Game time at which the slowdown lift ends. It starts at zero, so the postfix does
        /// nothing before the first gather.
        /// </summary>
        private static float until;

        private static bool Has
        {
            get { return Progress.Current?.Stats?.Has(Stat.GatherOnTheMove) == true; }
        }

        // Pickables, pickable items and loose item drops, but not build pieces.
        private static bool IsGather(GameObject obj)
        {
            if (obj == null)
                return false;
            if (obj.GetComponentInParent<Pickable>() != null)
                return true;
            if (obj.GetComponentInParent<PickableItem>() != null)
                return true;
            var item = obj.GetComponentInParent<ItemDrop>();
            return item != null && !item.IsPiece();
        }

        [HarmonyPatch(typeof(Humanoid), "DoInteractAnimation")]
        private static class Humanoid_DoInteractAnimation
        {
            private static bool Prefix(Humanoid __instance, GameObject obj)
            {
                // Returning true lets the game's own animation run for other characters, for
                // players without the stat and for targets that are not gathers.
                if (__instance != Player.m_localPlayer || !Has || !IsGather(obj))
                    return true;
                until = Time.time + 1.5f;
                __instance.m_zanim?.SetTrigger("interact");
                // Returning false skips the original method, so only the trigger plays.
                return false;
            }
        }

        // While the gather animation plays, we are not in a slowdown, so you
        // walk at full speed.
        [HarmonyPatch(typeof(Player), "InMinorActionSlowdown")]
        private static class Player_InMinorActionSlowdown
        {
            private static void Postfix(Player __instance, ref bool __result)
            {
                if (__result && __instance == Player.m_localPlayer && Time.time < until)
                    __result = false;
            }
        }
    }
}
