/*
 * Gives each stat identifier a fixed integer through a single enum, Stat, whose underlying type is
 * int because none is declared. Every member carries an explicit value, so the number, not where a
 * name is declared, is what a Stat is. Members are grouped loosely by topic, and several sit far
 * from their numeric neighbours. The values have gaps, and three names are aliases sharing a value
 * with another member. Nothing here runs; if a Stat is ever held as its integer, changing a
 * member's number changes what that integer means.
 */
namespace PassiveTree
{
    /// <summary>
    /// C# accepts two members with the same explicit value without any error or warning, so a new
    /// member's number has to be checked against every value in use; the largest at present is
    /// XpRate at 2050. Moving a declaration between groups changes nothing at run time as long as
    /// its number stays the same.
    /// </summary>
    public enum Stat
    {
        /// <summary>
        /// default(Stat) is 0, which is MaxHealthFlat, so an unset Stat field, a new array of Stat
        /// or a failed parse result reads as MaxHealthFlat, not as a missing stat.
        /// </summary>
        MaxHealthFlat = 0, MaxHealthPct = 1, MaxStaminaFlat = 2, MaxStaminaPct = 3, MaxEitrFlat = 4, MaxEitrPct = 5,
        /// <summary>
        /// The values run without a break from 0 to EitrRegenPct at 8 and then jump to 12. Casting
        /// a gap number such as 9 to Stat still compiles and yields a value with no name:
        /// Enum.IsDefined returns false for it and ToString returns "9".
        /// </summary>
        HealthRegenPct = 6, StaminaRegenPct = 7, EitrRegenPct = 8, DamagePct = 12, AttackSpeedPct = 19,
        StunChance = 20, OnslaughtChance = 21, OnslaughtPowerPct = 22, BuffDurationPct = 23, StatusDurationPct = 24,
        CritChance = 25, CritDamagePct = 26, BackstabPct = 37, AilmentDurationPct = 46, KnockbackPct = 61, LifestealPct = 62,
        ExtraProjectiles = 64, ProjectilePierce = 65, ProjectileChain = 66, ProjectileSpeedPct = 68,
        /// <summary>
        /// Dmg_Pickaxes and Spd_Pickaxes sit side by side at 72 and 73, unlike the other weapons,
        /// whose damage and speed members are split into two runs.
        /// </summary>
        DrawSpeedPct = 69, Dmg_Pickaxes = 72, Spd_Pickaxes = 73, ShockStunChance = 79, AilmentResistPct = 80,
        /// <summary>
        /// For the seven weapons that have both kinds, the speed member is the damage member plus
        /// 11: Dmg_Swords 92 pairs with Spd_Swords 103, and Dmg_Unarmed 98 with Spd_Unarmed 109.
        /// Bows, Crossbows, ElementalMagic and BloodMagic take Dmg_ values 99 to 102 and have no
        /// Spd_ member in this range.
        /// </summary>
        Dmg_Swords = 92, Dmg_Knives = 93, Dmg_Clubs = 94, Dmg_Polearms = 95, Dmg_Spears = 96, Dmg_Axes = 97, Dmg_Unarmed = 98,
        Dmg_Bows = 99, Dmg_Crossbows = 100, Dmg_ElementalMagic = 101, Dmg_BloodMagic = 102,
        Spd_Swords = 103, Spd_Knives = 104, Spd_Clubs = 105, Spd_Polearms = 106, Spd_Spears = 107, Spd_Axes = 108, Spd_Unarmed = 109,

        /// <summary>
        /// From ArmorFlat at 110 to RunStaminaPct at 131, every number has a name, across this
        /// group and the two that follow.
        /// </summary>
        ArmorFlat = 110, ArmorPct = 111, DamageTakenPct = 112,
        FireResistPct = 113, FrostResistPct = 114, PoisonResistPct = 115,
        LightningResistPct = 116, ElementalResistPct = 117, ColdResistPct = 118, WetResistPct = 119, DryingPct = 120, BlockPowerPct = 121, ParryBonusPct = 122, StaggerResistPct = 123,

        DodgeChance = 124, ThornsPct = 125, UnarmedDamageTakenPct = 126,
        MoveSpeedPct = 127, JumpPct = 128, SwimSpeedPct = 129, FallDamagePct = 130, RunStaminaPct = 131,

        /// <summary>
        /// After RunStaminaPct at 131, the next value is EitrCostPct at 139, so 132 to 138 have no
        /// names.
        /// </summary>
        EitrCostPct = 139, NoisePct = 140, StealthPct = 141, CarryWeightFlat = 142,
        ExploreRadiusPct = 143, PickupRangePct = 144, TamingSpeedPct = 145, FeedDurationPct = 146, BreedChancePct = 147,
        TamedDamagePct = 148, HunterDropChance = 149, ArrowRangePct = 150, AccuracyPct = 151, BuildRangeFlat = 152, ComfortFlat = 153,
        /// <summary>
        /// 155 is skipped between ExtraHarvestChance and MassPickupRadius.
        /// </summary>
        ExtraHarvestChance = 154, MassPickupRadius = 156,
        BuildDurabilityPct = 157, FoodPowerPct = 158, PotionDurationPct = 159, SailSpeedPct = 160, SailControlPct = 161, CartPullPct = 162,

        /// <summary>
        /// 163 and 164 are skipped after CartPullPct at 162.
        /// </summary>
        FoodDurationPct = 165, RestedDurationPct = 166, XpGainPct = 167,

        GrowSpeedPct = 168, CropYieldChance = 169,

        // Armour and shields
        ShieldFlat = 170, ShieldPct = 171, GlancingChance = 172,

