/*
 * Turns Subject values into short English phrases drawn from four lookup tables. Each text that is
 * found is passed to L.Id together with a key made of a prefix and the subject. Say is the shared
 * fallback: Aim and Tail first try their own small tables and then drop back to Say, which reads
 * the general names table, so a subject missing from every table they consult comes back as an
 * empty string. Adjective and Name have no fallback and return an empty string on a miss. Name and
 * All hand out the stored text without passing it through L.Id. Static initializers fill the
 * tables, and the code here only reads them afterwards.
 */
using System.Collections.Generic;

namespace PassiveTree
{
    /// <summary>
    /// Being static, the class holds no per-instance data, so every caller reads the same four
    /// tables and gets the same text for the same subject.
    /// </summary>
    public static class SubjectText
    {
        /// <summary>
        /// Returns the wording used when a subject is the target of an action. For example,
        /// VsBleeding is in the aim table, so L.Id gets "aim." plus the subject and the text "a
        /// bleeding enemy". VsForest is not in that table, so the result is Say's "against Black
        /// Forest creatures" under a "subject." key. A subject in neither table yields an empty
        /// string, not null.
        /// </summary>
        public static string Aim(Subject s)
        {
            // On a miss, TryGetValue sets this to null, but the conditional then takes the Say
            // branch, so the null never reaches L.Id.
            string text;
            // The "aim." prefix differs from Say's "subject." prefix, so a subject's aim wording
            // and its fallback wording are handed to L.Id under different keys even though the
            // subject is the same.
            return aim.TryGetValue(s, out text) ? L.Id("aim." + s, text) : Say(s);
        }

        /// <summary>
        /// Returns a trailing "with ..." phrase. Only Arrow and Bolt have an entry of their own, so
        /// Tail(Arrow) passes "with arrows" under a "subject.with." key, while Say(Arrow) would
        /// give just "arrow". Every other subject falls back to Say; Swords, for instance, yields
        /// "with swords" from the names table.
        /// </summary>
        public static string Tail(Subject s)
        {
            // Same pattern as in Aim: the value is only read when TryGetValue reports a hit.
            string text;
            // Any subject outside the two-entry with table takes the Say path, so the result's
            // wording and key come from the names table instead.
            return with.TryGetValue(s, out text) ? L.Id("subject.with." + s, text) : Say(s);
        }

        /// <summary>
        /// Returns the short modifier form of a subject, such as "sword" for Swords where the names
        /// table has "with swords", or "bleed" for Bleeding where names has "bleeding". Unlike Aim
        /// and Tail there is no fallback to Say, so subjects without an adjective entry, such as
        /// VsBoss or GoldCoins, give an empty string and L.Id is not called.
        /// </summary>
        public static string Adjective(Subject s)
        {
            // Filled by TryGetValue; only read on a hit.
            string text;
            // The key uses the "subject.adj." prefix, so it never clashes with Say's "subject."
            // key or Tail's "subject.with." key for the same subject.
            return adjective.TryGetValue(s, out text) ? L.Id("subject.adj." + s, text) : "";
        }

        /// <summary>
        /// Returns the raw names text as stored, without passing it through L.Id. It returns an
        /// empty string, never null, when the subject has no entry, and Say depends on that to test
        /// the result's length.
        /// </summary>
        public static string Name(Subject s)
        {
            // Set by TryGetValue; the conditional below discards it on a miss.
            string text;
            // An empty string on a miss lets callers test Length without a null check, as Say
            // does.
            return names.TryGetValue(s, out text) ? text : "";
        }

        /// <summary>
        /// The general fallback for Aim and Tail. It takes the names text through Name and, only if
        /// that text is non-empty, passes it to L.Id under "subject." plus the subject. For
        /// example, Fire gives L.Id with the "subject." key and "fire", while a subject with no
        /// names entry returns an empty string without calling L.Id.
        /// </summary>
        public static string Say(Subject s)
        {
            // Going through Name means a missing subject arrives here as an empty string instead
            // of needing its own lookup and null check.
            string text = Name(s);
            // No names entry is an empty string, so a length above zero amounts to the subject
            // being present in the table.
            return text.Length > 0 ? L.Id("subject." + s, text) : "";
        }

