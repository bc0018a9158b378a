/*
 * Rolls and applies the corrupted jewel. Roll builds one row that allocates a random keystone and
 * one row with a random penalty, AddPenalty turns a penalty row into negative More modifiers, and
 * Eligible and Drops decide whether a corrupted kill can yield the jewel.
 */
using System;
using System.Collections.Generic;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static class WombOfCorruption
    {
        public const string Id = "PT_Jewel_WombOfCorruption";
        /// <summary>
        /// Row i lists the stats hit by LootAffixes.WombPenalties[i], so both arrays must keep the
        /// same order and length.
        /// </summary>
        private static readonly Stat[][] PenaltyStats =
        {
            new[] { Stat.DamagePct },
            new[] { Stat.ArmorPct, Stat.EvasionRatingPct, Stat.ShieldPct },
            new[] { Stat.MaxHealthPct },
            new[] { Stat.MaxEitrPct },
            new[] { Stat.MoveSpeedPct },
            new[] { Stat.MaxStaminaPct },
        };

        public static List<LootAffixes.Rolled> Roll()
        {
            var node = LootAffixes.RandomKeystone();
            // With no keystone available no jewel is rolled, and callers get null.
            if (node == null) return null;
            return new List<LootAffixes.Rolled>
            {
                new LootAffixes.Rolled { Id = LootAffixes.AllocatesNode.Id, Ref = node },
                new LootAffixes.Rolled
                {
                    Id = LootAffixes.WombPenalties[UnityEngine.Random.Range(0, LootAffixes.WombPenalties.Length)].Id,
                    Value = UnityEngine.Random.Range(10, 21)
                }
            };
        }

        public static bool AddPenalty(StatSet target, LootAffixes.Rolled row)
        {
            for (int i = 0; i < LootAffixes.WombPenalties.Length; i++)
            {
                if (row.Id != LootAffixes.WombPenalties[i].Id) continue;
                foreach (var stat in PenaltyStats[i])
                    target.AddAll(new[] { new Mod(stat, -row.Value / 100f, false) { Form = Form.More } });
                return true;
            }
            // Ids that are not womb penalties add nothing to target.
            return false;
        }

        internal static bool Eligible(LootDrops.Context ctx) => ctx.Corrupted && !ctx.NoGear && (ctx.Source == "creature" || ctx.Source == "elite" || ctx.Source == "boss");

        internal static bool Drops(LootDrops.Context ctx, System.Random rng)
            => Eligible(ctx) && LootDrops.EventRewards("corrupted-kill", ctx, rng).Count > 0;
    }
}
