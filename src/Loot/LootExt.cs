/*
 * Holds what content packs add to the loot system and rolls it. Pack currency and unique rows sit
 * in private lists and are copied into LootCatalog, which is rebuilt on every change once the
 * catalog has loaded. Bound rolls every table whose creature or chest set matches the context,
 * then the tables a rule names. RollTable filters a table's entries by weight, level and
 * resolvability, turns attempts and chance into a number of tries, and makes a weighted pick per
 * try. Each pick becomes rewards through OfItem for an item row or OfType for a type row, and
 * OfType either rolls a pack-bound table once or resolves a built-in type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// Provider half of the loot system: the content packs' currency, unique
    /// rows, drop tables, rules and type bindings.
    internal static class LootExt
    {
        /// Drop tables by id, rolled on a creature/chest match or when a rule
        /// names them.
        internal static readonly Dictionary<string, Table> Tables = new Dictionary<string, Table>();

        /// <summary>
        /// Keyed by prefab name and read through RuleOf, so a prefab has at most one rule.
        /// </summary>
        internal static readonly Dictionary<string, Rule> Rules = new Dictionary<string, Rule>();

        /// Prefabs with no inherited drops.
        internal static readonly HashSet<string> NoDrop = new HashSet<string>();

        /// <summary>
        /// Pack currency rows, kept apart from the catalog so Reinject can put them back after each
        /// change.
        /// </summary>
        private static readonly List<LootCatalog.CurrencyDef> currency = new List<LootCatalog.CurrencyDef>();

        /// <summary>
        /// Pack unique rows, kept apart from the catalog for the same reason as the currency rows.
        /// </summary>
        private static readonly List<LootCatalog.EntryDef> uniques = new List<LootCatalog.EntryDef>();

        /// Their own ids, so a reload can tell own rows from the catalog's.
        private static readonly HashSet<string> ownRows = new HashSet<string>();

        internal static bool IsOwnRow(string id)
        {
            return ownRows.Contains(id);
        }

        internal static void AddCurrency(LootCatalog.CurrencyDef c)
        {
            // Drops any earlier row with the same id, so adding an id again updates that row
            // instead of duplicating it.
            currency.RemoveAll(x => x.Id == c.Id);
            currency.Add(c);
            ownRows.Add(c.Id);
            Reinject();
        }

        internal static void AddUnique(LootCatalog.EntryDef e)
        {
            uniques.RemoveAll(x => x.Id == e.Id);
            uniques.Add(e);
            ownRows.Add(e.Id);
            Reinject();
        }

        internal static bool Remove(string id)
        {
            // The non-short-circuit + searches both lists, so an id in both is removed from both.
            // The id stays in ownRows, so Reinject still strips its old copy from the catalog.
            var gone = currency.RemoveAll(x => x.Id == id) + uniques.RemoveAll(x => x.Id == id) > 0;
            if (gone) Reinject();
            return gone;
        }

        /// Out of the catalog and back in, so the catalog holds the current
        /// rows once it has loaded.
        private static void Reinject()
        {
            // Before the first catalog load the rows only wait in the private lists.
            if (LootCatalog.Loads == 0) return;
            // Strips every id ever added here, removed ones included, and Inject then adds back
            // the current rows. Without this step, Inject's Exists check would keep the stale copy
            // of an updated row.
            LootCatalog.Currency.RemoveAll(c => ownRows.Contains(c.Id));
            LootCatalog.Uniques.RemoveAll(u => ownRows.Contains(u.Id));
            Inject();
        }

        internal static void Inject()
        {
            // Only ids missing from the catalog are added. On a bare Inject a catalog row with the
            // same id wins, but after Reinject the pack row replaces it.
            foreach (var c in currency)
                if (!LootCatalog.Currency.Exists(x => x.Id == c.Id)) LootCatalog.Currency.Add(c);
            foreach (var u in uniques)
                if (!LootCatalog.Uniques.Exists(x => x.Id == u.Id)) LootCatalog.Uniques.Add(u);
        }

        /// The rule set for a prefab, or null.
        internal static Rule RuleOf(string prefab)
        {
            // The null check keeps a null prefab away from TryGetValue, which throws on a null
            // key.
            return prefab != null && Rules.TryGetValue(prefab, out var r) ? r : null;
        }

        /// The bound channel: every table matching the creature or chest, then
        /// the rule's own tables (or, failing those, an event drop table).
        internal static void Bound(LootDrops.Context ctx, System.Random rng, List<LootDrops.Reward> into, Rule rule)
        {
            // Each table is rolled at most once in this loop even if it matches both the creature
            // and the chest. A table that matches and is also named by the rule rolls twice.
            foreach (var t in Tables.Values)
                if (ctx.Creature != null && t.Creatures.Contains(ctx.Creature) || ctx.Chest != null && t.Chests.Contains(ctx.Chest))
                    RollTable(t, ctx, rng, into);
            if (rule == null) return;
            // A name that is not a table id is passed unchanged to LootDrops.EventRewards.
            foreach (var name in rule.Tables)
                if (Tables.TryGetValue(name, out var t)) RollTable(t, ctx, rng, into);
                else into.AddRange(LootDrops.EventRewards(name, ctx, rng));
        }

        /// One table roll: weighted entry list, attempt count, chance, the
        /// QuantityAttempts and RarityChance flags, min level, max level.
        internal static void RollTable(Table t, LootDrops.Context ctx, System.Random rng, List<LootDrops.Reward> into)
        {
            // Type rows pass even when the type is unknown, in which case OfType later yields
            // nothing. Item rows need a resolvable prefab, and the level bounds are inclusive.
            var eligible = t.Entries.FindAll(e => e.Weight > 0f && ctx.Level >= e.MinLevel &&
                ctx.Level <= e.MaxLevel && (e.Type != null || LootDrops.ItemPrefab(e.Item) != null));
            if (eligible.Count == 0) return;
            // Quantity scales attempts only when the flag is set and is clamped at zero. For
            // example, Attempts 1.5 with Quantity 2 gives 3, and a negative Quantity gives no
            // tries.
            var attempts = t.Attempts * (t.QuantityAttempts ? Mathf.Max(0f, ctx.Quantity) : 1f);
            // The fractional part is the odds of one extra try, so 2.3 gives 2 tries and a 30%
            // chance of a third.
            var tries = Mathf.FloorToInt(attempts) + (rng.NextDouble() < attempts - Mathf.Floor(attempts) ? 1 : 0);
            // For example, Chance 0.4 with a Curve result of 0.5 gives 0.6. The result is clamped
            // to 0–1, so a chance of 1 always passes.
            var chance = Mathf.Clamp01(t.Chance * (t.RarityChance ? 1f + LootRoller.Curve(ctx.Rarity) : 1f));
            var total = 0f;
            foreach (var e in eligible) total += e.Weight;
            // Tries are capped at 64 however large attempts grows.
            for (var i = 0; i < tries && i < 64; i++)
            {
                if (rng.NextDouble() >= chance) continue;
                // Weighted pick. With weights 100 and 50 the total is 150, and a draw of 120
                // leaves 20 after the first row and -30 after the second, so the second row is
                // chosen.
                var pick = rng.NextDouble() * total;
                // The last row is the fallback for when float rounding leaves pick just above zero
                // after every row.
                var chosen = eligible[eligible.Count - 1];
                foreach (var e in eligible)
                {
                    pick -= e.Weight;
                    if (pick < 0) { chosen = e; break; }
                }
                // Next excludes its upper bound, hence the +1. The Max call means a StackMax below
                // StackMin always yields StackMin.
                var stack = rng.Next(chosen.StackMin, Math.Max(chosen.StackMin, chosen.StackMax) + 1);
                if (chosen.Type != null)
                {
                    // For a type row, the stack is the number of separate OfType rolls, capped at
                    // 64. Rolls that return null are dropped.
                    for (var n = 0; n < stack && n < 64; n++)
                    {
                        var r = OfType(chosen.Type, ctx, rng);
                        if (r != null) into.Add(r);
                    }
                }
                else
                {
                    // An item row gives a single reward, and only the plain stacking case at the
                    // end of OfItem keeps the stack count.
                    var r = OfItem(chosen.Item, stack, ctx, rng);
                    if (r != null) into.Add(r);
                }
            }
        }

        /// A rolled item: gear rolled on the spot, jewels as jewels, a unique
        /// stays unique, everything else stacks.
        internal static LootDrops.Reward OfItem(string item, int stack, LootDrops.Context ctx, System.Random rng)
        {
            var prefab = LootDrops.ItemPrefab(item);
            var data = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            // Returns null when the prefab is missing or has no ItemDrop.
            if (data == null) return null;
            // Checked before the unique test, so this item is always a magic jewel.
            if (Jewels.IsMirrorVow(item)) return new LootDrops.Reward
            { Prefab = prefab, Jewel = true, Rarity = ItemRarity.Magic };
            // An item counts as unique either through a unique affix set or through a jewel
            // definition whose rarity is Unique.
            if (LootAffixes.HasUnique(item) || Jewels.Find(item)?.Rarity == ItemRarity.Unique)
                return new LootDrops.Reward { Prefab = prefab, Unique = true, Rarity = ItemRarity.Unique };
            if (Jewels.Is(data))
                return new LootDrops.Reward { Prefab = prefab, Jewel = true, Rarity = LootRoller.RollRarity(rng,
                    ctx.Level, ctx.Rarity, Mathf.Max(0f, Tunables.Of("loot.white-jewel-weight"))) };
            // Gear that can hold rarity is rolled magic or better, while rune currency falls
            // through to a plain stack.
            if (Rarity.CanHave(data) && !Runes.IsCurrency(data))
                return new LootDrops.Reward { Prefab = prefab, Gear = true,
                    Rarity = LootRoller.RollMagicPlus(rng, ctx.Level, ctx.Rarity) };
            // The stack is never below 1.
            return new LootDrops.Reward { Prefab = prefab, Stack = Mathf.Max(1, stack) };
        }

        /// The type bindings: type -> the table id a pack bound to it, and the
        /// name the drops list prints for it.
        internal static readonly Dictionary<string, string> Types = new Dictionary<string, string>();

        /// <summary>
        /// Display names for bound types, which nothing in this class reads.
        /// </summary>
        internal static readonly Dictionary<string, string> TypeNames = new Dictionary<string, string>();

        /// The built-in types OfType resolves.
        internal static readonly string[] OwnTypes = { "gear", "weapons", "armour",
            "jewellery", "jewels", "gems", "currency", "runes", "alloys", "unique",
            "maps", "rooms", "coins", "glyphs", "essences", "sigils" };

        /// Whether a type is built in or bound to a table.
        internal static bool KnownType(string type)
        {
            // A bound type counts as known even when its table id is missing, in which case OfType
            // returns null.
            return type != null && (Array.IndexOf(OwnTypes, type) >= 0 || Types.ContainsKey(type));
        }

        /// One reward of a type: a bound table rolled once, else a built-in
        /// type.
        internal static LootDrops.Reward OfType(string type, LootDrops.Context ctx, System.Random rng)
        {
            LootCatalog.Ensure();
            // Bindings are checked before the switch, so a pack binding a built-in name such as
            // "gear" overrides it.
            if (Types.TryGetValue(type, out var bound))
            {
                if (!Tables.TryGetValue(bound, out var t)) return null;
                var one = new List<LootDrops.Reward>();
                // The copy forces a single try that always passes the chance roll, while the level
                // filter still applies, so this can return nothing. Only the first reward is kept,
                // even when a type row yields several.
                RollTable(new Table { Id = t.Id, Entries = t.Entries, Attempts = 1f,
                    Chance = 1f, QuantityAttempts = false, RarityChance = false }, ctx, rng, one);
                return one.Count > 0 ? one[0] : null;
            }
            switch (type)
            {
                case "gear": return LootDrops.GearFor(ctx, null, rng);
                case "weapons":
                case "armour":
                case "jewellery":
                    // Keeps only the generated gear that Kept accepts for this type name.
                    return LootDrops.GearFor(ctx, go =>
                        LootDrops.Kept(type, new LootDrops.Reward { Prefab = go, Gear = true }), rng);
                case "jewels": return LootDrops.JewelFor(ctx, rng);
                case "gems": return LootDrops.FamilyReward(ctx, "skill-gems", rng);
                case "maps": return LootDrops.FamilyReward(ctx, "maps", rng);
                case "rooms": return LootDrops.FamilyReward(ctx, "halls-rooms", rng);
                case "unique":
                    return LootDrops.UniqueOf(LootDrops.UniquePool(ctx), rng);
                case "glyphs":
                    // Glyphs, sigils and essences are refused when the source does not allow the
                    // currency group.
                    if (!LootSystem.Allows(LootSystem.Group.Currency, ctx.Source)) return null;
                    var glyph = RunicCraft.GlyphLoot.Pick(ctx, rng);
                    var glyphPrefab = glyph != null ? LootDrops.ItemPrefab(glyph) : null;
                    return glyphPrefab != null ? new LootDrops.Reward { Prefab = glyphPrefab, Stack = 1 } : null;
                case "sigils":
                case "essences":
                    if (!LootSystem.Allows(LootSystem.Group.Currency, ctx.Source)) return null;
                    var sigil = type == "essences" ? EssenceRewards.Essence(ctx.Level, rng) : EssenceRewards.Sigil(ctx.Level, rng);
                    var sigilPrefab = sigil != null ? LootDrops.ItemPrefab(sigil) : null;
                    return sigilPrefab != null ? new LootDrops.Reward { Prefab = sigilPrefab, Stack = 1 } : null;
                case "alloys":
                case "runes":
                case "currency":
                    // Picks only currency whose prefab exists and which Kept accepts for this
                    // type.
                    var pick = LootDrops.CurrencyWhere(ctx, c =>
                    {
                        var p = LootDrops.ItemPrefab(c.Id);
                        return p != null && LootDrops.Kept(type, new LootDrops.Reward { Prefab = p });
                    }, rng);
                    if (pick != null) return pick;
                    // Only "alloys" has a fallback, which is an entry whose id starts with
                    // PT_Alloy.
                    return type == "alloys"
                        ? LootDrops.KindEntry("alloys", ctx, id => id.StartsWith("PT_Alloy", StringComparison.Ordinal), rng)
                        : null;
                case "coins":
                    var coin = LootDrops.ItemPrefab("Coins");
                    // The coin stack starts at 1, and CoinPile sets the real size.
                    return coin != null ? new LootDrops.Reward { Prefab = coin, Stack = 1 } : null;
                default: return null;
            }
        }

        /// A mob's coin pile, growing with its level.
        internal static LootDrops.Reward CoinPile(LootDrops.Context ctx, System.Random rng)
        {
            var reward = OfType("coins", ctx, rng);
            // Next(10, 31) gives 10–30, and the integer division steps the multiplier every 50
            // levels. For example, level 120 gives 1 + 2 = 3, for 30–90 coins, and a negative
            // level counts as 0.
            if (reward != null) reward.Stack = rng.Next(10, 31) * (1 + Mathf.Max(0, ctx.Level) / 50);
            return reward;
        }

        /// A table row: an item or a type, its weight, level range and stack
        /// range.
        internal sealed class Entry
        {
            /// <summary>
            /// A row uses Type when it is set, otherwise Item. The default weight is 100, and a
            /// weight of 0 excludes the row.
            /// </summary>
            public string Item; public string Type; public float Weight = 100f;
            /// <summary>
            /// Both bounds are inclusive, and by default the range has no upper limit.
            /// </summary>
            public int MinLevel; public int MaxLevel = int.MaxValue;
            /// <summary>
            /// An inclusive stack range, which for a type row is the number of OfType rolls.
            /// </summary>
            public int StackMin = 1; public int StackMax = 1;
        }

        /// A pack's drop table: its entries, attempts and chance, and the
        /// creatures and chests that roll it.
        internal sealed class Table
        {
            public string Id;
            public List<Entry> Entries = new List<Entry>();
            /// <summary>
            /// Attempts may be fractional, and RollTable turns the fraction into the odds of one
            /// extra try.
            /// </summary>
            public float Attempts = 1f;
            public float Chance = 1f;
            /// <summary>
            /// When on, attempts scale with context quantity and chance with the rarity curve, but
            /// OfType switches both off for a bound roll.
            /// </summary>
            public bool QuantityAttempts = true;
            public bool RarityChance = true;
            /// <summary>
            /// Bound compares these sets against the context's creature and chest names.
            /// </summary>
            public HashSet<string> Creatures = new HashSet<string>();
            public HashSet<string> Chests = new HashSet<string>();
        }

        /// Everything a pack asked for on one creature or chest: table ids,
        /// source, quantity, rarity, level, gear refused, extra drops.
        internal sealed class Rule
        {
            /// <summary>
            /// Table ids, where a name with no table is treated as an event drop table, and only
            /// this field of Rule is read in this class.
            /// </summary>
            public List<string> Tables = new List<string>();
            public string Source;
            public float Quantity; public float Rarity; public int Level;
            public bool NoGear; public bool Standard = true;
            public Action<LootDrops.Context, List<ItemDrop.ItemData>> Extra;
        }
    }
}
