using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// The level of an item by the materials used to make it.
    /// <para>One known table: materials (ore, hide, bone, leaf) have a biome.
    /// Everything else is what its recipe asks for, so chests and drops give
    /// only materials and crafting bases climb with the player.</para>
    /// </summary>
    public static class CraftLevel
    {
        /// <summary>
        /// A material's level is fixed by its biome and never derived from a recipe, which ends the
        /// recursion at raw resources.
        /// </summary>
        private static readonly Dictionary<string, Heightmap.Biome> materials = new();
        private static readonly Dictionary<string, Heightmap.Biome> stations = new()
        {
            ["$piece_workbench"] = Heightmap.Biome.Meadows,
            ["$piece_forge"] = Heightmap.Biome.BlackForest,
            ["$piece_blackforge"] = Heightmap.Biome.Mistlands,
            ["$piece_magetable"] = Heightmap.Biome.Mistlands,
        };
        /// <summary>
        /// Derived levels are memoised per prefab; the table entries and molds are never cached,
        /// they come straight from the lookups.
        /// </summary>
        private static readonly Dictionary<string, int> cache = new();

        private static void Put(Heightmap.Biome biome, params string[] ids)
        {
            foreach (string id in ids) materials[id] = biome;
        }

        static CraftLevel()
        {
            // Black Forest: copper, tin, bronze, fine wood, hides
            Put(Heightmap.Biome.BlackForest, "CopperOre", "Copper", "TinOre", "Tin",
                "Bronze", "CopperScrap", "TrollHide", "RoundLog", "SurtlingCore",
                "GreydwarfEye", "AncientSeed", "Thistle", "BoneFragments",
                "BjornHide", "BjornPaw", "TrophyBjorn", "TrophyGreydwarfShaman",
                "TrophySkeleton", "Ectoplasm", "FineWood", "Fish2");
            // Swamp: iron, elder bark, swamp drops, chain
            Put(Heightmap.Biome.Swamp, "IronOre", "IronScrap", "Iron", "ElderBark",
                "Guck", "Bloodbag", "Root", "Entrails", "WitheredBone", "Chain",
                "SerpentScale", "Chitin", "TrophySerpent", "TrophyLeech",
                "TrophyDraugrElite", "TrophySurtling", "WrithanRoots", "Fish5");
            // Mountain: silver, wolf, obsidian, frost drops
            Put(Heightmap.Biome.Mountain, "SilverOre", "Silver", "WolfPelt",
                "WolfFang", "WolfClaw", "WolfHairBundle", "Obsidian", "FreezeGland",
                "DragonTear", "Crystal", "DragonEgg", "TrophyWolf",
                "TrophyFenring", "TrophyCultist", "TrophySGolem",
                "TrophyHatchling", "Fish4_cave");
            // Plains: black metal, flax linen, tar
            Put(Heightmap.Biome.Plains, "BlackMetalScrap", "BlackMetal", "Flax",
                "LinenThread", "Needle", "LoxPelt", "Tar", "Barley",
                "GoblinTotem", "YagluthDrop", "UndeadBjornRibcage",
                "TrophyBjornUndead", "TrophyGoblinBrute", "TrophyLox", "Fish7");
            // Mistlands: eitr, yggdrasil wood, seeker drops
            Put(Heightmap.Biome.Mistlands, "Eitr", "BlackCore", "Carapace", "Mandible",
                "YggdrasilWood", "ScaleHide", "JuteRed", "JuteBlue", "Wisp",
                "BlackMarble", "Sap", "RoyalJelly", "Softtissue", "DvergrNeedle",
                "QueenDrop", "GiantBloodSack", "Bilebag", "TrophySeeker", "TrophyGjall",
                "Fish9", "Fish3", "Fish6", "Fish8", "Fish12");
            // Ashlands: flametal, ashlands drops
            Put(Heightmap.Biome.AshLands, "FlametalOre", "Flametal", "FlametalOreNew",
                "FlametalNew", "CharredBone", "AskHide", "AskBladder", "Blackwood", "MorgenHeart",
                "MorgenSinew", "CelestialFeather", "ProustitePowder", "Grausten",
                "GemstoneRed", "GemstoneBlue", "GemstoneGreen", "BellFragment",
                "SulfurStone", "MoltenCore", "CharcoalResin", "FaderDrop",
                "Fiddleheadfern", "BonemawSerpentTooth", "TrophyFallenValkyrie",
                "TrophyMorgen", "Fish11");
            // Deep North: gold, moose and seal hide, frost drops
            Put(Heightmap.Biome.DeepNorth, "Gold", "MooseHide", "MooseSinew", "MooseMeat",
                "TrophyMoose", "NornThread", "SealHide", "ElakingHairBundle",
                "Frostwood", "BarkaBranch", "MoleClaws", "OrbFrostFire",
                "OrbThunderBlood", "TrophyJotunWitch", "SpiceDeepNorth",
                "OatFlour", "Oat", "Kale", "Lingonberry", "Fish10");
        }

        /// <summary>The level of the station a recipe needs, 0 for none or an unknown one.</summary>
        private static int StationLevel(Recipe r)
        {
            return r != null && r.m_craftingStation != null
                && stations.TryGetValue(r.m_craftingStation.m_name ?? "", out Heightmap.Biome b)
                    ? BiomeLevels.Of(b) : 0;
        }

        /// <summary>Molds count as Deep North material.</summary>
        private static bool Mold(string prefab)
        {
            // Any prefab whose name starts with "Mold" takes the Deep North level, even with no
            // table entry.
            return prefab.StartsWith("Mold");
        }

        /// <summary>An upgrade material: never counted as an ingredient's level.</summary>
        public static bool Upgrader(string prefab)
        {
            return prefab != null && prefab.StartsWith("Upgrader");
        }

        /// <summary>The playable level of an item: its crafting chain or its
        /// ascension, whichever is higher, plus its extractor marks, never
        /// above the marks' cap.</summary>
        public static int Of(ItemDrop.ItemData item)
        {
            string id = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            // A missing drop prefab counts as level 1; the ascension level wins if it is higher,
            // and the result is never below 1.
            int score = Mathf.Max(Mathf.Max(1, id != null ? Level(id, 0) : 1), ItemAscension.Level(item));
            int marks = PassiveTree.RunicCraft.ItemMarks.Level(item);
            // Marks add on top of the score but are capped, for example score 10 plus 4 marks with
            // a cap of 12 gives 12; with no marks the cap does not apply.
            return marks <= 0 ? score : Mathf.Min(PassiveTree.RunicCraft.ItemMarks.LevelCap, score + marks);
        }

        /// <summary>
        /// The level of a prefab by its crafting chain, at least 1.
        /// </summary>
        public static int OfPrefab(string prefab)
        {
            return Mathf.Max(1, Level(prefab, 0));
        }

        private static int Level(string prefab, int depth)
        {
            if (string.IsNullOrEmpty(prefab)) return 0;
            if (materials.TryGetValue(prefab, out Heightmap.Biome biome))
                return BiomeLevels.Of(biome);
            if (Mold(prefab)) return BiomeLevels.Of(Heightmap.Biome.DeepNorth);
            // Upgrade materials add no level
            if (Upgrader(prefab)) return 0;
            // The lookup order matters: table materials, molds and upgraders answer before the
            // cache and are never stored in it.
            if (cache.TryGetValue(prefab, out int cached)) return cached;

            // Meadows is the floor
            int level = BiomeLevels.Of(Heightmap.Biome.Meadows);
            // The station the recipe needs raises it
            Recipe recipe = RecipeOf(prefab);
            if (recipe != null) level = Mathf.Max(level, StationLevel(recipe));
            // The recursion stops at depth 5, so a deeper chain or a recipe cycle only adds levels
            // up to that depth instead of looping.
            if (recipe != null && depth < 5)
                foreach (var req in recipe.m_resources)
                {
                    // Missing items, zero amounts and upgrade-only resources are skipped, so
                    // upgrading an item never raises its base level.
                    if (req?.m_resItem == null || req.m_amount <= 0 || req.m_upgraderResource) continue;
                    level = Mathf.Max(level, Level(req.m_resItem.gameObject.name, depth + 1));
                }

            // Nothing is cached before ObjectDB exists, since recipes are not loaded yet and the
            // Meadows floor would otherwise stick.
            if (ObjectDB.instance != null && (recipe == null || depth < 5)) cache[prefab] = level;
            return level;
        }

        /// <summary>
        /// The recipe that makes this prefab, enabled first, else the first disabled one.
        /// </summary>
        private static Recipe RecipeOf(string prefab)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_recipes == null) return null;
            Recipe fallback = null;
            foreach (Recipe r in db.m_recipes)
                if (r != null && r.m_item != null && r.m_item.gameObject.name == prefab)
                {
                    // An enabled recipe wins at once; otherwise the first disabled one found is
                    // kept as the fallback.
                    if (r.m_enabled) return r;
                    fallback = fallback ?? r;
                }
            return fallback;
        }
    }
}
