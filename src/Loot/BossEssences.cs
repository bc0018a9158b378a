/*
 * Turns boss essence rune ids into a boss family and a stage, and uses them to add one random boss
 * property to magic or rare gear. Parse splits the id, and Why checks the item in order and
 * returns the first reason it fails. Candidates then filters the family's pool by tags, allowed
 * tiers, free place and group. Apply copies the envelope, removes earlier essence properties,
 * picks a row uniformly and a tier by tunable weight, and writes the result. Each stage starts at
 * the level of a biome, and a boss's lowest stage comes from its home biome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// Rune id is <c>PT_EssenceOf&lt;Boss&gt;[_&lt;Stage&gt;]</c>; the stage is optional and defaults to the boss's
    /// lowest state.
    /// </summary>
    public static class BossEssences
    {
        /// <summary>
        /// None marks a failed parse. The declared order is relied on by the stage comparisons in
        /// Parse and Stages.
        /// </summary>
        public enum Stage { None, Faded, Smouldering, Raging, Undying }

        /// <summary>
        /// Keyed by family id; a family present here counts as a boss in Parse even if it is
        /// missing from Families.
        /// </summary>
        internal static readonly Dictionary<string, List<LootCatalog.AffixDef>> Pools = new Dictionary<string, List<LootCatalog.AffixDef>>();

        /// <summary>
        /// The level at which each stage begins; Faded and None both begin at 1.
        /// </summary>
        public static int From(Stage s) => s switch
        {
            Stage.Smouldering => BiomeLevels.Of(Heightmap.Biome.Swamp),
            Stage.Raging => BiomeLevels.Of(Heightmap.Biome.Mistlands),
            Stage.Undying => BiomeLevels.Of(Heightmap.Biome.DeepNorth),
            _ => 1,
        };

        /// <summary>
        /// Walks All from the highest stage down and returns the first stage whose start level the
        /// given level reaches; a level below every start falls back to Faded.
        /// </summary>
        public static Stage StageAt(int level)
        {
            for (int i = All.Length - 1; i >= 0; i--)
                if (level >= From(All[i])) return All[i];
            return Stage.Faded;
        }

        /// <summary>
        /// These ids are matched against TierDef.Id in TierOk, and lowercased they form the last
        /// part of the knob names.
        /// </summary>
        public static string[] Tiers(Stage s) => s switch
        {
            Stage.Faded => new[] { "T2" },
            Stage.Smouldering => new[] { "T2", "T4" },
            Stage.Raging => new[] { "T2", "T4", "T6" },
            Stage.Undying => new[] { "T4", "T6", "T8" },
            _ => new string[0],
        };

        /// <summary>
        /// Must stay in ascending order, because StageAt relies on it.
        /// </summary>
        public static readonly Stage[] All = { Stage.Faded, Stage.Smouldering, Stage.Raging, Stage.Undying };

        /// <summary>
        /// Gives the display names for NameOf and also makes a family count as a boss in Parse.
        /// </summary>
        public static readonly (string family, string name)[] Families =
        {
            ("PT_EssenceOfEikthyr", "Eikthyr"), ("PT_EssenceOfTheElder", "the Elder"),
            ("PT_EssenceOfBonemass", "Bonemass"), ("PT_EssenceOfModer", "Moder"),
            ("PT_EssenceOfYagluth", "Yagluth"), ("PT_EssenceOfTheQueen", "the Queen"),
            ("PT_EssenceOfFader", "Fader"), ("PT_EssenceOfKall", "Kall"),
            ("PT_EssenceOfRungard", "Rungard"), ("PT_EssenceOfMorgrim", "Morgrim"),
            ("PT_EssenceOfTheMistMother", "the Mist Mother"), ("PT_EssenceOfTheReflection", "the Reflection"),
        };

        /// <summary>
        /// Families without an entry here, such as Rungard or Morgrim, have Faded as their lowest
        /// stage.
        /// </summary>
        private static readonly Dictionary<string, Heightmap.Biome> home = new Dictionary<string, Heightmap.Biome>
        {
            { "PT_EssenceOfEikthyr", Heightmap.Biome.Meadows },
            { "PT_EssenceOfTheElder", Heightmap.Biome.BlackForest },
            { "PT_EssenceOfBonemass", Heightmap.Biome.Swamp },
            { "PT_EssenceOfModer", Heightmap.Biome.Mountain },
            { "PT_EssenceOfYagluth", Heightmap.Biome.Plains },
            { "PT_EssenceOfTheQueen", Heightmap.Biome.Mistlands },
            { "PT_EssenceOfFader", Heightmap.Biome.AshLands },
            { "PT_EssenceOfKall", Heightmap.Biome.DeepNorth },
        };

        /// <summary>
        /// The keys must match what TierWeight builds, "essence.tier." + stage + "." + tier. With
        /// the defaults, a Raging essence rolls T4 half of the time (500 of 1000).
        /// </summary>
        public static readonly Tunables.Knob[] TierKnobs =
        {
            new Tunables.Knob("essence.tier.faded.t2", Stat.ItemRarityPct, "Essence stages: weight of tier 2 on a Faded essence", 1000f, false, ""),
            new Tunables.Knob("essence.tier.smouldering.t2", Stat.ItemRarityPct, "Essence stages: weight of tier 2 on a Smouldering essence", 500f, false, ""),
            new Tunables.Knob("essence.tier.smouldering.t4", Stat.ItemRarityPct, "Essence stages: weight of tier 4 on a Smouldering essence", 500f, false, ""),
            new Tunables.Knob("essence.tier.raging.t2", Stat.ItemRarityPct, "Essence stages: weight of tier 2 on a Raging essence", 250f, false, ""),
            new Tunables.Knob("essence.tier.raging.t4", Stat.ItemRarityPct, "Essence stages: weight of tier 4 on a Raging essence", 500f, false, ""),
            new Tunables.Knob("essence.tier.raging.t6", Stat.ItemRarityPct, "Essence stages: weight of tier 6 on a Raging essence", 250f, false, ""),
            new Tunables.Knob("essence.tier.undying.t4", Stat.ItemRarityPct, "Essence stages: weight of tier 4 on an Undying essence", 500f, false, ""),
            new Tunables.Knob("essence.tier.undying.t6", Stat.ItemRarityPct, "Essence stages: weight of tier 6 on an Undying essence", 400f, false, ""),
            new Tunables.Knob("essence.tier.undying.t8", Stat.ItemRarityPct, "Essence stages: weight of tier 8 on an Undying essence", 100f, false, ""),
        };

        internal static string Occupied => L.Id("rune.boss.occupied", "Remove the existing boss property before adding another");

        /// <summary>
        /// A row is a boss row if it names a boss essence or its Families contains a family listed
        /// in Enchants.Bosses.
        /// </summary>
        private static bool BossRow(LootCatalog.AffixDef def)
            => def != null && (!string.IsNullOrEmpty(def.BossEssence)
                || Array.Exists(Enchants.Bosses, b => Array.IndexOf(def.Families, b.Item1) >= 0));

        /// <summary>
        /// Only these rows are removed by Without and Apply, which lets an essence replace its own
        /// earlier property.
        /// </summary>
        private static bool Owned(GearEnvelope.Affix a)
            => a.Def?.StartsWith("essence.", StringComparison.Ordinal) == true || !string.IsNullOrEmpty(a.Definition?.BossEssence);

        // A boss row without the "essence." prefix still occupies the place; Without() strips only
        // owned essence rows, so such a row keeps blocking.
        private static bool Occupies(GearEnvelope.Affix a) => Owned(a) || BossRow(a.Definition);

        /// <summary>A boss property already on the item, by either its current stamp or an earlier one.</summary>
        internal static bool Conflicts(GearEnvelope env, LootCatalog.AffixDef def)
            => BossRow(def) && env != null && env.Affixes.Exists(Occupies);

        /// <summary>
        /// Removes the essence properties already on the item from a copy of its envelope, so the
        /// selectors see their place open.
        /// </summary>
        private static GearEnvelope Without(GearEnvelope env)
        {
            if (env == null || !env.Affixes.Exists(Owned)) return env;   // nothing of its own to remove; others fail the place checks
            // The encode and decode round trip gives a separate envelope, so removing rows leaves
            // the caller's envelope untouched.
            var c = GearEnvelope.Decode(env.Encode());
            c.Affixes.RemoveAll(Owned);
            return c;
        }

        /// <summary>
        /// Special tiers, zero-weight tiers and tiers outside the stage's list are never rolled.
        /// </summary>
        internal static bool TierOk(LootCatalog.TierDef t, string[] allowed)
            => !t.Special && t.Weight > 0f && Array.IndexOf(allowed, t.Id) >= 0;

        internal static List<LootCatalog.AffixDef> Candidates(string rune, ItemTags tags, GearEnvelope env, ItemRarity rarity)
        {
            var result = new List<LootCatalog.AffixDef>();
            // An unparsed rune or a family with no pool yields an empty list, not null.
            if (!Parse(rune, out var family, out var stage) || !Pools.TryGetValue(family, out var pool)) return result;
            env = Without(env);
            // The checks run on the copy without essence rows, so only a full item or a non-owned
            // boss row blocks here.
            if (LootRoller.FourAffixesFull(env, tags) || (env != null && env.Affixes.Exists(Occupies))) return result;
            var allowed = Tiers(stage);
            foreach (var def in pool)
            {
                if (!def.FitsTags(tags)) continue;
                if (!def.Tiers.Exists(t => TierOk(t, allowed))) continue;
                // own properties are already excluded place by place
                if ((env?.Count(def.Place) ?? 0) >= LootRoller.Capacity(rarity, def.Place, tags)) continue;
                // A row is skipped if the item already has the same row or any row of the same
                // group.
                if (env != null && env.Affixes.Exists(a => a.Def == def.Id || a.Definition?.Group == def.Group)) continue;
                result.Add(def);
            }
            return result;
        }

        /// <summary>
        /// Returns null and the candidate pool when the rune can be applied; otherwise it returns
        /// the first failing reason, with pool left null or empty.
        /// </summary>
        internal static string Why(string rune, ItemDrop.ItemData it, out List<LootCatalog.AffixDef> pool)
        {
            pool = null;
            if (LootSystem.Disabled) return L.Id("loot.why.disabled", "The loot system is disabled on this server");
            if (it == null || !Rarity.CanHave(it)) return L.Id("loot.why.not-gear", "This item cannot have properties");
            if (Identify.Unidentified(it)) return L.Id("ui.identify.needed", "This item must be identified before it can be used");
            if (ItemLock.Properties(it)) return ItemLock.Why(it);
            var tags = ItemTags.Of(it);
            var rarity = Rarity.Of(it);
            // Only real gear of magic or rare rarity qualifies, and no item with a fixed rarity.
            bool gear = tags.Has("weapon") || tags.Has("armour") || tags.Has("shield") || tags.Has("jewellery") || tags.Has("quiver");
            if (Rarity.Fixed(it, out var fixedRarity) || (rarity != ItemRarity.Magic && rarity != ItemRarity.Rare) || !gear)
            {
                return L.Id("rune.boss.gear", "Requires a magic or rare weapon, piece of armour, shield, ring, belt, trinket or quiver");
            }
            var env = Without(GearEnvelope.Of(it));
            if (env != null && env.Affixes.Exists(Occupies)) return Occupied;
            if (LootRoller.FourAffixesFull(env, tags)) return L.Id("loot.why.full", "No free place for another property");
            // The item counts as full only when both the prefix and the suffix places are at
            // capacity.
            if (env != null && env.Count(LootCatalog.Place.Prefix) >= LootRoller.Capacity(rarity, LootCatalog.Place.Prefix, tags)
                && env.Count(LootCatalog.Place.Suffix) >= LootRoller.Capacity(rarity, LootCatalog.Place.Suffix, tags))
                return L.Id("loot.why.full", "No free place for another property");
            // The original envelope is passed because Candidates applies Without itself.
            pool = Candidates(rune, tags, GearEnvelope.Of(it), rarity);
            return pool.Count == 0 ? L.Id("loot.why.empty", "No property fits this item") : null;
        }

        /// <summary>
        /// Crafted items, and items with no envelope, take their level from CraftLevel rather than
        /// the stored ItemLevel.
        /// </summary>
        private static int Level(ItemDrop.ItemData item, GearEnvelope env)
            => env != null && env.Origin != "craft" ? env.ItemLevel : CraftLevel.Of(item);

        /// <summary>The selectors' weight for a tier at a given essence state.</summary>
        public static float TierWeight(Stage s, string tier) => Math.Max(0f, Tunables.Of("essence.tier." + s.ToString().ToLowerInvariant() + "." + tier.ToLowerInvariant()));

        /// <summary>One tier by weight; an all-zero list rolls uniformly rather than refusing.</summary>
        public static T PickTier<T>(IList<T> tiers, Func<T, string> id, Stage stage, System.Random rng) where T : class
        {
            // Returns null for a null or empty list, which Apply reports as no fitting property.
            if (tiers == null || tiers.Count == 0) return null;
            float total = tiers.Sum(t => TierWeight(stage, id(t)));
            // A total of zero or less means every weight is zero, so the roll is uniform rather
            // than refused.
            if (total <= 0f) return tiers[rng.Next(tiers.Count)];
            // Cumulative subtraction: with the Undying weights 500, 400 and 100, a roll of 950
            // leaves 450, then 50, then -50, so T8 is picked.
            double roll = rng.NextDouble() * total;
            foreach (var t in tiers)
            {
                roll -= TierWeight(stage, id(t));
                if (roll < 0) return t;
            }
            // Reached only if rounding leaves the roll at or above zero after every weight is
            // subtracted.
            return tiers[tiers.Count - 1];
        }

        internal static LootCatalog.TierDef Roll(LootCatalog.AffixDef def, Stage stage, System.Random rng)
        {
            var allowed = Tiers(stage);
            // Only the tiers the stage allows are weighed.
            return PickTier(def.Tiers.Where(t => TierOk(t, allowed)).ToList(), t => t.Id, stage, rng);
        }

        internal static bool Apply(string rune, ItemDrop.ItemData item, System.Random rng, out string why)
        {
            // Once Why returns null, pool is non-null and non-empty, so the indexing below is in
            // range.
            if ((why = Why(rune, item, out var pool)) != null) return false;
            Parse(rune, out _, out var stage);
            var envOld = GearEnvelope.Of(item);
            // An item without an envelope gets a new one marked as crafted, with a fresh guid.
            var env = envOld != null ? GearEnvelope.Decode(envOld.Encode()) : new GearEnvelope { Guid = Guid.NewGuid().ToString("N"), Origin = "craft" };
            env.ItemLevel = Level(item, envOld);
            // Earlier essence rows are dropped, so the new property replaces them.
            env.Affixes.RemoveAll(Owned);
            // The row is picked uniformly; only the tier is weighted.
            var def = pool[rng.Next(pool.Count)];
            var tier = Roll(def, stage, rng);
            if (tier == null) { why = L.Id("loot.why.empty", "No property fits this item"); return false; }
            var a = LootRoller.Rematerialize(def, tier, ItemTags.Of(item), rng);
            env.Affixes.Add(a);
            env.Write(item);
            // The item's cached properties are invalidated after the envelope is written.
            ItemAffixes.Invalidate(item);
            return true;
        }

        /// <summary>
        /// The lowest stage gives the bare family id, and any other stage adds a suffix such as
        /// _Raging; Parse accepts both forms.
        /// </summary>
        public static string IdOf(string family, Stage s)
            => s != Lowest(family) ? family + "_" + s : family;

        /// <summary>
        /// For example, Raging with Eikthyr gives "Raging Essence of Eikthyr"; an unknown family
        /// returns the id unchanged.
        /// </summary>
        public static string NameOf(string family, Stage s)
        {
            foreach (var f in Families)
                if (f.family == family) return s + " Essence of " + f.name;
            return family;
        }

        public static string ActionText(string id)
        {
            string word = L.Id("rune.action.boss-essence", "Adds one random property of its boss to a magic or rare weapon, piece of armour, shield, ring, belt, trinket or quiver. It replaces a property an essence added before. The item's level does not limit it.");
            // The tier range is appended only when the id parses.
            return !Parse(id, out _, out var stage) ? word : word + " (" + Range(stage) + ")";
        }

        /// <summary>The tier range of a state, without a marker.</summary>
        public static string Range(Stage s)
        {
            var tiers = Tiers(s);
            // For example, Undying gives "T4–T8", Faded gives "T2", and None gives an empty
            // string.
            return tiers.Length == 0 ? "" : tiers.Length == 1 ? tiers[0] : tiers[0] + "–" + tiers[tiers.Length - 1];
        }

        /// <summary>
        /// A null or unknown family falls back to Faded.
        /// </summary>
        public static Stage Lowest(string family)
            => home.TryGetValue(family ?? "", out var biome) ? StageAt(BiomeLevels.Of(biome)) : Stage.Faded;

        /// <summary>Every state an essence can reach.</summary>
        public static IEnumerable<Stage> Stages(string family)
        {
            var low = Lowest(family);
            // Relies on the enum order, so only stages at or above the lowest one are listed.
            return All.Where(s => s >= low);
        }

        public static bool Parse(string id, out string family, out Stage stage)
        {
            bool Boss(string f) => Pools.ContainsKey(f) || Array.Exists(Families, x => x.family == f);

            family = null; stage = Stage.None;
            if (id == null || !id.StartsWith("PT_EssenceOf", StringComparison.Ordinal)) return false;
            // Called before Pools is consulted.
            LootCatalog.Ensure();
            if (Boss(id)) { family = id; stage = Lowest(id); return true; }          // a bare family id is its lowest state
            // The split is on the last underscore, so the family part may itself contain
            // underscores.
            int sep = id.LastIndexOf('_');
            // Rejects a separator inside the prefix, an unknown family, a suffix that is not a
            // stage name, and None.
            if (sep <= "PT".Length || !Boss(id.Substring(0, sep)) || !Enum.TryParse(id.Substring(sep + 1), out Stage s) || s == Stage.None) return false;
            if (s < Lowest(id.Substring(0, sep))) return false;   // no state below a boss's own level
            family = id.Substring(0, sep);
            stage = s;
            return true;
        }

        public static bool Is(string id) => Parse(id, out _, out _);
    }
}
