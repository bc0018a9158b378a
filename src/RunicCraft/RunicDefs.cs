/*
 * Defines the catalogue of crafting modifiers and the queries over it. Each alloy carries a
 * predicate that decides whether forging with that alloy can pick an affix, judged from the
 * affix's families and from the stat and subjects of each of its mod lines. Retired alloys keep
 * their predicates, and the static constructor folds them into active alloys through Combined.
 * Glyph dust and divine-dust costs follow from their value class. Id lookups build dictionaries on
 * first use, while the retired-id set, the stock list and the combined predicates are fixed during
 * type initialisation, so the textual order of the static fields matters.
 */
using System;
using System.Collections.Generic;
using PassiveTree.Loot;

namespace PassiveTree.RunicCraft {
  // ---- modifier definitions ----

  public sealed class AlloyDef {
    /// <summary>
    /// Item id used by Alloy, IsModifier, CostOf and the stock list; it should be unique, because
    /// the lookup dictionary keeps only the last alloy with a given id.
    /// </summary>
    public string Id;
    /// <summary>
    /// Id of the ore item that ByOre and IsOre map back to this alloy; for a retired alloy,
    /// RetiredMaterials also sets this id aside.
    /// </summary>
    public string Ore;
    public string Name;
    public string OreName;
    public string Lore;
    public string OreLore;
    public string Art;
    public string OreArt;
    /// <summary>
    /// Reported as the potential cost by CostOf; every alloy in the catalogue sets it to 0.
    /// </summary>
    public int Cost;
    public int Weight;
    /// <summary>
    /// Reported as the dust cost by CostOf; alloys never report a divine-dust cost.
    /// </summary>
    public int Dust;
    /// <summary>
    /// Theme test over an affix definition. ForgeMatches and the Combined delegates call it without
    /// a null check, so every alloy must set it. Affixes whose lines name minions, companions,
    /// pets, ballistae or spores pass Barrow Silver. Most other alloys accept their broader general
    /// stats only when OfTheSummoned is false, which keeps summon-side affixes out of them.
    /// </summary>
    public Func<LootCatalog.AffixDef, bool> Matches;
    /// <summary>
    /// Set only by the static constructor, so that an active alloy also accepts what a retired
    /// alloy's Matches accepts; it stays null for every other alloy.
    /// </summary>
    internal Func<LootCatalog.AffixDef, bool> Combined;
    /// <summary>
    /// A retired alloy is left out of ActiveAlloys, the stock list and IsModifier, and ForgeMatches
    /// rejects everything for it; its entry and predicate remain reachable through Alloy and ByOre.
    /// </summary>
    public bool Retired;
    /// <summary>
    /// A retired alloy never matches. Otherwise an affix passes when the own predicate or the
    /// combined one accepts it; a null Combined gives null, which is not equal to true, so only
    /// Matches counts. Example: a fire affix fails Ember Steel (retired) but passes Elemental Alloy
    /// through its Combined.
    /// </summary>
    public bool ForgeMatches(LootCatalog.AffixDef definition)
      => !Retired && (Matches(definition) || Combined?.Invoke(definition) == true);
  }

  // A main glyph (action) or support (trigger / property pool).
  public sealed class GlyphDef {
    public string Id;
    public string Name;
    public string Effect;   // description shown in tooltips
    public string Lore;
    public string Art;
    public int Cost;
    public int Weight;
    public ValueClass Value;             // dust 5 / 10 / 15
    public Heightmap.Biome FirstBiome;
    public GlyphOp Op;                   // main glyphs
    public GlyphSupport Support;         // support glyphs
    /// <summary>
    /// A glyph counts as main when it has an operation; the catalogue sets either Op or Support on
    /// each entry, never both.
    /// </summary>
    public bool Main => Op != GlyphOp.None;
    /// <summary>
    /// Example: a Valuable glyph costs 10 dust; any value class other than Simple or Valuable costs
    /// 15.
    /// </summary>
    public int Dust => Value == ValueClass.Simple ? 5 : Value == ValueClass.Valuable ? 10 : 15;
    /// <summary>
    /// Divine dust follows the same value classes: Simple 0, Valuable 10, anything else 30; for
    /// example, the Glyph of Echo (Valuable) costs 10.
    /// </summary>
    public int Divine => Value == ValueClass.Simple ? 0 : Value == ValueClass.Valuable ? 10 : 30;
  }

