/*
 * Rolls and applies the Womb of Corruption jewel. Roll gives a random keystone allocation plus one
 * random penalty from LootAffixes.WombPenalties with a value from 10 to 20, since the integer
 * Random.Range excludes its upper bound. AddPenalty turns that penalty row into negative More
 * modifiers on a StatSet. PenaltyStats is matched to WombPenalties by index, so both must keep the
 * same order and length. Eligible and Drops decide whether a corrupted creature, elite or boss
 * kill can drop the jewel.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static class WombOfCorruption
    {
        public const string Id = "PT_Jewel_WombOfCorruption";
        private static readonly Stat[][] PenaltyStats =
        {
            new[] { Stat.DamagePct },
            new[] { Stat.ArmorPct, Stat.EvasionRatingPct, Stat.ShieldPct },
            new[] { Stat.MaxHealthPct },
            new[] { Stat.MaxEitrPct },
            new[] { Stat.MoveSpeedPct },
            new[] { Stat.MaxStaminaPct }
        };

        public static List<LootAffixes.Rolled> Roll()
        {
            string keystone = LootAffixes.RandomKeystone();
            // With no keystone available, null is returned and no rolls are made.
            if (keystone == null) return null;
            return new List<LootAffixes.Rolled>
            {
                new LootAffixes.Rolled { Id = LootAffixes.AllocatesNode.Id, Ref = keystone },
                new LootAffixes.Rolled { Id = LootAffixes.WombPenalties[UnityEngine.Random.Range(0, LootAffixes.WombPenalties.Length)].Id, Value = UnityEngine.Random.Range(10, 21) }
            };
        }

        public static bool AddPenalty(StatSet target, LootAffixes.Rolled row)
        {
            for (int i = 0; i < LootAffixes.WombPenalties.Length; i++)
                if (row.Id == LootAffixes.WombPenalties[i].Id)
                {
                    // A value of 15 adds a More modifier of -0.15 to each stat in the matched
                    // group, for example armor, evasion rating and shield together.
                    foreach (var stat in PenaltyStats[i])
                        target.AddAll(new[] { new Mod(stat, -row.Value / 100f, false) { Form = Form.More } });
                    return true;
                }
            // False means the row is not one of the womb penalties.
            return false;
        }

        internal static bool Eligible(LootDrops.Context ctx) =>
            ctx.Corrupted && !ctx.NoGear && (ctx.Source == "creature" || ctx.Source == "elite" || ctx.Source == "boss");

        /// <summary>
        /// Rewards are only requested for eligible kills, and Drops is true when at least one
        /// corrupted-kill reward comes back.
        /// </summary>
        internal static bool Drops(LootDrops.Context ctx, System.Random rng) =>
            Eligible(ctx) && LootDrops.EventRewards("corrupted-kill", ctx, rng).Count > 0;
    }
}
