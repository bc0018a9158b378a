/*
 * Holds the guide's whole glossary as static data: a list of terms, each made by T from a key, a
 * title, a body and usually an array of other word forms, and a catalog that files term keys into
 * chapters and sections through Group and Sub. Bodies point at other terms with link tags that
 * name a term key, and hold values in braces that the compiled patterns tell apart: numbered
 * {0:format}, named {rage.base} and computed {=expression}. Beside the list sit maps from forms,
 * sources and subjects to terms; most of them start empty. All field initializers run first, in
 * the order they are written, and the static constructor then makes seven further calls in a fixed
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
        /// <summary>{=expression}: a value worked out from named values</summary>
        private static readonly Regex calcRx = new Regex(@"\{=([^{}]+)\}", RegexOptions.Compiled);

        /// <summary>input names by their lower-case keys</summary>
        private static readonly Dictionary<string, string> buttons = new Dictionary<string, string>
        {
            ["use"] = "Use", ["crouch"] = "Crouch", ["jump"] = "Jump", ["run"] = "Run",
            ["altplace"] = "AltPlace", ["remove"] = "Remove",
            ["secondaryattack"] = "SecondaryAttack", ["sit"] = "Sit", ["block"] = "Block",
            ["attack"] = "Attack"
        };

        /// <summary>
        /// Each entry is T(key, title, body) with an optional forms array; might, finesse, spirit,
        /// thrown-ammo and veil-conversions pass no array. Brace tokens in the bodies fit the
        /// patterns of Live: {rage.base} fits liveRx with group one rage.base; {=300 * veil.threshold
        /// * 0.6} fits only calcRx, because an equals sign cannot start a live name; fortification
        /// alone uses numbered tokens, where {0:0.#} gives index 0 and format 0.#. {attr.spirit.if}
        /// and {attr.end} also fit liveRx, so the patterns alone do not set them apart from value
        /// names.
        /// </summary>
        private static void AddGlossaryTerms()
        {
            // The whole array is built first, with each T call running in the order written, and
            // only then does AddRange append it. The glossary entries therefore keep this order in
            // Terms. If any T call throws, none of this batch is appended, and because this runs
            // inside the static constructor, the type then fails to initialize. Adjacent literals
            // joined with + are folded into one constant string at compile time. A body's \\n is
            // stored as a backslash followed by the letter n, not as a line break.
            Terms.AddRange(new[]
            {
T("crossbow-fire-rate", "Crossbow fire rate",
    "Crossbow fire rate sets the time between loaded shots. Each crossbow's base interval is a share of its own base <link=\"reload\">reload</link> time, so a 3.5 s reload gives about one shot per second. Reload speed changes only the reload.",
    new[] { "crossbow fire rate", "fire rate", "скорострельность арбалета", "скорострельности арбалета", "cadencia de la ballesta", "cadência da besta" }),
T("magazine-position", "Magazine shots",
    "The first shot is the first bolt released after a completed reload. Saving that bolt does not renew the first-shot bonus. The last loaded shot is released with one loaded bolt remaining. These properties follow the bolt to impact; a one-bolt magazine has both. A dodge-triggered reload uses the normal reload, including costs, speed and instant-reload chance.",
    new[] { "first shot of a magazine", "last loaded shot" }),
T("loaded-bolts", "Loaded bolts",
    "Loaded bolts set how many shots one crossbow <link=\"reload\">reload</link> gives. Flat loaded bolts and additional projectiles add to the base of one bolt; increases and multipliers then apply to the whole sum. They never fire extra bolts per shot.",
    new[] { "loaded bolts", "заряжаемые болты", "заряжаемых болтов", "virotes cargados", "virotes carregados" }),
T("ground-effects", "Ground Effects",
    "Ground effects occupy separate patches. The base limit of spell ground is {groundfield.base-limit} across all types; global skill limit and ground limit increase it. Each projectile can create a patch: three projectiles can leave three patches at limit 3. At the limit, a new patch replaces the oldest. Ground left by other sources, such as masteries, does not count towards the limit. Identical effects do not stack where they overlap. Ground damage is damage over time, not a hit or an aura.",
    new[] { "ground effect", "ground effects", "ground damage", "ground area", "эффекты земли", "эффектов земли", "урона землёй" }),
T("burning-ground", "Burning Ground",
    "Deals fire damage over time and builds burning through its explicit ailment channel. Spells create it when they hit terrain if you have the corresponding source. Identical overlapping ground does not stack.",
    new[] { "burning ground", "горящей земле", "горящую землю", "горящая земля" }),
T("chilled-ground", "Chilled Ground",
    "Deals cold damage over time and builds chill. All grounded characters slide on it, including its creator and allies. Sliding changes traction and braking, not movement speed. Identical overlapping ground does not stack.",
    new[] { "chilled ground", "стылой земле", "стылую землю", "стылая земля" }),
T("shocked-ground", "Shocked Ground",
    "Deals lightning damage over time and builds shock. Shock strength uses the source potency, independent of tick frequency. Identical overlapping ground does not stack.",
    new[] { "shocked ground", "заряженной земле", "заряженную землю", "заряженная земля" }),
T("poisoned-ground", "Poisoned Ground",
    "Deals poison damage over time and builds poisoning through its explicit ailment channel. Poison is its own damage type. Identical overlapping ground does not stack.",
    new[] { "poisoned ground", "poisonous ground", "ядовитой земле", "ядовитую землю", "ядовитая земля" }),

// Absorbing, infusion
T("infusion", "Infusion",
    "Absorbing your ground with a staff shrinks the patch and accumulates matching infusion. The store holds at most {infusion.base-limit} units, more with limit bonuses, and fades {infusion.duration} s after the last gain. The next eligible manually cast damaging spell consumes the stored infusion once. Its added damage is shared between the cast's projectiles and repeats; ordinary spell damage is not divided. Natural ground expiry grants no infusion. Absorption cannot repeatedly harvest overlapping area or recapture its own spent infusion for a net gain.",
    new[] { "infusion", "infused cast", "infused casts", "насыщение", "насыщения", "насыщенный каст" }),
T("absorption", "Absorption",
    "With Gather the Elements and a staff in hand, standing on your own ground - from spells or any other source - absorbs it: the patch visibly shrinks and its power goes into <link=\"infusion\">infusion</link>. Absorption rate makes the patch shrink faster. Absorption stops while the infusion store is full, and ground that simply expires gives nothing.",
    new[] { "absorption", "absorption rate", "absorbs", "absorb", "gather the elements", "впитывание", "впитывания", "скорость впитывания", "собрать стихии" }),
T("damage-over-time-multiplier", "Damage over Time Multiplier",
    "Applicable general and typed damage over time multiplier bonuses add together and form one multiplier. +20% general and +15% fire give fire damage over time ×1.35. This is separate from increased damage and does not repeat the original hit's damage modifiers.",
    new[] { "damage over time multiplier", "множитель длительного урона", "множителя длительного урона" }),
T("damage-over-time-speed", "Damage over Time Speed",
    "A damaging ailment deals its damage faster: burning, poison or bleeding with 25% increased damage over time speed deals 25% more damage per second and ends sooner, so its total damage stays the same. General rows and rows of the ailment add together.",
    new[] { "damage over time speed", "damage speed", "скорость длительного урона", "скорости длительного урона", "скорость урона" }),

T("corruption", "Corruption",
    "An action that changes an item in an unpredictable way: it may make the item better or worse, leave it as it was, or shatter it. A corrupted item can no longer be changed by other runes, on the Runic Anvil or by a station upgrade; it can still be repaired and take sigils into the sockets it has, and a Lord's Brand still ascends it.",
    new[] { "corrupts", "corrupt", "оскверняет", "осквернить" }),
T("jewel", "Jewel",
    "An item set into a Jewel Socket of the passive tree. A plain Jewel just adds the stats written on it; rarer ones act on the tree itself - strengthening, reshaping or opening up the passives inside their radius.",
    new[] { "jewel", "jewels", "самоцвет", "самоцветы", "самоцвета" }),
T("phantom-strikes", "Phantom Strikes",
    "A melee attack hit can cause a phantom strike against a random nearby enemy, including the original target. Only the weapon's own blow counts: projectiles, spells and area blows such as a sceptre's Smite lightning do not. It deals {phantom.damage} of the original hit's calculated damage before the target's defences. Damage modifiers are not applied again, and it does not trigger on-hit effects. It rolls its own critical strike with the critical strike chance and damage of the original hit plus those for phantom strikes. It builds up no ailments, and it builds up {phantom.stagger} of the stagger of the original hit, raised by stagger build-up for phantom strikes. Every full 100% chance guarantees one phantom strike; the remainder rolls for one more. Only Endless Apparition allows phantom strikes to trigger further phantom strikes.",
    new[] { "phantom strike", "phantom strikes", "фантомный удар", "фантомного удара", "фантомные удары", "фантомными ударами", "фантомных ударов" }),
T("reflected-strikes", "Reflected Strikes",
    "A reflected strike repeats a melee attack hit on the same enemy shortly after it, dealing {reflect.damage} of the damage a full hit would deal. It is rebuilt from the weapon with every modifier of the player, rolls its own critical strike, builds up ailments and gem energy and triggers on-hit effects. A reflected strike never causes another reflected strike. A reflected spell repeats the whole cast after {reflect.delay} seconds. Damage of reflected strikes raises only them.",
    new[] { "reflected strike", "reflected strikes", "reflected casts", "отражённый удар", "отражённого удара", "отражённые удары", "отражённых ударов", "отражёнными ударами" }),
T("essence-stages", "Essence Stages",
    "A boss essence comes in up to four stages: Faded, Smouldering, Raging and Undying. The stage decides the tiers of the property it adds: Faded always tier 2, Smouldering tier 2 or 4, Raging tier 2, 4 or 6, Undying tier 4, 6 or 8. Within its stage the tier rolls by the stage's own weights. The stage that drops follows the level of the killed boss: Smouldering from level {biome.swamp}, Raging from level {biome.mistlands}, Undying from level {biome.deepnorth}. The level of the item does not limit an essence.",
    new[] { "essence stage", "essence stages", "ступень сущности", "ступени сущности", "ступеней сущностей" }),
T("elemental-essences", "Elemental Essences",
    "An essence of fire, frost, lightning, poison or spirit adds a random property of its element to a normal, magic or rare item. It comes in the same four stages as a boss essence, with the same tiers. A creature wearing an elemental modifier always drops the essence of its element. The creature's level opens the stages: Smouldering from level {biome.swamp}, Raging from level {biome.mistlands}, Undying from level {biome.deepnorth}; among the open stages the lower ones drop more often. At the runecarver table {essence.upgrade.count} essences of a stage make one of the next stage of the same element; these recipes open at your level: Smouldering at {essence.upgrade.smouldering}, Raging at {essence.upgrade.raging}, Undying at {essence.upgrade.undying}. An item holds one property added by an elemental essence, and a new one replaces it. The level of the item does not limit it. A halls map or a Looking-Glass Shard may carry an elemental property: every creature of its fight then has a chance to wear one more modifier of that element, and so drops its essence.",
    new[] { "elemental essence", "elemental essences", "стихийная сущность", "стихийные сущности", "стихийных сущностей" }),
T("sigil-stages", "Sigil Stages",
    "A sigil made of an essence has that essence's stage: a Raging essence makes a Raging sigil. The stage sets the strength of the sigil's lines: Faded {sigil.stage.faded}, Smouldering {sigil.stage.smouldering}, Raging {sigil.stage.raging}, Undying {sigil.stage.undying} of the full numbers. A divine socket adds its 50% on top. A sigil set into an item before the stages keeps its numbers; a sigil still lying as an item is the lowest stage of its essence. A sigil keeps the lines it was set with: when a sigil's lines change, the sigils already in items keep the old ones and a new setting takes the new. Boss sigils carry lines of their boss's own theme, never the elemental sigils' resistances, maximum resistances, increased damage of an element or ailment build-up. A boss sigil's line that matches a boss essence's property scales with the item as that essence does: a two-handed weapon gives it more, a one-handed weapon or a buckler less. An enchantment is the cheapest, a sigil stronger, an essence the strongest of the same property at the same stage.",
    new[] { "sigil stage", "sigil stages", "ступень сигила", "ступени сигила", "ступеней сигилов" }),
T("boss-enchantments", "Boss Enchantments",
    "A Scroll of Ancient Will opens one boss's enchantments at the runic anvil, one for each kind of item: weapon, body armour, helmet, legs, cape, jewellery and quiver. The scroll carries the stage of the killed boss, as an <link=\"essence-stages\">essence</link> does: a Faded scroll opens the first tier, a Smouldering one up to the second, a Raging one up to the third, an Undying one up to the fourth. A boss enchantment never beats an essence of its own stage: it is the sure pick, the essence the gamble upwards. A boss of a higher stage leaves its scroll again for whoever read a lower one. A boss property on an item blocks essences, and its numbers follow the kind of item like those of any property. An enchantment already on an item keeps the numbers it was laid with; new numbers come only with new enchanting.",
    new[] { "boss enchantment", "boss enchantments", "Scroll of Ancient Will", "зачарование босса", "зачарования боссов", "свиток древней воли" }),
T("recovered-damage", "Recovered Damage",
    "A share of a hit's damage of one type comes back as health over {recoup.seconds} s after the hit. Rows of one type add up, but at most {recoup.cap} of each type comes back, however many items carry them.",
    new[] { "recovered damage", "recovered as health", "возврат урона", "возвращается здоровьем" }),
T("essence-replacement", "Essence Replacement",
    "An item holds one property added by a boss essence. A new essence used on it replaces that property with one of its own boss; other properties stay. A boss property added another way, such as a boss enchantment, blocks essences.",
    new[] { "replaces a property an essence added", "заменяет свойство прежней сущности" }),
T("spell-echo", "Spell Echo",
    "A staff cast that consumed <link=\"infusion\">infusion</link> is repeated in full after its repeat delay, using the same spell, weapon and modifiers, including additional projectiles. Only casts that launch projectiles are repeated. The echo does not pay the cast cost again, shares the infusion's added damage with the cast and cannot echo itself.",
    new[] { "spell echo", "эхо заклинания" }),
T("guard-teleport", "Behind the Guard",
    "A charged knife attack teleports you behind the aimed enemy within {behind.range} m and strikes from there. The mastery <link=\"grants-skill\">grants a skill gem</link>, and the step works only while that gem works on the skill board. A shield is not required; with no valid place to stand behind the enemy, the attack is made from where you stand.",
    new[] { "behind the guard", "за спиной" }),
T("phantom-recursion", "Endless Apparition",
    "Phantom strikes may trigger phantom strikes. Each successive generation multiplies its trigger chance by the listed factor; the separate global phantom-chance penalty also applies. Each new phantom strike looks for its target within {phantom.radius} m of the enemy the previous one struck.",
    new[] { "endless apparition", "бесконечный призрак" }),
T("charged-effects-double", "Unbound Charge",
    "Roll once for the original charged attack. On success, double its charge-granted numerical bonuses and additional-effect counts, including additional projectiles, aftershock and phantom-strike payloads. This is not a second use of the attack. Input permissions, target rules, costs and delays do not double.",
    new[] { "unbound charge", "безудержный заряд", "double all charged-attack effects", "удвоить все эффекты заряженной атаки" }),
T("skill-speed", "Action speed",
    "Action speed speeds up everything you do: attacks, spell casting, bow draws and crossbow reloads, walking and running, <link=\"dodge\">dodge rolls</link> (a roll plays at most 60% faster) and <link=\"swimming\">swimming</link>. An increase to action speed joins the own increases of each of these speeds in one sum, and a multiplier of action speed multiplies each of them. Bonuses that specify a weapon or action only apply in that context. <link=\"frost\">Chill</link> lowers action speed.",
    new[] { "action speed", "skill speed", "скорость действий", "скорости действий", "скоростью действий", "скорость навыков", "скорости навыков" }),
T("axe-work-speed", "Axe swing speed",
    "Speeds up axe swings while chopping. The work rhythm remains active briefly after hitting a tree; any additional condition on the bonus must also be met.",
    new[] { "axe swing speed", "скорость топоров", "скорости топоров" }),
T("pickaxe-work-speed", "Pickaxe swing speed",
    "Speeds up pickaxe swings while mining. The work rhythm remains active briefly after hitting ore or stone; any additional condition on the bonus must also be met.",
    new[] { "pickaxe swing speed", "скорость кирок", "скорости кирок" }),
T("low-and-full", "Low and full",
    "A resource is low below 35% of its own maximum by default, and full at 99% or more. A modifier that sets the low-health threshold makes health count as low at that threshold or below. The same health threshold applies to your own conditions and to effects that check a target’s health.",
    new[] { "low health", "low stamina", "low eitr", "low rune shield", "full health", "full stamina", "full eitr", "full rune shield", "низком здоровье", "низкой выносливости", "низком эйтре", "низком рунном щите", "низким здоровьем", "полном здоровье", "полной выносливости", "полном эйтре", "полном рунном щите", "pleine santé", "salud completa", "saúde total", "menos de 30%", "por debajo del 30%", "moins de 30%", "abaixo de 30%", "врагам с низким здоровьем", "по врагам с низким здоровьем" }),
T("combo-finisher", "Chain finisher",
    "The final attack of a weapon's attack chain containing at least two attacks. It does not depend on the <link=\"series\">Combo</link>.",
    new[] { "chain finisher", "chain finishers", "combo finisher", "combo finishers" }),

// Companions and allies
T("companion-states", "Companion states",
    "A companion is fed while its feeding timer is active. Near its keeper means within the keeper's proximity range; these bonuses use the keeper's passive tree.",
    new[] { "near its keeper" }),
T("companion", "Companion",
    "One tamed creature you name with the Leader's Horn; it is a pet and a companion at once. With the horn in hand: attack sends it at an enemy or a spot, second attack switches wait and follow, block + attack recalls it, block + second attack sets a patrol. Naming another creature releases the previous one.",
    new[] { "companion", "companions", "компаньон", "компаньона", "компаньону", "компаньоном" }),
T("ally-link", "Link",
    "A link joins a player to an ally: another player who is not a PvP opponent, or the player's own companion with Companion Link. The beam of a link staff makes it while the attack is held, and it lasts while the beam touches the ally; Thread of Memory keeps it a few seconds after contact, Shared Circle links allies nearby on its own at reduced strength. A link by itself carries nothing: link bonuses decide what passes through it, such as part of the ally's damage taken moving to the linking player.",
    new[] { "link", "links", "linked ally", "linked allies", "связь с союзником", "связанный союзник", "связанные союзники" }),
T("aura", "Aura",
    "An aura works on its bearer and on allies in its radius: players who are not PvP opponents and, for trinket auras, Warm Hearth and the Circle of Gifts, also pets, companions and minions. Each pulse refreshes its effect and never stacks it. Skill board auras work while their gem works and reserve eitr; trinket auras are switched on by adrenaline for a limited time.",
    new[] { "aura", "auras", "аура", "ауры", "ауре", "ауру" }),

T("aftershock", "Aftershock",
    "A second eruption at a <link=\"slam\">slam</link>'s point a moment later, with the slam's own damage and its own modifiers. It is rolled once per slam, not per enemy hit, and never makes another aftershock. Other sources - Echo of the Breach and aftershock chance with charged attacks - erupt at the struck enemy instead; an attack that made its aftershock from one source makes none from the others.",
    new[] { "aftershock", "aftershocks", "афтершок", "афтершока", "афтершоки", "афтершоков" }),
T("spore", "Spore",
    "A spore grows in combat where your hit touches the ground, a wall, a tree or another obstacle. It weakly poisons enemies nearby. Destroyed, or at the end of its lifetime, it bursts and spreads its poison and every ailment on it to enemies around.",
    new[] { "spore", "spores", "спора", "споры", "спор", "спору" }),
T("ballista", "Ballista",
    "A crossbow construct, set up with the siege hammer by any character. It is a skill, not a building: it costs nothing and can stand anywhere, bound only by the ballista limit; a new one over the limit takes its builder's oldest down. Players walk through it, as through minions. It copies a random crossbow from its builder's hotbar and shoots the builder's active bolts from the inventory. When set up it records the crossbow's own damage, the ballista's own bonuses in full and a share of its builder's crossbow, projectile, reload and fire-rate bonuses; changing gear later does not change it. The siege hammer grants the skill gem Siege Ballista: with the hammer in hand, the supports beside that gem on the skill board count as the own bonuses of every ballista set up then. Its durability is its crossbow's and runs out by itself in its lifetime, {ballista.lifetime} seconds at base; every shot wears it a little more, at zero it falls, and the hammer repairs it. It shoots only while its builder is near; when no creature is in sight it shoots wild birds.",
    new[] { "ballista", "ballistas", "баллиста", "баллисты", "баллист", "баллисту" }),
T("construct", "Construct",
    "A construct is an object a character sets up or creates that acts on its own: ballistas, ice crystals, spores, armour shards, Mountain Bells, Rock Spikes' stone spikes, Shield Wall's earth segments, and a Steelskaldr's living weapons. Its durability is its health, and it runs out by itself in its lifetime; stone spikes and earth segments are obstacles that enemies and their projectiles wear down too: effect duration lengthens the lifetime and reduced decay slows the loss. At zero a ballista falls and the created ones go off. Living weapons do not decay: their durability is a real item's. A bonus for constructs reaches every construct that has the bonused property.",
    new[] { "construct", "constructs", "конструкт", "конструкты", "конструкта", "конструктов" }),
T("mountain-bell", "Mountain Bell",
    "Tags: skill, construct, area, damage, build-up.\\nA skill gem the unique sceptre Bell Beneath the Mountain grants: it works on the skill board while that sceptre is in your hands.\\nHold the skill to see the place and the eitr it will reserve, release to call the Bell: it falls from the sky on the ground in front of you, up to {bell.range} m away, and its landing hurts nobody. A bad spot or too little eitr refuses the call and costs nothing.\\nCooldown {bell.cooldown} s, the same for every sceptre of this character. It stands {bell.now-life} s (base {bell.life}), its wave reaches {bell.now-radius} m (base {bell.radius}), you keep up to {bell.now-limit}: a new Bell at the limit replaces your oldest. Each Bell reserves {bell.now-reserve} eitr ({bell.now-share} of maximum) until it leaves or you die. It stands its whole time whatever you hold: take the sceptre off and strike it with any weapon.\\nEvery weapon hit on it, yours or an ally's, shots included, rings it: a wave passes {bell.now-relay} of that hit to each enemy around, damage and every build-up alike. Crit, leech and kills belong to the one who struck; defence, resistances and conditions are the enemy's own. Enemy hits, damage over time and other waves do not ring it. Striking it is not hitting an enemy: the blow itself gives no on-hit reward.\\nScales with: the gem's level (the share a ring passes on), area of effect (it grows the area, so the radius grows as its square root), effect duration, construct and Bell rows, eitr reservation efficiency; the wave with the damage, build-up and area damage of the one who struck.",
    new[] { "Mountain Bell", "Mountain Bells", "Горный колокол", "Горного колокола", "Горным колоколом", "Горному колоколу", "Горные колокола", "Горных колоколов" }),
T("ice-crystal", "Ice crystal",
    "An ice crystal grows when you freeze an enemy or kill one with cold, if your passives say so. An attack or spell that breaks it, or the end of its lifetime, releases a cold burst that builds chill around. The Ice Wall spell raises them in a line as tall spikes of ice that block the way.",
    new[] { "ice crystal", "ice crystals", "ледяной кристалл", "ледяные кристаллы", "ледяного кристалла", "ледяных кристаллов" }),

// Combat on your character
T("endurance", "Endurance",
    "The part of any <link=\"incoming-damage\">incoming damage</link> (hits and damage over time alike) that falls below your endurance threshold is reduced, even when a hit starts above it: {endurance.base} at base, at most {endurance.cap}. A hit meets endurance right after the <link=\"damage-taken\">damage taken</link> sum with its <link=\"glance\">glancing blows</link>, before resistances, block and armour, so the part below the threshold is measured on the hit as it comes; damage over time meets it where it lands. The threshold is counted in health points. The <link=\"shield\">rune shield</link> stands above health: only damage that gets past it can fall below the threshold, and spirit and poison pass through it. With Rune Bulwark the rune shield is checked instead of health, and while the rune shield is broken, endurance does not work.",
    new[] { "endurance", "endurance threshold", "стойкость", "стойкости", "порог стойкости" }),
T("consecutive-hits", "Consecutive hits",
    "Repeated hits on the same enemy activate a bonus after the required hit count. Changing targets or leaving the <link=\"recent\">recently</link> window resets the count; the triggering hit does not receive the new bonus.",
    new[] { "consecutive hits" }),
T("fortification", "Fortification", "Each point of fortification makes hits deal {0:0.#}% less <link=\"damage-taken\">damage</link> to you. Passives of the tree give it on block, on hit, on stagger and the like - at most once every {3:0.#} s. It lasts {1:0.#} s, and every new gain restarts the timer of all points. The base limit is {2:0} points; passives can raise the <link=\"limit\">limit</link> and make each point stronger.",
    new[] { "fortification", "fortify", "fortified" }),

T("rage", "Rage",
    "A resource that only rage gains build. Each point gives {rage.more-per-point} more attack damage; spells do not benefit. The base maximum is {rage.base}. Gains from dealing hits, taking hits and blocking come at most once every {rage.hit-gain-interval} s. After {rage.loss-delay} s without gaining rage or taking damage, it drains by {rage.loss-rate} per second.",
    new[] { "rage", "ярость", "ярости", "яростью", "furia", "fúria" }),
T("ascension", "Ascension",
    "Each Lord's Brand belongs to a boss. Used on a piece of equipment, it ascends the item to the biome after that boss's own; offered at an Altar of Power, it ascends the altar's whole biome to that boss's own biome.",
    new[] { "ascends", "ascend", "ascended", "ascension", "Lord's Brand", "Lord's Brands", "Lord’s Brand", "Lord’s Brands", "boss brand", "boss brands", "возносит", "вознесено", "вознесение", "вознести", "клеймо владыки", "клейма владыки", "клейму владыки", "клеймом владыки" }),

// Conditions, strikes and spell structure
T("manual", "Manual",
    "Done by the player's own input: a weapon's swing or shot (manual attack), a spell cast (manual cast), a dodge roll. What an effect sets off is not manual: echoed and triggered spells, phantom strikes, aftershocks, damage over time, thorns, minions and ballistas.",
    new[] { "manual attack", "manual attacks", "manual cast", "manual casts", "manually cast", "manual dodge roll", "manual", "manually", "ручная атака", "ручной атаки", "ручной атакой", "ручную атаку", "ручные атаки", "ручных атак", "ручным атакам", "ручными атаками", "ручной каст", "ручного каста", "ручному касту", "ручным кастом", "ручные касты", "ручных кастов", "ручными кастами", "ручного кувырка", "ручной кувырок", "ручные кувырки", "ручного переката", "ручной перекат", "ручной укол", "ручного укола", "ручном уколе" }),
T("strike", "Strike",
    "One strike is one hit on one target. A vertical melee weapon swing, first or second, is a strike; horizontal swings and slams are not. A strike skill - Smite, Storm Flurry's bolt - makes its own strike and, for every additional strike and strike target of the caster (its own rows among them), one more on another enemy nearby. Strike bonuses, strike copies and Critical Echo apply to these hits.",
    new[] { "strike", "strikes", "страйк", "страйка", "страйку", "страйки", "страйков", "страйками" }),
T("slam", "Slam",
    "An area attack against the ground. {slam.cutting-to-blunt} of its slashing and piercing damage is dealt as blunt instead, and the rest of it is lost; blunt, elemental and all other damage is dealt in full. Sledges’ ground attacks and second attacks turned into slams gain slam bonuses and aftershocks, are not strikes and never split damage between targets.",
    new[] { "slam", "slams", "слэм", "слэма", "слэму", "слэмы", "слэмов", "слэмами" }),
T("wave", "Wave",
    "An attack with a sword, a polearm (an atgeir or a spear's thrust, not its throw) or a knife may release a wave: the chance is rolled once per attack, hit or miss, and 100% is the most it can be. The wave flies {wave.range} m ahead at {wave.speed} m/s, passes through every enemy in its way and strikes each one once for {wave.damage} of the attack's damage, all of it as the attack's largest damage type. A knife's wave is smaller, a two-handed sword's and an atgeir's larger. Wave damage, wave area and wave projectile speed rows change it. A wave makes no strikes, phantom strikes, on-hit effects or further waves; channelled spins and slams release none.",
    new[] { "wave", "waves", "волна", "волны", "волне", "волну", "волной", "волн", "волнам", "волнами" }),
T("target-distance", "Nearby and distant enemies",
    "Nearby and distant refer to distance from the attack's origin when it hits. <link=\"proj\">Projectiles</link> retain their launch origin through chains and bounces.",
    new[] { "nearby enemies", "distant enemies" }),
T("accuracy", "Shot accuracy",
    "Narrows the random spread around the reticle, including additional <link=\"proj\">projectiles</link>, by at most 70%: accuracy beyond 70% adds nothing. It does not aim at enemies or change a <link=\"proj\">projectile</link>'s damage, speed or drop.",
    new[] { "точности выстрела", "точность выстрела", "точности", "точность", "shot accuracy", "accuracy", "precisión del disparo", "precisión de tiro", "precisión", "precisão do tiro", "precisão de tiro", "precisão" }),
T("bow-draw", "Bow draw",
    "The time a bow takes to reach full draw. Faster draw shortens this time without increasing the strength of a fully drawn shot.",
    new[] { "bow draw", "draw speed", "draw and reload", "скорости натяжения лука", "натяжение лука", "скорости натяжения", "velocidad de tensado del arco", "velocidade de puxada do arco", "bander l'arc", "vitesse pour bander", "tensado del arco", "puxada do arco" }),
T("cooldown", "Ability cooldown",
    "The waiting time before an ability can trigger again: its base divided by 1 plus every increased cooldown recovery rate, so +100% halves it and nothing takes it to zero. It is separate from loading a crossbow magazine.",
    new[] { "ability cooldown", "cooldown", "перезарядка", "перезарядки", "время восстановления", "temps de recharge", "recharge", "tiempo de reutilización", "tiempo de recarga", "tempo de recarga", "recarga" }),
T("reload", "Crossbow reload",
    "Reload fills the magazine of <link=\"crossbow\">Crossbows</link>. Additional projectile chance rolls at successful reload completion. Reload speed shortens the reload; crossbow fire rate controls the interval between loaded shots. Cancelling a reload does not grant loaded shots.",
    new[] { "reload", "crossbow reload", "перезарядка арбалета", "перезарядки арбалета", "скорости перезарядки арбалета" }),
T("projectile-volleys", "Projectile volleys",
    "Bows spread additional arrows around the aimed shot. Crossbows convert additional projectiles into loaded shots in their magazine. Pierce, chain and bounce continue each projectile independently; they do not spend another loaded shot. One volley strikes an enemy once: the bursts and areas its projectiles leave hit each enemy once per volley, and a spell's further projectiles fly through an enemy their volley already struck. Arrows, bolts and thrown weapons may all strike one enemy directly. The Shotgun keystone lifts the rule.",
    new[] { "дополнительные стрелы", "дополнительные болты", "урону снарядами", "урона снарядами", "числа стрел при выстреле из лука", "числа болтов при выстреле из арбалета", "Рассеянный залп" }),
T("chain", "Chain",
    "After hitting a target, a <link=\"proj\">projectile</link> or a link skill (a beam, a lance, a lightning that leaps) seeks a nearby enemy it has not yet hit. Each chain allows another jump, with reduced damage.",
    new[] { "chain", "переходам снаряда", "переходов снаряда", "переходы снаряда", "цепи снарядов", "цепь снарядов", "цепью снарядов", "cadena", "encadeamento", "ударам по цепи", "golpes em cadeia" }),
T("ricochet", "Bounce",
    "A <link=\"proj\">projectile</link> bounces off the ground and walls and keeps flying instead of stopping. Each bounce allows one more.",
    new[] { "bounce", "bounces", "ricochet", "ricochets", "рикошет", "рикошета", "рикошеты", "рикошетов", "rebote", "ricochete" }),
T("secondary", "Second attack",
    "A weapon's own second move - a spear's throw, an atgeir's sweep, a knife's lunge. It is part of the weapon, not a kind of bonus: nothing raises second attacks apart from the weapon's other attacks. A thrown weapon keeps this attack until impact.",
    new[] { "вторых атак", "вторыми атаками", "вторые атаки", "secondary attacks", "second attack" }),

// Elemental and ailment details
T("elemental-split", "Elemental damage and ailments",
    "Elemental damage includes <link=\"fire-damage\">fire</link>, <link=\"frost-damage\">frost</link> and <link=\"lightning-damage\">lightning</link>; <link=\"poison-damage\">poison</link> and <link=\"spirit-damage\">spirit</link> are separate types. Matching damage bonuses add together for each final type, while <link=\"ailment-damage\">ailment damage</link> bonuses affect only the <link=\"ailment\">ailment</link>.",
    new[] { "урону огнём", "урону холодом", "урону молнией", "урону горением", "урону отравлением", "урона огнём", "урона холодом", "урона молнией", "урона горением", "урона отравлением", "elemental", "elemental damage", "стихийного урона", "стихийный урон", "стихийному урону" }),
T("swimming", "Swimming",
    "Movement through water without a ship. Swim speed and swimming <link=\"stamina\">stamina</link> costs are separate from <link=\"sailing\">sailing</link> bonuses.",
    new[] { "скорости плавания", "затратам выносливости на плавание", "затрат выносливости на плавание" }),
T("sailing", "Sailing",
    "Controls a ship's speed and handling while steering. The helmsman's own bonuses count up to +40% ship speed and +60% handling. It does not affect the character's <link=\"swimming\">swimming</link> speed.",
    new[] { "скорости корабля", "управляемости корабля" }),
T("small-tailwind", "Minor tailwind",
    "Periodically rolls the helmsman's chance to give their ship favourable wind. A success refreshes the effect; changing helmsman ends it without changing the world's wind.",
    new[] { "малого попутного ветра", "малый попутный ветер" }),
T("ailment-gauge", "Ailment gauge",
    "Chill fills the target's ailment gauge, and so do bleeding and poison from ground effects; reaching the <link=\"gauge-threshold\">gauge threshold</link> applies the <link=\"ailment\">ailment</link>. Further hits sustain a chill, while a pause lets its gauge drain and ends the <link=\"ailment\">ailment</link> when empty; bleeding and poison from the ground last their own time. <link=\"corrosion\">Armour break</link> builds up the same way but acts from the first hit, in proportion to what is built.",
    new[] { "шкала недуга", "шкалу недуга", "шкалы недуга", "шкале недуга", "шкала поджога", "шкалу поджога" }),
T("gauge-threshold", "Gauge threshold",
    "The amount of matching damage needed to fill an <link=\"ailment-gauge\">ailment gauge</link> depends on the target's base health. <link=\"build-up\">Build-up</link> makes the same damage fill more of the gauge.",
    new[] { "порог шкалы", "порога шкалы", "порогу шкалы" }),
T("ailment-clusters", "Ailments and resistances",
    "Matching damage is required to build an <link=\"ailment\">ailment</link>. <link=\"build-up\">Build-up</link> improves application, <link=\"ailment-damage\">ailment damage</link> improves damage <link=\"fighting\">over time</link>, and duration changes how long the effect lasts; <link=\"resist\">resistances</link> protect against <link=\"incoming-damage\">incoming damage</link>.",
    new[] { "накопление", "накопления", "накоплению", "накоплением" }),
T("bomb-return", "Returning fuse",
    "After exploding, a bomb returns to its thrower and explodes again. Both blasts can hit the owner; the bomb is not returned to the inventory.",
    new[] { "обратный запал", "бомбы после взрыва" }),
T("fall-tree", "Falling damage",
    "Reduces <link=\"damage-taken\">damage taken</link> from falling. Ordinary reductions share a <link=\"limit\">limit</link>; complete immunity requires an effect that explicitly grants it.",
    new[] { "урону от падения", "урон от падения", "урона от падения", "с любой высоты" }),

// Distinct loadout and unique-skill terms
T("knife-throw", "Dagger throw",
    "Replaces a one-handed knife's <link=\"secondary\">second attack</link> with a throw. It remains a knife attack but uses <link=\"fighting\">ranged</link> and <link=\"fighting\">throwing</link> bonuses instead of <link=\"fighting\">melee</link> bonuses; without weapon return, the knife stays where it lands.",
    new[] { "бросок кинжала", "бросает кинжал" }),
T("recall-throw", "Recall throw",
    "The skill throws the weapon straight, without falling. " +
    "An axe flies through every enemy until it sticks into what stops it; " +
    "a club drops off the first enemy it hits and bounces off the ground and walls " +
    "while it has <link=\"ricochet\">bounces</link>, every landing a slam. " +
    "Past {throw.recall.range} m it falls. While it is away, holding block calls it " +
    "back for {throw.recall.eitr} eitr a second (<link=\"channeling\">channeling</link>): " +
    "on the way back it hits every enemy it passes again for " +
    "{=throw.recall.damage * 100}% of the throw's damage. Out of eitr or with block " +
    "let go it falls where it is; a new press calls it again. A stuck or fallen weapon " +
    "flies back into your hand by itself when you walk up to it " +
    "({throw.recall.pickup} m). It returns into the hand it was thrown from, and its " +
    "hotbar cell waits for it; its owner sees it through walls with the distance over it.",
    new[] { "возвратный бросок", "позвать топор", "recall throw" }),
T("dominate", "Sentinel of Dominance",
    "An enemy hit by a dominating blow is dominated for {dominate.mark} s. If it dies " +
    "dominated - by anyone, of anything - it rises where it fell as the bearer's " +
    "Sentinel of Dominance: the same creature at the same level, ghostly, a minion of " +
    "its keeper (minion rows strengthen it) for {dominate.seconds} s, longer with duration " +
    "rows over the gem; it leaves no loot. The keeper has at most {dominate.max-plain} " +
    "plain, {dominate.max-one-star} one-star and {dominate.max-two-star} two-star " +
    "sentinels: a new one sends the oldest of its kind away. " +
    "Bosses, players, tamed creatures and minions are never dominated.",
    new[] { "страж господства", "господство", "стражи господства", "dominated", "sentinel of dominance", "sentinels of dominance" }),
T("grants-skill", "Grants skill",
    "A node that grants a skill adds that skill gem to your skill board: it appears in its own cell under the board. Put it on the board to use it - it works like any skill gem, takes capacity and is changed by the supports next to it; move it about or return it to its cell. It never goes into the bag, on the ground or to anyone else, and there is no other way to get it. Lose the node and the gem is gone from wherever it stood; take the node again and it is back in its cell. Third-party weapons can grant gems for their second attacks, and third-party staves can grant gems for both attacks.",
    new[] { "даёт умение", "выданное умение", "выданный камень", "grants skill", "granted gem" }),
T("cyclone", "Cyclone",
    "While held, the skill spins you (<link=\"channeling\">channeling</link>): every turn strikes " +
    "every enemy within {cyclone.radius} m around you with the weapon's blow, and area " +
    "increases widen the circle. Each turn is a swing, so attack speed spins you faster; " +
    "while spinning your attack speed is ×{cyclone.speed} and your movement speed " +
    "×{cyclone.move}, you walk where the camera looks and cannot stand still - the " +
    "camera steers you. It costs the weapon's attack stamina every second; out of " +
    "stamina the spin ends. Its blows are channelled: rows while channeling apply to " +
    "them.",
    new[] { "циклон", "циклона", "cyclone" }),
T("storm-flurry", "Storm Flurry",
    "An attack gem for fists: the punches stay as they are, and every " +
    "{flurry.every}th punch - one punch sooner with the gem's own " +
    "«hits between called strikes» row - calls a storm bolt from the sky " +
    "onto the enemy it struck - a <link=\"strike\">strike</link> for " +
    "{flurry.strike} of the punch's damage to every enemy within " +
    "{flurry.radius} m, widened by <link=\"area\">area</link> increases. " +
    "With nobody struck the bolt falls on the nearest enemy ahead, else on the " +
    "ground. The punches counted toward the next bolt stand on the status strip; a " +
    "short rest from punching loses the count. Each additional strike calls one more bolt onto another enemy nearby.",
    new[] { "шквал бури", "шквала бури", "storm flurry" }),
T("final-palm", "Final Palm",
    "An attack gem for fists: a slow open palm (×{palm.speed} the attack's " +
    "pace) whose blows <link=\"execute\">execute</link> an enemy at or below " +
    "{palm.execute} of its maximum health, and higher by the gem's own " +
    "execute row. An execution gives the palm's stamina back.",
    new[] { "последняя ладонь", "последней ладони", "final palm" }),
T("shield-wall", "Shield Wall",
    "An attack gem for shields: it slams the shield into the ground, and an arc of " +
    "{wall.count} earth segments, one more with the gem's own limit row, rises " +
    "{wall.ahead} m in front, {wall.width} m wide and {wall.height} m tall, standing " +
    "{wall.life} s. The segments are <link=\"construct\">constructs</link>: enemies " +
    "and projectiles are stopped by them and wear them down; their durability is " +
    "the shield's block power ×{wall.durability}, more with durability and " +
    "maximum health rows over the skill. A segment broken or crumbled bursts for " +
    "blunt damage equal to {wall.burst} of block power to enemies within " +
    "{wall.radius} m.",
    new[] { "стена щита", "стены щита", "shield wall" }),
T("resonating-shield", "Resonating Shield",
    "An attack gem for shields: while held, the shield blocks and rings every " +
    "{resonate.every} s - a pulse of blunt damage equal to {resonate.damage} of " +
    "block power, with ×{resonate.stagger} stagger build-up and block power " +
    "×{resonate.push} knockback, to every enemy within {resonate.radius} m, for " +
    "{resonate.stamina} stamina a pulse. Area and knockback rows over the skill, "
    + "the gem's own among them, widen the circle and strengthen the push. "
    + "The block stays up; the pulses are <link=\"channeling\">channelled</link>.",
    new[] { "звенящий щит", "звенящего щита", "resonating shield" }),
T("torch-breath", "Torch Breath",
    "An attack gem for torches: while held, the torch blows a " +
    "{firebreath.range} m cone of fire ({firebreath.angle}°) from its tip; every " +
    "{firebreath.tick} s each enemy in it takes the torch's blow at the skill's " +
    "share of its damage. It costs the torch's attack stamina every second " +
    "(×{firebreath.stamina}) and {firebreath.durability} durability of the torch a " +
    "second. The blows are <link=\"channeling\">channelled</link>.",
    new[] { "дыхание факела", "дыхания факела", "torch breath" }),
T("infernal-cry", "Infernal Cry", "An attack gem for torches: a roar that " +
    "<link=\"provoke\">provokes</link> every enemy within {cry.radius} m for {cry.taunt} " +
    "s. An enemy that dies while provoked, or within {cry.window} s after the " +
    "provocation ends, explodes as the Flame of the Fallen skill gem would make " +
    "it: a share of its maximum health as fire damage around it (more with each " +
    "level of the gem), through the roarer's area increases.",
    new[] { "инфернальный клич", "инфернального клича", "infernal cry" }),
T("rock-spikes", "Rock Spikes",
    "An attack gem for pickaxes: the pickaxe mines as before; a blow at a " +
    "creature or at open ground also drives a line of {spike.count} stone " +
    "spikes forward, {spike.spacing} m apart, and one spike more with the gem's " +
    "own limit row. A rising spike strikes enemies within {spike.reach} m of it " +
    "for {spike.damage} of the blow; the spikes are <link=\"construct\">" +
    "constructs</link> standing {spike.life} s as obstacles, and a pickaxe blow " +
    "on one shatters it for {spike.shatter} of the blow to enemies within " +
    "{spike.radius} m, wider with area rows over the skill. Blows at rock, " +
    "ore, trees or buildings raise nothing.",
    new[] { "каменные шипы", "каменных шипов", "rock spikes" }),
T("crossing-cuts", "Crossing Cuts",
    "An attack gem for swords: two arcs in a {cuts.angle}° cone " +
    "{cuts.range} m in front, the second mirrored a blink after the first - an X " +
    "in the air. An enemy caught in both arcs is hit twice. Both cuts are the " +
    "sword's own blows at the skill's share of its damage and are " +
    "<link=\"area\">area</link> hits: area rows over the skill widen the cone.",
    new[] { "crossing cuts", "скрещённые удары", "скрещённых ударов" }),
T("flurry-of-steel", "Flurry of Steel",
    "An attack gem for swords, held: slashes in place at ×{flurry.speed} attack " +
    "speed and ×{flurry.move} movement speed, every slash a stage up to " +
    "{flurry.stages} (limit rows over the skill add stages). Let go and the next " +
    "swing is the release: one cut of {flurry.release-angle}° and " +
    "{flurry.release-range} m dealing a slash's damage once per stage. Stages " +
    "fade {flurry.decay} s after the last slash. The slashes and the release are " +
    "<link=\"channeling\">channelled</link>.",
    new[] { "flurry of steel", "стальной шквал", "стального шквала" }),
T("steel-splinters", "Steel Splinters",
    "An attack gem for one-handed swords: a thrust sends {splinters.count} steel " +
    "splinters from the point in a fan of ±{splinters.fan}° - steel projectiles at " +
    "{splinters.speed} m/s at the crosshair, nearly straight over {splinters.range} m, " +
    "then falling. A splinter that hits an impaled enemy " +
    "consumes one <link=\"impale\">impale</link> and deals {splinters.impale-bonus} " +
    "more damage. Each splinter is a projectile hit at the skill's share of the " +
    "sword's damage.",
    new[] { "steel splinters", "стальные осколки", "стальных осколков" }),
T("fan-of-knives", "Fan of Knives",
    "An attack gem for knives: a fan of {fanknives.count} copies of the knife, " +
    "{fanknives.fan}° wide, at the crosshair, flying {fanknives.speed} m/s " +
    "nearly straight over {fanknives.range} m, then falling; the knife " +
    "never leaves the hand. The middle copy, flying straight at the " +
    "crosshair, is full, the rest are <link=\"ethereal\">ethereal</link>. Each " +
    "copy is a projectile hit at the skill's share of the knife's damage. Paired " +
    "knives fan too.",
    new[] { "fan of knives", "веер ножей", "веера ножей" }),
T("blade-dash", "Blade Dash",
    "An attack gem for knives: a dash of {bladedash.range} m along the aim in " +
    "{bladedash.seconds} s, through enemies - every enemy on the way is struck " +
    "once with the knife's blow at the skill's share of its damage. Range rows " +
    "over the skill lengthen the dash; a wall stops it.",
    new[] { "blade dash", "рывок клинка", "рывка клинка" }),
T("viper-fang", "Viper Fang",
    "An attack gem for knives: the knife keeps its three stabs at the skill's share " +
    "of the knife's damage; the third - the " +
    "<link=\"chain-finisher\">last blow of the chain</link> - is the fang: it " +
    "plays at ×{viper.finisher-pace} pace, the skill's own rows build far more " +
    "poison on it, and its venom splashes on the enemy it strikes.",
    new[] { "viper fang", "клык гадюки", "клыка гадюки" }),
T("chain-finisher", "Last blow of a chain",
    "The last swing of a weapon's attack chain (the third stab of a knife, the " +
    "third swing of a sword). Rows «with the last blow of a chain» reach that " +
    "swing alone; the game's own finisher damage of a chain stays as it is.",
    new[] { "last blow of a chain", "chain finisher", "последний удар серии", "последнего удара серии" }),
T("cleave", "Cleave", "A wide sweep with a one-handed axe, paired axes or a sword: the " +
    "swing's own chain, its arc widened to {cleave.angle}° and reaching {cleave.reach} m " +
    "farther, every enemy in it struck; the swing plays at ×{cleave.pace} pace, " +
    "paired axes at their own. The cleaves are <link=\"area\">area</link> hits: " +
    "area rows over the skill widen the reach.",
    new[] { "cleave", "рассекающий взмах", "рассекающего взмаха" }),
T("haul", "Haul",
    "An attack gem for axes: it throws a hook at the enemy under the aim " +
    "within {haul.range} m (range rows over the skill reach farther), up and down as well: " +
    "aim at an enemy on a ledge or down a slope. A miss into a wall or the ground strikes " +
    "sparks. Where it bites the enemy takes " +
    "the axe's blow at the skill's share of its damage " +
    "as a <link=\"stagger\">stagger</link> blow and is dragged along the rope at " +
    "{haul.pull-speed} m/s to {haul.stop} m in front of the player, for " +
    "{haul.hold} s at most: " +
    "an enemy below is lifted to you, one on a ledge is pulled off and falls, " +
    "a flyer is drawn to your chest. A boss is only struck, never moved.",
    new[] { "haul", "подтяг", "подтяга" }),
T("rage-whirl", "Rage Whirl",
    "An attack gem for paired or two-handed axes: the weapon's spin spends " +
    "all <link=\"rage\">rage</link> and leaves a vortex on the spot for " +
    "{whirl.seconds} s. Every {whirl.tick} s it strikes every enemy within " +
    "{whirl.radius} m (+{whirl.per-rage} m per rage spent) with the attack's " +
    "blow plus {whirl.damage-per-rage} of the weapon's damage per rage spent. " +
    "Duration rows over the skill lengthen it, area rows widen it; the strikes " +
    "are <link=\"area\">area</link> hits. Without rage it is a plain vortex.",
    new[] { "rage whirl", "вихрь ярости", "вихря ярости" }),
T("ethereal", "Ethereal projectiles",
    "Additional projectiles turned ethereal: they fly in a fan around the first one and are " +
    "the same projectile in every way, but look ghostly and deal " +
    "{ethereal.damage} of its damage. The first projectile of a volley is never " +
    "ethereal. Ethereal projectiles cost no stamina or eitr of their own. Ethereal "
    + "projectiles grant no adrenaline from hits or staggers.",
    new[] { "эфирные снаряды", "эфирный снаряд", "эфирных снарядов", "ethereal projectile", "ethereal projectiles" }),
T("channeling", "Channeling",
    "An action held rather than done once: it lasts while its button is held and " +
    "is paid every second it lasts. Channeling rows - eitr cost, damage while " +
    "channeling - change only such actions. Each turn or pulse of a channelled " +
    "attack is a new attack: what counts per attack - Echo of the Breach, the " +
    "combo, your next attack - counts every turn.",
    new[] { "поддержание", "поддерживаемое", "поддерживая", "channeling", "channelled" }),
T("barrage", "Barrage", "An attack gem for bows: the drawn shot looses " +
    "{gem.tech-barrage.arrows} arrows one after another along the aim, " +
    "{gem.tech-barrage.interval} s apart. The first is the real arrow; the rest are " +
    "<link=\"ethereal\">ethereal</link> and spend no ammunition. Additional "
    + "projectiles join the line instead of fanning out. The gem's level is more "
    + "damage for the whole line.",
    new[] { "залп", "залпа", "barrage" }),
T("spore-arrow", "Spore Arrow", "An attack gem for bows: a quick shot at " +
    "{gem.tech-spore-arrow.draw} draw. Where the arrow lands " +
    "{gem.tech-spore-arrow.pods} spore pods scatter and stand " +
    "{gem.tech-spore-arrow.life} s; a pod bursts when an enemy comes within " +
    "{gem.tech-spore-arrow.trigger} m, dealing " +
    "{gem.tech-spore-arrow.pod} of the arrow's damage as the arrow's kinds of " +
    "damage to enemies within {gem.tech-spore-arrow.radius} m. A plain bow deals " +
    "plain damage: the poison comes from the arrow.",
    new[] { "споровая стрела", "споровой стрелы", "spore arrow", "spore pod", "spore pods" }),
T("escape-shot", "Escape Shot", "An attack gem for bows: a hop of " +
    "{gem.tech-escape-shot.hop} m back and an undrawn shot from the top of the " +
    "hop, the arrow at {gem.tech-escape-shot.speed} of the bow's speed. What it " +
    "hits takes cold build-up worth " +
    "{gem.tech-escape-shot.chill} of the arrow's damage. Range rows over the gem "
    + "lengthen the hop.",
    new[] { "выстрел с отскоком", "выстрела с отскоком", "escape shot" }),
T("scatter-bolt", "Scatter Bolt", "An attack gem for crossbows: the bolt flies " +
    "on and {gem.tech-scatter-bolt.fragments} <link=\"ethereal\">ethereal</link> " +
    "fragments burst from the muzzle in a " +
    "{gem.tech-scatter-bolt.cone} degree cone, nearly straight over " +
    "{gem.tech-scatter-bolt.range} m, then falling. A fragment loses damage with " +
    "distance, down to {gem.tech-scatter-bolt.far} at the end of its flight; " +
    "within {gem.tech-scatter-bolt.near} m it builds more stagger. The real bolt " +
    "keeps its full damage. Each shot costs {gem.tech-scatter-bolt.stamina} "
    + "stamina.",
    new[] { "осколочный болт", "осколочного болта", "scatter bolt" }),
T("ap-rounds", "Armour-Piercing Rounds", "An attack gem for crossbows: a reload " +
    "loads {gem.tech-ap-rounds.bolts} more <link=\"loaded-bolts\">loaded bolts</link>, " +
    "fired {gem.tech-ap-rounds.pace} faster; every bolt pierces all enemies " +
    "on its line and builds armour break worth {gem.tech-ap-rounds.break} of its " +
    "piercing damage, into the same break every player sees. Each bolt fired costs "
    + "{gem.tech-ap-rounds.stamina} stamina.",
    new[] { "бронебойная очередь", "бронебойной очереди", "armour-piercing rounds", "light bolts" }),
T("pitch-grenade", "Pitch Grenade", "An attack gem for crossbows: a flask of " +
    "pitch thrown from the crossbow arm, no bolt spent. Where it lands a tar patch " +
    "of {gem.tech-pitch-grenade.radius} m lies " +
    "{gem.tech-pitch-grenade.seconds} s and tars the enemies standing in it (the " +
    "game's own tar: slower). Fire reaching the patch - a fire hit on someone in it, " +
    "a fire projectile or blast - ignites it: " +
    "<link=\"burning-ground\">burning ground</link> for " +
    "{gem.tech-pitch-grenade.burn} s, fire per second worth " +
    "{gem.tech-pitch-grenade.share} of the flask's damage.",
    new[] { "смоляная граната", "смоляной гранаты", "pitch grenade", "tar patch" }),
T("cluster-charge", "Cluster Charge", "An attack gem for bombs: the thrown bomb " +
    "cracks open where it first lands - it bursts as itself and " +
    "{gem.tech-cluster-charge.bomblets} bomblets scatter " +
    "{gem.tech-cluster-charge.scatter} m around, each bursting with the bomb's own " +
    "explosion for {gem.tech-cluster-charge.share} of the weapon's damage over " +
    "{gem.tech-cluster-charge.area} of its radius. A bomb that hits a creature bursts " +
    "whole; a bomb that settles as a mine or sticks never splits.",
    new[] { "кассетный заряд", "кассетного заряда", "cluster charge", "bomblet", "bomblets" }),
T("flash-powder", "Flash Powder", "An attack gem for bombs: a flash charge is thrown, " +
    "no bomb spent, stamina only. Enemies within {gem.tech-flash-powder.radius} m of the " +
    "flash lose their target for {gem.tech-flash-powder.seconds} s and take stagger " +
    "build-up worth {gem.tech-flash-powder.stagger} of their stagger limit. Bosses are never dazed.",
    new[] { "вспышка", "вспышки", "flash powder", "dazed" }),
T("cooked-fuse", "Cooked Fuse", "An attack gem for bombs: while held, the bomb cooks in "
    + "the hand (<link=\"channeling\">channeling</link>) - every " +
    "{gem.tech-cooked-fuse.step} s held gives it " +
    "{gem.tech-cooked-fuse.bonus} more damage, up to {gem.tech-cooked-fuse.max} " +
    "more. The thrown bomb bursts on contact and never bounces. Held past " +
    "{gem.tech-cooked-fuse.cap} s it goes off in the hand: the blast hits " +
    "everything around and the bearer for {gem.tech-cooked-fuse.self} of its "
    + "damage - never an ally. That share is a hit the bearer takes: it triggers "
    + "his effects on being hit, rage included, and his <link=\"shield\">rune shield</link> "
    + "absorbs it.",
    new[] { "подержать фитиль", "фитиль", "cooked fuse", "cooking a bomb" }),
T("hallowed-ground", "Hallowed Ground", "A spell gem for sceptres: the sceptre smites " +
    "the ground for {gem.tech-hallowed-ground.eitr} eitr and hallows a disc of " +
    "{gem.tech-hallowed-ground.radius} m for {gem.tech-hallowed-ground.seconds} " +
    "s. Every second allies inside regain {gem.tech-hallowed-ground.regen} health "
    + "and enemies inside take {gem.tech-hallowed-ground.share} of the "
    + "sceptre's elemental damage as a spell blow of the bearer. Beside a meta gem "
    + "it is triggered instead, with any weapon: the disc takes that weapon's "
    + "elemental damage, and the meta gem reserves its eitr.",
    new[] { "освящённая земля", "освящённой земли", "hallowed ground", "hallowed" }),
T("war-banner", "War Banner", "An attack gem for sceptres: hits with the sceptre fill "
    + "valour, up to {gem.tech-war-banner.max}. The skill plants a war banner for "
    + "{gem.tech-war-banner.seconds} s: allies within {gem.tech-war-banner.radius} m of the "
    + "banner have {gem.tech-war-banner.per} increased attack damage for every point of "
    + "valour spent. A new banner takes the old one down.",
    new[] { "боевое знамя", "боевого знамени", "war banner", "valour" }),
T("thrown-return", "Returning throw",
    "Recalls a thrown weapon after a hit or at maximum range; a killing blow is not required, and the older return-on-kill bonus works the same way. The returning weapon can hit enemies with reduced damage, and its inventory slot remains reserved until it returns.",
    new[] { "возврат оружия", "возврат после убийства", "возвращается полётом" }),
T("death-xp", "Experience lost on death", "Changes how much is lost on death. The world setting counts in levels: the fraction is a share of one level's experience, whole numbers are whole levels, and tree points above what remains are refunded.", new[] { "experience lost on death" }),
T("reeling", "Reeling speed", "The speed of pulling in a hooked fish. Bite chance and fishing <link=\"stamina\">stamina</link> costs are separate bonuses.", new[] { "reeling speed" }),

// Missing-health and status details
T("missing-health", "Missing health", "The difference between maximum and current health. Restoring a share of missing health uses that difference when the hit lands and restores nothing at full health.", new[] { "missing health", "недостающего здоровья" }),
T("charged-attack", "Charged attack",
        "A charge empowers your next released weapon attack and is consumed even on a miss. Charges do not stack or expire. A charge source can charge the attack again only after its cooldown: {charge.source-cooldown} s, a critical hit {charge.source-cooldown.crit} s, counted from the last successful charge. A perfect dodge ignores the cooldown and always charges the attack if a dodge roll charges it for you. Spending a charge does not restart cooldowns, and failed grants do not extend them. All hits and projectiles of the released attack share its charge. Spell casts do not consume it. The charge itself grants 25% increased damage; charged-attack nodes add further bonuses.",
        new[] { "Charge your next attack", "charged attacks", "заряженная атака", "заряженной атакой", "заряженные атаки" }),
        T(
            "hit-splash",
            "Hit splash",
            "Spreads part of the damage of a <link=\"charged-attack\">charged attack</link>'s first enemy hit to other <link=\"target-distance\">nearby enemies</link>. <link=\"area\">Area of effect</link> scales its radius; splash cannot trigger itself or roll another <link=\"crit\">critical hit</link>.",
            new[] { "splash damage" }),
        T("shield", "Rune shield", "A protective layer in front of health: it takes only the damage left after every reduction (<link=\"resist\">resistances</link>, <link=\"block\">block</link>, <link=\"armor\">armour</link> and the rest). <link=\"spirit-damage\">Spirit</link> and poison damage bypass it. After a pause without damage, the shield recharges; recharge delay and regeneration control this recovery. A hit you <link=\"evade\">evade</link> interrupts the recharge the same way taking damage does. Magic shields provide innate rune shield and increased recharge rate.", new[] { "рунный щит", "рунного щита", "рунному щиту", "рунным щитом", "рунном щите", "энергощит", "энергощита", "энергощиту", "энергощитом", "энергощите", "rune shield" }),
        T("glance", "Glancing Blow", "A chance for a creature's hit to deal reduced damage before <link=\"armor\">armour</link>. This reduction combines with other ordinary reductions to <link=\"damage-taken\">damage taken</link>, subject to their shared <link=\"limit\">limit</link>. A hit that meets a raised block gets no check.", new[] { "скользящий удар", "скользящего удара", "скользящих ударов", "вскользь", "golpe indirecto", "golpe de raspão", "glancing blow", "glancing blows" }),
        T("slide", "Sliding", "Crouching while moving downhill turns into a faster, steerable slide. With the momentum slide mastery, crouching at sprint speed or right after landing a jump also starts a slide on level ground, where it loses speed. Sliding spends <link=\"stamina\">stamina</link> as sneaking does.", new[] { "скольжение", "скольжения", "скольжению" }),
        T("eitr", "Eitr",
            "The resource spent on magic. <link=\"food\">Food</link> raises its maximum.{attr.spirit.if} <link=\"spirit\">Intelligence</link> speeds up its regeneration.{attr.end}",
            new[] { "эйтр", "эйтра", "эйтру", "эйтром", "eitr" }),
        T("stamina", "Stamina",
            "The resource spent on movement, attacks, blocking and tool work. <link=\"food\">Food</link> raises its maximum.{attr.finesse.if} <link=\"finesse\">Dexterity</link> speeds up its regeneration.{attr.end}",
            new[] { "выносливость", "выносливости", "восстановление выносливости", "восстановлению выносливости", "восстановления выносливости", "регенерации выносливости", "регенерация выносливости", "vigor", "stamina" }),
        T("sprint-attack", "Running blow",
            "Requires running on the ground at speed for a moment just before the attack starts; walking or pushing against an obstacle does not count. The released weapon attack retains the condition through impact; <link=\"spells\">spells</link> and indirect damage do not qualify.",
            new[] { "удара с разбега", "удар с разбега", "ударом с разбега", "с разбега", "running-blow", "running blow" }),
        T("skill-factor", "Skill multiplier", "A random damage multiplier whose midpoint depends on the weapon's governing <link=\"attributes\">attributes</link>. Weapons with two governing <link=\"attributes\">attributes</link> use their average; vanilla weapon skills do not raise this multiplier.", new[] { "множитель навыка", "множителя навыка", "множитель навыка своего оружия" }),
        T("recent", "Recently", "An event is recent while it falls within the shared recent-event time window; a bonus with a window of its own shows its seconds in brackets. Each condition tracks its <link=\"own\">own</link> named event. Enemies that hit the character recently are tracked separately, for {recent.attacker-window} s after their hit.", new[] { "недавно" }),
        T("conditional-affix", "Conditional bonus", "A bonus applies only while its stated condition is met. On the character sheet each condition's bonuses are a line of their own, dimmed while the condition is not met; the weapon's damage on the sheet and in its tooltip counts a condition such as being airborne while it holds. Bonuses against a kind of target count only on the hit.", new[] { "условная прибавка", "условной прибавки", "условные прибавки" }),
        T("per-stat-affix", "Bonus from another stat", "A bonus that scales with another stat or resource in whole steps. Incomplete steps grant no additional bonus, except for sources counted in fractions: Rested charges, missing health, adrenaline past full and reserved eitr.", new[] { "за каждые", "за каждую ед." }),

        // Forms, combo
        T("affix-forms", "Line forms", "Flat bonuses add to the base value. Increased and reduced bonuses add together; final multipliers apply separately and multiply one another.", new[] { "от основы", "от итога", "форма строки", "формы строки" }),
        T("series", "Combo", "A weapon attack that hits an enemy adds one hit to the Combo, regardless of target count. Combo hits empower later attacks up to the <link=\"limit\">limit</link>; a pause, <link=\"stagger\">stagger</link> or <link=\"spells\">spell</link> cast ends the Combo, while a miss leaves it unchanged.", new[] { "звено серии", "звенья серии", "звеньев серии", "за каждое звено серии", "за серию", "пределу серии", "предел серии", "предела серии", "серия ударов", "серии ударов", "удар подряд", "удара подряд", "ударов подряд", "серия", "серии", "серию", "серией", "комбо", "Combo hits", "Combo hit", "Combo limit", "Combo" }),

        // Critical strikes, stagger, mastery
        T("crit", "Critical hit", "A critical hit multiplies the hit's damage. Increased critical chance scales the weapon's base chance; critical damage changes the multiplier separately. A spell gem counts as the weapon it comes from - the weapon that casts it, or the weapon whose hit triggered it: that item's base chance and own critical rows, and the rows of its weapon kind.", new[] { "критический удар", "критического удара", "критические удары", "критических ударов", "крит", "крита", "критом", "критов", "critical strike", "coups critiques", "golpes críticos", "acertos críticos", "golpe crítico", "critical hit", "critical hits", "critical damage" }),
        T("stagger", "Stagger", "Reaching the stagger threshold briefly interrupts the target. Stagger <link=\"build-up\">build-up</link> increases progress from hits; general <link=\"ailment\">ailment</link> <link=\"build-up\">build-up</link> does not affect it.", new[] { "ошеломление", "ошеломления", "ошеломлению", "стойкость к ошеломлению", "оглушающей силе", "оглушающая сила", "оглушающей силы", "оглушающую силу", "оглушающей силе ударов", "оглушающая сила ударов", "оглушающей силы ударов", "stagger damage", "накопление оглушения", "накопления оглушения", "накоплению оглушения", "stagger", "staggered" }),
        T("stun-chance", "Forced stagger", "A successful roll forces the hit to <link=\"stagger\">stagger</link> its target. This is separate from filling the <link=\"stagger\">stagger</link> gauge; <link=\"lightning-damage\">lightning</link> hits can have an additional stagger chance.", new[] { "оглушить цель", "принудительное оглушение", "принудительного оглушения", "forced stagger", "déséquilibrer", "aturdir", "aturdimiento", "desequilibrar", "desequilíbrio" }),
        T("mastery", "Mastery", "Each reached instance can select one option not already selected from its shared option list. The option grants its effect once; explicitly repeatable options are an exception.", new[] { "мастерство", "мастерства", "мастерству", "мастерством", "mastery", "masteries" }),
        T("cross", "Crossroads", "A node at the intersection of a road and a circle. It offers a quality-of-life <link=\"mastery\">mastery</link>.", new[] { "перекрёсток", "перекрёстка", "перекрёстке", "перекресток", "перекрестка" }),
        T("travel", "Travel node", "A road node with a choice of <link=\"might\">{attr.might.nom}</link>, <link=\"finesse\">{attr.finesse.nom}</link> or <link=\"spirit\">{attr.spirit.nom}</link>.", new[] { "проходной узел", "проходного узла", "проходной" }),
        T("keystone", "Keystone", "A major passive that changes a mechanic and includes a drawback. Final multipliers in that drawback remain separate from increased bonuses.", new[] { "ключевой узел", "ключевого узла", "ключевым узлом", "ключевые узлы", "ключевых узлов" }),
        T("knowledge-portal", "Knowledge portal", "A gateway into the passive tree. Every knowledge portal counts as a neighbour of every other: once one is taken, any other can be taken with a point of its own, and paths continue from each portal taken.", new[] { "портал знаний", "портала знаний", "порталу знаний", "порталы знаний", "порталов знаний" }),

        // Attributes
        T("might", "Strength", "{attr.might} Strength also contributes to the <link=\"skill-factor\">skill multiplier</link> of the weapons it governs."),
        T("finesse", "Dexterity", "{attr.finesse} Dexterity also contributes to the <link=\"skill-factor\">skill multiplier</link> of the weapons it governs."),
        T("spirit", "Intelligence", "{attr.spirit} Intelligence also contributes to the <link=\"skill-factor\">skill multiplier</link> of the weapons it governs."),
        T("ferocity", "Ferocity", "{attr.ferocity} Ferocity also contributes to the <link=\"skill-factor\">skill multiplier</link> of the weapons it governs.", new[] { "Ferocity" }),
        T("prescience", "Prescience", "{attr.prescience} Prescience also contributes to the <link=\"skill-factor\">skill multiplier</link> of the weapons it governs.", new[] { "Prescience" }),
        T("augury", "Augury", "{attr.augury} Augury also contributes to the <link=\"skill-factor\">skill multiplier</link> of the weapons it governs.", new[] { "Augury" }),

        T("weight", "Carry weight", "The maximum weight a character can carry without becoming overloaded. Overload prevents <link=\"running\">running</link> and jumping.", new[] { "переносимый вес", "переносимому весу", "к весу", "грузоподъёмности", "грузоподъёмность", "carry weight" }),

        // Defence details
        T("parry", "Parry", "A <link=\"block\">block</link> timed just before impact. It uses the shield's parry bonus and can <link=\"stagger\">stagger</link> the attacker. Parrying also costs <link=\"stamina\">stamina</link>.", new[] { "парирование", "парирования", "парированию", "парированием", "парировании", "бонус парирования", "бонусу парирования", "бонуса парирования", "отбив", "отбива", "отбиве", "aparar", "desvio", "parry", "parried" }),
        T("parry-reply", "Block and Parry Response", "Returns part of a <link=\"block\">blocked</link> or <link=\"parry\">parried</link> hit to its attacker, separately from <link=\"thorns\">thorns</link>. Other <link=\"parry\">parry</link> bonuses can empower the next attack or cast, or affect <link=\"target-distance\">nearby enemies</link>.", new[] { "принятого удара возвращается атакующему", "после парирования", "парирование оглушает всех вокруг", "парирование наносит урон шипами" }),
        T("block", "Block", "Block power absorbs part or all of an incoming hit; remaining damage passes through. Blocking spends <link=\"stamina\">stamina</link> according to the strength of the hit.", new[] { "блок", "блока", "блоку", "блоком", "силе блока", "силу блока", "сила блока", "силы блока", "block power", "bloque", "bloco", "bloqueo", "bloquean", "block", "blocked" }),
        T("brew", "Mead potency", "Mead potency strengthens a brewed mead; mead duration controls how long it lasts. Brewing bonuses are stored in the bottle and remain after transfer; <link=\"potion-strength\">potion power</link> is separate.", new[] { "крепость медовух", "крепости медовух", "крепостью медовух", "крепость медовухи", "крепости медовухи", "длительности медовух", "длительность медовух", "mead potency" }),
        T("oil-strength", "Oil potency", "Strengthens the extra <link=\"elemental-split\">elemental damage</link> supplied by an oil. The brewer's bonus is stored in the bottle and then on the oiled weapon, independently of its current owner.", new[] { "крепость оружейных масел", "крепости оружейных масел", "крепость масла", "крепости масла", "oil potency" }),
        T("oil", "Oils", "Adds extra <link=\"elemental-split\">elemental damage</link> to weapon hits for a limited time. A weapon holds one oil at a time; a new oil replaces the previous one. Swords, knives, axes, pickaxes, spears and polearms accept oils; clubs, staves and fists require a <link=\"mastery\">mastery</link>, and other weapons, bows and crossbows included, cannot be oiled.", new[] { "оружейное масло", "оружейного масла", "оружейных масел", "масло", "масла", "маслом" }),
        T("potion-strength", "Potion Power", "Strengthens potions made by the alchemist. A bottled creature, such as Rime in a Bottle, instead takes the potion power of the character who releases it: its health, damage and lifetime grow by that share. It does not affect meads or <link=\"oil\">oils</link>.", new[] { "сила зелий", "силы зелий", "силе зелий", "силу зелий", "сила зелья", "силы зелья", "силе зелья", "силу зелья", "potion power" }),
        T("equipment-mobility", "Equipment mobility", "Reduces the movement penalty from worn <link=\"armor\">armour</link> and held equipment. It cannot grant extra speed when no equipment penalty is present.", new[] { "equipment ease", "armour ease", "armor ease", "equipment movement speed penalty reduction", "equipment mobility", "штрафа скорости передвижения от экипировки", "подвижность в экипировке", "лёгкость снаряжения", "лёгкости снаряжения", "equipment movement penalties" }),
        T("block-force", "Knockback power", "The strength with which a <link=\"block\">block</link> pushes its attacker away. It is separate from <link=\"block\">block power</link>, which absorbs damage.", new[] { "сила отталкивания", "силы отталкивания", "силе отталкивания", "силу отталкивания" }),
        T("parry-adrenaline", "Adrenaline for a parry", "A successful <link=\"parry\">parry</link> adds to the base game's adrenaline meter. Its <link=\"limit\">limit</link>, decay and full-meter effects follow the equipped items and the game's rules.", new[] { "адреналин за парирование", "адреналина за парирование", "адреналин при парировании", "адреналина при парировании" }),

        // Items and crafting
        T("quality", "Item quality", "An item's upgrade level. Upgrading improves its supported properties and requires the appropriate crafting station level, unless a <link=\"mastery\">mastery</link> extends the <link=\"limit\">limit</link>.", new[] { "качество", "качества", "качеству", "качеством", "качестве" }),
        T("physical", "Physical damage", "Includes slash, pierce and blunt damage. Each type has its own ailment; converted damage keeps growing from the bonuses of its original type as well, while resistances and ailments follow its new type.", new[] { "physical", "physical damage", "физический урон", "физического урона", "физическому урону", "физическим уроном" }),
        T("blunt", "Blunt damage", "A <link=\"physical\">physical damage</link> type that builds <link=\"corrosion\">armour break</link>. <link=\"stagger\">Stagger</link> uses the hit's separate <link=\"stagger-power\">stagger power</link>.", new[] { "blunt", "blunt damage", "дробящий", "дробящего", "дробящий урон", "дробящего урона", "дробящим уроном" }),
        T("slash", "Slash damage", "A <link=\"physical\">physical damage</link> type that can inflict <link=\"bleed\">bleeding</link> by chance. <link=\"bleed\">Bleeding</link> needs both slash damage and a bleeding chance; there is no base chance.", new[] { "slashing", "slashing damage", "slash", "slash damage", "рубящий", "рубящего", "рубящий урон", "рубящего урона", "рубящим уроном" }),
        T("pierce", "Pierce damage", "A <link=\"physical\">physical damage</link> type that can apply <link=\"impale\">impale</link>. Each <link=\"impale\">impale</link> increases the target's <link=\"physical\">physical damage</link> taken.", new[] { "piercing", "piercing damage", "pierce", "pierce damage", "колющий", "колющего", "колющий урон", "колющего урона", "колющим уроном" }),
        T("armor", "Armour", "Reduces damage remaining after <link=\"endurance\">endurance</link>, <link=\"block\">block</link> and resistances, before the <link=\"shield\">rune shield</link>. Worn armour and the shield in hand give it; a shield's own armour is {equipment.shield.armour} of its base block power. A property of the item's own armour («item armour») raises only that item's number, before the character's increases. It absorbs a greater share of smaller hits; <link=\"armour-penetration\">armour penetration</link> ignores part of this protection. Creatures wear armour too, against physical damage only: none in the Meadows, growing with their level to {creature.armour} of the reference weapon damage of their level's land in the Mountains and beyond. With the interface setting «Enemy armour numbers» on (it is off by default), a creature's armour is the yellow number on the right of its health bar. A riposte from a parry enchantment bypasses part of the parried target’s armour.", new[] { "броня", "брони", "броню", "бронёй", "броне", "armour" }),
        T("damage-taken", "Damage taken", "Health actually lost to damage after all defences, including rune shield. A fully absorbed hit deals zero <link=\"damage-taken\">damage taken</link>.", new[] { "получаемого урона", "получаемый урон", "получаемому урону", "полученного урона", "dano sofrido", "dano recebido", "daño que recibe", "урону, который получает корабль" }),
        T("resist", "Resistances", "Reduces damage of the matching type, up to the <link=\"limit\">limit</link> of {resist.cap}. Every source adds to one sum per type: the passive tree, gear, shields while blocking and status effects such as meads and forsaken powers, each showing its number on the thing itself. Resistance above the limit does nothing unless a mastery uses it; <link=\"resistance-penetration\">resistance penetration</link> can lower effective resistance below zero and increase <link=\"damage-taken\">damage taken</link>.", new[] { "сопротивления стихиям", "сопротивление стихиям", "сопротивлению стихиям", "сопротивление огню", "сопротивления огню", "сопротивлению огню", "сопротивление морозу", "сопротивления морозу", "сопротивлению морозу", "сопротивление яду", "сопротивления яду", "сопротивлению яду", "сопротивление молнии", "сопротивления молнии", "сопротивлению молнии", "ко всем стихиям", "elemental resistance", "resistance", "resistances" }),
        T("blast-resist", "Blast resistance", "Reduces explosion damage before damage-type <link=\"resist\">resistances</link> apply. It has its <link=\"own\">own</link> <link=\"resist\">resistance</link> <link=\"limit\">limit</link> of {resist.cap}, which maximum resistance rows do not raise.", new[] { "сопротивление взрывам", "сопротивления взрывам", "сопротивлению взрывам" }),
        T("evade", "Evasion rating", "Evasion rating gives a chance to avoid an attack or spell hit completely, capped at {evasion.cap} before decay; each successful evasion multiplies the chance against every attacker by {evasion.decay}, resetting after {evasion.decay-reset} without an eligible incoming hit. The cost ranges from {evasion.stamina-cost-min} to {evasion.stamina-cost} of maximum stamina according to the damage that would reach health after blocking, resistances, armour, endurance and rune shields, compared with maximum health; evasion cost reductions and a chance to spend no stamina apply. Damage-over-time ticks cannot be evaded, and a successful passive evasion triggers on-evade effects and interrupts stamina regeneration unless an effect prevents this; a manual dodge roll is a separate action.", new[] { "evasion rating", "рейтинг уклонения", "рейтинга уклонения", "рейтингу уклонения", "шанс уклониться от удара", "шанса уклониться от удара", "шансу уклониться от удара", "уклониться от удара", "chance to evade a hit", "evade a hit", "esquiver un coup", "evadir un golpe", "escapar de um golpe", "escapar a um golpe" }),
        T("enemy-accuracy", "Enemy accuracy", "Every enemy has accuracy that grows with its <link=\"biome-level\">level</link> and its stars. Against higher accuracy the same <link=\"evade\">evasion rating</link> evades less often: the chance is the rating divided by {evasion.full-ratio} × the attacker's accuracy, so a low rating still evades, only rarely.", new[] { "enemy accuracy", "accuracy of enemies", "точность врагов", "точности врагов", "точность врага", "точности врага" }),
        T("thorns", "Thorns", "Automatically deals retaliatory <link=\"pierce\">pierce damage</link> to a hostile attacker, in full within 3 m and fading to nothing at 8 m. Added damage types can build their matching <link=\"ailment\">ailments</link>.", new[] { "thorns", "шипы", "шипов", "шипами", "урон шипов", "уроном шипов", "урона шипов", "урону шипов", "накопления прокола шипами", "накоплению прокола шипами" }),
        T("fighting", "How you fight", "Bonuses can apply to an attack category rather than a particular weapon. Only hits matching the named category receive the bonus.", new[] { "melee", "in melee", "ranged", "at range", "shooting", "throwing", "over time" }),

        // Levels and target categories
        T("biome-level", "Biome level", "<link=\"xp\">Experience</link> from a biome decreases as the character outlevels it. This depends on the biome rather than the enemy; direct passive-point rewards are unaffected.", new[] { "biome level", "biome levels", "уровень биома", "уровня биома", "уровнем биома" }),

        // Ailments
        T("build-up", "Build-up", "Makes matching damage apply an <link=\"ailment\">ailment</link> more readily. For <link=\"burn\">burning</link> and <link=\"shock\">shock</link> it enlarges each layer a hit leaves; for <link=\"bleed\">bleeding</link> and <link=\"poison\">poison</link> it increases their chance, and its flat form is a flat chance. Chill and <link=\"corrosion\">armour break</link> still fill a gauge, <link=\"impale\">impale</link> uses an application chance.", new[] { "build-up", "build up", "buildup" }),
        T("ailment", "Ailment", "An effect applied by matching damage. <link=\"burn\">Burning</link> and <link=\"shock\">shock</link> roll against layers built by recent hits, <link=\"bleed\">bleeding</link> and <link=\"poison\">poison</link> have a chance per hit, chill fills an <link=\"ailment-gauge\">ailment gauge</link>; <link=\"impale\">impale</link> uses <link=\"stacks\">stacks</link>, while <link=\"corrosion\">armour break</link> and <link=\"stagger\">stagger</link> have their <link=\"own\">own</link> accumulation rules. Immunity to an ailment stops it entirely: no build-up, and it never takes hold.", new[] { "недуг", "недуга", "недуги", "недугов", "недугам", "недугами", "ailment", "ailments", "dolencia", "enfermidade", "altérations", "dolencias", "enfermidades", "aflições" }),
        T("impale", "Impale", "<link=\"pierce\">Pierce damage</link> can apply <link=\"stacks\">stacks</link> that increase the target's <link=\"physical\">physical damage</link> taken. <link=\"build-up\">Build-up</link> improves application chance; the <link=\"limit\">limit</link> controls <link=\"stacks\">stack</link> count, and duration controls how long <link=\"stacks\">stacks</link> remain after the last application.", new[] { "прокол", "прокола", "проколу", "проколом", "проколы", "проколов", "накопление прокола", "накопления прокола", "impale", "impales", "impaled" }),
        T("immobilize", "Immobilize", "An immobilized enemy cannot move for a short time ({immobilize.duration} s at base). It is applied by chance on hit: from the tree, and natively by Ashlands nature weapons. It is a status of its own, not an ailment: ailment rows do not affect it. Duration rows with the immobilize chip lengthen it; many rows are stronger against immobilized enemies.", new[] { "обездвиживание", "обездвиживания", "обездвиживанию", "обездвиживанием", "обездвижен", "обездвиженных", "immobilize", "immobilized", "immobilizes" }),

        // Status and resource rules
        T("limit", "Limit", "The maximum number of a named effect that can exist at once. A limit bonus that names an effect changes only that effect; a bonus that names none adds to every limited skill and created object and to the <link=\"series\">Combo</link>, but not to curses: they use only their own curse limit.", new[] { "предел", "предела", "пределу", "пределом", "к пределу", "limit", "limits", "stack limit" }),
        T("stacks", "Stacks", "Separate applications of an effect that contribute individually up to its <link=\"limit\">limit</link>. They are distinct from progress in a gauge.", new[] { "стак", "стака", "стаки", "стаков", "стаками", "stack", "stacks" }),
        T("self-ailment", "Ailments on Yourself", "Shortens <link=\"burn\">burning</link>, <link=\"poison\">poison</link>, <link=\"frost\">chill</link> and <link=\"shock\">shock</link> received by the character. The minimum-duration <link=\"limit\">limit</link> still applies.", new[] { "длительности недугов на себе", "длительность недугов на себе", "к длительности недугов на себе" }),
        T("bleed", "Bleeding", "<link=\"slash\">Slash damage</link> can inflict bleeding by chance ({ailment.bleeding.base-chance} at base). Bleeding deals {ailment.bleeding.dps-share} of the slash damage of the hit that inflicted it per second for {ailment.bleeding.duration} s, <link=\"fighting\">over time</link> and through <link=\"armor\">armour</link>. Each player keeps their own strongest bleed on a target; an equal or stronger one refreshes it.", new[] { "bleed", "bleeds", "bleeding", "кровотечение", "кровотечения", "кровотечению", "кровотечением", "накоплению кровотечения", "накопления кровотечения", "урона кровотечения", "hemorragia", "sangrar" }),
        T("burn", "Burning", "Every <link=\"fire-damage\">fire</link> hit leaves a layer of flammability on the target for {ailment.layer.duration} s, the larger the more of the target's ailment threshold it dealt; the layers add up to 100%, and each hit ignites with a chance equal to them. Burning deals {ailment.burning.dps-share} of the fire damage of the igniting hit per second for {ailment.burning.duration} s, <link=\"fighting\">over time</link>; each player keeps their own strongest burn on a target. Tar makes a target more flammable, <link=\"wet\">wet</link> less and shortens burning; <link=\"frost\">chill</link> stops its damage while it lasts, and its time keeps running. Pale Flame converts ignite damage to spirit. Increased fire and spirit damage add together on the converted portion.", new[] { "burn", "burns", "burning", "ignite", "ignited", "flammability", "воспламеняемость", "воспламеняемости", "горение", "горения", "горению", "горением", "поджог", "поджога", "горящим", "горящих", "накоплению горения", "накопления горения", "quemaduras", "queimaduras", "en llamas", "em chamas", "en feu" }),
        T("poison", "Poison", "<link=\"poison-damage\">Poison damage</link> can poison by chance ({ailment.poison.base-chance} at base), and every full 100% of chance adds a certain poison. Each poison deals {ailment.poison.dps-share} of the poison damage of its hit per second for {ailment.poison.duration} s on its own timer; a player keeps up to {ailment.poison.base-limit} on a target, the poison <link=\"limit\">limit</link> raises that, and a new one replaces the weakest if stronger. <link=\"poison-damage\">Poison</link> is separate from <link=\"elemental-split\">elemental damage</link>.", new[] { "poisoned", "poisoning", "урона ядом", "урону ядом", "урон ядом", "яд", "яда", "яду", "ядом", "отравленным", "отравленных", "отравление", "отравления", "отравлению", "отравлением", "накоплению отравления", "накопления отравления", "empoisonnement", "envenenamiento", "envenenamento", "яда от здоровья цели", "яд от здоровья цели", "poison from health" }),
        T("execute", "Execution", "A hit that leaves an enemy at or below the execute threshold of its maximum health kills it outright; this is separate from bonuses against enemies on <link=\"low-and-full\">low health</link>. The row's threshold is for ordinary enemies; magic enemies take {execute.magic-factor} of it, rare enemies {execute.rare-factor}, unique enemies and bosses {execute.unique-factor}. Execution happens once per hit, never from damage over time and never on players or tamed creatures, and counts as an ordinary killing blow.", new[] { "казнь", "казни", "казнит", "казнят", "execute", "executes", "executed", "execution", "добивание", "добивания" }),
        T("frost", "Chill", "<link=\"frost-damage\">Frost damage</link> fills the chill gauge. Chill lowers <link=\"skill-speed\">action speed</link> - attacks, casts, movement, dodge rolls and swimming all slow down; it is strongest when it lands and weakens <link=\"fighting\">over time</link>. While it lasts it stops the damage of <link=\"burn\">burning</link>; <link=\"frost-damage\">frost</link>-resistant creatures are protected from the slow. It works the same on players and creatures.", new[] { "chill", "chilled", "freeze", "frozen", "заморозка", "заморозки", "заморозке", "мороз", "мороза", "морозу", "замороженным", "замороженных", "силе и длительности заморозки", "силу и длительность заморозки", "силы и длительности заморозки", "обморожение", "обморожения", "обморожению", "обморожением", "накоплению обморожения", "накопления обморожения", "congelamiento", "congelar", "congelamento" }),
        T("fire-frost", "Fire and Frost", "<link=\"burn\">Burning</link> and <link=\"frost\">chill</link> live together. While a target is chilled its burning deals no damage, but the burning's time keeps running; once the chill ends, the burning hurts as usual.", new[] { "огонь и мороз", "огня и мороза" }),
        T("shock", "Shock", "Every <link=\"lightning-damage\">lightning</link> hit leaves a layer of conductivity on the target for {ailment.layer.duration} s, and each hit shocks with a chance equal to all layers, up to 100%. A shocked target takes {shock.base} more damage from every source and builds up <link=\"stagger\">stagger</link> faster for {shock.duration} s; shock effect raises this, up to {shock.maximum}. Only the strongest shock on a target acts, and it deals no damage itself.", new[] { "shock", "shocked", "shocking", "conductivity", "проводимость", "проводимости", "молния", "молнии", "молнией", "разряд", "разряда", "шок", "шока", "шоку", "шоком", "накоплению шока", "накопления шока", "силы шока", "сила шока", "силе шока", "raios", "rayos", "éclairs", "elétrico", "eléctrico", "shock potency", "shock stagger", "оглушения молнией" }),
        T("wet", "Wet", "A status caused by rain or water that affects regeneration and <link=\"cold\">cold</link> protection. It also shortens <link=\"burn\">burning</link>; bonuses involving Wet apply only while that condition is met.", new[] { "промокание", "промокания", "сырость", "сырости", "мокрым", "мокрых", "стойкости к сырости", "стойкость к сырости", "mouillées", "mojados", "molhados", "umidade", "humidade" }),
        T("cold", "Cold", "An environmental status that slows health and <link=\"stamina\">stamina</link> regeneration. Freezing also damages health; warmth and suitable equipment provide protection.", new[] { "холод", "холода", "холоду", "стойкость к холоду", "стойкости к холоду", "cold resistance", "freezing" }),
        T("stealth", "Stealth", "Reduces how readily enemies notice a sneaking character. It applies only while crouching.", new[] { "скрытность", "скрытности", "скрытностью", "стелсе", "стелс" }),
        T("backstab", "Backstab", "Extra damage against an enemy that has not noticed the attacker yet, regardless of attack direction. Weapons carry no backstab bonus of their own: it comes only from sneak attack damage bonuses.", new[] { "удар в спину", "скрытных атак", "скрытной атаки", "исподтишка", "sneak attack", "attaques furtives", "ataque furtivo", "furtivo" }),
        T("onslaught", "Onslaught", "A temporary buff gained on a successful on-kill roll. It improves attacks, casting, movement and <link=\"stamina\">stamina</link> regeneration; Onslaught power strengthens these effects.", new[] { "натиск", "натиска", "натиску", "натиском", "силе натиска", "силу натиска", "сила натиска", "силы натиска", "poder de ataque" }),
        T("haste", "Haste", "A temporary buff: {haste.move-speed} increased movement speed for {haste.duration} s. It does not stack: gaining it again starts the time over, and that counts as gaining it. Buff duration lengthens it. Rows that give Haste to minions give them the same.", new[] { "haste", "спешка", "спешки", "спешку", "спешкой", "спешке" }),
        T("furor", "Furor", "A temporary buff that grants {furor.skill-speed} increased action speed for {furor.duration} s. It does not stack: gaining it again starts the time over. Buff duration lengthens it. On minions it speeds up their attacks and movement.", new[] { "furor", "исступление", "исступления", "исступлению", "исступлением", "исступлении" }),
        T("kill", "Kill", "An enemy dies to your own damage: your hit, or a tick of your own <link=\"burn\">burning</link>, <link=\"poison\">poison</link> or <link=\"bleed\">bleeding</link> - damage over time you dealt kills for you. Every on kill effect counts it: rows of the tree and of items, sigils and the kill triggers of skill gems. A kill by your minions, companion, pets or ballista is yours for experience and loot, but starts none of your on kill effects (<link=\"nearby-kill\">nearby kill</link> counts it). A <link=\"killing-blow\">killing blow</link> is narrower.", new[] { "on kill", "on-kill", "при убийстве", "при убийствах" }),
        T("killing-blow", "Killing blow", "The hit that kills an enemy. Damage over time never deals a killing blow: a death to a tick of your burning, poison or bleeding is still your <link=\"kill\">kill</link>, but effects of a killing blow do not count it.", new[] { "killing blow", "killing blows", "смертельный удар", "смертельным ударом", "смертельного удара", "смертельные удары" }),
        T("nearby-kill", "Nearby kill", "An enemy dies within {kill.nearby-radius} m of you, and the kill is yours: your own hit or damage over time, or one of your minions, your companion, your pets or your ballistas. Unlike <link=\"kill\">on kill</link> effects, kills by your creatures count.", new[] { "nearby kill", "nearby kills", "убийстве рядом", "убийство рядом", "убийства рядом" }),
        T("pets", "Pets", "Tamed creatures that act independently. Their attacks use pet damage bonuses, independently of the owner's general damage bonuses.", new[] { "урону питомцев", "урона питомцев", "урон питомцев", "питомцы", "питомцев", "питомец", "питомца", "питомцам" }),
        T("effective-range", "Effective Range", "Bow shots deal full damage up to their effective range. Beyond it, damage first decreases gradually, then falls more steeply to {ranged.falloff.floor} at the far limit. Increased effective range stretches the entire curve. Crossbows have no effective range: they deal full damage at any distance.", new[] { "effective range", "эффективная дальность", "эффективной дальности", "damage falloff" }),
        T("minions", "Minions", "Summoned creatures with a limited distance from their owner. Their attacks use minion damage bonuses, independently of pet and general damage bonuses. Summons from a skill gem vanish when the gem leaves the board; those of an item's gem also when the item leaves both your hands and hotbar slots 1-3 - putting the weapon away or taking another one keeps them. Lesser Blood Swarm reserves stamina for each mosquito.", new[] { "урону приспешников", "урона приспешников", "урон приспешников", "приспешники", "приспешников", "приспешник", "приспешника", "приспешникам", "minion damage", "minions", "minion" }),
        T("spirit-damage", "Spirit damage", "A damage type separate from <link=\"physical\">physical</link> and <link=\"elemental-split\">elemental damage</link>. It does not fill an <link=\"ailment-gauge\">ailment gauge</link> and bypasses <link=\"shield\">rune shield</link> to damage health. No creature resists it: the game's immunities to spirit are gone, and the undead, ghosts and the charred still take extra.", new[] { "spirit", "spirit damage", "урону духом", "урона духом", "урон духом", "dégâts spectraux", "daño espiritual", "dano espiritual" }),
        T("conversion", "Damage conversion", "Changes part of one damage type into another before percentage bonuses apply. Converted damage uses the ailments and resistances of its new type and the increases of both its new and its original type, and cannot be converted again; excessive conversion shares are reduced proportionally. Weapon damage conversion changes the weapon itself: its tooltip shows the new type, and that damage is the base of every hit.", new[] { "конвертируется", "конвертация", "конвертации", "конвертацию", "damage conversion" }),
        T("area-damage", "Area damage", "Increases damage dealt by player-created explosions and by skills that strike an area directly, such as Smite's bolts. It does not increase their size; that is controlled by <link=\"area\">area of effect</link>.", new[] { "урону по области", "урона по области", "урон по области", "daño en área", "dano em área", "area damage" }),
        T("ailment-damage", "Ailment damage", "Increases damage <link=\"fighting\">over time</link> from <link=\"bleed\">bleeding</link>, <link=\"burn\">burning</link> and <link=\"poison\">poison</link>, separately from the damage of the hit that caused them. It also makes each <link=\"impale\">impale</link> stack stronger and keeps the slow of <link=\"frost\">chill</link> strong for longer. Old shock-damage bonuses now act as shock effect.", new[] { "урону недугов", "урона недугов", "урон недугов", "dano de aflições", "ailment damage" }),
        T("fist-dash", "Fist dash", "Moves the character toward the aimed target before a charged fist attack, stopping at striking distance. With no target it travels forward a shorter distance; <link=\"area\">area of effect</link> does not change its range.", new[] { "рывок кулака", "рывка кулака", "рывком кулака" }),
        T(
            "food-extra",
            "Extra food",
            "Can add portions when <link=\"food\">food</link> is made or collected from a cooking station, using the original cook's bonus. Successful extra-<link=\"food\">food</link> rolls can repeat through <link=\"extra-yield\">extra yield</link>.",
            new[] { "лишней еды при готовке", "лишней еды", "лишняя еда", "extra food" }),
        T("fish-treasure", "Catch treasure", "A successful roll replaces the fish with treasure appropriate to the biome. It changes the catch rather than adding another item to it.", new[] { "находка в улове", "находки в улове", "catch treasure" }),
        T("taming", "Taming", "Gradually makes a wild creature tame while it is calm, fed and near a player. Eligible tamed creatures can breed while well-fed. Taming speed uses the highest bonus among the players standing near the creature, up to +300%; fed time and breeding chance use the tamer's bonuses, up to +200% each.", new[] { "приручение", "приручения", "приручению", "прирученных", "прирученные", "приплод", "приплода", "for fed animals" }),
        T(
            "ferment",
            "Fermenting",
            "Turns a mead base into finished bottles. Fermentation speed uses the bonuses of the player who started the batch.",
            new[] { "брожение", "брожения", "брожению", "закваска", "закваски" }),
        T(
            "weak-spot",
            "Weak spot",
            "A pickaxe hit reveals a shrinking weak spot on visible ore. Hitting it before it closes deals increased mining damage; bonuses can improve its size, lifetime and count.",
            new[] { "weak spot", "weak spots", "precise strike", "слабая точка", "слабой точки", "слабые точки", "слабую точку", "точный удар" }),
        T(
            "smelt",
            "Smelting",
            "Turns ore into metal bars in a smelter. Kilns instead turn wood into coal; input materials and fuel are consumed as the machine works.",
            new[] { "плавка", "плавки", "плавке", "обжиг", "обжига" }),
        T("knockback", "Knockback", "The push delivered by a hit. It does not interrupt attacks by itself; knockdown and nearby pushes require separate effects.", new[] { "отбрасывание", "отбрасывания", "отбрасыванию" }),
            T("area", "Area of effect", "Increases the size or reach of supported attacks and effects. It does not increase their damage; <link=\"area-damage\">area damage</link> is separate. A player's area, like those of tamed creatures and minions, never reaches through walls: an explosion, a ground slam, a burst or a chain hits only those with nothing solid between them and its centre. Only buildings, rock and ground count as walls; furniture, chests, barrels, crates and other small props do not. The areas of enemies are not stopped by walls. A skill's area reaches any body that touches its circle, from the ground up to above the head, so small creatures at your feet and tall or hovering ones are struck as well; a skill's sweeping swing likewise reaches enemies at your feet and at head height.", new[] { "area", "area of effect", "область действия", "области действия", "радиус взрыва", "радиусу взрыва", "радиуса взрыва" }),
        T("corrosion", "Armour break", "<link=\"blunt\">Blunt</link> hits progressively reduce the target's <link=\"armor\">armour</link>, including for the triggering hit. The reduction is shared on the target and clears after a pause without <link=\"blunt\">blunt</link> hits. Creatures wear armour too, so broken armour makes them take more physical damage.", new[] { "разрушение брони", "разрушения брони", "разрушению брони", "разрушением брони", "накоплению разрушения брони", "накопление разрушения брони", "накопления разрушения брони", "armour break", "armor break", "armour broken", "broken armour", "breaks armour", "break armour", "corrosión", "corrosão" }),

        // Rest, economy and item content
        T("rested", "Rested", "Resting grants a timed buff whose duration and charges depend on <link=\"comfort\">comfort</link>. Tree bonuses can scale with these charges; Rested power strengthens those per-charge bonuses and the regeneration bonus of the buff itself. Rested cannot be gained or renewed inside the Halls of Oaths.", new[] { "rested power", "бодрость", "бодрости", "бодростью", "заряд бодрости", "заряда бодрости", "зарядов бодрости", "силы бодрости", "сила бодрости", "отдохнувший", "отдохнувшего", "«отдохнувший»", "бонуса «отдохнувший»", "rested", "descansado", "reposé", "repos", "reposo", "descanso", "descansava" }),
        T("comfort", "Comfort", "Nearby furnishings and shelter determine comfort. Only the strongest furnishing in each supported group counts; comfort increases <link=\"rested\">Rested</link> duration and charges.", new[] { "комфорт", "комфорта", "комфорту", "комфортом", "уровню комфорта", "уровень комфорта", "уровня комфорта", "уюта", "comfort", "confort" }),
        T("nourishment", "Nourishment", "The health, <link=\"stamina\">stamina</link> and <link=\"eitr\">eitr</link> granted by <link=\"food\">food</link>. Cooking bonuses are stored in the finished item and remain after transfer; <link=\"food\">food</link> duration is separate.", new[] { "сытность", "сытности", "сытностью", "сытность еды", "сытности еды", "сытности еды своей готовки", "food nourishment", "nutrición de la comida", "nutrição da comida" }),
        T("double-meal", "Hearty Meal", "Each meal eaten has a chance to become a Hearty Meal: for its whole duration that portion gives {food.hearty} times its health, <link=\"stamina\">stamina</link> and <link=\"eitr\">eitr</link>. Chances from all sources add up; the strength of a Hearty Meal is fixed. Other active foods, duration and normal fading remain unchanged; the effect persists after reconnecting.", new[] { "Hearty Meal", "сытная трапеза", "сытной трапезы", "накормит вдвое", "удвоенная порция", "двойная порция", "двойной порции", "double meal" }),
        T("food", "Food", "Active foods provide health, <link=\"stamina\">stamina</link>, <link=\"eitr\">eitr</link> and healing for a limited time. Their <link=\"nourishment\">nourishment</link> normally fades as they expire.", new[] { "еда", "еды", "еде", "едой", "трапеза", "трапезы", "силе еды", "силу еды", "силы еды", "блюда", "alimentação", "plats", "plats sur le foyer", "comida" }),
        T("food-mastery", "Food masteries", "Turns active <link=\"food\">food</link> values into combat bonuses: health supports <link=\"physical\">physical damage</link>, <link=\"eitr\">eitr</link> supports <link=\"elemental-split\">elemental damage</link>, and <link=\"stamina\">stamina</link> supports attack speed. Each bonus grows in whole steps.", new[] { "от всей действующей еды", "мастерства еды", "мастерство еды" }),
        T("durability", "Durability", "The remaining wear an item or structure can withstand. Equipment can be repaired at a station that supports it.", new[] { "прочность", "прочности", "прочностью" }),
        T(
            "bonusloot",
            "Extra-item cascade",
            "An extra-item roll can repeat after a success, with each repeated chance becoming weaker. Whole guaranteed extras are awarded first; the remaining fractional chance starts the cascade.",
            new[] { "лишнее", "лишнюю", "лишний", "лишних", "лишнего", "лишнюю ягоду", "лишний предмет", "лишней", "extra pickup", "extra forage", "extra crop", "extra fish", "extra honey", "extra hide", "extra log", "extra ore", "extra resource", "extra bar", "extra oil", "extra meal", "extra bee", "extra-item cascade" }),
        T("forestseeds", "Forest seeds", "Chopping eligible trees can drop their seeds. Species-specific bonuses improve the matching seed chance; successful rolls can repeat through <link=\"extra-yield\">extra yield</link>.", new[] { "лесные семена", "лесных семян", "семя бука", "шишку ели", "шишку сосны", "семя берёзы", "жёлудь", "буковая роща", "еловая роща", "сосновый бор", "берёзовая роща", "дубрава", "лишнее семя", "лишнего семени", "extra seed", "tree seeds" }),
        T("tool-splash", "Tool splash", "Spreads part of a tool hit to nearby resource targets. These secondary hits do not roll their <link=\"own\">own</link> <link=\"extra-yield\">extra yield</link> or add <link=\"series\">Combo</link> hits.", new[] { "раскола соседних кладок", "раскол соседних кладок", "всплеска по деревьям", "всплеск по деревьям", "mine splash", "chop splash" }),
        T("regrowth", "Regrowth", "Picked wild plants become gatherable again after a delay. Regrowth speed shortens this delay at their original location.", new[] { "скорости отрастания", "скорость отрастания", "regrowth speed" }),
        T("mass-pickup", "Mass gathering", "One interaction gathers matching plants and items nearby, within 8 m at most. Each gathered plant rolls its <link=\"extra-yield\">extra yield</link> separately.", new[] { "массовый сбор", "массового сбора", "массовому сбору", "recolección masiva", "reunião em massa", "recolha em massa", "for mass gathering" }),
        T("fists", "Fists", "Fists include both unarmed attacks and fist weapons such as claws. Fist bonuses apply to both; unarmed bonuses apply only without a weapon.", new[] { "кулаки", "кулаками", "кулаков", "кулакам", "когти", "когтями", "когтей", "когтям", "fist", "poing", "puño", "punho" }),
        T("unarmed", "Unarmed", "Unarmed attacks use empty hands, without a fist weapon. They also count as fists; without a shield they count as dual-wield, and with a shield as one-handed.", new[] { "unarmed", "bare hands", "bare-handed", "голыми руками", "голых рук", "без оружия", "mains nues", "manos desnudas", "mãos nuas" }),
        T("armour-effectiveness", "Armour effectiveness", "Armour effectiveness increases the armour value used to mitigate incoming hits without increasing the displayed armour rating. It does not increase armour-derived damage or other bonuses based on armour.", new[] { "armour effectiveness", "armor effectiveness", "эффективности брони", "эффективность брони" }),
        T("defences", "Defences", "Defences are <link=\"armor\">armour</link>, <link=\"evade\">evasion rating</link> and <link=\"shield\">rune shield</link> together. An increase to defences applies to all three: it joins each one's own increases in one sum and is not a separate multiplier.", new[] { "defences", "защит", "защитам", "защитами", "защитах" }),
        T(
            "ravens",
            "Ravens",
            "A raven is a projectile and a minion at once: projectile rows and minion rows both raise its damage. " +
                "Raven fly speed is projectile speed: projectile speed rows make ravens fly faster too. " +
                "A class node can make Raven fly speed bonuses raise Raven damage as well. " +
                "Raven’s Shadow and the first equipped raven skill each grant {raven.pool-base} ravens. " +
                "Additional raven skills share the same flock. +{raven.per-limit} ravens for every 1 limit; " +
                "idle ravens circle above you, a spent raven flies off and returns by its fly speed. " +
                "Raven blows deal {raven.flock-per} increased damage for every circling raven, up to {raven.flock-cap}. " +
                "Ravens have no health: nothing can kill them. " +
                "A returning raven flies low, rises near you and hits each enemy in its path once for {raven.return-share} of its blow. " +
                "Feather Cloak sends ravens at least {raven.sortie.skill} m outward. Raven Storm sends them at least {gem.spell-raven-storm.sortie} m. Each raven returns from the point where its projectile finishes flying.",
            new[] { "ravens", "raven", "Ravens", "Raven", "воронов", "вороны", "ворон", "воронам" }),
        T(
            "pecked",
            "Pecked",
            "The ravens' own ailment. Every raven blow puts a charge on its target, up to {raven.peck-max}, for {raven.peck-seconds} s; the charges show over the enemy as small marks, one per charge; each charge gives raven blows {raven.peck-crit} critical strike chance against it. With every charge on, the next raven critical strike takes them all and adds {raven.peck-burst} to its critical strike multiplier. Class nodes can make it last longer, let your own hits use and pluck it, carry a pluck to the enemies around the target, and give your hits critical strike chance and multiplier for every charge on the target.",
            new[] { "pecked", "Pecked", "расклёв", "Расклёв", "расклёва" }),
        T(
            "ravens-veil",
            "Raven's Veil",
            "Raven's Veil is a layer of protection in place of the rune shield: it has no maximum, does not recharge by itself and fades over time. " +
                "Its affixes are sources that build it (on hit, when hit, on block, on parry, on kill, per second), a threshold below which it does not fade, and retention that makes it fade slower.\\n\\n<b>How it grows and fades</b>\\n" +
                "• Per second: ({veil.second} × your flat rune shield + {veil.regen-flat} × your flat rune shield recharge) × (1 + increased rune shield recharge).\\n" +
                "• Threshold: {veil.threshold} of your maximum health for every 100% faster rune shield recharge (a shorter recharge delay counts as that), plus the veil's own threshold rows. Below it the veil does not fade.\\n" +
                "• Retention: every 1% increased rune shield gives {veil.retention-share} of 1% retention, plus the veil's own retention rows.\\n" +
                "• Fading: every second the veil loses {veil.decay} of the part above the threshold, divided by (1 + {veil.retention-soft} × retention). It settles where the fading equals what you gain.\\n" +
                "• Example: 300 maximum health and 60% faster recharge make the threshold 300 × {veil.threshold} × 0.6 = {=300 * veil.threshold * 0.6}. With 60% increased rune shield ({=60 * veil.retention-share}% retention) the veil above the threshold fades at a rate of {veil.decay} / (1 + {veil.retention-soft} × {=0.6 * veil.retention-share}) = {=veil.decay / (1 + veil.retention-soft * 0.6 * veil.retention-share)} of that excess per second, so 100 above the threshold lose a little less than {=100 * veil.decay / (1 + veil.retention-soft * 0.6 * veil.retention-share)} in the first second; the veil under the threshold stays. Enemy hits, blocks and parries grant {veil.struck}, {veil.block} and {veil.parry} Veil respectively per point of flat rune shield. The three share a base cooldown of {veil.defence-gap} s, shortened by cooldown recovery speed.",
            new[] { "raven's veil", "Raven's Veil", "вороний покров", "Вороний покров", "вороньего покрова", "вороньим покровом" }),
        T(
            "ravens-nest",
            "Ravens' Nest",
            "The ravens' nest is set from its class node: click the node, then click the tree where the nest should stand; until you apply, another click moves it and cancelling drops both. Inside its circle the nodes fall asleep and give nothing, a dark feather over each, and the mastery notables become jewel sockets whose jewels are stronger; unique jewels do not go there. Starts, travel nodes and portals stay as they are. Once applied the nest stays: to move it, give its node back, which cannot be done while jewels sit in its sockets. Both Looking-Glass Vows fit these sockets. The nest increases the effect of their explicit modifiers.",
            new[] { "ravens' nest", "Ravens' Nest", "гнездо воронов", "Гнездо воронов", "гнезда воронов", "гнездом воронов" }),
        T(
            "veil-conversions",
            "Raven's Veil instead of rune shield",
            "Your rune shield modifiers count as these:\\n" +
                "• for every 1 flat rune shield: +{veil.hit} Raven's Veil on hit, +{veil.struck} when hit, +{veil.block} on block, +{veil.parry} on parry, +{veil.kill} on kill and +{veil.second} per second\\n" +
                "• rune shield regeneration: Raven's Veil per second, {veil.regen-flat} of it\\n" +
                "• increased rune shield: Raven's Veil retention, {veil.retention-share} of it\\n" +
                "• faster rune shield recharge: Raven's Veil threshold, {veil.threshold} of maximum health per 100%. Enemy hits, blocks and parries grant {veil.struck}, {veil.block} and {veil.parry} Veil respectively per point of flat rune shield. The three share a base cooldown of {veil.defence-gap} s, shortened by cooldown recovery speed."),

        // Weapon categories
        T("fists-tool", "Fists as a tool", "Allows <link=\"fists\">fists</link> to chop trees and mine resources using part of their <link=\"physical\">physical damage</link>. Their <link=\"tool-tier\">tool tier</link> determines eligible resources and rises as world bosses are defeated.", new[] { "урона кулаков по деревьям и руде", "урон кулаков по деревьям и руде", "урону кулаков по деревьям и руде", "«инструмента» кулаков", "уровень кулаков-инструмента", "уровня кулаков-инструмента", "fist tool tier", "fists as a tool" }),
        T("one-handed", "One-handed weapons", "A weapon that leaves the other hand available for a shield. <link=\"fists\">Unarmed attacks</link> count as one-handed while a shield is equipped. A one-handed weapon held as a pair with a weapon in the other hand counts in melee only as a <link=\"dual-wield\">dual-wield weapon</link>.", new[] { "one-handed", "one-handed weapon", "one-handed weapons", "onehanded weapon", "one-handed damage", "одноручное", "одноручным", "одноручного оружия", "одноручное оружие", "armes à une main", "arme à une main", "armas de una mano", "arma de una mano", "armas de uma mão", "arma de uma mão" }),
        T("dual-wield", "Dual-wield weapons", "A weapon category that occupies both hands as a pair. <link=\"fists\">Unarmed attacks</link> also count as dual-wield when no shield is equipped. Two separate weapons held one in each hand count in melee as dual-wield and nothing else.", new[] { "dual-wield", "dual-wield damage", "dual-wielding", "dual wielding", "paired weapon", "paired weapons", "paired weapon damage", "парное", "парным", "парного оружия", "парное оружие", "armes jumelées", "arme jumelée", "armas emparejadas", "arma emparejada", "armas emparelhadas", "arma emparelhada" }),
        T("two-handed", "Two-handed weapons", "A single weapon that occupies both hands. It cannot be used with a shield and is separate from <link=\"dual-wield\">dual-wield weapons</link>. Bows and crossbows count as two-handed weapons; staves do not. Heavy Grip lets a two-handed weapon be held in one hand beside a shield, a torch or, with Free Pair, another weapon; held as a pair it counts in melee only as dual-wield.", new[] { "two-handed", "two-handed weapon", "two-handed weapons", "twohanded weapon", "two-handed damage", "двуручное", "двуручным", "двуручного оружия", "двуручное оружие", "armes à deux mains", "arme à deux mains", "armas de dos manos", "arma de dos manos", "armas de duas mãos", "arma de duas mãos" }),
        T("sword", "Swords", "A sword uses sword bonuses and its supported grip category. Weapon damage types are determined by the equipped sword.", new[] { "мечи", "мечами", "мечей", "мечам" }),
        T("knife", "Knives", "A knife uses knife bonuses. <link=\"knife-throw\">Dagger throw</link> replaces its <link=\"secondary\">second attack</link> only when that <link=\"mastery\">mastery</link> is active.", new[] { "ножи", "ножами", "ножей", "ножам" }),
        T("club", "Clubs", "Maces and hammers use club bonuses. A <link=\"torch\">torch</link> receives these bonuses only with the <link=\"mastery\">mastery</link> that makes it count as a club.", new[] { "дубины", "дубинами", "дубин", "дубинам" }),
        T("axe", "Axes", "An axe can be a weapon or a chopping tool. Bonuses against trees apply to chopping rather than hits against creatures.", new[] { "топоры", "топорами", "топоров", "топорам", "топор", "топора", "топором", "топорище", "топорный" }),
        T("spear", "Spears", "A spear is a weapon whose <link=\"secondary\">second attack</link> is a throw. The thrown spear can be picked up or recalled by weapon return.", new[] { "копья", "копьями", "копий", "копьям" }),
        T("polearm", "Polearms", "A polearm has a thrusting attack and a second, sweeping attack. Polearm bonuses apply to both.", new[] { "древковое", "древковым", "древкового", "древковому" }),
        T("bow", "Bows", "A bow fires arrows after drawing. Drawing improves the shot up to full draw, and holding a drawn bow spends <link=\"stamina\">stamina</link>.", new[] { "луки", "луками", "луков", "лукам" }),
        T("crossbow", "Crossbows", "Crossbows have a magazine: additional projectiles become <link=\"loaded-bolts\">loaded bolts</link>, and additional projectile chance is rolled once when a <link=\"reload\">reload</link> finishes. Each shot fires one bolt; holding the attack keeps firing at the <link=\"crossbow-fire-rate\">fire rate</link>, based on the crossbow's own reload time. A saved bolt keeps both the ammunition and the loaded shot.", new[] { "crossbow", "crossbows", "арбалет", "арбалеты", "арбалета", "арбалетов", "арбалетами", "ballesta", "ballestas", "besta", "bestas" }),
        T("arrows", "Arrows and bolts", "Ammunition conservation can prevent consumption; recovery can leave fired ammunition where it lands. <link=\"proj\">Projectile</link> range reduces drop and extends travel distance; increases above 100% add nothing more.", new[] { "стрела после попадания останется лежать", "дальности полёта стрел и болтов", "дальность полёта стрел и болтов", "возврат стрелы", "возврата стрелы", "arrow recovery", "ammo" }),
        T("pickaxe", "Pickaxes", "A mining tool that can also attack creatures. Against creatures, its mining damage becomes <link=\"pierce\">pierce damage</link>.", new[] { "кирки", "кирками", "кирок", "киркам", "киркой" }),
        T("pickaxe-damage", "Pickaxe damage", "Mining damage becomes <link=\"pierce\">pierce damage</link> against creatures. Weapon damage bonuses can affect both uses, but bonuses against ore apply only to mining.", new[] { "урона киркой", "урон киркой", "урону киркой", "pioche", "daño del pico", "picareta" }),
        T("staff", "Staves", "A magic weapon that spends <link=\"eitr\">eitr</link>. Staff bonuses apply to all staves; school-specific bonuses apply only to the matching magic school.", new[] { "посохи", "посохами", "посохов", "посохам", "посох", "посоха", "посохом", "посоху" }),
        T("staff-swing", "Staff swing", "A staff swung in melee - on its own when its spell is not working, or by a melee attack gem such as Cyclone or Ground Strike - sweeps with both hands instead of casting. The plain swing deals {staff.melee-damage} of the staff's own damage, every type it has; an attack gem deals its own share of it. It costs stamina, not <link=\"eitr\">eitr</link>, its hits raise the staff's magic skill, and it takes <link=\"fighting\">melee</link> and staff bonuses, not <link=\"spells\">spell</link> bonuses. Nothing of the spell comes with it: no projectile, summon, ward or shield. An imported caster weapon uses a melee animation for its own grip while its granted main attack gem is inactive.", new[] { "staff swing", "взмах посоха", "взмаха посоха" }),
        T("smite", "Smite", "The sceptre's spell: a skill gem every sceptre grants («Grants skill»). On the skill board it works for the sceptre in hand or thrown that casts it: each sceptre casts its own Smite, or another free one while its own is not on the board, and only that gem gathers energy from its blows; other Smite gems stay dimmed. Two sceptres in your hands are two Smites, each fed by its own sceptre's blows. Each blow of the sceptre and each landing of a thrown sceptre casts Smite, a <link=\"strike\">strike</link>: yellow lightning at the enemy hit, or ahead, dealing the sceptre's elemental damage - fire, frost, lightning, poison and spirit - around the point as a <link=\"spells\">spell</link>; each additional strike calls one more bolt onto another enemy nearby. It is a <link=\"meta-spell\">Meta-Spell</link>: each cast first adds {gem.granted-smite.gain} <link=\"meta-energy\">energy</link>, then consumes it in whole steps of {gem.granted-smite.step}, and its own row gives +1 additional strike per {gem.granted-smite.step} <link=\"energy-consumed\">energy consumed</link>. Each trigger pays the gem's eitr once, shared by all its strikes; without enough eitr the blow is the plain blunt blow, with no bolt and no energy. Eitr and the gem's energy are separate. The gem's level, its supports and spell gem rows change it. Without the gem the sceptre strikes with its blunt damage alone and costs no eitr.", new[] { "smite", "smites", "смайт", "смайта", "смайтом", "châtiment", "castigo" }),
        T("staff-spells", "Staff spells", "A staff's spell gem - the staff's own «Grants skill» - is a spell put on a <link=\"skill-buttons\">skill button</link>: the button casts it with any staff or sceptre in hand - the gem's staff's own cast, its clip, projectile and sounds, with the damage of the weapon in hand - whether that weapon's own gem is on the board or not; any number of staff spell gems may stand on the board. The spell takes only its own damage types from the staff (Fireball fire and blunt, Rime Volley frost and pierce) and leaves the staff's other types out; it takes <link=\"spells\">spell</link> bonuses, the gem's own affixes, its supports and its level. A ward, a call or a beam grows with the level instead of hitting harder. What a spell lays on you ends when its gem leaves the board; a ward or a buff (Blood Ward's ward) lasts its time whatever is in your hand, while a damaging spell's (Frost Orbs' sphere, whose orbs also seek the enemies near you by themselves) also ends when the staff leaves your hand. A staff with no spell on the button pressed <link=\"staff-swing\">swings</link> in melee. Beside a <link=\"meta-energy\">meta gem</link> the gem is triggered instead, with any weapon, while its staff is in your hotbar: a damaging spell takes its own damage types from the weapon whose hit triggered it and waits when that weapon has none of them; the meta gem reserves the staff's cast eitr; a ward it casts lasts its time.", new[] { "staff spell", "staff spells", "spell gem", "spell gems", "заклинания посохов", "заклинание посоха", "камень-заклинание", "камни-заклинания" }),
        T("skill-buttons", "Skill buttons", "Three rows of skill buttons stand above the skill board, one for each hotbar slot 1-3: the weapon lying in slot 1 uses the first row, slot 2 the second, slot 3 the third - three weapons, each with its own skills. A shield takes a row too, as does any other thing an active skill uses: its row works while it is in your hands and no weapon of slots 1-3 is beside it. A skill uses whatever in your hands it needs - a shield skill works in a sword's row while the shield is in the other hand, unless it wants no weapon beside the shield (Shield Throw); a second shield is never another weapon. With a shield in each hand, the left one's row leads. A row holds three buttons: the left, middle and right mouse buttons (LMB, MMB, RMB). Only the row of the weapon in hand works, and it is lit; with a weapon from another slot or the bag, or with bare hands, every button does the weapon's own action. A left click on a row's weapon takes it in hand. Any active skill - an attack skill, a spell cast by hand, a movement, a shield skill - goes on any of them: left-click a button cell and choose the skill in the list of the board's active skills, or drag its gem onto the cell; a right click on the cell takes the skill off. The button then uses that skill and nothing else: a skill on the right mouse button takes the place of the block. An active skill on no button does nothing; its gem still stands on the board with its supports. A button whose gem left the board waits for it to come back. A skill works only with the weapons it requires: with a weapon that does not fit it in hand, the button does the weapon's own action, and its cell shows a red mark - so does the corner of that weapon's hotbar cell. A button with no skill does the weapon's own action. The round «i» in a button's corner opens its skill stats beside the board: every number of its skill - or, on an empty LMB or MMB, of the weapon's own attack - with the weapon of its row: the weapon's base damage, flat and increased bonuses, the linked supports, even while another weapon or none is in hand. The hotbar holds no skills. A weapon with a built-in skill gem (a staff's spell) puts it on its row's LMB the first time you take that very item in hand from hotbar slots 1-3 - a new Fireball staff casts Fireball on LMB at once. It happens once per item: change that LMB by hand and taking the staff again changes nothing. The checkbox under the rows switches this off; then no weapon ever changes a button.", new[] { "skill button", "skill buttons", "кнопка умения", "кнопки умений", "кнопку умения", "кнопках умений", "bouton de compétence", "botón de habilidad", "botão de habilidade" }),
        T("meta-spell", "Meta-Spell", "A tag of skill gems with <link=\"meta-energy\">energy</link> of their own, Smite the first. Its own event (for Smite, each blow or thrown landing of a sceptre) adds its gain of energy, raised by increased energy gain rows and the meta gems' supports; stored energy has no cap. Each trigger fires the skill and consumes the energy in whole steps of the gem's consume step; the rest carries over. What a trigger consumed is its <link=\"energy-consumed\">energy consumed</link>, read by rows «per N energy consumed». A chance not to spend energy keeps the consumed energy. No cooldown.", new[] { "meta-spell", "meta-spells", "мета-заклинание", "мета-заклинания", "méta-sort", "metahechizo", "meta-feitiço" }),
        T("energy-consumed", "Energy consumed", "The energy a skill's trigger consumed: a <link=\"meta-spell\">Meta-Spell</link> gem consumes its <link=\"meta-energy\">energy</link> in whole steps each time it fires. Rows «per N energy consumed» - on the gem itself, an item or the tree - count those steps for that one cast: Smite's «+1 additional strike per {gem.granted-smite.step} energy consumed» gives it one more strike for every {gem.granted-smite.step} it consumed. Energy below a step is not consumed and stays for the next trigger.", new[] { "energy consumed", "израсходованной энергии", "израсходованная энергия", "énergie consommée", "energía consumida", "energia consumida" }),
        T("meta-energy", "Energy", "A meta gem (a trigger of the skill board) fills its energy on its event - each attack that hits, a critical hit, a block, a parry, the kill of a burning or a bleeding enemy, an ignite, a shock or a freeze you apply to an enemy - by its own gain, once per blow (every swing, every turn of a spin or tick of a strike is a blow; a blow striking several enemies at once counts once); increased energy gain rows and its supports raise it. Full, it triggers one spell next to it, in turn, and that spell pays its own eitr cost, changed by the eitr cost rows of triggered skills; with too little eitr nothing fires and the energy waits full. A chance not to spend energy keeps it full after a trigger. The meta gem reserves the eitr costs of the spells next to it. Triggered spells carry the tag Triggered and work with any weapon, taking their own damage types from the weapon whose hit triggered them. Its energy shows as a bar on its board cell and under its status icon. After a trigger it cools down for its cooldown, shortened by cooldown recovery rate; a full gem waits for it. A spell that cannot work now - no corpse or no target for it, or its own buff still on - is passed over: it spends neither the energy nor eitr. A <link=\"meta-spell\">Meta-Spell</link> gem (<link=\"smite\">Smite</link>) has energy of its own, with no cap, and spends it as <link=\"energy-consumed\">energy consumed</link>; the meta gems' supports and energy rows reach it.", new[] { "energy", "meta gem", "meta gems", "энергия", "энергии", "мета-камень", "énergie", "energía", "energia" }),
        T("triggered-skills", "Triggered skills", "A spell a <link=\"meta-energy\">meta gem</link> casts when its energy fills, not one cast by hand: it works with any weapon and pays its own eitr cost. Its blows and its costs carry the tag Triggered, so rows «with triggered skills» - from the tree or supports - reach such spells alone. Cooldown recovery rate rows for triggered skills shorten the meta gem's <link=\"cooldown\">cooldown</link>.", new[] { "triggered skill", "triggered skills", "triggered spell", "triggered spells", "запущенное умение", "запущенного умения", "запущенными умениями", "запущенные умения", "compétences déclenchées", "compétence déclenchée", "habilidades activadas", "habilidad activada", "habilidades acionadas", "habilidade acionada" }),
        T("spell-gems", "Spell gems", "A spell gem works on the skill board in two ways. With no meta gem next to it, it is cast by hand from a <link=\"skill-buttons\">skill button</link>: with any staff or sceptre in hand, whatever its element, or a weapon of its own tools named in its tooltip (Blade Vortex with any weapon with physical damage, Magma Strike with clubs). A spell with no damage types of its own - a buff, a ward, a heal, a call - is cast with any weapon or bare hands. A staff or sceptre without the spell's damage types casts it all the same, with none of their damage: Fireball from a frost staff is still a fireball, its fire and blunt off that staff. Another tool offers a spell that takes its damage from the weapon only when it has some of its damage types. A spell on no skill button is not cast by hand. The spell takes only its own damage types from the weapon in hand. Next to a meta gem it is triggered instead, with any weapon. Its critical hit chance comes from that weapon: the weapon or staff that casts it, or the weapon whose hit triggered it. Either way it costs its eitr each time; supports that raise costs raise it too. Cast from a skill button it costs stamina as well: {spell.stamina.share} of the stamina of an attack of the weapon that casts it (a staff: its melee swing; bare hands: an unarmed blow), lowered by stamina cost rows for casts, spells and that weapon. A triggered spell costs no stamina. Without enough stamina the cast does not start. Every skill gem's cost - a spell's eitr, an attack's stamina - grows by {gem.cost.per-level} of itself for each level it works at above the first, bonus levels included. Its own affixes touch it alone and grow with its level. Beams - Echoing Shaft, Spirit Lance, Bond Beam - are links, not projectiles: link range and link aim area reach them, projectile bonuses do not. Areas a spell leaves - molten ground, a mire, a flame wall, a sphere, a trail of flames - do not stack: an enemy inside several of the same spell takes only the strongest one's tick, once per its interval; areas of different spells each hit.", new[] { "spell gem", "spell gems", "камень-заклинание", "камни-заклинания", "gemme de sort", "gema de hechizo", "gema de feitiço" }),
        T("droppable-spells", "Droppable spells", "Droppable spells are spell gems cut from uncut gems, not granted by an item. Each is cast by hand from any staff or sceptre, taking only its own damage types from it, or triggered by a meta gem with any weapon. Contagion and Bonestorm turn a staff's or sceptre's whole damage to their types: no staff carries poison, pierce or slash damage. Wandering Sparks crawl along the ground and turn at random. Arc leaps from the aimed enemy to the next ones. Storm Orb drifts, stops and zaps the enemies near it, and zaps at once when you cast another spell near it. Frostbolt is a slow piercing bolt of ice; Frost Nova cast near it erupts from the bolt. Ice Wall raises a line of ice crystals across your aim that blocks the way and shatters with a cold burst. Flame Wall burns those who step into it and gives fire to your and your allies' projectiles that cross it. Firestorm rains burning stones on a circle. Living Bomb plants a seed of fire that bursts and jumps to the next enemy. Contagion poisons and marks an enemy; when it dies marked, the poison spreads. Bonestorm grows bone spikes round the staff while held and looses them in a fan. Comet falls on the aimed point after a long telegraph: Yagluth's own meteor. One falls at a time, one more for each point of your limit; a cast beyond it fails and costs nothing. Hydrosphere, cast from any staff, is a huge sphere of water crawling the way you aim: everyone it touches is wet, friend or foe, and the enemies inside are chilled by weak frost; your chaining projectiles take it for a link and leap on from it. Tar Barrel, cast with any weapon, rolls a barrel along the ground that bursts on an obstacle or an enemy and tars everyone round it. Volatile Dead, cast from any staff, makes fresh corpses near the aim loose fiery orbs that seek the nearest enemy and burst for a share of the corpse's health; the corpses are spent.", new[] { "droppable spell", "droppable spells", "выпадающие заклинания", "выпадающих заклинаний", "sorts à trouver", "hechizos que caen", "feitiços que caem" }),
        T("brands", "Brands", "A brand is a spell cast at an enemy or a point. It brands the aimed enemy, or the nearest one near the aimed point; with no enemy near it lies on the ground as a rune and takes the first enemy that comes. While it holds, it activates every few seconds for its duration. When its enemy dies it lets go and takes the nearest other one, or waits on the ground. Only a few of a kind can be out at once, and an enemy carries one of each kind. Ragnarok Brand calls a burning stone down on its enemy at each activation. Rot Brand gains a stack at each activation and rots its enemy with poison for every stack; when its enemy dies it jumps on, keeping part of its stacks. Both are cast from any staff.", new[] { "brand", "brands", "клеймо", "клейма", "marque", "marca", "marca" }),
        T("spells", "Spells", "Staff spells and sceptre Smites use spell bonuses instead of <link=\"fighting\">melee</link> or <link=\"fighting\">ranged</link> bonuses; a sceptre swing itself is melee, and so is a <link=\"staff-swing\">staff swing</link>. Casting ends the <link=\"series\">Combo</link> and does not receive <link=\"sprint-attack\">running-blow</link> bonuses.", new[] { "spell", "spell damage", "magical", "урона чар", "урон чар", "урону чар", "скорости каста", "скорость каста" }),
        T("flat-damage", "Flat damage", "Adds damage to the base before the <link=\"skill-factor\">skill multiplier</link> and percentage bonuses. General flat damage uses the hit's main type; flat <link=\"elemental-split\">elemental damage</link> requires an existing <link=\"elemental-split\">elemental</link> component, and flat slashing, piercing or blunt damage a hit that already deals that type.", new[] { "плоский урон", "плоского урона", "плоскому урону", "flat damage" }),
        T("fire-chop", "Fire against wood", "Turns part of <link=\"fire-damage\">fire damage</link> into chopping damage when a melee blow hits a tree; projectiles, thrown weapons and staves do not chop with fire. The required <link=\"tool-tier\">tool tier</link> still applies.", new[] { "огонь по дереву", "огня по дереву" }),
        T("airborne", "Airborne strike", "A condition met while the character is off the ground. Its bonuses apply only when explicitly granted.", new[] { "урона в воздухе", "урон в воздухе", "урону в воздухе", "оглушения в воздухе" }),
        T("torch", "Torch", "A light source that can also attack. <link=\"durability\">Durability</link> acts as fuel; torch bonuses can improve its light and fuel use, while club bonuses require a separate <link=\"mastery\">mastery</link>.", new[] { "факел", "факела", "факелу", "факелом", "сколько горит факел", "радиус свечения факела", "радиуса свечения факела", "горения факела" }),
        T("bomb-echo", "Second blast", "A chance for a bomb to explode again at the same location after a short delay. The echo does not repeat itself or add a <link=\"series\">Combo</link> hit.", new[] { "второй взрыв", "эхо взрыва", "эхо взрывов", "второго взрыва", "double blast", "второй взрыв", "второго взрыва" }),
        T("bomb-mine", "Mine", "Makes a thrown bomb that lands settle as a mine and wait for an enemy instead of exploding; a bomb that hits a creature directly still explodes at once. A player keeps at most {mine.limit} mines: a new one over the limit makes the oldest fizzle without exploding. The mine expires after a delay and does not damage its owner unless <link=\"bomb-return\">Returning fuse</link> is taken.", new[] { "мина", "мины", "миной", "мину", "mines", "minas", "мин" }),
        T("bomb-bounce", "Bomb bounce", "Makes a bomb explode on each ground contact. Each bounce reduces the damage of subsequent explosions.", new[] { "отскоков снаряда и бомбы", "отскок бомбы", "отскоки бомбы" }),
        T("bomb-drop", "Bomb drop", "Automatically drops carried bombs at intervals while airborne. Additional <link=\"proj\">projectiles</link> increase the bombs per drop, and <link=\"cooldown\">cooldown recovery rate</link> shortens the interval.", new[] { "падает случайная бомба", "сброс бомб", "сброса бомб" }),
        T("shared-map", "Shared map", "Automatically exchanges explored areas and map pins with nearby mod users. Only one participant needs the <link=\"mastery\">mastery</link>; repeated exchanges have a cooldown.", new[] { "общая карта", "общей карты", "обмен картами", "картограф", "мастерство картографа", "exchange explored map" }),
        T("skill", "Skill", "A skill here is an ability with a cooldown: a passive from the tree or an item that fires by itself when its trigger comes, or a skill gem set off by a meta gem, then waits out its cooldown; cooldown recovery rate shortens that wait. Valheim's own skills (swords, running and the rest) are another thing: their growth goes into tree <link=\"xp\">experience</link>, and governing <link=\"attributes\">attributes</link> set weapon damage through the <link=\"skill-factor\">skill multiplier</link>.", new[] { "навык", "навыка", "навыку", "навыком", "aptitudes", "умений", "habilidad", "habilidade", "perícia" }),
        T("undead", "Undead", "The undead creature category. Category-specific bonuses apply only to creatures classified as undead; damage <link=\"resist\">resistances</link> remain creature-specific.", new[] { "нежить", "нежити", "нежитью" }),
        T("dvergr", "Dvergr", "The dvergr creature category. They normally become hostile when attacked or when their protected property is damaged.", new[] { "дверги", "двергов", "двергам", "двергров", "двергр" }),
        T("fuling", "Fulings", "The fuling creature category. Bonuses against fulings and Plains dwellers apply to every creature of the Plains faction, not to fulings alone.", new[] { "фулинги", "фулингов", "фулингам" }),
        T("mistlands", "Mistlands", "A late-game biome covered in mist. Its <link=\"biome-level\">biome level</link> controls <link=\"xp\">experience</link> scaling there.", new[] { "мгливые земли", "мгливых земель", "обитателям мгливых земель" }),
        T("plains", "Plains", "The plains biome. Its <link=\"biome-level\">biome level</link> controls <link=\"xp\">experience</link> scaling there.", new[] { "равнины", "равнин", "равнинам", "обитателям равнин" }),
        T("mountain", "Mountains", "The mountains biome. <link=\"cold\">Freezing</link> protection is normally required, and its <link=\"biome-level\">biome level</link> controls <link=\"xp\">experience</link> scaling there.", new[] { "горы", "гор", "горам", "обитателям гор" }),
        T("blackforest", "Black Forest", "The Black Forest biome. Its <link=\"biome-level\">biome level</link> controls <link=\"xp\">experience</link> scaling there.", new[] { "чёрный лес", "чёрного леса", "тварям чёрного леса", "чёрному лесу" }),
        T("boss", "Boss", "A biome's summoned boss. Defeating it can unlock progression; hanging its trophy at the Sacrificial Stones unlocks the corresponding Forsaken power.", new[] { "босс", "босса", "боссам", "боссов", "владык", "владыки" }),
        T("cart", "Cart", "A wheeled cargo container pulled by a character. Cart-pulling bonuses reduce its effective mass, by 60% at most, while the character is harnessed to it.", new[] { "телега", "телеги", "телегу", "телегой", "повозка", "повозки" }),
        T("harvest", "Crop", "What the player grew: sown beds (barley, flax, carrots, turnips, onions, kale, potatoes, seeds) and berries or mushrooms the player planted. Crop is part of <link=\"forage\">forage</link>: forage bonuses also apply to crops, crop bonuses apply only to crops.", new[] { "урожай", "урожая", "урожаю", "грядки", "грядка", "грядке", "crop", "crops" }),
        T("forage", "Forage", "Resources picked up one at a time where they lie: berries, mushrooms and flowers, branches, stones and flint, feathers, tar from a tar pit, sulfur. <link=\"harvest\">Crops</link> are part of forage, so forage bonuses also apply to them. Resources on <link=\"dungeon-loot\">dungeon stands</link> are not forage.", new[] { "forage", "foraging", "собирательство", "собирательства", "собирательству", "собранных ресурсов" }),
        T("honey-resins", "Honey and resins", "Honey from a beehive, sap from a sap extractor, tar from a tar pit and resin that falls from felled trees and logs. Resin dropped by creatures does not count.", new[] { "extra honey and resins", "honey and resins", "лишний мёд и смолы", "лишнего мёда и смол", "мёд и смолы", "мёда и смол", "мёду и смолам" }),
        T("stone", "Stone", "Stone and flint gathered from the ground and broken from rocks, and other quarried stone: obsidian, grausten, black marble, chitin and ice. Weight bonuses for ore and bars can include it.", new[] { "stone", "камень", "камня", "камню" }),
        T("coal", "Coal", "Fuel for smelters, made in the charcoal kiln. Smelting weight bonuses include it.", new[] { "coal", "уголь", "угля", "углю" }),
        T("game-materials", "Game", "What a hunt brings: hides, pelts, feathers, raw meat and trophies.", new[] { "game", "дичь", "дичи" }),
        T("linen-thread", "Linen thread", "Thread spun from flax on the spinning wheel.", new[] { "linen thread", "льняная нить", "льняной нити", "льняную нить" }),
        T("map-reveal", "Map reveal", "The radius around the character in which the map is uncovered while exploring.", new[] { "map reveal", "разведка карты", "разведки карты", "for map reveal" }),
        T("repair", "Repair", "Repairing restores durability: worn equipment at a station, damaged structures with the hammer. The repair radius is the distance around a repaired structure within which every other damaged structure is repaired at once; each still needs its crafting station nearby.", new[] { "repair", "repairing", "починка", "починки", "починке", "for repairing" }),
        T("great-looking-glass", "Great Looking-Glass", "A Looking-Glass of the world may turn into a Great one when a player first comes near: {mirror.great.chance} of them do; a mirror raised from a totem, a shard or at an altar never does. A gate of rune-carved stone rises where it hung, and the glass stands round in its ring. On its far side stands the Looking-Glass Anvil, used once. Lay a Rare item with at least {mirror.great.potential} potential and a Unique of the same kind on it, name the property the Rare takes for certain and the most it may take in all. The named one always comes over; a second comes with a chance of {mirror.great.next}, and every further one with {mirror.great.fade} of the chance before it, drawn by lot. It cannot take a property of a group it already holds. Corrupted items are not taken. Striking the anvil shuts the mirror: nobody walks in or out, and those inside hold out for {mirror.great.seconds} seconds against waves of the land's creatures. The trial uses the highest of the combined item levels, the biome level multiplied by {mirror.great.over}, and the highest participant level multiplied by the same amount. Round fractions up. A wave is a rune monolith's wave, grown by the world's pack sizes and by {mirror.great.more} for every property asked for beyond the first, and the waves come faster. Held out: the anvil goes like mist on the wind and the item lies where it stood - Legendary, with the taken properties in places of their own beside its own. A Legendary item is finished: its properties cannot be changed in any way and it keeps no potential. Its sockets stay open: punches and sigils work on them as on any item. The Rune of Corruption can still be used on it, once. Who falls inside is cast out and not let in again; if nobody is left inside, the mirror breaks and the two items laid on the anvil are lost with it. Like any Looking-Glass it closes {mirror.timer} seconds after it appears, and the clock stands still while anybody is inside; whatever then lies on the anvil falls where the mirror stood. Completing any Looking-Glass, including a Great one, has a 20% chance to drop a Vow of the Looking-Glass. No more than two Vows, of either kind, can be set into the tree at once.", new[] { "great looking-glass", "great looking-glasses", "looking-glass anvil", "великое зазеркалье", "великого зазеркалья", "зазеркальная наковальня", "зазеркальной наковальни" }),
        T("rune-monolith", "Rune monolith", "A runic stone that guards a zone of its biome. Its zone can be sensed from a distance before it is reached.", new[] { "rune monoliths", "rune monolith", "рунный монолит", "рунного монолита", "рунных монолитов", "to rune monoliths" }),
        T("own-ship", "Own ship", "A ship built by this character. Bonuses near it apply while swimming close to it.", new[] { "near your ship", "свой корабль", "своего корабля", "у своего корабля" }),
        T("dungeon-loot", "Dungeon loot", "Resources that lie on stands inside dungeons and fortresses and drop when the player interacts with them: surtling, black, molten and frost cores, cave crystals and obsidian, fenris hair, crypt remains, dvergr treasure, charred skulls; anything picked up inside the Halls of Oaths counts too. A category of its own: forage bonuses do not apply to it.", new[] { "dungeon loot", "добыча инстов", "добычи инстов", "добычу инстов" }),
        T("stagger-res", "Stagger resistance", "Reduces incoming <link=\"stagger\">stagger</link> <link=\"build-up\">build-up</link> from hits and blocks, by 85% at most. Maximum health, together with {stagger.rune-shield} of maximum rune shield, determines how much <link=\"build-up\">build-up</link> is required to <link=\"stagger\">stagger</link> the character.", new[] { "устойчивость", "устойчивости", "устойчивости к оглушению", "derribo", "resistência ao desequilíbrio", "resistencia al derribo", "stagger resistance" }),
        T("dodge", "Dodge roll", "A player-controlled roll that briefly avoids hits and spends <link=\"stamina\">stamina</link>. <link=\"equipment-mobility\">Equipment movement penalties</link> increase its cost; <link=\"evade\">evasion chance</link> is a separate automatic mechanic.", new[] { "уклонение", "уклонения", "уклонению", "уворот", "уворота", "перекат", "переката", "dodge roll", "dodge", "esquive", "esquivar", "esquiva" }),
        T("proj", "Projectiles", "An attack travelling through the world before impact. <link=\"projectile-pierce\">Pierce</link> passes through targets, <link=\"chain\">chain</link> seeks another enemy, and <link=\"projectile-bounce\">surface bounce</link> reflects the projectile with reduced damage. Increased projectile damage adds to the same sum as every other damage increase. A bow or crossbow shot is two parts: projectile and arrow (or bolt) damage raise only the arrow or bolt; bow, crossbow, shooting weapon and two-handed weapon damage raise only the weapon itself; everything else raises the whole shot. Additional projectiles that are not <link=\"ethereal\">ethereal</link> each cost as much stamina or eitr as the main one, except on the Stormstaff, which pays once for its whole volley; when there is not enough, an extra one does not fly with it. Additional and ethereal projectiles grant no adrenaline from hits or staggers.", new[] { "снаряд", "снаряда", "снаряды", "снарядов", "пробитие", "пробития", "переходов стрелы лука к ближайшему врагу", "projectile", "proyectil", "projétil", "projéteis", "arremesso", "lançamento", "lanzamiento", "projéctil", "arme de jet" }),
        T("xp", "Experience", "Character experience comes from combat only and advances the main passive tree; peaceful work gives <link=\"craft-experience\">craft experience</link> to the crafting tree instead. Death can remove current-level character experience without removing allocated points. The Blight Mist's own creatures give only {xp.blight-kill} of their usual experience.", new[] { "опыт", "опыта", "опыту", "опытом" }),
        T("glide", "Levitation", "Holding jump enables slow flight while <link=\"stamina\">stamina</link> lasts. With low flight unlocked, holding run lowers the character and allows faster movement at a higher <link=\"stamina\">stamina</link> cost.", new[] { "парение", "парения", "парению", "парении", "парением", "паришь", "парящий", "полёт", "полёта", "полёте", "низкий полёт", "высокое парение", "левитация", "левитации", "левитацию" }),
        T("jump", "Jump height and distance", "Holding jump at the start applies the height bonus; a brief press uses normal height. Jump height also contributes to distance, while jump-distance bonuses affect only distance.", new[] { "высоты прыжка", "высота прыжка", "высоте прыжка", "дальности прыжка", "дальность прыжка", "jump height", "jump distance" }),
        T("health-regen-ticks", "Health regeneration tick frequency", "Regeneration ticks occur more often and restore proportionally less health per tick. Total healing per second does not increase. Food regeneration, independent flat regeneration, rune healing and regeneration shared through links preserve their healing budget.", new[] { "health regeneration tick frequency", "частота тиков регенерации здоровья", "частоты тиков регенерации здоровья" }),
        T("health-regen", "Health regeneration", "Percentage bonuses scale passive healing supplied by <link=\"food\">food</link>. Flat health regeneration works independently of <link=\"food\">food</link>.", new[] { "регенерации здоровья", "регенерация здоровья", "регенерацию здоровья", "здоровья в секунду", "santé par seconde", "salud por segundo", "saúde por segundo", "regeneração de saúde", "regeneração da saúde", "health regeneration" }),
        T("calm", "Out of combat", "A condition reached after a period without dealing or taking a hit. Another hit restarts the waiting period.", new[] { "вне боя", "out of combat" }),
        T("lifesteal", "Leech", "Returns a share of the damage you actually took from a creature - after <link=\"armor\">armour</link> and <link=\"resist\">resistances</link> - as health, eitr or <link=\"shield\">rune shield</link>. Every leech line names three things: the resource it fills; a damage type (physical, fire, elemental and the rest; with none it drinks every type); and how the damage was dealt - attacks (weapon blows and shots), <link=\"spells\">spells</link> (every blow of a staff, a sceptre or a spell gem, with all its damage) or damage over time (ailment, bleeding and ground ticks, the damage over time of skills); with neither it drinks any damage. So «+0.5% health leech with physical attack damage» drinks only the physical part of attacks, «+0.5% health leech with spell damage» all the damage of spells and nothing of attacks, «+1% eitr leech with fire damage» the fire of anything. Each hit or tick starts its own leech that restores 2% of the maximum per second until it has given back its share; all leech of one resource together restores at most 20% per second, and a full resource ends its leech; full health ends health leech. Chopping, mining, thorns, echoes and phantom strikes do not leech, nor do the extra blows added beside an attack's own blow (strikes, aftershocks, blade waves).", new[] { "вампиризм", "вампиризма", "вампиризму", "вампиризмом", "вампиризме", "вампиризму чарами", "вампиризма чарами", "похищается", "похищение", "похищения" }),
        T("portal-ore", "Ore through portals", "Allows ore and metal bars, runic ores and their alloys included, through portals after the required <link=\"boss\">boss</link> is defeated. The portal consumes the configured share of transported metal; each metal follows its <link=\"own\">own</link> progression requirement.", new[] { "пронос руды", "проноса руды", "проносу руды", "проносом руды", "проносе руды", "ore through portals" }),
        T("thrown-ammo", "Ammunition", "Bombs or any thrown ammunition, including thrown meads"),
        T("refund", "Refund", "A chance for the named action to consume nothing. It is rolled once per use of the action - one crafted recipe, one placed piece, one shot, one catch - and a success preserves everything that use would consume; a guaranteed chance always does. A boss altar offering is spared with at most {headhunter.save-cap} chance.", new[] { "не потратить", "spend nothing", "not to spend", "refund", "не потратить стрелу", "chance to save", "шанс сберечь" }),
        T("provoke", "Provocation", "Makes an enemy target the provoking character for a limited time after the latest provoking hit. It ends early if that character dies or moves too far away.", new[] { "provoke", "provoked", "provokes", "provocation", "провокация", "провокации", "спровоцирован", "спровоцированный" }),
        T("movement-speed", "Movement speed", "Faster running costs more stamina: every 1% of movement speed above normal adds {run.speed.drain}% to the stamina spent on running. Run cost reductions work against this extra cost too: at any speed, running can be brought down to 15% of its normal cost, but the faster the build, the more reduction that takes. Running skill and armour slowdowns do not count.", new[] { "movement speed", "скорость передвижения", "скорости передвижения" }),
        T("overflow-chance", "Overflowing chance", "A chance that is not capped at 100%. Every full 100% grants one guaranteed extra, and the remainder is the chance of one more: at 150%, one is guaranteed and there is a 50% chance of a second.", new[] { "overflowing chance", "превосходящий шанс", "превосходящего шанса" }),
        T("gain-as-extra", "Damage gained as extra", "Adds another damage type without reducing the original damage. The added damage scales with its new type and can build its matching <link=\"ailment\">ailment</link>; the bonus specifies which source damage supplies it. A bonus of weapon damage adds to the weapon itself: its tooltip shows the extra damage, and every hit takes it as its base.", new[] { "gained as extra", "as extra fire", "as extra frost", "as extra lightning", "as extra poison", "as extra spirit", "дополнительный урон стихией" }),
        T("stagger-power", "Stagger power", "The amount a hit contributes to the target's <link=\"stagger\">stagger</link> gauge. A full gauge staggers the target; a <link=\"stagger\">staggered</link> enemy takes {staggered.bonus} increased damage even without a bonus of the hit's <link=\"own\">own</link>, and bonuses against staggered targets add to it.", new[] { "stagger power", "сила оглушения", "силы оглушения" }),
        T("capacity", "Capacity", "Increases the maximum stack size for the named item group in this character's inventory. It does not change other players' <link=\"stacks\">stack</link> sizes or add inventory slots.", new[] { "bar capacity", "forage capacity", "game capacity", "ammo capacity", "mead capacity", "ore capacity", "wood capacity", "ёмкость", "ёмкости", "stack size" }),
        T("save-materials", "Saving materials", "A chance for the named action to complete without consuming its materials. Recipe-level saving preserves the whole recipe, while per-unit conservation rolls separately for each consumed unit.", new[] { "save", "saves", "сохранить", "сберечь" }),
        T("seed", "Seed", "What a crop or sapling is planted from. Placing a plant consumes its seed unless it is saved.", new[] { "seed", "seeds", "семя", "семена", "семян" }),
        T("extra-yield", "Extra yield", "Awards additional items from the named resource or production action. Whole guaranteed extras are awarded first; remaining resource chance can repeat through the <link=\"bonusloot\">extra-item cascade</link>.", new[] { "extra", "an extra", "extra loot", "лишняя добыча", "лишней добычи", "extra yield", "extra-yield" }),
        T("map-marks", "Map marks", "Sight <link=\"mastery\">masteries</link> mark eligible objects within the <link=\"map-reveal\">map reveal</link> radius on the map and minimap. Temporary marks disappear when the object leaves range or is no longer eligible.", new[] { "marked on the map", "marked on the map and minimap", "метка на карте", "метки на карте" }),
        T("own", "Own", "Identifies the character who made, planted, loaded or started an object or action. Ownership is stored on the relevant object, so owner-specific effects can still apply when another player interacts.", new[] { "own buildings", "own ships", "own fermenters", "own fermenter", "own hives", "own hive", "own crops", "own seedlings", "own armor", "own smelters", "own spinning wheels", "own kills", "own mead", "own chest", "ships you built", "ships built by the character", "your own crafting station", "doors you build", "light sources you built", "your own cooking", "свои постройки", "своих построек", "own" }),
        T("nearby-chests", "Nearby chests", "Allows supported actions to consume materials from accessible nearby containers. The action determines the search centre and range; containers that cannot be opened are excluded.", new[] { "nearby chests", "from nearby chests", "ближние сундуки", "ближних сундуков" }),
        T("item-salvage", "Salvaging items", "Anyone can dismantle equipment at the station that crafts or repairs it: Alt + right-click the item, or use the Salvage tab. It returns {salvage.share} of the recipe materials, upgrades included, and the item is consumed. Each lost unit can come back with a profession's chance: Smith for metal, Tanner for leather and hide, Builder for wood, Runecarver for magic materials.", new[] { "can be salvaged", "salvaged", "разобрать предмет", "salvaging items" }),

        // Attributes
        T("attributes", "Attributes", "{attr.might.if}<link=\"might\">Strength</link> raises <link=\"health-regen\">health regeneration</link> and <link=\"weight\">carry weight</link>. {attr.end}{attr.finesse.if}<link=\"finesse\">Dexterity</link> raises <link=\"stamina\">stamina</link> regeneration and <link=\"evade\">evasion rating</link>. {attr.end}{attr.spirit.if}<link=\"spirit\">Intelligence</link> raises <link=\"eitr\">eitr</link> regeneration and <link=\"shield\">rune shield</link>. {attr.end}Governing attributes also raise weapon damage through the <link=\"skill-factor\">skill multiplier</link>.", new[] { "attribute", "attributes", "атрибут", "атрибуты", "атрибутов" }),
        T("azurite", "Azurite", "Runecarver's stone. Azurite veins are cut with chisels, not pickaxes: plain veins give azurite, corrupted ones corrupted azurite, divine ones divine azurite. The Azurite Kiln grinds each into its own dust, which the Runecarver's Table turns into runes. A rune chisel can carry properties of its own: more damage to veins, faster and cheaper strikes, extra azurite, and a chance per strike to turn a plain vein divine - or corrupted, with an iron chisel or better.", new[] { "azurite", "azurite dust", "азурит", "азурита", "азуритовая пыль", "азуритовой пыли" }),
        T("rune-crafting", "Rune crafting", "Using a rune on an item: right-click the rune, then left-click the item. Runes add, remove or reroll an item's properties; each property rolls a tier and a value inside that tier.", new[] { "rune crafting", "crafting with runes", "rune-crafted", "крафт рунами", "крафта рунами" }),
        T("sockets", "Sockets", "Up to three sockets hold sigils; a corrupted implicit can add a fourth, and <link=\"phantom-socket\">phantom sockets</link> lie beyond the limit. Runic punches change the count by +1 (35%) or -1 (65%), within 0–3; Runecarver bonuses apply. Divine and corrupted punches recolour 1 to all ordinary sockets at random. No punch can be used while sigils sit in ordinary sockets. Divine sockets strengthen sigils by 50%. The count can fall to zero. A changed socket displays a floating +1 or −1. Weapons, armour and shields take sockets; jewellery, quivers and utility items do not.", new[] { "punched socket", "punched sockets", "divine socket", "divine sockets", "пробитое гнездо", "пробитые гнёзда" }),
        T("unusual-ore", "Unusual ore", "Each unit of ordinary copper, tin, scrap or silver mined may come with one unusual ore of the same metal beside it, at a small chance. The unusual ore smelts into a themed alloy for the Runic Anvil.", new[] { "unusual ore", "необычная руда", "необычной руды" }),
        T("utility-items", "Utility items", "Utility items - the Wishbone, the Wisplight, the Dvergr lanterns and the other utility-slot items that are not belts, rings or quivers - have no rarity: they roll no properties and take no sockets or quality bonuses. A utility item that rolled properties before this rule keeps them and its rarity.", new[] { "utility item", "utility items", "Wishbone", "Wisplight", "Dvergr lantern", "Dvergr lanterns" }),
        T("potential", "Potential", "An item's budget for runic crafting: {potential.max} on every ordinary piece of equipment. Each runic action costs {potential.action} plus the costs of its glyphs (alloys cost no potential); a critical craft costs half. At zero the item still works, but runic crafting is closed. Repairs and workbench upgrades do not restore it. Base jewels have potential too. The <link=\"item-affixes\">property</link> «increased item potential» raises the maximum; the item remembers what it has spent, so a reroll gives potential back only by rolling higher than the value it was spent under.", new[] { "potential", "item potential", "потенциал", "потенциала" }),
        T("runic-anvil", "Runic Anvil", "A crafting station for alloys and glyphs. Its stock keeps one slot per kind with no limit; upgrades open up to three shared slots, and a Runecarver adds one more of their own. Forging makes the item rare with three prefixes and three suffixes (two and two on trinkets and jewels); alloys make the properties of their theme more likely.", new[] { "runic anvil", "рунная наковальня", "рунной наковальни" }),
        T("phantom-socket", "Phantom socket", "A socket beyond the item's socket limit, opened by the Glyph of the Void. The glyph opens the first one with a {runic.void.chance} chance; each phantom socket the item already has divides the chance by {runic.void.falloff}, so the second comes at {=runic.void.chance * 100 / runic.void.falloff}% and the third at {=runic.void.chance * 100 / runic.void.falloff / runic.void.falloff}%. A failed try still spends the glyph. It takes what an ordinary socket takes and stays through punches, reforging and repairs.", new[] { "phantom socket", "phantom sockets", "призрачное гнездо", "призрачные гнёзда" }),
        T("salvage", "Salvage", "Dismantling a structure returns the materials actually paid for it after construction discounts. A structure placed for free by a <link=\"refund\">Refund</link> or <link=\"save-materials\">material-saving</link> chance returns nothing, and no bonus returns more than was paid.", new[] { "разбор", "разбора", "разборе" })
            });
        }

        /// <summary>any markup tag</summary>
        private static readonly Regex tagRx = new Regex(@"<[^>]*>", RegexOptions.Compiled);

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

        /// <summary>leading prepositions and articles, in every language of the guide</summary>
        private static readonly Regex leadRx = new Regex(
            @"^(?:(?:with|when|while|in|on|at|against|near|for|from|by|during|the|a|an|this|these|your|avec|en|au|aux|à|contre|pendant|sur|le|la|les|l'|con|al|contra|durante|el|los|las|com|em|ao|no|na|nos|nas|o|os|as|с|со|в|во|при|на|по|против|у|от|для|из)(?:\s+|(?<=')))+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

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

        /// <summary>a markup tag, or a value in braces</summary>
        private static readonly Regex markupRx = new Regex(@"<[^<>]*>|\{=?[a-zA-Z][^{}]*\}", RegexOptions.Compiled);

        /// <summary>a "## " heading at the start of a line</summary>
        private static readonly Regex headingRx = new Regex("(?m)^## ", RegexOptions.Compiled);

        /// <summary>
        /// Starts empty. Because each character maps to a string rather than to a character, one
        /// character can stand for any number of characters, none included.
        /// </summary>
        private static readonly Dictionary<char, string> foldedChars = new Dictionary<char, string>();

        /// <summary>
        /// Runs once, before the first use of any static member of Wiki, and only after every field
        /// initializer above it has run. If the constructor throws, every later access to the type
        /// throws TypeInitializationException.
        /// </summary>
        static Wiki()
        {
            // The seven calls run in this fixed order, so each one finds Terms, Catalog and the
            // other maps already built, along with whatever the calls before it did. Moving one of
            // them below the reviewedKeys line would leave anything it adds to Terms out of that
            // set.
            AddGlossaryTerms();
            // Runs second. By now Terms already holds every glossary entry added just above, so
            // anything this call appends comes after those entries in list order, and anything it
            // reads from Terms finds them present.
            AddTrinketTerms();
            // Runs third, after the glossary batch and the call above. If it throws, the four
            // calls below it and the reviewedKeys snapshot never run.
            AddReviewedTerms();
            // Runs fourth. It finds Terms holding the entries of the three earlier calls, and
            // anything it appends sits after them and before the batches of the three calls below.
            AddProfessionWorkTerms();
            // Runs fifth. If it throws, the remaining two calls and the reviewedKeys assignment
            // are skipped, along with the rest of the constructor.
            AddGuideTerms();
            // Runs sixth. It follows every earlier batch, so entries it appends to Terms come
            // after all of them and before the final call's batch.
            AddMeleeBTerms();
            // The last of the seven calls and the last step before the snapshot. Whatever it
            // appends to Terms is the final batch that reviewedKeys records.
            AddRavenTerms();

            // ConvertAll copies each term's Key into a new list, and the set then keeps one copy
            // of any key that repeats. The set is a snapshot taken at this point, so a term added
            // to Terms later is not in it. Membership checks are ordinal and case-sensitive.
            reviewedKeys = new HashSet<string>(Terms.ConvertAll(t => t.Key));
        }
    }
}
