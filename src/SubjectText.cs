/*
 * Turns a Subject value into the English words that bonus descriptions are built from: a phrase, a
 * damage adjective, an enemy target, an item tail and a naming pattern. Each public method first
 * sends custom kinds, found through CustomKinds.IsCustom, to the words their own definition
 * carries. Built-in Subjects are looked up in the static maps and passed through L.Id with a key
 * made of a prefix and the enum member's name. When any custom kind exists, the result is then
 * widened with the words of every custom kind that CustomKinds.BonusHeirs lists for that Subject.
 * Tail and Aim fall back to Say, and Say starts from Name, so a Subject missing from the maps
 * yields an empty string along that whole chain. The maps are filled once by static initializers,
 * and no method of this class writes to them afterward.
 */
using System;
using System.Collections.Generic;

namespace PassiveTree
{
    /// <summary>
    /// English fragments for the Subject descriptions: a noun phrase or context tail,
    /// an item-specific tail ("with arrows"), a damage adjective and the enemy a bonus
    /// acts on. Each fragment is seeded as a localization key through L.Id. Custom
    /// kinds supply their own words, and custom kinds that inherit a Subject's bonuses
    /// are joined into that Subject's wording.
    /// </summary>
    public static class SubjectText
    {
        /// <summary>Every built-in Subject with its English phrase.</summary>
        public static IEnumerable<KeyValuePair<Subject, string>> All => names;