  /// <summary>
  /// Static catalogue of alloys and glyphs with lookups, stock, costs and biome stages. Its field
  /// initialisers run in textual order: the Alloys list must exist before the retired-material set,
  /// and both lists before StockIds. The static constructor runs after all of them.
  /// </summary>
  public static class Defs {
    // ---- constants ----
    public const int   Potential = 65;
    public const int   BaseCost = 0;
    public const int   BaseDust = 30;
    public const float BaseCritChance = 0.05f;
    /// <summary>
    /// Item id of ordinary dust; this and DivineDust are the only non-modifier ids in the stock
    /// list and in Stockable.
    /// </summary>
    public const string Dust = "PT_AzuriteDust";
    public const string DivineDust = "PT_DivineAzuriteDust";

    public static readonly int[] SlotsByStage = { 1, 2, 3 };
    public const int MaxSlots = 4;

    // ---- alloys ----
    public static readonly List<AlloyDef> Alloys = new List<AlloyDef> {
      new AlloyDef { Id = "PT_AlloyEmberSteel", Retired = true, Ore = "PT_OreHotIron",
        Name = "Ember Steel", OreName = "Hot Iron Ore",
        Lore = "The forge's heat still breathes in the black metal.",
        OreLore = "Its cracks still glow, as if the ash beneath it never cooled.",
        Art = "ember-steel", OreArt = "hot-iron-ore", Cost = 0, Weight = 1000, Dust = 5,
        Matches = d => Fam(d, "fire") || Any(d, (s, o) => Has(o, Subject.Fire, Subject.Burning, Subject.VsBurning) || s == Stat.FireResistPct) },
      new AlloyDef { Id = "PT_AlloyRimeSteel", Retired = true, Ore = "PT_OreFrostIron",
        Name = "Rime Steel", OreName = "Frost Iron Ore",
        Lore = "A cold pattern shows through even on the glowing billet.",
        OreLore = "Rust-brown iron bound together by veins of blue ice.",
        Art = "rime-steel", OreArt = "frost-iron-ore", Cost = 0, Weight = 1000, Dust = 5,
        Matches = d => Fam(d, "frost") || Any(d, (s, o) => Has(o, Subject.Frost, Subject.Chill, Subject.VsFrozen, Subject.IceCrystal) || s == Stat.FrostResistPct || s == Stat.ColdResistPct) },
      new AlloyDef { Id = "PT_AlloyThunderCopper", Ore = "PT_OreThunderCopper",
        Name = "Elemental Alloy", OreName = "Thunder Copper Ore",
        Lore = "Its veins ring just before lightning strikes.",
        OreLore = "Copper nuggets laced with yellow forks of frozen lightning.",
        Art = "thunder-copper", OreArt = "thunder-copper-ore", Cost = 0, Weight = 900, Dust = 5,
        Matches = d => Fam(d, "lightning") || Any(d, (s, o) => Has(o, Subject.Lightning, Subject.Shock, Subject.Aftershock) || s == Stat.LightningResistPct || s == Stat.ShockStunChance) },
      new AlloyDef { Id = "PT_AlloyBogBronze", Ore = "PT_OreBogScrap",
        Name = "Bog Bronze", OreName = "Bog Scrap",
        Lore = "Green patina closes over the metal the way a mire closes over a footprint.",
        OreLore = "Rusted scraps the swamp has glued into one lump.",
        Art = "bog-bronze", OreArt = "bog-scrap", Cost = 0, Weight = 900, Dust = 5,
        Matches = d => Fam(d, "poison") || Any(d, (s, o) => Has(o, Subject.Poison, Subject.Poisoning, Subject.VsPoisoned, Subject.Corrosion) || s == Stat.PoisonResistPct) },
      new AlloyDef { Id = "PT_AlloyBarrowSilver", Ore = "PT_OreBarrowSilver",
        Name = "Barrow Silver", OreName = "Barrow Silver Ore",
        Lore = "The silver keeps a quiet echo of a funeral pyre.",
        OreLore = "Pale silver that glints like candlelight in a burial mound.",
        Art = "barrow-silver", OreArt = "barrow-silver-ore", Cost = 0, Weight = 450, Dust = 5,
        Matches = d => Fam(d, "spirit") || Any(d, (s, o) => s != Stat.AttrIntelligence
                                                           && Has(o, Subject.Spirit, Subject.VsUndead))
                                         || OfTheSummoned(d)
                                         || Any(d, (s, _) => Is(s, Stat.ModifierTransferPct, Stat.Limit,
                                                                 Stat.TamedDamagePct, Stat.AggressionPct)) },
      new AlloyDef { Id = "PT_AlloyWarSteel", Ore = "PT_OreScarletTin",
        Name = "War Steel", OreName = "Scarlet Tin Ore",
        Lore = "An alloy that knows both the blade and the weight of the hammer.",
        OreLore = "Tin turned scarlet by the blight mist. It stays red after the mist is gone.",
        Art = "war-steel", OreArt = "scarlet-tin-ore", Cost = 0, Weight = 900, Dust = 5,
        Matches = d => Fam(d, "physical", "attack", "critical", "stagger", "slash", "pierce", "blunt")
                       || Any(d, (s, o) =>
    (Has(o, Subject.Physical, Subject.Slashing, Subject.Piercing, Subject.Blunt, Subject.Bleeding,
          Subject.Impale, Subject.Staggering, Subject.VsBleeding, Subject.VsStaggered)
      || Is(s, Stat.AttackSpeedPct, Stat.MeleeAttackSpeedPct, Stat.CritChance, Stat.CritDamagePct,
            Stat.StaggerResistPct, Stat.BackstabPct, Stat.ExtraStrikes, Stat.KnockbackPct)
      || (s == Stat.DamagePct && !Elemental(o))
      || (!OfTheSummoned(d)
      && Is(s, Stat.AilmentBuildPct, Stat.AilmentDamagePct, Stat.AilmentEffectPct,
            Stat.AilmentDurationPct, Stat.OnslaughtChance, Stat.OnslaughtPowerPct,
            Stat.PhantomStrikeChance, Stat.AccuracyPct, Stat.BareHandDamagePct,
            Stat.BareHandDamageFlat, Stat.ImmobilizeChance, Stat.SplashDamagePct,
            Stat.BladeWaveChance, Stat.SeriesLimit)))) },
      new AlloyDef { Id = "PT_AlloyFlyingRune", Ore = "PT_OreArrowCopper",
        Name = "Flying Rune Alloy", OreName = "Arrow Copper Ore",
        Lore = "Runic veins meet in a single flying point.",
        OreLore = "Pale blue crystals push out of the rock like arrowheads.",
        Art = "flying-rune", OreArt = "arrow-copper-ore", Cost = 0, Weight = 600, Dust = 8,
        Matches = d => Fam(d, "projectile-count", "projectile-pierce", "projectile-chain", "projectile-bounce",
                               "fire-rate")
                       || Any(d, (s, o) => Has(o, Subject.Projectile, Subject.Arrow, Subject.Bolt,
                                                  Subject.Shooting, Subject.Throwing, Subject.Draw,
                                                  Subject.Falloff)
                               || Is(s, Stat.ProjectileSpeedPct, Stat.ExtraArrows, Stat.ExtraBolts,
                                     Stat.ExtraProjectiles, Stat.ProjectilePierceChance,
                                     Stat.ProjectileChainChance, Stat.ProjectileBounceChance,
                                     Stat.ProjectileChain, Stat.ProjectileBounce, Stat.ArrowRangePct,
                                     Stat.ReloadSpeedPct, Stat.DrawSpeedPct, Stat.BowDrawSpeedPct,
                                     Stat.LoadedBolts, Stat.FireRatePct, Stat.AdditionalProjectileChance,
                                     Stat.RefundChance)
                               || (!OfTheSummoned(d) && (Has(o, Subject.Bombs)
                                          || Is(s, Stat.ProjectilePierce, Stat.InstantActionChance,
                                                Stat.BlastRadiusPct, Stat.DoubleBlastChance)))) },
      new AlloyDef { Id = "PT_AlloyWhisperSilver", Ore = "PT_OreWhisperSilver",
        Name = "Whisper Silver", OreName = "Whisper Silver Ore",
        Lore = "An unfinished incantation can be heard in the cooling metal.",
        OreLore = "Violet light seeps through black glass, murmuring in the mist.",
        Art = "whisper-silver", OreArt = "whisper-silver-ore", Cost = 0, Weight = 650, Dust = 8,
        Matches = d => Fam(d, "magic", "ground", "infusion", "area", "duration")
                       || Any(d, (s, o) => (Has(o, Subject.Spell, Subject.Cast, Subject.Magical,
                                                  Subject.ElementalMagic, Subject.GroundEffect,
                                                  Subject.Infusion)
                               || Is(s, Stat.CastSpeedPct, Stat.EitrCostPct, Stat.AreaPct,
                                     Stat.DamageOverTimeMultiplier, Stat.EffectDurationPct,
                                     Stat.AbsorptionRatePct)
                               || (!OfTheSummoned(d) && (Has(o, Subject.Oil, Subject.AppliedOil,
                                                             Subject.Trinket)
                                   || Is(s, Stat.OilApplySpeedPct, Stat.TrinketDurationPct,
                                         Stat.EquipmentAffixEffectPct, Stat.BuffDurationPct,
                                         Stat.StatusDurationPct, Stat.AuraEffectPct,
                                         Stat.AuraLingerSeconds, Stat.GemLevel,
                                         Stat.SkillBoardCapacity, Stat.LinkRegenTransferPct,
                                         Stat.LinkRangePct, Stat.LinkAimAreaPct,
                                         Stat.LinkGraceSeconds, Stat.LinkDamageTransferPct,
                                         Stat.EffectivenessPct, Stat.SkillSpeedPct))))) },
      new AlloyDef { Id = "PT_AlloyBastion", Ore = "PT_OreHeavyTin",
        Name = "Bastion Alloy", OreName = "Heavy Tin Ore",
        Lore = "Its fracture looks like the masonry of an ancient fortress.",
        OreLore = "Dense grey tin, heavier than it has any right to be.",
        Art = "bastion-alloy", OreArt = "heavy-tin-ore", Cost = 0, Weight = 1000, Dust = 5,
        // Mitigation of every kind, including the rune shield and blocking.
        Matches = d => Fam(d, "defence", "armour", "evasion", "rune_shield", "block", "parry")
                       || Any(d, (s, o) => Has(o, Subject.Block)
                               || Is(s, Stat.ArmorPct, Stat.ArmorFlat, Stat.EvasionRatingPct,
                                     Stat.EvasionRating, Stat.ShieldFlat, Stat.ShieldPct,
                                     Stat.ShieldRegenPct, Stat.ShieldDelayPct, Stat.BlockPowerPct,
                                     Stat.ParryBonusPct, Stat.ParryRecoverPct, Stat.GlancingChance)
                               || (!OfTheSummoned(d)
                                   && Is(s, Stat.Thorns, Stat.ReflectPct, Stat.ElementalResistPct,
                                         Stat.ResistancePct, Stat.BlastResistPct, Stat.WetResistPct,
                                         Stat.AilmentResistPct, Stat.DamageTakenPct,
                                         Stat.UnarmedDamageTakenPct, Stat.KnockbackTakenPct,
                                         Stat.GlancingReductionPct, Stat.DodgeChance,
                                         Stat.DodgeSpeedPct, Stat.FortFlat, Stat.FortPct,
                                         Stat.FortEffectPct, Stat.WetEffectPct, Stat.DryingPct,
                                         Stat.StaggerRecoveryPct))) },
      new AlloyDef { Id = "PT_AlloyAncestral", Ore = "PT_OreRunebearingCopper",
        Name = "Ancestral Alloy", OreName = "Runebearing Copper Ore",
        Lore = "Every vein holds the memory of body, breath and will.",
        OreLore = "Copper seams with green patina and thin red cracks like faded runes.",
        Art = "ancestral-alloy", OreArt = "runebearing-copper-ore", Cost = 0, Weight = 1000, Dust = 5,
        // Body and breath: life, regeneration, cost, recoveries, drains, food and mead.
        Matches = d => Fam(d, "attribute", "health", "stamina", "eitr", "regeneration", "cost", "resource")
                       || Any(d, (s, o) => Is(s, Stat.AttrStrength, Stat.AttrDexterity, Stat.AttrIntelligence,
                               Stat.MaxHealthFlat, Stat.MaxHealthPct, Stat.MaxStaminaFlat,
                               Stat.MaxStaminaPct, Stat.MaxEitrFlat, Stat.MaxEitrPct,
                               Stat.HealthRegenPct, Stat.HealthRegenFlat, Stat.StaminaRegenPct,
                               Stat.EitrRegenPct, Stat.CostPct, Stat.Restore, Stat.LifestealPct,
                               Stat.ResourceLeechPct, Stat.SteadfastThresholdFlat, Stat.SteadfastReductionPct,
                               Stat.SteadfastRuneThreshold, Stat.SteadfastStaggerGuard, Stat.SteadfastGear)
                       || Fam(d, "endurance")
                       || (!OfTheSummoned(d) && (Has(o, Subject.FoodEffect, Subject.Mead, Subject.RestedBonus)
                               || Is(s, Stat.FoodPowerPct, Stat.ComfortFlat, Stat.RestedPowerPct,
                                     Stat.HealingEffectPct, Stat.ConsumedBrewEffectPct, Stat.PotionPowerPct,
                                     Stat.RageFlat, Stat.RageEffectPct, Stat.RageLossDelaySeconds,
                                     Stat.AdrenalineGainPct, Stat.AdrenalineDecayDelaySeconds,
                                     Stat.XpGainPct, Stat.DeathXpLossPct, Stat.HealthToShieldPct,
                                     Stat.ReservationEfficiencyPct, Stat.SpellLifestealPct)
                               || (s == Stat.DurationPct && !Has(o, Subject.Oil, Subject.AppliedOil, Subject.Trinket))))) },
      new AlloyDef { Id = "PT_AlloyWayfarer", Retired = true, Ore = "PT_OreWindTin",
        Name = "Wayfarer Alloy", OreName = "Wind Tin Ore",
        Lore = "Its sheen recalls a trail running over the pass.",
        OreLore = "Wind-scoured tin, light and bright as the open plains.",
        Art = "wayfarer-bronze", OreArt = "wind-tin-ore", Cost = 0, Weight = 700, Dust = 5,
        Matches = d => Fam(d, "movement", "jump", "carry")
                       || Any(d, (s, o) => Has(o, Subject.Run, Subject.Jump, Subject.Swim, Subject.Glide)
                               || Is(s, Stat.MoveSpeedPct, Stat.JumpPct, Stat.JumpRangePct,
                                     Stat.CarryWeightFlat, Stat.CarryCapacityPct, Stat.SwimSpeedPct,
                                     Stat.EquipmentMovePenaltyReductionPct, Stat.FallDamagePct)
                               || (!OfTheSummoned(d) && (Has(o, Subject.Build)
                                   || Is(s, Stat.NoisePct, Stat.StealthPct, Stat.CapacityPct, Stat.DurabilityPct,
                                         Stat.DurabilityLossPct, Stat.CraftDurabilityPct, Stat.BuildRangeFlat,
                                         Stat.BuildDurabilityPct, Stat.FishReelSpeedPct, Stat.FishBiteChance,
                                         Stat.ExtraChance, Stat.OneHitChance, Stat.TorchLightPct,
                                         Stat.RangePct)))) },
    };
    // Ids of the retired alloys and their ores.
    static readonly HashSet<string> retiredMaterials = RetiredMaterials();

