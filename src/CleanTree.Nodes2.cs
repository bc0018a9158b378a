/*
 * Builds one group of passive-tree nodes by calling Tree.AddNode once per node and then filling in
 * each returned Node's display and stat data. Every node here is labelled "Path" and sits in the
 * "Attributes" category. Most nodes are Travel-size on Branch.Core; four are Socket-size, two on
 * Branch.Steel and two on Branch.War. All but two of the socket nodes get a three-entry option
 * list, and each entry grants 5 to one of AttrFinesse, AttrMight or AttrSpirit. The code runs
 * straight through, and nothing in the method links one node to another.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no input and returns nothing, so its only effects are the AddNode calls and the
        /// writes to the nodes they return. Each local is used only inside its own block. After the
        /// method ends, the nodes stay reachable only through whatever references AddNode kept.
        /// </summary>
        private static void Nodes2()
        {
            // AddNode gets the id, the display label, the size, the branch and a
            // UnityEngine.Vector2 position. In this method the id string always matches the local
            // variable's name. Every following statement writes through the returned reference, so
            // a null return would throw a NullReferenceException on the very next assignment.
            // Properties are set only after AddNode returns, so AddNode itself sees none of them.
            Node c2_0_3 = Tree.AddNode("c2_0_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(-668f, 2395f));
            // Extra is assigned null explicitly on every node and every option in this method. The
            // stored value therefore never depends on whatever default the Node or NodeOption type
            // would give the field.
            c2_0_3.Extra = null;
            // The same icon key is used by every node in this method except the socket nodes
            // c3_0_5 and c3_1_5, which are given null. The key is stored exactly as written.
            c2_0_3.Icon = "v2:attribute";
            c2_0_3.Category = "Attributes";
            // Tags and TopicTerms are created as new List instances for each node. No two nodes
            // share a list object, so changing one node's tags at run time leaves every other node
            // unchanged.
            c2_0_3.Tags = new List<string> { "attributes" };
            c2_0_3.TopicTerms = new List<string> { "Attributes" };
            // Three choices, each holding one Mod of 5f: Dexterity maps to Stat.AttrFinesse,
            // Strength to Stat.AttrMight and Intelligence to Stat.AttrSpirit. The Name strings
            // repeat on every node, so within this data only the Id (here b403, b404, b405) tells
            // one node's options from another's. No option Id is used twice anywhere in this
            // method. Broken is false on every option here.
            c2_0_3.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b403", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b404", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b405", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Same shape as c2_0_3, placed at an offset of (-424, -151) from it: -1092 - (-668) =
            // -424 and 2244 - 2395 = -151. The option Ids continue with b409 to b411.
            Node c2_0_5 = Tree.AddNode("c2_0_5", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1092f, 2244f));
            c2_0_5.Extra = null;
            c2_0_5.Icon = "v2:attribute";
            c2_0_5.Category = "Attributes";
            c2_0_5.Tags = new List<string> { "attributes" };
            c2_0_5.TopicTerms = new List<string> { "Attributes" };
            c2_0_5.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b409", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b410", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b411", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // One of only two nodes in this method that set MasteryId; the other is c2_1_6. These
            // two nodes differ from the rest in three ways: the Tags entry is spelled
            // "Attributes", the options come in Strength, Dexterity, Intelligence order, and the
            // Ids start with "o" instead of "b". Code that picks an option by list position
            // instead of by Id or Name will get Strength first on these two nodes and Dexterity
            // first on the others.
            Node c2_0_6 = Tree.AddNode("c2_0_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1248f, 2160f));
            c2_0_6.Extra = null;
            c2_0_6.Icon = "v2:attribute";
            c2_0_6.Category = "Attributes";
            c2_0_6.Tags = new List<string> { "Attributes" };
            c2_0_6.TopicTerms = new List<string> { "Attributes" };
            // The MasteryId string is stored as written, and nothing in this method parses it.
            // c2_1_6 uses exactly the same literal, so an edit to one should be compared against
            // the other.
            c2_0_6.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1";
            c2_0_6.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Strength", Id = "o2594", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Dexterity", Id = "o2595", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "o2596", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Continues the c2_0 group at an offset of (-149, -92) from c2_0_6. Its options return
            // to the Dexterity, Strength, Intelligence order and b-prefixed Ids, b419 to b421.
            Node c2_0_7 = Tree.AddNode("c2_0_7", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1397f, 2068f));
            c2_0_7.Extra = null;
            c2_0_7.Icon = "v2:attribute";
            c2_0_7.Category = "Attributes";
            c2_0_7.Tags = new List<string> { "attributes" };
            c2_0_7.TopicTerms = new List<string> { "Attributes" };
            c2_0_7.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b419", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b420", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b421", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Placed at (-1740, 1776), which is (-343, -292) from c2_0_7. That is a wider step
            // than the one between c2_0_6 and c2_0_7. Options and tags repeat the common pattern.
            Node c2_0_9 = Tree.AddNode("c2_0_9", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1740f, 1776f));
            c2_0_9.Extra = null;
            c2_0_9.Icon = "v2:attribute";
            c2_0_9.Category = "Attributes";
            c2_0_9.Tags = new List<string> { "attributes" };
            c2_0_9.TopicTerms = new List<string> { "Attributes" };
            c2_0_9.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b425", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b426", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b427", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // The c2_0 node with the most negative x in this method, at -2004. It is (-264, -348)
            // from c2_0_9. Option Ids b428 to b430 directly follow the b425 to b427 used just
            // above.
            Node c2_0_10 = Tree.AddNode("c2_0_10", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2004f, 1428f));
            c2_0_10.Extra = null;
            c2_0_10.Icon = "v2:attribute";
            c2_0_10.Category = "Attributes";
            c2_0_10.Tags = new List<string> { "attributes" };
            c2_0_10.TopicTerms = new List<string> { "Attributes" };
            c2_0_10.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b428", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b429", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b430", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Socket-size on Branch.Steel, but it still gets the attribute icon and the full
            // three-option list. Socket size alone therefore does not mean a node has no options
            // here; sp1_2 follows the same pattern, while c3_0_5 and c3_1_5 do not.
            Node sp0_2 = Tree.AddNode("sp0_2", "Path", NodeSize.Socket, Branch.Steel, new Vector2(-648f, 1122f));
            sp0_2.Extra = null;
            sp0_2.Icon = "v2:attribute";
            sp0_2.Category = "Attributes";
            sp0_2.Tags = new List<string> { "attributes" };
            sp0_2.TopicTerms = new List<string> { "Attributes" };
            sp0_2.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b437", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b438", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b439", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // A Travel node at (-792, 1368), which is (-144, 246) from the socket sp0_2. Its data
            // is the common attribute pattern with Ids b440 to b442.
            Node sp0_3 = Tree.AddNode("sp0_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(-792f, 1368f));
            sp0_3.Extra = null;
            sp0_3.Icon = "v2:attribute";
            sp0_3.Category = "Attributes";
            sp0_3.Tags = new List<string> { "attributes" };
            sp0_3.TopicTerms = new List<string> { "Attributes" };
            sp0_3.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b440", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b441", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b442", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // The coordinates have fractional parts (-1135.0001, 1965.8777), as do sp0_5, sp0_6
            // and c3_0_5. Float literals are stored as the nearest float value, so the last digit
            // of 1965.8777 may not be kept exactly. Any comparison of positions should allow for
            // that.
            Node sp0_4 = Tree.AddNode("sp0_4", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1135.0001f, 1965.8777f));
            sp0_4.Extra = null;
            sp0_4.Icon = "v2:attribute";
            sp0_4.Category = "Attributes";
            sp0_4.Tags = new List<string> { "attributes" };
            sp0_4.TopicTerms = new List<string> { "Attributes" };
            sp0_4.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b443", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b444", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b445", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // First node of the c3_0 group and farther from the origin than the c2_0 group:
            // sqrt(417² + 3718²) is about 3741, compared with about 2486 for c2_0_3. Options use
            // Ids b446 to b448.
            Node c3_0_1 = Tree.AddNode("c3_0_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(-417f, 3718f));
            c3_0_1.Extra = null;
            c3_0_1.Icon = "v2:attribute";
            c3_0_1.Category = "Attributes";
            c3_0_1.Tags = new List<string> { "attributes" };
            c3_0_1.TopicTerms = new List<string> { "Attributes" };
            c3_0_1.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b446", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b447", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b448", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Moves 324 units further in negative x from c3_0_1 while y drops by only 34. The
            // three options and the tag lists are the same common pattern.
            Node c3_0_2 = Tree.AddNode("c3_0_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(-741f, 3684f));
            c3_0_2.Extra = null;
            c3_0_2.Icon = "v2:attribute";
            c3_0_2.Category = "Attributes";
            c3_0_2.Tags = new List<string> { "attributes" };
            c3_0_2.TopicTerms = new List<string> { "Attributes" };
            c3_0_2.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b449", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b450", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b451", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Offset (-341, -38) from c3_0_2, keeping the c3_0 group close to its previous y
            // range. Option Ids run b452 to b454.
            Node c3_0_3 = Tree.AddNode("c3_0_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1082f, 3646f));
            c3_0_3.Extra = null;
            c3_0_3.Icon = "v2:attribute";
            c3_0_3.Category = "Attributes";
            c3_0_3.Tags = new List<string> { "attributes" };
            c3_0_3.TopicTerms = new List<string> { "Attributes" };
            c3_0_3.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b452", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b453", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b454", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Offset (-364, -54) from c3_0_3. It is the last Travel node of the c3_0 group before
            // the socket node c3_0_5.
            Node c3_0_4 = Tree.AddNode("c3_0_4", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1446f, 3592f));
            c3_0_4.Extra = null;
            c3_0_4.Icon = "v2:attribute";
            c3_0_4.Category = "Attributes";
            c3_0_4.Tags = new List<string> { "attributes" };
            c3_0_4.TopicTerms = new List<string> { "Attributes" };
            c3_0_4.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b455", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b456", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b457", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Socket-size on Branch.Steel with Icon set to null. Options is never assigned for
            // this node, so it keeps whatever value it had when AddNode returned it. Any code
            // reading Options should handle that value rather than expect three entries, as with
            // c3_1_5.
            Node c3_0_5 = Tree.AddNode("c3_0_5", "Path", NodeSize.Socket, Branch.Steel, new Vector2(-2005.0002f, 3472.7617f));
            c3_0_5.Extra = null;
            c3_0_5.Icon = null;
            c3_0_5.Category = "Attributes";
            c3_0_5.Tags = new List<string> { "attributes" };
            c3_0_5.TopicTerms = new List<string> { "Attributes" };
            // The c3_0 group continues past the socket, at (-383, -424.76) from c3_0_5. Its y
            // changes more than its x, unlike the nodes before the socket. Options use Ids b461 to
            // b463.
            Node c3_0_6 = Tree.AddNode("c3_0_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2388f, 3048f));
            c3_0_6.Extra = null;
            c3_0_6.Icon = "v2:attribute";
            c3_0_6.Category = "Attributes";
            c3_0_6.Tags = new List<string> { "attributes" };
            c3_0_6.TopicTerms = new List<string> { "Attributes" };
            c3_0_6.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b461", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b462", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b463", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Offset (-228, -288) from c3_0_6. Its data is the common attribute pattern with Ids
            // b464 to b466.
            Node c3_0_7 = Tree.AddNode("c3_0_7", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2616f, 2760f));
            c3_0_7.Extra = null;
            c3_0_7.Icon = "v2:attribute";
            c3_0_7.Category = "Attributes";
            c3_0_7.Tags = new List<string> { "attributes" };
            c3_0_7.TopicTerms = new List<string> { "Attributes" };
            c3_0_7.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b464", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b465", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b466", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Offset (-204, -276) from c3_0_7. The c3_0 steps after the socket stay between
            // roughly 200 and 400 units along each axis.
            Node c3_0_8 = Tree.AddNode("c3_0_8", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2820f, 2484f));
            c3_0_8.Extra = null;
            c3_0_8.Icon = "v2:attribute";
            c3_0_8.Category = "Attributes";
            c3_0_8.Tags = new List<string> { "attributes" };
            c3_0_8.TopicTerms = new List<string> { "Attributes" };
            c3_0_8.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b467", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b468", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b469", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Last c3_0 node in this method, at (-3012, 2220). Option Ids b470 to b472 come
            // immediately before the b473 used by sp0_5.
            Node c3_0_9 = Tree.AddNode("c3_0_9", "Path", NodeSize.Travel, Branch.Core, new Vector2(-3012f, 2220f));
            c3_0_9.Extra = null;
            c3_0_9.Icon = "v2:attribute";
            c3_0_9.Category = "Attributes";
            c3_0_9.Tags = new List<string> { "attributes" };
            c3_0_9.TopicTerms = new List<string> { "Attributes" };
            c3_0_9.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b470", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b471", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b472", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Another sp0 node with fractional coordinates, placed at (-1495.0002, 2589.416). Like
            // sp0_4, it is Travel-size on Branch.Core and has the usual three attribute options.
            Node sp0_5 = Tree.AddNode("sp0_5", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1495.0002f, 2589.416f));
            sp0_5.Extra = null;
            sp0_5.Icon = "v2:attribute";
            sp0_5.Category = "Attributes";
            sp0_5.Tags = new List<string> { "attributes" };
            sp0_5.TopicTerms = new List<string> { "Attributes" };
            sp0_5.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b473", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b474", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b475", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Offset (-240, 415.69) from sp0_5, using the fractional positions shown. Its options
            // use Ids b476 to b478.
            Node sp0_6 = Tree.AddNode("sp0_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1735.0002f, 3005.1082f));
            sp0_6.Extra = null;
            sp0_6.Icon = "v2:attribute";
            sp0_6.Category = "Attributes";
            sp0_6.Tags = new List<string> { "attributes" };
            sp0_6.TopicTerms = new List<string> { "Attributes" };
            sp0_6.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b476", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b477", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b478", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // First of the sd0_a pair, at (-732, 804). It has the same stat data as the other
            // Travel nodes, with Ids b479 to b481.
            Node sd0_a_1 = Tree.AddNode("sd0_a_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(-732f, 804f));
            sd0_a_1.Extra = null;
            sd0_a_1.Icon = "v2:attribute";
            sd0_a_1.Category = "Attributes";
            sd0_a_1.Tags = new List<string> { "attributes" };
            sd0_a_1.TopicTerms = new List<string> { "Attributes" };
            sd0_a_1.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b479", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b480", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b481", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Sits 24 units further in negative x and 168 units further in y than sd0_a_1. Options
            // use Ids b482 to b484.
            Node sd0_a_2 = Tree.AddNode("sd0_a_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(-756f, 972f));
            sd0_a_2.Extra = null;
            sd0_a_2.Icon = "v2:attribute";
            sd0_a_2.Category = "Attributes";
            sd0_a_2.Tags = new List<string> { "attributes" };
            sd0_a_2.TopicTerms = new List<string> { "Attributes" };
            sd0_a_2.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b482", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b483", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b484", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // First of the sd0_b pair, at (-330, 1036), nearer the origin on x than any other node
            // in this method. Its attribute options are the usual three.
            Node sd0_b_1 = Tree.AddNode("sd0_b_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(-330f, 1036f));
            sd0_b_1.Extra = null;
            sd0_b_1.Icon = "v2:attribute";
            sd0_b_1.Category = "Attributes";
            sd0_b_1.Tags = new List<string> { "attributes" };
            sd0_b_1.TopicTerms = new List<string> { "Attributes" };
            sd0_b_1.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b485", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b486", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b487", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Offset (-134, 105) from sd0_b_1. This is the last node in the method before the c2_1
            // group begins.
            Node sd0_b_2 = Tree.AddNode("sd0_b_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(-464f, 1141f));
            sd0_b_2.Extra = null;
            sd0_b_2.Icon = "v2:attribute";
            sd0_b_2.Category = "Attributes";
            sd0_b_2.Tags = new List<string> { "attributes" };
            sd0_b_2.TopicTerms = new List<string> { "Attributes" };
            sd0_b_2.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b488", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b489", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b490", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // The c2_1 group is placed in mirror pairs about the x axis. This node at (-2239,
            // 1022) pairs with c2_1_10 at (-2239, -1022). Moving one node of a pair without the
            // other breaks that symmetry.
            Node c2_1_2 = Tree.AddNode("c2_1_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2239f, 1022f));
            c2_1_2.Extra = null;
            c2_1_2.Icon = "v2:attribute";
            c2_1_2.Category = "Attributes";
            c2_1_2.Tags = new List<string> { "attributes" };
            c2_1_2.TopicTerms = new List<string> { "Attributes" };
            c2_1_2.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b494", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b495", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b496", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Mirror partner of c2_1_9: (-2408, 619) against (-2408, -619). Option Ids b497 to
            // b499 follow directly after c2_1_2's b494 to b496.
            Node c2_1_3 = Tree.AddNode("c2_1_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2408f, 619f));
            c2_1_3.Extra = null;
            c2_1_3.Icon = "v2:attribute";
            c2_1_3.Category = "Attributes";
            c2_1_3.Tags = new List<string> { "attributes" };
            c2_1_3.TopicTerms = new List<string> { "Attributes" };
            c2_1_3.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b497", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b498", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b499", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Mirror partner of c2_1_7: (-2489, 176) against (-2489, -176). This pair lies closest
            // to the x axis apart from c2_1_6.
            Node c2_1_5 = Tree.AddNode("c2_1_5", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2489f, 176f));
            c2_1_5.Extra = null;
            c2_1_5.Icon = "v2:attribute";
            c2_1_5.Category = "Attributes";
            c2_1_5.Tags = new List<string> { "attributes" };
            c2_1_5.TopicTerms = new List<string> { "Attributes" };
            c2_1_5.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b503", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b504", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b505", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Placed at y -1, next to the axis the c2_1 pairs mirror around. It is the second node
            // carrying MasteryId, and like c2_0_6 it uses the "Attributes" tag spelling and the
            // Strength-first order with o-prefixed Ids (o2597 to o2599). Those Ids continue
            // directly from c2_0_6's o2594 to o2596.
            Node c2_1_6 = Tree.AddNode("c2_1_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2495f, -1f));
            c2_1_6.Extra = null;
            c2_1_6.Icon = "v2:attribute";
            c2_1_6.Category = "Attributes";
            c2_1_6.Tags = new List<string> { "Attributes" };
            c2_1_6.TopicTerms = new List<string> { "Attributes" };
            // Exactly the same literal as the MasteryId on c2_0_6. The two values are kept in step
            // only by being written identically.
            c2_1_6.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1";
            c2_1_6.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Strength", Id = "o2597", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Dexterity", Id = "o2598", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "o2599", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Lower half of the pair with c2_1_5; only the sign of y differs. Options are in the
            // normal Dexterity-first order with Ids b513 to b515.
            Node c2_1_7 = Tree.AddNode("c2_1_7", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2489f, -176f));
            c2_1_7.Extra = null;
            c2_1_7.Icon = "v2:attribute";
            c2_1_7.Category = "Attributes";
            c2_1_7.Tags = new List<string> { "attributes" };
            c2_1_7.TopicTerms = new List<string> { "Attributes" };
            c2_1_7.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b513", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b514", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b515", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Lower half of the pair with c2_1_3, at (-2408, -619). Its tags, icon and stat
            // amounts are the same as its partner's; only the option Ids differ.
            Node c2_1_9 = Tree.AddNode("c2_1_9", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2408f, -619f));
            c2_1_9.Extra = null;
            c2_1_9.Icon = "v2:attribute";
            c2_1_9.Category = "Attributes";
            c2_1_9.Tags = new List<string> { "attributes" };
            c2_1_9.TopicTerms = new List<string> { "Attributes" };
            c2_1_9.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b519", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b520", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b521", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Lower half of the pair with c2_1_2, at (-2239, -1022). This is the last node of the
            // c2_1 group.
            Node c2_1_10 = Tree.AddNode("c2_1_10", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2239f, -1022f));
            c2_1_10.Extra = null;
            c2_1_10.Icon = "v2:attribute";
            c2_1_10.Category = "Attributes";
            c2_1_10.Tags = new List<string> { "attributes" };
            c2_1_10.TopicTerms = new List<string> { "Attributes" };
            c2_1_10.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b522", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b523", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b524", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Socket-size on Branch.War, placed exactly on the x axis at (-1296, 0). Like sp0_2,
            // it keeps the attribute icon and all three options, which sets it apart from the
            // socket nodes c3_0_5 and c3_1_5.
            Node sp1_2 = Tree.AddNode("sp1_2", "Path", NodeSize.Socket, Branch.War, new Vector2(-1296f, 0f));
            sp1_2.Extra = null;
            sp1_2.Icon = "v2:attribute";
            sp1_2.Category = "Attributes";
            sp1_2.Tags = new List<string> { "attributes" };
            sp1_2.TopicTerms = new List<string> { "Attributes" };
            sp1_2.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b531", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b532", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b533", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            Node sp1_3 = Tree.AddNode("sp1_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1721f, -4f));
            sp1_3.Extra = null;
            sp1_3.Icon = "v2:attribute";
            sp1_3.Category = "Attributes";
            sp1_3.Tags = new List<string> { "attributes" };
            sp1_3.TopicTerms = new List<string> { "Attributes" };
            sp1_3.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b534", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b535", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b536", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // The y value is a fraction of a unit from zero, so for layout purposes the node lies
            // on the same horizontal line as sp1_2. It sits 549 units further out than sp1_3.
            Node sp1_4 = Tree.AddNode("sp1_4", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2270f, -0.0001984497f));
            sp1_4.Extra = null;
            sp1_4.Icon = "v2:attribute";
            sp1_4.Category = "Attributes";
            sp1_4.Tags = new List<string> { "attributes" };
            sp1_4.TopicTerms = new List<string> { "Attributes" };
            sp1_4.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b537", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b538", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b539", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // First node of the c3_1 group, at (-3429, 1498). The group bends toward the x axis as
            // it goes: the next node is (-132, -298) away.
            Node c3_1_1 = Tree.AddNode("c3_1_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(-3429f, 1498f));
            c3_1_1.Extra = null;
            c3_1_1.Icon = "v2:attribute";
            c3_1_1.Category = "Attributes";
            c3_1_1.Tags = new List<string> { "attributes" };
            c3_1_1.TopicTerms = new List<string> { "Attributes" };
            c3_1_1.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b540", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b541", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b542", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Offset (-132, -298) from c3_1_1. It has the usual three attribute options, with Ids
            // b543 to b545.
            Node c3_1_2 = Tree.AddNode("c3_1_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(-3561f, 1200f));
            c3_1_2.Extra = null;
            c3_1_2.Icon = "v2:attribute";
            c3_1_2.Category = "Attributes";
            c3_1_2.Tags = new List<string> { "attributes" };
            c3_1_2.TopicTerms = new List<string> { "Attributes" };
            c3_1_2.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b543", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b544", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b545", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Offset (-137, -314) from c3_1_2, keeping close to the previous step. Option Ids are
            // b546 to b548.
            Node c3_1_3 = Tree.AddNode("c3_1_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(-3698f, 886f));
            c3_1_3.Extra = null;
            c3_1_3.Icon = "v2:attribute";
            c3_1_3.Category = "Attributes";
            c3_1_3.Tags = new List<string> { "attributes" };
            c3_1_3.TopicTerms = new List<string> { "Attributes" };
            c3_1_3.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b546", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b547", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b548", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Mirror partner of c3_1_6: (-3834, 544) against (-3834, -544). It is the last c3_1
            // node before the socket on the axis.
            Node c3_1_4 = Tree.AddNode("c3_1_4", "Path", NodeSize.Travel, Branch.Core, new Vector2(-3834f, 544f));
            c3_1_4.Extra = null;
            c3_1_4.Icon = "v2:attribute";
            c3_1_4.Category = "Attributes";
            c3_1_4.Tags = new List<string> { "attributes" };
            c3_1_4.TopicTerms = new List<string> { "Attributes" };
            c3_1_4.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b549", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b550", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b551", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
            // Socket-size on Branch.War, at x -4010 with y within a tiny fraction of zero. It lies
            // between the mirrored pair c3_1_4 and c3_1_6. As with c3_0_5, Icon is null and
            // Options is never assigned, so the node has no attribute choices set by this method.
            Node c3_1_5 = Tree.AddNode("c3_1_5", "Path", NodeSize.Socket, Branch.War, new Vector2(-4010f, -0.00035056533f));
            c3_1_5.Extra = null;
            c3_1_5.Icon = null;
            c3_1_5.Category = "Attributes";
            c3_1_5.Tags = new List<string> { "attributes" };
            c3_1_5.TopicTerms = new List<string> { "Attributes" };
            // Lower half of the pair with c3_1_4, and the final node built by this method. It has
            // the same tag and option pattern, using Ids b555 to b557.
            Node c3_1_6 = Tree.AddNode("c3_1_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(-3834f, -544f));
            c3_1_6.Extra = null;
            c3_1_6.Icon = "v2:attribute";
            c3_1_6.Category = "Attributes";
            c3_1_6.Tags = new List<string> { "attributes" };
            c3_1_6.TopicTerms = new List<string> { "Attributes" };
            c3_1_6.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "b555", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "b556", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "b557", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
            };
        }
    }
}
