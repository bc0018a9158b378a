/*
 * Maps legacy stats onto a mechanic stat plus chip subjects, and holds the English words and
 * curated phrase templates for those mechanics. Static field initializers run in textual order, so
 * map, head, tail and OwnBuilt exist before Phrases is assigned. BuildPhrases fills map through
 * the A, R, H, S and B helpers before it returns the phrase list. Match picks the phrase with the
 * longest chip chain found in a subject's overrides, and Template and Phrase turn it into text
 * through L.Id. Head and Tail look up per-chip words, and the remaining members query map in
 * either direction.
 */
using System;
using System.Collections.Generic;

namespace PassiveTree
{
    /// <summary>
    /// Legacy stats mapped onto mechanics and their chip subjects, with the phrases shown for them.
    /// </summary>
    public static class LegacyModules
    {
        /// <summary>
        /// One legacy stat's target: the mechanic it becomes and the chips that qualify it.
        /// Instances come only from the A, R, H, S and B helpers, which always set Chips and
        /// Required. Required equals Chips except for aliases built with R.
        /// </summary>
        public struct Alias
        {
            /// <summary>
            /// Mechanic stat the legacy stat is expressed as, e.g. WeightPct for OreWeightPct.
            /// </summary>
            public Stat Mechanic;
            /// <summary>
            /// Every chip an override list may contain for Matches to accept it; LegacyFor only
            /// considers aliases with exactly one chip.
            /// </summary>
            public Subject[] Chips;
            /// <summary>Chip subset whose presence counts towards thresholds.</summary>
            public Subject[] Required;
            /// <summary>
            /// Stored multiplier where zero means unset (see K); only S assigns it.
            /// </summary>
            public float Scale;
            /// <summary>
            /// True for aliases made by A, R, S and B; H leaves it false, and Reads then reports
            /// the alias as absent.
            /// </summary>
            public bool Read;
            /// <summary>
            /// Effective scale: an unset or zero Scale counts as 1. BuildCostReductionPct is the
            /// only alias registered with a Scale, so its K is -1 and every other alias has K = 1.
            /// </summary>
            public float K => Scale != 0f ? Scale : 1f;
            /// <summary>
            /// Decides whether an override list selects this alias: every override must be one of
            /// Chips, and at least one must be in Required. For DungeonPickupExtraChance (Chips
            /// Pickup and InDungeon, Required InDungeon), {Pickup, InDungeon} matches, {Pickup}
            /// alone does not, and {Pickup, Ore} fails on Ore.
            /// </summary>
            public bool Matches(Subject[] overs)
            {
                // With no overrides, only aliases marked Bare (those made by B) match.
                if (overs == null || overs.Length == 0) return Bare;
                // Becomes true once any override lies in Required; stays false if none does.
                bool sat = false;
                foreach (Subject c in overs)
                {
                    // Any override outside Chips rejects the alias at once, wherever it sits in
                    // the list.
                    if (Array.IndexOf(Chips, c) < 0) return false;
                    if (Array.IndexOf(Required, c) >= 0) sat = true;
                }
                return sat;
            }
            /// <summary>
            /// Set only by B; lets the alias match a subject that carries no overrides at all.
            /// </summary>
            public bool Bare;
        }
        /// <summary>
        /// Standard read-write alias whose chips also serve as the required set, so any one of them
        /// satisfies Matches. Assigning through the indexer means a second registration of the same
        /// legacy stat silently replaces the first.
        /// </summary>
        static void A(Stat legacy, Stat mech, params Subject[] chips)
        { map[legacy] = new Alias { Mechanic = mech, Chips = chips, Required = chips, Read = true }; }
        /// <summary>
        /// Like A, but only the chips in required count toward Matches; the other chips are allowed
        /// yet not enough on their own.
        /// </summary>
        static void R(Stat legacy, Stat mech, Subject[] required, params Subject[] chips)
        { map[legacy] = new Alias { Mechanic = mech, Chips = chips, Required = required, Read = true }; }
        // writer-only aliases: the tree is the new master
        static void H(Stat legacy, Stat mech, params Subject[] chips)
        { map[legacy] = new Alias { Mechanic = mech, Chips = chips, Required = chips }; }
        /// <summary>
        /// Like A, with a value multiplier stored in Scale; see K.
        /// </summary>
        static void S(Stat legacy, Stat mech, float scale, params Subject[] chips)
        { map[legacy] = new Alias { Mechanic = mech, Chips = chips, Required = chips, Read = true, Scale = scale }; }
        /// <summary>
        /// Like A but Bare, so the alias also matches when no overrides are given.
        /// </summary>
        static void B(Stat legacy, Stat mech, params Subject[] chips)
        { map[legacy] = new Alias { Mechanic = mech, Chips = chips, Required = chips, Read = true, Bare = true }; }
        /// <summary>
        /// Table from legacy stat to alias. It is filled only inside BuildPhrases, which runs from
        /// the Phrases initializer. It must be declared above Phrases so that it already exists
        /// when BuildPhrases runs.
        /// </summary>
        static readonly Dictionary<Stat, Alias> map = new Dictionary<Stat, Alias>();

