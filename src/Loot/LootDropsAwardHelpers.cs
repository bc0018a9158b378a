/*
 * Picks unique rewards for loot. It covers a monolith's own unique drop, a per-source unique
 * chance, and the pool of uniques a loot context may roll, built from catalog uniques plus
 * world-dropping jewels and belts. Entry makes the weighted choice for these pickers and turns the
 * chosen entry into a Reward with prefab, stack and rarity. Prefab resolves ids against the live
 * ObjectDB, so entries whose item is not loaded are filtered out before any roll. The file also
 * holds the first-drop boost for a fixed set of unique tables and a capped Poisson sampler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using UnityEngine;

namespace PassiveTree.Loot;

public static partial class LootDrops
{
    /// A monolith's chance at one of the uniques that list the monolith as
    /// their source, dropped beside it.
    public static void SiegeUnique(Player p, Vector3 at, int level)
    {
        // Corrupt-stone monoliths award nothing, and this is checked before the player and
        // loot-system tests.
        if (MonolithGuards.CorruptStone(at))
        {
            return;
        }

        if (p == null || LootSystem.Disabled || !LootSystem.Allows(LootSystem.Group.Uniques, "creature"))
        {
            return;
        }

        // This Random is unseeded, unlike kill and chest loot, which seed from the event id, so
        // each call for the same monolith rolls independently.
        var rng = new System.Random();
        // The tunable acts as a probability: at 0.05, a draw falls below it about one time in
        // twenty.
        if (rng.NextDouble() >= Tunables.Of("monolith.unique-chance"))
        {
            return;
        }

        LootCatalog.Ensure();
        // An entry needs a positive weight, a level band that includes this level at both ends,
        // "monolith" among its sources and a loaded prefab. For example, level 30 with band 25–40
        // passes.
        var pool = LootCatalog.Uniques.FindAll(u => u.Weight > 0 && level >= u.MinLevel && level <= u.MaxLevel
                                                    && Array.IndexOf(u.Sources, "monolith") >= 0
                                                    && Prefab(u.Id) != null);
        if (pool.Count == 0)
        {
            return;
        }

        // The pool holds only positive weights and no floor is passed, so the roll always lands on
        // an entry. Null comes back only if that entry's prefab is missing.
        var reward = Entry(pool, rng, true);
        if (reward == null)
        {
            return;
        }

        // The event id embeds the position's text form. Monolith = true and Gate = p carry into
        // Materialize's level, corruption and counting steps.
        var items = Materialize(new Context
        {
            Source = "creature", EventId = "monolith:" + at,
            Pos = at + Vector3.up, Level = level, Gate = p, Monolith = true,
            Biome = Heightmap.FindBiome(at).ToString()
        }, [reward], rng);
        // Items start one unit above the monolith; Spawn adds its own half-unit lift and jitter.
        Spawn(at + Vector3.up, items);
        Plugin.Log?.LogInfo($"[Монолит] уник события монолита в награде: {reward.Prefab.name}");
    }

    /// An extra test for the corrupting mist at a position, set from outside.
    public static Func<Vector3, bool> MistAt;

    /// <summary>
    /// This is true only for a non-null context marked Corrupted, when the drop position, the
    /// gating player's position or the external MistAt test finds mist. The &amp;&amp; binds
    /// tighter than ||, so a null MistAt simply drops out.
    /// </summary>
    internal static bool InMist(Context ctx)
    {
        return ctx != null && ctx.Corrupted
                           && (CorruptMap.InsideAny(ctx.Pos)
                               || (ctx.Gate != null && CorruptMap.InsideAny(ctx.Gate.transform.position))
                               || MistAt != null && MistAt(ctx.Pos));
    }

    /// A chance at one of the uniques listing this source, at this level.
    internal static Reward SourceUnique(string source, int level, System.Random rng, float chance)
    {
        // The chance is checked before the catalog is loaded. The caller's rng advances either
        // way, which shifts any later draws from the same seed.
        if (LootSystem.Disabled || rng.NextDouble() >= chance)
        {
            return null;
        }

        LootCatalog.Ensure();
        var pool = LootCatalog.Uniques.FindAll(u => u.Weight > 0 && level >= u.MinLevel && level <= u.MaxLevel
                                                    && Array.IndexOf(u.Sources, source) >= 0
                                                    && Prefab(u.Id) != null);
        if (pool.Count == 0)
        {
            return null;
        }

        return Entry(pool, rng, true);
    }

    /// The uniques the context can drop at its level: catalog uniques by
    /// their own band and origin, then world-dropping unique jewels and belts
    /// from their minimum level. Never two of an id.
    internal static List<LootCatalog.EntryDef> UniquePool(Context ctx)
    {
        // ctx must be non-null. Catalog uniques use both ends of their band, and their origin test
        // gets InMist(ctx).
        var pool = LootCatalog.Uniques.FindAll(u => u.Weight > 0 && ctx.Level >= u.MinLevel
                                                    && ctx.Level <= u.MaxLevel
                                                    && u.From(ctx.Biome, ctx.Creature, ctx.Monolith, InMist(ctx))
                                                    && Prefab(u.Id) != null);
        // Jewels have only a minimum level, no upper bound. An id already in the pool or defined
        // among catalog uniques is skipped, so the catalog definition and its band govern.
        foreach (var j in Jewels.All)
        {
            if (j.GlobalWeight > 0f && ctx.Level >= j.GlobalMinLevel
                                    && !pool.Exists(u => u.Id == j.Id)
                                    && !LootCatalog.Uniques.Exists(u => u.Id == j.Id)
                                    && Prefab(j.Id) != null)
            {
                // No stack range is set on this entry. Materialize raises any stack below 1 to 1.
                pool.Add(new LootCatalog.EntryDef { Id = j.Id, Weight = j.GlobalWeight, MinLevel = j.GlobalMinLevel });
            }
        }

        // world-only belts sit in the same pool their jewel siblings do
        foreach (var b in Belts.All)
        {
            // Only belts flagged Unique join, under the same duplicate and prefab checks as
            // jewels.
            if (b.Unique && b.GlobalWeight > 0f && ctx.Level >= b.GlobalMinLevel
                         && !pool.Exists(u => u.Id == b.Id)
                         && !LootCatalog.Uniques.Exists(u => u.Id == b.Id)
                         && Prefab(b.Id) != null)
            {
                pool.Add(new LootCatalog.EntryDef { Id = b.Id, Weight = b.GlobalWeight, MinLevel = b.GlobalMinLevel });
            }
        }

        return pool;
    }

    /// <summary>
    /// Null, entry-less or empty tables give false. Otherwise every entry must be a levelled unique
    /// or a unique-rarity jewel, so one ordinary entry makes the table non-unique.
    /// </summary>
    public static bool UniqueTable(LootCatalog.TableDef t)
    {
        if (t?.Entries == null || t.Entries.Count == 0)
        {
            return false;
        }

        foreach (var e in t.Entries)
        {
            if (!IsUniqueItem(e.Id))
            {
                return false;
            }
        }

        return true;
    }

    /// Levelled uniques (LootAffixes) and jewels of unique rarity.
    static bool IsUniqueItem(string id)
            => LootAffixes.HasUnique(id)
               || Jewels.Find(id) is { Rarity: ItemRarity.Unique };

    /// A player's first drop from a boosted unique table gets its chance
    /// multiplied by this, while the player's key for it is unset.
    /// Simulation never reads or spends it.
    public static float FirstUniqueBoost(LootCatalog.TableDef t, Player character = null)
    {
        // Without an explicit player the local one is used; with neither, the multiplier is 1.
        var pl = character ?? Player.m_localPlayer;
        // The boost applies only to tables in FirstBoosted that are entirely unique and only while
        // the player lacks the key FirstKey + table id. Any failed condition gives 1, which leaves
        // the chance unchanged.
        if (simulating || pl == null || t == null || !FirstBoosted.Contains(t.Id) || !UniqueTable(t)
            || pl.HaveUniqueKey(FirstKey + t.Id))
        {
            return 1f;
        }

        // A tunable below 1 never reduces the chance: 0.5 becomes 1, while 3 stays 3.
        return Mathf.Max(1f, Tunables.Of("loot.first-unique-boost"));
    }

    /// <summary>
    /// This multiplies uniform draws until the product falls to e^-lambda, and the draw count minus
    /// one follows a Poisson distribution. For lambda 2 the limit is about 0.135. At most 33 draws
    /// are made, so the result never exceeds 32.
    /// </summary>
    static int Poisson(System.Random rng, float lambda)
    {
        if (lambda <= 0f)
        {
            return 0;
        }

        var limit = Math.Exp(-lambda);
        double p = 1;
        var n = 0;
        do
        {
            n++;
            p *= rng.NextDouble();
        } while (p > limit && n < 33);

        return n - 1;
    }

    static GameObject Prefab(string id) => ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;

    /// <summary>
    /// This is a weighted pick. When floor exceeds the total weight, the roll range widens to floor
    /// and a roll in the excess returns null: total 3 with floor 10 gives nothing 70% of the time.
    /// </summary>
    static Reward Entry(List<LootCatalog.EntryDef> pool, System.Random rng, bool unique, float floor = 0f)
    {
        var total = 0f;
        foreach (var e in pool)
        {
            total += e.Weight;
        }

        var roll = rng.NextDouble() * Mathf.Max(total, floor);
        // The last entry is the fallback for the case where float rounding never drives the roll
        // below zero.
        var chosen = pool[pool.Count - 1];
        if (roll >= total)
        {
            return null;
        }

        foreach (var e in pool)
        {
            roll -= e.Weight;
            if (roll < 0)
            {
                chosen = e;
                break;
            }
        }

        var prefab = Prefab(chosen.Id);
        if (prefab == null)
        {
            return null;
        }

        // The reward is unique if the caller asks for it or the id has levelled unique affixes;
        // otherwise it is Common. StackMax is inclusive through the +1.
        var uniqueAffix = unique || LootAffixes.HasUnique(chosen.Id);
        return new Reward
        {
            Prefab = prefab, Stack = rng.Next(chosen.StackMin, chosen.StackMax + 1), Unique = uniqueAffix,
            Rarity = uniqueAffix ? ItemRarity.Unique : ItemRarity.Common
        };
    }

    /// <summary>
    /// Each base is equally likely. Rarity comes from LootRoller.RollMagicPlus with the context
    /// level and rarity bonus. A null or empty pool gives null.
    /// </summary>
    static Reward GearReward(Context ctx, List<GameObject> pool, System.Random rng)
    {
        if (pool == null || pool.Count == 0)
        {
            return null;
        }

        return new Reward
        {
            Prefab = pool[rng.Next(pool.Count)], Gear = true,
            Rarity = LootRoller.RollMagicPlus(rng, ctx.Level, ctx.Rarity)
        };
    }
}