        /// <summary>English phrases for each Subject.</summary>
        private static readonly Dictionary<Subject, string> names = new Dictionary<Subject, string>
        {
            {Subject.FirstLoadedShot, "with the first shot of a magazine"},
            {Subject.FinalBoss, "for the top cell's boss"},
            {Subject.ItemRack, "item racks"},
            {Subject.EliteGuard, "elite guards"},
            {Subject.OreVein, "ore veins"},
            {Subject.ExtraBoss, "bosses in every boss room"},
            {Subject.HallsKill, "from kills in the halls"},
            {Subject.HallsEnemy, "of the halls' enemies"},
            {Subject.GoldCoins, "gold"},
            {Subject.TreasureMaps, "treasure map"},
            {Subject.BossFragment, "boss fragment"},
            {Subject.FromKills, "from kills"},
            {Subject.FromChests, "from chests"},
            {Subject.LastLoadedShot, "with the last loaded shot"},
            {Subject.Evade, "when evading"},

            {Subject.GroundEffect, "with ground effects"},
            {Subject.Infusion, "for infusion"},
            {Subject.ProjectileSpeedBonuses, "projectile speed increases and reductions"},
            {Subject.InfusedCast, "with infused casts"},
            {Subject.Item, "on this item"},
            {Subject.SmithEquipment, "with Smith equipment"},
            {Subject.TannerEquipment, "with Tanner equipment"},
            {Subject.RunecarverEquipment, "with Runecarver equipment"},

            {Subject.Run, "while running"},
            {Subject.Jump, "when jumping"},
            {Subject.Swim, "while swimming"},
            {Subject.Sneak, "while sneaking"},
            {Subject.Block, "when blocking"},
            {Subject.Dodge, "when dodging"},
            {Subject.Glide, "while gliding"},
            {Subject.Fish, "when reeling in"},
            {Subject.Draw, "when drawing a bow"},
            {Subject.ChargedAttack, "with charged attacks"},
            {Subject.Cast, "when casting"},
            {Subject.Attack, "with attacks"},
            {Subject.AltAttack, "with second attacks"},
            {Subject.Chop, "when chopping"},
            {Subject.Mine, "when mining"},
            {Subject.Till, "with the cultivator"},
            {Subject.Reap, "with the scythe"},
            {Subject.Strike, "with strikes"},
            {Subject.Build, "when building"},
            {Subject.Tool, "with tools"},
            {Subject.OneHanded, "with one-handed weapons"},
            {Subject.TwoHanded, "with two-handed weapons"},
            {Subject.Paired, "with dual-wielded weapons"},
            {Subject.Shooting, "when shooting"},
            {Subject.Magical, "with magic"},
            {Subject.Throwing, "when throwing"},
            {Subject.Swords, "with swords"},
            {Subject.Knives, "with knives"},
            {Subject.Clubs, "with clubs"},
            {Subject.Polearms, "with polearms"},
            {Subject.Spears, "with spears"},
            {Subject.Axes, "with axes"},
            {Subject.Bows, "with bows"},
            {Subject.Crossbows, "with crossbows"},
            {Subject.Staves, "with staves"},
            {Subject.ElementalMagic, "with elemental staves"},
            {Subject.BloodMagic, "with blood magic staves"},
            {Subject.Scepters, "with scepters"},
            {Subject.Traps, "with mines and traps"},
            {Subject.Fists, "with fists"},
            {Subject.Pickaxes, "with pickaxes"},
            {Subject.Bombs, "with bombs"},
            {Subject.ThrownAmmo, "with thrown ammunition"},
            {Subject.Torch, "with a torch"},
            {Subject.Melee, "in melee"},
            {Subject.Ranged, "at range"},
            {Subject.Spell, "with spells"},
            {Subject.Projectile, "with projectiles"},
            {Subject.Physical, "physical"},
            {Subject.Fire, "fire"},
            {Subject.Frost, "frost"},
            {Subject.Lightning, "lightning"},
            {Subject.Poison, "poison"},
            {Subject.Spirit, "spirit"},
            {Subject.Elemental, "elemental"},
            {Subject.Slashing, "slashing"},
            {Subject.Piercing, "piercing"},
            {Subject.Blunt, "blunt"},
            {Subject.Bleeding, "bleeding"},
            {Subject.Burning, "burning"},
            {Subject.Poisoning, "poison"},
            {Subject.OfFortification, "fortification"},
            {Subject.FedCompanion, "while fed"},
            {Subject.NearKeeper, "near its keeper"},
            {Subject.Mead, "fermented mead"},
            {Subject.Bait, "bait"},
            {Subject.Brew, "brewing ingredients"},
            {Subject.VsFullLife, "against full health enemies"},
            {Subject.VsBleeding, "against bleeding enemies"},
            {Subject.VsNear, "against nearby enemies"},
            {Subject.VsFar, "against distant enemies"},
            {Subject.VsBoss, "against bosses"},
            {Subject.VsUndead, "against the undead"},
            {Subject.VsAnimals, "against beasts"},
            {Subject.VsDvergr, "against dvergr"},
            {Subject.VsSea, "against sea creatures"},
            {Subject.VsStaggered, "against staggered targets"},
            {Subject.VsLowLife, "against low health enemies"},
            {Subject.VsSneak, "on an unaware target"},
            {Subject.VsWet, "against wet targets"},
            {Subject.VsCursed, "against cursed targets"},
            {Subject.VsFrozen, "against frozen targets"},
            {Subject.VsPoisoned, "against poisoned targets"},
            {Subject.VsBurning, "against burning targets"},
            {Subject.VsShocked, "against shocked targets"},
            {Subject.VsMagic, "against magic creatures"},
            {Subject.VsRare, "against rare creatures"},
            {Subject.VsUnique, "against unique creatures"},
            {Subject.VsForest, "against Black Forest creatures"},
            {Subject.VsMountain, "against mountain dwellers"},
            {Subject.VsPlains, "against fulings and Plains dwellers"},
            {Subject.VsMistlands, "against Mistlands dwellers"},
            {Subject.VsTree, "against trees"},
            {Subject.VsOre, "against ore"},
            {Subject.VsResource, "against trees and ore"},
            {Subject.VsMoving, "against moving targets"},
            {Subject.VsBeech, "against a beech"},
            {Subject.VsFir, "against a fir"},
            {Subject.VsPine, "against a pine"},
            {Subject.VsBirch, "against a birch"},
            {Subject.VsOak, "against an oak"},
            {Subject.Honey, "honey and resins"},
            {Subject.FishCatch, "fish"},
            {Subject.Hide, "hide"},
            {Subject.Crop, "crop"},
            {Subject.Forage, "forage"},
            {Subject.Pickup, "pickup"},
            {Subject.Seed, "seed"},
            {Subject.Bar, "bar"},
            {Subject.Oil, "oil"},
            {Subject.Meal, "meal"},
            {Subject.Bee, "bee"},
            {Subject.Log, "log"},
            {Subject.Ore, "ore"},
            {Subject.UnusualOre, "unusual ore"},
            {Subject.Loot, "resource"},
            {Subject.BombMade, "bomb"},
            {Subject.Chill, "chill"},
            {Subject.Shock, "shock"},
            {Subject.Corrosion, "armour break"},
            {Subject.Impale, "impale"},
            {Subject.Staggering, "stagger"},
            {Subject.Ailment, "ailment"},
            {Subject.Thorns, "with thorns"},
            {Subject.AtFire, "a fire"},
            {Subject.AtBed, "a bed"},
            {Subject.AtStation, "a workbench"},
            {Subject.AtBuilding, "a building"},
            {Subject.AtChest, "a chest"},
            {Subject.AtHive, "a hive"},
            {Subject.AtTree, "a tree"},
            {Subject.AtOre, "ore"},
            {Subject.AtDoor, "a door"},
            {Subject.Arrow, "arrow"},
            {Subject.Bolt, "bolt"},
            {Subject.Stone, "stone"},
            {Subject.Coal, "coal"},
            {Subject.Game, "game"},
            {Subject.Ammo, "ammo"},
            {Subject.Thread, "linen thread"},
            {Subject.Fletch, "when fletching"},
            {Subject.Shipbuild, "when shipbuilding"},
            {Subject.Cook, "when cooking"},
            {Subject.Spin, "when spinning"},
            {Subject.Smelt, "when smelting"},
            {Subject.Tame, "when taming"},
            {Subject.Feed, "for fed animals"},
            {Subject.MapReveal, "for map reveal"},
            {Subject.Repair, "for repairing"},
            {Subject.MassGather, "for mass gathering"},
            {Subject.Monolith, "to rune monoliths"},
            {Subject.InDungeon, "in dungeons"},
            {Subject.NearShip, "near your ship"},
            {Subject.Periodic, "over time"},
            {Subject.Area, "area"},
            {Subject.OfHealth, "health"},
            {Subject.OfStamina, "stamina"},
            {Subject.OfEitr, "eitr"},
            {Subject.OfShield, "rune shield"},
            {Subject.TowerShield, "with tower shields"},
            {Subject.Slam, "with slams"},
            {Subject.Aftershock, "with aftershocks"},
            {Subject.Buckler, "with bucklers"},
            {Subject.Healing, "with healing"},
            {Subject.Aura, "with auras"},
            {Subject.VsArmourBroken, "against enemies with broken armour"},
            {Subject.VsRareOrUnique, "against rare or unique enemies"},
            {Subject.Companion, "for your companion"},
            {Subject.Pet, "for pets"},
            {Subject.Spore, "for spores"},
            {Subject.IceCrystal, "for ice crystals"},
            {Subject.Minion, "for minions"},
            {Subject.Skeleton, "for summoned skeletons"},
            {Subject.Finder, "for the Wishbone"},
            {Subject.Demister, "for the Wisplight"},
            {Subject.Haste, "Haste"},
            {Subject.Furor, "Furor"},
            {Subject.RockSpike, "for rock spikes"},
            {Subject.EarthWall, "for wall segments"},
            {Subject.Ballista, "for ballistas"},
            {Subject.Construct, "for constructs"},
            {Subject.Bell, "for Mountain Bells"},
            {Subject.SpectralArcher, "for the spectral archer"},
            {Subject.SkillBoard, "of the skill board"},
            {Subject.Curse, "of curses"},
            {Subject.CurseElements, "Broken Seals"},
            {Subject.CursePoison, "Rotten Blood"},
            {Subject.CurseSpirit, "Bared Soul"},
            {Subject.CurseEnfeeble, "Broken Will"},
            {Subject.CurseTime, "Norns' Fetters"},
            {Subject.CurseArmour, "Bared Steel"},
            {Subject.CurseStagger, "Trembling Bones"},
            {Subject.CurseBreak, "Shattered Mail"},
            {Subject.EquipBody, "from equipped body armour"},
            {Subject.EquipHelmet, "from equipped helmet"},
            {Subject.EquipLegs, "from equipped leg armour"},
            {Subject.EquipShield, "from equipped shield"},
            {Subject.EquipArmourItems, "from equipped armour items"},
            {Subject.EquipUtility, "from equipped accessories"},
            {Subject.EquipQuiver, "from equipped quiver"},
            {Subject.EquipUpperArmour, "from equipped helmet and body armour"},
            {Subject.EquipmentOffensiveAffixes, "for offensive affixes"},
            {Subject.EquipmentDefensiveAffixes, "for defensive affixes"},
            {Subject.EquipmentResourceAffixes, "for resource and recovery affixes"},
            {Subject.Prefixes, "for prefixes"},
            {Subject.Suffixes, "for suffixes"},
            {Subject.Falloff, "before damage falls off"},
            {Subject.SmallPassive, "of allocated small passives"},
            {Subject.AffectedPassive, "of all affected nodes"},
            {Subject.NotablePassive, "of allocated notable passives"},
            {Subject.NearKeystone, "in small radius around keystones"},
            {Subject.FromItemArmour, "armour"},
            {Subject.FromItemRuneShield, "rune shield"},
            {Subject.FromAllDamage, "of all damage"},
            {Subject.ToItemArmour, "armour"},
            {Subject.ToItemRuneShield, "rune shield"},
            {Subject.AttackSpeedBonuses, "attack speed bonuses"},
            {Subject.ProjectileBonuses, "projectile bonuses"},
            {Subject.ParryResponse, "for the response to a parried target"},
            {Subject.TimedBlock, "of a parry"},
            {Subject.Trinket, "for trinkets"},
            {Subject.Ring, "for rings"},
            {Subject.Self, "on the bearer"},
            {Subject.PrimaryAttack, "with attacks"},
            {Subject.LinkedAlly, "for linked allies"},
            {Subject.Channeling, "while channeling"},
            {Subject.Ethereal, "with ethereal projectiles"},
            {Subject.Spectral, "with spectral attacks"},
            {Subject.SpellGem, "with spell gems"},
            {Subject.SmiteBolt, "with Smite"},
            {Subject.TriggeredSkill, "with triggered skills"},
            {Subject.TwoHandedMelee, "with two-handed melee weapons"},
            {Subject.Repeated, "for repeats"},
            {Subject.PhantomStrike, "with phantom strikes"},
            {Subject.ReflectedStrike, "with reflected strikes"},
            {Subject.VsRecentAttacker, "against enemies that hit you recently"},
            {Subject.Wave, "with waves"},
            {Subject.EchoStrike, "with echo strikes"},
            {Subject.Mines, "with mines"},
            {Subject.ChainSecond, "for every second mine of a detonation chain"},
            {Subject.AmmoSwitched, "for projectiles with other ammunition than the previous one"},
            {Subject.AmmoRepeated, "for projectiles with the same ammunition as the previous one"},
            {Subject.ChainLightning, "with Chain Lightning"},
            {Subject.Immobilize, "immobilize"},
            {Subject.VsImmobilized, "against immobilized enemies"},
            {Subject.VsElementalAilment, "against enemies with an elemental ailment"},
            {Subject.FromEquipped, "from equipped"},
            {Subject.ItemHelmet, "helmet"},
            {Subject.ItemBody, "body armour"},
            {Subject.ItemLegs, "leg armour"},
            {Subject.ItemCape, "cape"},
            {Subject.ItemShield, "shield"},
            {Subject.ItemAccessory, "accessory"},
            {Subject.ItemQuiver, "quiver"},
            {Subject.ItemArmour, "armour"},
            {Subject.ItemWeapon, "weapon"},
            {Subject.PassiveEffect, "of passive effects"},
            {Subject.ForsakenPower, "of Forsaken powers"},
            {Subject.ComboFinisher, "with the last blow of a chain"},
            {Subject.BlockAlt, "with second attacks with the block held"},
            {Subject.Movement, "with movement skills"},
            {Subject.VsSeen, "against seen enemies"},
            {Subject.Raven, "for Ravens"},
            {Subject.Transformation, "with transformations"},
            {Subject.Pecked, "of Pecked"},
            {Subject.PathLinkWarden, "on the path of Fatebinder"},
            {Subject.PathGiantSlayer, "on the path of Giant Slayer"},
            {Subject.PathSeidman, "on the path of Seidman"},
            {Subject.PathDreng, "on the path of Dreng"},
            {Subject.PathVeidiman, "on the path of Veidiman"},
            {Subject.PathArtisan, "on the path of Artisan"},
            {Subject.PathNaverd, "on the path of Naverd"},
            {Subject.PathSurtVidir, "on the path of Surt-Vidir"},
            {Subject.PathRunereader, "on the path of Runereader"},
            {Subject.PathGraveRobber, "on the path of Grave Robber"},
            {Subject.PathTreasureHunter, "on the path of Treasure Hunter"},
            {Subject.PathGhostCaller, "on the path of Ghost-caller"},
            {Subject.PathPathfinder, "on the path of Pathfinder"},
            {Subject.ThreeFacesOfDelusion, "with Three Faces of Delusion"},
            {Subject.DamageBonuses, "damage bonuses"},
            {Subject.HealthBonuses, "maximum health bonuses"},
            {Subject.ReloadSpeedBonuses, "reload speed bonuses"},
            {Subject.CastSpeedBonuses, "cast speed bonuses"},
            {Subject.BlockPowerBonuses, "block power bonuses"},
            {Subject.Azurite, "azurite"},
            {Subject.AzuriteDust, "azurite dust"},

            // Runes.
            {Subject.Rune, "rune"},
            {Subject.Socket, "socket"},
            {Subject.RuneCraft, "when crafting with runes"},

            // Forsaken powers.
            {Subject.ItemPotential, "item potential"},

            // Consumables.
            {Subject.FoodEffect, "food"},
            {Subject.ConsumedMead, "consumed mead"},
            {Subject.Potion, "potion"},
            {Subject.AppliedOil, "applied oil"},
            {Subject.RestedBonus, "Rested bonus"},
            {Subject.FallingTree, "falling tree"},

            // Material families.
            {Subject.Metal, "metal"},
            {Subject.Leather, "leather and hide"},
            {Subject.Wood, "wood"},
            {Subject.MagicMaterial, "magic material"},
        };

