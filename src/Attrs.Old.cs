/*
 * Parses, classifies and normalizes values of the Stat enum. It accepts current and old stat
 * names, pairs each percent stat with its flat counterpart, links each "More"-prefixed stat to the
 * stat named by the rest of its name, and labels every stat as a Rate, Quantity or Percent unit.
 * These tables are filled lazily by Build, and every public query that reads them calls Build
 * first, so callers need no setup step. Canon, NativeForm and Normalize combine the tables to
 * reduce a (stat, form) request to one canonical stat and form, where Native means the form the
 * stat already uses. The withBase and incWired sets and the *Works methods report whether a form
 * takes effect for a stat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace PassiveTree
{
    public static class Attrs
    {
        /// <summary>
        /// Set at the start of Build, before any table is filled, so a call that re-enters Build
        /// while it is building returns at once and sees partly filled tables.
        /// </summary>
        private static bool built;

        /// <summary>
        /// First tries a case-sensitive enum parse, then falls back to OldNames. A null name is
        /// swapped for an empty string because a Dictionary lookup with a null key would throw.
        /// </summary>
        public static bool ParseStat(string name, out Stat stat)
        {
            if (Enum.TryParse(name, false, out stat)) return true;
            return OldNames.TryGetValue(name ?? "", out stat);
        }

        /// <summary>
        /// Swaps a stat for its entry in Retired, and returns it unchanged when it has none. Canon,
        /// NativeForm and Normalize all pass their input through this first.
        /// </summary>
        public static Stat Live(Stat s) => Retired.TryGetValue(s, out var r) ? r : s;
        public static bool IsRetired(Stat s) => Retired.ContainsKey(s);

        /// <summary>
        /// Fills flatOf and pctOf first, then moreOf, then units. The order matters because
        /// Classify reads the pair tables.
        /// </summary>
        private static void Build()
        {
            if (built) return;
            built = true;

            var all = Enum.GetValues(typeof(Stat)).Cast<Stat>().ToList();
            // Lets the More pass find a target member from a name string.
            var byName = all.ToDictionary(s => s.ToString());

            // Each entry is a percent member and its flat member, stored in both directions so
            // either one can be looked up.
            foreach (var kv in new Dictionary<Stat, Stat>
            {
                { Stat.ArmorPct, Stat.ArmorFlat },
                { Stat.EvasionRatingPct, Stat.EvasionRating },
                { Stat.BareHandDamagePct, Stat.BareHandDamageFlat },
                { Stat.HealthRegenPct, Stat.HealthRegenFlat },
                { Stat.MaxEitrPct, Stat.MaxEitrFlat },
                { Stat.MaxHealthPct, Stat.MaxHealthFlat },
                { Stat.MaxStaminaPct, Stat.MaxStaminaFlat },
                { Stat.ShieldPct, Stat.ShieldFlat },
                { Stat.RagePct, Stat.RageFlat },
                { Stat.FortPct, Stat.FortFlat },
                { Stat.ShieldDelayPct, Stat.ShieldDelayFlat },
            })
            {
                flatOf[kv.Key] = kv.Value;
                pctOf[kv.Value] = kv.Key;
            }

            foreach (var s in all)
            {
                var name = s.ToString();
                // Only names longer than the bare prefix count, so a member named exactly "More"
                // is skipped.
                if (!name.StartsWith("More") || name.Length <= 4) continue;
                var core = name.Substring(4);
                // For example, a member named MoreDmg_Ranged would look up ProjectileDamagePct
                // instead of Dmg_Ranged.
                if (MoreAlias.TryGetValue(core, out var alias)) core = alias;
                // The check against s keeps a stat from being linked to itself.
                if (byName.TryGetValue(core, out var target) && target != s)
                    moreOf[s] = target;
            }

            foreach (var s in all) units[s] = Classify(s);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins, so a stat listed in several sets
        /// gets the unit of the earliest check it reaches. ThornsPct is in both PercentNamed and
        /// RussianEraQuantity and comes out Percent. HealthRegenFlat is a pair member and returns
        /// Quantity before RussianEraRate is ever consulted.
        /// </summary>
        private static AttrUnit Classify(Stat s)
        {
            // Only the display text, the has-string flag and the rate flag are used here.
            var (text, hasString, isRate, _, _) = StatText.FormatInfo(s);
            var name = s.ToString();

            if (isRate) return AttrUnit.Rate;
            if (flatOf.ContainsKey(s) || pctOf.ContainsKey(s)) return AttrUnit.Quantity;
            // A stat with no display string can't be judged by its text, so it defaults to
            // Quantity.
            if (!hasString) return AttrUnit.Quantity;

            if (QuantityNamed.Contains(s)) return AttrUnit.Quantity;
            if (PercentNamed.Contains(s) || ResistanceStats.Contains(s)) return AttrUnit.Percent;

            // Text containing the accumulation stem is kept out of the chance-to-Percent rules
            // that follow.
            var accumulating = text.Contains("накоплени");
            if (!accumulating &&
                (name.EndsWith("Chance") || name.StartsWith("CritChance_") || name.StartsWith("StunChance_") ||
                 name.Contains("Chance_") || name.StartsWith("CritDamage_")))
                return AttrUnit.Percent;

            // Text that mentions a chance counts as Percent, unless the text adds to a chance.
            if (!accumulating && text.Contains("шанс") && !text.Contains("к шансу"))
                return AttrUnit.Percent;

            if (name.EndsWith("PerStack")) return AttrUnit.Percent;

            if (StatText.Lowers(s)) return AttrUnit.Rate;

            // These Russian phrase tests mirror the English tests further down.
            if (text.Contains("урон") && !text.Contains("получаемому урону") && !text.Contains("от падения"))
                return AttrUnit.Quantity;
            if (text.Contains("к броне") || text.Contains("к рунному щиту") || text.Contains("к силе блока") ||
                text.Contains("к максимуму") || text.Contains("к регенерации") || text.Contains("к оглушающей силе"))
                return AttrUnit.Quantity;

            // The hand-listed sets are consulted only after every Russian phrase test has failed.
            if (RussianEraQuantity.Contains(s)) return AttrUnit.Quantity;
            if (RussianEraRate.Contains(s)) return AttrUnit.Rate;

            // The English text is lowered first, so its matches ignore case. The Russian Contains
            // checks above are case-sensitive.
            var low = text.ToLowerInvariant();
            if (low.Contains("speed")) return AttrUnit.Rate;
            if (low.Contains("damage") && !low.Contains("taken") && !low.Contains("fall damage"))
                return AttrUnit.Quantity;
            if (low.Contains("armour") || low.Contains("armor") || low.Contains("rune shield") ||
                low.Contains("block power") || low.Contains("maximum") || low.Contains("regeneration") ||
                low.Contains("stagger power"))
                return AttrUnit.Quantity;

            // Any stat that matches no rule falls back to Rate.
            return AttrUnit.Rate;
        }

        /// <summary>
        /// Applies Live, then follows a More link, then maps a flat pair member to its percent
        /// member. For example, ArmorFlat becomes ArmorPct, and ArmorPct stays ArmorPct.
        /// </summary>
        public static Stat Canon(Stat s)
        {
            Build();
            s = Live(s);
            if (moreOf.TryGetValue(s, out var mc)) s = mc;
            return pctOf.TryGetValue(s, out var p) ? p : s;
        }

        public static bool IsLegacyMore(Stat s) { Build(); return moreOf.ContainsKey(s); }

        /// <summary>
        /// Returns v unchanged for every stat.
        /// </summary>
        public static float LegacyValue(Stat s, float v) => v;

        /// <summary>
        /// Works through Canon, so ArmorPct and ArmorFlat both give ArmorFlat. A stat outside the
        /// pair list gives null.
        /// </summary>
        public static Stat? PairFlat(Stat s)
        {
            Build();
            return flatOf.TryGetValue(Canon(s), out var f) ? f : (Stat?)null;
        }

        public static bool IsPair(Stat s) => PairFlat(s) != null;

        /// <summary>
        /// Reads the unit of the canonical stat, so both members of a pair share the unit
        /// classified for the percent member. A value not defined in the enum falls back to Rate.
        /// </summary>
        public static AttrUnit Unit(Stat s)
        {
            Build();
            return units.TryGetValue(Canon(s), out var u) ? u : AttrUnit.Rate;
        }

        /// <summary>
        /// A More stat is native More. A flat pair member is native Flat, and a percent pair member
        /// is native Inc. Any other stat is Flat when it has no display string or is a Percent
        /// unit, and Inc otherwise.
        /// </summary>
        public static Form NativeForm(Stat s)
        {
            Build();
            s = Live(s);
            if (moreOf.ContainsKey(s)) return Form.More;
            if (pctOf.ContainsKey(s)) return Form.Flat;
            if (flatOf.ContainsKey(s)) return Form.Inc;
            // Item2 is the has-string flag from FormatInfo.
            if (!StatText.FormatInfo(s).Item2) return Form.Flat;
            return Unit(s) == AttrUnit.Percent ? Form.Flat : Form.Inc;
        }

        /// <summary>
        /// Inc on a resistance becomes Flat before any other step. A More stat is redirected to its
        /// target, with Native turning into More. For a pair, Flat resolves to the flat member and
        /// Inc to the percent member, both as Native. For example, (ArmorFlat, Inc) gives
        /// (ArmorPct, Native).
        /// </summary>
        public static (Stat, Form) Normalize(Stat s, Form f)
        {
            Build();
            s = Live(s);
            if (f == Form.Inc && ResistanceStats.Contains(s)) f = Form.Flat;
            if (moreOf.TryGetValue(s, out var mc))
            {
                s = mc;
                if (f == Form.Native) f = Form.More;
            }
            if (f == Form.Native) return (s, Form.Native);

            var fl = PairFlat(s);
            if (fl != null)
            {
                var c = Canon(s);
                if (f == Form.Flat) return (fl.Value, Form.Native);
                if (f == Form.Inc) return (c, Form.Native);
                // More on a pair keeps the canonical percent member.
                return (c, Form.More);
            }
            if (f == Form.More) return (s, Form.More);
            // A requested form equal to NativeForm(s) is reported as Native. Any other form passes
            // through unchanged.
            if (f == NativeForm(s)) f = Form.Native;
            return (s, f);
        }

        /// <summary>
        /// Percent member to flat member, for each pair.
        /// </summary>
        private static readonly Dictionary<Stat, Stat> flatOf = new Dictionary<Stat, Stat>();
        /// <summary>
        /// Flat member to percent member, the reverse of flatOf.
        /// </summary>
        private static readonly Dictionary<Stat, Stat> pctOf = new Dictionary<Stat, Stat>();
        /// <summary>
        /// Links a More stat to the stat it multiplies. Build fills it by name matching.
        /// </summary>
        private static readonly Dictionary<Stat, Stat> moreOf = new Dictionary<Stat, Stat>();

        /// <summary>
        /// Replaces the part after "More" before the name lookup, for More stats whose suffix is
        /// not itself a member name.
        /// </summary>
        private static readonly Dictionary<string, string> MoreAlias = new Dictionary<string, string>
        {
            { "Dmg_Ranged", "ProjectileDamagePct" },
            { "Dmg_NonProj", "NonProjDamagePct" },
        };

        /// <summary>
        /// Public set for other code to test. Live and IsRetired consult Retired, not this set.
        /// </summary>
        public static readonly HashSet<Stat> Gone = new HashSet<Stat>
        {
            Stat.ThornsPct, Stat.DodgeChance, Stat.RunStaminaPct, Stat.FishStaminaPct, Stat.CultivatorStaminaPct, Stat.PickaxeStaminaPct,
            Stat.Cost_OneHanded, Stat.Cost_TwoHanded, Stat.Cost_Paired, Stat.Cost_Shooting, Stat.Cost_Magical, Stat.Cost_Throwing,
            Stat.Cost_Swords, Stat.Cost_Knives, Stat.Cost_Clubs, Stat.Cost_Polearms, Stat.Cost_Spears, Stat.Cost_Axes, Stat.Cost_Bows, Stat.Cost_Crossbows,
            Stat.Cost_ElementalMagic, Stat.Cost_BloodMagic, Stat.Cost_Scepters, Stat.Cost_Traps,
            Stat.Dmg_Swords, Stat.Dmg_Knives, Stat.Dmg_Clubs, Stat.Dmg_Polearms, Stat.Dmg_Spears, Stat.Dmg_Axes, Stat.Dmg_Bows, Stat.Dmg_Crossbows,
            Stat.Dmg_ElementalMagic, Stat.Dmg_BloodMagic, Stat.Dmg_Staves, Stat.Dmg_Scepters, Stat.Dmg_Traps, Stat.Dmg_Pickaxes, Stat.Dmg_Unarmed,
            Stat.Dmg_OneHanded, Stat.Dmg_TwoHanded, Stat.Dmg_Paired, Stat.Dmg_Shooting, Stat.Dmg_Magical, Stat.Dmg_Throwing,
            Stat.CritChance_Swords, Stat.CritChance_Knives, Stat.CritChance_Clubs, Stat.CritChance_Polearms, Stat.CritChance_Spears, Stat.CritChance_Axes,
            Stat.CritChance_Bows, Stat.CritChance_Crossbows, Stat.CritChance_ElementalMagic, Stat.CritChance_BloodMagic, Stat.CritChance_Scepters, Stat.CritChance_Traps,
            Stat.CritChance_Pickaxes, Stat.CritChance_Unarmed, Stat.CritChance_BareHands, Stat.CritChance_Bombs, Stat.CritChance_Staves,
            Stat.CritChance_OneHanded, Stat.CritChance_TwoHanded, Stat.CritChance_Paired, Stat.CritChance_Shooting, Stat.CritChance_Magical, Stat.CritChance_Throwing,
            Stat.CritDamage_Swords, Stat.CritDamage_Knives, Stat.CritDamage_Clubs, Stat.CritDamage_Polearms, Stat.CritDamage_Spears, Stat.CritDamage_Axes,
            Stat.CritDamage_Bows, Stat.CritDamage_Crossbows, Stat.CritDamage_ElementalMagic, Stat.CritDamage_BloodMagic, Stat.CritDamage_Scepters, Stat.CritDamage_Traps,
            Stat.CritDamage_Pickaxes, Stat.CritDamage_Unarmed, Stat.CritDamage_BareHands, Stat.CritDamage_Bombs, Stat.CritDamage_Staves,
            Stat.CritDamage_OneHanded, Stat.CritDamage_TwoHanded, Stat.CritDamage_Paired, Stat.CritDamage_Shooting, Stat.CritDamage_Magical, Stat.CritDamage_Throwing,
            Stat.StunChance_Swords, Stat.StunChance_Knives, Stat.StunChance_Clubs, Stat.StunChance_Polearms, Stat.StunChance_Spears, Stat.StunChance_Axes,
            Stat.StunChance_Bows, Stat.StunChance_Crossbows, Stat.StunChance_ElementalMagic, Stat.StunChance_BloodMagic, Stat.StunChance_Scepters, Stat.StunChance_Traps,
            Stat.StunChance_Pickaxes, Stat.StunChance_Unarmed, Stat.StunChance_BareHands, Stat.StunChance_Bombs,
            Stat.Stagger_Swords, Stat.Stagger_Knives, Stat.Stagger_Clubs, Stat.Stagger_Polearms, Stat.Stagger_Spears, Stat.Stagger_Axes,
            Stat.Stagger_Bows, Stat.Stagger_Crossbows, Stat.Stagger_ElementalMagic, Stat.Stagger_BloodMagic, Stat.Stagger_Scepters, Stat.Stagger_Traps,
            Stat.Stagger_Pickaxes, Stat.Stagger_Unarmed, Stat.Stagger_BareHands, Stat.Stagger_Bombs,
            Stat.Spd_Swords, Stat.Spd_Knives, Stat.Spd_Clubs, Stat.Spd_Polearms, Stat.Spd_Spears, Stat.Spd_Axes, Stat.Spd_Scepters, Stat.Spd_Traps,
            Stat.Spd_Pickaxes, Stat.Spd_Unarmed, Stat.Spd_Torch, Stat.Spd_OneHanded, Stat.Spd_TwoHanded, Stat.Spd_Paired, Stat.Spd_Magical, Stat.Spd_Throwing,
            Stat.BeeComfortPct, Stat.FoodPhysicalPerHealth, Stat.FoodElementalPerEitr, Stat.FoodSpeedPerStamina,
            Stat.ThornsPoison, Stat.ThornsElemental, Stat.HoneyYieldPct, Stat.ExtraFishChance,
            Stat.HunterDropChance, Stat.CropYieldChance, Stat.ExtraHarvestChance,
            Stat.ExtraPickupChance, Stat.ExtraBarChance, Stat.OilExtraChance, Stat.FoodExtraChance, Stat.BeeQueenChance,
            Stat.WoodDropChance, Stat.OreDropChance, Stat.TrackRunSpeedPct, Stat.TorchComfortFlat,
        };

        /// <summary>
        /// Replacement map read by Live and IsRetired. A stat with no entry counts as live.
        /// </summary>
        private static readonly Dictionary<Stat, Stat> Retired = new Dictionary<Stat, Stat>();

        /// <summary>
        /// Old string names accepted by ParseStat. Keys must match exactly, case included, because
        /// the dictionary uses the default string comparer.
        /// </summary>
        private static readonly Dictionary<string, Stat> OldNames = new Dictionary<string, Stat>
        {
            { "WeaponDamage_OneHanded", Stat.Dmg_OneHanded },
            { "WeaponSpeed_OneHanded", Stat.Spd_OneHanded },
            { "WeaponCost_OneHanded", Stat.Cost_OneHanded },
            { "WeaponDamage_TwoHanded", Stat.Dmg_TwoHanded },
            { "WeaponSpeed_TwoHanded", Stat.Spd_TwoHanded },
            { "WeaponCost_TwoHanded", Stat.Cost_TwoHanded },
            { "WeaponDamage_Paired", Stat.Dmg_Paired },
            { "WeaponSpeed_Paired", Stat.Spd_Paired },
            { "WeaponCost_Paired", Stat.Cost_Paired },
            { "WeaponDamage_Shooting", Stat.Dmg_Shooting },
            { "WeaponCost_Shooting", Stat.Cost_Shooting },
            { "WeaponDamage_Magical", Stat.Dmg_Magical },
            { "WeaponSpeed_Magical", Stat.Spd_Magical },
            { "WeaponCost_Magical", Stat.Cost_Magical },
            { "WeaponDamage_Throwing", Stat.Dmg_Throwing },
            { "WeaponSpeed_Throwing", Stat.Spd_Throwing },
            { "WeaponCost_Throwing", Stat.Cost_Throwing },
        };

        /// <summary>
        /// Holds a unit for every enum member, filled by Build's last loop.
        /// </summary>
        private static readonly Dictionary<Stat, AttrUnit> units = new Dictionary<Stat, AttrUnit>();

        /// <summary>
        /// Checked before PercentNamed, so a stat in both sets would be Quantity.
        /// </summary>
        private static readonly HashSet<Stat> QuantityNamed = new HashSet<Stat>
        {
            Stat.DurabilityPct,
        };

        private static readonly HashSet<Stat> PercentNamed = new HashSet<Stat>
        {
            Stat.DamageOverTimeMultiplier, Stat.SplashDamagePct, Stat.LifestealPct, Stat.SpellLifestealPct,
            Stat.ThornsPct, Stat.ReflectPct, Stat.PoisonHealthPct, Stat.MineAreaDamagePct, Stat.ChopAreaDamagePct,
            Stat.ParryRecoverPct, Stat.CritDamagePct, Stat.BuildCostReductionPct, Stat.Execute, Stat.SourceShare,
            Stat.FromDamageShare, Stat.BuildRainReductionPct, Stat.EquipmentMovePenaltyReductionPct, Stat.HoneyYieldPct,
            Stat.HealthToShieldPct, Stat.ResourceLeechPct, Stat.InstantActionChance, Stat.PenetrationPct, Stat.ResistanceCap,
        };

        /// <summary>
        /// Used by Classify to mark stats as Percent, and by Normalize to turn an Inc request into
        /// Flat.
        /// </summary>
        private static readonly HashSet<Stat> ResistanceStats = new HashSet<Stat>
        {
            Stat.ElementalResistPct, Stat.FireResistPct, Stat.FrostResistPct, Stat.PoisonResistPct,
            Stat.LightningResistPct, Stat.ColdResistPct, Stat.WetResistPct, Stat.StaggerResistPct, Stat.BlastResistPct,
            Stat.ResistancePct, Stat.ResistanceCap,
        };

        /// <summary>
        /// Reached only when no earlier test in Classify has matched.
        /// </summary>
        private static readonly HashSet<Stat> RussianEraQuantity = new HashSet<Stat>
        {
            Stat.GlancingChance,
            Stat.LinkDamageTransferPct, Stat.MasteryLink3,
            Stat.RetortField, Stat.ShipDamageTakenPct, Stat.ThornsPct,
        };

        /// <summary>
        /// Like RussianEraQuantity, this set is reached only after the Russian phrase tests and
        /// RussianEraQuantity have all failed.
        /// </summary>
        private static readonly HashSet<Stat> RussianEraRate = new HashSet<Stat>
        {
            Stat.CarryCapacityPct, Stat.ChestsWeapons, Stat.CorrosionStun, Stat.CorrosionThorns, Stat.DualShield,
            Stat.EvasionToArmour, Stat.FittedSet, Stat.HealthRegenFlat, Stat.HealthRegenTickRatePct,
            Stat.HealthToShieldPct, Stat.HeavyLanding, Stat.InvertWetResourcePenalties,
            Stat.LinkRegenTransferPct, Stat.MastersMark,
            Stat.MasteryAilmentres1, Stat.MasteryArmourbreak2, Stat.MasteryAttrs2, Stat.MasteryBlock2, Stat.MasteryCarry1,
            Stat.MasteryCarry2, Stat.MasteryEvasion1, Stat.MasteryFed2, Stat.MasterySlam3,
            Stat.PaddedFit, Stat.RegenToShield, Stat.ShieldDelayPct, Stat.ShieldRegenPct, Stat.SteadfastRuneThreshold,
            Stat.ThornsToArrow,
        };

        private static readonly HashSet<Stat> flatWired = new HashSet<Stat>
        {
            Stat.DamagePct, Stat.BareHandDamagePct,
            Stat.Dmg_OneHanded, Stat.Dmg_TwoHanded, Stat.Dmg_Paired, Stat.Dmg_Shooting, Stat.Dmg_Magical, Stat.Dmg_Throwing,
            Stat.Dmg_Swords, Stat.Dmg_Knives, Stat.Dmg_Clubs, Stat.Dmg_Polearms, Stat.Dmg_Spears, Stat.Dmg_Axes, Stat.Dmg_Unarmed, Stat.Dmg_Pickaxes,
            Stat.Dmg_Bows, Stat.Dmg_Crossbows, Stat.Dmg_ElementalMagic, Stat.Dmg_BloodMagic, Stat.Dmg_Scepters, Stat.Dmg_Traps,
            Stat.BlockPowerPct, Stat.TamedDamagePct,
            Stat.StaminaRegenPct, Stat.EitrRegenPct,
            Stat.AilmentBuildPct, Stat.TreeFallDamagePct,
            Stat.FoodPhysicalPerHealth, Stat.FoodElementalPerEitr,
        };

        private static readonly HashSet<Stat> withBase = new HashSet<Stat>
        {
            Stat.CarryWeightFlat, Stat.BuildRangeFlat, Stat.ComfortFlat, Stat.SeriesLimit,
        };

        /// <summary>
        /// IncWorks returns false only for a stat that is in withBase but not here. With both sets
        /// as listed, each withBase stat is also in this set.
        /// </summary>
        private static readonly HashSet<Stat> incWired = new HashSet<Stat>
        {
            Stat.CarryWeightFlat, Stat.BuildRangeFlat, Stat.SeriesLimit, Stat.ComfortFlat,
        };

        /// <summary>
        /// Adds each given stat to flatWired. The set ignores stats that are already present.
        /// </summary>
        public static void WireFlat(params Stat[] stats)
        {
            foreach (var s in stats) flatWired.Add(s);
        }

        public static bool FlatWorks(Stat s) => true;
        /// <summary>
        /// Both sets are tested with the canonical stat, so a flat pair member is judged by its
        /// percent member. Calling Canon also triggers Build.
        /// </summary>
        public static bool IncWorks(Stat s) => !withBase.Contains(Canon(s)) || incWired.Contains(Canon(s));
        /// <summary>
        /// Native and More always count as working. Flat defers to FlatWorks, and Inc defers to
        /// IncWorks.
        /// </summary>
        public static bool FormWorks(Stat s, Form f) =>
            f == Form.Native || f == Form.More ? true : f == Form.Flat ? FlatWorks(s) : IncWorks(s);
    }
}
