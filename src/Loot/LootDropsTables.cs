/*
 * Holds the table-side pickers. TableAllows sorts an entry's item into a loot group and asks
 * whether that group may drop for the source. JewelReward and CurrencyReward build rewards, the
 * latter choosing a family by summed weight and then a member tilted toward higher tiers by the
 * rarity bonus. The treasure map helpers pick a kind from table weights, name it, and pay out a
 * boss-style roll kept to the kind plus draws from the table's entries and family, with Kept
 * deciding what belongs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Loot;

public static partial class LootDrops
{
    /// <summary>
    /// The checks run in order: levelled uniques, jewels, gear, then everything else as currency.
    /// An id with unique affixes is judged by the Uniques group even if it is also gear. An
    /// unloaded prefab is never allowed.
    /// </summary>
    static bool TableAllows(Context ctx, string id)
    {
        var prefab = Prefab(id);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return false;
        }

        if (LootAffixes.HasUnique(id))
        {
            return LootSystem.Allows(LootSystem.Group.Uniques, ctx.Source);
        }

        if (Jewels.Is(drop.m_itemData))
        {
            return LootSystem.Allows(LootSystem.Group.Gems, ctx.Source);
        }

        if (IsGear(prefab))
        {
            // Gear also needs a gating player and a context without NoGear.
            return ctx.Gate != null && !ctx.NoGear && LootSystem.Allows(LootSystem.Group.Equipment, ctx.Source);
        }

        // refined stock, catalysts, corruption stones, plain items
        return LootSystem.Allows(LootSystem.Group.Currency, ctx.Source);
    }

    static Reward JewelReward(Context ctx, System.Random rng)
    {
        var pool = Jewels.Bases;
        if (pool.Count == 0)
        {
            return null;
        }

        // Any jewel base is equally likely. The white-jewel weight tunable, floored at 0, goes to
        // the rarity roll.
        var rarity = LootRoller.RollRarity(rng, ctx.Level, ctx.Rarity,
            Mathf.Max(0f, Tunables.Of("loot.white-jewel-weight")));
        var prefab = Prefab(pool[rng.Next(pool.Count)].Id);
        return prefab == null ? null : new Reward { Prefab = prefab, Jewel = true, Rarity = rarity };
    }

    static bool CurrencyOpen(Context ctx, LootSystem.Gate gate, LootCatalog.CurrencyDef c)
    {
        // families with their own rule answer for themselves
        if (gate == LootSystem.Gate.None || LootCatalog.OwnRuleFamilies.Contains(c.Family))
        {
            return true;
        }

        var prefab = Prefab(c.Id);
        // Other currency passes the gate with its own recipes and the biome its MinLevel maps to.
        return prefab != null
               && Passes(ctx.Gate, gate, prefab, RecipesOf(c.Id),
                   BiomeLevels.BiomeAt(c.MinLevel));
    }

    static Reward CurrencyReward(Context ctx, System.Random rng)
    {
        var gate = LootSystem.GateOf(LootSystem.Group.Currency);
        // Corrupted-only currency needs a corrupted context; the origin and gate checks follow.
        var pool = LootCatalog.Currency.FindAll(c => c.Weight > 0f
                                                     && (!c.Corrupted || ctx.Corrupted) && CurrencyHere(ctx, c)
                                                     && CurrencyOpen(ctx, gate, c));
        if (pool.Count == 0)
        {
            return null;
        }

        // Family weights are summed: a family with members of weight 2 and 3 gets 5 and ties with
        // one member of weight 5. Enumeration order sets which family covers which part of the
        // roll.
        var families = new Dictionary<string, float>();
        foreach (var c in pool)
        {
            families.TryGetValue(c.Family, out var fw);
            families[c.Family] = fw + c.Weight;
        }

        var total = 0f;
        foreach (var w in families.Values)
        {
            total += w;
        }

        var roll = rng.NextDouble() * total;
        string fam = null;
        foreach (var kv in families)
        {
            roll -= kv.Value;
            if (roll < 0)
            {
                fam = kv.Key;
                break;
            }
        }

        // The last family is the fallback when rounding leaves the roll at or above zero.
        fam ??= families.Keys.Last();

        var inFam = pool.FindAll(c => c.Family == fam);
        var minT = int.MaxValue;
        var maxT = int.MinValue;
        foreach (var c in inFam)
        {
            minT = Math.Min(minT, c.Tier);
            maxT = Math.Max(maxT, c.Tier);
        }

        // the rarity bonus tilts toward the rarer end of the family
        var bonus = LootRoller.Curve(ctx.Rarity);
        var weights = new float[inFam.Count];
        var sum = 0f;
        for (var i = 0; i < inFam.Count; i++)
        {
            // Tier is normalized to 0–1 within the family, and a single-tier family gets 0. With
            // tiers 1 to 3 and bonus 0.5, the top tier's weight doubles, the middle one is
            // multiplied by 1.5 and the lowest is unchanged.
            var tier = maxT > minT ? (float)(inFam[i].Tier - minT) / (maxT - minT) : 0f;
            weights[i] = inFam[i].Weight * (1f + (2f * bonus * tier));
            sum += weights[i];
        }

        var pick = rng.NextDouble() * sum;
        var chosen = inFam[inFam.Count - 1];
        for (var i = 0; i < inFam.Count; i++)
        {
            pick -= weights[i];
            if (pick < 0)
            {
                chosen = inFam[i];
                break;
            }
        }

        return CurrencyOf(ctx, chosen, rng);
    }

    // Made currencies are not built while simulating, and an exception of
    // a maker never escapes into the roll.
    static Reward CurrencyOf(Context ctx, LootCatalog.CurrencyDef chosen, System.Random rng)
    {
        // A maker builds the whole item and the reward takes its prefab and a copy of its custom
        // data, with stack 1. While simulating, or when the maker throws or returns nothing, the
        // reward is null.
        if (LootCatalog.CurrencyMakers.TryGetValue(chosen.Id, out var roll))
        {
            ItemDrop.ItemData it = null;
            if (!Simulating)
            {
                try { it = roll(ctx, rng); }
                catch (Exception e) { LogOnce.Say("[Лут]", "валюта " + chosen.Id + ": " + e.Message, true); }
            }

            return it?.m_dropPrefab == null
                ? null
                : new Reward
                {
                    Prefab = it.m_dropPrefab, Stack = 1, Gear = false,
                    Data = it.m_customData != null
                        ? new Dictionary<string, string>(it.m_customData)
                        : new Dictionary<string, string>()
                };
        }

        // Plain currency takes a stack from its inclusive range.
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(chosen.Id) : null;
        return prefab == null
            ? null
            : new Reward { Prefab = prefab, Stack = rng.Next(chosen.StackMin, chosen.StackMax + 1), Gear = false };
    }

    static bool CurrencyHere(Context ctx, LootCatalog.CurrencyDef c)
    {
        // A FromLevel of 0 means there is no minimum level.
        if (c.FromLevel > 0 && ctx.Level < c.FromLevel)
        {
            return false;
        }

        // Room currency is refused where the hall map blocks room drops.
        if (c.Family == "halls-rooms" && PassiveTree.Encounters.HallMaps.HallMapDrops.RoomsBlockedAt(ctx.Pos))
        {
            return false;
        }

        // Empty Kinds admits every source, and empty WorldKey needs no global key.
        if (c.Kinds.Length > 0 && Array.IndexOf(c.Kinds, ctx.Source) < 0)
        {
            return false;
        }

        if (c.WorldKey.Length > 0
            && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(c.WorldKey)))
        {
            return false;
        }

        if (!c.From(ctx.Biome, ctx.Creature, ctx.Monolith, InMist(ctx), ctx.Pos.y > 3000f))
        {
            return false;
        }

        // The currency must have a maker or a loaded prefab.
        return LootCatalog.CurrencyMakers.ContainsKey(c.Id) || Prefab(c.Id) != null;
    }

    /// Excluded bases, and bases whose recipe uses an excluded ingredient.
    static bool Special(string name, Recipe r)
    {
        // && binds tighter than ||: a base is special if its name is excluded, or if this recipe
        // has an ingredient listed in ExcludeIngredients.
        return LootCatalog.Exclude.Contains(name)
               || r.m_resources != null
               && Array.Exists(r.m_resources, q => q?.m_resItem != null
                                                   && LootCatalog.ExcludeIngredients.Contains(q.m_resItem.gameObject.name));
    }

    static bool IsGear(GameObject prefab)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        // Gear here means anything that can carry a rarity except jewels and rune currency.
        return drop != null && Rarity.CanHave(drop.m_itemData) && !Jewels.Is(drop.m_itemData)
               && !Runes.IsCurrency(drop.m_itemData);
    }

    /// A treasure kind by the kind weights of the treasure tables open at
    /// this level; null when none is.
    public static string RollTreasureKind(System.Random rng, int level = int.MaxValue)
    {
        LootCatalog.Ensure();
        // Only tables with a kind, a positive kind weight and KindMinLevel at or below the level
        // count. The default level admits them all, and no such table gives null.
        var tables = LootCatalog.Tables.FindAll(t => t.TreasureKind != null && t.KindWeight > 0f
                                                                            && t.KindMinLevel <= level);
        var total = 0f;
        foreach (var t in tables)
        {
            total += t.KindWeight;
        }

        if (total <= 0f)
        {
            return null;
        }

        var roll = rng.NextDouble() * total;
        foreach (var t in tables)
        {
            roll -= t.KindWeight;
            if (roll < 0)
            {
                return t.TreasureKind;
            }
        }

        // The last table is the fallback when rounding leaves the roll at or above zero.
        return tables[tables.Count - 1].TreasureKind;
    }

    public static LootCatalog.TableDef TreasureTable(string kind)
    {
        // The first table of that kind is returned; a null kind gives null.
        return kind == null ? null : LootCatalog.Tables.Find(t => t.TreasureKind == kind);
    }

    public static string TreasureMapName(string kind)
    {
        // Each kind gets a localized name with an English fallback, and unknown kinds fall back to
        // the generic name.
        switch (kind)
        {
            case "weapons":
                return L.Id("enc.tmap.kind.weapons", "Weapon Treasure Map");
            case "armour":
                return L.Id("enc.tmap.kind.armour", "Armour Treasure Map");
            case "currency":
                return L.Id("enc.tmap.kind.currency", "Currency Treasure Map");
            case "alloys":
                return L.Id("enc.tmap.kind.alloys", "Alloy and Glyph Treasure Map");
            case "runes":
                return L.Id("enc.tmap.kind.runes", "Rune Treasure Map");
            case "jewellery":
                return L.Id("enc.tmap.kind.jewellery", "Jewellery Treasure Map");
            case "jewels":
                return L.Id("enc.tmap.kind.jewels", "Jewel Treasure Map");
            case "gems":
                return L.Id("enc.tmap.kind.gems", "Skill Gem Treasure Map");
            case "rooms":
                return L.Id("enc.tmap.kind.rooms", "Halls Room Treasure Map");
            case "unique":
                return L.Id("enc.tmap.kind.unique", "Unique Treasure Map");
            default:
                return L.Id("enc.tmap.kind.none", "Treasure Map");
        }
    }

    /// A treasure map's payout. The unique map pays one unique (the lowest
    /// level ones when none fits); the others roll a boss drop kept to their
    /// kind, then their own table and family.
    public static List<Reward> TreasureRewards(string kind, Context ctx, System.Random rng)
    {
        LootCatalog.Ensure();
        var rewards = new List<Reward>();
        var table = TreasureTable(kind);
        if (table == null || ctx == null)
        {
            return rewards;
        }

        if (kind == "unique")
        {
            var pool = UniquePool(ctx);
            if (pool.Count == 0)
            {
                // When nothing fits the context, the pool becomes the uniques with the lowest
                // MinLevel, ignoring band and origin. With MinLevels 10, 10 and 25, both level-10
                // uniques remain.
                var any = LootCatalog.Uniques.FindAll(e => e.Weight > 0 && Prefab(e.Id) != null);
                if (any.Count > 0)
                {
                    var low = int.MaxValue;
                    foreach (var u in any)
                    {
                        low = Mathf.Min(low, u.MinLevel);
                    }

                    pool = any.FindAll(e => e.MinLevel == low);
                }
            }

            var reward = pool.Count > 0 ? Entry(pool, rng, true) : null;
            if (reward != null)
            {
                rewards.Add(reward);
            }

            return rewards;
        }

        // This context uses the "boss" source but keeps Boss false and sets NoExtra. Its quantity
        // is the map's quantity times the table's BossMultiplier, with negatives floored to 0.
        var boss = new Context
        {
            Source = "boss", Creature = null, Chest = null, Biome = ctx.Biome, Pos = ctx.Pos,
            Level = ctx.Level, Stars = ctx.Stars, Boss = false,
            Quantity = Mathf.Max(0f, ctx.Quantity) * Mathf.Max(0f, table.BossMultiplier),
            Rarity = ctx.Rarity, Gate = ctx.Gate, Corrupted = ctx.Corrupted, NoExtra = true
        };
        foreach (var r in Roll(boss, rng))
        {
            // Only boss-roll rewards that belong to the map's kind are paid.
            if (Kept(kind, r))
            {
                rewards.Add(r);
            }
        }

        // With QuantityAttempts, the attempt count scales with quantity: 3 attempts at quantity
        // 1.5 gives 4.5.
        var tries = table.Attempts * (table.QuantityAttempts ? Mathf.Max(0f, ctx.Quantity) : 1f);
        var entries = table.Entries.FindAll(e => e.Weight > 0 && ctx.Level >= e.MinLevel
                                                 && ctx.Level <= e.MaxLevel
                                                 && Prefab(e.Id) != null);
        if (entries.Count > 0)
        {
            // The fractional part acts as a probability: 2.3 tries means 2 attempts plus a third
            // 30% of the time, capped at 64.
            var n = Mathf.FloorToInt(tries) + (rng.NextDouble() < tries - Mathf.Floor(tries) ? 1 : 0);
            for (var i = 0; i < n && i < 64; i++)
            {
                // Each attempt pays only if a draw falls below the table's Chance, clamped to 0–1.
                if (rng.NextDouble() >= Mathf.Clamp01(table.Chance))
                {
                    continue;
                }

                var r = Entry(entries, rng, false);
                if (r != null)
                {
                    rewards.Add(r);
                }
            }
        }

        if (table.Family.Length > 0)
        {
            // Family draws use the same tries value but make their own rounding roll, so their
            // count can differ from the entry draws.
            var n = Mathf.FloorToInt(tries) + (rng.NextDouble() < tries - Mathf.Floor(tries) ? 1 : 0);
            for (var i = 0; i < n && i < 64; i++)
            {
                if (rng.NextDouble() >= Mathf.Clamp01(table.Chance))
                {
                    continue;
                }

                var r = FamilyReward(ctx, table.Family, rng);
                if (r != null)
                {
                    rewards.Add(r);
                }
            }
        }

        return rewards;
    }

    /// Whether a rolled reward belongs to a treasure kind. Treasure maps
    /// never pay other maps.
    public static bool Kept(string kind, Reward r)
    {
        var prefab = r != null ? r.Prefab : null;
        if (prefab == null)
        {
            return false;
        }

        var id = prefab.name;
        var data = prefab.GetComponent<ItemDrop>()?.m_itemData;
        var shared = data?.m_shared;
        if (shared == null)
        {
            return false;
        }

        var currency = LootCatalog.Currency.Find(c => c.Id == id);
        // Map currency and treasure map prefabs are never kept, so one map never pays another.
        if (currency?.Family == "maps" || id.StartsWith("PoV_TreasureMap_"))
        {
            return false;
        }

        // Uniques count as gear unless they are jewels.
        var gear = r.Gear || (r.Unique && !r.Jewel);
        var type = shared.m_itemType;
        var weapon = type is ItemDrop.ItemData.ItemType.OneHandedWeapon
            or ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            or ItemDrop.ItemData.ItemType.Bow;
        var armour = type is ItemDrop.ItemData.ItemType.Shield
            or ItemDrop.ItemData.ItemType.Chest
            or ItemDrop.ItemData.ItemType.Legs
            or ItemDrop.ItemData.ItemType.Helmet
            or ItemDrop.ItemData.ItemType.Shoulder;
        // Rings, utility and trinket items count as jewellery only when they are gear, and weapons
        // and armour exclude them.
        var jewellery = gear && (PassiveTree.Gear.State.IsRingItem(data)
                                 || type == ItemDrop.ItemData.ItemType.Utility
                                 || type == ItemDrop.ItemData.ItemType.Trinket);
        var jewel = r.Jewel || Jewels.Is(data);
        var gem = currency?.Family == "skill-gems";
        switch (kind)
        {
            case "weapons":
                return gear && weapon && !jewellery;
            case "armour":
                return gear && armour && !jewellery;
            case "jewellery":
                return jewellery;
            case "jewels":
                // Unique jewels are not paid by the jewels kind.
                return jewel && !r.Unique;
            case "gems":
                return gem;
            case "rooms":
                return currency?.Family == "halls-rooms";
            case "currency":
                // Currency means a catalog currency that is not gear, a jewel or a skill gem.
                return !gear && !jewel && !gem && currency != null;
            case "runes":
                var rune = Runes.All.Find(x => x.Id == id);
                // Only runes in the Rune or Great category count.
                return rune != null && (rune.Cat == Runes.RuneCat.Rune || rune.Cat == Runes.RuneCat.Great);
            case "alloys":
                // Alloys are matched by id prefix, and glyphs by having a glyph definition.
                return id.StartsWith("PT_Alloy") || PassiveTree.RunicCraft.Defs.Glyph(id) != null;
            default:
                return false;
        }
    }
}
