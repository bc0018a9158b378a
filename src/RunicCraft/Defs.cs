/*
 * Holds the fixed tables of Runic Craft: alloys that each carry a predicate over loot affixes,
 * glyphs that either name an operation or bend one as support, the dust ids and a few shared
 * constants. Id lookups go through two dictionaries built lazily on the first call from the static
 * lists, while ore lookups scan the alloy list directly. CostOf turns an id into its potential,
 * dust and divine-dust prices, checking alloys before glyphs. The alloy predicates rely on small
 * private helpers that test an affix's families, stats and subjects. StockIds is filled from both
 * lists while the class initializes.
 */
using System;
using System.Collections.Generic;
using PassiveTree.Loot;

namespace PassiveTree.RunicCraft
{
    /// <summary>
    /// An alloy pairs an ore id with the id of the alloy it yields. IsOre and ByOre search by Ore,
    /// while Alloy looks up by Id.
    /// </summary>
    public sealed class AlloyDef
    {
        public string Id, Ore, Name, OreName, Lore, OreLore, Art, OreArt;
        /// <summary>
        /// CostOf reads Cost as potential and Dust as dust directly from these fields, unlike
        /// glyphs, whose dust is derived from Value; every shown alloy has Cost 0 and Dust 5 or 8.
        /// </summary>
        public int Cost, Weight, Dust;
        /// <summary>Which affixes the alloy is about.</summary>
        public Func<LootCatalog.AffixDef, bool> Matches;
    }

    /// <summary>
    /// A glyph's dust and divine prices are not stored but computed from Value, so changing Value
    /// also changes what CostOf reports for it.
    /// </summary>
    public sealed class GlyphDef
    {
        public string Id, Name, Effect, Lore, Art;
        public int Cost, Weight;
        public ValueClass Value;
        public Heightmap.Biome FirstBiome;
        /// <summary>Op == None makes this a support glyph.</summary>
        public GlyphOp Op;
        /// <summary>What a support glyph bends about its operation; None on ordinary glyphs.</summary>
        public GlyphSupport Support;
        /// <summary>
        /// True for glyphs that name an operation; the support entries in Glyphs set only Support
        /// and leave Op at its default.
        /// </summary>
        public bool Main => Op != GlyphOp.None;
        /// <summary>
        /// Simple costs 5 dust, Valuable 10, and any other class 15; Glyph of the Void, which is
        /// VeryValuable, costs 15.
        /// </summary>
        public int Dust => Value == ValueClass.Simple ? 5 : Value == ValueClass.Valuable ? 10 : 15;
        /// <summary>
        /// Simple glyphs need no divine dust, Valuable ones 10 and any other class 30; Glyph of
        /// Delay needs 0 and Glyph of Brokkr 30.
        /// </summary>
        public int Divine => Value == ValueClass.Simple ? 0 : Value == ValueClass.Valuable ? 10 : 30;
    }

    /// <summary>
    /// Runic Craft defines: the alloys, the glyphs, the dusts and the costs.
    /// </summary>
    public static class Defs
    {
        public const int Potential = 65;
        public const int BaseCost = 0;
        public const int BaseDust = 30;
        public const float BaseCritChance = 0.05f;
        /// <summary>
        /// The two dust ids have no def: Stockable accepts them and StockIds lists them, but CostOf
        /// reports zero for both.
        /// </summary>
        public const string Dust = "PT_AzuriteDust";
        public const string DivineDust = "PT_DivineAzuriteDust";
        public const int MaxSlots = 4;
        public static readonly int[] SlotsByStage = { 1, 2, 3 };

