/*
 * Registers the game's help articles on profession work and equipment, and on the raven spells,
 * the raven aura and the movement skills, by appending entries to the shared Terms collection.
 * Every entry is made from an id, a title and a body text; only the raven and movement entries
 * also pass a list of English and Russian names. Body texts point to other entries through link
 * tags that name their ids, so an id and every tag naming it must change together. Numbers mostly
 * appear as braced keys rather than literal values. Both methods only append, and nothing here
 * checks for an id that is already present.
 */
using System.Collections.Generic;

namespace PassiveTree
{
    // Wiki articles for the profession work rules, the equipment classification, the magic
    // equipment bonuses, the raven spells family and the movement skills.
    public static partial class Wiki
    {
        /// <summary>
        /// Adds the equipment classification entries first, then one work entry per profession.
        /// Each work id is "profession-work-" plus a key that need not match the title; for example
        /// "armorer" is titled Tanning work. The three link targets used here (wood-equipment,
        /// smith-equipment and tanner-equipment) are all defined earlier in this same array.
        /// Nothing here links to magic-equipment.
        /// </summary>
        static void AddProfessionWorkTerms()
        {
            // A single AddRange puts the whole block in, in written order. None of these calls
            // passes a fourth argument, so unlike the raven entries they carry no extra lookup
            // names. Their texts hold plain numbers, such as the 60 items an hour and the
            // one-fifth rate, rather than braced keys, so changing those values in play means
            // editing the text by hand.
            Terms.AddRange(new[]
            {
                T("wood-equipment", "Pure-wood equipment",
                  "Equipment whose recipe contains only wood, or wood with materials of no other profession, receives applicable Builder bonuses; the club is Tanner equipment instead. Crafting and upgrading it count as Builder work."),
                T("smith-equipment", "Smith equipment",
                  "Equipment whose recipe uses metals, metal components, stone, flint or obsidian receives Smith bonuses. Mixed recipes also receive applicable bonuses from the other professions whose materials they use."),
                T("tanner-equipment", "Tanner equipment",
                  "Equipment whose recipe uses hides, leather, bone, feathers, linen thread or jute receives Tanner bonuses; bows, crossbows and the club always count as Tanner equipment, whatever they are made of. Mixed recipes also receive applicable bonuses from the other professions whose materials they use."),
                T("magic-equipment", "Runecarver equipment",
                  "Staves and other weapons of the elemental or blood magic skills belong to the Runecarver, whatever their ingredients. Other equipment whose recipe uses refined eitr counts as Runecarver equipment alongside the professions of its metal or hide."),
                T("profession-work-miner", "Mining work",
                  "Destroy ore or stone mining blocks. Hitting a block without destroying it grants no profession XP."),
                T("profession-work-woodcutter", "Woodcutting work",
                  "Fell trees. Each felled tree grants profession XP once; chopping its fallen logs does not."),
                T("profession-work-smith", "Smithing work",
                  "Crafting and upgrading <link=\"smith-equipment\">Smith equipment</link>, fully repairing broken Smith equipment and smelting metal bars count as Smith work. Smelting XP belongs to the player who loaded the ore; beyond 60 bars an hour each further bar gives a fifth of it."),
                T("profession-work-armorer", "Tanning work",
                  "Craft, upgrade and salvage <link=\"tanner-equipment\">Tanner equipment</link>, and spin linen thread. Thread production grants XP to the player who loaded the flax: in full for the first 60 threads an hour, a fifth of it beyond."),
                T("profession-work-builder", "Building work",
                  "Build lasting pieces, repair world damage, dismantle world ruins, and craft or upgrade <link=\"wood-equipment\">pure-wood equipment</link>. Rebuilding with recovered materials does not grant building XP again."),
                T("profession-work-shipwright", "Shipwright work",
                  "Travel at the helm and build ships. Ship construction grants XP only once per current profession stage."),
                T("profession-work-hunter", "Hunting work",
                  "Kill wild boars, deer, necks, wolves, bears, lox, hares, asksvin, hens, seagulls, crows, bats, drakes, voltures, serpents or bonemaws. Other creatures, tamed animals and the guards of a rune monolith do not grant hunting XP."),
                T("profession-work-herder", "Animal husbandry",
                  "Tame animals, raise their offspring to adulthood, and feed hungry tamed animals. Credit follows the recorded keeper; repeated feeding is limited."),
                T("profession-work-farmer", "Farming work",
                  "Harvest mature crops and seed crops that you planted yourself. Planting alone and harvesting another player’s crops do not grant farming XP."),
                T("profession-work-cook", "Cooking work",
                  "Prepare food using recipes or collect cooked, unburnt food from a cooking station. Cooking-station XP belongs to the player who added the raw food."),
                T("profession-work-fisher", "Fishing work",
                  "Fishing work is catching fish with a fishing rod; a fish lying out of the water that was never caught also counts when picked up by hand. Each fish counts once: a caught fish that is dropped and picked up again grants no fishing XP."),
                T("profession-work-forager", "Foraging work",
                  "Foraging work is gathering anything that grows or lies in the wild: berries, mushrooms, thistle and dandelions, as well as branches, stones and flint. Planted crops and pickups inside dungeons do not count as foraging."),
                T("profession-work-beekeeper", "Beekeeping work",
                  "Extract honey from beehives. XP belongs to the player who built the hive; intensive honey collection has diminishing returns."),
                T("profession-work-brewer", "Brewing work",
                  "Collect finished fermentation batches and craft oils. Fermentation XP belongs to the player who started the batch."),
                T("profession-work-pathfinder", "Exploration work",
                  "Exploration XP comes from travelling on foot; flying and gliding count as well, swimming does not. Repeated travel through recently visited terrain grants less XP; teleportation and travel as a passenger do not count."),
                T("profession-work-delver", "Delving work",
                  "Delving XP comes from opening world chests for the first time, from picking up items released by dungeon resource pickups and from taking loot out of dungeon chests. Reopening a chest does not grant XP again."),
            });
        }

