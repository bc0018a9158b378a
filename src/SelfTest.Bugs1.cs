/*
 * Runs the first group of bug-regression checks for the self-test, plus helpers they use.
 * Bugs1Step clears the error log and the failure counter acBad, then runs each check in a fixed
 * order, waiting on the coroutine ones. It prints one summary line with the failure count and the
 * errors returned by ErrStop. BombDraftRows builds a fixed list of eleven mods, and BvCount counts
 * ranged hits landing on bvDummy in bvHits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static Mod ThrownSave(float v)
        {
            return new Mod(Stat.RefundChance, v, false) { Form = Form.Flat, Overs = new Subject[] { Subject.ThrownAmmo, Subject.Throwing } };
        }
        private static Mod[] BombDraftRows()
        {
            // The order and values are fixed: five thrown refund rows at 0.05, one at 0.125, three
            // bomb attack-speed rows at LumClipMax, one at 0.05, then a final 0.125, eleven rows
            // in all.
            Mod Speed(float v) => new Mod(Stat.AttackSpeedPct, v, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Bombs } };
            var rows = new List<Mod>();
            for (int i = 0; i < 5; i++)
            {
                rows.Add(ThrownSave(0.05f));
            }
            rows.Add(ThrownSave(0.125f));
            for (int i = 0; i < 3; i++)
            {
                rows.Add(Speed(LumClipMax));
            }
            rows.Add(Speed(0.05f));
            rows.Add(ThrownSave(0.125f));
            return rows.ToArray();
        }
        private static void BvCount(Character __instance, HitData hit)
        {
            if (__instance != null && __instance == bvDummy && hit != null && hit.m_ranged)
            {
                bvHits++;
            }
        }
        private static IEnumerator Bugs1Step(Player p)
        {
            ErrStart();
            acBad = 0;
            yield return Bugs1Coins(p);
            yield return Bugs1Fitted(p);
            yield return Bugs1Quiver(p);
            Bugs1QuiverUp();
            Bugs1EnemyModIcons();
            Bugs1VeinOres();
            yield return Bugs1TallTip();
            yield return Bugs1NameFont();
            Line("  bugs1: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
        private static IEnumerator Bugs1Coins(Player p)
        {
            var coinsPrefab = ObjectDB.instance.GetItemPrefab("Coins");
            var real = coinsPrefab.GetComponent<ItemDrop>().m_itemData;
            var bag = new Inventory("bugs1coins", null, 4, 2);
            var coin = real.Clone();
            coin.m_dropPrefab = coinsPrefab;
            coin.m_stack = 11;
            bag.AddItem(coin);
            var pkg = new ZPackage();
            bag.Save(pkg);
            // Rewinds the package after Save so that Load reads the inventory from its first byte.
            pkg.SetPos(0);
            var back = new Inventory("bugs1coins2", null, 4, 2);
            back.Load(pkg);
            var loaded = back.GetAllItems().FirstOrDefault();
            // Passes only if all 11 coins survive the round trip and the loaded max stack size
            // equals the prefab's, which must also stay under 100000.
            var fine = loaded != null && loaded.m_stack == 11 && loaded.m_shared.m_maxStackSize == real.m_shared.m_maxStackSize && real.m_shared.m_maxStackSize < 100000;
            Ac(fine, "t2102: loaded coins " + (loaded != null ? (int?)loaded.m_stack : null) + " of max " + (loaded != null ? (int?)loaded.m_shared.m_maxStackSize : null) + " (prefab " + real.m_shared.m_maxStackSize + ")");
            yield break;
        }
    }
}