    // ---- glyphs ----
    public static readonly List<GlyphDef> Glyphs = new List<GlyphDef> {
      new GlyphDef { Id = "PT_GlyphBrokkr", Name = "Glyph of Brokkr", Op = GlyphOp.Brokkr, Cost = 15, Weight = 10, Value = ValueClass.VeryValuable, FirstBiome = Heightmap.Biome.AshLands, Art = "brokkr",
        Effect = "+1 permanent quality; existing properties are kept",
        Lore   = "The hammer leaves a new layer of perfection in the metal." },
      new GlyphDef { Id = "PT_GlyphThreeKnots", Name = "Glyph of Three Knots", Support = GlyphSupport.ThreeKnots, Cost = 8, Weight = 140, Value = ValueClass.Valuable, FirstBiome = Heightmap.Biome.Meadows, Art = "three-knots",
        Effect = "Forging gives 4 properties instead of 6, one fewer on each side; the best available tier is twice as likely",
        Lore   = "Three runes hold their shape better than many weak signs." },
      new GlyphDef { Id = "PT_GlyphNorns", Name = "Glyph of the Norns", Support = GlyphSupport.Norns, Cost = 5, Weight = 100, Value = ValueClass.Simple, FirstBiome = Heightmap.Biome.BlackForest, Art = "norns",
        Effect = "Property values are rolled twice within their tier, the better roll is kept",
        Lore   = "Two threads of fate; the smith holds on to the better one." },
      new GlyphDef { Id = "PT_GlyphDepths", Name = "Glyph of the Depths", Support = GlyphSupport.Depths, Cost = 5, Weight = 80, Value = ValueClass.Valuable, FirstBiome = Heightmap.Biome.Swamp, Art = "depths",
        Effect = "Rare properties are three times as likely",
        Lore   = "Deep veins draw rare runes to them." },
      new GlyphDef { Id = "PT_GlyphEcho", Name = "Glyph of Echo", Support = GlyphSupport.Echo, Cost = 4, Weight = 100, Value = ValueClass.Valuable, FirstBiome = Heightmap.Biome.Mountain, Art = "echo",
        Effect = "35% chance to keep each other alloy and glyph of the action; this glyph is always spent",
        Lore   = "The echo of a hammer blow returns part of the metal." },
      new GlyphDef { Id = "PT_GlyphVoid", Name = "Glyph of the Void", Op = GlyphOp.Void, Cost = 35, Weight = 5, Value = ValueClass.VeryValuable, FirstBiome = Heightmap.Biome.DeepNorth, Art = "void",
        Effect = "{runic.void.chance} chance to add a phantom socket beyond the item's socket limit; each phantom socket the item already has divides the chance by {runic.void.falloff}",
        Lore   = "The metal leaves room for one more rune." },
      new GlyphDef { Id = "PT_GlyphMemory", Name = "Glyph of Memory", Support = GlyphSupport.Memory, Cost = 10, Weight = 50, Value = ValueClass.VeryValuable, FirstBiome = Heightmap.Biome.Plains, Art = "memory",
        Effect = "Forging keeps one random existing property",
        Lore   = "One old sign survives the fire." },
      new GlyphDef { Id = "PT_GlyphUnbindPrefix", Name = "Unbinding Glyph of Prefixes", Op = GlyphOp.RemovePrefix, Cost = 5, Weight = 500, Value = ValueClass.Simple, FirstBiome = Heightmap.Biome.Swamp, Art = "remove-prefix",
        Effect = "Removes one random prefix",
        Lore   = "It unties the first knot of the runic weave." },
      new GlyphDef { Id = "PT_GlyphUnbindSuffix", Name = "Unbinding Glyph of Suffixes", Op = GlyphOp.RemoveSuffix, Cost = 5, Weight = 500, Value = ValueClass.Simple, FirstBiome = Heightmap.Biome.Swamp, Art = "remove-suffix",
        Effect = "Removes one random suffix",
        Lore   = "It unties the last knot of the runic weave." },
      new GlyphDef { Id = "PT_GlyphCleansing", Name = "Glyph of Cleansing", Op = GlyphOp.Cleansing, Cost = 10, Weight = 500, Value = ValueClass.Simple, FirstBiome = Heightmap.Biome.BlackForest, Art = "cleansing",
        Effect = "Removes all prefixes and suffixes; everything else on the item is kept",
        Lore   = "The heat wipes away the old weave and leaves a base for a new design." },
      new GlyphDef { Id = "PT_GlyphSifting", Name = "Sifting Glyph", Op = GlyphOp.Sifting, Cost = 10, Weight = 300, Value = ValueClass.VeryValuable, FirstBiome = Heightmap.Biome.Plains, Art = "sifting",
        Effect = "Removes one property of the weakest tier",
        Lore   = "The weakest rune is the first to yield to the heat." },
      new GlyphDef { Id = "PT_GlyphTempering", Name = "Glyph of Tempering", Support = GlyphSupport.Tempering, Cost = 10, Weight = 250, Value = ValueClass.Valuable, FirstBiome = Heightmap.Biome.Mistlands, Art = "tempering",
        Effect = "During forging, roll the tier of each new property matching a selected alloy 2 times and keep the best tier.",
        Lore   = "The alloy sings under the hammer." },
      new GlyphDef { Id = "PT_GlyphLastHeat", Name = "Glyph of the Last Heat", Support = GlyphSupport.LastHeat, Cost = 20, Weight = 35, Value = ValueClass.VeryValuable, FirstBiome = Heightmap.Biome.Mistlands, Art = "last-heat",
        Effect = "During forging, roll the tier of each new property matching a selected alloy 3 times and keep the best tier.",
        Lore   = "The alloy sings under the hammer." },
      new GlyphDef { Id = "PT_GlyphDelay", Name = "Glyph of Delay", Support = GlyphSupport.Delay, Cost = 2, Weight = 300, Value = ValueClass.Simple, FirstBiome = Heightmap.Biome.Mountain, Art = "delay",
        Effect = "30% chance not to spend the action's potential",
        Lore   = "Part of the heat freezes between the hammer's blows." },
      new GlyphDef { Id = "PT_GlyphAscension", Name = "Glyph of Ascension", Op = GlyphOp.Ascension, Cost = 10, Weight = 150, Value = ValueClass.Simple, FirstBiome = Heightmap.Biome.Swamp, Art = "ascension",
        Effect = "+5 item level, up to the supported limit", 
        Lore   = "It opens the metal to more intricate runic patterns." },
      new GlyphDef { Id = "PT_GlyphReinforcement", Name = "Reinforcing Glyph", Op = GlyphOp.Reinforcement, Cost = 5, Weight = 800, Value = ValueClass.Simple, FirstBiome = Heightmap.Biome.BlackForest, Art = "reinforcement",
        Effect = "Maximum durability ×1.25, again with every use; wear is kept as a share",
        Lore   = "It binds the material with an invisible runic weave." }
    };

