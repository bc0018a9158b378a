using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Holds back part of the local player's eitr, or health, for each summoned thrall or
    /// construct. The share is released when the minion dies, expires or stays missing.
    /// </summary>
    public static partial class MinionReserve
    {

        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static partial class Reserve
        {
            /// <summary>
            /// Runs last so the reserve is taken off after other mods have changed the food values.
            /// Only the local player is affected.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance, ref float hp, ref float eitr)
            {
                if (__instance != Player.m_localPlayer)
                    return;

                hp = Reservation.HealthLeft(hp, health);
                eitr = GemPlayer.HoldFrom(eitr, Reservation.Left(eitr, total));
            }
        }
    }
}