        /// <summary>
        /// Calls row for each mod of the affix with its stat and its subject list, and returns on
        /// the first true; an affix with no mods gives false.
        /// </summary>
        private static bool Any(LootCatalog.AffixDef d, Func<Stat, Subject[], bool> row)
        {
            foreach (var m in d.Mods)
            {
                // The shape's subjects replace the mod's own only when a shape exists and lists at
                // least one subject; otherwise the mod's Overs are used.
                var overs = m.HasShape && m.Shape.Overs != null && m.Shape.Overs.Length != 0 ? m.Shape.Overs : m.Overs;
                // A null subject list becomes an empty array, so row and Has never receive null
                // and simply find no subject.
                if (row(m.Stat, overs ?? new Subject[0])) return true;
            }
            return false;
        }
        /// <summary>
        /// True when any named family appears in the affix's Families, compared as exact strings;
        /// passing no families gives false.
        /// </summary>
        private static bool Fam(LootCatalog.AffixDef d, params string[] families)
        {
            foreach (var f in families) if (Array.IndexOf(d.Families, f) >= 0) return true;
            return false;
        }
        /// <summary>
        /// True when any requested subject appears in o; an empty request or an empty o gives
        /// false.
        /// </summary>
        private static bool Has(Subject[] o, params Subject[] subjects)
        {
            foreach (var s in subjects) if (Array.IndexOf(o, s) >= 0) return true;
            return false;
        }
        private static bool Is(Stat st, params Stat[] stats) => Array.IndexOf(stats, st) >= 0;
        /// <summary>
        /// Covers the elemental damage kinds and their ailments; War Steel uses it so that
        /// elemental DamagePct is left to the elemental alloys.
        /// </summary>
        private static bool Elemental(Subject[] o) => Has(o, Subject.Fire, Subject.Frost, Subject.Lightning, Subject.Poison, Subject.Spirit,
            Subject.Burning, Subject.Chill, Subject.Shock, Subject.Poisoning);

        /// <summary>
        /// The table is built on the first call and reused, so Alloys must be complete before any
        /// lookup, and later edits to the list are not seen. A null id returns null before
        /// TryGetValue, which would throw on a null key; an unknown id also returns null.
        /// </summary>
        public static AlloyDef Alloy(string id)
        {
            if (alloyById == null) alloyById = Build(Alloys, a => a.Id);
            return id != null && alloyById.TryGetValue(id, out var d) ? d : null;
        }
        /// <summary>
        /// Works the same way as Alloy, over Glyphs and with its own lazily built table.
        /// </summary>
        public static GlyphDef Glyph(string id)
        {
            if (glyphById == null) glyphById = Build(Glyphs, g => g.Id);
            return id != null && glyphById.TryGetValue(id, out var d) ? d : null;
        }
        /// <summary>
        /// An id counts when either table knows it; a null id gives false, because both lookups
        /// return null for it.
        /// </summary>
        public static bool IsModifier(string id) => Alloy(id) != null || Glyph(id) != null;
        /// <summary>
        /// Scans Alloys on every call instead of using a table. Ids are compared with ==, so the
        /// match is exact and case-sensitive, and null matches none of the shown alloys because
        /// each sets Ore.
        /// </summary>
        public static bool IsOre(string id)
        {
            foreach (var a in Alloys) if (a.Ore == id) return true;
            return false;
        }
        /// <summary>The alloy an ore produces.</summary>
        public static AlloyDef ByOre(string ore)
        {
            // If two alloys ever shared an ore, the first in list order would win; an unknown ore
            // gives null.
            foreach (var a in Alloys) if (a.Ore == ore) return a;
            return null;
        }

        /// <summary>
        /// Both tables stay null until the first Alloy or Glyph call fills them.
        /// </summary>
        private static Dictionary<string, AlloyDef> alloyById;
        private static Dictionary<string, GlyphDef> glyphById;
        /// <summary>
        /// Later items overwrite earlier ones with the same key, so a duplicated id resolves to the
        /// last entry in the list.
        /// </summary>
        private static Dictionary<string, T> Build<T>(List<T> items, Func<T, string> key)
        {
            var d = new Dictionary<string, T>();
            foreach (var x in items) d[key(x)] = x;
            return d;
        }