        /// <summary>
        /// Adds four entries, one Add call each, in written order. The texts refer to one another
        /// only by name, with no link tags: the movement entry names Raven Flight, and the Raven
        /// Flight entry mentions meta gems and movement skill cooldown recovery.
        /// </summary>
        static void AddRavenTerms()
        {
            // The braced keys follow the form gem.<gem id>.<value>, here all under
            // tech-raven-flight, plus the shared raven.peck-max cap. The body is two string
            // literals joined with +, so it is still a single constant text. The names list gives
            // the English form and Russian case forms (nominative, genitive, instrumental), so the
            // entry can be matched in either language.
            Terms.Add(T("raven-flight", "Raven Flight",
                "A spell gem for any weapon or bare hands: hold it to aim, let go and your body bursts into a flock of ravens that flies up to {gem.tech-raven-flight.range} m to the aimed point in {gem.tech-raven-flight.time} s; the range grows with raven fly speed. Walls stop the flock; in flight you cannot be targeted or hit, but damage over time keeps ticking. Where you land, every raven circling above you, {raven.peck-max} at most, pecks each enemy within {gem.tech-raven-flight.radius} m for {gem.tech-raven-flight.peck} of the weapon’s whole damage, as physical damage - each peck a raven blow and a Pecked charge; the flight spends no raven. "
                + "It costs {gem.tech-raven-flight.cost} eitr and {gem.tech-raven-flight.stamina} stamina and rests {gem.tech-raven-flight.rest} s; the gem's level and cooldown recovery of movement skills shorten the rest. Beside a meta gem it is triggered instead - its eitr paid by the trigger, its stamina and rest its own - and flies to the aimed point.",
                new[] { "raven flight", "полёт ворона", "полёта ворона", "полётом ворона" }));

            // One entry covers three gems, so its keys come from two gem prefixes
            // (spell-muninn-mark, spell-raven-storm), plus shared raven keys for Feather Cloak,
            // which has no range key of its own. {raven.pool-base} stands for how many circling
            // ravens one cancelled hit spends. {raven.sortie.skill} and
            // {gem.spell-raven-storm.sortie} give the two minimum outward distances. Each sentence
            // belongs to one gem, so edit the texts of the three gems separately.
            Terms.Add(T("raven-spells", "Raven spells",
                "Spell gems of Odin's ravens; their blows are raven blows (Pecked charges, the flock's damage). "
                + "Muninn's Mark: Muninn sits on an enemy for {gem.spell-muninn-mark.duration} s; it and the enemies within "
                + "{gem.spell-muninn-mark.radius} m of it are seen - outlined and marked on the map for your group - and your hits against seen enemies have {gem.spell-muninn-mark.crit} increased critical strike chance. "
                + "Muninn remembers every raven blow on it and at the end gives {gem.spell-muninn-mark.share} of them back as one blow, {gem.spell-muninn-mark.per-charge} more for every Pecked charge on it, and takes the charges. "
                + "Raven Storm: aimed at an enemy, every raven circling above you pecks it every {gem.spell-raven-storm.every} s for {gem.spell-raven-storm.duration} s, each peck striking the enemies within {gem.spell-raven-storm.radius} m of it too; "
                + "aimed at the ground, they dive in a stream onto the enemies round the point; held, it is cast again and again. Every peck and dive spends one raven circling above you - it flies off and comes back by its fly speed - so more ravens and a faster flight mean more pecks. "
                + "Feather Cloak: for {gem.spell-feather-cloak.duration} s a hit that would land on you spends {raven.pool-base} circling ravens instead and misses; there is no limit but the ravens. "
                + "Raven Storm uses the weapon’s whole damage, dealt as physical damage: split like the weapon’s own physical damage, pierce if it has none. "
                + "Linked Borrowed supports can add other types. Feather Cloak sends ravens at least {raven.sortie.skill} m outward. Raven Storm sends them at least {gem.spell-raven-storm.sortie} m.",
                new[] { "raven spells", "raven spell", "заклинания воронов", "заклинаний воронов" }));

            // All of the aura's numbers come from gem.aura-murder keys. The "twice as much if it
            // died Pecked" rule is written as fixed text, not as a key, so the factor of two does
            // not follow any value change.
            Terms.Add(T("murder", "Murder",
                "An aura gem of the ravens: it reserves eitr and spends no raven. Every raven circling above you gives you {gem.aura-murder.armour} armour, {gem.aura-murder.regen} increased eitr regeneration and {gem.aura-murder.run} increased movement speed. "
                + "The circling ravens eat the corpses within {gem.aura-murder.radius} m of you, one corpse a raven every {gem.aura-murder.every} s: each heals you for {gem.aura-murder.life} of your maximum health, twice as much if it died Pecked, and is consumed - no corpse spell can use it then.",
                new[] { "murder", "чёрная стая", "чёрной стаи", "чёрной стаей" }));

            // The five eitr cost keys are listed in the same order as the five spell names before
            // them (Lightning Step, Frost Glide, Ember Rush, Bone Swap, Updraft). Likewise, the
            // four trigger targets (aimed point, facing, up where you stand, nearest minion)
            // follow that order with Raven Flight set aside. Reordering the names without
            // reordering the keys would attach each cost to the wrong skill. Earth Dive and
            // Grapnel Bolt cost stamina, and no cost key is given for them. Bone Swap and Grapnel
            // Bolt have no number in their texts.
            Terms.Add(T("movement-skills", "Movement skills",
                "Skill gems that move you, all with the tag and chip Movement: range and cooldown rows for movement skills reach every one. "
                + "Lightning Step, Frost Glide, Ember Rush, Bone Swap and Updraft (like Raven Flight) are spells: they cost eitr ({gem.tech-lightning-step.cost}, {gem.tech-frost-glide.cost}, {gem.tech-ember-rush.cost}, {gem.tech-bone-swap.cost}, {gem.tech-updraft.cost}), and beside a meta gem "
                + "they are triggered with any weapon - to the aimed point, along the facing, up where you stand, or to the minion nearest the aim. Earth Dive and Grapnel Bolt are attacks and cost stamina. "
                + "Lightning Step (lightning staves) - a blink to a point in sight within {gem.tech-lightning-step.range} m, striking the enemies at both ends; "
                + "Frost Glide (frost staves) - a {gem.tech-frost-glide.length} m slide on a strip of ice that chills; "
                + "Updraft (bows, crossbows) - a gust throws you {gem.tech-updraft.height} m up and you fall slowly to shoot; "
                + "Ember Rush (torch) - {gem.tech-ember-rush.duration} s of fast running that costs far less stamina, leaving flames; "
                + "Bone Swap (summoning staves) - you and a minion change places. "
                + "Earth Dive (two-handed clubs) - you travel underground up to {gem.tech-earth-dive.range} m and burst out; "
                + "Grapnel Bolt (crossbows) - a bolt on a line pulls you to where it hits, or only strikes an enemy.",
                new[] { "movement skills", "movement skill", "навыки передвижения", "навыков передвижения", "навык передвижения" }));
        }
    }
}
