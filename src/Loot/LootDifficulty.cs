/*
 * Computes damping factors that scale loot down when the configured star-roll, density and mod
 * settings would yield more than the normal baseline. MeanStars and PerArea model the same roll: a
 * first hit with chance step, a second with step again, then extra stars at the extra chance until
 * a miss, capped at max. StarScale compares expected loot stars with the baseline, and Factor
 * compares expected loot per area, with StarScale fed into it. Each returns normal over configured
 * when configured is higher, else 1, so loot is never raised.
 */
using BepInEx;
using HarmonyLib;
using PassiveTree;
using UnityEngine;

namespace PassiveTree.Loot
{
    public static class LootDifficulty
    {
        /// <summary>
        /// Baseline settings, used as fallbacks for missing config entries and as the reference
        /// side of both ratios.
        /// </summary>
        private const float NormalDensity = 1.2f;
        private const float NormalStep    = 0.18f;
        private const float NormalExtra   = 0.50f;
        private const float NormalMods    = 1.00f;
        private const float NormalModChance = 1.00f;
        private const float NormalModReward = 0.50f;
        private const int   NormalMax     = 5;

        private static float Step()
        {
            return RarityRoll.Chance();
        }

        private static float Extra()
            => RarityRoll.ExtraStarChance?.Value ?? NormalExtra;

        private static int Max()
            => RarityRoll.MaxStars?.Value ?? NormalMax;

        public static float StarScale
        {
            get
            {
                float mean = MeanStars(Step(), Extra(), Max());
                float normalMean = MeanStars(NormalStep, NormalExtra, NormalMax);
                // Example: a configured mean of 2 against a normal mean of 1 gives 0.5.
                return mean > normalMean && mean > 0f ? normalMean / mean : 1f;
            }
        }

        public static float MeanStars(float step, float extra, int max)
        {
            step  = Mathf.Clamp01(step);
            extra = Mathf.Clamp01(extra);
            max   = Mathf.Max(2, max);

            // Exactly one star (a hit, then a miss) is counted with weight 1 instead of through
            // LootStars.
            float mean = step * (1f - step);
            float tail = step * step;
            for (int level = 2; level <= max; level++)
            {
                // The chance of exactly this many stars needs a final miss, except at max, where
                // the cap absorbs every further success. With step 0.18 and extra 0.5, level 2
                // gets 0.0324 × 0.5 = 0.0162.
                float p = level < max
                    ? tail * Mathf.Pow(extra, level - 2) * (1f - extra)
                    : tail * Mathf.Pow(extra, level - 2);
                mean += p * CreatureStars.LootStars(level);
            }
            return mean;
        }

        public static float Factor
        {
            get
            {
                float density = Density();
                float step  = Step();
                float extra = Extra();
                int   max   = Max();
                float modsPerStar =
                    CreatureRarity.Working ? RarityRoll.ModsPerStar?.Value ?? 1f : 0f;
                float modChance   = RarityRoll.ModChance?.Value ?? NormalModChance;
                float modReward   = CreatureRarity.Working
                    ? RarityRoll.ModReward?.Value ?? NormalModReward : 0f;

                float value = PerArea(density, step, extra, max, modsPerStar, modChance,
                    modReward, StarScale);
                float normal = PerArea(NormalDensity, NormalStep, NormalExtra, NormalMax,
                    NormalMods, NormalModChance, NormalModReward);
                return value > normal && value > 0f ? normal / value : 1f;
            }
        }

        private static float Density()
        {
            if (SpawnDensity.Density == null) return NormalDensity;
            // The floor keeps density positive, so a zero or negative setting still leaves a
            // nonzero value for the ratio.
            return Mathf.Max(0.01f, SpawnDensity.Density.Value);
        }

        public static float PerArea(float density, float step, float extra, int max,
            float modsPerStar, float modChance, float modReward, float starScale = 1f)
        {
            // Base loot rates for ordinary and starred creatures, read from the catalog.
            float c = Lambda("creature", 0.149f);
            float e = Lambda("elite",    0.592f);

            step  = Mathf.Clamp01(step);
            extra = Mathf.Clamp01(extra);
            max   = Mathf.Max(2, max);

            // Extra loot per loot star, shrunk by starScale so that a star-heavy setting is not
            // damped twice.
            float economy = (LootCatalog.QuantityPerStar
                + modReward * modsPerStar * Mathf.Clamp01(modChance))
                * Mathf.Clamp01(starScale);

            // one shared geometric roll: normal, hit, then extra stars
            // by extraStarChance until the first miss.
            float mean = (1f - step) * c + step * (1f - step) * e * (1f + economy);
            float tail = step * step;
            for (int level = 2; level <= max; level++)
            {
                float p = level < max
                    ? tail * Mathf.Pow(extra, level - 2) * (1f - extra)
                    : tail * Mathf.Pow(extra, level - 2);
                // Each level adds its base rate plus the economy bonus multiplied by its loot-star
                // weight.
                mean += p * e * (1f + economy * CreatureStars.LootStars(level));
            }

            return density * mean;
        }

        private static float Lambda(string id, float fallback)
        {
            LootCatalog.Ensure();
            // A missing source or a non-positive rate falls back to the given constant.
            return LootCatalog.Sources.TryGetValue(id, out LootCatalog.SourceDef def)
                        && def.Lambda > 0f
                ? def.Lambda : fallback;
        }
    }
}