        // Bombs
        BlastRadiusPct = 174, DoubleBlastChance = 176, BombMine = 177,

        // Fishing
        FishBiteChance = 180, FishStaminaPct = 181, ExtraFishChance = 182,

        ExtraPickupChance = 184,
        CraftDurabilityPct = 186, SmeltSpeedPct = 187, CookSpeedPct = 188,
        FermentSpeedPct = 189, ExtraBarChance = 190, NoOvercook = 191,

        /// <summary>
        /// After GlideLow at 194, the values jump to ParryRecoverPct at 201.
        /// </summary>
        AreaPct = 192, PlantWild = 193, GlideLow = 194,

        // Parry/Block
        ParryRecoverPct = 201, ParryStunArea = 202, ParryThorns = 203,

        ThornsElemental = 210, UnarmedMightScale = 215, BareHandDamagePct = 216, CraftFromChests = 219,
        MassRepair = 220, MassPlant = 221, PushDoors = 222, AutoRefuel = 223, HoneyYieldPct = 224, WoodDropChance = 225,
        OreDropChance = 226, DualShield = 227, HealthRegenFlat = 228, PortalMetal = 229, SleepByFire = 230, DualUtility = 231,

        DodgeSpeedPct = 232, TorchBurnPct = 233, PotionPowerPct = 234, SowWild = 235, FoodCraftPct = 236, MeadKeepPct = 237,
        DeathPin = 238, ComfortWoodChance = 243, ComfortHarvestChance = 245,

        /// <summary>
        /// AttrMight, AttrFinesse and AttrSpirit each have a second name declared later with the
        /// identical value. So a Dictionary keyed by Stat treats both names as one key, a switch
        /// cannot list both as separate case labels, and Enum.ToString for 246 may return either
        /// name. UnarmedMightSkill is 731, far from its neighbours here; Enum.GetValues sorts by
        /// value, so it comes after LedgeClimb at 730.
        /// </summary>
        AttrMight = 246, AttrFinesse = 247, AttrSpirit = 248, UnarmedMightSkill = 731, DoubleJump = 249, Glide = 250, SafeFall = 251,
        UnarmedGather = 252, UnarmedToolTier = 253, Slide = 254,

        PlantCrowding = 255,

        CastSpeedPct = 258, MeleeAttackSpeedPct = 260,
        /// <summary>
        /// Each weapon gets a block of four numbers: CritChance is 264 + 4k for the k-th weapon in
        /// declaration order, followed by CritDamage, StunChance and Stagger. For example, Axes is
        /// k = 5, giving 284, 285, 286 and 287. The series runs unbroken to Stagger_Traps at 327,
        /// which is k = 15.
        /// </summary>
        CritChance_Swords = 264, CritDamage_Swords = 265, StunChance_Swords = 266, Stagger_Swords = 267,
        CritChance_Knives = 268, CritDamage_Knives = 269, StunChance_Knives = 270, Stagger_Knives = 271,
        CritChance_Clubs = 272, CritDamage_Clubs = 273, StunChance_Clubs = 274, Stagger_Clubs = 275,
        CritChance_Polearms = 276, CritDamage_Polearms = 277, StunChance_Polearms = 278, Stagger_Polearms = 279,
        CritChance_Spears = 280, CritDamage_Spears = 281, StunChance_Spears = 282, Stagger_Spears = 283,
        CritChance_Axes = 284, CritDamage_Axes = 285, StunChance_Axes = 286, Stagger_Axes = 287,
        CritChance_Unarmed = 288, CritDamage_Unarmed = 289, StunChance_Unarmed = 290, Stagger_Unarmed = 291,
        CritChance_Bows = 292, CritDamage_Bows = 293, StunChance_Bows = 294, Stagger_Bows = 295,
        CritChance_Crossbows = 296, CritDamage_Crossbows = 297, StunChance_Crossbows = 298, Stagger_Crossbows = 299,
        CritChance_ElementalMagic = 300, CritDamage_ElementalMagic = 301, StunChance_ElementalMagic = 302, Stagger_ElementalMagic = 303,
        CritChance_BloodMagic = 304, CritDamage_BloodMagic = 305, StunChance_BloodMagic = 306, Stagger_BloodMagic = 307,
        CritChance_Pickaxes = 308, CritDamage_Pickaxes = 309, StunChance_Pickaxes = 310, Stagger_Pickaxes = 311,

        /// <summary>
        /// BareHands continues the four-number series at 312 to 315 and is a separate set of values
        /// from Unarmed at 288 to 291, so nothing stored under one is found under the other.
        /// </summary>
        CritChance_BareHands = 312, CritDamage_BareHands = 313, StunChance_BareHands = 314, Stagger_BareHands = 315,
        CritChance_Bombs = 316, CritDamage_Bombs = 317, StunChance_Bombs = 318, Stagger_Bombs = 319,
        CritChance_Scepters = 320, CritDamage_Scepters = 321, StunChance_Scepters = 322, Stagger_Scepters = 323,
        CritChance_Traps = 324, CritDamage_Traps = 325, StunChance_Traps = 326, Stagger_Traps = 327,