        /// <summary>Damage adjectives.</summary>
        private static readonly Dictionary<Subject, string> adjective = new Dictionary<Subject, string>
        {
            {Subject.GroundEffect, "ground"},
            {Subject.Infusion, "infusion"},
            {Subject.ProjectileSpeedBonuses, "projectile speed"},
            {Subject.InfusedCast, "infused"},
            {Subject.Bleeding, "bleed"},
            {Subject.Burning, "burning"},
            {Subject.Poisoning, "poison"},
            {Subject.Chill, "chill"},
            {Subject.Shock, "shock"},
            {Subject.Corrosion, "armour break"},
            {Subject.Impale, "impale"},
            {Subject.Staggering, "stagger"},
            {Subject.Ailment, "ailment"},
            {Subject.Area, "area"},
            {Subject.OfHealth, "health"},
            {Subject.OfStamina, "stamina"},
            {Subject.OfEitr, "eitr"},
            {Subject.OfShield, "rune shield"},

            {Subject.Swords, "sword"},
            {Subject.Knives, "knife"},
            {Subject.Clubs, "club"},
            {Subject.Polearms, "polearm"},
            {Subject.Spears, "spear"},
            {Subject.Axes, "axe"},
            {Subject.Bows, "bow"},
            {Subject.Crossbows, "crossbow"},
            {Subject.Staves, "staff"},
            {Subject.ElementalMagic, "elemental staff"},
            {Subject.BloodMagic, "blood staff"},
            {Subject.Scepters, "scepter"},
            {Subject.Traps, "trap"},
            {Subject.Fists, "fist"},
            {Subject.Pickaxes, "pickaxe"},
            {Subject.Bombs, "bomb"},
            {Subject.ThrownAmmo, "thrown ammunition"},
            {Subject.Torch, "torch"},
            {Subject.OneHanded, "one-handed"},
            {Subject.TwoHanded, "two-handed"},
            {Subject.Paired, "dual-wielding"},
            {Subject.Shooting, "shooting"},
            {Subject.Magical, "magical"},
            {Subject.Throwing, "throwing"},
            {Subject.Melee, "melee"},
            {Subject.Ranged, "ranged"},
            {Subject.Spell, "spell"},
            {Subject.Projectile, "projectile"},
            {Subject.Arrow, "arrow"},
            {Subject.Bolt, "bolt"},
            {Subject.Physical, "physical"},
            {Subject.Elemental, "elemental"},
            {Subject.Fire, "fire"},
            {Subject.Frost, "frost"},
            {Subject.Lightning, "lightning"},
            {Subject.Poison, "poison"},
            {Subject.Spirit, "spirit"},
            {Subject.Slashing, "slashing"},
            {Subject.Piercing, "piercing"},
            {Subject.Blunt, "blunt"},
            {Subject.Run, "running"},
            {Subject.Jump, "jump"},
            {Subject.Swim, "swimming"},
            {Subject.Sneak, "sneaking"},
            {Subject.Block, "block"},
            {Subject.Dodge, "dodge"},
            {Subject.Glide, "gliding"},
            {Subject.Fish, "fishing"},
            {Subject.Draw, "bow draw"},
            {Subject.ChargedAttack, "charged attack"},
            {Subject.Cast, "cast"},
            {Subject.Attack, "attack"},
            {Subject.AltAttack, "second attack"},
            {Subject.Chop, "chopping"},
            {Subject.Mine, "mining"},
            {Subject.Till, "cultivator"},
            {Subject.Reap, "scythe"},
            {Subject.Strike, "strike"},
            {Subject.Build, "building"},
            {Subject.Tool, "tool"},

            {Subject.TowerShield, "tower shield"},
            {Subject.Slam, "slam"},
            {Subject.Aftershock, "aftershock"},
            {Subject.Buckler, "buckler"},
            {Subject.Healing, "healing"},
            {Subject.Aura, "aura"},
            {Subject.Companion, "companion"},
            {Subject.Pet, "pet"},
            {Subject.Spore, "spore"},
            {Subject.IceCrystal, "ice crystal"},
            {Subject.Minion, "minion"},
            {Subject.Skeleton, "skeleton"},
            {Subject.ItemPotential, "potential"},
            {Subject.Ballista, "ballista"},
            {Subject.Construct, "construct"},
            {Subject.Bell, "Mountain Bell"},
            {Subject.SpectralArcher, "spectral archer"},
            {Subject.SkillBoard, "skill board"},
            {Subject.Curse, "curse"},
            {Subject.CurseElements, "Broken Seals"},
            {Subject.CursePoison, "Rotten Blood"},
            {Subject.CurseSpirit, "Bared Soul"},
            {Subject.CurseEnfeeble, "Broken Will"},
            {Subject.CurseTime, "Norns' Fetters"},
            {Subject.CurseArmour, "Bared Steel"},
            {Subject.CurseStagger, "Trembling Bones"},
            {Subject.CurseBreak, "Shattered Mail"},
            {Subject.ParryResponse, "parry response"},
            {Subject.TimedBlock, "parry"},
            {Subject.PrimaryAttack, "attack"},
            {Subject.Trinket, "trinket"},
            {Subject.Ring, "ring"},
            {Subject.Prefixes, "prefix"},
            {Subject.Falloff, "effective range"},
            {Subject.SmallPassive, "small passive"},
            {Subject.AffectedPassive, "affected node"},
            {Subject.NotablePassive, "notable passive"},
            {Subject.NearKeystone, "near a keystone"},
            {Subject.Suffixes, "suffix"},
            {Subject.Self, "bearer"},
            {Subject.LinkedAlly, "linked ally"},
            {Subject.Channeling, "channeling"},
            {Subject.Ethereal, "ethereal"},
            {Subject.Spectral, "spectral attack"},
            {Subject.SpellGem, "spell gem"},
            {Subject.SmiteBolt, "Smite"},
            {Subject.TriggeredSkill, "triggered skill"},
            {Subject.TwoHandedMelee, "two-handed melee"},
            {Subject.Repeated, "repeat"},
            {Subject.PhantomStrike, "phantom strike"},
            {Subject.ReflectedStrike, "reflected strike"},
            {Subject.Wave, "wave"},
            {Subject.EchoStrike, "echo strike"},
            {Subject.Mines, "mine"},
            {Subject.ChainSecond, "every second chained mine"},
            {Subject.AmmoSwitched, "switched-ammunition"},
            {Subject.AmmoRepeated, "repeated-ammunition"},
            {Subject.ChainLightning, "Chain Lightning"},
            {Subject.Immobilize, "immobilize"},
            {Subject.ComboFinisher, "chain finisher"},
            {Subject.BlockAlt, "block-held second attack"},
            {Subject.Movement, "movement skill"},
            {Subject.VsSeen, "seen"},
            {Subject.Raven, "Raven"},
            {Subject.Transformation, "transformation"},
            {Subject.Pecked, "Pecked"},
            {Subject.PathLinkWarden, "Fatebinder"},
            {Subject.PathGiantSlayer, "Giant Slayer"},
            {Subject.PathSeidman, "Seidman"},
            {Subject.PathDreng, "Dreng"},
            {Subject.PathVeidiman, "Veidiman"},
            {Subject.PathArtisan, "Artisan"},
            {Subject.PathNaverd, "Naverd"},
            {Subject.PathSurtVidir, "Surt-Vidir"},
            {Subject.PathRunereader, "Runereader"},
            {Subject.PathGraveRobber, "Grave Robber"},
            {Subject.PathTreasureHunter, "Treasure Hunter"},
            {Subject.PathGhostCaller, "Ghost-caller"},
            {Subject.PathPathfinder, "Pathfinder"},
            {Subject.ThreeFacesOfDelusion, "Three Faces of Delusion"},
            {Subject.Finder, "Wishbone"},
            {Subject.Demister, "Wisplight"},
        };