        /// <summary>
        /// Generic word per mechanic with no chip attached; WorkSpeedPct and MoveSpeedPct share the
        /// word speed.
        /// </summary>
        public static readonly Dictionary<Stat, string> HeadGen = new Dictionary<Stat, string>
        {
            { Stat.WeightPct, "weight" }, { Stat.CapacityFlat, "capacity" }, { Stat.WorkSpeedPct, "speed" },
            { Stat.CraftDurabilityPct, "durability" }, { Stat.DurationPct, "duration" },
            { Stat.PotencyPct, "potency" }, { Stat.RangePct, "range" }, { Stat.QuantityPct, "item quantity" },
            { Stat.RarityPct, "item rarity" }, { Stat.RecipeMaterialsPct, "crafting cost" },
            { Stat.AffixTierPct, "affix tier" }, { Stat.DamagePct, "damage" },
            { Stat.MoveSpeedPct, "speed" }, { Stat.CostPct, "potential cost" },
            { Stat.CritChance, "critical chance" },
        };
        /// <summary>
        /// Head word per mechanic and chip: the English fallback for Head and the raw text for
        /// HeadSource. A duplicate key in this initializer makes Add throw during type
        /// initialization, which leaves the whole class unusable, so each pair must appear once;
        /// the same holds for tail.
        /// </summary>
        static readonly Dictionary<(Stat, Subject), string> head = new Dictionary<(Stat, Subject), string>
        {
            { (Stat.WeightPct, Subject.Ore), "ore" }, { (Stat.WeightPct, Subject.Bar), "bar" },
            { (Stat.WeightPct, Subject.Stone), "stone" }, { (Stat.WeightPct, Subject.Coal), "coal" },
            { (Stat.WeightPct, Subject.Log), "wood" }, { (Stat.WeightPct, Subject.Game), "game" },
            { (Stat.WeightPct, Subject.Crop), "harvest" },
            { (Stat.CapacityFlat, Subject.Ore), "ore" }, { (Stat.CapacityFlat, Subject.Bar), "bar" },
            { (Stat.CapacityFlat, Subject.Log), "wood" }, { (Stat.CapacityFlat, Subject.Mead), "mead" },
            { (Stat.CapacityFlat, Subject.Oil), "oil" }, { (Stat.CapacityFlat, Subject.Ammo), "ammo" },
            { (Stat.CapacityFlat, Subject.Forage), "forage" },
            { (Stat.CapacityFlat, Subject.Crop), "harvest" }, { (Stat.CapacityFlat, Subject.Game), "game" },
            { (Stat.WorkSpeedPct, Subject.SmithEquipment), "Smith crafting" },
            { (Stat.WorkSpeedPct, Subject.TannerEquipment), "Tanner crafting" },
            { (Stat.WorkSpeedPct, Subject.Fletch), "fletching" }, { (Stat.WorkSpeedPct, Subject.Spin), "spinning" },
            { (Stat.WorkSpeedPct, Subject.Cook), "cooking" }, { (Stat.WorkSpeedPct, Subject.Smelt), "smelting and kiln" },
            { (Stat.WorkSpeedPct, Subject.Brew), "fermentation" }, { (Stat.WorkSpeedPct, Subject.Bee), "hive and sap extractor filling" },
            { (Stat.WorkSpeedPct, Subject.Crop), "crop growth" }, { (Stat.WorkSpeedPct, Subject.Tame), "taming" },
            { (Stat.WorkSpeedPct, Subject.Fish), "reeling" },
            { (Stat.CraftDurabilityPct, Subject.SmithEquipment), "crafted Smith equipment" },
            { (Stat.CraftDurabilityPct, Subject.TannerEquipment), "crafted Tanner equipment" },
            { (Stat.CraftDurabilityPct, Subject.Build), "building and pure-wood equipment" },
            { (Stat.CraftDurabilityPct, Subject.Shipbuild), "built ship" },
            { (Stat.DurationPct, Subject.Meal), "cooked food" }, { (Stat.DurationPct, Subject.Mead), "brewed mead" },
            { (Stat.DurationPct, Subject.Oil), "brewed oil" }, { (Stat.DurationPct, Subject.Feed), "fed animal" },
            { (Stat.DurationPct, Subject.Torch), "torch burn" },
            { (Stat.DurationPct, Subject.FoodEffect), "food" }, { (Stat.DurationPct, Subject.ConsumedMead), "consumed mead" },
            { (Stat.PotencyPct, Subject.Potion), "potion" }, { (Stat.PotencyPct, Subject.RestedBonus), "Rested bonus" },
            { (Stat.PotencyPct, Subject.AppliedOil), "applied oil" },
            { (Stat.DamagePct, Subject.FallingTree), "falling tree" },
            { (Stat.RecipeMaterialsPct, Subject.Build), "building" },
            { (Stat.DurationPct, Subject.Potion), "potion" }, { (Stat.DurationPct, Subject.AppliedOil), "applied oil" },
            { (Stat.DurationPct, Subject.RestedBonus), "Rested bonus" },
            { (Stat.DurationPct, Subject.Trinket), "trinket effect" },
            { (Stat.PotencyPct, Subject.Meal), "cooked food" }, { (Stat.PotencyPct, Subject.Honey), "hive honey" },
            { (Stat.PotencyPct, Subject.Mead), "brewed mead" }, { (Stat.PotencyPct, Subject.Oil), "brewed oil" },
            { (Stat.RangePct, Subject.Pickup), "item pickup" },
            { (Stat.RangePct, Subject.AtStation), "workbench build" },
            { (Stat.RangePct, Subject.Monolith), "rune monolith sensing" },
            { (Stat.RangePct, Subject.MapReveal), "map reveal" }, { (Stat.RangePct, Subject.Repair), "repair" },
            { (Stat.RangePct, Subject.MassGather), "mass gathering" }, { (Stat.RangePct, Subject.Build), "build" },
            { (Stat.RangePct, Subject.Arrow), "arrow" }, { (Stat.RangePct, Subject.Bolt), "bolt" },
            { (Stat.RangePct, Subject.Jump), "jump" },
            { (Stat.QuantityPct, Subject.Loot), "enemy drop" }, { (Stat.QuantityPct, Subject.AtChest), "chest" },
            { (Stat.RarityPct, Subject.Loot), "enemy drop" }, { (Stat.RarityPct, Subject.AtChest), "chest" },
            { (Stat.WeightPct, Subject.Azurite), "azurite" }, { (Stat.WeightPct, Subject.AzuriteDust), "azurite dust" },
            { (Stat.WeightPct, Subject.Rune), "rune" }, { (Stat.RecipeMaterialsPct, Subject.Rune), "rune" },
            { (Stat.RarityPct, Subject.RuneCraft), "rune-crafted affix" }, { (Stat.AffixTierPct, Subject.RuneCraft), "rune-crafted" },
            { (Stat.MoveSpeedPct, Subject.Swim), "swim" }, { (Stat.CostPct, Subject.RuneCraft), "runic crafting" },
            { (Stat.CritChance, Subject.RuneCraft), "runic crafting" },
        };
        /// <summary>Tail phrase per mechanic and chip.</summary>
        static readonly Dictionary<(Stat, Subject), string> tail = new Dictionary<(Stat, Subject), string>
        {
            { (Stat.SaveChance, Subject.SmithEquipment), "when crafting Smith equipment" },
            { (Stat.SaveChance, Subject.TannerEquipment), "when crafting Tanner equipment" },
            { (Stat.SaveChance, Subject.Fletch), "when fletching" }, { (Stat.SaveChance, Subject.Shipbuild), "when shipbuilding" },
            { (Stat.SaveChance, Subject.Build), "when building" }, { (Stat.SaveChance, Subject.Brew), "when brewing" },
            { (Stat.SaveChance, Subject.Cook), "when cooking" }, { (Stat.SaveChance, Subject.Seed), "when planting" },
            { (Stat.SaveChance, Subject.Bait), "when fishing" },
            { (Stat.SalvageReturnChance, Subject.Metal), "of metal on salvage" },
            { (Stat.SalvageReturnChance, Subject.Leather), "of leather and hide on salvage" },
            { (Stat.SalvageReturnChance, Subject.Wood), "of wood on salvage" },
            { (Stat.SalvageReturnChance, Subject.MagicMaterial), "of magic material on salvage" },
            { (Stat.CraftLevelChance, Subject.SmithEquipment), "when crafting or upgrading Smith equipment" },
            { (Stat.CraftLevelChance, Subject.TannerEquipment), "when crafting or upgrading Tanner equipment" },
            { (Stat.OneHitChance, Subject.VsTree), "when chopping a tree" },
            { (Stat.OneHitChance, Subject.VsOre), "when mining an ore vein" },
            { (Stat.ComfortFlat, Subject.AtFire), "near a lit fire" },
            { (Stat.ComfortFlat, Subject.Torch), "with a lit torch or lantern on you or nearby" },
            { (Stat.StunChance, Subject.Shock), "against shocked targets" },
        };
        /// <summary>Phrase templates built for each carrier chip.</summary>
        static readonly (Stat, Subject[], string)[] OwnBuilt = {
            (Stat.CraftDurabilityPct, new Subject[] { }, "{c} durability"),
            (Stat.MaxHealthPct, new Subject[] { }, "{c} durability"),
            (Stat.EffectDurationPct, new Subject[] { }, "{c} lifetime"),
            (Stat.DurabilityLossPct, new Subject[] { }, "{c} decay"),
            (Stat.AilmentBuildPct, new[] { Subject.Ailment }, "{c} ailment build-up"),
            (Stat.DamagePct, new Subject[] { }, "{c} damage"),
            (Stat.FireRatePct, new Subject[] { }, "{c} fire rate"),
            (Stat.ReloadSpeedPct, new Subject[] { }, "{c} reload speed"),
            (Stat.RangePct, new Subject[] { }, "{c} range"),
            (Stat.AimSpeedPct, new Subject[] { }, "{c} turn speed"),
            (Stat.WorkSpeedPct, new Subject[] { }, "{c} assembly speed"),
            (Stat.LoadedBolts, new Subject[] { }, "{0} bolts in the {c} magazine"),
            (Stat.RefundChance, new Subject[] { }, "{0} chance for {c} bolts to be saved"),
            (Stat.Limit, new Subject[] { }, "{0} {c} limit"),
            (Stat.EffectivenessPct, new[] { Subject.Repair }, "effect of {c} repair bonuses"),
        };

