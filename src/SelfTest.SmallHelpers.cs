/*
 * Small independent helpers for the self-test: they read a number out of a space-separated state
 * string, write one damage type into a damage set, take the median of samples and pass shield
 * classification on to the loot code, with no state shared between them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using UnityEngine.SceneManagement;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        static float Left(string state)
        {
            string[] parts = state.Split(' ');
            float value;
            // Takes the third space-separated token with invariant culture, so "a b 12.5" gives
            // 12.5; fewer than three tokens or an unparsable token gives -1.
            if (parts.Length < 3 || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return -1f;
            return value;
        }

        static void VrSet(ref HitData.DamageTypes d, HitData.DamageType t, float v)
        {
            // The argument is passed by ref so the write reaches the caller's value; a damage type
            // with no case leaves it unchanged.
            switch (t)
            {
                case HitData.DamageType.Blunt: d.m_blunt = v; return;
                case HitData.DamageType.Slash: d.m_slash = v; return;
                case HitData.DamageType.Pierce: d.m_pierce = v; return;
                case HitData.DamageType.Fire: d.m_fire = v; return;
                case HitData.DamageType.Frost: d.m_frost = v; return;
                case HitData.DamageType.Lightning: d.m_lightning = v; return;
                case HitData.DamageType.Poison: d.m_poison = v; return;
                case HitData.DamageType.Spirit: d.m_spirit = v; return;
            }
        }

        static float Median(List<float> v)
        {
            if (v.Count == 0) return 0f;
            // Sorts a copy, leaving the caller's list order intact; for example [3,1,2,4] gives
            // (2+3)/2 = 2.5.
            List<float> sorted = v.OrderBy(x => x).ToList();
            int n = sorted.Count;
            if (n % 2 == 1) return sorted[n / 2];
            return (sorted[n / 2 - 1] + sorted[n / 2]) / 2f;
        }

        static string ShieldKind(ItemDrop.ItemData.SharedData s, string prefab)
        {
            return PassiveTree.Loot.ItemAscension.ShieldKind(s, prefab);
        }
    }
}
