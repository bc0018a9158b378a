using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Projectile classes through Harmony: extra shots, spread, damage, pierce, chain, wall bounce and
    /// crossbow reload speed. Profile: <see cref="WeaponAffixes"/>.
    /// </summary>
    public static partial class ProjectileMods
    {
        private static readonly Dictionary<int, HashSet<Character>> volleyHits = new Dictionary<int, HashSet<Character>>();
        private static readonly Queue<int> volleyOrder = new Queue<int>();
        private const int VolleysKept = 8;
        private static bool VolleyHas(int volley, Character c) =>
            volley != 0 && c != null && volleyHits.TryGetValue(volley, out var set) && set.Contains(c);
        private static void VolleyAdd(int volley, Character c)
        {
            if (volley != 0 && c != null && volleyHits.TryGetValue(volley, out var set)) set.Add(c);
        }
        private static bool Shotgun => S?.Has(Stat.VolleyShotgun) ?? false;
        private static int volleySerial;

        /// <summary>Marks the attack that is creating projectiles and arms the burst counting for its extras.</summary>
        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static partial class Attack_FireProjectileBurst
        {
            /// <summary>
            /// __state keeps the outer creatingProjectile so a nested burst restores it in the
            /// finalizer. The field is ThreadStatic.
            /// </summary>
            private static void Prefix(Attack __instance, out Attack __state)
            {
                __state = creatingProjectile;
                creatingProjectile = IsProjectileAttack(__instance) ? __instance : null;
                inBurst = false;
                shotIndex = 0;
                countingBurst = false;
                if (Player.m_localPlayer == null || !IsLocal(__instance.m_character) || __instance.m_weapon == null) return;
                if (!IsProjectileAttack(__instance) || IsUtilityProjectile(__instance, __instance.m_weapon)) return;
                volleyNow = NextVolley();
                StatSet s = S;
                if (s == null || AdditionalShots(WeaponAffixes.For(__instance).Kind, s, __instance) <= 0) return;
                // Counting is armed only for the attack whose extras Attack.Start recorded; other
                // bursts fire as native.
                countingBurst = __instance == lastAttack && addedShots > 0;
                inBurst = countingBurst;
            }

            /// <summary>
            /// The finalizer runs even when the burst throws, so the burst flags can never be left
            /// armed for an unrelated Setup.
            /// </summary>
            private static void Finalizer(Attack __state)
            {
                creatingProjectile = __state;
                inBurst = false;
                countingBurst = false;
            }
        }
    }
}
