/*
 * Builds a complete character from a `Def` at a stage from 1 to 5. `Apply` resets tree progress
 * onto a path, which is either the one named or the one `AutoPath` scores highest. It then sets
 * level and bonus points, and `GrowTree` spends those points by repeated breadth-first searches
 * scored with `Value`, picking options through `Option`. Only after the tree is grown does it
 * clear the inventory and roll gear. Each piece is rolled many times with `LootRoller`, and the
 * roll whose affixes best touch the mods of the grown tree (`Relevant`) is kept. Stacks, ammo and
 * food follow, and a report string is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Complete characters at five stages of progression, each one a different way of fighting. A character is a
    /// path on the tree, the gear to match the stage, and an inventory sensible for a player who has just
    /// reached that stage. Choices inside the tree are made by scoring each option against the character's
    /// preferred categories and words.
    /// </summary>
    public static class CharBuilds
    {
        /// <summary>
        /// Indexed by stage minus one to pick the biome whose level becomes the item level. Stage 5
        /// is additionally raised to at least the DeepNorth level wherever this table is used.
        /// </summary>
        private static readonly Heightmap.Biome[] TierBiome =
        {
            Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands
        };

        // A level to stand at with the gear. Zero means the highest level allowed.
        private static readonly int[] TierLevel = { 25, 55, 95, 145, 0 };

        /// <summary>
        /// How many times `Make` rolls an item that `Rarity.CanHave` accepts, keeping the
        /// best-scoring roll. Items that cannot have rarity are made once.
        /// </summary>
        private const int Rolls = 40;

        // Candidate gear lines, best name first. The first one that really exists in this game is used, so the
        // pairs cover the optional mods without naming them.
        private static readonly string[][] Heavy =
        {
            S("HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide"),
            S("HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeTrollHide"),
            S("HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "CapeWolf"),
            S("HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CapeLox"),
            S("HelmetFlametal|HelmetDNHeavy", "ArmorFlametalChest|ArmorDeepNorthHeavyChest",
              "ArmorFlametalLegs|ArmorDeepNorthHeavylegs", "CapeAsh|CapeDeepNorth")
        };

        /// <summary>
        /// Row i is the set for stage i+1, read through `AtTier`. An entry joined by '|' is a list
        /// of alternatives that `Prefab` tries left to right.
        /// </summary>
        private static readonly string[][] Light =
        {
            S("HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide"),
            S("HelmetRoot", "ArmorRootChest", "ArmorRootLegs", "CapeTrollHide"),
            S("HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs", "CapeWolf"),
            S("HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs", "CapeFeather"),
            S("HelmetAshlandsMediumHood|HelmetDNMediumHood", "ArmorAshlandsMediumChest|ArmorDeepNorthMediumChest",
              "ArmorAshlandsMediumlegs|ArmorDeepNorthMediumlegs", "CapeAsh|CapeDeepNorth")
        };

        // Same light set with the feather cape, except at the last stage.
        private static readonly string[][] Feather =
            Light.Select((t, i) => i == 4 ? t : new[] { t[0], t[1], t[2], "CapeFeather" }).ToArray();

        /// <summary>
        /// Same shape as the other armour tables, but the feather cape is used at every stage,
        /// including the last.
        /// </summary>
        private static readonly string[][] Mage =
        {
            S("HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeFeather"),
            S("HelmetRoot", "ArmorRootChest", "ArmorRootLegs", "CapeFeather"),
            S("HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs", "CapeFeather"),
            S("HelmetMage", "ArmorMageChest", "ArmorMageLegs", "CapeFeather"),
            S("HelmetMage_Ashlands|HelmetDNMage", "ArmorMageChest_Ashlands|ArmorDeepNorthMageChest",
              "ArmorMageLegs_Ashlands|ArmorDeepNorthMagelegs", "CapeFeather")
        };

        /// <summary>
        /// Entries are "name:count" specs that `Stack` parses. They follow the character's own
        /// stacks along the top row.
        /// </summary>
        private static readonly string[][] Meads =
        {
            S("MeadHealthMinor:10", "MeadStaminaMinor:10"),
            S("MeadHealthMedium:10", "MeadStaminaMedium:10"),
            S("MeadHealthMedium:10", "MeadStaminaMedium:10"),
            S("MeadHealthMajor:10", "MeadStaminaLingering:10"),
            S("MeadHealthMajor:10", "MeadStaminaLingering:10"),
        };

        /// <summary>
        /// These names are not put in the inventory. `Apply` clears the current food and eats one
        /// of each listed item.
        /// </summary>
        private static readonly string[][] Foods =
        {
            S("DeerStew", "QueensJam", "CookedDeerMeat"),
            S("Sausages", "TurnipStew", "BlackSoup"),
            S("OnionSoup", "WolfMeatSkewer", "Eyescream"),
            S("MeatPlatter", "HoneyGlazedChicken", "MisthareSupreme"),
            S("MashedMeat", "PiquantPie", "SpicyMarmalade"),
        };

        /// <summary>
        /// Identical to `Foods` for the first three stages. From stage 4 it swaps in different
        /// dishes; it is used only by the seidman build.
        /// </summary>
        private static readonly string[][] EitrFoods =
        {
            S("DeerStew", "QueensJam", "CookedDeerMeat"),
            S("Sausages", "TurnipStew", "BlackSoup"),
            S("OnionSoup", "WolfMeatSkewer", "Eyescream"),
            S("MagicallyStuffedShroom", "YggdrasilPorridge", "SeekerAspic"),
            S("MagicallyStuffedShroom", "YggdrasilPorridge", "SpicyMarmalade"),
        };

        /// <summary>
        /// Counts are split by `Stack` into as many inventory stacks as the item's stack size
        /// requires. Ammo goes into any free slot rather than the top row.
        /// </summary>
        private static readonly string[][] Arrows =
        {
            S("ArrowBronze:2000"),
            S("ArrowIron:1500", "ArrowPoison:500"),
            S("ArrowSilver:1500", "ArrowFrost:500"),
            S("ArrowNeedle:1500", "ArrowCarapace:500"),
            S("ArrowCharred:1500", "ArrowCarapace:500"),
        };

        /// <summary>
        /// One bow per stage; the last row falls back to the plain Ashlands bow when the storm
        /// variant is not an item in the game.
        /// </summary>
        private static readonly string[][] Bows =
        {
            S("BowFineWood"),
            S("BowHuntsman"),
            S("BowDraugrFang"),
            S("BowSpineSnap"),
            S("BowAshlandsStorm|BowAshlands"),
        };

        /// <summary>
        /// Every build that `Find` can return. `Cats` feeds `Weight` and `Value`, `Keystones`
        /// decides which keystones are passable, and `Words`/`Avoid` drive `Option`. The
        /// stage-indexed tables feed `Apply`. The low "Path" weight of 0.35 gives path nodes a
        /// little value without making them targets on their own.
        /// </summary>
        public static readonly List<Def> All = new List<Def>
        {
            new Def
            {
                // Each weapon row pairs a mace with a tower shield. `Apply` equips every shield
                // plus the first non-shield weapon, so both are held.
                Key = "spikes", Title = "Thorns bulwark",
                Cats = W("Thorns", 4, "Reflection", 3, "Blocking", 2.5f, "Block", 2.5f, "Tower Shields", 2.5f,
                    "Glancing Block", 2f, "Impale", 2.5f, "Armour", 2f, "Life and Armour", 2f, "Life", 1.6f,
                    "Stamina", 1.4f, "Life and Stamina", 1.4f, "Fortification", 1.5f, "Damage Resistances", 1.2f,
                    "Stagger Resistance", 1f, "Movement while Blocking", 1.5f, "Clubs", 1.5f,
                    "One-Handed Weapons", 1.2f, "Weight of Steel", 1f, "Path", 0.35f),
                Words = S("thorn", "reflect", "block", "armour", "impale", "shield"),
                Armour = Heavy,
                Weapons = T(
                    S("MaceBronze", "ShieldWoodTower"),
                    S("MaceIron", "ShieldIronTower"),
                    S("MaceSilver", "ShieldIronTower"),
                    S("MaceNeedle", "ShieldBlackmetalTower"),
                    S("MaceEldner", "ShieldFlametalTower")),
                Stacks = T(
                    S("PT_BombSpikes:30"), S("PT_BombSpikes:30"), S("PT_BombSpikes:40"),
                    S("PT_BombSpikes:40"), S("PT_BombSpikes:50")),
                Food = Foods
            },
            new Def
            {
                Key = "skyarcher", Title = "Airborne archer",
                Cats = W("Bows", 4, "Airborne and Levitation", 3.5f, "Jumping", 3, "Movement", 2.2f,
                    "Projectiles", 2.5f, "Ranged Combat", 2.5f, "Critical Strikes", 1.6f, "Evasion", 1.4f,
                    "Dodge Roll", 1.5f, "Adrenaline", 1, "Piercing Damage", 1.2f, "Stamina", 1.2f,
                    "Life", 0.8f, "Path", 0.35f),
                Keystones = S("Jumping"), Words = S("air", "jump", "midair", "airborne", "projectile", "arrow", "bow", "fall"),
                Armour = Feather, Weapons = Bows, Ammo = Arrows, Food = Foods
            },
            new Def
            {
                Key = "archer", Title = "Enduring archer",
                Cats = W("Bows", 4, "Charged Attacks", 3, "Run-Up and Charged Attacks", 2,
                    "Steadfastness", 2.5f, "Projectiles", 2.5f, "Ranged Combat", 2.5f, "Critical Strikes", 2.2f,
                    "Piercing Damage", 1.8f, "Impale", 1.4f, "Armour", 1.2f, "Life", 1.2f, "Stamina", 1f,
                    "Projectile paths", 2, "Path", 0.35f),
                Words = S("charge", "draw", "still", "standing", "projectile", "arrow", "crit", "pierce"),
                Armour = Heavy,
                Weapons = T(
                    S("BowFineWood"), S("BowHuntsman"), S("BowDraugrFang"),
                    S("BowSpineSnap"), S("BowAshlandsBlood|BowAshlands")),
                Ammo = Arrows, Food = Foods
            },
            new Def
            {
                Key = "crossbow", Title = "Arbalist",
                Cats = W("Crossbows", 4, "Projectiles", 2.5f, "Ranged Combat", 2.5f, "Piercing Damage", 2.2f,
                    "Armour Break", 2, "Critical Strikes", 1.8f, "Knockback", 1.4f, "Impale", 1.5f,
                    "Life and Armour", 1.2f, "Armour", 1.2f, "Life", 1, "Path", 0.35f),
                Keystones = S("Crossbows"), Words = S("bolt", "crossbow", "reload", "pierce", "armour break", "knockback"),
                Armour = Light, Food = Foods,
                Weapons = T(
                    S("Crossbow|CrossbowArbalest"), S("Crossbow|CrossbowArbalest"),
                    S("CrossbowArbalest"), S("CrossbowArbalest"), S("CrossbowRipperLightning|CrossbowRipper")),
                Ammo = T(
                    S("BoltBone:2000"), S("BoltIron:2000"), S("BoltIron:2000"),
                    S("BoltBlackmetal:1500", "BoltCarapace:500"), S("BoltCharred:1500", "BoltCarapace:500"))
            },
            new Def
            {
                Key = "bomber", Title = "Tumbling bomber",
                Cats = W("Bombs", 4, "Dodge Roll", 3.5f, "Evasion", 2.2f, "Movement", 1.8f,
                    "Area of Effect", 2.5f, "Aftershocks", 2.2f, "Fire", 1.6f, "Ignite", 1.6f,
                    "Effect Duration", 1.2f, "Throwing Weapons", 1.4f, "Traps", 1.2f, "Stamina", 1.2f,
                    "Life", 1, "Path", 0.35f),
                Words = S("bomb", "roll", "dodge", "explo", "area", "blast", "aftershock"),
                Armour = Light,
                Weapons = T(
                    S("KnifeCopper"), S("KnifeChitin"), S("KnifeSilver"), S("KnifeBlackMetal"), S("KnifeSkollAndHati")),
                Stacks = T(
                    S("PT_BombEmber:50", "BombOoze:30"), S("PT_BombSpikes:40", "BombOoze:40", "PT_BombEmber:40"),
                    S("PT_BombRime:40", "PT_BombSpikes:40", "BombOoze:40"),
                    S("PT_BombTar:40", "PT_BombRime:40", "BombBile:40", "PT_BombSpikes:40"),
                    S("PT_BombWeight:40", "PT_BombCleave:40", "BombLava:40", "PT_BombTar:40", "PT_BombRime:40")),
                Food = Foods
            },
            new Def
            {
                Key = "knives", Title = "Knife dancer",
                Cats = W("Knives", 4, "Dual Wielding", 3, "Bleeding", 2.5f, "Critical Strikes", 2.5f,
                    "Combo", 2.2f, "Combat Rhythm", 2.2f, "Onslaught", 2, "Stealth", 1.6f, "Evasion", 1.6f,
                    "Dodge Roll", 1.4f, "Movement", 1.4f, "Slashing Damage", 1.4f, "Poison", 1.2f,
                    "Stamina", 1, "Life", 1, "Path", 0.35f),
                Words = S("knife", "dagger", "bleed", "crit", "combo", "rhythm", "backstab", "dual"),
                Armour = Light,
                Weapons = T(
                    S("KnifeCopper", "KnifeFlint"), S("KnifeChitin", "KnifeCopper"), S("KnifeSilver", "KnifeChitin"),
                    S("KnifeBlackMetal", "KnifeSilver"), S("KnifeSkollAndHati", "KnifeBlackMetal")),
                Food = Foods
            },
            new Def
            {
                Key = "spear", Title = "Spear thrower",
                Shield = "yes",
                Cats = W("Spears", 4, "Throwing Weapons", 3, "Impale", 2.5f, "Piercing Damage", 2.2f,
                    "Stagger", 1.6f, "Critical Strikes", 1.6f, "Parrying and Bucklers", 1.6f,
                    "Blocking", 1.2f, "Projectiles", 1.2f, "Armour", 1.2f, "Life", 1.2f, "Stamina", 1.2f,
                    "One-Handed Weapons", 1.4f, "Path", 0.35f),
                Words = S("spear", "throw", "impale", "pierce", "return"),
                Armour = Light,
                Weapons = T(
                    S("SpearBronze", "ShieldBronzeBuckler", "SpearFlint"),
                    S("SpearElderbark", "ShieldIronBuckler", "SpearBronze"),
                    S("SpearWolfFang", "ShieldSerpentscale", "SpearElderbark"),
                    S("SpearCarapace", "ShieldCarapaceBuckler", "SpearWolfFang"),
                    S("SpearSplitner_Lightning|SpearSplitner", "ShieldFlametal", "SpearCarapace")),
                Food = Foods
            },
            new Def
            {
                Key = "slammer", Title = "Aftershock slammer",
                Cats = W("Slams", 4, "Aftershocks", 4, "Two-Handed Weapons", 2.5f, "Area of Effect", 2.5f,
                    "Clubs", 2, "Blunt Damage", 2, "Stagger", 2, "Charged Attacks", 1.5f, "Armour Break", 1.5f,
                    "Weight of Steel", 1.5f, "Stamina", 1.4f, "Life", 1.2f, "Armour", 1.2f,
                    "Life and Armour", 1.2f, "Path", 0.35f),
                Words = S("aftershock", "slam", "quake", "ground", "shockwave", "stagger", "area"),
                Avoid = S("line", "ridge", "raise the earth", "created object", "knockback"),
                Armour = Heavy,
                Weapons = T(
                    S("SledgeStagbreaker"), S("SledgeIron"), S("SledgeIron"),
                    S("SledgeDemolisher"), S("SledgeDemolisher")),
                Food = Foods
            },
            new Def
            {
                Key = "mage", Title = "Levitating seidman",
                Cats = W("Staves", 4, "Spells", 3.5f, "Airborne and Levitation", 3.5f, "Eitr", 2.5f,
                    "Eitr and Rune Shield", 2.2f, "Rune Shield", 2, "Magical Weapons", 2.2f, "Area of Effect", 2,
                    "Fire", 1.4f, "Cold", 1.4f, "Lightning", 1.4f, "Ice Crystals", 1.4f, "Shock", 1.2f,
                    "Life and Rune Shield", 1.2f, "Path", 0.35f),
                Keystones = S("Airborne and Levitation"),
                Words = S("levitat", "hover", "spell", "staff", "eitr", "rune shield", "cast"),
                Armour = Mage,
                Weapons = T(
                    S("PT_StaffSpark", "PT_StaffBloodSeal"), S("PT_StaffSpark", "PT_StaffBloodSeal"),
                    S("PT_StaffSpark", "StaffGreenRoots", "PT_StaffBloodSeal"),
                    S("StaffFireball", "StaffIceShards", "StaffShield", "StaffSkeleton"),
                    S("StaffLightning|StaffFireball", "StaffClusterbomb|StaffIceShards", "StaffFireball", "StaffShield")),
                Stacks = T(
                    S("MeadEitrMinor:10"), S("MeadEitrMinor:10"), S("MeadEitrMinor:10"),
                    S("MeadEitrLingering:10"), S("MeadEitrLingering:10")),
                Food = EitrFoods
            },
            new Def
            {
                Key = "livingsteel", Title = "Living steel",
                Path = "warden",
                Cats = W("Minions", 5, "Companions", 2.5f, "Auras", 1.5f, "Health", 2, "Health and Armour", 1.6f,
                    "Armour", 1.6f, "Damage Resistances", 1.4f, "Stamina", 1.2f, "Melee", 1, "Blocking", 1,
                    "Food", 1, "Path", 0.35f),
                Words = S("minion", "summon", "companion", "ally", "durability", "armour", "health"),
                Armour = Heavy,
                Weapons = T(
                    S("MaceBronze", "ShieldWoodTower"), S("MaceIron", "ShieldIronTower"), S("MaceSilver", "ShieldIronTower"),
                    S("MaceNeedle", "ShieldCarapace"), S("MaceEldner|MaceNeedle", "ShieldFlametal|ShieldCarapace")),
                Food = Foods
            }
        };

        /// <summary>
        /// Reads alternating name/number pairs into a case-insensitive map. A trailing name without
        /// a number is ignored, a repeated name keeps its last value, and `Convert.ToSingle`
        /// accepts both int and float literals. For example, `W("Bows", 4, "Jumping", 3)` gives
        /// {Bows: 4, Jumping: 3}. A non-string key throws on the cast.
        /// </summary>
        private static Dictionary<string, float> W(params object[] kv)
        {
            var d = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = Convert.ToSingle(kv[i + 1]);
            return d;
        }

        /// <summary>
        /// Both helpers return their params arrays as given; they exist only so the tables read as
        /// calls.
        /// </summary>
        private static string[][] T(params string[][] t) { return t; }
        private static string[] S(params string[] s) { return s; }

        public static Def Find(string key)
        {
            // Matches keys case-insensitively and returns null when no build has the key.
            return All.Find(d => string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The first of these names that really is an item in this game.</summary>
        private static GameObject Prefab(string names)
        {
            // Returns null before the object database exists or for an empty spec. Otherwise each
            // '|'-separated name is trimmed and looked up, and the first that resolves to a prefab
            // with an `ItemDrop` wins. For example, "BowAshlandsStorm|BowAshlands" yields
            // BowAshlands when the first name is absent.
            if (ObjectDB.instance == null || string.IsNullOrEmpty(names)) return null;
            foreach (var n in names.Split('|'))
            {
                var it = ObjectDB.instance.GetItemPrefab(n.Trim());
                if (it != null && it.GetComponent<ItemDrop>() != null) return it;
            }
            return null;
        }

        private static string[] AtTier(string[][] table, int tier)
        {
            if (table == null) return new string[0];
            // Starts at row tier-1, capped at the last row, and walks backwards to the first
            // non-empty row. A stage past the table's end uses the last row, an empty row inherits
            // the stage before it, and a tier of 0 or less returns an empty array.
            for (int i = Mathf.Min(tier, table.Length) - 1; i >= 0; i--)
                if (table[i] != null && table[i].Length > 0) return table[i];
            return new string[0];
        }

        private static float Weight(Def d, Node n)
        {
            // A null node, a node without a category, or a category missing from `Cats` is worth
            // 0.
            if (n == null || string.IsNullOrEmpty(n.Category)) return 0f;
            float w;
            return d.Cats.TryGetValue(n.Category, out w) ? w : 0f;
        }

        private static bool KeystoneWanted(Def d, Node n)
        {
            // Only a keystone whose category is listed in `Keystones` qualifies. A build without
            // `Keystones` therefore never wants or walks through any keystone.
            return n.Size == NodeSize.Keystone
                && d.Keystones.Any(k => string.Equals(k, n.Category, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>What a node is worth to this character. Keystones the character does not want are worth
        /// nothing, and a notable counts for more than a small node of the same category.</summary>
        private static float Value(Def d, Node n)
        {
            // Worked example for the airborne archer, where Bows has weight 4: a Bows notable is
            // worth 12, or 18 if it is two-step. A small Bows node is worth 4, and a mastery is
            // worth 6. A wanted keystone is a flat 14 whatever its category weight.
            float w = Weight(d, n);
            switch (n.Size)
            {
                case NodeSize.Keystone: return KeystoneWanted(d, n) ? 14f : 0f;
                case NodeSize.Notable: return w * (Progress.TwoStep(n) ? 4.5f : 3f);
                case NodeSize.Small:
                case NodeSize.Travel: return w;
                case NodeSize.Mastery:
                case NodeSize.Cross: return w * 1.5f;
                default: return 0f;
            }
        }

        /// <summary>Whether the search may walk through a node for this character: no broken nodes, no other
        /// gate, no unwanted keystone, and no node that unlocks masteries unless it is a mastery itself.</summary>
        private static bool Passable(Def d, Node n, string gate)
        {
            // Broken nodes block the search entirely.
            if (n == null || n.Broken) return false;
            // The starting cluster belongs to the build that was begun on it, not to every build thereafter.
            if (Tree.IsGate(n.Id) && n.Id != gate) return false;
            if (n.Size == NodeSize.Keystone && !KeystoneWanted(d, n)) return false;
            // A node that unlocks masteries is a wall unless it is itself a mastery.
            if (n.Size != NodeSize.Mastery && n.MasteryUnlocks != null && n.MasteryUnlocks.Count > 0) return false;
            return true;
        }

        /// <summary>The points a node takes: nothing when it is owned or a free gate, two for a two-step node,
        /// one otherwise.</summary>
        private static int Cost(Progress pr, Node n)
        {
            // Owned nodes cost 0, and so do gates when `FreeGates` is on. This lets the search
            // start from the whole owned set at distance 0 and cross free gates without spending.
            if (!pr.Allocated.Contains(n.Id) && !(Tree.FreeGates && Tree.IsGate(n.Id)))
                return Progress.TwoStep(n) ? 2 : 1;
            return 0;
        }

        /// <summary>Takes whole routes toward the best-scoring profitable place until the points run out.</summary>
        private static int GrowTree(Def d, Progress pr, string gate, int target, out string why)
        {
            // Returns how many nodes were allocated. `why` is set only when no profitable target
            // remains within budget.
            why = null;
            int added = 0;
            var dead = new HashSet<string>();
            // Each round either allocates a route, marks a refused node dead, or stops. The
            // counter bounds the loop at 2000 rounds.
            for (int safety = 0; safety < 2000; safety++)
            {
                // Points for this round. For example, with a target of 60, 52 spent and 20
                // available, the budget is 8.
                int budget = Mathf.Min(pr.AvailablePoints, target - pr.SpentPoints);
                if (budget <= 0) break;

                var dist = new Dictionary<string, int>();
                var value = new Dictionary<string, float>();
                var prev = new Dictionary<string, string>();
                var queue = new Queue<string>();
                // A multi-source breadth-first search seeded with every owned node at distance 0
                // and value 0.
                foreach (var a in pr.Allocated) { dist[a] = 0; value[a] = 0f; queue.Enqueue(a); }

                string bestId = null;
                float bestRate = 0f;
                while (queue.Count > 0)
                {
                    var id = queue.Dequeue();
                    Node cur;
                    // Unknown ids and nodes that `TreeTraversal` refuses to expand are not
                    // searched from, although they keep their recorded distance.
                    if (!Tree.Nodes.TryGetValue(id, out cur) || !TreeTraversal.CanExpand(id)) continue;
                    foreach (var nb in Tree.Around(cur))
                    {
                        // The first discovery fixes a node's distance, value and predecessor, so
                        // `prev` forms a tree back to the owned nodes. Dead nodes are never
                        // entered again.
                        if (dist.ContainsKey(nb) || dead.Contains(nb)) continue;
                        Node n;
                        if (!Tree.Nodes.TryGetValue(nb, out n) || !Passable(d, n, gate)) continue;
                        int step = dist[id] + Cost(pr, n);
                        // A node beyond the budget is left unrecorded, so a later neighbour may
                        // still reach it more cheaply.
                        if (step > budget) continue;
                        dist[nb] = step;
                        // Value accumulates along the route, so filler passed on the way counts
                        // toward the target's worth.
                        value[nb] = value[id] + Value(d, n);
                        prev[nb] = id;
                        queue.Enqueue(nb);

                        // The richest value per point within reach, so a long road to real content beats a
                        // thicker pile of filler at the doorstep.
                        if (step > 0 && value[nb] > 0f)
                        {
                            // Value per point minus 0.002 per point, which breaks near-ties toward
                            // shorter routes. For example, 12 value over 3 points rates 3.994,
                            // while 1.6 over 1 point rates 1.598. Because `bestRate` starts at 0,
                            // only positive rates can be chosen.
                            float rate = value[nb] / step - step * 0.002f;
                            if (rate > bestRate) { bestRate = rate; bestId = nb; }
                        }
                    }
                }

                // No reachable node with positive value fits the budget, so growth ends with a
                // reason.
                if (bestId == null) { why = "nothing more worth taking"; break; }

                var route = new List<string>();
                // Walks `prev` back from the target until it reaches an owned node. This collects
                // exactly the unowned nodes of the route.
                for (var cur = bestId; cur != null && !pr.Allocated.Contains(cur); cur = prev.TryGetValue(cur, out var p) ? p : null)
                    route.Add(cur);
                // Reversed so nodes are taken from the owned side outward, each one adjoining what
                // was just allocated.
                route.Reverse();

                foreach (var id in route)
                {
                    var n = Tree.Nodes[id];
                    // Free gates cost nothing and are not allocated here.
                    if (Tree.FreeGates && Tree.IsGate(id)) continue;
                    // Connectivity rules can refuse a node the expansion allowed. Remember it and plan again.
                    if (!Take(d, pr, n)) { dead.Add(id); break; }
                    added++;
                }
            }
            return added;
        }

        /// <summary>Allocates one passable node, choosing the option that suits the character.</summary>
        private static bool Take(Def d, Progress pr, Node n)
        {
            // The mastery's option is recorded in `Choices` before allocating. When no option is
            // open, it is allocated without a choice.
            if (n.IsMastery && !Progress.TwoStep(n))
            {
                int o = Option(d, pr, n);
                if (o >= 0) pr.Choices[n.Id] = o;
                return pr.Allocate(n.Id);
            }
            if (Progress.TwoStep(n))
            {
                int o = Option(d, pr, n);
                // `Choose` is used only when an option is open, at least two points are free and
                // the category has positive weight. Otherwise the node gets a plain `Allocate`.
                if (o >= 0 && pr.AvailablePoints >= 2 && Weight(d, n) > 0f) return pr.Choose(n.Id, o);
                return pr.Allocate(n.Id);
            }
            return pr.Allocate(n.Id);
        }

        /// <summary>The open option that agrees with the character best. One that holds a word the character
        /// avoids always loses to one that does not.</summary>
        private static int Option(Def d, Progress pr, Node n)
        {
            // Nodes without options report -1.
            if (n.Options == null) return -1;
            // The best score starts at the lowest integer, so any open option still beats having
            // none. A result of -1 means no option is open.
            int best = -1, bestScore = int.MinValue;
            for (int i = 0; i < n.Options.Count; i++)
            {
                var o = n.Options[i];
                // Options that are closed, or that `Masteries.Selected` reports for this node and
                // progress, are not candidates.
                if (o.Closed || Masteries.Selected(n, i, pr.Allocated, pr.Choices)) continue;
                var text = (o.Name + " " + o.Extra).ToLowerInvariant();
                // The score is how many `Words` occur as substrings of the lower-cased name and
                // extra text, minus 100 if any `Avoid` word occurs. Words must be lower case to
                // ever match. For example, for the slammer, "slam aftershock along a line" scores
                // 2-100 = -98. Ties keep the earlier option.
                int s = d.Words.Count(w => text.Contains(w)) - (d.Avoid.Any(w => text.Contains(w)) ? 100 : 0);
                if (s > bestScore) { bestScore = s; best = i; }
            }
            return best;
        }

        private static TreePaths.Def AutoPath(Def d)
        {
            // Sums `Value` per branch over every node in the tree, skipping worthless nodes and
            // the "Path" category.
            var sector = new Dictionary<Branch, float>();
            foreach (var n in Tree.Nodes.Values)
            {
                float v = Value(d, n);
                if (v <= 0f || string.Equals(n.Category, "Path", StringComparison.OrdinalIgnoreCase)) continue;
                float s;
                sector[n.Branch] = (sector.TryGetValue(n.Branch, out s) ? s : 0f) + v;
            }
            TreePaths.Def best = null;
            // Starting below zero means the first path always becomes `best`, even if its sector
            // total is 0. The result is null only when `TreePaths.All` is empty. Ties keep the
            // earlier path.
            float bestTotal = -1f;
            foreach (var p in TreePaths.All)
            {
                float total = sector.TryGetValue(p.Sector, out var t) ? t : 0f;
                if (total > bestTotal) { bestTotal = total; best = p; }
            }
            return best;
        }

        /// <summary>The modifiers the character's own tree already gives through the categories it values.
        /// A piece of gear scores higher for affixes that touch these.</summary>
        private static HashSet<int> Relevant(Def d, Progress pr)
        {
            var set = new HashSet<int>();
            foreach (var id in pr.Allocated)
            {
                Node n;
                // Only owned nodes whose category weight is at least 1.5 count. For example, Life
                // at 1.6 is included, while Path at 0.35 or Life at 0.8 is not.
                if (!Tree.Nodes.TryGetValue(id, out n) || Weight(d, n) < 1.5f) continue;
                foreach (var m in n.Mods) set.Add((int)m.Key);
                // The chosen option's mods are added only when the choice index falls inside the
                // node's option list.
                int c = pr.ChoiceOf(id);
                if (n.Options != null && c >= 0 && c < n.Options.Count)
                    foreach (var m in n.Options[c].Mods) set.Add((int)m.Key);
            }
            return set;
        }

        private static float TierWorth(string tier)
        {
            // T0 is worth the most; T4 to T7 step down from 1 to 0.4. Any other tier string,
            // including T1 to T3, gets 0.25.
            switch (tier)
            {
                case "T0": return 1.4f;
                case "T4": return 1f;
                case "T5": return 0.8f;
                case "T6": return 0.6f;
                case "T7": return 0.4f;
                default: return 0.25f;
            }
        }

        private static float Score(ItemDrop.ItemData it, HashSet<int> relevant)
        {
            // An item without a gear envelope scores 0, so every roll of it ties and the first is
            // kept.
            var env = GearEnvelope.Of(it);
            if (env == null) return 0f;
            float s = 0f;
            foreach (var a in env.Affixes)
            {
                bool local = a.Target == LootCatalog.Target.Local;
                bool wanted = false;
                foreach (var m in a.Mods) if (relevant.Contains(m.Stat)) wanted = true;
                // Each affix adds a relevance factor times (0.5 + tier worth). The factor is 1 if
                // any of its mod stats is relevant, 0.6 if it is local, and 0.1 otherwise. For
                // example, a relevant T4 affix adds 1.5, while an unrelated local T7 affix adds
                // 0.6 × 0.9 = 0.54.
                s += (wanted ? 1f : local ? 0.6f : 0.1f) * (0.5f + TierWorth(a.Tier));
            }
            return s;
        }

        internal static ItemDrop.ItemData MakeFor(Player p, Def d, string[] names, int tier)
        {
            var progress = Progress.Get(p);
            // The first name list entry that resolves wins; each entry may itself hold '|'
            // alternatives.
            var pf = names.Select(n => Prefab(n)).FirstOrDefault(x => x != null);
            if (progress == null || pf == null) return null;
            // Tier is clamped only for the biome lookup; `Make` receives it unclamped. Each call
            // uses a new random source.
            int ilvl = BiomeLevels.Of(TierBiome[Mathf.Clamp(tier, 1, 5) - 1]);
            if (tier >= 5) ilvl = Mathf.Max(ilvl, BiomeLevels.Of(Heightmap.Biome.DeepNorth));
            return Make(pf, tier, ilvl, Relevant(d, progress), new System.Random());
        }

        private static ItemDrop.ItemData Make(GameObject pf, int tier, int ilvl, HashSet<int> relevant, System.Random rng)
        {
            var shared = pf.GetComponent<ItemDrop>().m_itemData;
            // Quality is tier+1 capped at the item's maximum for stages 1 and 2 (2 and 3), and the
            // maximum from stage 3 on.
            int quality = tier >= 3 ? shared.m_shared.m_maxQuality : Mathf.Min(shared.m_shared.m_maxQuality, tier + 1);
            var rarity = tier <= 2 ? ItemRarity.Magic : ItemRarity.Rare;
            // Roll intensity grows with stage, for example 4.5 at stage 3.
            float intensity = tier * 1.5f;

            ItemDrop.ItemData best = null;
            float bestScore = -1f;
            // Whether to roll 40 times is decided on the shared data, while each clone is checked
            // again before rolling.
            int rolls = Rarity.CanHave(shared) ? Rolls : 1;
            for (int r = 0; r < rolls; r++)
            {
                var drop = shared.Clone();
                drop.m_dropPrefab = pf;
                drop.m_quality = quality;
                // Durability is set after quality so the maximum reflects the new quality.
                drop.m_durability = drop.GetMaxDurability();
                drop.m_stack = 1;
                // A fresh custom data map per clone, so no roll sees another roll's affixes.
                drop.m_customData = new Dictionary<string, string>();
                if (Rarity.CanHave(drop))
                {
                    string names;
                    LootRoller.Generate(drop, ilvl, rarity, intensity, rng, "build", out names);
                }
                float s = Score(drop, relevant);
                // `bestScore` starts at -1, so the first roll is always kept and the result is
                // non-null.
                if (s > bestScore) { bestScore = s; best = drop; }
            }
            return best;
        }

        public static string Apply(Player p, Def d, int tier, string pathKey)
        {
            var pr = Progress.Get(p);
            // Returns a short message instead of a report when the player has no progress or items
            // cannot be looked up yet.
            if (pr == null || ObjectDB.instance == null) return "no character";
            tier = Mathf.Clamp(tier, 1, 5);

            var report = new StringBuilder();

            // --- Path and level --------------------------------------------------------------------------

            var path = string.IsNullOrEmpty(pathKey) ? AutoPath(d) : TreePaths.Find(pathKey);
            // An unknown path key returns before anything about the character is changed.
            if (path == null) return "unknown path " + pathKey;
            // Progress is reset before the new path is chosen, and before level and points are
            // set.
            pr.ResetForNewPath();
            TreePaths.Choose(path);

            int want = TierLevel[tier - 1] > 0 ? TierLevel[tier - 1] : Plugin.MaxLevel.Value;
            want = Mathf.Clamp(want, 1, Plugin.MaxLevel.Value);
            // `LowerLevel` is called only when the character is above the target; otherwise the
            // level is simply raised.
            if (pr.Level > want) pr.LowerLevel(want);
            pr.Level = want;
            pr.Xp = 0f;

            // One point per level, plus the share of content points expected by this stage.
            int target = Plugin.TreePointsForLevels(want - 1)
                       + Mathf.RoundToInt(Progress.ContentCap * (tier - 1) / 4f);
            // The bonus is zeroed first so the gap is measured without any earlier bonus. It then
            // fills the difference between the target and the total points, excluding
            // `DebugPointsNow`. At stage 1 the content share is 0; at stage 5 it is the full
            // `ContentCap`.
            pr.BonusPoints = 0;
            pr.BonusPoints = Mathf.Max(0, target - (pr.TotalPoints - Plugin.DebugPointsNow));
            pr.AfterChange();

            // Passing this path's gate makes `Passable` refuse every other starting cluster.
            int added = GrowTree(d, pr, TreePaths.GateOf(path), target, out string why);
            TreeWindow.Instance?.Refresh();
            report.Append(d.Title).Append(' ').Append(tier).Append("/5: path ").Append(path.Shown)
                  .Append(", level ").Append(pr.Level).Append(", nodes ").Append(added)
                  .Append(", points ").Append(pr.SpentPoints).Append(" of ").Append(target);
            // The reason is shown only when growth stopped short of the target.
            if (why != null && pr.SpentPoints < target) report.Append(" (").Append(why).Append(')');

            // --- Gear ------------------------------------------------------------------------------------

            var inv = p.GetInventory();

            // Puts an item at the given slot when that slot is free, otherwise anywhere, and returns the item
            // as it sits in the inventory.
            ItemDrop.ItemData Place(ItemDrop.ItemData it, int x, int y)
            {
                if (it == null) return null;
                // A negative x means any free slot. The slot is used only if it is empty and
                // accepts the item.
                if (x >= 0 && inv.GetItemAt(x, y) == null && inv.AddItem(it, new Vector2i(x, y)))
                    return inv.GetItemAt(x, y);
                return inv.AddItem(it) ? it : null;
            }

            // The build replaces the whole inventory: everything is unequipped and then removed.
            p.UnequipAllItems();
            inv.RemoveAll();

            // Computed after `GrowTree`, so gear favours the tree just built.
            var relevant = Relevant(d, pr);
            int ilvl = BiomeLevels.Of(TierBiome[tier - 1]);
            if (tier == 5) ilvl = Mathf.Max(ilvl, BiomeLevels.Of(Heightmap.Biome.DeepNorth));
            var rng = new System.Random();
            // `bx` walks along the top row. Once it passes the width, -1 sends items to any free
            // slot.
            int bx = 0, width = inv.GetWidth();
            var missing = new List<string>();

            // Weapons go into the top row. Every shield and the first other weapon are equipped.
            bool wielded = false;
            foreach (var name in AtTier(d.Weapons, tier))
            {
                var pf = Prefab(name);
                if (pf == null) { missing.Add(name); continue; }
                // A top-row column is used up by every resolved weapon, even when the item ends up
                // elsewhere or fails to place.
                var equipped = Place(Make(pf, tier, ilvl, relevant, rng), bx < width ? bx++ : -1, 0);
                if (equipped == null) continue;
                bool shield = equipped.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
                // Every shield is equipped, and only the first non-shield weapon. For the spear
                // build, the spear and buckler are equipped and the spare spear is carried.
                if (shield || !wielded) { p.EquipItem(equipped, false); if (!shield) wielded = true; }
            }
            // The build's own stacks come first, then the stage's meads, continuing along the top
            // row.
            foreach (var s in AtTier(d.Stacks, tier).Concat(AtTier(Meads, tier)))
                Stack(inv, s, bx < width ? bx++ : -1, 0, missing);

            // Armour fills the second row from column 0: the x position comes from `ay` and the y
            // position from `ax`.
            int ax = 1, ay = 0;
            foreach (var name in AtTier(d.Armour, tier))
            {
                var pf = Prefab(name);
                if (pf == null) { missing.Add(name); continue; }
                var equipped = Place(Make(pf, tier, ilvl, relevant, rng), ay++, ax);
                if (equipped != null) p.EquipItem(equipped, false);
            }

            // Ammunition goes into free slots, not into the top row.
            int ammo = 0;
            // A position of -1 sends every ammo stack to free slots. The total actually added is
            // reported.
            foreach (var s in AtTier(d.Ammo, tier))
                ammo += Stack(inv, s, -1, -1, missing);
            if (ammo > 0) report.Append(", ammo ").Append(ammo);

            // Existing food is cleared, then a single copy of each listed food is eaten without
            // touching the inventory.
            p.ClearFood();
            foreach (var name in AtTier(d.Food, tier))
            {
                var pf = Prefab(name);
                if (pf == null) { missing.Add(name); continue; }
                var data = pf.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_dropPrefab = pf;
                data.m_stack = 1;
                p.EatFood(data);
            }

            // Health, stamina and eitr are refilled last, after gear and food are in place.
            p.SetHealth(p.GetMaxHealth());
            p.AddStamina(p.GetMaxStamina());
            p.AddEitr(p.GetMaxEitr());
            inv.Changed();

            report.Append(", item level ").Append(ilvl);
            // Unresolved names are reported once each.
            if (missing.Count > 0) report.Append("; not in this game: ").Append(string.Join(", ", missing.Distinct()));
            Plugin.Log?.LogInfo("[CharBuild] " + report);
            return report.ToString();
        }

        /// <summary>Adds the count given in the spec of an item, splitting across slots by stack size.</summary>
        private static int Stack(Inventory inv, string spec, int x, int y, List<string> missing)
        {
            var bits = spec.Split(':');
            // The spec is "name[:count]"; a missing or unparsable count means 1.
            int count = bits.Length > 1 && int.TryParse(bits[1], out var c) ? c : 1;
            var pf = Prefab(bits[0]);
            if (pf == null) { missing.Add(bits[0]); return 0; }

            var shared = pf.GetComponent<ItemDrop>().m_itemData;
            // The stack size is at least 1, so the loop always progresses. For example, with a
            // stack size of 100, 1500 arrows become 15 stacks.
            int cap = Mathf.Max(1, shared.m_shared.m_maxStackSize);
            int added = 0;
            while (added < count)
            {
                int take = Mathf.Min(cap, count - added);
                ItemDrop.ItemData got = null;
                // Only the first stack may go to the requested slot, and only when that slot is
                // empty. After that, x is set to -1 and the rest fill any empty slot.
                if (x >= 0 && inv.GetItemAt(x, y) == null)
                    got = inv.AddItem(pf.name, take, shared.m_quality, shared.m_variant, 0, "", new Vector2i(x, y));
                else if (inv.HaveEmptySlot())
                    got = inv.AddItem(pf.name, take, shared.m_quality, shared.m_variant, 0, "");
                // Adding stops when the inventory refuses or has no empty slot. The return value
                // counts only the units actually added.
                if (got == null) break;
                added += take;
                x = -1;
            }
            return added;
        }

        /// <summary>
        /// One build. The string[][] tables are indexed by stage through `AtTier`, and each row
        /// lists item specs.
        /// </summary>
        public sealed class Def
        {
            public string Key;
            public string Title;
            public string Path;
            public string Shield;
            public string[][] Armour;
            public string[][] Weapons;
            public string[][] Stacks;
            public string[][] Ammo;
            public string[][] Food;
            /// <summary>
            /// A case-insensitive map, matching what `W` builds, so category lookups in `Weight`
            /// ignore case.
            /// </summary>
            public Dictionary<string, float> Cats = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// `Keystones`, `Words` and `Avoid` default to empty arrays so that `Any` and `Count`
            /// work for builds that do not set them.
            /// </summary>
            public string[] Keystones = new string[0];
            public string[] Words = new string[0];
            public string[] Avoid = new string[0];
        }
    }
}
