/*
 * Adds a batch of attribute nodes to the passive tree. Each Tree.AddNode call registers a "Path"
 * node with an id, size, branch and fixed Vector2 position, and the returned Node then gets its
 * icon, category, tag and topic term. All but one node then get an Options list of three
 * NodeOption choices: Dexterity, Strength and Intelligence, each with a single Mod worth 5f on
 * Stat.AttrFinesse, Stat.AttrMight or Stat.AttrSpirit. The positions are tied together: sp2_5,
 * sp2_6, the sd2 nodes and c3_2_7 to c3_2_9 are sp1_5, sp1_6, the sd1 nodes and c3_1_7 to c3_1_9
 * turned by 60 degrees about the origin, and the c2_3 nodes are the c2_2 nodes with x negated.
 * Every value is a literal, so moving one node of a matched pair keeps the pattern only if its
 * partner moves too.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// The method is private and static inside a partial class, so only CleanTree's other parts
        /// can call it. It takes no arguments and returns nothing, and its whole effect is the
        /// nodes it hands to Tree. All node ids passed to AddNode and all option Ids are distinct
        /// within this method, and any copied block should keep that true. Each node sits in its
        /// own brace block so that the locals n and o can be declared again for the next node.
        /// </summary>
        private static void Nodes3()
        {
            { Node n = Tree.AddNode("c3_1_7", "Path", NodeSize.Travel, Branch.Core, new Vector2(-3698.0f, -886.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // Category, the lowercase "attributes" tag and the "Attributes" topic term repeat
                // on nearly every node. The two nodes that also carry a MasteryId spell the tag
                // with a capital letter instead.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                // The list o collects the choices and is assigned to n.Options in one step at the
                // end of the block, so Options is set whole rather than built up on the node.
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                // Each node gets three choices in the order Dexterity, Strength, Intelligence, and
                // each choice has exactly one Mod. Dexterity pairs with Stat.AttrFinesse, Strength
                // with Stat.AttrMight and Intelligence with Stat.AttrSpirit, always with 5f and
                // false as the other arguments. The shown Name and the granted stat are written
                // separately, so keep that pairing when editing.
                o.Add(new NodeOption { Name = "Dexterity", Id = "b558", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b559", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b560", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c3_1_8", "Path", NodeSize.Travel, Branch.Core, new Vector2(-3561.0f, -1200.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // This node at (-3561, -1200) is one step from c3_1_7 at (-3698, -886), an offset
                // of (+137, -314). The next step, to c3_1_9, is (+132, -298), so the three c3_1
                // nodes lie close to one line.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                // Option Ids carry on from the previous block: b558 to b560 there and b561 to b563
                // here. Each node takes the next three numbers in Dexterity, Strength,
                // Intelligence order.
                o.Add(new NodeOption { Name = "Dexterity", Id = "b561", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b562", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b563", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c3_1_9", "Path", NodeSize.Travel, Branch.Core, new Vector2(-3429.0f, -1498.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // c3_1_9 ends the c3_1 run in this method. Its options b564 to b566 are followed
                // directly by sp1_5's b567, so the numbering does not restart when the id prefix
                // changes.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b564", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b565", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b566", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("sp1_5", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2990.0f, -0.0002613941f)); n.Extra = null; n.Icon = "v2:attribute";
                // The y value -0.0002613941 is within a thousandth of zero, so sp1_5 sits on the x
                // axis at x = -2990. sp1_6 below does the same at x = -3470, 480 units further
                // out.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                // Every option here sets Icon and Extra to null and Broken to false explicitly.
                // The node's own Icon "v2:attribute" is the only icon this block gives.
                o.Add(new NodeOption { Name = "Dexterity", Id = "b567", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b568", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b569", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("sp1_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(-3470.0f, -0.00030335702f)); n.Extra = null; n.Icon = "v2:attribute";
                // sp1_6 continues the spoke from sp1_5. With y near zero, the two nodes differ
                // only in x, -2990 against -3470.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b570", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b571", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b572", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("sd1_a_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1062.0f, -232.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // sd1_a_1 at (-1062, -232) and sd1_b_1 at (-1062, 232) mirror each other across
                // the x axis, and so do sd1_a_2 and sd1_b_2 at y = -169 and 169. Moving one side
                // alone breaks that symmetry.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b573", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b574", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b575", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("sd1_a_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1220.0f, -169.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // sd1_a_2 steps (-158, +63) from sd1_a_1, moving outward in x and toward the axis
                // in y.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b576", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b577", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b578", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("sd1_b_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1062.0f, 232.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // This node mirrors sd1_a_1, with the same x and y negated, and carries the same
                // three options under new Ids b579 to b581.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b579", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b580", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b581", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("sd1_b_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1220.0f, 169.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // This node mirrors sd1_a_2. Its options b582 to b584 end an unbroken run of Ids
                // that starts at b558.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b582", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b583", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b584", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c2_2_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2004.0f, -1428.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // Option Ids jump here from b584 to b588, and more jumps follow. The numbering in
                // this method rises but is not contiguous, so one node's Ids cannot be worked out
                // from another's by arithmetic.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b588", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b589", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b590", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c2_2_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1740.0f, -1776.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // c2_2_3 steps (+264, -348) from c2_2_2 at (-2004, -1428). Across the c2_2 run, x
                // rises toward zero while y falls.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b591", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b592", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b593", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c2_2_5", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1397.0f, -2068.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // Node ids are plain strings, and this method makes no call that connects one node
                // to another. The chain suggested by c2_2_2, c2_2_3 and c2_2_5 is expressed here
                // only through their positions.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b597", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b598", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b599", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c2_2_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1248.0f, -2160.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // Unlike its neighbours, c2_2_6 carries a capitalised "Attributes" tag and a
                // MasteryId. Its mirror c2_3_6 at (1248, -2160) is set up the same way, so a
                // change to one usually belongs in both.
                n.Category = "Attributes"; n.Tags = new List<string> { "Attributes" };
                // The MasteryId string is the same on both nodes that carry one. This method
                // stores it as given and neither reads nor splits it.
                n.TopicTerms = new List<string> { "Attributes" }; n.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1"; var o = new List<NodeOption>();
                // These options use the o-prefixed Ids o2600 to o2602 and list Strength before
                // Dexterity, while the b-prefixed nodes list Dexterity first. The stat paired with
                // each name is unchanged, but picking an option by position gives a different
                // attribute on this node.
                o.Add(new NodeOption { Name = "Strength", Id = "o2600", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Dexterity", Id = "o2601", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "o2602", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c2_2_7", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1092.0f, -2244.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // c2_2_7 at (-1092, -2244) mirrors c2_3_5 at (1092, -2244). The c2_2 and c2_3 runs
                // share their y values and differ only in the sign of x.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b607", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b608", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b609", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c2_2_9", "Path", NodeSize.Travel, Branch.Core, new Vector2(-668.0f, -2395.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // c2_2_9 at (-668, -2395) mirrors c2_3_3 at (668, -2395).
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b613", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b614", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b615", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c2_2_10", "Path", NodeSize.Travel, Branch.Core, new Vector2(-235.0f, -2450.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // c2_2_10 at x = -235 is the innermost node of its run. It faces c2_3_2 at x =
                // 235, a gap of 470 units across the y axis.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b616", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b617", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b618", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("sp2_2", "Path", NodeSize.Socket, Branch.War, new Vector2(-648.0f, -1122.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // sp2_2 is the only node in this method on Branch.War and one of two with
                // NodeSize.Socket. It still gets the attribute icon and the usual three options,
                // unlike the other socket node, c3_2_5, further down.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b625", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b626", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b627", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("sp2_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(-864.0f, -1488.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // sp2_3 continues outward from sp2_2 by (-216, -366). For sp2_2 through sp2_6, x
                // divided by y stays between about 0.57 and 0.58, so they lie close to one ray
                // from the origin, 60 degrees from the sp1 spoke.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b628", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b629", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b630", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("sp2_4", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1134.9998f, -1965.8777f)); n.Extra = null; n.Icon = "v2:attribute";
                // The fractional coordinates put sp2_4 exactly on that ray: 1134.9998 / 1965.8777
                // ≈ 0.5773. Its distance from the origin is √(1135² + 1965.9²) ≈ 2270.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b631", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b632", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b633", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c3_2_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(-3012.0f, -2220.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // c3_2_1 starts the c3_2 run at (-3012, -2220). Each step to c3_2_4 moves about
                // +190 to +230 in x and -264 to -288 in y.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b634", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b635", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b636", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c3_2_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2820.0f, -2484.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // c3_2_2 steps (+192, -264) from c3_2_1. Its options are b637 to b639.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b637", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b638", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b639", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c3_2_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2616.0f, -2760.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // c3_2_3 steps (+204, -276) from c3_2_2. Its Ids b640 to b642 follow on without a
                // gap.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b640", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b641", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b642", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c3_2_4", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2388.0f, -3048.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // c3_2_4 is the last travel node before the socket c3_2_5. The step to that socket
                // is about (+383, -425), longer than the earlier c3_2 steps.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b643", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b644", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b645", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            // Unlike every other node in this method, c3_2_5 is held in the named local attr2
            // outside a brace block, so that name stays in scope to the end of Nodes3. It is a
            // Socket on Branch.Flesh, its Icon is null rather than "v2:attribute", and no Options
            // list is assigned to it here.
            Node attr2 = Tree.AddNode("c3_2_5", "Path", NodeSize.Socket, Branch.Flesh, new Vector2(-2004.9996f, -3472.762f)); attr2.Extra = null; attr2.Icon = null;
                // attr2 gets the same Category, tag and topic term as the travel nodes, so these
                // fields alone do not tell it apart. Its Size, Branch, Icon and lack of Options
                // are what differ.
                attr2.Category = "Attributes"; attr2.Tags = new List<string> { "attributes" };
                // The brace block opening after attr2's setup on this line belongs to a separate
                // node, c3_2_6, and not to attr2.
                attr2.TopicTerms = new List<string> { "Attributes" }; { Node n = Tree.AddNode("c3_2_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1446.0f, -3592.0f)); n.Extra = null; n.Icon = "v2:attribute";
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                // c3_2_6's options are b649 to b651. The Id sequence jumps to them from b645 on
                // c3_2_4.
                o.Add(new NodeOption { Name = "Dexterity", Id = "b649", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b650", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b651", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c3_2_7", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1082.0f, -3646.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // From c3_2_6 at (-1446, -3592), the run levels out, with steps of (+364, -54),
                // (+341, -38) and (+324, -34). c3_2_7 is c3_1_7 (-3698, -886) turned by 60
                // degrees: -3698·0.5 + 886·0.866 ≈ -1082 and -3698·0.866 - 886·0.5 ≈ -3646.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b652", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b653", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b654", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c3_2_8", "Path", NodeSize.Travel, Branch.Core, new Vector2(-741.0f, -3684.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // c3_2_8 at (-741, -3684) is c3_1_8 turned the same way: -1780.5 + 1039.2 ≈ -741
                // and -3083.8 - 600 ≈ -3684.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b655", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b656", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b657", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c3_2_9", "Path", NodeSize.Travel, Branch.Core, new Vector2(-417.0f, -3718.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // c3_2_9 is the innermost c3_2 node, at x = -417. It matches c3_1_9 (-3429, -1498)
                // under the 60 degree turn.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b658", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b659", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b660", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("sp2_5", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1494.9998f, -2589.416f)); n.Extra = null; n.Icon = "v2:attribute";
                // sp2_5 is sp1_5 (-2990, 0) turned by 60 degrees: -2990·0.5 = -1495 and
                // -2990·0.866 ≈ -2589.4. Both nodes therefore sit 2990 units from the origin, and
                // the step from sp2_4 is about (-360, -624).
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b661", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b662", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b663", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("sp2_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1734.9996f, -3005.1084f)); n.Extra = null; n.Icon = "v2:attribute";
                // sp2_6 is sp1_6 (-3470, 0) turned the same way, giving (-1735, -3005.1). The step
                // from sp2_5 is about (-240, -416), again with the 0.577 ratio, and the distance
                // from the origin stays 3470.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b664", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b665", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b666", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("sd2_a_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(-330.0f, -1036.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // sd2_a_1 is sd1_a_1 (-1062, -232) turned by 60 degrees with x' = x·0.5 − y·0.866
                // and y' = x·0.866 + y·0.5. That gives -531 + 200.9 ≈ -330 and -919.7 - 116 ≈
                // -1036, the literal values used here.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b667", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b668", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b669", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("sd2_a_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(-464.0f, -1141.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // sd2_a_2 comes from sd1_a_2 (-1220, -169) by the same turn: -610 + 146.4 ≈ -464
                // and -1056.5 - 84.5 = -1141.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b670", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b671", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b672", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("sd2_b_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(-732.0f, -804.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // sd2_b_1 comes from sd1_b_1 (-1062, 232): -531 - 200.9 ≈ -732 and -919.7 + 116 ≈
                // -804. The a/b mirror across the x axis in the sd1 pair becomes a mirror across
                // the turned axis here.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b673", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b674", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b675", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("sd2_b_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(-756.0f, -972.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // sd2_b_2 comes from sd1_b_2 (-1220, 169), giving about (-756, -972). Its options
                // b676 to b678 close the sd2 group.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b676", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b677", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b678", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c2_3_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(235.0f, -2450.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // c2_3_2 opens the c2_3 run, the x-mirror of the c2_2 run. Its y value of -2450
                // repeats c2_2_10's exactly.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b682", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b683", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b684", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c2_3_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(668.0f, -2395.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // c2_3_3 mirrors c2_2_9. Its Ids b685 to b687 directly follow c2_3_2's.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b685", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b686", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b687", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c2_3_5", "Path", NodeSize.Travel, Branch.Core, new Vector2(1092.0f, -2244.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // c2_3_5 mirrors c2_2_7. Its option Ids jump from b687 to b691.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b691", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b692", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b693", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c2_3_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(1248.0f, -2160.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // This node matches c2_2_6 except for the sign of x and the Ids o2603 to o2605. It
                // has the same capitalised tag and MasteryId string.
                n.Category = "Attributes"; n.Tags = new List<string> { "Attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; n.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1"; var o = new List<NodeOption>();
                // As on c2_2_6, Strength comes first, Dexterity second and Intelligence last, with
                // the usual stat for each name.
                o.Add(new NodeOption { Name = "Strength", Id = "o2603", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Dexterity", Id = "o2604", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "o2605", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c2_3_7", "Path", NodeSize.Travel, Branch.Core, new Vector2(1397.0f, -2068.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // c2_3_7 at (1397, -2068) mirrors c2_2_5. Its Ids start at b701, after the
                // o-series node above.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b701", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b702", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b703", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }

            { Node n = Tree.AddNode("c2_3_9", "Path", NodeSize.Travel, Branch.Core, new Vector2(1740.0f, -1776.0f)); n.Extra = null; n.Icon = "v2:attribute";
                // c2_3_9 at (1740, -1776) is the last node Nodes3 adds and mirrors c2_2_3. Its
                // options b707 to b709 carry the highest b Ids in this method.
                n.Category = "Attributes"; n.Tags = new List<string> { "attributes" };
                n.TopicTerms = new List<string> { "Attributes" }; var o = new List<NodeOption>();
                o.Add(new NodeOption { Name = "Dexterity", Id = "b707", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) } }); o.Add(new NodeOption { Name = "Strength", Id = "b708", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) } }); o.Add(new NodeOption { Name = "Intelligence", Id = "b709", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) } }); n.Options = o; }
        }
    }
}