        // Weapon-category stats
        Dmg_OneHanded = 328, Spd_OneHanded = 329, Cost_OneHanded = 330,
        /// <summary>
        /// Each weapon category takes three numbers in the order Dmg_, Spd_, Cost_, starting at 328
        /// + 3k: OneHanded is 328 to 330, and TwoHanded is 331 to 333.
        /// </summary>
        Dmg_TwoHanded = 331, Spd_TwoHanded = 332, Cost_TwoHanded = 333,
        Dmg_Paired = 334, Spd_Paired = 335, Cost_Paired = 336,
        /// <summary>
        /// Shooting has no Spd_ member, so 338 has no name; the three-number pattern resumes with
        /// Magical at 340 and ends with Cost_Traps at 351.
        /// </summary>
        Dmg_Shooting = 337, Cost_Shooting = 339,
        Dmg_Magical = 340, Spd_Magical = 341, Cost_Magical = 342,
        Dmg_Throwing = 343, Spd_Throwing = 344, Cost_Throwing = 345,
        Dmg_Scepters = 346, Spd_Scepters = 347, Cost_Scepters = 348,
        Dmg_Traps = 349, Spd_Traps = 350, Cost_Traps = 351,

        MeadPowerPct = 352, OilPowerPct = 353, OilKeepPct = 354, EquipmentMovePenaltyReductionPct = 355,

        OilOnFists = 356,

        OilOnClubs = 357, KnifeAltThrow = 358, ThrownReturnOnImpact = 359, ThrownReturnOnKill = 360, OilOnMove = 361,
        Spd_Torch = 363, BombReturnBlast = 364, CraftNoRoof = 366, SmallTailwindChance = 367,
        ShieldBlockThorns = 373, ParryDoubleThorns = 374, HiveSpeedPct = 375, WaterMelee = 376,

        /// <summary>
        /// ExtraArrows, ExtraBolts and ExtraArrowsKeystone are values distinct from
        /// ExtraProjectiles at 64, so reading one of them never picks up an amount stored under
        /// another.
        /// </summary>
        ExtraArrows = 383, ExtraBolts = 384, ExtraArrowsKeystone = 387, BowDrawSpeedPct = 388, ThornsPoison = 390,
        FoodNoDecay = 391, FoodPhysicalPerHealth = 392, FoodSpeedPerStamina = 393, FoodElementalPerEitr = 394, RawFoodSafe = 395,
        BuildCostReductionPct = 396, BuildRainReductionPct = 397, FloorAsRoof = 398,
        WoodcuttingSpeedPct = 400, MiningSpeedPct = 401, GatheringSpeedPct = 402,
        ComfortWoodcuttingSpeedPct = 403, TreeOneHitChance = 404, DoubleTreeCritChance = 405,
        OreBlockOneHitChance = 407, MineAreaDamagePct = 408, CultivatorStaminaPct = 416,
        DoubleFoodChance = 417, CorrosionStun = 420, CorrosionThorns = 421, DemolishRefundPct = 422,
        BleedWhileMoving = 424, KnockbackStagger = 425, KnockbackWave = 426,
        RestedPowerPct = 427, RestedHoneyPerStack = 436, RestedFishPerStack = 439, BeeComfortPct = 440,
        PickaxeStaminaPct = 441, PoisonHealthPct = 443,

        StationReachPct = 446, TorchLightPct = 447, MapExchange = 448, TorchAsClub = 449, TorchComfortFlat = 450,
        GlideCloud = 451, GlideStorm = 452, GlideRain = 453, GlideWetStorm = 454, GlideHarvest = 455,
        CooldownPct = 456, BombDrop = 457, NonProjDamagePct = 458, BlastResistPct = 459,
        /// <summary>
        /// The Cost_ members follow the weapon order of the Dmg_ run but leave out Unarmed, so
        /// there is no fixed offset between them. Dmg_Axes 97 maps to Cost_Axes 465, a gap of 368,
        /// while Dmg_Bows 99 maps to Cost_Bows 466, a gap of 367.
        /// </summary>
        Cost_Swords = 460, Cost_Knives = 461, Cost_Clubs = 462, Cost_Polearms = 463, Cost_Spears = 464,
        Cost_Axes = 465, Cost_Bows = 466, Cost_Crossbows = 467, Cost_ElementalMagic = 468, Cost_BloodMagic = 469,
        JumpRangePct = 470, ProjectileBounce = 474,
        /// <summary>
        /// The Cells members named here run from 475 to 481 without a break; CellsArrows is 526 and
        /// sits outside that run.
        /// </summary>
        CellsWood = 475, CellsStone = 476, CellsHarvest = 477, CellsGame = 478, CellStacks = 479, CellsBars = 480, CellsForage = 481,
        ReloadSpeedPct = 491, TreeFallDamagePct = 492, ChopAreaDamagePct = 493,
        WildSeedChance = 494, TreeTierOneHit = 495, OreTierOneHit = 496, OreWeightPct = 497, SeriesLimit = 498,