        /// <summary>The enemy a dealt-damage bonus acts on.</summary>
        private static readonly Dictionary<Subject, string> aim = new Dictionary<Subject, string>
        {
            {Subject.VsBleeding, "a bleeding enemy"},
            {Subject.VsFullLife, "a full health enemy"},
            {Subject.VsNear, "a nearby enemy"},
            {Subject.VsFar, "a distant enemy"},
            {Subject.VsTree, "a tree"},
            {Subject.VsOre, "ore"},
            {Subject.VsResource, "a tree or ore"},
            {Subject.VsBoss, "a boss"},
            {Subject.VsUndead, "the undead"},
            {Subject.VsAnimals, "a beast"},
            {Subject.VsDvergr, "a dvergr"},
            {Subject.VsSea, "a sea creature"},
            {Subject.VsStaggered, "a staggered target"},
            {Subject.VsLowLife, "a low health enemy"},
            {Subject.VsMagic, "a magic creature"},
            {Subject.VsRare, "a rare creature"},
            {Subject.VsUnique, "a unique creature"},
            {Subject.VsSneak, "an unaware target"},
            {Subject.VsWet, "a wet target"},
            {Subject.VsCursed, "a cursed target"},
            {Subject.VsImmobilized, "an immobilized target"},
            {Subject.VsElementalAilment, "an elementally ailing target"},
            {Subject.VsFrozen, "a frozen target"},
            {Subject.VsPoisoned, "a poisoned target"},
            {Subject.VsBurning, "a burning target"},
            {Subject.VsShocked, "a shocked target"},
            {Subject.VsMoving, "a moving target"},
            {Subject.VsBeech, "a beech"},
            {Subject.VsFir, "a fir"},
            {Subject.VsPine, "a pine"},
            {Subject.VsBirch, "a birch"},
            {Subject.VsOak, "an oak"},
            {Subject.VsArmourBroken, "an enemy with broken armour"},
            {Subject.VsRareOrUnique, "a rare or unique enemy"},
            {Subject.VsRecentAttacker, "an enemy that hit you recently"},
        };