        /// <summary>Curated phrase for a mechanic and a chip chain.
        /// Key is module.&lt;Mech&gt;.&lt;chip chain&gt;.phrase.</summary>
        public sealed class PairPhrase
        {
            /// <summary>
            /// Mechanic this phrase applies to; Match only considers phrases whose Mech equals the
            /// requested one.
            /// </summary>
            public Stat Mech;
            /// <summary>
            /// Chip chain: all of these chips must appear in the overrides for Match to accept the
            /// phrase, and a longer chain beats a shorter one. For the ballista and construct
            /// phrases the first chip is the carrier.
            /// </summary>
            public Subject[] Chips;
            /// <summary>
            /// English template where {0} stands for a value and {c} for a chip adjective, which
            /// Phrase fills in; several templates carry neither placeholder.
            /// </summary>
            public string En;
            /// <summary>
            /// Localization key, set in BuildPhrases either from Mech and Chips or, for carrier
            /// phrases, from the OwnBuilt entry without the carrier.
            /// </summary>
            public string Key;
            /// <summary>
            /// Optional topic name, set on a few of the curated phrases only.
            /// </summary>
            public string Wiki;
            /// <summary>
            /// Alternative English template, set only on the ailment build-up phrases of the two
            /// carriers.
            /// </summary>
            public string FlatEn;
            /// <summary>
            /// Set only on the Bell and Minion phrases.
            /// </summary>
            public bool Bare;
            /// <summary>
            /// First chip of the chain: the carrier (Ballista or Construct) for OwnBuilt phrases.
            /// Indexing throws if Chips is empty.
            /// </summary>
            public Subject Own => Chips[0];
        }
        /// <summary>
        /// Built once. Building it also fills map, and all static field initializers run before any
        /// static field of this class is first read, so map is complete whenever a member reads it.
        /// </summary>
        public static readonly List<PairPhrase> Phrases = BuildPhrases();

