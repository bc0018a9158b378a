/*
 * Data for one map affix, with per-tier arrays (bonus, danger, tier level and weight) indexed by
 * tier position. RankAt and IndexOf convert between a tier's position and the rank number shown
 * for it.
 */
namespace PassiveTree.Encounters.HallMaps
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    public sealed class MapAffixDef
    {
        public string Id;
        public string Family;
        public int MinLevel;
        public float[] Bonus;
        public float[] Danger;
        public int[] Ranks;   // null means 1,2,3,...
        public string Needs;
        public bool OneTier;
        public int[] TierMinLevel;
        public float[] TierWeight;
        public string Text;
        public string DangerText;
        public float Weight = 1f;
        public string[] Excludes = Array.Empty<string>();
        public List<PassiveTree.Loot.LootCatalog.ModTemplate> Mods = new List<PassiveTree.Loot.LootCatalog.ModTemplate>();
        public List<PassiveTree.Loot.LootCatalog.ModTemplate> DangerMods = new List<PassiveTree.Loot.LootCatalog.ModTemplate>();
        public string BonusRound = "";
        public string DangerRound = "";
        public string Name;
        public string NameKey { get { return "enc.hmap.affix." + Id; } }
        /// <summary>
        /// Number of tiers: the length of Bonus, or 5 when Bonus is null, and never below 1.
        /// </summary>
        public int Count { get { return Math.Max(1, Bonus?.Length ?? 5); } }
        /// <summary>
        /// With Ranks {2,4}, RankAt(1) is 4. Any index past the array, or a null Ranks, gives
        /// index+1, so RankAt(5) is 6.
        /// </summary>
        public int RankAt(int i) { return Ranks != null && i >= 0 && i < Ranks.Length ? Ranks[i] : i + 1; }

        /// <summary>
        /// Inverse of RankAt. With Ranks {2,4}, IndexOf(4) is 1. A rank not in the array falls back
        /// to t-1 clamped to the tiers, e.g. IndexOf(3) with Count 2 gives 1.
        /// </summary>
        public int IndexOf(int t)
        {
            if (Ranks != null)
            {
                int i = Array.IndexOf(Ranks, t);
                if (i >= 0) return i;
            }

            return Mathf.Clamp(t - 1, 0, Count - 1);
        }
    }
}