        BareHandDamageFlat = 499, SpellLifestealPct = 501, ArrowRecoverChance = 502,
        PlantAnyBiome = 503, ShipRepairAnywhere = 504, ShipRemoveAnywhere = 505, HuntTracks = 506,
        TrackRunSpeedPct = 507, FireComfortFlat = 508, StationRangePct = 509,
        /// <summary>
        /// Dmg_Staves is 512, while its critical-strike pair, CritChance_Staves and
        /// CritDamage_Staves, is 539 and 540, outside the four-number weapon series.
        /// </summary>
        MinionDamagePct = 511, Dmg_Staves = 512, AilmentDamagePct = 523, FistDash = 524, FoodExtraChance = 525,
        CellsArrows = 526, ForageWeightless = 527, InventorySlotsFlat = 528, TrailStride = 529, DeathGrave = 530,
        ShipDamageTakenPct = 531, FoodCraftDurationPct = 532, FoodCraftNoDecay = 533,
        FishTreasureChance = 534, BeeQueenChance = 535, OilExtraChance = 536, ShipAnchor = 537,
        ThornsBurstPct = 538, CritChance_Staves = 539, CritDamage_Staves = 540,
        ForageSense = 542, OreSense = 543, BleedBurstPct = 544, RuneSight = 545,
        /// <summary>
        /// The category critical-strike pairs are CritChance at 547 + 2k and CritDamage one higher,
        /// in the order OneHanded, TwoHanded, Paired, Shooting, Magical, Throwing. For example,
        /// Shooting is k = 3, giving 553 and 554. Scepters and Traps have no pair in this range;
        /// their critical-strike values are in the 320 to 327 blocks.
        /// </summary>
        VolleyShotgun = 546, CritChance_OneHanded = 547, CritDamage_OneHanded = 548,
        CritChance_TwoHanded = 549, CritDamage_TwoHanded = 550, CritChance_Paired = 551, CritDamage_Paired = 552,
        CritChance_Shooting = 553, CritDamage_Shooting = 554, CritChance_Magical = 555, CritDamage_Magical = 556,
        CritChance_Throwing = 557, CritDamage_Throwing = 558,

        ReflectPct = 559, ShieldRegenPct = 560, RefundChance = 561,
        CostPct = 562, Conversion = 563,
        /// <summary>
        /// GainAsExtra is 727 even though it is declared between Conversion at 563 and
        /// AilmentBuildPct at 564, so declaration order does not follow the numbers.
        /// </summary>
        GainAsExtra = 727, ProvokeOnHit = 728, AilmentBuildPct = 564,
        /// <summary>
        /// Thorns at 567 and ThornsPct at 125 are separate values, as are Restore here and
        /// RestoreOverTime at 1780.
        /// </summary>
        Limit = 565, ChargeHit = 566, Thorns = 567, Restore = 568, RageFlat = 569, RagePct = 570, FortFlat = 571, FortPct = 572,
        ExtraChance = 573, ShieldDelayPct = 574, HealthToShieldPct = 575, RegenToShield = 576, SoulVessel = 577,
        DeathXpLossPct = 578, FishReelSpeedPct = 579, ChargeNextAttack = 580,
        SplashDamagePct = 581, WeakSpotRatePct = 582, WeakSpotCount = 583, WeakSpotSizePct = 584,
        /// <summary>
        /// WeakSpotSameDeposit takes 726, not the next number after WeakSpotTimePct at 585.
        /// </summary>
        WeakSpotTimePct = 585, WeakSpotDoubleOre = 586, WeakSpotSameDeposit = 726,
        /// <summary>
        /// Values 721 to 732 are spread across several groups: UnarmedMightSkill, GainAsExtra,
        /// ProvokeOnHit, WeakSpotSameDeposit, these two members and the run ending in EveryDoor.
        /// Numbers chosen near them need checking against all of these.
        /// </summary>
        GatherOnTheMove = 729, LedgeClimb = 730,

        ChopSeriesSpeedPct = 587, ChopSeriesWindowPct = 588, ChopSeriesLog = 589,
        RepairRadiusFlat = 590, ArmorCraftDurabilityPct = 591, ArmorCraftSpeedPct = 592,
        ArmorExtraLevelChance = 593, ArmorSaveChance = 594, BaitSaveChance = 595, BarCapacityFlat = 596,
        BrewSaveChance = 597, BuildSaveChance = 598, BuiltShipHandlingPct = 599, BuiltShipSpeedPct = 600,
        ChestQuantityPct = 601, ChestRarityPct = 602, ChoppingWeightPct = 603, CookSaveChance = 604,
        CorpseRunPct = 605, DungeonPickupExtraChance = 606, ExtraLevelChance = 607, FletchExtraChance = 608,
        FletchSaveChance = 609, FletchSpeedPct = 610, ForageCapacityFlat = 611, GameCapacityFlat = 612,
        GameWeightPct = 613, HarvestCapacityFlat = 614, HarvestWeightPct = 615, HoneyFoodPct = 616, ItemRarityPct = 617,
        LightFuelPct = 618, MeadCapacityFlat = 619, OilCapacityFlat = 620, OreCapacityFlat = 621, RuneSightRangePct = 622,
        SeedSaveChance = 623, ShipSaveChance = 624, ShipSwimCostPct = 625, SmeltingWeightPct = 626, SpinSpeedPct = 627,
        TailwindPct = 628, ThreadExtraChance = 629, WeaponCraftDurabilityPct = 630, WeaponCraftSpeedPct = 631,
        WeaponSaveChance = 632, WoodCapacityFlat = 633,
        OreSight = 634, DungeonSight = 635, ChestSight = 636, ChestsBuilding = 637, ChestsWeapons = 638, ChestsArmor = 639,
        ChestsAmmo = 640, ChestsCooking = 641, ChestsBrewing = 642, RareSight = 643, ShoalSight = 644, HarborMark = 645,
        NamedHerd = 646, TreasureMap = 647, OpenAirCellar = 648, DoubleBatch = 649, BrewmastersEye = 650, TasteTest = 651,
        AgedMead = 652, StrongCask = 653, LineKeeper = 654, SeaLegs = 655, DeepCast = 656, QuickHaul = 657, NativeBait = 658,
        BatchCook = 659, KitchenBell = 660, DoublePick = 661, NightForager = 662, TrailRunner = 663, DryDock = 664,
        StormKeel = 665, DeepHold = 666, LightFrame = 667, Weatherproof = 668, TimberLuck = 669, CleanFelling = 670,
        GuidedFall = 671, AncientGrain = 672, SeedScatter = 673, HiddenVein = 674, SmeltedLode = 675, Cascade = 676,
        HuginsFlight = 677, MastersMark = 678, FittedSet = 679, BalancedBlade = 680, PaddedFit = 681, AutoRepair = 682,
        ChestFeed = 683, LoomChain = 684, Salvage = 685, SalvageArmor = 686, QuickReplant = 687, BedWatch = 688, Irrigation = 689,
        Scarecrow = 690, FieldDressing = 691, CleanKill = 692, PackHunter = 693, Bait = 694, HerdCall = 695, BeastPortal = 696,
        StableKeeper = 697, HoneyStores = 698, WinterHive = 699, WildflowerMeadow = 700, SwarmSplit = 701, GuardBees = 702,
        HiveChain = 703, NightWalker = 704, FieldPortal = 705, BoundGear = 706, WeatherSense = 707, WayOut = 708,
        Breadcrumbs = 709, SecondSweep = 710, BeltLantern = 711, Snacking = 712, DoublePot = 713, Whetstones = 714,
        Cuttings = 715, AnySaddle = 716, AnyBeast = 717, DraftAnimals = 718, ItemQuantityPct = 719, ReturnPath = 720,
        /// <summary>
        /// EveryDoor is 732 but is declared before AmmoCapacityFlat at 721.
        /// </summary>
        EveryDoor = 732, AmmoCapacityFlat = 721, ParryReflectProjectile = 722, ShipSalvageFloat = 723, WallJump = 724, WeightPct = 725,

