/*
 * Turns saved stat names and (stat, form) pairs into the stat and form under which a bonus is
 * actually applied. ParseStat resolves a name against the Stat enum first and the OldNames table
 * second. Every other table query calls Build first, which fills the shared static tables flatOf,
 * pctOf, moreOf and units only once, guarded by built. Canon folds a retired stat, a More* twin
 * and the flat half of a flat/percent pair onto one key. Unit, PairFlat, IncWorks and Normalize
 * all look their answers up under that key. Classify runs only inside Build, after the pair tables
 * are filled, because its rules read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PassiveTree
{
    // The attribute catalogue: what each stat now means, which unit it speaks in, which percent sibling it
    // sums with, and which form of a number reaches the character. Old saved names are resolved here too.
    public static class Attrs
    {
        /// <summary>
        /// Keyed by the percent half of a pair and valued by its flat half; pctOf below holds the
        /// same pairs the other way round. Build fills both in the same loop, so a percent stat is
        /// a key here exactly when its flat sibling is a key there.
        /// </summary>
        static readonly Dictionary<Stat, Stat> flatOf = new Dictionary<Stat, Stat>();
        static readonly Dictionary<Stat, Stat> pctOf = new Dictionary<Stat, Stat>();
        /// <summary>
        /// Maps a More-prefixed stat to the stat named by the text after the prefix, for example
        /// MoreX to X. Canon and Normalize use it to move a More* stat's value onto that twin.
        /// </summary>
        static readonly Dictionary<Stat, Stat> moreOf = new Dictionary<Stat, Stat>();
        /// <summary>
        /// Tails that are looked up under another name: a stat named MoreDmg_Ranged would pair with
        /// ProjectileDamagePct, not with Dmg_Ranged, even if a Dmg_Ranged stat exists.
        /// </summary>
        static readonly Dictionary<string, string> MoreAlias = new Dictionary<string, string>
        {
            { "Dmg_Ranged", "ProjectileDamagePct" },
            { "Dmg_NonProj", "NonProjDamagePct" }
        };
        /// <summary>
        /// Set at the start of Build and never cleared, so the tables are filled once per process.
        /// </summary>
        static bool built;

        // ---- names ---------------------------------------------------------------------------------------

        // Resolve a saved stat name to the stat it now means: a current name or one the catalogue renamed.
        public static bool ParseStat(string name, out Stat stat)
        {
            return ParseStat(name, false, out stat);
        }

        // The ignoreCase overload is for free-typed names; saved trees use the exact spelling.
        public static bool ParseStat(string name, bool ignoreCase, out Stat stat)
        {
            // Whenever the result is false, callers get MaxHealthFlat as the out value, including
            // for a null or empty name.
            stat = Stat.MaxHealthFlat;
            if (string.IsNullOrEmpty(name)) return false;

            // a current name first, then a renamed one
            if (Enum.TryParse<Stat>(name, ignoreCase, out stat)) return true;
            // Tried only after the enum, so a name that is both a current Stat name and an
            // OldNames key resolves to the current stat.
            if (OldNames.TryGetValue(name, out stat)) return true;
            // OldNames is keyed ordinally, so the case-insensitive pass walks it
            if (ignoreCase)
            {
                // A linear walk over the twenty-six entries, taken only when the exact-case
                // lookups above both failed.
                foreach (var alias in OldNames)
                {
                    if (string.Equals(alias.Key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        stat = alias.Value;
                        return true;
                    }
                }
            }
            // A failed TryParse or TryGetValue leaves stat at default(Stat), so it is set back to
            // the same fallback that the empty-name case returns.
            stat = Stat.MaxHealthFlat;
            return false;
        }

        // Carry a retired stat to the stat that now stands in for it.
        public static Stat Live(Stat s) => Retired.TryGetValue(s, out var l) ? l : s;
        public static bool IsRetired(Stat s) => Retired.ContainsKey(s);

        /// <summary>
        /// Fills the shared tables in a fixed order: pairs, then More* twins, then units. Units
        /// must come last because Classify reads flatOf and pctOf. ParseStat and Live don't call
        /// it; every method that reads these tables does.
        /// </summary>
        static void Build()
        {
            if (built) return;
            built = true;
            var all = Enum.GetValues(typeof(Stat)).Cast<Stat>().Distinct().ToList(); // the older attribute names are aliases
            // Name-to-value lookup, used to find a More* stat's twin by the text after the prefix.
            var byName = all.ToDictionary(s => s.ToString());
            // the percent sibling each quantity flat stat sums with
            var pairs = new Dictionary<Stat, Stat>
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
                { Stat.ShieldRegenPct, Stat.ShieldRegenFlat }
            };
            // Example: the entry (MaxHealthPct, MaxHealthFlat) gives flatOf[MaxHealthPct] =
            // MaxHealthFlat and pctOf[MaxHealthFlat] = MaxHealthPct.
            foreach (var kv in pairs)
            {
                flatOf[kv.Key] = kv.Value;
                pctOf[kv.Value] = kv.Key;
            }
            foreach (var s in all)
            {
                var n = s.ToString();
                // Skips names that don't start with More, and the bare name More, which would
                // leave an empty tail.
                if (!n.StartsWith("More") || n.Length <= 4) continue;
                var tail = n.Substring(4);
                if (MoreAlias.TryGetValue(tail, out var aliased)) tail = aliased;
                // A More* stat with no stat of the tail's name gets no entry, so every later query
                // treats it like an ordinary stat.
                if (byName.TryGetValue(tail, out var twin) && twin != s) moreOf[s] = twin;
            }
            // Every enum name gets a unit here, so the Rate fallback in Unit only applies to a
            // Stat value that has no name in the enum.
            foreach (var s in all) units[s] = Classify(s);
        }

        // A stat's unit, decided once from its translated label and its name.
        static AttrUnit Classify(Stat s)
        {
            // FormatInfo supplies the translated label and two flags, phrased and rateish, whose
            // meaning is decided in StatText.
            var info = StatText.FormatInfo(s);
            string label = info.Item1; bool phrased = info.Item2, rateish = info.Item3;
            var nm = s.ToString();
            // The rules run top to bottom and the first match wins. Because this test comes first,
            // a rate-flagged stat is a Rate even if it is paired or listed in a table below.
            if (rateish) return AttrUnit.Rate;
            // a stat with a flat/percent sibling is a quantity
            if (flatOf.ContainsKey(s) || pctOf.ContainsKey(s)) return AttrUnit.Quantity;
            // a bare number is a quantity
            if (!phrased) return AttrUnit.Quantity;
            // This runs before the PercentNamed and RussianEraQuantity checks. ThornsPct is listed
            // in both of those tables and comes out Percent, because the PercentNamed test runs
            // first.
            if (QuantityNamed.Contains(s)) return AttrUnit.Quantity;
            if (PercentNamed.Contains(s) || ResistanceStats.Contains(s)) return AttrUnit.Percent;

            // Russian labels
            bool wantsBuildup = label.Contains("накоплени");
            // These tests read the stat's name, not its label. A name ending in Chance, or holding
            // a CritChance_, StunChance_, Chance_ or CritDamage_ part, is a Percent unless the
            // label contains накоплени.
            if (!wantsBuildup && (nm.EndsWith("Chance") || nm.StartsWith("CritChance_") || nm.StartsWith("StunChance_") || nm.Contains("Chance_") || nm.StartsWith("CritDamage_")))
                return AttrUnit.Percent;
            // string.Contains is ordinal and case-sensitive, so these label tests match only the
            // exact lower-case spelling. The English tests below lowercase the label first.
            if (!wantsBuildup && label.Contains("шанс") && !label.Contains("к шансу")) return AttrUnit.Percent;
            if (nm.EndsWith("PerStack")) return AttrUnit.Percent;
            // Runs before the damage and armour label rules, so a stat for which StatText.Lowers
            // returns true is a Rate even if its label names damage.
            if (StatText.Lowers(s)) return AttrUnit.Rate;
            // A label with урон is a Quantity. Labels that also contain получаемому урону or от
            // падения fall through to the later rules, like the taken and fall damage cases in the
            // English block.
            if (label.Contains("урон") && !label.Contains("получаемому урону") && !label.Contains("от падения")) return AttrUnit.Quantity;
            if (label.Contains("к броне") || label.Contains("к рунному щиту") || label.Contains("к силе блока") || label.Contains("к максимуму") || label.Contains("к регенерации") || label.Contains("к оглушающей силе")) return AttrUnit.Quantity;

            // stats named explicitly
            if (RussianEraQuantity.Contains(s)) return AttrUnit.Quantity;
            // Reached only when no label rule above matched, so a stat caught earlier keeps that
            // earlier unit.
            if (RussianEraRate.Contains(s)) return AttrUnit.Rate;

            // English labels
            string tag = label.ToLowerInvariant();
            // A label that mentions speed is a Rate even when it also mentions damage, because
            // this test comes first.
            if (tag.Contains("speed")) return AttrUnit.Rate;
            if (tag.Contains("damage") && !tag.Contains("taken") && !tag.Contains("fall damage")) return AttrUnit.Quantity;
            if (tag.Contains("armour") || tag.Contains("armor") || tag.Contains("rune shield") || tag.Contains("block power") || tag.Contains("maximum") || tag.Contains("regeneration") || tag.Contains("stagger power")) return AttrUnit.Quantity;
            // Anything unmatched defaults to Rate, including an empty label.
            return AttrUnit.Rate;
        }

        /// <summary>
        /// Folds a stat onto the key the tables use: the live stat, then its More* twin, then the
        /// percent half if the result is the flat half of a pair. Example: MaxHealthFlat becomes
        /// MaxHealthPct, and MaxHealthPct stays as it is.
        /// </summary>
        public static Stat Canon(Stat s)
        {
            Build();
            s = Live(s);
            if (moreOf.TryGetValue(s, out var t)) s = t;
            return pctOf.TryGetValue(s, out var f) ? f : s;
        }

        // A More* stat that is a twin of another stat.
        public static bool IsLegacyMore(Stat s) { Build(); return moreOf.ContainsKey(s); }

        // Returns the value unchanged.
        public static float LegacyValue(Stat s, float v) { return v; }

        /// <summary>
        /// Going through Canon gives both halves of a pair the same answer: MaxHealthFlat and
        /// MaxHealthPct both return MaxHealthFlat. An unpaired stat returns null.
        /// </summary>
        public static Stat? PairFlat(Stat s)
        {
            Build();
            return flatOf.TryGetValue(Canon(s), out var f) ? (Stat?)f : null;
        }

        public static bool IsPair(Stat s) => PairFlat(s).HasValue;

        public static AttrUnit Unit(Stat s)
        {
            Build();
            // Looked up under Canon, so both halves of a pair share the percent stat's unit, and a
            // More* twin shares its twin's unit.
            return units.TryGetValue(Canon(s), out var u) ? u : AttrUnit.Rate;
        }

        // The form a stat's value natively takes.
        public static Form NativeForm(Stat s)
        {
            Build();
            s = Live(s);
            // Tried in order: a More* twin is More, the flat half of a pair is Flat, the percent
            // half is Inc, an unphrased label is Flat, a Percent unit is Flat, and everything else
            // is Inc. Unlike Unit, this does not go through Canon first, so MaxHealthFlat and
            // MaxHealthPct get different forms.
            return moreOf.ContainsKey(s) ? Form.More : pctOf.ContainsKey(s) ? Form.Flat
                : flatOf.ContainsKey(s) ? Form.Inc : !StatText.FormatInfo(s).Item2 ? Form.Flat
                : Unit(s) == AttrUnit.Percent ? Form.Flat : Form.Inc;
        }

        // Move a (stat, form) pair to the stat and form that reach the character.
        public static (Stat, Form) Normalize(Stat s, Form f)
        {
            Build();
            s = Live(s);
            // a resistance is always a point value
            if (f == Form.Inc && ResistanceStats.Contains(s)) f = Form.Flat;
            // a More* twin lands on its canonical stat
            if (moreOf.TryGetValue(s, out var mw))
            {
                s = mw;
                // A More* stat given in its own native form arrives on the twin as a More
                // multiplier.
                if (f == Form.Native) f = Form.More;
            }
            // After the twin swap, Native needs no further mapping, and the share and pair rules
            // below are skipped.
            if (f == Form.Native) return (s, Form.Native);
            // a share keeps its native form
            if (Shares.Contains(s) && (f == Form.Flat || f == Form.Inc)) return (s, Form.Native);
            // a flat/percent pair stores under the flat or the percent stat
            var pair = PairFlat(s);
            // Example: (MaxHealthPct, Flat) becomes (MaxHealthFlat, Native), and (MaxHealthFlat,
            // Inc) becomes (MaxHealthPct, Native), whichever half of the pair was passed in.
            if (pair.HasValue) {
                var canon = Canon(s);                // the percent stat
                if (f == Form.Flat) return (pair.Value, Form.Native);   // flat: the flat stat
                if (f == Form.Inc)  return (canon, Form.Native);        // inc: the percent stat
                // Reached for More, or for any form that is neither Flat nor Inc.
                return (canon, Form.More);                              // more: a separate multiplier
            }
            // For an unpaired stat: More stays More, a form equal to the stat's native form
            // collapses to Native, and any other form is returned as given. Example: for a stat
            // whose native form is Inc, Inc gives (s, Native) and Flat stays (s, Flat).
            return f == Form.More ? (s, Form.More) : f == NativeForm(s) ? (s, Form.Native) : (s, f);
        }

        // Adds stats to the flat-wired set.
        public static void WireFlat(params Stat[] stats)
        {
            // HashSet.Add ignores a stat that is already present, and a call with no arguments
            // adds nothing.
            foreach (var s in stats) flatWired.Add(s);
        }

        // Every stat's flat form works.
        public static bool FlatWorks(Stat s) => true;

        // Stats whose own getter carries a base value.
        static readonly HashSet<Stat> withBase = new HashSet<Stat> { Stat.CarryWeightFlat, Stat.BuildRangeFlat, Stat.ComfortFlat, Stat.SeriesLimit };
        // Base-carrying stats whose inc form is wired.
        static readonly HashSet<Stat> incWired = new HashSet<Stat> { Stat.CarryWeightFlat, Stat.BuildRangeFlat, Stat.SeriesLimit, Stat.ComfortFlat };

        // The inc form works unless the stat carries a base and is not wired.
        public static bool IncWorks(Stat s) => !withBase.Contains(Canon(s)) || incWired.Contains(Canon(s));

        // Whether a value in the given form reaches the character.
        public static bool FormWorks(Stat s, Form f)
        {
            if (f == Form.Native || f == Form.More) return true;
            // Any form other than Native, More or Flat is judged by IncWorks.
            return f == Form.Flat ? FlatWorks(s) : IncWorks(s);
        }

        // Stats that are no longer granted.
        public static readonly HashSet<Stat> Gone = new HashSet<Stat> { Stat.ThornsPct, Stat.DodgeChance, Stat.RunStaminaPct, Stat.FishStaminaPct, Stat.CultivatorStaminaPct, Stat.PickaxeStaminaPct, Stat.Cost_OneHanded, Stat.Cost_TwoHanded, Stat.Cost_Paired, Stat.Cost_Shooting, Stat.Cost_Magical, Stat.Cost_Throwing, Stat.Cost_Swords, Stat.Cost_Knives, Stat.Cost_Clubs, Stat.Cost_Polearms, Stat.Cost_Spears, Stat.Cost_Axes, Stat.Cost_Bows, Stat.Cost_Crossbows, Stat.Cost_ElementalMagic, Stat.Cost_BloodMagic, Stat.Cost_Scepters, Stat.Cost_Traps, Stat.Dmg_Swords, Stat.Dmg_Knives, Stat.Dmg_Clubs, Stat.Dmg_Polearms, Stat.Dmg_Spears, Stat.Dmg_Axes, Stat.Dmg_Bows, Stat.Dmg_Crossbows, Stat.Dmg_ElementalMagic, Stat.Dmg_BloodMagic, Stat.Dmg_Staves, Stat.Dmg_Scepters, Stat.Dmg_Traps, Stat.Dmg_Pickaxes, Stat.Dmg_Unarmed, Stat.Dmg_OneHanded, Stat.Dmg_TwoHanded, Stat.Dmg_Paired, Stat.Dmg_Shooting, Stat.Dmg_Magical, Stat.Dmg_Throwing, Stat.CritChance_Swords, Stat.CritChance_Knives, Stat.CritChance_Clubs, Stat.CritChance_Polearms, Stat.CritChance_Spears, Stat.CritChance_Axes, Stat.CritChance_Bows, Stat.CritChance_Crossbows, Stat.CritChance_ElementalMagic, Stat.CritChance_BloodMagic, Stat.CritChance_Scepters, Stat.CritChance_Traps, Stat.CritChance_Pickaxes, Stat.CritChance_Unarmed, Stat.CritChance_BareHands, Stat.CritChance_Bombs, Stat.CritChance_Staves, Stat.CritChance_OneHanded, Stat.CritChance_TwoHanded, Stat.CritChance_Paired, Stat.CritChance_Shooting, Stat.CritChance_Magical, Stat.CritChance_Throwing, Stat.CritDamage_Swords, Stat.CritDamage_Knives, Stat.CritDamage_Clubs, Stat.CritDamage_Polearms, Stat.CritDamage_Spears, Stat.CritDamage_Axes, Stat.CritDamage_Bows, Stat.CritDamage_Crossbows, Stat.CritDamage_ElementalMagic, Stat.CritDamage_BloodMagic, Stat.CritDamage_Scepters, Stat.CritDamage_Traps, Stat.CritDamage_Pickaxes, Stat.CritDamage_Unarmed, Stat.CritDamage_BareHands, Stat.CritDamage_Bombs, Stat.CritDamage_Staves, Stat.CritDamage_OneHanded, Stat.CritDamage_TwoHanded, Stat.CritDamage_Paired, Stat.CritDamage_Shooting, Stat.CritDamage_Magical, Stat.CritDamage_Throwing, Stat.StunChance_Swords, Stat.StunChance_Knives, Stat.StunChance_Clubs, Stat.StunChance_Polearms, Stat.StunChance_Spears, Stat.StunChance_Axes, Stat.StunChance_Bows, Stat.StunChance_Crossbows, Stat.StunChance_ElementalMagic, Stat.StunChance_BloodMagic, Stat.StunChance_Scepters, Stat.StunChance_Traps, Stat.StunChance_Pickaxes, Stat.StunChance_Unarmed, Stat.StunChance_BareHands, Stat.StunChance_Bombs, Stat.Stagger_Swords, Stat.Stagger_Knives, Stat.Stagger_Clubs, Stat.Stagger_Polearms, Stat.Stagger_Spears, Stat.Stagger_Axes, Stat.Stagger_Bows, Stat.Stagger_Crossbows, Stat.Stagger_ElementalMagic, Stat.Stagger_BloodMagic, Stat.Stagger_Scepters, Stat.Stagger_Traps, Stat.Stagger_Pickaxes, Stat.Stagger_Unarmed, Stat.Stagger_BareHands, Stat.Stagger_Bombs, Stat.Spd_Swords, Stat.Spd_Knives, Stat.Spd_Clubs, Stat.Spd_Polearms, Stat.Spd_Spears, Stat.Spd_Axes, Stat.Spd_Scepters, Stat.Spd_Traps, Stat.Spd_Pickaxes, Stat.Spd_Unarmed, Stat.Spd_Torch, Stat.Spd_OneHanded, Stat.Spd_TwoHanded, Stat.Spd_Paired, Stat.Spd_Magical, Stat.Spd_Throwing, Stat.BeeComfortPct, Stat.FoodPhysicalPerHealth, Stat.FoodElementalPerEitr, Stat.FoodSpeedPerStamina, Stat.ThornsPoison, Stat.ThornsElemental, Stat.HoneyYieldPct, Stat.ExtraFishChance, Stat.HunterDropChance, Stat.CropYieldChance, Stat.ExtraHarvestChance, Stat.ExtraPickupChance, Stat.ExtraBarChance, Stat.OilExtraChance, Stat.FoodExtraChance, Stat.BeeQueenChance, Stat.WoodDropChance, Stat.OreDropChance, Stat.TrackRunSpeedPct, Stat.TorchComfortFlat };

        // Retired stats and the stats that stand in for them.
        static readonly Dictionary<Stat, Stat> Retired = new Dictionary<Stat, Stat>();

        /// <summary>
        /// Consulted only after Enum.TryParse fails, so an entry matters only for a name that is
        /// not a current Stat name. Many targets, such as Dmg_OneHanded and Cost_OneHanded, are in
        /// Gone, so a saved tree still parses them although they are no longer granted.
        /// </summary>
        static readonly Dictionary<string, Stat> OldNames = new Dictionary<string, Stat>
        {
            // the weapon group names the catalogue renamed, kept parseable for saved trees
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
            // attribute renames, kept parseable for saved trees
            { "AttrMight", Stat.AttrStrength },
            { "AttrFinesse", Stat.AttrDexterity },
            { "AttrSpirit", Stat.AttrIntelligence },
            // renamed stats, kept parseable for saved trees
            { "RavenProjectiles", Stat.FlockShots },
            { "RavenForm", Stat.FlockForm },
            { "RavenFormGreater", Stat.FlockFormGreater },
            { "RavenDeathTrigger", Stat.CarrionCall },
            { "RavenPath", Stat.FlockRoad },
            { "RavenNest", Stat.FlockNest },

        };

        // Each stat's unit, filled by Build.
        static readonly Dictionary<Stat, AttrUnit> units = new Dictionary<Stat, AttrUnit>();

        // ---- classification tables ----------------------------------------------------------------------

        static readonly HashSet<Stat> QuantityNamed = new HashSet<Stat> { Stat.DurabilityPct };
        /// <summary>
        /// For Conversion and GainAsExtra, Normalize returns a Flat or Inc value in Native form
        /// instead of remapping it.
        /// </summary>
        static readonly HashSet<Stat> Shares = new HashSet<Stat> { Stat.Conversion, Stat.GainAsExtra };
        /// <summary>
        /// Classify calls these Percent only if their label is phrased, they are not rate-flagged,
        /// they are not paired and they are not in QuantityNamed.
        /// </summary>
        static readonly HashSet<Stat> PercentNamed = new HashSet<Stat>
        {
            Stat.DamageOverTimeMultiplier, Stat.SplashDamagePct, Stat.LifestealPct, Stat.SpellLifestealPct,
            Stat.ThornsPct, Stat.ReflectPct, Stat.PoisonHealthPct, Stat.MineAreaDamagePct, Stat.ChopAreaDamagePct,
            Stat.ParryRecoverPct, Stat.CritDamagePct, Stat.BuildCostReductionPct, Stat.EitrToShieldPct,
            Stat.ShieldToSpellPhysical, Stat.ShieldToArmour, Stat.ShieldToStagger, Stat.Degeneration,
            Stat.Execute, Stat.SourceShare, Stat.FromDamageShare, Stat.BuildRainReductionPct,
            Stat.EquipmentMovePenaltyReductionPct, Stat.HoneyYieldPct, Stat.HealthToShieldPct, Stat.ResourceLeechPct, Stat.InstantActionChance,
            Stat.PenetrationPct, Stat.ResistanceCap
        };
        // The resistances: always point values.
        static readonly HashSet<Stat> ResistanceStats = new HashSet<Stat>
        {
            Stat.ElementalResistPct, Stat.FireResistPct, Stat.FrostResistPct, Stat.PoisonResistPct,
            Stat.LightningResistPct, Stat.ColdResistPct, Stat.WetResistPct, Stat.StaggerResistPct, Stat.BlastResistPct,
            Stat.ResistancePct, Stat.ResistanceCap
        };

        // Stats whose unit is named explicitly rather than read from an English label.
        static readonly HashSet<Stat> RussianEraQuantity = new HashSet<Stat>
        {
            Stat.GlancingChance, Stat.LinkDamageTransferPct, Stat.MasteryLink3, Stat.RetortField,
            Stat.ShipDamageTakenPct, Stat.ThornsPct
        };
        /// <summary>
        /// Consulted only after every Russian label rule and RussianEraQuantity have failed to
        /// match.
        /// </summary>
        static readonly HashSet<Stat> RussianEraRate = new HashSet<Stat>
        {
            Stat.CarryCapacityPct, Stat.ChestsWeapons, Stat.CorrosionStun, Stat.CorrosionThorns, Stat.DualShield,
            Stat.EvasionToArmour, Stat.FittedSet, Stat.HealthRegenFlat, Stat.HealthRegenTickRatePct,
            Stat.HealthToShieldPct, Stat.HeavyLanding, Stat.InvertWetResourcePenalties, Stat.LinkRegenTransferPct,
            Stat.MastersMark, Stat.MasteryAilmentres1, Stat.MasteryArmourbreak2, Stat.MasteryAttrs2,
            Stat.MasteryBlock2, Stat.MasteryCarry1, Stat.MasteryCarry2, Stat.MasteryEvasion1, Stat.MasteryFed2,
            Stat.MasterySlam3, Stat.PaddedFit, Stat.RegenToShield, Stat.ShieldDelayPct, Stat.ShieldRegenPct,
            Stat.SteadfastRuneThreshold, Stat.ThornsToArrow
        };

        /// <summary>
        /// Starts with these stats; WireFlat adds more at run time.
        /// </summary>
        static readonly HashSet<Stat> flatWired = new HashSet<Stat>
        {
            Stat.DamagePct, Stat.BareHandDamagePct,
            // weapon groups
            Stat.Dmg_OneHanded, Stat.Dmg_TwoHanded, Stat.Dmg_Paired, Stat.Dmg_Shooting, Stat.Dmg_Magical,
            Stat.Dmg_Throwing, Stat.Dmg_Swords, Stat.Dmg_Knives, Stat.Dmg_Clubs, Stat.Dmg_Polearms,
            Stat.Dmg_Spears, Stat.Dmg_Axes, Stat.Dmg_Unarmed, Stat.Dmg_Pickaxes,
            Stat.Dmg_Bows, Stat.Dmg_Crossbows, Stat.Dmg_ElementalMagic, Stat.Dmg_BloodMagic, Stat.Dmg_Scepters,
            Stat.Dmg_Traps,
            Stat.BlockPowerPct, Stat.TamedDamagePct, Stat.StaminaRegenPct, Stat.EitrRegenPct,
            Stat.AilmentBuildPct, Stat.TreeFallDamagePct,
            // food flats
            Stat.FoodPhysicalPerHealth, Stat.FoodElementalPerEitr
        };
    }
}
