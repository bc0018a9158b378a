/*
 * Holds the static data behind an in-game glossary of game terms, and the setup that builds it
 * when the class is first used. Articles are Term entries in Terms, each made by T(...) from a
 * key, a title, a body that may contain {name}, {=expr} or positional placeholders and
 * <link="key"> tags, and optional search words. The regexes find and strip those placeholders,
 * tags, headings and leading prepositions or articles. Three places name articles only by plain
 * string keys: the Catalog sections (whose titles come from L.Id lambdas), subjectTerm, and link
 * tags inside bodies. The static constructor runs after every field initialiser here, calls
 * AddTrinketTerms, AddReviewedTerms, AddProfessionWorkTerms and AddGuideTerms in that order, and
 * then records a snapshot of every key then in Terms as reviewedKeys.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class Wiki
    {
        /// <summary>
        /// Matches a live placeholder such as {bell.now-life} or {charge.source-cooldown.crit};
        /// group 1 is the name without braces. The name must start with a lower-case ASCII letter
        /// and may then use only lower-case letters, digits, '.' and '-'. So {Bell.range},
        /// {run_speed}, {0:0.#} and {=...} do not match; the last two keep the positional and
        /// arithmetic forms out of this pattern. The pattern is case-sensitive and has no culture
        /// option.
        /// </summary>
        private static readonly Regex liveRx = new Regex(@"\{([a-z][a-z0-9.\-]*)\}", RegexOptions.Compiled);
        /// <summary>
        /// Matches the arithmetic form {=expression}; group 1 is the expression without the braces
        /// and the '='. The expression may not contain '{' or '}', so {={bell.life}*2} does not
        /// match as a whole. liveRx matches the inner {bell.life}, and only after that has been
        /// replaced by text without braces, for example {=12*2}, can this pattern match. markupRx
        /// needs a letter right after the optional '='. So {=x*2} is matched by both patterns, but
        /// {=2*x} only by this one.
        /// </summary>
        private static readonly Regex calcRx = new Regex(@"\{=([^{}]+)\}", RegexOptions.Compiled);

        /// <summary>
        /// Every key is lower-case ASCII letters only, the form liveRx accepts as a name. A key
        /// with an upper-case letter or '_' could never fit that pattern. Lookups are ordinal and
        /// case-sensitive, so a key written "AltPlace" would not be found by "altplace". The values
        /// keep their mixed case.
        /// </summary>
        private static readonly Dictionary<string, string> buttons = new Dictionary<string, string>
        {
            ["use"] = "Use",
            ["crouch"] = "Crouch",
            ["jump"] = "Jump",
            ["run"] = "Run",
            ["altplace"] = "AltPlace",
            ["remove"] = "Remove",
            ["secondaryattack"] = "SecondaryAttack",
            ["sit"] = "Sit",
            ["block"] = "Block",
            ["attack"] = "Attack",
        };

        /// <summary>
        /// The first string of each entry is the key that &lt;link="..."&gt; tags, the values of
        /// subjectTerm and the lists in Catalog refer to. Link text can differ from the key, as in
        /// &lt;link="proj"&gt;Projectiles&lt;/link&gt;. A body may hold {name} placeholders of the
        /// form liveRx accepts. The fortification body holds positional ones instead: {0:0.#},
        /// {3:0.#}, {1:0.#} and {2:0} appear in that order in the text, so the index, not the place
        /// in the sentence, decides which value fills each. Neither liveRx nor markupRx matches a
        /// placeholder that starts with a digit. The strings after the body are search words in
        /// several languages. Some are in mixed case, such as "Mountain Bell" and "Combo hits", and
        /// a few entries list none. Keys are plain strings the compiler does not check, so renaming
        /// one means changing every link, subjectTerm value and Catalog entry that names it.
        /// </summary>
        private static readonly List<Term> Terms = new List<Term>
        {
            T("crossbow-fire-rate", "Crossbow fire rate", "Crossbow fire rate sets the time between loaded shots. Each crossbow's base interval is a share of its own base <link=\"reload\">reload</link> time, so a 3.5 s reload gives about one shot per second. Reload speed changes only the reload.", "crossbow fire rate", "fire rate", "скорострельность арбалета", "скорострельности арбалета", "cadencia de la ballesta", "cadência da besta"),
            T("magazine-position", "Magazine shots", "The first shot is the first bolt released after a completed reload. Saving that bolt does not renew the first-shot bonus. The last loaded shot is released with one loaded bolt remaining. These properties follow the bolt to impact; a one-bolt magazine has both. A dodge-triggered reload uses the normal reload, including costs, speed and instant-reload chance.", "first shot of a magazine", "last loaded shot"),
            T("loaded-bolts", "Loaded bolts", "Loaded bolts set how many shots one crossbow <link=\"reload\">reload</link> gives. Flat loaded bolts and additional projectiles add to the base of one bolt; increases and multipliers then apply to the whole sum. They never fire extra bolts per shot.", "loaded bolts", "заряжаемые болты", "заряжаемых болтов", "virotes cargados", "virotes carregados"),
            T("ground-effects", "Ground Effects", "Ground effects occupy separate patches. Your base limit is 1 patch across all types; global skill limit and ground limit increase it. Each projectile can create a patch: three projectiles can leave three patches at limit 3. At the limit, a new patch replaces the oldest. Identical effects do not stack where they overlap. Ground damage is damage over time, not a hit or an aura.", "ground effect", "ground effects", "ground damage", "ground area", "эффекты земли", "эффектов земли", "урона землёй"),
            T("burning-ground", "Burning Ground", "Deals fire damage over time and builds burning through its explicit ailment channel. Spells create it when they hit terrain if you have the corresponding source. Identical overlapping ground does not stack.", "burning ground", "горящей земле", "горящую землю", "горящая земля"),
            T("chilled-ground", "Chilled Ground", "Deals cold damage over time and builds chill. All grounded characters slide on it, including its creator and allies. Sliding changes traction and braking, not movement speed. Identical overlapping ground does not stack.", "chilled ground", "стылой земле", "стылую землю", "стылая земля"),
            T("shocked-ground", "Shocked Ground", "Deals lightning damage over time and builds shock. Shock strength uses the source potency, independent of tick frequency. Identical overlapping ground does not stack.", "shocked ground", "заряженной земле", "заряженную землю", "заряженная земля"),
            T("poisoned-ground", "Poisoned Ground", "Deals poison damage over time and builds poisoning through its explicit ailment channel. Poison is its own damage type. Identical overlapping ground does not stack.", "poisoned ground", "poisonous ground", "ядовитой земле", "ядовитую землю", "ядовитая земля"),
            T("infusion", "Infusion", "Absorbing your ground with a staff shrinks the patch and accumulates matching infusion. The next eligible manually cast damaging spell consumes the stored infusion once. Its added damage is shared between the cast's projectiles and repeats; ordinary spell damage is not divided. Natural ground expiry grants no infusion. Absorption cannot repeatedly harvest overlapping area or recapture its own spent infusion for a net gain.", "infusion", "infused cast", "infused casts", "насыщение", "насыщения", "насыщенный каст"),
            T("absorption", "Absorption", "With Gather the Elements and a staff in hand, standing on your own spell ground absorbs it: the patch visibly shrinks and its power goes into <link=\"infusion\">infusion</link>. Absorption rate makes the patch shrink faster. Ground that simply expires gives nothing.", "absorption", "absorption rate", "absorbs", "absorb", "gather the elements", "впитывание", "впитывания", "скорость впитывания", "собрать стихии"),
            T("damage-over-time-multiplier", "Damage over Time Multiplier", "Applicable general and typed damage over time multiplier bonuses add together and form one multiplier. +20% general and +15% fire give fire damage over time ×1.35. This is separate from increased damage and does not repeat the original hit's damage modifiers.", "damage over time multiplier", "множитель длительного урона", "множителя длительного урона"),
            T("damage-over-time-speed", "Damage over Time Speed", "A damaging ailment deals its damage faster: burning, poison or bleeding with 25% increased damage over time speed deals 25% more damage per second and ends sooner, so its total damage stays the same. General rows and rows of the ailment add together.", "damage over time speed", "damage speed", "скорость длительного урона", "скорости длительного урона", "скорость урона"),
            T("corruption", "Corruption", "An action that changes an item in an unpredictable way: it may make the item better, or it may make it worse. A corrupted item can no longer be changed by other runes; a Lord's Brand still ascends it.", "corrupts", "corrupt", "оскверняет", "осквернить"),
            T("jewel", "Jewel", "An item set into a Jewel Socket of the passive tree. A plain Jewel just adds the stats written on it; rarer ones act on the tree itself - strengthening, reshaping or opening up the passives inside their radius.", "jewel", "jewels", "самоцвет", "самоцветы", "самоцвета"),
            T("phantom-strikes", "Phantom Strikes", "A melee attack hit can cause a phantom strike against a random nearby enemy, including the original target. Only the weapon's own blow counts: projectiles, spells and area blows such as a sceptre's Smite lightning do not. It deals 24% of the original hit's calculated damage before the target's defences. Damage modifiers are not applied again, and it does not trigger on-hit effects. It rolls its own critical strike with the critical strike chance and damage of the original hit plus those for phantom strikes. It builds up no ailments, and it builds up half the stagger of the original hit, raised by stagger build-up for phantom strikes. Every full 100% chance guarantees one phantom strike; the remainder rolls for one more. Only Endless Apparition allows phantom strikes to trigger further phantom strikes.", "phantom strike", "phantom strikes", "фантомный удар", "фантомного удара", "фантомные удары", "фантомными ударами", "фантомных ударов"),
            T("spell-echo", "Spell Echo", "A charged staff cast is repeated in full after its repeat delay, using the same spell, weapon and modifiers, including additional projectiles. The echo does not spend another charge or pay the cast cost again and cannot echo itself.", "spell echo", "эхо заклинания"),
            T("guard-teleport", "Behind the Guard", "With a charged knife attack ready, press attack while manually blocking to teleport behind the aimed nearby enemy and attack. A shield is not required. The destination must be valid.", "behind the guard", "за спиной"),
            T("phantom-recursion", "Endless Apparition", "Phantom strikes may trigger phantom strikes. Each successive generation multiplies its trigger chance by the listed factor; the separate global phantom-chance penalty also applies. Nearby keeps its existing attack-origin rule.", "endless apparition", "бесконечный призрак"),
            T("charged-effects-double", "Unbound Charge", "Roll once for the original charged attack. On success, double its charge-granted numerical bonuses and additional-effect counts, including echo, aftershock and phantom-strike payloads. This is not a second use of the attack. Input permissions, target rules, costs and delays do not double.", "unbound charge", "безудержный заряд", "double all charged-attack effects", "удвоить все эффекты заряженной атаки"),
            T("skill-speed", "Skill speed", "Speeds up attacks and spell casting at once: every skill speed bonus counts as attack speed and as cast speed. A weapon or action named in the line narrows it the same way it narrows either speed.", "skill speed", "скорость навыков", "скорости навыков"),
            T("axe-work-speed", "Axe swing speed", "Speeds up axe swings while chopping. The work rhythm remains active briefly after hitting a tree; any additional condition on the bonus must also be met.", "axe swing speed", "скорость топоров", "скорости топоров"),
            T("pickaxe-work-speed", "Pickaxe swing speed", "Speeds up pickaxe swings while mining. The work rhythm remains active briefly after hitting ore or stone; any additional condition on the bonus must also be met.", "pickaxe swing speed", "скорость кирок", "скорости кирок"),
            T("low-and-full", "Low and full", "Low means below 35% of maximum; full means at least 99%. Each resource is checked against its <link=\"own\">own</link> maximum, for both characters and enemies.", "low life", "low stamina", "low eitr", "low rune shield", "full life", "full stamina", "full eitr", "full rune shield", "низком здоровье", "низкой выносливости", "низком эйтре", "низком рунном щите", "низким здоровьем", "полном здоровье", "полной выносливости", "полном эйтре", "полном рунном щите", "pleine santé", "salud completa", "saúde total", "menos de 30%", "por debajo del 30%", "moins de 30%", "abaixo de 30%"),
            T("combo-finisher", "Chain finisher", "The final attack of a weapon's attack chain containing at least two attacks. It does not depend on the <link=\"series\">Combo</link>.", "chain finisher", "chain finishers", "combo finisher", "combo finishers"),
            T("companion-states", "Companion states", "A companion is fed while its feeding timer is active. Near its keeper means within the keeper's proximity range; these bonuses use the keeper's passive tree.", "near its keeper"),
            T("companion", "Companion", "One tamed creature you name with the Leader's Horn; it is a pet and a companion at once. With the horn in hand: attack sends it at an enemy or a spot, alternative attack switches wait and follow, block + attack recalls it, block + alternative attack sets a patrol. Naming another creature releases the previous one.", "companion", "companions", "компаньон", "компаньона", "компаньону", "компаньоном"),
            T("ally-link", "Link", "A link joins you to an ally. The beam of a link staff makes it while the attack is held, and it lasts while the beam touches the ally; Thread of Memory keeps it a few seconds after contact, Shared Circle links allies nearby on its own at reduced strength. Part of the damage the ally takes moves to you. Death, teleport and leaving range end it.", "link", "links", "linked ally", "linked allies", "связь с союзником", "связанный союзник", "связанные союзники"),
            T("aura", "Aura", "An aura works on you and on allies in its radius: players who are not your PvP opponents, pets, companions and minions. Each pulse refreshes its effect and never stacks it. Trinket auras are switched on by adrenaline for a limited time.", "aura", "auras", "аура", "ауры", "ауре", "ауру"),
            T("aftershock", "Aftershock", "A second eruption at a <link=\"slam\">slam</link>'s point a moment later, with the slam's own damage and its own modifiers. It is rolled once per slam, not per enemy hit, and never makes another aftershock.", "aftershock", "aftershocks", "афтершок", "афтершока", "афтершоки", "афтершоков"),
            T("spore", "Spore", "A spore grows where your hit touches the ground, a wall, a tree or another obstacle. It weakly poisons enemies nearby. Destroyed, or at the end of its lifetime, it bursts and spreads its poison and every ailment on it to enemies around.", "spore", "spores", "спора", "споры", "спор", "спору"),
            T("ballista", "Ballista", "A crossbow construct, set up with the siege hammer by any character. It is a skill, not a building: it costs nothing and can stand anywhere, bound only by the ballista limit. Players walk through it, as through minions. It carries a copy of the crossbow in the siege crossbow cell and shoots real bolts from the bolt magazine. When set up it records the crossbow's own damage and a share of its builder's crossbow, projectile, reload and fire-rate bonuses; changing gear later does not change it. Its durability is its crossbow's and runs out by itself in its lifetime, 12 seconds at base; every shot wears it a little more, at zero it falls, and the hammer repairs it. It shoots only while its builder is near; when no creature is in sight it shoots wild birds.", "ballista", "ballistas", "баллиста", "баллисты", "баллист", "баллисту"),
            T("construct", "Construct", "A construct is an object a character sets up or creates that acts on its own: ballistas, ice crystals, spores, armour shards, Mountain Bells, and a Steelskaldr's living weapons. Its durability is its health, and it runs out by itself in its lifetime: effect duration lengthens the lifetime and reduced decay slows the loss. At zero a ballista falls and the created ones go off. Living weapons do not decay: their durability is a real item's. A bonus for constructs reaches every construct that has the bonused property.", "construct", "constructs", "конструкт", "конструкты", "конструкта", "конструктов"),
            T("mountain-bell", "Mountain Bell", "Tags: skill, construct, area, damage, build-up.\n"
                + "Hold your alternative attack to see the place and the eitr it will reserve, release to call the Bell: it falls from the sky on the ground in front of you, up to {bell.range} m away, and its landing hurts nobody. A bad spot or too little eitr refuses the call and costs nothing.\n"
                + "Cooldown {bell.cooldown} s, the same for every sceptre of this character. It stands {bell.now-life} s (base {bell.life}), its wave reaches {bell.now-radius} m (base {bell.radius}), you keep up to {bell.now-limit}: a new Bell at the limit replaces your oldest. Each Bell reserves {bell.now-reserve} eitr ({bell.now-share} of maximum) until it leaves or you die. It stands its whole time whatever you hold: take the sceptre off and strike it with any weapon.\n"
                + "Every weapon hit on it, yours or an ally's, shots included, rings it: a wave passes {bell.now-relay} of that hit to each enemy around, damage and every build-up alike. Crit, leech and kills belong to the one who struck; defence, resistances and conditions are the enemy's own. Enemy hits, damage over time and other waves do not ring it. Striking it is not hitting an enemy: the blow itself gives no on-hit reward.\n"
                + "Scales with: area of effect (it grows the area, so the radius grows as its square root), effect duration, construct and Bell rows, eitr reservation efficiency; the wave with the damage, build-up and area damage of the one who struck.",
            "Mountain Bell", "Mountain Bells", "Горный колокол", "Горного колокола", "Горным колоколом", "Горному колоколу", "Горные колокола", "Горных колоколов"),
            T("ice-crystal", "Ice crystal", "An ice crystal grows when you freeze an enemy or kill one with cold, if your passives say so. An attack or spell that breaks it, or the end of its lifetime, releases a cold burst that builds chill around.", "ice crystal", "ice crystals", "ледяной кристалл", "ледяные кристаллы", "ледяного кристалла", "ледяных кристаллов"),

            T("endurance", "Endurance", "While your health is below the endurance threshold, the part of each hit that falls below it is reduced: {endurance.base} at base, at most {endurance.cap}. The threshold is counted in health points. With Rune Bulwark the rune shield is checked instead of health, and while the rune shield is broken, endurance does not work.",
              "endurance", "endurance threshold", "стойкость", "стойкости", "порог стойкости"),
            T("consecutive-hits", "Consecutive hits", "Repeated hits on the same enemy activate a bonus after the required hit count. Changing targets or leaving the <link=\"recent\">recently</link> window resets the count; the triggering hit does not receive the new bonus.", "consecutive hits"),
            T("fortification", "Fortification", "Each point of fortification makes hits deal {0:0.#}% less <link=\"damage-taken\">damage</link> to you. Passives of the tree give it on block, on hit, on stagger and the like - at most once every {3:0.#} s. It lasts {1:0.#} s, and every new gain restarts the timer of all points. The base limit is {2:0} points; passives can raise the <link=\"limit\">limit</link> and make each point stronger.",
              "fortification", "fortify", "fortified"),
            T("rage", "Rage", "A resource that only rage gains build. Each point gives {rage.more-per-point} more attack damage; spells do not benefit. The base maximum is {rage.base}. After {rage.loss-delay} s without gaining rage or taking damage, it drains by {rage.loss-rate} per second.", "rage", "ярость", "ярости", "яростью", "furia", "fúria"),
            T("ascension", "Ascension", "A Lord's Brand ascends any piece of equipment to the biome after its boss. Weapons, shields, armour and summoning staves: base damage (in the item's own damage types), durability, block and armour rise to that biome's items of the same kind and slot (armour and shields: those made at the same station), and always by at least the step between lands - nothing goes down; a summoning staff's minion becomes as strong as that biome's creatures. Their workbench upgrades start over at quality 1 and then cost what that biome's reference item costs. Properties, sockets, sigils and implicits stay. Equipment with nothing to compare - rings, belts, amulets, trinkets, utility items, capes without armour, tools - gains only item level, unlocking higher property tiers on future rolls; its properties, implicit effects, base stats, durability and quality remain unchanged. One brand per item, and only upward. Corrupted items take a brand too: it changes no property, implicit or socket.",
              "ascends", "ascend", "ascended", "ascension", "возносит", "вознесено", "вознесение", "вознести"),
            T("strike", "Strike", "A vertical melee weapon swing, primary or alternative. Horizontal swings and slams are not strikes, and a sceptre's strike is its Smite. Strike bonuses, strike copies and Critical Echo apply to these hits.", "strike", "strikes", "страйк", "страйка", "страйку", "страйки", "страйков", "страйками"),
            T("slam", "Slam", "An area attack against the ground. Half of its slashing and piercing damage is dealt as blunt instead, and the other half is lost; blunt, elemental and all other damage is dealt in full. Sledges’ ground attacks and alternatives turned into slams gain slam bonuses and aftershocks, are not strikes and never split damage between targets.", "slam", "slams", "слэм", "слэма", "слэму", "слэмы", "слэмов", "слэмами"),
            T("target-distance", "Nearby and distant enemies", "Nearby and distant refer to distance from the attack's origin when it hits. <link=\"proj\">Projectiles</link> retain their launch origin through chains and bounces.", "nearby enemies", "distant enemies"),
            T("accuracy", "Shot accuracy", "Narrows the random spread around the reticle, including additional <link=\"proj\">projectiles</link>, by at most 70%: accuracy beyond 70% adds nothing. It does not aim at enemies or change a <link=\"proj\">projectile</link>'s damage, speed or drop.", "точности выстрела", "точность выстрела", "точности", "точность", "shot accuracy", "accuracy", "precisión del disparo", "precisión de tiro", "precisión", "precisão do tiro", "precisão de tiro", "precisão"),
            T("bow-draw", "Bow draw", "The time a bow takes to reach full draw. Faster draw shortens this time without increasing the strength of a fully drawn shot.", "bow draw", "draw speed", "draw and reload", "скорости натяжения лука", "натяжение лука", "скорости натяжения", "velocidad de tensado del arco", "velocidade de puxada do arco", "bander l'arc", "vitesse pour bander", "tensado del arco", "puxada do arco"),
            T("cooldown", "Ability cooldown", "The waiting time before an ability can trigger again: its base divided by 1 plus every increased cooldown recovery rate, so +100% halves it and nothing takes it to zero. It is separate from loading a crossbow magazine.", "ability cooldown", "cooldown", "перезарядка", "перезарядки", "время восстановления", "temps de recharge", "recharge", "tiempo de reutilización", "tiempo de recarga", "tempo de recarga", "recarga"),
            T("reload", "Crossbow reload", "Reload fills the magazine of <link=\"crossbow\">Crossbows</link>. Additional projectile chance rolls at successful reload completion. Reload speed shortens the reload; crossbow fire rate controls the interval between loaded shots. Cancelling a reload does not grant loaded shots.", "reload", "crossbow reload", "перезарядка арбалета", "перезарядки арбалета", "скорости перезарядки арбалета"),
            T("projectile-volleys", "Projectile volleys", "Bows spread additional arrows around the aimed shot. Crossbows convert additional projectiles into loaded shots in their magazine. Pierce, chain and bounce continue each projectile independently; they do not spend another loaded shot.", "дополнительные стрелы", "дополнительные болты", "урону снарядами", "урона снарядами", "числа стрел при выстреле из лука", "числа болтов при выстреле из арбалета", "Рассеянный залп"),
            T("chain", "Chain", "After hitting a target, a <link=\"proj\">projectile</link> seeks a nearby enemy it has not yet hit. Each chain allows another jump, with reduced damage.", "chain", "переходам снаряда", "переходов снаряда", "переходы снаряда", "цепи снарядов", "цепь снарядов", "цепью снарядов", "cadena", "encadeamento", "ударам по цепи", "golpes em cadeia"),
            T("ricochet", "Bounce", "A <link=\"proj\">projectile</link> bounces off the ground and walls and keeps flying instead of stopping. Each bounce allows one more.", "bounce", "bounces", "ricochet", "ricochets", "рикошет", "рикошета", "рикошеты", "рикошетов", "rebote", "ricochete"),
            T("secondary", "Alternative attacks", "A weapon's alternative attack. A thrown weapon retains this attack type until impact.", "альтернативных атак", "альтернативными атаками", "альтернативные атаки", "secondary attacks", "alternative attack"),
            T("elemental-split", "Elemental damage and ailments", "Elemental damage includes <link=\"fire-damage\">fire</link>, <link=\"frost-damage\">frost</link> and <link=\"lightning-damage\">lightning</link>; <link=\"poison-damage\">poison</link> and <link=\"spirit-damage\">spirit</link> are separate types. Matching damage bonuses add together for each final type, while <link=\"ailment-damage\">ailment damage</link> bonuses affect only the <link=\"ailment\">ailment</link>.",
              "урону огнём", "урону холодом", "урону молнией", "урону горением", "урону отравлением", "урона огнём", "урона холодом", "урона молнией", "урона горением", "урона отравлением",
              "elemental", "elemental damage", "стихийного урона", "стихийный урон", "стихийному урону"),
            T("swimming", "Swimming", "Movement through water without a ship. Swim speed and swimming <link=\"stamina\">stamina</link> costs are separate from <link=\"sailing\">sailing</link> bonuses.", "скорости плавания", "затратам выносливости на плавание", "затрат выносливости на плавание"),
            T("sailing", "Sailing", "Controls a ship's speed and handling while steering. It does not affect the character's <link=\"swimming\">swimming</link> speed.", "скорости корабля", "управляемости корабля"),
            T("small-tailwind", "Minor tailwind", "Periodically rolls the helmsman's chance to give their ship favourable wind. A success refreshes the effect; changing helmsman ends it without changing the world's wind.", "малого попутного ветра", "малый попутный ветер"),
            T("ailment-gauge", "Ailment gauge", "Chill and <link=\"corrosion\">armour break</link> fill the target's ailment gauge, and so do bleeding and poison from ground effects; reaching the <link=\"gauge-threshold\">gauge threshold</link> applies the <link=\"ailment\">ailment</link>. Further hits sustain it, while a pause lets the gauge drain and ends the <link=\"ailment\">ailment</link> when empty.", "шкала недуга", "шкалу недуга", "шкалы недуга", "шкале недуга", "шкала поджога", "шкалу поджога"),
            T("gauge-threshold", "Gauge threshold", "The amount of matching damage needed to fill an <link=\"ailment-gauge\">ailment gauge</link> depends on the target's base health. <link=\"build-up\">Build-up</link> makes the same damage fill more of the gauge.", "порог шкалы", "порога шкалы", "порогу шкалы"),
            T("ailment-clusters", "Ailments and resistances", "Matching damage is required to build an <link=\"ailment\">ailment</link>. <link=\"build-up\">Build-up</link> improves application, <link=\"ailment-damage\">ailment damage</link> improves damage <link=\"fighting\">over time</link>, and duration changes how long the effect lasts; <link=\"resist\">resistances</link> protect against incoming damage.", "накопление", "накопления", "накоплению", "накоплением"),
            T("bomb-return", "Returning fuse", "After exploding, a bomb returns to its thrower and explodes again. Both blasts can hit the owner; the bomb is not returned to the inventory.", "обратный запал", "бомбы после взрыва"),
            T("fall-tree", "Falling damage", "Reduces <link=\"damage-taken\">damage taken</link> from falling. Ordinary reductions share a <link=\"limit\">limit</link>; complete immunity requires an effect that explicitly grants it.", "урону от падения", "урон от падения", "урона от падения", "с любой высоты"),
            T("knife-throw", "Dagger throw", "Replaces a one-handed knife's <link=\"secondary\">alternative attack</link> with a throw. It remains a knife attack but uses <link=\"fighting\">ranged</link> and <link=\"fighting\">throwing</link> bonuses instead of <link=\"fighting\">melee</link> bonuses; without weapon return, the knife stays where it lands.", "бросок кинжала", "бросает кинжал"),
            T("thrown-return", "Returning throw", "Recalls a thrown weapon after a hit or at maximum range; return on kill requires a killing blow. The returning weapon can hit enemies with reduced damage, and its inventory slot remains reserved until it returns.", "возврат оружия", "возврат после убийства", "возвращается полётом"),
            T("death-xp", "Experience lost on death", "Changes how much is lost on death. The world setting counts in levels: the fraction is a share of one level's experience, whole numbers are whole levels, and tree points above what remains are refunded.", "experience lost on death"),
            T("reeling", "Reeling speed", "The speed of pulling in a hooked fish. Bite chance and fishing <link=\"stamina\">stamina</link> costs are separate bonuses.", "reeling speed"),
            T("missing-health", "Missing health", "The difference between maximum and current health. Restoring a share of missing health uses that difference when the hit lands and restores nothing at full health.", "missing health", "недостающего здоровья"),
            T("charged-attack", "Charged attack", "A charge empowers your next released weapon attack and is consumed even on a miss. Charges do not stack or expire. A charge source can charge the attack again only after its cooldown: {charge.source-cooldown} s, a critical hit {charge.source-cooldown.crit} s, counted from the last successful charge. A perfect dodge ignores the cooldown and always charges the attack if a dodge roll charges it for you. Spending a charge does not restart cooldowns, and failed grants do not extend them. All hits and projectiles of the released attack share its charge. Spells can consume it only with Charged Casts. The charge itself grants 25% increased damage; charged-attack nodes add further bonuses.", "Charge your next attack", "charged attacks", "заряженная атака", "заряженной атакой", "заряженные атаки"),
            T("hit-splash", "Hit splash", "Spreads part of the first enemy hit's damage to other <link=\"target-distance\">nearby enemies</link>. <link=\"area\">Area of effect</link> scales its radius; splash cannot trigger itself or roll another <link=\"crit\">critical hit</link>.", "splash damage"),
            T("shield", "Rune shield", "A protective layer that absorbs damage after <link=\"resist\">resistances</link>, before <link=\"block\">block</link> and <link=\"armor\">armour</link>. <link=\"spirit-damage\">Spirit</link> and poison damage bypass it. After a pause without damage, the shield recharges; recharge delay and regeneration control this recovery.", "рунный щит", "рунного щита", "рунному щиту", "рунным щитом", "рунном щите", "энергощит", "энергощита", "энергощиту", "энергощитом", "энергощите", "rune shield"),
            T("glance", "Glancing Blow", "A chance for a creature's hit to deal reduced damage before <link=\"armor\">armour</link>. This reduction combines with other ordinary reductions to <link=\"damage-taken\">damage taken</link>, subject to their shared <link=\"limit\">limit</link>.", "скользящий удар", "скользящего удара", "скользящих ударов", "вскользь", "golpe indirecto", "golpe de raspão", "glancing blow", "glancing blows"),
            T("slide", "Sliding", "Crouching while moving downhill turns into a faster, steerable slide. Sliding spends <link=\"stamina\">stamina</link> as sneaking does.", "скольжение", "скольжения", "скольжению"),
            T("eitr", "Eitr", "The resource spent on magic. <link=\"food\">Food</link> raises its maximum; <link=\"spirit\">Intelligence</link> speeds up its regeneration.", "эйтр", "эйтра", "эйтру", "эйтром", "eitr"),
            T("stamina", "Stamina", "The resource spent on movement, attacks, blocking and tool work. <link=\"food\">Food</link> raises its maximum; <link=\"finesse\">Dexterity</link> speeds up its regeneration.", "выносливость", "выносливости", "восстановление выносливости", "восстановлению выносливости", "восстановления выносливости", "регенерации выносливости", "регенерация выносливости", "vigor", "stamina"),
            T("sprint-attack", "Running blow", "Requires movement on the ground before the attack starts. The released weapon attack retains the condition through impact; <link=\"spells\">spells</link> and indirect damage do not qualify.",
              "удара с разбега", "удар с разбега", "ударом с разбега", "с разбега", "running-blow", "running blow"),
            T("skill-factor", "Skill multiplier", "A random damage multiplier whose midpoint depends on the weapon's governing <link=\"attributes\">attributes</link>. Weapons with two governing <link=\"attributes\">attributes</link> use their average; vanilla weapon skills do not raise this multiplier.", "множитель навыка", "множителя навыка", "множитель навыка своего оружия"),
            T("recent", "Recently", "An event is recent while it falls within the shared recent-event time window. Each condition tracks its <link=\"own\">own</link> named event.", "недавно"),
            T("conditional-affix", "Conditional bonus", "A bonus applies only while its stated condition is met. The character sheet does not include situational damage bonuses in its damage estimate.", "условная прибавка", "условной прибавки", "условные прибавки"),
            T("per-stat-affix", "Bonus from another stat", "A bonus that scales with another stat in whole steps. Incomplete steps grant no additional bonus.", "за каждые", "за каждую ед."),
            T("affix-forms", "Line forms", "Flat bonuses add to the base value. Increased and reduced bonuses add together; final multipliers apply separately and multiply one another.", "от основы", "от итога", "форма строки", "формы строки"),
            T("series", "Combo", "A weapon attack that hits an enemy adds one hit to the Combo, regardless of target count. Combo hits empower later attacks up to the <link=\"limit\">limit</link>; a pause, <link=\"stagger\">stagger</link> or <link=\"spells\">spell</link> cast ends the Combo, while a miss leaves it unchanged.", "звено серии", "звенья серии", "звеньев серии", "за каждое звено серии", "за серию", "пределу серии", "предел серии", "предела серии", "серия ударов", "серии ударов", "удар подряд", "удара подряд", "ударов подряд", "серия", "серии", "серию", "серией", "комбо", "Combo hits", "Combo hit", "Combo limit", "Combo"),
            T("crit", "Critical hit", "A critical hit multiplies the hit's damage. Increased critical chance scales the weapon's base chance; critical damage changes the multiplier separately.",
              "критический удар", "критического удара", "критические удары", "критических ударов", "крит", "крита", "критом", "критов",
              "critical strike", "coups critiques", "golpes críticos", "acertos críticos", "golpe crítico", "critical hit", "critical hits", "critical damage"),
            T("stagger", "Stagger", "Reaching the stagger threshold briefly interrupts the target. The threshold grows with maximum health; a character's maximum <link=\"shield\">rune shield</link> counts toward it too. Stagger <link=\"build-up\">build-up</link> increases progress from hits; general <link=\"ailment\">ailment</link> <link=\"build-up\">build-up</link> does not affect it.", "ошеломление", "ошеломления", "ошеломлению", "стойкость к ошеломлению",
              "оглушающей силе", "оглушающая сила", "оглушающей силы", "оглушающую силу", "оглушающей силе ударов", "оглушающая сила ударов", "оглушающей силы ударов",
              "stagger damage", "накопление оглушения", "накопления оглушения", "накоплению оглушения", "stagger", "staggered"),
            T("stun-chance", "Forced stagger", "A successful roll forces the hit to <link=\"stagger\">stagger</link> its target. This is separate from filling the <link=\"stagger\">stagger</link> gauge; <link=\"lightning-damage\">lightning</link> hits can have an additional stagger chance.",
              "оглушить цель", "принудительное оглушение", "принудительного оглушения", "forced stagger", "déséquilibrer", "aturdir", "aturdimiento", "desequilibrar", "desequilíbrio"),
            T("mastery", "Mastery", "Each reached instance can select one option not already selected from its shared option list. The option grants its effect once; explicitly repeatable options are an exception.", "мастерство", "мастерства", "мастерству", "мастерством", "mastery", "masteries"),
            T("cross", "Crossroads", "A node at the intersection of a road and a circle. It offers a quality-of-life <link=\"mastery\">mastery</link>.", "перекрёсток", "перекрёстка", "перекрёстке", "перекресток", "перекрестка"),
            T("travel", "Travel node", "A road node with a choice of <link=\"might\">Strength</link>, <link=\"finesse\">Dexterity</link> or <link=\"spirit\">Intelligence</link>.", "проходной узел", "проходного узла", "проходной"),
            T("keystone", "Keystone", "A major passive that changes a mechanic and includes a drawback. Final multipliers in that drawback remain separate from increased bonuses.", "ключевой узел", "ключевого узла", "ключевым узлом", "ключевые узлы", "ключевых узлов"),
            T("knowledge-portal", "Knowledge portal", "A gateway into the passive tree. Reaching one activates the other knowledge portals as starting points for connected paths.", "портал знаний", "портала знаний", "порталу знаний", "порталы знаний", "порталов знаний"),
            T("might", "Strength", "{attr.might} Strength also contributes to the <link=\"skill-factor\">skill multiplier</link> of the weapons it governs."),
            T("finesse", "Dexterity", "{attr.finesse} Dexterity also contributes to the <link=\"skill-factor\">skill multiplier</link> of the weapons it governs."),
            T("spirit", "Intelligence", "{attr.spirit} Intelligence also contributes to the <link=\"skill-factor\">skill multiplier</link> of the weapons it governs."),
            T("weight", "Carry weight", "The maximum weight a character can carry without becoming overloaded. Overload prevents <link=\"running\">running</link> and jumping.",
              "переносимый вес", "переносимому весу", "к весу", "грузоподъёмности", "грузоподъёмность", "carry weight"),
            T("parry", "Parry", "A <link=\"block\">block</link> timed just before impact. It uses the shield's parry bonus and can <link=\"stagger\">stagger</link> the attacker. Parrying also costs <link=\"stamina\">stamina</link>.",
              "парирование", "парирования", "парированию", "парированием", "парировании", "бонус парирования", "бонусу парирования", "бонуса парирования", "отбив", "отбива", "отбиве",
              "aparar", "desvio", "parry", "parried"),
            T("parry-reply", "Block and Parry Response", "Returns part of a <link=\"block\">blocked</link> or <link=\"parry\">parried</link> hit to its attacker, separately from <link=\"thorns\">thorns</link>. Other <link=\"parry\">parry</link> bonuses can empower the next attack or cast, or affect <link=\"target-distance\">nearby enemies</link>.",
              "принятого удара возвращается атакующему", "после парирования", "парирование оглушает всех вокруг", "парирование наносит урон шипами"),
            T("block", "Block", "Block power absorbs part or all of an incoming hit; remaining damage passes through. Blocking spends <link=\"stamina\">stamina</link> according to the strength of the hit.",
              "блок", "блока", "блоку", "блоком", "силе блока", "силу блока", "сила блока", "силы блока", "block power", "bloque", "bloco", "bloqueo", "bloquean", "block", "blocked"),
            T("brew", "Mead potency", "Mead potency strengthens a brewed mead; mead duration controls how long it lasts. Brewing bonuses are stored in the bottle and remain after transfer; <link=\"potion-strength\">potion power</link> is separate.", "крепость медовух", "крепости медовух", "крепостью медовух", "крепость медовухи", "крепости медовухи", "длительности медовух", "длительность медовух", "mead potency"),
            T("oil-strength", "Oil potency", "Strengthens the extra <link=\"elemental-split\">elemental damage</link> supplied by an oil. The brewer's bonus is stored in the bottle and then on the oiled weapon, independently of its current owner.", "крепость оружейных масел", "крепости оружейных масел", "крепость масла", "крепости масла", "oil potency"),
            T("oil", "Oils", "Adds extra <link=\"elemental-split\">elemental damage</link> to weapon hits for a limited time. A weapon holds one oil at a time; a new oil replaces the previous one, and some weapon types require a <link=\"mastery\">mastery</link> to accept oils.", "оружейное масло", "оружейного масла", "оружейных масел", "масло", "масла", "маслом"),
            T("potion-strength", "Potion Power", "Strengthens potions made by the alchemist. It does not affect meads or <link=\"oil\">oils</link>.", "сила зелий", "силы зелий", "силе зелий", "силу зелий", "сила зелья", "силы зелья", "силе зелья", "силу зелья", "potion power"),
            T("equipment-mobility", "Equipment mobility", "Reduces the movement penalty from worn <link=\"armor\">armour</link> and held equipment. It cannot grant extra speed when no equipment penalty is present.",
              "equipment ease", "armour ease", "armor ease", "equipment movement speed penalty reduction", "equipment mobility", "штрафа скорости передвижения от экипировки",
              "подвижность в экипировке", "лёгкость снаряжения", "лёгкости снаряжения", "equipment movement penalties"),
            T("block-force", "Knockback power", "The strength with which a <link=\"block\">block</link> pushes its attacker away. It is separate from <link=\"block\">block power</link>, which absorbs damage.", "сила отталкивания", "силы отталкивания", "силе отталкивания", "силу отталкивания"),
            T("parry-adrenaline", "Adrenaline for a parry", "A successful <link=\"parry\">parry</link> adds to the base game's adrenaline meter. Its <link=\"limit\">limit</link>, decay and full-meter effects follow the equipped items and the game's rules.",
              "адреналин за парирование", "адреналина за парирование", "адреналин при парировании", "адреналина при парировании"),
            T("quality", "Item quality", "An item's upgrade level. Upgrading improves its supported properties and requires the appropriate crafting station level, unless a <link=\"mastery\">mastery</link> extends the <link=\"limit\">limit</link>.", "качество", "качества", "качеству", "качеством", "качестве"),
            T("physical", "Physical damage", "Includes slash, pierce and blunt damage. Each type has its own ailment; converted damage keeps growing from the bonuses of its original type as well, while resistances and ailments follow its new type.",
              "physical", "physical damage", "физический урон", "физического урона", "физическому урону", "физическим уроном"),
            T("blunt", "Blunt damage", "A <link=\"physical\">physical damage</link> type that builds <link=\"corrosion\">armour break</link>. <link=\"stagger\">Stagger</link> uses the hit's separate <link=\"stagger-power\">stagger power</link>.",
              "blunt", "blunt damage", "дробящий", "дробящего", "дробящий урон", "дробящего урона", "дробящим уроном"),
            T("slash", "Slash damage", "A <link=\"physical\">physical damage</link> type that can inflict <link=\"bleed\">bleeding</link> by chance. <link=\"bleed\">Bleeding</link> needs both slash damage and a bleeding chance; there is no base chance.",
              "slashing", "slashing damage", "slash", "slash damage", "рубящий", "рубящего", "рубящий урон", "рубящего урона", "рубящим уроном"),
            T("pierce", "Pierce damage", "A <link=\"physical\">physical damage</link> type that can apply <link=\"impale\">impale</link>. Each <link=\"impale\">impale</link> increases the target's <link=\"physical\">physical damage</link> taken.",
              "piercing", "piercing damage", "pierce", "pierce damage", "колющий", "колющего", "колющий урон", "колющего урона", "колющим уроном"),
            T("armor", "Armour", "Reduces damage remaining after <link=\"block\">block</link> and resistances, before <link=\"endurance\">endurance</link> and the <link=\"shield\">rune shield</link>. It absorbs a greater share of smaller hits; <link=\"armour-penetration\">armour penetration</link> ignores part of this protection. Creatures wear armour too: {creature.armour} of the reference weapon damage of their level's land, against physical damage only.",
              "броня", "брони", "броню", "бронёй", "броне", "armour"),
            T("damage-taken", "Damage taken", "Ordinary reductions to incoming hits add together, including <link=\"glance\">glancing blows</link>. Their shared <link=\"limit\">limit</link> prevents complete immunity; <link=\"armor\">armour</link> and <link=\"resist\">resistances</link> provide separate protection.",
              "получаемого урона", "получаемый урон", "получаемому урону", "полученного урона", "dano sofrido", "dano recebido", "daño que recibe", "урону, который получает корабль"),
            T("resist", "Resistances", "Reduces damage of the matching type, up to the <link=\"limit\">limit</link> of {resist.cap}. Every source adds to one sum per type: the passive tree, gear, shields while blocking and status effects such as meads and forsaken powers, each showing its number on the thing itself. Resistance above the limit does nothing unless a mastery uses it; <link=\"resistance-penetration\">resistance penetration</link> can lower effective resistance below zero and increase <link=\"damage-taken\">damage taken</link>.",
              "сопротивления стихиям", "сопротивление стихиям", "сопротивлению стихиям", "сопротивление огню", "сопротивления огню", "сопротивлению огню",
              "сопротивление морозу", "сопротивления морозу", "сопротивлению морозу", "сопротивление яду", "сопротивления яду", "сопротивлению яду",
              "сопротивление молнии", "сопротивления молнии", "сопротивлению молнии", "ко всем стихиям", "elemental resistance", "resistance", "resistances"),
            T("blast-resist", "Blast resistance", "Reduces explosion damage before damage-type <link=\"resist\">resistances</link> apply. It has its <link=\"own\">own</link> <link=\"resist\">resistance</link> <link=\"limit\">limit</link>.",
              "сопротивление взрывам", "сопротивления взрывам", "сопротивлению взрывам"),
            T("evade", "Evasion rating", "Evasion rating gives a chance to avoid an attack or spell hit completely, capped at {evasion.cap} before decay; each successful evasion multiplies the chance against every attacker by {evasion.decay}, resetting after {evasion.decay-reset} without an eligible incoming hit. The cost ranges from {evasion.stamina-cost-min} to {evasion.stamina-cost} of maximum stamina according to the damage that would reach health after blocking, resistances, armour, endurance and rune shields, compared with maximum health; evasion cost reductions and a chance to spend no stamina apply. Damage-over-time ticks cannot be evaded, and a successful passive evasion triggers on-evade effects and interrupts stamina regeneration unless an effect prevents this; a manual dodge roll is a separate action.",
              "evasion rating", "рейтинг уклонения", "рейтинга уклонения", "рейтингу уклонения", "шанс уклониться от удара", "шанса уклониться от удара", "шансу уклониться от удара",
              "уклониться от удара", "chance to evade a hit", "evade a hit", "esquiver un coup", "evadir un golpe", "escapar de um golpe", "escapar a um golpe"),
            T("enemy-accuracy", "Enemy accuracy",
              "Every enemy has accuracy that grows with its <link=\"biome-level\">level</link> and its stars. Against higher accuracy the same <link=\"evade\">evasion rating</link> evades less often, and evasion far below an attacker's accuracy evades nothing.",
              "enemy accuracy", "accuracy of enemies", "точность врагов", "точности врагов", "точность врага", "точности врага"),
            T("thorns", "Thorns", "Automatically deals retaliatory <link=\"pierce\">pierce damage</link> to an attacker. Added damage types can build their matching <link=\"ailment\">ailments</link>.",
              "thorns", "шипы", "шипов", "шипами", "урон шипов", "уроном шипов", "урона шипов", "урону шипов", "накопления прокола шипами", "накоплению прокола шипами"),
            T("fighting", "How you fight", "Bonuses can apply to an attack category rather than a particular weapon. Only hits matching the named category receive the bonus.",
              "melee", "in melee", "ranged", "at range", "shooting", "throwing", "over time"),
            T("biome-level", "Biome level", "<link=\"xp\">Experience</link> from a biome decreases as the character outlevels it. This depends on the biome rather than the enemy; direct passive-point rewards are unaffected.",
              "biome level", "biome levels", "уровень биома", "уровня биома", "уровнем биома"),
            T("build-up", "Build-up", "Makes matching damage apply an <link=\"ailment\">ailment</link> more readily. For <link=\"burn\">burning</link> and <link=\"shock\">shock</link> it enlarges each layer a hit leaves; for <link=\"bleed\">bleeding</link> and <link=\"poison\">poison</link> it increases their chance, and its flat form is a flat chance. Chill and <link=\"corrosion\">armour break</link> still fill a gauge, <link=\"impale\">impale</link> uses an application chance.", "build-up", "build up", "buildup"),
            T("ailment", "Ailment", "An effect applied by matching damage. <link=\"burn\">Burning</link> and <link=\"shock\">shock</link> roll against layers built by recent hits, <link=\"bleed\">bleeding</link> and <link=\"poison\">poison</link> have a chance per hit, chill fills an <link=\"ailment-gauge\">ailment gauge</link>; <link=\"impale\">impale</link> uses <link=\"stacks\">stacks</link>, while <link=\"corrosion\">armour break</link> and <link=\"stagger\">stagger</link> have their <link=\"own\">own</link> accumulation rules.",
              "недуг", "недуга", "недуги", "недугов", "недугам", "недугами", "ailment", "ailments",
              "dolencia", "enfermidade", "altérations", "dolencias", "enfermidades", "aflições"),
            T("impale", "Impale", "<link=\"pierce\">Pierce damage</link> can apply <link=\"stacks\">stacks</link> that increase the target's <link=\"physical\">physical damage</link> taken. <link=\"build-up\">Build-up</link> improves application chance; the <link=\"limit\">limit</link> controls <link=\"stacks\">stack</link> count, and duration controls how long <link=\"stacks\">stacks</link> remain after the last application.",
              "прокол", "прокола", "проколу", "проколом", "проколы", "проколов", "накопление прокола", "накопления прокола", "impale", "impales", "impaled"),
            T("immobilize", "Immobilize",
              "An immobilized enemy cannot move for a short time ({immobilize.duration} s at base). It is applied by chance on hit: from the tree, and natively by Ashlands nature weapons. It is a status of its own, not an ailment: ailment rows do not affect it. Duration rows with the immobilize chip lengthen it; many rows are stronger against immobilized enemies.",
              "обездвиживание", "обездвиживания", "обездвиживанию", "обездвиживанием", "обездвижен", "обездвиженных", "immobilize", "immobilized", "immobilizes"),
            T("limit", "Limit", "The maximum number of a named effect that can exist at once. A limit bonus affects only the effect it names.", "предел", "предела", "пределу", "пределом", "к пределу", "limit", "limits", "stack limit"),
            T("stacks", "Stacks", "Separate applications of an effect that contribute individually up to its <link=\"limit\">limit</link>. They are distinct from progress in a gauge.", "стак", "стака", "стаки", "стаков", "стаками", "stack", "stacks"),
            T("self-ailment", "Ailments on Yourself", "Shortens <link=\"burn\">burning</link>, <link=\"poison\">poison</link>, <link=\"frost\">chill</link> and <link=\"shock\">shock</link> received by the character. The minimum-duration <link=\"limit\">limit</link> still applies.", "длительности недугов на себе", "длительность недугов на себе", "к длительности недугов на себе"),
            T("bleed", "Bleeding", "<link=\"slash\">Slash damage</link> can inflict bleeding by chance; there is no base chance. Bleeding deals {ailment.bleeding.dps-share} of the slash damage of the hit that inflicted it per second for {ailment.bleeding.duration} s, <link=\"fighting\">over time</link> and through <link=\"armor\">armour</link>. Each player keeps their own strongest bleed on a target; an equal or stronger one refreshes it.",
              "bleed", "bleeds", "bleeding", "кровотечение", "кровотечения", "кровотечению", "кровотечением", "накоплению кровотечения", "накопления кровотечения", "урона кровотечения", "hemorragia", "sangrar"),
            T("burn", "Burning", "Every <link=\"fire-damage\">fire</link> hit leaves a layer of flammability on the target for {ailment.layer.duration} s, the larger the more of the target's ailment threshold it dealt; the layers add up to 100%, and each hit ignites with a chance equal to them. Burning deals {ailment.burning.dps-share} of the fire damage of the igniting hit per second for {ailment.burning.duration} s, <link=\"fighting\">over time</link>; each player keeps their own strongest burn on a target. Tar makes a target more flammable, <link=\"wet\">wet</link> less and shortens burning; <link=\"frost\">chill</link> stops its damage while it lasts, and its time keeps running.",
              "burn", "burns", "burning", "ignite", "ignited", "flammability", "воспламеняемость", "воспламеняемости", "горение", "горения", "горению", "горением",
              "поджог", "поджога", "горящим", "горящих", "накоплению горения", "накопления горения",
              "quemaduras", "queimaduras", "en llamas", "em chamas", "en feu"),
            T("poison", "Poison", "<link=\"poison-damage\">Poison damage</link> can poison by chance; there is no base chance, and every full 100% of chance adds a certain poison. Each poison deals {ailment.poison.dps-share} of the poison damage of its hit per second for {ailment.poison.duration} s on its own timer; a player keeps up to {ailment.poison.base-limit} on a target, the poison <link=\"limit\">limit</link> raises that, and a new one replaces the weakest if stronger. <link=\"poison-damage\">Poison</link> is separate from <link=\"elemental-split\">elemental damage</link>.",
              "poisoned", "poisoning", "урона ядом", "урону ядом", "урон ядом", "яд", "яда", "яду", "ядом", "отравленным", "отравленных",
              "отравление", "отравления", "отравлению", "отравлением", "накоплению отравления", "накопления отравления",
              "empoisonnement", "envenenamiento", "envenenamento", "яда от здоровья цели", "яд от здоровья цели", "poison from health"),
            T("execute", "Execute", "A hit that leaves an enemy at or below the execute threshold of its maximum health kills it outright. The row's threshold is for ordinary enemies; magic enemies take three quarters of it, rare enemies half, unique enemies and bosses a third. Execution happens once per hit, never from damage over time, and counts as an ordinary killing blow.",
              "казнь", "казни", "казнит", "казнят", "execute", "executes", "executed", "execution"),
            T("frost", "Chill", "<link=\"frost-damage\">Frost damage</link> fills the chill gauge. Chill slows movement, weakens <link=\"fighting\">over time</link> and stops the damage of <link=\"burn\">burning</link> while it lasts; <link=\"frost-damage\">frost</link>-resistant creatures are protected from the slow.", "chill", "chilled", "freeze", "frozen", "заморозка", "заморозки", "заморозке", "мороз", "мороза", "морозу", "замороженным", "замороженных", "силе и длительности заморозки", "силу и длительность заморозки", "силы и длительности заморозки", "обморожение", "обморожения", "обморожению", "обморожением", "накоплению обморожения", "накопления обморожения", "congelamiento", "congelar", "congelamento"),
            T("fire-frost", "Fire and Frost", "<link=\"burn\">Burning</link> and <link=\"frost\">chill</link> live together. While a target is chilled its burning deals no damage, but the burning's time keeps running; once the chill ends, the burning hurts as usual.", "огонь и мороз", "огня и мороза"),
            T("shock", "Shock", "Every <link=\"lightning-damage\">lightning</link> hit leaves a layer of conductivity on the target for {ailment.layer.duration} s, and each hit shocks with a chance equal to all layers, up to 100%. A shocked target takes {shock.base} more damage from every source and builds up <link=\"stagger\">stagger</link> faster for {shock.duration} s; shock effect raises this, up to {shock.maximum}. Only the strongest shock on a target acts, and it deals no damage itself.", "shock", "shocked", "shocking", "conductivity", "проводимость", "проводимости", "молния", "молнии", "молнией", "разряд", "разряда", "шок", "шока", "шоку", "шоком", "накоплению шока", "накопления шока",
              "силы шока", "сила шока", "силе шока", "raios", "rayos", "éclairs", "elétrico", "eléctrico",
              "shock potency", "shock stagger", "оглушения молнией"),
            T("wet", "Wet", "A status caused by rain or water that affects regeneration and <link=\"cold\">cold</link> protection. It also shortens <link=\"burn\">burning</link>; bonuses involving Wet apply only while that condition is met.", "промокание", "промокания", "сырость", "сырости", "мокрым", "мокрых", "стойкости к сырости", "стойкость к сырости", "mouillées", "mojados", "molhados", "umidade", "humidade"),
            T("cold", "Cold", "An environmental status that slows health and <link=\"stamina\">stamina</link> regeneration. Freezing also damages health; warmth and suitable equipment provide protection.", "холод", "холода", "холоду", "стойкость к холоду", "стойкости к холоду", "cold resistance", "freezing"),
            T("stealth", "Stealth", "Reduces how readily enemies notice a sneaking character. It applies only while crouching.", "скрытность", "скрытности", "скрытностью", "стелсе", "стелс"),
            T("backstab", "Backstab", "Extra damage against an enemy that has not noticed the attacker yet, regardless of attack direction. Weapons carry no backstab bonus of their own: it comes only from sneak attack damage bonuses.",
              "удар в спину", "скрытных атак", "скрытной атаки", "исподтишка", "sneak attack", "attaques furtives", "ataque furtivo", "furtivo"),
            T("onslaught", "Onslaught", "A temporary buff gained on a successful on-kill roll. It improves attacks, casting, movement and <link=\"stamina\">stamina</link> regeneration; Onslaught power strengthens these effects.", "натиск", "натиска", "натиску", "натиском", "силе натиска", "силу натиска", "сила натиска", "силы натиска", "poder de ataque"),
            T("pets", "Pets", "Tamed creatures that act independently. Their attacks use pet damage bonuses, independently of the owner's general damage bonuses.",
              "урону питомцев", "урона питомцев", "урон питомцев", "питомцы", "питомцев", "питомец", "питомца", "питомцам"),
            T("effective-range", "Effective Range", "Bow shots deal full damage up to their effective range. Beyond it, damage first decreases gradually, then falls more steeply to a fifth at the far limit. Increased effective range stretches the entire curve. Crossbows have no effective range: they deal full damage at any distance.", "effective range", "эффективная дальность", "эффективной дальности", "damage falloff"),
            T("minions", "Minions", "Summoned creatures with a limited distance from their owner. Their attacks use minion damage bonuses, independently of pet and general damage bonuses.",
              "урону приспешников", "урона приспешников", "урон приспешников", "приспешники", "приспешников", "приспешник", "приспешника", "приспешникам", "minion damage", "minions", "minion"),
            T("spirit-damage", "Spirit damage", "A damage type separate from <link=\"physical\">physical</link> and <link=\"elemental-split\">elemental damage</link>. It does not fill an <link=\"ailment-gauge\">ailment gauge</link> and bypasses <link=\"shield\">rune shield</link> to damage health.", "spirit", "spirit damage", "урону духом", "урона духом", "урон духом", "dégâts spectraux", "daño espiritual", "dano espiritual"),
            T("conversion", "Damage conversion", "Changes part of one damage type into another before percentage bonuses apply. Converted damage uses the ailments and resistances of its new type and the increases of both its new and its original type, and cannot be converted again; excessive conversion shares are reduced proportionally.", "конвертируется", "конвертация", "конвертации", "конвертацию", "damage conversion"),
            T("area-damage", "Area damage", "Increases damage dealt by player-created explosions. It does not increase their size; that is controlled by <link=\"area\">area of effect</link>.",
              "урону по области", "урона по области", "урон по области", "daño en área", "dano em área", "area damage"),
            T("ailment-damage", "Ailment damage", "Increases damage <link=\"fighting\">over time</link> from <link=\"bleed\">bleeding</link>, <link=\"burn\">burning</link> and <link=\"poison\">poison</link>, separately from the damage of the hit that caused them. It does not affect <link=\"frost\">chill</link>. Old shock-damage bonuses now act as shock effect.",
              "урону недугов", "урона недугов", "урон недугов", "dano de aflições", "ailment damage"),
            T("fist-dash", "Fist dash", "Moves the character toward the aimed target before a charged fist attack, stopping at striking distance. With no target it travels forward a shorter distance; <link=\"area\">area of effect</link> does not change its range.", "рывок кулака", "рывка кулака", "рывком кулака"),
            T("food-extra", "Extra food", "Can add portions when <link=\"food\">food</link> is made or collected from a cooking station, using the original cook's bonus. Successful extra-<link=\"food\">food</link> rolls can repeat through <link=\"extra-yield\">extra yield</link>.",
              "лишней еды при готовке", "лишней еды", "лишняя еда", "extra food"),
            T("fish-treasure", "Catch treasure", "A successful roll replaces the fish with treasure appropriate to the biome. It changes the catch rather than adding another item to it.", "находка в улове", "находки в улове", "catch treasure"),
            T("taming", "Taming", "Gradually makes a wild creature tame while it is calm, fed and near a player. Eligible tamed creatures can breed while well-fed.",
              "приручение", "приручения", "приручению", "прирученных", "прирученные", "приплод", "приплода", "for fed animals"),
            T("ferment", "Fermenting", "Turns a mead base into finished bottles. Fermentation speed uses the bonuses of the player who started the batch.", "брожение", "брожения", "брожению", "закваска", "закваски"),
            T("weak-spot", "Weak spot", "A pickaxe hit reveals a shrinking weak spot on visible ore. Hitting it before it closes deals increased mining damage; bonuses can improve its size, lifetime and count.",
              "weak spot", "weak spots", "precise strike", "слабая точка", "слабой точки", "слабые точки", "слабую точку", "точный удар"),
            T("smelt", "Smelting", "Turns ore into metal bars in a smelter. Kilns instead turn wood into coal; input materials and fuel are consumed as the machine works.", "плавка", "плавки", "плавке", "обжиг", "обжига"),
            T("knockback", "Knockback", "The push delivered by a hit. It does not interrupt attacks by itself; knockdown and nearby pushes require separate effects.", "отбрасывание", "отбрасывания", "отбрасыванию"),
            T("area", "Area of effect", "Increases the size or reach of supported attacks and effects. It does not increase their damage; <link=\"area-damage\">area damage</link> is separate.",
              "area", "area of effect", "область действия", "области действия", "радиус взрыва", "радиусу взрыва", "радиуса взрыва"),
            T("corrosion", "Armour break", "<link=\"blunt\">Blunt</link> hits progressively reduce the target's <link=\"armor\">armour</link>, including for the triggering hit. The reduction is shared on the target and clears after a pause without <link=\"blunt\">blunt</link> hits. Creatures wear armour too, so broken armour makes them take more physical damage.",
              "разрушение брони", "разрушения брони", "разрушению брони", "разрушением брони",
              "накоплению разрушения брони", "накопление разрушения брони", "накопления разрушения брони",
              "armour break", "armor break", "armour broken", "broken armour", "breaks armour", "break armour", "corrosión", "corrosão"),
            T("rested", "Rested", "Resting grants a timed buff whose duration and charges depend on <link=\"comfort\">comfort</link>. Tree bonuses can scale with these charges, and Rested power strengthens those per-charge bonuses.",
              "rested power", "бодрость", "бодрости", "бодростью", "заряд бодрости", "заряда бодрости", "зарядов бодрости",
              "силы бодрости", "сила бодрости", "отдохнувший", "отдохнувшего", "«отдохнувший»", "бонуса «отдохнувший»", "rested",
              "descansado", "reposé", "repos", "reposo", "descanso", "descansava"),
            T("comfort", "Comfort", "Nearby furnishings and shelter determine comfort. Only the strongest furnishing in each supported group counts; comfort increases <link=\"rested\">Rested</link> duration and charges.",
              "комфорт", "комфорта", "комфорту", "комфортом", "уровню комфорта", "уровень комфорта", "уровня комфорта", "уюта", "comfort", "confort"),
            T("nourishment", "Nourishment", "The health, <link=\"stamina\">stamina</link> and <link=\"eitr\">eitr</link> granted by <link=\"food\">food</link>. Cooking bonuses are stored in the finished item and remain after transfer; <link=\"food\">food</link> duration is separate.", "сытность", "сытности", "сытностью", "сытность еды", "сытности еды", "сытности еды своей готовки", "food nourishment", "nutrición de la comida", "nutrição da comida"),
            T("double-meal", "Hearty Meal", "Each meal eaten has a chance to become a Hearty Meal: for its whole duration that portion gives {food.hearty} times its health, <link=\"stamina\">stamina</link> and <link=\"eitr\">eitr</link>. Chances from all sources add up; the strength of a Hearty Meal is fixed. Other active foods, duration and normal fading remain unchanged; the effect persists after reconnecting.",
              "Hearty Meal", "сытная трапеза", "сытной трапезы",
              "накормит вдвое", "удвоенная порция", "двойная порция", "двойной порции", "double meal"),
            T("food", "Food", "Active foods provide health, <link=\"stamina\">stamina</link>, <link=\"eitr\">eitr</link> and healing for a limited time. Their <link=\"nourishment\">nourishment</link> normally fades as they expire.",
              "еда", "еды", "еде", "едой", "трапеза", "трапезы", "силе еды", "силу еды", "силы еды", "блюда", "alimentação", "plats", "plats sur le foyer", "comida"),
            T("food-mastery", "Food masteries", "Turns active <link=\"food\">food</link> values into combat bonuses: health supports <link=\"physical\">physical damage</link>, <link=\"eitr\">eitr</link> supports <link=\"elemental-split\">elemental damage</link>, and <link=\"stamina\">stamina</link> supports attack speed. Each bonus grows in whole steps.",
              "от всей действующей еды", "мастерства еды", "мастерство еды"),
            T("durability", "Durability", "The remaining wear an item or structure can withstand. Equipment can be repaired at a station that supports it.", "прочность", "прочности", "прочностью"),
            T("bonusloot", "Extra-item cascade", "An extra-item roll can repeat after a success, with each repeated chance becoming weaker. Whole guaranteed extras are awarded first; the remaining fractional chance starts the <link=\"craft-cascade\">cascade</link>.",
              "лишнее", "лишнюю", "лишний", "лишних", "лишнего", "лишнюю ягоду", "лишний предмет", "лишней",
              "extra pickup", "extra forage", "extra crop", "extra fish", "extra honey", "extra hide", "extra log", "extra ore",
              "extra resource", "extra bar", "extra oil", "extra meal", "extra bee", "extra-item cascade"),
            T("forestseeds", "Forest seeds", "Chopping eligible trees can drop their seeds. Species-specific bonuses improve the matching seed chance; successful rolls can repeat through <link=\"extra-yield\">extra yield</link>.",
              "лесные семена", "лесных семян", "семя бука", "шишку ели", "шишку сосны", "семя берёзы", "жёлудь",
              "буковая роща", "еловая роща", "сосновый бор", "берёзовая роща", "дубрава",
              "лишнее семя", "лишнего семени", "extra seed", "tree seeds"),
            T("tool-splash", "Tool splash", "Spreads part of a tool hit to nearby resource targets. These secondary hits do not roll their <link=\"own\">own</link> <link=\"extra-yield\">extra yield</link> or add <link=\"series\">Combo</link> hits.",
              "раскола соседних кладок", "раскол соседних кладок", "всплеска по деревьям", "всплеск по деревьям", "mine splash", "chop splash"),
            T("regrowth", "Regrowth", "Picked wild plants become gatherable again after a delay. Regrowth speed shortens this delay at their original location.",
              "скорости отрастания", "скорость отрастания", "regrowth speed"),
            T("mass-pickup", "Mass gathering", "One interaction gathers matching plants and items nearby. Each gathered plant rolls its <link=\"extra-yield\">extra yield</link> separately.",
              "массовый сбор", "массового сбора", "массовому сбору", "recolección masiva", "reunião em massa", "recolha em massa", "for mass gathering"),
            T("fists", "Fists", "Fists include both unarmed attacks and fist weapons such as claws. Fist bonuses apply to both; unarmed bonuses apply only without a weapon.",
              "кулаки", "кулаками", "кулаков", "кулакам", "когти", "когтями", "когтей", "когтям", "fist", "poing", "puño", "punho"),
            T("unarmed", "Unarmed", "Unarmed attacks use empty hands, without a fist weapon. They also count as fists; without a shield they count as dual-wield, and with a shield as one-handed.",
              "unarmed", "bare hands", "bare-handed", "голыми руками", "голых рук", "без оружия", "mains nues", "manos desnudas", "mãos nuas"),
            T("armour-effectiveness", "Armour effectiveness", "Armour effectiveness increases the armour value used to mitigate incoming hits without increasing the displayed armour rating. It does not increase armour-derived damage or other bonuses based on armour.",
              "armour effectiveness", "armor effectiveness", "эффективности брони", "эффективность брони"),
            T("defences", "Defences", "Defences are <link=\"armor\">armour</link>, <link=\"evade\">evasion rating</link> and <link=\"shield\">rune shield</link> together. An increase to defences applies to all three: it joins each one's own increases in one sum and is not a separate multiplier.", "defences", "защит", "защитам", "защитами", "защитах"),
            T("fists-tool", "Fists as a tool", "Allows <link=\"fists\">fists</link> to chop trees and <link=\"bomb-mine\">mine</link> resources using part of their <link=\"physical\">physical damage</link>. Their <link=\"tool-tier\">tool tier</link> determines eligible resources and rises as world bosses are defeated.", "урона кулаков по деревьям и руде", "урон кулаков по деревьям и руде", "урону кулаков по деревьям и руде", "«инструмента» кулаков", "уровень кулаков-инструмента", "уровня кулаков-инструмента", "fist tool tier", "fists as a tool"),
            T("one-handed", "One-handed weapons", "A weapon that leaves the other hand available for a shield. <link=\"fists\">Unarmed attacks</link> count as one-handed while a shield is equipped.",
              "one-handed", "one-handed weapon", "one-handed weapons", "onehanded weapon", "one-handed damage", "одноручное", "одноручным", "одноручного оружия", "одноручное оружие",
              "armes à une main", "arme à une main", "armas de una mano", "arma de una mano", "armas de uma mão", "arma de uma mão"),
            T("dual-wield", "Dual-wield weapons", "A weapon category that occupies both hands as a pair. <link=\"fists\">Unarmed attacks</link> also count as dual-wield when no shield is equipped.",
              "dual-wield", "dual-wield damage", "dual-wielding", "dual wielding", "paired weapon", "paired weapons", "paired weapon damage", "парное", "парным", "парного оружия", "парное оружие",
              "armes jumelées", "arme jumelée", "armas emparejadas", "arma emparejada", "armas emparelhadas", "arma emparelhada"),
            T("two-handed", "Two-handed weapons", "A single weapon that occupies both hands. It cannot be used with a shield and is separate from <link=\"dual-wield\">dual-wield weapons</link>. Bows and crossbows count as two-handed weapons; staves do not.",
              "two-handed", "two-handed weapon", "two-handed weapons", "twohanded weapon", "two-handed damage", "двуручное", "двуручным", "двуручного оружия", "двуручное оружие",
              "armes à deux mains", "arme à deux mains", "armas de dos manos", "arma de dos manos", "armas de duas mãos", "arma de duas mãos"),
            T("sword", "Swords", "A sword uses sword bonuses and its supported grip category. Weapon damage types are determined by the equipped sword.",
              "мечи", "мечами", "мечей", "мечам"),
            T("knife", "Knives", "A knife uses knife bonuses. <link=\"knife-throw\">Dagger throw</link> replaces its <link=\"secondary\">alternative attack</link> only when that <link=\"mastery\">mastery</link> is active.",
              "ножи", "ножами", "ножей", "ножам"),
            T("club", "Clubs", "Maces and hammers use club bonuses. A <link=\"torch\">torch</link> receives these bonuses only with the <link=\"mastery\">mastery</link> that makes it count as a club.",
              "дубины", "дубинами", "дубин", "дубинам"),
            T("axe", "Axes", "An axe can be a weapon or a chopping tool. Bonuses against trees apply to chopping rather than hits against creatures.",
              "топоры", "топорами", "топоров", "топорам", "топор", "топора", "топором", "топорище", "топорный"),
            T("spear", "Spears", "A spear is a weapon whose <link=\"secondary\">alternative attack</link> is a throw. The thrown spear can be picked up or recalled by weapon return.",
              "копья", "копьями", "копий", "копьям"),
            T("polearm", "Polearms", "A polearm has a thrusting attack and an alternative sweeping attack. Polearm bonuses apply to both, while alternative-attack bonuses apply only to the sweep.",
              "древковое", "древковым", "древкового", "древковому"),
            T("bow", "Bows", "A bow fires arrows after drawing. Drawing improves the shot up to full draw, and holding a drawn bow spends <link=\"stamina\">stamina</link>.",
              "луки", "луками", "луков", "лукам"),
            T("crossbow", "Crossbows", "Crossbows have a magazine: additional projectiles become <link=\"loaded-bolts\">loaded bolts</link>, and additional projectile chance is rolled once when a <link=\"reload\">reload</link> finishes. Each shot fires one bolt; holding the attack keeps firing at the <link=\"crossbow-fire-rate\">fire rate</link>, based on the crossbow's own reload time. A saved bolt keeps both the ammunition and the loaded shot.",
              "crossbow", "crossbows", "арбалет", "арбалеты", "арбалета", "арбалетов", "арбалетами", "ballesta", "ballestas", "besta", "bestas"),
            T("arrows", "Arrows and bolts", "Ammunition conservation can prevent consumption; recovery can leave fired ammunition where it lands. <link=\"proj\">Projectile</link> range reduces drop and extends travel distance.",
              "стрела после попадания останется лежать", "дальности полёта стрел и болтов", "дальность полёта стрел и болтов", "возврат стрелы", "возврата стрелы", "arrow recovery", "ammo"),
            T("pickaxe", "Pickaxes", "A mining tool that can also attack creatures. Against creatures, its mining damage becomes <link=\"pierce\">pierce damage</link>.",
              "кирки", "кирками", "кирок", "киркам", "киркой"),
            T("pickaxe-damage", "Pickaxe damage", "Mining damage becomes <link=\"pierce\">pierce damage</link> against creatures. Weapon damage bonuses can affect both uses, but bonuses against ore apply only to mining.", "урона киркой", "урон киркой", "урону киркой", "pioche", "daño del pico", "picareta"),
            T("staff", "Staves", "A magic weapon that spends <link=\"eitr\">eitr</link>. Staff bonuses apply to all staves; school-specific bonuses apply only to the matching magic school.",
              "посохи", "посохами", "посохов", "посохам", "посох", "посоха", "посохом", "посоху"),
            T("spells", "Spells", "Staff attacks and sceptre Smites use spell bonuses instead of <link=\"fighting\">melee</link> or <link=\"fighting\">ranged</link> bonuses; a sceptre swing itself is melee. Casting ends the <link=\"series\">Combo</link> and does not receive <link=\"sprint-attack\">running-blow</link> bonuses.",
              "spell", "spell damage", "magical", "урона чар", "урон чар", "урону чар", "скорости каста", "скорость каста"),
            T("flat-damage", "Flat damage", "Adds damage to the base before the <link=\"skill-factor\">skill multiplier</link> and percentage bonuses. General flat damage uses the hit's main type; flat <link=\"elemental-split\">elemental damage</link> requires an existing <link=\"elemental-split\">elemental</link> component.", "плоский урон", "плоского урона", "плоскому урону", "flat damage"),
            T("fire-chop", "Fire against wood", "Turns part of <link=\"fire-damage\">fire damage</link> into chopping damage when hitting a tree. The required <link=\"tool-tier\">tool tier</link> still applies.", "огонь по дереву", "огня по дереву"),
            T("airborne", "Airborne strike", "A condition met while the character is off the ground. Its bonuses apply only when explicitly granted.", "урона в воздухе", "урон в воздухе", "урону в воздухе", "оглушения в воздухе"),
            T("torch", "Torch", "A light source that can also attack. <link=\"durability\">Durability</link> acts as fuel; torch bonuses can improve its light and fuel use, while club bonuses require a separate <link=\"mastery\">mastery</link>.", "факел", "факела", "факелу", "факелом", "сколько горит факел", "радиус свечения факела", "радиуса свечения факела", "горения факела"),
            T("bomb-echo", "Second blast", "A chance for a bomb to explode again at the same location after a short delay. The echo does not repeat itself or add a <link=\"series\">Combo</link> hit.", "второй взрыв", "эхо взрыва", "эхо взрывов", "второго взрыва", "double blast", "второй взрыв", "второго взрыва"),
            T("bomb-mine", "Mine", "Makes a bomb wait for an enemy instead of exploding on impact. The mine expires after a delay and cannot damage its owner.", "мина", "мины", "миной", "мину", "mines", "minas", "мин"),
            T("bomb-bounce", "Bomb bounce", "Makes a bomb explode on each ground contact. Each bounce reduces the damage of subsequent explosions.", "отскоков снаряда и бомбы", "отскок бомбы", "отскоки бомбы"),
            T("bomb-drop", "Bomb drop", "Automatically drops carried bombs at intervals while airborne. Additional <link=\"proj\">projectiles</link> increase the bombs per drop, and <link=\"reload\">reload</link> speed shortens the interval.",
              "падает случайная бомба", "сброс бомб", "сброса бомб"),
            T("shared-map", "Shared map", "Automatically exchanges explored areas and map pins with nearby mod users. Only one participant needs the <link=\"mastery\">mastery</link>; repeated exchanges have a cooldown.", "общая карта", "общей карты", "обмен картами", "картограф", "мастерство картографа", "exchange explored map"),
            T("skill", "Skill", "A skill here is an ability: a passive from the tree or a power from a boss sigil that fires by itself when its trigger comes, then waits out its cooldown; cooldown recovery rate shortens that wait. Valheim's own skills (swords, running and the rest) are another thing: their growth goes into tree <link=\"xp\">experience</link>, and governing <link=\"attributes\">attributes</link> set weapon damage through the <link=\"skill-factor\">skill multiplier</link>.", "навык", "навыка", "навыку", "навыком", "aptitudes", "умений", "habilidad", "habilidade", "perícia"),
            T("undead", "Undead", "The undead creature category. Category-specific bonuses apply only to creatures classified as undead; damage <link=\"resist\">resistances</link> remain creature-specific.",
              "нежить", "нежити", "нежитью"),
            T("dvergr", "Dvergr", "The dvergr creature category. They normally become hostile when attacked or when their protected property is damaged.", "дверги", "двергов", "двергам", "двергров", "двергр"),
            T("fuling", "Fulings", "The fuling creature category. Bonuses against fulings apply only to matching creatures.", "фулинги", "фулингов", "фулингам"),
            T("mistlands", "Mistlands", "A late-game biome covered in mist. Its <link=\"biome-level\">biome level</link> controls <link=\"xp\">experience</link> scaling there.", "мгливые земли", "мгливых земель", "обитателям мгливых земель"),
            T("plains", "Plains", "The plains biome. Its <link=\"biome-level\">biome level</link> controls <link=\"xp\">experience</link> scaling there.", "равнины", "равнин", "равнинам", "обитателям равнин"),
            T("mountain", "Mountains", "The mountains biome. <link=\"cold\">Freezing</link> protection is normally required, and its <link=\"biome-level\">biome level</link> controls <link=\"xp\">experience</link> scaling there.", "горы", "гор", "горам", "обитателям гор"),
            T("blackforest", "Black Forest", "The Black Forest biome. Its <link=\"biome-level\">biome level</link> controls <link=\"xp\">experience</link> scaling there.", "чёрный лес", "чёрного леса", "тварям чёрного леса", "чёрному лесу"),
            T("boss", "Boss", "A biome's summoned boss. Defeating it can unlock progression; hanging its trophy at the Sacrificial Stones unlocks the corresponding Forsaken power.", "босс", "босса", "боссам", "боссов", "владык", "владыки"),
            T("cart", "Cart", "A wheeled cargo container pulled by a character. Cart-pulling bonuses reduce its effective mass while the character is harnessed to it.",
              "телега", "телеги", "телегу", "телегой", "повозка", "повозки"),
            T("harvest", "Crop", "What the player grew: sown beds (barley, flax, carrots, turnips, onions, kale, potatoes, seeds) and berries or mushrooms the player planted. Crop is part of <link=\"forage\">forage</link>: forage bonuses also apply to crops, crop bonuses apply only to crops.", "урожай", "урожая", "урожаю", "грядки", "грядка", "грядке", "crop", "crops"),
            T("forage", "Forage", "Resources picked up one at a time where they lie: berries, mushrooms and flowers, branches, stones and flint, feathers, tar from a tar pit, sulfur. <link=\"harvest\">Crops</link> are part of forage, so forage bonuses also apply to them. Resources on <link=\"dungeon-loot\">dungeon stands</link> are not forage.", "forage", "foraging", "собирательство", "собирательства", "собирательству", "собранных ресурсов"),
            T("honey-resins", "Honey and resins", "Honey from a beehive, sap from a sap extractor, tar from a tar pit and resin that falls from felled trees and logs. Resin dropped by creatures does not count.", "extra honey and resins", "honey and resins", "лишний мёд и смолы", "лишнего мёда и смол", "мёд и смолы", "мёда и смол", "мёду и смолам"),
            T("stone", "Stone", "Stone and flint gathered from the ground and broken from rocks. Weight bonuses for ore and bars can include it.", "stone", "камень", "камня", "камню"),
            T("coal", "Coal", "Fuel for smelters and the charcoal kiln. Smelting weight bonuses include it.", "coal", "уголь", "угля", "углю"),
            T("game-materials", "Game", "What a hunt brings: hides, pelts, feathers, raw meat and trophies.", "game", "дичь", "дичи"),
            T("linen-thread", "Linen thread", "Thread spun from flax on the spinning wheel.", "linen thread", "льняная нить", "льняной нити", "льняную нить"),
            T("map-reveal", "Map reveal", "The radius around the character in which the map is uncovered while exploring.", "map reveal", "разведка карты", "разведки карты", "for map reveal"),
            T("repair", "Repair", "Repairing worn equipment at a station. The repair radius sets how far from the station an item can be repaired.", "repair", "repairing", "починка", "починки", "починке", "for repairing"),
            T("rune-monolith", "Rune monolith", "A runic stone that guards a zone of its biome. Its zone can be sensed from a distance before it is reached.", "rune monoliths", "rune monolith", "рунный монолит", "рунного монолита", "рунных монолитов", "to rune monoliths"),
            T("own-ship", "Own ship", "A ship built by this character. Bonuses near it apply while swimming close to it.",
              "near your ship", "свой корабль", "своего корабля", "у своего корабля"),
            T("dungeon-loot", "Dungeon loot", "Resources that lie on stands inside dungeons and fortresses and drop when the player interacts with them: surtling, black, molten and frost cores, cave crystals and obsidian, fenris hair, crypt remains, dvergr treasure, charred skulls. A category of its own: forage bonuses do not apply to it.", "dungeon loot", "добыча инстов", "добычи инстов", "добычу инстов"),
            T("execution", "Execution", "Bonuses against enemies on <link=\"low-and-full\">low life</link>. They apply according to the target's health when the hit lands.", "добивание", "добивания", "врагам с низким здоровьем", "по врагам с низким здоровьем"),
            T("stagger-res", "Stagger resistance", "Reduces incoming <link=\"stagger\">stagger</link> <link=\"build-up\">build-up</link> from hits and blocks. Maximum health determines how much <link=\"build-up\">build-up</link> is required to <link=\"stagger\">stagger</link> the character.",
              "устойчивость", "устойчивости", "устойчивости к оглушению", "derribo", "resistência ao desequilíbrio", "resistencia al derribo", "stagger resistance"),
            T("dodge", "Dodge roll", "A player-controlled roll that briefly avoids hits and spends <link=\"stamina\">stamina</link>. <link=\"equipment-mobility\">Equipment movement penalties</link> increase its cost; <link=\"evade\">evasion chance</link> is a separate automatic mechanic.",
              "уклонение", "уклонения", "уклонению", "уворот", "уворота", "перекат", "переката", "dodge roll", "dodge", "esquive", "esquivar", "esquiva"),
            T("proj", "Projectiles", "An attack travelling through the world before impact. <link=\"pierce\">Pierce</link> passes through targets, <link=\"chain\">chain</link> seeks another enemy, and <link=\"projectile-bounce\">surface bounce</link> reflects the projectile with reduced damage. Increased projectile damage adds to the same sum as every other damage increase. A bow or crossbow shot is two parts: projectile and arrow (or bolt) damage raise only the arrow or bolt, bow and crossbow damage only the weapon itself; everything else raises the whole shot.",
              "снаряд", "снаряда", "снаряды", "снарядов", "пробитие", "пробития", "переходов стрелы лука к ближайшему врагу",
              "projectile", "proyectil", "projétil", "projéteis", "arremesso", "lançamento", "lanzamiento", "projéctil",
              "arme de jet"),
            T("xp", "Experience", "Character experience comes from combat only and advances the main passive tree; peaceful work gives <link=\"craft-experience\">craft experience</link> to the crafting tree instead. Death can remove current-level character experience without removing allocated points.", "опыт", "опыта", "опыту", "опытом"),
            T("glide", "Levitation", "Holding jump enables slow flight while <link=\"stamina\">stamina</link> lasts. With low flight unlocked, holding run lowers the character and allows faster movement at a higher <link=\"stamina\">stamina</link> cost.", "парение", "парения", "парению", "парении", "парением", "паришь", "парящий", "полёт", "полёта", "полёте", "низкий полёт", "высокое парение", "левитация", "левитации", "левитацию"),
            T("jump", "Jump height and distance", "Holding jump at the start applies the height bonus; a brief press uses normal height. Jump height also contributes to distance, while jump-distance bonuses affect only distance.", "высоты прыжка", "высота прыжка", "высоте прыжка", "дальности прыжка", "дальность прыжка", "jump height", "jump distance"),
            T("health-regen-ticks", "Health regeneration tick frequency", "Regeneration ticks occur more often and restore proportionally less health per tick. Total health restored per second does not increase. Food and flat regeneration keep their original healing budget, including rune healing and regeneration shared through links.", "health regeneration tick frequency", "частота тиков регенерации здоровья", "частоты тиков регенерации здоровья"),
            T("health-regen", "Health regeneration", "Percentage bonuses scale passive healing supplied by <link=\"food\">food</link>. Flat health regeneration works independently of <link=\"food\">food</link>.",
              "регенерации здоровья", "регенерация здоровья", "регенерацию здоровья", "здоровья в секунду", "santé par seconde", "salud por segundo",
              "saúde por segundo", "regeneração de saúde", "regeneração da saúde", "health regeneration"),
            T("calm", "Out of combat", "A condition reached after a period without dealing or taking a hit. Another hit restarts the waiting period.", "вне боя", "out of combat"),
            T("lifesteal", "Life leech", "Restores a share of health actually removed by a qualifying hit after <link=\"armor\">armour</link> and <link=\"resist\">resistances</link>. Weapon and <link=\"proj\">projectile</link> hits leech only from their physical damage (blunt, slashing, piercing) - the fire, frost, lightning, poison and spirit of an attack restore nothing; <link=\"spells\">spell</link> hits leech from all their damage through <link=\"spells\">spell</link> leech, while indirect damage and resource hits do not qualify. Each hit starts its own leech that restores 2% of maximum health per second until it has given back its share; all leech together restores at most 20% per second and stops at full health.",
              "вампиризм", "вампиризма", "вампиризму", "вампиризмом", "вампиризме", "вампиризму чарами", "вампиризма чарами"),
            T("portal-ore", "Ore through portals", "Allows ore and metal bars through portals after the required <link=\"boss\">boss</link> is defeated. The portal consumes the configured share of transported metal; each metal follows its <link=\"own\">own</link> progression requirement.", "пронос руды", "проноса руды", "проносу руды", "проносом руды", "проносе руды", "ore through portals"),
            T("thrown-ammo", "Ammunition", "Bombs or any thrown ammunition, including thrown meads"),
            T("refund", "Refund", "A chance to preserve each unit that would be consumed by the named action. It is rolled separately for each unit; a guaranteed chance preserves every eligible unit.",
              "не потратить", "spend nothing", "not to spend", "refund", "не потратить стрелу", "chance to save", "шанс сберечь"),
            T("provoke", "Provocation", "Makes an enemy target the provoking character for a limited time after the latest provoking hit. It ends early if that character dies or moves too far away.",
              "provoke", "provoked", "provokes", "provocation", "провокация", "провокации", "спровоцирован", "спровоцированный"),
            T("movement-speed", "Movement speed", "Faster running costs more stamina: every 1% of movement speed above normal adds {run.speed.drain}% to the stamina spent on running. Run cost reductions work against this extra cost too: at any speed, running can be brought down to 15% of its normal cost, but the faster the build, the more reduction that takes. Running skill and armour slowdowns do not count.",
              "movement speed", "скорость передвижения", "скорости передвижения"),
            T("overflow-chance", "Overflowing chance", "A chance that is not capped at 100%. Every full 100% grants one guaranteed extra, and the remainder is the chance of one more: at 150%, one is guaranteed and there is a 50% chance of a second.",
              "overflowing chance", "превосходящий шанс", "превосходящего шанса"),
            T("gain-as-extra", "Damage gained as extra", "Adds another damage type without reducing the original damage. The added damage scales with its new type and can build its matching <link=\"ailment\">ailment</link>; the bonus specifies which source damage supplies it.",
              "gained as extra", "as extra fire", "as extra frost", "as extra lightning", "as extra poison", "as extra spirit", "дополнительный урон стихией"),
            T("stagger-power", "Stagger power", "The amount a hit contributes to the target's <link=\"stagger\">stagger</link> gauge. A full gauge staggers the target; extra damage against <link=\"stagger\">staggered</link> targets requires its <link=\"own\">own</link> bonus.",
              "stagger power", "сила оглушения", "силы оглушения"),
            T("capacity", "Capacity", "Increases the maximum stack size for the named item group in this character's inventory. It does not change other players' <link=\"stacks\">stack</link> sizes or add inventory slots.",
              "bar capacity", "forage capacity", "game capacity", "ammo capacity", "mead capacity", "ore capacity", "wood capacity", "ёмкость", "ёмкости", "stack size"),
            T("save-materials", "Saving materials", "A chance for the named action to complete without consuming its materials. Recipe-level saving preserves the whole recipe, while per-unit conservation rolls separately for each consumed unit.",
              "save", "saves", "сохранить", "сберечь"),
            T("seed", "Seed", "What a crop or sapling is planted from. Placing a plant consumes its seed unless it is saved.", "seed", "seeds", "семя", "семена", "семян"),
            T("extra-yield", "Extra yield", "Awards additional items from the named resource or production action. Whole guaranteed extras are awarded first; remaining resource chance can repeat through the <link=\"bonusloot\">extra-item cascade</link>.",
              "extra", "an extra", "extra loot", "лишняя добыча", "лишней добычи", "extra yield", "extra-yield"),
            T("map-marks", "Map marks", "Sight <link=\"mastery\">masteries</link> mark eligible objects within their detection range on the map and minimap. Temporary marks disappear when the object leaves range or is no longer eligible.",
              "marked on the map", "marked on the map and minimap", "метка на карте", "метки на карте"),
            T("own", "Own", "Identifies the character who made, planted, loaded or started an object or action. Ownership is stored on the relevant object, so owner-specific effects can still apply when another player interacts.",
              "own buildings", "own ships", "own fermenters", "own fermenter", "own hives", "own hive", "own crops",
              "own seedlings", "own armor", "own smelters", "own spinning wheels", "own kills", "own mead",
              "own chest", "ships you built", "ships built by the character", "your own crafting station", "doors you build",
              "light sources you built", "your own cooking", "свои постройки", "своих построек", "own"),
            T("nearby-chests", "Nearby chests", "Allows supported actions to consume materials from accessible nearby containers. The action determines the search centre and range; containers that cannot be opened are excluded.",
              "nearby chests", "from nearby chests", "ближние сундуки", "ближних сундуков"),
            T("item-salvage", "Salvaging items", "Anyone can dismantle equipment at the station that crafts or repairs it: Alt + right-click the item, or use the Salvage tab. It returns 20% of the recipe materials, upgrades included, and the item is consumed. Each lost unit can come back with a profession's chance: Smith for metal, Tanner for leather and hide, Builder for wood, Runecarver for magic materials.",
              "can be salvaged", "salvaged", "разобрать предмет", "salvaging items"),
            T("attributes", "Attributes", "<link=\"might\">Strength</link> raises <link=\"health-regen\">health regeneration</link> and <link=\"weight\">carry weight</link>; <link=\"finesse\">Dexterity</link> raises <link=\"stamina\">stamina</link> regeneration and <link=\"evade\">evasion rating</link>; <link=\"spirit\">Intelligence</link> raises <link=\"eitr\">eitr</link> regeneration and <link=\"shield\">rune shield</link>. Governing attributes also raise weapon damage through the <link=\"skill-factor\">skill multiplier</link>.", "attribute", "attributes", "атрибут", "атрибуты", "атрибутов"),
            T("azurite", "Azurite", "Runecarver's stone. Azurite veins are cut with chisels, not pickaxes: plain veins give azurite, corrupted ones corrupted azurite, divine ones divine azurite. The Azurite Kiln grinds each into its own dust, which the Runecarver's Table turns into runes.", "azurite", "azurite dust", "азурит", "азурита", "азуритовая пыль", "азуритовой пыли"),
            T("rune-crafting", "Rune crafting", "Using a rune on an item: right-click the rune, then left-click the item. Runes add, remove or reroll an item's properties; each property rolls a tier and a value inside that tier.", "rune crafting", "crafting with runes", "rune-crafted", "крафт рунами", "крафта рунами"),
            T("sockets", "Sockets", "Up to three sockets hold sigils. Runic punches change the count by +1 (35%) or -1 (65%), within 0–3; Runecarver bonuses apply. Divine and corrupted punches recolour 1 to all ordinary sockets at random. No punch can be used with installed sigils. Divine sockets strengthen sigils by 50%. The count can fall to zero. A changed socket displays a floating +1 or −1.", "punched socket", "punched sockets", "divine socket", "divine sockets", "пробитое гнездо", "пробитые гнёзда"),
            T("unusual-ore", "Unusual ore", "Each unit of ordinary copper, tin, scrap, silver or flametal mined may come with one unusual ore of the same metal beside it, at a small chance. The unusual ore smelts into a themed alloy for the Runic Anvil.", "unusual ore", "необычная руда", "необычной руды"),
            T("utility-items", "Utility items", "The Wishbone, the Wisplight and the Dvergr lanterns are Magic at most: one prefix and one suffix, rolled from each item's own pool (its detection range, its mist-clearing area, its light and warmth, and a few common rows). They take no sockets and no quality: nothing on them scales with it. A Lord's Brand still raises their item level, which opens higher tiers for the next roll.", "utility item", "utility items", "Wishbone", "Wisplight", "Dvergr lantern", "Dvergr lanterns"),
            T("potential", "Potential", "An item's budget for runic crafting: {potential.max} on every ordinary piece of equipment. Each runic action costs {potential.action} plus the costs of its glyphs (alloys cost no potential); a critical craft costs half. At zero the item still works, but runic crafting is closed. Repairs and workbench upgrades do not restore it. Base jewels have potential too. The <link=\"item-affixes\">property</link> «increased item potential» raises the maximum; the item remembers what it has spent, so a reroll gives potential back only by rolling higher than the value it was spent under.", "potential", "item potential", "потенциал", "потенциала"),
            T("runic-anvil", "Runic Anvil", "A crafting station for alloys and glyphs. Its stock keeps one slot per kind with no limit; upgrades open up to four shared slots, and a Runecarver adds one more of their own. Forging makes the item rare with two prefixes and two suffixes; alloys make the properties of their theme more likely.", "runic anvil", "рунная наковальня", "рунной наковальни"),
            T("phantom-socket", "Phantom socket", "A socket beyond the item's socket limit, opened by the Glyph of the Void. It takes what an ordinary socket takes and stays through punches, reforging and repairs.", "phantom socket", "phantom sockets", "призрачное гнездо", "призрачные гнёзда"),
            T("salvage", "Salvage", "Dismantling a structure returns materials actually paid after construction discounts. <link=\"refund\">Refund</link>-on-dismantle bonuses can restore a share of materials that the structure would otherwise not return.",
              "разбор", "разбора", "разборе"),
        };

        /// <summary>
        /// Starts empty. The string-keyed dictionaries here use the default comparer, which is
        /// ordinal and case-sensitive, so "Mountain Bell" and "mountain bell" are different keys.
        /// Dictionary.Add throws on a key that is already present, while the indexer overwrites it.
        /// Words do repeat in Terms: bomb-echo lists "второй взрыв" and "второго взрыва" twice
        /// each.
        /// </summary>
        private static readonly Dictionary<string, Term> byForm = new Dictionary<string, Term>();

        /// <summary>
        /// Matches one tag, from '&lt;' to the next '&gt;', quotes and attributes included:
        /// &lt;link="reload"&gt;reload&lt;/link&gt; gives two matches and leaves "reload". Unlike
        /// markupRx, this class allows '&lt;' inside, so in "a &lt; b &lt;link=\"x\"&gt;" the match
        /// runs from the first '&lt;' through the tag and takes " b " with it, while markupRx would
        /// match only the tag. A '&lt;' with no later '&gt;' is not matched, and braced
        /// placeholders are never touched.
        /// </summary>
        private static readonly Regex tagRx = new Regex("<[^>]*>", RegexOptions.Compiled);
        /// <summary>
        /// Starts empty and maps a string to a Term, like byForm. With the default comparer, keys
        /// are ordinal and case-sensitive, so "Combo" and "combo" would be separate entries.
        /// Inserting with Add throws on a key that is already present. Terms does repeat some
        /// words, for example "второй взрыв" twice in bomb-echo, so a repeated insert through Add
        /// would throw here too, while the indexer would keep the last Term written.
        /// </summary>
        private static readonly Dictionary<string, Term> srcByForm = new Dictionary<string, Term>();
        /// <summary>
        /// Holds term keys, compared with exact case. Of the three attribute entries, "might",
        /// "finesse" and "spirit", only "might" is listed. None of the three has search words of
        /// its own, and each body begins with a placeholder: {attr.might}, {attr.finesse} or
        /// {attr.spirit}.
        /// </summary>
        private static readonly HashSet<string> TitleNotAForm = new HashSet<string> { "might" };

        /// <summary>
        /// Starts empty, and both its keys and its values are plain strings. Nothing at compile
        /// time ties a stored value to a key that actually exists in Terms, so a misspelt value
        /// would only show up when it is looked up. Keys use the default ordinal, case-sensitive
        /// comparer, so a lookup whose case differs from the stored key misses rather than
        /// matching.
        /// </summary>
        private static readonly Dictionary<string, string> termOfSource = new Dictionary<string, string>();

        // The article each tooltip subject points to.
        private static readonly Dictionary<Subject, string> subjectTerm = new Dictionary<Subject, string>
        {
            { Subject.CurseElements, "gem:curse-elements" },
            { Subject.CursePoison, "gem:curse-poison" },
            { Subject.CurseSpirit, "gem:curse-spirit" },
            { Subject.CurseEnfeeble, "gem:curse-enfeeble" },
            { Subject.CurseTime, "gem:curse-time" },
            { Subject.CurseArmour, "gem:curse-armour" },
            { Subject.CurseStagger, "gem:curse-stagger" },
            { Subject.CurseBreak, "gem:curse-break" },
            { Subject.GroundEffect, "ground-effects" },
            { Subject.Infusion, "infusion" },
            { Subject.InfusedCast, "infusion" },
            { Subject.Falloff, "effective-range" },
            { Subject.Trinket, "trinkets" },
            { Subject.Ring, "trinkets" },
            { Subject.Self, "trinkets" },
            { Subject.Azurite, "azurite" },
            { Subject.AzuriteDust, "azurite" },
            { Subject.Rune, "rune-crafting" },
            { Subject.Socket, "sockets" },
            { Subject.RuneCraft, "rune-crafting" },
            { Subject.ItemPotential, "potential" },
            { Subject.UnusualOre, "unusual-ore" },
            { Subject.SmithEquipment, "smith-equipment" },
            { Subject.TannerEquipment, "tanner-equipment" },
            { Subject.Metal, "item-salvage" },
            { Subject.Leather, "item-salvage" },
            { Subject.Wood, "item-salvage" },
            { Subject.MagicMaterial, "item-salvage" },
            { Subject.Bleeding, "bleed" },
            { Subject.Burning, "burn" },
            { Subject.Poisoning, "poison" },
            { Subject.Chill, "frost" },
            { Subject.Shock, "shock" },
            { Subject.Corrosion, "corrosion" },
            { Subject.Impale, "impale" },
            { Subject.Staggering, "stagger" },
            { Subject.Ailment, "ailment" },
            { Subject.Immobilize, "immobilize" },
            { Subject.VsImmobilized, "immobilize" },
            { Subject.VsCursed, "curse" },
            { Subject.Physical, "physical" },
            { Subject.Slashing, "slash" },
            { Subject.Piercing, "pierce" },
            { Subject.Blunt, "blunt" },
            { Subject.Fire, "fire-damage" },
            { Subject.Frost, "frost-damage" },
            { Subject.Lightning, "lightning-damage" },
            { Subject.Poison, "poison-damage" },
            { Subject.Spirit, "spirit-damage" },
            { Subject.Elemental, "elemental-split" },
            { Subject.Melee, "fighting" },
            { Subject.Ranged, "fighting" },
            { Subject.Spell, "spells" },
            { Subject.Shooting, "fighting" },
            { Subject.Throwing, "fighting" },
            { Subject.Magical, "spells" },
            { Subject.OneHanded, "one-handed" },
            { Subject.TwoHanded, "two-handed" },
            { Subject.TwoHandedMelee, "two-handed" },
            { Subject.Paired, "dual-wield" },
            { Subject.Projectile, "proj" },
            { Subject.Periodic, "fighting" },
            { Subject.Area, "area-damage" },
            { Subject.Thorns, "thorns" },
            { Subject.FedCompanion, "companion-states" },
            { Subject.NearKeeper, "companion-states" },
            { Subject.Stone, "stone" },
            { Subject.Coal, "coal" },
            { Subject.Game, "game-materials" },
            { Subject.Ammo, "arrows" },
            { Subject.ThrownAmmo, "thrown-ammo" },
            { Subject.Thread, "linen-thread" },
            { Subject.Tame, "taming" },
            { Subject.Feed, "taming" },
            { Subject.MapReveal, "map-reveal" },
            { Subject.Repair, "repair" },
            { Subject.MassGather, "mass-pickup" },
            { Subject.Monolith, "rune-monolith" },
            { Subject.InDungeon, "dungeon-loot" },
            { Subject.NearShip, "own-ship" },
            { Subject.OfFortification, "fortification" },
            { Subject.ChargedAttack, "charged-attack" },
            { Subject.FirstLoadedShot, "magazine-position" },
            { Subject.LastLoadedShot, "magazine-position" },
            { Subject.VsFullLife, "low-and-full" },
            { Subject.VsLowLife, "low-and-full" },
            { Subject.VsNear, "target-distance" },
            { Subject.VsFar, "target-distance" },
            { Subject.Block, "block" },
            { Subject.Dodge, "dodge" },
            { Subject.Sneak, "stealth" },
            { Subject.Glide, "glide" },
            { Subject.Jump, "jump" },
            { Subject.Cast, "spells" },
            { Subject.Companion, "companion" },
            { Subject.LinkedAlly, "ally-link" },
            { Subject.Aura, "aura" },
            { Subject.Aftershock, "aftershock" },
            { Subject.Spore, "spore" },
            { Subject.IceCrystal, "ice-crystal" },
            { Subject.Ballista, "ballista" },
            { Subject.Construct, "construct" },
            { Subject.Bell, "mountain-bell" },
            { Subject.Finder, "utility-items" },
            { Subject.Demister, "utility-items" },
            { Subject.SkillBoard, "gem:board" },
            { Subject.Curse, "gem:curse" },
            { Subject.Strike, "strike" },
            { Subject.Slam, "slam" },
            { Subject.PhantomStrike, "phantom-strikes" },
            { Subject.Minion, "minions" },
            { Subject.Skeleton, "minions" },
            { Subject.Pet, "pets" },
        };

        // Leading prepositions and articles in the supported languages.
        private static readonly Regex leadRx = new Regex(
            @"^(?:(?:with|when|while|in|on|at|against|near|for|from|by|during|the|a|an|this|these|your|" +
            @"avec|en|au|aux|à|contre|pendant|sur|le|la|les|l'|" +
            @"con|al|contra|durante|el|los|las|" +
            @"com|em|ao|no|na|nos|nas|o|os|as|" +
            @"с|со|в|во|при|на|по|против|у|от|для|из)" +
            @"(?:\s+|(?<=')))+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Each L.Id call sits inside a lambda, so it runs every time that delegate is invoked, not
        /// once while this field is initialised. The first string of each Group and Sub is that
        /// section's own id. The strings after the lambda name articles by key as plain strings, so
        /// a mistyped key is not a compile error. A key can appear in Catalog, subjectTerm and
        /// Terms at once, and all three must spell it exactly the same.
        /// </summary>
        private static readonly List<Section> Catalog = new List<Section>
        {
            Group("combat", () => L.Id("wiki.group.combat", "How combat works"), new[]
            {
                Sub("combat-dealing", () => L.Id("wiki.group.combat-dealing", "Dealing damage"),
                    "outgoing-damage", "increased-more", "flat-damage", "conversion", "gain-as-extra", "crit",
                    "skill-factor", "physical", "slash", "pierce", "blunt", "elemental-split",
                    "fire-damage", "frost-damage", "lightning-damage", "poison-damage", "spirit-damage",
                    "area-damage", "armour-penetration", "resistance-penetration", "execute",
                    "thorns", "hit-splash", "lifesteal", "overflow-chance"),
                Sub("combat-taking", () => L.Id("wiki.group.combat-taking", "Taking damage"),
                    "incoming-damage", "damage-taken", "defences", "armor", "armour-effectiveness", "resist", "blast-resist",
                    "shield", "endurance", "fortification", "glance", "evade", "enemy-accuracy", "dodge",
                    "block", "parry", "parry-reply", "parry-adrenaline", "block-force", "heavy-armour", "light-armour", "weight"),
                Sub("combat-stagger", () => L.Id("wiki.group.combat-stagger", "Stagger and control"),
                    "stagger", "stagger-power", "stagger-res", "stun-chance", "reeling", "knockback",
                    "immobilize", "provoke"),
                Sub("combat-ailments", () => L.Id("wiki.group.combat-ailments", "Ailments and damage over time"),
                    "ailment", "build-up", "ailment-gauge", "gauge-threshold", "ailment-clusters",
                    "damage-over-time", "ailment-damage", "damage-over-time-multiplier", "damage-over-time-speed",
                    "bleed", "burn", "poison", "frost", "shock", "corrosion",
                    "impale", "wet", "cold", "fire-frost", "self-ailment"),
                Sub("combat-attacks", () => L.Id("wiki.group.combat-attacks", "Attacks and conditions"),
                    "fighting", "strike", "slam",
                    "sprint-attack", "secondary", "charged-attack", "charged-effects-double", "series", "combo-finisher", "consecutive-hits",
                    "low-and-full", "target-distance", "accuracy", "effective-range", "weak-spot", "recent",
                    "missing-health", "airborne", "conditional-affix",
                    "per-stat-affix", "onslaught", "rage", "skill-speed", "phantom-strikes", "phantom-recursion",
                    "spell-echo", "guard-teleport",
                    "aftershock", "ground-effects", "burning-ground", "chilled-ground", "shocked-ground", "poisoned-ground", "infusion", "absorption",
                    "area", "cooldown"),
            }),
            Group("weapons", () => L.Id("wiki.group.weapons", "Weapons and tools"), new[]
            {
                Sub("weapons-melee", () => L.Id("wiki.group.weapons-melee", "Melee weapons"),
                    "one-handed", "two-handed", "dual-wield", "sword", "knife", "club", "axe", "spear", "polearm",
                    "fists", "unarmed", "fist-dash", "torch", "fire-chop", "fists-tool"),
                Sub("weapons-ranged", () => L.Id("wiki.group.weapons-ranged", "Ranged weapons"),
                    "bow", "bow-draw", "crossbow", "crossbow-fire-rate", "reload", "loaded-bolts", "magazine-position", "arrows", "thrown-ammo", "knife-throw", "thrown-return", "proj",
                    "projectile-volleys", "projectile-pierce", "projectile-bounce", "chain", "ricochet"),
                Sub("weapons-magic", () => L.Id("wiki.group.weapons-magic", "Magic"),
                    "staff", "spells", "corruption"),
                Sub("weapons-bombs", () => L.Id("wiki.group.weapons-bombs", "Bombs"),
                    "bomb-echo", "bomb-mine", "bomb-bounce", "bomb-drop", "bomb-return"),
                Sub("weapons-tools", () => L.Id("wiki.group.weapons-tools", "Tools and gathering"),
                    "axe-work-speed", "pickaxe-work-speed", "pickaxe", "pickaxe-damage",
                    "tool-tier", "tool-splash", "harvest", "forage", "fall-tree", "chopping-series", "chopping-series-speed", "chopping-series-window", "extra-yield"),
            }),
            Group("allies", () => L.Id("wiki.group.allies", "Minions, pets and constructs"), new[]
            {
                Sub("allies-minions", () => L.Id("wiki.group.allies-minions", "Minions and pets"),
                    "minions", "pets", "taming", "companion", "companion-states", "ally-link"),
                Sub("allies-constructs", () => L.Id("wiki.group.allies-constructs", "Constructs"),
                    "construct", "ballista", "mountain-bell", "ice-crystal", "spore"),
                Sub("allies-support", () => L.Id("wiki.group.allies-support", "Auras and trinkets"),
                    "aura", "trinkets", "trinket-auras", "linked-adrenaline"),
            }),
            Group("character", () => L.Id("wiki.group.character", "Your character"), new[]
            {
                Sub("character-stats", () => L.Id("wiki.group.character-stats", "Attributes and resources"),
                    "attributes", "might", "finesse", "spirit", "stamina", "eitr",
                    "health-regen", "health-regen-ticks", "calm", "movement-speed", "swimming", "running", "sailing", "small-tailwind", "glide", "jump", "double-jump", "wall-rebound", "slide",
                    "equipment-mobility", "refund"),
                Sub("character-food", () => L.Id("wiki.group.character-food", "Food and rest"),
                    "food", "food-extra", "food-mastery", "nourishment", "double-meal", "rested", "comfort", "brew", "ferment", "potion-strength", "oil", "oil-strength"),
                Sub("character-tree", () => L.Id("wiki.group.character-tree", "Tree and classes"),
                    "mastery", "keystone", "cross", "travel", "skill", "jewel", "knowledge-portal", "ascension",
                    "xp", "death-xp", "limit", "stacks", "affix-forms", "own"),
            }),
            Group("items", () => L.Id("wiki.group.items", "Items and crafting"), new[]
            {
                Sub("items-crafting", () => L.Id("wiki.group.items-crafting", "Crafting"),
                    "crafting-basics", "quality", "extra-quality", "durability", "repair", "salvage", "item-salvage", "capacity", "save-materials", "smelt", "bonusloot"),
                Sub("items-rarity", () => L.Id("wiki.group.items-rarity", "Rarity and affixes"),
                    "rarity", "item-affixes", "utility-items", "item-rarity", "item-quantity", "chest-item-quantity",
                    "chest-item-rarity", "unusual-ore", "dungeon-pickup"),
                Sub("items-runic", () => L.Id("wiki.group.items-runic", "Runes and runic crafting"),
                    "rune-crafting", "potential", "runic-anvil", "azurite", "sockets", "phantom-socket", "smith-equipment", "tanner-equipment", "wood-equipment",
                    "magic-equipment"),
            }),
            Group("world", () => L.Id("wiki.group.world", "World and enemies"), new[]
            {
                Sub("world-scaling", () => L.Id("wiki.group.world-scaling", "Levels and difficulty"),
                    "level-scaling", "biome-level", "boss", "rune-monolith", "dungeon-loot"),
                Sub("world-creatures", () => L.Id("wiki.group.world-creatures", "Creatures"),
                    "undead", "dvergr", "fuling", "mistlands", "plains", "mountain", "blackforest", "cart", "game-materials", "honey-resins", "linen-thread", "stone", "coal", "seed",
                    "forestseeds", "regrowth"),
                Sub("world-travel", () => L.Id("wiki.group.world-travel", "Maps and travel"),
                    "map-reveal", "map-marks", "nearby-chests", "shared-map", "portal-ore", "own-ship",
                    "fish-treasure", "mass-pickup", "stealth", "backstab"),
            }),
            Group("professions", () => L.Id("wiki.group.professions", "Professions and masteries"), new[]
            {
                Sub("professions-craft", () => L.Id("wiki.group.professions-craft", "Craft tree"),
                    "craft-experience", "profession-progress", "profession-task", "craft-points", "quest-follow"),
                Sub("prof-miner", () => L.Id("craft.prof.miner", "Miner"),
                    "profession-work-miner", "craft-cascade", "craft-clean-split", "craft-hidden-vein", "craft-ore-portals", "craft-ore-sight",
                    "craft-precise-strike", "craft-smelted-lode"),
                Sub("prof-smith", () => L.Id("craft.prof.smith", "Smith"),
                    "profession-work-smith", "craft-balanced-blade", "craft-chest-feed", "craft-fitted-plate", "craft-forge-comfort",
                    "craft-master-s-mark", "craft-nearby-chests--weapons-", "craft-salvage", "craft-whetstones"),
                Sub("prof-runecarver", () => L.Id("craft.prof.runecarver", "Runecarver"),
                    "craft-runecarver-mastery"),
                Sub("prof-woodcutter", () => L.Id("craft.prof.woodcutter", "Woodcutter"),
                    "profession-work-woodcutter", "craft-ancient-grain", "craft-clean-felling", "craft-clean-trunk",
                    "craft-guided-fall", "craft-seed-scatter", "craft-steady-series", "craft-stump-breaker",
                    "craft-timber-luck"),
                Sub("prof-builder", () => L.Id("craft.prof.builder", "Builder"),
                    "profession-work-builder", "craft-auto-doors", "craft-careful-builder",
                    "craft-floor-as-roof", "craft-hugin-s-flight", "craft-light-frame",
                    "craft-nearby-chests--building-", "craft-no-bounds", "craft-open-air-bench", "craft-weatherproof"),
                Sub("prof-shipwright", () => L.Id("craft.prof.shipwright", "Shipwright"),
                    "profession-work-shipwright", "craft-anchor", "craft-deep-hold", "craft-harbor-mark",
                    "craft-mending-at-sea", "craft-open-shipyard", "craft-salvage-float", "craft-storm-keel",
                    "craft-weather-sense"),
                Sub("prof-hunter", () => L.Id("craft.prof.hunter", "Hunter"),
                    "profession-work-hunter", "craft-bait", "craft-clean-kill", "craft-field-dressing",
                    "craft-nearby-chests--ammo-", "craft-nearby-chests--supplies-", "craft-pack-hunter",
                    "craft-tracker-s-eye"),
                Sub("prof-armorer", () => L.Id("craft.prof.armorer", "Tanner"),
                    "profession-work-armorer", "craft-auto-repair", "craft-balanced-grip", "craft-fitted-set",
                    "craft-loom-chain", "craft-nearby-chests--armor-", "craft-nearby-chests--equipment-",
                    "craft-padded-fit", "craft-salvage--armor-"),
                Sub("prof-herder", () => L.Id("craft.prof.herder", "Herder"),
                    "profession-work-herder", "craft-any-beast", "craft-any-saddle", "craft-beast-bearer",
                    "craft-beast-portal", "craft-draft-animals", "craft-herd-call", "craft-named-herd",
                    "craft-stable-keeper"),
                Sub("prof-farmer", () => L.Id("craft.prof.farmer", "Farmer"),
                    "profession-work-farmer", "craft-any-soil", "craft-bed-watch", "craft-broad-sowing",
                    "craft-irrigation", "craft-quick-replant", "craft-scarecrow", "craft-tight-beds",
                    "craft-wild-sowing"),
                Sub("prof-cook", () => L.Id("craft.prof.cook", "Cook"),
                    "profession-work-cook", "craft-batch-cook", "craft-double-pot", "craft-fresh-kitchen",
                    "craft-hearth-comfort", "craft-kitchen-bell", "craft-nearby-chests--cooking-", "craft-watchful-cook"),
                Sub("prof-fisher", () => L.Id("craft.prof.fisher", "Fisher"),
                    "profession-work-fisher", "craft-deep-cast", "craft-line-keeper", "craft-native-bait",
                    "craft-quick-haul", "craft-sea-legs", "craft-shoal-sight"),
                Sub("prof-forager", () => L.Id("craft.prof.forager", "Forager"),
                    "profession-work-forager", "craft-cuttings", "craft-double-pick", "craft-forager-s-nose",
                    "craft-night-forager", "craft-snacking", "craft-weightless-forage", "craft-windfall"),
                Sub("prof-beekeeper", () => L.Id("craft.prof.beekeeper", "Beekeeper"),
                    "profession-work-beekeeper", "craft-cosy-hives", "craft-guard-bees", "craft-hive-chain",
                    "craft-honey-stores", "craft-swarm-split", "craft-wildflower-meadow", "craft-winter-hive"),
                Sub("prof-brewer", () => L.Id("craft.prof.brewer", "Mead brewer"),
                    "profession-work-brewer", "craft-aged-mead", "craft-brewmaster-s-eye", "craft-double-batch",
                    "craft-nearby-chests--brewing-", "craft-open-air-cellar", "craft-strong-cask", "craft-taste-test"),
                Sub("prof-pathfinder", () => L.Id("craft.prof.pathfinder", "Pathfinder"),
                    "profession-work-pathfinder", "craft-bound-gear", "craft-double-jump", "craft-field-portal",
                    "craft-night-walker", "craft-portal-web", "craft-quick-mark", "craft-shared-map",
                    "craft-sleep-by-the-fire", "craft-sliding-down-a-slope", "craft-trail-runner", "craft-wall-rebound"),
                Sub("prof-delver", () => L.Id("craft.prof.delver", "Relic seeker"),
                    "profession-work-delver", "craft-belt-lantern", "craft-breadcrumbs", "craft-chest-sight",
                    "craft-dungeon-sight", "craft-every-door", "craft-return-path", "craft-second-sweep",
                    "craft-tidy-pack", "craft-treasure-map"),
                Sub("prof-road3", () => L.Id("craft.prof.road3", "Headhunter"),
                    "craft-rare-sight", "craft-unnamed-mastery"),
            }),
        };

        /// <summary>
        /// Starts empty. Because the field is readonly, the list object itself can never be
        /// replaced, but its contents can still be added to or cleared. A List keeps insertion
        /// order, so the order of its SearchDoc entries is the order in which they were added.
        /// </summary>
        private static readonly List<SearchDoc> docs = new List<SearchDoc>();

        // Tags and {...} placeholders, including the {=...} arithmetic form.
        private static readonly Regex markupRx = new Regex(@"<[^<>]*>|\{=?[a-zA-Z][^{}]*\}", RegexOptions.Compiled);
        /// <summary>
        /// Matches "## " at the start of any line, because (?m) makes '^' match after every '\n' as
        /// well as at the start of the text. The space is required, so "##Heading" does not match,
        /// and neither does "### ", whose third character is '#'. A line ending in "\r\n" still
        /// works, since the '\r' belongs to the line before.
        /// </summary>
        private static readonly Regex headingRx = new Regex(@"(?m)^## ", RegexOptions.Compiled);

        /// <summary>
        /// Each character maps to a string, not to a single char, so a replacement can be longer or
        /// shorter than the character it replaces. Positions found in folded text then do not line
        /// up with the same positions in the source text unless the shift is tracked. The
        /// dictionary starts empty, and keys are exact chars, so the upper- and lower-case forms of
        /// a letter are separate entries.
        /// </summary>
        private static readonly Dictionary<char, string> foldedChars = new Dictionary<char, string>();

        // Search highlight colours.
        private static readonly Color32 MarkFillColor = new Color32(255, 210, 60, 255);
        /// <summary>
        /// Dark ink for text drawn on MarkFillColor. Both colours have alpha 255, so they are fully
        /// opaque.
        /// </summary>
        private static readonly Color32 MarkInkColor = new Color32(27, 19, 5, 255);

        /// <summary>
        /// Every static field initialiser in this part runs, in the order written, before this
        /// body. So Terms, Catalog, subjectTerm and all the regexes are complete when the calls
        /// below start. The language does not fix the order of initialisers across the other parts
        /// of this partial class; it only guarantees that all of them finish before this body runs.
        /// If anything here throws, every later use of Wiki fails with TypeInitializationException
        /// for the rest of the process, not just the part that was being built.
        /// </summary>
        static Wiki()
        {
            // These run after every field initialiser of this part, so Terms, subjectTerm and
            // Catalog already exist when they start. They run in the order written, and
            // reviewedKeys is taken from Terms only after the last of them has finished.
            AddTrinketTerms();
            // Runs second, after AddTrinketTerms has finished. If it throws,
            // AddProfessionWorkTerms and AddGuideTerms never run and the reviewedKeys line is
            // never reached. The exception then ends the type initialiser, and the whole class
            // becomes unusable.
            AddReviewedTerms();
            // Runs third, so it sees whatever state the first two calls left in Terms and the
            // other collections. If it appends to Terms, List keeps insertion order, so those
            // entries come after the written ones and after any the first two calls added.
            AddProfessionWorkTerms();
            // This is the last call before the snapshot. Anything it adds to Terms still reaches
            // reviewedKeys, but a term added by any later code would not.
            AddGuideTerms();
            // ConvertAll copies the keys present at this moment into a new list, so the set is a
            // snapshot. Terms appended to Terms after this line are not in it. It is built after
            // the four calls above so that anything they append to Terms is included; moving it
            // above them would leave those keys out. The HashSet constructor drops repeated keys
            // without throwing, so a key listed twice in Terms gives one entry, and Count can be
            // lower than Terms.Count. Lookups use the default comparer and are case-sensitive.
            reviewedKeys = new HashSet<string>(Terms.ConvertAll(t => t.Key));
        }
    }

}
