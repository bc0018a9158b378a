/*
 * Holds the base level of each biome and works out from it the recommended levels, level bands and
 * the share of XP a kill is worth. Recommended levels start from the base ladder and can be
 * overridden by a config string. That string is parsed again only when it changes. A band is the
 * gap from a biome's level to the next one up. The share stays full until a level passes the end
 * of the recommended band plus a grace. From there it falls off geometrically toward a configured
 * floor. ShareAt chooses between an arena's pinned level, a raised biome's current level and the
 * biome's own recommended band.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // The base level of each biome, the recommended levels (overridable in the config) and the share
    // of XP a kill is worth at a given level.
    //
    // Shared domain code: talents, the progress panel, the creatures bestiary, and whatever
    // scales creatures by where they stand.
    public static class BiomeLevels
    {
        /// <summary>
        /// Ocean shares Mistlands' level but is left out when a biome is chosen by level.
        /// </summary>
        static readonly Dictionary<Heightmap.Biome, int> levels = new Dictionary<Heightmap.Biome, int>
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

        // Recommended levels: the base ladder, overridden by the configured "Biome:level" pairs.
        static Dictionary<Heightmap.Biome, int> recommended;
        /// <summary>
        /// The raw config string last parsed, so Parse works only when the setting has changed.
        /// </summary>
        static string read;

        /// <summary>
        /// Biomes not in the table give 0, which the band, place and share methods read as asking
        /// for nothing.
        /// </summary>
        public static int Of(Heightmap.Biome biome) => levels.TryGetValue(biome, out int l) ? l : 0;

        // What the biome asks of this world right now: its base level, or the level of the land it
        // has been raised to
        public static int Now(Heightmap.Biome biome) => BiomeAscension.Level(biome);

        // The biome whose base level is highest without going over the world level
        public static Heightmap.Biome BiomeAt(int level)
        {
            // Below level 1 nothing qualifies and Meadows is returned; level 100 gives Plains
            // (97).
            var best = Heightmap.Biome.Meadows;
            int bestLevel = int.MinValue;
            foreach (var kv in levels)
                if (kv.Key != Heightmap.Biome.Ocean && kv.Value <= level && kv.Value > bestLevel)
                {
                    bestLevel = kv.Value;
                    best = kv.Key;
                }
            return best;
        }

        public static int Recommended(Heightmap.Biome biome)
        {
            Parse();
            return recommended.TryGetValue(biome, out int l) ? l : 0;
        }

        // the configured string comes back wearing spaces; this is where it is parsed
        static void Parse()
        {
            // A missing setting reads as an empty string, which leaves the base ladder as it is.
            string raw = Plugin.RecommendedLevels?.Value ?? "";
            if (recommended != null && raw == read) return;
            read = raw;
            // Starts from a copy of the base ladder, so each entry from the config changes one
            // biome and leaves the others as they were.
            recommended = new Dictionary<Heightmap.Biome, int>(levels);
            foreach (string kv in (raw ?? "").Split(','))
            {
                int colon = kv.IndexOf(':');
                // Entries with no colon, or with nothing before it, are skipped.
                if (colon <= 0) continue;
                string name = kv.Substring(0, colon).Trim();
                if (!int.TryParse(kv.Substring(colon + 1).Trim(), out int lv)) continue;
                // Names match case-insensitively; with "Swamp: 50", Swamp recommends 50 and its
                // recommended band becomes 77 - 50 = 27.
                try { recommended[(Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), name, true)] = lv; }
                catch { Plugin.Log?.LogWarning("[Biomes] unknown biome in recommended levels: " + name); }
            }
        }

        // the gap to the next level up on the ladder (or to the one below at the top, 20 if there is
        // none)
        public static int Band(Heightmap.Biome biome) => BandIn(levels, biome);

        public static int RecommendedBand(Heightmap.Biome biome)
        {
            Parse();
            return BandIn(recommended, biome);
        }

        static int BandIn(Dictionary<Heightmap.Biome, int> ladder, Heightmap.Biome biome)
        {
            // A biome missing from the ladder, or at level 0 or below, has no band.
            if (!ladder.TryGetValue(biome, out int at)) at = 0;
            if (at <= 0) return 0;
            int next = int.MaxValue, below = 0;
            foreach (int v in ladder.Values)
            {
                if (v > at && v < next) next = v;
                if (v < at && v > below) below = v;
            }
            // Black Forest (19) has a band of 24, up to Swamp (43); Deep North (246) is at the
            // top, so it takes 246 - 181 = 65; 20 is used only when no other level is on the
            // ladder.
            return next != int.MaxValue ? next - at : below > 0 ? at - below : 20;
        }

        // 0 at the lowest rung of the ladder, 1 at the highest.
        public static float Depth(Heightmap.Biome biome)
        {
            int at = Of(biome);
            if (at <= 0) return 0f;
            var rungs = new List<int>();
            // Equal levels share a rung, so Ocean and Mistlands stand at the same place.
            foreach (int l in levels.Values) if (!rungs.Contains(l)) rungs.Add(l);
            rungs.Sort();
            int i = rungs.IndexOf(at);
            // With the eight distinct base levels, Swamp is rung 2 of 0 to 7 and gets 2/7 ≈ 0.29.
            return rungs.Count >= 2 && i >= 0 ? (float)i / (rungs.Count - 1) : 0f;
        }

        // Where in the biome's recommended band a given level puts a player: 0 at the biome's
        // recommended level, 1 at the end of its band, past 1 beyond it. 0 where the biome asks
        // nothing.
        public static float Place(Heightmap.Biome biome, int level)
        {
            int min = Recommended(biome), band = RecommendedBand(biome);
            // Swamp recommends 43 with a band of 34; at level 60 this gives 17/34 = 0.5, and below
            // 43 it gives 0.
            return min > 0 && band > 0 ? Mathf.Max(0f, (float)(level - min) / band) : 0f;
        }

        // The fraction of XP a kill in this biome is worth at the given level: full up to the end of
        // the recommended band (plus grace), then falling off toward the configured floor.
        public static float Share(Heightmap.Biome biome, int level)
        {
            int min = Recommended(biome);
            // Biomes with no recommended level always give full XP.
            if (min <= 0) return 1f;
            int grace = Mathf.Max(0, Plugin.BiomeXpGrace?.Value ?? 0);
            // The full-XP range ends at recommended level plus band; for Meadows that is 1 + 18 =
            // 19.
            return ExperienceShare(level, min + RecommendedBand(biome), grace,
                Plugin.BiomeXpFullGap?.Value ?? 10, Plugin.BiomeXpFloor?.Value ?? 0.05f);
        }

        // The share by position: an arena's pinned level outranks the biome, and a raised biome
        // counts at its current level
        public static float ShareAt(Vector3 pos, int level)
        {
            // An arena's pinned level wins over whatever biome lies beneath it.
            if (CreatureLevels.ArenaAt(pos, out int arena)) return ShareOfLevel(arena, level);
            // Positions outside any heightmap give full XP.
            if (Heightmap.FindHeightmap(pos) == null) return 1f;
            var biome = Heightmap.FindBiome(pos);
            return BiomeAscension.Is(biome) ? ShareOfLevel(Now(biome), level) : Share(biome, level);
        }

        // Share against a raw world level, measured with the bands of the highest biome whose base
        // level does not go over it
        static float ShareOfLevel(int home, int level)
        {
            var biome = Heightmap.Biome.Meadows;
            int best = 0;
            foreach (var kv in levels)
                if (kv.Value <= home && kv.Value >= best && kv.Key != Heightmap.Biome.Ocean)
                {
                    // The highest non-Ocean biome whose base level is at or below home; with home
                    // 80 that is Mountain (77).
                    best = kv.Value;
                    biome = kv.Key;
                }
            // the end of the band, shifted by how far the biome's recommended band ends past its base
            // band
            int min = home + Band(biome)
                + (Recommended(biome) + RecommendedBand(biome) - Of(biome) - Band(biome));
            // With no overrides the shift in brackets is 0, so the end is home + base band; home
            // 80 ends at 80 + 20 = 100.
            int grace = Mathf.Max(0, Plugin.BiomeXpGrace?.Value ?? 0);
            return ExperienceShare(level, min, grace,
                Plugin.BiomeXpFullGap?.Value ?? 10, Plugin.BiomeXpFloor?.Value ?? 0.05f);
        }

        public static float ExperienceShare(int level, int end, int grace, int fullGap, float floor)
        {
            // A level at or below the end plus grace gets full XP.
            int over = level - end - grace;
            if (over <= 0) return 1f;
            floor = Mathf.Clamp01(floor);
            // A floor of 1 or more means no falloff; the floor is clamped into 0..1 before this
            // test.
            if (floor >= 1f) return 1f;
            int gap = Mathf.Max(1, fullGap - grace);
            // With floor 0.05, fullGap 10 and grace 0, over 5 gives 0.05^0.5 ≈ 0.22 and over 10
            // reaches the floor; a floor of 0 falls to 0.
            return Mathf.Max(floor, Mathf.Pow(floor, (float)over / gap));
        }
    }
}
