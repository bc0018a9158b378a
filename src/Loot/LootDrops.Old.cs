/*
 * Rolls the rewards for one kill, chest or event. Roll looks up the source's tuning in
 * LootCatalog, turns it into a Poisson budget and splits that budget among gems, currency, uniques
 * and world gear, with ring bases taking part of the gear rolls. It then adds matching drop
 * tables, corrupted-kill rewards, glyphs and enchants, and per-family extras, and ends with the
 * boss rarity guarantee. EventRewards pays event or treasure tables, while FamilyShare,
 * FamilyReward and ExtraBonus serve the per-family extras. The Simulating switch controls a
 * per-player cache of gear candidates that GearPool reuses between calls.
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
    private const string DoneKey = "pt.loot.event";
    private static bool simulating;
    static List<GameObject> simGear;
    static Player simGearOf;

    /// <summary>
    /// Incremented each time a flat extra chance hits, even when no reward comes of it. Nothing in
    /// Roll resets it, so it keeps counting across calls.
    /// </summary>
    internal static int ExtraHits;

    internal static bool Simulating
    {
        get => simulating;
        // Setting the flag either way drops the cached gear list, so every simulation run starts
        // from a freshly built candidate list.
        set { simulating = value; simGear = null; simGearOf = null; }
    }

    /// <summary>
    /// Outside simulation the candidates are rebuilt on every call. While simulating, the list is
    /// kept until a different player asks for it.
    /// </summary>
    static List<GameObject> GearPool(Player p)
    {
        if (!simulating)
        {
            return GearCandidates(p);
        }

        if (simGear == null || simGearOf != p)
        {
            simGear = GearCandidates(p);
            simGearOf = p;
        }

        return simGear;
    }

    public sealed class Context
    {
        public string Source;
        public string EventId;
        public string Creature;
        public string Biome;
        public Vector3 Pos;
        public string Chest;
        public int Level;
        public int Stars;
        public bool Boss;
        public float Quantity = 1f;
        public float Rarity;
        public Player Gate;
        public bool Corrupted;
        public bool NoGear;
        public bool Monolith;
        public bool NoExtra;
    }

    public sealed class Reward
    {
        public GameObject Prefab;
        public int Stack = 1;
        public ItemRarity Rarity;
        public bool Gear;
        public bool Unique;
        public bool Jewel;
        public Dictionary<string, string> Data;
    }

    public static List<Reward> Roll(Context ctx, System.Random rng)
    {
        LootCatalog.Ensure();
        var rewards = new List<Reward>();
        // A disabled loot system or an unknown source returns an empty list before any kill
        // statistics are counted.
        if (LootSystem.Disabled || !LootCatalog.Sources.TryGetValue(ctx.Source, out var src))
        {
            return rewards;
        }

        var farm = LootSystem.DropRate;
        // k is the expected number of gear tries per world-gear roll. It is the drop rate times
        // the rarity's Magic+ boost, and chests get 3.5 times that. Example: rate 1, boost 1.2,
        // chest gives k = 4.2.
        var k = farm * LootRoller.MagicPlusBoost(ctx.Level, ctx.Rarity)
                * (ctx.Source is "chest" or "dungeon-chest" ? 3.5f : 1f);
        var kind = ctx.Source is "creature" or "elite" or "boss";
        // Only real kills are counted, and never while simulating. A "boss" source counts only
        // when ctx.Boss is set.
        if (kind && (ctx.Source != "boss" || ctx.Boss) && Link.Collecting && !simulating)
        {
            Link.Count("loot.kill." + ctx.Source + "." + CreatureStars.Tier(ctx.Stars), 1);
            RuneStats.Kill();
        }

        var allowGear = LootSystem.Allows(LootSystem.Group.Equipment, ctx.Source);
        var allowCur = LootSystem.Allows(LootSystem.Group.Currency, ctx.Source);
        var allowGems = LootSystem.Allows(LootSystem.Group.Gems, ctx.Source);
        var allowUnique = LootSystem.Allows(LootSystem.Group.Uniques, ctx.Source);
        var pool = ctx.Gate != null && !ctx.NoGear && allowGear
            ? GearPool(ctx.Gate)
            : null;
        // ring bases of the biome: those without a recipe of their own, or that drop everywhere
        var rings = ctx.Gate != null && !ctx.NoGear && allowGear && kind
            ? new List<GameObject>(Rings.LootBases(ctx.Biome)).FindAll(g =>
                  !RingRecipes.Craftable(g.name) || Rings.DropsEverywhere(g.name))
            : null;
        // haveGear controls whether non-ring rolls and the boss guarantee can produce gear. Rings
        // alone do not set it.
        var haveGear = pool is { Count: > 0 };
        var unique = ctx.NoGear || !allowUnique
            ? new List<LootCatalog.EntryDef>()
            : UniquePool(ctx);
        // The floor keeps the share divisions below finite when a source has zero for all three
        // weights.
        var total = Mathf.Max(0.0001f, src.Gear + src.Currency + src.Jewel);
        // Example: Lambda 2 and Quantity 1.5 give budget 3. With Gear 6, Currency 3 and Jewel 1,
        // gearShare is 3 * 0.6 = 1.8. A negative quantity counts as 0.
        var budget = src.Lambda * Mathf.Max(0f, ctx.Quantity);
        var gearShare = budget * (src.Gear / total);

        // gems
        if (allowGems && src.Jewel > 0f)
        {
            var gems = Poisson(rng, budget * src.Jewel / total * LootSystem.GemMultiplier);
            for (var i = 0; i < gems && i < 16; i++)
            {
                var g = JewelReward(ctx, rng);
                if (g != null)
                {
                    rewards.Add(g);
                }
            }
        }

        const float CurShare = 1f / 8f;
        // Continuing the example: 3 * 0.3 * 0.125 * 1.25 = 0.140625, times the currency
        // multiplier. The value is computed even when currency is not allowed, but the extras
        // below also require allowCur.
        var curBudget = budget * src.Currency / total * CurShare * 1.25f * LootSystem.CurrencyMultiplier;
        if (allowCur)
        {
            var curCount = Poisson(rng, curBudget);
            for (var i = 0; i < curCount && i < 16; i++)
            {
                var c = CurrencyReward(ctx, rng);
                if (c != null)
                {
                    rewards.Add(c);
                }
            }
        }

        // uniques come out of the gear budget, raised by rarity
        if (unique.Count > 0)
        {
            // Uniques draw on gearShare scaled by the unique chance and raised by the rarity
            // curve. Example: rarity 1 gives Curve 0.5, so the expected count is 1.5 times higher.
            var uniques = Poisson(rng, gearShare * LootCatalog.UniqueChance * (1f + LootRoller.Curve(ctx.Rarity)));
            for (var i = 0; i < uniques && i < 8; i++)
            {
                var u = Entry(unique, rng, true, floor: LootCatalog.UniqueWeightFloor);
                if (u != null)
                {
                    rewards.Add(u);
                }
            }
        }

        // world gear; ring bases take 10% of the rolls, one ring per roll
        if (pool is { Count: > 0 } || rings is { Count: > 0 })
        {
            var rolls = Poisson(rng, gearShare);
            const double RingShare = 0.1;
            for (var i = 0; i < rolls && i < 32; i++)
            {
                // The ring decision is made once per roll. A roll that misses rings when there is
                // no gear pool is lost.
                var inRing = rings is { Count: > 0 } && rng.NextDouble() < RingShare;
                if (!inRing && !haveGear)
                {
                    continue;
                }

                // Fractional k is rounded at random. Example: k 2.3 gives 2 tries plus a 30%
                // chance of a third. The loop below caps it at 4, and a ring replaces only the
                // first try.
                var tries = Mathf.FloorToInt(k) + (rng.NextDouble() < k - Mathf.Floor(k) ? 1 : 0);
                for (var t = 0; t < tries && t < 4; t++)
                {
                    var g = t == 0 && inRing
                        ? new Reward
                        {
                            Prefab = rings[rng.Next(rings.Count)],
                            Gear = true,
                            Rarity = LootRoller.RollMagicPlus(rng, ctx.Level, ctx.Rarity)
                        }
                        : haveGear
                            ? GearReward(ctx, pool, rng)
                            : null;
                    if (g != null)
                    {
                        rewards.Add(g);
                    }
                }
            }
        }

        // Corrupted-kill rewards are always marked Unique here, whatever rarity their tables gave.
        if (allowUnique && WombOfCorruption.Eligible(ctx))
        {
            foreach (var r in EventRewards("corrupted-kill", ctx, rng))
            {
                r.Unique = true;
                r.Rarity = ItemRarity.Unique;
                rewards.Add(r);
            }
        }

        foreach (var table in LootCatalog.Tables)
        {
            // A table applies when it lists this creature or this chest by name. Sources without
            // either are skipped.
            var onCreature = ctx.Creature != null && Array.IndexOf(table.Creatures, ctx.Creature) >= 0;
            var inChest = ctx.Chest != null && Array.IndexOf(table.Chests, ctx.Chest) >= 0;
            if (!onCreature && !inChest)
            {
                continue;
            }

            var pool2 = table.Entries.FindAll(e => e.Weight > 0 && ctx.Level >= e.MinLevel
                                                   && ctx.Level <= e.MaxLevel
                                                   && Prefab(e.Id) != null
                                                   && TableAllows(ctx, e.Id));
            if (pool2.Count == 0)
            {
                continue;
            }

            // Attempts use the same random rounding as gear tries. Only tables flagged for it
            // scale their attempts by Quantity.
            var tries = table.Attempts * (table.QuantityAttempts ? Mathf.Max(0f, ctx.Quantity) : 1f);
            var n = Mathf.FloorToInt(tries) + (rng.NextDouble() < tries - Mathf.Floor(tries) ? 1 : 0);
            var boost = FirstUniqueBoost(table, ctx.Gate);
            var chanceMultiplier = boost *
                                   (table.RarityChance ? 1f + LootRoller.Curve(ctx.Rarity) : 1f);
            // The boost and the rarity curve multiply the table chance, and the result is clamped
            // to 0..1, so a chance above 1 hits on every attempt.
            var hit = Mathf.Clamp01(table.Chance * chanceMultiplier);
            for (var i = 0; i < n && i < 16; i++)
            {
                if (rng.NextDouble() >= hit)
                {
                    continue;
                }

                var r = Entry(pool2, rng, false);
                if (r == null)
                {
                    continue;
                }

                rewards.Add(r);
                // The boost lasts for one payout only. The first hit records the table's key on
                // the gate player and lowers the hit chance to its unboosted value for the
                // remaining attempts.
                if (boost > 1f)
                {
                    ctx.Gate?.AddUniqueKey(FirstKey + table.Id);
                    hit = Mathf.Clamp01(table.Chance * chanceMultiplier / boost);
                    boost = 1f;
                }
            }
        }

        // glyphs and enchantments ride the currency switch
        if (LootSystem.Allows(LootSystem.Group.Currency, ctx.Source))
        {
            // A glyph is added only when the rolled name resolves to a prefab in the object
            // database.
            var glyphName = PassiveTree.RunicCraft.GlyphLoot.Roll(ctx, rng);
            var glyph = glyphName != null ? ObjectDB.instance?.GetItemPrefab(glyphName) : null;
            if (glyph != null)
            {
                rewards.Add(new Reward { Prefab = glyph, Stack = 1 });
            }

            var enchant = PassiveTree.RunicCraft.EnchantLoot.Roll(ctx, rng);
            if (enchant != null)
            {
                rewards.Add(enchant);
            }
        }

        // the source's per-family extras: a boosted budget and a flat chance
        if (!ctx.NoExtra && allowCur)
        {
            // Each extra has two independent paths. One is a Poisson count from the currency
            // budget scaled by Boost and the family's weight share. The other is a flat chance
            // plus the local player's bonus.
            foreach (var x in src.Extra)
            {
                if (x.Boost > 0f && curBudget > 0f)
                {
                    var n = Poisson(rng, curBudget * x.Boost * FamilyShare(ctx, x.Family));
                    for (var i = 0; i < n && i < 16; i++)
                    {
                        var r = FamilyReward(ctx, x.Family, rng);
                        if (r != null)
                        {
                            rewards.Add(r);
                        }
                    }
                }

                // A total chance of 1 or more always hits, and 0 or less never rolls.
                var chance = x.Chance + ExtraBonus(ctx, x.Family);
                if (chance <= 0f || rng.NextDouble() >= chance)
                {
                    continue;
                }

                ExtraHits++;
                var r2 = FamilyReward(ctx, x.Family, rng);
                if (r2 != null)
                {
                    rewards.Add(r2);
                }
            }
        }

        // bosses keep the existing guaranteed-rarity rule, raised at the top end
        var raise = !ctx.Boss ? ItemRarity.Common
            : ctx.Level >= LootCatalog.RareGuaranteeMinLevel ? src.MinRarityLate : src.MinRarityEarly;
        // raise stays Common for non-bosses, so the block is skipped for them. It also does
        // nothing when a Unique or a gear reward already at or above raise exists.
        if (raise > ItemRarity.Common && haveGear && farm > 0f
            && !rewards.Exists(r => r.Unique || (r.Gear && r.Rarity >= raise)))
        {
            // The first gear reward is lifted to raise. If there is none, a fresh gear roll is
            // forced, and it keeps its own rarity when that is already higher.
            var g = rewards.Find(r => r.Gear);
            if (g != null)
            {
                g.Rarity = raise;
            }
            else
            {
                // pool is non-null here because haveGear requires a non-empty pool.
                var forced = GearReward(ctx, pool!, rng);
                if (forced != null)
                {
                    forced.Rarity = (ItemRarity)Math.Max((int)forced.Rarity, (int)raise);
                    rewards.Add(forced);
                }
            }
        }

        return rewards;
    }

    /// Rewards of an event: a "treasure-<kind>" event pays its treasure
    /// table, any other pays every table that lists the event.
    public static List<Reward> EventRewards(string ev, Context ctx, System.Random rng)
    {
        // A treasure event without a matching treasure table falls through to the ordinary event
        // tables.
        if (ev != null && ev.StartsWith("treasure-"))
        {
            LootCatalog.Ensure();
            var treasure = ev.Substring("treasure-".Length);
            if (TreasureTable(treasure) != null)
            {
                return TreasureRewards(treasure, ctx, rng);
            }
        }

        var rewards = new List<Reward>();
        foreach (var table in LootCatalog.Tables)
        {
            if (Array.IndexOf(table.Events, ev) < 0)
            {
                continue;
            }

            // Unlike Roll, event tables skip the TableAllows filter and the first-unique boost.
            var entries = table.Entries.FindAll(e => e.Weight > 0 && ctx.Level >= e.MinLevel
                                                     && ctx.Level <= e.MaxLevel
                                                     && Prefab(e.Id) != null);
            if (entries.Count == 0)
            {
                continue;
            }

            var tries = table.Attempts * (table.QuantityAttempts ? Mathf.Max(0f, ctx.Quantity) : 1f);
            var n = Mathf.FloorToInt(tries) + (rng.NextDouble() < tries - Mathf.Floor(tries) ? 1 : 0);
            var hit = Mathf.Clamp01(table.Chance * (table.RarityChance ? 1f + LootRoller.Curve(ctx.Rarity) : 1f));
            for (var i = 0; i < n && i < 16; i++)
            {
                if (rng.NextDouble() >= hit)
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

        return rewards;
    }

    /// The family's part of all currency weight that may drop here.
    static float FamilyShare(Context ctx, string family)
    {
        LootCatalog.Ensure();
        var gate = LootSystem.GateOf(LootSystem.Group.Currency);
        var mine = 0f;
        var all = 0f;
        foreach (var c in LootCatalog.Currency)
        {
            // Entries with no weight, corrupted entries outside corrupted contexts, and entries
            // not available here or closed by the currency gate are left out of both sums.
            if (c.Weight <= 0f || (c.Corrupted && !ctx.Corrupted)
                || !CurrencyHere(ctx, c) || !CurrencyOpen(ctx, gate, c))
            {
                continue;
            }

            all += c.Weight;
            if (c.Family == family)
            {
                mine += c.Weight;
            }
        }

        // Example: a family with weight 10 out of 40 eligible weight gives 0.25. When nothing is
        // eligible the share is 0, so the boosted path rolls nothing.
        return all > 0f ? mine / all : 0f;
    }

    /// One currency of the family; entries without a weight count once.
    internal static Reward FamilyReward(Context ctx, string family, System.Random rng)
    {
        LootCatalog.Ensure();
        var gate = LootSystem.GateOf(LootSystem.Group.Currency);
        // Weightless entries stay in this pool and count as weight 1 below, although FamilyShare
        // leaves them out.
        var pool = LootCatalog.Currency.FindAll(c => c.Family == family
                                                     && (!c.Corrupted || ctx.Corrupted)
                                                     && CurrencyHere(ctx, c)
                                                     && CurrencyOpen(ctx, gate, c));
        if (pool.Count == 0)
        {
            return null;
        }

        var total = 0f;
        foreach (var c in pool)
        {
            total += c.Weight > 0f ? c.Weight : 1f;
        }

        var roll = rng.NextDouble() * total;
        // The last entry is the fallback for a draw that float rounding carries past the total.
        // Example: weights 0 and 3 give a total of 4, and the first entry wins 25% of draws.
        var chosen = pool[pool.Count - 1];
        foreach (var c in pool)
        {
            roll -= c.Weight > 0f ? c.Weight : 1f;
            if (roll < 0)
            {
                chosen = c;
                break;
            }
        }

        return CurrencyOf(ctx, chosen, rng);
    }

    /// The local player's bonus chance at a family's extra drop.
    public static float ExtraBonus(Context ctx, string family)
    {
        var p = ctx?.Gate;
        // Only the local player's own stats give a bonus. A missing gate or another player yields
        // 0.
        var st = p != null && p == Player.m_localPlayer ? Progress.Current?.Stats : null;
        if (st == null)
        {
            return 0f;
        }

        return ExtraBonus(st, family, ctx.Source is "chest" or "dungeon-chest");
    }

    public static float ExtraBonus(StatSet st, string family, bool chest)
    {
        if (st == null)
        {
            return 0f;
        }

        // Chest sources read the chest subject and all others the kill subject. The "maps" family
        // adds the treasure-map subject.
        var from = chest ? Subject.Chests : Subject.Kills;
        var subjects = default(Subjects);
        subjects.Add(from);
        var sub = FamilySubject(family);
        if (sub != Subject.None)
        {
            subjects.Add(sub);
        }

        // A negative stat total is clamped to 0, so a bonus can never lower the base chance.
        return Mathf.Max(0f, st.Total(Stat.ExtraChance, subjects.Require(from, Subject.None)));
    }

    static Subject FamilySubject(string family)
    {
        return family == "maps" ? Subject.TreasureMaps : Subject.None;
    }
}
