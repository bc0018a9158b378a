/*
 * Lets a biome be raised to a later land's level and stores that in world keys, so the raise
 * belongs to the world. The key for a land holds the index of its target in the boss order. Read
 * turns these keys into a cached array of targets and loads it again only when the zone system or
 * the world-key version changes. Ascend and Reset write the keys and clear the cache. Target,
 * Level and Lifts answer from that array together with the base levels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // A biome can be raised to a later land: it then counts at that land's level. Everything that
    // speaks of a biome's level through BiomeLevels.Now follows it.
    //
    // The lift is stored in world keys, so it belongs to the world and not to the player. Each land
    // lifts only to a later land whose level is above its current one.
    public static class BiomeAscension
    {
        // The lands in boss order: Eikthyr, Elder, Bonemass, Moder, Yagluth, Queen, Fader, then the
        // Deep North.
        static readonly Heightmap.Biome[] Lands =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
        };

        /// <summary>
        /// Target land for each entry of Lands, by the same index; None where the land is not
        /// raised.
        /// </summary>
        static readonly Heightmap.Biome[] to = new Heightmap.Biome[8];
        const string KeyPrefix = "pov_bascend_";
        /// <summary>
        /// -1 makes the next Read load again whatever the current key version is.
        /// </summary>
        static int readKeys = -1;
        static ZoneSystem readFor;

        // Position of a land in the boss order, -1 when it has none
        static int Index(Heightmap.Biome b) => Array.IndexOf(Lands, b);

        // Brand item prefabs and the land each one belongs to
        public static readonly Dictionary<string, Heightmap.Biome> Brands = new Dictionary<string, Heightmap.Biome>
        {
            { "PT_BrandEikthyr", Heightmap.Biome.Meadows },      { "PT_BrandElder", Heightmap.Biome.BlackForest },
            { "PT_BrandBonemass", Heightmap.Biome.Swamp },       { "PT_BrandModer", Heightmap.Biome.Mountain },
            { "PT_BrandYagluth", Heightmap.Biome.Plains },       { "PT_BrandQueen", Heightmap.Biome.Mistlands },
            { "PT_BrandFader", Heightmap.Biome.AshLands },       { "PT_BrandKall", Heightmap.Biome.DeepNorth },
        };

        static void Read()
        {
            ZoneSystem z = ZoneSystem.instance;
            // Loads again only when the world changed (a new ZoneSystem) or the world keys
            // changed.
            if (z == readFor && WorldKeys.Version == readKeys) return;
            readFor = z;
            readKeys = WorldKeys.Version;
            for (int i = 0; i < Lands.Length; i++)
            {
                to[i] = Heightmap.Biome.None;
                // Without a zone system, or without a key, the entry stays None.
                if (z == null || !WorldKeys.Get(KeyPrefix + i, out string v)) continue;
                if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int t)) continue;
                // Only a later land counts. For example, value 3 on Meadows' key (index 0) raises
                // it to Mountain, while 0, a lower index or 8 and above are ignored.
                if (t > i && t < Lands.Length) to[i] = Lands[t];
            }
        }

        public static Heightmap.Biome Target(Heightmap.Biome biome)
        {
            int i = Index(biome);
            // Biomes outside the boss order, such as Ocean, are never raised and are answered
            // without reading keys.
            if (i < 0) return Heightmap.Biome.None;
            Read();
            return to[i];
        }

        public static bool Is(Heightmap.Biome biome) => Target(biome) != Heightmap.Biome.None;

        // A raised biome counts at the higher of its own and its target's level
        public static int Level(Heightmap.Biome biome)
        {
            int baseLevel = BiomeLevels.Of(biome);
            Heightmap.Biome to = Target(biome);
            // Black Forest raised to Mountain counts at max(19, 77) = 77.
            return to != Heightmap.Biome.None ? Mathf.Max(baseLevel, BiomeLevels.Of(to)) : baseLevel;
        }

        // The land a brand item belongs to, or None
        public static Heightmap.Biome BrandTarget(ItemDrop.ItemData item)
            => item?.m_dropPrefab != null && Brands.TryGetValue(item.m_dropPrefab.name, out var biome)
                ? biome : Heightmap.Biome.None;

        // A lift goes only to a later land whose level is above the biome's current level.
        public static bool Lifts(Heightmap.Biome biome, Heightmap.Biome target)
        {
            int from = Index(biome), to = Index(target);
            // Swamp (43) lifts to Mountain (77); once Swamp is raised to Plains (97), Mountain no
            // longer lifts it because 77 is not above 97, while Ash Lands still would.
            return from >= 0 && to > from && BiomeLevels.Of(target) > Level(biome);
        }

        // Stores the lift as a world key.
        public static bool Ascend(Heightmap.Biome biome, Heightmap.Biome target)
        {
            if (!Lifts(biome, target)) return false;
            // The key name and the target index go into one string, joined by a space, for
            // WorldKeys to store.
            WorldKeys.Set(KeyPrefix + Index(biome) + " " + Index(target).ToString(CultureInfo.InvariantCulture));
            // Clears the cache so the next Target sees the new lift.
            readKeys = -1;
            Link.Count("power.ascend." + biome + "." + target, 1);
            Plugin.Log?.LogInfo("[Biome ascension] " + biome + " -> " + target + " (level "
                                + BiomeLevels.Of(target) + ")");
            return true;
        }

        public static void Reset(Heightmap.Biome biome)
        {
            int i = Index(biome);
            // Does nothing for biomes that are not currently raised.
            if (i < 0 || !Is(biome)) return;
            WorldKeys.Remove(KeyPrefix + i);
            readKeys = -1;
            Plugin.Log?.LogInfo("[Biome ascension] reset: " + biome);
        }

        public static string Name(Heightmap.Biome biome) => MonsterPower.BiomeName(EnemyDifficulty.FromBiome(biome));
    }
}