        /// <summary>
        /// Registers every legacy alias into map, then gathers the curated phrases and assigns
        /// their keys. Finally it appends the per-carrier templates from OwnBuilt, which carry keys
        /// of their own.
        /// </summary>
        static List<PairPhrase> BuildPhrases()
        {
            var v = new List<PairPhrase>();
            // Three chips, all required, so an override of any one of Ore, Bar or Stone satisfies
            // Matches. LegacyFor never returns this alias because it has more than one chip.
            A(Stat.OreWeightPct, Stat.WeightPct, Subject.Ore, Subject.Bar, Subject.Stone);
            A(Stat.SmeltingWeightPct, Stat.WeightPct, Subject.Bar, Subject.Coal);
            A(Stat.ChoppingWeightPct, Stat.WeightPct, Subject.Log);
            A(Stat.GameWeightPct, Stat.WeightPct, Subject.Game);
            A(Stat.HarvestWeightPct, Stat.WeightPct, Subject.Crop);
            A(Stat.OreCapacityFlat, Stat.CapacityFlat, Subject.Ore);
            A(Stat.BarCapacityFlat, Stat.CapacityFlat, Subject.Bar);
            A(Stat.WoodCapacityFlat, Stat.CapacityFlat, Subject.Log);
            A(Stat.MeadCapacityFlat, Stat.CapacityFlat, Subject.Mead);
            A(Stat.OilCapacityFlat, Stat.CapacityFlat, Subject.Oil);
            A(Stat.AmmoCapacityFlat, Stat.CapacityFlat, Subject.Ammo);
            A(Stat.ForageCapacityFlat, Stat.CapacityFlat, Subject.Forage);
            A(Stat.HarvestCapacityFlat, Stat.CapacityFlat, Subject.Crop);
            A(Stat.GameCapacityFlat, Stat.CapacityFlat, Subject.Game);
            A(Stat.WeaponSaveChance, Stat.SaveChance, Subject.SmithEquipment);
            A(Stat.ArmorSaveChance, Stat.SaveChance, Subject.TannerEquipment);
            A(Stat.FletchSaveChance, Stat.SaveChance, Subject.Fletch);
            A(Stat.ShipSaveChance, Stat.SaveChance, Subject.Shipbuild);
            A(Stat.BuildSaveChance, Stat.SaveChance, Subject.Build);
            A(Stat.BrewSaveChance, Stat.SaveChance, Subject.Brew);
            A(Stat.CookSaveChance, Stat.SaveChance, Subject.Cook);
            A(Stat.SeedSaveChance, Stat.SaveChance, Subject.Seed);
            A(Stat.BaitSaveChance, Stat.SaveChance, Subject.Bait);
            A(Stat.WeaponCraftSpeedPct, Stat.WorkSpeedPct, Subject.SmithEquipment);
            A(Stat.ArmorCraftSpeedPct, Stat.WorkSpeedPct, Subject.TannerEquipment);
            A(Stat.FletchSpeedPct, Stat.WorkSpeedPct, Subject.Fletch);
            A(Stat.SpinSpeedPct, Stat.WorkSpeedPct, Subject.Spin);
            A(Stat.CookSpeedPct, Stat.WorkSpeedPct, Subject.Cook);
            A(Stat.SmeltSpeedPct, Stat.WorkSpeedPct, Subject.Smelt);
            A(Stat.FermentSpeedPct, Stat.WorkSpeedPct, Subject.Brew);
            A(Stat.HiveSpeedPct, Stat.WorkSpeedPct, Subject.Bee);
            A(Stat.GrowSpeedPct, Stat.WorkSpeedPct, Subject.Crop);
            A(Stat.TamingSpeedPct, Stat.WorkSpeedPct, Subject.Tame);
            A(Stat.FishReelSpeedPct, Stat.WorkSpeedPct, Subject.Fish);
            A(Stat.WeaponCraftDurabilityPct, Stat.CraftDurabilityPct, Subject.SmithEquipment);
            A(Stat.ArmorCraftDurabilityPct, Stat.CraftDurabilityPct, Subject.TannerEquipment);
            A(Stat.BuildDurabilityPct, Stat.CraftDurabilityPct, Subject.Build);
            A(Stat.ExtraLevelChance, Stat.CraftLevelChance, Subject.SmithEquipment);
            A(Stat.ArmorExtraLevelChance, Stat.CraftLevelChance, Subject.TannerEquipment);
            A(Stat.FoodCraftDurationPct, Stat.DurationPct, Subject.Meal);
            A(Stat.MeadKeepPct, Stat.DurationPct, Subject.Mead);
            A(Stat.OilKeepPct, Stat.DurationPct, Subject.Oil);
            A(Stat.FeedDurationPct, Stat.DurationPct, Subject.Feed);
            A(Stat.TorchBurnPct, Stat.DurationPct, Subject.Torch);
            A(Stat.FoodDurationPct, Stat.DurationPct, Subject.FoodEffect);
            A(Stat.PotionPowerPct, Stat.PotencyPct, Subject.Potion);
            A(Stat.RestedPowerPct, Stat.PotencyPct, Subject.RestedBonus);
            A(Stat.AppliedOilEffectPct, Stat.PotencyPct, Subject.AppliedOil);
            A(Stat.TreeFallDamagePct, Stat.DamagePct, Subject.FallingTree);
            // The only scaled alias: K is -1.
            S(Stat.BuildCostReductionPct, Stat.RecipeMaterialsPct, -1f, Subject.Build);
            A(Stat.ConsumedBrewDurationPct, Stat.DurationPct, Subject.ConsumedMead);
            A(Stat.PotionDurationPct, Stat.DurationPct, Subject.Potion);
            A(Stat.AppliedOilDurationPct, Stat.DurationPct, Subject.AppliedOil);
            A(Stat.RestedDurationPct, Stat.DurationPct, Subject.RestedBonus);
            A(Stat.TrinketDurationPct, Stat.DurationPct, Subject.Trinket);
            A(Stat.FoodCraftPct, Stat.PotencyPct, Subject.Meal);
            A(Stat.HoneyFoodPct, Stat.PotencyPct, Subject.Honey);
            A(Stat.MeadPowerPct, Stat.PotencyPct, Subject.Mead);
            A(Stat.OilPowerPct, Stat.PotencyPct, Subject.Oil);
            A(Stat.PickupRangePct, Stat.RangePct, Subject.Pickup);
            A(Stat.StationRangePct, Stat.RangePct, Subject.AtStation);
            A(Stat.RuneSightRangePct, Stat.RangePct, Subject.Monolith);
            A(Stat.ExploreRadiusPct, Stat.RangePct, Subject.MapReveal);
            // RepairRadiusFlat and BuildRangeFlat map onto the percentage mechanic RangePct with
            // no Scale, so their K is 1.
            A(Stat.RepairRadiusFlat, Stat.RangePct, Subject.Repair);
            A(Stat.MassPickupRadius, Stat.RangePct, Subject.MassGather);
            A(Stat.BuildRangeFlat, Stat.RangePct, Subject.Build);
            // Loot and chest quantity and rarity aliases are bare, so they match even with no
            // overrides.
            B(Stat.ItemQuantityPct, Stat.QuantityPct, Subject.Loot);
            B(Stat.ChestQuantityPct, Stat.QuantityPct, Subject.AtChest);
            B(Stat.ItemRarityPct, Stat.RarityPct, Subject.Loot);
            B(Stat.ChestRarityPct, Stat.RarityPct, Subject.AtChest);
            A(Stat.TreeOneHitChance, Stat.OneHitChance, Subject.VsTree);
            A(Stat.OreBlockOneHitChance, Stat.OneHitChance, Subject.VsOre);
            A(Stat.MiningSpeedPct, Stat.AttackSpeedPct, Subject.Mine);
            A(Stat.WoodcuttingSpeedPct, Stat.AttackSpeedPct, Subject.Chop);
            A(Stat.FletchExtraChance, Stat.ExtraChance, Subject.Ammo);
            A(Stat.ThreadExtraChance, Stat.ExtraChance, Subject.Thread);
            // Pickup is allowed but only InDungeon satisfies Matches, so a plain Pickup override
            // does not select this alias.
            R(Stat.DungeonPickupExtraChance, Stat.ExtraChance,
                new Subject[] { Subject.InDungeon }, Subject.Pickup, Subject.InDungeon);
            A(Stat.ChopAreaDamagePct, Stat.SplashDamagePct, Subject.Chop);
            A(Stat.MineAreaDamagePct, Stat.SplashDamagePct, Subject.Mine);
            A(Stat.FireComfortFlat, Stat.ComfortFlat, Subject.AtFire);
            A(Stat.TorchComfortFlat, Stat.ComfortFlat, Subject.Torch);
            // Writer-only: Read stays false, so Reads skips this alias while Of still returns it.
            H(Stat.OilExtraChance, Stat.ExtraChance, Subject.Oil);
            // Swim alone does not select this alias; NearShip must be among the overrides.
            R(Stat.ShipSwimCostPct, Stat.CostPct, new Subject[] { Subject.NearShip },
                Subject.Swim, Subject.NearShip);
            A(Stat.BowDrawSpeedPct, Stat.DrawSpeedPct, Subject.Bows);
            // Two chips, so LegacyFor never maps RangePct with Arrow or Bolt back to this stat.
            A(Stat.ArrowRangePct, Stat.RangePct, Subject.Arrow, Subject.Bolt);
            A(Stat.JumpRangePct, Stat.RangePct, Subject.Jump);
            A(Stat.ShockStunChance, Stat.StunChance, Subject.Shock);
            A(Stat.SpellLifestealPct, Stat.LifestealPct, Subject.Spell);
            A(Stat.UnarmedDamageTakenPct, Stat.DamageTakenPct, Subject.Fists);
            A(Stat.SwimSpeedPct, Stat.MoveSpeedPct, Subject.Swim);
            H(Stat.MeleeAttackSpeedPct, Stat.AttackSpeedPct, Subject.Melee);
            // writer aliases: the tree is the new master
            H(Stat.MinionDamagePct, Stat.DamagePct, Subject.Minion);
            H(Stat.TamedDamagePct, Stat.DamagePct, Subject.Pet);
            H(Stat.FireResistPct, Stat.ResistancePct, Subject.Fire);
            H(Stat.FrostResistPct, Stat.ResistancePct, Subject.Frost);
            H(Stat.PoisonResistPct, Stat.ResistancePct, Subject.Poison);
            H(Stat.LightningResistPct, Stat.ResistancePct, Subject.Lightning);
            H(Stat.ElementalResistPct, Stat.ResistancePct, Subject.Elemental);
            // Curated phrases; their keys are assigned afterwards from Mech and Chips, so En here
            // is only the English fallback.
            v.AddRange(new[] {
                new PairPhrase { Mech = Stat.RarityPct, Chips = new[] { Subject.RuneCraft }, En = "rune-crafted affix rarity" },
                new PairPhrase { Mech = Stat.CritChance, Chips = new[] { Subject.RuneCraft }, En = "chance for a runic action to cost half the potential", Wiki = "potential" },
                new PairPhrase { Mech = Stat.CostPct, Chips = new[] { Subject.RuneCraft }, En = "potential cost of runic actions", Wiki = "potential" },
                new PairPhrase { Mech = Stat.Execute, Chips = new[] { Subject.Fire, Subject.VsFrozen }, En = "execute threshold of fire hits against frozen enemies", Wiki = "execute" },
                new PairPhrase { Mech = Stat.InstantChance, Chips = new[] { Subject.Chill, Subject.VsBurning }, En = "{0} chance for cold hits to freeze burning enemies at once", Wiki = "frost" },
                new PairPhrase { Mech = Stat.InstantChance, Chips = new[] { Subject.Chill }, En = "{0} chance for cold hits to freeze enemies at once", Wiki = "frost" },
                new PairPhrase { Mech = Stat.CapacityUnlimited, Chips = new[] { Subject.Ammo }, En = "Your arrow and bolt slots hold unlimited ammunition"},
                new PairPhrase { Mech = Stat.ChargeEveryNth, Chips = new[] { Subject.Slam }, En = "Every second slam counts as charged"},
                new PairPhrase { Mech = Stat.GiantLeap, Chips = new[] { Subject.Clubs }, En = "Club alternative attacks become a forward leap that slams the ground on landing"},
                new PairPhrase { Mech = Stat.EquipmentSlots, Chips = new[] { Subject.ItemCape }, En = "{0} cape slot"},
                new PairPhrase { Mech = Stat.EquipmentSlots, Chips = new[] { Subject.Trinket }, En = "{0} trinket slot"},
                new PairPhrase { Mech = Stat.RangePct, Chips = new[] { Subject.VsNear }, En = "presence radius", Wiki = "presence"},
                new PairPhrase { Mech = Stat.PotencyPct, Chips = new[] { Subject.Infusion }, En = "infusion effect"},
                new PairPhrase { Mech = Stat.EffectDurationPct, Chips = new[] { Subject.TimedBlock }, En = "parry window", Wiki = "parry"},
                new PairPhrase { Mech = Stat.DurabilityPct, Chips = new[] { Subject.ItemWeapon }, En = "weapon durability"},
                new PairPhrase { Mech = Stat.DurabilityPct, Chips = new[] { Subject.ItemArmour }, En = "armour durability"},
                new PairPhrase { Mech = Stat.DurabilityPct, Chips = new[] { Subject.FromEquipped }, En = "durability of equipped items"},
                new PairPhrase { Mech = Stat.DurabilityLossPct, Chips = new[] { Subject.FromEquipped }, En = "durability loss of equipped items"},
                new PairPhrase { Mech = Stat.DurabilityLossPct, Chips = new[] { Subject.FromEquipped, Subject.ItemArmour }, En = "durability loss of equipped armour"},
                new PairPhrase { Mech = Stat.ArmorPct, Chips = new[] { Subject.Slam }, En = "armour while slamming"},
                new PairPhrase { Mech = Stat.StaggerResistPct, Chips = new[] { Subject.Slam }, En = "{0} stagger resistance while slamming"},
                new PairPhrase { Mech = Stat.KnockbackTakenPct, Chips = new[] { Subject.Slam }, En = "{0} knockback taken while slamming"},
                new PairPhrase { Mech = Stat.AftershockChance, Chips = new[] { Subject.Slam, Subject.ChargedAttack }, En = "{0} aftershock chance with charged slams"},
                new PairPhrase { Mech = Stat.ModifierTransferPct, Chips = new[] { Subject.Ballista, Subject.DamageBonuses }, En = "Ballistas inherit {0} of your crossbow damage bonuses" },
                new PairPhrase { Mech = Stat.ModifierTransferPct, Chips = new[] { Subject.Ballista, Subject.AttackSpeedBonuses }, En = "Ballistas inherit {0} of your crossbow fire rate bonuses" },
                new PairPhrase { Mech = Stat.ModifierTransferPct, Chips = new[] { Subject.Ballista, Subject.ReloadSpeedBonuses }, En = "Ballistas inherit {0} of your crossbow reload speed bonuses" },
                new PairPhrase { Mech = Stat.ModifierTransferPct, Chips = new[] { Subject.Ballista, Subject.ProjectileBonuses }, En = "Ballistas inherit {0} of your crossbow projectile bonuses" },
                new PairPhrase { Mech = Stat.ExtraChance, Chips = new[] { Subject.TreasureMaps, Subject.FromKills }, En = "{0} chance of an extra treasure map from kills" },
                new PairPhrase { Mech = Stat.ExtraChance, Chips = new[] { Subject.TreasureMaps, Subject.FromChests }, En = "{0} chance of an extra treasure map from chests" },
                new PairPhrase { Mech = Stat.RangePct, Chips = new[] { Subject.Finder }, En = "Wishbone detection range", Wiki = "utility-items" },
                new PairPhrase { Mech = Stat.RangePct, Chips = new[] { Subject.Demister }, En = "Wisplight mist-clearing radius", Wiki = "utility-items" },
            });
            // Bell and Minion phrases use {c} for the chip adjective and, where present, {0} for a
            // value.
            v.AddRange(new[] {
                new PairPhrase { Mech = Stat.AlternateOverride, Chips = new[] { Subject.Bell }, En = "Your sceptre's alternative attack is replaced by {c}" },
                new PairPhrase { Mech = Stat.HitRelay, Chips = new[] { Subject.Bell }, En = "Weapon hits on your {c} ring it, dealing {0} of the hit's damage and build-ups to enemies around it", Bare = true },
                new PairPhrase { Mech = Stat.ReservedShare, Chips = new[] { Subject.Bell }, En = "Each {c} reserves {0} of maximum eitr", Bare = true },
                new PairPhrase { Mech = Stat.BloodReserve, Chips = new[] { Subject.Minion }, En = "{c} reserve health instead of eitr", Bare = true },
            });
            // staves' own hex language
            foreach (Subject o in new[] {
                Subject.CurseElements, Subject.CursePoison, Subject.CurseSpirit, Subject.CurseEnfeeble,
                Subject.CurseTime, Subject.CurseArmour, Subject.CurseStagger, Subject.CurseBreak })
                v.Add(new PairPhrase { Mech = Stat.Hex, Chips = new[] { o }, En = "Your staves' alternative attack is replaced by {c}" });
            // Builds each key from enum names: Execute with Fire and VsFrozen gives
            // module.Execute.Fire.VsFrozen.phrase. This loop runs before the carrier phrases are
            // added, so it never overwrites their keys.
            foreach (var p in v)
                p.Key = "module." + p.Mech + "." + string.Join(".", p.Chips) + ".phrase";
            // ballista and construct carry the generic mechanic templates per chip
            foreach (Subject carrier in new[] { Subject.Ballista, Subject.Construct })
            foreach (var t in OwnBuilt)
            {
                // The chain starts with the carrier, so Match requires it and Own returns it; the
                // template's extra chips follow.
                var chips = new List<Subject> { carrier };
                chips.AddRange(t.Item2);
                // The key leaves out the carrier, so Ballista and Construct share one key per
                // template; for example, AilmentBuildPct yields
                // module.AilmentBuildPct.Ailment.own.phrase for both, and {c} tells them apart.
                // The 15 OwnBuilt entries and two carriers add 30 phrases.
                v.Add(new PairPhrase { Mech = t.Item1, Chips = chips.ToArray(), En = t.Item3,
                    FlatEn = t.Item1 == Stat.AilmentBuildPct ? "{0} {c} ailment chance" : null,
                    Key = "module." + t.Item1 + (t.Item2.Length > 0 ? "." + string.Join(".", t.Item2) : "") + ".own.phrase" });
            }
            return v;
        }

