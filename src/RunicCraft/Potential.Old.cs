/*
 * Tracks a per-item "potential" budget stored in customData under Key as "schema:first:baseMax".
 * Eligible limits which items have one. Of reads the record, scales baseMax by the item's capacity
 * bonus and subtracts what has been spent. Set writes the spent amount back while keeping the
 * stored baseMax. PotentialCost turns an action's cost into a normal, critical or free outcome
 * using cut, crit and keep chances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Utils;
using Paths = BepInEx.Paths;

namespace PassiveTree.RunicCraft
{
    public static class Potential
    {
        /// <summary>Ключ запису потенціалу предмета у customData.</summary>
        public const string Key = "pt.potential";

        /// <summary>
        /// In schema 2 the first field is the amount spent. Read also accepts schema 1, where the
        /// first field is the amount remaining.
        /// </summary>
        private const int Schema = 2;

        public static bool Eligible(ItemDrop.ItemData it)
        {
            if (it == null || it.m_dropPrefab == null || !Rarity.CanHave(it))
            {
                return false;
            }

            if (Jewels.IsSpecial(it) || Runes.IsCurrency(it) || Rarity.Fixed(it, out _))
            {
                return false;
            }

            // Items with a unique affix and items of Gilded rarity or higher never carry
            // potential.
            if (LootAffixes.HasUnique(it.m_dropPrefab.name) || Rarity.Of(it) >= ItemRarity.Gilded)
            {
                return false;
            }

            return true;
        }

        /// <summary>Чи має предмет запис потенціалу.</summary>
        public static bool Has(ItemDrop.ItemData it)
            => it?.m_customData != null && it.m_customData.ContainsKey(Key);

        /// <summary>
        /// A negative capacity bonus is treated as 0, so potential can grow above base but never
        /// shrinks below it.
        /// </summary>
        public static float Bonus(ItemDrop.ItemData it)
            => Mathf.Max(0f, PassiveTree.Loot.GearEvaluator.Local(it, Stat.CapacityPct));

        /// <summary>
        /// Example: baseMax 65 with bonus 0.2 gives 78.
        /// </summary>
        private static int MaxOf(int baseMax, float bonus)
            => Mathf.Max(0, Mathf.RoundToInt(baseMax * (1f + bonus)));

        // Розбір запису потенціалу предмета.
        private static void Read(ItemDrop.ItemData it, out int baseMax, out int spent)
        {
            // With no record, the defaults mean a full budget of 65 with nothing spent.
            baseMax = 65;
            spent = 0;
            if (it?.m_customData is null || !it.m_customData.TryGetValue(Key, out string v) || string.IsNullOrEmpty(v))
            {
                return;
            }

            string[] p = v.Split(':');
            // The base field must be positive. A record that fails any parse, or has an unknown
            // schema, falls through to the warning and keeps the defaults.
            if (p.Length >= 3 && int.TryParse(p[0], out int fmt)
                && int.TryParse(p[1], out int a) && int.TryParse(p[2], out int b) && b > 0)
            {
                if (fmt == 1)
                {
                    baseMax = b;
                    // Schema 1 example: "1:40:65" means 40 remaining, so spent = 25.
                    spent = Mathf.Clamp(b - a, 0, b);
                    return;
                }
                if (fmt == Schema)
                {
                    baseMax = b;
                    spent = Mathf.Max(0, a);
                    return;
                }
            }

            // Невідомий формат: повний запас надійніший, ніж порожній.
            LogOnce.Say("[Рунический крафт]", "запись потенциала не разобрана, считаю полной: " + v, true);
        }

        /// <summary>Поточний і максимальний потенціал предмета з урахуванням бонусу.</summary>
        public static void Of(ItemDrop.ItemData it, out int current, out int max)
        {
            // Ineligible items report 0/0, even when they carry a record.
            current = max = 0;
            if (!Eligible(it))
            {
                return;
            }

            Read(it, out int baseMax, out int spent);
            max = MaxOf(baseMax, Bonus(it));
            // Example: max 78 with 25 spent gives current 53, clamped so it is never below 0 or
            // above max.
            current = Mathf.Clamp(max - spent, 0, max);
        }

        /// <summary>Поточний потенціал предмета.</summary>
        public static int Current(ItemDrop.ItemData it)
        {
            Of(it, out int cur, out _);
            return cur;
        }

        /// <summary>Записує поточний потенціал предмета.</summary>
        public static void Set(ItemDrop.ItemData it, int current, int max)
        {
            if (it == null)
            {
                return;
            }

            int baseMax;
            // An existing record keeps its stored baseMax, so bonus changes do not overwrite it. A
            // new record divides the bonus out of max, e.g. 78 / 1.2 gives 65, and never goes
            // below 1.
            if (Has(it))
            {
                Read(it, out baseMax, out _);
            }
            else
            {
                baseMax = Mathf.Max(1, Mathf.RoundToInt(max / (1f + Bonus(it))));
            }
            if (it.m_customData == null)
            {
                it.m_customData = new Dictionary<string, string>();
            }

            // Stores spent = max − current. Example: 78 and 53 are written as "2:25:65".
            it.m_customData[Key] = Schema + ":" + Mathf.Clamp(max - current, 0, Mathf.Max(0, max)) + ":" + baseMax;
        }
    }

    /// <summary>Витрати потенціалу на дію.</summary>
    public struct PotentialCost
    {
        public int Normal;
        public int Critical;
        public float Crit;
        public float Keep;
        public bool Overdraft;

        public static PotentialCost Of(int sum, float cut, float crit, float keep, bool overdraft)
        {
            // The cut is capped at 90%, so a cost above zero never falls below a tenth of the sum,
            // before rounding up.
            cut = Mathf.Clamp(cut, 0f, 0.90f);
            // The 1e-4 stops float error from rounding up. Example: sum 10 with cut 0.3 computes
            // near 7 and ceils to 7 rather than 8.
            int n = Mathf.Max(0, Mathf.CeilToInt(sum * (1f - cut) - 1e-4f));
            return new PotentialCost
            {
                Normal = n,
                Critical = Mathf.CeilToInt(n / 2f),
                Crit = Mathf.Clamp01(crit),
                Keep = Mathf.Clamp01(keep),
                Overdraft = overdraft,
            };
        }

        /// <summary>
        /// With Overdraft set, any positive potential is enough, even below Normal. With zero
        /// potential, nothing is affordable.
        /// </summary>
        public bool Affordable(int current) => current > 0 && (Overdraft || current >= Normal);

        public int Roll(System.Random rng, out bool kept, out bool crit)
        {
            // Keep is rolled first, and crit is drawn only when the item was not kept. A kept roll
            // costs 0, so the draw count on rng depends on the outcome.
            kept = Keep > 0f && rng.NextDouble() < Keep;
            crit = !kept && Crit > 0f && rng.NextDouble() < Crit;
            return kept ? 0 : (crit ? Critical : Normal);
        }
    }
}
