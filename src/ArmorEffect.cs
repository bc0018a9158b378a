using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Armour's worn share: scaled on the armour read while the player's own hit is handled, and by <see cref="Against"/> outside it.</summary>
    public static class ArmorEffect
    {
        /// <summary>
        /// ThreadStatic so a hit handled on another thread cannot leave this counter raised for the
        /// main one.
        /// </summary>
        [ThreadStatic]
        static int playerHit;

        /// <summary>The share of worn armour that counts: the scale in tunables times the armour effectiveness from the stats.</summary>
        public static float Factor(StatSet stats) => Mathf.Max(0f, Tunables.Of("armor.effect")) * Mathf.Max(0f, stats?.Apply(Stat.EffectivenessPct, 1f, Subjects.Of(Subject.ItemArmour)) ?? 1f);

        /// <summary>What worn armour reads against the player: the worn share, read down by a monster attacker's armour pen, never below nothing.</summary>
        public static float Against(Player p, StatSet stats, Character attacker)
        {
            if (p == null)
                return 0f;
            float a = p.GetBodyArmor();
            // Inside the player's hit handling the GetBodyArmor postfix has already scaled this
            // value, so it is not scaled twice.
            if (playerHit <= 0)
                a *= Factor(stats);
            // A monster reads the armour down by its armour pen: flat, never below nothing.
            if (attacker != null && !attacker.IsPlayer())
                a -= EnemyDifficulty.ArmorPenOf(attacker);
            return Mathf.Max(0f, a);
        }

        /// <summary>Counts the player's own hit-handling, so the armour read inside it is scaled.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        static class Character_RPC_Damage_ArmorEffect
        {
            static void Prefix(Character __instance, out bool __state)
            {
                __state = __instance is Player;
                if (__state)
                    playerHit++;
            }

            static Exception Finalizer(Exception __exception, bool __state)
            {
                // The guard keeps the counter from going below zero should a prefix and finalizer
                // fall out of step; the exception is passed on unchanged.
                if (__state && playerHit > 0)
                    playerHit--;
                return __exception;
            }
        }

        /// <summary>Scales the local player's armour read while his own hit is being handled.</summary>
        [HarmonyPatch]
        static class Player_GetBodyArmor_Effect
        {
            /// <summary>
            /// Falls back to Humanoid's method when Player does not declare its own.
            /// </summary>
            static MethodBase TargetMethod() => AccessTools.Method(typeof(Player), nameof(Player.GetBodyArmor)) ?? AccessTools.Method(typeof(Humanoid), nameof(Humanoid.GetBodyArmor));

            [HarmonyPriority(Priority.High)]
            static void Postfix(Character __instance, ref float __result)
            {
                // Only the local player is scaled, and zero armour is skipped since scaling it
                // changes nothing.
                if (playerHit > 0 && __result > 0f && __instance == Player.m_localPlayer)
                    __result *= Factor(Progress.Current?.Stats);
            }
        }

    }
}