        /// <summary>A description's item-specific tail, for Subjects that read as one rather than as an attack context.</summary>
        private static readonly Dictionary<Subject, string> with = new Dictionary<Subject, string>
        {
            {Subject.Arrow, "with arrows"},
            {Subject.Bolt, "with bolts"},
        };

        /// <summary>
        /// A Subject's English phrase, or a custom kind's English tail.
        /// </summary>
        public static string Name(Subject s)
        {
            // A custom kind is answered from its own definition and never from the names map, so
            // custom Subject values need no entry in any of the maps below.
            if (CustomKinds.IsCustom(s))
            {
                // The null check on the next line covers a custom value for which CustomKinds.Of
                // returns no definition; that case ends as an empty phrase.
                CustomKinds.Def def = CustomKinds.Of(s);
                // Name reads the entry keyed "english" from the definition's Texts directly. Say
                // instead takes a custom kind's words through CustomKinds.WordsOf, so the two
                // methods draw on different sources for the same kind.
                return def == null ? "" : def.Texts["english"].With;
            }
            // A built-in Subject not listed in the names map gives an empty string, which Say
            // treats as having no phrase at all. Each key may appear only once in the initializer,
            // because a repeated key makes Dictionary.Add throw the first time the class is
            // initialized.
            return names.TryGetValue(s, out string n) ? n : "";
        }