        /// <summary>Most specific of the kit's phrases whose whole chip chain is
        /// among the subject's overrides, or null.</summary>
        public static PairPhrase Match(Stat mech, Subject[] overs)
        {
            // No overrides means no curated phrase, even for phrases marked Bare.
            if (overs == null || overs.Length == 0) return null;
            PairPhrase best = null;
            foreach (var p in Phrases)
            {
                if (p.Mech != mech) continue;
                // Phrases no longer than the current best are skipped before the subset test, so
                // among equally long matches the one earliest in Phrases wins.
                if (best != null && best.Chips.Length >= p.Chips.Length) continue;
                bool ok = true;
                // Subset test: each chip of the phrase must be present in overs, while extra
                // overrides are ignored.
                foreach (Subject c in p.Chips) if (Array.IndexOf(overs, c) < 0) { ok = false; break; }
                // Example: for InstantChance with overs Chill and VsBurning, the two-chip phrase
                // wins; with Chill alone only the one-chip phrase qualifies.
                if (ok) best = p;
            }
            return best;
        }

        /// <summary>
        /// A null phrase gives null; otherwise the key and English fallback go to L.Id, and any {0}
        /// and {c} placeholders remain in the result.
        /// </summary>
        public static string Template(PairPhrase p) => p == null ? null : L.Id(p.Key, p.En);

