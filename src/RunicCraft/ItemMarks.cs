using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.RunicCraft
{
    /// <summary>Marks a single piece of gear actually carries, always in the item's own data
    /// so they come with it from the chest, the body and the loot path. Nothing else.</summary>
    public static class ItemMarks
    {
        /// <summary>How many times the quality of this copy has been raised.</summary>
        public const string QualityKey = "pt.rc.quality";
        /// <summary>How many levels are added to the base potential of this copy.</summary>
        public const string LevelKey   = "pt.rc.level";
        public static int Quality(ItemDrop.ItemData it) => Int(it, QualityKey);
        public static int Level(ItemDrop.ItemData it)   => Int(it, LevelKey);
        public static void AddQuality(ItemDrop.ItemData it)
        {
            SetInt(it, QualityKey, Quality(it) + 1);
        }
        public static void AddLevel(ItemDrop.ItemData it, int n)
        {
            SetInt(it, LevelKey, Level(it) + n);
        }

        private static int Int(ItemDrop.ItemData it, string key)
        {
            // Missing, unparsable or negative values all read as 0.
            return it?.m_customData != null && it.m_customData.TryGetValue(key, out var v) && int.TryParse(v, out var n)
                ? Mathf.Max(0, n) : 0;
        }
        private static void SetInt(ItemDrop.ItemData it, string key, int n)
        {
            if (it.m_customData == null) it.m_customData = new System.Collections.Generic.Dictionary<string, string>();
            // A count of zero or less removes the key, so an unmarked item keeps no leftover
            // entry.
            if (n <= 0) it.m_customData.Remove(key);
            else it.m_customData[key] = n.ToString();
        }

        /// <summary>The old reinforcement counter, counted up to 40, in 50% steps.</summary>
        public const string DurabilityKey = "pt.rc.durability";
        /// <summary>
        /// Two counters at 40 steps each: 1.5^40 alone is about 11 million, the cap keeps it from
        /// growing further.
        /// </summary>
        public const float DurabilityStepOld = 1.5f;  // the old counter: it has been in the saves, so it keeps its rate
        /// <summary>The current reinforcement counter, counted up to 40, in 25% steps. Separate from the
        /// old counter on purpose, so each keeps its own rate.</summary>
        public const string DurabilityKey2 = "pt.rc.durability2";
        /// <summary>
        /// At the cap the current counter multiplies by 1.25^40, about 7500.
        /// </summary>
        public const float DurabilityStep  = 1.25f;

        /// <summary>The highest level the potential can be raised to.</summary>
        public static int LevelCap => BiomeLevels.Of(Heightmap.Biome.DeepNorth);
        /// <summary>How many times this one has been reinforced on the old counter.</summary>
        public static int Reinforced(ItemDrop.ItemData it) => Int(it, DurabilityKey);
        /// <summary>One more step on the current counter: 25% more maximum durability, keeping
        /// the share of durability the item had.</summary>
        public static void Reinforce(ItemDrop.ItemData it)
        {
            var max = it.GetMaxDurability();
            // The share is taken before the counter moves: 60 of 100 becomes 75 of 125 after one
            // step.
            var were = max > 0 ? Mathf.Clamp01(it.m_durability / max) : 1f;
            SetInt(it, DurabilityKey2, Int(it, DurabilityKey2) + 1);
            // Read again here, since the postfix below now gives the raised maximum.
            it.m_durability = it.GetMaxDurability() * were;
        }

        /// <summary>
        /// The two counters multiply: one old step and one new make 1.5 × 1.25 = 1.875 times the
        /// base.
        /// </summary>
        public static float DurabilityMult(ItemDrop.ItemData it) =>
            Mathf.Pow(DurabilityStepOld, Mathf.Min(Reinforced(it), 40)) *
            Mathf.Pow(DurabilityStep, Mathf.Min(Int(it, DurabilityKey2), 40));

        /// <summary>Scales the maximum durability of a reinforced item.</summary>
        [HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability),
            new[] { typeof(int) })]
        private static class MaxDurability
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // Items with neither key are left untouched, so plain gear keeps the game's own
                // value.
                if (__instance?.m_customData != null
                    && (__instance.m_customData.ContainsKey(DurabilityKey)
                        || __instance.m_customData.ContainsKey(DurabilityKey2)))
                    __result *= ItemMarks.DurabilityMult(__instance);
            }
        }
    }
}
