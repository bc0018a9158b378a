/*
 * Translates retired per-subject stats into one general mechanic plus a set of subject chips, and
 * holds the wording those bonuses are shown with. The static constructor fills a single alias
 * table through the small A, R, H, S and B helpers. Callers look a retired stat up with Of or
 * Reads and test a list of overlay subjects against it with Alias.Matches. Wording comes from
 * three places: head and tail fragment tables keyed by mechanic and chip, and a phrase list built
 * once at type initialisation, which Match searches for the entry whose chips best cover an
 * overlay. Static field initialisers run in declaration order before the constructor body, so
 * OwnBuilt must stay above Phrases.
 */
using System;
using System.Collections.Generic;

namespace PassiveTree
{
    // Maps retired per-subject stats onto a general mechanic scoped by subject chips,
    // and holds the wording those stats were shown with.
    public static class LegacyModules
    {
        /// <summary>
        /// One retired stat's mapping. It is a struct, so Of and Reads hand out copies, and
        /// changing a returned Alias never touches the table. A default Alias has null Chips and
        /// Required, which Matches cannot handle, but every entry the helpers store has both set.
        /// </summary>
        public struct Alias
        {
            /// <summary>
            /// The general stat that the retired one now feeds. LegacyFor scans the table by this
            /// field.
            /// </summary>
            public Stat Mechanic;
            public Subject[] Chips; // conditions, exactly as the old chips stated them; [] = none
            /// <summary>
            /// Subset of Chips, at least one of which must appear in the overlay. A, H, S and B
            /// store the same array here as in Chips, so any single chip is enough. Only R gives a
            /// narrower set.
            /// </summary>
            public Subject[] Required;  // at least one overlay must be one of these
            public float Scale;         // grant multiplier; 0 means 1
            /// <summary>
            /// False only for aliases stored through H. Reads reports those as absent even though
            /// Of still finds them.
            /// </summary>
            public bool Read;           // also read into its mechanic
            /// <summary>
            /// Set only by B, for the four quantity and rarity aliases. It lets an empty or null
            /// overlay match.
            /// </summary>
            public bool Bare; // matches when no overlay is given

            /// <summary>
            /// Effective multiplier, turning an unset Scale into 1. BuildCostReductionPct is the
            /// only alias stored with a Scale, so it is the only one where K is not 1: it gives -1,
            /// flipping the sign of that stat when it is expressed as RecipeMaterialsPct.
            /// </summary>
            public float K => Scale != 0f ? Scale : 1f;

            // Every overlay must be one of the chips and at least one of them must be required;
            // an empty overlay matches only bare aliases.
            public bool Matches(Subject[] overs)
            {
                // Null and empty are handled the same way. The answer then depends only on Bare,
                // so for a non-bare alias like OreWeightPct an empty overlay never matches.
                if (overs == null || overs.Length == 0) return Bare;
                // Becomes true once any overlay subject is in Required. Checking chip membership
                // alone is not enough for R aliases, where some chips are optional.
                bool strict = false;
                foreach (var s in overs)
                {
                    // A single overlay subject outside Chips rejects the whole overlay.
                    // OreWeightPct has chips Ore, Bar and Stone, so the overlay Bar matches, but
                    // Bar with Log fails as soon as Log is reached.
                    if (System.Array.IndexOf(Chips, s) < 0) return false;
                    // Example with DungeonPickupExtraChance, whose chips are Pickup and InDungeon
                    // and whose required set is InDungeon only: the overlay Pickup passes the chip
                    // check but never sets strict, so it fails, while Pickup with InDungeon, or
                    // InDungeon alone, matches.
                    if (System.Array.IndexOf(Required, s) >= 0) strict = true;
                }
                // Reached only when every overlay subject was a chip. The result then shows
                // whether at least one of them was required.
                return strict;
            }
        }

        /// <summary>
        /// Keyed by the retired stat, with one alias each. The helpers assign by indexer, so
        /// registering the same retired stat twice keeps the later entry instead of throwing.
        /// </summary>
        private static readonly Dictionary<Stat, Alias> map = new();

        /// <summary>
        /// Unscoped head words for each mechanic, with no subject attached. WorkSpeedPct and
        /// MoveSpeedPct share the word "speed", so the text alone does not identify the mechanic.
        /// </summary>
        public static readonly Dictionary<Stat, string> HeadGen = new Dictionary<Stat, string>
        {
            { Stat.WeightPct, "weight" },
            { Stat.CapacityFlat, "capacity" },
            { Stat.WorkSpeedPct, "speed" },
            { Stat.CraftDurabilityPct, "durability" },
            { Stat.DurationPct, "duration" },
            { Stat.PotencyPct, "potency" },
            { Stat.RangePct, "range" },
            { Stat.QuantityPct, "item quantity" },
            { Stat.RarityPct, "item rarity" },
            { Stat.RecipeMaterialsPct, "crafting cost" },
            { Stat.AffixTierPct, "affix tier" },
            { Stat.DamagePct, "damage" },
            { Stat.MoveSpeedPct, "speed" },
            { Stat.CostPct, "potential cost" },
            { Stat.CritChance, "critical chance" },
        };

