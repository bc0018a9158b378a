/*
 * Holds the guide's whole glossary as static data: a list of terms, each made by T from a key, a
 * title, a body and usually an array of other word forms, and a catalog that files term keys into
 * chapters and sections through Group and Sub. Bodies point at other terms with link tags that
 * name a term key, and hold values in braces that the compiled patterns tell apart: numbered
 * {0:format}, named {rage.base} and computed {=expression}. Beside the list sit maps from forms,
 * sources and subjects to terms; most of them start empty. All field initializers run first, in
 * the order they are written, and the static constructor then makes six further calls in a fixed
 * order before it records every term key in reviewedKeys.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The in-game guide. Each term has a key, a title, a body that links other terms with &lt;link&gt; tags and
    /// takes named values in braces, and other forms that lead to the term. The catalog sorts the terms into
    /// chapters and sections.
    /// </summary>
    public static partial class Wiki
    {

        /// <summary>
        /// Starts empty and maps one string to one string. A repeated key written through Add
        /// throws ArgumentException, and one written through the indexer replaces the earlier
        /// value.
        /// </summary>
        private static readonly Dictionary<string, string> termOfSource = new Dictionary<string, string>();

        /// <summary>the term each subject leads to</summary>
        private static readonly Dictionary<Subject, string> subjectTerm = new Dictionary<Subject, string>
        {
            { Subject.Haste, "haste" }, { Subject.Furor, "furor" },
            { Subject.CurseElements, "gem:curse-elements" }, { Subject.CursePoison, "gem:curse-poison" },
            { Subject.CurseSpirit, "gem:curse-spirit" }, { Subject.CurseEnfeeble, "gem:curse-enfeeble" },
            { Subject.CurseTime, "gem:curse-time" }, { Subject.CurseArmour, "gem:curse-armour" },
            { Subject.CurseStagger, "gem:curse-stagger" }, { Subject.CurseBreak, "gem:curse-break" },
            { Subject.GroundEffect, "ground-effects" }, { Subject.Infusion, "infusion" }, { Subject.InfusedCast, "infusion" },
            { Subject.Falloff, "effective-range" }, { Subject.Trinket, "trinkets" }, { Subject.Ring, "trinkets" },
            { Subject.Self, "trinkets" }, { Subject.Azurite, "azurite" }, { Subject.AzuriteDust, "azurite" },
            { Subject.Rune, "rune-crafting" }, { Subject.Socket, "sockets" }, { Subject.RuneCraft, "rune-crafting" },
            { Subject.ItemPotential, "potential" }, { Subject.Ethereal, "ethereal" }, { Subject.Channeling, "channeling" },
            { Subject.ComboFinisher, "chain-finisher" }, { Subject.UnusualOre, "unusual-ore" },
            { Subject.SmithEquipment, "smith-equipment" }, { Subject.TannerEquipment, "tanner-equipment" },
            { Subject.Metal, "item-salvage" }, { Subject.Leather, "item-salvage" }, { Subject.Wood, "item-salvage" },
            { Subject.MagicMaterial, "item-salvage" }, { Subject.Bleeding, "bleed" }, { Subject.Burning, "burn" },
            { Subject.Poisoning, "poison" }, { Subject.Chill, "frost" }, { Subject.Shock, "shock" },
            { Subject.Corrosion, "corrosion" }, { Subject.Impale, "impale" }, { Subject.Staggering, "stagger" },
            { Subject.Ailment, "ailment" }, { Subject.Immobilize, "immobilize" }, { Subject.VsImmobilized, "immobilize" },
            { Subject.VsCursed, "curse" }, { Subject.Physical, "physical" }, { Subject.Slashing, "slash" },
            { Subject.Piercing, "pierce" }, { Subject.Blunt, "blunt" }, { Subject.Fire, "fire-damage" },
            { Subject.Frost, "frost-damage" }, { Subject.Lightning, "lightning-damage" }, { Subject.Poison, "poison-damage" },
            { Subject.Spirit, "spirit-damage" }, { Subject.Elemental, "elemental-split" }, { Subject.Melee, "fighting" },
            { Subject.Ranged, "fighting" }, { Subject.Spell, "spells" }, { Subject.Shooting, "fighting" },
            { Subject.Throwing, "fighting" }, { Subject.Magical, "spells" }, { Subject.OneHanded, "one-handed" },
            { Subject.TwoHanded, "two-handed" }, { Subject.TwoHandedMelee, "two-handed" }, { Subject.Paired, "dual-wield" },
            { Subject.Projectile, "proj" }, { Subject.Periodic, "fighting" }, { Subject.Area, "area-damage" },
            { Subject.Thorns, "thorns" }, { Subject.FedCompanion, "companion-states" }, { Subject.NearKeeper, "companion-states" },
            { Subject.Stone, "stone" }, { Subject.Coal, "coal" }, { Subject.Game, "game-materials" }, { Subject.Ammo, "arrows" },
            { Subject.ThrownAmmo, "thrown-ammo" }, { Subject.Thread, "linen-thread" }, { Subject.Tame, "taming" },
            { Subject.Feed, "taming" }, { Subject.MapReveal, "map-reveal" }, { Subject.Repair, "repair" },
            { Subject.MassGather, "mass-pickup" }, { Subject.Monolith, "rune-monolith" }, { Subject.InDungeon, "dungeon-loot" },
            { Subject.NearShip, "own-ship" }, { Subject.OfFortification, "fortification" }, { Subject.ChargedAttack, "charged-attack" },
            { Subject.FirstLoadedShot, "magazine-position" }, { Subject.LastLoadedShot, "magazine-position" },
            { Subject.VsFullLife, "low-and-full" }, { Subject.VsLowLife, "low-and-full" }, { Subject.VsNear, "target-distance" },
            { Subject.VsFar, "target-distance" }, { Subject.Block, "block" }, { Subject.Dodge, "dodge" }, { Subject.Sneak, "stealth" },
            { Subject.Glide, "glide" }, { Subject.Jump, "jump" }, { Subject.Cast, "spells" }, { Subject.Companion, "companion" },
            { Subject.LinkedAlly, "ally-link" }, { Subject.Aura, "aura" }, { Subject.Aftershock, "aftershock" },
            { Subject.Spore, "spore" }, { Subject.IceCrystal, "ice-crystal" }, { Subject.Ballista, "ballista" },
            { Subject.Construct, "construct" }, { Subject.Bell, "mountain-bell" }, { Subject.Finder, "utility-items" },
            { Subject.Demister, "utility-items" }, { Subject.SkillBoard, "gem:board" }, { Subject.Curse, "gem:curse" },
            { Subject.Strike, "strike" }, { Subject.Slam, "slam" }, { Subject.PhantomStrike, "phantom-strikes" },
            { Subject.ReflectedStrike, "reflected-strikes" }, { Subject.Wave, "wave" }, { Subject.Minion, "minions" },
            { Subject.Skeleton, "minions" }, { Subject.Pet, "pets" }
        };

        /// <summary>the chapters of the guide and the terms in each section</summary>
        public static readonly List<Section> Catalog = new List<Section>
        {
            Group("combat", () => L.Id("wiki.group.combat", "How combat works"), new[]
            {
                Sub("combat-dealing", () => L.Id("wiki.group.combat-dealing", "Dealing damage"), new[] { "outgoing-damage", "increased-more", "flat-damage", "conversion", "gain-as-extra", "crit", "skill-factor", "physical", "slash", "pierce", "blunt", "elemental-split", "fire-damage", "frost-damage", "lightning-damage", "poison-damage", "spirit-damage", "area-damage", "armour-penetration", "resistance-penetration", "execute", "thorns", "hit-splash", "lifesteal", "overflow-chance" }),
                Sub("combat-taking", () => L.Id("wiki.group.combat-taking", "Taking damage"), new[] { "incoming-damage", "damage-taken", "defences", "armor", "armour-effectiveness", "resist", "blast-resist", "shield", "endurance", "fortification", "glance", "evade", "enemy-accuracy", "dodge", "block", "parry", "parry-reply", "parry-adrenaline", "block-force", "heavy-armour", "light-armour", "weight" }),
                Sub("combat-stagger", () => L.Id("wiki.group.combat-stagger", "Stagger and control"), new[] { "stagger", "stagger-power", "stagger-res", "stun-chance", "reeling", "knockback", "immobilize", "provoke" }),
                Sub("combat-ailments", () => L.Id("wiki.group.combat-ailments", "Ailments and damage over time"), new[] { "ailment", "build-up", "ailment-gauge", "gauge-threshold", "ailment-clusters", "damage-over-time", "ailment-damage", "damage-over-time-multiplier", "damage-over-time-speed", "bleed", "burn", "poison", "frost", "shock", "corrosion", "impale", "wet", "cold", "fire-frost", "self-ailment" }),
                Sub("combat-attacks", () => L.Id("wiki.group.combat-attacks", "Attacks and conditions"), new[] { "fighting", "manual", "strike", "slam", "wave", "sprint-attack", "secondary", "charged-attack", "charged-effects-double", "series", "combo-finisher", "consecutive-hits", "low-and-full", "target-distance", "accuracy", "effective-range", "weak-spot", "recent", "missing-health", "airborne", "conditional-affix", "per-stat-affix", "onslaught", "haste", "furor", "kill", "killing-blow", "nearby-kill", "rage", "skill-speed", "phantom-strikes", "phantom-recursion", "reflected-strikes", "spell-echo", "guard-teleport", "aftershock", "ground-effects", "burning-ground", "chilled-ground", "shocked-ground", "poisoned-ground", "infusion", "absorption", "area", "cooldown", "channeling" })
            }),
            Group("weapons", () => L.Id("wiki.group.weapons", "Weapons and tools"), new[]
            {
                Sub("weapons-melee", () => L.Id("wiki.group.weapons-melee", "Melee weapons"), new[] { "one-handed", "two-handed", "dual-wield", "sword", "knife", "club", "axe", "spear", "polearm", "fists", "unarmed", "fist-dash", "torch", "fire-chop", "fists-tool", "quake", "rending-line", "bonebreaker", "polevault", "thunder-thrust", "gale", "javelin-burst", "rapid-thrusts", "disengage", "storm-flurry", "final-palm", "torch-breath", "infernal-cry", "shield-wall", "resonating-shield" }),
                Sub("weapons-ranged", () => L.Id("wiki.group.weapons-ranged", "Ranged weapons"), new[] { "bow", "bow-draw", "crossbow", "crossbow-fire-rate", "reload", "loaded-bolts", "magazine-position", "arrows", "thrown-ammo", "knife-throw", "thrown-return", "recall-throw", "cyclone", "grants-skill", "dominate", "barrage", "spore-arrow", "escape-shot", "scatter-bolt", "ap-rounds", "pitch-grenade", "proj", "projectile-volleys", "ethereal", "projectile-pierce", "projectile-bounce", "chain", "ricochet" }),
                Sub("weapons-magic", () => L.Id("wiki.group.weapons-magic", "Magic"), new[] { "staff", "staff-swing", "staff-spells", "skill-buttons", "spell-gems", "droppable-spells", "brands", "meta-energy", "triggered-skills", "meta-spell", "energy-consumed", "smite", "spells", "corruption", "hallowed-ground", "war-banner" }),
                Sub("weapons-bombs", () => L.Id("wiki.group.weapons-bombs", "Bombs"), new[] { "bomb-echo", "bomb-mine", "bomb-bounce", "bomb-drop", "bomb-return", "cluster-charge", "flash-powder", "cooked-fuse" }),
                Sub("weapons-tools", () => L.Id("wiki.group.weapons-tools", "Tools and gathering"), new[] { "axe-work-speed", "pickaxe-work-speed", "pickaxe", "pickaxe-damage", "rock-spikes", "tool-tier", "tool-splash", "harvest", "forage", "fall-tree", "chopping-series", "chopping-series-speed", "chopping-series-window", "extra-yield" }),
                Sub("weapons-ravens", () => L.Id("wiki.group.weapons-ravens", "Ravens and movement"), new[] { "ravens", "pecked", "ravens-veil", "veil-conversions", "ravens-nest", "murder", "raven-flight", "raven-spells", "thought-and-memory", "movement-skills" })
            }),
            Group("allies", () => L.Id("wiki.group.allies", "Minions, pets and constructs"), new[]
            {
                Sub("allies-minions", () => L.Id("wiki.group.allies-minions", "Minions and pets"), new[] { "minions", "pets", "taming", "companion", "companion-states", "ally-link" }),
                Sub("allies-constructs", () => L.Id("wiki.group.allies-constructs", "Constructs"), new[] { "construct", "ballista", "mountain-bell", "ice-crystal", "spore" }),
                Sub("allies-support", () => L.Id("wiki.group.allies-support", "Auras and trinkets"), new[] { "aura", "trinkets", "trinket-auras", "linked-adrenaline" })
            }),
            Group("character", () => L.Id("wiki.group.character", "Your character"), new[]
            {
                Sub("character-stats", () => L.Id("wiki.group.character-stats", "Attributes and resources"), new[] { "attributes", "might", "finesse", "spirit", "stamina", "eitr", "health-regen", "health-regen-ticks", "calm", "movement-speed", "swimming", "running", "sailing", "small-tailwind", "glide", "jump", "double-jump", "wall-rebound", "slide", "equipment-mobility", "refund" }),
                Sub("character-food", () => L.Id("wiki.group.character-food", "Food and rest"), new[] { "food", "food-extra", "food-mastery", "nourishment", "double-meal", "rested", "comfort", "brew", "ferment", "potion-strength", "oil", "oil-strength" }),
                Sub("character-tree", () => L.Id("wiki.group.character-tree", "Tree and classes"), new[] { "mastery", "keystone", "cross", "travel", "skill", "jewel", "knowledge-portal", "xp", "death-xp", "limit", "stacks", "affix-forms", "own" })
            }),
            Group("items", () => L.Id("wiki.group.items", "Items and crafting"), new[]
            {
                Sub("items-crafting", () => L.Id("wiki.group.items-crafting", "Crafting"), new[] { "crafting-basics", "quality", "extra-quality", "durability", "repair", "salvage", "item-salvage", "capacity", "save-materials", "smelt", "bonusloot" }),
                Sub("items-rarity", () => L.Id("wiki.group.items-rarity", "Rarity and affixes"), new[] { "rarity", "great-looking-glass", "item-affixes", "utility-items", "item-rarity", "item-quantity", "chest-item-quantity", "chest-item-rarity", "unusual-ore", "dungeon-pickup" }),
                Sub("items-runic", () => L.Id("wiki.group.items-runic", "Runes and runic crafting"), new[] { "rune-crafting", "ascension", "potential", "runic-anvil", "azurite", "essence-stages", "elemental-essences", "sigil-stages", "essence-replacement", "boss-enchantments", "recovered-damage", "sockets", "phantom-socket", "smith-equipment", "tanner-equipment", "wood-equipment", "magic-equipment" })
            }),
            Group("world", () => L.Id("wiki.group.world", "World and enemies"), new[]
            {
                Sub("world-scaling", () => L.Id("wiki.group.world-scaling", "Levels and difficulty"), new[] { "level-scaling", "biome-level", "boss", "rune-monolith", "dungeon-loot" }),
                Sub("world-creatures", () => L.Id("wiki.group.world-creatures", "Creatures"), new[] { "undead", "dvergr", "fuling", "mistlands", "plains", "mountain", "blackforest", "cart", "game-materials", "honey-resins", "linen-thread", "stone", "coal", "seed", "forestseeds", "regrowth" }),
                Sub("world-travel", () => L.Id("wiki.group.world-travel", "Maps and travel"), new[] { "map-reveal", "map-marks", "nearby-chests", "shared-map", "portal-ore", "own-ship", "fish-treasure", "mass-pickup", "stealth", "backstab" })
            }),
            Group("professions", () => L.Id("wiki.group.professions", "Professions and masteries"), new[]
            {
                Sub("professions-craft", () => L.Id("wiki.group.professions-craft", "Craft tree"), new[] { "craft-experience", "profession-progress", "profession-task", "craft-points", "quest-follow" }),
                Sub("prof-miner", () => L.Id("craft.prof.miner", "Miner"), new[] { "profession-work-miner", "craft-cascade", "craft-clean-split", "craft-hidden-vein", "craft-ore-portals", "craft-ore-sight", "craft-precise-strike", "craft-smelted-lode" }),
                Sub("prof-smith", () => L.Id("craft.prof.smith", "Smith"), new[] { "profession-work-smith", "craft-balanced-blade", "craft-chest-feed", "craft-fitted-plate", "craft-forge-comfort", "craft-master-s-mark", "craft-nearby-chests--weapons-", "craft-salvage", "craft-whetstones" }),
                Sub("prof-runecarver", () => L.Id("craft.prof.runecarver", "Runecarver"), new[] { "craft-runecarver-mastery" }),
                Sub("prof-woodcutter", () => L.Id("craft.prof.woodcutter", "Woodcutter"), new[] { "profession-work-woodcutter", "craft-ancient-grain", "craft-clean-felling", "craft-clean-trunk", "craft-guided-fall", "craft-seed-scatter", "craft-steady-series", "craft-stump-breaker", "craft-timber-luck" }),
                Sub("prof-builder", () => L.Id("craft.prof.builder", "Builder"), new[] { "profession-work-builder", "craft-auto-doors", "craft-careful-builder", "craft-floor-as-roof", "craft-hugin-s-flight", "craft-light-frame", "craft-nearby-chests--building-", "craft-no-bounds", "craft-open-air-bench", "craft-weatherproof" }),
                Sub("prof-shipwright", () => L.Id("craft.prof.shipwright", "Shipwright"), new[] { "profession-work-shipwright", "craft-anchor", "craft-deep-hold", "craft-harbor-mark", "craft-mending-at-sea", "craft-open-shipyard", "craft-salvage-float", "craft-storm-keel", "craft-weather-sense" }),
                Sub("prof-hunter", () => L.Id("craft.prof.hunter", "Hunter"), new[] { "profession-work-hunter", "craft-bait", "craft-clean-kill", "craft-field-dressing", "craft-nearby-chests--ammo-", "craft-nearby-chests--supplies-", "craft-pack-hunter", "craft-tracker-s-eye" }),
                Sub("prof-armorer", () => L.Id("craft.prof.armorer", "Tanner"), new[] { "profession-work-armorer", "craft-auto-repair", "craft-balanced-grip", "craft-fitted-set", "craft-loom-chain", "craft-nearby-chests--armor-", "craft-nearby-chests--equipment-", "craft-padded-fit", "craft-salvage--armor-" }),
                Sub("prof-herder", () => L.Id("craft.prof.herder", "Herder"), new[] { "profession-work-herder", "craft-any-beast", "craft-any-saddle", "craft-beast-bearer", "craft-beast-portal", "craft-draft-animals", "craft-herd-call", "craft-named-herd", "craft-stable-keeper" }),
                Sub("prof-farmer", () => L.Id("craft.prof.farmer", "Farmer"), new[] { "profession-work-farmer", "craft-any-soil", "craft-bed-watch", "craft-broad-sowing", "craft-irrigation", "craft-quick-replant", "craft-scarecrow", "craft-tight-beds", "craft-wild-sowing" }),
                Sub("prof-cook", () => L.Id("craft.prof.cook", "Cook"), new[] { "profession-work-cook", "craft-batch-cook", "craft-double-pot", "craft-fresh-kitchen", "craft-hearth-comfort", "craft-kitchen-bell", "craft-nearby-chests--cooking-", "craft-watchful-cook" }),
                Sub("prof-fisher", () => L.Id("craft.prof.fisher", "Fisher"), new[] { "profession-work-fisher", "craft-deep-cast", "craft-line-keeper", "craft-native-bait", "craft-quick-haul", "craft-sea-legs", "craft-shoal-sight" }),
                Sub("prof-forager", () => L.Id("craft.prof.forager", "Forager"), new[] { "profession-work-forager", "craft-cuttings", "craft-double-pick", "craft-forager-s-nose", "craft-night-forager", "craft-snacking", "craft-weightless-forage", "craft-windfall" }),
                Sub("prof-beekeeper", () => L.Id("craft.prof.beekeeper", "Beekeeper"), new[] { "profession-work-beekeeper", "craft-cosy-hives", "craft-guard-bees", "craft-hive-chain", "craft-honey-stores", "craft-swarm-split", "craft-wildflower-meadow", "craft-winter-hive" }),
                Sub("prof-brewer", () => L.Id("craft.prof.brewer", "Mead brewer"), new[] { "profession-work-brewer", "craft-aged-mead", "craft-brewmaster-s-eye", "craft-double-batch", "craft-nearby-chests--brewing-", "craft-open-air-cellar", "craft-strong-cask", "craft-taste-test" }),
                Sub("prof-pathfinder", () => L.Id("craft.prof.pathfinder", "Pathfinder"), new[] { "profession-work-pathfinder", "craft-bound-gear", "craft-double-jump", "craft-field-portal", "craft-night-walker", "craft-portal-web", "craft-quick-mark", "craft-shared-map", "craft-sleep-by-the-fire", "craft-sliding-down-a-slope", "craft-trail-runner", "craft-wall-rebound" }),
                Sub("prof-delver", () => L.Id("craft.prof.delver", "Relic seeker"), new[] { "profession-work-delver", "craft-belt-lantern", "craft-breadcrumbs", "craft-chest-sight", "craft-dungeon-sight", "craft-every-door", "craft-return-path", "craft-second-sweep", "craft-tidy-pack", "craft-treasure-map" }),
                Sub("prof-road3", () => L.Id("craft.prof.road3", "Headhunter"), new[] { "craft-rare-sight", "craft-unnamed-mastery" })
            })
        };

        /// <summary>
        /// Runs once, before the first use of any static member of Wiki, and only after every field
        /// initializer above it has run. If the constructor throws, every later access to the type
        /// throws TypeInitializationException.
        /// </summary>
        static Wiki()
        {
            // The six calls run in this fixed order, so each one finds Terms, Catalog and the
            // other maps already built, along with whatever the calls before it did. Moving one of
            // them below the reviewedKeys line would leave anything it adds to Terms out of that
            // set.
            AddTrinketTerms();
            AddReviewedTerms();
            AddProfessionWorkTerms();
            AddGuideTerms();
            AddMeleeBTerms();
            AddRavenTerms();

            // ConvertAll copies each term's Key into a new list, and the set then keeps one copy
            // of any key that repeats. The set is a snapshot taken at this point, so a term added
            // to Terms later is not in it. Membership checks are ordinal and case-sensitive.
            reviewedKeys = new HashSet<string>(Terms.ConvertAll(t => t.Key));
        }
    }
}