    // The merchant's stock.
    public static readonly List<string> StockIds = Build();

    public static IEnumerable<AlloyDef> ActiveAlloys {
      get {
        // Lazy iteration in list order, re-checked on every enumeration; retired alloys are
        // skipped.
        foreach (var alloy in Alloys) if (!alloy.Retired) yield return alloy;
      }
    }

    // Alloy and ore ids set aside: no longer forged or stocked.
    static HashSet<string> RetiredMaterials() {
      // Built once, during field initialisation, so changes to Retired made later are not seen by
      // RetiredMaterial.
      var retired = new HashSet<string>();
      foreach (var alloy in Alloys) if (alloy.Retired) {
        // Both the alloy id and its ore id go in, so a retired ore item is recognised as well as
        // the alloy.
        retired.Add(alloy.Id);
        retired.Add(alloy.Ore);
      }
      return retired;
    }
    /// <summary>
    /// True for the ids of retired alloys and their ores only; active alloys, glyphs and unknown
    /// ids give false.
    /// </summary>
    public static bool RetiredMaterial(string id) => retiredMaterials.Contains(id);
    public static AlloyDef Alloy(string id) {
      // The dictionary is built on first call. The static constructor already triggers this, so
      // later calls normally find it filled.
      if (alloyById == null) {
        alloyById = new Dictionary<string, AlloyDef>();
        // Retired alloys are indexed too, and a repeated id would leave only the later entry.
        foreach (var alloy in Alloys) alloyById[alloy.Id] = alloy;
      }
      // A null id is answered before the lookup because Dictionary rejects null keys; an unknown
      // id also gives null.
      return id != null && alloyById.TryGetValue(id, out var a) ? a : null;
    }
    public static GlyphDef Glyph(string id) {
      // Same lazy pattern as the alloy dictionary; a repeated glyph id would keep the later entry.
      if (glyphById == null) {
        glyphById = new Dictionary<string, GlyphDef>();
        foreach (var glyph in Glyphs) glyphById[glyph.Id] = glyph;
      }
      return id != null && glyphById.TryGetValue(id, out var g) ? g : null;
    }
    public static bool IsModifier(string id) {
      var alloy = Alloy(id);
      // An alloy id counts only while not retired, and otherwise the id must name a glyph.
      // Example: "PT_AlloyEmberSteel" gives false, "PT_GlyphEcho" gives true, and an ore id gives
      // false because it is neither.
      return alloy == null ? Glyph(id) != null : !alloy.Retired;
    }
    public static bool IsOre(string id) {
      // Linear scan over all alloys, retired included, so a retired ore is still an ore here while
      // RetiredMaterial also reports it.
      foreach (var alloy in Alloys) if (alloy.Ore == id) return true;
      return false;
    }
    public static AlloyDef ByOre(string ore) {
      // Returns the first alloy in list order whose ore matches, which may be a retired alloy; an
      // id no alloy names as its ore gives null.
      foreach (var alloy in Alloys) if (alloy.Ore == ore) return alloy;
      return null;
    }

