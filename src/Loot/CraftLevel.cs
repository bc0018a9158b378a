/*
 * Computes an item's level from the biomes of what goes into it. Level checks, in order, a
 * declared override, the fixed material table, molds and upgraders, and then the cache. Otherwise
 * it walks the item's recipe, keeping the maximum of the crafting station's biome level and,
 * recursively, each consumed resource's level. For a concrete item, Of adds ascension and item
 * marks on top. Declare and RecipeChanged drop cached results, and results are cached only once
 * the object database exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Loot;

// The level of a crafted item: the highest biome level among its crafting station
// and its materials, followed down the recipe chain.
public static class CraftLevel
{
    /// <summary>
    /// Filled once by the static constructor; a material found here ends the recursion with its
    /// biome's level.
    /// </summary>
    static readonly Dictionary<string, Heightmap.Biome> materials = new Dictionary<string, Heightmap.Biome>();
    /// <summary>
    /// Keyed by the station's m_name token.
    /// </summary>
    static readonly Dictionary<string, Heightmap.Biome> stations = new Dictionary<string, Heightmap.Biome>
    {
        { "$piece_workbench", Heightmap.Biome.Meadows },
        { "$piece_forge", Heightmap.Biome.BlackForest },
        { "$piece_blackforge", Heightmap.Biome.Mistlands },
        { "$piece_magetable", Heightmap.Biome.Mistlands },
    };
    /// <summary>
    /// Memoized levels per prefab. Declare clears all of it, because a declared level can change
    /// the result of every item built from that prefab.
    /// </summary>
    static readonly Dictionary<string, int> cache = new Dictionary<string, int>();
    static readonly Dictionary<string, int> declared = new Dictionary<string, int>(StringComparer.Ordinal);

    static void Put(Heightmap.Biome b, params string[] ids)
    {
        foreach (var id in ids) materials[id] = b;
    }

    static CraftLevel()
    {
        Put(Heightmap.Biome.BlackForest, "CopperOre", "Copper", "TinOre", "Tin", "Bronze", "CopperScrap", "TrollHide", "RoundLog",
            "SurtlingCore", "GreydwarfEye", "AncientSeed", "Thistle", "BoneFragments", "BjornHide", "BjornPaw", "TrophyBjorn",
            "TrophyGreydwarfShaman", "TrophySkeleton", "Ectoplasm", "FineWood", "Fish2");
        Put(Heightmap.Biome.Swamp, "IronOre", "IronScrap", "Iron", "ElderBark", "Guck", "Bloodbag", "Root", "Entrails",
            "WitheredBone", "Chain", "SerpentScale", "Chitin", "TrophySerpent", "TrophyLeech", "TrophyDraugrElite",
            "TrophySurtling", "WrithanRoots", "Fish5");
        Put(Heightmap.Biome.Mountain, "SilverOre", "Silver", "WolfPelt", "WolfFang", "WolfClaw", "WolfHairBundle", "Obsidian",
            "FreezeGland", "DragonTear", "Crystal", "DragonEgg", "TrophyWolf", "TrophyFenring", "TrophyCultist",
            "TrophySGolem", "TrophyHatchling", "Fish4_cave");
        Put(Heightmap.Biome.Plains, "BlackMetalScrap", "BlackMetal", "Flax", "LinenThread", "Needle", "LoxPelt", "Tar", "Barley",
            "GoblinTotem", "YagluthDrop", "UndeadBjornRibcage", "TrophyBjornUndead", "TrophyGoblinBrute", "TrophyLox", "Fish7");
        Put(Heightmap.Biome.Mistlands, "Eitr", "BlackCore", "Carapace", "Mandible", "YggdrasilWood", "ScaleHide", "JuteRed",
            "JuteBlue", "Wisp", "BlackMarble", "Sap", "RoyalJelly", "Softtissue", "DvergrNeedle", "QueenDrop",
            "GiantBloodSack", "Bilebag", "TrophySeeker", "TrophyGjall", "Fish9", "Fish3", "Fish6", "Fish8", "Fish12");
        Put(Heightmap.Biome.AshLands, "FlametalOre", "Flametal", "FlametalOreNew", "FlametalNew", "CharredBone", "AskHide",
            "AskBladder", "Blackwood", "MorgenHeart", "MorgenSinew", "CelestialFeather", "ProustitePowder", "Grausten",
            "GemstoneRed", "GemstoneBlue", "GemstoneGreen", "BellFragment", "SulfurStone", "MoltenCore", "CharcoalResin",
            "FaderDrop", "Fiddleheadfern", "BonemawSerpentTooth", "TrophyFallenValkyrie", "TrophyMorgen", "Fish11");
        Put(Heightmap.Biome.DeepNorth, "Gold", "MooseHide", "MooseSinew", "MooseMeat", "TrophyMoose", "NornThread", "SealHide",
            "ElakingHairBundle", "Frostwood", "BarkaBranch", "MoleClaws", "OrbFrostFire", "OrbThunderBlood",
            "TrophyJotunWitch", "SpiceDeepNorth", "OatFlour", "Oat", "Kale", "Lingonberry", "Fish10");
    }

    /// <summary>
    /// A recipe with no station, or a station name missing from the table, gives 0, which adds
    /// nothing to the maximum.
    /// </summary>
    static int StationLevel(Recipe r)
    {
        if (r?.m_craftingStation == null || !stations.TryGetValue(r.m_craftingStation.m_name ?? "", out var biome))
            return 0;
        return BiomeLevels.Of(biome);
    }

    static bool Mold(string prefab) => prefab.StartsWith("Mold");

    public static bool Upgrader(string prefab) => prefab != null && prefab.StartsWith("Upgrader");

    internal static void RecipeChanged(string prefab) => cache.Clear();

    // Item level: the crafted level or the ascension level, whichever is higher, raised by item marks up to their cap.
    public static int Of(ItemDrop.ItemData item)
    {
        var id = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        // Never below 1, even without a drop prefab; a craft level of 4 with ascension level 6
        // gives 6.
        var level = Mathf.Max(Mathf.Max(1, id != null ? Level(id, 0) : 1), ItemAscension.Level(item));
        var marks = RunicCraft.ItemMarks.Level(item);
        // With marks, level 6 and 2 marks give 8 unless LevelCap is lower, in which case the cap
        // is returned.
        if (marks <= 0) return level;
        return Mathf.Min(RunicCraft.ItemMarks.LevelCap, level + marks);
    }

    /// <summary>
    /// Same recursion without ascension or marks, floored at 1.
    /// </summary>
    public static int OfPrefab(string prefab) => Mathf.Max(1, Level(prefab, 0));

    // A declared level overrides the computed one; zero or less removes it.
    public static void Declare(string prefab, int level)
    {
        if (string.IsNullOrEmpty(prefab)) return;
        if (level > 0) declared[prefab] = level;
        else declared.Remove(prefab);
        cache.Clear();
    }

    public static int Declared(string prefab)
        => prefab != null && declared.TryGetValue(prefab, out var level) ? level : 0;

    static int Level(string prefab, int depth)
    {
        if (string.IsNullOrEmpty(prefab)) return 0;
        // Order matters: a declaration beats even a listed material, and molds and upgraders are
        // settled before the cache is read, so they are never cached.
        if (declared.TryGetValue(prefab, out var d)) return d;
        if (materials.TryGetValue(prefab, out var biome)) return BiomeLevels.Of(biome);
        if (Mold(prefab)) return BiomeLevels.Of(Heightmap.Biome.DeepNorth);
        // Upgraders count as 0, so they never raise the level of anything built from them.
        if (Upgrader(prefab)) return 0;
        if (cache.TryGetValue(prefab, out var cached)) return cached;

        // The floor is the Meadows level; a prefab with no recipe and no table entry ends up with
        // just that.
        var level = BiomeLevels.Of(Heightmap.Biome.Meadows);
        var recipe = RecipeOf(prefab);
        if (recipe != null) level = Mathf.Max(level, StationLevel(recipe));
        // Recursion stops at depth 5, so a deeper chain or a recipe cycle is cut off there.
        // Resources with no item, a zero amount, or the m_upgraderResource flag are skipped.
        if (recipe != null && depth < 5)
            foreach (var req in recipe.m_resources)
                if (req?.m_resItem != null && req.m_amount > 0 && !req.m_upgraderResource)
                    level = Mathf.Max(level, Level(req.m_resItem.gameObject.name, depth + 1));
        // Before the database loads, RecipeOf returns null, so without this check the Meadows
        // floor would be memoized for every item.
        if (ObjectDB.instance != null && (recipe == null || depth < 5)) cache[prefab] = level; // only cache once the recipes are loaded
        return level;
    }

    // The enabled recipe for the prefab, else the first disabled one.
    static Recipe RecipeOf(string prefab)
    {
        var db = ObjectDB.instance;
        if (db == null || db.m_recipes == null) return null;
        Recipe fallback = null;
        foreach (var r in db.m_recipes)
        {
            if (r == null || r.m_item == null || r.m_item.gameObject.name != prefab) continue;
            // An enabled recipe wins at once. Otherwise the first disabled match is kept, and null
            // is returned when nothing matches.
            if (r.m_enabled) return r;
            fallback = fallback ?? r;
        }
        return fallback;
    }
}
