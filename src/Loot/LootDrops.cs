/*
 * Rolls and pays out loot for creature kills, opened chests, monolith events and treasure maps. A
 * Harmony postfix on CharacterDrop.OnDeath runs on the body's owner and marks the body's ZDO. It
 * then either sends the kill over a routed RPC to the credited player's client or grants it
 * locally. Grant goes through KillItems, which builds a Context, seeds a System.Random from the
 * event id, asks Roll for a list of Reward descriptions, turns them into ItemData with
 * Materialize, and Spawn drops them marked fresh. Chests follow a parallel path through Chest,
 * ChestContext and Chested and fill the container instead. Static caches (the gear pool per
 * ObjectDB, recipes per prefab, the sim's gear set and the remembered chest-extra ids) are shared
 * by every roll.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using PassiveTree.RunicCraft;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Mirror;

namespace PassiveTree.Loot
{
    // Loot for kills and chests. A kill or an opened chest is rolled once, against the catalogue's
    // source rules, its creature and chest tables and its event tables, then turned into items.
    public static class LootDrops
    {
        // Set on a body's or a chest's ZDO once its loot was rolled, so it is paid out only once.
        private const string DoneKey = "pt.loot.event";
        // The same key under its public name, for other parts that must tell "paid out already".
        internal const string EventDoneKey = DoneKey;

        // While the sim is rolling, the gear pool is built for the character it stands in for.
        static bool simulating;
        /// <summary>
        /// The gear pool cached for the simulated character in simGearOf; only read while
        /// simulating.
        /// </summary>
        static List<GameObject> simGear;
        static Player simGearOf;
        /// <summary>
        /// Setting this either way drops the cached sim pool, so a new simulation run, or a return
        /// to live play, rebuilds it from GearCandidates.
        /// </summary>
        internal static bool Simulating
        {
            get => simulating;
            set { simulating = value; simGear = null; simGearOf = null; }
        }

        // The live pool, unless the sim asked: then the cached set for the character it stands in for.
        static List<GameObject> GearPool(Player p)
        {
            // Outside a simulation the pool is rebuilt on every call, so it follows the
            // character's current known biomes, crafts and materials.
            if (!simulating) return GearCandidates(p);
            // The cache is rebuilt when empty or when a different character is asked for; repeated
            // sim rolls for the same character reuse the list and skip the recipe walk.
            if (simGear == null || simGearOf != p)
            {
                simGear = GearCandidates(p);
                simGearOf = p;
            }
            return simGear;
        }

        // How often a source's extra rolls hit.
        internal static int ExtraHits;

        /// <summary>
        /// Roll stores this prefix plus the table id as a unique key on the gate character;
        /// FirstUniqueBoost reads the same key to stop boosting.
        /// </summary>
        public const string FirstKey = "pt_loot_first_";   // "...<tableId>" = the first-unique boost was spent

        // One in ten equipment rewards off a kill is a ring base.
        const double RingShare = 0.10;

        // Whether a place lies in the Mist. Unset, corruption stands alone here.
        public static Func<Vector3, bool> MistAt;

        /// <summary>
        /// Every droppable gear prefab with all its enabled recipes, built by GearCandidates;
        /// gearOf and gearRecipeCount record which ObjectDB and recipe count it was built from.
        /// </summary>
        static List<(GameObject g, List<Recipe> recipes)> gearAll;
        static ObjectDB gearOf; static int gearRecipeCount;
        /// <summary>
        /// The ObjectDB that recipesOf was filled from; RecipesOf clears the cache when it changes.
        /// </summary>
        static ObjectDB recipesDb;

        // Spawned drops are marked fresh, so they are not auto-picked up the instant they land.
        const string FreshKey = "pt.loot.fresh";
        /// <summary>
        /// Seconds after spawning during which the Fresh patch refuses auto pickup of a flagged
        /// drop.
        /// </summary>
        const float FreshFor = 1.5f;

        /// <summary>
        /// Bookkeeping updated by the OnDeath patch each time a kill passes every check and is
        /// rolled.
        /// </summary>
        internal static int KillRewardRolls;
        internal static string LastKillRewarded;

        // An extra tag appended to a kill's event id.
        public static Func<Character, string> KillTag;

        /// <summary>
        /// Routed RPC name shared by sender and receiver; registered holds the ZRoutedRpc instance
        /// it was registered on, so Register runs once per instance.
        /// </summary>
        const string Rpc = "PT_LootKill";
        static ZRoutedRpc registered;

        /// <summary>
        /// Builds the reward descriptions for one context without making items. Returns an empty
        /// list when loot is off or the source has no rule. The draws run in a fixed order: jewels,
        /// currency, uniques, gear, corrupted and element events, creature and chest tables, glyph
        /// and enchant, extras, then the boss rarity floor. The same seed therefore gives the same
        /// list, and adding a draw anywhere shifts every later result for that seed.
        /// </summary>
        public static List<Reward> Roll(Context ctx, System.Random rng)
        {
            // Sources and Tables must be loaded before anything below reads them.
            LootCatalog.Ensure();
            var rewards = new List<Reward>();
            if (LootSystem.Disabled || !LootCatalog.Sources.TryGetValue(ctx.Source, out var src)) return rewards;

            float dropRate = LootSystem.DropRate;
            // A chest multiplies gear copies by 3.5 through gearPer below.
            bool chest = ctx.Source == "chest" || ctx.Source == "dungeon-chest";
            // gearPer is the expected number of copies per gear hit. With drop rate 1 and a boost
            // of 1.2 at a chest it is 4.2, but the copies loop below stops at 4.
            float gearPer = dropRate * LootRoller.MagicPlusBoost(ctx.Level, ctx.Rarity) * (chest ? 3.5f : 1f);
            bool kill = ctx.Source == "creature" || ctx.Source == "elite" || ctx.Source == "boss";
            // Kill statistics count only real kills outside a simulation. A "boss" source without
            // ctx.Boss, as TreasureRewards builds, is not counted.
            if (kill && (ctx.Source != "boss" || ctx.Boss) && Link.Collecting && !simulating)
            {
                Link.Count("loot.kill." + ctx.Source + "." + CreatureStars.Tier(ctx.Stars), 1);
                RuneStats.Kill();
            }

            bool equipment = LootSystem.Allows(LootSystem.Group.Equipment, ctx.Source);
            bool currency = LootSystem.Allows(LootSystem.Group.Currency, ctx.Source);
            bool gems = LootSystem.Allows(LootSystem.Group.Gems, ctx.Source);
            bool uniques = LootSystem.Allows(LootSystem.Group.Uniques, ctx.Source);
            // Gear needs a character to gate against, and NoGear turns it off for this context.
            bool gearGate = ctx.Gate != null && !ctx.NoGear;
            var gear = gearGate && equipment ? GearPool(ctx.Gate) : null;
            // Ring bases of the biome, only on kills, keeping those not craftable as rings or
            // those that drop everywhere.
            var rings = gearGate && equipment && kill
                ? new List<GameObject>(Rings.LootBases(ctx.Biome)).FindAll(g => !RingRecipes.Craftable(g.name) || Rings.DropsEverywhere(g.name))
                : null;
            bool hasGear = gear != null && gear.Count > 0;
            // An empty pool under NoGear or with uniques switched off skips the whole unique block
            // below.
            var uniquePool = ctx.NoGear || !uniques ? new List<LootCatalog.EntryDef>() : UniquePool(ctx);

            // Floored so that a source with all three weights at zero divides safely; its shares
            // then come out as zero.
            float weightSum = Mathf.Max(0.0001f, src.Gear + src.Currency + src.Jewel);
            // Negative quantity counts as zero. Example: Lambda 2, Quantity 1.5 gives lambda 3;
            // with Gear 6, Currency 3 and Jewel 1, gearLambda is 3 × 6 / 10 = 1.8.
            float lambda = src.Lambda * Mathf.Max(0f, ctx.Quantity);
            float gearLambda = lambda * src.Gear / weightSum;

            if (gems && src.Jewel > 0f)
            {
                // The jewel share of lambda, scaled by the gem multiplier and by 1 plus JewelInc.
                // In the example above that is 3 × 0.1 = 0.3 before multipliers. At most 16 jewels
                // are made.
                int n = Poisson(rng, lambda * src.Jewel / weightSum * LootSystem.GemMultiplier * (1f + Mathf.Max(0f, ctx.JewelInc)));
                for (int i = 0; i < n && i < 16; i++)
                {
                    var jewel = JewelReward(ctx, rng);
                    if (jewel != null) rewards.Add(jewel);
                }
            }

            // The currency share scaled by 0.125 × 1.25 = 0.15625 and the multipliers. In the
            // example, 3 × 0.3 = 0.9 gives about 0.14. It is computed even with currency off, but
            // the extras below also need currency.
            float currencyLambda = lambda * src.Currency / weightSum * 0.125f * 1.25f * LootSystem.CurrencyMultiplier
                * (1f + Mathf.Max(0f, ctx.CurrencyInc));
            if (currency)
            {
                int n = Poisson(rng, currencyLambda);
                for (int i = 0; i < n && i < 16; i++)
                {
                    var cur = CurrencyReward(ctx, rng);
                    if (cur != null) rewards.Add(cur);
                }
            }

            if (uniquePool.Count > 0)
            {
                // Mean unique count is gearLambda × UniqueChance × (1 + rarity curve), capped at
                // 8. With UniqueWeightFloor as the floor, a draw can land past the pool's weight
                // and give nothing.
                int n = Poisson(rng, gearLambda * LootCatalog.UniqueChance * (1f + LootRoller.Curve(ctx.Rarity)));
                for (int i = 0; i < n && i < 8; i++)
                {
                    var unique = Entry(uniquePool, rng, true, LootCatalog.UniqueWeightFloor);
                    if (unique != null) rewards.Add(unique);
                }
            }

            if (hasGear || (rings != null && rings.Count > 0))
            {
                // Gear draws follow Poisson(gearLambda × (1 + GearInc)), capped at 32 draws.
                int n = Poisson(rng, gearLambda * (1f + Mathf.Max(0f, ctx.GearInc)));
                for (int i = 0; i < n && i < 32; i++)
                {
                    // When only rings are available, a draw that is not a ring is dropped, so a
                    // ring-only context keeps about a tenth of its draws.
                    bool ring = rings != null && rings.Count > 0 && rng.NextDouble() < RingShare;
                    if (!ring && !hasGear) continue;
                    // Integer copies plus one more by the fractional part: gearPer 1.3 gives one
                    // copy, or two with a 30% chance.
                    int copies = Mathf.FloorToInt(gearPer) + (rng.NextDouble() < gearPer - Mathf.Floor(gearPer) ? 1 : 0);
                    for (int c = 0; c < copies && c < 4; c++)
                    {
                        Reward piece;
                        // Only the first copy of a draw can be the ring; later copies come from
                        // the gear pool, or are null when there is none.
                        if (c == 0 && ring)
                            piece = new Reward
                            {
                                Prefab = rings[rng.Next(rings.Count)], Gear = true,
                                Rarity = LootRoller.RollMagicPlus(rng, ctx.Level, ctx.Rarity)
                            };
                        else
                            piece = hasGear ? GearReward(ctx, gear, rng) : null;
                        if (piece != null) rewards.Add(piece);
                    }
                }
            }

            // Every reward of the corrupted-kill tables is forced to unique rarity, and these
            // tables roll only for contexts the Womb of Corruption accepts.
            if (uniques && WombOfCorruption.Eligible(ctx))
                foreach (var corrupt in EventRewards("corrupted-kill", ctx, rng))
                {
                    corrupt.Unique = true;
                    corrupt.Rarity = ItemRarity.Unique;
                    rewards.Add(corrupt);
                }

            // Element tables are keyed by the elite's element; each reward's prefab is swapped for
            // its staged form at this level.
            if (!string.IsNullOrEmpty(ctx.Element))
                foreach (var essence in EventRewards("element-kill-" + ctx.Element, ctx, rng))
                {
                    essence.Prefab = ElementalEssences.Staged(essence.Prefab, ctx.Level, rng);
                    rewards.Add(essence);
                }

            // A table joins when it lists the creature or the chest. FirstKill tables never roll
            // here.
            foreach (var table in LootCatalog.Tables)
            {
                if (table.FirstKill) continue;
                bool byCreature = ctx.Creature != null && Array.IndexOf(table.Creatures, ctx.Creature) >= 0;
                bool byChest = ctx.Chest != null && Array.IndexOf(table.Chests, ctx.Chest) >= 0;
                if (!byCreature && !byChest) continue;
                // Plain entries must also pass the loot switches through TableAllows; typed
                // entries are judged only by LootExt knowing their type.
                var pool = table.Entries.FindAll(e => e.Weight > 0f && ctx.Level >= e.MinLevel && ctx.Level <= e.MaxLevel
                    && Rollable(e) && (e.Type != null || TableAllows(ctx, e.Id)));
                if (pool.Count == 0) continue;
                // The denominator ignores the level band. Example: table weight 10 with only 4 in
                // band means a roll over 10 that gives nothing 60% of the time.
                float floor = LevelFloor(table, e => e.Type != null || TableAllows(ctx, e.Id));
                // Attempts 1.5 gives one attempt plus a second with 50% chance, first multiplied
                // by quantity when the table asks for it.
                float a = table.Attempts * (table.QuantityAttempts ? Mathf.Max(0f, ctx.Quantity) : 1f);
                int n = Mathf.FloorToInt(a) + (rng.NextDouble() < a - Mathf.Floor(a) ? 1 : 0);
                // The boost is above 1 only for listed all-unique tables the gate character has
                // not yet been paid from.
                float boost = FirstUniqueBoost(table, ctx.Gate);
                // Clamped so a large boost or rarity curve cannot push the chance past certain.
                float chance = Mathf.Clamp01(table.Chance * boost * (table.RarityChance ? 1f + LootRoller.Curve(ctx.Rarity) : 1f));
                for (int i = 0; i < n && i < 16; i++)
                {
                    if (rng.NextDouble() >= chance) continue;
                    // Passing rewards as the overflow list lets a typed entry that makes several
                    // pieces add its extras straight into the result.
                    var got = Entry(pool, rng, false, floor, ctx, rewards);
                    if (got == null) continue;
                    rewards.Add(got);
                    // The first-unique boost is spent once something really came out of it.
                    if (boost > 1f)
                    {
                        // The key goes on the gate character, when there is one, and the remaining
                        // attempts fall back to the plain chance. Simulations never reach here,
                        // because FirstUniqueBoost returns 1 while simulating.
                        ctx.Gate?.AddUniqueKey(FirstKey + table.Id);
                        boost = 1f;
                        chance = Mathf.Clamp01(table.Chance * (table.RarityChance ? 1f + LootRoller.Curve(ctx.Rarity) : 1f));
                    }
                }
            }

            // The same switch as the currency flag above; glyphs and enchants are rolled under it.
            if (LootSystem.Allows(LootSystem.Group.Currency, ctx.Source))
            {
                string glyph = PassiveTree.RunicCraft.GlyphLoot.Roll(ctx, rng);
                // A glyph id with no prefab, or no ObjectDB, yields nothing.
                var glyphPrefab = glyph != null ? ObjectDB.instance?.GetItemPrefab(glyph) : null;
                if (glyphPrefab != null) rewards.Add(new Reward { Prefab = glyphPrefab, Stack = 1 });
                var enchant = PassiveTree.RunicCraft.EnchantLoot.Roll(ctx, rng);
                if (enchant != null) rewards.Add(enchant);
            }

            // NoExtra, set by TreasureRewards, skips the source's extra rules. Each rule has a
            // boosted part that scales with currency and a flat chance part.
            if (!ctx.NoExtra && currency)
                foreach (var extra in src.Extra)
                {
                    if (extra.Boost > 0f && currencyLambda > 0f)
                    {
                        // The boosted part's mean is currencyLambda × Boost × the family's open
                        // share: 0.2 × 2 × 0.25 = 0.1 expected draws.
                        int n = Poisson(rng, currencyLambda * extra.Boost * FamilyShare(ctx, extra.Family));
                        for (int i = 0; i < n && i < 16; i++)
                        {
                            var boosted = FamilyReward(ctx, extra.Family, rng);
                            if (boosted != null) rewards.Add(boosted);
                        }
                    }
                    // The flat chance is raised by the local character's ExtraChance stat for this
                    // family and source.
                    float chance = extra.Chance + ExtraBonus(ctx, extra.Family);
                    if (chance <= 0f || rng.NextDouble() >= chance) continue;
                    ExtraHits++;
                    var hit = FamilyReward(ctx, extra.Family, rng);
                    if (hit != null) rewards.Add(hit);
                }

            // A boss guarantees its minimum rarity on one piece of gear.
            ItemRarity min = ctx.Boss
                ? (ctx.Level >= LootCatalog.RareGuaranteeMinLevel ? src.MinRarityLate : src.MinRarityEarly)
                : ItemRarity.Common;
            // The floor applies only to bosses with gear available and a drop rate above zero, and
            // only when no unique and no gear at the floor rarity came out. Bosses at or above
            // RareGuaranteeMinLevel use the late floor.
            if (min > ItemRarity.Common && hasGear && dropRate > 0f
                && !rewards.Exists(w => w.Unique || (w.Gear && w.Rarity >= min)))
            {
                // Because the check above found no gear at the floor, this first gear piece is
                // below it, and setting it only raises it. The piece can be a ring.
                var firstGear = rewards.Find(w => w.Gear);
                if (firstGear != null)
                    firstGear.Rarity = min;
                else
                {
                    // With no gear in the list, one extra piece is rolled and lifted to the floor.
                    var floorGear = GearReward(ctx, gear, rng);
                    if (floorGear != null)
                    {
                        if (floorGear.Rarity < min) floorGear.Rarity = min;
                        rewards.Add(floorGear);
                    }
                }
            }
            return rewards;
        }

        // The tables listening for an event; "treasure-<kind>" opens that kind's treasure table.
        public static List<Reward> EventRewards(string ev, Context ctx, System.Random rng)
        {
            // "treasure-" is nine characters long, so the rest is the kind. A kind with no table
            // falls through to tables listening for the full event string.
            if (ev != null && ev.StartsWith("treasure-"))
            {
                LootCatalog.Ensure();
                string kind = ev.Substring(9);
                if (TreasureTable(kind) != null) return TreasureRewards(kind, ctx, rng);
            }
            var got = new List<Reward>();
            foreach (var table in LootCatalog.Tables)
            {
                // A table answers only an exact match in its Events list.
                if (Array.IndexOf(table.Events, ev) < 0) continue;
                // Unlike Roll, this filter does not check the loot switches through TableAllows.
                var pool = table.Entries.FindAll(e => e.Weight > 0f && ctx.Level >= e.MinLevel && ctx.Level <= e.MaxLevel && Rollable(e));
                if (pool.Count == 0) continue;
                // The floor is the whole table's rollable weight, so out-of-band entries still
                // dilute the odds.
                float floor = LevelFloor(table, null);
                float a = table.Attempts * (table.QuantityAttempts ? Mathf.Max(0f, ctx.Quantity) : 1f);
                int n = Mathf.FloorToInt(a) + (rng.NextDouble() < a - Mathf.Floor(a) ? 1 : 0);
                float chance = Mathf.Clamp01(table.Chance * (table.RarityChance ? 1f + LootRoller.Curve(ctx.Rarity) : 1f));
                // Each attempt that passes rolls one entry; typed entries may add several pieces
                // to got.
                for (int i = 0; i < n && i < 16; i++)
                    if (rng.NextDouble() < chance) EntryInto(got, pool, rng, ctx, floor);
            }
            return got;
        }

        // The whole table's rollable weight, so a table thinned by level still rolls as rarely as it was written.
        static float LevelFloor(LootCatalog.TableDef t, Func<LootCatalog.EntryDef, bool> allowed)
        {
            // Sums weight over all levels, so Entry can treat the result as the minimum
            // denominator.
            float total = 0f;
            foreach (var e in t.Entries)
                if (e.Weight > 0f && Rollable(e) && (allowed == null || allowed(e)))
                    total += e.Weight;
            return total;
        }

        // The share of the open currency weight that belongs to one family.
        static float FamilyShare(Context ctx, string family)
        {
            // Returns the family's part of the currency weight that is open here, or 0 when
            // nothing is open. Example: open weights maps 5 and orbs 15 give maps 0.25.
            LootCatalog.Ensure();
            var gate = LootSystem.GateOf(LootSystem.Group.Currency);
            float mine = 0f, total = 0f;
            foreach (var c in LootCatalog.Currency)
            {
                // Corrupted currency counts only in corrupted contexts, which is the same rule the
                // draws use.
                if (c.Weight <= 0f || (c.Corrupted && !ctx.Corrupted)) continue;
                if (!CurrencyHere(ctx, c) || !CurrencyOpen(ctx, gate, c)) continue;
                total += c.Weight;
                if (c.Family == family) mine += c.Weight;
            }
            return total > 0f ? mine / total : 0f;
        }

        /// <summary>
        /// Picks one open currency of the family by weight. A member with zero or negative weight
        /// counts as 1 here, while FamilyShare and CurrencyReward skip such members. Returns null
        /// when the family has nothing open.
        /// </summary>
        internal static Reward FamilyReward(Context ctx, string family, System.Random rng)
        {
            LootCatalog.Ensure();
            var gate = LootSystem.GateOf(LootSystem.Group.Currency);
            var pool = LootCatalog.Currency.FindAll(c => c.Family == family && (!c.Corrupted || ctx.Corrupted)
                && CurrencyHere(ctx, c) && CurrencyOpen(ctx, gate, c));
            if (pool.Count == 0) return null;
            float total = 0f;
            foreach (var def in pool) total += def.Weight > 0f ? def.Weight : 1f;
            double roll = rng.NextDouble() * total;
            // Defaults to the last member in case rounding never takes the roll below zero.
            var pick = pool[pool.Count - 1];
            foreach (var def in pool)
            {
                roll -= def.Weight > 0f ? def.Weight : 1f;
                if (roll < 0d) { pick = def; break; }
            }
            return CurrencyOf(ctx, pick, rng);
        }

        /// <summary>
        /// Only the local player's stats are read; any other gate, or no gate, adds nothing.
        /// </summary>
        public static float ExtraBonus(Context ctx, string family)
        {
            var p = ctx?.Gate;
            var stats = p != null && p == Player.m_localPlayer ? Progress.Current?.Stats : null;
            if (stats == null) return 0f;
            return ExtraBonus(stats, family, ctx.Source == "chest" || ctx.Source == "dungeon-chest");
        }

        /// <summary>
        /// The subject set is FromChests or FromKills, plus TreasureMaps for the maps family. The
        /// ExtraChance total is taken with that place subject required, and a negative total counts
        /// as zero.
        /// </summary>
        public static float ExtraBonus(StatSet st, string family, bool chest)
        {
            if (st == null) return 0f;
            var subjects = default(Subjects);
            var where = chest ? Subject.FromChests : Subject.FromKills;
            subjects.Add(where);
            var familySubject = FamilySubject(family);
            if (familySubject != Subject.None) subjects.Add(familySubject);
            return Mathf.Max(0f, st.Total(Stat.ExtraChance, subjects.Require(where, Subject.None)));
        }

        /// <summary>
        /// Only the "maps" family has a subject of its own.
        /// </summary>
        static Subject FamilySubject(string family) => family == "maps" ? Subject.TreasureMaps : Subject.None;

        /// <summary>
        /// Picks a treasure kind by KindWeight among tables unlocked at this level; the gems kind
        /// needs the gem system on. The default level allows every kind. Returns null when no kind
        /// has weight.
        /// </summary>
        public static string RollTreasureKind(System.Random rng, int level = int.MaxValue)
        {
            LootCatalog.Ensure();
            var kinds = LootCatalog.Tables.FindAll(t => t.TreasureKind != null && t.KindWeight > 0f && t.KindMinLevel <= level
                && (t.TreasureKind != "gems" || PassiveTree.Gems.GemSystem.On));
            float total = 0f;
            foreach (var def in kinds) total += def.KindWeight;
            if (total <= 0f) return null;
            double roll = rng.NextDouble() * total;
            foreach (var def in kinds)
            {
                roll -= def.KindWeight;
                if (roll < 0d) return def.TreasureKind;
            }
            // Defaults to the last kind in case rounding never takes the roll below zero.
            return kinds[kinds.Count - 1].TreasureKind;
        }

        /// <summary>
        /// Only a corrupted context can be in the Mist: by its own position, by the gate
        /// character's position, or by the MistAt hook.
        /// </summary>
        internal static bool InMist(Context ctx)
            => ctx != null && ctx.Corrupted && (CorruptMap.InsideAny(ctx.Pos)
                || (ctx.Gate != null && CorruptMap.InsideAny(ctx.Gate.transform.position))
                || (MistAt != null && MistAt(ctx.Pos)));

        /// <summary>
        /// The chance is tested before the catalogue is loaded. Entry runs without a floor, so a
        /// non-empty pool always gives a unique.
        /// </summary>
        internal static Reward SourceUnique(string source, int level, System.Random rng, float chance)
        {
            if (LootSystem.Disabled || rng.NextDouble() >= chance) return null;
            LootCatalog.Ensure();
            var pool = LootCatalog.Uniques.FindAll(
                u => u.Weight > 0f && level >= u.MinLevel && level <= u.MaxLevel && Array.IndexOf(u.Sources, source) >= 0 && Prefab(u.Id) != null);
            return pool.Count == 0 ? null : Entry(pool, rng, unique: true);
        }

        /// <summary>
        /// Catalogue uniques in the level band that the source's biome, creature, monolith flag and
        /// Mist state allow.
        /// </summary>
        internal static List<LootCatalog.EntryDef> UniquePool(Context ctx)
        {
            var pool = LootCatalog.Uniques.FindAll(u => u.Weight > 0f && ctx.Level >= u.MinLevel && ctx.Level <= u.MaxLevel
                && u.From(ctx.Biome, ctx.Creature, ctx.Monolith, InMist(ctx)) && Prefab(u.Id) != null);
            // Jewels with a global weight join the pool unless the catalogue already lists them.
            foreach (var m in Jewels.All)
                if (m.GlobalWeight > 0f && ctx.Level >= m.GlobalMinLevel && !pool.Exists(u => u.Id == m.Id)
                    && !LootCatalog.Uniques.Exists(u => u.Id == m.Id) && Prefab(m.Id) != null)
                    pool.Add(new LootCatalog.EntryDef { Id = m.Id, Weight = m.GlobalWeight, MinLevel = m.GlobalMinLevel });
            // Unique belts with a global weight roll through this path too.
            foreach (var b in Belts.All)
                if (b.Unique && b.GlobalWeight > 0f && ctx.Level >= b.GlobalMinLevel
                    && !pool.Exists(u => u.Id == b.Id) && !LootCatalog.Uniques.Exists(u => u.Id == b.Id)
                    && Prefab(b.Id) != null)
                    pool.Add(new LootCatalog.EntryDef { Id = b.Id, Weight = b.GlobalWeight, MinLevel = b.GlobalMinLevel });
            // The added jewels and belts carry only a minimum level, so their MaxLevel is whatever
            // EntryDef defaults to.
            return pool;
        }

        // Unique is what the entries are, not what the table is called.
        public static bool UniqueTable(LootCatalog.TableDef t) =>
            t?.Entries != null && t.Entries.Count > 0 && t.Entries.TrueForAll(e => IsUniqueItem(e.Id));

        /// <summary>
        /// An item is unique if it has a unique affix definition or is a jewel of unique rarity.
        /// </summary>
        static bool IsUniqueItem(string id) => LootAffixes.HasUnique(id) || Jewels.Find(id)?.Rarity == ItemRarity.Unique;

        // The first kill among these tables' sources rolls them at a boosted chance, spent only
        // once something came out of it. Simulations never spend it.
        static readonly HashSet<string> FirstBoosted = new HashSet<string>
            { "rungard-heart", "morgrim-heart", "eikthyr-jewel", "bonemass-jewel", "yagluth-jewel" };

        /// <summary>
        /// Returns 1 unless every condition holds: not simulating, a character (given or local)
        /// exists, the table is listed and all-unique, and the key is not held yet. The tunable is
        /// floored at 1, so it can never lower a chance.
        /// </summary>
        public static float FirstUniqueBoost(LootCatalog.TableDef t, Player character = null)
        {
            var p = character ?? Player.m_localPlayer;
            if (simulating || p == null || t == null || !FirstBoosted.Contains(t.Id) || !UniqueTable(t)
                || p.HaveUniqueKey(FirstKey + t.Id)) return 1f;
            return Mathf.Max(1f, Tunables.Of("loot.first-unique-boost"));
        }

        // A Poisson draw using only the rng already in hand (stays deterministic and simulation safe).
        static int Poisson(System.Random rng, float lambda)
        {
            // Draws from the Poisson distribution by multiplying uniforms until the product falls
            // to e^-lambda. Example with lambda 0.5: e^-0.5 ≈ 0.607, and a first uniform of 0.4
            // stops at once with the result 0.
            if (lambda <= 0f) return 0;
            double l = Math.Exp(-lambda);
            double p = 1.0;
            int k = 0;
            // The loop stops at 33 steps, so no draw returns more than 32, whatever lambda is.
            do { k++; p *= rng.NextDouble(); } while (p > l && k < 33);
            return k - 1;
        }

        // A retired item answers nothing: no table or rule may read it back.
        static GameObject Prefab(string id) => ObjectDB.instance != null && !RetiredItems.Is(id)
            ? ObjectDB.instance.GetItemPrefab(id) : null;

        // A plain entry needs a live prefab; a typed entry needs a type LootExt knows.
        static bool Rollable(LootCatalog.EntryDef e) =>
            e.Type == null ? !PassiveTree.RunicCraft.Defs.RetiredMaterial(e.Id) && Prefab(e.Id) != null : LootExt.KnownType(e.Type);

        /// <summary>
        /// Rolls one entry into the list; pieces a typed entry makes beyond the first go into the
        /// same list.
        /// </summary>
        static void EntryInto(List<Reward> into, List<LootCatalog.EntryDef> pool, System.Random rng,
            Context ctx, float floor = 0f)
        {
            var e = Entry(pool, rng, false, floor, ctx, into);
            if (e != null) into.Add(e);
        }

        // floor: a minimum total to weight against, so a thinned table still rolls as rarely as written.
        static Reward Entry(List<LootCatalog.EntryDef> pool, System.Random rng, bool unique,
            float floor = 0f, Context ctx = null, List<Reward> more = null)
        {
            // The pool's own weight; every entry here has positive weight from the callers'
            // filters.
            float total = 0f;
            foreach (var e in pool) total += e.Weight;
            // The roll spans the larger of the pool's weight and the floor. Example: pool 4 and
            // floor 10 means a roll from 0 to 10, where anything at 4 or above gives null.
            double roll = rng.NextDouble() * Mathf.Max(total, floor);
            // Defaults to the last entry in case rounding never takes the roll below zero.
            var pick = pool[pool.Count - 1];
            if (roll >= total) return null;   // landed in the floor: nothing this time
            foreach (var e in pool)
            {
                roll -= e.Weight;
                if (roll < 0) { pick = e; break; }
            }
            // A typed entry rolls its parts by the loot context; extra pieces go to `more`.
            if (pick.Type != null)
            {
                // A typed entry cannot be made without a context, so it gives nothing.
                if (ctx == null) return null;
                // The count runs from StackMin to max(StackMin, StackMax) inclusive. Each piece
                // comes from LootExt.OfType; the first is returned, the rest go to more, and they
                // are dropped when more is null.
                int n = rng.Next(pick.StackMin, Math.Max(pick.StackMin, pick.StackMax) + 1);
                Reward first = null;
                // Caps the number of pieces one typed entry can make.
                for (int i = 0; i < n && i < 64; i++)
                {
                    var r = LootExt.OfType(pick.Type, ctx, rng);
                    if (r == null) continue;
                    if (first == null) first = r; else more?.Add(r);
                }
                return first;
            }
            // The prefab is resolved again, so a retired or missing id gives null.
            var prefab = Prefab(pick.Id);
            if (prefab == null) return null;
            // Mirror vows come back as magic jewels.
            if (Jewels.IsMirrorVow(pick.Id))
                return new Reward { Prefab = prefab, Jewel = true, Rarity = ItemRarity.Magic };

            // Next's upper bound is exclusive, so the +1 makes StackMax reachable: 1..3 gives 1, 2
            // or 3.
            int stack = rng.Next(pick.StackMin, pick.StackMax + 1);
            // The item is unique either because the caller asked for it or because it has a unique
            // affix definition.
            bool hasUnique = unique || LootAffixes.HasUnique(pick.Id);
            return new Reward { Prefab = prefab, Stack = stack, Unique = hasUnique, Rarity = hasUnique ? ItemRarity.Unique : ItemRarity.Common };
        }

        static Reward GearReward(Context ctx, List<GameObject> pool, System.Random rng)
        {
            // The prefab is picked uniformly from the pool, and its rarity comes from the same
            // magic-plus roll used for kills.
            if (pool == null || pool.Count == 0) return null;
            var prefab = pool[rng.Next(pool.Count)];
            return new Reward { Prefab = prefab, Gear = true, Rarity = LootRoller.RollMagicPlus(rng, ctx.Level, ctx.Rarity) };
        }

        // A monolith event may hand out one of the monolith-sourced uniques, by a tunable chance.
        public static void SiegeUnique(Player p, Vector3 at, int level)
        {
            // A monolith event at a corrupt stone gives nothing.
            if (MonolithGuards.CorruptStone(at)) return;
            if (p == null || LootSystem.Disabled) return;
            if (!LootSystem.Allows(LootSystem.Group.Uniques, "creature")) return;
            // An unseeded Random, so this roll is not repeatable between clients.
            var rng = new System.Random();
            // A single tunable chance gates the whole unique.
            if (rng.NextDouble() >= Tunables.Of("monolith.unique-chance")) return;

            LootCatalog.Ensure();
            var pool = LootCatalog.Uniques.FindAll(u =>
                u.Weight > 0f && level >= u.MinLevel && level <= u.MaxLevel
                && Array.IndexOf(u.Sources, "monolith") >= 0 && Prefab(u.Id) != null);
            if (pool.Count == 0) return;
            var unique = Entry(pool, rng, unique: true);
            if (unique == null) return;

            // The context takes the biome at the stone, is marked Monolith and uses an event id
            // built from the position.
            Materialize(new Context { Source = "creature", EventId = "monolith:" + at.ToString(), Pos = at + Vector3.up, Level = level,
                Gate = p, Monolith = true, Biome = Heightmap.FindBiome(at).ToString() }, new List<Reward> { unique }, rng);
            Plugin.Log?.LogInfo($"[Monolith] monolith event unique in the reward: {unique.Prefab.name}");
        }

        // Whether a table entry may drop from this source under the loot switches.
        static bool TableAllows(Context ctx, string id)
        {
            // The entry is sorted by what it is: a unique goes to the Uniques switch, a jewel to
            // Gems, gear to Equipment (which also needs a gate and no NoGear), and anything else
            // to Currency. Without an ItemDrop, the entry is refused.
            var prefab = Prefab(id);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return false;
            if (LootAffixes.HasUnique(id)) return LootSystem.Allows(LootSystem.Group.Uniques, ctx.Source);
            if (Jewels.Is(drop.m_itemData)) return LootSystem.Allows(LootSystem.Group.Gems, ctx.Source);
            if (IsGear(prefab))
                return ctx.Gate != null && !ctx.NoGear && LootSystem.Allows(LootSystem.Group.Equipment, ctx.Source);
            return LootSystem.Allows(LootSystem.Group.Currency, ctx.Source);
        }

        static Reward JewelReward(Context ctx, System.Random rng)
        {
            var bases = Jewels.Bases;
            if (bases.Count == 0) return null;
            // The rarity is drawn before the base, and that order fixes what a given seed
            // produces. The white-jewel weight tunable is floored at zero.
            var rarity = LootRoller.RollRarity(rng, ctx.Level, ctx.Rarity, Mathf.Max(0f, Tunables.Of("loot.white-jewel-weight")));
            var prefab = Prefab(bases[rng.Next(bases.Count)].Id);
            if (prefab == null) return null;
            return new Reward { Prefab = prefab, Jewel = true, Rarity = rarity };
        }

        static bool CurrencyOpen(Context ctx, LootSystem.Gate gate, LootCatalog.CurrencyDef c)
        {
            // The check is skipped with no gate, for own-rule families and for LootExt's own rows.
            // Otherwise the currency must pass the gate, using its recipes and the biome of its
            // MinLevel.
            if (gate == LootSystem.Gate.None || LootCatalog.OwnRuleFamilies.Contains(c.Family) || LootExt.IsOwnRow(c.Id)) return true;
            var prefab = Prefab(c.Id);
            if (prefab == null) return false;
            return Passes(ctx.Gate, gate, prefab, RecipesOf(c.Id), BiomeLevels.BiomeAt(c.MinLevel));
        }

        // A family first, by the families' summed weight, then a member of it, leaning to higher
        // tiers as rarity grows.
        static Reward CurrencyReward(Context ctx, System.Random rng)
        {
            // Example of the tier lean: tiers 1 to 3 with curve 0.5 multiply weights by 1, 1.5 and
            // 2.
            var gate = LootSystem.GateOf(LootSystem.Group.Currency);
            var open = LootCatalog.Currency.FindAll(c => c.Weight > 0f && (!c.Corrupted || ctx.Corrupted)
                && CurrencyHere(ctx, c) && CurrencyOpen(ctx, gate, c));
            if (open.Count == 0) return null;

            var families = new Dictionary<string, float>();
            foreach (var def in open)
            {
                // A new family starts from the 0 that TryGetValue gives.
                families.TryGetValue(def.Family, out var w);
                families[def.Family] = w + def.Weight;
            }
            float total = 0f;
            foreach (var w in families.Values) total += w;
            double roll = rng.NextDouble() * total;
            string fam = null;
            foreach (var kv in families)
            {
                roll -= kv.Value;
                if (roll < 0d) { fam = kv.Key; break; }
            }
            // If rounding leaves the roll unspent, the last key enumerated is used.
            if (fam == null)
                foreach (var key in families.Keys) fam = key;

            var inFamily = open.FindAll(c => c.Family == fam);
            // When every member has the same tier, each gets tier 0 below, and the plain weights
            // decide.
            int low = int.MaxValue, high = int.MinValue;
            foreach (var def in inFamily)
            {
                low = Math.Min(low, def.Tier);
                high = Math.Max(high, def.Tier);
            }
            float curve = LootRoller.Curve(ctx.Rarity);
            float sum = 0f;
            var weights = new float[inFamily.Count];
            for (int i = 0; i < inFamily.Count; i++)
            {
                float tier = high > low ? (float)(inFamily[i].Tier - low) / (high - low) : 0f;
                weights[i] = inFamily[i].Weight * (1f + 2f * curve * tier);
                sum += weights[i];
            }
            roll = rng.NextDouble() * sum;
            var chosen = inFamily[inFamily.Count - 1];
            for (int i = 0; i < inFamily.Count; i++)
            {
                roll -= weights[i];
                if (roll < 0d) { chosen = inFamily[i]; break; }
            }
            return CurrencyOf(ctx, chosen, rng);
        }

        // A currency with a maker is built by it (never while simulating); the rest is a plain stack.
        static Reward CurrencyOf(Context ctx, LootCatalog.CurrencyDef chosen, System.Random rng)
        {
            // A currency with a maker is built as ItemData with its custom data copied. While
            // simulating the maker is not called, so such currencies give null in a sim. A maker
            // that throws is logged and also gives null.
            if (LootCatalog.CurrencyMakers.TryGetValue(chosen.Id, out var make))
            {
                ItemDrop.ItemData made = null;
                if (!Simulating)
                {
                    try { made = make(ctx, rng); }
                    catch (Exception e) { LogOnce.Say("[Loot]", $"currency {chosen.Id}: {e.Message}", true); }
                }
                if (made?.m_dropPrefab == null) return null;
                return new Reward
                {
                    Prefab = made.m_dropPrefab, Stack = 1, Gear = false,
                    Data = made.m_customData != null ? new Dictionary<string, string>(made.m_customData) : new Dictionary<string, string>()
                };
            }
            // ObjectDB is read directly; the pools that reach here have already dropped retired
            // ids through CurrencyHere.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(chosen.Id) : null;
            if (prefab == null) return null;
            return new Reward { Prefab = prefab, Stack = rng.Next(chosen.StackMin, chosen.StackMax + 1), Gear = false };
        }

        static bool CurrencyHere(Context ctx, LootCatalog.CurrencyDef c)
        {
            // In order, a currency is refused when: its id is retired; the level is below
            // FromLevel; it belongs to an encounter family while encounters may not start; it is a
            // halls-rooms currency where rooms are blocked; its kinds exclude this source; its
            // world key is unset; or its own place rules exclude the context.
            if (RetiredItems.Is(c.Id) || (c.FromLevel > 0 && ctx.Level < c.FromLevel)) return false;
            if (LootCatalog.EncounterFamilies.Contains(c.Family) && !PassiveTree.Encounters.Encounter.MayStart("treasure map drops")) return false;
            if (c.Family == "halls-rooms" && PassiveTree.Encounters.HallMaps.HallMapDrops.RoomsBlockedAt(ctx.Pos)) return false;
            if (c.Kinds.Length != 0 && Array.IndexOf(c.Kinds, ctx.Source) < 0) return false;
            if (c.WorldKey.Length > 0 && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(c.WorldKey))) return false;
            // Above a height of 3000 counts as the tower, the same test Chest uses.
            if (!c.From(ctx.Biome, ctx.Creature, ctx.Monolith, InMist(ctx), ctx.Pos.y > 3000f)) return false;
            // Finally the currency must have a maker or a live prefab.
            return LootCatalog.CurrencyMakers.ContainsKey(c.Id) || Prefab(c.Id) != null;
        }

        /// <summary>
        /// The kinds a treasure map can name; TreasureMapName and Kept switch on these strings.
        /// </summary>
        public static readonly string[] TreasureKinds = { "weapons", "armour", "currency", "alloys", "runes", "jewellery", "jewels", "gems", "unique", "rooms" };

        // A treasure map's name, built from the kind it is for.
        public static string TreasureMapName(string kind)
        {
            // Each name comes from L.Id with English fallback text; any kind not listed gets the
            // plain name.
            switch (kind)
            {
                case "weapons": return L.Id("enc.tmap.kind.weapons", "Weapon Treasure Map");
                case "armour": return L.Id("enc.tmap.kind.armour", "Armour Treasure Map");
                case "currency": return L.Id("enc.tmap.kind.currency", "Currency Treasure Map");
                case "alloys": return L.Id("enc.tmap.kind.alloys", "Alloy and Glyph Treasure Map");
                case "runes": return L.Id("enc.tmap.kind.runes", "Rune Treasure Map");
                case "jewellery": return L.Id("enc.tmap.kind.jewellery", "Jewellery Treasure Map");
                case "jewels": return L.Id("enc.tmap.kind.jewels", "Jewel Treasure Map");
                case "gems": return L.Id("enc.tmap.kind.gems", "Skill Gem Treasure Map");
                case "rooms": return L.Id("enc.tmap.kind.rooms", "Halls Room Treasure Map");
                case "unique": return L.Id("enc.tmap.kind.unique", "Unique Treasure Map");
                default: return L.Id("enc.tmap.kind.none", "Treasure Map");
            }
        }

        // The kind's catalogue table. Null for a kind the catalogue no longer carries.
        public static LootCatalog.TableDef TreasureTable(string kind)
            => kind == null ? null
               : LootCatalog.Tables.Find(t => t.TreasureKind == kind);

        // One reward of a kind's table, with the table's level band and an optional filter.
        internal static Reward KindEntry(string kind, Context ctx, Func<string, bool> keep, System.Random rng)
        {
            // Only plain entries in the level band that pass keep can be picked, and no floor
            // applies, so a non-empty pool always gives one reward.
            LootCatalog.Ensure();
            var t = TreasureTable(kind);
            if (t == null || ctx == null) return null;
            var pool = t.Entries.FindAll(e => e.Weight > 0f && e.Type == null
                && ctx.Level >= e.MinLevel && ctx.Level <= e.MaxLevel && Rollable(e) && (keep == null || keep(e.Id)));
            if (pool.Count == 0) return null;
            var got = new List<Reward>();
            EntryInto(got, pool, rng, ctx);
            return got.Count > 0 ? got[0] : null;
        }

        // What a treasure map opens into: a boss-style roll kept to the kind, plus the kind's own table.
        public static List<Reward> TreasureRewards(string kind, Context ctx, System.Random rng)
        {
            // A map opens into a reward list, which is empty without a table or a context.
            LootCatalog.Ensure();
            var got = new List<Reward>();
            var t = TreasureTable(kind);
            if (t == null || ctx == null) return got;

            // The unique kind skips the boss roll and gives a single unique from the context's
            // pool.
            if (kind == "unique")
            {
                var pool = UniquePool(ctx);
                if (pool.Count == 0)
                {
                    // Nothing of this level to find: the lowest-levelled uniques, whatever the source.
                    var any = LootCatalog.Uniques.FindAll(e => e.Weight > 0f && Prefab(e.Id) != null);
                    // Example: uniques with MinLevel 5, 5 and 12 give a pool of the two level-5
                    // ones.
                    if (any.Count > 0)
                    {
                        int low = int.MaxValue;
                        foreach (var e in any) low = Mathf.Min(low, e.MinLevel);
                        pool = any.FindAll(e => e.MinLevel == low);
                    }
                }
                var g = pool.Count > 0 ? Entry(pool, rng, unique: true) : null;
                if (g != null) got.Add(g);
                return got;
            }

            // A boss-style roll with Boss false, so there is no boss rarity floor and no kill
            // count. With no creature or chest it matches no tables, NoExtra skips extras, and
            // quantity is scaled by the table's multiplier (1.2 × 3 = 3.6). Only rewards Kept for
            // the kind remain.
            foreach (var f in Roll(new Context
            {
                Source = "boss", Creature = null, Chest = null, Biome = ctx.Biome, Pos = ctx.Pos,
                Level = ctx.Level, Stars = ctx.Stars, Boss = false,
                Quantity = Mathf.Max(0f, ctx.Quantity) * Mathf.Max(0f, t.BossMultiplier),
                Rarity = ctx.Rarity, Gate = ctx.Gate, Corrupted = ctx.Corrupted, NoExtra = true
            }, rng))
                if (Kept(kind, f)) got.Add(f);

            // The kind's own table, level band intact.
            var mine = t.Entries.FindAll(e => e.Weight > 0f
                && ctx.Level >= e.MinLevel && ctx.Level <= e.MaxLevel && Rollable(e));
            // The kind's own table uses its plain chance, with no rarity curve and no floor, for
            // up to 64 attempts.
            if (mine.Count > 0)
            {
                float a = t.Attempts * (t.QuantityAttempts ? Mathf.Max(0f, ctx.Quantity) : 1f);
                int n = Mathf.FloorToInt(a) + (rng.NextDouble() < (a - Mathf.Floor(a)) ? 1 : 0);
                for (int i = 0; i < n && i < 64; i++)
                    if (rng.NextDouble() < Mathf.Clamp01(t.Chance)) EntryInto(got, mine, rng, ctx);
            }
            // A table with a family adds currency draws of that family, using the same attempts
            // and chance.
            if (t.Family.Length > 0)
            {
                float a = t.Attempts * (t.QuantityAttempts ? Mathf.Max(0f, ctx.Quantity) : 1f);
                int n = Mathf.FloorToInt(a) + (rng.NextDouble() < (a - Mathf.Floor(a)) ? 1 : 0);
                for (int i = 0; i < n && i < 64; i++)
                    if (rng.NextDouble() < Mathf.Clamp01(t.Chance))
                    {
                        var r = FamilyReward(ctx, t.Family, rng);
                        if (r != null) got.Add(r);
                    }
            }
            return got;
        }

        // Whether a reward belongs in a treasure map of its kind.
        public static bool Kept(string kind, Reward r)
        {
            // A reward with no prefab or no shared item data belongs to no kind.
            var p = r?.Prefab;
            if (p == null) return false;
            var name = p.name;
            var id = p.GetComponent<ItemDrop>()?.m_itemData;
            var shared = id?.m_shared;
            if (shared == null) return false;
            var cur = LootCatalog.Currency.Find(c => c.Id == name);
            // Maps are never kept, whether by family or by the prefab prefix, so a map cannot hand
            // out another map.
            if (cur?.Family == "maps" || name.StartsWith("PoV_TreasureMap_")) return false;

            // A non-jewel unique counts as gear even without the Gear flag.
            bool gear = r.Gear || (r.Unique && !r.Jewel);
            bool weapon = shared.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon
                or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                or ItemDrop.ItemData.ItemType.Bow;
            bool armour = shared.m_itemType is ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Chest
                or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Shoulder;
            // Ring items, Utility and Trinket count as jewellery only when they are gear, and the
            // weapon and armour kinds exclude them.
            bool rings = gear && (PassiveTree.Gear.State.IsRingItem(id) || shared.m_itemType is ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Trinket);
            bool jewel = r.Jewel || Jewels.Is(id);
            bool gem = cur?.Family == "skill-gems";

            switch (kind)
            {
                // Each kind accepts only its own category.
                case "weapons": return gear && weapon && !rings;
                case "armour": return gear && armour && !rings;
                case "jewellery": return rings;
                case "jewels": return jewel && !r.Unique;
                case "gems": return gem;
                case "rooms": return cur?.Family == "halls-rooms";
                // Currency is any catalogue currency that is not gear, a jewel or a skill gem.
                case "currency": return !gear && !jewel && !gem && cur != null;
                case "runes":
                {
                    var k = Runes.All.Find(x => x.Id == name);
                    return k != null && (k.Cat == Runes.RuneCat.Rune || k.Cat == Runes.RuneCat.Great);
                }
                case "alloys": return name.StartsWith("PT_Alloy") || PassiveTree.RunicCraft.Defs.Glyph(name) != null;
                case "essences": return EssenceRewards.IsEssence(name);
                case "sigils": return EssenceRewards.IsSigil(name);
                default: return false;
            }
        }

        /// <summary>
        /// Enabled recipes per prefab name, keyed by ordinal string comparison; RecipesOf clears it
        /// when the ObjectDB changes.
        /// </summary>
        static readonly Dictionary<string, List<Recipe>> recipesOf
            = new Dictionary<string, List<Recipe>>(StringComparer.Ordinal);
        /// <summary>
        /// Event ids whose chest extras were already given; chestExtrasOrder keeps their insertion
        /// order so the oldest can be evicted.
        /// </summary>
        private static readonly HashSet<string> chestExtrasGiven = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Queue<string> chestExtrasOrder = new Queue<string>();

        // Gear made with an excluded item or ingredient; it drops only when special items are allowed.
        static readonly HashSet<string> special = new HashSet<string>();

        /// <summary>
        /// An item is special when its own name is excluded or any ingredient of this recipe is
        /// excluded.
        /// </summary>
        static bool Special(string name, Recipe r)
            => LootCatalog.Exclude.Contains(name)
               || (r.m_resources != null && Array.Exists(r.m_resources,
                   q => q?.m_resItem != null && LootCatalog.ExcludeIngredients.Contains(q.m_resItem.gameObject.name)));

        // Anything that can be rarity-rolled and is neither a jewel nor a currency.
        static bool IsGear(GameObject prefab)
            => prefab != null && prefab.TryGetComponent(out ItemDrop id)
               && Rarity.CanHave(id.m_itemData) && !Jewels.Is(id.m_itemData) && !Runes.IsCurrency(id.m_itemData);

        // The craftable gear a character may find, by the equipment gate.
        internal static List<GameObject> GearCandidates(Player p, bool anyone = false)
        {
            // Returns null with no ObjectDB, or with no character unless anyone is set.
            var db = ObjectDB.instance;
            if (db == null || (p == null && !anyone)) return null;
            // The recipe count guards against a db swap with the same address.
            if (gearAll == null || gearOf != db || gearRecipeCount != db.m_recipes.Count)
            {
                // The cache and the special set are rebuilt together, so the two always describe
                // the same ObjectDB.
                gearOf = db;
                gearRecipeCount = db.m_recipes.Count;
                gearAll = new List<(GameObject, List<Recipe>)>();
                var index = new Dictionary<string, int>();
                special.Clear();
                foreach (var r in db.m_recipes)
                {
                    var item = r?.m_item;
                    // A disabled recipe is not a drop.
                    if (item == null || !r.m_enabled) continue;
                    if (item.m_itemData?.m_shared == null) continue;
                    // A clone with its drop prefab set is tested, which leaves the prefab's own
                    // item data untouched.
                    var it = item.m_itemData.Clone();
                    it.m_dropPrefab = item.gameObject;
                    if (!Rarity.CanHave(it) || Jewels.Is(it) || Runes.IsCurrency(it)
                        || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) continue;
                    // One entry per prefab: later recipes are appended, and only the first recipe
                    // decides whether the item is special.
                    if (index.TryGetValue(item.gameObject.name, out var at))
                        gearAll[at].recipes.Add(r);
                    else
                    {
                        if (Special(item.gameObject.name, r)) special.Add(item.gameObject.name);
                        index[item.gameObject.name] = gearAll.Count;
                        gearAll.Add((item.gameObject, new List<Recipe> { r }));
                    }
                }
            }
            // The filters below run on every call: special items only when allowed, no rings that
            // drop everywhere (Roll adds those as rings), nothing on LootExt's no-drop list, and
            // the equipment gate, using the biome of the item's craft level.
            var list = new List<GameObject>();
            var specials = LootSystem.SpecialItems;
            foreach (var (prefab, recipes) in gearAll)
                if ((specials || !special.Contains(prefab.name))
                    && !Rings.DropsEverywhere(prefab.name) && !LootExt.NoDrop.Contains(prefab.name)
                    && Passes(p, LootSystem.GateOf(LootSystem.Group.Equipment), prefab, recipes,
                              BiomeLevels.BiomeAt(CraftLevel.OfPrefab(prefab.name))))
                    list.Add(prefab);
            return list;
        }

        static bool Passes(Player p, LootSystem.Gate gate, GameObject prefab,
            List<Recipe> recipes, Heightmap.Biome biome)
        {
            // A null character passes every gate, which is how GearShared builds a pool for
            // anyone.
            switch (gate)
            {
                case LootSystem.Gate.None:
                    return true;
                case LootSystem.Gate.Biome:
                    return p == null || BiomeKnown(p, biome);
                // Under FirstCraft an item must have been crafted once, unless it has no recipe.
                case LootSystem.Gate.FirstCraft:
                    return p == null || recipes == null || recipes.Count == 0
                        || CraftedOnce.Has(p, prefab.name);
                // Any other gate requires the character to know the materials of a recipe, and
                // items without recipes pass.
                default:
                    return p == null || recipes == null || recipes.Count == 0
                        || FullRecipe(p, prefab, recipes);
            }
        }

        // Meadows and None are always known; everything else comes from the character's known biomes.
        static bool BiomeKnown(Player p, Heightmap.Biome b)
            => b == Heightmap.Biome.Meadows || b == Heightmap.Biome.None
                || p.m_knownBiome.Contains(b);

        // The item's recipes, cached by prefab name.
        static List<Recipe> RecipesOf(string prefab)
        {
            // Returns null when there is no ObjectDB.
            var db = ObjectDB.instance;
            if (db == null) return null;
            if (!ReferenceEquals(recipesDb, db)) { recipesDb = db; recipesOf.Clear(); }
            if (!recipesOf.TryGetValue(prefab, out var list))
            {
                list = new List<Recipe>();
                foreach (var r in db.m_recipes)
                    if (r != null && r.m_enabled && r.m_item != null && r.m_item.gameObject.name == prefab)
                        list.Add(r);
                recipesOf[prefab] = list;
            }
            return list;
        }

        // Whether the character knows the materials of any of the recipes.
        internal static bool FullRecipe(Player p, GameObject prefab, List<Recipe> recipes)
        {
            // True when any recipe's materials are known. A recipe that throws is logged and
            // counts as not known.
            var shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (p == null || shared == null || recipes == null) return false;
            foreach (var r in recipes)
            {
                try
                {
                    if (r != null && MaterialsKnown(p, r)) return true;
                }
                catch (Exception e) { LogOnce.Say("[Loot]", $"recipe check {prefab.name}: {e.Message}", true); }
            }
            return false;
        }

        static bool MaterialsKnown(Player p, Recipe r)
        {
            // An item tied to DLC needs that DLC installed before any recipe of it counts.
            var dlc = r.m_item?.m_itemData?.m_shared?.m_dlc;
            if (!string.IsNullOrEmpty(dlc) && (DLCMan.instance == null || !DLCMan.instance.IsDLCInstalled(dlc)))
                return false;
            // A recipe with no ingredients is free, and free is craftable.
            if (r.m_resources == null) return true;
            bool any = false, all = true;
            foreach (var q in r.m_resources)
            {
                // Null, zero-amount and upgrade-only resources are skipped. When all are skipped,
                // an all-ingredients recipe passes and a one-ingredient recipe fails.
                if (q?.m_resItem == null || q.m_amount <= 0 || q.m_upgraderResource) continue;
                var known = p.m_knownMaterial.Contains(q.m_resItem.m_itemData.m_shared.m_name);
                any |= known; all &= known;
            }
            // A recipe that needs only one ingredient passes on any known material; the others
            // need all of them.
            return r.m_requireOnlyOneIngredient ? any : all;
        }

        internal static bool FullRecipe(Player p, string prefabName)
        {
            // This path matches recipes by prefab reference and does not cache them.
            var db = ObjectDB.instance;
            var prefab = db != null ? db.GetItemPrefab(prefabName) : null;
            if (prefab == null) return false;
            var recipes = new List<Recipe>();
            foreach (var r in db.m_recipes)
                if (r != null && r.m_enabled && r.m_item != null && r.m_item.gameObject == prefab)
                    recipes.Add(r);
            return FullRecipe(p, prefab, recipes);
        }

        // Turns rolled rewards into items: stacks plain drops, rolls gear, jewels and uniques,
        // applies corruption in corrupted places, and adds a place's chest extras once per chest.
        public static List<ItemDrop.ItemData> Materialize(Context ctx, List<Reward> rewards, System.Random rng)
        {
            // Items come out in reward order, with plain stacks merged along the way.
            var items = new List<ItemDrop.ItemData>();
            // Extras are considered once per context, because the flag is cleared first, and once
            // per event id through FirstChestExtra.
            if (ctx != null && ctx.ChestExtrasDue)
            {
                ctx.ChestExtrasDue = false;
                if (ChestExtra != null && FirstChestExtra(ctx.EventId))
                {
                    var extra = new List<Reward>();
                    // A handler that throws is logged; whatever it added before throwing is kept.
                    try { ChestExtra(ctx, extra); }
                    catch (Exception e) { LogOnce.Say("[Loot]", $"a place's chest extras: {e.Message}", true); }
                    if (extra.Count > 0)
                    {
                        // A new list is built, so the caller's reward list is not changed.
                        var all = new List<Reward>();
                        if (rewards != null) all.AddRange(rewards);
                        all.AddRange(extra);
                        rewards = all;
                    }
                }
            }

            foreach (var r in rewards)
            {
                // Nothing is made for a reward that has no prefab, is retired, or is a gem item
                // that may not drop.
                if (r?.Prefab == null || RetiredItems.Is(r.Prefab.name) || !PassiveTree.Gems.GemItems.Drops(r.Prefab.name)) continue;
                var drop = r.Prefab.GetComponent<ItemDrop>();
                if (drop == null) continue;
                // Plain rewards without custom data merge into an earlier item of the same prefab
                // while the stack fits. Example: max 50, holding 45, adding 10 starts a new item.
                if (!r.Gear && !r.Jewel && r.Data == null)
                {
                    var same = items.Find(x => x.m_dropPrefab == r.Prefab && x.m_stack + r.Stack <= x.m_shared.m_maxStackSize);
                    if (same != null)
                    {
                        same.m_stack += r.Stack;
                        Count(ctx, r, same);
                        continue;
                    }
                }

                // Each reward gets a fresh clone of the prefab's item data.
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = r.Prefab;
                item.m_stack = Mathf.Max(1, r.Stack);
                // Implicits are rolled first, then the item is set to quality 1 at full durability
                // and stamped with the world level.
                Implicits.Roll(item, rng, true);
                item.m_quality = 1;
                item.m_durability = item.GetMaxDurability();
                item.m_worldLevel = (byte)Game.m_worldLevel;
                PassiveTree.Gems.GemItems.OnDropped(item, ctx.Level);
                // The custom data is copied so the item does not share a dictionary with the
                // prefab's data.
                item.m_customData = item.m_customData == null
                    ? new Dictionary<string, string>()
                    : new Dictionary<string, string>(item.m_customData);
                if (r.Data != null)
                    foreach (var kv in r.Data) item.m_customData[kv.Key] = kv.Value;
                // A mirror totem that carries no level takes the context's level.
                if (PassiveTree.Encounters.Mirror.MirrorTotem.Is(item) && PassiveTree.Encounters.Mirror.MirrorTotem.LevelOf(item) <= 0)
                    PassiveTree.Encounters.Mirror.MirrorTotem.Set(item, ctx.Level, null);

                // Mirror vows get a level and affixes here, not a gear roll.
                if (Jewels.IsMirrorVow(r.Prefab.name))
                {
                    UniqueLevel.Set(item, ctx.Level);
                    LootAffixes.EnsureRolled(item, false);
                }
                else if (r.Gear)
                {
                    LootRoller.Generate(item, ctx.Level, r.Rarity, ctx.Rarity, rng, ctx.Source, out _);
                    ItemSockets.Roll(item, rng);
                }
                else if (r.Jewel)
                    LootRoller.Generate(item, ctx.Level, r.Rarity, ctx.Rarity, rng, ctx.Source, out _);
                else if (r.Unique)
                {
                    // A plain unique takes its level only when it has no gear envelope.
                    Rarity.Set(item, ItemRarity.Unique);
                    if (!GearEnvelope.Has(item)) UniqueLevel.Set(item, ctx.Level);
                    LootAffixes.EnsureRolled(item, false);
                }

                // Uniques and jewels without an envelope take the context level here, whichever
                // branch they came through.
                if (!GearEnvelope.Has(item) && (r.Unique || r.Jewel || Rarity.Of(item) == ItemRarity.Unique))
                    UniqueLevel.Set(item, ctx.Level);

                // Corruption applies in corrupted contexts or inside corrupt zones, to anything
                // that can have a rarity except mirror vows.
                if (!Jewels.IsMirrorVow(item?.m_dropPrefab?.name) && Rarity.CanHave(item)
                    && (ctx.Corrupted || CorruptZones.Inside(ctx.Pos)))
                {
                    // The Womb jewel is exempt from the corruption roll but is still marked. A
                    // Destroy outcome removes the item from the drop.
                    if (item.m_dropPrefab.name != "PT_Jewel_WombOfCorruption" && (r.Gear || r.Jewel || r.Unique)
                        && ItemCorruption.Corrupt(item, rng, true, true) == ItemCorruption.Outcome.Destroy)
                        continue;
                    ItemCorruption.Set(item);
                }

                // Each item is born and counted just before it is added to the list.
                Identify.Birth(item);
                Count(ctx, r, item);
                items.Add(item);
            }
            return items;
        }

        static void Count(Context ctx, Reward r, ItemDrop.ItemData it)
        {
            // Counts only while Link is collecting; an empty source is recorded as "other".
            if (!Link.Collecting || r?.Prefab == null) return;
            string source = string.IsNullOrEmpty(ctx.Source) ? "other" : ctx.Source;
            if (r.Unique)
            {
                Link.Count($"loot.{source}.unique", 1);
                Link.Count($"loot.unique.{r.Prefab.name}", 1);
                return;
            }
            if (r.Gear)
            {
                Link.Count($"loot.{source}.gear.{Rarity.Of(it)}", 1);
                Link.Count($"loot.sockets.{ItemSockets.Count(it)}", 1);
                // The level bucket rounds down to 25: level 67 is counted as "loot.gear.lvl50".
                Link.Count("loot.gear.lvl" + (ctx.Level / 25 * 25), 1);
                return;
            }
            if (r.Jewel)
            {
                Link.Count($"loot.{source}.jewel.{Rarity.Of(it)}", 1);
                return;
            }
            // Currency counts its stack, at least 1.
            Link.Count($"loot.cur.{r.Prefab.name}", Mathf.Max(1, r.Stack));
            RuneStats.Dropped(r.Prefab.name, r.Stack);
        }

        // Drops the items around a point, each marked fresh so it is not picked up at once.
        static void Spawn(Vector3 pos, List<ItemDrop.ItemData> items)
        {
            foreach (var item in items)
            {
                // Each item lands half a unit up, within 0.4 of the point. The scatter and spin
                // use Unity's random, not the seeded rng, so only the rewards repeat between runs.
                var at = pos + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.4f;
                var d = ItemDrop.DropItem(item, item.m_stack, at,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                // The fresh flag lives on the drop's ZDO, where the Fresh patch reads it.
                d?.m_nview?.GetZDO()?.Set(FreshKey, true);
            }
        }

        // One gear reward for an outside maker, filtered, within the context's level.
        internal static Reward GearFor(Context ctx, Func<GameObject, bool> filter, System.Random rng)
        {
            // Needs a gate character. Gear whose craft level is above the context level is left
            // out, with a limit of at least 1.
            var pool = ctx.Gate != null ? GearPool(ctx.Gate) : null;
            if (pool == null) return null;
            var p = pool.FindAll(g => (filter == null || filter(g))
                && !(CraftLevel.OfPrefab(g.name) > Math.Max(1, ctx.Level)));
            return GearReward(ctx, p, rng);
        }
        // The gear kinds themselves, for a maker that walks every kind.
        internal static List<GameObject> GearKinds(Player p, int level, Func<GameObject, bool> filter)
        {
            // Gives an empty list with no character; otherwise applies the same filter and level
            // limit as GearFor.
            var pool = p != null ? GearPool(p) : null;
            return pool == null ? new List<GameObject>() : pool.FindAll(g =>
                (filter == null || filter(g)) && !(CraftLevel.OfPrefab(g.name) > Math.Max(1, level)));
        }
        /// <summary>
        /// Built with no character, so no gate applies. Still gives an empty list with no ObjectDB.
        /// </summary>
        internal static List<GameObject> GearShared(int level, Func<GameObject, bool> filter)
            => GearCandidates(null, anyone: true)?.FindAll(g =>
                (filter == null || filter(g))
                && !(CraftLevel.OfPrefab(g.name) > Math.Max(1, level)))
               ?? new List<GameObject>();

        // One currency out of the same weighted table kills use.
        internal static Reward CurrencyFor(Context ctx, System.Random rng) => CurrencyReward(ctx, rng);

        /// <summary>
        /// Gives one jewel base at a rolled rarity, the same as Roll makes.
        /// </summary>
        internal static Reward JewelFor(Context ctx, System.Random rng) => JewelReward(ctx, rng);

        // One currency among those a filter keeps, by plain weight.
        internal static Reward CurrencyWhere(Context ctx, Func<LootCatalog.CurrencyDef, bool> keep, System.Random rng)
        {
            // Uses plain weight, without the tier lean CurrencyReward applies, among open
            // currencies that pass keep.
            LootCatalog.Ensure();
            var gate = LootSystem.GateOf(LootSystem.Group.Currency);
            var pool = LootCatalog.Currency.FindAll(c => c.Weight > 0f && (!c.Corrupted || ctx.Corrupted)
                && CurrencyHere(ctx, c) && CurrencyOpen(ctx, gate, c) && (keep == null || keep(c)));
            if (pool.Count == 0) return null;
            float total = 0f;
            foreach (var def in pool) total += def.Weight;
            double roll = rng.NextDouble() * total;
            var pick = pool[pool.Count - 1];
            foreach (var def in pool)
            {
                roll -= def.Weight;
                if (roll < 0d) { pick = def; break; }
            }
            return CurrencyOf(ctx, pick, rng);
        }

        // The unique pool a context rolls against, optionally filtered by prefab.
        internal static List<LootCatalog.EntryDef> UniquesFor(Context ctx, Func<GameObject, bool> filter)
        {
            // The pool is the same one Roll uses for this context; when given, the filter is
            // applied to each entry's prefab.
            var own = UniquePool(ctx);
            List<LootCatalog.EntryDef> def;
            if (filter != null)
            {
                def = own.FindAll(u =>
                {
                    var p = Prefab(u.Id);
                    return p != null && filter(p);
                });
            }
            else
            {
                def = own;
            }
            return def;
        }

        /// <summary>
        /// Returns null for a missing or empty pool; otherwise gives a unique with no floor.
        /// </summary>
        internal static Reward UniqueOf(List<LootCatalog.EntryDef> pool, System.Random rng)
            => pool == null || pool.Count == 0 ? null : Entry(pool, rng, unique: true);

        /// <summary>
        /// Used when items are dropped from outside this class, so they also carry the fresh flag.
        /// </summary>
        internal static void SpawnFresh(Vector3 at, List<ItemDrop.ItemData> items) => Spawn(at, items);

        // Seed from string (stable hash, same result on every client).
        internal static int SeedOf(string s) => Seed(s);

        /// <summary>
        /// Returns null for retired ids, like every lookup here.
        /// </summary>
        internal static GameObject ItemPrefab(string id) => Prefab(id);

        /// <summary>
        /// Starts at 17 and sets h = h × 31 + char, wrapping on overflow. Example: "ab" gives 17 ×
        /// 31 + 97 = 624, then 624 × 31 + 98 = 19442. A null string gives 17.
        /// </summary>
        static int Seed(string s)
        {
            int h = 17;
            foreach (char ch in s ?? "")
                h = h * 31 + ch;
            return h;
        }

        // Rolls a kill and drops the rewards where it happened.
        static void Grant(string source, string eventId, Vector3 pos, int level, int stars,
            string prefab, float mods = 0f, bool corrupted = false, bool noGear = false, bool monolith = false,
            string content = null, string element = null)
        {
            // Nothing is spawned or logged when the kill yields no items.
            var items = KillItems(source, eventId, pos, level, stars, prefab, mods, corrupted, noGear, monolith, content, element, out var ctx);
            if (items == null || items.Count == 0) return;
            Spawn(pos, items);
            Plugin.Log?.LogInfo($"[Loot] {ctx?.Source} {prefab} lvl {ctx?.Level} ★{stars}: {items.Count} rewards");
        }
        // The same kill as Grant, returned instead of spawned.
        internal static List<ItemDrop.ItemData> KillItems(string source, string eventId, Vector3 pos, int level,
            int stars, string prefab, float mods, bool corrupted, bool noGear, bool monolith, out Context ctx)
            => KillItems(source, eventId, pos, level, stars, prefab, mods, corrupted, noGear, monolith, null, out ctx);
        // With the content tag the body carried.
        internal static List<ItemDrop.ItemData> KillItems(string source, string eventId, Vector3 pos, int level,
            int stars, string prefab, float mods, bool corrupted, bool noGear, bool monolith, string content, out Context ctx)
            => KillItems(source, eventId, pos, level, stars, prefab, mods, corrupted, noGear, monolith, content, null, out ctx);
        // With the content tag and the elite's element.
        internal static List<ItemDrop.ItemData> KillItems(string source, string eventId, Vector3 pos, int level,
            int stars, string prefab, float mods, bool corrupted, bool noGear, bool monolith, string content,
            string element, out Context ctx)
        {
            // ctx is null on every early return, so callers must check it.
            ctx = null;
            var me = Player.m_localPlayer;
            // The roll needs a local player, because the rewards are for this client's character.
            if (me == null || LootSystem.Disabled) return null;

            // A rule for another mod's creature is read first: it re-homes the roll before it is made.
            var rule = LootExt.RuleOf(prefab);
            // The rule can change the source, set a positive level, and add NoGear, all before the
            // context is built.
            if (rule != null)
            {
                if (!string.IsNullOrEmpty(rule.Source)) source = rule.Source;
                if (rule.Level > 0) level = rule.Level;
                noGear |= rule.NoGear;
            }

            // The biome is read at the kill position.
            ctx = KillContext(me, source, eventId, pos, Heightmap.FindBiome(pos), level, stars, prefab, mods, corrupted, noGear, monolith);
            // The creature's own element beats where it was found.
            if (!string.IsNullOrEmpty(element)) ctx.Element = element;
            // The rule's quantity and rarity are added after the context is built; quantity is
            // floored at zero.
            if (rule != null)
            {
                ctx.Quantity = Mathf.Max(0f, ctx.Quantity + rule.Quantity);
                ctx.Rarity += rule.Rarity;
            }

            // Handlers run before the seed is taken, so a handler that changes EventId changes the
            // roll.
            KillScope?.Invoke(ctx);

            var decided = ContentRules.Scope(ctx, ContentRules.Parse(content), me);
            // Seeding from the event id makes the same kill give the same rewards on any client.
            var rng = new System.Random(Seed(ctx.EventId));
            // A rule that is not Standard skips the normal roll and leaves the rewards to
            // LootExt.Bound.
            var rewards = rule != null && !rule.Standard ? new List<Reward>() : Roll(ctx, rng);
            // The steps run in a fixed order: bounding, content extras, making items, star
            // rewards, the KillExtra event, then the rule's own Extra (which is logged if it
            // throws). After that come the gold bonus and, last, the loot filter, so the filter
            // sees everything.
            LootExt.Bound(ctx, rng, rewards, rule);
            ContentRules.Extras(ctx, decided, rng, rewards);
            var items = Materialize(ctx, rewards, rng);
            StarKillRewards.Award(ctx, items);
            KillExtra?.Invoke(ctx, items);
            if (rule != null && rule.Extra != null)
                try { rule.Extra(ctx, items); }
                catch (Exception e) { LogOnce.Say("[Loot]", $"a mod's drop rule of {prefab}: {e.Message}", true); }
            GoldFound.Grow(items, GoldFound.Bonus(me), rng);
            Unfiltered(items);
            return items;
        }

        // Asked of every kill context before it is rolled.
        public static event Action<Context> KillScope;

        // One of the uniques listed in the creature's own tables.
        internal static Reward TableUnique(string creature, System.Random rng)
        {
            // Gives a unique from the tables that list this creature; nothing without a creature
            // name or a unique.
            if (string.IsNullOrEmpty(creature)) return null;
            LootCatalog.Ensure();
            var pool = new List<LootCatalog.EntryDef>();
            foreach (var t in LootCatalog.Tables)
                if (Array.IndexOf(t.Creatures, creature) >= 0)
                    pool.AddRange(t.Entries.FindAll(e => e.Weight > 0f && IsUniqueItem(e.Id) && Prefab(e.Id) != null));
            return pool.Count == 0 ? null : Entry(pool, rng, unique: true);
        }

        // A kill's drops, after they are made: another mod may add, remove or change them.
        public static event Action<Context, List<ItemDrop.ItemData>> KillExtra;

        // A place's own scope for a chest context, and its extras over the rolled list.
        public static event Action<Context> ChestScope;
        /// <summary>
        /// Handlers may append Reward entries to the list; Materialize runs them once per chest
        /// event.
        /// </summary>
        public static event Action<Context, List<Reward>> ChestExtra;

        internal static Context Chested(Context ctx)
        {
            // Runs the place's scope, logging any throw, and marks the context so its first
            // Materialize adds extras.
            if (ctx == null) return null;
            try { ChestScope?.Invoke(ctx); }
            catch (Exception e) { LogOnce.Say("[Loot]", $"a place's chest scope: {e.Message}", true); }
            ctx.ChestExtrasDue = true;
            return ctx;
        }

        // Chest extras are given once per event id; the last 512 ids are remembered.
        static bool FirstChestExtra(string eventId)
        {
            // An empty event id has nothing to remember it by, so extras are always given.
            if (string.IsNullOrEmpty(eventId)) return true;
            // Add returns false for an id already given.
            if (!chestExtrasGiven.Add(eventId)) return false;
            chestExtrasOrder.Enqueue(eventId);
            // The set is kept at 512 ids by evicting the oldest.
            if (chestExtrasOrder.Count > 512)
                chestExtrasGiven.Remove(chestExtrasOrder.Dequeue());
            return true;
        }

        /// <summary>
        /// Raise the events directly, without a kill.
        /// </summary>
        internal static void TestScope(Context ctx) => KillScope?.Invoke(ctx);

        internal static void TestExtra(Context ctx, List<ItemDrop.ItemData> items) => KillExtra?.Invoke(ctx, items);

        internal static Context KillContext(Player me, string source, string eventId, Vector3 pos,
            Heightmap.Biome biome, int level, int stars, string prefab, float mods = 0f,
            bool corrupted = false, bool noGear = false, bool monolith = false)
        {
            // Example: quantity stat 0.2, 2 loot stars, QuantityPerStar 0.5, star scale 1 and mods
            // 0.1 give 1 + 0.2 + 1 + 0.1 = 2.3. Creature and elite kills are then multiplied by
            // the difficulty factor. Bosses ignore the star scale.
            var ctx = new Context
            {
                Source = source, EventId = eventId, Pos = pos, Level = level, Stars = stars,
                Boss = source == "boss", Creature = prefab, Gate = me, Corrupted = corrupted,
                NoGear = noGear, Monolith = monolith, Biome = biome.ToString()
            };
            float q = Mathf.Max(0f, ElementalBonuses.Read(me, Stat.ItemQuantityPct));
            float r = Mathf.Max(0f, ElementalBonuses.Read(me, Stat.ItemRarityPct));
            float starScale = source == "boss" ? 1f : LootDifficulty.StarScale;
            int lootStars = CreatureStars.LootStars(stars);
            ctx.Quantity = 1f + q + lootStars * LootCatalog.QuantityPerStar * starScale + Mathf.Max(0f, mods);
            ctx.Rarity = r + lootStars * LootCatalog.RarityPerStar * starScale;
            if (source == "creature" || source == "elite")
                ctx.Quantity *= LootDifficulty.Factor;
            return ctx;
        }

        // Removes what the loot filter blocks; returns how many were removed.
        internal static int Unfiltered(List<ItemDrop.ItemData> items)
            => items.RemoveAll(it => it?.m_dropPrefab != null && LootFilter.Blocked(it.m_dropPrefab.name));

        // A kill credited to another peer is rolled on that peer's client.
        static void Register()
        {
            // Registers once per ZRoutedRpc instance, so a new instance gets the handler again.
            if (ZRoutedRpc.instance == null || ReferenceEquals(registered, ZRoutedRpc.instance)) return;
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (sender, pkg) =>
            {
                try
                {
                    // Fields are read in the order OnDeath writes them.
                    string source = pkg.ReadString();
                    string eventId = pkg.ReadString();
                    Vector3 pos = pkg.ReadVector3();
                    int level = pkg.ReadInt();
                    int stars = pkg.ReadInt();
                    string prefab = pkg.ReadString();
                    // The fields from mods onward are read only while bytes remain, so a shorter
                    // package gets the defaults.
                    float mods = pkg.GetPos() < pkg.Size() ? pkg.ReadSingle() : 0f;
                    bool corrupted = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
                    bool noGear = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
                    bool monolith = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
                    string content = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : null;
                    string element = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : null;
                    // The kill is granted on this client, which holds the credited player.
                    Grant(source, eventId, pos, level, stars, prefab, mods, corrupted, noGear, monolith, content, element);
                }
                catch (Exception e) { LogOnce.Say("[Loot]", $"reward from another peer: {e.Message}", true); }
            });
            registered = ZRoutedRpc.instance;
        }

        internal static Context ChestContext(Player p, bool dungeon, Heightmap.Biome biome, Vector3 pos, string eventId)
        {
            // The level follows the biome. Quantity and rarity come from the current progress
            // stats, each floored at zero.
            var stats = Progress.Current?.Stats;
            return Chested(new Context
            {
                Source = dungeon ? "dungeon-chest" : "chest", EventId = eventId, Pos = pos,
                Level = BiomeLevels.Now(biome), Gate = p, Biome = biome.ToString(),
                Quantity = 1f + Mathf.Max(0f, stats?.Get(Stat.ChestQuantityPct) ?? 0f),
                Rarity = Mathf.Max(0f, stats?.Get(Stat.ChestRarityPct) ?? 0f)
            });
        }

        internal static void Chest(Container c)
        {
            try
            {
                // Any throw in here is logged and ends the chest quietly.
                if (c == null || LootSystem.Disabled) return;
                var nv = c.m_nview;
                var zdo = nv != null ? nv.GetZDO() : null;
                // The done flag is set before rolling, so a chest is never rolled twice, even when
                // rolling fails.
                if (zdo == null || zdo.GetBool(DoneKey, false)) return;
                zdo.Set(DoneKey, true);

                var p = Player.m_localPlayer;
                // A chest above a height of 3000 counts as a dungeon chest.
                var tower = c.transform.position.y > 3000f;
                var biome = WorldChests.BiomeOf(c);
                var pos = c.transform.position;
                // The event id uses the chest's ZDO id, which seeds the roll and keys the chest
                // extras.
                var ctx = ChestContext(p, tower, biome, pos, "chest:" + zdo.m_uid);
                // The chest's prefab picks its chest tables.
                ctx.Chest = Utils.GetPrefabName(c.gameObject);
                // The chest rng is seeded the same way as kills.
                var rng = new System.Random(Seed(ctx.EventId));
                var placeRule = ContentRules.Scope(ctx, ContentRules.At(ctx.Pos), Player.m_localPlayer);
                var rewards = Roll(ctx, rng);
                // A place has no mod-creature rule, so LootExt.Bound is passed none.
                LootExt.Bound(ctx, rng, rewards, null);   // no mod-creature rule at a place
                ContentRules.Extras(ctx, placeRule, rng, rewards);
                var items = Materialize(ctx, rewards, rng);
                var inv = c.GetInventory();
                foreach (var item in items)
                {
                    Identify.Birth(item);
                    // An item that does not fit in the chest is dropped just above it.
                    if (!inv.AddItem(item))
                        ItemDrop.DropItem(item, item.m_stack, c.transform.position + Vector3.up, Quaternion.identity);
                }
                // The container is saved only when something was added.
                if (items.Count > 0) c.Save();
            }
            catch (Exception e) { LogOnce.Say("[Loot]", $"dungeon chest: {e.Message}", true); }
        }

        /// <summary>
        /// The inputs of one roll, passed from the kill or chest path through Roll and Materialize.
        /// </summary>
        public sealed class Context
        {
            /// <summary>
            /// The values used here are creature, elite, boss, chest and dungeon-chest.
            /// </summary>
            public string Source;
            /// <summary>
            /// Seeds the rng and keys the chest extras.
            /// </summary>
            public string EventId;
            public string Creature;
            public string Biome;
            public Vector3 Pos;
            public string Chest;
            public int Level;
            public int Stars;
            public bool Boss;
            public float Rarity;
            /// <summary>
            /// The character whose gates, stats and unique keys apply; it can be null.
            /// </summary>
            public Player Gate;
            public bool Corrupted;
            public bool NoGear;
            public bool Monolith;
            public bool NoExtra;
            /// <summary>
            /// Set by Chested and cleared by the first Materialize that sees it.
            /// </summary>
            internal bool ChestExtrasDue;
            public float GearInc;
            public float CurrencyInc;
            public float JewelInc;
            public float GlyphInc;
            public string Element;
            /// <summary>
            /// The quantity multiplier; Roll treats negative values as zero.
            /// </summary>
            public float Quantity = 1f;
        }

        /// <summary>
        /// One rolled reward, not yet made into an item.
        /// </summary>
        public sealed class Reward
        {
            public GameObject Prefab;
            public ItemRarity Rarity;
            public bool Gear;
            public bool Unique;
            public bool Jewel;
            /// <summary>
            /// Set only for maker-built currency; non-null Data stops Materialize from merging the
            /// stack.
            /// </summary>
            public Dictionary<string, string> Data;
            /// <summary>
            /// Read as the stack size for plain items; Materialize makes it at least 1.
            /// </summary>
            public int Stack = 1;
        }

        // A freshly spawned drop is not auto-picked up for a moment.
        [HarmonyPatch(typeof(ItemDrop), "CanPickup")]
        private static class Fresh
        {
            private static void Postfix(ItemDrop __instance, bool autoPickupDelay, ref bool __result)
            {
                // Only auto pickup is refused, and only within FreshFor seconds of spawning; a
                // manual pickup is unaffected.
                if (!__result || !autoPickupDelay || Time.time - __instance.m_spawnTime >= FreshFor) return;
                var zdo = __instance.m_nview != null && __instance.m_nview.IsValid() ? __instance.m_nview.GetZDO() : null;
                if (zdo != null && zdo.GetBool(FreshKey, false)) __result = false;
            }
        }

        // Rolls a creature's kill loot once, on its owner; a kill credited to another player is
        // sent to that player's client.
        [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        private static class OnDeath
        {
            /// <summary>
            /// Any throw is logged and ends this kill quietly.
            /// </summary>
            private static void Postfix(CharacterDrop __instance)
            {
                try
                {
                    var ch = __instance != null
                        ? (__instance.m_character != null ? __instance.m_character : __instance.GetComponent<Character>())
                        : null;
                    // Players, tamed and summoned creatures, monolith minions, burial ship mobs
                    // and halls bosses outside a room map give no loot.
                    if (ch == null || ch.IsPlayer() || ch.IsTamed() || TamingHunting.IsSummoned(ch) || MonolithBoss.IsMinion(ch)
                        || PassiveTree.Encounters.BurialShip.IsMob(ch)
                        || (PassiveTree.Encounters.Halls.HallsBosses.Is(ch) && !PassiveTree.Encounters.Halls.HallsBosses.InRoomMap(ch)))
                        return;

                    bool noGear = false;
                    // A guard of a corrupt stone is not marked Monolith.
                    bool monolith = MonolithGuards.GuardKeyOf(ch) != null && !MonolithGuards.GuardOfCorrupt(ch);
                    bool corrupted = BlightMist.IsBlighted(ch) || CorruptMap.InsideAny(ch.transform.position);

                    var nview = ch.m_nview;
                    // Only the owner of the body rolls, so one kill is handled on one client.
                    if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                    var zdo = nview.GetZDO();
                    // The done flag stops a second roll, whether from the owner or from a later
                    // change of owner.
                    if (zdo == null || zdo.GetBool(DoneKey, false)) return;
                    zdo.Set(DoneKey, true);
                    // The flag is set even when loot is off, so the body does not pay out later.
                    if (LootSystem.Disabled) return;

                    // With no credited killer, no reward is given.
                    var killer = KillCredit.OfKill(ch);
                    if (killer == null) return;

                    KillRewardRolls++;
                    LastKillRewarded = Utils.GetPrefabName(ch.gameObject);
                    PassiveTree.Encounters.Mirror.MirrorTotem.Killed(ch, killer);
                    if (!PassiveTree.Encounters.Halls.HallsBosses.Is(ch))
                        FirstKillGifts.Announce(ch, Utils.GetPrefabName(ch.gameObject), CreatureLevels.Combat(ch));

                    int stars = CreatureStars.Of(ch);
                    bool hallsBoss = PassiveTree.Encounters.Halls.HallsBosses.Is(ch);
                    // A real boss or halls boss is "boss", a starred creature is "elite", and
                    // anything else is "creature".
                    string source = CreatureStars.RealBoss(ch) || hallsBoss ? "boss" : stars > 0 ? "elite" : "creature";
                    int level = CreatureLevels.Combat(ch);
                    string prefab = Utils.GetPrefabName(ch.gameObject);
                    // A halls boss rolls as its donor prefab.
                    if (hallsBoss) prefab = PassiveTree.Encounters.Halls.HallsBosses.DonorOf(prefab);
                    string tag = KillTag == null ? "" : KillTag(ch) ?? "";
                    // The mod reward share is scaled by the star scale, except for real bosses.
                    float mods = RarityRoll.ModRewardShare(ch, 8) * (CreatureStars.RealBoss(ch) ? 1f : LootDifficulty.StarScale);
                    string content = ContentRules.LootTag(ch);
                    string element = ElementalEssences.Of(ch)?.Family ?? "";

                    // A kill credited to someone else is packed and sent to that player's owner
                    // peer; the local path is skipped.
                    if (killer != Player.m_localPlayer)
                    {
                        Register();
                        var pkg = new ZPackage();
                        pkg.Write(source);
                        // The event id is built the same way as the local path below, so the seed
                        // matches.
                        pkg.Write("kill:" + zdo.m_uid + tag);
                        pkg.Write(ch.transform.position);
                        pkg.Write(level);
                        pkg.Write(stars);
                        pkg.Write(prefab);
                        pkg.Write(mods);
                        pkg.Write(corrupted);
                        pkg.Write(noGear);
                        pkg.Write(monolith);
                        pkg.Write(content ?? "");
                        pkg.Write(element);
                        // Sent to the peer that owns the killer, where the RPC handler calls
                        // Grant.
                        ZRoutedRpc.instance?.InvokeRoutedRPC(killer.GetOwner(), Rpc, pkg);
                        return;
                    }
                    Grant(source, "kill:" + zdo.m_uid + tag, ch.transform.position, level, stars, prefab,
                        mods, corrupted, noGear, monolith, content, element);
                }
                catch (Exception e) { LogOnce.Say("[Loot]", $"kill reward: {e.Message}", true); }
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class OnGameStart
        {
            private static void Postfix()
            {
                // Registering at game start lets this client receive kills credited to it.
                LootDrops.Register();
            }
        }
    }
}