        /// <summary>Curated single-chip phrase for the mechanic with {c} filled in, or null.</summary>
        public static string Phrase(Stat mech, Subject chip)
        {
            // Passing only this one chip limits matches to phrases whose whole chain is that chip.
            // Carrier phrases with an extra chip, such as ailment build-up, are therefore never
            // returned here.
            var curated = Match(mech, new[] { chip });
            // Only {c} is substituted, with the chip's adjective; any {0} is left for the caller.
            if (curated != null && curated.Chips.Length == 1) return Template(curated).Replace("{c}", SubjectText.Adjective(chip));
            return null;
        }

        /// <summary>
        /// Untranslated head word, or null when the pair has none.
        /// </summary>
        public static string HeadSource(Stat mech, Subject chip)
        { string w; return head.TryGetValue((mech, chip), out w) ? w : null; }

        /// <summary>
        /// Key module.&lt;mech&gt;.&lt;chip&gt;, e.g. module.WeightPct.Ore with fallback ore. Tail
        /// uses the same key format, but no mechanic appears in both head and tail, so the keys
        /// don't collide.
        /// </summary>
        public static string Head(Stat mech, Subject chip)
        { string w; return head.TryGetValue((mech, chip), out w) ? L.Id($"module.{mech}.{chip}", w) : null; }
        /// <summary>
        /// Same key scheme as Head, applied to the tail table; null when the pair has no tail
        /// phrase.
        /// </summary>
        public static string Tail(Stat mech, Subject chip)
        { string w; return tail.TryGetValue((mech, chip), out w) ? L.Id($"module.{mech}.{chip}", w) : null; }