        /// <summary>The localized phrase for <see cref="Name"/>, joined with the tails of custom kinds that inherit the Subject's bonuses.</summary>
        public static string Say(Subject s)
        {
            // Say checks for custom kinds itself instead of going through Name. For them it takes
            // the With text from CustomKinds.WordsOf, builds no localization key and adds no
            // heirs.
            if (CustomKinds.IsCustom(s))
            {
                // As in Name, a custom value without a definition gives an empty phrase.
                CustomKinds.Def def = CustomKinds.Of(s);
                // For a custom kind, the With word of its WordsOf result is the whole answer. A
                // custom kind is not checked for heirs of its own here.
                return def == null ? "" : CustomKinds.WordsOf(def).With;
            }
            // For built-ins the English text comes from Name, so Say and Name always agree on
            // which Subjects have a phrase.
            string name = Name(s);
            // An empty phrase returns here, before L.Id is called. A Subject without a phrase
            // therefore never has a "subject." key passed to L.Id and never gathers heir tails.
            if (name.Length == 0)
                return "";
            // The key is "subject." followed by the enum member's name, and the English phrase is
            // the second argument. Subject.Swords, for example, leads to L.Id("subject.Swords",
            // "with swords").
            string said = L.Id("subject." + s.ToString(), name);
            // CustomKinds.Any is tested first, so BonusHeirs is never called when no custom kinds
            // exist. In that case the localized phrase is the result.
            if (!CustomKinds.Any)
                return said;
            // The heirs are the custom kinds that CustomKinds.BonusHeirs lists for this built-in
            // Subject. Their tails are joined onto its phrase.
            List<CustomKinds.Def> heirs = CustomKinds.BonusHeirs(s);
            // With an empty heir list the phrase is returned unchanged, so JoinTails is only
            // reached with at least one tail.
            if (heirs.Count == 0)
                return said;
            // One tail is collected per heir, in the order BonusHeirs returns them. Unlike in
            // Adjective, empty words are not filtered out before the join.
            List<string> tails = new List<string>();
            // Each heir's With word comes from WordsOf, the same source Say uses when that custom
            // kind is asked about on its own. An heir therefore contributes the same words alone
            // or joined.
            foreach (CustomKinds.Def heir in heirs)
                tails.Add(CustomKinds.WordsOf(heir).With);
            // JoinTails receives the localized built-in phrase first and the heir tails after it.
            // This joined string is also what Tail and Aim return for Subjects missing from their
            // own maps: Tail(Subject.Swords) falls back here, while Tail(Subject.Arrow) uses "with
            // arrows" under the key "subject.with.Arrow".
            return CustomKinds.JoinTails(said, tails);
        }

