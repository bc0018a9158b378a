/*
 * Holds the shared fixture data for the self-test scenarios as static fields of the partial
 * SelfTest class. Plain tables such as prefab names, affix ids, language pairs, biome lists and
 * scenario-name sets sit beside mutable lists, dictionaries and sentinel floats that scenarios
 * fill and read while they run. HmBuilds describes each class test build: gear, bag contents,
 * skill levels, stat rows built on demand, an optional setup action and a counter to read back.
 * Reflection handles into game types are resolved once, when the type initializer runs. Static
 * state lives as long as the loaded type does, so values left by one scenario are still there for
 * the next unless a scenario clears them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Read once, on first use of SelfTest; only the exact value "1" turns it on, so "true", "yes"
    /// or " 1" all leave it false, and a later change to the variable is not seen.
    /// </summary>
    static readonly bool EnvLoud = Environment.GetEnvironmentVariable("POV_LOUD") == "1";
	    static int loud = -1;
    static float ascOut = -1f;
	    /// <summary>
	    /// Uses the default string comparer, so membership is case-sensitive: "Wood" and "wood" are
	    /// different entries.
	    /// </summary>
	    static readonly HashSet<string> vanilla = new();

	    static float inWorldSince = -1f;

    /// <summary>
    /// Affix ids follow a "slot.effect" pattern (caster, ring, jewel, weapon). Entries are compared
    /// as exact strings, so an id renamed elsewhere silently drops out of any match against this
    /// table.
    /// </summary>
    static readonly string[] GroundAffixIds =
    {
        "caster.ground-damage", "caster.ground-area", "caster.ground-duration", "caster.ground-build",
        "caster.dot-multiplier", "ring.dot-multiplier", "jewel.dot-multiplier", "weapon.fire-dot-multiplier",
        "jewel.fire-dot-multiplier", "weapon.frost-dot-multiplier", "jewel.frost-dot-multiplier",
        "weapon.lightning-dot-multiplier", "jewel.lightning-dot-multiplier", "weapon.poison-dot-multiplier",
        "jewel.poison-dot-multiplier", "weapon.physical-dot-multiplier", "jewel.physical-dot-multiplier",
        "caster.infusion-potency", "caster.infusion-absorption", "ring.infusion-potency", "jewel.infusion-potency",
        "jewel.ground-area", "weapon.shock-effect", "jewel.shock-effect",
        "ring.on-fire-ground", "ring.on-frost-ground", "ring.on-lightning-ground", "ring.on-poison-ground",
        "ring.fire-dot-multiplier", "ring.frost-dot-multiplier", "ring.lightning-dot-multiplier",
        "ring.poison-dot-multiplier",
        "ring.physical-dot-multiplier"
    };
    /// <summary>
    /// Index and tier run in opposite directions: index i holds "T" plus (5 - i), so index 0 is
    /// "T5", index 2 is "T3" and index 5 is "T0".
    /// </summary>
    static readonly string[] ApLabels = { "T5", "T4", "T3", "T2", "T1", "T0" };

    /// <summary>
    /// Ordinal comparer: keys are matched byte-for-byte with no culture or case folding, so "Boar"
    /// and "boar" get separate counters.
    /// </summary>
    static readonly Dictionary<string, long> anSeen = new(StringComparer.Ordinal);
    /// <summary>
    /// Heightmap.Biome is a flags enum, so the three biomes are OR'd into one value. Testing a
    /// single biome against it needs a bitwise AND that is non-zero; an equality test would only
    /// match this exact combined value.
    /// </summary>
    static readonly Heightmap.Biome SafeBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
    static readonly string[] ArenaOpNames = { "PoV_SelftestArenaLevel", "PoV_SelftestArenaSmooth" };
    /// <summary>
    /// Two slots, the same count as ArenaOpNames, but the length is written as the literal 2 rather
    /// than taken from ArenaOpNames.Length, so the two arrays must be grown together.
    /// </summary>
    static readonly GameObject[] arenaOps = new GameObject[2];
    /// <summary>
    /// Six class ids; "jotun_heir" uses an underscore while the others use the "asc-" prefix, and
    /// ids are matched exactly.
    /// </summary>
    static readonly string[] PublicSix =
    {
        "jotun_heir", "asc-link-warden", "asc-venom-keeper", "asc-gladiator-concept", "asc-elementalist", "asc-marksman-draft"
    };
    /// <summary>
    /// A second group of six class ids with no entry in common with PublicSix.
    /// </summary>
    static readonly string[] SubscriberSix =
    {
        "asc-berserker", "asc-mead-reaver", "asc-forge-master", "asc-phantom", "asc-ballista-master", "asc-storm-lord"
    };

    /// <summary>
    /// Scenario argument names, matched as exact strings. Being an array, a lookup walks it in
    /// order, and nothing stops the same name from being added twice. Several names, such as
    /// "sheetsigns", "ascjw", "jotun" and "berserker", also appear in ClassScenarios, so one
    /// argument can belong to more than one collection.
    /// </summary>
    static readonly string[] ArenaArgs =
    {
        "aurasigns", "hpbars", "modmerge", "modmergee", "modmerged", "modmergec",
"modmergeb", "modmergea", "gravity1120", "modgroups",
        "durabilitytree", "perfmods", "enemymods5", "enemymods4", "enemymods2", "enemymods", "all1017",
"reviewa", "reviewb", "reviewc", "reviewbc", "reviewd", "fix1018a", "shields1018",
        "evasion", "perf1018", "tasks1017", "thornsfx", "search1018", "fix1020b", "perf1020", "loot1020",
"status1020",
        "welcome1020", "pathchoice", "pendingpick", "new1020", "sigils", "parry1133",
        "new1021", "new1022", "loot1137", "jarl", "analytics", "t1141", "t1142",
        "new1023", "hugin", "new1024", "pieceicons", "salvage", "new1025",
        "t1143", "t1148", "new1026", "t1147", "t1149", "new1027", "revive", "purse", "hugindrop", "new1028",
        "t1157", "new1029", "t1157b", "beekeeper", "t1199", "t1171", "t1160", "t1159", "t1164", "t1162", "new1030", "t1192", "t1193", "t1186", "t1177", "t1178", "t1188", "new1031", "new1032", "belts", "t1195", "t1212",
        "t1214", "new1033", "beltmodel", "t1219", "new1034", "new1035", "t1223", "quickkeys", "t1292", "armourkept",
        "implicits", "t1224", "uniquebelts", "t1226", "t1232", "t1234", "t1227", "t1237", "combat1256", "t1259",
        "equipui", "equiplogic", "misc1161", "perf1269", "fix1265", "t1273", "t1279", "t1280", "triageb", "triagea", "fix1281", "fix1283", "t1286", "fix1288", "t1291",
        "fix1309", "buildloss", "spearman", "berserker", "jotun", "marksman", "jotunshow", "venom", "jewellery", "review1019", "builds1019", "fortitude",
        "fix1369", "corruptitem", "seal", "combat1019", "ui1019", "t1363", "alloc1367", "t1358", "cells1019", "tips1019", "fix1019d", "itemlink", "ui1020", "resist",
        "dummyui", "combat1020", "craft1020",
        "boardd", "board1020e", "hudedit", "toolbar", "equip1020", "shields1020", "smelt1407", "soak", "tomes",
        "talmevik1020", "ui1021", "equip1021", "combat1021", "inv1021", "runes1480", "azurite1481", "chisel1209", "review1020", "inbox1020a", "inbox1020b", "bombs1020", "tips1021",
        "inbox1020c", "ram1020", "ringlook", "bossjewels1020",
        "raidlvl1021", "flight1021", "mastrecipe1021", "corrupt1021", "qstack1021", "keycases1021",
        "misc1021", "tips1022", "review1022", "telegraph1021", "kinds1022", "world1021", "ui1022",
        "inbox1021", "chisel1022", "vein2830", "combat1022", "ilvl1021", "hare1021", "combat1023", "tree1023", "dupes1023", "throwcost1023", "minions1023", "minions1024",
        "minions1025", "emptied1025", "jewelimp", "dustprobe", "miniondmg", "falloff", "softtissue", "multistaff", "t1651t1577", "evadedecay", "northroster", "t1504t1637",
        "pyre", "pyreevade", "permadeath",
        "throw1023", "bugs1023a", "visuals1023", "tips1023", "chests1023", "bugs1023b", "items1024",
        "review1026", "review1026a", "review1026b", "ui1024", "mech1024", "combolimit", "points1024", "points1025",
        "tasks1026d", "tasks1026a", "tasks1026c", "tasks1026b", "endurance1026", "tasks1027a", "tasks1027d", "staffsize", "ground1027", "affixes1027", "infusion1027", "groundlook",
        "tasks1028", "review1028b", "fold1028", "charsheet", "sheetsigns", "sheetloadout", "sheetloadout2", "sheetownrows", "retort1028", "essq1028", "alt1028", "sigilbreak1028", "t1700", "world1023", "worldclean", "minions1026", "craft1023", "fire1023", "mem1023", "xbow1023", "xbow1024", "keyart1024",
        "t1027world",
        "t1027b-b", "ascjw"
    };
    /// <summary>
    /// Case-sensitive set of scenario names; a name can be here and in ArenaArgs at the same time.
    /// </summary>
    static readonly HashSet<string> ClassScenarios = new()
    {
        "sheetsigns", "sheetownrows", "meadjarl", "meadlook", "ascjw", "jotun", "jotunshow", "berserker", "forgemaster", "marksman", "phantomasc",
        "phantoms", "siege", "spearman", "storm", "stormlord", "venom", "weaver", "uniques",
        "norn", "weaver2", "classtheme", "raventree", "ravencoast", "ravenpool", "ravenreturn",
        "ravenshow", "ravennest", "ravenveil", "soulradii"
    };
    /// <summary>
    /// A separate case-sensitive set of scenario names, none of which appears in ClassScenarios.
    /// </summary>
    static readonly HashSet<string> ButtonScenarios = new()
    {
        "skillbtn1209", "gemtut1204", "gemaudit1209", "supportaudit1210", "ravenshots1210",
"shieldrow1211", "twoshieldrows1211", "shieldhands1211", "summonsstay1211", "autoweapongem1211",
"twostaffspells1211"
    };

    /// <summary>
    /// Fixed link rows. Only the two max-pool rows set Form to Flat in their initializers; the
    /// other three keep whatever form the Mod constructor gives them. The first three stats and the
    /// 120 grace value match the rows in the linkwarden build. readonly protects only the array
    /// reference, so code can still replace elements in place.
    /// </summary>
    static readonly Mod[] LinkBase =
    {
        new(Stat.MasteryLink2, 1f),
        new(Stat.LinkPersistence, 1f),
        new(Stat.LinkGraceSeconds, 120f),
        new(Stat.MaxEitrFlat, 400f) { Form = Form.Flat },
        new(Stat.MaxHealthFlat, 1500f) { Form = Form.Flat },
    };

    /// <summary>
    /// Mutable, unlike most fields here, and starts as "day".
    /// </summary>
    static string afTag = "day";
    /// <summary>
    /// Resolved by name through Harmony at type initialization, so the method can be non-public. If
    /// Container has no method with this name, the field holds null.
    /// </summary>
    static readonly MethodInfo b6Save = AccessTools.Method(typeof(Container), "Save");
    /// <summary>
    /// Resolves the same method as containerLoad further down; both fields point at one Container
    /// method.
    /// </summary>
    static readonly MethodInfo b6Load = AccessTools.Method(typeof(Container), "Load");
    /// <summary>
    /// Game prefab names covering headgear, cape, belt, food, tools, a torch and a raw material.
    /// </summary>
    static readonly string[] b6Names =
    {
        "HelmetLeather", "CapeDeerHide", "BeltStrength", "CookedMeat", "Hammer", "PickaxeAntler", "AxeBronze", "Torch", "Wood"
    };
    /// <summary>
    /// Looks up a non-public field of Effects by name; it is a FieldInfo, so every read or write
    /// needs an Effects instance, or null if the field is static.
    /// </summary>
    static readonly FieldInfo blockingFlag = AccessTools.Field(typeof(Effects), "localBlocking");
    /// <summary>
    /// Pairs of a language code and a language name, stored as a jagged array; each inner array has
    /// exactly two entries, with the code at index 0.
    /// </summary>
    static readonly string[][] ClLangs =
    {
        new[] { "ru", "russian" }, new[] { "en", "english" }, new[] { "es", "spanish" },
        new[] { "pt-PT", "portuguese_european" }, new[] { "pt-BR", "portuguese_brazilian" }
    };
    static readonly string[] ChiselRows = { "tool.chisel-damage", "tool.corrupt-vein", "tool.chisel-speed", "tool.chisel-cost" };
    static readonly Dictionary<string, string> unlockWas = new();
    static readonly List<HitData.DamageTypes> c1027Seen = new();
    // The combat1027/1029 probes: the creature and object watched, the marked blow, and what reached them.
    static Character c1027Target, c1029Victim;
    static GameObject c1029Thing;
    static float c1027Marker, c1029ThingDamage, c1029VictimDamage;
    static int c1029Bad, c1029VictimHits;
    static readonly AccessTools.FieldRef<Player, bool> c1027Dodge = AccessTools.FieldRefAccess<Player, bool>("m_dodgeInvincibleCached");
    static readonly int[] c1027Statuses = { SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison, SEMan.s_statusEffectWet };
    static readonly List<DwHit> dwHits = new();
    /// <summary>
    /// The same five code and name pairs as ClLangs, stored as tuples; editing one table does not
    /// change the other.
    /// </summary>
    static readonly (string, string)[] EtLangs =
    {
        ("ru", "russian"), ("en", "english"), ("es", "spanish"), ("pt-PT", "portuguese_european"), ("pt-BR", "portuguese_brazilian")
    };
    static readonly string[] EtClasses = { "weapons", "armour", "jewellery", "jewels", "other" };
    /// <summary>
    /// Matches one angle-bracket tag with at least one character inside, so replacing matches with
    /// "" turns "&lt;color=#fff&gt;Axe&lt;/color&gt;" into "Axe". "&lt;&gt;" is not matched because
    /// the class needs one or more non-'&gt;' characters.
    /// </summary>
    static readonly Regex EtTag = new("<[^>]+>");
    /// <summary>
    /// Biome labels paired with integers that rise in list order, from 1 for Meadows to 246 for
    /// Deep North.
    /// </summary>
    static readonly (string, int)[] EvasionBiomes =
    {
        ("Meadows", 1), ("Black Forest", 19), ("Swamp", 43), ("Mountain", 77),
        ("Plains", 97), ("Mistlands", 130), ("Ashlands", 181), ("Deep North", 246)
    };
    /// <summary>
    /// Each set is a display label and three prefab names in helmet, chest, legs order. "Lox +
    /// Fenris hood" mixes a Fenring helmet with Lox chest and legs. Prefab names must match the
    /// game's spelling exactly, including case.
    /// </summary>
    static readonly (string, string[])[] EvasionSets =
    {
        ("Leather", new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs" }),
        ("Troll", new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs" }),
        ("Fenris", new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs" }),
        ("Lox + Fenris hood", new[] { "HelmetFenring", "ArmorLoxChest", "ArmorLoxLegs" }),
        ("Ask", new[] { "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs" }),
        ("Deep North medium", new[] { "HelmetDNMediumHood", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs" })
    };
    static float evasionPredicted = -1f;
    /// <summary>
    /// Prefab names for natural world objects: ore rocks, trees, stumps and plain rocks.
    /// </summary>
    static readonly string[] Wild =
    {
        "MineRock_Stone", "MineRock_Copper", "Beech1", "Birch1", "FirTree", "Pinetree_01", "Oak1", "Beech_small1",
        "FirTree_small", "Beech_Stub", "Pinetree_01_Stub", "rock4_forest", "Rock_3", "RockDolmen_1", "stubbe"
    };
    static string targetWhy = "";
    /// <summary>
    /// Four gem prefab ids, checked by exact, case-sensitive membership.
    /// </summary>
    static readonly HashSet<string> GemIds = new()
    {
        "PT_GemUncutEffect", "PT_GemUncutSupport", "PT_GemUncutTrigger", "PT_GemPatternChisel"
    };
    /// <summary>
    /// Mining rows, in the order extra yield, damage, speed, cost, one-hit. ChopRows follows the
    /// same five-step order, so position i means the same kind of row in both.
    /// </summary>
    static readonly string[] MineRows = { "tool.mine-extra-ore", "tool.mine-damage", "tool.mine-speed", "tool.mine-cost", "tool.mine-one-hit" };
    static readonly string[] ChopRows = { "tool.chop-extra-logs", "tool.chop-damage", "tool.chop-speed", "tool.chop-cost", "tool.chop-one-hit" };
    /// <summary>
    /// Flat durability row first, then the plain durability row.
    /// </summary>
    static readonly string[] DurabilityRows = { "gear.durability-flat", "gear.durability" };
    static bool apiMaulAllowed = true;
    static readonly List<(float, string, string)> gaBlows = new();
    static readonly List<(string, float)> gaShots = new();
    static readonly List<string> gaSaid = new();
    /// <summary>
    /// Layer mask built by OR-ing each named layer's bit. Unlike hFloorMask it includes "vehicle"
    /// and leaves out "terrain"; auditSolid keeps only three of these layers.
    /// </summary>
    static readonly int gbSolid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
    static readonly List<string> hTestSites = new();
    static readonly HashSet<string> hSeen = new();
    static readonly Dictionary<string, Vector3> lumRef = new();
    static readonly Dictionary<string, Vector3> lumBefore = new();
    static readonly Dictionary<string, List<Vector3>> lumAfter = new();
    static readonly List<float> adrenCalls = new();
    /// <summary>
    /// Padded helmet, cuirass, greaves and linen cape, shared by reference as the Wear list of
    /// several builds.
    /// </summary>
    static readonly string[] HmArmour = { "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeLinen" };

    /// <summary>
    /// One entry per class test build. Rows is a function, not an array, so every call runs
    /// HmTough() again and builds fresh Mod objects, and changes made to one call's result do not
    /// reach later calls. Counter reads a static counter at the moment it is called, and Counts is
    /// the label for that number. Fields that an entry leaves out, such as Class, Range, Bag or
    /// Setup, keep HmBuild's defaults.
    /// </summary>
    static readonly List<HmBuild> HmBuilds = new()
    {
        new HmBuild
        {
            // Ballista build: it carries 400 iron bolts and a siege hammer, and its rows add
            // ballista limits, transfer and fire-rate stats on top of HmTough's rows. Setup equips
            // the bolts and puts every crossbow on the hotbar.
            Name = "siege",
            Class = "asc-ballista-master",
            Style = HmStyle.Siege,
            Weapon = "CrossbowArbalest",
            Wear = HmArmour,
            Range = 9f,
            Bag = new[] { ("BoltIron", 400), ("PT_SiegeHammer", 1) },
            Skills = new[] { ("Crossbows", 100f) },
            Rows = () => HmTough().Concat(new[]
            {
                Flat(Stat.Limit, 3f, Subject.Ballista), Inc(Stat.WorkSpeedPct, 3f, Subject.Ballista),
                F1(Stat.SiegeOrder), F1(Stat.SiegeSalvo), F1(Stat.RatchetBlow), F1(Stat.IronFooting), F1(Stat.FieldForge),
                Inc(Stat.AimSpeedPct, 1f, Subject.Ballista),
                Flat(Stat.ModifierTransferPct, 0.35f, Subject.Ballista, Subject.DamageBonuses),
                Flat(Stat.ModifierTransferPct, 0.35f, Subject.Ballista, Subject.AttackSpeedBonuses),
                Inc(Stat.FireRatePct, 1.5f, Subject.Crossbows), Flat(Stat.ExtraProjectiles, 5f),
                Inc(Stat.ReloadSpeedPct, 1f, Subject.Crossbows)
            }).ToArray(),
            Setup = p =>
            {
                // AddItem can return null when the stack does not fit; the check below equips the
                // bolts only when they were actually added.
                ItemDrop.ItemData bolts = p.GetInventory().AddItem("BoltIron", 400, 1, 0, 0L, "", false, false);
                if (bolts != null)
                    p.EquipItem(bolts, true);
                // ToList takes a copy of the matching crossbows first, so OnHotbar can rearrange
                // the inventory without changing the sequence being looped over.
                foreach (ItemDrop.ItemData bow in p.GetInventory().GetAllItems().Where(Ballista.IsCrossbow).ToList())
                    OnHotbar(p, bow);
            },
            Counter = () => SiegeMaster.Shots,
            Counts = "ballista shots",
        },
        new HmBuild
        {
            Name = "archer",
            Style = HmStyle.Bow,
            Weapon = "BowSpineSnap",
            Wear = HmArmour,
            Range = 10f,
            Bag = new[] { ("ArrowIron", 600) },
            Skills = new[] { ("Bows", 100f) },
            Rows = () => HmTough().Concat(new[]
            {
                Flat(Stat.ExtraArrows, 2f), Inc(Stat.DrawSpeedPct, 1f, Subject.Bows)
            }).ToArray(),
        },
        new HmBuild
        {
            Name = "spearman",
            Style = HmStyle.Melee,
            Weapon = "SpearCarapace",
            Wear = HmArmour,
            Range = 2.4f,
            Secondary = false,
            Skills = new[] { ("Spears", 100f) },
            Rows = () => HmTough().Concat(new[]
            {
                Inc(Stat.AttackSpeedPct, 1f, Subject.Spears), More(Stat.DamagePct, 2f, Subject.Spears),
                Inc(Stat.AreaPct, 1f), Inc(Stat.RangePct, ArenaBumpsMax, Subject.Melee),
                Flat(Stat.ExtraStrikes, 2f, Subject.Spears)
            }).ToArray(),
        },
        new HmBuild
        {
            Name = "gladiator",
            Class = "asc-gladiator-concept",
            Style = HmStyle.Melee,
            Weapon = "SpearCarapace",
            Wear = new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide" },
            Range = 2.4f,
            Secondary = false,
            Skills = new[] { ("Spears", 100f) },
            Counter = () => Echoes.Made,
            Counts = "echo thrusts",
            Rows = () => HmTough().Concat(new[]
            {
                Flat(Stat.EchoThrusts, 1f, Subject.Spears), Flat(Stat.ExtraStrikes, 8f, Subject.Spears),
                F1(Stat.EchoRush), F1(Stat.EchoRetarget), F1(Stat.EchoAnchor), F1(Stat.MeasuredThrust),
                Inc(Stat.RangePct, 0.1f, Subject.Melee)
            }).ToArray(),
        },
        new HmBuild
        {
            Name = "phantom",
            Class = "asc-phantom",
            Style = HmStyle.Melee,
            Weapon = "SwordBlackmetal",
            Wear = new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide" },
            Skills = new[] { ("Swords", 100f) },
            Counter = () => Phantoms.Made,
            Counts = "phantom strikes",
            Rows = () => HmTough().Concat(new[]
            {
                F1(Stat.PhantomStrikeChance), F1(Stat.ManifestedForm), Inc(Stat.DamagePct, 0.5f, Subject.PhantomStrike),
                F1(Stat.DenseReflection), F1(Stat.MuspelheimReflection), Flat(Stat.AilmentBuildPct, 1f, Subject.Burning),
                F1(Stat.StepBeyond), F1(Stat.ShadeReturn), Inc(Stat.RangePct, 0.5f, Subject.PhantomStrike)
            }).ToArray(),
        },
        new HmBuild
        {
            Name = "berserker",
            Class = "asc-berserker",
            Style = HmStyle.Melee,
            Weapon = "AxeBlackMetal",
            Wear = new[] { "HelmetBerserkerHood", "ArmorBerserkerChest", "ArmorBerserkerLegs", "CapeWolf" },
            Skills = new[] { ("Axes", 100f) },
            Counter = () => Berserker.RageHits,
            Counts = "rage hits",
            Rows = () => HmTough().Concat(new[]
            {
                new Mod(Stat.RageGain, 5f) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Kill, 0f, Subject.None) } },
                new Mod(Stat.RageGain, 4f) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Stagger, 0f, Subject.None) } },
                F1(Stat.FirstTaste), F1(Stat.FrenzyUnbound), F1(Stat.TearTheIron), F1(Stat.OpenWound),
                F1(Stat.TemperedOnFoe), F1(Stat.TwinFangs)
            }).ToArray(),
        },
        new HmBuild
        {
            Name = "venom",
            Class = "asc-venom-keeper",
            Style = HmStyle.Melee,
            Weapon = "AxeJotunBane",
            Wear = new[] { "ArmorRootChest", "ArmorRootLegs", "HelmetRoot", "CapeTrollHide" },
            Skills = new[] { ("Axes", 100f) },
            Counter = () => SerpentKeeper.PoisonEvents,
            Counts = "poisonings",
            Rows = () => HmTough().Concat(new[]
            {
                F1(Stat.VenomReserve), F1(Stat.SerpentBrood), F1(Stat.QuietFever), F1(Stat.GatherBitterness),
                Inc(Stat.AreaPct, 0.5f), Inc(Stat.DamagePct, 10f, Subject.Poison),
                Flat(Stat.AilmentBuildPct, 1f, Subject.Poisoning)
            }).ToArray(),
        },
        new HmBuild
        {
            Name = "elementalist",
            Class = "asc-elementalist",
            Style = HmStyle.Staff,
            Weapon = "StaffFireball",
            Wear = new[] { "HelmetMage", "ArmorMageChest", "ArmorMageLegs", "CapeFeather" },
            Range = 9f,
            Skills = new[] { ("ElementalMagic", 100f) },
            Counter = () => ElementWeaver.ChargesGained,
            Counts = "resonance charges",
            Rows = () => HmTough().Concat(new[]
            {
                F1(Stat.ResonanceCharges), F1(Stat.ResonanceConcord), F1(Stat.FlameMemory), F1(Stat.QuietStorm),
                Inc(Stat.AilmentBuildPct, 14f), F1(Stat.ElementAttunement), F1(Stat.ResonantMantle), F1(Stat.PatternShift)
            }).ToArray(),
            Setup = p => p.AddEitr(9999f),
        },
        new HmBuild
        {
            Name = "marksman",
            Class = "asc-marksman-draft",
            Style = HmStyle.Bow,
            Weapon = "BowSpineSnap",
            Wear = new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide" },
            Range = 10f,
            Bag = new[] { ("ArrowIron", 600) },
            Skills = new[] { ("Bows", 100f) },
            Counter = () => Marksman.BowShots,
            Counts = "marksman shots",
            Rows = () => HmTough().Concat(new[]
            {
                F1(Stat.FarShot), F1(Stat.SpectralArcher), F1(Stat.SpectreDescends), F1(Stat.ReturnVolley), F1(Stat.ShotStride),
                Inc(Stat.DrawSpeedPct, 1f, Subject.Bows), F1(Stat.AutoRelease),
                More(Stat.DrawSpeedPct, 2f, Subject.Bows), More(Stat.DamagePct, 2f, Subject.Bows)
            }).ToArray(),
        },
        new HmBuild
        {
            Name = "storm",
            Class = "asc-storm-lord",
            Style = HmStyle.Staff,
            Weapon = "StaffLightning",
            Levitate = true,
            Wear = new[] { "HelmetMage", "ArmorMageChest", "ArmorMageLegs", "CapeFeather" },
            Range = 9f,
            Skills = new[] { ("ElementalMagic", 100f) },
            Counter = () => StormLord.Hits,
            Counts = "storm hits",
            Rows = () => HmTough().Concat(new[]
            {
                F1(Stat.StormRide), F1(Stat.SkyReach), F1(Stat.ThunderWill), Inc(Stat.DamagePct, 0.5f, Subject.Lightning),
                F1(Stat.ConductiveFlesh), Inc(Stat.AilmentBuildPct, 14f, Subject.Shock),
                F1(Stat.SkySplit), F1(Stat.ThunderVictory), F1(Stat.StormEcho)
            }).ToArray(),
            Setup = p => p.AddEitr(9999f),
        },
        new HmBuild
        {
            Name = "meadjarl",
            Class = "asc-mead-reaver",
            Style = HmStyle.Mead,
            Weapon = "AxeIron",
            Wear = new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeTrollHide" },
            Range = 8f,
            Bag = new[] { ("MeadHealthMinor", 60), ("MeadStaminaMinor", 60), ("MeadHasty", 30) },
            Skills = new[] { ("Axes", 100f) },
            Counter = () => MeadJarl.Thrown,
            Counts = "bottles thrown",
            Rows = () => HmTough().Concat(new[]
            {
                F1(Stat.BottleInHand), F1(Stat.ShatterVenom), Inc(Stat.DamagePct, 0.5f, Subject.Area),
                Inc(Stat.AreaPct, 0.5f, Subject.Throwing), F1(Stat.LastDrop), F1(Stat.Coupage), F1(Stat.FeastDebt),
                F1(Stat.ExtraProjectiles), F1(Stat.ProjectileChain), Inc(Stat.AttackSpeedPct, 0.5f, Subject.Throwing)
            }).ToArray(),
        },
        new HmBuild
        {
            Name = "linkwarden",
            Class = "asc-link-warden",
            Style = HmStyle.Melee,
            Weapon = "SwordIron",
            Wear = HmArmour,
            Ally = "Wolf",
            Skills = new[] { ("Swords", 100f) },
            Counter = () => LinkWardenSpectral.Made,
            Counts = "spectral strikes",
            Rows = () => HmTough().Concat(new[]
            {
                F1(Stat.MasteryLink2), F1(Stat.LinkPersistence), Flat(Stat.LinkGraceSeconds, 120f),
                F1(Stat.LinkSpectralWeapon), F1(Stat.LinkUnbroken), F1(Stat.LinkNearby)
            }).ToArray(),
        },
        new HmBuild
        {
            Name = "forgemaster",
            Class = "asc-forge-master",
            Style = HmStyle.Melee,
            Weapon = "SwordBronze",
            Wear = new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeTrollHide" },
            Skills = new[] { ("Swords", 100f) },
            Counter = () => hmForgeFrames,
            Counts = "frames with living weapons fighting",
            Rows = () => HmTough().Concat(new[]
            {
                F1(Stat.ForgeHost), F1(Stat.ForgeOrder), F1(Stat.ForgeGuard), F1(Stat.ForgeRally),
                Inc(Stat.DamagePct, 3f, Subject.Minion), Inc(Stat.AttackSpeedPct, 0.5f, Subject.Minion),
                Inc(Stat.MaxHealthPct, 2f, Subject.Minion)
            }).ToArray(),
            Setup = p =>
            {
                // Places four weapons in the last four columns of inventory row 0. The column is
                // width - 4 + i, so a width of 8 gives columns 4, 5, 6 and 7.
                Inventory inv = p.GetInventory();
                int width = inv.GetWidth();
                string[] weapons = { "SwordIron", "AxeIron", "MaceIron", "SpearBronze" };
                for (int i = 0; i < weapons.Length; i++)
                {
                    Vector2i slot = new(width - 4 + i, 0);
                    ItemDrop.ItemData there = inv.GetItemAt(slot.x, slot.y);
                    // An equipped item in the target cell is moved out rather than deleted. If it
                    // cannot be moved, the cell is read again and still holds that equipped item,
                    // which the removal below then skips.
                    if (there != null && there.m_equipped)
                    {
                        Vector2i free = inv.FindEmptySlot(true);
                        // FindEmptySlot reports a negative x when no empty cell was found, so the
                        // move happens only when there is room.
                        if (free.x >= 0)
                            inv.MoveItemToThis(inv, there, there.m_stack, free.x, free.y);
                        // Read the cell again after the move attempt, so the checks below see what
                        // is there now, not the item that was just moved away.
                        there = inv.GetItemAt(slot.x, slot.y);
                    }
                    // Only unequipped occupants are removed, so gear the player is wearing is
                    // never deleted to make space.
                    if (there != null && !there.m_equipped)
                        inv.RemoveItem(there);
                    // Each weapon is added at quality 2 with the player's id and name as crafter,
                    // into the exact cell chosen above.
                    ItemDrop.ItemData made = inv.AddItem(weapons[i], 1, 2, 0, p.GetPlayerID(), p.GetPlayerName(), slot, false, false, true);
                    if (made != null)
                    {
                        // Removes the "pt.unid" custom-data key from the new weapon and records
                        // its prefab name in hmKeep; hmKeep is a set, so running Setup again adds
                        // no duplicate names.
                        made.m_customData.Remove("pt.unid");
                        hmKeep.Add(weapons[i]);
                    }
                }
            },
        },
        new HmBuild
        {
            Name = "jotun",
            Class = "jotun_heir",
            Style = HmStyle.Melee,
            Weapon = "SledgeIron",
            Wear = new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeTrollHide" },
            Range = 2.6f,
            Skills = new[] { ("Clubs", 100f) },
            Rows = () => HmTough().Concat(new[]
            {
                new Mod(Stat.ChargeEveryNth, 1f) { Overs = new[] { Subject.Slam } },
                new Mod(Stat.AftershockChance, 1f) { Overs = new[] { Subject.Slam, Subject.ChargedAttack } },
                new Mod(Stat.RepeatChance, 1f) { Overs = new[] { Subject.Aftershock } },
                Inc(Stat.AreaPct, 0.5f), F1(Stat.GroundFissure), F1(Stat.EarthMemory)
            }).ToArray(),
        },
    };

    static float hmCarryWas = -1f;
    static readonly List<string> hmTestMaps = new();
    static readonly HashSet<string> hmKeep = new();
    static readonly List<Action> hmForeign = new();
    /// <summary>
    /// Built once from the user's personal folder and a fixed relative path; Path.Combine appends
    /// the relative part to the folder.
    /// </summary>
    static readonly string HmLookDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
        "Documents/ClaudeProjects/PathOfSelnotix/agents/halls-maps/docs/encounters/halls-room-maps/media/game");
    static string hmLookType = "armory";
    static float hmNetHeard = -1f;
    static string hmNetName = "";
    /// <summary>
    /// FIFO queue, so entries come out in the order they were added; each holds a long, an int and
    /// a string.
    /// </summary>
    static readonly Queue<(long, int, string)> hmNetQueue = new();
    static readonly Dictionary<int, string> hmNetReplies = new();
    static string rsBefore = "";
    static string rsRun = "";
    static string rsSite = "";
    /// <summary>
    /// Only six biomes have entries. Meadows, Deep North and any other biome are missing, so
    /// reading this with the indexer throws KeyNotFoundException for them; TryGetValue avoids that.
    /// </summary>
    static readonly Dictionary<Heightmap.Biome, string[]> PlaceKinds = new()
    {
        { Heightmap.Biome.BlackForest, new[] { "Crypt2", "Crypt3", "Crypt4", "TrollCave02", "TrollCave" } },
        { Heightmap.Biome.Swamp, new[] { "SunkenCrypt1", "SunkenCrypt2", "SunkenCrypt3", "SunkenCrypt4" } },
        { Heightmap.Biome.Mountain, new[] { "MountainCave01", "MountainCave02" } },
        { Heightmap.Biome.Plains, new[] { "GoblinCamp1", "GoblinCamp2", "GoblinCamp2_1" } },
        { Heightmap.Biome.Mistlands, new[] { "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2" } },
        { Heightmap.Biome.AshLands, new[] { "CharredFortress", "FortressRuins" } },
    };
    /// <summary>
    /// Like gbSolid but with "terrain" instead of "vehicle", so a test against this mask can also
    /// hit the ground.
    /// </summary>
    static readonly int hFloorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    /// <summary>
    /// A ref accessor to a non-public float on Player; reading or assigning through it works
    /// directly on that player's field. If any static initializer in this class throws, the runtime
    /// raises TypeInitializationException and no member of SelfTest can be used afterwards.
    /// </summary>
    static readonly AccessTools.FieldRef<Player, float> sensedFor = AccessTools.FieldRefAccess<Player, float>("m_timeSinceSensed");
    /// <summary>
    /// The same five languages as ClLangs and EtLangs, but as capitalised names with no codes.
    /// </summary>
    static readonly string[] ItVanilla = { "Russian", "English", "Spanish", "Portuguese_European", "Portuguese_Brazilian" };
    /// <summary>
    /// Localization keys that each language is checked against; the prefixes (ui, wiki, sigil, cat,
    /// enchant) follow the key namespaces as written.
    /// </summary>
    static readonly string[] ItWords =
    {
        "ui.item.implicits", "wiki.biome-level.title", "wiki.one-handed.title", "wiki.two-handed.title", "wiki.dual-wield.title",
        "sigil.label.towershield", "sigil.label.buckler", "sigil.label.roundshield", "sigil.label.magicshield",
        "cat.armour.u", "cat.evasion.u", "cat.rune-shield.u", "enchant.tab.quiver", "wiki.trinkets.title",
        "ui.lootfilter.sec.jewels", "ui.craft-cat.jewellery", "ui.craft-cat.tools", "ui.craft-cat.ammo", "ui.craft-cat.other"
    };

    /// <summary>
    /// Five unique jewel prefab ids.
    /// </summary>
    static readonly string[] WandTestUniques =
    {
        "PT_Jewel_TrailOfTheFirstAntler", "PT_Jewel_AmberOfTheFirstRoot", "PT_Jewel_ChoirOfTheUnburied",
        "PT_Jewel_HeartOfTheMountainMother", "PT_Jewel_WhisperOfNiflheim"
    };

    /// <summary>
    /// Seven rows: max health, stamina and eitr, plus the four elemental and poison resistances.
    /// </summary>
    static readonly string[] SixPack = { "gear.max-health", "gear.max-stamina", "gear.max-eitr",
                                           "gear.fire-resist", "gear.frost-resist", "gear.lightning-resist", "gear.poison-resist" };

    /// <summary>
    /// A ref accessor to Player's non-public place-rotation int, so a scenario can read or set it
    /// on a given player.
    /// </summary>
    static readonly AccessTools.FieldRef<Player, int> placeRot = AccessTools.FieldRefAccess<Player, int>("m_placeRotation");

    /// <summary>
    /// Matches the English ordinals second to fifth only as whole words, so "thirdly" does not
    /// match. The Cyrillic alternatives are stems with no word boundary, so they also match inside
    /// longer words, and [её] accepts either spelling. IgnoreCase applies to both scripts.
    /// </summary>
    static readonly Regex JarlCounting = new(@"\b(second|third|fourth|fifth)\b|втор|трет|четв[её]рт|пят",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// FieldInfo for a non-public Player field, read or written per player instance.
    /// </summary>
    static readonly FieldInfo mkHold = AccessTools.Field(typeof(Player), "m_attackHold");

/// <summary>
/// The Lox of the marksman net step's arrow rain; ZDOID.None while there is none.
/// </summary>
static ZDOID rainLox = ZDOID.None;

static readonly string[] MetaIcons1210 =
{
    "triggered-damage", "triggered-critical", "triggered-ailments", "triggered-recovery",
    "triggered-eitr-cost", "energy-gain", "energy-retention",
};
    /// <summary>
    /// Staff prefab paired with a creature kind, in list order. Kinds repeat ("Seeker" and
    /// "Charred_Melee" each appear twice), so the table cannot be turned into a dictionary keyed by
    /// kind.
    /// </summary>
    static readonly (string Staff, string Kind)[] ladder =
    {
        ("PT_StaffBoneCall", "Greyling"), ("PT_StaffGraveCall", "Greydwarf"),
        ("PT_StaffBarrowCall", "Draugr"),
        ("PT_StaffFrostboneCall", "Wolf"), ("PT_StaffWarboneCall", "Goblin"),
        ("StaffSkeleton", "Seeker"), ("StaffGreenRoots", "Seeker"),
        ("StaffRedTroll", "Charred_Melee"), ("StaffSpiritCaller", "Charred_Melee"),
    };
    static readonly List<Character> called = new();
    /// <summary>
    /// The type is found by name at runtime, not referenced at compile time; both fields read
    /// members of that same type.
    /// </summary>
    static readonly FieldInfo FbAutoField = AccessTools.Field(AccessTools.TypeByName("UpscaledFrameBuffer"), "m_autoTargetResolution");
    static readonly FieldInfo FbVertField = AccessTools.Field(AccessTools.TypeByName("UpscaledFrameBuffer"), "m_targetResolutionVertical");

    static readonly string[] BoarLoot = { "RawMeat", "LeatherScraps", "TrophyBoar" };
    /// <summary>
    /// Same rule as EnvLoud: on only when the variable is exactly "1", and read once.
    /// </summary>
    static readonly bool Rec = Environment.GetEnvironmentVariable("POV_REC") == "1";

    static readonly List<string> tagLog = new();
    static readonly List<string> errSeen = new();
    static int errCount, hmForgeFrames;
    static readonly List<Character> p33Mine = new();
    static readonly List<Character> p33Swing = new();
    /// <summary>
    /// new Stopwatch() starts stopped with zero elapsed time; it counts only after Start or
    /// Restart.
    /// </summary>
    static readonly Stopwatch pfWatch = new();
    static readonly Stopwatch p20Watch = new();
    /// <summary>
    /// Keyed by MethodBase, so two overloads with the same name are tracked separately; p69Names
    /// holds a display name for each of those keys.
    /// </summary>
    static readonly Dictionary<MethodBase, P69Stat> p69Stats = new();
    static readonly Dictionary<MethodBase, string> p69Names = new();
    static readonly HashSet<string> p69FontTargets = new();
    /// <summary>
    /// Names of per-frame and UI update methods, matched by method name only, so every type with a
    /// method of that name matches.
    /// </summary>
    static readonly string[] P69Frame =
    {
        "Update", "LateUpdate", "FixedUpdate", "OnGUI", "UpdateGui", "UpdateInventory", "UpdateCraftingPanel",
        "UpdateRecipeList", "UpdateRecipe", "UpdateContainer", "UpdateCharacterStats", "UpdateItemDrag",
        "UpdateStatusEffects", "UpdateIcons", "UpdateFood", "UpdateHealth", "UpdateStamina", "UpdateEitr",
        "UpdateBuild", "UpdateCrosshair", "UpdateMap", "UpdateDynamicPins", "UpdateVisuals", "UpdateEquipmentVisuals",
        "CreateItemTooltip", "UpdateCamera", "CustomUpdate", "CustomLateUpdate", "CustomFixedUpdate"
    };
    /// <summary>
    /// Prop set names, all with the "prop-" prefix; the "prop-break-" group lists breakable
    /// containers.
    /// </summary>
    static readonly string[] PropSetNames =
    {
        "prop-relic", "prop-map", "prop-map-read", "prop-treasure-chest", "prop-oath-book", "prop-oath-lectern",
        "prop-item-rack", "prop-relic-pedestal", "prop-burial-bowl", "prop-seal-pillar", "prop-trial-brazier",
        "prop-break-barrel", "prop-break-crate", "prop-break-urn", "prop-break-basket", "prop-break-rack",
        "prop-trap-plate", "prop-trap-mine", "prop-trap-conductor", "prop-storm-shelter", "prop-saga-staff",
        "prop-bone-banner", "prop-helm-oar", "prop-jarl-axe", "prop-oath-tablets", "prop-ragn-lots"
    };
    static string flameLine = "";
    static readonly List<(Character, float, HitTag)> rsHits = new();
    static readonly List<RvShot> rvShots = new();
    static readonly List<string> rvTrace = new();
    static readonly HashSet<string> rvPlainTags = new();
    static readonly List<(Projectile, Vector3)> r22Born = new();
    static readonly List<(bool, bool, string)> r22Kind = new();
    static readonly List<RaHit> raHits = new();
    static readonly Dictionary<Character, int> raStaggers = new();
    static string raProbe = "";
    static string raBefore = "";
    static float enduranceIn = -1f;
    static float enduranceOut = -1f;
    static readonly Dictionary<Trigger, int> rbFired = new();
    static readonly List<Character> rbStaggered = new();
    /// <summary>
    /// Starts at -100 rather than 0.
    /// </summary>
    static float rbLastEvade = -100f;
    static readonly List<int> rbSpyChose = new();
    /// <summary>
    /// Input button names, matched exactly against the game's button names.
    /// </summary>
    static readonly string[] rcButtons = { "Forward", "Backward", "Left", "Right", "Run", "Jump", "Block", "Attack", "SecondaryAttack" };
    static readonly List<DShot> dShots = new();
    static readonly List<DBoom> dBooms = new();
    static readonly List<DHit> dHits = new();
    // The choice spy's progress and whether it intercepts; the slam areas seen and the last one's centre.
    static Progress rbSpy;
    static bool rbIntercept;
    static int raAreas;
    static Vector3 raCentre;
    // The D* probes: the copied attack's area, the forced run, the one armour override, and the attack and firing flags.
    static DArea dArea;
    static bool dRun, dGo, dFiring;
    static Character dArmourOn;
    static float dArmour;
    static readonly List<string> dSelf = new();
    static string dWhy = "";
    static readonly List<LiveBlow> liveBlows = new();
    static float shFire = -1f;
    static float shBlunt = -1f;
    /// <summary>
    /// Sigil prefab ids, each paired with an integer.
    /// </summary>
    static readonly (string, int)[] SgPlan =
    {
        ("PT_SigilFirstStorm", 8), ("PT_SigilAncientRoots", 8), ("PT_SigilGraveMire", 6), ("PT_SigilFrostWing", 4),
        ("PT_SigilAshenCrown", 8), ("PT_SigilMistHive", 5), ("PT_SigilLastFlame", 8), ("PT_SigilBrokenChains", 3),
        ("PT_SigilFirstOath", 9), ("PT_SigilOathDevourer", 6), ("PT_SigilCrimsonBrood", 4)
    };
    /// <summary>
    /// Starts at float.MaxValue, so any finite time compared against it is smaller.
    /// </summary>
    static float smMinSec = float.MaxValue;
    static readonly List<ItemDrop> smMade = new();
    /// <summary>
    /// Station prefab names; the last entry is a wooden chest, not a smelting station.
    /// </summary>
    static readonly string[] SmeltStations = { "smelter", "charcoal_kiln", "blastfurnace", "eitrrefinery", "piece_chest_wood" };
    /// <summary>
    /// Fifteen weapon prefabs covering one-handed, two-handed, ranged, fist and staff types.
    /// </summary>
    static readonly string[] spiritWeapons =
    {
        "SwordIron", "KnifeCopper", "AxeIron", "MaceIron", "SpearBronze", "AtgeirIron", "Battleaxe", "SledgeIron",
        "THSwordKrom", "BowFineWood", "CrossbowArbalest", "KnifeSkollAndHati", "FistFenrirClaw", "StaffFireball", "Club"
    };
    static readonly List<Skills.SkillType> SmRaised = new();
    /// <summary>
    /// staffSizeVanilla, staffSizeOurs and staffSizeScales each have two entries, so index i can be
    /// read across all three.
    /// </summary>
    static readonly string[] staffSizeVanilla = { "StaffSkeleton", "StaffFireball" };
    static readonly string[] staffSizeOurs = { "PT_StaffBoneCall", "PT_StaffGraveCall" };
    static readonly float[] staffSizeScales = { 1f, LumShare };
    static readonly string[] AddsStaves = { "StaffFireball", "StaffIceShards", "StaffLightning", "StaffSkeleton", "StaffGreenRoots", "PT_StaffKindling" };
    static readonly string[] AddsCutters = { "SwordIron", "SpearBronze" };
    /// <summary>
    /// Damage kind names as lowercase strings, a different form from the HitData.DamageType values
    /// used in saTypeBits.
    /// </summary>
    static readonly string[] AddsKept = { "fire", "frost", "lightning", "poison", "spirit", "blunt" };
    /// <summary>
    /// Same Container "Load" method as b6Load, resolved a second time into its own field.
    /// </summary>
    static readonly MethodInfo containerLoad = AccessTools.Method(typeof(Container), "Load");
    static readonly List<string> b1027aAny = new();
    static readonly HashSet<Character> b1027aMobs = new();
    static readonly List<SaBlow> saBlows = new();
    /// <summary>
    /// Parallel to saTypeBits: index i names the flag at the same index, so index 3 is "fire" and
    /// DamageType.Fire. Reordering or inserting in only one array breaks that pairing.
    /// </summary>
    static readonly string[] saTypeNames = { "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit" };
    static readonly HitData.DamageType[] saTypeBits =
    {
        HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce, HitData.DamageType.Fire,
        HitData.DamageType.Frost, HitData.DamageType.Lightning, HitData.DamageType.Poison, HitData.DamageType.Spirit
    };
    static readonly List<(Vector3, float)> t1223Blasts = new();
    static readonly List<T27Boom> t27All = new();
    static readonly List<T27Boom> t27Booms = new();
    static readonly List<float> t27Impacts = new();
    static readonly List<(Character, float, float)> t27Hits = new();

    /// <summary>
    /// Fully qualified member names. A nested type is joined with '+', as in reflection's
    /// Type.FullName, so "PassiveTree.Badges+Role.Colour" is member Colour of the nested type Role
    /// inside Badges. Names are compared as text, so renaming a member does not update this list.
    /// </summary>
    static readonly string[] LinkUses =
    {
    "PassiveTree.Plugin.",
    "PassiveTree.Account.Character",
    "PassiveTree.Account.Platform",
    "PassiveTree.Badges.Catalog",
    "PassiveTree.Badges.PlayerId",
    "PassiveTree.Badges.HudPreview",
    "PassiveTree.Badges.Icon",
    "PassiveTree.Badges.Mine",
    "PassiveTree.Badges+Role.Colour",
    "PassiveTree.Badges+Role.Key",
    "PassiveTree.Badges+Role.Title",
    "PassiveTree.BuildCode.TryRead",
    "PassiveTree.BuildCode+Build.Nodes",
    "PassiveTree.BuildCode+Build.Options",
    "PassiveTree.BuildLibrary.Adopted",
    "PassiveTree.BuildLibrary.Full",
    "PassiveTree.EarlyAccess.All",
    "PassiveTree.EarlyAccess+Gate.Key",
    "PassiveTree.Link.Explainer",
    "PassiveTree.Link.OpenSignIn",
    "PassiveTree.Link.Allowed",
    "PassiveTree.Link.AllowOnly",
    "PassiveTree.Link.Drain",
    "PassiveTree.Link.Explain",
    "PassiveTree.Link.Fingerprint",
    "PassiveTree.Link.Collecting",
    "PassiveTree.Link.Level",
    "PassiveTree.Link.SpentPoints",
    "PassiveTree.Link.Goodbye",
    "PassiveTree.Link.Hello",
    "PassiveTree.Link.OfferBuild",
    "PassiveTree.Link.Signed",
    "PassiveTree.Link.CompanionCorner",
    "PassiveTree.Link.Contract",
    "PassiveTree.PlayReport.Compose",
    "PassiveTree.PlayReport.Delivered",
    "PassiveTree.UI.PaintedButtonFeedback.Tint",
    "PassiveTree.UI.RefinedUI.Gold",
    "PassiveTree.UI.RefinedUI.Ink",
    "PassiveTree.UI.RefinedUI.Muted",
    "PassiveTree.UI.RefinedUI.Art",
    "PassiveTree.UI.RefinedUI.Window",
    "PassiveTree.UI.SettingsWindow+Hover.On",
    "PassiveTree.UI.TreeWindow.bugsBtn",
    "PassiveTree.UI.TreeWindow.Instance",
    "PassiveTree.UI.TreeWindow.root",
    "PassiveTree.UI.TreeWindow.IsOpen",
    "PassiveTree.UI.UiKit.Button",
    "PassiveTree.UI.UiKit.Ctl",
    "PassiveTree.UI.UiKit.White",
    "PassiveTree.UI.UiKit.Go",
    "PassiveTree.UI.UiKit.Image",
    "PassiveTree.UI.UiKit.LoadPng",
    "PassiveTree.UI.UiKit.LoadSprite",
    "PassiveTree.UI.UiKit.Rect",
    "PassiveTree.UI.UiKit.Stretch",
    "PassiveTree.UI.UiKit.Text",
    };

    /// <summary>
    /// Starts at float.MaxValue, so any real distance compared against it is nearer.
    /// </summary>
    static float t17Nearest = float.MaxValue;
    static string t17Kind = "";
    static readonly Dictionary<string, int[]> t17Rec = new();
    static readonly List<Renderer> tgHidden = new();
    static int tbBad, b1027dBad, wtBad;
    static readonly Dictionary<MethodBase, (double ms, long bytes, int n)> u22Stats = new();
    static bool u22On;
    /// <summary>
    /// LIFO: the last tuple pushed is the first popped. Each tuple holds a method and four long
    /// values.
    /// </summary>
    static readonly Stack<(MethodBase m, long ts, long b0, long ch, long cb)> u22Stack = new();
    /// <summary>
    /// Only twelve subjects have a prefab; the indexer throws KeyNotFoundException for any other
    /// Subject. "PT_SceptrePious" is one of the mod's own prefabs, and the rest are game prefabs.
    /// </summary>
    static readonly Dictionary<Subject, string> toolPrefab = new()
    {
        { Subject.Knives, "KnifeCopper" }, { Subject.Swords, "SwordIron" }, { Subject.Clubs, "MaceIron" },
        { Subject.Scepters, "PT_SceptrePious" }, { Subject.Bows, "BowFineWood" }, { Subject.Crossbows, "CrossbowArbalest" },
        { Subject.Spears, "SpearBronze" }, { Subject.Axes, "AxeBronze" }, { Subject.Torch, "Torch" },
        { Subject.Polearms, "AtgeirIron" }, { Subject.Pickaxes, "PickaxeIron" }, { Subject.Fists, "FistFenrirClaw" },
    };
    /// <summary>
    /// Four staves that each have a damage kind; the list leaves out the summoning staff used in
    /// AddsStaves.
    /// </summary>
    static readonly string[] typedStaves = { "StaffFireball", "StaffIceShards", "StaffLightning", "StaffGreenRoots" };
    /// <summary>
    /// A three-layer mask that drops "Default_small", "terrain" and "vehicle".
    /// </summary>
    static readonly int auditSolid = LayerMask.GetMask("Default", "static_solid", "piece");
    /// <summary>
    /// Case-sensitive set of two skill ids.
    /// </summary>
    static readonly HashSet<string> heldSkills = new() { "tech-torch-breath", "tech-resonating-shield" };

    /// <summary>
    /// An empty subject list becomes a null Overs rather than an empty array; More and Flat follow
    /// the same rule.
    /// </summary>
    private static Mod Inc(Stat s, float v, params Subject[] o)
    {
        return new Mod(s, v, false)
        {
            Form = Form.Inc,
            Overs = ((o.Length != 0) ? o : null)
        };
    }

    private static Mod More(Stat s, float v, params Subject[] o)
    {
        return new Mod(s, v, false)
        {
            Form = Form.More,
            Overs = ((o.Length != 0) ? o : null)
        };
    }

    private static Mod Flat(Stat s, float v, params Subject[] o)
    {
        return new Mod(s, v, false)
        {
            Form = Form.Flat,
            Overs = ((o.Length != 0) ? o : null)
        };
    }

    /// <summary>
    /// A heavy stack of modifiers: the last entry keeps the Mod constructor's default form, since
    /// no Form is set.
    /// </summary>
    private static Mod[] HmTough()
    {
        return
        [
            Inc(Stat.DamagePct, 6f),
            More(Stat.DamagePct, 4f),
            Inc(Stat.AttackSpeedPct, 0.5f),
            Inc(Stat.CastSpeedPct, 0.5f),
            Inc(Stat.MoveSpeedPct, 0.25f),
            Flat(Stat.MaxHealthFlat, 1500f),
            Inc(Stat.ArmorPct, 1f),
            Flat(Stat.MaxStaminaFlat, 400f),
            Flat(Stat.MaxEitrFlat, 600f),
            Inc(Stat.StaminaRegenPct, 4f),
            Inc(Stat.EitrRegenPct, 4f),
            Flat(Stat.CritChance, 0.3f),
            new Mod(Stat.LifestealPct, 0.05f, false)
        ];
    }

    /// <summary>
    /// A flat modifier of exactly 1 on the given stat.
    /// </summary>
    private static Mod F1(Stat s)
    {
        return new Mod(s, 1f, false)
        {
            Form = Form.Flat
        };
    }
}