        /// <summary>
        /// Fills StockIds with alloy ids in list order, then glyph ids, then the plain and divine
        /// dust ids, without removing duplicates. It runs from StockIds' initializer, which is
        /// declared after Alloys and Glyphs; static initializers run in text order, so moving
        /// StockIds above them would leave both lists null when this runs.
        /// </summary>
        private static List<string> Build()
        {
            var ids = new List<string>();
            foreach (var a in Alloys) ids.Add(a.Id);
            foreach (var g in Glyphs) ids.Add(g.Id);
            ids.Add(Dust); ids.Add(DivineDust);
            return ids;
        }
        /// <summary>
        /// The dust ids are tested first by string equality; any other id is stockable only when it
        /// names an alloy or glyph, and a null id gives false.
        /// </summary>
        public static bool Stockable(string id) => id == Dust || id == DivineDust || IsModifier(id);

        /// <summary>The stage of a biome.</summary>
        public static int Stage(Heightmap.Biome b)
        {
            // Meadows through DeepNorth are numbered 0 to 7 in this order, and any other biome
            // falls to 0, the same stage as Meadows; a glyph whose FirstBiome is Plains maps to
            // stage 4.
            switch (b)
            {
                case Heightmap.Biome.Meadows: return 0;
                case Heightmap.Biome.BlackForest: return 1;
                case Heightmap.Biome.Swamp: return 2;
                case Heightmap.Biome.Mountain: return 3;
                case Heightmap.Biome.Plains: return 4;
                case Heightmap.Biome.Mistlands: return 5;
                case Heightmap.Biome.AshLands: return 6;
                case Heightmap.Biome.DeepNorth: return 7;
                default: return 0;
            }
        }

        /// <summary>
        /// All three outputs start at zero, so an unknown id reports no cost. Alloys are checked
        /// first and return early, which means an alloy never has a divine cost; glyphs take Cost
        /// plus the dust and divine values derived from Value. Glyph of the Void gives 35, 15 and
        /// 30, while Flying Rune Alloy gives 0, 8 and 0.
        /// </summary>
        public static void CostOf(string id, out int potential, out int dust, out int divine)
        {
            potential = dust = divine = 0;
            var a = Alloy(id);
            if (a != null) { potential = a.Cost; dust = a.Dust; return; }
            var g = Glyph(id);
            if (g != null) { potential = g.Cost; dust = g.Dust; divine = g.Divine; }
        }