        /// <summary>
        /// Enumerates every subject–text pair of the names table only; the adjective, aim and with
        /// tables are not included. The texts are the raw stored strings and have not been passed
        /// through L.Id.
        /// </summary>
        public static IEnumerable<KeyValuePair<Subject, string>> All
        {
            // Hands out the dictionary itself. Dictionary enumeration order is not guaranteed, so
            // callers should not rely on the pairs coming back in the order they are written
            // below.
            get { return names; }
        }

        /// <summary>
        /// Main subject-to-text table, read by Name, Say and All, and through Say by Aim and Tail
        /// when their own tables miss. The collection initializer calls Add for each entry, so
        /// listing a subject twice throws when the class is first used, and every member then
        /// fails. Texts may repeat across subjects, as with "poison" for Poison and Poisoning, or
        /// "armour" for FromItemArmour, ToItemArmour and ItemArmour. Because Say builds its key
        /// from the subject rather than the text, repeated texts still get distinct keys. Entries
        /// mix prepositional phrases such as "with swords" with bare nouns such as "gold", and the
        /// text is returned exactly as stored.
        /// </summary>
        private static readonly Dictionary<Subject, string> names = new Dictionary<Subject, string>
        {
            { Subject.FirstLoadedShot, "with the first shot of a magazine" },
            { Subject.FinalBoss, "for the top cell's boss" },
            { Subject.ItemRack, "item racks" },
            { Subject.EliteGuard, "elite guards" },
            { Subject.OreVein, "ore veins" },
            { Subject.ExtraBoss, "bosses in every boss room" },
            { Subject.HallsKill, "from kills in the halls" },
            { Subject.HallsEnemy, "of the halls' enemies" },
            { Subject.GoldCoins, "gold" },
            { Subject.TreasureMaps, "treasure map" },
            { Subject.BossFragment, "boss fragment" },
            { Subject.FromKills, "from kills" },
            { Subject.FromChests, "from chests" },
            { Subject.LastLoadedShot, "with the last loaded shot" },
            { Subject.Evade, "when evading" },
            { Subject.GroundEffect, "with ground effects" },
            { Subject.Infusion, "for infusion" },
            { Subject.ProjectileSpeedBonuses, "projectile speed increases and reductions" },
            { Subject.InfusedCast, "with infused casts" },
            { Subject.Item, "on this item" },
            { Subject.SmithEquipment, "with Smith equipment" },
            { Subject.TannerEquipment, "with Tanner equipment" },
            { Subject.Run, "while running" },
            { Subject.Jump, "when jumping" },
            { Subject.Swim, "while swimming" },
            { Subject.Sneak, "while sneaking" },
            { Subject.Block, "when blocking" },
            { Subject.Dodge, "when dodging" },
            { Subject.Glide, "while gliding" },
            { Subject.Fish, "when reeling in" },
            { Subject.Draw, "when drawing a bow" },
            { Subject.ChargedAttack, "with charged attacks" },
            { Subject.Cast, "when casting" },
            { Subject.Attack, "with attacks" },
            { Subject.AltAttack, "with alternative attacks" },
            { Subject.Chop, "when chopping" },
            { Subject.Mine, "when mining" },
            { Subject.Till, "with the cultivator" },
            { Subject.Reap, "with the scythe" },
            { Subject.Strike, "with strikes" },
            { Subject.Build, "when building" },
            { Subject.Tool, "with tools" },
            { Subject.OneHanded, "with one-handed weapons" },
            { Subject.TwoHanded, "with two-handed weapons" },
            { Subject.Paired, "with dual-wielded weapons" },
            { Subject.Shooting, "when shooting" },
            { Subject.Magical, "with magic" },
            { Subject.Throwing, "when throwing" },
            { Subject.Swords, "with swords" },
            { Subject.Knives, "with knives" },
            { Subject.Clubs, "with clubs" },
            { Subject.Polearms, "with polearms" },
            { Subject.Spears, "with spears" },
            { Subject.Axes, "with axes" },
            { Subject.Bows, "with bows" },
            { Subject.Crossbows, "with crossbows" },
            { Subject.Staves, "with staves" },
            { Subject.ElementalMagic, "with elemental staves" },
            { Subject.BloodMagic, "with blood magic staves" },
            { Subject.Scepters, "with scepters" },
            { Subject.Traps, "with mines and traps" },
            { Subject.Fists, "with fists" },
            { Subject.Pickaxes, "with pickaxes" },
            { Subject.Bombs, "with bombs" },
            { Subject.ThrownAmmo, "with thrown ammunition" },
            { Subject.Torch, "with a torch" },
            { Subject.Melee, "in melee" },
            { Subject.Ranged, "at range" },
            { Subject.Spell, "with spells" },
            { Subject.Projectile, "with projectiles" },
            { Subject.Physical, "physical" },
            { Subject.Fire, "fire" },
            { Subject.Frost, "frost" },
            { Subject.Lightning, "lightning" },
            { Subject.Poison, "poison" },
            { Subject.Spirit, "spirit" },
            { Subject.Elemental, "elemental" },
            { Subject.Slashing, "slashing" },
            { Subject.Piercing, "piercing" },
            { Subject.Blunt, "blunt" },
            { Subject.Bleeding, "bleeding" },
            { Subject.Burning, "burning" },
            { Subject.Poisoning, "poison" },
            { Subject.OfFortification, "fortification" },
            { Subject.FedCompanion, "while fed" },
            { Subject.NearKeeper, "near its keeper" },
            { Subject.Mead, "fermented mead" },
            { Subject.Bait, "bait" },
            { Subject.Brew, "brewing ingredients" },
            { Subject.VsFullLife, "against full life enemies" },
            { Subject.VsBleeding, "against bleeding enemies" },
            { Subject.VsNear, "against nearby enemies" },
            { Subject.VsFar, "against distant enemies" },
            { Subject.VsBoss, "against bosses" },
            { Subject.VsUndead, "against the undead" },
            { Subject.VsAnimals, "against beasts" },
            { Subject.VsDvergr, "against dvergr" },
            { Subject.VsSea, "against sea creatures" },
            { Subject.VsStaggered, "against staggered targets" },
            { Subject.VsLowLife, "against low life enemies" },
            { Subject.VsSneak, "on an unaware target" },
            { Subject.VsWet, "against wet targets" },
            { Subject.VsCursed, "against cursed targets" },
            { Subject.VsFrozen, "against frozen targets" },
            { Subject.VsPoisoned, "against poisoned targets" },
            { Subject.VsBurning, "against burning targets" },
            { Subject.VsShocked, "against shocked targets" },
            { Subject.VsMagic, "against magic creatures" },
            { Subject.VsRare, "against rare creatures" },
            { Subject.VsUnique, "against unique creatures" },
            { Subject.VsForest, "against Black Forest creatures" },
            { Subject.VsMountain, "against mountain dwellers" },
            { Subject.VsPlains, "against fulings and Plains dwellers" },
            { Subject.VsMistlands, "against Mistlands dwellers" },
            { Subject.VsTree, "against trees" },
            { Subject.VsOre, "against ore" },
            { Subject.VsResource, "against trees and ore" },
            { Subject.VsMoving, "against moving targets" },
            { Subject.VsBeech, "against a beech" },
            { Subject.VsFir, "against a fir" },
            { Subject.VsPine, "against a pine" },
            { Subject.VsBirch, "against a birch" },
            { Subject.VsOak, "against an oak" },
            { Subject.Honey, "honey and resins" },
            { Subject.FishCatch, "fish" },
            { Subject.Hide, "hide" },
            { Subject.Crop, "crop" },
            { Subject.Forage, "forage" },
            { Subject.Pickup, "pickup" },
            { Subject.Seed, "seed" },
            { Subject.Bar, "bar" },
            { Subject.Oil, "oil" },
            { Subject.Meal, "meal" },
            { Subject.Bee, "bee" },
            { Subject.Log, "log" },
            { Subject.Ore, "ore" },
            { Subject.UnusualOre, "unusual ore" },
            { Subject.Loot, "resource" },
            { Subject.BombMade, "bomb" },
            { Subject.Chill, "chill" },
            { Subject.Shock, "shock" },
            { Subject.Corrosion, "armour break" },
            { Subject.Impale, "impale" },
            { Subject.Staggering, "stagger" },
            { Subject.Ailment, "ailment" },
            { Subject.Thorns, "with thorns" },
            { Subject.AtFire, "a fire" },
            { Subject.AtBed, "a bed" },
            { Subject.AtStation, "a workbench" },
            { Subject.AtBuilding, "a building" },
            { Subject.AtChest, "a chest" },
            { Subject.AtHive, "a hive" },
            { Subject.AtTree, "a tree" },
            { Subject.AtOre, "ore" },
            { Subject.AtDoor, "a door" },
            { Subject.Arrow, "arrow" },
            { Subject.Bolt, "bolt" },
            { Subject.Stone, "stone" },
            { Subject.Coal, "coal" },
            { Subject.Game, "game" },
            { Subject.Ammo, "ammo" },
            { Subject.Thread, "linen thread" },
            { Subject.Fletch, "when fletching" },
            { Subject.Shipbuild, "when shipbuilding" },
            { Subject.Cook, "when cooking" },
            { Subject.Spin, "when spinning" },
            { Subject.Smelt, "when smelting" },
            { Subject.Tame, "when taming" },
            { Subject.Feed, "for fed animals" },
            { Subject.MapReveal, "for map reveal" },
            { Subject.Repair, "for repairing" },
            { Subject.MassGather, "for mass gathering" },
            { Subject.Monolith, "to rune monoliths" },
            { Subject.InDungeon, "in dungeons" },
            { Subject.NearShip, "near your ship" },
            { Subject.Periodic, "over time" },
            { Subject.Area, "area" },
            { Subject.OfHealth, "health" },
            { Subject.OfStamina, "stamina" },
            { Subject.OfEitr, "eitr" },
            { Subject.OfShield, "rune shield" },
            { Subject.TowerShield, "with tower shields" },
            { Subject.Slam, "with slams" },
            { Subject.Aftershock, "with aftershocks" },
            { Subject.Buckler, "with bucklers" },
            { Subject.Healing, "with healing" },
            { Subject.Aura, "with auras" },
            { Subject.VsArmourBroken, "against enemies with broken armour" },
            { Subject.VsRareOrUnique, "against rare or unique enemies" },
            { Subject.Companion, "for your companion" },
            { Subject.Pet, "for pets" },
            { Subject.Spore, "for spores" },
            { Subject.IceCrystal, "for ice crystals" },
            { Subject.Minion, "for minions" },
            { Subject.Skeleton, "for summoned skeletons" },
            { Subject.Finder, "for the Wishbone" },
            { Subject.Demister, "for the Wisplight" },
            { Subject.Ballista, "for ballistas" },
            { Subject.Construct, "for constructs" },
            { Subject.Bell, "for Mountain Bells" },
            { Subject.SkillBoard, "of the skill board" },
            { Subject.Curse, "of curses" },
            { Subject.CurseElements, "Broken Seals" },
            { Subject.CursePoison, "Rotten Blood" },
            { Subject.CurseSpirit, "Bared Soul" },
            { Subject.CurseEnfeeble, "Broken Will" },
            { Subject.CurseTime, "Norns' Fetters" },
            { Subject.CurseArmour, "Bared Steel" },
            { Subject.CurseStagger, "Trembling Bones" },
            { Subject.CurseBreak, "Shattered Mail" },
            { Subject.EquipBody, "from equipped body armour" },
            { Subject.EquipHelmet, "from equipped helmet" },
            { Subject.EquipLegs, "from equipped leg armour" },
            { Subject.EquipShield, "from equipped shield" },
            { Subject.EquipArmourItems, "from equipped armour items" },
            { Subject.EquipUtility, "from equipped accessories" },
            { Subject.EquipQuiver, "from equipped quiver" },
            { Subject.EquipUpperArmour, "from equipped helmet and body armour" },
            { Subject.EquipmentOffensiveAffixes, "for offensive affixes" },
            { Subject.EquipmentDefensiveAffixes, "for defensive affixes" },
            { Subject.EquipmentResourceAffixes, "for resource and recovery affixes" },
            { Subject.Prefixes, "for prefixes" },
            { Subject.Suffixes, "for suffixes" },
            { Subject.Falloff, "before damage falls off" },
            { Subject.SmallPassive, "of allocated small passives" },
            { Subject.FromItemArmour, "armour" },
            { Subject.FromItemRuneShield, "rune shield" },
            { Subject.FromAllDamage, "of all damage" },
            { Subject.ToItemArmour, "armour" },
            { Subject.ToItemRuneShield, "rune shield" },
            { Subject.AttackSpeedBonuses, "attack speed bonuses" },
            { Subject.ProjectileBonuses, "projectile bonuses" },
            { Subject.ParryResponse, "for the response to a parried target" },
            { Subject.TimedBlock, "of a parry" },
            { Subject.Trinket, "for trinkets" },
            { Subject.Ring, "for rings" },
            { Subject.Self, "on the bearer" },
            { Subject.PrimaryAttack, "with primary attacks" },
            { Subject.LinkedAlly, "for linked allies" },
            { Subject.Channeling, "while channeling" },
            { Subject.TwoHandedMelee, "with two-handed melee weapons" },
            { Subject.Repeated, "for repeats" },
            { Subject.PhantomStrike, "with phantom strikes" },
            { Subject.EchoStrike, "with echo strikes" },
            { Subject.Mines, "with mines" },
            { Subject.ChainSecond, "for every second mine of a detonation chain" },
            { Subject.AmmoSwitched, "for projectiles with other ammunition than the previous one" },
            { Subject.AmmoRepeated, "for projectiles with the same ammunition as the previous one" },
            { Subject.ChainLightning, "with Chain Lightning" },
            { Subject.Immobilize, "immobilize" },
            { Subject.VsImmobilized, "against immobilized enemies" },
            { Subject.VsElementalAilment, "against enemies with an elemental ailment" },
            { Subject.FromEquipped, "from equipped" },
            { Subject.ItemHelmet, "helmet" },
            { Subject.ItemBody, "body armour" },
            { Subject.ItemLegs, "leg armour" },
            { Subject.ItemCape, "cape" },
            { Subject.ItemShield, "shield" },
            { Subject.ItemAccessory, "accessory" },
            { Subject.ItemQuiver, "quiver" },
            { Subject.ItemArmour, "armour" },
            { Subject.ItemWeapon, "weapon" },
            { Subject.PassiveEffect, "of passive effects" },
            { Subject.ForsakenPower, "of Forsaken powers" },
            { Subject.PathLinkWarden, "on the path of Fatebinder" },
            { Subject.PathGiantSlayer, "on the path of Giant Slayer" },
            { Subject.PathSeidman, "on the path of Seidman" },
            { Subject.PathDreng, "on the path of Dreng" },
            { Subject.PathVeidiman, "on the path of Veidiman" },
            { Subject.PathArtisan, "on the path of Artisan" },
            { Subject.PathNaverd, "on the path of Naverd" },
            { Subject.PathSurtVidir, "on the path of Surt-Vidir" },
            { Subject.PathRunereader, "on the path of Runereader" },
            { Subject.PathGraveRobber, "on the path of Grave Robber" },
            { Subject.PathTreasureHunter, "on the path of Treasure Hunter" },
            { Subject.PathGhostCaller, "on the path of Ghost-caller" },
            { Subject.PathPathfinder, "on the path of Pathfinder" },
            { Subject.ThreeFacesOfDelusion, "with Three Faces of Delusion" },
            { Subject.DamageBonuses, "damage bonuses" },
            { Subject.HealthBonuses, "maximum health bonuses" },
            { Subject.ReloadSpeedBonuses, "reload speed bonuses" },
            { Subject.CastSpeedBonuses, "cast speed bonuses" },
            { Subject.BlockPowerBonuses, "block power bonuses" },
            { Subject.Azurite, "azurite" },
            { Subject.AzuriteDust, "azurite dust" },
            { Subject.Rune, "rune" },
            { Subject.Socket, "socket" },
            { Subject.RuneCraft, "when crafting with runes" },
            { Subject.ItemPotential, "item potential" },
            { Subject.FoodEffect, "food" },
            { Subject.ConsumedMead, "consumed mead" },
            { Subject.Potion, "potion" },
            { Subject.AppliedOil, "applied oil" },
            { Subject.RestedBonus, "Rested bonus" },
            { Subject.FallingTree, "falling tree" },
            { Subject.Metal, "metal" },
            { Subject.Leather, "leather and hide" },
            { Subject.Wood, "wood" },
            { Subject.MagicMaterial, "magic material" }
        };

