using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// With the stat, the interact animation for a gather target is replaced
    /// by the bare "interact" trigger, and for a short while afterwards the
    /// minor action slowdown is reported as off, so gathering does not stop
    /// the player.
    /// </summary>
    public static class GatherOnTheMove
    {
        /// <summary>
        /// Time until which the slowdown is reported as off; 0 until the first gather, so the check
        /// in the postfix fails before then.
        /// </summary>
        static float until;

        static bool Has
        {
            get { return Progress.Current?.Stats?.Has(Stat.GatherOnTheMove) == true; }
        }

        /// <summary>Is this what is being struck a resource the player is here for?</summary>
        static bool IsGather(GameObject obj)
        {
            if (obj == null) return false;

            // Harvestable plants and bushes.
            if (obj.GetComponentInParent<Pickable>() != null ||
                obj.GetComponentInParent<PickableItem>() != null) return true;

            // A loose item in the world, as long as it is not a piece.
            ItemDrop drop = obj.GetComponentInParent<ItemDrop>();
            return drop != null && !drop.IsPiece();
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DoInteractAnimation))]
        static class Humanoid_DoInteractAnimation
        {
            static bool Prefix(Humanoid __instance, GameObject obj)
            {
                // Only the local player is changed; other humanoids keep the game's own interact
                // animation.
                if (__instance != Player.m_localPlayer) return true;
                if (!Has || !IsGather(obj)) return true;

                // Each gather pushes the window 1.5 seconds past now, so a run of quick gathers
                // keeps it open.
                until = Time.time + 1.5f;
                __instance.m_zanim?.SetTrigger("interact");
                // Returning false skips the original animation; only the bare trigger is set.
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.InMinorActionSlowdown))]
        static class Player_InMinorActionSlowdown
        {
            static void Postfix(Player __instance, ref bool __result)
            {
                // Only turns a true result false, never the reverse, and only inside the window
                // set by the prefix.
                if (__result && __instance == Player.m_localPlayer && Time.time < until)
                    __result = false;
            }
        }
    }
}
