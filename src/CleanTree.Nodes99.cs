/*
 * Registers forty passive-tree nodes with consecutive ids own13607 through own13646 by calling
 * Tree.AddNode, then fills in each returned node's display and topic fields. Most nodes belong to
 * three themed families: Bleeding on Flesh, and Strikes and Eitr and Rune Shield on Steel. The
 * rest are unnamed nodes whose name equals their id and which carry no modifiers. Most positions
 * come in mirror pairs: a themed node at (x, y) has an unnamed partner at (-x, y), on Flesh for
 * Flesh nodes and on Toil for Steel nodes. The method only creates and configures nodes; it adds
 * no links between them and returns nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Every node is built in two steps. AddNode creates it from an id, a display name, a size,
        /// a branch and a position, plus modifiers when it has any. The next statement then sets
        /// the remaining fields on the returned object. Extra is set to null on every node in this
        /// method.
        /// </summary>
        private static void Nodes99()
        {
            // Unnamed node: its display name is its own id, it gets no modifiers, and Icon and
            // Category are null. Unlike the cN groups below, the three s_ nodes have no mirrored
            // partner in this method.
            var s_507 = Tree.AddNode("own13607", "own13607", NodeSize.Small, Branch.Flesh, new Vector2(-510, -3260));
            s_507.Extra = null; s_507.Icon = null; s_507.Category = null;

            var s_508 = Tree.AddNode("own13608", "own13608", NodeSize.Small, Branch.Toil, new Vector2(3078, 1188));
            s_508.Extra = null; s_508.Icon = null; s_508.Category = null;

            // Modifiers can be passed as a list of Mod objects, which lets Form and Overs be set
            // per modifier; here that is a single ShieldFlat value of 0.05 with Form.Inc.
            var s_509 = Tree.AddNode("own13609", "Eitr and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-2568, 2072),
                new List<Mod> { new Mod(Stat.ShieldFlat, 0.05f) { Form = Form.Inc } });
            // Icon, Category and TopicTerms are set together and repeated verbatim on every node
            // of a family, so changing a family's icon or terms means editing every copy.
            // TopicTerms mixes English and Cyrillic entries.
            s_509.Extra = null; s_509.Icon = "v2:composite-eitr-rune"; s_509.Category = "Eitr and Rune Shield"; s_509.TopicTerms = new List<string> { "Eitr and Rune Shield", "Эйтр и рунный щит" };

            // Bleeding family, small size: one AilmentDamagePct modifier of 0.08 with Form.Inc,
            // restricted through Overs to Subject.Bleeding. Its unnamed mirror c1_b_e1 keeps y =
            // -3190 and negates x, so 650 becomes -650.
            var c1_a1 = Tree.AddNode("own13610", "Bleeding Damage", NodeSize.Small, Branch.Flesh, new Vector2(650, -3190),
                new List<Mod> { new Mod(Stat.AilmentDamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Bleeding } } });
            c1_a1.Extra = null; c1_a1.Icon = "v2:bleed"; c1_a1.Category = "Bleeding"; c1_a1.TopicTerms = new List<string> { "Bleeding", "Damage over Time" };

            // Unnamed Toil node at the mirror of the Steel shield node c1_b_c (2438 against -2438,
            // same y). The same pairing links c1_b1 to c1_b_e2.
            var c1_a2 = Tree.AddNode("own13611", "own13611", NodeSize.Small, Branch.Toil, new Vector2(2438, 2158));
            c1_a2.Extra = null; c1_a2.Icon = null; c1_a2.Category = null;

            // Strikes family, small size: DamagePct 0.06 with Form.Inc, limited to Subject.Strike.
            // TopicTerms for this family carry four entries instead of two.
            var c1_b1 = Tree.AddNode("own13612", "Additional Strikes", NodeSize.Small, Branch.Steel, new Vector2(-3088, 1032),
                new List<Mod> { new Mod(Stat.DamagePct, 0.06f) { Form = Form.Inc, Overs = new[] { Subject.Strike } } });
            c1_b1.Extra = null; c1_b1.Icon = "v2:strikes"; c1_b1.Category = "Strikes"; c1_b1.TopicTerms = new List<string> { "Strikes", "Страйки", "strike", "with strikes" };

            // The _e nodes are the unnamed mirror partners of the themed nodes in the same group
            // and carry no modifiers.
            var c1_b_e1 = Tree.AddNode("own13613", "own13613", NodeSize.Small, Branch.Flesh, new Vector2(-650, -3190));
            c1_b_e1.Extra = null; c1_b_e1.Icon = null; c1_b_e1.Category = null;
            var c1_b_e2 = Tree.AddNode("own13614", "own13614", NodeSize.Small, Branch.Toil, new Vector2(3088, 1032));
            c1_b_e2.Extra = null; c1_b_e2.Icon = null; c1_b_e2.Category = null;

            // A second way to pass modifiers: a (Stat, value) tuple, here MaxEitrFlat 5, with no
            // Form or Overs given. Small shield nodes use either this tuple or the ShieldFlat 0.05
            // list. Groups c1, c2 and c5 take the tuple, while s_509, c3 and c4 take the list.
            var c1_b_c = Tree.AddNode("own13615", "Eitr and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-2438, 2158),
                (Stat.MaxEitrFlat, 5f));
            c1_b_c.Extra = null; c1_b_c.Icon = "v2:composite-eitr-rune"; c1_b_c.Category = "Eitr and Rune Shield"; c1_b_c.TopicTerms = new List<string> { "Eitr and Rune Shield", "Эйтр и рунный щит" };

            // Group c2 repeats c1's families and values. Only the positions move, and each pair is
            // still mirrored: 610 and -610, 2397 and -2397, 3007 and -3007.
            var c2_a1 = Tree.AddNode("own13616", "Bleeding Damage", NodeSize.Small, Branch.Flesh, new Vector2(610, -3120),
                new List<Mod> { new Mod(Stat.AilmentDamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Bleeding } } });
            c2_a1.Extra = null; c2_a1.Icon = "v2:bleed"; c2_a1.Category = "Bleeding"; c2_a1.TopicTerms = new List<string> { "Bleeding", "Damage over Time" };

            var c2_a2 = Tree.AddNode("own13617", "own13617", NodeSize.Small, Branch.Toil, new Vector2(2397, 2088));
            c2_a2.Extra = null; c2_a2.Icon = null; c2_a2.Category = null;

            var c2_b1 = Tree.AddNode("own13618", "Additional Strikes", NodeSize.Small, Branch.Steel, new Vector2(-3007, 1032),
                new List<Mod> { new Mod(Stat.DamagePct, 0.06f) { Form = Form.Inc, Overs = new[] { Subject.Strike } } });
            c2_b1.Extra = null; c2_b1.Icon = "v2:strikes"; c2_b1.Category = "Strikes"; c2_b1.TopicTerms = new List<string> { "Strikes", "Страйки", "strike", "with strikes" };

            var c2_b_e1 = Tree.AddNode("own13619", "own13619", NodeSize.Small, Branch.Flesh, new Vector2(-610, -3120));
            c2_b_e1.Extra = null; c2_b_e1.Icon = null; c2_b_e1.Category = null;
            var c2_b_e2 = Tree.AddNode("own13620", "own13620", NodeSize.Small, Branch.Toil, new Vector2(3007, 1032));
            c2_b_e2.Extra = null; c2_b_e2.Icon = null; c2_b_e2.Category = null;

            var c2_b_c = Tree.AddNode("own13621", "Eitr and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-2397, 2088),
                (Stat.MaxEitrFlat, 5f));
            c2_b_c.Extra = null; c2_b_c.Icon = "v2:composite-eitr-rune"; c2_b_c.Category = "Eitr and Rune Shield"; c2_b_c.TopicTerms = new List<string> { "Eitr and Rune Shield", "Эйтр и рунный щит" };

            // In c3 and c4 the Bleeding slot holds DamageOverTimeMultiplier 0.02 with Form.Flat
            // over Subject.Physical instead of the 0.08 bleeding increase. Icon, Category and
            // TopicTerms stay those of the Bleeding family.
            var c3_a1 = Tree.AddNode("own13622", "Physical Damage over Time", NodeSize.Small, Branch.Flesh, new Vector2(470, -3180),
                new List<Mod> { new Mod(Stat.DamageOverTimeMultiplier, 0.02f) { Form = Form.Flat, Overs = new[] { Subject.Physical } } });
            c3_a1.Extra = null; c3_a1.Icon = "v2:bleed"; c3_a1.Category = "Bleeding"; c3_a1.TopicTerms = new List<string> { "Bleeding", "Damage over Time" };

            var c3_a2 = Tree.AddNode("own13623", "own13623", NodeSize.Small, Branch.Toil, new Vector2(2519, 1997));
            c3_a2.Extra = null; c3_a2.Icon = null; c3_a2.Category = null;

            var c3_b1 = Tree.AddNode("own13624", "Additional Strikes", NodeSize.Small, Branch.Steel, new Vector2(-2989, 1183),
                new List<Mod> { new Mod(Stat.DamagePct, 0.06f) { Form = Form.Inc, Overs = new[] { Subject.Strike } } });
            c3_b1.Extra = null; c3_b1.Icon = "v2:strikes"; c3_b1.Category = "Strikes"; c3_b1.TopicTerms = new List<string> { "Strikes", "Страйки", "strike", "with strikes" };

            var c3_b_e1 = Tree.AddNode("own13625", "own13625", NodeSize.Small, Branch.Flesh, new Vector2(-470, -3180));
            c3_b_e1.Extra = null; c3_b_e1.Icon = null; c3_b_e1.Category = null;
            var c3_b_e2 = Tree.AddNode("own13626", "own13626", NodeSize.Small, Branch.Toil, new Vector2(2989, 1183));
            c3_b_e2.Extra = null; c3_b_e2.Icon = null; c3_b_e2.Category = null;

            var c3_b_c = Tree.AddNode("own13627", "Eitr and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-2519, 1997),
                new List<Mod> { new Mod(Stat.ShieldFlat, 0.05f) { Form = Form.Inc } });
            c3_b_c.Extra = null; c3_b_c.Icon = "v2:composite-eitr-rune"; c3_b_c.Category = "Eitr and Rune Shield"; c3_b_c.TopicTerms = new List<string> { "Eitr and Rune Shield", "Эйтр и рунный щит" };

            var c4_a1 = Tree.AddNode("own13628", "Physical Damage over Time", NodeSize.Small, Branch.Flesh, new Vector2(450, -3090),
                new List<Mod> { new Mod(Stat.DamageOverTimeMultiplier, 0.02f) { Form = Form.Flat, Overs = new[] { Subject.Physical } } });
            c4_a1.Extra = null; c4_a1.Icon = "v2:bleed"; c4_a1.Category = "Bleeding"; c4_a1.TopicTerms = new List<string> { "Bleeding", "Damage over Time" };

            var c4_a2 = Tree.AddNode("own13629", "own13629", NodeSize.Small, Branch.Toil, new Vector2(2451, 1935));
            c4_a2.Extra = null; c4_a2.Icon = null; c4_a2.Category = null;

            var c4_b1 = Tree.AddNode("own13630", "Additional Strikes", NodeSize.Small, Branch.Steel, new Vector2(-2901, 1155),
                new List<Mod> { new Mod(Stat.DamagePct, 0.06f) { Form = Form.Inc, Overs = new[] { Subject.Strike } } });
            c4_b1.Extra = null; c4_b1.Icon = "v2:strikes"; c4_b1.Category = "Strikes"; c4_b1.TopicTerms = new List<string> { "Strikes", "Страйки", "strike", "with strikes" };

            var c4_b_e1 = Tree.AddNode("own13631", "own13631", NodeSize.Small, Branch.Flesh, new Vector2(-450, -3090));
            c4_b_e1.Extra = null; c4_b_e1.Icon = null; c4_b_e1.Category = null;
            var c4_b_e2 = Tree.AddNode("own13632", "own13632", NodeSize.Small, Branch.Toil, new Vector2(2901, 1155));
            c4_b_e2.Extra = null; c4_b_e2.Icon = null; c4_b_e2.Category = null;

            var c4_b_c = Tree.AddNode("own13633", "Eitr and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-2451, 1935),
                new List<Mod> { new Mod(Stat.ShieldFlat, 0.05f) { Form = Form.Inc } });
            c4_b_c.Extra = null; c4_b_c.Icon = "v2:composite-eitr-rune"; c4_b_c.Category = "Eitr and Rune Shield"; c4_b_c.TopicTerms = new List<string> { "Eitr and Rune Shield", "Эйтр и рунный щит" };

            // Group c5 returns to the c1 pattern, with the bleeding increase on the Flesh node and
            // the MaxEitrFlat tuple on the shield node.
            var c5_a1 = Tree.AddNode("own13634", "Bleeding Damage", NodeSize.Small, Branch.Flesh, new Vector2(550, -3050),
                new List<Mod> { new Mod(Stat.AilmentDamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Bleeding } } });
            c5_a1.Extra = null; c5_a1.Icon = "v2:bleed"; c5_a1.Category = "Bleeding"; c5_a1.TopicTerms = new List<string> { "Bleeding", "Damage over Time" };

            var c5_a2 = Tree.AddNode("own13635", "own13635", NodeSize.Small, Branch.Toil, new Vector2(2366, 2001));
            c5_a2.Extra = null; c5_a2.Icon = null; c5_a2.Category = null;

            var c5_b1 = Tree.AddNode("own13636", "Additional Strikes", NodeSize.Small, Branch.Steel, new Vector2(-2916, 1049),
                new List<Mod> { new Mod(Stat.DamagePct, 0.06f) { Form = Form.Inc, Overs = new[] { Subject.Strike } } });
            c5_b1.Extra = null; c5_b1.Icon = "v2:strikes"; c5_b1.Category = "Strikes"; c5_b1.TopicTerms = new List<string> { "Strikes", "Страйки", "strike", "with strikes" };

            var c5_b_e1 = Tree.AddNode("own13637", "own13637", NodeSize.Small, Branch.Flesh, new Vector2(-550, -3050));
            c5_b_e1.Extra = null; c5_b_e1.Icon = null; c5_b_e1.Category = null;
            var c5_b_e2 = Tree.AddNode("own13638", "own13638", NodeSize.Small, Branch.Toil, new Vector2(2916, 1049));
            c5_b_e2.Extra = null; c5_b_e2.Icon = null; c5_b_e2.Category = null;

            var c5_b_c = Tree.AddNode("own13639", "Eitr and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-2366, 2001),
                (Stat.MaxEitrFlat, 5f));
            c5_b_c.Extra = null; c5_b_c.Icon = "v2:composite-eitr-rune"; c5_b_c.Category = "Eitr and Rune Shield"; c5_b_c.TopicTerms = new List<string> { "Eitr and Rune Shield", "Эйтр и рунный щит" };

            // This notable combines both Bleeding small-node stats at 2.5 times their value: 0.02
            // x 2.5 = 0.05 DamageOverTimeMultiplier and 0.08 x 2.5 = 0.2 AilmentDamagePct, each
            // keeping its Form and Overs. MasteryNotable is set on every Notable node in this
            // method except Keeper's Vessel.
            var c6_a1 = Tree.AddNode("own13640", "Unceasing Wound", NodeSize.Notable, Branch.Flesh, new Vector2(530, -3130),
                new List<Mod> { new Mod(Stat.DamageOverTimeMultiplier, 0.05f) { Form = Form.Flat, Overs = new[] { Subject.Physical } }, new Mod(Stat.AilmentDamagePct, 0.2f) { Form = Form.Inc, Overs = new[] { Subject.Bleeding } } });
            c6_a1.Extra = null; c6_a1.Icon = "v2:bleed"; c6_a1.Category = "Bleeding"; c6_a1.TopicTerms = new List<string> { "Bleeding", "Damage over Time" }; c6_a1.MasteryNotable = true;

            // Unnamed notables also get MasteryNotable, so the flag here does not depend on a node
            // having modifiers or a name.
            var c6_a2 = Tree.AddNode("own13641", "own13641", NodeSize.Notable, Branch.Toil, new Vector2(2446, 2024));
            c6_a2.Extra = null; c6_a2.Icon = null; c6_a2.Category = null; c6_a2.MasteryNotable = true;

            // Strikes notable: DamagePct 0.15 (0.06 x 2.5) over Subject.Strike, plus a flat
            // ExtraStrikes of 1.
            var c6_b1 = Tree.AddNode("own13642", "Many-Handed Fray", NodeSize.Notable, Branch.Steel, new Vector2(-2976, 1106),
                new List<Mod> { new Mod(Stat.DamagePct, 0.15f) { Form = Form.Inc, Overs = new[] { Subject.Strike } }, new Mod(Stat.ExtraStrikes, 1f) { Form = Form.Flat } });
            c6_b1.Extra = null; c6_b1.Icon = "v2:strikes"; c6_b1.Category = "Strikes"; c6_b1.TopicTerms = new List<string> { "Strikes", "Страйки", "strike", "with strikes" }; c6_b1.MasteryNotable = true;
            // This is the only node in this method that gets a MasteryId and Options.
            c6_b1.MasteryId = "cat:pov:plan-strikes";
            // Two choices are offered. Each is a NodeOption with its own id, a v2m: icon, Broken
            // false and a single Flat modifier of 1, on StrikeCritDouble or StrikeFocusFire. The
            // option ids o1997 and o1998 use a different scheme from the own node ids.
            c6_b1.Options = new List<NodeOption> {
                new NodeOption {
                    // Option names are stored in Cyrillic, unlike the English node display names.
                    Name = "Удвоить на крите",
                    Id = "o1997",
                    Icon = "v2m:newtry-StrikeCritDouble",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.StrikeCritDouble, 1f) { Form = Form.Flat } }
                },
                new NodeOption {
                    Name = "Все в одну цель",
                    Id = "o1998",
                    Icon = "v2m:newtry-StrikeFocusFire",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.StrikeFocusFire, 1f) { Form = Form.Flat } }
                }
            };

            // Unnamed Notable mirrors of c6_a1 (530 becomes -530) and c6_b1 (-2976 becomes 2976).
            var c7_a_e1 = Tree.AddNode("own13643", "own13643", NodeSize.Notable, Branch.Flesh, new Vector2(-530, -3130));
            c7_a_e1.Extra = null; c7_a_e1.Icon = null; c7_a_e1.Category = null; c7_a_e1.MasteryNotable = true;
            var c7_a_e2 = Tree.AddNode("own13644", "own13644", NodeSize.Notable, Branch.Toil, new Vector2(2976, 1106));
            c7_a_e2.Extra = null; c7_a_e2.Icon = null; c7_a_e2.Category = null; c7_a_e2.MasteryNotable = true;

            // This Eitr and Rune Shield notable merges both small variants at 2.5 times their
            // value. MaxEitrFlat is 5 x 2.5 = 12.5, passed as a Mod without Form, and ShieldFlat
            // is 0.05 x 2.5 = 0.125 with Form.Inc. It is the one Notable here without
            // MasteryNotable, and its mirror is the Toil node c6_a2.
            var c7_b1 = Tree.AddNode("own13645", "Keeper's Vessel", NodeSize.Notable, Branch.Steel, new Vector2(-2446, 2024),
                new List<Mod> { new Mod(Stat.MaxEitrFlat, 12.5f), new Mod(Stat.ShieldFlat, 0.125f) { Form = Form.Inc } });
            c7_b1.Extra = null; c7_b1.Icon = "v2:composite-eitr-rune"; c7_b1.Category = "Eitr and Rune Shield"; c7_b1.TopicTerms = new List<string> { "Eitr and Rune Shield", "Эйтр и рунный щит" };

            // Trinket node outside the cN pattern: PotencyPct 0.06 with Form.Inc over
            // Subject.Trinket. It has no mirrored partner in this method.
            var c8_a1 = Tree.AddNode("own13646", "Ward Potency", NodeSize.Small, Branch.Flesh, new Vector2(50, -3200),
                new List<Mod> { new Mod(Stat.PotencyPct, 0.06f) { Form = Form.Inc, Overs = new[] { Subject.Trinket } } });
            // This is the only node here that sets Tags, alongside a five-entry TopicTerms list
            // for the Adrenaline and Trinkets family.
            c8_a1.Extra = null; c8_a1.Icon = "v2:adrenaline"; c8_a1.Category = "Adrenaline and Trinkets"; c8_a1.Tags = new List<string> { "Сила оберегов" }; c8_a1.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };
        }
    }
}