    /// <summary>
    /// Runs as the initialiser of StockIds, after Alloys and Glyphs have been filled; the list is
    /// not rebuilt later.
    /// </summary>
    static List<string> Build() {
      var ids = new List<string>();
      // Order of the stock: active alloys in list order, then every glyph in list order, then
      // ordinary dust, then divine dust. Retired alloys and all ores are left out.
      foreach (var alloy in ActiveAlloys) ids.Add(alloy.Id);
      foreach (var glyph in Glyphs) ids.Add(glyph.Id);
      ids.Add(Dust);
      ids.Add(DivineDust);
      return ids;
    }

    /// <summary>
    /// Accepts exactly the ids that the stock list holds: the two dust ids, active alloys and
    /// glyphs.
    /// </summary>
    public static bool Stockable(string id) => id == Dust || id == DivineDust || IsModifier(id);

    // Potential and dust requirements
    public static void CostOf(string id, out int potential, out int dust, out int divine) {
      // Every output starts at zero, so an unknown id reports no cost at all.
      potential = 0; dust = 0; divine = 0;
      var alloy = Alloy(id);
      // Alloys take precedence over glyphs and are priced even when retired; divine dust stays 0.
      // Example: Elemental Alloy gives potential 0, dust 5, divine 0.
      if (alloy != null) { potential = alloy.Cost; dust = alloy.Dust; return; }
      var glyph = Glyph(id);
      // Example: the Glyph of Brokkr (VeryValuable) gives potential 15, dust 15, divine 30.
      if (glyph != null) { potential = glyph.Cost; dust = glyph.Dust; divine = glyph.Divine; }
    }

