/*
 * Adds console commands that place test encounters near the local player, plus the chest-loot
 * rules those encounters use. Each command class registers itself through a Harmony postfix on
 * Terminal.InitTerminal. pt_ship places a sealed burial ship, "maps" buries treasure chests around
 * the player, and "keys" hands out vault keys and places a halls entrance. EncounterLoot first
 * builds a LootDrops.Context from the player's chest stats. Roll then turns a roll count into
 * rewards of the chosen kind and hands them to LootDrops.Materialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters
{
    /// <summary>
    /// pt_ship [cargo] [hazard] [waves], all in any order: a sealed burial ship on the land in front of you.
    /// Cargo defaults to random, hazard to none, [waves] (1-8) to 3. Use the seal to wake it.
    /// </summary>
    public static class BurialShipCommand
    {
        /// <summary>
        /// Builds the lowercase, comma-separated list of an enum's member names for the
        /// unknown-word reply.
        /// </summary>
        private static string Names<T>() where T : struct { return string.Join(", ", Enum.GetNames(typeof(T)).Select(n => n.ToLowerInvariant()).ToArray()); }
        /// <summary>
        /// Checks the caller before parsing, then reads each word in any order: a number sets the
        /// wave count, and any other word must match a cargo or hazard name, ignoring case.
        /// </summary>
        internal static string Run(Player p, string[] args)
        {
            if (p == null || ZNet.instance == null) return "no character";
            if (!ZNet.instance.LocalPlayerIsAdminOrHost()) return "only the server's admin or host can place a burial ship";
            // A height above 3000 is treated as being inside a dungeon, the same test Context uses
            // below.
            if (p.transform.position.y > 3000f) return "you are in a dungeon: go outside and try again";
            // A random index is cast straight to Cargo, so the pick lands on a member when the
            // members run from 0 to count-1.
            var cargo = (BurialShip.Cargo)new System.Random(Environment.TickCount).Next(0, Enum.GetNames(typeof(BurialShip.Cargo)).Length);
            var hazard = BurialShip.Hazard.None; var waves = 3;
            foreach (var raw in args)
            {
                // Numbers are tried before the enums because Enum.TryParse also accepts numeric
                // text. Wave counts are clamped, so "12" gives 8 and "0" gives 1.
                if (int.TryParse(raw, out var w)) { waves = Mathf.Clamp(w, 1, 8); continue; }
                if (Enum.TryParse(raw, true, out BurialShip.Cargo c)) { cargo = c; continue; }
                if (Enum.TryParse(raw, true, out BurialShip.Hazard h)) { hazard = h; continue; }
                // The first word that matches nothing ends the command, and nothing is spawned.
                return "unknown «" + raw + "»; cargo: " + Names<BurialShip.Cargo>() + "; hazard: " + Names<BurialShip.Hazard>();
            }
            var fwd = p.transform.forward; fwd.y = 0f;
            // Only the flat facing counts. When looking almost straight up or down, the flattened
            // vector is near zero and world forward is used instead.
            fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
            var pos = KitTools.GroundAhead(p, 5f);
            if (pos == null) return "only water in front - look at land and try again";
            // LookRotation(-fwd) turns the ship to face back toward the player; only its yaw is
            // passed on.
            var ship = BurialShip.SpawnAt(pos.Value, Quaternion.LookRotation(-fwd).eulerAngles.y, cargo, hazard, waves, false);
            return ship == null ? "the burial ship prefab is not ready"
                : $"burial ship: {cargo.ToString().ToLowerInvariant()}, hazard {hazard.ToString().ToLowerInvariant()}, {waves} waves, {Mathf.RoundToInt(Vector3.Distance(p.transform.position, pos.Value))} m in front; use its seal to wake it";
        }
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class Register
        {
            private static void Postfix()
            {
                // The postfix can run on every InitTerminal call, so an existing pt_ship entry
                // stops it from registering twice.
                if (Terminal.commands != null && Terminal.commands.ContainsKey("pt_ship")) return;
                // Args[0] is the command word itself, so Skip(1) passes only the user's words to
                // Run.
                _ = new Terminal.ConsoleCommand("pt_ship", "[cargo] [hazard] [waves] - a sealed burial ship in front of you, the bag is not cleared",
                    a => a.Context?.AddString(Run(Player.m_localPlayer, a.Args.Skip(1).ToArray())), true);
            }
        }
    }

    /// <summary>
    /// pt_maps [n] - n treasure maps with their chests buried around you, a pickaxe, and you at the
    /// first cross (the whole point is reading the maps where they are meant to be read).
    /// </summary>
    public static class EncounterKits
    {
        /// <summary>
        /// Buries up to n chests in a ring around the player and puts a map for each into the
        /// inventory. It then gives a pickaxe if needed and teleports the player next to the first
        /// chest.
        /// </summary>
        public static string Maps(Player p, string[] args)
        {
            if (p == null || ZNet.instance == null || ObjectDB.instance == null) return "no character";
            if (!ZNet.instance.LocalPlayerIsAdminOrHost()) return "only the server's admin or host can bury treasure";
            // A missing or non-numeric count gives 3, and "20" clamps to 8.
            int n = args != null && args.Length > 0 && int.TryParse(args[0], out var want) ? Mathf.Clamp(want, 1, 8) : 3;
            var rng = new System.Random(Environment.TickCount);
            var water = ZoneSystem.instance.m_waterLevel;
            var at0 = p.transform.position;
            var made = new List<TreasureMaps.Record>();
            for (var k = 0; k < n; k++)
            {
                Vector3? spot = null;
                for (var t = 0; t < 30 && spot == null; t++)
                {
                    // Spreads the maps evenly around the player with a jitter. With n = 4, the
                    // bearings are 0, 90, 180 and 270 degrees, each shifted by -25 to 24 degrees
                    // because Next's upper bound is exclusive.
                    var dir = Quaternion.Euler(0f, k * 360f / n + rng.Next(-25, 25), 0f) * Vector3.forward;
                    // Each chest lands 25 to 45 m from the starting point.
                    var at = at0 + dir * (25f + (float)rng.NextDouble() * 20f);
                    // Rejects spots with no ground reading, spots less than half a metre above sea
                    // level, and built-over spots. After 30 failed tries that map is skipped, so
                    // fewer than n can be made.
                    if (!ZoneSystem.instance.GetGroundHeight(at, out var gy) || gy < water + 0.5f) continue;
                    if (TreasureMaps.BuiltOver(at, 4f)) continue;
                    at.y = gy; spot = at;
                }
                if (spot == null) continue;
                // The id is 12 hex characters: 8 from a full random value and 4 from its low 16
                // bits.
                var id = ((uint)rng.Next()).ToString("x8") + ((uint)(rng.Next() & 65535)).ToString("x4");
                var rec = TreasureMaps.ServerMakeAt(id, spot.Value, rng, null);
                if (rec == null) continue;
                var item = TreasureMaps.ItemFor(rec);
                if (item == null) continue;
                // When the inventory has no room, the map is dropped just in front of the player
                // instead.
                if (!p.GetInventory().AddItem(item)) ItemDrop.DropItem(item, 1, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                made.Add(rec);
            }
            if (made.Count == 0) return "no dry open ground around - stand on open land and try again";
            // Picks the first pickaxe in this list whose prefab exists, trying black metal first
            // and antler last.
            var pickName = new[] { "PickaxeBlackMetal", "PickaxeIron", "PickaxeBronze", "PickaxeAntler" }.FirstOrDefault(x => ObjectDB.instance.GetItemPrefab(x) != null);
            // One is given only when the player holds none of that same pickaxe, matched by its
            // shared name.
            if (pickName != null && p.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(pickName).GetComponent<ItemDrop>().m_itemData.m_shared.m_name) == 0)
                _ = KitTools.Item(p, pickName, 1);
            var first = made[0].Pos;
            // The player is placed 5 m from the first chest, on the side facing the starting
            // point, and turned toward the chest. If the start is right on the chest, they are
            // placed behind it instead.
            var away = at0 - first; away.y = 0f;
            away = away.sqrMagnitude < 0.01f ? Vector3.back : away.normalized;
            var stand = first + away * 5f;
            // When the ground height is known, the player is set 0.2 m above it.
            if (ZoneSystem.instance.GetGroundHeight(stand, out var sy)) stand.y = sy + 0.2f;
            KitTools.Teleport(p, stand, Quaternion.LookRotation(-away));
            return $"{made.Count} treasure map(s), chests {string.Join(", ", made.Select(s => Mathf.RoundToInt(Vector3.Distance(at0, s.Pos)) + " m"))} from where you stood; " +
                   $"{pickName ?? "no pickaxe"}; you stand 5 m from the first cross - read the map, dig at the cross";
        }

        /// <summary>pt_keys [biome] - every vault key (3 of each) and a halls entrance in front of you with its rooms.</summary>
        public static string Keys(Player p, string[] args)
        {
            // Gives 3 of each vault key, then reports the halls entrance result. n counts the
            // kinds of keys handed out.
            if (p == null || ObjectDB.instance == null) return "no character";
            var n = 0;
            foreach (var key in Halls.HallsKeys.Ids) { _ = KitTools.Item(p, key, 3); n++; }
            // With no argument, the entrance is placed as a forest one.
            var biome = args != null && args.Length > 0 ? args[0] : "forest";
            return $"{n} kinds of vault keys (3 each); " + Halls.HallsEntranceKit.Run(p, new[] { biome });
        }
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class Register
        {
            private static void Postfix()
            {
                // Both kits are registered through DevKits rather than directly with Terminal.
                DevKits.Register("maps", "[count] - treasure maps with their chests buried around you, a pickaxe, you at the first cross", Maps);
                DevKits.Register("keys", "[biome] - the three vault keys and a halls entrance in front of you with its rooms", Keys);
            }
        }
    }

    /// <summary>Chest loot for the encounters.</summary>
    public static class EncounterLoot
    {
        public enum Kind { Weapons, Armour, Materials, Currency, Mixed, Accessories, Any, SkillGems }

        /// <summary>Hook for a treasure-map reward (level, position, random -> map item). Null = no maps.</summary>
        public static Func<int, Vector3, System.Random, ItemDrop.ItemData> MapMaker;

        /// <summary>
        /// Each entry holds a prefab name, the minimum level, and the minimum and maximum stack
        /// size. The order matters, because the last eligible entry is weighted double.
        /// </summary>
        private static readonly (string, int, int, int)[] Materials =
        {
            ("Copper", 19, 6, 12), ("Tin", 19, 6, 12), ("Bronze", 19, 4, 8), ("Iron", 43, 4, 9),
            ("Silver", 77, 4, 8), ("BlackMetal", 97, 4, 8), ("Carapace", 130, 4, 9), ("FlametalNew", 181, 3, 6),
        };
        private static ItemDrop.ItemData.ItemType T(GameObject g) => g.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType;
        public static bool IsWeapon(GameObject g) { var t = T(g); return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Shield; }
        public static bool IsArmour(GameObject g) { var t = T(g); return t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder; }
        public static bool IsAccessory(GameObject g) { var t = T(g); return t == ItemDrop.ItemData.ItemType.Utility || t == ItemDrop.ItemData.ItemType.Trinket || Rings.Is(g.GetComponent<ItemDrop>().m_itemData); }
        /// <summary>
        /// Only weapons, armour and accessories restrict the gear pool; every other kind gets null,
        /// meaning no filter.
        /// </summary>
        public static Func<GameObject, bool> Filter(Kind k)
        {
            if (k == Kind.Weapons) return IsWeapon;
            if (k == Kind.Armour) return IsArmour;
            if (k == Kind.Accessories) return IsAccessory;
            return null;
        }
        /// <summary>
        /// Chest stats add to the caller's bonus, and quantity starts at 1, so a 0.3 stat with 0.2
        /// extra gives 1.5. Negative stat values count as 0.
        /// </summary>
        public static LootDrops.Context Context(Player p, string eventId, Vector3 pos, int level, float quantity = 0f, float rarity = 0f,
            string source = "dungeon-chest")
        {
            var s = Progress.Current?.Stats;
            return new LootDrops.Context
            {
                Source = source, EventId = eventId, Pos = pos, Level = Mathf.Max(1, level), Gate = p,
                Biome = Heightmap.FindBiome(pos.y > 3000f ? new Vector3(pos.x, 0f, pos.z) : pos).ToString(),
                Quantity = 1f + Mathf.Max(0f, s?.Get(Stat.ChestQuantityPct) ?? 0f) + quantity,
                Rarity = Mathf.Max(0f, s?.Get(Stat.ChestRarityPct) ?? 0f) + rarity,
            };
        }

        /// <summary>rolls is the roll count, scaled by the context's quantity.</summary>
        public static List<ItemDrop.ItemData> Roll(Kind kind, LootDrops.Context ctx, int rolls, System.Random rng)
        {
            var picked = new List<LootDrops.Reward>();
            // Turns a fractional roll count into a whole one. With 3 rolls at 1.5 quantity that is
            // 4.5, giving 4 rolls plus a 50% chance of a fifth.
            var averaged = rolls * Mathf.Max(0f, ctx.Quantity);
            var count = Mathf.FloorToInt(averaged) + (rng.NextDouble() < averaged - Mathf.Floor(averaged) ? 1 : 0);
            var gear = Filter(kind);
            // material, currency and skill gem chests never touch the unique pool
            var uniques = kind == Kind.Materials || kind == Kind.Currency || kind == Kind.SkillGems ? null : LootDrops.UniquesFor(ctx, gear);
            // Higher rarity raises the base unique chance through LootRoller.Curve.
            var uniqueChance = LootCatalog.UniqueChance * (1f + LootRoller.Curve(ctx.Rarity));
            for (var i = 0; i < count; i++)
            {
                LootDrops.Reward r = null;
                switch (kind)
                {
                    case Kind.Weapons:
                    case Kind.Armour:
                    case Kind.Accessories:
                        // Gear kinds try a unique first, then filtered gear. Accessories fall back
                        // to a ring when neither gives a reward.
                        if (uniques != null && uniques.Count > 0 && rng.NextDouble() < uniqueChance) r = LootDrops.UniqueOf(uniques, rng);
                        r ??= LootDrops.GearFor(ctx, gear, rng);
                        if (r == null && kind == Kind.Accessories) r = Ring(ctx, rng);
                        break;
                    case Kind.Currency: r = LootDrops.CurrencyFor(ctx, rng); break;
                    case Kind.SkillGems: r = LootDrops.FamilyReward(ctx, "skill-gems", rng); break;
                    case Kind.Materials: r = Material(ctx, rng); break;
                    // This branch covers Mixed and Any: a coin flip for unfiltered gear, otherwise
                    // currency.
                    default: // gear or currency
                        if (rng.NextDouble() < 0.5) r = LootDrops.GearFor(ctx, null, rng);
                        r ??= LootDrops.CurrencyFor(ctx, rng);
                        break;
                }
                // Rolls that give nothing are dropped, so the result can hold fewer than count
                // rewards.
                if (r != null) picked.Add(r);
            }
            return LootDrops.Materialize(ctx, picked, rng);
        }

        /// <summary>
        /// Draws from the materials unlocked at this level whose prefabs exist. At level 50,
        /// Copper, Tin, Bronze and Iron qualify with weights 1, 1, 1 and 2, so Iron comes up 2
        /// times in 5.
        /// </summary>
        private static LootDrops.Reward Material(LootDrops.Context ctx, System.Random rng)
        {
            var options = new List<(string, int, int, int)>();
            foreach (var m in Materials) if (m.Item2 <= ctx.Level && LootDrops.ItemPrefab(m.Item1) != null) options.Add(m);
            if (options.Count == 0) return null;
            double total = 0; var w = new float[options.Count];
            for (var j = 0; j < options.Count; j++) { w[j] = j == options.Count - 1 ? 2f : 1f; total += w[j]; } // the highest tier is twice as likely
            var x = rng.NextDouble() * total; var pick = options.Count - 1;
            // pick starts at the last option, so the draw still lands on an option even if
            // rounding leaves x at or above zero.
            for (var j = 0; j < options.Count; j++) { x -= w[j]; if (x < 0) { pick = j; break; } }
            var o = options[pick];
            // The upper bound gets +1 because Next excludes it, so Iron gives a stack of 4 to 9.
            return new LootDrops.Reward { Prefab = LootDrops.ItemPrefab(o.Item1), Stack = rng.Next(o.Item3, o.Item4 + 1) };
        }

        /// <summary>
        /// Picks a random ring base for the context's biome and marks it as gear with a rarity
        /// rolled from level and rarity.
        /// </summary>
        private static LootDrops.Reward Ring(LootDrops.Context ctx, System.Random rng)
        {
            var bases = new List<GameObject>(Rings.LootBases(ctx.Biome));
            if (bases.Count == 0) return null;
            return new LootDrops.Reward { Prefab = bases[rng.Next(bases.Count)], Gear = true, Rarity = LootRoller.RollMagicPlus(rng, ctx.Level, ctx.Rarity) };
        }

        /// <summary>Coins scaled by level and the quantity multiplier.</summary>
        public static ItemDrop.ItemData Coins(int level, float mult, System.Random rng)
        {
            var prefab = LootDrops.ItemPrefab("Coins");
            if (prefab == null) return null;
            // The prefab's item data is cloned so the stack size is set on a copy.
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // At level 40 and mult 1, a base of 15 to 30 is doubled to 30 to 60. The result is
            // clamped to the range from 1 to the max stack size, so mult 0 still gives 1 coin.
            item.m_stack = Mathf.Clamp(Mathf.RoundToInt((15 + rng.Next(0, 16)) * (1f + level / 40f) * Mathf.Max(0f, mult)), 1, item.m_shared.m_maxStackSize);
            return item;
        }

        /// <summary>False when this kind can never pay for the given level/build here (so we pick another).</summary>
        public static bool Available(Kind kind, Player p, int level)
        {
            switch (kind)
            {
                case Kind.Weapons: case Kind.Armour: return LootDrops.GearKinds(p, level, Filter(kind)).Count > 0;
                case Kind.Accessories: return LootDrops.GearKinds(p, level, IsAccessory).Count > 0 || new List<GameObject>(Rings.LootBases(Heightmap.Biome.Meadows.ToString())).Count > 0;
                case Kind.Materials: foreach (var m in Materials) if (m.Item2 <= level) return true; return false;
                default: return true;
            }
        }
    }
}
