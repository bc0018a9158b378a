using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PassiveTree
{
    // A class ascendancy is a routing preference. It does not add a single new power. It scales
    // the tree modifiers that belong to what the class was built around, so picking a class
    // makes its native routes worth more.
    //
    // Each class has a table of stat-name regexes with a multiplier. The first matching rule
    // wins, so the most specific entry goes first.
    public static class Ascendancy
    {
        /// <summary>
        /// Own is the weight for a class's own weapons and core defences; Category is the lighter
        /// weight for the broader weapon groups those weapons belong to.
        /// </summary>
        const float Own = 1.5f;
        const float Category = 1.25f;
        /// <summary>
        /// Guard has no use in the table shown here.
        /// </summary>
        const float Guard = 1.5f;
        const float Narrow = 2f;

        sealed class Rule
        {
            public Regex Stat;
            public float Mult;
            /// <summary>
            /// Patterns are anchored with ^ and $ in the table, so a rule matches a whole name,
            /// never just part of one.
            /// </summary>
            public Rule(string p, float m) { Stat = new Regex(p); Mult = m; }
        }

        // Every weapon-keyed stat for the given weapon kinds, at the class's own weight.
        static Rule Weapon(string kinds) { return new Rule("^(DamagePct|AttackSpeedPct|CritChance|CritDamagePct|CostPct|AilmentBuildPct|StunChance)/(" + kinds + ")$", Own); }

        // Every weapon-keyed stat for the given weapon groups, at the category weight.
        static Rule Group(string groups) { return new Rule("^(DamagePct|AttackSpeedPct|CritChance|CritDamagePct|CostPct|AilmentBuildPct|StunChance)/(" + groups + ")$", Category); }

        // Damage against specific targets.
        static Rule Target(string targets, float mult = 2f) { return new Rule("^DamagePct/(" + targets + ")$", mult); }

        /// <summary>
        /// Order within each array decides which multiplier a stat gets, since Factor returns at
        /// the first match, so a stat that two rules both match gets the earlier rule's value.
        /// </summary>
        static readonly Dictionary<string, Rule[]> Table = new Dictionary<string, Rule[]>
        {
            { "giant_slayer", new Rule[] {
                Weapon("Clubs|Axes|Polearms"),
                Group("Melee|TwoHanded"),
                new Rule("^(MaxHealthFlat|MaxHealthPct|ArmorFlat|ArmorPct)$", Own),
                Target("VsBoss"),
                new Rule("^(AilmentBuildPct/Staggering|KnockbackPct)$", 2),
            } },
            { "seidman", new Rule[] {
                Weapon("ElementalMagic|BloodMagic|Scepters"),
                Group("Magical|Spell"),
                new Rule("^(SpellDamagePct|CastSpeedPct|CastCostPct|DamagePct/Elemental)$", Category),
                new Rule("^(ShieldFlat|ShieldPct|MaxEitrFlat|MaxEitrPct)$", Own),
                new Rule("^(EitrRegenPct|EitrCostPct)$", 2),
            } },
            { "dreng", new Rule[] {
                Weapon("Swords|Spears"),
                Group("Melee|OneHanded"),
                new Rule("^(BlockPowerPct|ArmorPct|StaggerResistPct)$", Own),
                new Rule("^CostPct/Block$", Own),
                new Rule("^(ParryBonusPct|ParryRecoverPct|LifeOnBlock|LifeOnParry)$", 2),
            } },
            { "veidiman", new Rule[] {
                Weapon("Bows|Crossbows"),
                Group("Shooting|Ranged"),
                new Rule("^(ProjectileDamagePct|DamagePct/Projectile)$", Category),
                new Rule("^(DodgeChance|MaxStaminaPct|MaxStaminaFlat)$", Own),
                new Rule("^CostPct/Dodge$", Own),
                new Rule("^(DrawSpeedPct|AccuracyPct|ArrowRangePct|ProjectileSpeedPct)$", 2),
            } },
            { "smith", new Rule[] {
                new Rule("^(CraftDurabilityPct|SmeltSpeedPct|BuildDurabilityPct|RefundChance)$", 2),
                new Rule("^(MiningSpeedPct|WoodcuttingSpeedPct|GatheringSpeedPct)$", Own),
                new Rule("^CostPct/(Tool|Chop|Mine)$", Own),
                Weapon("Pickaxes"),
            } },
            { "navard", new Rule[] {
                new Rule("^(SailSpeedPct|SailControlPct|SwimSpeedPct|FishBiteChance|SmallTailwindChance)$", 2),
                new Rule("^CostPct/(Swim|Fish)$", 2),
                Target("VsSea", 2),
                new Rule("^(WetResistPct|ColdResistPct|DryingPct)$", Own),
                new Rule("^WaterMelee$", Own),
                Target("VsWet", Own),
            } },
            { "surtvidir", new Rule[] {
                new Rule("^(BombDamagePct|BlastRadiusPct|DamagePct/Fire)$", Own),
                new Rule("^(AilmentBuildPct|AilmentDamagePct|AilmentDurationPct)/Burning$", Own),
                new Rule("^DamagePct/Elemental$", Category),
                new Rule("^(FireResistPct|ElementalResistPct)$", Own),
                new Rule("^(EitrOnIgnite|TorchBurnPct)$", 2),
            } },
            { "runemaster", new Rule[] {
                new Rule("^XpGainPct$", 2),
                new Rule("^(PotionPowerPct|PotionDurationPct|MeadPowerPct|MeadKeepPct)$", Own),
                new Rule("^StatusDurationPct$", Category),
            } },
            { "graverobber", new Rule[] {
                Target("VsUndead", 2),
                new Rule("^(PoisonResistPct|AilmentResistPct)$", Own),
                new Rule("^(StealthPct|NoisePct)$", Own),
                new Rule("^CostPct/Sneak$", Own),
            } },
            { "treasure", new Rule[] {
                new Rule("^(ExploreRadiusPct|PickupRangePct|MassPickupRadius|CarryWeightFlat)$", 2),
                new Rule("^MoveSpeedPct$", Own),
                new Rule("^CostPct/Run$", Own),
            } },
            { "seidghost", new Rule[] {
                Weapon("BloodMagic"),
                new Rule("^(SpellDamagePct|CastSpeedPct)$", Category),
                new Rule("^(ShieldFlat|ShieldPct)$", Own),
                Target("VsUndead", 2),
                new Rule("^(LifestealPct|HealthOnKill)$", 2),
            } },
            { "tracker", new Rule[] {
                Weapon("Knives|Bows"),
                new Rule("^(ProjectileDamagePct|DamagePct/Projectile|BackstabPct)$", Category),
                new Rule("^DodgeChance$", Own),
                new Rule("^CostPct/Dodge$", Own),
                Target("VsAnimals", 2),
                new Rule("^(StealthPct|NoisePct|TamedDamagePct|FeedDurationPct)$", 2),
                new Rule("^CostPct/Sneak$", 2),
                new Rule("^ExtraChance/Hide$", 2),
            } },
        };

        // The stat-name strings the table matches against, built once per stat.
        static readonly Dictionary<Stat, string> names = new Dictionary<Stat, string>();

        // Stat × target, cached so repeated lookups don't allocate a new string each time.
        static readonly Dictionary<long, string> slotted = new Dictionary<long, string>();

        static string NameOf(Stat s)
        {
            // The enum's ToString result is cached per value; these dictionaries are static and
            // unlocked, so lookups are expected to come from one thread.
            if (!names.TryGetValue(s, out var n)) names[s] = n = s.ToString();
            return n;
        }

        static string NameOf(Stat s, Subject over)
        {
            // Key packs the stat above the low ten bits and the target below, e.g. stat 3 with
            // target 5 gives 3<<10|5 = 3077; a target value of 1024 or more would overlap the stat
            // bits and share a cached string.
            long k = ((long)(int)s << 10) | (int)over;
            // Built as "Name/Target", the same shape the Weapon, Group and Target rules expect
            // after their slash.
            if (!slotted.TryGetValue(k, out var n)) slotted[k] = n = NameOf(s) + "/" + over.ToString();
            return n;
        }

        /// <summary>
        /// The multiplier a class applies to a stat, or 1 when no rule matches or there is no class.
        /// When `overs` is given, the stat is matched together with each target instead.
        /// </summary>
        public static float Factor(Subclasses.Def cls, Stat s) { return Factor(cls, s, null); }
        public static float Factor(Subclasses.Def cls, Stat s, Subject[] overs)
        {
            // A class key with no table entry scales nothing, the same as having no class.
            if (cls == null || !Table.TryGetValue(cls.Key, out var rules)) return 1f;
            string name = NameOf(s);
            foreach (var r in rules)
            {
                // With no targets the bare stat name is tested; with targets only the
                // "Stat/Target" forms are tested, so a targeted mod never matches a rule written
                // for the bare name.
                if (overs == null || overs.Length == 0) { if (r.Stat.IsMatch(name)) return r.Mult; continue; }
                // Rules stay the outer loop, so an earlier rule matching any target beats a later
                // rule matching another target; the target order only matters within a single
                // rule.
                foreach (var o in overs) if (r.Stat.IsMatch(NameOf(s, o))) return r.Mult;
            }
            return 1f;
        }

        /// <summary>
        /// A node's mods with their values scaled for the given class. Without a class the mods
        /// are returned unchanged.
        /// </summary>
        public static IEnumerable<Mod> Scaled(Subclasses.Def cls, List<Mod> mods)
        {
            // Without a class the caller's own list comes back, so later changes to it show
            // through the result.
            if (cls == null) return mods;
            var list = new List<Mod>(mods.Count);
            foreach (var m in mods)
            {
                // Assigning Value to the copy leaves the caller's mod untouched only if Mod is a
                // value type; the shown code assigns the copy back into a new list either way.
                var x = m;
                // A result of 1 leaves the value as it was; a 2 doubles it, e.g. 10 becomes 20.
                x.Value = m.Value * Factor(cls, m.Key, m.Overs);
                list.Add(x);
            }
            return list;
        }

        /// <summary>
        /// The active class, or null before the subclass system is working.
        /// </summary>
        public static Subclasses.Def Current => Subclasses.Working ? Subclasses.Active : null;
    }
}
