/*
 * Registers a block of forty passive-tree nodes, with IDs running consecutively from own11630 to
 * own11669, by calling Tree.AddNode once per node. Right after each call it sets Extra, Icon,
 * Category and, for most nodes, TopicTerms on the returned Node. Most nodes sit in mirrored pairs
 * that share a y coordinate and negate x, and from node9 onward a six-node pattern repeats five
 * times at slightly shifted positions. The block ends with two Notable nodes. No state is shared
 * between nodes apart from the Tree they are added to.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Each local node variable is used only for the property assignments that directly follow
        /// its AddNode call. Nothing links nodes to one another here, so reordering the calls only
        /// changes the order in which they reach Tree.
        /// </summary>
        private static void Nodes54()
        {
            // Each call passes the ID, display title, size, branch, a Vector2 tree position and a
            // list of Mod entries. Overs narrows a mod to the listed Subject values, so this 0.08
            // DamagePct entry is scoped to VsImmobilized.
            Node node1 = Tree.AddNode(@"own11630", "Pinned Prey", NodeSize.Small, Branch.Flesh, new Vector2(1570f, 1380f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsImmobilized } }
            });
            // These three assignments run after AddNode returns, so they replace whatever values
            // AddNode gave these properties. Every node in the method sets Extra to null
            // explicitly.
            node1.Extra = null; node1.Icon = "v2:immobilize"; node1.Category = "Immobilize";
            // TopicTerms pairs the English category with a Russian equivalent and adds lowercase
            // phrasings, so one node can be reached by several wordings in either language.
            node1.TopicTerms = new List<string> { "Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным" };
            // This node is the only one placed at (-1980, 670) and has no x-mirrored partner in
            // this block. Both resistance mods use Form.Flat, with 0.08 on Blast and 0.03 on Cold.
            Node node2 = Tree.AddNode(@"own11631", "Resistances", NodeSize.Small, Branch.Steel, new Vector2(-1980f, 670f), new List<Mod>
            {
                new Mod(Stat.BlastResistPct, 0.08f) { Form = Form.Flat }, new Mod(Stat.ColdResistPct, 0.03f) { Form = Form.Flat }
            });
            node2.Extra = null; node2.Icon = "v2:resistance"; node2.Category = "Damage Resistances";
            node2.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону" };
            // Mirrors the Comfort node at (740, -1580). Both Stamina mods use Form.Inc, one on the
            // maximum and one on regeneration.
            Node node3 = Tree.AddNode(@"own11632", "Stamina", NodeSize.Small, Branch.Flesh, new Vector2(-740f, -1580f), new List<Mod>
            {
                new Mod(Stat.MaxStaminaPct, 0.05f) { Form = Form.Inc }, new Mod(Stat.StaminaRegenPct, 0.04f) { Form = Form.Inc }
            });
            node3.Extra = null; node3.Icon = "v2:stamina"; node3.Category = "Stamina";
            node3.TopicTerms = new List<string> { "Stamina", "Стамина" };
            // Paired by position with the Shared Health Regeneration node at (-1738, 149). The
            // multiplier is Flat and scoped to Poison through Overs.
            Node node4 = Tree.AddNode(@"own11633", "Damage over Time — Poison", NodeSize.Small, Branch.Flesh, new Vector2(1738f, 149f), new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.02f) { Form = Form.Flat, Overs = new[] { Subject.Poison } }
            });
            node4.Extra = null; node4.Icon = "v2:poison"; node4.Category = "Poison and Poisoning";
            // This list holds the node title twice, once at each end, with the short form
            // dot-Poison between them.
            node4.TopicTerms = new List<string> { "Damage over Time — Poison", "dot-Poison", "Damage over Time — Poison" };
            // Overs lists two subjects here, Swords and Ailment, so the single 0.16
            // AilmentBuildPct entry carries both scopes together instead of being split into two
            // mods.
            Node node5 = Tree.AddNode(@"own11634", "Swords", NodeSize.Small, Branch.Toil, new Vector2(-998f, 1431f), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.Swords, Subject.Ailment } }
            });
            node5.Extra = null; node5.Icon = "v2:weapon-swords"; node5.Category = "Swords";
            node5.TopicTerms = new List<string> { "Swords", "Мечи", "sword", "with swords", "ailment", "недуг" };
            // Unlike the other mods here, this one carries a From source of Comfort and a Per
            // value of 10. Its 0.0075 is therefore stated relative to that source rather than as a
            // plain bonus, and the Mod evaluation code decides how the two are combined.
            Node node6 = Tree.AddNode(@"own11635", "Comfort", NodeSize.Small, Branch.Flesh, new Vector2(740f, -1580f), new List<Mod>
            {
                new Mod(Stat.EvasionRatingPct, 0.0075f) { Form = Form.Inc, From = AffixSource.Comfort, Per = 10f }
            });
            node6.Extra = null; node6.Icon = "v2:comfort"; node6.Category = "Comfort and Rest";
            node6.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            // The first mod sets Form.Inc, but the CostPct mod sets only Overs and keeps the Mod's
            // default Form. Both values are negative (-0.04), so they reduce noise and sneaking
            // cost rather than increase them.
            Node node7 = Tree.AddNode(@"own11636", "Stealth", NodeSize.Small, Branch.Flesh, new Vector2(998f, 1431f), new List<Mod>
            {
                new Mod(Stat.NoisePct, -0.04f) { Form = Form.Inc }, new Mod(Stat.CostPct, -0.04f) { Overs = new[] { Subject.Sneak } }
            });
            // This is the only node in the method that assigns Tags.
            node7.Extra = null; node7.Icon = "v2:stealth"; node7.Category = "Stealth"; node7.Tags = new List<string> { "stealth" };
            node7.TopicTerms = new List<string> { "Stealth", "Скрытность", "sneaking", "while sneaking" };
            // The x-mirror of the Poison node at (1738, 149). LinkRegenTransferPct is Flat and
            // scoped to OfHealth.
            Node node8 = Tree.AddNode(@"own11637", "Shared Health Regeneration", NodeSize.Small, Branch.Toil, new Vector2(-1738f, 149f), new List<Mod>
            {
                new Mod(Stat.LinkRegenTransferPct, 0.02f) { Form = Form.Flat, Overs = new[] { Subject.OfHealth } }
            });
            node8.Extra = null; node8.Icon = "v2:link"; node8.Category = "Ally Links";
            node8.TopicTerms = new List<string> { "Ally Links", "Связи с союзниками", "health" };
            // From here the block repeats a six-node group: Crossbows at negative x mirrored by
            // Weapon Oils at positive x, an unnamed Toil node at positive x mirrored by Area of
            // Effect at negative x, and Rest and Vigour at negative x mirrored by Knives at
            // positive x. Group 1 runs from (-850, -1610) to (969, 1541).
            Node node9 = Tree.AddNode(@"own11638", "Crossbows", NodeSize.Small, Branch.BoarSpear, new Vector2(-850f, -1610f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } }
            });
            node9.Extra = null; node9.Icon = "v2:weapon-crossbows"; node9.Category = "Crossbows";
            node9.TopicTerms = new List<string> { "Crossbows", "Арбалеты", "crossbow", "with crossbows" };
            // This call uses the AddNode overload with no modifier argument, and the title repeats
            // the ID.
            Node node10 = Tree.AddNode(@"own11639", "own11639", NodeSize.Small, Branch.Toil, new Vector2(1819f, 69f));
            // Icon and Category are set to null, and no TopicTerms assignment follows for this
            // node or for any later node built the same way.
            node10.Extra = null; node10.Icon = null; node10.Category = null;
            // The mod sets no Form, so DurationPct scoped to RestedBonus keeps the Mod's default
            // Form. Every Rest and Vigour node except the one at (-1070, 1587) uses this same 0.06
            // entry.
            Node node11 = Tree.AddNode(@"own11640", "Rest and Vigour", NodeSize.Small, Branch.Toil, new Vector2(-969f, 1541f), new List<Mod>
            {
                new Mod(Stat.DurationPct, 0.06f) { Overs = new[] { Subject.RestedBonus } }
            });
            node11.Extra = null; node11.Icon = "v2:comfort"; node11.Category = "Comfort and Rest";
            node11.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "Rested bonus" };
            // Each Weapon Oils node in the repeating groups carries an identical 0.06 PotencyPct
            // mod scoped to AppliedOil and sets no Form.
            Node node12 = Tree.AddNode(@"own11641", "Weapon Oils", NodeSize.Small, Branch.BoarSpear, new Vector2(850f, -1610f), new List<Mod>
            {
                new Mod(Stat.PotencyPct, 0.06f) { Overs = new[] { Subject.AppliedOil } }
            });
            node12.Extra = null; node12.Icon = "v2:oils"; node12.Category = "Weapon Oils";
            node12.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла", "applied oil" };
            // In most groups the Knives node carries a Flat 0.08 CritDamagePct mod scoped to
            // Knives.
            Node node13 = Tree.AddNode(@"own11642", "Knives", NodeSize.Small, Branch.Flesh, new Vector2(969f, 1541f), new List<Mod>
            {
                new Mod(Stat.CritDamagePct, 0.08f) { Form = Form.Flat, Overs = new[] { Subject.Knives } }
            });
            node13.Extra = null; node13.Icon = "v2:weapon-knives"; node13.Category = "Knives";
            node13.TopicTerms = new List<string> { "Knives", "Ножи", "knife", "with knives" };
            // This call uses the AddNode overload that takes an array of (Stat, float) tuples, so
            // the AreaPct 0.04 entry has no Form, Overs, From or Per set through this call. All
            // five Area of Effect nodes use this same form.
            Node node14 = Tree.AddNode(@"own11643", "Area of Effect", NodeSize.Small, Branch.Steel, new Vector2(-1819f, 69f), new[] { (Stat.AreaPct, 0.04f) });
            node14.Extra = null; node14.Icon = "v2:area"; node14.Category = "Area";
            node14.TopicTerms = new List<string> { "Area", "Область действия" };
            // Group 2 begins here. It keeps group 1's stats and moves each node a short distance;
            // for example, Crossbows moves from (-850, -1610) to (-750, -1660).
            Node node15 = Tree.AddNode(@"own11644", "Crossbows", NodeSize.Small, Branch.BoarSpear, new Vector2(-750f, -1660f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } }
            });
            node15.Extra = null; node15.Icon = "v2:weapon-crossbows"; node15.Category = "Crossbows";
            node15.TopicTerms = new List<string> { "Crossbows", "Арбалеты", "crossbow", "with crossbows" };
            // The second title-less Toil node, built the same way as the one at (1819, 69) and
            // mirrored by the Area node at (-1813, 180).
            Node node16 = Tree.AddNode(@"own11645", "own11645", NodeSize.Small, Branch.Toil, new Vector2(1813f, 180f));
            node16.Extra = null; node16.Icon = null; node16.Category = null;
            Node node17 = Tree.AddNode(@"own11646", "Rest and Vigour", NodeSize.Small, Branch.Toil, new Vector2(-1063f, 1480f), new List<Mod>
            {
                new Mod(Stat.DurationPct, 0.06f) { Overs = new[] { Subject.RestedBonus } }
            });
            node17.Extra = null; node17.Icon = "v2:comfort"; node17.Category = "Comfort and Rest";
            node17.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "Rested bonus" };
            Node node18 = Tree.AddNode(@"own11647", "Weapon Oils", NodeSize.Small, Branch.BoarSpear, new Vector2(750f, -1660f), new List<Mod>
            {
                new Mod(Stat.PotencyPct, 0.06f) { Overs = new[] { Subject.AppliedOil } }
            });
            node18.Extra = null; node18.Icon = "v2:oils"; node18.Category = "Weapon Oils";
            node18.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла", "applied oil" };
            Node node19 = Tree.AddNode(@"own11648", "Knives", NodeSize.Small, Branch.Flesh, new Vector2(1063f, 1480f), new List<Mod>
            {
                new Mod(Stat.CritDamagePct, 0.08f) { Form = Form.Flat, Overs = new[] { Subject.Knives } }
            });
            node19.Extra = null; node19.Icon = "v2:weapon-knives"; node19.Category = "Knives";
            node19.TopicTerms = new List<string> { "Knives", "Ножи", "knife", "with knives" };
            Node node20 = Tree.AddNode(@"own11649", "Area of Effect", NodeSize.Small, Branch.Steel, new Vector2(-1813f, 180f), new[] { (Stat.AreaPct, 0.04f) });
            node20.Extra = null; node20.Icon = "v2:area"; node20.Category = "Area";
            node20.TopicTerms = new List<string> { "Area", "Область действия" };
            // Group 3 begins here. Crossbows sits at (-750, -1750), sharing its x with the group 2
            // Crossbows node and differing only in y.
            Node node21 = Tree.AddNode(@"own11650", "Crossbows", NodeSize.Small, Branch.BoarSpear, new Vector2(-750f, -1750f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } }
            });
            node21.Extra = null; node21.Icon = "v2:weapon-crossbows"; node21.Category = "Crossbows";
            node21.TopicTerms = new List<string> { "Crossbows", "Арбалеты", "crossbow", "with crossbows" };
            Node node22 = Tree.AddNode(@"own11651", "own11651", NodeSize.Small, Branch.Toil, new Vector2(1891f, 225f));
            node22.Extra = null; node22.Icon = null; node22.Category = null;
            Node node23 = Tree.AddNode(@"own11652", "Rest and Vigour", NodeSize.Small, Branch.Toil, new Vector2(-1141f, 1525f), new List<Mod>
            {
                new Mod(Stat.DurationPct, 0.06f) { Overs = new[] { Subject.RestedBonus } }
            });
            node23.Extra = null; node23.Icon = "v2:comfort"; node23.Category = "Comfort and Rest";
            node23.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "Rested bonus" };
            Node node24 = Tree.AddNode(@"own11653", "Weapon Oils", NodeSize.Small, Branch.BoarSpear, new Vector2(750f, -1750f), new List<Mod>
            {
                new Mod(Stat.PotencyPct, 0.06f) { Overs = new[] { Subject.AppliedOil } }
            });
            node24.Extra = null; node24.Icon = "v2:oils"; node24.Category = "Weapon Oils";
            node24.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла", "applied oil" };
            Node node25 = Tree.AddNode(@"own11654", "Knives", NodeSize.Small, Branch.Flesh, new Vector2(1141f, 1525f), new List<Mod>
            {
                new Mod(Stat.CritDamagePct, 0.08f) { Form = Form.Flat, Overs = new[] { Subject.Knives } }
            });
            node25.Extra = null; node25.Icon = "v2:weapon-knives"; node25.Category = "Knives";
            node25.TopicTerms = new List<string> { "Knives", "Ножи", "knife", "with knives" };
            Node node26 = Tree.AddNode(@"own11655", "Area of Effect", NodeSize.Small, Branch.Steel, new Vector2(-1891f, 225f), new[] { (Stat.AreaPct, 0.04f) });
            node26.Extra = null; node26.Icon = "v2:area"; node26.Category = "Area";
            node26.TopicTerms = new List<string> { "Area", "Область действия" };
            // Group 4 begins here and changes some stats. This Crossbows node uses CritChance 0.12
            // with Form.Inc instead of the DamagePct 0.08 used by the other repeated Crossbows
            // nodes.
            Node node27 = Tree.AddNode(@"own11656", "Crossbows", NodeSize.Small, Branch.BoarSpear, new Vector2(-840f, -1720f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } }
            });
            node27.Extra = null; node27.Icon = "v2:weapon-crossbows"; node27.Category = "Crossbows";
            node27.TopicTerms = new List<string> { "Crossbows", "Арбалеты", "crossbow", "with crossbows" };
            Node node28 = Tree.AddNode(@"own11657", "own11657", NodeSize.Small, Branch.Toil, new Vector2(1910f, 133f));
            node28.Extra = null; node28.Icon = null; node28.Category = null;
            // This is the only Rest and Vigour node that uses PotencyPct 0.05 instead of
            // DurationPct 0.06. It keeps the RestedBonus scope and, like the others, leaves Form
            // at its default.
            Node node29 = Tree.AddNode(@"own11658", "Rest and Vigour", NodeSize.Small, Branch.Toil, new Vector2(-1070f, 1587f), new List<Mod>
            {
                new Mod(Stat.PotencyPct, 0.05f) { Overs = new[] { Subject.RestedBonus } }
            });
            node29.Extra = null; node29.Icon = "v2:comfort"; node29.Category = "Comfort and Rest";
            node29.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "Rested bonus" };
            Node node30 = Tree.AddNode(@"own11659", "Weapon Oils", NodeSize.Small, Branch.BoarSpear, new Vector2(840f, -1720f), new List<Mod>
            {
                new Mod(Stat.PotencyPct, 0.06f) { Overs = new[] { Subject.AppliedOil } }
            });
            node30.Extra = null; node30.Icon = "v2:oils"; node30.Category = "Weapon Oils";
            node30.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла", "applied oil" };
            // In group 4 the Knives node uses BackstabPct 0.12 with Form.Inc instead of the Flat
            // 0.08 CritDamagePct that the other four Knives nodes carry.
            Node node31 = Tree.AddNode(@"own11660", "Knives", NodeSize.Small, Branch.Flesh, new Vector2(1070f, 1587f), new List<Mod>
            {
                new Mod(Stat.BackstabPct, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Knives } }
            });
            node31.Extra = null; node31.Icon = "v2:weapon-knives"; node31.Category = "Knives";
            node31.TopicTerms = new List<string> { "Knives", "Ножи", "knife", "with knives" };
            // The Area node keeps the same 0.04 tuple in every group; only its position changes,
            // here to (-1910, 133), the mirror of the unnamed node at (1910, 133).
            Node node32 = Tree.AddNode(@"own11661", "Area of Effect", NodeSize.Small, Branch.Steel, new Vector2(-1910f, 133f), new[] { (Stat.AreaPct, 0.04f) });
            node32.Extra = null; node32.Icon = "v2:area"; node32.Category = "Area";
            node32.TopicTerms = new List<string> { "Area", "Область действия" };
            // Group 5, the last repeat, returns to the group 1 to 3 stats: DamagePct for
            // Crossbows, DurationPct for Rest and Vigour, and CritDamagePct for Knives.
            Node node33 = Tree.AddNode(@"own11662", "Crossbows", NodeSize.Small, Branch.BoarSpear, new Vector2(-710f, -1820f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } }
            });
            node33.Extra = null; node33.Icon = "v2:weapon-crossbows"; node33.Category = "Crossbows";
            node33.TopicTerms = new List<string> { "Crossbows", "Арбалеты", "crossbow", "with crossbows" };
            Node node34 = Tree.AddNode(@"own11663", "own11663", NodeSize.Small, Branch.Toil, new Vector2(1931f, 295f));
            node34.Extra = null; node34.Icon = null; node34.Category = null;
            Node node35 = Tree.AddNode(@"own11664", "Rest and Vigour", NodeSize.Small, Branch.Toil, new Vector2(-1221f, 1525f), new List<Mod>
            {
                new Mod(Stat.DurationPct, 0.06f) { Overs = new[] { Subject.RestedBonus } }
            });
            node35.Extra = null; node35.Icon = "v2:comfort"; node35.Category = "Comfort and Rest";
            node35.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "Rested bonus" };
            Node node36 = Tree.AddNode(@"own11665", "Weapon Oils", NodeSize.Small, Branch.BoarSpear, new Vector2(710f, -1820f), new List<Mod>
            {
                new Mod(Stat.PotencyPct, 0.06f) { Overs = new[] { Subject.AppliedOil } }
            });
            node36.Extra = null; node36.Icon = "v2:oils"; node36.Category = "Weapon Oils";
            node36.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла", "applied oil" };
            Node node37 = Tree.AddNode(@"own11666", "Knives", NodeSize.Small, Branch.Flesh, new Vector2(1221f, 1525f), new List<Mod>
            {
                new Mod(Stat.CritDamagePct, 0.08f) { Form = Form.Flat, Overs = new[] { Subject.Knives } }
            });
            node37.Extra = null; node37.Icon = "v2:weapon-knives"; node37.Category = "Knives";
            node37.TopicTerms = new List<string> { "Knives", "Ножи", "knife", "with knives" };
            Node node38 = Tree.AddNode(@"own11667", "Area of Effect", NodeSize.Small, Branch.Steel, new Vector2(-1931f, 295f), new[] { (Stat.AreaPct, 0.04f) });
            node38.Extra = null; node38.Icon = "v2:area"; node38.Category = "Area";
            node38.TopicTerms = new List<string> { "Area", "Область действия" };
            // This Notable is the first of the two NodeSize.Notable nodes in the method. Its two
            // CritChance entries are separate: 0.3 is scoped to Crossbows alone, and 0.4 adds
            // FirstLoadedShot to the Overs list, so the 0.4 entry is narrower and adds to the
            // first rather than replacing it. The ProjectileSpeedPct entry is scoped to Bolt.
            Node node39 = Tree.AddNode(@"own11668", "Bolt Through the Gap", NodeSize.Notable, Branch.BoarSpear, new Vector2(-920f, -1780f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.3f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } }, new Mod(Stat.ProjectileSpeedPct, 0.1f) { Form = Form.Inc, Overs = new[] { Subject.Bolt } }, new Mod(Stat.CritChance, 0.4f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows, Subject.FirstLoadedShot } }
            });
            node39.Extra = null; node39.Icon = "v2:weapon-crossbows"; node39.Category = "Crossbows";
            // This node extends the shared Crossbows term list with "bolt", matching the Bolt
            // subject in its mods.
            node39.TopicTerms = new List<string> { "Crossbows", "Арбалеты", "crossbow", "with crossbows", "bolt" };
            // The second Notable uses the same no-modifier overload as the unnamed Toil nodes,
            // with its ID as its title. At x = 2002 it sits farther out than any of the unnamed
            // small nodes, which range from 1813 to 1931.
            Node node40 = Tree.AddNode(@"own11669", "own11669", NodeSize.Notable, Branch.Toil, new Vector2(2002f, 93f));
            node40.Extra = null; node40.Icon = null; node40.Category = null;
        }
    }
}
