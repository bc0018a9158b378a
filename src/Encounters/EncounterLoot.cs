/*
 * Rolls chest rewards for the encounters and turns them into items through LootDrops. Context
 * builds a chest's loot context from the position, its biome, the area level and the local
 * progress stats. Roll turns the roll count into a number of draws and picks a reward per draw by
 * chest kind, falling back from uniques to biome gear to rings. Available tells callers ahead of
 * time whether a kind can drop anything at a level. Coins is a separate coin stack scaled by
 * level, a multiplier and Gold Found.
 */
using System;
using System.Collections.Generic;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters
{
    /// <summary>
    /// Chest loot for the encounters, dealt through <see cref="PassiveTree.Loot.LootDrops.Materialize"/> to the player
    /// that earned it.
    ///
    /// A chest rolls its roll count times Chest Quantity (the integer part always, the fraction as a coin). Gear chests
    /// try a unique first (its chance raised by Chest Rarity), then the biome's gear, and accessory chests a ring after
    /// that; currency, skill gem and material chests roll their own kind; a mixed chest rolls gear or currency.
    /// </summary>
    public static class EncounterLoot
    {
        /// <summary>
        /// Each entry is a prefab name, the lowest area level that allows it, and the smallest and
        /// largest stack, as Material reads them.
        /// </summary>
        private static readonly Tuple<string, int, int, int>[] Materials =
        {
            Tuple.Create("Copper", 19, 6, 12), Tuple.Create("Tin", 19, 6, 12), Tuple.Create("Bronze", 19, 4, 8),
            Tuple.Create("Iron", 43, 4, 9), Tuple.Create("Silver", 77, 4, 8), Tuple.Create("BlackMetal", 97, 4, 8),
            Tuple.Create("Carapace", 130, 4, 9), Tuple.Create("FlametalNew", 181, 3, 6)
        };

        /// <summary>Rolls a treasure map for an area's level and place (null until it is set).</summary>
        public static Func<int, Vector3, System.Random, ItemDrop.ItemData> MapMaker;

        // The item type read from the prefab's ItemDrop.
        private static ItemDrop.ItemData.ItemType T(GameObject g) => g.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType;
        /// <summary>
        /// Shields count as weapons here.
        /// </summary>
        public static bool IsWeapon(GameObject g) { var t = T(g); return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.Bow
                    || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft; }
        public static bool IsArmour(GameObject g) { var t = T(g);
            return t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Shoulder || t == ItemDrop.ItemData.ItemType.Legs
                    || t == ItemDrop.ItemData.ItemType.Helmet; }
        /// <summary>
        /// Rings count as accessories whatever their item type.
        /// </summary>
        public static bool IsAccessory(GameObject g) { var t = T(g);
            return t == ItemDrop.ItemData.ItemType.Trinket || t == ItemDrop.ItemData.ItemType.Utility
                    || Rings.Is(g.GetComponent<ItemDrop>().m_itemData); }

        /// <summary>The item filter of a chest kind: weapons, armour or accessories, else none.</summary>
        public static Func<GameObject, bool> Filter(Kind k)
        {
            // Mixed, Any, Currency, Materials and SkillGems get no filter, and a null filter lets
            // any gear through where it is used.
            switch (k)
            {
                case Kind.Weapons: return IsWeapon;
                case Kind.Armour: return IsArmour;
                case Kind.Accessories: return IsAccessory;
                default: return null;
            }
        }

        /// <summary>
        /// The chest's loot context: the Gate that earned it, the place and the level of the area it sits in,
        /// its biome for the per-item allow list, and the upgrade Stats its rolls read (Chest Quantity into
        /// the roll count, Chest Rarity into the chance of an upgrade, a unique and the rarest roll).
        /// </summary>
        public static LootDrops.Context Context(Player p, string eventId, Vector3 pos, int level,
            float quantity = 0f, float rarity = 0f, string source = "dungeon-chest")
        {
            // With no current progress, both chest stats read as zero.
            StatSet stats = Progress.Current?.Stats;
            return LootDrops.Chested(new LootDrops.Context
            {
                Source = source, EventId = eventId, Pos = pos,
                Level = Mathf.Max(1, level), Gate = p,
                Biome = Heightmap.FindBiome(pos.y > 3000f
                    ? new Vector3(pos.x, 0f, pos.z) : pos).ToString(),
                Quantity = 1f + Mathf.Max(0f, stats?.Get(Stat.ChestQuantityPct) ?? 0f) + quantity,
                Rarity = Mathf.Max(0f, stats?.Get(Stat.ChestRarityPct) ?? 0f) + rarity
            });
        }

        /// <summary>Rolls a chest's rewards of the given kind: the roll count times Chest Quantity, the fraction as a chance of one more.</summary>
        public static List<ItemDrop.ItemData> Roll(Kind kind, LootDrops.Context ctx, int rolls, System.Random rng)
        {
            var rewards = new List<LootDrops.Reward>();
            float expected = rolls * Mathf.Max(0f, ctx.Quantity);
            // The integer part is always taken and the fraction is a coin flip. For example, 3
            // rolls at 1.35 give 4.05, so 4 draws plus a 5% chance of a fifth. A non-positive
            // Quantity gives zero draws.
            int take = Mathf.FloorToInt(expected) + (rng.NextDouble() < expected - Mathf.Floor(expected) ? 1 : 0);
            Func<GameObject, bool> filter = Filter(kind);
            // The uniques this chest can show (none for materials, currency or skill gems), and their chance raised by Chest Rarity.
            var uniques = kind == Kind.Materials || kind == Kind.Currency || kind == Kind.SkillGems ? null : LootDrops.UniquesFor(ctx, filter);
            // Chest Rarity scales the base unique chance by one plus its curve, so a curve value
            // of 0.5 makes uniques 1.5 times as likely.
            float uniqueChance = LootCatalog.UniqueChance * (1f + LootRoller.Curve(ctx.Rarity));
            for (int i = 0; i < take; i++)
            {
                LootDrops.Reward r = null;
                switch (kind)
                {
                    case Kind.Weapons:
                    case Kind.Armour:
                    case Kind.Accessories:
                        // A unique first by its chance, then the biome's gear, then a ring for the accessory chests.
                        if (uniques != null && uniques.Count > 0 && rng.NextDouble() < uniqueChance) r = LootDrops.UniqueOf(uniques, rng);
                        if (r == null) r = LootDrops.GearFor(ctx, filter, rng);
                        if (r == null && kind == Kind.Accessories) r = Ring(ctx, rng);
                        break;
                    case Kind.Currency: r = LootDrops.CurrencyFor(ctx, rng); break;
                    case Kind.SkillGems: r = LootDrops.FamilyReward(ctx, "skill-gems", rng); break;
                    case Kind.Materials: r = Material(ctx, rng); break;
                    // Any also lands here: half the draws try unfiltered gear, and every draw that
                    // still has nothing becomes currency.
                    default: // Mixed
                        if (rng.NextDouble() < 0.5) r = LootDrops.GearFor(ctx, null, rng);
                        if (r == null) r = LootDrops.CurrencyFor(ctx, rng);
                        break;
                }
                // Draws that produce nothing are dropped, so a chest can yield fewer items than
                // its draw count.
                if (r != null) rewards.Add(r);
            }
            return LootDrops.Materialize(ctx, rewards, rng);
        }

        /// <summary>A material the area's level allows, the highest of them twice as likely as each of the others.</summary>
        private static LootDrops.Reward Material(LootDrops.Context ctx, System.Random rng)
        {
            var candidates = new List<Tuple<string, int, int, int>>();
            // Candidates keep the table's order, so the last one is the highest-level material the
            // area allows whose prefab exists.
            foreach (var m in Materials) if (m.Item2 <= ctx.Level && LootDrops.ItemPrefab(m.Item1) != null) candidates.Add(m);
            if (candidates.Count == 0) return null;
            float total = 0f; var weights = new float[candidates.Count];
            // The last candidate weighs 2 and the others 1. At level 50, Copper, Tin, Bronze and
            // Iron qualify, which gives a total of 5 and Iron 40%.
            for (int i = 0; i < candidates.Count; i++) { weights[i] = i == candidates.Count - 1 ? 2f : 1f; total += weights[i]; }
            // The pick starts at the last index so that a remainder left by float rounding still
            // picks a valid candidate.
            double d = rng.NextDouble() * total; int pick = candidates.Count - 1;
            for (int c = 0; c < candidates.Count; c++) { d -= weights[c]; if (d < 0) { pick = c; break; } }
            var chosen = candidates[pick];
            // Next's upper bound is exclusive, so the +1 makes the table's largest stack
            // reachable.
            return new LootDrops.Reward { Prefab = LootDrops.ItemPrefab(chosen.Item1), Stack = rng.Next(chosen.Item3, chosen.Item4 + 1) };
        }

        /// <summary>A ring of the biome's pool, its magic-or-better rarity rolled for the area's level and rarity.</summary>
        private static LootDrops.Reward Ring(LootDrops.Context ctx, System.Random rng)
        {
            // The list is built from the biome's pool, and an empty pool gives no ring, leaving
            // that draw empty.
            var options = new List<GameObject>(Rings.LootBases(ctx.Biome));
            if (options.Count == 0) return null;
            return new LootDrops.Reward { Prefab = options[rng.Next(options.Count)], Gear = true,
                Rarity = LootRoller.RollMagicPlus(rng, ctx.Level, ctx.Rarity) };
        }

        /// <summary>A coins reward for a level and a multiplier, raised by the local player's Gold Found.</summary>
        public static ItemDrop.ItemData Coins(int level, float mult, System.Random rng)
        {
            GameObject coin = LootDrops.ItemPrefab("Coins");
            if (coin == null) return null;
            // The prefab's item data is cloned so that setting the stack does not change the
            // prefab itself.
            ItemDrop.ItemData data = coin.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = coin;
            float goldMult = 1f + GoldFound.Bonus(Player.m_localPlayer);
            // The base of 15..30 is scaled by 1 + level/40, the multiplier (negative counts as 0)
            // and Gold Found, then clamped from 1 to the maximum stack. For example, a base of 20
            // at level 40, multiplier 1 and no bonus gives 40.
            data.m_stack = Mathf.Clamp(Mathf.RoundToInt(
                (15 + rng.Next(0, 16)) * (1f + level / 40f) * Mathf.Max(0f, mult) * goldMult), 1, data.m_shared.m_maxStackSize);
            return data;
        }

        /// <summary>The chest kinds.</summary>
        public enum Kind { Weapons, Armour, Materials, Currency, Mixed, Accessories, Any, SkillGems }

        /// <summary>
        /// Can a chest of this kind drop anything at this level? Gear kinds need gear nearby (accessories may fall back
        /// to rings), materials need one the level allows.
        /// </summary>
        public static bool Available(Kind kind, Player p, int level)
        {
            switch (kind)
            {
                case Kind.Weapons:
                case Kind.Armour: return LootDrops.GearKinds(p, level, Filter(kind)).Count > 0;
                case Kind.Accessories:
                    // The ring fallback checks the Meadows ring pool, not the chest's biome.
                    return LootDrops.GearKinds(p, level, IsAccessory).Count > 0
                        || new List<GameObject>(Rings.LootBases(Heightmap.Biome.Meadows.ToString())).Count > 0;
                case Kind.Materials:
                    // Any listed material at or below the level is enough. Below level 19 there is
                    // none, so a Materials chest there is unavailable.
                    foreach (var m in Materials) if (m.Item2 <= level) return true;
                    return false;
                default: return true;
            }
        }
    }
}