        /// <summary>
        /// Modifier forms read only by Adjective; adding or changing an entry here does not affect
        /// Say, Name or All. The table covers a subset of the subjects in names; any subject left
        /// out makes Adjective return an empty string. The curse and path entries use the bare
        /// name, such as "Seidman" where names has "on the path of Seidman". As with names, a
        /// duplicate subject throws when the class is first used.
        /// </summary>
        private static readonly Dictionary<Subject, string> adjective = new Dictionary<Subject, string>
        {
            { Subject.GroundEffect, "ground" },
            { Subject.Infusion, "infusion" },
            { Subject.ProjectileSpeedBonuses, "projectile speed" },
            { Subject.InfusedCast, "infused" },
            { Subject.Bleeding, "bleed" },
            { Subject.Burning, "burning" },
            { Subject.Poisoning, "poison" },
            { Subject.Chill, "chill" },
            { Subject.Shock, "shock" },
            { Subject.Corrosion, "armour break" },
            { Subject.Impale, "impale" },
            { Subject.Staggering, "stagger" },
            { Subject.Ailment, "ailment" },
            { Subject.Area, "area" },
            { Subject.OfHealth, "health" },
            { Subject.OfStamina, "stamina" },
            { Subject.OfEitr, "eitr" },
            { Subject.OfShield, "rune shield" },
            { Subject.Swords, "sword" },
            { Subject.Knives, "knife" },
            { Subject.Clubs, "club" },
            { Subject.Polearms, "polearm" },
            { Subject.Spears, "spear" },
            { Subject.Axes, "axe" },
            { Subject.Bows, "bow" },
            { Subject.Crossbows, "crossbow" },
            { Subject.Staves, "staff" },
            { Subject.ElementalMagic, "elemental staff" },
            { Subject.BloodMagic, "blood staff" },
            { Subject.Scepters, "scepter" },
            { Subject.Traps, "trap" },
            { Subject.Fists, "fist" },
            { Subject.Pickaxes, "pickaxe" },
            { Subject.Bombs, "bomb" },
            { Subject.ThrownAmmo, "thrown ammunition" },
            { Subject.Torch, "torch" },
            { Subject.OneHanded, "one-handed" },
            { Subject.TwoHanded, "two-handed" },
            { Subject.Paired, "dual-wielding" },
            { Subject.Shooting, "shooting" },
            { Subject.Magical, "magical" },
            { Subject.Throwing, "throwing" },
            { Subject.Melee, "melee" },
            { Subject.Ranged, "ranged" },
            { Subject.Spell, "spell" },
            { Subject.Projectile, "projectile" },
            { Subject.Arrow, "arrow" },
            { Subject.Bolt, "bolt" },
            { Subject.Physical, "physical" },
            { Subject.Elemental, "elemental" },
            { Subject.Fire, "fire" },
            { Subject.Frost, "frost" },
            { Subject.Lightning, "lightning" },
            { Subject.Poison, "poison" },
            { Subject.Spirit, "spirit" },
            { Subject.Slashing, "slashing" },
            { Subject.Piercing, "piercing" },
            { Subject.Blunt, "blunt" },
            { Subject.Run, "running" },
            { Subject.Jump, "jump" },
            { Subject.Swim, "swimming" },
            { Subject.Sneak, "sneaking" },
            { Subject.Block, "block" },
            { Subject.Dodge, "dodge" },
            { Subject.Glide, "gliding" },
            { Subject.Fish, "fishing" },
            { Subject.Draw, "bow draw" },
            { Subject.ChargedAttack, "charged attack" },
            { Subject.Cast, "cast" },
            { Subject.Attack, "attack" },
            { Subject.AltAttack, "alternative attack" },
            { Subject.Chop, "chopping" },
            { Subject.Mine, "mining" },
            { Subject.Till, "cultivator" },
            { Subject.Reap, "scythe" },
            { Subject.Strike, "strike" },
            { Subject.Build, "building" },
            { Subject.Tool, "tool" },
            { Subject.TowerShield, "tower shield" },
            { Subject.Slam, "slam" },
            { Subject.Aftershock, "aftershock" },
            { Subject.Buckler, "buckler" },
            { Subject.Healing, "healing" },
            { Subject.Aura, "aura" },
            { Subject.Companion, "companion" },
            { Subject.Pet, "pet" },
            { Subject.Spore, "spore" },
            { Subject.IceCrystal, "ice crystal" },
            { Subject.Minion, "minion" },
            { Subject.Skeleton, "skeleton" },
            { Subject.ItemPotential, "potential" },
            { Subject.Ballista, "ballista" },
            { Subject.Construct, "construct" },
            { Subject.Bell, "Mountain Bell" },
            { Subject.SkillBoard, "skill board" },
            { Subject.Curse, "curse" },
            { Subject.CurseElements, "Broken Seals" },
            { Subject.CursePoison, "Rotten Blood" },
            { Subject.CurseSpirit, "Bared Soul" },
            { Subject.CurseEnfeeble, "Broken Will" },
            { Subject.CurseTime, "Norns' Fetters" },
            { Subject.CurseArmour, "Bared Steel" },
            { Subject.CurseStagger, "Trembling Bones" },
            { Subject.CurseBreak, "Shattered Mail" },
            { Subject.ParryResponse, "parry response" },
            { Subject.TimedBlock, "parry" },
            { Subject.PrimaryAttack, "primary attack" },
            { Subject.Trinket, "trinket" },
            { Subject.Ring, "ring" },
            { Subject.Prefixes, "prefix" },
            { Subject.Falloff, "effective range" },
            { Subject.SmallPassive, "small passive" },
            { Subject.Suffixes, "suffix" },
            { Subject.Self, "bearer" },
            { Subject.LinkedAlly, "linked ally" },
            { Subject.Channeling, "channeling" },
            { Subject.TwoHandedMelee, "two-handed melee" },
            { Subject.Repeated, "repeat" },
            { Subject.PhantomStrike, "phantom strike" },
            { Subject.EchoStrike, "echo strike" },
            { Subject.Mines, "mine" },
            { Subject.ChainSecond, "every second chained mine" },
            { Subject.AmmoSwitched, "switched-ammunition" },
            { Subject.AmmoRepeated, "repeated-ammunition" },
            { Subject.ChainLightning, "Chain Lightning" },
            { Subject.Immobilize, "immobilize" },
            { Subject.PathLinkWarden, "Fatebinder" },
            { Subject.PathGiantSlayer, "Giant Slayer" },
            { Subject.PathSeidman, "Seidman" },
            { Subject.PathDreng, "Dreng" },
            { Subject.PathVeidiman, "Veidiman" },
            { Subject.PathArtisan, "Artisan" },
            { Subject.PathNaverd, "Naverd" },
            { Subject.PathSurtVidir, "Surt-Vidir" },
            { Subject.PathRunereader, "Runereader" },
            { Subject.PathGraveRobber, "Grave Robber" },
            { Subject.PathTreasureHunter, "Treasure Hunter" },
            { Subject.PathGhostCaller, "Ghost-caller" },
            { Subject.PathPathfinder, "Pathfinder" },
            { Subject.ThreeFacesOfDelusion, "Three Faces of Delusion" },
            { Subject.Finder, "Wishbone" },
            { Subject.Demister, "Wisplight" }
        };

