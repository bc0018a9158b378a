/*
 * Creates a fixed set of attribute nodes for the passive tree, one after another, inside a single
 * private static method of the partial CleanTree class. Each node comes from Tree.AddNode, which
 * takes an id, a display name, a size, a branch and a 2D position; the object it returns then has
 * its remaining properties set one at a time. Most nodes are Travel-size Path nodes whose three
 * options each add 5 to one attribute. Each of the six g-groups has one Socket-size Attribute
 * Junction at its third position. The six groups lay their nodes along six rays 60 degrees apart
 * around the origin, at almost the same distances on each ray, so each group is close to the
 * previous one turned about the centre.
 */
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no input and returns nothing, so every effect comes from the AddNode calls and the
        /// properties set on the objects they return. No local variable is read again after its own
        /// block, so a node's setup must be finished in that block. Because each property is set
        /// after AddNode returns, anything that reads a node while AddNode is still running sees
        /// none of these values yet.
        /// </summary>
        private static void Nodes1()
        {
            // This node and the next two br5 nodes sit much closer to the origin than the g-groups
            // do. Here the distance is sqrt(600² + 660²), which is about 892, while the nearest
            // g-group node is about 1653 out.
            var b5_2 = Tree.AddNode("br5_2", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(600, 660));
            // Extra is set to null on every node in this method, so no node keeps whatever value
            // the object held when AddNode returned it.
            b5_2.Extra = null;
            // Every Travel node in this method uses this same icon string, while the six junctions
            // set Icon to null.
            b5_2.Icon = "v2:attribute";
            b5_2.Category = "Attributes";
            // On this node and most other Path nodes the tag is the lower-case "attributes", but
            // TopicTerms, the r_6 nodes and the junctions use "Attributes". An ordinal string
            // comparison treats these two spellings as different values. Each target-typed new()
            // builds a fresh list, so no two nodes share a Tags or TopicTerms instance.
            b5_2.Tags = new() { "attributes" };
            b5_2.TopicTerms = new() { "Attributes" };
            // Three options, one for each attribute, each holding a single Mod worth 5. On
            // b-numbered nodes the list order is Dexterity, Strength, Intelligence, so code that
            // reads options by index finds Dexterity at index 0, Strength at 1 and Intelligence at
            // 2.
            b5_2.Options = new()
            {
                new NodeOption
                {
                    // Throughout this method the option names map to stats the same way: Dexterity
                    // to Stat.AttrFinesse, Strength to Stat.AttrMight and Intelligence to
                    // Stat.AttrSpirit. Ids go up by one within a node, here b159, b160 and b161,
                    // and no option Id repeats anywhere in this method. A new option needs an Id
                    // that is not already used.
                    Name = "Dexterity", Id = "b159",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b160",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b161",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // sqrt(272² + 850²) is about 892.5, so this node sits almost as far from the origin as
            // br5_2 does, just at a different angle.
            var b5_8 = Tree.AddNode("br5_8", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(272, 850));
            b5_8.Extra = null;
            b5_8.Icon = "v2:attribute";
            b5_8.Category = "Attributes";
            b5_8.Tags = new() { "attributes" };
            b5_8.TopicTerms = new() { "Attributes" };
            b5_8.Options = new()
            {
                new NodeOption
                {
                    // Ids start again at b181 after br5_2 ended at b161. This method uses none of
                    // the numbers in between.
                    Name = "Dexterity", Id = "b181",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b182",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b183",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // sqrt(217² + 680²) is about 714, which puts this node closer to the origin than the
            // other two br5 nodes.
            var b5_9 = Tree.AddNode("br5_9", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(217, 680));
            b5_9.Extra = null;
            b5_9.Icon = "v2:attribute";
            b5_9.Category = "Attributes";
            b5_9.Tags = new() { "attributes" };
            b5_9.TopicTerms = new() { "Attributes" };
            b5_9.Options = new()
            {
                new NodeOption
                {
                    // Ids b184 to b186 follow br5_8's b183 directly, so these two nodes use one
                    // unbroken run of six Ids.
                    Name = "Dexterity", Id = "b184",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b185",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b186",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // Group g0 runs up the positive y axis. Its distances from the origin are 1653, 1925,
            // 2467, 2898, 3331 and 3763 for r_1 to r_6. From the junction outward the steps are
            // 431, 433 and 432. The five other groups use almost the same distances on rays turned
            // by multiples of 60 degrees.
            var g0_r_1 = Tree.AddNode("g0_r_1", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(4f, 1653));
            g0_r_1.Extra = null;
            g0_r_1.Icon = "v2:attribute";
            g0_r_1.Category = "Attributes";
            g0_r_1.Tags = new() { "attributes" };
            g0_r_1.TopicTerms = new() { "Attributes" };
            g0_r_1.Options = new()
            {
                new NodeOption
                {
                    // Ids b196 to b198; the next node continues the run with b199.
                    Name = "Dexterity", Id = "b196",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b197",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b198",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // 1925 minus 1653 gives a step of only 272 from r_1, the shortest step in the group.
            // The next step, out to the junction at 2467, is 542.
            var g0_r_2 = Tree.AddNode("g0_r_2", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(3f, 1925));
            g0_r_2.Extra = null;
            g0_r_2.Icon = "v2:attribute";
            g0_r_2.Category = "Attributes";
            g0_r_2.Tags = new() { "attributes" };
            g0_r_2.TopicTerms = new() { "Attributes" };
            g0_r_2.Options = new()
            {
                new NodeOption
                {
                    Name = "Dexterity", Id = "b199",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b200",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b201",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // Unlike the Path nodes, this junction uses NodeSize.Socket, a Branch other than Core
            // and a null Icon. The x value is within a thousandth of zero, so the node sits on the
            // vertical axis, lined up with g0_r_4 to g0_r_6, whose x values are tiny negatives of
            // the same kind. Each of the six junctions gets a different Branch: Eitr, Steel, War,
            // Flesh, Wind and Toil.
            var g0_r_3 = Tree.AddNode("g0_r_3", "Attribute Junction", NodeSize.Socket, Branch.Eitr, new UnityEngine.Vector2(-0.00010783599f, 2467));
            g0_r_3.Extra = null;
            g0_r_3.Icon = null;
            g0_r_3.Category = "Attributes";
            // Tags and TopicTerms both name all three attributes as well as the general term. Path
            // nodes carry only the general term.
            g0_r_3.Tags = new() { "Attributes", "Strength", "Dexterity", "Intelligence" };
            g0_r_3.TopicTerms = new() { "Attributes", "Strength", "Dexterity", "Intelligence" };
            // This exact literal is assigned to twelve nodes in this method: the six junctions and
            // the six r_6 nodes. Changing it means editing every copy. Its contents are not read
            // anywhere in this method.
            g0_r_3.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1";
            // A single option, so there is nothing to choose. Its three Mods of 2 add up to 6
            // attribute points spread over all three stats, while one option on a Path node gives
            // 5 to a single stat.
            g0_r_3.Options = new()
            {
                new NodeOption
                {
                    // Id b208 comes after g0_r_2's b201, and the next node resumes at b209.
                    Name = "+2 to all attributes", Id = "b208",
                    Mods = new()
                    {
                        new Mod(Stat.AttrMight, 2),
                        new Mod(Stat.AttrFinesse, 2),
                        new Mod(Stat.AttrSpirit, 2)
                    }
                }
            };

            // 2898 is 431 beyond the junction at 2467. Here too x is a small negative residue
            // rather than exactly zero.
            var g0_r_4 = Tree.AddNode("g0_r_4", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-0.0001266756f, 2898));
            g0_r_4.Extra = null;
            g0_r_4.Icon = "v2:attribute";
            g0_r_4.Category = "Attributes";
            g0_r_4.Tags = new() { "attributes" };
            g0_r_4.TopicTerms = new() { "Attributes" };
            g0_r_4.Options = new()
            {
                new NodeOption
                {
                    // Ids b209 to b211 follow the junction's b208 without a gap.
                    Name = "Dexterity", Id = "b209",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b210",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b211",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // 3331 is 433 beyond g0_r_4 on the same vertical line.
            var g0_r_5 = Tree.AddNode("g0_r_5", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-0.00014560264f, 3331));
            g0_r_5.Extra = null;
            g0_r_5.Icon = "v2:attribute";
            g0_r_5.Category = "Attributes";
            g0_r_5.Tags = new() { "attributes" };
            g0_r_5.TopicTerms = new() { "Attributes" };
            g0_r_5.Options = new()
            {
                new NodeOption
                {
                    // Ids b212 to b214 close the run of b Ids for group g0.
                    Name = "Dexterity", Id = "b212",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b213",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b214",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // The outermost node of g0, at 3763. Like every r_6 node here, it differs from the
            // other Path nodes in four ways: it sets MasteryId, its Tags use the capitalised
            // "Attributes", its options put Strength first, and its Ids use the o prefix.
            var g0_r_6 = Tree.AddNode("g0_r_6", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-0.00016448596f, 3763));
            g0_r_6.Extra = null;
            g0_r_6.Icon = "v2:attribute";
            g0_r_6.Category = "Attributes";
            g0_r_6.Tags = new() { "Attributes" };
            g0_r_6.TopicTerms = new() { "Attributes" };
            g0_r_6.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1";
            g0_r_6.Options = new()
            {
                new NodeOption
                {
                    // On r_6 nodes index 0 is Strength and index 1 is Dexterity, the reverse of
                    // the b-numbered nodes. The o Ids across all six r_6 nodes run from o2576 to
                    // o2593 with no gaps, three per node.
                    Name = "Strength", Id = "o2576",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Dexterity", Id = "o2577",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "o2578",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // Group g1 starts here on the ray at 150 degrees, 60 degrees on from g0's 90.
            // sqrt(1430² + 830²) is about 1653.4, which matches g0_r_1's distance of 1653.
            var g1_r_1 = Tree.AddNode("g1_r_1", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-1430, 830));
            g1_r_1.Extra = null;
            g1_r_1.Icon = "v2:attribute";
            g1_r_1.Category = "Attributes";
            g1_r_1.Tags = new() { "attributes" };
            g1_r_1.TopicTerms = new() { "Attributes" };
            g1_r_1.Options = new()
            {
                new NodeOption
                {
                    Name = "Dexterity", Id = "b231",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b232",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b233",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // sqrt(1665² + 965²) is about 1924.4, close to g0_r_2's 1925.
            var g1_r_2 = Tree.AddNode("g1_r_2", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-1665, 965));
            g1_r_2.Extra = null;
            g1_r_2.Icon = "v2:attribute";
            g1_r_2.Category = "Attributes";
            g1_r_2.Tags = new() { "attributes" };
            g1_r_2.TopicTerms = new() { "Attributes" };
            g1_r_2.Options = new()
            {
                new NodeOption
                {
                    Name = "Dexterity", Id = "b234",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b235",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b236",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // The coordinates are 2467 times (−cos 30°, sin 30°). That gives −2467 × 0.8660 ≈
            // −2136.48 and 2467 × 0.5 = 1233.5, the same distance as g0_r_3 turned 60 degrees. Its
            // Branch is Steel.
            var g1_r_3 = Tree.AddNode("g1_r_3", "Attribute Junction", NodeSize.Socket, Branch.Steel, new UnityEngine.Vector2(-2136.4846f, 1233.5001f));
            g1_r_3.Extra = null;
            g1_r_3.Icon = null;
            g1_r_3.Category = "Attributes";
            g1_r_3.Tags = new() { "Attributes", "Strength", "Dexterity", "Intelligence" };
            g1_r_3.TopicTerms = new() { "Attributes", "Strength", "Dexterity", "Intelligence" };
            // The same twelve-copy MasteryId literal as on g0_r_3.
            g1_r_3.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1";

            // 2898 × 0.8660 ≈ 2509.74 and 2898 × 0.5 = 1449, which is g0_r_4's distance carried
            // onto the 150-degree ray.
            var g1_r_4 = Tree.AddNode("g1_r_4", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-2509.7415f, 1449.0002f));
            g1_r_4.Extra = null;
            g1_r_4.Icon = "v2:attribute";
            g1_r_4.Category = "Attributes";
            g1_r_4.Tags = new() { "attributes" };
            g1_r_4.TopicTerms = new() { "Attributes" };
            g1_r_4.Options = new()
            {
                new NodeOption
                {
                    // Ids b244 to b246.
                    Name = "Dexterity", Id = "b244",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b245",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b246",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // 3331 × 0.8660 ≈ 2884.73 and 3331 × 0.5 = 1665.5, matching g0_r_5's distance.
            var g1_r_5 = Tree.AddNode("g1_r_5", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-2884.7305f, 1665.5002f));
            g1_r_5.Extra = null;
            g1_r_5.Icon = "v2:attribute";
            g1_r_5.Category = "Attributes";
            g1_r_5.Tags = new() { "attributes" };
            g1_r_5.TopicTerms = new() { "Attributes" };
            g1_r_5.Options = new()
            {
                new NodeOption
                {
                    // Ids b247 to b249 continue straight on from g1_r_4.
                    Name = "Dexterity", Id = "b247",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b248",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b249",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // 3763 × 0.8660 ≈ 3258.85 and 3763 × 0.5 = 1881.5. This is g1's outermost node, set up
            // in the same way as g0_r_6.
            var g1_r_6 = Tree.AddNode("g1_r_6", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-3258.8535f, 1881.5002f));
            g1_r_6.Extra = null;
            g1_r_6.Icon = "v2:attribute";
            g1_r_6.Category = "Attributes";
            g1_r_6.Tags = new() { "Attributes" };
            g1_r_6.TopicTerms = new() { "Attributes" };
            g1_r_6.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1";
            g1_r_6.Options = new()
            {
                new NodeOption
                {
                    // o2579 to o2581 pick up right after g0_r_6's o2578, with Strength again
                    // first.
                    Name = "Strength", Id = "o2579",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Dexterity", Id = "o2580",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "o2581",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // Group g2 uses the ray at 210 degrees. Its first node mirrors g1_r_1 across the x
            // axis: the x is the same and the y is negated.
            var g2_r_1 = Tree.AddNode("g2_r_1", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-1430, -830));
            g2_r_1.Extra = null;
            g2_r_1.Icon = "v2:attribute";
            g2_r_1.Category = "Attributes";
            g2_r_1.Tags = new() { "attributes" };
            g2_r_1.TopicTerms = new() { "Attributes" };
            g2_r_1.Options = new()
            {
                new NodeOption
                {
                    Name = "Dexterity", Id = "b266",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b267",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b268",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // This point is a few units away from the exact mirror of g1_r_2's (−1665, 965). Its
            // distance, sqrt(1668² + 960²), is about 1924.5, so it stays within about one unit of
            // the other groups.
            var g2_r_2 = Tree.AddNode("g2_r_2", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-1668, -960));
            g2_r_2.Extra = null;
            g2_r_2.Icon = "v2:attribute";
            g2_r_2.Category = "Attributes";
            g2_r_2.Tags = new() { "attributes" };
            g2_r_2.TopicTerms = new() { "Attributes" };
            g2_r_2.Options = new()
            {
                new NodeOption
                {
                    Name = "Dexterity", Id = "b269",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b270",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b271",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // The mirror of g1_r_3 across the x axis, with Branch War. Like g0_r_3, it carries the
            // single +2 option.
            var g2_r_3 = Tree.AddNode("g2_r_3", "Attribute Junction", NodeSize.Socket, Branch.War, new UnityEngine.Vector2(-2136.4846f, -1233.5001f));
            g2_r_3.Extra = null;
            g2_r_3.Icon = null;
            g2_r_3.Category = "Attributes";
            g2_r_3.Tags = new() { "Attributes", "Strength", "Dexterity", "Intelligence" };
            g2_r_3.TopicTerms = new() { "Attributes", "Strength", "Dexterity", "Intelligence" };
            g2_r_3.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1";
            // The same single option as g0_r_3: 2 each to AttrMight, AttrFinesse and AttrSpirit, 6
            // points in total.
            g2_r_3.Options = new()
            {
                new NodeOption
                {
                    // Id b278 sits between g2_r_2's b271 and g2_r_4's b279.
                    Name = "+2 to all attributes", Id = "b278",
                    Mods = new()
                    {
                        new Mod(Stat.AttrMight, 2),
                        new Mod(Stat.AttrFinesse, 2),
                        new Mod(Stat.AttrSpirit, 2)
                    }
                }
            };

            // The mirror of g1_r_4 at distance 2898: the x is the same and the y is negated.
            var g2_r_4 = Tree.AddNode("g2_r_4", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-2509.7415f, -1449.0002f));
            g2_r_4.Extra = null;
            g2_r_4.Icon = "v2:attribute";
            g2_r_4.Category = "Attributes";
            g2_r_4.Tags = new() { "attributes" };
            g2_r_4.TopicTerms = new() { "Attributes" };
            g2_r_4.Options = new()
            {
                new NodeOption
                {
                    // Ids b279 to b281.
                    Name = "Dexterity", Id = "b279",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b280",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b281",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // Distance 3331, the mirror of g1_r_5.
            var g2_r_5 = Tree.AddNode("g2_r_5", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-2884.7305f, -1665.5002f));
            g2_r_5.Extra = null;
            g2_r_5.Icon = "v2:attribute";
            g2_r_5.Category = "Attributes";
            g2_r_5.Tags = new() { "attributes" };
            g2_r_5.TopicTerms = new() { "Attributes" };
            g2_r_5.Options = new()
            {
                new NodeOption
                {
                    // Ids b282 to b284 end the b run for group g2.
                    Name = "Dexterity", Id = "b282",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b283",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b284",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // g2's outermost node at 3763, set up the same way as the other r_6 nodes.
            var g2_r_6 = Tree.AddNode("g2_r_6", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-3258.8535f, -1881.5002f));
            g2_r_6.Extra = null;
            g2_r_6.Icon = "v2:attribute";
            g2_r_6.Category = "Attributes";
            g2_r_6.Tags = new() { "Attributes" };
            g2_r_6.TopicTerms = new() { "Attributes" };
            g2_r_6.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1";
            g2_r_6.Options = new()
            {
                new NodeOption
                {
                    // o2582 to o2584 follow g1_r_6's o2581.
                    Name = "Strength", Id = "o2582",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Dexterity", Id = "o2583",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "o2584",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // Group g3 runs down the negative y axis at 270 degrees. Its first point, (−4, −1653),
            // is g0_r_1's (4, 1653) with both coordinates negated.
            var g3_r_1 = Tree.AddNode("g3_r_1", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-4, -1653));
            g3_r_1.Extra = null;
            g3_r_1.Icon = "v2:attribute";
            g3_r_1.Category = "Attributes";
            g3_r_1.Tags = new() { "attributes" };
            g3_r_1.TopicTerms = new() { "Attributes" };
            g3_r_1.Options = new()
            {
                new NodeOption
                {
                    Name = "Dexterity", Id = "b301",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b302",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b303",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // (−3, −1925) is g0_r_2 negated, again 272 beyond r_1.
            var g3_r_2 = Tree.AddNode("g3_r_2", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-3, -1925));
            g3_r_2.Extra = null;
            g3_r_2.Icon = "v2:attribute";
            g3_r_2.Category = "Attributes";
            g3_r_2.Tags = new() { "attributes" };
            g3_r_2.TopicTerms = new() { "Attributes" };
            g3_r_2.Options = new()
            {
                new NodeOption
                {
                    Name = "Dexterity", Id = "b304",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b305",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b306",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // Both the x value and the y distance of 2467 match g0_r_3, with y negated. Its Branch
            // is Flesh.
            var g3_r_3 = Tree.AddNode("g3_r_3", "Attribute Junction", NodeSize.Socket, Branch.Flesh, new UnityEngine.Vector2(-0.00010783599f, -2467));
            g3_r_3.Extra = null;
            g3_r_3.Icon = null;
            g3_r_3.Category = "Attributes";
            g3_r_3.Tags = new() { "Attributes", "Strength", "Dexterity", "Intelligence" };
            g3_r_3.TopicTerms = new() { "Attributes", "Strength", "Dexterity", "Intelligence" };
            // The same shared MasteryId literal as the other junctions.
            g3_r_3.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1";

            // The x is the same tiny negative value as on g0_r_4, while the y is negated to −2898.
            var g3_r_4 = Tree.AddNode("g3_r_4", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-0.0001266756f, -2898));
            g3_r_4.Extra = null;
            g3_r_4.Icon = "v2:attribute";
            g3_r_4.Category = "Attributes";
            g3_r_4.Tags = new() { "attributes" };
            g3_r_4.TopicTerms = new() { "Attributes" };
            g3_r_4.Options = new()
            {
                new NodeOption
                {
                    // Ids b314 to b316.
                    Name = "Dexterity", Id = "b314",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b315",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b316",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // Distance 3331 below the origin, 433 beyond g3_r_4.
            var g3_r_5 = Tree.AddNode("g3_r_5", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-0.00014560264f, -3331));
            g3_r_5.Extra = null;
            g3_r_5.Icon = "v2:attribute";
            g3_r_5.Category = "Attributes";
            g3_r_5.Tags = new() { "attributes" };
            g3_r_5.TopicTerms = new() { "Attributes" };
            g3_r_5.Options = new()
            {
                new NodeOption
                {
                    // Ids b317 to b319.
                    Name = "Dexterity", Id = "b317",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b318",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b319",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // g3's outermost node at y −3763, set up like the other r_6 nodes.
            var g3_r_6 = Tree.AddNode("g3_r_6", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-0.00016448596f, -3763));
            g3_r_6.Extra = null;
            g3_r_6.Icon = "v2:attribute";
            g3_r_6.Category = "Attributes";
            g3_r_6.Tags = new() { "Attributes" };
            g3_r_6.TopicTerms = new() { "Attributes" };
            g3_r_6.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1";
            g3_r_6.Options = new()
            {
                new NodeOption
                {
                    // o2585 to o2587.
                    Name = "Strength", Id = "o2585",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Dexterity", Id = "o2586",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "o2587",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // Group g4 uses the ray at 330 degrees. (1430, −830) is g1_r_1's point with both
            // coordinates negated, so it is again about 1653.4 from the origin.
            var g4_r_1 = Tree.AddNode("g4_r_1", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(1430, -830));
            g4_r_1.Extra = null;
            g4_r_1.Icon = "v2:attribute";
            g4_r_1.Category = "Attributes";
            g4_r_1.Tags = new() { "attributes" };
            g4_r_1.TopicTerms = new() { "Attributes" };
            g4_r_1.Options = new()
            {
                new NodeOption
                {
                    // Ids b336 to b338.
                    Name = "Dexterity", Id = "b336",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b337",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b338",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // g1_r_2's point negated, about 1924.4 from the origin.
            var g4_r_2 = Tree.AddNode("g4_r_2", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(1665, -965));
            g4_r_2.Extra = null;
            g4_r_2.Icon = "v2:attribute";
            g4_r_2.Category = "Attributes";
            g4_r_2.Tags = new() { "attributes" };
            g4_r_2.TopicTerms = new() { "Attributes" };
            g4_r_2.Options = new()
            {
                new NodeOption
                {
                    // Ids b339 to b341.
                    Name = "Dexterity", Id = "b339",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b340",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b341",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // Differs from g1_r_3 only in the last digits of each coordinate, so the distance is
            // still about 2467. Its Branch is Wind, and it carries the single +2 option.
            var g4_r_3 = Tree.AddNode("g4_r_3", "Attribute Junction", NodeSize.Socket, Branch.Wind, new UnityEngine.Vector2(2136.4844f, -1233.5005f));
            g4_r_3.Extra = null;
            g4_r_3.Icon = null;
            g4_r_3.Category = "Attributes";
            g4_r_3.Tags = new() { "Attributes", "Strength", "Dexterity", "Intelligence" };
            g4_r_3.TopicTerms = new() { "Attributes", "Strength", "Dexterity", "Intelligence" };
            g4_r_3.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1";
            // The same single option, 2 to each of the three stats.
            g4_r_3.Options = new()
            {
                new NodeOption
                {
                    // Id b348 comes between b341 and b349.
                    Name = "+2 to all attributes", Id = "b348",
                    Mods = new()
                    {
                        new Mod(Stat.AttrMight, 2),
                        new Mod(Stat.AttrFinesse, 2),
                        new Mod(Stat.AttrSpirit, 2)
                    }
                }
            };

            // Distance 2898 on the 330-degree ray.
            var g4_r_4 = Tree.AddNode("g4_r_4", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(2509.7415f, -1449.0006f));
            g4_r_4.Extra = null;
            g4_r_4.Icon = "v2:attribute";
            g4_r_4.Category = "Attributes";
            g4_r_4.Tags = new() { "attributes" };
            g4_r_4.TopicTerms = new() { "Attributes" };
            g4_r_4.Options = new()
            {
                new NodeOption
                {
                    // Ids b349 to b351.
                    Name = "Dexterity", Id = "b349",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b350",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b351",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // Distance 3331 on the 330-degree ray.
            var g4_r_5 = Tree.AddNode("g4_r_5", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(2884.7305f, -1665.5006f));
            g4_r_5.Extra = null;
            g4_r_5.Icon = "v2:attribute";
            g4_r_5.Category = "Attributes";
            g4_r_5.Tags = new() { "attributes" };
            g4_r_5.TopicTerms = new() { "Attributes" };
            g4_r_5.Options = new()
            {
                new NodeOption
                {
                    // Ids b352 to b354.
                    Name = "Dexterity", Id = "b352",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b353",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b354",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // g4's outermost node at distance 3763, set up like the other r_6 nodes.
            var g4_r_6 = Tree.AddNode("g4_r_6", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(3258.8533f, -1881.5007f));
            g4_r_6.Extra = null;
            g4_r_6.Icon = "v2:attribute";
            g4_r_6.Category = "Attributes";
            g4_r_6.Tags = new() { "Attributes" };
            g4_r_6.TopicTerms = new() { "Attributes" };
            g4_r_6.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1";
            g4_r_6.Options = new()
            {
                new NodeOption
                {
                    // o2588 to o2590.
                    Name = "Strength", Id = "o2588",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Dexterity", Id = "o2589",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "o2590",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // Group g5 uses the ray at 30 degrees. (1434, 823) is a few units away from the mirror
            // of g4_r_1, but sqrt(1434² + 823²) is still about 1653.4.
            var g5_r_1 = Tree.AddNode("g5_r_1", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(1434, 823));
            g5_r_1.Extra = null;
            g5_r_1.Icon = "v2:attribute";
            g5_r_1.Category = "Attributes";
            g5_r_1.Tags = new() { "attributes" };
            g5_r_1.TopicTerms = new() { "Attributes" };
            g5_r_1.Options = new()
            {
                new NodeOption
                {
                    // Ids b371 to b373.
                    Name = "Dexterity", Id = "b371",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b372",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b373",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // The mirror of g2_r_2, with x negated: about 1924.5 from the origin.
            var g5_r_2 = Tree.AddNode("g5_r_2", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(1668, 960));
            g5_r_2.Extra = null;
            g5_r_2.Icon = "v2:attribute";
            g5_r_2.Category = "Attributes";
            g5_r_2.Tags = new() { "attributes" };
            g5_r_2.TopicTerms = new() { "Attributes" };
            g5_r_2.Options = new()
            {
                new NodeOption
                {
                    // Ids b374 to b376.
                    Name = "Dexterity", Id = "b374",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b375",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b376",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // 2467 times (cos 30°, sin 30°) gives (2136.48, 1233.5). Its Branch is Toil.
            var g5_r_3 = Tree.AddNode("g5_r_3", "Attribute Junction", NodeSize.Socket, Branch.Toil, new UnityEngine.Vector2(2136.4846f, 1233.5f));
            g5_r_3.Extra = null;
            g5_r_3.Icon = null;
            g5_r_3.Category = "Attributes";
            g5_r_3.Tags = new() { "Attributes", "Strength", "Dexterity", "Intelligence" };
            g5_r_3.TopicTerms = new() { "Attributes", "Strength", "Dexterity", "Intelligence" };
            // The same shared MasteryId literal as the other junctions.
            g5_r_3.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1";

            // Distance 2898 on the 30-degree ray.
            var g5_r_4 = Tree.AddNode("g5_r_4", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(2509.7415f, 1449f));
            g5_r_4.Extra = null;
            g5_r_4.Icon = "v2:attribute";
            g5_r_4.Category = "Attributes";
            g5_r_4.Tags = new() { "attributes" };
            g5_r_4.TopicTerms = new() { "Attributes" };
            g5_r_4.Options = new()
            {
                new NodeOption
                {
                    // Ids b384 to b386.
                    Name = "Dexterity", Id = "b384",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b385",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b386",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // Distance 3331 on the 30-degree ray.
            var g5_r_5 = Tree.AddNode("g5_r_5", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(2884.7305f, 1665.5f));
            g5_r_5.Extra = null;
            g5_r_5.Icon = "v2:attribute";
            g5_r_5.Category = "Attributes";
            g5_r_5.Tags = new() { "attributes" };
            g5_r_5.TopicTerms = new() { "Attributes" };
            g5_r_5.Options = new()
            {
                new NodeOption
                {
                    // Ids b387 to b389.
                    Name = "Dexterity", Id = "b387",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b388",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b389",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // g5's outermost node at distance 3763, and the last of the six r_6 nodes.
            var g5_r_6 = Tree.AddNode("g5_r_6", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(3258.8535f, 1881.5f));
            g5_r_6.Extra = null;
            g5_r_6.Icon = "v2:attribute";
            g5_r_6.Category = "Attributes";
            g5_r_6.Tags = new() { "Attributes" };
            g5_r_6.TopicTerms = new() { "Attributes" };
            g5_r_6.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1";
            g5_r_6.Options = new()
            {
                new NodeOption
                {
                    // o2591 to o2593 end the unbroken o run that began at o2576.
                    Name = "Strength", Id = "o2591",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Dexterity", Id = "o2592",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "o2593",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };

            // A Core Path node beside group g0's junction. Its distance from g0_r_3 at (0, 2467)
            // is sqrt(235² + 17²), about 235.6. It is set up exactly like the other b-numbered
            // Path nodes.
            var c2_0_2 = Tree.AddNode("c2_0_2", "Path", NodeSize.Travel, Branch.Core, new UnityEngine.Vector2(-235, 2450));
            c2_0_2.Extra = null;
            c2_0_2.Icon = "v2:attribute";
            c2_0_2.Category = "Attributes";
            c2_0_2.Tags = new() { "attributes" };
            c2_0_2.TopicTerms = new() { "Attributes" };
            c2_0_2.Options = new()
            {
                new NodeOption
                {
                    // b400 to b402 are the highest b Ids in this method, well above g5's b389.
                    Name = "Dexterity", Id = "b400",
                    Mods = new() { new Mod(Stat.AttrFinesse, 5) }
                },
                new NodeOption
                {
                    Name = "Strength", Id = "b401",
                    Mods = new() { new Mod(Stat.AttrMight, 5) }
                },
                new NodeOption
                {
                    Name = "Intelligence", Id = "b402",
                    Mods = new() { new Mod(Stat.AttrSpirit, 5) }
                },
            };
        }
    }
}