        /// <summary>A damage adjective: "Allocating N of these heightens ___ damage by X%."</summary>
        public static string Adjective(Subject s)
        {
            // Adjective has the same three stages as Say: custom kinds first, then the built-in
            // map passed through L.Id, then the adjectives of heirs.
            if (CustomKinds.IsCustom(s))
            {
                // As in Name and Say, a custom value without a definition gives an empty
                // adjective.
                CustomKinds.Def def = CustomKinds.Of(s);
                // A custom kind's adjective is taken from WordsOf and is not merged with anything.
                return def == null ? "" : CustomKinds.WordsOf(def).Adjective;
            }
            // The key prefix "subject.adj." keeps a Subject's adjective separate from its phrase:
            // Subject.Swords leads to L.Id("subject.adj.Swords", "sword"). A Subject missing from
            // the adjective map, such as Subject.VsBoss, gives an empty string, and L.Id is not
            // called for it.
            string adj = adjective.TryGetValue(s, out string s2) ? L.Id("subject.adj." + s.ToString(), s2) : "";
            // An empty adjective is returned as it is, even when heirs exist. A built-in without
            // its own adjective therefore never takes on the adjectives of its heirs. The method
            // also returns here when no custom kinds exist.
            if (adj.Length == 0 || !CustomKinds.Any)
                return adj;
            // Heirs are looked up only for a Subject that has a non-empty localized adjective.
            List<CustomKinds.Def> heirs = CustomKinds.BonusHeirs(s);
            // With no heirs, the localized adjective is returned alone.
            if (heirs.Count == 0)
                return adj;
            // Only the heirs' non-empty adjectives are collected, so an heir defined without one
            // adds no blank name to the list.
            List<string> extra = new List<string>();
            foreach (CustomKinds.Def heir in heirs)
            {
                // The heir's adjective comes from WordsOf, the same word Adjective returns when
                // that custom kind is asked about directly.
                string word = CustomKinds.WordsOf(heir).Adjective;
                // Heirs with an empty adjective are skipped. If every heir's adjective is empty,
                // AddNames still runs, with the built-in adjective and an empty list.
                if (word.Length > 0)
                    extra.Add(word);
            }
            // AddNames receives the built-in adjective first and the heir words after it, in
            // BonusHeirs order. The result is the word that fills the blank in a sentence such as
            // the one in the summary.
            return CustomKinds.AddNames(adj, extra);
        }