    /// <summary>
    /// Ranks biomes in progression order from 0 to 7; this ranks a glyph's FirstBiome, for example
    /// the Glyph of the Void in the Deep North is stage 7.
    /// </summary>
    public static int Stage(Heightmap.Biome b) {
      switch (b) {
        case Heightmap.Biome.Meadows: return 0;
        case Heightmap.Biome.BlackForest: return 1;
        case Heightmap.Biome.Swamp: return 2;
        case Heightmap.Biome.Mountain: return 3;
        case Heightmap.Biome.Plains: return 4;
        case Heightmap.Biome.Mistlands: return 5;
        case Heightmap.Biome.AshLands: return 6;
        case Heightmap.Biome.DeepNorth: return 7;
        // Any biome not listed, including the ocean or combined biome flags, falls back to 0, the
        // same as the Meadows.
        default: return 0;
      }
    }

    /// <summary>
    /// Applies the test to each mod line of the affix and stops at the first line that passes; an
    /// affix with no lines gives false. OfTheSummoned is built on this, so a single minion-related
    /// line marks the whole affix.
    /// </summary>
    static bool Any(LootCatalog.AffixDef d,
                    Func<Stat, Subject[], bool> row) {
      foreach (var line in d.Mods) {
        // The shape's subject list overrides the line's own only when the shape is present and
        // non-empty. Example: a line with its own subjects {Fire} and shape subjects {Arrow} is
        // judged as Arrow only.
        var overs = line.HasShape && line.Shape.Overs?.Length > 0 ? line.Shape.Overs : line.Overs;
        // A missing subject list becomes an empty array, so predicates can call Has and
        // Array.IndexOf without null checks.
        if (row(line.Stat, overs ?? new Subject[0])) return true;
      }
      return false;
    }
    static bool Fam(LootCatalog.AffixDef d, params string[] f) {
      // True if the affix has any one of the listed families; the comparison is exact string
      // equality, so case must match.
      foreach (var k in f) if (Array.IndexOf(d.Families, k) >= 0) return true;
      return false;
    }
    static bool Has(Subject[] o, params Subject[] s) {
      // True if the two subject lists share at least one entry; an empty list on either side gives
      // false.
      foreach (var k in s) if (Array.IndexOf(o, k) >= 0) return true;
      return false;
    }
    /// <summary>
    /// Membership test of one stat against the listed stats.
    /// </summary>
    static bool Is(Stat st, params Stat[] s) => Array.IndexOf(s, st) >= 0;

