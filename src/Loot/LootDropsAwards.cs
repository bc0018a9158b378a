using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Loot;

public static partial class LootDrops
{
    // Loot drops are marked fresh: for a moment after they spawn, auto-pickup
    // leaves them lying so they don't vanish into the nearest inventory at once.
    const string FreshKey = "pt.loot.fresh";
    const float FreshFor = 1.5f;

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.CanPickup))]
    static class Fresh
    {
        static void Postfix(ItemDrop __instance, bool autoPickupDelay, ref bool __result)
        {
            if (!__result || !autoPickupDelay || Time.time - __instance.m_spawnTime >= FreshFor)
            {
                return;
            }

            var z = __instance.m_nview != null && __instance.m_nview.IsValid()
                ? __instance.m_nview.GetZDO()
                : null;
            if (z != null && z.GetBool(FreshKey))
            {
                __result = false;
            }
        }
    }

    static List<(GameObject Prefab, List<Recipe> Recipes)> gearAll;
    static ObjectDB gearOf;
    static ObjectDB recipesDb;

    /// Bases that are excluded or crafted from an excluded ingredient.
    /// Name-keyed.
    static readonly HashSet<string> special = new();

    /// Every craftable base that can carry a rarity, one entry per prefab
    /// with all its recipes, cached per ObjectDB. Jewels, rune currency and
    /// torches stay out. Returns the bases that pass the equipment gate for p.
    internal static List<GameObject> GearCandidates(Player p, bool anyone = false)
    {
        var db = ObjectDB.instance;
        if (db == null || (p == null && !anyone))
        {
            return null;
        }

        if (gearAll == null || gearOf != db)
        {
            gearOf = db;
            gearAll = new List<(GameObject Prefab, List<Recipe> Recipes)>();
            var index = new Dictionary<string, int>();
            special.Clear();
            foreach (var r in db.m_recipes)
            {
                var item = r?.m_item;
                if (item == null || !r.m_enabled)
                {
                    continue;
                }

                if (item.m_itemData?.m_shared == null)
                {
                    continue;
                }

                var probe = item.m_itemData.Clone();
                probe.m_dropPrefab = item.gameObject;
                if (!Rarity.CanHave(probe) || Jewels.Is(probe) || Runes.IsCurrency(probe)
                                           || probe.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
                {
                    continue;
                }

                if (index.TryGetValue(item.gameObject.name, out var at))
                {
                    gearAll[at].Recipes.Add(r);
                    continue;
                }

                if (Special(item.gameObject.name, r))
                {
                    special.Add(item.gameObject.name);
                }

                index[item.gameObject.name] = gearAll.Count;
                gearAll.Add((item.gameObject, [r]));
            }
        }

        var pool = new List<GameObject>();
        var heartstones = LootSystem.SpecialItems;
        foreach (var (prefab, bases) in gearAll)
        {
            // special bases only drop while special items are switched on
            if (!heartstones && special.Contains(prefab.name))
            {
                continue;
            }

            if (Rings.DropsEverywhere(prefab.name))
            {
                continue;
            }

            if (Passes(p, LootSystem.GateOf(LootSystem.Group.Equipment), prefab, bases,
                    BiomeLevels.BiomeAt(CraftLevel.OfPrefab(prefab.name))))
            {
                pool.Add(prefab);
            }
        }

        return pool;
    }

    /// Open, biome-level, first-craft or full-recipe gate; without a player
    /// or a recipe everything passes.
    static bool Passes(Player p, LootSystem.Gate gate, GameObject prefab,
        List<Recipe> recipes, Heightmap.Biome biome)
    {
        switch (gate)
        {
            case LootSystem.Gate.None:
                return true;
            case LootSystem.Gate.Biome:
                return p == null || BiomeKnown(p, biome);
            case LootSystem.Gate.FirstCraft:
                return p == null || recipes == null || recipes.Count == 0
                       || CraftedOnce.Has(p, prefab.name);
            default:
                return p == null || recipes == null || recipes.Count == 0
                       || FullRecipe(p, prefab, recipes);
        }
    }

    static bool BiomeKnown(Player p, Heightmap.Biome b)
    {
        return b == Heightmap.Biome.Meadows || b == Heightmap.Biome.None || p.m_knownBiome.Contains(BiomeSector.GetBiomeName(b));
    }

    /// The enabled recipes that craft this prefab, cached per ObjectDB.
    static List<Recipe> RecipesOf(string prefab)
    {
        var db = ObjectDB.instance;
        if (db == null)
        {
            return null;
        }

        if (recipesDb != db)
        {
            recipesDb = db;
            recipesOf.Clear();
        }

        if (!recipesOf.TryGetValue(prefab, out var list))
        {
            list = [];
            foreach (var r in db.m_recipes)
            {
                if (r != null && r.m_enabled && r.m_item != null && r.m_item.gameObject.name == prefab)
                {
                    list.Add(r);
                }
            }

            recipesOf[prefab] = list;
        }

        return list;
    }

    /// The player knows the crafting path to this exact prefab: some
    /// recipe's own materials are all known.
    internal static bool FullRecipe(Player p, GameObject prefab, List<Recipe> recipes)
    {
        var shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
        if (p == null || shared == null || recipes == null)
        {
            return false;
        }

        foreach (var r in recipes)
        {
            try
            {
                if (r != null && MaterialsKnown(p, r))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                LogOnce.Say("[Лут]", "проверка рецепта " + prefab.name + ": " + e.Message, true);
            }
        }

        return false;
    }

    // Knowledge checks, keyed to what the player has discovered rather
    // than what they possess.

    static bool MaterialsKnown(Player p, Recipe r)
    {
        var dlc = r.m_item?.m_itemData?.m_shared?.m_dlc;
        if (!string.IsNullOrEmpty(dlc) && (DLCMan.instance == null || !DLCMan.instance.IsDLCInstalled(dlc)))
        {
            return false;
        }

        if (r.m_resources == null)
        {
            return true;
        }

        var haveOn = false;
        var haveAll = true;
        foreach (var q in r.m_resources)
        {
            if (q?.m_resItem == null || q.m_amount <= 0 || q.m_upgraderResource)
            {
                continue;
            }

            var have = p.m_knownMaterial.Contains(q.m_resItem.m_itemData.m_shared.m_name);
            haveOn |= have;
            haveAll &= have;
        }

        return r.m_requireOnlyOneIngredient ? haveOn : haveAll;
    }

    /// Full recipe lookup by name, for callers that have only the prefab name.
    internal static bool FullRecipe(Player p, string prefabName)
    {
        var db = ObjectDB.instance;
        var prefab = db != null ? db.GetItemPrefab(prefabName) : null;
        if (prefab == null)
        {
            return false;
        }

        var recipes = new List<Recipe>();
        foreach (var r in db.m_recipes)
        {
            if (r != null && r.m_enabled && r.m_item != null && r.m_item.gameObject == prefab)
            {
                recipes.Add(r);
            }
        }

        return FullRecipe(p, prefab, recipes);
    }

    /// Raised with each kill's context before its loot is rolled.
    public static event Action<Context> KillScope;
    /// Raised with each kill's materialized items before they are filtered and spawned.
    public static event Action<Context, List<ItemDrop.ItemData>> KillExtra;

    /// One unique from the loot tables of this creature, or null when
    /// its tables hold none.
    internal static Reward TableUnique(string creature, System.Random rng)
    {
        if (string.IsNullOrEmpty(creature))
        {
            return null;
        }

        LootCatalog.Ensure();
        var pool = new List<LootCatalog.EntryDef>();
        foreach (var t in LootCatalog.Tables)
        {
            if (Array.IndexOf(t.Creatures, creature) < 0)
            {
                continue;
            }

            pool.AddRange(t.Entries.FindAll(e => e.Weight > 0 && IsUniqueItem(e.Id) && Prefab(e.Id) != null));
        }

        return pool.Count == 0 ? null : Entry(pool, rng, true);
    }

    /// The loot context of a kill. `mods` is the world-modifier reward
    /// share and adds to the quantity; the creature's stars raise quantity
    /// and rarity, scaled down outside boss fights.
    internal static Context KillContext(Player me, string source, string eventId, Vector3 pos, Heightmap.Biome biome,
        int level, int stars, string prefab, float mods = 0f, bool corrupted = false, bool noGear = false, bool monolith = false)
    {
        var ctx = new Context
        {
            Source = source, EventId = eventId, Pos = pos,
            Level = level, Stars = stars, Boss = source == "boss", Creature = prefab,
            Gate = me, Corrupted = corrupted, NoGear = noGear, Monolith = monolith,
            Biome = biome.ToString()
        };
        var qBonus = Mathf.Max(0f, ElementalBonuses.Read(me, Stat.ItemQuantityPct));
        var rBonus = Mathf.Max(0f, ElementalBonuses.Read(me, Stat.ItemRarityPct));
        var depth = source == "boss" ? 1f : LootDifficulty.StarScale;
        var shown = CreatureStars.LootStars(stars);
        ctx.Quantity = 1f + qBonus + (shown * LootCatalog.QuantityPerStar * depth) + Mathf.Max(0f, mods);
        ctx.Rarity = rBonus + (shown * LootCatalog.RarityPerStar * depth);
        if (source is "creature" or "elite")
        {
            ctx.Quantity *= LootDifficulty.Factor;
        }

        return ctx;
    }

    /// Removes every item the player's loot filter blocks; returns how many.
    internal static int Unfiltered(List<ItemDrop.ItemData> items)
    {
        return items.RemoveAll(it => it?.m_dropPrefab != null && LootFilter.Blocked(it.m_dropPrefab.name));
    }

    public const string FirstKey = "pt_loot_first_";
    public static readonly string[] TreasureKinds =
        ["weapons", "armour", "currency", "alloys", "runes", "jewellery", "jewels", "gems", "unique", "rooms"];
    static readonly HashSet<string> FirstBoosted = new()
    {
        "rungard-heart", "morgrim-heart", "eikthyr-jewel", "bonemass-jewel", "yagluth-jewel"
    };
}
