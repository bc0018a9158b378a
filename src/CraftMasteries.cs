/*
 * Maps crafting-mastery option names to what they grant: Lines holds mod arrays, Flags holds a
 * single stat flag, and LegacyNames rewrites older names to current ones before either table is
 * searched. TryLines and TryFlag both trim the option's name, pass it through LegacyName, then
 * look it up in their own table. Works combines them: an option switched off in
 * CraftMasterySwitches never works; otherwise it works if it carries mods of its own, grants a
 * flag, or has a line. Two names, Balanced Blade and Fitted Plate, are not in Lines; their amounts
 * are read from Tunables on every call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;


namespace PassiveTree
{
    /// <summary>Mastery options of the crafting tree: the mods a named option
    /// carries, the flag it grants, and the older names it may still go by.</summary>
    public static class CraftMasteries
    {
        /// <summary>
        /// Keyed by current option names with the default case-sensitive comparer, so callers must
        /// map older names through LegacyName first. Built once during static initialisation; the
        /// comfort entries call PerComfortOf at that point.
        /// </summary>
        private static readonly Dictionary<string, Mod[]> Lines = new Dictionary<string, Mod[]>
        {
            { "Balanced Grip", new[]
                { Mod.Over_(Stat.BalancedBlade, 1f, Subject.TannerEquipment) } },
            { "Padded Fit", new[]
                { Mod.Over_(Stat.PaddedFit, 1f, Subject.TannerEquipment) } },

            // Speed bonuses that scale with comfort.
            { "Hearth Comfort", new[] { PerComfortOf(Stat.CookSpeedPct) } },
            { "Forge Comfort",  new[] { PerComfortOf(Stat.SmeltSpeedPct) } },
            { "Cosy Hives",     new[] { PerComfortOf(Stat.HiveSpeedPct) } },
            { "Irrigation",     new[] { new Mod(Stat.GrowSpeedPct, 1f, true) } },

            // Azurite and affix rolls.
            { "Divine Touch", new[] { Mod.Over_(Stat.DivineChance, 0.02f, Subject.Azurite) } },
            { "Ascendant Rune", new[] { new Mod(Stat.AffixTierUpChance, 0.1f, false) } },
            { "Perfect Inscription", new[] { new Mod(Stat.AffixMaxRollChance, 0.1f, false) } }
        };

        /// <summary>Older option names mapped onto their current names.</summary>
        private static readonly Dictionary<string, string> LegacyNames = new Dictionary<string, string>
        {
            { "Nearby Chests (smith)", "Nearby Chests (equipment)" },
            { "Nearby Chests (tanner)", "Nearby Chests (equipment)" },
            { "Nearby Chests (weapons)", "Nearby Chests (equipment)" },
            { "Nearby Chests (armor)", "Nearby Chests (equipment)" },
            { "Nearby Chests (ammo)", "Nearby Chests (supplies)" },
            { "Nearby Chests (cooking)", "Nearby Chests (supplies)" },
            { "Nearby Chests (brewing)", "Nearby Chests (supplies)" },
            { "Smith salvage", "Salvage" },
            { "Tanner salvage", "Salvage (armor)" },
            { "Grave Tether", "Bound Gear" }
        };

        /// <summary>Returning player's respelling of a mastery option. Unknown
        /// names pass through untouched.</summary>
        public static string LegacyName(string name)
        {
            // The trimmed name is used only for the lookup; on a miss the original string is
            // returned untouched, and null stays null. For example, " Smith salvage " becomes
            // "Salvage", but "Foo " comes back as "Foo " with its space. The mapping is a single
            // step, so each target must already be a current name, as "Bound Gear" is in Flags.
            return name != null && LegacyNames.TryGetValue(name.Trim(), out var now) ? now : name;
        }

        /// <summary>
        /// Read from Tunables on each access rather than cached, so a changed tunable takes effect
        /// at the next read.
        /// </summary>
        public static float TrailRunnerSave => Tunables.Of("trail.run.save");

        /// <summary>
        /// The amount every comfort-scaled line in Lines starts from; PerComfortOf pairs it with
        /// the comfort source and a Per of 1.
        /// </summary>
        public const float PerComfort = 0.03f;

        private static Mod PerComfortOf(Stat s)
        {
            // Each call builds a new Mod, so each comfort entry in Lines has its own instance.
            return new Mod(s, PerComfort, false) { From = AffixSource.Comfort, Per = 1 };
        }

        /// <summary>Mods behind a mastery option's name. False when the option
        /// carries mods of its own that are not flags, or when no line is known
        /// for the name.</summary>
        public static bool TryLines(NodeOption o, out Mod[] mods)
        {
            // Cleared first so every early false return leaves mods null.
            mods = null;
            if (o == null || string.IsNullOrEmpty(o.Name)) return false;
            // A list that is empty or holds only flags does not stop the lookup. A single non-flag
            // mod does: TryLines then reports no line for the option.
            if (o.Mods != null && o.Mods.Exists(m => !StatText.IsFlag(m.Key))) return false;
            // LegacyName trims again, so this Trim only matters for names that are not remapped.
            string n = LegacyName(o.Name.Trim());
            // These two are checked before Lines and are absent from it. Each call builds a fresh
            // array with the current tunable value, so a changed "balanced.damage" or
            // "fitted.armour" shows up at the next call. "Balanced Grip" in Lines is a separate
            // option.
            if (n == "Balanced Blade")
            {
                mods = new[] { Mod.Over_(Stat.DamagePct, Tunables.Of("balanced.damage"), Subject.SmithEquipment) };
                return true;
            }
            if (n == "Fitted Plate")
            {
                mods = new[] { Mod.Over_(Stat.ArmorPct, Tunables.Of("fitted.armour"), Subject.SmithEquipment) };
                return true;
            }
            // On a hit this hands back the array stored in Lines itself, not a copy. On a miss
            // TryGetValue sets mods to null and returns false.
            return Lines.TryGetValue(n, out mods);
        }

        /// <summary>Mastery options that grant a single flag.</summary>
        private static readonly Dictionary<string, Stat> Flags = new Dictionary<string, Stat>
        {
            { "Clean Split", Stat.OreTierOneHit },
            { "Ore Sight", Stat.OreSight },
            { "Nearby Chests (equipment)", Stat.ChestsWeapons },
            { "Nearby Chests (supplies)", Stat.ChestsAmmo },
            { "Open-Air Bench", Stat.CraftNoRoof },
            { "Careful Builder", Stat.CarefulBuilder },
            { "Clean Trunk", Stat.TreeTierOneHit },
            { "Windfall", Stat.GlideHarvest },
            { "Auto Doors", Stat.PushDoors },
            { "Floor as Roof", Stat.FloorAsRoof },
            { "Nearby Chests (building)", Stat.ChestsBuilding },
            { "Anchor", Stat.ShipAnchor },
            { "Mending at Sea", Stat.ShipRepairAnywhere },
            { "Open Shipyard", Stat.ShipRemoveAnywhere },
            { "Shore Breaking", Stat.ShipRemoveAnywhere },
            { "Tracker's Eye", Stat.HuntTracks },
            { "Fresh Kitchen", Stat.FoodCraftNoDecay },
            { "Watchful Cook", Stat.NoOvercook },
            { "Any Soil", Stat.PlantAnyBiome },
            { "Broad Sowing", Stat.MassPlant },
            { "Forager's Nose", Stat.ForageSense },
            { "Weightless Forage", Stat.ForageWeightless },
            { "Shared Map", Stat.MapExchange },
            { "Quick Mark", Stat.QuickMark },
            { "Sleep by the Fire", Stat.SleepByFire },
            { "Dungeon Sight", Stat.DungeonSight },
            { "Chest Sight", Stat.ChestSight },
            { "Rare Sight", Stat.RareSight },
            { "Shoal Sight", Stat.ShoalSight },
            { "Harbor Mark", Stat.HarborMark },
            { "Named Herd", Stat.NamedHerd },
            { "Treasure Map", Stat.TreasureMap },
            { "Open-Air Cellar", Stat.OpenAirCellar },
            { "Double Batch", Stat.DoubleBatch },
            { "Brewmaster's Eye", Stat.BrewmastersEye },
            { "Taste Test", Stat.TasteTest },
            { "Aged Mead", Stat.AgedMead },
            { "Strong Cask", Stat.StrongCask },
            { "Line Keeper", Stat.LineKeeper },
            { "Sea Legs", Stat.SeaLegs },
            { "Deep Cast", Stat.DeepCast },
            { "Quick Haul", Stat.QuickHaul },
            { "Native Bait", Stat.NativeBait },
            { "Batch Cook", Stat.BatchCook },
            { "Kitchen Bell", Stat.KitchenBell },
            { "Double Pick", Stat.DoublePick },
            { "Night Forager", Stat.NightForager },
            { "Trail Runner", Stat.TrailRunner },
            { "Salvage Float", Stat.ShipSalvageFloat },
            { "Storm Keel", Stat.StormKeel },
            { "Deep Hold", Stat.DeepHold },
            { "Light Frame", Stat.LightFrame },
            { "Weatherproof", Stat.Weatherproof },
            { "Timber Luck", Stat.TimberLuck },
            { "Clean Felling", Stat.CleanFelling },
            { "Stump Breaker", Stat.StumpBreaker },
            { "Guided Fall", Stat.GuidedFall },
            { "Ancient Grain", Stat.AncientGrain },
            { "Seed Scatter", Stat.SeedScatter },
            { "Hidden Vein", Stat.HiddenVein },
            { "Smelted Lode", Stat.SmeltedLode },
            { "Cascade", Stat.Cascade },
            { "Hugin's Flight", Stat.HuginsFlight },
            { "Master's Mark", Stat.MastersMark },
            { "Fitted Set", Stat.FittedSet },
            { "Auto Repair", Stat.AutoRepair },
            { "Chest Feed", Stat.ChestFeed },
            { "Loom Chain", Stat.LoomChain },
            { "Salvage", Stat.Salvage },
            { "Salvage (armor)", Stat.SalvageArmor },
            { "Quick Replant", Stat.QuickReplant },
            { "Bed Watch", Stat.BedWatch },
            { "Scarecrow", Stat.Scarecrow },
            { "Field Dressing", Stat.FieldDressing },
            { "Clean Kill", Stat.CleanKill },
            { "Pack Hunter", Stat.PackHunter },
            { "Bait", Stat.Bait },
            { "Herd Call", Stat.HerdCall },
            { "Beast Portal", Stat.BeastPortal },
            { "Beast Bearer", Stat.BeastCarry },
            { "Stable Keeper", Stat.StableKeeper },
            { "Honey Stores", Stat.HoneyStores },
            { "Winter Hive", Stat.WinterHive },
            { "Wildflower Meadow", Stat.WildflowerMeadow },
            { "Swarm Split", Stat.SwarmSplit },
            { "Guard Bees", Stat.GuardBees },
            { "Hive Chain", Stat.HiveChain },
            { "Night Walker", Stat.NightWalker },
            { "Field Portal", Stat.FieldPortal },
            { "Bound Gear", Stat.BoundGear },
            { "Weather Sense", Stat.WeatherSense },
            { "Breadcrumbs", Stat.Breadcrumbs },
            { "Second Sweep", Stat.SecondSweep },
            { "Belt Lantern", Stat.BeltLantern },
            { "Snacking", Stat.Snacking },
            { "Double Pot", Stat.DoublePot },
            { "Ore Portals", Stat.PortalMetal },
            { "Whetstones", Stat.Whetstones },
            { "Cuttings", Stat.Cuttings },
            { "Any Saddle", Stat.AnySaddle },
            { "Any Beast", Stat.AnyBeast },
            { "Draft Animals", Stat.DraftAnimals },
            { "Return Path", Stat.ReturnPath },
            { "Every Door", Stat.EveryDoor },
            { "Tidy Pack", Stat.TidyPack },
            { "Magic Purse", Stat.MagicPurse },
            { "No Bounds", Stat.BuildForbidden },
            { "Portal Web", Stat.PortalWeb },
            { "Azurite Sight", Stat.AzuriteSight },
            { "Inscription Gate", Stat.GoldlightGate },
            { "Goldlight Gate", Stat.GoldlightGate },
            { "Relic Passage", Stat.PortalRelics },
            { "Portal Crate", Stat.PortalRemoveAnywhere },
            { "Vacuum Chest", Stat.VacuumChest },
            { "Last Touch", Stat.PotentialOverdraft },
            { "Chisel Quarrying", Stat.Quarrying }
        };

        /// <summary>
        /// Looks up the trimmed, legacy-mapped name in Flags. For example, "Nearby Chests (armor)"
        /// maps to "Nearby Chests (equipment)" and then to Stat.ChestsWeapons. Some flags are
        /// reached from more than one name: Open Shipyard and Shore Breaking both give
        /// ShipRemoveAnywhere, and Inscription Gate and Goldlight Gate both give GoldlightGate.
        /// </summary>
        public static bool TryFlag(NodeOption o, out Stat flag)
        {
            // Needed because the short-circuit below skips TryGetValue for a null option or empty
            // name, and an out parameter must be assigned on every path.
            flag = default;
            return o != null && !string.IsNullOrEmpty(o.Name)
                && Flags.TryGetValue(LegacyName(o.Name.Trim()), out flag);
        }

        public static bool Works(NodeOption o)
        {
            // The switch is checked before anything else, so a switched-off option reports false
            // even when it carries its own mods or a flag. Off returns false for options that have
            // no switch, so unswitched options go on to the later checks.
            if (o == null || CraftMasterySwitches.Off(o)) return false;
            // An option works when it carries mods, grants a flag, or has a
            // line behind its name.
            if (o.Mods != null && o.Mods.Count > 0) return true;
            // TryFlag looks only at the name, not at o.Mods.
            if (TryFlag(o, out _)) return true;
            // Any option that reaches this point has a null or empty Mods list, because a
            // non-empty list has already returned true. So the non-flag check inside TryLines
            // never rejects here, and the result depends only on the name.
            return TryLines(o, out _);
        }
    }
}
