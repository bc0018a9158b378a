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

        /// <summary>
        /// A negative life means the share never expires. Otherwise it expires one second after the
        /// life ends, so a normal despawn can be seen first.
        /// </summary>
        public static void Hold(ZDOID id, float amount, float life,
            bool construct = false)
        {
            held[id] = new Hold_
            {
                Amount = amount,
                Until = life < 0f ? double.MaxValue : Now() + life + 1.0,
                Since = Time.time,
                Construct = construct
            };
            // Recomputes the pools at once so the held amount shows up before the next Tick.
            Refresh();
        }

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
