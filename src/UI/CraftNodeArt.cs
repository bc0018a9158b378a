/*
 * Turns craft-tree nodes, mastery leaves and travel sectors into sprites for the UI. Lookup
 * methods first map a node, a leaf or a sector to a string key, consulting IconRegistry tables
 * before the built-in Stats, Options and Tiles tables. Get then resolves that key to a sprite,
 * either by loading a standalone resource for "art:" keys and own-art keys or by cutting a
 * 256-pixel tile out of one shared atlas. Travel and TravelOf do the same for the six travel
 * sectors, under their own "craft-travel-" cache keys. Every sprite produced is stored in one
 * static cache and passed once to RegisterCraftArt, so later calls with the same key return the
 * same instance. Failed loads are not cached and are tried again on the next call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static PassiveTree.UI.UiKit;

namespace PassiveTree.UI
{
    /// <summary>Craft-node art. Each node id maps to a tile index in the atlas craftnodes.atlas.png,
    /// which is 13 tiles wide with a 2px gutter. Mastery leaves map to their own tiles or files.</summary>
    public static class CraftNodeArt
    {
        /// <summary>
        /// Shared by every atlas tile sprite. It stays null until the first tile request and is set
        /// only after the atlas resource loads, so a failed load is tried again on the next
        /// request.
        /// </summary>
        static Texture2D atlas;
        /// <summary>
        /// One cache for all sprites, keyed by the string the caller resolved. It holds node and
        /// leaf keys from Get and "craft-travel-&lt;sector&gt;" keys from TravelOf, whose prefix
        /// keeps them apart from node keys. Entries are never removed.
        /// </summary>
        static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        /// <summary>
        /// Sectors with a travel glyph resource. Travel and TravelOf both check membership here,
        /// and Travel picks the nearest sector only from this set.
        /// </summary>
        static readonly HashSet<string> TravelSectors = new HashSet<string>
            { "forge", "wood", "beast", "table", "mead", "road" };

        /// <summary>
        /// Maps a stat name, as produced by a mod key's ToString, to an atlas key. NodeKey uses it
        /// to give a plain node the glyph of its first recognised stat. Several names can map to
        /// one key and then share one cached sprite.
        /// </summary>
        static readonly Dictionary<string, string> Stats = new Dictionary<string, string>
            { { "WeaponCraftSpeedPct", "craft-WeaponCraftSpeedPct" }, { "ArmorCraftSpeedPct", "craft-ArmorCraftSpeedPct" }, { "FletchSpeedPct", "craft-FletchSpeedPct" }, { "SpinSpeedPct", "craft-SpinSpeedPct" }, { "ExtraLevelChance", "craft-ExtraLevelChance" }, { "ArmorExtraLevelChance", "craft-ArmorExtraLevelChance" }, { "ThreadExtraChance", "craft-ThreadExtraChance" }, { "BuildSaveChance", "craft-BuildSaveChance" }, { "ArmorSaveChance", "craft-ArmorSaveChance" }, { "WeaponSaveChance", "craft-WeaponSaveChance" }, { "BrewSaveChance", "craft-BrewSaveChance" }, { "CookSaveChance", "craft-CookSaveChance" }, { "SeedSaveChance", "craft-SeedSaveChance" }, { "BaitSaveChance", "craft-BaitSaveChance" }, { "ShipSaveChance", "craft-ShipSaveChance" }, { "FletchSaveChance", "craft-FletchSaveChance" }, { "FletchExtraChance", "craft-FletchExtraChance" }, { "HoneyFoodPct", "craft-HoneyFoodPct" }, { "MeadCapacityFlat", "craft-MeadCapacityFlat" }, { "OilCapacityFlat", "craft-OilCapacityFlat" }, { "OreCapacityFlat", "craft-OreCapacityFlat" }, { "WoodCapacityFlat", "craft-WoodCapacityFlat" }, { "BarCapacityFlat", "craft-BarCapacityFlat" }, { "HarvestCapacityFlat", "craft-HarvestCapacityFlat" }, { "GameCapacityFlat", "craft-GameCapacityFlat" }, { "ForageCapacityFlat", "craft-ForageCapacityFlat" }, { "LightFuelPct", "craft-LightFuelPct" }, { "ItemRarityPct", "craft-ItemRarityPct" }, { "ItemQuantityPct", "craft-ChestQuantityPct" }, { "ChestQuantityPct", "craft-ChestQuantityPct" }, { "ChestRarityPct", "craft-ChestRarityPct" }, { "ChestExtraChance", "craft-ChestExtraChance" }, { "DungeonPickupExtraChance", "craft-DungeonPickupExtraChance" }, { "TorchComfortFlat", "craft-TorchComfortFlat" }, { "HarvestWeightPct", "craft-HarvestWeightPct" }, { "GameWeightPct", "craft-GameWeightPct" }, { "SmeltingWeightPct", "craft-SmeltingWeightPct" }, { "ChoppingWeightPct", "craft-ChoppingWeightPct" }, { "RestedFishPerStack", "craft-RestedFishPerStack" }, { "ShipSwimCostPct", "craft-ShipSwimCostPct" }, { "CorpseRunPct", "craft-CorpseRunPct" }, { "BuiltShipSpeedPct", "craft-BuiltShipSpeedPct" }, { "BuiltShipHandlingPct", "craft-BuiltShipHandlingPct" }, { "TailwindPct", "craft-TailwindPct" }, { "RuneSightRangePct", "craft-RuneSightRangePct" }, { "WeaponCraftDurabilityPct", "craft-WeaponCraftDurabilityPct" }, { "ArmorCraftDurabilityPct", "craft-ArmorCraftDurabilityPct" }, { "WeakSpotRatePct", "craft-WeakSpotRatePct" }, { "WeakSpotCount", "craft-WeakSpotCount" }, { "WeakSpotSizePct", "craft-WeakSpotSizePct" }, { "WeakSpotTimePct", "craft-WeakSpotTimePct" }, { "WeakSpotDoubleOre", "craft-WeakSpotDoubleOre" }, { "ChopSeriesSpeedPct", "craft-ChopSeriesSpeedPct" }, { "ChopSeriesWindowPct", "craft-ChopSeriesWindowPct" }, { "ChopSeriesLog", "craft-ChopSeriesLog" }, { "RepairRadiusFlat", "craft-RepairRadiusFlat" } };

        /// <summary>
        /// Built-in table from a mastery leaf's display name to its art key. OptionKey consults it
        /// only when IconRegistry.CraftOptionArt has no entry for the name. Some names map to the
        /// same key and so to the same sprite.
        /// </summary>
        static readonly Dictionary<string, string> Options = new Dictionary<string, string>
            { { "Clean Split", "craft-mastery-miner-clean-split" }, { "Ore Portals", "craft-mastery-miner-ore-portals" }, { "Ore Sight", "craft-mastery-miner-ore-sight" }, { "Hidden Vein", "craft-mastery-miner-hidden-vein" }, { "Precise Strike", "craft-mastery-miner-precise-strike" }, { "Cascade", "craft-mastery-miner-cascade" }, { "Smelted Lode", "craft-mastery-miner-smelted-lode" }, { "Nearby Chests (weapons)", "craft-mastery-smith-nearby-chests-weapons" }, { "Master's Mark", "craft-mastery-smith-master-s-mark" }, { "Chest Feed", "craft-mastery-smith-chest-feed" }, { "Salvage", "craft-mastery-smith-salvage" }, { "Balanced Blade", "craft-mastery-smith-balanced-blade" }, { "Balanced Grip", "craft-mastery-smith-balanced-blade" }, { "Whetstones", "craft-mastery-smith-whetstones" }, { "Forge Comfort", "craft-mastery-smith-forge-comfort" }, { "Clean Trunk", "craft-mastery-woodcutter-clean-trunk" }, { "Timber Luck", "craft-mastery-woodcutter-timber-luck" }, { "Clean Felling", "craft-mastery-woodcutter-clean-felling" }, { "Seed Scatter", "craft-mastery-woodcutter-seed-scatter" }, { "Steady Series", "craft-mastery-woodcutter-steady-series" }, { "Ancient Grain", "craft-mastery-woodcutter-ancient-grain" }, { "Guided Fall", "craft-mastery-woodcutter-guided-fall" }, { "Careful Builder", "craft-mastery-builder-weatherproof" }, { "Open-Air Bench", "craft-mastery-builder-open-air-bench" }, { "Floor as Roof", "craft-mastery-builder-floor-as-roof" }, { "Auto Doors", "craft-mastery-builder-auto-doors" }, { "Nearby Chests (building)", "craft-mastery-builder-nearby-chests-building" }, { "Light Frame", "craft-mastery-builder-light-frame" }, { "Weatherproof", "craft-mastery-builder-weatherproof" }, { "Hugin's Flight", "craft-mastery-builder-hugin-s-flight" }, { "Anchor", "craft-mastery-shipwright-anchor" }, { "Shore Breaking", "craft-mastery-shipwright-shore-breaking" }, { "Mending at Sea", "craft-mastery-shipwright-mending-at-sea" }, { "Dry Dock", "craft-mastery-shipwright-dry-dock" }, { "Storm Keel", "craft-mastery-shipwright-storm-keel" }, { "Harbor Mark", "craft-mastery-shipwright-harbor-mark" }, { "Deep Hold", "craft-mastery-shipwright-deep-hold" }, { "Tracker's Eye", "craft-mastery-hunter-tracker-s-eye" }, { "Rare Sight", "craft-mastery-hunter-rare-sight" }, { "Nearby Chests (ammo)", "craft-mastery-hunter-nearby-chests-ammo" }, { "Field Dressing", "craft-mastery-hunter-field-dressing" }, { "Clean Kill", "craft-mastery-hunter-clean-kill" }, { "Pack Hunter", "craft-mastery-hunter-pack-hunter" }, { "Bait", "craft-mastery-hunter-bait" }, { "Auto Repair", "craft-mastery-armorer-auto-repair" }, { "Nearby Chests (armor)", "craft-mastery-armorer-nearby-chests-armor" }, { "Fitted Set", "craft-mastery-armorer-fitted-set" }, { "Tanner's Rack", "craft-mastery-armorer-tanner-s-rack" }, { "Padded Fit", "craft-mastery-armorer-padded-fit" }, { "Fitted Plate", "craft-mastery-armorer-padded-fit" }, { "Salvage (armor)", "craft-mastery-armorer-salvage-armor" }, { "Loom Chain", "craft-mastery-armorer-loom-chain" }, { "Any Saddle", "craft-mastery-herder-any-saddle" }, { "Beast Portal", "craft-mastery-herder-beast-portal" }, { "Any Beast", "craft-mastery-herder-any-beast" }, { "Herd Call", "craft-mastery-herder-herd-call" }, { "Draft Animals", "craft-mastery-herder-draft-animals" }, { "Stable Keeper", "craft-mastery-herder-stable-keeper" }, { "Named Herd", "craft-mastery-herder-named-herd" }, { "Broad Sowing", "craft-mastery-farmer-broad-sowing" }, { "Any Soil", "craft-mastery-farmer-any-soil" }, { "Wild Sowing", "craft-mastery-farmer-wild-sowing" }, { "Scarecrow", "craft-mastery-farmer-scarecrow" }, { "Irrigation", "craft-mastery-farmer-irrigation" }, { "Quick Replant", "craft-mastery-farmer-quick-replant" }, { "Bed Watch", "craft-mastery-farmer-bed-watch" }, { "Fresh Kitchen", "craft-mastery-cook-fresh-kitchen" }, { "Watchful Cook", "craft-mastery-cook-watchful-cook" }, { "Nearby Chests (cooking)", "craft-mastery-cook-nearby-chests-cooking" }, { "Double Pot", "craft-mastery-cook-double-pot" }, { "Hearth Comfort", "craft-mastery-cook-hearth-comfort" }, { "Batch Cook", "craft-mastery-cook-batch-cook" }, { "Kitchen Bell", "craft-mastery-cook-kitchen-bell" }, { "Shoal Sight", "craft-mastery-fisher-shoal-sight" }, { "Native Bait", "craft-mastery-fisher-native-bait" }, { "Trophy Catch", "craft-mastery-fisher-trophy-catch" }, { "Sea Legs", "craft-mastery-fisher-sea-legs" }, { "Deep Cast", "craft-mastery-fisher-deep-cast" }, { "Line Keeper", "craft-mastery-fisher-line-keeper" }, { "Quick Haul", "craft-mastery-fisher-quick-haul" }, { "Forager's Nose", "craft-mastery-forager-forager-s-nose" }, { "Weightless Forage", "craft-mastery-forager-weightless-forage" }, { "Windfall", "craft-mastery-forager-windfall" }, { "Cuttings", "craft-mastery-forager-cuttings" }, { "Double Pick", "craft-mastery-forager-double-pick" }, { "Night Forager", "craft-mastery-forager-night-forager" }, { "Snacking", "craft-mastery-forager-snacking" }, { "Hive Chain", "craft-mastery-beekeeper-hive-chain" }, { "Cosy Hives", "craft-mastery-beekeeper-cosy-hives" }, { "Guard Bees", "craft-mastery-beekeeper-guard-bees" }, { "Wildflower Meadow", "craft-mastery-beekeeper-wildflower-meadow" }, { "Swarm Split", "craft-mastery-beekeeper-swarm-split" }, { "Winter Hive", "craft-mastery-beekeeper-winter-hive" }, { "Honey Stores", "craft-mastery-beekeeper-honey-stores" }, { "Nearby Chests (brewing)", "craft-mastery-brewer-nearby-chests-brewing" }, { "Double Batch", "craft-mastery-brewer-double-batch" }, { "Open-Air Cellar", "craft-mastery-brewer-open-air-cellar" }, { "Brewmaster's Eye", "craft-mastery-brewer-brewmaster-s-eye" }, { "Strong Cask", "craft-mastery-brewer-strong-cask" }, { "Taste Test", "craft-mastery-brewer-taste-test" }, { "Aged Mead", "craft-mastery-brewer-aged-mead" }, { "Bound Gear", "craft-mastery-pathfinder-bound-gear" }, { "Shared Map", "craft-mastery-pathfinder-shared-map" }, { "Sleep by the Fire", "craft-mastery-pathfinder-sleep-by-the-fire" }, { "Field Portal", "craft-mastery-pathfinder-field-portal" }, { "Night Walker", "craft-mastery-pathfinder-night-walker" }, { "Trail Runner", "craft-mastery-pathfinder-trail-runner" }, { "Weather Sense", "craft-mastery-pathfinder-weather-sense" }, { "Dungeon Sight", "craft-mastery-delver-dungeon-sight" }, { "Belt Lantern", "craft-mastery-delver-belt-lantern" }, { "Chest Sight", "craft-mastery-delver-chest-sight" }, { "Second Sweep", "craft-mastery-delver-second-sweep" }, { "Treasure Map", "craft-mastery-delver-treasure-map" }, { "Breadcrumbs", "craft-mastery-delver-breadcrumbs" }, { "Way Out", "craft-mastery-delver-way-out" } };

        /// <summary>
        /// Atlas key to tile index, read by Get and by NodeKey to test whether an icon has an atlas
        /// tile. Indices run from 0 to 166, so tile i sits in column i % 13 and row i / 13, counted
        /// from the top of the image. Index 166 is column 10 of row 12.
        /// </summary>
        static readonly Dictionary<string, int> Tiles = new Dictionary<string, int>
            { { "craft-WeaponCraftSpeedPct", 0 }, { "craft-ArmorCraftSpeedPct", 1 }, { "craft-FletchSpeedPct", 2 }, { "craft-SpinSpeedPct", 3 }, { "craft-ExtraLevelChance", 4 }, { "craft-ArmorExtraLevelChance", 5 }, { "craft-ThreadExtraChance", 6 }, { "craft-BuildSaveChance", 7 }, { "craft-ArmorSaveChance", 8 }, { "craft-WeaponSaveChance", 9 }, { "craft-BrewSaveChance", 10 }, { "craft-CookSaveChance", 11 }, { "craft-SeedSaveChance", 12 }, { "craft-BaitSaveChance", 13 }, { "craft-ShipSaveChance", 14 }, { "craft-FletchSaveChance", 15 }, { "craft-FletchExtraChance", 16 }, { "craft-HoneyFoodPct", 17 }, { "craft-MeadCapacityFlat", 18 }, { "craft-OilCapacityFlat", 19 }, { "craft-OreCapacityFlat", 20 }, { "craft-WoodCapacityFlat", 21 }, { "craft-BarCapacityFlat", 22 }, { "craft-HarvestCapacityFlat", 23 }, { "craft-GameCapacityFlat", 24 }, { "craft-ForageCapacityFlat", 25 }, { "craft-LightFuelPct", 26 }, { "craft-ItemRarityPct", 27 }, { "craft-ChestQuantityPct", 28 }, { "craft-ChestRarityPct", 29 }, { "craft-ChestExtraChance", 30 }, { "craft-DungeonPickupExtraChance", 31 }, { "craft-TorchComfortFlat", 32 }, { "craft-HarvestWeightPct", 33 }, { "craft-GameWeightPct", 34 }, { "craft-SmeltingWeightPct", 35 }, { "craft-ChoppingWeightPct", 36 }, { "craft-RestedFishPerStack", 37 }, { "craft-ShipSwimCostPct", 38 }, { "craft-CorpseRunPct", 39 }, { "craft-BuiltShipSpeedPct", 40 }, { "craft-BuiltShipHandlingPct", 41 }, { "craft-TailwindPct", 42 }, { "craft-RuneSightRangePct", 43 }, { "craft-WeaponCraftDurabilityPct", 44 }, { "craft-ArmorCraftDurabilityPct", 45 }, { "craft-WeakSpotRatePct", 46 }, { "craft-WeakSpotCount", 47 }, { "craft-WeakSpotSizePct", 48 }, { "craft-WeakSpotTimePct", 49 }, { "craft-WeakSpotDoubleOre", 50 }, { "craft-ChopSeriesSpeedPct", 51 }, { "craft-ChopSeriesWindowPct", 52 }, { "craft-ChopSeriesLog", 53 }, { "craft-RepairRadiusFlat", 54 }, { "craft-mastery-miner-clean-split", 55 }, { "craft-mastery-miner-ore-portals", 56 }, { "craft-mastery-miner-ore-sight", 57 }, { "craft-mastery-miner-hidden-vein", 58 }, { "craft-mastery-miner-precise-strike", 59 }, { "craft-mastery-miner-cascade", 60 }, { "craft-mastery-miner-smelted-lode", 61 }, { "craft-mastery-smith-nearby-chests-weapons", 62 }, { "craft-mastery-smith-master-s-mark", 63 }, { "craft-mastery-smith-chest-feed", 64 }, { "craft-mastery-smith-salvage", 65 }, { "craft-mastery-smith-balanced-blade", 66 }, { "craft-mastery-smith-whetstones", 67 }, { "craft-mastery-smith-forge-comfort", 68 }, { "craft-mastery-woodcutter-clean-trunk", 69 }, { "craft-mastery-woodcutter-timber-luck", 70 }, { "craft-mastery-woodcutter-clean-felling", 71 }, { "craft-mastery-woodcutter-seed-scatter", 72 }, { "craft-mastery-woodcutter-steady-series", 73 }, { "craft-mastery-woodcutter-ancient-grain", 74 }, { "craft-mastery-woodcutter-guided-fall", 75 }, { "craft-mastery-builder-open-air-bench", 76 }, { "craft-mastery-builder-floor-as-roof", 77 }, { "craft-mastery-builder-auto-doors", 78 }, { "craft-mastery-builder-nearby-chests-building", 79 }, { "craft-mastery-builder-light-frame", 80 }, { "craft-mastery-builder-weatherproof", 81 }, { "craft-mastery-builder-hugin-s-flight", 82 }, { "craft-mastery-shipwright-anchor", 83 }, { "craft-mastery-shipwright-shore-breaking", 84 }, { "craft-mastery-shipwright-mending-at-sea", 85 }, { "craft-mastery-shipwright-dry-dock", 86 }, { "craft-mastery-shipwright-storm-keel", 87 }, { "craft-mastery-shipwright-harbor-mark", 88 }, { "craft-mastery-shipwright-deep-hold", 89 }, { "craft-mastery-hunter-tracker-s-eye", 90 }, { "craft-mastery-hunter-rare-sight", 91 }, { "craft-mastery-hunter-nearby-chests-ammo", 92 }, { "craft-mastery-hunter-field-dressing", 93 }, { "craft-mastery-hunter-clean-kill", 94 }, { "craft-mastery-hunter-pack-hunter", 95 }, { "craft-mastery-hunter-bait", 96 }, { "craft-mastery-armorer-auto-repair", 97 }, { "craft-mastery-armorer-nearby-chests-armor", 98 }, { "craft-mastery-armorer-fitted-set", 99 }, { "craft-mastery-armorer-tanner-s-rack", 100 }, { "craft-mastery-armorer-padded-fit", 101 }, { "craft-mastery-armorer-salvage-armor", 102 }, { "craft-mastery-armorer-loom-chain", 103 }, { "craft-mastery-herder-any-saddle", 104 }, { "craft-mastery-herder-beast-portal", 105 }, { "craft-mastery-herder-any-beast", 106 }, { "craft-mastery-herder-herd-call", 107 }, { "craft-mastery-herder-draft-animals", 108 }, { "craft-mastery-herder-stable-keeper", 109 }, { "craft-mastery-herder-named-herd", 110 }, { "craft-mastery-farmer-broad-sowing", 111 }, { "craft-mastery-farmer-any-soil", 112 }, { "craft-mastery-farmer-wild-sowing", 113 }, { "craft-mastery-farmer-scarecrow", 114 }, { "craft-mastery-farmer-irrigation", 115 }, { "craft-mastery-farmer-quick-replant", 116 }, { "craft-mastery-farmer-bed-watch", 117 }, { "craft-mastery-cook-fresh-kitchen", 118 }, { "craft-mastery-cook-watchful-cook", 119 }, { "craft-mastery-cook-nearby-chests-cooking", 120 }, { "craft-mastery-cook-double-pot", 121 }, { "craft-mastery-cook-hearth-comfort", 122 }, { "craft-mastery-cook-batch-cook", 123 }, { "craft-mastery-cook-kitchen-bell", 124 }, { "craft-mastery-fisher-shoal-sight", 125 }, { "craft-mastery-fisher-native-bait", 126 }, { "craft-mastery-fisher-trophy-catch", 127 }, { "craft-mastery-fisher-sea-legs", 128 }, { "craft-mastery-fisher-deep-cast", 129 }, { "craft-mastery-fisher-line-keeper", 130 }, { "craft-mastery-fisher-quick-haul", 131 }, { "craft-mastery-forager-forager-s-nose", 132 }, { "craft-mastery-forager-weightless-forage", 133 }, { "craft-mastery-forager-windfall", 134 }, { "craft-mastery-forager-cuttings", 135 }, { "craft-mastery-forager-double-pick", 136 }, { "craft-mastery-forager-night-forager", 137 }, { "craft-mastery-forager-snacking", 138 }, { "craft-mastery-beekeeper-hive-chain", 139 }, { "craft-mastery-beekeeper-cosy-hives", 140 }, { "craft-mastery-beekeeper-guard-bees", 141 }, { "craft-mastery-beekeeper-wildflower-meadow", 142 }, { "craft-mastery-beekeeper-swarm-split", 143 }, { "craft-mastery-beekeeper-winter-hive", 144 }, { "craft-mastery-beekeeper-honey-stores", 145 }, { "craft-mastery-brewer-nearby-chests-brewing", 146 }, { "craft-mastery-brewer-double-batch", 147 }, { "craft-mastery-brewer-open-air-cellar", 148 }, { "craft-mastery-brewer-brewmaster-s-eye", 149 }, { "craft-mastery-brewer-strong-cask", 150 }, { "craft-mastery-brewer-taste-test", 151 }, { "craft-mastery-brewer-aged-mead", 152 }, { "craft-mastery-pathfinder-bound-gear", 153 }, { "craft-mastery-pathfinder-shared-map", 154 }, { "craft-mastery-pathfinder-sleep-by-the-fire", 155 }, { "craft-mastery-pathfinder-field-portal", 156 }, { "craft-mastery-pathfinder-night-walker", 157 }, { "craft-mastery-pathfinder-trail-runner", 158 }, { "craft-mastery-pathfinder-weather-sense", 159 }, { "craft-mastery-delver-dungeon-sight", 160 }, { "craft-mastery-delver-belt-lantern", 161 }, { "craft-mastery-delver-chest-sight", 162 }, { "craft-mastery-delver-second-sweep", 163 }, { "craft-mastery-delver-treasure-map", 164 }, { "craft-mastery-delver-breadcrumbs", 165 }, { "craft-mastery-delver-way-out", 166 } };

        /// <summary>Travel art for a map node, chosen by the sector the node is filed under. A node
        /// without a known sector takes the known sector whose angle lies closest to its own.</summary>
        public static Sprite Travel(CraftTree.CNode n)
        {
            var s = n.Sector;
            // Null is looked up as an empty string, which is not a member, so a node with no
            // sector also takes the nearest-angle path.
            if (!TravelSectors.Contains(s ?? ""))
            {
                // The node's angle in degrees with the axes swapped and y negated: a position
                // straight along -y gives 0, one along +x gives 90, one along -x gives -90 and one
                // along +y gives 180.
                var d = Mathf.Atan2(n.Pos.x, -n.Pos.y) * Mathf.Rad2Deg;
                // Starts above any possible gap, so the first qualifying sector always replaces s.
                // If none qualifies, s keeps its unknown value and TravelOf returns null below.
                var best = float.MaxValue;
                // only a known sector with a valid angle may answer
                foreach (var sec in CraftTree.Sectors)
                if (TravelSectors.Contains(sec.Id) && !float.IsNaN(sec.Angle))
                {
                    // DeltaAngle wraps the difference into the shortest turn. For example, d = 170
                    // and a sector at -170 are 20 degrees apart, not 340.
                    var gap = Mathf.Abs(Mathf.DeltaAngle(d, sec.Angle));
                    // Strict less-than keeps the earliest sector in CraftTree.Sectors order when
                    // two sectors are equally close.
                    if (gap < best) { best = gap; s = sec.Id; }
                }
            }
            // When no sprite comes back, because no known sector qualified or the resource failed
            // to load, the node falls back to AttributeIcon(-1).
            return TravelOf(s) ?? AttributeIcon(-1);
        }

        /// <summary>A sector's own travel glyph, untinted; null for an unknown sector.</summary>
        public static Sprite TravelOf(string sector)
        {
            // Sectors outside the travel set are rejected before any key is built, so only the six
            // listed resource names can ever be requested.
            if (!TravelSectors.Contains(sector ?? "")) return null;
            // The cache key gets its own prefix so a sector name can never collide with a node or
            // leaf key in the shared Cache.
            var k = "craft-travel-" + sector;
            if (Cache.TryGetValue(k, out var tc)) return tc;
            var t = LoadSprite("PassiveTree.crafttravel." + sector + ".png");
            // A missing resource is not cached, so every later call for this sector tries the load
            // again and again returns null.
            if (t == null) return null;
            Cache[k] = t;
            // Reached only on a first successful load, so each travel sprite is passed to
            // RegisterCraftArt once.
            RegisterCraftArt(t);
            return t;
        }

        /// <summary>
        /// Marks keys that name an authored art file. ArtOfNode and ArtOfOption add it, and Get
        /// strips it to build the craftart resource name: a registry value k becomes "art:" + k and
        /// loads "PassiveTree.craftart." + k + ".png".
        /// </summary>
        const string ArtPrefix = "art:";

        /// <summary>The art key for a mastery leaf, looked up by display name: the registry's entry
        /// first, else the built-in table, else null.</summary>
        public static string OptionKey(string name)
        {
            // A null name has no key; Options.TryGetValue would throw on a null key.
            if (name == null) return null;
            // The registry is asked first, so an entry there overrides the built-in Options table
            // for the same display name. The returned key carries no "art:" prefix, unlike
            // ArtOfOption's.
            return IconRegistry.CraftOptionArt.TryGetValue(name, out var k)
                ? k
                : Options.TryGetValue(name, out k) ? k : null;
        }

        /// <summary>A node's travel group: its sector's entry, else the sector named by a
        /// "craft-path-&lt;sector&gt;" icon when the node carries no known sector.</summary>
        public static string TravelGroup(CraftTree.CNode n)
        {
            // Null-conditional access lets a null node through: s is null, the icon test below
            // fails, and the method returns null.
            var s = n?.Sector;
            // The nested if has no braces, so the icon fallback runs only when the sector is empty
            // or absent from CraftArtTravel. A node with a listed sector ignores its icon. The
            // prefix test uses ordinal comparison.
            if (string.IsNullOrEmpty(s) || !IconRegistry.CraftArtTravel.ContainsKey(s))
            if (n is { Icon: not null } && n.Icon.StartsWith("craft-path-", StringComparison.Ordinal))
            s = n.Icon.Substring(11); // craft-path-<sector>
            // An icon of "craft-path-forge" yields sector "forge", since Substring(11) drops
            // exactly the eleven characters of the prefix. That sector, like any other, must still
            // be in CraftArtTravel or the result is null.
            return s != null && IconRegistry.CraftArtTravel.TryGetValue(s, out var t) ? t : null;
        }

        /// <summary>The authored art key of a node, looked up by its id.</summary>
        public static string ArtOfNode(string id) =>
            id != null && IconRegistry.CraftArtNodes.TryGetValue(id, out var k) ? ArtPrefix + k : null;

        /// <summary>The authored art key of one mastery leaf, by its id first, else by its display name.</summary>
        public static string ArtOfOption(NodeOption o) =>
            o == null ? null :
            !string.IsNullOrEmpty(o.Id) && IconRegistry.CraftArtOptions.TryGetValue(o.Id, out var byId)
                ? ArtPrefix + byId :
            o.Name != null && IconRegistry.CraftArtNames.TryGetValue(o.Name, out var k)
                ? ArtPrefix + k
                : null;

        /// <summary>A node's art key for the map: the chosen leaf's for a mastery hub, else the node's
        /// own authored key, else null.</summary>
        public static string ArtKey(Node n, int choice = -1)
        {
            // Null nodes get no key. Unlike NodeKey, every key returned here carries the "art:"
            // prefix, so Get loads it from the craftart resources.
            if (n == null) return null;
            // The leaf is used only for a mastery hub with an in-range choice. The default of -1,
            // or an index at or past Options.Count, skips straight to the node's own art.
            if (n.IsMastery && choice >= 0 && choice < n.Options.Count)
            {
                var o = ArtOfOption(n.Options[choice]);
                // A chosen leaf with no authored art does not end the search: the hub falls back
                // to its own key by id.
                if (o != null) return o;
            }
            // ArtOfNode returns null for a null id or an id absent from CraftArtNodes, so a hub
            // with no art anywhere yields null.
            return ArtOfNode(n.Id);
        }

        /// <summary>The craft-node art key of a built node: the chosen leaf for a mastery node, else the
        /// node's icon when it has art of its own, else the first stat glyph the lexicon knows for a
        /// non-mastery node.</summary>
        public static string NodeKey(Node n, int choice = -1)
        {
            // Travel and cluster nodes get no craft-node key here; travel art comes from Travel
            // instead.
            if (n == null || n.Size == NodeSize.Travel || n.Size == NodeSize.Cluster) return null;
            // A mastery node with a valid choice takes its leaf's key by display name through
            // OptionKey. The type pattern also rejects a null result, so an unknown leaf falls
            // through to the icon check.
            if (n.IsMastery && choice >= 0 && choice < n.Options.Count
                && OptionKey(n.Options[choice].Name) is string opt) return opt;
            // The icon is returned as-is only when it names an atlas tile or an entry of
            // IconRegistry.CraftOwnArt, the two kinds of key Get handles without the art prefix.
            if (n.Icon != null && (Tiles.ContainsKey(n.Icon) || IconRegistry.CraftOwnArt.Contains(n.Icon))) return n.Icon;
            // Mastery nodes skip the stat fallback. For other nodes, mods are scanned in
            // enumeration order and the first whose key name is in Stats wins, so a node with
            // several recognised stats shows the first one's glyph.
            if (!n.IsMastery)
            foreach (var m in n.Mods)
            if (Stats.TryGetValue(m.Key.ToString(), out var key)) return key;
            // Reached for a node with no usable leaf, icon or known stat, including any mastery
            // node whose leaf and icon both fail.
            return null;
        }

        /// <summary>
        /// Resolves a key from NodeKey, ArtKey or the other lookup methods to a sprite. It tries,
        /// in order, the cache, an "art:" resource, an own-art mastery resource and finally an
        /// atlas tile, and returns null when none applies.
        /// </summary>
        public static Sprite Get(string key)
        {
            if (key == null) return null;
            // A cached key returns at once, whichever path first produced it, so later changes to
            // the registries do not affect keys already loaded.
            if (Cache.TryGetValue(key, out var cached)) return cached;
            // An "art:" key never falls through to the atlas: if its resource is missing, the
            // method returns null and nothing is cached.
            if (key.StartsWith(ArtPrefix, StringComparison.Ordinal))
            {
                var own = LoadSprite("PassiveTree.craftart." + key.Substring(ArtPrefix.Length) + ".png");
                // Cached and registered only when the load succeeds, so a missing file is
                // requested again on the next call.
                if (own != null) { Cache[key] = own; RegisterCraftArt(own); }
                return own;
            }
            // Own-art keys try their standalone mastery image first. Unlike the "art:" path, a
            // failed load here falls through to the atlas lookup below, which succeeds only if the
            // key also has a tile.
            if (IconRegistry.CraftOwnArt.Contains(key))
            {
                // The resource name uses the key itself, with no prefix stripped.
                var mastery = LoadSprite("PassiveTree.craftmastery." + key + ".png");
                if (mastery != null) { Cache[key] = mastery; RegisterCraftArt(mastery); return mastery; }
            }
            // Keys with no tile index end here with null, before the atlas is loaded at all.
            if (!Tiles.TryGetValue(key, out var i)) return null;
            // The atlas is loaded lazily, once, on the first tile request. A failed load leaves
            // atlas null, so the next request tries again.
            if (atlas == null)
            {
                var src = LoadSprite("PassiveTree.craftnodes.atlas.png");
                if (src == null) return null;
                // Only the loaded sprite's texture is kept, and every tile below is cut from it by
                // pixel rectangle.
                atlas = src.texture;
                // Clamping keeps bilinear sampling at the outermost tiles from wrapping to the
                // opposite edge of the atlas.
                atlas.wrapMode = TextureWrapMode.Clamp;
                atlas.filterMode = FilterMode.Bilinear;
                // The second argument makes the texture non-readable from script, so later code
                // must not read the atlas pixels.
                atlas.Apply(false, true); // upload and drop the CPU copy
            }
            // Each 260-pixel cell holds a 256-pixel tile with a 2-pixel gutter on each side: 2 +
            // 256 + 2 = 260.
            const int cell = 260, gap = 2, side = 256;
            // Tile 55 sits in column 55 % 13 = 3, so x = 3 * 260 + 2 = 782.
            var x = (i % 13) * cell + gap;
            // Tile 55 is in row 55 / 13 = 4 counted from the top, so its top edge is 4 * 260 + 2 =
            // 1042 pixels down and its bottom edge 1298 down. y is therefore the atlas height
            // minus 1298, the rectangle's bottom in bottom-up coordinates.
            var y = atlas.height - ((i / 13) * cell + gap + side); // pixels are stored bottom-up
            // Pivot at the tile centre, 100 pixels per unit.
            var s = Sprite.Create(atlas, new Rect(x, y, side, side), new Vector2(0.5f, 0.5f), 100f);
            // The cache is keyed by string, so different keys with the same index each get their
            // own sprite. Identical keys, as several Options entries share, get one sprite.
            Cache[key] = s;
            RegisterCraftArt(s);
            return s;
        }

    }
}