        /// <summary>
        /// Each Matches accepts an affix when one of its families is named or any of its mods
        /// passes the stat-and-subject test; the tests overlap, so one affix can satisfy several
        /// alloys. In War Steel's test &amp;&amp; binds tighter than ||, so DamagePct counts only
        /// without an elemental subject, which sends a fire DamagePct mod to Ember Steel alone.
        /// Barrow Silver's mod test skips AttrSpirit, which Ancestral Alloy lists as a stat. List
        /// order matters to ByOre and to StockIds.
        /// </summary>
        public static readonly List<AlloyDef> Alloys = new List<AlloyDef>
        {
            new AlloyDef { Id = "PT_AlloyEmberSteel", Ore = "PT_OreHotIron",
                Name = "Ember Steel", OreName = "Hot Iron Ore",
                Cost = 0, Weight = 1000, Dust = 5,
                Matches = d => Fam(d, "fire") || Any(d, (st, o) => Has(o, Subject.Fire, Subject.Burning, Subject.VsBurning) || st == Stat.FireResistPct),
                Lore = $"The forge's heat still breathes in the black metal.",
                OreLore = $"Its cracks still glow, as if the ash beneath it never cooled.",
                Art = "ember-steel", OreArt = "hot-iron-ore" },
            new AlloyDef { Id = "PT_AlloyRimeSteel", Ore = "PT_OreFrostIron",
                Name = "Rime Steel", OreName = "Frost Iron Ore",
                Cost = 0, Weight = 1000, Dust = 5,
                Matches = d => Fam(d, "frost") || Any(d, (st, o) => Has(o, Subject.Frost, Subject.Chill, Subject.VsFrozen, Subject.IceCrystal) || st == Stat.FrostResistPct || st == Stat.ColdResistPct),
                Lore = $"A cold pattern shows through even on the glowing billet.",
                OreLore = $"Rust-brown iron bound together by veins of blue ice.",
                Art = "rime-steel", OreArt = "frost-iron-ore" },
            new AlloyDef { Id = "PT_AlloyThunderCopper", Ore = "PT_OreThunderCopper",
                Name = "Thunder Copper", OreName = "Thunder Copper Ore",
                Cost = 0, Weight = 900, Dust = 5,
                Matches = d => Fam(d, "lightning") || Any(d, (st, o) => Has(o, Subject.Lightning, Subject.Shock, Subject.Aftershock) || st == Stat.LightningResistPct || st == Stat.ShockStunChance),
                Lore = $"Its veins ring just before lightning strikes.",
                OreLore = $"Copper nuggets laced with yellow forks of frozen lightning.",
                Art = "thunder-copper", OreArt = "thunder-copper-ore" },
            new AlloyDef { Id = "PT_AlloyBogBronze", Ore = "PT_OreBogScrap",
                Name = "Bog Bronze", OreName = "Bog Scrap",
                Cost = 0, Weight = 900, Dust = 5,
                Matches = d => Fam(d, "poison") || Any(d, (st, o) => Has(o, Subject.Poison, Subject.Poisoning, Subject.VsPoisoned, Subject.Corrosion) || st == Stat.PoisonResistPct),
                Lore = $"Green patina closes over the metal the way a mire closes over a footprint.",
                OreLore = $"Rusted scraps the swamp has glued into one lump.",
                Art = "bog-bronze", OreArt = "bog-scrap" },
            new AlloyDef { Id = "PT_AlloyBarrowSilver", Ore = "PT_OreBarrowSilver",
                Name = "Barrow Silver", OreName = "Barrow Silver Ore",
                Cost = 0, Weight = 450, Dust = 5,
                Matches = d => Fam(d, "spirit") || Any(d, (st, o) => st != Stat.AttrSpirit && Has(o, Subject.Spirit, Subject.VsUndead)),
                Lore = $"The silver keeps a quiet echo of a funeral pyre.",
                OreLore = $"Pale silver that glints like candlelight in a burial mound.",
                Art = "barrow-silver", OreArt = "barrow-silver-ore" },
            new AlloyDef { Id = "PT_AlloyWarSteel", Ore = "PT_OreScarletTin",
                Name = "War Steel", OreName = "Scarlet Tin Ore",
                Cost = 0, Weight = 900, Dust = 5,
                // Physical damage and combat speed; elemental damage goes to the elemental alloys.
                Matches = d => Fam(d, "physical", "attack", "critical", "stagger", "slash", "pierce", "blunt") || Any(d, (st, o) =>
                    Has(o, Subject.Physical, Subject.Slashing, Subject.Piercing, Subject.Blunt, Subject.Bleeding, Subject.Impale, Subject.Staggering, Subject.VsBleeding, Subject.VsStaggered)
                    || Is(st, Stat.AttackSpeedPct, Stat.MeleeAttackSpeedPct, Stat.CritChance, Stat.CritDamagePct, Stat.StaggerResistPct, Stat.BackstabPct, Stat.ExtraStrikes, Stat.KnockbackPct)
                    || st == Stat.DamagePct && !Elemental(o)),
                Lore = $"An alloy that knows both the blade and the weight of the hammer.",
                OreLore = $"Tin turned scarlet by the blight mist. It stays red after the mist is gone.",
                Art = "war-steel", OreArt = "scarlet-tin-ore" },
            new AlloyDef { Id = "PT_AlloyFlyingRune", Ore = "PT_OreArrowCopper",
                Name = "Flying Rune Alloy", OreName = "Arrow Copper Ore",
                Cost = 0, Weight = 600, Dust = 8,
                Matches = d => Fam(d, "projectile-count", "projectile-pierce", "projectile-chain", "projectile-bounce", "fire-rate") || Any(d, (st, o) => Has(o, Subject.Projectile, Subject.Arrow, Subject.Bolt, Subject.Shooting, Subject.Throwing, Subject.Draw, Subject.Falloff)
                    || Is(st, Stat.ProjectileSpeedPct, Stat.ExtraArrows, Stat.ExtraBolts, Stat.ExtraProjectiles, Stat.ProjectilePierceChance, Stat.ProjectileChainChance, Stat.ProjectileBounceChance,
                        Stat.ProjectileChain, Stat.ProjectileBounce, Stat.ArrowRangePct, Stat.ReloadSpeedPct, Stat.DrawSpeedPct, Stat.BowDrawSpeedPct, Stat.LoadedBolts, Stat.FireRatePct,
                        Stat.AdditionalProjectileChance, Stat.RefundChance)),
                Lore = $"Runic veins meet in a single flying point.",
                OreLore = $"Pale blue crystals push out of the rock like arrowheads.",
                Art = "flying-rune", OreArt = "arrow-copper-ore" },
            new AlloyDef { Id = "PT_AlloyWhisperSilver", Ore = "PT_OreWhisperSilver",
                Name = "Whisper Silver", OreName = "Whisper Silver Ore",
                Cost = 0, Weight = 650, Dust = 8,
                Matches = d => Fam(d, "magic", "ground", "infusion", "area", "duration") || Any(d, (st, o) => Has(o, Subject.Spell, Subject.Cast, Subject.Magical, Subject.ElementalMagic, Subject.GroundEffect, Subject.Infusion)
                    || Is(st, Stat.CastSpeedPct, Stat.EitrCostPct, Stat.AreaPct, Stat.DamageOverTimeMultiplier, Stat.EffectDurationPct, Stat.AbsorptionRatePct)),
                Lore = $"An unfinished incantation can be heard in the cooling metal.",
                OreLore = $"Violet light seeps through black glass, murmuring in the mist.",
                Art = "whisper-silver", OreArt = "whisper-silver-ore" },
            new AlloyDef { Id = "PT_AlloyBastion", Ore = "PT_OreHeavyTin",
                Name = "Bastion Alloy", OreName = "Heavy Tin Ore",
                Cost = 0, Weight = 1000, Dust = 5,
                Matches = d => Fam(d, "defence", "armour", "evasion", "rune_shield", "block", "parry") || Any(d, (st, o) => Has(o, Subject.Block)
                    || Is(st, Stat.ArmorPct, Stat.ArmorFlat, Stat.EvasionRatingPct, Stat.EvasionRating, Stat.ShieldFlat, Stat.ShieldPct, Stat.ShieldRegenPct, Stat.ShieldDelayPct,
                        Stat.BlockPowerPct, Stat.ParryBonusPct, Stat.ParryRecoverPct, Stat.GlancingChance)),
                Lore = $"Its fracture looks like the masonry of an ancient fortress.",
                OreLore = $"Dense grey tin, heavier than it has any right to be.",
                Art = "bastion-alloy", OreArt = "heavy-tin-ore" },
            new AlloyDef { Id = "PT_AlloyAncestral", Ore = "PT_OreRunebearingCopper",
                Name = "Ancestral Alloy", OreName = "Runebearing Copper Ore",
                Cost = 0, Weight = 1000, Dust = 5,
                Matches = d => Fam(d, "attribute", "health", "stamina", "eitr", "regeneration", "cost", "resource") || Any(d, (st, o) =>
                    Is(st, Stat.AttrMight, Stat.AttrFinesse, Stat.AttrSpirit, Stat.MaxHealthFlat, Stat.MaxHealthPct, Stat.MaxStaminaFlat, Stat.MaxStaminaPct, Stat.MaxEitrFlat, Stat.MaxEitrPct,
                        Stat.HealthRegenPct, Stat.HealthRegenFlat, Stat.StaminaRegenPct, Stat.EitrRegenPct, Stat.CostPct, Stat.Restore, Stat.LifestealPct, Stat.ResourceLeechPct)),
                Lore = $"Every vein holds the memory of body, breath and will.",
                OreLore = $"Copper seams with green patina and thin red cracks like faded runes.",
                Art = "ancestral-alloy", OreArt = "runebearing-copper-ore" },
            new AlloyDef { Id = "PT_AlloyWayfarer", Ore = "PT_OreWindTin",
                Name = "Wayfarer Alloy", OreName = "Wind Tin Ore",
                Cost = 0, Weight = 700, Dust = 5,
                Matches = d => Fam(d, "movement", "jump", "carry") || Any(d, (st, o) => Has(o, Subject.Run, Subject.Jump, Subject.Swim, Subject.Glide)
                    || Is(st, Stat.MoveSpeedPct, Stat.JumpPct, Stat.JumpRangePct, Stat.CarryWeightFlat, Stat.CarryCapacityPct, Stat.SwimSpeedPct, Stat.EquipmentMovePenaltyReductionPct, Stat.FallDamagePct)),
                Lore = $"Its sheen recalls a trail running over the pass.",
                OreLore = $"Wind-scoured tin, light and bright as the open plains.",
                Art = "wayfarer-bronze", OreArt = "wind-tin-ore" },
        };

