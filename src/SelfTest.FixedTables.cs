/*
 * Fills the static tables and starting values that the SelfTest scenarios read. These include
 * lists of affix ids, item and prefab names, scenario arguments and method names, one loadout
 * entry per test build, reflection handles into game classes, and empty collections and start
 * values that later runs fill in. All of it happens in one static constructor, which the runtime
 * runs once, before any static member of the class is first used. Build entries hold lambdas, so
 * their stat rows, setup steps and counters run only when a scenario calls them, not here.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Assignments run in text order, so an entry that reads another static field gets whatever
    /// that field holds at that point. HmBuilds reads HmArmour, so HmArmour must stay above it;
    /// staffSizeScales reads LumShare. An exception anywhere in this body surfaces as a
    /// TypeInitializationException, and every later use of any SelfTest static member then fails
    /// the same way.
    /// </summary>
    static SelfTest()
    {
        // This and the other bare new() calls create empty collections up front, so later code can
        // add to them without null checks. Because they are static, anything added stays for the
        // rest of the process unless code clears it.
        vanilla = new();
        // Like ascOut, evasionPredicted, hmCarryWas, hmNetHeard, shFire and shBlunt, this starts
        // at -1 rather than 0, so a real reading of zero stays distinct from the starting value.
        inWorldSince = -1f;
        // These are plain strings, so a typo or an id renamed elsewhere is not caught at compile
        // time; the entry just stops matching.
        GroundAffixIds = new[]
        {
            "caster.ground-damage", "caster.ground-area", "caster.ground-duration", "caster.ground-build",
            "caster.dot-multiplier", "ring.dot-multiplier", "jewel.dot-multiplier",
            "weapon.fire-dot-multiplier", "jewel.fire-dot-multiplier", "weapon.frost-dot-multiplier", "jewel.frost-dot-multiplier",
            "weapon.lightning-dot-multiplier", "jewel.lightning-dot-multiplier", "weapon.poison-dot-multiplier", "jewel.poison-dot-multiplier",
            "weapon.physical-dot-multiplier", "jewel.physical-dot-multiplier",
            "caster.infusion-potency", "caster.infusion-absorption", "ring.infusion-potency", "jewel.infusion-potency",
            "jewel.ground-area", "weapon.shock-effect", "jewel.shock-effect",
            "ring.on-fire-ground", "ring.on-frost-ground", "ring.on-lightning-ground", "ring.on-poison-ground",
            "ring.fire-dot-multiplier", "ring.frost-dot-multiplier", "ring.lightning-dot-multiplier", "ring.poison-dot-multiplier", "ring.physical-dot-multiplier"
        };
        // The comparer is ordinal, so keys match byte for byte, case-sensitively and independent
        // of the current culture; "A" and "a" are different keys.
        anSeen = new(StringComparer.Ordinal);
        // Biome values are bit flags, so OR-ing them gives one mask. Testing (SafeBiomes & biome)
        // != 0 is true for any of the three biomes and false for every other.
        SafeBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
        // Each id here and in SubscriberSix also appears as the Class of one HmBuilds entry below,
        // so the two lists together cover twelve of those entries.
        PublicSix = new[] { "jotun_heir", "asc-link-warden", "asc-venom-keeper", "asc-gladiator-concept", "asc-elementalist", "asc-marksman-draft" };
        SubscriberSix = new[] { "asc-berserker", "asc-mead-reaver", "asc-forge-master", "asc-phantom", "asc-ballista-master", "asc-storm-lord" };
        ascOut = -1f;
        // The first three rows carry the same stats and values as the linkwarden build's rows
        // below. Form is set only on the last two, so the first three keep whatever Form a Mod
        // defaults to.
        LinkBase = new Mod[]
        {
            new Mod(Stat.MasteryLink2, 1f, false),
            new Mod(Stat.LinkPersistence, 1f, false),
            new Mod(Stat.LinkGraceSeconds, 120f, false),
            new Mod(Stat.MaxEitrFlat, 400f, false) { Form = Form.Flat },
            new Mod(Stat.MaxHealthFlat, 1500f, false) { Form = Form.Flat },
        };
        afTag = "day";
        c1027Seen = new();
        // The ref accessor is built once here and reused, so later reads and writes of this
        // private Player field skip a per-call reflection lookup. If the field name doesn't
        // resolve, the failure happens during type initialization, not at first use.
        c1027Dodge = AccessTools.FieldRefAccess<Player, bool>("m_dodgeInvincibleCached");
        // These are the static status-effect hash values that SEMan exposes, captured when this
        // constructor runs.
        c1027Statuses = new[] { SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison, SEMan.s_statusEffectWet };
        // Pairs of display name and whole number, listed in ascending order of the number.
        EvasionBiomes = new[]
        {
            ("Meadows", 1), ("Black Forest", 19), ("Swamp", 43), ("Mountain", 77),
            ("Plains", 97), ("Mistlands", 130), ("Ashlands", 181), ("Deep North", 246)
        };
        // Each set lists its pieces as helmet, chest, legs. The "Lox + Fenris hood" set reuses
        // HelmetFenring from the Fenris set, so that helmet appears twice in this table.
        EvasionSets = new[]
        {
            ("Leather", new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs" }),
            ("Troll", new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs" }),
            ("Fenris", new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs" }),
            ("Lox + Fenris hood", new[] { "HelmetFenring", "ArmorLoxChest", "ArmorLoxLegs" }),
            ("Ask", new[] { "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs" }),
            ("Deep North medium", new[] { "HelmetDNMediumHood", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs" }),
        };
        evasionPredicted = -1f;
        Wild = new[]
        {
            "MineRock_Stone", "MineRock_Copper", "Beech1", "Birch1", "FirTree", "Pinetree_01", "Oak1", "Beech_small1",
            "FirTree_small", "Beech_Stub", "Pinetree_01_Stub", "rock4_forest", "Rock_3", "RockDolmen_1", "stubbe"
        };
        targetWhy = "";
        // MineRows and ChopRows list their rows in the same order (extra yield, damage, speed,
        // cost, one-hit), so index i in one pairs with index i in the other.
        MineRows = new[] { "tool.mine-extra-ore", "tool.mine-damage", "tool.mine-speed", "tool.mine-cost", "tool.mine-one-hit" };
        ChopRows = new[] { "tool.chop-extra-logs", "tool.chop-damage", "tool.chop-speed", "tool.chop-cost", "tool.chop-one-hit" };
        DurabilityRows = new[] { "gear.durability-flat", "gear.durability" };
        hTestSites = new();
        hSeen = new();
        lumRef = new();
        lumBefore = new();
        lumAfter = new();
        adrenCalls = new();
        // The siege, archer, spearman and linkwarden builds all point at this one array instance.
        // Changing an element here changes the armour of all four.
        HmArmour = new[] { "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeLinen" };
        // Fourteen builds. Each one sets Name, Style, Weapon, Wear, Skills and Rows; fields an
        // entry leaves out keep the HmBuild defaults. For example, archer and spearman have no
        // Class; five builds set no Range; only siege, elementalist, storm and forgemaster have
        // Setup. Every Rows lambda starts from HmTough() and ends in ToArray(), so each call
        // builds a fresh array that a caller can change without affecting the next call.
        HmBuilds = new()
        {
            new HmBuild
            {
                // Counter lambdas such as this build's read static members at call time, so each
                // call reports the live value. Counts is the label text paired with that number.
                Name = "siege",
                Class = "asc-ballista-master",
                Style = HmStyle.Siege,
                Weapon = "CrossbowArbalest",
                Wear = HmArmour,
                Range = 9f,
                Bag = new[] { ("BoltIron", 400), ("PT_SiegeHammer", 1) },
                Skills = new[] { ("Crossbows", 100f) },
                Rows = () => HmTough().Concat(new Mod[]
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
                    // The null check skips equipping when AddItem hands back no item; when it
                    // does, equipping the added stack follows straight away.
                    var bolts = p.GetInventory().AddItem("BoltIron", 400, 1, 0, 0L, "", false, false);
                    if (bolts != null) p.EquipItem(bolts, true);
                    // ToList() copies the matching items first. Anything OnHotbar does to the
                    // inventory then can't disturb the loop that is walking it.
                    foreach (var bow in p.GetInventory().GetAllItems().Where(Ballista.IsCrossbow).ToList())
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
                Rows = () => HmTough().Concat(new Mod[]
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
                Rows = () => HmTough().Concat(new Mod[]
                {
                    Inc(Stat.AttackSpeedPct, 1f, Subject.Spears), More(Stat.DamagePct, 2f, Subject.Spears),
                    Inc(Stat.AreaPct, 1f), Inc(Stat.RangePct, 0.3f, Subject.Melee), Flat(Stat.ExtraStrikes, 2f, Subject.Spears)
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
                Rows = () => HmTough().Concat(new Mod[]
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
                Rows = () => HmTough().Concat(new Mod[]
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
                Rows = () => HmTough().Concat(new Mod[]
                {
                    new Mod(Stat.RageGain, 5f, false) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Kill, 0f, Subject.None) } },
                    new Mod(Stat.RageGain, 4f, false) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Stagger, 0f, Subject.None) } },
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
                Rows = () => HmTough().Concat(new Mod[]
                {
                    F1(Stat.VenomReserve), F1(Stat.SerpentBrood), F1(Stat.QuietFever), F1(Stat.GatherBitterness),
                    Inc(Stat.AreaPct, 0.5f), Inc(Stat.DamagePct, 10f, Subject.Poison), Flat(Stat.AilmentBuildPct, 1f, Subject.Poisoning)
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
                Rows = () => HmTough().Concat(new Mod[]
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
                Rows = () => HmTough().Concat(new Mod[]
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
                Rows = () => HmTough().Concat(new Mod[]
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
                Rows = () => HmTough().Concat(new Mod[]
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
                Rows = () => HmTough().Concat(new Mod[]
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
                Rows = () => HmTough().Concat(new Mod[]
                {
                    F1(Stat.ForgeHost), F1(Stat.ForgeOrder), F1(Stat.ForgeGuard), F1(Stat.ForgeRally),
                    Inc(Stat.DamagePct, 3f, Subject.Minion), Inc(Stat.AttackSpeedPct, 0.5f, Subject.Minion),
                    Inc(Stat.MaxHealthPct, 2f, Subject.Minion)
                }).ToArray(),
                Setup = p =>
                {
                    // Places one of four weapons in each of the last four columns of grid row 0.
                    var inv = p.GetInventory();
                    int width = inv.GetWidth();
                    string[] weapons = { "SwordIron", "AxeIron", "MaceIron", "SpearBronze" };
                    for (int i = 0; i < 4; i++)
                    {
                        // With an inventory 8 wide, i = 0..3 gives slots (4,0), (5,0), (6,0) and
                        // (7,0).
                        var slot = new Vector2i(width - 4 + i, 0);
                        var held = inv.GetItemAt(slot.x, slot.y);
                        // An equipped item in the target slot is moved to the first empty slot
                        // instead of being deleted. FindEmptySlot gives a negative x when the grid
                        // is full, and the move is skipped in that case.
                        if (held != null && held.m_equipped)
                        {
                            var free = inv.FindEmptySlot(true);
                            if (free.x >= 0) inv.MoveItemToThis(inv, held, held.m_stack, free.x, free.y);
                            // The slot is read again because a successful move leaves it empty. A
                            // failed move leaves the equipped item in place.
                            held = inv.GetItemAt(slot.x, slot.y);
                        }
                        // Only unequipped items are removed, so an equipped item that couldn't be
                        // moved is never deleted here.
                        if (held != null && !held.m_equipped) inv.RemoveItem(held);
                        // Adds one item at quality 2 and variant 0 into this exact slot, with the
                        // player's id and name as crafter.
                        var made = inv.AddItem(weapons[i], 1, 2, 0, p.GetPlayerID(), p.GetPlayerName(), slot, false, false, true);
                        // hmKeep is assigned further down the constructor. This still works
                        // because the Setup lambda runs only after the constructor has finished.
                        if (made != null)
                        {
                            // The "pt.unid" custom-data key is dropped from each weapon made here,
                            // and only weapons actually added are recorded in hmKeep.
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
                Rows = () => HmTough().Concat(new Mod[]
                {
                    new Mod(Stat.ChargeEveryNth, 1f, false) { Overs = new[] { Subject.Slam } },
                    new Mod(Stat.AftershockChance, 1f, false) { Overs = new[] { Subject.Slam, Subject.ChargedAttack } },
                    new Mod(Stat.RepeatChance, 1f, false) { Overs = new[] { Subject.Aftershock } },
                    Inc(Stat.AreaPct, 0.5f), F1(Stat.GroundFissure), F1(Stat.EarthMemory)
                }).ToArray(),
            },
        };
        hmCarryWas = -1f;
        hmTestMaps = new();
        hmKeep = new();
        hmForeign = new();
        // Path.Combine joins the Personal special folder with a fixed relative path as written,
        // forward slashes included. Nothing here checks that the directory exists or creates it.
        HmLookDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "Documents/ClaudeProjects/PathOfSelnotix/agents/halls-maps/docs/encounters/halls-room-maps/media/game");
        hmLookType = "armory";
        hmNetHeard = -1f;
        hmNetName = "";
        hmNetQueue = new();
        hmNetReplies = new();
        // GetMask ORs together the bits of the named layers. A name that isn't a defined layer
        // adds no bit rather than failing.
        hFloorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        // Same single-build ref-accessor approach as the dodge field above, here for Player's
        // integer m_placeRotation.
        placeRot = AccessTools.FieldRefAccess<Player, int>("m_placeRotation");
        // The English ordinals second through fifth match only as whole words. The Cyrillic stems
        // have no word boundaries, so they also match inside longer inflected words. Matching
        // ignores case throughout.
        JarlCounting = new Regex("\\b(second|third|fourth|fifth)\\b|втор|трет|четв[её]рт|пят", RegexOptions.IgnoreCase);
        // This is a FieldInfo, not a ref accessor, so reads and writes through it go through
        // reflection GetValue/SetValue calls on each use.
        mkHold = AccessTools.Field(typeof(Player), "m_attackHold");
        rainLox = ZDOID.None;
        // Pairs of staff prefab and creature name. Each staff appears once, but Seeker and
        // Charred_Melee each appear twice, so a lookup by creature name is not unique.
        ladder = new[]
        {
            ("PT_StaffBoneCall", "Greyling"), ("PT_StaffGraveCall", "Greydwarf"), ("PT_StaffBarrowCall", "Draugr"),
            ("PT_StaffFrostboneCall", "Wolf"), ("PT_StaffWarboneCall", "Goblin"), ("StaffSkeleton", "Seeker"),
            ("StaffGreenRoots", "Seeker"), ("StaffRedTroll", "Charred_Melee"), ("StaffSpiritCaller", "Charred_Melee")
        };
        called = new();
        // True only when POV_REC is exactly "1"; an unset variable, "true" or " 1" all give false.
        // It is read once at type initialization, so changing the variable later in the process
        // has no effect.
        Rec = Environment.GetEnvironmentVariable("POV_REC") == "1";
        // Scenario argument names kept in a fixed order. Some entries, such as spearman,
        // berserker, jotun, marksman and venom, are also Name values of HmBuilds entries.
        ArenaArgs = new[] { "modgroups","durabilitytree","perfmods","enemymods5","enemymods4","enemymods2","enemymods","all1017","reviewa","reviewb","reviewc","reviewbc","reviewd","fix1018a","shields1018","evasion","perf1018","tasks1017","thornsfx","search1018","fix1020b","perf1020","loot1020","status1020","welcome1020","pathchoice","new1020","sigils","parry1133","new1021","new1022","loot1137","jarl","analytics","t1141","t1142","new1023","hugin","new1024","pieceicons","salvage","new1025","t1143","t1148","new1026","t1147","t1149","new1027","revive","purse","hugindrop","new1028","t1157","new1029","t1157b","beekeeper","t1199","t1171","t1160","t1159","t1164","t1162","new1030","t1192","t1193","t1186","t1177","t1178","t1188","new1031","new1032","belts","t1195","t1212","t1214","new1033","beltmodel","t1219","new1034","new1035","t1223","quickkeys","t1292","armourkept","implicits","t1224","uniquebelts","t1226","t1232","t1234","t1227","t1237","combat1256","t1259","equipui","equiplogic","misc1161","perf1269","fix1265","t1273","t1279","t1280","triageb","triagea","fix1281","fix1283","t1286","fix1288","t1291","fix1309","buildloss","spearman","berserker","jotun","marksman","jotunshow","venom","jewellery","review1019","builds1019","fortitude","fix1369","corruptitem","seal","combat1019","ui1019","t1363","alloc1367","t1358","cells1019","tips1019","fix1019d","itemlink","ui1020","resist","dummyui","combat1020","craft1020","boardd","board1020e","hudedit","toolbar","equip1020","shields1020","smelt1407","soak","tomes","talmevik1020","ui1021","equip1021","combat1021","inv1021","runes1480","azurite1481","review1020","inbox1020a","inbox1020b","bombs1020","tips1021","inbox1020c","ram1020","ringlook","bossjewels1020","raidlvl1021","flight1021","mastrecipe1021","corrupt1021","qstack1021","keycases1021","misc1021","tips1022","review1022","telegraph1021","kinds1022","world1021","ui1022","inbox1021","chisel1022","combat1022","ilvl1021","hare1021","combat1023","tree1023","dupes1023","throwcost1023","minions1023","minions1024","minions1025","emptied1025","jewelimp","dustprobe","miniondmg","falloff","softtissue","multistaff","t1651t1577","evadedecay","northroster","t1504t1637","pyre","pyreevade","permadeath","throw1023","bugs1023a","visuals1023","tips1023","chests1023","bugs1023b","items1024","review1026","review1026a","review1026b","ui1024","mech1024","points1024","points1025","tasks1026d","tasks1026a","tasks1026c","tasks1026b","endurance1026","tasks1027a","tasks1027d","staffsize","ground1027","affixes1027","infusion1027","groundlook","tasks1028","review1028b","fold1028","charsheet","sheetsigns","sheetloadout","sheetloadout2","retort1028","essq1028","alt1028","sigilbreak1028","t1700","world1023","worldclean","minions1026","craft1023","fire1023","mem1023","xbow1023","xbow1024","keyart1024","t1027world","t1027b-b","ascjw" };
        // Mixes HmBuilds names (siege, spearman, storm, venom, meadjarl, berserker, forgemaster,
        // marksman, jotun) with other scenario names.
        ClassScenarios = new()
        { "sheetsigns", "meadjarl", "meadlook", "ascjw", "jotun", "jotunshow", "berserker", "forgemaster", "marksman", "phantomasc", "phantoms", "siege", "spearman", "storm", "stormlord", "venom", "weaver", "uniques" };
        tagLog = new();
        errSeen = new();
        p33Mine = new();
        p33Swing = new();
        pfWatch = new();
        p20Watch = new();
        p69Stats = new();
        p69Names = new();
        p69FontTargets = new();
        // Method names held as strings. The first four are Unity message names; the rest are
        // matched only by their text.
        P69Frame = new[]
        {
            "Update", "LateUpdate", "FixedUpdate", "OnGUI", "UpdateGui", "UpdateInventory", "UpdateCraftingPanel", "UpdateRecipeList",
            "UpdateRecipe", "UpdateContainer", "UpdateCharacterStats", "UpdateItemDrag", "UpdateStatusEffects", "UpdateIcons",
            "UpdateFood", "UpdateHealth", "UpdateStamina", "UpdateEitr", "UpdateBuild", "UpdateCrosshair", "UpdateMap",
            "UpdateDynamicPins", "UpdateVisuals", "UpdateEquipmentVisuals", "CreateItemTooltip", "UpdateCamera",
            "CustomUpdate", "CustomLateUpdate", "CustomFixedUpdate"
        };
        // Every entry shares the "prop-" prefix.
        PropSetNames = new[]
        {
            "prop-relic", "prop-map", "prop-map-read", "prop-treasure-chest", "prop-oath-book", "prop-oath-lectern", "prop-item-rack",
            "prop-relic-pedestal", "prop-burial-bowl", "prop-seal-pillar", "prop-trial-brazier", "prop-break-barrel", "prop-break-crate",
            "prop-break-urn", "prop-break-basket", "prop-break-rack", "prop-trap-plate", "prop-trap-mine", "prop-trap-conductor",
            "prop-storm-shelter", "prop-saga-staff", "prop-bone-banner", "prop-helm-oar", "prop-jarl-axe", "prop-oath-tablets", "prop-ragn-lots"
        };
        flameLine = "";
        r22Born = new();
        r22Kind = new();
        raHits = new();
        raStaggers = new();
        raProbe = "";
        raBefore = "";
        rbFired = new();
        rbStaggered = new();
        // Starts at -100, so its difference from any non-negative time reading is at least 100.
        rbLastEvade = -100f;
        rbSpyChose = new();
        // Input button names as strings, matched by exact text wherever they are looked up.
        rcButtons = new[] { "Forward", "Backward", "Left", "Right", "Run", "Jump", "Block", "Attack", "SecondaryAttack" };
        dShots = new();
        dBooms = new();
        dHits = new();
        dSelf = new();
        dWhy = "";
        liveBlows = new();
        shFire = -1f;
        shBlunt = -1f;
        // Pairs of sigil prefab name and a whole number.
        SgPlan = new[]
        {
            ("PT_SigilFirstStorm", 8), ("PT_SigilAncientRoots", 8), ("PT_SigilGraveMire", 6), ("PT_SigilFrostWing", 4),
            ("PT_SigilAshenCrown", 8), ("PT_SigilMistHive", 5), ("PT_SigilLastFlame", 8), ("PT_SigilBrokenChains", 3),
            ("PT_SigilFirstOath", 9), ("PT_SigilOathDevourer", 6), ("PT_SigilCrimsonBrood", 4)
        };
        // float.MaxValue makes any finite reading smaller, so the first comparison with < or
        // Math.Min replaces it; t17Nearest starts the same way.
        smMinSec = float.MaxValue;
        smMade = new();
        SmeltStations = new[] { "smelter", "charcoal_kiln", "blastfurnace", "eitrrefinery", "piece_chest_wood" };
        staffSizeVanilla = new[] { "StaffSkeleton", "StaffFireball" };
        staffSizeOurs = new[] { "PT_StaffBoneCall", "PT_StaffGraveCall" };
        // LumShare is read at this moment, so this array keeps the value LumShare held when the
        // constructor ran.
        staffSizeScales = new[] { 1f, LumShare };
        // Resolved once by name, so later calls reuse this MethodInfo instead of looking up
        // Container's Load method again.
        containerLoad = AccessTools.Method(typeof(Container), "Load");
        b1027aAny = new();
        b1027aMobs = new();
        t1223Blasts = new();
        t27All = new();
        t27Booms = new();
        t27Impacts = new();
        t27Hits = new();
        // Names are written as namespace, type and member joined by dots. Nested types use '+',
        // which is how reflection's Type.FullName writes them, so these strings line up with
        // reflection names rather than C# source spelling.
        LinkUses = new[]
        {
            "PassiveTree.Plugin.", "PassiveTree.Account.Character", "PassiveTree.Account.Platform",
            "PassiveTree.Badges.Catalog", "PassiveTree.Badges.PlayerId", "PassiveTree.Badges.HudPreview", "PassiveTree.Badges.Icon",
            "PassiveTree.Badges.Mine", "PassiveTree.Badges+Role.Colour", "PassiveTree.Badges+Role.Key", "PassiveTree.Badges+Role.Title",
            "PassiveTree.BuildCode.TryRead", "PassiveTree.BuildCode+Build.Nodes", "PassiveTree.BuildCode+Build.Options",
            "PassiveTree.BuildLibrary.Adopted", "PassiveTree.BuildLibrary.Full", "PassiveTree.EarlyAccess.All", "PassiveTree.EarlyAccess+Gate.Key",
            "PassiveTree.Link.Explainer", "PassiveTree.Link.OpenSignIn", "PassiveTree.Link.Allowed", "PassiveTree.Link.AllowOnly",
            "PassiveTree.Link.Drain", "PassiveTree.Link.Explain", "PassiveTree.Link.Fingerprint", "PassiveTree.Link.Collecting",
            "PassiveTree.Link.Level", "PassiveTree.Link.SpentPoints", "PassiveTree.Link.Goodbye", "PassiveTree.Link.Hello",
            "PassiveTree.Link.OfferBuild", "PassiveTree.Link.Signed", "PassiveTree.Link.CompanionCorner", "PassiveTree.Link.Contract",
            "PassiveTree.PlayReport.Compose", "PassiveTree.PlayReport.Delivered", "PassiveTree.UI.PaintedButtonFeedback.Tint",
            "PassiveTree.UI.RefinedUI.Gold", "PassiveTree.UI.RefinedUI.Ink", "PassiveTree.UI.RefinedUI.Muted", "PassiveTree.UI.RefinedUI.Art",
            "PassiveTree.UI.RefinedUI.Window", "PassiveTree.UI.SettingsWindow+Hover.On", "PassiveTree.UI.TreeWindow.bugsBtn",
            "PassiveTree.UI.TreeWindow.Instance", "PassiveTree.UI.TreeWindow.root", "PassiveTree.UI.TreeWindow.IsOpen",
            "PassiveTree.UI.UiKit.Button", "PassiveTree.UI.UiKit.Ctl", "PassiveTree.UI.UiKit.White", "PassiveTree.UI.UiKit.Go",
            "PassiveTree.UI.UiKit.Image", "PassiveTree.UI.UiKit.LoadPng", "PassiveTree.UI.UiKit.LoadSprite", "PassiveTree.UI.UiKit.Rect",
            "PassiveTree.UI.UiKit.Stretch", "PassiveTree.UI.UiKit.Text"
        };
        t17Nearest = float.MaxValue;
        t17Kind = "";
        t17Rec = new();
        tgHidden = new();
        u22Stats = new();
        u22Stack = new();
        u24Hits = new();
        u24Born = new();
        // Affix ids matched as plain text, like the other row lists above.
        SixPack = new[] { "gear.max-health", "gear.max-stamina", "gear.max-eitr", "gear.fire-resist", "gear.frost-resist", "gear.lightning-resist", "gear.poison-resist" };
        // Jewel prefab names, stored as plain strings like the other name lists.
        WandTestUniques = new[]
        {
            "PT_Jewel_TrailOfTheFirstAntler", "PT_Jewel_AmberOfTheFirstRoot", "PT_Jewel_ChoirOfTheUnburied",
            "PT_Jewel_HeartOfTheMountainMother", "PT_Jewel_WhisperOfNiflheim"
        };
    }
}