    // Minions, companions, animal pets, summoned turrets and entities.
    static bool OfTheSummoned(LootCatalog.AffixDef d) => Any(d, (_, o) => Has(o, Subject.Minion,
      Subject.Companion, Subject.Pet, Subject.Ballista, Subject.Spore));
    /// <summary>
    /// Spirit and the elemental ailments count too, so War Steel accepts a plain DamagePct line
    /// only when it has none of these subjects.
    /// </summary>
    static bool Elemental(Subject[] o) => Has(o, Subject.Fire, Subject.Frost, Subject.Lightning, Subject.Poison,
      Subject.Spirit, Subject.Burning, Subject.Chill, Subject.Shock, Subject.Poisoning);
    /// <summary>
    /// Left without an initialiser so that the static constructor's calls fill it and nothing
    /// resets it afterwards.
    /// </summary>
    static Dictionary<string, AlloyDef> alloyById;
    static Dictionary<string, GlyphDef> glyphById;

    /// <summary>
    /// Runs after every field initialiser, so the alloys are listed and the lookup works. Any id
    /// here that is missing from Alloys would throw during type initialisation and make the whole
    /// class unusable.
    /// </summary>
    static Defs() {
      // Fire and frost themes from the two retired steels now pass through the Elemental Alloy.
      // The retired alloys are looked up again on each call, and their Matches are used directly,
      // because their own ForgeMatches always rejects.
      Alloy("PT_AlloyThunderCopper").Combined = d => Alloy("PT_AlloyEmberSteel").Matches(d) || Alloy("PT_AlloyRimeSteel").Matches(d);
      // Movement, carry and utility themes of the retired Wayfarer Alloy pass through the
      // Ancestral Alloy; this captures the Wayfarer delegate as it is at initialisation.
      Alloy("PT_AlloyAncestral").Combined = Alloy("PT_AlloyWayfarer").Matches;
    }
  }
}
