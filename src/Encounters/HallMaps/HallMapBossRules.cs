/*
 * Installs, once per process on Game.Start through a Harmony postfix, delegates on LootDrops that
 * let hall-map runs shape kill loot. The delegates mark run bosses and guards with a kill tag,
 * test positions for blight cells, add affix quantity and rarity, and add extra drops: Hildir boss
 * gear, currency and uniques, plus a sure unique for tagged kills. Stars rolls star levels for
 * bosses and ordinary monsters, and BossesOf repeats a room's boss list once per extra-boss affix.
 * Static counters record the last roll and how many drops each path produced.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    // Hall-map boss rules: star rolls for bosses and monsters, the room's boss list,
    // and run-scoped loot hooks (affix quantity/rarity, per-boss Hildir gear and
    // uniques, sure uniques for tagged kills).
    public static class HallMapBossRules
    {
        /// <summary>
        /// KillTag returns this suffix, and KillExtra treats an event id that ends with it as a
        /// tagged kill that can get the sure unique.
        /// </summary>
        public const string UniqueTag = "#hu";
        internal static void Hook()
        {
            // KillScope and KillExtra are attached with +=, so a second install would add
            // duplicate handlers and apply each bonus twice.
            if (hooked) return;
            hooked = true;
            // Returns the tag only for creatures whose ZDO holds a non-empty run id and which have
            // the boss or guard role or are halls bosses; anything else yields null.
            LootDrops.KillTag = c =>
            {
                if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return null;
                var z = c.m_nview.GetZDO();
                if (z.GetString("pt.hmap.run", "").Length == 0) return null;
                int r = z.GetInt("pt.hmap.role", 0);
                if (r != HallMapRun.RoleBoss
                    && r != HallMapRun.RoleGuard && !HallsBosses.Is(c)) return null;
                return UniqueTag;
            };
            // True only when the position falls in a run cell whose rule is "blight"; a missing
            // run or cell gives false.
            LootDrops.MistAt = pos =>
            {
                var cell = HallMapRun.At(pos)?.CellAt(pos);
                return cell != null && HallMapRun.RuleOf(cell) == "blight";
            };
            LootDrops.KillScope += ctx =>
            {
                var run = ctx != null ? HallMapRun.At(ctx.Pos) : null;
                if (run == null || !run.HasRun || run.Map == null) return;
                // Affix values are percentages, so a KillQty of 25 adds 0.25 to Quantity.
                ctx.Quantity += HallMapAffixes.KillQty(run.Map) / 100f;
                ctx.Rarity += HallMapAffixes.KillRarity(run.Map) / 100f;
                // Listed Hildir bosses also add their table rarity, for example 0.60 for Reto.
                if (ctx.Creature != null && Hildir.TryGetValue(ctx.Creature, out var h))
                    ctx.Rarity += h.Rarity;
            };
            LootDrops.KillExtra += (ctx, items) =>
            {
                var run = ctx != null ? HallMapRun.At(ctx.Pos) : null;
                if (run == null || !run.HasRun || run.Map == null || ctx.Creature == null) return;
                // The generator is seeded from the event id with its own suffix, not from the
                // clock, and the Hildir and sure-unique rolls below all share it.
                var rng = new System.Random(LootDrops.SeedOf(ctx.EventId + ":hboss"));
                if (Hildir.TryGetValue(ctx.Creature, out var hl))
                {
                    // Hildir drops use their own boss context with a ":h" event id and Quantity 1,
                    // while Rarity is copied from the kill.
                    var boss = new LootDrops.Context { Source = "boss", EventId = ctx.EventId + ":h",
                        Pos = ctx.Pos, Level = ctx.Level, Gate = ctx.Gate, Biome = ctx.Biome,
                        Quantity = 1, Rarity = ctx.Rarity, Boss = true };
                    for (int i = 0; i < hl.Gear; i++)
                    {
                        // Even slots roll weapons and odd slots roll armour, so Gear 3 gives
                        // weapon, armour, weapon.
                        items.AddRange(EncounterLoot.Roll((i & 1) == 0 ? EncounterLoot.Kind.Weapons
                            : EncounterLoot.Kind.Armour, boss, 1, rng));
                        HildirRolls++;
                    }
                    // Each Hildir boss gets exactly one currency roll, whatever its Gear count.
                    items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Currency, boss, 1, rng));
                    // Hildir unique: same pos/level, own EventId and own chance,
                    // scaled by the boss's unique multiplier.
                    var pool = LootDrops.UniquePool(boss);
                    // Chance is the base unique chance times UniqueX times one plus the rarity
                    // curve, clamped to [0,1]. For example, a base of 0.02 with UniqueX 5 and a
                    // curve of 0.5 gives 0.15 per try.
                    float chance = Mathf.Clamp01(LootCatalog.UniqueChance * hl.UniqueX
                        * (1f + LootRoller.Curve(boss.Rarity)));
                    var uq = new List<LootDrops.Reward>();
                    // There is one independent try per gear slot, so Reto can gain up to six
                    // uniques. An empty pool skips every try.
                    if (pool.Count > 0)
                        for (int i = 0; i < hl.Gear; i++)
                            if (rng.NextDouble() < chance)
                            {
                                var rw = LootDrops.UniqueOf(pool, rng);
                                if (rw != null) uq.Add(rw);
                            }
                    if (uq.Count > 0)
                    {
                        items.AddRange(LootDrops.Materialize(boss, uq, rng));
                        Uniques += uq.Count;
                    }
                }
                // This path needs both the tag suffix and the map's UniqueSure affix. It tries the
                // creature's table unique first and falls back to the general pool.
                if (ctx.EventId != null && ctx.EventId.EndsWith(UniqueTag) && HallMapAffixes.UniqueSure(run.Map))
                {
                    var rw = LootDrops.TableUnique(ctx.Creature, rng)
                        ?? LootDrops.UniqueOf(LootDrops.UniquePool(ctx), rng);
                    if (rw != null)
                    {
                        items.AddRange(LootDrops.Materialize(ctx,
                            new List<LootDrops.Reward> { rw }, rng));
                        Sure++;
                    }
                }
            };
        }
        /// <summary>
        /// Keyed by boss prefab name. Gear sets both the number of gear rolls and the number of
        /// unique tries, Rarity is added in KillScope, and UniqueX multiplies the unique chance.
        /// </summary>
        static readonly Dictionary<string, Hild> Hildir = new Dictionary<string, Hild>
        {
            { "PoV_HallsBoss_Brenna", new Hild { Gear = 3, Rarity = 0.30f, UniqueX = 3f } },
            { "PoV_HallsBoss_Geirrhafa", new Hild { Gear = 4, Rarity = 0.40f, UniqueX = 4f } },
            { "PoV_HallsBoss_Thungr", new Hild { Gear = 3, Rarity = 0.50f, UniqueX = 5f } },
            { "PoV_HallsBoss_Zil", new Hild { Gear = 2, Rarity = 0.50f, UniqueX = 5f } },
            { "PoV_HallsBoss_Reto", new Hild { Gear = 6, Rarity = 0.60f, UniqueX = 6f } },
        };
        sealed class Hild { public int Gear; public float Rarity; public float UniqueX; }
        public static RoomDef TopRoom(HallMap m) => m == null ? null : HallMapDefs.Get(m.TopRoom);
        /// <summary>
        /// LastRoll holds stars rolled before any bonus. The three counters only ever increase
        /// here.
        /// </summary>
        public static int LastRoll;
        public static int Uniques;
        public static int Sure;
        public static int HildirRolls;
        // The room's bosses, once plus once more per extra boss from the map's affixes.
        public static List<string> BossesOf(HallMap m, string roomId, Theme biome)
        {
            string[] one = HallsBosses.RoomBosses(roomId, biome);
            var all = new List<string>();
            // A negative affix count is clamped to zero. With ExtraBosses 2 and room bosses A,B
            // the list is A,B,A,B,A,B; a null map gives one copy.
            int n = m == null ? 0 : Mathf.Max(0, HallMapAffixes.ExtraBosses(m));
            for (int i = 0; i <= n; i++) all.AddRange(one);
            return all;
        }
        public static int Stars(Character c, int bonus)
        {
            // Only the owner of the network object rolls; anyone else gets 0 and the creature's
            // level is left unchanged.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return 0;
            bonus = Mathf.Max(0, bonus);
            int cap = BossStars.Cap;
            if (c.IsBoss())
            {
                // When AfterFirstKill is on and the donor boss is not yet defeated, the boss gets
                // no rolled stars, only the bonus.
                bool later = BossStars.AfterFirstKill != null && BossStars.AfterFirstKill.Value
                    && !DonorKilled(c);
                int n = BossStars.On && EnemyDifficulty.SystemOn && !CreatureStars.ForeignLevels && !later
                    ? BossStars.Stars() : 0;
                // For example, 2 rolled stars plus a bonus of 3 under a cap of 4 gives 4.
                int add = Mathf.Min(n + bonus, cap);
                if (add > 0) BossStars.Give(c, add);
                else c.m_nview.GetZDO().Set("pt.boss.rolled", true);
                LastRoll = n;
                return add;
            }
            int stars = 0;
            float p = RarityRoll.Chance();
            if (!CreatureStars.ForeignLevels)
                while (stars < 2 && UnityEngine.Random.value < p) stars++;
            // The cap is never below the rolled stars: 2 stars with cap 1 and bonus 3 gives min(5,
            // 2) = 2. The creature's level is stars plus one.
            int lvl = Mathf.Min(stars + bonus, Mathf.Max(cap, stars));
            if (lvl + 1 != c.GetLevel()) c.SetLevel(lvl + 1);
            LastRoll = stars;
            return lvl;
        }
        /// <summary>
        /// A halls boss that is its own donor counts as killed. A missing donor, prefab or defeat
        /// key also counts as killed. Otherwise the final-phase key must be set, and without a
        /// ZoneSystem the result is false.
        /// </summary>
        static bool DonorKilled(Character c)
        {
            string name = Utils.GetPrefabName(c.gameObject);
            if (HallsBosses.Is(c) && HallsBosses.DonorOf(name) == name) return true;
            string donor = EnemyDifficulty.DonorOf(name);
            var dp = donor == null ? null : ZNetScene.instance?.GetPrefab(donor);
            string key = dp != null ? dp.GetComponent<Character>()?.m_defeatSetGlobalKey : null;
            if (string.IsNullOrEmpty(key)) return true;
            key = BossPhases.FinalKey(key);
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
        }
        /// <summary>
        /// A null id is looked up as an empty string, so null and unknown ids both give 0.
        /// </summary>
        public static int HildirGear(string id) => Hildir.TryGetValue(id ?? "", out var h) ? h.Gear : 0;
        [HarmonyPatch(typeof(Game), "Start")]
        static class OnGame
        {
            static void Postfix() { Hook(); }
        }
        static bool hooked;
    }
}