        /// <summary>
        /// Target wordings read only by Aim, in singular form with an article, as in "a boss" where
        /// names has "against bosses". It holds only Vs-prefixed subjects, and not all of them.
        /// VsForest, VsMountain, VsPlains and VsMistlands appear in names but not here, so for
        /// those Aim returns the names wording, such as "against mountain dwellers", under a
        /// "subject." key.
        /// </summary>
        private static readonly Dictionary<Subject, string> aim = new Dictionary<Subject, string>
        {
            { Subject.VsBleeding, "a bleeding enemy" },
            { Subject.VsFullLife, "a full life enemy" },
            { Subject.VsNear, "a nearby enemy" },
            { Subject.VsFar, "a distant enemy" },
            { Subject.VsTree, "a tree" },
            { Subject.VsOre, "ore" },
            { Subject.VsResource, "a tree or ore" },
            { Subject.VsBoss, "a boss" },
            { Subject.VsUndead, "the undead" },
            { Subject.VsAnimals, "a beast" },
            { Subject.VsDvergr, "a dvergr" },
            { Subject.VsSea, "a sea creature" },
            { Subject.VsStaggered, "a staggered target" },
            { Subject.VsLowLife, "a low life enemy" },
            { Subject.VsMagic, "a magic creature" },
            { Subject.VsRare, "a rare creature" },
            { Subject.VsUnique, "a unique creature" },
            { Subject.VsSneak, "an unaware target" },
            { Subject.VsWet, "a wet target" },
            { Subject.VsCursed, "a cursed target" },
            { Subject.VsImmobilized, "an immobilized target" },
            { Subject.VsElementalAilment, "an elementally ailing target" },
            { Subject.VsFrozen, "a frozen target" },
            { Subject.VsPoisoned, "a poisoned target" },
            { Subject.VsBurning, "a burning target" },
            { Subject.VsShocked, "a shocked target" },
            { Subject.VsMoving, "a moving target" },
            { Subject.VsBeech, "a beech" },
            { Subject.VsFir, "a fir" },
            { Subject.VsPine, "a pine" },
            { Subject.VsBirch, "a birch" },
            { Subject.VsOak, "an oak" },
            { Subject.VsArmourBroken, "an enemy with broken armour" },
            { Subject.VsRareOrUnique, "a rare or unique enemy" }
        };

        /// <summary>
        /// Read only by Tail and holds just Arrow and Bolt, whose names entries are the bare nouns
        /// "arrow" and "bolt"; every other subject's trailing phrase comes from the names table
        /// through Say.
        /// </summary>
        private static readonly Dictionary<Subject, string> with = new Dictionary<Subject, string>
        {
            { Subject.Arrow, "with arrows" },
            { Subject.Bolt, "with bolts" },
        };
    }
}