        /// <summary>
        /// Per-subject head fragments. The text is the default that Head passes to L.Id together
        /// with a key built from the same mechanic and chip, and HeadSource returns it as is. No
        /// pair here also appears in tail, so the keys that Head and Tail build never overlap.
        /// </summary>
        private static readonly Dictionary<(Stat, Subject), string> head = new Dictionary<(Stat, Subject), string>
        {
            { (Stat.WeightPct, Subject.Ore), "ore" },
            { (Stat.WeightPct, Subject.Bar), "bar" },
            { (Stat.WeightPct, Subject.Stone), "stone" },
            { (Stat.WeightPct, Subject.Coal), "coal" },
            { (Stat.WeightPct, Subject.Log), "wood" },
            { (Stat.WeightPct, Subject.Game), "game" },
            { (Stat.WeightPct, Subject.Crop), "harvest" },
            { (Stat.CapacityFlat, Subject.Ore), "ore" },
            { (Stat.CapacityFlat, Subject.Bar), "bar" },
            { (Stat.CapacityFlat, Subject.Log), "wood" },
            { (Stat.CapacityFlat, Subject.Mead), "mead" },
            { (Stat.CapacityFlat, Subject.Oil), "oil" },
            { (Stat.CapacityFlat, Subject.Ammo), "ammo" },
            { (Stat.CapacityFlat, Subject.Forage), "forage" },
            { (Stat.CapacityFlat, Subject.Crop), "harvest" },
            { (Stat.CapacityFlat, Subject.Game), "game" },
            { (Stat.WorkSpeedPct, Subject.SmithEquipment), "Smith crafting" },
            { (Stat.WorkSpeedPct, Subject.TannerEquipment), "Tanner crafting" },
            { (Stat.WorkSpeedPct, Subject.Fletch), "fletching" },
            { (Stat.WorkSpeedPct, Subject.Spin), "spinning" },
            { (Stat.WorkSpeedPct, Subject.Cook), "cooking" },
            { (Stat.WorkSpeedPct, Subject.Smelt), "smelting and kiln" },
            { (Stat.WorkSpeedPct, Subject.Brew), "fermentation" },
            { (Stat.WorkSpeedPct, Subject.Bee), "hive and sap extractor filling" },
            { (Stat.WorkSpeedPct, Subject.Crop), "crop growth" },
            { (Stat.WorkSpeedPct, Subject.Tame), "taming" },
            { (Stat.WorkSpeedPct, Subject.Fish), "reeling" },
            { (Stat.CraftDurabilityPct, Subject.SmithEquipment), "crafted Smith equipment" },
            { (Stat.CraftDurabilityPct, Subject.TannerEquipment), "crafted Tanner equipment" },
            { (Stat.CraftDurabilityPct, Subject.Build), "building and pure-wood equipment" },
            { (Stat.CraftDurabilityPct, Subject.Shipbuild), "built ship" },
            { (Stat.DurationPct, Subject.Meal), "cooked food" },
            { (Stat.DurationPct, Subject.Mead), "brewed mead" },
            { (Stat.DurationPct, Subject.Oil), "brewed oil" },
            { (Stat.DurationPct, Subject.Feed), "fed animal" },
            { (Stat.DurationPct, Subject.Torch), "torch burn" },
            { (Stat.DurationPct, Subject.FoodEffect), "food" },
            { (Stat.DurationPct, Subject.ConsumedMead), "consumed mead" },
            { (Stat.PotencyPct, Subject.Potion), "potion" },
            { (Stat.PotencyPct, Subject.RestedBonus), "Rested bonus" },
            { (Stat.PotencyPct, Subject.AppliedOil), "applied oil" },
            { (Stat.DamagePct, Subject.FallingTree), "falling tree" },
            { (Stat.RecipeMaterialsPct, Subject.Build), "building" },
            { (Stat.DurationPct, Subject.Potion), "potion" },
            { (Stat.DurationPct, Subject.AppliedOil), "applied oil" },
            { (Stat.DurationPct, Subject.RestedBonus), "Rested bonus" },
            { (Stat.DurationPct, Subject.Trinket), "trinket effect" },
            { (Stat.PotencyPct, Subject.Meal), "cooked food" },
            { (Stat.PotencyPct, Subject.Honey), "hive honey" },
            { (Stat.PotencyPct, Subject.Mead), "brewed mead" },
            { (Stat.PotencyPct, Subject.Oil), "brewed oil" },
            { (Stat.RangePct, Subject.Pickup), "item pickup" },
            { (Stat.RangePct, Subject.AtStation), "workbench build" },
            { (Stat.RangePct, Subject.Monolith), "rune monolith sensing" },
            { (Stat.RangePct, Subject.MapReveal), "map reveal" },
            { (Stat.RangePct, Subject.Repair), "repair" },
            { (Stat.RangePct, Subject.MassGather), "mass gathering" },
            { (Stat.RangePct, Subject.Build), "build" },
            { (Stat.RangePct, Subject.Arrow), "arrow" },
            { (Stat.RangePct, Subject.Bolt), "bolt" },
            { (Stat.RangePct, Subject.Jump), "jump" },
            { (Stat.QuantityPct, Subject.Loot), "enemy drop" },
            { (Stat.QuantityPct, Subject.AtChest), "chest" },
            { (Stat.RarityPct, Subject.Loot), "enemy drop" },
            { (Stat.RarityPct, Subject.AtChest), "chest" },
            { (Stat.WeightPct, Subject.Azurite), "azurite" },
            { (Stat.WeightPct, Subject.AzuriteDust), "azurite dust" },
            { (Stat.WeightPct, Subject.Rune), "rune" },
            { (Stat.RecipeMaterialsPct, Subject.Rune), "rune" },
            { (Stat.RarityPct, Subject.RuneCraft), "rune-crafted affix" },
            { (Stat.AffixTierPct, Subject.RuneCraft), "rune-crafted" },
            { (Stat.MoveSpeedPct, Subject.Swim), "swim" },
            { (Stat.CostPct, Subject.RuneCraft), "runic crafting" },
            { (Stat.CritChance, Subject.RuneCraft), "runic crafting" },
        };