        /// <summary>
        /// Entries that set Op are main glyphs; entries that set Support leave Op at its default.
        /// Effect and Lore are plain strings, and nothing in these tables reads them. Value sets
        /// each glyph's dust and divine prices through the derived properties, and Stage can rank
        /// FirstBiome.
        /// </summary>
        public static readonly List<GlyphDef> Glyphs = new List<GlyphDef>
        {
            new GlyphDef { Id = "PT_GlyphBrokkr", Name = "Glyph of Brokkr", Op = GlyphOp.Brokkr,
                Cost = 15, Weight = 10, Value = ValueClass.VeryValuable, FirstBiome = Heightmap.Biome.AshLands, Art = "brokkr",
                Effect = "+1 permanent quality; existing properties are kept",
                Lore = "The hammer leaves a new layer of perfection in the metal." },
            new GlyphDef { Id = "PT_GlyphThreeKnots", Name = "Glyph of Three Knots", Support = GlyphSupport.ThreeKnots,
                Cost = 8, Weight = 140, Value = ValueClass.Valuable, FirstBiome = Heightmap.Biome.Meadows, Art = "three-knots",
                Effect = "Forging gives 4 properties instead of 6, one fewer on each side; the best available tier is twice as likely",
                Lore = "Three runes hold their shape better than many weak signs." },
            new GlyphDef { Id = "PT_GlyphNorns", Name = "Glyph of the Norns", Support = GlyphSupport.Norns,
                Cost = 5, Weight = 100, Value = ValueClass.Simple, FirstBiome = Heightmap.Biome.BlackForest, Art = "norns",
                Effect = "Property values are rolled twice within their tier, the better roll is kept",
                Lore = "Two threads of fate; the smith holds on to the better one." },
            new GlyphDef { Id = "PT_GlyphDepths", Name = "Glyph of the Depths", Support = GlyphSupport.Depths,
                Cost = 5, Weight = 80, Value = ValueClass.Valuable, FirstBiome = Heightmap.Biome.Swamp, Art = "depths",
                Effect = "Rare properties are three times as likely",
                Lore = "Deep veins draw rare runes to them." },
            new GlyphDef { Id = "PT_GlyphEcho", Name = "Glyph of Echo", Support = GlyphSupport.Echo,
                Cost = 4, Weight = 100, Value = ValueClass.Valuable, FirstBiome = Heightmap.Biome.Mountain, Art = "echo",
                Effect = "35% chance to keep each other alloy and glyph of the action; this glyph is always spent",
                Lore = "The echo of a hammer blow returns part of the metal." },
            new GlyphDef { Id = "PT_GlyphVoid", Name = "Glyph of the Void", Op = GlyphOp.Void,
                Cost = 35, Weight = 5, Value = ValueClass.VeryValuable, FirstBiome = Heightmap.Biome.DeepNorth, Art = "void",
                Effect = "25% chance to add a phantom socket beyond the item's socket limit",
                Lore = "The metal leaves room for one more rune." },
            new GlyphDef { Id = "PT_GlyphMemory", Name = "Glyph of Memory", Support = GlyphSupport.Memory,
                Cost = 10, Weight = 50, Value = ValueClass.VeryValuable, FirstBiome = Heightmap.Biome.Plains, Art = "memory",
                Effect = "Forging keeps one random existing property",
                Lore = "One old sign survives the fire." },
            new GlyphDef { Id = "PT_GlyphUnbindPrefix", Name = "Unbinding Glyph of Prefixes", Op = GlyphOp.RemovePrefix,
                Cost = 5, Weight = 500, Value = ValueClass.Simple, FirstBiome = Heightmap.Biome.Swamp, Art = "remove-prefix",
                Effect = "Removes one random prefix",
                Lore = "It unties the first knot of the runic weave." },
            new GlyphDef { Id = "PT_GlyphUnbindSuffix", Name = "Unbinding Glyph of Suffixes", Op = GlyphOp.RemoveSuffix,
                Cost = 5, Weight = 500, Value = ValueClass.Simple, FirstBiome = Heightmap.Biome.Swamp, Art = "remove-suffix",
                Effect = "Removes one random suffix",
                Lore = "It unties the last knot of the runic weave." },
            new GlyphDef { Id = "PT_GlyphCleansing", Name = "Glyph of Cleansing", Op = GlyphOp.Cleansing,
                Cost = 10, Weight = 500, Value = ValueClass.Simple, FirstBiome = Heightmap.Biome.BlackForest, Art = "cleansing",
                Effect = "Removes all prefixes and suffixes; everything else on the item is kept",
                Lore = "The heat wipes away the old weave and leaves a base for a new design." },
            new GlyphDef { Id = "PT_GlyphSifting", Name = "Sifting Glyph", Op = GlyphOp.Sifting,
                Cost = 10, Weight = 300, Value = ValueClass.VeryValuable, FirstBiome = Heightmap.Biome.Plains, Art = "sifting",
                Effect = "Removes one property of the weakest tier",
                Lore = "The weakest rune is the first to yield to the heat." },
            new GlyphDef { Id = "PT_GlyphTempering", Name = "Glyph of Tempering", Op = GlyphOp.Tempering,
                Cost = 10, Weight = 250, Value = ValueClass.Valuable, FirstBiome = Heightmap.Biome.Mistlands, Art = "tempering",
                Effect = "One random property rises one tier",
                Lore = "The next tempering strengthens one of the surviving runes." },
            new GlyphDef { Id = "PT_GlyphLastHeat", Name = "Glyph of the Last Heat", Op = GlyphOp.LastHeat,
                Cost = 20, Weight = 35, Value = ValueClass.VeryValuable, FirstBiome = Heightmap.Biome.Mistlands, Art = "last-heat",
                Effect = "50%: every property rises one tier. Otherwise all remaining potential burns out",
                Lore = "The last fire either completes the weave or burns its reserve away." },
            new GlyphDef { Id = "PT_GlyphDelay", Name = "Glyph of Delay", Support = GlyphSupport.Delay,
                Cost = 2, Weight = 300, Value = ValueClass.Simple, FirstBiome = Heightmap.Biome.Mountain, Art = "delay",
                Effect = "30% chance not to spend the action's potential",
                Lore = "Part of the heat freezes between the hammer's blows." },
            new GlyphDef { Id = "PT_GlyphAscension", Name = "Glyph of Ascension", Op = GlyphOp.Ascension,
                Cost = 10, Weight = 150, Value = ValueClass.Simple, FirstBiome = Heightmap.Biome.Swamp, Art = "ascension",
                Effect = "+5 item level, up to the supported limit",
                Lore = "It opens the metal to more intricate runic patterns." },
            new GlyphDef { Id = "PT_GlyphReinforcement", Name = "Reinforcing Glyph", Op = GlyphOp.Reinforcement,
                Cost = 5, Weight = 800, Value = ValueClass.Simple, FirstBiome = Heightmap.Biome.BlackForest, Art = "reinforcement",
                Effect = "Maximum durability ×1.25, again with every use; wear is kept as a share",
                Lore = "It binds the material with an invisible runic weave." },
        };

        /// <summary>Every alloy, glyph and dust id.</summary>
        public static readonly List<string> StockIds = Build();
    }
}