        /// <summary>
        /// 733 and 742 are unnamed gaps around QuickMark and CraftLevelChance.
        /// </summary>
        QuickMark = 734, BeastCarry = 735, StumpBreaker = 736, BuildForbidden = 737, TidyPack = 738,
        CapacityFlat = 739, SaveChance = 740, WorkSpeedPct = 741, CraftLevelChance = 743,
        DurationPct = 744, PotencyPct = 745, RangePct = 746, QuantityPct = 747, RarityPct = 748, OneHitChance = 749,
        /// <summary>
        /// 760 is skipped between WetEffectPct at 759 and LinkAimAreaPct at 761.
        /// </summary>
        StrikeTargets = 750, LightningWetChainChance = 751, LightningChainRadiusFlat = 752, EvasionRating = 753, EvasionRatingPct = 754, EquipmentAffixEffectPct = 755, EquipmentDefenceConversionPct = 756, EquipmentQuiverBolts = 757, EquipmentQuiverImpulse = 758, WetEffectPct = 759, LinkAimAreaPct = 761,
        LinkDamageTransferPct = 762, LinkRegenTransferPct = 763, ModifierTransferPct = 764, ReservationEfficiencyPct = 765, AftershockChance = 766,
        RageGain = 767, RageEffectPct = 768, RageLossDelaySeconds = 769, RageLossRatePct = 770,
        SporeOnImpact = 771, FreeDualWield = 772, ShieldThrow = 773, ResistancePct = 774, MasterySlot = 775,
        AdrenalineGainPct = 776, AdrenalineDecayDelaySeconds = 777, FortEffectPct = 778, TrinketDurationPct = 779,
        AuraEffectPct = 780, AuraLingerSeconds = 781, LinkGraceSeconds = 782, LinkRangePct = 783,
        /// <summary>
        /// MasteryGlancing1 is 789 and MasterySlot is 775, both outside the block of mastery
        /// members that follows.
        /// </summary>
        ExtraStrikes = 784, StrikeCritDouble = 785, StrikeFocusFire = 786, SporeRelay = 787, HeavyGrip = 788, MasteryGlancing1 = 789,
        GlancingReductionPct = 790, SteadfastThresholdFlat = 791, SteadfastReductionPct = 792,
        SteadfastStaggerGuard = 793, SteadfastRuneThreshold = 794, StaggerRecoveryPct = 795, KnockbackTakenPct = 796,
        HealingEffectPct = 797, ConsumedBrewEffectPct = 798, ConsumedBrewDurationPct = 799, AppliedOilEffectPct = 800,
        AppliedOilDurationPct = 801, OilApplySpeedPct = 802, CarryCapacityPct = 803, AilmentEffectPct = 804,
        AilmentSource = 805, JumpFromSprint = 806, SprintGuard = 807, MovementCharge = 808,
        JumpDodgeCarry = 809, Levitation = 810, AirCastRecoil = 811, DrawHover = 812, DrawStoredAim = 813,
        CrossbowRecoilMovement = 814, KnockbackInvert = 815, CrystalOnFreeze = 816, CrystalOnColdKill = 817,
        CrystalObstacle = 818, CrystalImpact = 819, ProjectileChainCreated = 820, ProjectileReturn = 821,
        ProjectileWallChain = 822, BombBounceBurst = 823, BombSticky = 824, ConcealedKill = 825, StealthDodge = 826,
        ThornsToArrow = 827, MinionSharedGuard = 828, MinionLastStand = 829, SpellBlockAnchor = 830,
        // ---- Mastery pages ----
        MasteryAdrenaline1 = 831, MasteryAdrenaline2 = 832, MasteryAftershock1 = 833, MasteryAilmentres1 = 834, MasteryAilmentres2 = 835,
        /// <summary>
        /// The mastery members from MasteryAdrenaline1 to MasteryTower2 take every number from 831
        /// to 897, in declaration order, and InvertWetResourcePenalties continues at 898. A numeric
        /// range of 831 to 897 therefore covers each of them but misses MasteryGlancing1 and
        /// MasterySlot.
        /// </summary>
        MasteryAlternative1 = 836, MasteryAlternative2 = 837, MasteryArea1 = 838, MasteryArea2 = 839, MasteryArmourattacks1 = 840,
        MasteryArmourbreak2 = 841, MasteryAttrs1 = 842, MasteryAttrs2 = 843, MasteryAuras1 = 844, MasteryAuras2 = 845,
        MasteryBleed1 = 846, MasteryBleed2 = 847, MasteryBlock1 = 848, MasteryBlock2 = 849, MasteryCarry1 = 850, MasteryCarry2 = 851,
        MasteryCharged1 = 852, MasteryCleanse1 = 853, MasteryCleanse2 = 854, MasteryClubs2 = 855, MasteryComfort1 = 856, MasteryComfort2 = 857,
        MasteryCompanions1 = 858, MasteryEvasion1 = 859, MasteryEvasion2 = 860, MasteryFed2 = 861, MasteryFire1 = 862, MasteryFort1 = 863,
        MasteryFort2 = 864, MasteryGlancing2 = 865, MasteryHealing1 = 866, MasteryHealing2 = 867, MasteryHealth1 = 868, MasteryIgnite1 = 869,
        MasteryIgnite2 = 870, MasteryLink2 = 871, MasteryLink3 = 872, MasteryMead1 = 873, MasteryMead2 = 874, MasteryMelee2 = 875,
        MasteryOils3 = 876, MasteryOnehand1 = 877, MasteryOnehand2 = 878, MasteryParry2 = 879, MasteryPickaxes1 = 880, MasteryPickaxes2 = 881,
        MasteryPushres1 = 882, MasteryPushres2 = 883, MasteryReflect1 = 884, MasteryResists1 = 885, MasteryRested2 = 886, MasterySlam1 = 887,
        MasterySlam2 = 888, MasterySlam3 = 889, MasteryStagger1 = 890, MasteryStagger2 = 891, MasteryStaggerres1 = 892, MasteryStaggerres2 = 893,
        MasteryStamina1 = 894, MasteryStamina2 = 895, MasteryTower1 = 896, MasteryTower2 = 897, InvertWetResourcePenalties = 898,
        AlwaysBurning = 899, ThornsContact = 900, CritNoBonus = 901, EvasionToArmour = 902, ThrowInventoryBomb = 903,
        AllProjectilesReturn = 904, EffectDurationPct = 905, MinionInstability = 906, PenetrationPct = 907,
        EquipmentSlots = 908, TrinketHandSlot = 909, TrinketAura = 910, LinkAdrenaline = 911, LinkPersistence = 912, LinkNearby = 913,
        LinkSpectralWeapon = 914, LinkTransferPct = 915, WeaponThrow = 916, InstantActionChance = 917, ChargeApplicability = 918,
        ResourceLeechPct = 919, JewelReveal = 920, ReloadWhileMoving = 921, RepeatChance = 922, SubclassReveal = 923,
        ItemQualityBonus = 924, EikthyrChainChance = 925, EikthyrWetStrike = 926, PhantomStrikeChance = 927, PhantomStrikeChain = 928,
        ProcChainChancePct = 929, ChargedEffectDoubleChance = 930, GuardAttackTeleportBehind = 931,
        /// <summary>
        /// Values run from 925 to 934, then jump to PortalWeb at 960. Within 935 to 959, only 937
        /// has a name, HealthRegenTickRatePct, which is declared further on.
        /// </summary>
        RepeatDelaySeconds = 932, ImmobilizeChance = 933, ImmobilizeDeathBurst = 934, PortalWeb = 960,
        AzuriteSight = 961, DivineVeinChance = 962, GoldlightGate = 963,
        CooldownRecoveryPct = 964, AdditionalProjectileChance = 965, ProjectilePierceChance = 966,
        /// <summary>
        /// 965 to 968 give chance-based versions of the projectile counts, as values separate from
        /// ExtraProjectiles, ProjectilePierce, ProjectileChain and ProjectileBounce.
        /// </summary>
        ProjectileChainChance = 967, ProjectileBounceChance = 968,

