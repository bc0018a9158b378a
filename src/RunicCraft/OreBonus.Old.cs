/*
 * Adds rare ores on top of normal mining drops and adds bonus ore on damaging hits. Prefixes on
 * MineRock5.DamageArea, MineRock.RPC_Hit and Destructible.RPC_Damage open a per-thread mining
 * window and record whether the rock stands in a corrupted zone. The finalizers close that window.
 * While the window is open, the GetDropList postfix either rolls one rare ore per matching
 * base-ore drop or, inside the zone, swaps TinOre for the scarlet ore. Separately, DestructibleHit
 * compares stored health before and after RPC_Damage. Only a hit that lowered health sends veins
 * to OnVeinHit and other ore objects to OnOreHit. The window must be opened before any GetDropList
 * call it should affect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using Jotunn.Utils;
using Jotunn.Extensions;

namespace PassiveTree.RunicCraft
{
    // Редкая руда при добыче: доливается к обычной.
    public static class OreBonus
    {
        /// <summary>
        /// Thread-static, so a GetDropList call on another thread never sees this flag. It is true
        /// only between a Prefix and its Finalizer.
        /// </summary>
        [System.ThreadStatic] private static bool mining;
        [System.ThreadStatic] private static bool mist;
        [System.ThreadStatic] private static float boost;

        private static void Begin(Component rock, HitData hit)
        {
            // Veins and azurite are left out here: veins get their bonus through OnVeinHit, and
            // azurite gets none.
            mining = rock != null && !Veins.Is(rock.gameObject) && !RuneVein.IsAzurite(rock);
            if (!mining)
            {
                return;
            }
            mist = CorruptMap.InsideAny(rock.transform.position);
            // Reset on every hit. Chances multiplies by 1 + boost, so a zero boost leaves the
            // table chances unchanged.
            boost = 0f;
        }

        /// <summary>
        /// Called from Harmony finalizers, which run even when the patched method throws, so a
        /// failed hit cannot leave the window open for later drops.
        /// </summary>
        private static void End()
        {
            mining = false;
            mist = false;
            boost = 0f;
        }

        /// <summary>
        /// Any link in the stats chain may be null, in which case the result is 0. Negative stat
        /// totals are also raised to 0.
        /// </summary>
        private static float Get(Stat st, Subject chip)
            => Mathf.Max(0f, Progress.Current?.Stats?.Get(st, Subjects.Of(chip).Slotted())
                   ?? 0f);

        public static float MinerChance()
            => Get(Stat.ExtraChance, Subject.UnusualOre);

        /// <summary>
        /// Shared with TinMist's destroy-drop swap, so both the drop-list path and the vein path
        /// give the same item in corrupted zones.
        /// </summary>
        public const string Scarlet = "PT_OreScarletTin";

        // Базовая руда, например TinOre, и шансы редких руд к ней.
        private static readonly Dictionary<string, (string item, float chance)[]> Table
            = new Dictionary<string, (string, float)[]>
            {
                { "TinOre",   new[] { ("PT_OreHeavyTin", .020f), ("PT_OreWindTin", .005f), (Scarlet, .0025f) } },
                { "CopperOre", new[] { ("PT_OreThunderCopper", .020f), ("PT_OreRunebearingCopper", .010f), ("PT_OreArrowCopper", .005f) } },
                { "IronScrap", new[] { ("PT_OreBogScrap", .020f), ("PT_OreFrostIron", .005f), ("PT_OreHotIron", .0025f) } },
                { "SilverOre", new[] { ("PT_OreBarrowSilver", .020f), ("PT_OreWhisperSilver", .004f) } },
                { "FlametalOreNew", new[] { ("PT_OreHotIron", .030f) } },
                { "FlametalOre",    new[] { ("PT_OreHotIron", .030f) } },
            };

        // Шансы с учётом прироста; сумма больше 100% сводится к единице.
        public static (string item, float chance)[] Chances(string baseOre, float increased)
        {
            // An ore that is not in Table returns null, and callers read that as "no rare roll for
            // this drop".
            if (!Table.TryGetValue(baseOre, out var list))
            {
                return null;
            }
            var outp = new (string item, float chance)[list.Length];
            float sum = 0f;
            for (int i = 0; i < list.Length; i++)
            {
                // Each chance is scaled by the increase. For example, tin with increased = 40
                // gives .82, .205 and .1025, which sum to 1.1275.
                outp[i] = (list[i].item, list[i].chance * (1f + increased));
                sum += outp[i].chance;
            }

            // Only a total above 1 is normalized. Dividing keeps the ratios, so the example above
            // becomes about .727, .182 and .091, summing to 1.
            if (sum > 1f)
            {
                for (int i = 0; i < outp.Length; i++)
                {
                    outp[i].chance /= sum;
                }
            }
            return outp;
        }

        /// <summary>
        /// Acts only on hits by the local player. At most one extra item comes from each call.
        /// </summary>
        public static void OnOreHit(DropTable table, HitData hit, Vector3 at)
        {
            Player player = Player.m_localPlayer;
            if (table?.m_drops == null || player == null
                || hit == null || hit.GetAttacker() != player || ObjectDB.instance == null)
            {
                return;
            }
            // A table containing TinOre gets no roll while the hit point is inside a corrupted
            // zone.
            if (CorruptMap.InsideAny(at) && table.m_drops.Exists(d
                    => d.m_item != null && Utils.GetPrefabName(d.m_item) == "TinOre"))
            {
                return;
            }
            float chance = MinerChance();
            // Gate roll: a miner chance of 0.15 passes on about 15% of hits, and 0 or less never
            // passes.
            if (chance <= 0f || UnityEngine.Random.value >= chance)
            {
                return;
            }
            (string item, float chance)[] candidates = null;
            // The first drop whose prefab is in Table decides the candidate list. Later drops are
            // not looked at.
            foreach (var d in table.m_drops)
            {
                if (d.m_item != null && Table.TryGetValue(Utils.GetPrefabName(d.m_item), out candidates))
                {
                    break;
                }
            }
            if (candidates == null)
            {
                return;
            }
            float sum = 0f;
            foreach (var t in candidates)
            {
                sum += t.chance;
            }
            // Weighted pick across the candidates. Tin weights .020/.005/.0025 sum to .0275. A
            // value of 0.5 gives r = .01375, which drops below zero after .020, so heavy tin is
            // chosen.
            float r = UnityEngine.Random.value * sum;
            // Defaults to the last candidate, for the case where float rounding leaves r slightly
            // positive after the loop.
            string pick = candidates[candidates.Length - 1].item;
            foreach (var t in candidates)
            {
                r -= t.chance;
                if (r <= 0f)
                {
                    pick = t.item;
                    break;
                }
            }
            GameObject item = ObjectDB.instance.GetItemPrefab(pick);
            if (item == null)
            {
                return;
            }
            Gathering.BonusDrop(player, item, null, 1,
                hit.m_point.sqrMagnitude > 0.01f ? hit.m_point : at, true);
        }

        /// <summary>
        /// Reached only from DestructibleHit after a hit that actually lowered health, and only for
        /// objects Veins recognizes.
        /// </summary>
        private static void OnVeinHit(Destructible d, HitData hit)
        {
            Player player = Player.m_localPlayer;
            Veins.VeinDef def = Veins.Of(Utils.GetPrefabName(d.gameObject));
            if (def == null || player == null || hit == null || hit.GetAttacker() != player
                || ObjectDB.instance == null)
            {
                return;
            }
            string ore = def.Ore;
            // Heavy-tin and wind-tin veins inside a corrupted zone yield the scarlet ore instead
            // of their own.
            if ((def.Id == "PT_VeinHeavyTin" || def.Id == "PT_VeinWindTin")
                && CorruptMap.InsideAny(d.transform.position))
            {
                ore = Scarlet;
            }

            // The miner, ore and loot extra chances are added together, and ChainRolls.Roll turns
            // the sum into a count of extra items.
            int rolls = ChainRolls.Roll(MinerChance() + Get(Stat.ExtraChance, Subject.Ore)
                                        + Get(Stat.ExtraChance, Subject.Loot));
            if (rolls <= 0)
            {
                return;
            }
            GameObject item = ObjectDB.instance.GetItemPrefab(ore);
            if (item == null)
            {
                return;
            }
            Gathering.BonusDrop(player, item, null, rolls,
                hit.m_point.sqrMagnitude > 0.01f ? hit.m_point : d.transform.position,
                true);
        }

        [HarmonyPatch(typeof(MineRock5), "DamageArea")]
        private static class Rock5
        {
            /// <summary>
            /// First priority opens the mining window before lower-priority prefixes on DamageArea
            /// run.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(MineRock5 __instance, HitData hit)
            {
                Begin(__instance, hit);
            }

            private static void Finalizer()
            {
                End();
            }
        }

        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        private static class Rock
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(MineRock __instance, HitData hit)
            {
                Begin(__instance, hit);
            }

            private static void Finalizer()
            {
                End();
            }
        }

        /// <summary>
        /// Destructible.RPC_Damage is patched twice. This class only opens the window for drop
        /// lists built during the call; DestructibleHit handles the per-hit bonus.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        private static class Whole
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Destructible __instance, HitData hit)
            {
                Begin(__instance, hit);
            }

            private static void Finalizer()
            {
                End();
            }
        }

        // Бонус за удар, который действительно снял прочность.
        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        private static class DestructibleHit
        {
            /// <summary>
            /// Records the stored health before damage, falling back to m_health. The value -1
            /// marks an object with no valid net view, and Postfix then skips it.
            /// </summary>
            private static void Prefix(Destructible __instance, out float __state)
            {
                __state = __instance?.m_nview != null && __instance.m_nview.IsValid()
                    ? __instance.m_nview.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health)
                    : -1f;
            }

            private static void Postfix(Destructible __instance, HitData hit, float __state)
            {
                if (__instance == null || __state < 0f || hit == null
                    || !hit.CheckToolTier(__instance.m_minToolTier, false))
                {
                    return;
                }
                ZNetView nview = __instance.m_nview;
                float health = nview != null && nview.IsValid()
                    ? nview.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health)
                    : 0f;
                // No health loss means no bonus. If the net view became invalid during the call,
                // health reads as 0 and the hit still counts.
                if (nview != null && nview.IsValid() && health >= __state)
                {
                    return;
                }
                if (Veins.Is(__instance.gameObject))
                {
                    OnVeinHit(__instance, hit);
                    return;
                }
                if (RuneVein.IsAzurite(__instance))
                {
                    return;
                }
                // Objects that are neither veins nor azurite get a bonus only when WeakSpots
                // supplies an ore table for them.
                DropTable table = WeakSpots.OreTable(__instance);
                if (table != null)
                {
                    OnOreHit(table, hit, __instance.transform.position);
                }
            }
        }

        /// <summary>
        /// The empty Type array selects the parameterless GetDropList overload.
        /// </summary>
        [HarmonyPatch(typeof(DropTable), "GetDropList", new Type[] { })]
        private static class Drops
        {
            [HarmonyPriority(Priority.First)]
            private static void Postfix(List<GameObject> __result)
            {
                if (!mining || __result == null || ZNetScene.instance == null || ObjectDB.instance == null)
                {
                    return;
                }
                // Count is taken before the loop, so rare ores added during the loop are not
                // rolled again.
                int count = __result.Count;
                for (int i = 0; i < count; i++)
                {
                    GameObject drop = __result[i];
                    if (drop == null)
                    {
                        continue;
                    }
                    string name = Utils.GetPrefabName(drop);
                    // Inside the zone, each TinOre is swapped in place, or stays tin if the
                    // scarlet prefab is missing. Either way, no rare roll is made for it.
                    if (mist && name == "TinOre")
                    {
                        GameObject red = ObjectDB.instance.GetItemPrefab(Scarlet);
                        if (red != null)
                        {
                            __result[i] = red;
                        }
                        continue;
                    }
                    var chances = Chances(name, boost);
                    if (chances == null)
                    {
                        continue;
                    }
                    // One roll walks the cumulative chances, so at most one rare ore is added per
                    // base drop. With tin and boost 0, a roll of .022 misses .020, leaves .002,
                    // and is below .005, so wind tin is added.
                    float roll = UnityEngine.Random.value;
                    foreach (var (item, chance) in chances)
                    {
                        if (roll < chance)
                        {
                            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
                            if (prefab != null)
                            {
                                __result.Add(prefab);
                            }
                            break;
                        }
                        roll -= chance;
                    }
                }
            }
        }
    }
}
