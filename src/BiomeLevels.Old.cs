using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Уровни биомов: лестница начальных уровней по биомам,
    /// рекомендуемые уровни из конфига и доля опыта, которая падает, когда игрок
    /// сильно перерос биом.</summary>
    public static class BiomeLevels
    {
        /// <summary>
        /// Starting levels, rising through the biomes in progression order. Ocean shares Mistlands'
        /// value and is skipped by BiomeAt and ShareOfLevel.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, int> levels = new Dictionary<Heightmap.Biome, int>
        {
            { Heightmap.Biome.Meadows, 1 },
            { Heightmap.Biome.BlackForest, 19 },
            { Heightmap.Biome.Swamp, 43 },
            { Heightmap.Biome.Mountain, 77 },
            { Heightmap.Biome.Plains, 97 },
            { Heightmap.Biome.Mistlands, 130 },
            { Heightmap.Biome.AshLands, 181 },
            { Heightmap.Biome.DeepNorth, 246 },
            { Heightmap.Biome.Ocean, 130 },
        };

        /// <summary>Начальный уровень биома; 0, если биома нет в таблице.</summary>
        public static int Of(Heightmap.Biome biome) =>
            levels.TryGetValue(biome, out int v) ? v : 0;

        /// <summary>Биом с наибольшим начальным уровнем, не выше данного
        /// (океан не учитывается).</summary>
        public static Heightmap.Biome BiomeAt(int level)
        {
            Heightmap.Biome best = Heightmap.Biome.Meadows;
            // The starting value is below every entry, so Meadows (1) is found for any level of 1
            // or more; below 1 the Meadows default stays.
            int bestOf = int.MinValue;
            foreach (KeyValuePair<Heightmap.Biome, int> kv in levels)
                if (kv.Key != Heightmap.Biome.Ocean && kv.Value <= level && kv.Value > bestOf)
                {
                    bestOf = kv.Value;
                    best = kv.Key;
                }
            return best;
        }

        /// <summary>Рекомендованный уровень биома: таблица, переопределённая
        /// значениями из конфига вида "Биом:уровень,...".</summary>
        public static int Recommended(Heightmap.Biome biome)
        {
            Parse();
            return recommended.TryGetValue(biome, out int v) ? v : 0;
        }

        private static Dictionary<Heightmap.Biome, int> recommended;
        private static string read;

        private static void Parse()
        {
            string conf = Plugin.RecommendedLevels != null ? Plugin.RecommendedLevels.Value : "";
            // The parse is cached and rebuilt only when the config string changes.
            if (recommended != null && conf == read) return;
            read = conf;
            // Starts from the table, so biomes that are missing or malformed in the config keep
            // their starting level.
            recommended = new Dictionary<Heightmap.Biome, int>(levels);
            foreach (string part in (conf ?? "").Split(','))
            {
                int sep = part.IndexOf(':');
                // Entries with no colon, or with one in first place, are skipped.
                if (sep <= 0) continue;
                string name = part.Substring(0, sep).Trim();
                if (!int.TryParse(part.Substring(sep + 1).Trim(), out int v)) continue;
                try
                {
                    // Enum.Parse throws on an unknown name; that entry is logged and the rest
                    // still apply.
                    recommended[(Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), name, true)] = v;
                }
                catch
                {
                    Plugin.Log?.LogWarning("[Биомы] неизвестный биом в рекомендуемых уровнях: " + name);
                }
            }
        }

        /// <summary>Протяжённость биома по таблице начальных уровней.</summary>
        public static int Band(Heightmap.Biome biome)
        {
            return BandIn(levels, biome);
        }

        /// <summary>Протяжённость биома по рекомендованным уровням.</summary>
        public static int RecommendedBand(Heightmap.Biome biome)
        {
            Parse();
            return BandIn(recommended, biome);
        }

        /// <summary>Расстояние до следующего уровня в лестнице; у последнего -
        /// до предыдущего, а если его нет, 20.</summary>
        private static int BandIn(Dictionary<Heightmap.Biome, int> ladder, Heightmap.Biome biome)
        {
            int own = ladder.TryGetValue(biome, out int found) ? found : 0;
            if (own <= 0)
                return 0;
            // Example: Swamp at 43 has 77 as the next step up, giving 34. DeepNorth at 246 is the
            // last, so it uses 246 - 181 = 65.
            int next = int.MaxValue;
            int prev = 0;
            foreach (int v in ladder.Values)
            {
                if (v > own && v < next)
                    next = v;
                if (v < own && v > prev)
                    prev = v;
            }
            if (next != int.MaxValue)
                return next - own;
            // A lone entry has no neighbour, so 20 is used as its width.
            if (prev <= 0)
                return 20;
            return own - prev;
        }

        /// <summary>Глубина биома в цепочке, 0..1: место его уровня среди
        /// различных уровней таблицы.</summary>
        public static float Depth(Heightmap.Biome biome)
        {
            int own = Of(biome);
            if (own <= 0)
                return 0f;
            List<int> unique = new List<int>();
            // Duplicate levels such as Ocean and Mistlands at 130 count once, so no position is
            // skipped.
            foreach (int v in levels.Values)
                if (!unique.Contains(v))
                    unique.Add(v);
            unique.Sort();
            int i = unique.IndexOf(own);
            if (unique.Count < 2 || i < 0)
                return 0f;
            // With 8 distinct levels, Swamp at index 2 gives 2/7 ≈ 0.29.
            return (float)i / (unique.Count - 1);
        }

        /// <summary>Насколько игрок ушёл за рекомендованный уровень биома, в долях
        /// протяжённости биома; не меньше 0.</summary>
        public static float Place(Heightmap.Biome biome, int level)
        {
            int rec = Recommended(biome);
            int band = RecommendedBand(biome);
            if (rec <= 0 || band <= 0)
                return 0f;
            // Example: rec 43 and band 34 at level 60 gives 17/34 = 0.5.
            return Mathf.Max(0f, (float)(level - rec) / band);
        }

        /// <summary>Доля опыта в биоме для игрока данного уровня: полная до конца
        /// рекомендованной протяжённости биома плюс запас, дальше убывает до пола.</summary>
        public static float Share(Heightmap.Biome biome, int level)
        {
            int rec = Recommended(biome);
            if (rec <= 0)
                return 1f;
            int grace = Mathf.Max(0, Plugin.BiomeXpGrace != null ? Plugin.BiomeXpGrace.Value : 0);
            // Full experience lasts until the end of the biome's recommended band, not just its
            // start.
            return ExperienceShare(level, rec + RecommendedBand(biome), grace,
                Plugin.BiomeXpFullGap != null ? Plugin.BiomeXpFullGap.Value : 10,
                Plugin.BiomeXpFloor != null ? Plugin.BiomeXpFloor.Value : 0.05f);
        }

        /// <summary>Доля, заданная краями и порогом: вне таблицы (тесты).</summary>
        public static float ExperienceShare(int level, int end, int grace, int fullGap, float floor)
        {
            // Grace first delays the falloff; a gap of zero or less gives full experience.
            int gap = level - end - grace;
            if (gap <= 0)
                return 1f;
            floor = Mathf.Clamp01(floor);
            // A floor of 1 switches the reduction off.
            if (floor >= 1f)
                return 1f;
            // The share reaches the floor once the gap equals fullGap - grace. Example: floor
            // 0.05, fullGap 10, grace 0: a gap of 5 gives 0.05^0.5 ≈ 0.22 and a gap of 10 gives
            // 0.05. Clamped to at least 1 so it never divides by zero.
            int span = Mathf.Max(1, fullGap - grace);
            return Mathf.Max(floor, Mathf.Pow(floor, (float)gap / span));
        }

        /// <summary>Доля опыта в точке: на арене - по её уровню, иначе по биому.</summary>
        public static float ShareAt(Vector3 pos, int level)
        {
            if (CreatureLevels.ArenaAt(pos, out int beast))
                return ShareOfLevel(beast, level);
            // A position with no terrain gives full experience.
            if (Heightmap.FindHeightmap(pos) == null)
                return 1f;
            return Share(Heightmap.FindBiome(pos), level);
        }

        /// <summary>Доля опыта по уровню источника: берётся биом, к которому этот
        /// уровень относится по таблице.</summary>
        private static float ShareOfLevel(int level, int own)
        {
            // Picks the highest non-ocean biome whose starting level is at or below the source
            // level.
            Heightmap.Biome biome = Heightmap.Biome.Meadows;
            int closest = 0;
            foreach (KeyValuePair<Heightmap.Biome, int> kv in levels)
                if (kv.Value <= level && kv.Value >= closest && kv.Key != Heightmap.Biome.Ocean)
                {
                    closest = kv.Value;
                    biome = kv.Key;
                }
            // The source level plus the table band, shifted by how far the recommended end lies
            // from the table end. With no config override the shift is 0, so for level 50 in Swamp
            // the end is 50 + 34 = 84.
            int end = level + Band(biome) + (Recommended(biome) + RecommendedBand(biome) - Of(biome) - Band(biome));
            int grace = Mathf.Max(0, Plugin.BiomeXpGrace != null ? Plugin.BiomeXpGrace.Value : 0);
            return ExperienceShare(own, end, grace,
                Plugin.BiomeXpFullGap != null ? Plugin.BiomeXpFullGap.Value : 10,
                Plugin.BiomeXpFloor != null ? Plugin.BiomeXpFloor.Value : 0.05f);
        }
    }
}
