/*
 * Turns rolled Rewards into item instances and drops them in the world. Materialize clones each
 * reward's item and merges plain currency into fitting stacks. It then stamps implicits, rarity,
 * unique level and corruption and records statistics through Count, and Spawn places the results
 * as fresh drops. The remaining methods are thin pools and pickers used by other loot code: gear
 * bases per player or shared and capped by craft level, uniques filtered by a predicate, and
 * wrappers over the private reward builders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Loot;

public static partial class LootDrops
{
    /// <summary>
    /// The caller's rng continues from the roll, so one seed yields identical items. Rewards
    /// without an ItemDrop, and items destroyed by corruption, are left out, so the list can be
    /// shorter than the rewards.
    /// </summary>
    public static List<ItemDrop.ItemData> Materialize(Context ctx, List<Reward> rewards, System.Random rng)
    {
        var items = new List<ItemDrop.ItemData>();
        foreach (var r in rewards)
        {
            var drop = r.Prefab != null ? r.Prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }

            // Plain currency stacks; currency carrying Data keeps its own
            // stack so differing data never fuses.
            if (!r.Gear && !r.Jewel && r.Data == null)
            {
                // Currency merges only when the combined stack fits the max. With max 50, an
                // existing 45 and a new 10, a separate stack is created instead. A merged reward
                // is still counted.
                var existing = items.Find(x => x.m_dropPrefab == r.Prefab
                                               && x.m_stack + r.Stack <= x.m_shared.m_maxStackSize);
                if (existing != null)
                {
                    existing.m_stack += r.Stack;
                    Count(ctx, r, existing);
                    continue;
                }
            }

            // The custom data dictionary is replaced a few lines down with a copy, so the keys
            // written afterwards belong to this item alone.
            var it = drop.m_itemData.Clone();
            it.m_dropPrefab = r.Prefab;
            // Stacks below 1, including unset ones, become 1.
            it.m_stack = Mathf.Max(1, r.Stack);
            // implicits are stamped once, here, at birth
            Implicits.Roll(it, rng);
            // Every new item starts at quality 1 with full durability and carries the current
            // world level.
            it.m_quality = 1;
            it.m_durability = it.GetMaxDurability();
            it.m_worldLevel = (byte)Game.m_worldLevel;
            PassiveTree.Gems.GemItems.OnDropped(it, ctx.Level);
            it.m_customData = it.m_customData != null
                ? new Dictionary<string, string>(it.m_customData)
                : new Dictionary<string, string>();
            // Reward data overwrites any same-named key the item already had.
            if (r.Data != null)
            {
                foreach (var kv in r.Data)
                {
                    it.m_customData[kv.Key] = kv.Value;
                }
            }

            // Gear is generated from the reward's rarity plus the context rarity bonus and then
            // gets sockets. Jewels are generated without sockets. Uniques are set to Unique and
            // get their affixes.
            if (r.Gear)
            {
                LootRoller.Generate(it, ctx.Level, r.Rarity, ctx.Rarity, rng, ctx.Source, out _);
                ItemSockets.Roll(it, rng);
            }
            else if (r.Jewel)
            {
                LootRoller.Generate(it, ctx.Level, r.Rarity, ctx.Rarity, rng, ctx.Source, out _);
            }
            else if (r.Unique)
            {
                Rarity.Set(it, ItemRarity.Unique);
                LootAffixes.EnsureRolled(it);
            }

            // uniques and jewels take the level of the awarding context
            if (!GearEnvelope.Has(it) && (r.Unique || r.Jewel || Rarity.Of(it) == ItemRarity.Unique))
            {
                UniqueLevel.Set(it, ctx.Level);
            }

            // corruption outcome, at award
            if (Rarity.CanHave(it) && (ctx.Corrupted || CorruptZones.Inside(ctx.Pos)))
            {
                // This one jewel is never destroyed by corruption but is still marked corrupted.
                // Currency is only marked and never put through Corrupt.
                if (it.m_dropPrefab.name != "PT_Jewel_WombOfCorruption"
                    && (r.Gear || r.Jewel || r.Unique)
                    && ItemCorruption.Corrupt(it, rng, true) == ItemCorruption.Outcome.Destroy)
                {
                    continue;
                }

                ItemCorruption.Set(it);
            }

            // Counting comes last so Rarity.Of sees the rarity that generation settled.
            Count(ctx, r, it);
            items.Add(it);
        }

        return items;
    }

    /// loot.<source>.<kind>[.<sub>] — rarity is part of the key, not
    /// a separate axis.
    static void Count(Context ctx, Reward r, ItemDrop.ItemData it)
    {
        // Statistics are recorded only while Link is collecting.
        if (!Link.Collecting || r?.Prefab == null)
        {
            return;
        }

        // An empty source is counted under "other".
        var src = string.IsNullOrEmpty(ctx.Source) ? "other" : ctx.Source;
        if (r.Unique)
        {
            Link.Count($"loot.{src}.unique", 1);
            Link.Count($"loot.unique.{r.Prefab.name}", 1);
        }
        else if (r.Gear)
        {
            // The gear level key uses bands of 25: level 37 gives 37 / 25 * 25 = 25, so
            // "loot.gear.lvl25".
            Link.Count($"loot.{src}.gear.{Rarity.Of(it)}", 1);
            Link.Count($"loot.sockets.{ItemSockets.Count(it)}", 1);
            // 25-level bands
            Link.Count($"loot.gear.lvl{ctx.Level / 25 * 25}", 1);
        }
        else if (r.Jewel)
        {
            Link.Count($"loot.{src}.jewel.{Rarity.Of(it)}", 1);
        }
        else
        {
            // Currency counts its stack, at least 1, while RuneStats gets the raw stack.
            Link.Count($"loot.cur.{r.Prefab.name}", Mathf.Max(1, r.Stack));
            RuneStats.Dropped(r.Prefab.name, r.Stack);
        }
    }

    static void Spawn(Vector3 at, List<ItemDrop.ItemData> items)
    {
        foreach (var it in items)
        {
            // Each item lands half a unit above the point, jittered within a 0.4 radius, with a
            // random yaw.
            var p = at + (Vector3.up * 0.5f) + (UnityEngine.Random.insideUnitSphere * 0.4f);

            // marked fresh so auto-pickup leaves it lying for a moment
            var drop = ItemDrop.DropItem(it, it.m_stack, p,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            // The Fresh patch on CanPickup reads this flag and refuses auto-pickup for FreshFor
            // seconds after spawn.
            drop?.m_nview?.GetZDO()?.Set(FreshKey, true);
        }
    }

    /// One gear reward from the context player's pool, limited by the
    /// filter and to bases craftable at the context's level.
    internal static Reward GearFor(Context ctx, Func<GameObject, bool> filter, System.Random rng)
    {
        // Without a gating player there is no pool, and the result is null.
        var pool = ctx.Gate != null ? GearPool(ctx.Gate) : null;
        if (pool == null)
        {
            return null;
        }

        // Bases whose craft level exceeds the context level are dropped. A level of 0 or below is
        // treated as 1.
        var at = pool.FindAll(g => (filter == null || filter(g)) && !(CraftLevel.OfPrefab(g.name) > Math.Max(1, ctx.Level)));
        return GearReward(ctx, at, rng);
    }

    /// The player's gear bases passing the filter, up to the level.
    internal static List<GameObject> GearKinds(Player p, int level, Func<GameObject, bool> filter)
    {
        // Unlike GearFor, this returns an empty list rather than null when there is no player or
        // pool.
        var pool = p != null ? GearPool(p) : null;
        return pool == null ? [] : pool.FindAll(g => (filter == null || filter(g))
                                                     && !(CraftLevel.OfPrefab(g.name) > Math.Max(1, level)));
    }

    /// The same, without any player's gate.
    internal static List<GameObject> GearShared(int level, Func<GameObject, bool> filter)
    {
        // With no player, every gate in Passes lets the base through, so only the special and ring
        // exclusions in GearCandidates apply.
        var pool = GearCandidates(null, anyone: true);
        return pool == null ? [] : pool.FindAll(g => (filter == null || filter(g))
                                                     && !(CraftLevel.OfPrefab(g.name) > Math.Max(1, level)));
    }

    /// One currency reward for the context.
    internal static Reward CurrencyFor(Context ctx, System.Random rng) => CurrencyReward(ctx, rng);

    /// Uniques the context may drop, limited by the filter.
    internal static List<LootCatalog.EntryDef> UniquesFor(Context ctx, Func<GameObject, bool> filter)
    {
        // The filter sees the prefab, so ids with no loaded prefab fall out whenever a filter is
        // given.
        var pool = UniquePool(ctx);
        return filter == null ? pool : pool.FindAll(u =>
        {
            var g = Prefab(u.Id);
            return g != null && filter(g);
        });
    }

    /// One unique from the pool by its weights.
    internal static Reward UniqueOf(List<LootCatalog.EntryDef> pool, System.Random rng)
        => pool == null || pool.Count == 0 ? null : Entry(pool, rng, true);

    /// Spawns items as fresh loot drops.
    internal static void SpawnFresh(Vector3 at, List<ItemDrop.ItemData> items)
    {
        Spawn(at, items);
    }

    /// <summary>
    /// Gives callers outside this class the same ObjectDB lookup.
    /// </summary>
    internal static GameObject ItemPrefab(string id) => Prefab(id);
}