        /// <summary>
        /// Every head word followed by every tail phrase, with the flag naming the table each came
        /// from; within a table, order follows dictionary enumeration.
        /// </summary>
        public static IEnumerable<(Stat mech, Subject chip, string en, bool tail)> Words
        {
            get
            {
                foreach (var t in head) yield return (t.Key.Item1, t.Key.Item2, t.Value, false);
                foreach (var t in tail) yield return (t.Key.Item1, t.Key.Item2, t.Value, true);
            }
        }

        /// <summary>
        /// Reverse lookup: scans map linearly for an alias whose Mechanic is mech and whose only
        /// chip is chip, so multi-chip aliases such as OreWeightPct are never found. If two aliases
        /// fit, the first one enumerated wins, and dictionary enumeration order is not specified.
        /// </summary>
        public static bool LegacyFor(Stat mech, Subject chip, out Stat legacy)
        {
            foreach (var kv in map)
                if (kv.Value.Mechanic == mech && kv.Value.Chips != null && kv.Value.Chips.Length == 1 && kv.Value.Chips[0] == chip)
                { legacy = kv.Key; return true; }
            // legacy is left at default when nothing fits, so callers must check the return value.
            legacy = default; return false;
        }

        /// <summary>
        /// Any alias, writer-only ones included.
        /// </summary>
        public static bool Of(Stat legacy, out Alias a) { return map.TryGetValue(legacy, out a); }
        /// <summary>
        /// Only aliases with Read set; aliases made by H report false here even though they exist.
        /// </summary>
        public static bool Reads(Stat legacy, out Alias a)
        { return map.TryGetValue(legacy, out a) && a.Read; }
        /// <summary>
        /// Yields the map's own entries in dictionary enumeration order.
        /// </summary>
        public static IEnumerable<KeyValuePair<Stat, Alias>> All { get { return map; } }
        /// <summary>
        /// True for writer-only aliases too.
        /// </summary>
        public static bool IsLegacy(Stat s) { return map.ContainsKey(s); }
        /// <summary>
        /// Decided by mechanic alone, for these four. ComfortFlat and StunChance have tail phrases
        /// but are not listed, so HasTail and TailMechanic can disagree for them.
        /// </summary>
        public static bool TailMechanic(Stat s)
        { return s == Stat.SaveChance || s == Stat.SalvageReturnChance || s == Stat.CraftLevelChance || s == Stat.OneHitChance; }
        /// <summary>
        /// Per-pair check against the tail table, independent of TailMechanic.
        /// </summary>
        public static bool HasTail(Stat s, Subject chip)
        { return tail.ContainsKey((s, chip)); }
    }
}
