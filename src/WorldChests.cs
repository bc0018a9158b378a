/*
 * Adds extra biome chests to newly generated zones and manages the loot of world chests, meaning
 * containers that are not tombstones, not on a ship or cart, not cargo crates, not anvils and not
 * built by a player. Per-biome loot pools are built together on first use from three sources:
 * enabled spawners' mob drops, the biome's vanilla chest table and the curated lists. They stay
 * cached in static fields until ZNetScene is destroyed. When the owner first opens a world chest,
 * FirstLook runs the loot hook, swaps biome metal for other pool items until that biome's boss is
 * beaten, and may trade stacks for rarer ones. Two ZDO flags keep this to once per chest. Zone
 * placement seeds Random from the world and zone, so the same zone gets the same result, and it
 * restores the previous Random state afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PassiveTree
{
    // Сундуки мира: дополнительные сундуки на поверхности новых зон, наборы
    // добычи по биомам (добыча мобов биома, ванильный сундук биома и
    // курированный список) и металл биома только после победы над его боссом.
    // При первом открытии сундука часть вещей может смениться на более редкие
    // из того же набора.
    public static class WorldChests
    {
        /// <summary>
        /// Multiplier on each biome's Chance in Zone_Place, clamped by the setting to 0..5. For
        /// example, 5 turns a 0.06 chance into 0.3, and 0 skips placement entirely.
        /// </summary>
        static ConfigEntry<float> extra;

        /// <summary>
        /// Must run before zones are generated for the setting to matter; while extra is still
        /// null, Zone_Place treats the multiplier as 1.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            extra = RuntimeSettings.Bind(config, "1. Balance", "Extra world chests", 1f,
                new ConfigDescription("How many extra chests newly generated land gets, so " +
                                      "every biome has about as many surface chests as the Black " +
                                      "Forest. 1 is that amount, 0 turns it off. Only zones " +
                                      "generated from now on get them.", new AcceptableValueRange<float>(0f, 5f)));
        }

        // Префаб сундука биома и шанс добавить его в новую зону.
        static readonly Dictionary<Heightmap.Biome, (string Prefab, float Chance)> Biomes
            = new Dictionary<Heightmap.Biome, (string, float)>
        {
            { Heightmap.Biome.Meadows,     ("TreasureChest_meadows",            0.06f) },
            { Heightmap.Biome.BlackForest, ("TreasureChest_blackforest",        0f)    },
            { Heightmap.Biome.Swamp,       ("TreasureChest_swamp",              0.06f) },
            { Heightmap.Biome.Mountain,    ("TreasureChest_mountains",          0.07f) },
            { Heightmap.Biome.Plains,      ("TreasureChest_heath",              0.08f) },
            { Heightmap.Biome.Mistlands,   ("TreasureChest_dvergrtower",        0.06f) },
            { Heightmap.Biome.AshLands,    ("TreasureChest_ashland_stone",      0.045f) },
            { Heightmap.Biome.DeepNorth,   ("TreasureChest_deepnorth_village",  0.06f) },
        };

        // Курированные наборы биомов: префаб, мин./макс. стопка, вес.
        // Порядок биомов задаёт, в каком биоме вещь встречается впервые.
        static readonly Dictionary<Heightmap.Biome, (string Prefab, int Min, int Max, float Weight)[]>
            Curated = new Dictionary<Heightmap.Biome, (string, int, int, float)[]>
        {
            // Later reads biome positions in the order Curated enumerates, which here follows the
            // written order: Meadows 0, BlackForest 1, Swamp 2 and so on up to DeepNorth 7. Every
            // curated name is also put into ChestOnly's "other" set, so no curated item is ever
            // treated as chest-only.
            [Heightmap.Biome.Meadows] = new[]
            {
                ("Wood", 10, 25, 1f), ("Stone", 10, 20, 1f), ("Flint", 3, 8, 1f),
                ("Resin", 3, 10, 1f), ("LeatherScraps", 3, 8, 1f), ("DeerHide", 2, 5, .8f),
                ("RawMeat", 2, 4, .6f), ("Raspberry", 5, 15, .7f), ("Mushroom", 3, 8, .7f),
                ("Dandelion", 3, 8, .5f), ("Honey", 2, 5, .5f), ("Feathers", 3, 8, .6f),
                ("ArrowFlint", 10, 20, .5f), ("PT_BombEmber", 2, 4, .25f), ("QueenBee", 1, 1, .05f),
                ("Amber", 1, 2, .3f), ("AmberPearl", 1, 1, .1f), ("Ruby", 1, 1, .1f),
                ("NeckTail", 2, 5, .6f), ("BeechSeeds", 3, 8, .4f)
            },
            [Heightmap.Biome.BlackForest] = new[]
            {
                ("Wood", 15, 30, 1f), ("FineWood", 5, 15, .8f), ("RoundLog", 5, 15, .8f),
                ("Stone", 10, 20, .8f), ("Resin", 5, 15, 1f), ("GreydwarfEye", 3, 8, .8f),
                ("CopperOre", 5, 10, .6f), ("TinOre", 5, 10, .6f),
                ("Copper", 2, 5, .5f), ("Tin", 2, 5, .5f), ("Bronze", 1, 3, .3f),
                ("SurtlingCore", 1, 3, .4f), ("Coal", 5, 15, .7f),
                ("BoneFragments", 5, 12, .7f), ("TrollHide", 1, 3, .4f), ("DeerHide", 2, 5, .6f),
                ("Blueberries", 5, 15, .7f), ("Thistle", 3, 8, .6f), ("MushroomYellow", 2, 5, .4f),
                ("CarrotSeeds", 3, 8, .4f), ("ArrowBronze", 10, 20, .4f), ("PT_BombSpikes", 2, 4, .25f),
                ("Amber", 1, 3, .4f), ("AmberPearl", 1, 2, .2f), ("Ruby", 1, 2, .2f),
                ("SilverNecklace", 1, 1, .1f), ("AncientSeed", 1, 2, .25f), ("PineCone", 3, 8, .4f),
                ("FirCone", 3, 8, .4f), ("BirchSeeds", 3, 8, .3f)
            },
            [Heightmap.Biome.Swamp] = new[]
            {
                ("IronScrap", 5, 15, .8f), ("Iron", 2, 5, .5f), ("ElderBark", 10, 25, .8f),
                ("Guck", 3, 8, .7f), ("Bloodbag", 3, 8, .7f), ("Entrails", 5, 10, .7f),
                ("Ooze", 3, 8, .7f), ("Chain", 1, 3, .4f), ("WitheredBone", 1, 3, .3f),
                ("TurnipSeeds", 3, 8, .5f), ("Thistle", 3, 8, .5f), ("Coal", 5, 15, .6f),
                ("SurtlingCore", 1, 2, .2f), ("ArrowIron", 10, 20, .4f), ("ArrowPoison", 10, 15, .3f),
                ("BombOoze", 2, 5, .25f), ("Amber", 1, 5, .4f), ("AmberPearl", 1, 3, .3f),
                ("Ruby", 1, 3, .3f), ("SilverNecklace", 1, 1, .15f), ("Root", 1, 3, .4f), ("Turnip", 3, 8, .4f)
            },
            [Heightmap.Biome.Mountain] = new[]
            {
                ("SilverOre", 5, 12, .7f), ("Silver", 2, 5, .5f), ("Obsidian", 5, 15, .8f),
                ("WolfPelt", 2, 5, .7f), ("WolfFang", 2, 5, .6f), ("FreezeGland", 2, 5, .6f),
                ("Crystal", 2, 5, .6f), ("WolfMeat", 2, 4, .5f), ("Onion", 3, 8, .5f),
                ("OnionSeeds", 3, 9, .5f), ("JuteRed", 2, 5, .3f), ("ArrowFrost", 5, 10, .4f),
                ("ArrowObsidian", 10, 20, .4f), ("PT_BombRime", 2, 4, .25f), ("Amber", 1, 6, .4f),
                ("AmberPearl", 2, 5, .3f), ("Ruby", 1, 3, .3f), ("SilverNecklace", 1, 1, .2f),
                ("WolfHairBundle", 1, 4, .5f), ("WolfClaw", 1, 3, .4f), ("JuteBlue", 1, 3, .1f)
            },
            [Heightmap.Biome.Plains] = new[]
            {
                ("BlackMetalScrap", 5, 12, .7f), ("BlackMetal", 2, 5, .4f), ("Flax", 5, 15, .7f),
                ("Barley", 5, 15, .7f), ("Needle", 3, 8, .7f), ("LoxPelt", 1, 3, .5f),
                ("LoxMeat", 2, 4, .5f), ("Tar", 5, 15, .6f), ("Cloudberry", 5, 15, .6f),
                ("LinenThread", 3, 8, .4f), ("BarleyFlour", 3, 8, .3f), ("ArrowNeedle", 10, 20, .4f),
                ("PT_BombTar", 2, 4, .25f), ("GoblinTotem", 1, 1, .1f), ("Amber", 1, 5, .4f),
                ("AmberPearl", 2, 5, .3f), ("Ruby", 1, 3, .3f), ("SilverNecklace", 1, 2, .2f),
                ("SharpeningStone", 1, 1, .15f), ("Thunderstone", 1, 1, .1f), ("Bread", 1, 3, .2f)
            },
            [Heightmap.Biome.Mistlands] = new[]
            {
                ("YggdrasilWood", 5, 15, .7f), ("BlackMarble", 5, 15, .7f), ("Sap", 5, 10, .5f),
                ("BlackCore", 1, 2, .3f), ("Softtissue", 3, 8, .6f), ("Carapace", 3, 8, .6f),
                ("Mandible", 1, 3, .4f), ("ScaleHide", 2, 5, .5f), ("GiantBloodSack", 2, 5, .5f),
                ("Wisp", 2, 5, .5f), ("MushroomMagecap", 3, 8, .5f), ("MushroomJotunPuffs", 3, 8, .5f),
                ("Eitr", 2, 5, .3f), ("ArrowCarapace", 10, 20, .4f), ("BombBile", 2, 5, .25f),
                ("PT_BombWeight", 2, 4, .2f), ("Amber", 2, 6, .4f), ("AmberPearl", 2, 5, .3f),
                ("Ruby", 2, 4, .3f), ("SilverNecklace", 1, 2, .2f), ("Bilebag", 1, 3, .4f),
                ("RoyalJelly", 2, 6, .4f), ("DvergrNeedle", 1, 2, .2f), ("BugMeat", 2, 4, .5f),
                ("HareMeat", 2, 4, .4f), ("Feathers", 3, 8, .4f)
            },
            [Heightmap.Biome.AshLands] = new[]
            {
                ("FlametalOreNew", 3, 8, .6f), ("FlametalNew", 1, 3, .3f), ("Blackwood", 5, 15, .7f),
                ("CharredBone", 3, 12, .7f), ("Grausten", 10, 20, .7f), ("SulfurStone", 5, 10, .6f),
                ("ProustitePowder", 2, 5, .4f), ("MoltenCore", 1, 2, .4f), ("AskHide", 2, 5, .5f),
                ("CelestialFeather", 1, 2, .2f), ("MushroomSmokePuff", 3, 8, .5f),
                ("Fiddleheadfern", 3, 8, .5f), ("Vineberry", 5, 15, .5f), ("ArrowCharred", 10, 20, .4f),
                ("BoltCharred", 10, 20, .3f), ("PT_BombCleave", 2, 4, .2f), ("BombLava", 2, 4, .2f),
                ("BombSmoke", 1, 3, .15f), ("GemstoneBlue", 1, 1, .15f), ("GemstoneGreen", 1, 1, .15f),
                ("GemstoneRed", 1, 1, .15f), ("AskBladder", 1, 3, .4f), ("AsksvinMeat", 2, 4, .5f),
                ("VoltureMeat", 2, 4, .4f), ("VoltureEgg", 1, 2, .2f), ("MorgenHeart", 1, 1, .15f),
                ("MorgenSinew", 1, 3, .3f), ("Charredskull", 1, 2, .3f), ("VineberrySeeds", 2, 5, .3f),
                ("Pukeberries", 3, 8, .4f)
            },
            [Heightmap.Biome.DeepNorth] = new[]
            {
                ("Frostwood", 5, 15, .7f), ("IceShard", 3, 8, .6f), ("FrostCore", 1, 2, .3f),
                ("Oats", 5, 12, .7f), ("OatSeeds", 4, 10, .6f), ("Kale", 3, 8, .5f),
                ("KaleSeeds", 2, 6, .5f), ("Poteitr", 3, 8, .5f), ("PoteitrSeeds", 2, 6, .5f),
                ("BjornHide", 1, 3, .5f), ("BjornMeat", 2, 4, .5f), ("BjornPaw", 1, 2, .3f),
                ("WolfHairBundle", 2, 5, .5f), ("ArrowCharred", 10, 20, .4f), ("BoltCharred", 10, 20, .3f),
                ("BombDynamite", 2, 5, .25f), ("AncientCoin", 4, 10, .5f), ("CelestialFeather", 1, 1, .15f),
                ("AncientGemstoneBlack", 1, 1, .1f), ("AncientGemstoneGreen", 1, 1, .1f),
                ("AncientGemstoneOrange", 1, 1, .1f), ("AncientGemstonePurple", 1, 1, .1f)
            }
        };

        // Вещи, которым в наборе биома вес не выше InstanceWeight.
        static readonly Dictionary<Heightmap.Biome, string[]> InstanceLoot
            = new Dictionary<Heightmap.Biome, string[]>
        {
            [Heightmap.Biome.BlackForest] = new[]
            {
                "SurtlingCore", "Amber", "AmberPearl", "Ruby", "SilverNecklace"
            },
            [Heightmap.Biome.Swamp] = new[]
            {
                "IronScrap", "WitheredBone", "Amber", "AmberPearl", "Ruby", "SilverNecklace"
            },
            [Heightmap.Biome.Mountain] = new[]
            {
                "Crystal", "JuteRed"
            },
            [Heightmap.Biome.Mistlands] = new[]
            {
                "BlackCore"
            },
            [Heightmap.Biome.AshLands] = new[]
            {
                "MorgenHeart", "MorgenSinew", "MoltenCore"
            }
        };

        // Босс биома: до его убийства сундуку не даётся металл биома.
        static readonly Dictionary<Heightmap.Biome, string> BossKey
            = new Dictionary<Heightmap.Biome, string>
        {
            [Heightmap.Biome.Meadows]    = "defeated_eikthyr",
            [Heightmap.Biome.BlackForest] = "defeated_gdking",
            [Heightmap.Biome.Swamp]      = "defeated_bonemass",
            [Heightmap.Biome.Mountain]   = "defeated_dragon",
            [Heightmap.Biome.Plains]     = "defeated_goblinking",
            [Heightmap.Biome.Mistlands]  = "defeated_queen",
            [Heightmap.Biome.AshLands]   = "defeated_fader",
            [Heightmap.Biome.DeepNorth]  = "defeated_frozenking",
        };

        /// <summary>
        /// Exact names IsMetal counts as metal; it also counts names ending in "Ore", containing
        /// "OreNew" or ending in "Scrap".
        /// </summary>
        static readonly HashSet<string> Bars = new HashSet<string>
        {
            "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal", "FlametalNew"
        };

        /// <summary>
        /// Cap applied to InstanceLoot items after all pool sources are merged. In a pool whose
        /// weights sum to 20, a capped item is picked by Pick about 0.05 / 20 = 1 time in 400,
        /// while in Rarer its 1/weight of 20 makes it a strong favourite.
        /// </summary>
        const float InstanceWeight = 0.05f;
        // Доля веса для добычи мобов и ванильного сундука биома.
        const float AutoShare = 0.4f;

        // Наборы собираются лениво: нужны ZoneSystem и ZNetScene.
        static Dictionary<Heightmap.Biome, List<Loot>> pools;
        // Номер биома в Curated, где вещь встречается впервые.
        static Dictionary<string, int> firstSeen;
        /// <summary>
        /// Names dropped by boss characters and by no non-boss character; built on the first
        /// BossOnly call that finds ZNetScene, and cleared on exit.
        /// </summary>
        static HashSet<string> bossOnly;
        /// <summary>
        /// Names found in container drop tables and nowhere else; built lazily by ChestOnly and
        /// cleared on exit.
        /// </summary>
        static HashSet<string> chestOnly;

        /// <summary>
        /// ZDO flag set on a chest's first look. Only FirstLook reads it, together with RareKey.
        /// </summary>
        const string RandKey = "pt.wrand";
        /// <summary>
        /// ZDO flag that decides whether FirstLook still has to do its one-time work on a chest:
        /// the loot hook, stripping metal and rarity swaps.
        /// </summary>
        const string RareKey = "pt.chestr";

        /// <summary>
        /// Returns null for biomes missing from Biomes (for example Ocean) or while no ZNetScene
        /// exists.
        /// </summary>
        static GameObject ChestPrefab(Heightmap.Biome b)
        {
            if (!Biomes.TryGetValue(b, out var entry)) return null;
            return ZNetScene.instance?.GetPrefab(entry.Prefab);
        }

        // Сундук мира: не могила, не на корабле или телеге, не грузовой ящик,
        // не наковальня и не построен игроком.
        public static bool IsWorld(Container c)
        {
            if (c == null) return false;
            if (c.GetComponent<TombStone>() != null) return false;
            // Any Ship or Vagon above the container in the hierarchy excludes it, so chests
            // carried on vehicles keep their own contents.
            if (c.GetComponentInParent<Ship>() != null || c.GetComponentInParent<Vagon>() != null) return false;
            if (Utils.GetPrefabName(c.gameObject) == "CargoCrate") return false;
            if (RunicCraft.Anvil.Is(c)) return false;
            // A Piece with creator 0 counts as not player-built, so world-generated pieces with
            // containers still count as world chests.
            Piece pc = c.GetComponentInParent<Piece>();
            return pc == null || pc.GetCreator() == 0L;
        }

        // Таблица сундука: своя, а если пуста — таблица ванильного сундука биома.
        public static DropTable TableOf(Container c)
        {
            // The container's own table wins as long as it has at least one drop. Otherwise the
            // biome at the container's position selects a vanilla chest, falling back to Meadows
            // when there is no WorldGenerator.
            if (c.m_defaultItems != null && c.m_defaultItems.m_drops.Count > 0) return c.m_defaultItems;
            Heightmap.Biome b = WorldGenerator.instance != null
                ? WorldGenerator.instance.GetBiome(c.transform.position) : Heightmap.Biome.Meadows;
            // Null when the biome has no entry in Biomes or the prefab or its Container is
            // missing, so callers must check for it.
            return ChestPrefab(b)?.GetComponent<Container>()?.m_defaultItems;
        }

        /// <summary>
        /// Rolls the table once into an empty world container. The result is whether anything ended
        /// up inside, so it is false when every AddItem failed.
        /// </summary>
        public static bool FillIfEmpty(Container c)
        {
            // Containers that already hold any item are never refilled, so calling this repeatedly
            // cannot stack up loot.
            if (c == null || !IsWorld(c) || c.GetInventory().NrOfItems() > 0) return false;
            DropTable table = TableOf(c);
            if (table == null || table.m_drops.Count == 0) return false;
            foreach (ItemDrop.ItemData d in table.GetDropListItems())
                c.GetInventory().AddItem(d);
            return c.GetInventory().NrOfItems() > 0;
        }

        /// <summary>
        /// Builds the pools of all Biomes keys in one pass, in a fixed order: mob drops, then
        /// vanilla chest drops, then curated entries, and finally the InstanceLoot cap. The cap
        /// comes last because Add keeps the higher weight when merging and would otherwise undo it.
        /// </summary>
        static List<Loot> Pool(Heightmap.Biome biome)
        {
            if (pools == null)
            {
                ZoneSystem zs = ZoneSystem.instance;
                // Returns without setting pools, so a later call after the world has loaded tries
                // again instead of caching empty pools.
                if (zs == null || ZNetScene.instance == null) return null;
                pools = new Dictionary<Heightmap.Biome, List<Loot>>();
                List<string> missing = null;
                // Every Biomes key gets a list up front, so the pools[b] lookups below cannot
                // miss.
                foreach (Heightmap.Biome b in Biomes.Keys) pools[b] = new List<Loot>();

                // Добыча мобов из spawn-листов биома.
                SpawnSystem spawner = zs.m_zoneCtrlPrefab != null ? zs.m_zoneCtrlPrefab.GetComponent<SpawnSystem>() : null;
                // Spawn lists come from the SpawnSystem on the zone control prefab; if there is
                // none, the pools hold only chest and curated items.
                if (spawner != null)
                {
                    foreach (SpawnSystemList list in spawner.m_spawnLists)
                    {
                        if (list == null) continue;
                        foreach (SpawnSystem.SpawnData s in list.m_spawners)
                        {
                            // Disabled spawners, spawners without a prefab and mobs without a
                            // CharacterDrop add nothing.
                            CharacterDrop cd = s != null && s.m_enabled && s.m_prefab != null
                                ? s.m_prefab.GetComponent<CharacterDrop>() : null;
                            if (cd == null) continue;
                            foreach (Heightmap.Biome b in Biomes.Keys)
                            {
                                // A spawner's biome is matched as a flag set, so a spawner flagged
                                // for several biomes adds to each of them.
                                if ((s.m_biome & b) == 0) continue;
                                // A drop whose item first shows up in a later biome is skipped
                                // here, as is a null prefab, because Later returns true for it.
                                // The weight is drop chance × 0.4, so a 0.5 chance becomes 0.2.
                                // The spawner's required global key travels along as Loot.Key, so
                                // Earned hides the item until that key is set.
                                foreach (CharacterDrop.Drop d in cd.m_drops)
                                    if (d != null && !Later(d.m_prefab, b))
                                        Add(pools[b], d.m_prefab, d.m_amountMin, d.m_amountMax, d.m_chance * AutoShare, s.m_requiredGlobalKey);
                            }
                        }
                    }
                }

                // Ванильный сундук биома и курированный набор.
                foreach (Heightmap.Biome b in Biomes.Keys)
                {
                    // The vanilla chest's weights are scaled by AutoShare as well, and these
                    // entries carry no key.
                    DropTable table = ChestPrefab(b)?.GetComponent<Container>()?.m_defaultItems;
                    if (table != null)
                        foreach (DropTable.DropData d in table.m_drops)
                            if (!Later(d.m_item, b))
                                Add(pools[b], d.m_item, d.m_stackMin, d.m_stackMax, d.m_weight * AutoShare, null);
                    if (Curated.TryGetValue(b, out var entries))
                    {
                        foreach (var l in entries)
                        {
                            GameObject prefab = ZNetScene.instance.GetPrefab(l.Prefab);
                            // A curated name with no item prefab is only recorded for the log. The
                            // Add call that follows rejects it, because it finds no ItemDrop.
                            if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
                            {
                                if (missing == null) missing = new List<string>();
                                missing.Add(b.ToString() + ":" + l.Prefab);
                            }
                            // Curated weights go in unscaled. Later is not checked here because a
                            // curated item's first biome is never after the biome listing it.
                            Add(pools[b], prefab, l.Min, l.Max, l.Weight, null);
                        }
                    }
                }

                // Вещи из InstanceLoot не тяжелее InstanceWeight.
                foreach (Heightmap.Biome b in Biomes.Keys)
                {
                    // Biomes without an InstanceLoot entry keep their merged weights.
                    if (!InstanceLoot.TryGetValue(b, out string[] names)) continue;
                    List<Loot> pool = pools[b];
                    for (int i = 0; i < pool.Count; i++)
                    {
                        Loot l = pool[i];
                        // Matching is by prefab name, and only weights above 0.05 are lowered, so
                        // an item already lighter stays as it is.
                        if (l.Item != null && Array.IndexOf(names, l.Item.name) >= 0 && l.Weight > InstanceWeight)
                        {
                            l.Weight = InstanceWeight;
                            // Loot is a struct, so the changed copy must be written back into the
                            // list or the cap is lost.
                            pool[i] = l;
                        }
                    }
                }

                // One log line with the entry count per biome and any curated names the game
                // lacks.
                var log = new StringBuilder("[Сундуки] наборы биомов:");
                foreach (KeyValuePair<Heightmap.Biome, List<Loot>> kv in pools)
                    log.Append(' ').Append(kv.Key).Append('=').Append(kv.Value.Count);
                if (missing != null)
                    log.Append("; нет в игре: ").Append(string.Join(", ", missing.ToArray()));
                Plugin.Log?.LogInfo(log.ToString());
            }
            // Biomes outside Biomes, such as Ocean, have no pool and yield null.
            return pools.TryGetValue(biome, out List<Loot> p) ? p : null;
        }

        // Вещь впервые встречается в более позднем биоме, чем этот.
        static bool Later(GameObject item, Heightmap.Biome b)
        {
            // A null item is reported as later, which makes every caller skip it.
            if (item == null) return true;
            // The first-biome map is built once from Curated alone and is not reset on exit, since
            // it does not depend on the world. Names in no curated list get no entry, so Later is
            // false for them in every biome.
            if (firstSeen == null)
            {
                firstSeen = new Dictionary<string, int>();
                int index = 0;
                foreach (var entry in Curated)
                {
                    foreach (var l in entry.Value)
                        if (!firstSeen.ContainsKey(l.Prefab)) firstSeen[l.Prefab] = index;
                    index++;
                }
            }
            // A biome absent from Curated keeps position 0 and is judged like Meadows.
            int own = 0;
            int i = 0;
            foreach (Heightmap.Biome k in Curated.Keys)
            {
                if (k == b) { own = i; break; }
                i++;
            }
            // Example: "Iron" first appears in Swamp at position 2, so for Meadows (0) this is
            // true and a Meadows mob's Iron drop is kept out of the Meadows pool, while in Swamp 2
            // > 2 is false and it stays.
            return firstSeen.TryGetValue(item.name, out int first) && first > own;
        }

        // Вещи, что падают только с боссов: в сундуки не идут.
        public static bool BossOnly(GameObject item)
        {
            // Returns false without caching while ZNetScene is missing, so early calls let such
            // items through and a later call builds the set.
            if (item == null) return false;
            if (bossOnly == null)
            {
                ZNetScene znet = ZNetScene.instance;
                if (znet == null) return false;
                var boss = new HashSet<string>();
                var other = new HashSet<string>();
                foreach (GameObject p in znet.m_prefabs)
                {
                    Character ch = p != null ? p.GetComponent<Character>() : null;
                    CharacterDrop cd = p != null ? p.GetComponent<CharacterDrop>() : null;
                    // Only prefabs that have both a Character and a CharacterDrop with a drop list
                    // are counted.
                    if (ch == null || cd == null || cd.m_drops == null) continue;
                    foreach (CharacterDrop.Drop d in cd.m_drops)
                        if (d?.m_prefab != null) (ch.m_boss ? boss : other).Add(d.m_prefab.name);
                }
                // Removing every name a non-boss also drops leaves only items that bosses alone
                // provide.
                boss.ExceptWith(other);
                bossOnly = boss;
                Plugin.Log?.LogInfo("[Сундуки] только с боссов, в сундуки не идёт: " +
                    string.Join(", ", new List<string>(bossOnly).ToArray()));
            }
            return bossOnly.Contains(item.name);
        }

        /// <summary>
        /// Adds an item to a pool or merges it into an existing entry for the same prefab. Null or
        /// non-item prefabs, zero or negative weights, Coins, trophies, quest items and boss-only
        /// items are rejected.
        /// </summary>
        static void Add(List<Loot> to, GameObject item, int min, int max, float weight, string key = null)
        {
            // An empty key is normalised to null, so it never gates an item.
            if (string.IsNullOrEmpty(key)) key = null;
            ItemDrop.ItemData.SharedData s = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (s == null || weight <= 0f || item.name == "Coins" ||
                s.m_itemType == ItemDrop.ItemData.ItemType.Trophy || s.m_questItem) return;
            if (BossOnly(item)) return;
            // Stack ranges are made valid: (0, 0) becomes (1, 1) and (3, 1) becomes (3, 3).
            min = Mathf.Max(1, min);
            max = Mathf.Max(min, max);
            for (int i = 0; i < to.Count; i++)
            {
                if (to[i].Item != item) continue;
                Loot l = to[i];
                // Merging widens the stack range to cover both sources and keeps the larger
                // weight.
                l.Min = Mathf.Min(l.Min, min);
                l.Max = Mathf.Max(l.Max, max);
                l.Weight = Mathf.Max(l.Weight, weight);
                // A key survives only while every source agrees on it. A null key is never
                // replaced, so an item that any unkeyed source provides is never gated.
                if (l.Key != null && key != l.Key) l.Key = null;
                to[i] = l;
                return;
            }
            to.Add(new Loot { Item = item, Min = min, Max = max, Weight = weight, Key = key });
        }

        // Случайная вещь набора биома; taken — уже выпавшие, пока есть другие.
        public static bool RollBiome(Heightmap.Biome biome, out string prefab, out int min, out int max,
            HashSet<string> taken = null)
        {
            // Outputs are reset first, so a false result always leaves null and zeros.
            prefab = null;
            min = max = 0;
            List<Loot> pool = Earned(Pool(biome), biome);
            // Nothing can be rolled before the pools exist, for biomes without a pool, or when
            // Earned filters everything out.
            if (pool == null || pool.Count == 0) return false;
            List<Loot> open = pool;
            if (taken != null)
            {
                // With taken given, items already drawn are left out. Once all of them have been
                // drawn, the set is cleared and the whole pool is open again, so repeats happen
                // only after every entry has come up.
                open = pool.FindAll(e => !taken.Contains(e.Item.name));
                if (open.Count == 0)
                {
                    taken.Clear();
                    open = pool;
                }
            }
            Loot? rolled = Pick(open);
            if (!rolled.HasValue) return false;
            taken?.Add(rolled.Value.Item.name);
            // Only the stack range is returned; the caller chooses the actual amount.
            prefab = rolled.Value.Item.name;
            min = rolled.Value.Min;
            max = rolled.Value.Max;
            return true;
        }

        internal static bool IsMetal(UnityEngine.GameObject item)
        {
            if (item == null) return false;
            string n = item.name;
            // && binds tighter than ||, so the LeatherScraps test applies only to the "Scrap"
            // clause. "CopperOre", "FlametalOreNew" and "IronScrap" count as metal, while
            // "ArrowIron" does not.
            return Bars.Contains(n) || n.EndsWith("Ore", StringComparison.Ordinal) ||
                   n.Contains("OreNew") ||
                   n.EndsWith("Scrap", StringComparison.Ordinal) && n != "LeatherScraps";
        }

        // Набор без металла до победы над боссом биома и без вещей с закрытым ключом.
        static List<Loot> Earned(List<Loot> pool, Heightmap.Biome biome)
        {
            // Returns the same list when nothing needs hiding, so callers must not modify the
            // result. When filtering is needed it returns a new list.
            if (pool == null) return pool;
            ZoneSystem zs = ZoneSystem.instance;
            // A biome with no boss key is always unlocked. A biome with a key counts as locked
            // while no ZoneSystem exists.
            bool unlocked = !BossKey.TryGetValue(biome, out string key) ||
                           zs != null && zs.GetGlobalKey(key);
            bool keyed = false;
            foreach (Loot l in pool) if (l.Key != null && !Unlocked(l.Key)) { keyed = true; break; }
            if (unlocked && !keyed) return pool;
            // Example: in Swamp before "defeated_bonemass", Iron and IronScrap are dropped while
            // ArrowIron and Chain stay. Keyed entries stay out until Unlocked accepts their key.
            return pool.FindAll(l => (unlocked || !IsMetal(l.Item)) && (l.Key == null || Unlocked(l.Key)));
        }

        /// <summary>
        /// True only when the named item is in the biome's pool with a key that is not yet
        /// unlocked; boss metal is not considered here. The first entry with a matching name
        /// decides.
        /// </summary>
        public static bool Locked(Heightmap.Biome biome, string item)
        {
            System.Collections.Generic.List<Loot> pool = Pool(biome);
            if (pool == null || string.IsNullOrEmpty(item)) return false;
            foreach (Loot l in pool)
                if (l.Item != null && l.Item.name == item) return l.Key != null && !Unlocked(l.Key);
            return false;
        }

        /// <summary>
        /// A key counts as unlocked if it is set world-wide or the local player holds it as a
        /// unique key.
        /// </summary>
        static bool Unlocked(string key)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs != null && zs.GetGlobalKey(key)) return true;
            Player p = Player.m_localPlayer;
            return p != null && p.HaveUniqueKey(key);
        }

        // Снимает металл биома до победы над его боссом и заменяет его вещами набора.
        static int StripUnearned(Container c)
        {
            // Does nothing for biomes without a boss key, without a ZoneSystem, or once the boss
            // has been defeated.
            Heightmap.Biome biome = BiomeOf(c);
            if (!BossKey.TryGetValue(biome, out string key) || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(key)) return 0;
            Inventory inv = c.GetInventory();
            int n = 0;
            System.Collections.Generic.List<Loot> ref_;
            // Iterates over a copy because items are removed during the loop. Items with custom
            // data and metal that appears in the container's own drop table are kept.
            foreach (ItemDrop.ItemData it in new System.Collections.Generic.List<ItemDrop.ItemData>(inv.GetAllItems()))
                if (it?.m_dropPrefab != null && !Foreign(it) && IsMetal(it.m_dropPrefab) &&
                    !InOwnTable(c, it.m_dropPrefab)) { inv.RemoveItem(it); n++; }
            if (n == 0) return 0;
            // Earned is locked for this biome here, so every replacement is non-metal. Each
            // removed stack gets one weighted pick; an empty pool leaves the stacks removed
            // without replacement.
            ref_ = Earned(Pool(biome), biome);
            if (ref_ != null && ref_.Count > 0)
                for (int i = 0; i < n; i++)
                {
                    Loot? l = Pick(ref_); if (l.HasValue) Add(inv, l.Value, c);
                }
            Plugin.Log?.LogInfo($"[Сундуки] {Utils.GetPrefabName(c.gameObject)}: снято {n} стопок металла до босса биома ({key})");
            return n;
        }

        /// <summary>
        /// Compares by name against the container's own default table only, not against the biome
        /// chest TableOf would use.
        /// </summary>
        static bool InOwnTable(Container c, GameObject item)
        {
            if (c.m_defaultItems?.m_drops == null) return false;
            foreach (DropTable.DropData d in c.m_defaultItems.m_drops)
                if (d.m_item != null && d.m_item.name == item.name) return true;
            return false;
        }

        /// <summary>
        /// Weighted pick: a point r in [0, sum] is walked down the entries until it reaches zero.
        /// For weights 1, 0.5 and 0.25 with r = 1.2, 1.2 − 1 = 0.2 and then 0.2 − 0.5 &lt; 0, so
        /// the second entry is chosen.
        /// </summary>
        static Loot? Pick(List<Loot> pool)
        {
            float sum = 0f;
            foreach (Loot l in pool) sum += l.Weight;
            float r = Random.value * sum;
            foreach (Loot l in pool)
            {
                r -= l.Weight;
                if (r <= 0f) return l;
            }
            // If rounding leaves r above zero after the loop, the last entry is returned; an empty
            // pool gives null.
            if (pool.Count <= 0) return null;
            return pool[pool.Count - 1];
        }

        static bool Add(Inventory inv, Loot l, Container c)
        {
            // Builds a fresh item from the prefab's ItemDrop data, tagged with its drop prefab and
            // the current world level.
            ItemDrop comp = l.Item.GetComponent<ItemDrop>();
            if (comp == null) return false;
            ItemDrop.ItemData data = comp.m_itemData.Clone();
            data.m_dropPrefab = l.Item;
            data.m_worldLevel = (byte)Game.m_worldLevel;
            // Random.Range with ints excludes the upper bound, hence Max + 1. The stack is then
            // clamped to 1..max stack size, so Min 10, Max 20 gives 10 to 20, while an item with
            // max stack 1 always gets 1.
            data.m_stack = Mathf.Clamp(Random.Range(l.Min, l.Max + 1), 1, Mathf.Max(1, data.m_shared.m_maxStackSize));
            // When the inventory is full, the item is dropped into the world 1 unit above the
            // chest. The method still returns true, which FirstLook counts as a swap.
            if (!inv.AddItem(data)) ItemDrop.DropItem(data, data.m_stack, c.transform.position + Vector3.up, Quaternion.identity);
            return true;
        }

        static bool Special(Container c)
        {
            string n = Utils.GetPrefabName(c.gameObject).ToLowerInvariant();
            // Case-insensitive name match; FirstLook leaves these containers alone.
            return n.Contains("hildir") || n.Contains("memorial");
        }

        /// <summary>
        /// Falls back to Meadows when there is no WorldGenerator.
        /// </summary>
        internal static Heightmap.Biome BiomeOf(Container c)
            => WorldGenerator.instance?.GetBiome(c.transform.position) ?? Heightmap.Biome.Meadows;

        internal static IEnumerable<string> ChestOnlyNames
        {
            get
            {
                // The Wood prefab only serves to get the set built, and the result of the call is
                // ignored. An empty set is returned while it cannot be built.
                ChestOnly(ZNetScene.instance?.GetPrefab("Wood"));
                return chestOnly ?? new HashSet<string>();
            }
        }

        // Вещи, которые есть только в сундуках: их не трогает замена на редкие.
        public static bool ChestOnly(UnityEngine.GameObject item)
        {
            // Chest-only means named in some container prefab's default table but never dropped by
            // a character, picked, dropped on destruction, crafted by a recipe or listed in
            // Curated. Coins are removed as well.
            if (item == null) return false;
            if (chestOnly == null)
            {
                ZNetScene znet = ZNetScene.instance;
                ObjectDB db = ObjectDB.instance;
                // Not cached until both ZNetScene and ObjectDB exist, so early calls return false
                // and retry later.
                if (znet == null || db == null) return false;
                var world = new HashSet<string>();
                var other = new HashSet<string>();
                foreach (GameObject p in znet.m_prefabs)
                {
                    if (p == null) continue;
                    if (p.GetComponent<Container>() is Container c && c.m_defaultItems != null)
                        foreach (DropTable.DropData d in c.m_defaultItems.m_drops)
                            if (d.m_item) world.Add(d.m_item.name);
                    if (p.GetComponent<CharacterDrop>() is CharacterDrop cd && cd.m_drops != null)
                        foreach (CharacterDrop.Drop d in cd.m_drops)
                            if (d?.m_prefab) other.Add(d.m_prefab.name);
                    if (p.GetComponent<Pickable>() is Pickable pk && pk.m_itemPrefab)
                        other.Add(pk.m_itemPrefab.name);
                    if (p.GetComponent<DropOnDestroyed>() is DropOnDestroyed don
                        && don.m_dropWhenDestroyed != null)
                        foreach (DropTable.DropData d in don.m_dropWhenDestroyed.m_drops)
                            if (d.m_item) other.Add(d.m_item.name);
                }
                foreach (Recipe r in db.m_recipes)
                    if (r != null && r.m_item != null) other.Add(r.m_item.gameObject.name);
                foreach (var entry in Curated.Values)
                    foreach (var l in entry)
                        other.Add(l.Item1);
                // Subtracting every name with another source leaves the names that only containers
                // provide.
                world.ExceptWith(other);
                world.Remove("Coins");
                chestOnly = world;
                Plugin.Log?.LogInfo("[Сундуки] только из сундуков, перекатка не трогает: " +
                    string.Join(", ", new List<string>(chestOnly).ToArray()));
            }
            return chestOnly.Contains(item.name);
        }

        // Вещь с собственными данными — чужая, её не трогаем.
        static bool Foreign(ItemDrop.ItemData it)
            => it != null && it.m_customData != null && it.m_customData.Count > 0;

        // Первое открытие сундука мира владельцем: добыча, снятие металла до
        // босса и замена части вещей на более редкие.
        internal static void FirstLook(Container c)
        {
            // Only the owner of the chest's network object acts, so the one-time changes run on
            // one client. Non-world and Special containers are skipped.
            if (c == null || c.m_nview == null || !c.m_nview.IsOwner() || !IsWorld(c) || Special(c)) return;
            ZDO z = c.m_nview.GetZDO();
            if (z == null) return;
            // While RareKey is unset, the loot hook runs before anything is stripped or swapped;
            // RareKey is set further down in the same call, so this happens once per chest.
            if (!z.GetBool(RareKey, false)) PassiveTree.Loot.LootDrops.Chest(c);
            // RareKey alone decides whether the one-time work runs. RandKey is set here even for
            // chests already marked rare, so both flags end up true.
            if (z.GetBool(RandKey, false) && z.GetBool(RareKey, false)) return;
            if (!z.GetBool(RandKey, false)) z.Set(RandKey, true);
            if (z.GetBool(RareKey, false)) return;
            z.Set(RareKey, true);
            // The chest is saved only if metal was actually removed.
            if (StripUnearned(c) > 0) c.Save();
            // The stat acts as a per-stack probability capped at 0.9, so a value of 0.3 swaps
            // about 30% of eligible stacks. Zero or a missing stat stops here.
            float chance = Mathf.Min(0.9f, Progress.Current?.Stats?.Get(Stat.ChestRarityPct) ?? 0f);
            if (chance <= 0f) return;
            List<Loot> pool = Earned(Pool(BiomeOf(c)), BiomeOf(c));
            // Rarer needs at least one lighter entry, so pools with fewer than two entries are
            // skipped.
            if (pool == null || pool.Count < 2) return;
            int swapped = 0;
            Inventory inv = c.GetInventory();
            // A copy is iterated because stacks are removed and added in the loop.
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                // Coins, items with custom data, metal and chest-only items are never swapped, and
                // each remaining stack passes only with the rolled chance.
                if (it?.m_dropPrefab == null || (it.m_dropPrefab).name == "Coins" || Foreign(it)
                    || IsMetal(it.m_dropPrefab) || ChestOnly(it.m_dropPrefab) || Random.value >= chance)
                    continue;
                Loot? rarer = Rarer(pool, (it.m_dropPrefab).name);
                if (!rarer.HasValue) continue;
                // The original stack is removed before the replacement is added, which frees its
                // slot for the new item.
                inv.RemoveItem(it);
                if (Add(inv, rarer.Value, c)) swapped++;
            }
            // Saves and notifies only when at least one stack was replaced.
            if (swapped > 0)
            {
                c.Save();
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                    string.Format(L.Id("ui.chest.rarer", "The chest held rarer things: {0}"), swapped));
            }
        }

        // Вещь набора реже имеющейся; чем реже, тем вероятнее.
        static Loot? Rarer(List<Loot> pool, string have)
        {
            // The held item's weight is taken from the pool; if it is not in the pool, 1 is used,
            // so any lighter entry qualifies.
            float curW = 1f;
            foreach (Loot l in pool)
                if ((l.Item).name == have) { curW = l.Weight; break; }
            float sum = 0f;
            // Only strictly lighter entries qualify, each weighted by 1/weight. Against a held
            // weight of 0.5, candidates of 0.3 and 0.05 score about 3.33 and 20, so the 0.05 item
            // wins about 86% of the time.
            foreach (Loot l in pool) if (l.Weight < curW) sum += 1f / l.Weight;
            // Null when nothing in the pool is lighter than what the chest already holds.
            if (sum <= 0f) return null;
            float r = Random.value * sum;
            foreach (Loot l in pool)
            {
                if (l.Weight >= curW) continue;
                r -= 1f / l.Weight;
                if (r <= 0f) return l;
            }
            return null;
        }

        // Дополнительный сундук в новой зоне: место и шанс от сида мира и зоны.
        [HarmonyPatch(typeof(ZoneSystem), "PlaceZoneCtrl")]
        static class Zone_Place
        {
            /// <summary>
            /// Adds at most one extra chest per new zone after the game places the zone's own
            /// objects.
            /// </summary>
            static void Postfix(ZoneSystem __instance, Vector2s zoneID, Vector3 zoneCenterPos,
                ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
            {
                // Only Full and Ghost spawn modes place a chest.
                if (mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost) return;
                float mult = extra?.Value ?? 1f;
                WorldGenerator wg = WorldGenerator.instance;
                if (mult <= 0f || wg == null || ZNetScene.instance == null) return;
                // Random.state is saved here and restored in finally, so the seeding below does
                // not change the random sequence the game continues with.
                Random.State saved = Random.state;
                try
                {
                    // The seed depends only on the world seed and the zone coordinates, so the
                    // same zone of the same world always makes the same choice.
                    Random.InitState(wg.GetSeed() ^ zoneID.x * 73856093 ^ zoneID.y * 19349663 ^ 24301);
                    // The first spot lies within 28 units of the zone centre on each axis, and the
                    // biome at that spot decides which chest and chance are used.
                    Vector3 pos = zoneCenterPos + new Vector3(Random.Range(-28f, 28f), 0f, Random.Range(-28f, 28f));
                    Heightmap.Biome biome = wg.GetBiome(pos);
                    // Example: Plains has a chance of 0.08, so with multiplier 1 about one new
                    // Plains zone in 12 gets a chest. BlackForest's chance is 0, so it never gets
                    // one, whatever the multiplier.
                    if (!Biomes.TryGetValue(biome, out var entry) || Random.value >= entry.Chance * mult) return;
                    GameObject prefab = ChestPrefab(biome);
                    if (prefab == null) return;
                    // Up to six spots are tried; the first attempt reuses the spot already rolled,
                    // and later attempts draw new ones.
                    for (int attempt = 0; attempt < 6; attempt++)
                    {
                        if (attempt > 0)
                            pos = zoneCenterPos + new Vector3(Random.Range(-28f, 28f), 0f, Random.Range(-28f, 28f));
                        // A spot in a different biome from the one that passed the chance roll is
                        // rejected.
                        if (wg.GetBiome(pos) != biome) continue;
                        float h = wg.GetHeight(pos.x, pos.z);
                        // Не под водой и не на склоне.
                        if (h < __instance.m_waterLevel + 1f ||
                            Mathf.Abs(wg.GetHeight(pos.x + 1.5f, pos.z) - h) > 0.9f ||
                            Mathf.Abs(wg.GetHeight(pos.x, pos.z + 1.5f) - h) > 0.9f) continue;
                        // Spots within a temporary clear area's radius plus 3 units are rejected,
                        // which keeps chests away from the areas those entries mark.
                        bool clear = true;
                        foreach (ZoneSystem.ClearArea area in __instance.m_tempClearAreas)
                        {
                            if (Utils.DistanceXZ(area.m_center, pos) < area.m_radius + 3f)
                            {
                                clear = false;
                                break;
                            }
                        }
                        if (!clear) continue;
                        // Sets the chest 0.05 units below the terrain height.
                        pos.y = h - 0.05f;
                        Quaternion rot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                        // In Ghost mode, creation is wrapped in ghost init and the chest is
                        // reported through spawnedObjects, matching how that mode's objects are
                        // collected.
                        if (mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit();
                        GameObject chest = UnityEngine.Object.Instantiate(prefab, pos, rot);
                        if (mode == ZoneSystem.SpawnMode.Ghost)
                        {
                            spawnedObjects.Add(chest);
                            ZNetView.FinishGhostInit();
                        }
                        // Stops after the first chest placed; if all six spots fail, the zone gets
                        // none.
                        return;
                    }
                }
                catch (Exception e)
                {
                    // Any exception is logged as a warning, and finally still restores the Random
                    // state.
                    Plugin.Log?.LogWarning("world chests: " + e.Message);
                }
                finally
                {
                    Random.state = saved;
                }
            }
        }

        [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
        static class Open
        {
            /// <summary>
            /// High priority and a prefix, so FirstLook changes the contents before the original
            /// open handler runs; it only acts when access was granted.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            static void Prefix(Container __instance, bool granted)
            {
                if (granted) FirstLook(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        static class Gui_Container
        {
            static void Postfix(InventoryGui __instance)
            {
                // Called while a container is shown. Only a valid, owned network object proceeds,
                // and the ZDO flags make FirstLook return early after the first time.
                Container c = __instance.m_currentContainer;
                if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
                FirstLook(c);
                CraftAttributes.ChestMore(c);
            }
        }

        // Выход из мира: наборы пересобираются в следующем.
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class Exit
        {
            /// <summary>
            /// Clears the world-dependent caches so the next world builds them again; firstSeen
            /// stays because it comes from Curated alone.
            /// </summary>
            static void Prefix()
            {
                pools = null;
                chestOnly = null;
                bossOnly = null;
            }
        }

        /// <summary>
        /// Pool entry. As a struct it is copied on read, so changes must be written back to the
        /// list, as Pool and Add do. A null Key means the entry is not gated.
        /// </summary>
        struct Loot
        {
            public GameObject Item;
            public int Min;
            public int Max;
            public float Weight;
            public string Key;
        }
    }
}