        /// <summary>
        /// HealthRegenTickRatePct is 937, inside the 925 to 968 range declared before it;
        /// RecipeMaterialsPct then jumps to 1100.
        /// </summary>
        HealthRegenTickRatePct = 937, RecipeMaterialsPct = 1100, DivineChance = 1101, AffixTierPct = 1102,
        AffixTierUpChance = 1103, AffixMaxRollChance = 1104, PortalRemoveAnywhere = 1105, PortalRelics = 1106,
        SkillSpeedPct = 1107, DurabilityPct = 1108, DurabilityLossPct = 1109, Quarrying = 1110,
        KillExplosionChance = 1140, KillExplosionShare = 1141, MaxHealthHitChance = 1142, MaxHealthHitShare = 1143, RetortField = 1144,
        ResistanceCap = 1145, SalvageReturnChance = 1146, MagicPurse = 1147, VacuumChest = 1148,
        ChargeEveryNth = 1160, GiantLeap = 1161, LeapDistancePct = 1162, HeavyLanding = 1163, GroundFissure = 1164, EarthMemory = 1165,
        PinAgainstWall = 1166, AggressionPct = 1180, AirRainCloud = 1191, Deathless = 1192,
        DamageOverTimeMultiplier = 1200, CreateGround = 1201, AbsorbGround = 1202, AbsorptionRatePct = 1203,
        LoadedBolts = 1204, FireRatePct = 1205, Reload = 1206,
        CarefulBuilder = 1207, UninterruptedEvasion = 1208, EffectivenessPct = 1209,
        /// <summary>
        /// From 1230 the numbers skip up to VenomReserve at 1420, and the groups that follow each
        /// start at their own round number.
        /// </summary>
        CritMultiplierAsDot = 1230, OnlyCritsAfflict = 1231, DamageOverTimeSpeedPct = 1240, VenomReserve = 1420,
        VenomSqueeze = 1421, SerpentBrood = 1422, ShedSkin = 1423, TwoFangs = 1424, QuietFever = 1425, GatherBitterness = 1426,
        EchoThrusts = 1440, EchoRush = 1441, MeasuredThrust = 1442, ParryEcho = 1443, ThrustRetreat = 1444, EchoAnchor = 1445, EchoRetarget = 1446,
        /// <summary>
        /// LinkUnbroken is 1480, between GuardStepIn at 1447 and ResonanceCharges at 1460, so it is
        /// neither part of the 1440 run nor the 1460 run.
        /// </summary>
        GuardStepIn = 1447, LinkUnbroken = 1480, ResonanceCharges = 1460, ResonanceConcord = 1461, ElementAttunement = 1462,
        FlameMemory = 1463, QuietStorm = 1464, ResonantMantle = 1465, PatternShift = 1466,
        /// <summary>
        /// The 1400 run is declared after the 1460 run, and later groups alternate between 1500s
        /// and 1600s, so Enum.GetValues lists these members in a different order from their
        /// declarations.
        /// </summary>
        FarShot = 1400, SingleShot = 1401, Overdraw = 1402, AutoRelease = 1403, ShotStride = 1404, AimAloft = 1405, SpectralArcher = 1406,
        SpectreDescends = 1407, ReturnVolley = 1408, SkyVolley = 1409, ManifestedForm = 1560, MuspelheimReflection = 1561,
        NiflheimReflection = 1562, DenseReflection = 1563, ShadeReturn = 1564, PartialPresence = 1565, DoubleMarked = 1566, StepBeyond = 1567,
        BloodForFear = 1500, PastTheLastLine = 1501, UnbowedHead = 1502, FirstTaste = 1503, FrenzyUnbound = 1504, UnfinishedFight = 1505,
        RedCovenant = 1506, TearTheIron = 1507, OpenWound = 1508, TemperedOnFoe = 1509, TwinFangs = 1510,
        StormRide = 1600, SkyReach = 1601, ThunderWill = 1602, ConductiveFlesh = 1603, SkySplit = 1604, ThunderVictory = 1605,
        StormEcho = 1606, RainWard = 1607, BottleInHand = 1520, ShatterVenom = 1521, LastDrop = 1522, Coupage = 1523, GiftThrow = 1524,
        PassingCup = 1525, CaskAging = 1526, FeastDebt = 1527, BackCellar = 1528, EndlessFeast = 1529, TipsyCourage = 1530,
        ForgeHost = 1540, ForgeOrder = 1541, ForgeGuard = 1542, ForgeRally = 1543, ForgeQuench = 1544, ForgeMasterwork = 1545,
        ForgeMend = 1546, ForgeInherit = 1547, ForgeKinship = 1548,
        AimSpeedPct = 1580, SiegeOrder = 1581, SiegeSalvo = 1582, IronFooting = 1583, FieldForge = 1584, RatchetBlow = 1585,
        FrameRunes = 1586, TautCharge = 1587, RidesOnHead = 1588, CapacityUnlimited = 1589,
        PierceRamp = 1640, DelayPct = 1641, CellRotation = 1642, Hex = 1700,
        /// <summary>
        /// RestoreOverTime through ShieldDelayFlat use every number from 1780 to 1798.
        /// </summary>
        RestoreOverTime = 1780, Recoup = 1781, Prime = 1782, Consume = 1783, InvertWet = 1784, LeechRatePct = 1785,
        LeechToShield = 1786, Backlash = 1787, IgnoreWetWeakness = 1788, RechargeStart = 1789, RecoveryGuard = 1790, ShieldWear = 1791,
        Transfer = 1792, OverflowToShield = 1793, ShieldSpend = 1794, SpentShieldToHit = 1795, Linkable = 1796, LinkCeiling = 1797,
        /// <summary>
        /// PotentialOverdraft at 1250 and Unbreakable at 1290 sit among much larger numbers, and
        /// from MapExtra at 1900 to XpRate at 2050 every number has a name.
        /// </summary>
        ShieldDelayFlat = 1798, PotentialOverdraft = 1250, Unbreakable = 1290, MapExtra = 1900, MapStars = 1901, MapRockfall = 1902,
        /// <summary>
        /// AlternateOverride, HitRelay and ReservedShare are 1810 to 1812, interrupting the 1900
        /// run, which SourceShare resumes at 1908.
        /// </summary>
        MapUniqueSure = 1903, Execute = 1904, InstantChance = 1905, SlowImmunity = 1906, Unhealable = 1907, AlternateOverride = 1810,
        HitRelay = 1811, ReservedShare = 1812, SourceShare = 1908, FromDamageShare = 1909, EnchantFirstBlood = 1910,
        EnchantRhythm = 1911, EnchantCruelEye = 1912, EnchantAnvil = 1913, EnchantShade = 1914, EnchantLastBreath = 1915,
        EnchantAnsweringHeat = 1916, EnchantRime = 1917, EnchantGrounding = 1918, EnchantAntidote = 1919, EnchantLightStep = 1920,
        /// <summary>
        /// CapacityPct at 1927 is a separate value from CarryCapacityPct at 803 and from
        /// CapacityFlat and CapacityUnlimited.
        /// </summary>
        DefencesPct = 1921, BloodReserve = 1922, SteadfastGear = 1923, RestedHeld = 1924, DeferredBlows = 1925, LoneThrall = 1926, CapacityPct = 1927,
        // Stats the code reads that had no value yet; the attribute names are the older names of Might, Finesse and Spirit.
        AttrStrength = AttrMight, AttrDexterity = AttrFinesse, AttrIntelligence = AttrSpirit,
        /// <summary>
        /// From 1928 to 2050, the numbers follow the alphabetical order of the names with no gaps,
        /// so a new member cannot be slotted in here without renumbering; the next free number
        /// above is 2051.
        /// </summary>
        AilmentBuildByCritMulti = 1928, AilmentDamageByCritChance = 1929, AilmentEffectByCritChance = 1930,
        /// <summary>
        /// AttackSpeed at 1931 is a separate value from AttackSpeedPct at 19. Likewise, MaxStamina,
        /// MoveSpeed, SwimSpeed and HpRegenPercent are separate values from MaxStaminaFlat,
        /// MoveSpeedPct, SwimSpeedPct and HealthRegenPct, so an amount stored under one is never
        /// found under the other.
        /// </summary>
        AttackSpeed = 1931, AttrAugury = 1932, AttrFerocity = 1933, AttrPrescience = 1934, BladeWaveChance = 1935,
        BloodWard = 1936, BombDamagePct = 1937, BondBeam = 1938, Bonebreaker = 1939, BuffChance = 1940,
        CannotDeal = 1941, CarrionCall = 1942, ChampionCall = 1943, ChargedSplash = 1944, ChopSpeedPct = 1945,
        CommandCharge = 1946, CorruptChance = 1947, Curse = 1948, Cyclone = 1949, Degeneration = 1950, Disengage = 1951,
        DominatingBlow = 1952, EchoSpike = 1953, EitrToShieldPct = 1954, ElementModChance = 1955, EnchantRiposte = 1956,
        EnergyGainPct = 1957, EnergyKeepChance = 1958, ExtraPieces = 1959, Fireball = 1960, FirstSwarm = 1961,
        FirstSwarmHostile = 1962, FlockForm = 1963, FlockFormGreater = 1964, FlockNest = 1965, FlockRoad = 1966,
        FlockShots = 1967, ForkChance = 1968, Fracture = 1969, Gale = 1970, GemLevel = 1971, GhostVolley = 1972,
        GroundPound = 1973, HitCadence = 1974, HomeRespawnRate = 1975, HpRegenPercent = 1976, IgnitesWith = 1977,
        Immunity = 1978, ItemDurabilityPct = 1979, JavelinBurst = 1980, LowHealthThreshold = 1981,
        MagicAttackSpeedPct = 1982, MaxStamina = 1983, MightyBlow = 1984, MineSpeedPct = 1985, MoveSpeed = 1986,
        NestJewelEffect = 1987, NestNoUniques = 1988, NornGates = 1989, NorthernOrbs = 1990, PeckOnYourHits = 1991,
        PeckSplash = 1992, Polevault = 1993, PortalSaturation = 1994, Quake = 1995, QuickSwap = 1996,
        /// <summary>
        /// RenounceDexterity, RenounceIntelligence and RenounceStrength have their own values, 2001
        /// to 2003, and are not aliases of AttrFinesse, AttrSpirit or AttrMight.
        /// </summary>
        RapidThrusts = 1997, RavensVeil = 1998, RecallThrow = 1999, RendingLine = 2000, RenounceDexterity = 2001,
        RenounceIntelligence = 2002, RenounceStrength = 2003, RestingHeldInFight = 2004, RimeVolley = 2005,
        ShieldFromHealthPct = 2006, ShieldGainLock = 2007, ShieldRechargeSeconds = 2008, ShieldRegenFlat = 2009,
        ShieldToArmour = 2010, ShieldToSpellPhysical = 2011, ShieldToStagger = 2012, SiegeEngine = 2013, Siphon = 2014,
        SkillBoardCapacity = 2015, Smite = 2016, SoulLantern = 2017, SoulLanterns = 2018, SpellSpeedPct = 2019,
        Stability = 2020, StaffBaseDamagePct = 2021, StaffShield = 2022, Staggen = 2023, SwarmCall = 2024,
        /// <summary>
        /// Transfers at 2029 and Transfer at 1792 are separate members, as are SoulLantern and
        /// SoulLanterns at 2017 and 2018.
        /// </summary>
        SwimSpeed = 2025, ThunderScatter = 2026, ThunderThrust = 2027, Thunderfall = 2028, Transfers = 2029,
        TreeDamageInstead = 2030, TreeDamageToElemental = 2031, UniqueOneRing = 2032, VeilAsShield = 2033,
        VeilBase = 2034, VeilFromFlat = 2035, VeilFromIncrease = 2036, VeilFromRecharge = 2037, VeilFromRegen = 2038,
        VeilOnBlock = 2039, VeilOnHit = 2040, VeilOnKill = 2041, VeilOnParry = 2042, VeilRegenFlat = 2043,
        VeilRegenPct = 2044, VeilRetention = 2045, VeilThreshold = 2046, VeilWhenHit = 2047, WeaponsHighestAttr = 2048,
        WildRoots = 2049, XpRate = 2050,
        /// <summary>
        /// MaxHitLoss and InheritDefences are declared last, but their values, 1690 and 1691, fall
        /// between CellRotation at 1642 and Hex at 1700, so they sort there in Enum.GetValues.
        /// </summary>
        MaxHitLoss = 1690, InheritDefences = 1691,
    }
}
