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
    }
}