        /// <summary>
        /// Fragments placed after the value instead of before it, read by Tail and HasTail. Most
        /// belong to the mechanics that TailMechanic lists, and the comfort and stun entries are
        /// also included.
        /// </summary>
        private static readonly Dictionary<(Stat, Subject), string> tail = new Dictionary<(Stat, Subject), string>
        {
            { (Stat.SaveChance, Subject.SmithEquipment), "when crafting Smith equipment" },
            { (Stat.SaveChance, Subject.TannerEquipment), "when crafting Tanner equipment" },
            { (Stat.SaveChance, Subject.Fletch), "when fletching" },
            { (Stat.SaveChance, Subject.Shipbuild), "when shipbuilding" },
            { (Stat.SaveChance, Subject.Build), "when building" },
            { (Stat.SaveChance, Subject.Brew), "when brewing" },
            { (Stat.SaveChance, Subject.Cook), "when cooking" },
            { (Stat.SaveChance, Subject.Seed), "when planting" },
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

        // own stats of ballistas and constructs: mechanic, extra chips, wording
        private static readonly (Stat, Subject[], string)[] OwnBuilt =
        {
            (Stat.CraftDurabilityPct, new Subject[0], "{c} durability"),
            (Stat.MaxHealthPct, new Subject[0], "{c} durability"),
            (Stat.EffectDurationPct, new Subject[0], "{c} lifetime"),
            (Stat.DurabilityLossPct, new Subject[0], "{c} decay"),
            (Stat.AilmentBuildPct, new Subject[] { Subject.Ailment }, "{c} ailment build-up"),
            (Stat.DamagePct, new Subject[0], "{c} damage"),
            (Stat.FireRatePct, new Subject[0], "{c} fire rate"),
            (Stat.ReloadSpeedPct, new Subject[0], "{c} reload speed"),
            (Stat.RangePct, new Subject[0], "{c} range"),
            (Stat.AimSpeedPct, new Subject[0], "{c} turn speed"),
            (Stat.WorkSpeedPct, new Subject[0], "{c} assembly speed"),
            (Stat.LoadedBolts, new Subject[0], "{0} bolts in the {c} magazine"),
            (Stat.RefundChance, new Subject[0], "{0} chance for {c} bolts to be saved"),
            (Stat.Limit, new Subject[0], "{0} {c} limit"),
            (Stat.EffectivenessPct, new Subject[] { Subject.Repair }, "effect of {c} repair bonuses"),
        };

        /// <summary>
        /// Runs after every static field initialiser, so map already exists when the helpers write
        /// into it. Each helper call stores one retired stat, and a later call with the same
        /// retired stat would replace an earlier one.
        /// </summary>
        static LegacyModules()
        {
            // Several chips mean any one of them satisfies the alias. For example, an overlay of
            // Stone alone matches, because A makes every chip required.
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
            // The only scaled alias. A build cost reduction is stored as the materials mechanic
            // with Scale -1, so K gives -1 and the bonus takes the opposite sign.
            S(Stat.BuildCostReductionPct, Stat.RecipeMaterialsPct, -1, Subject.Build);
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
            A(Stat.RepairRadiusFlat, Stat.RangePct, Subject.Repair);
            A(Stat.MassPickupRadius, Stat.RangePct, Subject.MassGather);
            A(Stat.BuildRangeFlat, Stat.RangePct, Subject.Build);
            // Bare aliases: these four match even with no overlay, so the general quantity or
            // rarity bonus still counts as the retired one when no subject is given.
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
            // Pickup is optional and InDungeon is required, so this alias matches only overlays
            // that mention InDungeon.
            R(Stat.DungeonPickupExtraChance, Stat.ExtraChance, new Subject[] { Subject.InDungeon }, Subject.Pickup, Subject.InDungeon);
            A(Stat.ChopAreaDamagePct, Stat.SplashDamagePct, Subject.Chop);
            A(Stat.MineAreaDamagePct, Stat.SplashDamagePct, Subject.Mine);
            A(Stat.FireComfortFlat, Stat.ComfortFlat, Subject.AtFire);
            A(Stat.TorchComfortFlat, Stat.ComfortFlat, Subject.Torch);
            // Grant-only: Of finds this alias but Reads does not, because H leaves Read false.
            H(Stat.OilExtraChance, Stat.ExtraChance, Subject.Oil);
            R(Stat.ShipSwimCostPct, Stat.CostPct, new Subject[] { Subject.NearShip }, Subject.Swim, Subject.NearShip);
            A(Stat.BowDrawSpeedPct, Stat.DrawSpeedPct, Subject.Bows);
            A(Stat.ArrowRangePct, Stat.RangePct, Subject.Arrow, Subject.Bolt);
            A(Stat.JumpRangePct, Stat.RangePct, Subject.Jump);
            A(Stat.ShockStunChance, Stat.StunChance, Subject.Shock);
            // Both chips are required, so an overlay of OfHealth alone or Spell alone matches. An
            // overlay with Attack fails because Attack is not among this alias's chips.
            H(Stat.SpellLifestealPct, Stat.ResourceLeechPct, Subject.OfHealth, Subject.Spell);
            H(Stat.LifestealPct, Stat.ResourceLeechPct, Subject.OfHealth, Subject.Physical, Subject.Attack);
            A(Stat.UnarmedDamageTakenPct, Stat.DamageTakenPct, Subject.Fists);
            A(Stat.SwimSpeedPct, Stat.MoveSpeedPct, Subject.Swim);
            H(Stat.MeleeAttackSpeedPct, Stat.AttackSpeedPct, Subject.Melee);
            H(Stat.MinionDamagePct, Stat.DamagePct, Subject.Minion);
            H(Stat.TamedDamagePct, Stat.DamagePct, Subject.Pet);
            H(Stat.FireResistPct, Stat.ResistancePct, Subject.Fire);
            H(Stat.FrostResistPct, Stat.ResistancePct, Subject.Frost);
            H(Stat.PoisonResistPct, Stat.ResistancePct, Subject.Poison);
            H(Stat.LightningResistPct, Stat.ResistancePct, Subject.Lightning);
            H(Stat.ElementalResistPct, Stat.ResistancePct, Subject.Elemental);
        }

        /// <summary>
        /// Standard alias: Required is the very same array as Chips, and Read is set.
        /// </summary>
        private static void A(Stat legacy, Stat mech, params Subject[] chips) =>
            map[legacy] = new Alias { Mechanic = mech, Chips = chips, Required = chips, Read = true };

        // compound legacy: only some of the chips are required
        private static void R(Stat legacy, Stat mech, Subject[] required, params Subject[] chips) =>
            map[legacy] = new Alias { Mechanic = mech, Chips = chips, Required = required, Read = true };

        // grant-only alias, not read into its mechanic
        private static void H(Stat legacy, Stat mech, params Subject[] chips) =>
            map[legacy] = new Alias { Mechanic = mech, Chips = chips, Required = chips };
        /// <summary>
        /// Same as A, with an explicit Scale. Passing 0 would behave exactly like A, because K
        /// turns 0 into 1.
        /// </summary>
        private static void S(Stat legacy, Stat mech, float scale, params Subject[] chips) =>
            map[legacy] = new Alias { Mechanic = mech, Chips = chips, Required = chips, Read = true, Scale = scale };

        // bare: also matches when no overlay is given
        private static void B(Stat legacy, Stat mech, params Subject[] chips) =>
            map[legacy] = new Alias { Mechanic = mech, Chips = chips, Required = chips, Read = true, Bare = true };

        /// <summary>
        /// Returns any alias, whether it can be read or not. When the stat is absent, the out value
        /// is a default Alias with null arrays.
        /// </summary>
        public static bool Of(Stat legacy, out Alias a) => map.TryGetValue(legacy, out a);
        /// <summary>
        /// Combines the lookup with the Read flag, so H aliases count as absent here. The out value
        /// is still filled when the stat is found but cannot be read.
        /// </summary>
        public static bool Reads(Stat legacy, out Alias a) => map.TryGetValue(legacy, out a) && a.Read;
        /// <summary>
        /// Enumerates the live table. It is populated before any member can be reached, because the
        /// static constructor has run by then.
        /// </summary>
        public static IEnumerable<KeyValuePair<Stat, Alias>> All => map;
        /// <summary>
        /// Membership test only. It is true for H aliases too, unlike Reads.
        /// </summary>
        public static bool IsLegacy(Stat s) => map.ContainsKey(s);

        // Hardcoded phrases for mechanic and chip pairs; Match picks the one with the most chips.
        public static readonly List<PairPhrase> Phrases = BuildPhrases();

        /// <summary>
        /// Runs during static field initialisation, before the constructor body. It depends on
        /// OwnBuilt already being assigned, which holds because OwnBuilt is declared above Phrases.
        /// If the two were swapped, the nested foreach would meet a null array.
        /// </summary>
        private static List<PairPhrase> BuildPhrases()
        {
            var l = new List<PairPhrase>();

            // merged pairs
            l.Add(new PairPhrase { Mech = Stat.RarityPct, Chips = new[] { Subject.RuneCraft }, En = "rune-crafted affix rarity" });
            // List order matters only for ties, because Match keeps an earlier phrase unless a
            // later one has more chips. For the overlay ReflectedStrike with Spell, this two-chip
            // entry is chosen. For ReflectedStrike alone it fails on Spell, and the one-chip entry
            // below is used instead.
            l.Add(new PairPhrase { Mech = Stat.RepeatChance, Chips = new[] { Subject.ReflectedStrike, Subject.Spell }, En = "{0} chance to repeat your spells as reflected casts", Wiki = "reflected-strikes" });
            l.Add(new PairPhrase { Mech = Stat.RepeatChance, Chips = new[] { Subject.ReflectedStrike }, En = "{0} chance to repeat your melee hits as reflected strikes", Wiki = "reflected-strikes" });
            l.Add(new PairPhrase { Mech = Stat.ReflectPct, Chips = new[] { Subject.Melee }, En = "{0} of melee damage taken reflected to the attacker", Wiki = "reflected-strikes" });
            l.Add(new PairPhrase { Mech = Stat.StrikeTargets, Chips = new[] { Subject.PhantomStrike }, En = "Phantom strikes also hit {0} nearest other enemies", Wiki = "phantom-strikes" });
            // Both this entry and the next share the RuneCraft chip. They do not compete, because
            // Match filters on Mech first.
            l.Add(new PairPhrase { Mech = Stat.CritChance, Chips = new[] { Subject.RuneCraft }, En = "chance for a runic action to cost half the potential", Wiki = "potential" });
            l.Add(new PairPhrase { Mech = Stat.CostPct, Chips = new[] { Subject.RuneCraft }, En = "potential cost of runic actions", Wiki = "potential" });
            l.Add(new PairPhrase { Mech = Stat.ExtraPieces, Chips = new[] { Subject.Spore }, En = "{0} spore pods", Wiki = "spore-arrow" });
            l.Add(new PairPhrase { Mech = Stat.ExtraPieces, Chips = new[] { Subject.BombShot }, En = "{0} bomblets", Wiki = "cluster-charge" });
            l.Add(new PairPhrase { Mech = Stat.Execute, Chips = new[] { Subject.Fire, Subject.VsFrozen }, En = "execute threshold of fire hits against frozen enemies", Wiki = "execute" });
            // The chill phrase below is the fallback. With overlays Chill and VsBurning this
            // two-chip entry wins, and with Chill alone only the next entry fits.
            l.Add(new PairPhrase { Mech = Stat.InstantChance, Chips = new[] { Subject.Chill, Subject.VsBurning }, En = "{0} chance for cold hits to freeze burning enemies at once", Wiki = "frost" });
            l.Add(new PairPhrase { Mech = Stat.InstantChance, Chips = new[] { Subject.Chill }, En = "{0} chance for cold hits to freeze enemies at once", Wiki = "frost" });
            l.Add(new PairPhrase { Mech = Stat.Limit, Chips = new[] { Subject.RockSpike }, En = "rock spikes per blow", Wiki = "rock-spikes" });
            l.Add(new PairPhrase { Mech = Stat.Limit, Chips = new[] { Subject.EarthWall }, En = "wall segments per slam", Wiki = "shield-wall" });
            l.Add(new PairPhrase { Mech = Stat.CapacityUnlimited, Chips = new[] { Subject.Ammo }, En = "Your arrow and bolt slots hold unlimited ammunition" });
            l.Add(new PairPhrase { Mech = Stat.ChargeEveryNth, Chips = new[] { Subject.Slam }, En = "Every second slam counts as charged" });
            l.Add(new PairPhrase { Mech = Stat.GiantLeap, Chips = new[] { Subject.Clubs }, En = "Club second attacks become a forward leap that slams the ground on landing" });
            l.Add(new PairPhrase { Mech = Stat.WeaponThrow, Chips = new[] { Subject.Axes }, En = "Second attack of one-handed axes becomes a ranged throw" });
            l.Add(new PairPhrase { Mech = Stat.WeaponThrow, Chips = new[] { Subject.Knives }, En = "Second attack of one-handed knives becomes a ranged throw" });
            l.Add(new PairPhrase { Mech = Stat.WeaponThrow, Chips = new[] { Subject.Clubs }, En = "Second attack of one-handed clubs becomes a ranged throw" });
            l.Add(new PairPhrase { Mech = Stat.EquipmentSlots, Chips = new[] { Subject.ItemCape }, En = "{0} cape slot" });
            l.Add(new PairPhrase { Mech = Stat.EquipmentSlots, Chips = new[] { Subject.Trinket }, En = "{0} trinket slot" });
            l.Add(new PairPhrase { Mech = Stat.RangePct, Chips = new[] { Subject.VsNear }, En = "presence radius", Wiki = "presence" });
            l.Add(new PairPhrase { Mech = Stat.PotencyPct, Chips = new[] { Subject.Infusion }, En = "infusion effect" });
            l.Add(new PairPhrase { Mech = Stat.EffectDurationPct, Chips = new[] { Subject.TimedBlock }, En = "parry window", Wiki = "parry" });
            l.Add(new PairPhrase { Mech = Stat.DurabilityPct, Chips = new[] { Subject.ItemWeapon }, En = "weapon durability" });
            l.Add(new PairPhrase { Mech = Stat.DurabilityPct, Chips = new[] { Subject.ItemArmour }, En = "armour durability" });
            l.Add(new PairPhrase { Mech = Stat.DurabilityPct, Chips = new[] { Subject.FromEquipped }, En = "durability of equipped items" });
            l.Add(new PairPhrase { Mech = Stat.DurabilityLossPct, Chips = new[] { Subject.FromEquipped }, En = "durability loss of equipped items" });
            // With overlays FromEquipped and ItemArmour, this entry beats the FromEquipped-only
            // one above it because it has more chips.
            l.Add(new PairPhrase { Mech = Stat.DurabilityLossPct, Chips = new[] { Subject.FromEquipped, Subject.ItemArmour }, En = "durability loss of equipped armour" });
            l.Add(new PairPhrase { Mech = Stat.ArmorPct, Chips = new[] { Subject.Slam }, En = "armour while slamming" });
            l.Add(new PairPhrase { Mech = Stat.StaggerResistPct, Chips = new[] { Subject.Slam }, En = "{0} stagger resistance while slamming" });
            l.Add(new PairPhrase { Mech = Stat.KnockbackTakenPct, Chips = new[] { Subject.Slam }, En = "{0} knockback taken while slamming" });
            l.Add(new PairPhrase { Mech = Stat.AftershockChance, Chips = new[] { Subject.Slam, Subject.ChargedAttack }, En = "{0} aftershock chance with charged slams" });
            // All four transfer phrases need Ballista plus one bonus chip. An overlay of Ballista
            // alone matches none of them, and Match returns null.
            l.Add(new PairPhrase { Mech = Stat.ModifierTransferPct, Chips = new[] { Subject.Ballista, Subject.DamageBonuses }, En = "Ballistas inherit {0} of your crossbow damage bonuses" });
            l.Add(new PairPhrase { Mech = Stat.ModifierTransferPct, Chips = new[] { Subject.Ballista, Subject.AttackSpeedBonuses }, En = "Ballistas inherit {0} of your crossbow fire rate bonuses" });
            l.Add(new PairPhrase { Mech = Stat.ModifierTransferPct, Chips = new[] { Subject.Ballista, Subject.ReloadSpeedBonuses }, En = "Ballistas inherit {0} of your crossbow reload speed bonuses" });
            l.Add(new PairPhrase { Mech = Stat.ModifierTransferPct, Chips = new[] { Subject.Ballista, Subject.ProjectileBonuses }, En = "Ballistas inherit {0} of your crossbow projectile bonuses" });
            l.Add(new PairPhrase { Mech = Stat.ExtraChance, Chips = new[] { Subject.TreasureMaps, Subject.FromKills }, En = "{0} chance of an extra treasure map from kills" });
            l.Add(new PairPhrase { Mech = Stat.ExtraChance, Chips = new[] { Subject.TreasureMaps, Subject.FromChests }, En = "{0} chance of an extra treasure map from chests" });
            l.Add(new PairPhrase { Mech = Stat.QuantityPct, Chips = new[] { Subject.GoldCoins }, En = "gold from enemies you kill and chests you open" });
            // skill-own mechanics
            l.Add(new PairPhrase { Mech = Stat.DamagePct, Chips = new[] { Subject.Wave }, En = "wave damage", Wiki = "wave" });
            l.Add(new PairPhrase { Mech = Stat.ProjectileSpeedPct, Chips = new[] { Subject.Wave }, En = "wave speed", Wiki = "wave" });
            l.Add(new PairPhrase { Mech = Stat.AreaPct, Chips = new[] { Subject.Wave }, En = "wave area", Wiki = "wave" });
            // Implies lists further subjects that this pair stands for. It is set only on the two
            // Raven entries.
            l.Add(new PairPhrase { Mech = Stat.DamagePct, Chips = new[] { Subject.Raven }, En = "Raven damage", Wiki = "ravens", Implies = new[] { Subject.Projectile, Subject.Minion } });
            l.Add(new PairPhrase { Mech = Stat.ProjectileSpeedPct, Chips = new[] { Subject.Raven }, En = "Raven fly speed", Wiki = "ravens", Implies = new[] { Subject.Projectile, Subject.Minion } });
            l.Add(new PairPhrase { Mech = Stat.RangePct, Chips = new[] { Subject.Finder }, En = "Wishbone detection range", Wiki = "utility-items" });
            l.Add(new PairPhrase { Mech = Stat.RangePct, Chips = new[] { Subject.Demister }, En = "Wisplight mist-clearing radius", Wiki = "utility-items" });
            // SureEn holds alternative wording without the value placeholder. It is set only on
            // the buff chance phrases.
            l.Add(new PairPhrase { Mech = Stat.BuffChance, Chips = new[] { Subject.Haste }, En = "{0} chance to gain Haste", SureEn = "Gain Haste", Wiki = "haste" });
            l.Add(new PairPhrase { Mech = Stat.BuffChance, Chips = new[] { Subject.Furor }, En = "{0} chance to gain Furor", SureEn = "Gain Furor", Wiki = "furor" });
            l.Add(new PairPhrase { Mech = Stat.BuffChance, Chips = new[] { Subject.Minion, Subject.Haste }, En = "{0} chance for your minions to gain Haste", SureEn = "Your minions gain Haste", Wiki = "haste" });
            l.Add(new PairPhrase { Mech = Stat.BuffChance, Chips = new[] { Subject.Minion, Subject.Furor }, En = "{0} chance for your minions to gain Furor", SureEn = "Your minions gain Furor", Wiki = "furor" });
            // Three chips, so the overlay Minion, Haste, Furor picks this entry over the two-chip
            // Minion and Haste phrase listed earlier.
            l.Add(new PairPhrase { Mech = Stat.BuffChance, Chips = new[] { Subject.Minion, Subject.Haste, Subject.Furor }, En = "{0} chance for your minions to gain Haste and Furor", SureEn = "Your minions gain Haste and Furor", Wiki = "haste" });
            l.Add(new PairPhrase { Mech = Stat.DamageTakenPct, Chips = new[] { Subject.Periodic }, En = "damage over time taken", Wiki = "damage-over-time" });
            l.Add(new PairPhrase { Mech = Stat.DamagePct, Chips = new[] { Subject.Azurite }, En = "chisel damage to azurite veins", Wiki = "azurite" });
            l.Add(new PairPhrase { Mech = Stat.AttackSpeedPct, Chips = new[] { Subject.Azurite }, En = "chisel strike speed", Wiki = "azurite" });
            l.Add(new PairPhrase { Mech = Stat.CostPct, Chips = new[] { Subject.Azurite }, En = "stamina cost of chisel strikes", Wiki = "azurite" });
            l.Add(new PairPhrase { Mech = Stat.CorruptChance, Chips = new[] { Subject.Azurite }, En = "{0} chance for a chisel strike to corrupt a plain azurite vein", Wiki = "azurite" });
            // sceptre and staff second attacks
            l.Add(new PairPhrase { Mech = Stat.AlternateOverride, Chips = new[] { Subject.Bell }, En = "Your sceptre's second attack is replaced by {c}" });
            // Bare phrases carry their own {c} and are flagged for rendering without overlay text.
            l.Add(new PairPhrase { Mech = Stat.HitRelay, Chips = new[] { Subject.Bell }, En = "Weapon hits on your {c} ring it, dealing {0} of the hit's damage and build-ups to enemies around it", Bare = true });
            l.Add(new PairPhrase { Mech = Stat.ReservedShare, Chips = new[] { Subject.Bell }, En = "Each {c} reserves {0} of maximum eitr", Bare = true });
            l.Add(new PairPhrase { Mech = Stat.BloodReserve, Chips = new[] { Subject.Minion }, En = "{c} reserve health instead of eitr", Bare = true });
            // Eight phrases with identical English text. They differ only in the curse chip, and
            // so in their keys, which lets each curse carry its own translation.
            foreach (var curse in new[] { Subject.CurseElements, Subject.CursePoison, Subject.CurseSpirit, Subject.CurseEnfeeble, Subject.CurseTime, Subject.CurseArmour, Subject.CurseStagger, Subject.CurseBreak })
                l.Add(new PairPhrase { Mech = Stat.Hex, Chips = new[] { curse }, En = "Your staves' second attack is replaced by {c}" });
            // every phrase above is keyed "module.<stat>.<chips>.phrase"
            foreach (var pp in l)
            {
                // Builds the key by joining the chips' string forms with dots, in the order they
                // are listed. Swapping the chips of a pair would change its key. This loop runs
                // before the ballista and construct entries are added, so those keep the keys set
                // below instead of being given one here.
                pp.Key = "module." + pp.Mech.ToString() + "." + string.Join(".", pp.Chips) + ".phrase";
            }
            // own stats of ballistas and constructs
            foreach (var own in new[] { Subject.Ballista, Subject.Construct })
                foreach (var legacy in OwnBuilt)
                {
                    // The own subject always comes first, so PairPhrase.Own returns Ballista or
                    // Construct for these entries.
                    var chips = new List<Subject> { own };
                    chips.AddRange(legacy.Item2);
                    l.Add(new PairPhrase
                    {
                        Mech = legacy.Item1, Chips = chips.ToArray(), En = legacy.Item3,
                        FlatEn = legacy.Item1 == Stat.AilmentBuildPct ? "{0} {c} ailment chance" : null,
                        Key = "module." + legacy.Item1 + (legacy.Item2.Length > 0 ? "." + string.Join(".", legacy.Item2) : "") + ".own.phrase"
                    });
                }
            // The returned list holds the hand-written phrases first, then every OwnBuilt entry
            // for Ballista, then every one for Construct.
            return l;
        }

        /// <summary>
        /// Returns the phrase for this mechanic whose chips all appear in the overlay, preferring
        /// the one with the most chips. Extra overlay subjects do not disqualify a phrase, which is
        /// the reverse of Alias.Matches. For DamagePct with the overlay Wave and Fire, the Wave
        /// damage phrase is returned.
        /// </summary>
        public static PairPhrase Match(Stat mech, Subject[] overs)
        {
            // Unlike Alias.Matches, no phrase matches an empty overlay, not even a Bare one.
            if (overs == null || overs.Length == 0) return null;
            // Stays null until a phrase passes. After that, only a phrase with strictly more chips
            // can replace it, so on a tie the earlier phrase in the list wins.
            PairPhrase best = null;
            foreach (var pp in Phrases)
                if (pp.Mech == mech && (best == null || best.Chips.Length < pp.Chips.Length))
                {
                    bool all = true;
                    // Every chip of the phrase must be present in the overlay. The comparison uses
                    // Array.IndexOf, which compares each element with Equals.
                    foreach (var c in pp.Chips) if (Array.IndexOf(overs, c) < 0) { all = false; break; }
                    // Once a phrase is accepted, its chip count becomes the bar the rest of the
                    // list has to beat.
                    if (all) best = pp;
                }
            // Null when no phrase for the mechanic is fully covered. This includes mechanics that
            // have no phrases at all.
            return best;
        }

        // the localised phrase text, "{c}" standing where the chip's name goes
        public static string Template(PairPhrase p) => p == null ? null : L.Id(p.Key, p.En);

        /// <summary>
        /// Single-chip lookup that returns finished text. It builds a one-element overlay, so only
        /// phrases whose chips are all equal to chip can match.
        /// </summary>
        public static string Phrase(Stat mech, Subject chip)
        {
            var p = Match(mech, new[] { chip });
            // Accepts only phrases with exactly one chip. The {c} marker is replaced with the text
            // SubjectText.Adjective gives for the chip, while a {0} marker is left in place for
            // the caller to fill.
            return p == null || p.Chips.Length != 1 ? null : Template(p).Replace("{c}", SubjectText.Adjective(chip));
        }

        /// <summary>
        /// Raw English head text, without L.Id. It returns null when the mechanic and chip pair has
        /// no head entry.
        /// </summary>
        public static string HeadSource(Stat mech, Subject chip) =>
            head.TryGetValue((mech, chip), out var text) ? text : null;

        /// <summary>
        /// The key is "module.&lt;mech&gt;.&lt;chip&gt;" with no ".phrase" suffix, so it never
        /// equals a phrase key such as the one for RarityPct with RuneCraft. The table text goes
        /// along as the second argument.
        /// </summary>
        public static string Head(Stat mech, Subject chip) =>
            head.TryGetValue((mech, chip), out var text) ? L.Id("module." + mech.ToString() + "." + chip.ToString(), text) : null;

        /// <summary>
        /// Uses the same key shape as Head. This is safe because the head and tail tables share no
        /// mechanic and chip pair.
        /// </summary>
        public static string Tail(Stat mech, Subject chip) =>
            tail.TryGetValue((mech, chip), out var text) ? L.Id("module." + mech.ToString() + "." + chip.ToString(), text) : null;

        /// <summary>
        /// A class, not a struct, so BuildPhrases can assign Key after each entry is constructed,
        /// and everyone holding an entry from Phrases sees the same object.
        /// </summary>
        public sealed class PairPhrase
        {
            /// <summary>
            /// Match compares this first, so phrases for different mechanics never compete.
            /// </summary>
            public Stat Mech;
            /// <summary>
            /// Match requires every one of these in the overlay, and entries with more chips win.
            /// Every entry built here has at least one chip.
            /// </summary>
            public Subject[] Chips; // the chips the pair requires
            public string En;           // {0} where the value goes
            public string Key;          // "module.<stat>.<chips>.phrase"
            /// <summary>
            /// FlatEn is set only for the ballista and construct AilmentBuildPct entries, and
            /// SureEn only for the buff chance phrases. Wiki is null where none is given.
            /// </summary>
            public string Wiki, FlatEn, SureEn; // optional page slug, penalty and guaranteed overrides
            public Subject[] Implies;   // subjects the pair implies
            /// <summary>
            /// Indexes the first chip directly, so it would throw on an empty array. For ballista
            /// and construct entries it returns the own subject.
            /// </summary>
            public Subject Own => Chips[0]; // the first chip
            /// <summary>
            /// Set only on the three Bell phrases and the BloodReserve phrase.
            /// </summary>
            public bool Bare; // rendered without overlay text
        }

        // Head and tail fragments of the retired stats' wording; tail = true for tail fragments.
        public static IEnumerable<(Stat mech, Subject chip, string text, bool tail)> Words
        {
            // Iterator: nothing is read until the sequence is enumerated. Each pass walks the two
            // dictionaries again.
            get
            {
                // Every head fragment comes out before any tail fragment, with the flag set false.
                foreach (var kv in head) yield return (kv.Key.Item1, kv.Key.Item2, kv.Value, false);
                // Tail fragments follow with the flag set true. Because the two tables share no
                // pair, no mechanic and chip appears twice.
                foreach (var kv in tail) yield return (kv.Key.Item1, kv.Key.Item2, kv.Value, true);
            }
        }

        // The retired stat that maps to this mechanic with exactly this one chip, if any.
        public static bool LegacyFor(Stat mech, Subject chip, out Stat legacy)
        {
            // Linear scan over the alias table that returns the first single-chip alias whose
            // mechanic and chip match. Aliases with several chips are never returned. For example,
            // WeightPct with Log gives ChoppingWeightPct, while WeightPct with Ore gives false,
            // because OreWeightPct lists three chips.
            foreach (var kv in map)
                if (kv.Value.Mechanic == mech && kv.Value.Chips != null && kv.Value.Chips.Length == 1 && kv.Value.Chips[0] == chip)
                { legacy = kv.Key; return true; }
            // An out parameter must be assigned on every path, so the not-found path assigns one
            // too. Read the value only when the method returns true.
            legacy = Stat.MaxHealthFlat;
            return false;
        }

        // mechanics the retired-stat wording appends a tail phrase to ("of metal on salvage", "when crafting Smith equipment")
        public static bool TailMechanic(Stat s) => s == Stat.SaveChance || s == Stat.SalvageReturnChance || s == Stat.CraftLevelChance || s == Stat.OneHitChance;
        /// <summary>
        /// Checks only the tail table. Comfort and stun pairs return true here even though
        /// TailMechanic is false for those mechanics.
        /// </summary>
        public static bool HasTail(Stat s, Subject chip) => tail.ContainsKey((s, chip));
    }
}