        /// <summary>
        /// An item-specific tail ("with arrows"); falls back to <see cref="Say"/>.
        /// </summary>
        public static string Tail(Subject s) =>
            with.TryGetValue(s, out string t) ? L.Id("subject.with." + s.ToString(), t) : Say(s);

        /// <summary>A localized naming pattern with a "{0}" placeholder, empty where none is given.</summary>
        public static string OfPattern(Subject s)
        {
            // This class holds no English default for patterns. A built-in relies only on what
            // L.Id gives for its "subject.of." key, and a custom kind relies only on the Of text
            // of its words.
            if (CustomKinds.IsCustom(s))
            {
                // A custom value without a definition gives an empty pattern.
                CustomKinds.Def def = CustomKinds.Of(s);
                // The ?? turns a null Of into an empty string, so callers of OfPattern never
                // receive null from this branch.
                return def == null ? "" : CustomKinds.WordsOf(def).Of ?? "";
            }
            // Unlike the other methods, this call passes an empty string as the second argument,
            // and its key is "subject.of." followed by the enum member's name, for example
            // "subject.of.Curse".
            string pattern = L.Id("subject.of." + s.ToString(), "");
            // An empty pattern is returned at once. Any pattern is also returned unchanged when no
            // custom kinds exist.
            if (pattern.Length == 0 || !CustomKinds.Any)
                return pattern;
            // Heirs are looked up only once a non-empty pattern exists to extend.
            List<CustomKinds.Def> heirs = CustomKinds.BonusHeirs(s);
            // With no heirs, the localized pattern is the result.
            if (heirs.Count == 0)
                return pattern;
            // Heirs are merged only into a pattern that begins with the "{0}" placeholder, because
            // the text after the placeholder is what gets extended. A pattern with the placeholder
            // anywhere else is returned unchanged and its heirs are ignored.
            if (!pattern.StartsWith("{0}", StringComparison.Ordinal))
                return pattern;
            // This list holds one word per heir, before empty entries are removed.
            List<string> extra = new List<string>();
            // Heirs are visited in the order BonusHeirs returns them, and that order carries into
            // the joined names.
            foreach (CustomKinds.Def heir in heirs)
            {
                // WordsOf is called once per heir, and both its Of and its Adjective are read from
                // that one result.
                CustomKinds.Words words = CustomKinds.WordsOf(heir);
                // A null Of is treated as empty, so the StartsWith call below never sees null.
                string of = words.Of ?? "";
                // Substring(3) drops the three characters of "{0}", and Trim removes the space
                // that follows them: an heir whose Of is "{0} of mist" contributes "of mist". An
                // heir whose Of is empty or lacks a leading placeholder contributes its adjective
                // instead.
                extra.Add(of.StartsWith("{0}", StringComparison.Ordinal) ? of.Substring(3).Trim() : words.Adjective);
            }
            // Heirs whose chosen word is null or empty are dropped here, so they add nothing to
            // the joined names.
            extra.RemoveAll(string.IsNullOrEmpty);
            // If no heir word remains, the localized pattern is returned as it was. Otherwise the
            // pattern's text after "{0}" is trimmed and extended with the heir words through
            // AddNames, and the placeholder is put back in front with one space. For example, "{0}
            // of curses" with heir word "of mist" becomes "{0} " followed by AddNames("of curses",
            // ["of mist"]).
            return extra.Count == 0 ? pattern : "{0} " + CustomKinds.AddNames(pattern.Substring(3).Trim(), extra);
        }

        /// <summary>An enemy a dealt-damage bonus acts on: "against a ___".</summary>
        public static string Aim(Subject s) =>
            aim.TryGetValue(s, out string a) ? L.Id("aim." + s.ToString(), a) : Say(s);
    }
}
