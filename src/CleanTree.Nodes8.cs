/*
 * Registers one batch of passive-tree nodes by calling Tree.AddNode once per node, giving each an
 * id, a display name, a size, a branch, a 2D position and its stat modifiers. Each node then gets
 * the same four follow-up assignments: Extra is set to null, and an icon key, a category and a
 * list of search terms are set. Nodes are set up in their own brace blocks, so the local name node
 * can be reused and no state passes from one block to the next. In every block the first
 * TopicTerms entry matches Category, and the second is that category's Russian rendering.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Adds nodes own9471 to own9488 and then a second group from own9513 to own9540; no two
        /// blocks here share an id. Names do repeat, for example three nodes are all called Lasting
        /// Resolve, so the id is what tells nodes apart.
        /// </summary>
        static void Nodes8()
        {
            {
                // Small Armour node in War; it pairs with own9478 below. Simple modifiers are
                // passed as (Stat, value) tuples, and no tuple in this method sets Overs or Form.
                // Values for the Pct stats are written as fractions such as .06f.
                Node node = Tree.AddNode("own9471", "Armour", NodeSize.Small, Branch.War, new Vector2(-998, -505),
                    (Stat.ArmorPct, .06f));
                // Every block in this method sets Extra to null explicitly, so none of these nodes
                // carries an Extra value.
                node.Extra = null;
                node.Icon = "v2:armour";
                node.Category = "Armour";
                // Search terms hold the category text plus its Russian rendering; some later nodes
                // add lowercase terms that match their Overs subjects.
                node.TopicTerms = new List<string> { "Armour", "Броня" };
            }

            {
                // Sits at (-70, -1020), the mirror across x = 0 of own9478 at (70, -1020); both
                // are Flesh Armour nodes.
                Node node = Tree.AddNode("own9472", "Armour", NodeSize.Small, Branch.Flesh, new Vector2(-70, -1020),
                    (Stat.ArmorPct, .06f));
                node.Extra = null;
                node.Icon = "v2:armour";
                node.Category = "Armour";
                node.TopicTerms = new List<string> { "Armour", "Броня" };
            }

            {
                // The Wind shot-accuracy node at (936, -612) mirrors the War Armour node own9477
                // at (-936, -612).
                Node node = Tree.AddNode("own9473", "Shot accuracy", NodeSize.Small, Branch.Wind, new Vector2(936, -612),
                    (Stat.AccuracyPct, .04f));
                node.Extra = null;
                node.Icon = "v2:bow";
                node.Category = "Bows";
                node.TopicTerms = new List<string> { "Bows", "Луки" };
            }

            {
                // Two tuples give a combined node of .03f evasion rating and .05f shield. The
                // Mistveil notable below uses 2.5 times each value.
                Node node = Tree.AddNode("own9474", "Evasion and rune shield", NodeSize.Small, Branch.Toil, new Vector2(918, 449),
                    (Stat.EvasionRatingPct, .03f), (Stat.ShieldPct, .05f));
                node.Extra = null;
                node.Icon = "v2:composite-evasion-rune";
                node.Category = "Evasion and Rune Shield";
                node.TopicTerms = new List<string> { "Evasion and Rune Shield", "Уклонение и рунный щит" };
            }

            {
                // Eitr regeneration of .08f; the Wellspring of Mimir notable gives .20f, which is
                // 2.5 times as much.
                Node node = Tree.AddNode("own9475", "Eitr regeneration", NodeSize.Small, Branch.Eitr, new Vector2(62, 1117),
                    (Stat.EitrRegenPct, .08f));
                node.Extra = null;
                node.Icon = "v2:eitr";
                node.Category = "Eitr";
                node.TopicTerms = new List<string> { "Eitr", "Эйтр" };
            }

            {
                // Steel effect-duration node that also adds stagger resistance. It has the same
                // name as own9482 and the notable own9488, but the values differ between the small
                // and notable versions.
                Node node = Tree.AddNode("own9476", "Lasting Resolve", NodeSize.Small, Branch.Steel, new Vector2(-848, 571),
                    (Stat.EffectDurationPct, .08f), (Stat.StaggerResistPct, .04f));
                node.Extra = null;
                node.Icon = "v2:effect-duration";
                node.Category = "Effect Duration";
                node.TopicTerms = new List<string> { "Effect Duration", "Длительность эффектов" };
            }

            {
                // The War Armour node at (-936, -612), paired with own9473 on the opposite side.
                Node node = Tree.AddNode("own9477", "Armour", NodeSize.Small, Branch.War, new Vector2(-936, -612),
                    (Stat.ArmorPct, .06f));
                node.Extra = null;
                node.Icon = "v2:armour";
                node.Category = "Armour";
                node.TopicTerms = new List<string> { "Armour", "Броня" };
            }

            {
                // Flesh Armour at (70, -1020), the partner of own9472.
                Node node = Tree.AddNode("own9478", "Armour", NodeSize.Small, Branch.Flesh, new Vector2(70, -1020),
                    (Stat.ArmorPct, .06f));
                node.Extra = null;
                node.Icon = "v2:armour";
                node.Category = "Armour";
                node.TopicTerms = new List<string> { "Armour", "Броня" };
            }

            {
                // Wind accuracy at (998, -505), which mirrors the War Armour node own9471 at
                // (-998, -505).
                Node node = Tree.AddNode("own9479", "Shot accuracy", NodeSize.Small, Branch.Wind, new Vector2(998, -505),
                    (Stat.AccuracyPct, .04f));
                node.Extra = null;
                node.Icon = "v2:bow";
                node.Category = "Bows";
                node.TopicTerms = new List<string> { "Bows", "Луки" };
            }

            {
                // Toil evasion-and-shield node at (848, 571), with the same stats as own9474; it
                // mirrors the Steel node own9482.
                Node node = Tree.AddNode("own9480", "Evasion and rune shield", NodeSize.Small, Branch.Toil, new Vector2(848, 571),
                    (Stat.EvasionRatingPct, .03f), (Stat.ShieldPct, .05f));
                node.Extra = null;
                node.Icon = "v2:composite-evasion-rune";
                node.Category = "Evasion and Rune Shield";
                node.TopicTerms = new List<string> { "Evasion and Rune Shield", "Уклонение и рунный щит" };
            }

            {
                // Eitr regeneration at (-62, 1117), the mirror of own9475 at (62, 1117).
                Node node = Tree.AddNode("own9481", "Eitr regeneration", NodeSize.Small, Branch.Eitr, new Vector2(-62, 1117),
                    (Stat.EitrRegenPct, .08f));
                node.Extra = null;
                node.Icon = "v2:eitr";
                node.Category = "Eitr";
                node.TopicTerms = new List<string> { "Eitr", "Эйтр" };
            }

            {
                // Second small Lasting Resolve, placed at (-918, 449) opposite own9474 at (918,
                // 449).
                Node node = Tree.AddNode("own9482", "Lasting Resolve", NodeSize.Small, Branch.Steel, new Vector2(-918, 449),
                    (Stat.EffectDurationPct, .08f), (Stat.StaggerResistPct, .04f));
                node.Extra = null;
                node.Icon = "v2:effect-duration";
                node.Category = "Effect Duration";
                node.TopicTerms = new List<string> { "Effect Duration", "Длительность эффектов" };
            }

            {
                // Notable built from an explicit List<Mod> because its modifier needs Overs. The
                // one Mod lists two subjects together in a single Overs array, unlike own9532,
                // which splits its subjects into separate Mods.
                Node node = Tree.AddNode("own9483", "Forged Hauberk", NodeSize.Notable, Branch.War, new Vector2(-1080, -620),
                    new List<Mod> { new Mod(Stat.ArmorPct, .10f) { Overs = new[] { Subject.FromEquipped, Subject.ItemBody } } });
                node.Extra = null;
                node.Icon = "v2:armour";
                node.Category = "Armour";
                // Adds English and Russian terms for the equipped and body-armour subjects, so
                // searches for those subjects can also find this node.
                node.TopicTerms = new List<string> { "Armour", "Броня", "from equipped", "от надетого", "body armour", "нагрудник" };
            }

            {
                // Notable Armour and stagger resistance. The small nodes give .06f and .04f; here
                // .15f and .10f are each 2.5 times those values.
                Node node = Tree.AddNode("own9484", "Unbent Oak", NodeSize.Notable, Branch.Flesh, new Vector2(0, -1080),
                    (Stat.ArmorPct, .15f), (Stat.StaggerResistPct, .10f));
                node.Extra = null;
                node.Icon = "v2:armour";
                node.Category = "Armour";
                node.TopicTerms = new List<string> { "Armour", "Броня" };
            }

            {
                // Mixes an accuracy Mod with no Overs and a .35f damage Mod limited to
                // Subject.Bows. The List<Mod> form is needed because of that second Mod.
                Node node = Tree.AddNode("own9485", "Raven's Eye", NodeSize.Notable, Branch.Wind, new Vector2(1080, -623),
                    new List<Mod>
                    {
                        new Mod(Stat.AccuracyPct, .10f),
                        new Mod(Stat.DamagePct, .35f) { Overs = new[] { Subject.Bows } }
                    });
                node.Extra = null;
                node.Icon = "v2:bow";
                node.Category = "Bows";
                // The extra terms bow and with bows are English only, with no Russian counterpart.
                node.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows" };
            }

            {
                // Mistveil gives .075f evasion and .125f shield, which is 2.5 times the .03f and
                // .05f on the small Toil composite nodes.
                Node node = Tree.AddNode("own9486", "Mistveil", NodeSize.Notable, Branch.Toil, new Vector2(935, 540),
                    (Stat.EvasionRatingPct, .075f), (Stat.ShieldPct, .125f));
                node.Extra = null;
                node.Icon = "v2:composite-evasion-rune";
                node.Category = "Evasion and Rune Shield";
                node.TopicTerms = new List<string> { "Evasion and Rune Shield", "Уклонение и рунный щит" };
            }

            {
                // Sits on the x = 0 axis at (0, 1247), between the two small Eitr nodes at x = -62
                // and x = 62.
                Node node = Tree.AddNode("own9487", "Wellspring of Mimir", NodeSize.Notable, Branch.Eitr, new Vector2(0, 1247),
                    (Stat.EitrRegenPct, .20f));
                node.Extra = null;
                node.Icon = "v2:eitr";
                node.Category = "Eitr";
                node.TopicTerms = new List<string> { "Eitr", "Эйтр" };
            }

            {
                // Notable Lasting Resolve: .20f duration and .10f stagger resistance, which is 2.5
                // times the small nodes' .08f and .04f.
                Node node = Tree.AddNode("own9488", "Lasting Resolve", NodeSize.Notable, Branch.Steel, new Vector2(-935, 540),
                    (Stat.EffectDurationPct, .20f), (Stat.StaggerResistPct, .10f));
                node.Extra = null;
                node.Icon = "v2:effect-duration";
                node.Category = "Effect Duration";
                node.TopicTerms = new List<string> { "Effect Duration", "Длительность эффектов" };
            }

            {
                // Start of the second id group. War health regeneration at (-669, -223), the
                // mirror of the Wind damage node own9521 at (669, -223).
                Node node = Tree.AddNode("own9513", "Health regeneration", NodeSize.Small, Branch.War, new Vector2(-669, -223),
                    (Stat.HealthRegenPct, .06f));
                node.Extra = null;
                node.Icon = "v2:health";
                node.Category = "Health";
                node.TopicTerms = new List<string> { "Health", "Здоровье" };
            }

            {
                // Wind evasion at (528, -468), opposite the War stagger node own9519 at (-528,
                // -468).
                Node node = Tree.AddNode("own9515", "Evasion", NodeSize.Small, Branch.Wind, new Vector2(528, -468),
                    (Stat.EvasionRatingPct, .03f));
                node.Extra = null;
                node.Icon = "v2:evasion";
                node.Category = "Evasion";
                node.TopicTerms = new List<string> { "Evasion", "Уклонение" };
            }

            {
                // Eitr shield recharge at (141, 691), opposite the Spark spell node own9523 at
                // (-141, 691).
                Node node = Tree.AddNode("own9517", "Rune shield recharge", NodeSize.Small, Branch.Eitr, new Vector2(141, 691),
                    (Stat.ShieldRegenPct, .05f));
                node.Extra = null;
                node.Icon = "v2:rune-shield";
                node.Category = "Rune Shield";
                node.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
            }

            {
                // AilmentBuildPct applies only under Subject.Staggering, which is why the
                // List<Mod> form is used; the extra term stagger matches that subject.
                Node node = Tree.AddNode("own9519", "Stagger power", NodeSize.Small, Branch.War, new Vector2(-528, -468),
                    new List<Mod> { new Mod(Stat.AilmentBuildPct, .16f) { Overs = new[] { Subject.Staggering } } });
                node.Extra = null;
                node.Icon = "v2:stagger";
                node.Category = "Stagger";
                node.TopicTerms = new List<string> { "Stagger", "Оглушение", "stagger" };
            }

            {
                // Unconditional DamagePct with no Overs, even though the icon and category say
                // projectiles.
                Node node = Tree.AddNode("own9521", "Damage", NodeSize.Small, Branch.Wind, new Vector2(669, -223),
                    (Stat.DamagePct, .08f));
                node.Extra = null;
                node.Icon = "v2:projectiles";
                node.Category = "Projectiles";
                node.TopicTerms = new List<string> { "Projectiles", "Снаряды" };
            }

            {
                // Spell damage limited to Subject.Spell by Overs. The terms spell and with spells
                // follow the same pattern as the bow terms on Raven's Eye.
                Node node = Tree.AddNode("own9523", "Spell damage", NodeSize.Small, Branch.Spark, new Vector2(-141, 691),
                    new List<Mod> { new Mod(Stat.DamagePct, .06f) { Overs = new[] { Subject.Spell } } });
                node.Extra = null;
                node.Icon = "v2:spell";
                node.Category = "Spells";
                node.TopicTerms = new List<string> { "Spells", "Заклинания", "spell", "with spells" };
            }

            {
                // Second War health-regeneration node at (-788, -238), opposite own9533 at (788,
                // -238).
                Node node = Tree.AddNode("own9525", "Health regeneration", NodeSize.Small, Branch.War, new Vector2(-788, -238),
                    (Stat.HealthRegenPct, .06f));
                node.Extra = null;
                node.Icon = "v2:health";
                node.Category = "Health";
                node.TopicTerms = new List<string> { "Health", "Здоровье" };
            }

            {
                // Flesh composite node giving .06f armour and .03f evasion; its mirror is own9532
                // at (190, -770).
                Node node = Tree.AddNode("own9526", "Armour and evasion", NodeSize.Small, Branch.Flesh, new Vector2(-190, -770),
                    (Stat.ArmorPct, .06f), (Stat.EvasionRatingPct, .03f));
                node.Extra = null;
                node.Icon = "v2:composite-armour-evasion";
                node.Category = "Armour and Evasion";
                node.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };
            }

            {
                // Wind evasion at (600, -563). Its partner own9531 sits at (-600, -564), so the
                // pair is one unit apart on y rather than exact mirrors.
                Node node = Tree.AddNode("own9527", "Evasion", NodeSize.Small, Branch.Wind, new Vector2(600, -563),
                    (Stat.EvasionRatingPct, .03f));
                node.Extra = null;
                node.Icon = "v2:evasion";
                node.Category = "Evasion";
                node.TopicTerms = new List<string> { "Evasion", "Уклонение" };
            }

            {
                // Toil composite at (762, 220), opposite Spell Precision own9536 at (-762, 220).
                Node node = Tree.AddNode("own9528", "Evasion and rune shield", NodeSize.Small, Branch.Toil, new Vector2(762, 220),
                    (Stat.EvasionRatingPct, .03f), (Stat.ShieldPct, .05f));
                node.Extra = null;
                node.Icon = "v2:composite-evasion-rune";
                node.Category = "Evasion and Rune Shield";
                node.TopicTerms = new List<string> { "Evasion and Rune Shield", "Уклонение и рунный щит" };
            }

            {
                // Eitr shield recharge at (188, 801). Its Spark partner own9535 is at (-188, 802),
                // one unit apart on y.
                Node node = Tree.AddNode("own9529", "Rune shield recharge", NodeSize.Small, Branch.Eitr, new Vector2(188, 801),
                    (Stat.ShieldRegenPct, .05f));
                node.Extra = null;
                node.Icon = "v2:rune-shield";
                node.Category = "Rune Shield";
                node.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
            }

            {
                // Name and stats cover both armour and shield, but Icon, Category and TopicTerms
                // use Armour only, so searches by the shield category will not find this node.
                Node node = Tree.AddNode("own9530", "Armour and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-572, 550),
                    (Stat.ArmorPct, .06f), (Stat.ShieldPct, .05f));
                node.Extra = null;
                node.Icon = "v2:armour";
                node.Category = "Armour";
                node.TopicTerms = new List<string> { "Armour", "Броня" };
            }

            {
                // Repeats the stat setup of own9519: .16f AilmentBuildPct under
                // Subject.Staggering.
                Node node = Tree.AddNode("own9531", "Stagger power", NodeSize.Small, Branch.War, new Vector2(-600, -564),
                    new List<Mod> { new Mod(Stat.AilmentBuildPct, .16f) { Overs = new[] { Subject.Staggering } } });
                node.Extra = null;
                node.Icon = "v2:stagger";
                node.Category = "Stagger";
                node.TopicTerms = new List<string> { "Stagger", "Оглушение", "stagger" };
            }

            {
                // Two separate .06f DamagePct Mods, one with Subject.Melee and one with
                // Subject.Projectile, rather than one Mod with both subjects in a single Overs
                // array.
                Node node = Tree.AddNode("own9532", "Melee and projectile damage", NodeSize.Small, Branch.Flesh, new Vector2(190, -770),
                    new List<Mod>
                    {
                        new Mod(Stat.DamagePct, .06f) { Overs = new[] { Subject.Melee } },
                        new Mod(Stat.DamagePct, .06f) { Overs = new[] { Subject.Projectile } }
                    });
                node.Extra = null;
                node.Icon = "v2:general-combat";
                node.Category = "Combat";
                // Has one English phrase pair for each Overs subject, alongside the Combat
                // category terms.
                node.TopicTerms = new List<string> { "Combat", "Бой", "melee", "in melee", "projectile", "with projectiles" };
            }

            {
                // Same stats as own9521: .08f DamagePct with no Overs.
                Node node = Tree.AddNode("own9533", "Damage", NodeSize.Small, Branch.Wind, new Vector2(788, -238),
                    (Stat.DamagePct, .08f));
                node.Extra = null;
                node.Icon = "v2:projectiles";
                node.Category = "Projectiles";
                node.TopicTerms = new List<string> { "Projectiles", "Снаряды" };
            }

            {
                // Toil critical damage at (572, 550), opposite the Steel node own9530 at (-572,
                // 550).
                Node node = Tree.AddNode("own9534", "Critical damage", NodeSize.Small, Branch.Toil, new Vector2(572, 550),
                    (Stat.CritDamagePct, .06f));
                node.Extra = null;
                node.Icon = "v2:crit";
                node.Category = "Critical Strikes";
                node.TopicTerms = new List<string> { "Critical Strikes", "Критические удары" };
            }

            {
                // Spell damage at (-188, 802), the partner of own9529.
                Node node = Tree.AddNode("own9535", "Spell damage", NodeSize.Small, Branch.Spark, new Vector2(-188, 802),
                    new List<Mod> { new Mod(Stat.DamagePct, .06f) { Overs = new[] { Subject.Spell } } });
                node.Extra = null;
                node.Icon = "v2:spell";
                node.Category = "Spells";
                node.TopicTerms = new List<string> { "Spells", "Заклинания", "spell", "with spells" };
            }

            {
                // The only Mod in this method that sets Form, as Form.Inc on CritChance. Every
                // other Mod here leaves Form at its default. Both Mods are limited to
                // Subject.Spell.
                Node node = Tree.AddNode("own9536", "Spell Precision", NodeSize.Small, Branch.Toil, new Vector2(-762, 220),
                    new List<Mod>
                    {
                        new Mod(Stat.DamagePct, .06f) { Overs = new[] { Subject.Spell } },
                        new Mod(Stat.CritChance, .12f) { Form = Form.Inc, Overs = new[] { Subject.Spell } }
                    });
                node.Extra = null;
                node.Icon = "v2:spell";
                node.Category = "Spells";
                node.TopicTerms = new List<string> { "Spells", "Заклинания", "spell", "with spells" };
            }

            {
                // War stagger resistance using the same .04f as the small Lasting Resolve nodes,
                // but under its own icon and category.
                Node node = Tree.AddNode("own9537", "Stagger resistance", NodeSize.Small, Branch.War, new Vector2(-641, -295),
                    (Stat.StaggerResistPct, .04f));
                node.Extra = null;
                node.Icon = "v2:stagger-res";
                node.Category = "Stagger Resistance";
                node.TopicTerms = new List<string> { "Stagger Resistance", "Сопротивление оглушению" };
            }

            {
                // Second Flesh composite at (-120, -700), with the same .06f and .03f as own9526.
                Node node = Tree.AddNode("own9538", "Armour and evasion", NodeSize.Small, Branch.Flesh, new Vector2(-120, -700),
                    (Stat.ArmorPct, .06f), (Stat.EvasionRatingPct, .03f));
                node.Extra = null;
                node.Icon = "v2:composite-armour-evasion";
                node.Category = "Armour and Evasion";
                node.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };
            }

            {
                // MoveSpeedPct at .02f, the smallest fraction in this method.
                Node node = Tree.AddNode("own9539", "Movement speed", NodeSize.Small, Branch.Wind, new Vector2(576, -408),
                    (Stat.MoveSpeedPct, .02f));
                node.Extra = null;
                node.Icon = "v2:movement";
                node.Category = "Movement";
                node.TopicTerms = new List<string> { "Movement", "Передвижение" };
            }

            {
                // Uses EvasionRating and ShieldFlat with 1.5f and 8f, not the Pct stats and
                // fractional values of the other composite nodes, even though the name, icon and
                // category match them.
                Node node = Tree.AddNode("own9540", "Evasion and rune shield", NodeSize.Small, Branch.Toil, new Vector2(666, 246),
                    (Stat.EvasionRating, 1.5f), (Stat.ShieldFlat, 8f));
                node.Extra = null;
                node.Icon = "v2:composite-evasion-rune";
                node.Category = "Evasion and Rune Shield";
                node.TopicTerms = new List<string> { "Evasion and Rune Shield", "Уклонение и рунный щит" };
            }

        }
    }
}
