/*
 * Stores the glossary's articles and turns mentions of terms in rich text into link tags. It also
 * runs a word search over the articles and colours the words it finds. Articles are added to the
 * shared Terms list, which Find, Mark, Article, Full and the search index all read. Mark and Bind
 * insert links, while Article and Full remove a term's links to itself. Search folds text to
 * lower-case letters without accents, keeps a map back to the original offsets, ranks the matches
 * and cuts a sentence preview around the earliest hit. Results are cached in termOfSource,
 * foldedChars and the per-language docs index; ForgetSearchIndex empties docs so the next search
 * rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PassiveTree
{
    public static partial class Wiki
    {

        /// <summary>
        /// Adds the melee attack gem articles; each text keeps its {gem...} placeholders exactly as
        /// written.
        /// </summary>
        private static void AddMeleeBTerms()
        {
            // The strings after the text are further spellings of the name, English and Russian
            // inflected forms included.
            Terms.Add(T("quake", "Quake", "An attack gem for clubs: a ground slam whose <link=\"aftershock\">aftershock</link> always erupts {gem.tech-quake.delay} s later, {gem.tech-quake.size} times as wide, for {gem.tech-quake.aftershock} of the weapon's damage (the slam itself deals {gem.tech-quake.slam}). Aftershock chance rows overflow into a second aftershock, never more than two. A ring on the ground shows where it comes; allies see it dimmer.", "quake", "quakes", "землетрясение", "землетрясения", "землетрясением"));
            Terms.Add(T("rending-line", "Rending Line", "An attack gem for clubs and pickaxes: the attack sends a ridge of rock {gem.tech-rending-line.length} m along the ground, striking everything on the line once for {gem.tech-rending-line.ridge} of the weapon's damage; where it ends it bursts for {gem.tech-rending-line.burst} within {gem.tech-rending-line.radius} m. A club slams at its feet to start it, a pickaxe keeps its own swing. The ridge stops at a wall or a cliff; range rows lengthen it.", "rending line", "разлом", "разлома", "разломом"));
            Terms.Add(T("bonebreaker", "Bonebreaker", "An attack gem for clubs: the club's own swings build up more <link=\"stagger\">stagger</link>, and the blow that staggers an enemy (or lands on one already staggered) shatters him - everything within {gem.tech-bonebreaker.radius} m of him takes {gem.tech-bonebreaker.burst} of the weapon's damage, the bearer included for {gem.tech-bonebreaker.self} of that burst. That share is a hit the bearer takes: it triggers his effects on being hit, rage included, and his <link=\"shield\">rune shield</link> absorbs it.", "bonebreaker", "костолом", "костолома", "костоломом"));
            Terms.Add(T("polevault", "Polevault", "An attack gem for polearms: it vaults the bearer to the aimed point within {gem.tech-polevault.range} m and lands with the polearm's whole-circle sweep for {gem.tech-polevault.share} of its damage. A ring flashes on the ground at the touch-down. Range rows lengthen the vault; staggered enemies take more from the landing.", "polevault", "прыжок с древком", "прыжка с древком", "прыжком с древком"));
            Terms.Add(T("thunder-thrust", "Thunder Thrust", "An attack gem for polearms: the thrusts stay the weapon's own, and the last thrust of the combo bursts from the tip in an instant cone {gem.tech-thunder-thrust.length} m long and {gem.tech-thunder-thrust.angle} degrees wide along the ground, striking everything in it at once for {gem.tech-thunder-thrust.burst} of the weapon's damage, in the colour of its largest kind of damage. Not a projectile: nothing flies.", "thunder thrust", "громовой выпад", "громового выпада", "громовым выпадом"));
            Terms.Add(T("gale", "Gale", "An attack gem for polearms and fists: a gust in a cone {gem.tech-gale.length} m long and {gem.tech-gale.angle} degrees wide. Every enemy in it takes {gem.tech-gale.share} of the weapon's damage, is pushed {gem.tech-gale.push} times harder than the weapon pushes and builds up {gem.tech-gale.stagger} more stagger; allies in the gust stop burning. The only skill with white wind streaks and no damage colour.", "gale", "порыв", "порыва", "порывом"));
            Terms.Add(T("javelin-burst", "Javelin Burst", "An attack gem for spears: it throws an <link=\"ethereal\">ethereal</link> copy of the spear, the real one staying in hand. The copy flies at {gem.tech-javelin-burst.speed} m/s nearly straight over {gem.tech-javelin-burst.range} m, then falls, sticks into the first enemy or surface for {gem.tech-javelin-burst.stick} of the spear's damage, pulses, and {gem.tech-javelin-burst.fuse} s later bursts for {gem.tech-javelin-burst.burst} of the spear's damage within {gem.tech-javelin-burst.radius} m, drawn in the colour of the spear's largest kind of damage. Projectile pierce rows let it pass through that many enemies before it sticks.", "javelin burst", "взрывной дротик", "взрывного дротика", "взрывным дротиком"));
            Terms.Add(T("rapid-thrusts", "Rapid Thrusts", "An attack gem for spears: while held, a series of {gem.tech-rapid-thrusts.count} quick thrusts at ×{gem.tech-rapid-thrusts.speed} speed, each for {gem.tech-rapid-thrusts.share} of the spear's damage and {gem.tech-rapid-thrusts.cost} of its stamina. The last thrust plays at ×{gem.tech-rapid-thrusts.last-speed}, deals {gem.tech-rapid-thrusts.final}, bursts within {gem.tech-rapid-thrusts.burst} m of the target and <link=\"impale\">impales</link> him for sure. Combo limit rows over the skill add thrusts; the blows are <link=\"channeling\">channelled</link>. Letting go ends the series.", "rapid thrusts", "серия уколов", "серии уколов", "серией уколов"));
            // No spellings follow this text, so only the key and title name this term here.
            Terms.Add(T("heavy-strike", "Mighty Blow", "A skill gem with no weapon of its own: the attack of whatever is in your hands - any weapon, or bare fists - becomes a mighty blow for {gem.tech-heavy-strike.share} of the weapon's damage with ×{gem.tech-heavy-strike.stagger} <link=\"stagger\">stagger</link>, at ×{gem.tech-heavy-strike.speed} speed and for {gem.tech-heavy-strike.cost} of the attack's stamina. It is the first skill gem of every character: the first-gems lesson cuts it, puts it on the board and on a <link=\"skill-buttons\">skill button</link>."));
            Terms.Add(T("disengage", "Disengage", "An attack gem for spears: it shoves every enemy in a cone {gem.tech-disengage.length} m long and {gem.tech-disengage.angle} degrees wide for {gem.tech-disengage.share} of the spear's damage, pushing {gem.tech-disengage.push} times harder, and hops the bearer {gem.tech-disengage.hop} m back. It costs the thrust's stamina ×{gem.tech-disengage.cost} and rests {gem.tech-disengage.rest} s between hops; range rows lengthen the hop.", "disengage", "отскок", "отскока", "отскоком"));
        }

        /// <summary>
        /// Resolves a key to its term, mapping aliases first; the search is linear, and the first
        /// term with an equal key wins.
        /// </summary>
        public static Term Find(string key)
        {
            // The three attribute keys are mapped through StatText to another term key before the
            // search.
            if (key == "might" || key == "finesse" || key == "spirit")
            {
                Stat attribute = key == "might" ? Stat.AttrMight : key == "finesse" ? Stat.AttrFinesse : Stat.AttrSpirit;
                key = StatText.AttrTerm(StatText.Seen(attribute));
            }
            // "bare-hands" is looked up as "unarmed"; any other key is compared exactly.
            return Terms.Find(t => t.Key == (key == "bare-hands" ? "unarmed" : key));
        }
    }
}
