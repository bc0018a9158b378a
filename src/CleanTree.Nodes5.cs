/*
 * Builds one batch of passive-tree content through forty calls to Tree.AddNode, and sets
 * properties on each Node that comes back. Thirty-six of those nodes are "Path" nodes with the
 * attribute icon and category. Each of them gets a new list of three NodeOption entries, and each
 * option carries a single Mod of 5 on Stat.AttrFinesse, Stat.AttrMight or Stat.AttrSpirit. One
 * socket node, c3_5_5, gets a category and tags but no options. Three keystones instead pass a
 * one-Mod list straight into AddNode. Every block is finished before the next AddNode call, and
 * nothing reads a node back after its own block ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class CleanTree
{
	/// <summary>
	/// Takes no arguments and returns nothing; its whole effect is the AddNode calls and the writes
	/// to the objects they return. Every id passed to AddNode here is a different string, and no
	/// option id repeats within the method. The option ids run b855–b866, b870–b875, b879–b881,
	/// b889–b891, b895–b900, b907–b927, b931–b960, o2609–o2611 and o2136–o2159. Nothing in the
	/// method relies on these ids being contiguous.
	/// </summary>
	private static void Nodes5()
	{
		// Each options-bearing block below has this shape: AddNode with an id, the label "Path", a
		// size, a branch and a map position, then Extra, Icon, Category, Tags and TopicTerms, then
		// three options. sd4_a_1 sits at (1062, 232). Its partner sd4_b_1 further down uses (1062,
		// -232), which is the same point mirrored across the x axis.
		Node node = Tree.AddNode("sd4_a_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(1062f, 232f));
		// Extra is written as null rather than left alone. Its value therefore no longer depends
		// on whatever AddNode or the Node type put there first. The option blocks below do the
		// same for Icon, Broken and Extra.
		node.Extra = null;
		// The icon string is passed through exactly as written; this method does no lookup or
		// check on it. The same string is used by every node in the method except the three
		// keystones and c3_5_5, which get null.
		node.Icon = "v2:attribute";
		// Category and the TopicTerms entry are spelled "Attributes" with a capital letter, while
		// the Tags entry below is lower case. List<string>.Contains compares strings
		// case-sensitively, so any code that searches these lists must use each field's own
		// spelling.
		node.Category = "Attributes";
		Node node2 = node;
		// A new List<string> is made for every node, so no two nodes are handed the same Tags or
		// TopicTerms list object by this method.
		node2.Tags = new List<string> { "attributes" };
		Node node3 = node;
		node3.TopicTerms = new List<string> { "Attributes" };
		// list is this node's only options list. list2, optionList and list3 below are further
		// names for the same List<NodeOption> object, because List is a reference type. All three
		// Add calls therefore append to one list in order: Dexterity at index 0, Strength at 1 and
		// Intelligence at 2.
		List<NodeOption> list = new List<NodeOption>();
		List<NodeOption> list2 = list;
		// The option's Name is display text and is not the stat's identifier. "Dexterity" carries
		// Stat.AttrFinesse, "Strength" carries Stat.AttrMight and "Intelligence" carries
		// Stat.AttrSpirit. Every option in this method keeps that pairing, so renaming one side
		// without the other would break the match between label and stat.
		NodeOption nodeOption = new NodeOption();
		nodeOption.Name = "Dexterity";
		// Option ids are plain strings. This node's three are b855, b856 and b857, and the next
		// node carries on at b858.
		nodeOption.Id = "b855";
		// The option's Icon is null. The attribute icon sits on the node itself, not on its
		// options, and the same holds for every option in this method.
		nodeOption.Icon = null;
		// Broken is written as false on every option built here; no option in this method sets it
		// to true.
		nodeOption.Broken = false;
		nodeOption.Extra = null;
		NodeOption nodeOption2 = nodeOption;
		// Each Mods list holds one Mod, built from a Stat and the float 5f. No option in this
		// method has more than one Mod or any value other than 5.
		nodeOption2.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list2.Add(nodeOption);
		List<NodeOption> optionList = list;
		NodeOption nodeOption3 = new NodeOption();
		nodeOption3.Name = "Strength";
		nodeOption3.Id = "b856";
		nodeOption3.Icon = null;
		nodeOption3.Broken = false;
		nodeOption3.Extra = null;
		NodeOption nodeOption4 = nodeOption3;
		nodeOption4.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		// This Add comes second, so Strength sits at index 1, between Dexterity and Intelligence.
		// c2_5_6 further down is the one node that uses a different order.
		optionList.Add(nodeOption3);
		List<NodeOption> list3 = list;
		NodeOption nodeOption5 = new NodeOption();
		nodeOption5.Name = "Intelligence";
		nodeOption5.Id = "b857";
		nodeOption5.Icon = null;
		nodeOption5.Broken = false;
		nodeOption5.Extra = null;
		NodeOption nodeOption6 = nodeOption5;
		nodeOption6.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list3.Add(nodeOption5);
		// Options is assigned only after all three Add calls. The node is handed the very list
		// object that was filled, so all three options are already in it when it arrives. The
		// count is 3 for every node whose Options this method sets.
		node.Options = list;
		// sd4_a_2 sits at (1220, 169). That is 158 further right than sd4_a_1 and 63 lower in y.
		// Its options are b858–b860, and sd4_b_2 mirrors it at (1220, -169).
		Node node4 = Tree.AddNode("sd4_a_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(1220f, 169f));
		node4.Extra = null;
		node4.Icon = "v2:attribute";
		node4.Category = "Attributes";
		Node node5 = node4;
		node5.Tags = new List<string> { "attributes" };
		Node node6 = node4;
		node6.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list4 = new List<NodeOption>();
		List<NodeOption> list5 = list4;
		NodeOption nodeOption7 = new NodeOption();
		nodeOption7.Name = "Dexterity";
		nodeOption7.Id = "b858";
		nodeOption7.Icon = null;
		nodeOption7.Broken = false;
		nodeOption7.Extra = null;
		NodeOption nodeOption8 = nodeOption7;
		nodeOption8.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list5.Add(nodeOption7);
		List<NodeOption> optionList2 = list4;
		NodeOption nodeOption9 = new NodeOption();
		nodeOption9.Name = "Strength";
		nodeOption9.Id = "b859";
		nodeOption9.Icon = null;
		nodeOption9.Broken = false;
		nodeOption9.Extra = null;
		NodeOption nodeOption10 = nodeOption9;
		nodeOption10.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList2.Add(nodeOption9);
		List<NodeOption> list6 = list4;
		NodeOption nodeOption11 = new NodeOption();
		nodeOption11.Name = "Intelligence";
		nodeOption11.Id = "b860";
		nodeOption11.Icon = null;
		nodeOption11.Broken = false;
		nodeOption11.Extra = null;
		NodeOption nodeOption12 = nodeOption11;
		nodeOption12.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list6.Add(nodeOption11);
		node4.Options = list4;
		// sd4_b_1 differs from sd4_a_1 only in its id, the sign of its y position and its option
		// ids, b861–b863. Size, branch, icon, category, tags and option contents are identical.
		Node node7 = Tree.AddNode("sd4_b_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(1062f, -232f));
		node7.Extra = null;
		node7.Icon = "v2:attribute";
		node7.Category = "Attributes";
		Node node8 = node7;
		node8.Tags = new List<string> { "attributes" };
		Node node9 = node7;
		node9.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list7 = new List<NodeOption>();
		List<NodeOption> list8 = list7;
		NodeOption nodeOption13 = new NodeOption();
		nodeOption13.Name = "Dexterity";
		nodeOption13.Id = "b861";
		nodeOption13.Icon = null;
		nodeOption13.Broken = false;
		nodeOption13.Extra = null;
		NodeOption nodeOption14 = nodeOption13;
		nodeOption14.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list8.Add(nodeOption13);
		List<NodeOption> optionList3 = list7;
		NodeOption nodeOption15 = new NodeOption();
		nodeOption15.Name = "Strength";
		nodeOption15.Id = "b862";
		nodeOption15.Icon = null;
		nodeOption15.Broken = false;
		nodeOption15.Extra = null;
		NodeOption nodeOption16 = nodeOption15;
		nodeOption16.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList3.Add(nodeOption15);
		List<NodeOption> list9 = list7;
		NodeOption nodeOption17 = new NodeOption();
		nodeOption17.Name = "Intelligence";
		nodeOption17.Id = "b863";
		nodeOption17.Icon = null;
		nodeOption17.Broken = false;
		nodeOption17.Extra = null;
		NodeOption nodeOption18 = nodeOption17;
		nodeOption18.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list9.Add(nodeOption17);
		node7.Options = list7;
		// sd4_b_2 closes the four sd4 nodes with options b864–b866. The next node starts at b870,
		// so option ids skip three values between the two groups.
		Node node10 = Tree.AddNode("sd4_b_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(1220f, -169f));
		node10.Extra = null;
		node10.Icon = "v2:attribute";
		node10.Category = "Attributes";
		Node node11 = node10;
		node11.Tags = new List<string> { "attributes" };
		Node node12 = node10;
		node12.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list10 = new List<NodeOption>();
		List<NodeOption> list11 = list10;
		NodeOption nodeOption19 = new NodeOption();
		nodeOption19.Name = "Dexterity";
		nodeOption19.Id = "b864";
		nodeOption19.Icon = null;
		nodeOption19.Broken = false;
		nodeOption19.Extra = null;
		NodeOption nodeOption20 = nodeOption19;
		nodeOption20.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list11.Add(nodeOption19);
		List<NodeOption> optionList4 = list10;
		NodeOption nodeOption21 = new NodeOption();
		nodeOption21.Name = "Strength";
		nodeOption21.Id = "b865";
		nodeOption21.Icon = null;
		nodeOption21.Broken = false;
		nodeOption21.Extra = null;
		NodeOption nodeOption22 = nodeOption21;
		nodeOption22.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList4.Add(nodeOption21);
		List<NodeOption> list12 = list10;
		NodeOption nodeOption23 = new NodeOption();
		nodeOption23.Name = "Intelligence";
		nodeOption23.Id = "b866";
		nodeOption23.Icon = null;
		nodeOption23.Broken = false;
		nodeOption23.Extra = null;
		NodeOption nodeOption24 = nodeOption23;
		nodeOption24.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list12.Add(nodeOption23);
		node10.Options = list10;
		// This starts the c2_5 nodes. Seven appear, c2_5_2, 3, 5, 6, 7, 9 and 10; suffixes 1, 4
		// and 8 are not added in this method. From (2004, 1428) to (235, 2450), x falls and y
		// rises at every step, for a total change of -1769 in x and +1022 in y.
		Node node13 = Tree.AddNode("c2_5_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(2004f, 1428f));
		node13.Extra = null;
		node13.Icon = "v2:attribute";
		node13.Category = "Attributes";
		Node node14 = node13;
		node14.Tags = new List<string> { "attributes" };
		Node node15 = node13;
		node15.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list13 = new List<NodeOption>();
		List<NodeOption> list14 = list13;
		NodeOption nodeOption25 = new NodeOption();
		nodeOption25.Name = "Dexterity";
		nodeOption25.Id = "b870";
		nodeOption25.Icon = null;
		nodeOption25.Broken = false;
		nodeOption25.Extra = null;
		NodeOption nodeOption26 = nodeOption25;
		nodeOption26.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list14.Add(nodeOption25);
		List<NodeOption> optionList5 = list13;
		NodeOption nodeOption27 = new NodeOption();
		nodeOption27.Name = "Strength";
		nodeOption27.Id = "b871";
		nodeOption27.Icon = null;
		nodeOption27.Broken = false;
		nodeOption27.Extra = null;
		NodeOption nodeOption28 = nodeOption27;
		nodeOption28.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList5.Add(nodeOption27);
		List<NodeOption> list15 = list13;
		NodeOption nodeOption29 = new NodeOption();
		nodeOption29.Name = "Intelligence";
		nodeOption29.Id = "b872";
		nodeOption29.Icon = null;
		nodeOption29.Broken = false;
		nodeOption29.Extra = null;
		NodeOption nodeOption30 = nodeOption29;
		nodeOption30.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list15.Add(nodeOption29);
		node13.Options = list13;
		// c2_5_3 sits at (1740, 1776), a step of -264 in x and +348 in y from c2_5_2. Its options
		// are b873–b875, which follow on directly from the previous node's b870–b872.
		Node node16 = Tree.AddNode("c2_5_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(1740f, 1776f));
		node16.Extra = null;
		node16.Icon = "v2:attribute";
		node16.Category = "Attributes";
		Node node17 = node16;
		node17.Tags = new List<string> { "attributes" };
		Node node18 = node16;
		node18.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list16 = new List<NodeOption>();
		List<NodeOption> list17 = list16;
		NodeOption nodeOption31 = new NodeOption();
		nodeOption31.Name = "Dexterity";
		nodeOption31.Id = "b873";
		nodeOption31.Icon = null;
		nodeOption31.Broken = false;
		nodeOption31.Extra = null;
		NodeOption nodeOption32 = nodeOption31;
		nodeOption32.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list17.Add(nodeOption31);
		List<NodeOption> optionList6 = list16;
		NodeOption nodeOption33 = new NodeOption();
		nodeOption33.Name = "Strength";
		nodeOption33.Id = "b874";
		nodeOption33.Icon = null;
		nodeOption33.Broken = false;
		nodeOption33.Extra = null;
		NodeOption nodeOption34 = nodeOption33;
		nodeOption34.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList6.Add(nodeOption33);
		List<NodeOption> list18 = list16;
		NodeOption nodeOption35 = new NodeOption();
		nodeOption35.Name = "Intelligence";
		nodeOption35.Id = "b875";
		nodeOption35.Icon = null;
		nodeOption35.Broken = false;
		nodeOption35.Extra = null;
		NodeOption nodeOption36 = nodeOption35;
		nodeOption36.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list18.Add(nodeOption35);
		node16.Options = list16;
		// c2_5_5 sits at (1397, 2068), a step of -343 in x and +292 in y. Its options resume at
		// b879 after a gap of three ids.
		Node node19 = Tree.AddNode("c2_5_5", "Path", NodeSize.Travel, Branch.Core, new Vector2(1397f, 2068f));
		node19.Extra = null;
		node19.Icon = "v2:attribute";
		node19.Category = "Attributes";
		Node node20 = node19;
		node20.Tags = new List<string> { "attributes" };
		Node node21 = node19;
		node21.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list19 = new List<NodeOption>();
		List<NodeOption> list20 = list19;
		NodeOption nodeOption37 = new NodeOption();
		nodeOption37.Name = "Dexterity";
		nodeOption37.Id = "b879";
		nodeOption37.Icon = null;
		nodeOption37.Broken = false;
		nodeOption37.Extra = null;
		NodeOption nodeOption38 = nodeOption37;
		nodeOption38.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list20.Add(nodeOption37);
		List<NodeOption> optionList7 = list19;
		NodeOption nodeOption39 = new NodeOption();
		nodeOption39.Name = "Strength";
		nodeOption39.Id = "b880";
		nodeOption39.Icon = null;
		nodeOption39.Broken = false;
		nodeOption39.Extra = null;
		NodeOption nodeOption40 = nodeOption39;
		nodeOption40.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList7.Add(nodeOption39);
		List<NodeOption> list21 = list19;
		NodeOption nodeOption41 = new NodeOption();
		nodeOption41.Name = "Intelligence";
		nodeOption41.Id = "b881";
		nodeOption41.Icon = null;
		nodeOption41.Broken = false;
		nodeOption41.Extra = null;
		NodeOption nodeOption42 = nodeOption41;
		nodeOption42.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list21.Add(nodeOption41);
		node19.Options = list19;
		// c2_5_6 differs from its neighbours in four ways. It sets MasteryId, its Tags entry is
		// written capitalised, its option ids use the o prefix (o2609–o2611), and its options list
		// Strength before Dexterity. Any code that reads options by index or matches tags by exact
		// string sees these differences.
		Node node22 = Tree.AddNode("c2_5_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(1247f, 2161f));
		node22.Extra = null;
		node22.Icon = "v2:attribute";
		node22.Category = "Attributes";
		Node node23 = node22;
		node23.Tags = new List<string> { "Attributes" };
		Node node24 = node22;
		node24.TopicTerms = new List<string> { "Attributes" };
		// MasteryId is a single string stored as written. This is the only node in the method that
		// sets it, and nothing here parses or checks its contents.
		node22.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1";
		List<NodeOption> list22 = new List<NodeOption>();
		List<NodeOption> list23 = list22;
		NodeOption nodeOption43 = new NodeOption();
		// Strength is added first here, so this node's list holds Strength, Dexterity and
		// Intelligence at indices 0 to 2. Every other node in the method puts Dexterity at index
		// 0.
		nodeOption43.Name = "Strength";
		nodeOption43.Id = "o2609";
		nodeOption43.Icon = null;
		nodeOption43.Broken = false;
		nodeOption43.Extra = null;
		NodeOption nodeOption44 = nodeOption43;
		nodeOption44.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		list23.Add(nodeOption43);
		List<NodeOption> optionList8 = list22;
		NodeOption nodeOption45 = new NodeOption();
		nodeOption45.Name = "Dexterity";
		nodeOption45.Id = "o2610";
		nodeOption45.Icon = null;
		nodeOption45.Broken = false;
		nodeOption45.Extra = null;
		NodeOption nodeOption46 = nodeOption45;
		nodeOption46.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		optionList8.Add(nodeOption45);
		List<NodeOption> list24 = list22;
		NodeOption nodeOption47 = new NodeOption();
		nodeOption47.Name = "Intelligence";
		nodeOption47.Id = "o2611";
		nodeOption47.Icon = null;
		nodeOption47.Broken = false;
		nodeOption47.Extra = null;
		NodeOption nodeOption48 = nodeOption47;
		nodeOption48.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list24.Add(nodeOption47);
		node22.Options = list22;
		// c2_5_7 sits at (1092, 2244), 155 left of and 83 below c2_5_6 in y terms. Its options
		// return to the b prefix and Dexterity-first order with b889–b891.
		Node node25 = Tree.AddNode("c2_5_7", "Path", NodeSize.Travel, Branch.Core, new Vector2(1092f, 2244f));
		node25.Extra = null;
		node25.Icon = "v2:attribute";
		node25.Category = "Attributes";
		Node node26 = node25;
		node26.Tags = new List<string> { "attributes" };
		Node node27 = node25;
		node27.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list25 = new List<NodeOption>();
		List<NodeOption> list26 = list25;
		NodeOption nodeOption49 = new NodeOption();
		nodeOption49.Name = "Dexterity";
		nodeOption49.Id = "b889";
		nodeOption49.Icon = null;
		nodeOption49.Broken = false;
		nodeOption49.Extra = null;
		NodeOption nodeOption50 = nodeOption49;
		nodeOption50.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list26.Add(nodeOption49);
		List<NodeOption> optionList9 = list25;
		NodeOption nodeOption51 = new NodeOption();
		nodeOption51.Name = "Strength";
		nodeOption51.Id = "b890";
		nodeOption51.Icon = null;
		nodeOption51.Broken = false;
		nodeOption51.Extra = null;
		NodeOption nodeOption52 = nodeOption51;
		nodeOption52.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList9.Add(nodeOption51);
		List<NodeOption> list27 = list25;
		NodeOption nodeOption53 = new NodeOption();
		nodeOption53.Name = "Intelligence";
		nodeOption53.Id = "b891";
		nodeOption53.Icon = null;
		nodeOption53.Broken = false;
		nodeOption53.Extra = null;
		NodeOption nodeOption54 = nodeOption53;
		nodeOption54.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list27.Add(nodeOption53);
		node25.Options = list25;
		// c2_5_9 sits at (668, 2395) with options b895–b897. It is 424 further left than c2_5_7,
		// the largest x step in this group.
		Node node28 = Tree.AddNode("c2_5_9", "Path", NodeSize.Travel, Branch.Core, new Vector2(668f, 2395f));
		node28.Extra = null;
		node28.Icon = "v2:attribute";
		node28.Category = "Attributes";
		Node node29 = node28;
		node29.Tags = new List<string> { "attributes" };
		Node node30 = node28;
		node30.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list28 = new List<NodeOption>();
		List<NodeOption> list29 = list28;
		NodeOption nodeOption55 = new NodeOption();
		nodeOption55.Name = "Dexterity";
		nodeOption55.Id = "b895";
		nodeOption55.Icon = null;
		nodeOption55.Broken = false;
		nodeOption55.Extra = null;
		NodeOption nodeOption56 = nodeOption55;
		nodeOption56.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list29.Add(nodeOption55);
		List<NodeOption> optionList10 = list28;
		NodeOption nodeOption57 = new NodeOption();
		nodeOption57.Name = "Strength";
		nodeOption57.Id = "b896";
		nodeOption57.Icon = null;
		nodeOption57.Broken = false;
		nodeOption57.Extra = null;
		NodeOption nodeOption58 = nodeOption57;
		nodeOption58.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList10.Add(nodeOption57);
		List<NodeOption> list30 = list28;
		NodeOption nodeOption59 = new NodeOption();
		nodeOption59.Name = "Intelligence";
		nodeOption59.Id = "b897";
		nodeOption59.Icon = null;
		nodeOption59.Broken = false;
		nodeOption59.Extra = null;
		NodeOption nodeOption60 = nodeOption59;
		nodeOption60.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list30.Add(nodeOption59);
		node28.Options = list28;
		// c2_5_10 ends the c2_5 group at (235, 2450) with options b898–b900, continuing directly
		// from c2_5_9's ids.
		Node node31 = Tree.AddNode("c2_5_10", "Path", NodeSize.Travel, Branch.Core, new Vector2(235f, 2450f));
		node31.Extra = null;
		node31.Icon = "v2:attribute";
		node31.Category = "Attributes";
		Node node32 = node31;
		node32.Tags = new List<string> { "attributes" };
		Node node33 = node31;
		node33.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list31 = new List<NodeOption>();
		List<NodeOption> list32 = list31;
		NodeOption nodeOption61 = new NodeOption();
		nodeOption61.Name = "Dexterity";
		nodeOption61.Id = "b898";
		nodeOption61.Icon = null;
		nodeOption61.Broken = false;
		nodeOption61.Extra = null;
		NodeOption nodeOption62 = nodeOption61;
		nodeOption62.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list32.Add(nodeOption61);
		List<NodeOption> optionList11 = list31;
		NodeOption nodeOption63 = new NodeOption();
		nodeOption63.Name = "Strength";
		nodeOption63.Id = "b899";
		nodeOption63.Icon = null;
		nodeOption63.Broken = false;
		nodeOption63.Extra = null;
		NodeOption nodeOption64 = nodeOption63;
		nodeOption64.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList11.Add(nodeOption63);
		List<NodeOption> list33 = list31;
		NodeOption nodeOption65 = new NodeOption();
		nodeOption65.Name = "Intelligence";
		nodeOption65.Id = "b900";
		nodeOption65.Icon = null;
		nodeOption65.Broken = false;
		nodeOption65.Extra = null;
		NodeOption nodeOption66 = nodeOption65;
		nodeOption66.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list33.Add(nodeOption65);
		node31.Options = list31;
		// sp5_2 uses NodeSize.Socket and Branch.Toil instead of Travel and Core. It still gets the
		// attribute icon, category, tags and the same three options, b907–b909. It is the only
		// socket-sized node in this method that receives an options list.
		Node node34 = Tree.AddNode("sp5_2", "Path", NodeSize.Socket, Branch.Toil, new Vector2(648f, 1122f));
		node34.Extra = null;
		node34.Icon = "v2:attribute";
		node34.Category = "Attributes";
		Node node35 = node34;
		node35.Tags = new List<string> { "attributes" };
		Node node36 = node34;
		node36.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list34 = new List<NodeOption>();
		List<NodeOption> list35 = list34;
		NodeOption nodeOption67 = new NodeOption();
		nodeOption67.Name = "Dexterity";
		nodeOption67.Id = "b907";
		nodeOption67.Icon = null;
		nodeOption67.Broken = false;
		nodeOption67.Extra = null;
		NodeOption nodeOption68 = nodeOption67;
		nodeOption68.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list35.Add(nodeOption67);
		List<NodeOption> optionList12 = list34;
		NodeOption nodeOption69 = new NodeOption();
		nodeOption69.Name = "Strength";
		nodeOption69.Id = "b908";
		nodeOption69.Icon = null;
		nodeOption69.Broken = false;
		nodeOption69.Extra = null;
		NodeOption nodeOption70 = nodeOption69;
		nodeOption70.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList12.Add(nodeOption69);
		List<NodeOption> list36 = list34;
		NodeOption nodeOption71 = new NodeOption();
		nodeOption71.Name = "Intelligence";
		nodeOption71.Id = "b909";
		nodeOption71.Icon = null;
		nodeOption71.Broken = false;
		nodeOption71.Extra = null;
		NodeOption nodeOption72 = nodeOption71;
		nodeOption72.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list36.Add(nodeOption71);
		node34.Options = list34;
		// sp5_3 returns to Travel size on Branch.Core at (789, 1370), with options b910–b912. That
		// is 141 right of and 248 beyond sp5_2.
		Node node37 = Tree.AddNode("sp5_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(789f, 1370f));
		node37.Extra = null;
		node37.Icon = "v2:attribute";
		node37.Category = "Attributes";
		Node node38 = node37;
		node38.Tags = new List<string> { "attributes" };
		Node node39 = node37;
		node39.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list37 = new List<NodeOption>();
		List<NodeOption> list38 = list37;
		NodeOption nodeOption73 = new NodeOption();
		nodeOption73.Name = "Dexterity";
		nodeOption73.Id = "b910";
		nodeOption73.Icon = null;
		nodeOption73.Broken = false;
		nodeOption73.Extra = null;
		NodeOption nodeOption74 = nodeOption73;
		nodeOption74.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list38.Add(nodeOption73);
		List<NodeOption> optionList13 = list37;
		NodeOption nodeOption75 = new NodeOption();
		nodeOption75.Name = "Strength";
		nodeOption75.Id = "b911";
		nodeOption75.Icon = null;
		nodeOption75.Broken = false;
		nodeOption75.Extra = null;
		NodeOption nodeOption76 = nodeOption75;
		nodeOption76.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList13.Add(nodeOption75);
		List<NodeOption> list39 = list37;
		NodeOption nodeOption77 = new NodeOption();
		nodeOption77.Name = "Intelligence";
		nodeOption77.Id = "b912";
		nodeOption77.Icon = null;
		nodeOption77.Broken = false;
		nodeOption77.Extra = null;
		NodeOption nodeOption78 = nodeOption77;
		nodeOption78.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list39.Add(nodeOption77);
		node37.Options = list37;
		// sp5_4's coordinates are fractional float literals and are passed to Vector2 exactly as
		// written. Its options are b913–b915.
		Node node40 = Tree.AddNode("sp5_4", "Path", NodeSize.Travel, Branch.Core, new Vector2(1134.9999f, 1965.8777f));
		node40.Extra = null;
		node40.Icon = "v2:attribute";
		node40.Category = "Attributes";
		Node node41 = node40;
		node41.Tags = new List<string> { "attributes" };
		Node node42 = node40;
		node42.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list40 = new List<NodeOption>();
		List<NodeOption> list41 = list40;
		NodeOption nodeOption79 = new NodeOption();
		nodeOption79.Name = "Dexterity";
		nodeOption79.Id = "b913";
		nodeOption79.Icon = null;
		nodeOption79.Broken = false;
		nodeOption79.Extra = null;
		NodeOption nodeOption80 = nodeOption79;
		nodeOption80.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list41.Add(nodeOption79);
		List<NodeOption> optionList14 = list40;
		NodeOption nodeOption81 = new NodeOption();
		nodeOption81.Name = "Strength";
		nodeOption81.Id = "b914";
		nodeOption81.Icon = null;
		nodeOption81.Broken = false;
		nodeOption81.Extra = null;
		NodeOption nodeOption82 = nodeOption81;
		nodeOption82.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList14.Add(nodeOption81);
		List<NodeOption> list42 = list40;
		NodeOption nodeOption83 = new NodeOption();
		nodeOption83.Name = "Intelligence";
		nodeOption83.Id = "b915";
		nodeOption83.Icon = null;
		nodeOption83.Broken = false;
		nodeOption83.Extra = null;
		NodeOption nodeOption84 = nodeOption83;
		nodeOption84.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list42.Add(nodeOption83);
		node40.Options = list40;
		// This starts the c3_5 nodes, c3_5_1 through c3_5_9, all added here in order. c3_5_5 gets
		// no options. The run begins at (3012, 2220) with options b916–b918.
		Node node43 = Tree.AddNode("c3_5_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(3012f, 2220f));
		node43.Extra = null;
		node43.Icon = "v2:attribute";
		node43.Category = "Attributes";
		Node node44 = node43;
		node44.Tags = new List<string> { "attributes" };
		Node node45 = node43;
		node45.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list43 = new List<NodeOption>();
		List<NodeOption> list44 = list43;
		NodeOption nodeOption85 = new NodeOption();
		nodeOption85.Name = "Dexterity";
		nodeOption85.Id = "b916";
		nodeOption85.Icon = null;
		nodeOption85.Broken = false;
		nodeOption85.Extra = null;
		NodeOption nodeOption86 = nodeOption85;
		nodeOption86.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list44.Add(nodeOption85);
		List<NodeOption> optionList15 = list43;
		NodeOption nodeOption87 = new NodeOption();
		nodeOption87.Name = "Strength";
		nodeOption87.Id = "b917";
		nodeOption87.Icon = null;
		nodeOption87.Broken = false;
		nodeOption87.Extra = null;
		NodeOption nodeOption88 = nodeOption87;
		nodeOption88.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList15.Add(nodeOption87);
		List<NodeOption> list45 = list43;
		NodeOption nodeOption89 = new NodeOption();
		nodeOption89.Name = "Intelligence";
		nodeOption89.Id = "b918";
		nodeOption89.Icon = null;
		nodeOption89.Broken = false;
		nodeOption89.Extra = null;
		NodeOption nodeOption90 = nodeOption89;
		nodeOption90.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list45.Add(nodeOption89);
		node43.Options = list43;
		// c3_5_2 sits at (2820, 2484), a step of -192 in x and +264 in y from c3_5_1. Its options
		// are b919–b921.
		Node node46 = Tree.AddNode("c3_5_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(2820f, 2484f));
		node46.Extra = null;
		node46.Icon = "v2:attribute";
		node46.Category = "Attributes";
		Node node47 = node46;
		node47.Tags = new List<string> { "attributes" };
		Node node48 = node46;
		node48.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list46 = new List<NodeOption>();
		List<NodeOption> list47 = list46;
		NodeOption nodeOption91 = new NodeOption();
		nodeOption91.Name = "Dexterity";
		nodeOption91.Id = "b919";
		nodeOption91.Icon = null;
		nodeOption91.Broken = false;
		nodeOption91.Extra = null;
		NodeOption nodeOption92 = nodeOption91;
		nodeOption92.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list47.Add(nodeOption91);
		List<NodeOption> optionList16 = list46;
		NodeOption nodeOption93 = new NodeOption();
		nodeOption93.Name = "Strength";
		nodeOption93.Id = "b920";
		nodeOption93.Icon = null;
		nodeOption93.Broken = false;
		nodeOption93.Extra = null;
		NodeOption nodeOption94 = nodeOption93;
		nodeOption94.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList16.Add(nodeOption93);
		List<NodeOption> list48 = list46;
		NodeOption nodeOption95 = new NodeOption();
		nodeOption95.Name = "Intelligence";
		nodeOption95.Id = "b921";
		nodeOption95.Icon = null;
		nodeOption95.Broken = false;
		nodeOption95.Extra = null;
		NodeOption nodeOption96 = nodeOption95;
		nodeOption96.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list48.Add(nodeOption95);
		node46.Options = list46;
		// c3_5_3 sits at (2616, 2760), a step of -204 in x and +276 in y. Its options are
		// b922–b924.
		Node node49 = Tree.AddNode("c3_5_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(2616f, 2760f));
		node49.Extra = null;
		node49.Icon = "v2:attribute";
		node49.Category = "Attributes";
		Node node50 = node49;
		node50.Tags = new List<string> { "attributes" };
		Node node51 = node49;
		node51.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list49 = new List<NodeOption>();
		List<NodeOption> list50 = list49;
		NodeOption nodeOption97 = new NodeOption();
		nodeOption97.Name = "Dexterity";
		nodeOption97.Id = "b922";
		nodeOption97.Icon = null;
		nodeOption97.Broken = false;
		nodeOption97.Extra = null;
		NodeOption nodeOption98 = nodeOption97;
		nodeOption98.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list50.Add(nodeOption97);
		List<NodeOption> optionList17 = list49;
		NodeOption nodeOption99 = new NodeOption();
		nodeOption99.Name = "Strength";
		nodeOption99.Id = "b923";
		nodeOption99.Icon = null;
		nodeOption99.Broken = false;
		nodeOption99.Extra = null;
		NodeOption nodeOption100 = nodeOption99;
		nodeOption100.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList17.Add(nodeOption99);
		List<NodeOption> list51 = list49;
		NodeOption nodeOption101 = new NodeOption();
		nodeOption101.Name = "Intelligence";
		nodeOption101.Id = "b924";
		nodeOption101.Icon = null;
		nodeOption101.Broken = false;
		nodeOption101.Extra = null;
		NodeOption nodeOption102 = nodeOption101;
		nodeOption102.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list51.Add(nodeOption101);
		node49.Options = list49;
		// c3_5_4 sits at (2388, 3048), a step of -228 in x and +288 in y. Its options b925–b927
		// are the last before the jump to b931.
		Node node52 = Tree.AddNode("c3_5_4", "Path", NodeSize.Travel, Branch.Core, new Vector2(2388f, 3048f));
		node52.Extra = null;
		node52.Icon = "v2:attribute";
		node52.Category = "Attributes";
		Node node53 = node52;
		node53.Tags = new List<string> { "attributes" };
		Node node54 = node52;
		node54.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list52 = new List<NodeOption>();
		List<NodeOption> list53 = list52;
		NodeOption nodeOption103 = new NodeOption();
		nodeOption103.Name = "Dexterity";
		nodeOption103.Id = "b925";
		nodeOption103.Icon = null;
		nodeOption103.Broken = false;
		nodeOption103.Extra = null;
		NodeOption nodeOption104 = nodeOption103;
		nodeOption104.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list53.Add(nodeOption103);
		List<NodeOption> optionList18 = list52;
		NodeOption nodeOption105 = new NodeOption();
		nodeOption105.Name = "Strength";
		nodeOption105.Id = "b926";
		nodeOption105.Icon = null;
		nodeOption105.Broken = false;
		nodeOption105.Extra = null;
		NodeOption nodeOption106 = nodeOption105;
		nodeOption106.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList18.Add(nodeOption105);
		List<NodeOption> list54 = list52;
		NodeOption nodeOption107 = new NodeOption();
		nodeOption107.Name = "Intelligence";
		nodeOption107.Id = "b927";
		nodeOption107.Icon = null;
		nodeOption107.Broken = false;
		nodeOption107.Extra = null;
		NodeOption nodeOption108 = nodeOption107;
		nodeOption108.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list54.Add(nodeOption107);
		node52.Options = list52;
		// c3_5_5 is a Socket on Branch.Eitr. Its icon is null, and no option list is built or
		// assigned for it. This method never touches its Options, so it keeps whatever value the
		// node had after AddNode. It is the only "Path" node here without options.
		Node node55 = Tree.AddNode("c3_5_5", "Path", NodeSize.Socket, Branch.Eitr, new Vector2(2004.9999f, 3472.762f));
		node55.Extra = null;
		// Icon is cleared to null here instead of being set to "v2:attribute". Category, Tags and
		// TopicTerms below still match the travel nodes.
		node55.Icon = null;
		node55.Category = "Attributes";
		Node node56 = node55;
		node56.Tags = new List<string> { "attributes" };
		Node node57 = node55;
		node57.TopicTerms = new List<string> { "Attributes" };
		// c3_5_6 sits at (1446, 3592). Its options resume at b931, so b928–b930 are not used in
		// this method.
		Node node58 = Tree.AddNode("c3_5_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(1446f, 3592f));
		node58.Extra = null;
		node58.Icon = "v2:attribute";
		node58.Category = "Attributes";
		Node node59 = node58;
		node59.Tags = new List<string> { "attributes" };
		Node node60 = node58;
		node60.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list55 = new List<NodeOption>();
		List<NodeOption> list56 = list55;
		NodeOption nodeOption109 = new NodeOption();
		nodeOption109.Name = "Dexterity";
		nodeOption109.Id = "b931";
		nodeOption109.Icon = null;
		nodeOption109.Broken = false;
		nodeOption109.Extra = null;
		NodeOption nodeOption110 = nodeOption109;
		nodeOption110.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list56.Add(nodeOption109);
		List<NodeOption> optionList19 = list55;
		NodeOption nodeOption111 = new NodeOption();
		nodeOption111.Name = "Strength";
		nodeOption111.Id = "b932";
		nodeOption111.Icon = null;
		nodeOption111.Broken = false;
		nodeOption111.Extra = null;
		NodeOption nodeOption112 = nodeOption111;
		nodeOption112.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList19.Add(nodeOption111);
		List<NodeOption> list57 = list55;
		NodeOption nodeOption113 = new NodeOption();
		nodeOption113.Name = "Intelligence";
		nodeOption113.Id = "b933";
		nodeOption113.Icon = null;
		nodeOption113.Broken = false;
		nodeOption113.Extra = null;
		NodeOption nodeOption114 = nodeOption113;
		nodeOption114.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list57.Add(nodeOption113);
		node58.Options = list55;
		// c3_5_7 sits at (1082, 3646), 364 left of c3_5_6 and 54 further in y. Its options are
		// b934–b936.
		Node node61 = Tree.AddNode("c3_5_7", "Path", NodeSize.Travel, Branch.Core, new Vector2(1082f, 3646f));
		node61.Extra = null;
		node61.Icon = "v2:attribute";
		node61.Category = "Attributes";
		Node node62 = node61;
		node62.Tags = new List<string> { "attributes" };
		Node node63 = node61;
		node63.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list58 = new List<NodeOption>();
		List<NodeOption> list59 = list58;
		NodeOption nodeOption115 = new NodeOption();
		nodeOption115.Name = "Dexterity";
		nodeOption115.Id = "b934";
		nodeOption115.Icon = null;
		nodeOption115.Broken = false;
		nodeOption115.Extra = null;
		NodeOption nodeOption116 = nodeOption115;
		nodeOption116.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list59.Add(nodeOption115);
		List<NodeOption> optionList20 = list58;
		NodeOption nodeOption117 = new NodeOption();
		nodeOption117.Name = "Strength";
		nodeOption117.Id = "b935";
		nodeOption117.Icon = null;
		nodeOption117.Broken = false;
		nodeOption117.Extra = null;
		NodeOption nodeOption118 = nodeOption117;
		nodeOption118.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList20.Add(nodeOption117);
		List<NodeOption> list60 = list58;
		NodeOption nodeOption119 = new NodeOption();
		nodeOption119.Name = "Intelligence";
		nodeOption119.Id = "b936";
		nodeOption119.Icon = null;
		nodeOption119.Broken = false;
		nodeOption119.Extra = null;
		NodeOption nodeOption120 = nodeOption119;
		nodeOption120.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list60.Add(nodeOption119);
		node61.Options = list58;
		// c3_5_8 sits at (741, 3684) with options b937–b939. The x step narrows to -341 and the y
		// step to +38.
		Node node64 = Tree.AddNode("c3_5_8", "Path", NodeSize.Travel, Branch.Core, new Vector2(741f, 3684f));
		node64.Extra = null;
		node64.Icon = "v2:attribute";
		node64.Category = "Attributes";
		Node node65 = node64;
		node65.Tags = new List<string> { "attributes" };
		Node node66 = node64;
		node66.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list61 = new List<NodeOption>();
		List<NodeOption> list62 = list61;
		NodeOption nodeOption121 = new NodeOption();
		nodeOption121.Name = "Dexterity";
		nodeOption121.Id = "b937";
		nodeOption121.Icon = null;
		nodeOption121.Broken = false;
		nodeOption121.Extra = null;
		NodeOption nodeOption122 = nodeOption121;
		nodeOption122.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list62.Add(nodeOption121);
		List<NodeOption> optionList21 = list61;
		NodeOption nodeOption123 = new NodeOption();
		nodeOption123.Name = "Strength";
		nodeOption123.Id = "b938";
		nodeOption123.Icon = null;
		nodeOption123.Broken = false;
		nodeOption123.Extra = null;
		NodeOption nodeOption124 = nodeOption123;
		nodeOption124.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList21.Add(nodeOption123);
		List<NodeOption> list63 = list61;
		NodeOption nodeOption125 = new NodeOption();
		nodeOption125.Name = "Intelligence";
		nodeOption125.Id = "b939";
		nodeOption125.Icon = null;
		nodeOption125.Broken = false;
		nodeOption125.Extra = null;
		NodeOption nodeOption126 = nodeOption125;
		nodeOption126.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list63.Add(nodeOption125);
		node64.Options = list61;
		// c3_5_9 ends the c3_5 group at (417, 3718) with options b940–b942. Over the group, y runs
		// from 2220 to 3718 and x from 3012 down to 417.
		Node node67 = Tree.AddNode("c3_5_9", "Path", NodeSize.Travel, Branch.Core, new Vector2(417f, 3718f));
		node67.Extra = null;
		node67.Icon = "v2:attribute";
		node67.Category = "Attributes";
		Node node68 = node67;
		node68.Tags = new List<string> { "attributes" };
		Node node69 = node67;
		node69.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list64 = new List<NodeOption>();
		List<NodeOption> list65 = list64;
		NodeOption nodeOption127 = new NodeOption();
		nodeOption127.Name = "Dexterity";
		nodeOption127.Id = "b940";
		nodeOption127.Icon = null;
		nodeOption127.Broken = false;
		nodeOption127.Extra = null;
		NodeOption nodeOption128 = nodeOption127;
		nodeOption128.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list65.Add(nodeOption127);
		List<NodeOption> optionList22 = list64;
		NodeOption nodeOption129 = new NodeOption();
		nodeOption129.Name = "Strength";
		nodeOption129.Id = "b941";
		nodeOption129.Icon = null;
		nodeOption129.Broken = false;
		nodeOption129.Extra = null;
		NodeOption nodeOption130 = nodeOption129;
		nodeOption130.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList22.Add(nodeOption129);
		List<NodeOption> list66 = list64;
		NodeOption nodeOption131 = new NodeOption();
		nodeOption131.Name = "Intelligence";
		nodeOption131.Id = "b942";
		nodeOption131.Icon = null;
		nodeOption131.Broken = false;
		nodeOption131.Extra = null;
		NodeOption nodeOption132 = nodeOption131;
		nodeOption132.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list66.Add(nodeOption131);
		node67.Options = list64;
		// sp5_5 is added after the c3_5 nodes even though it continues the sp5 numbering. The
		// order of calls here does not follow id suffixes. Its options are b943–b945.
		Node node70 = Tree.AddNode("sp5_5", "Path", NodeSize.Travel, Branch.Core, new Vector2(1494.9999f, 2589.416f));
		node70.Extra = null;
		node70.Icon = "v2:attribute";
		node70.Category = "Attributes";
		Node node71 = node70;
		node71.Tags = new List<string> { "attributes" };
		Node node72 = node70;
		node72.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list67 = new List<NodeOption>();
		List<NodeOption> list68 = list67;
		NodeOption nodeOption133 = new NodeOption();
		nodeOption133.Name = "Dexterity";
		nodeOption133.Id = "b943";
		nodeOption133.Icon = null;
		nodeOption133.Broken = false;
		nodeOption133.Extra = null;
		NodeOption nodeOption134 = nodeOption133;
		nodeOption134.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list68.Add(nodeOption133);
		List<NodeOption> optionList23 = list67;
		NodeOption nodeOption135 = new NodeOption();
		nodeOption135.Name = "Strength";
		nodeOption135.Id = "b944";
		nodeOption135.Icon = null;
		nodeOption135.Broken = false;
		nodeOption135.Extra = null;
		NodeOption nodeOption136 = nodeOption135;
		nodeOption136.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList23.Add(nodeOption135);
		List<NodeOption> list69 = list67;
		NodeOption nodeOption137 = new NodeOption();
		nodeOption137.Name = "Intelligence";
		nodeOption137.Id = "b945";
		nodeOption137.Icon = null;
		nodeOption137.Broken = false;
		nodeOption137.Extra = null;
		NodeOption nodeOption138 = nodeOption137;
		nodeOption138.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list69.Add(nodeOption137);
		node70.Options = list67;
		// sp5_6 sits at (1734.9999, 3005.1084) with options b946–b948. It is the last of the five
		// sp5 nodes in this method.
		Node node73 = Tree.AddNode("sp5_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(1734.9999f, 3005.1084f));
		node73.Extra = null;
		node73.Icon = "v2:attribute";
		node73.Category = "Attributes";
		Node node74 = node73;
		node74.Tags = new List<string> { "attributes" };
		Node node75 = node73;
		node75.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list70 = new List<NodeOption>();
		List<NodeOption> list71 = list70;
		NodeOption nodeOption139 = new NodeOption();
		nodeOption139.Name = "Dexterity";
		nodeOption139.Id = "b946";
		nodeOption139.Icon = null;
		nodeOption139.Broken = false;
		nodeOption139.Extra = null;
		NodeOption nodeOption140 = nodeOption139;
		nodeOption140.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list71.Add(nodeOption139);
		List<NodeOption> optionList24 = list70;
		NodeOption nodeOption141 = new NodeOption();
		nodeOption141.Name = "Strength";
		nodeOption141.Id = "b947";
		nodeOption141.Icon = null;
		nodeOption141.Broken = false;
		nodeOption141.Extra = null;
		NodeOption nodeOption142 = nodeOption141;
		nodeOption142.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList24.Add(nodeOption141);
		List<NodeOption> list72 = list70;
		NodeOption nodeOption143 = new NodeOption();
		nodeOption143.Name = "Intelligence";
		nodeOption143.Id = "b948";
		nodeOption143.Icon = null;
		nodeOption143.Broken = false;
		nodeOption143.Extra = null;
		NodeOption nodeOption144 = nodeOption143;
		nodeOption144.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list72.Add(nodeOption143);
		node73.Options = list70;
		// This starts four sd5 nodes, an a pair and a b pair. Unlike the sd4 pairs, their
		// positions are not mirror images of each other. sd5_a_1 sits at (330, 1036) with options
		// b949–b951.
		Node node76 = Tree.AddNode("sd5_a_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(330f, 1036f));
		node76.Extra = null;
		node76.Icon = "v2:attribute";
		node76.Category = "Attributes";
		Node node77 = node76;
		node77.Tags = new List<string> { "attributes" };
		Node node78 = node76;
		node78.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list73 = new List<NodeOption>();
		List<NodeOption> list74 = list73;
		NodeOption nodeOption145 = new NodeOption();
		nodeOption145.Name = "Dexterity";
		nodeOption145.Id = "b949";
		nodeOption145.Icon = null;
		nodeOption145.Broken = false;
		nodeOption145.Extra = null;
		NodeOption nodeOption146 = nodeOption145;
		nodeOption146.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list74.Add(nodeOption145);
		List<NodeOption> optionList25 = list73;
		NodeOption nodeOption147 = new NodeOption();
		nodeOption147.Name = "Strength";
		nodeOption147.Id = "b950";
		nodeOption147.Icon = null;
		nodeOption147.Broken = false;
		nodeOption147.Extra = null;
		NodeOption nodeOption148 = nodeOption147;
		nodeOption148.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList25.Add(nodeOption147);
		List<NodeOption> list75 = list73;
		NodeOption nodeOption149 = new NodeOption();
		nodeOption149.Name = "Intelligence";
		nodeOption149.Id = "b951";
		nodeOption149.Icon = null;
		nodeOption149.Broken = false;
		nodeOption149.Extra = null;
		NodeOption nodeOption150 = nodeOption149;
		nodeOption150.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list75.Add(nodeOption149);
		node76.Options = list73;
		// sd5_a_2 sits at (464, 1141), 134 right of sd5_a_1 and 105 further in y. Its options are
		// b952–b954.
		Node node79 = Tree.AddNode("sd5_a_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(464f, 1141f));
		node79.Extra = null;
		node79.Icon = "v2:attribute";
		node79.Category = "Attributes";
		Node node80 = node79;
		node80.Tags = new List<string> { "attributes" };
		Node node81 = node79;
		node81.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list76 = new List<NodeOption>();
		List<NodeOption> list77 = list76;
		NodeOption nodeOption151 = new NodeOption();
		nodeOption151.Name = "Dexterity";
		nodeOption151.Id = "b952";
		nodeOption151.Icon = null;
		nodeOption151.Broken = false;
		nodeOption151.Extra = null;
		NodeOption nodeOption152 = nodeOption151;
		nodeOption152.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list77.Add(nodeOption151);
		List<NodeOption> optionList26 = list76;
		NodeOption nodeOption153 = new NodeOption();
		nodeOption153.Name = "Strength";
		nodeOption153.Id = "b953";
		nodeOption153.Icon = null;
		nodeOption153.Broken = false;
		nodeOption153.Extra = null;
		NodeOption nodeOption154 = nodeOption153;
		nodeOption154.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList26.Add(nodeOption153);
		List<NodeOption> list78 = list76;
		NodeOption nodeOption155 = new NodeOption();
		nodeOption155.Name = "Intelligence";
		nodeOption155.Id = "b954";
		nodeOption155.Icon = null;
		nodeOption155.Broken = false;
		nodeOption155.Extra = null;
		NodeOption nodeOption156 = nodeOption155;
		nodeOption156.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list78.Add(nodeOption155);
		node79.Options = list76;
		// sd5_b_1 sits at (732, 804) with options b955–b957.
		Node node82 = Tree.AddNode("sd5_b_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(732f, 804f));
		node82.Extra = null;
		node82.Icon = "v2:attribute";
		node82.Category = "Attributes";
		Node node83 = node82;
		node83.Tags = new List<string> { "attributes" };
		Node node84 = node82;
		node84.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list79 = new List<NodeOption>();
		List<NodeOption> list80 = list79;
		NodeOption nodeOption157 = new NodeOption();
		nodeOption157.Name = "Dexterity";
		nodeOption157.Id = "b955";
		nodeOption157.Icon = null;
		nodeOption157.Broken = false;
		nodeOption157.Extra = null;
		NodeOption nodeOption158 = nodeOption157;
		nodeOption158.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list80.Add(nodeOption157);
		List<NodeOption> optionList27 = list79;
		NodeOption nodeOption159 = new NodeOption();
		nodeOption159.Name = "Strength";
		nodeOption159.Id = "b956";
		nodeOption159.Icon = null;
		nodeOption159.Broken = false;
		nodeOption159.Extra = null;
		NodeOption nodeOption160 = nodeOption159;
		nodeOption160.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList27.Add(nodeOption159);
		List<NodeOption> list81 = list79;
		NodeOption nodeOption161 = new NodeOption();
		nodeOption161.Name = "Intelligence";
		nodeOption161.Id = "b957";
		nodeOption161.Icon = null;
		nodeOption161.Broken = false;
		nodeOption161.Extra = null;
		NodeOption nodeOption162 = nodeOption161;
		nodeOption162.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list81.Add(nodeOption161);
		node82.Options = list79;
		// sd5_b_2 sits at (756, 972), only 24 right of sd5_b_1 and 168 further in y. Its options
		// b958–b960 are the last b-prefixed ids in the method.
		Node node85 = Tree.AddNode("sd5_b_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(756f, 972f));
		node85.Extra = null;
		node85.Icon = "v2:attribute";
		node85.Category = "Attributes";
		Node node86 = node85;
		node86.Tags = new List<string> { "attributes" };
		Node node87 = node85;
		node87.TopicTerms = new List<string> { "Attributes" };
		List<NodeOption> list82 = new List<NodeOption>();
		List<NodeOption> list83 = list82;
		NodeOption nodeOption163 = new NodeOption();
		nodeOption163.Name = "Dexterity";
		nodeOption163.Id = "b958";
		nodeOption163.Icon = null;
		nodeOption163.Broken = false;
		nodeOption163.Extra = null;
		NodeOption nodeOption164 = nodeOption163;
		nodeOption164.Mods = new List<Mod>
		{
			new Mod(Stat.AttrFinesse, 5f)
		};
		list83.Add(nodeOption163);
		List<NodeOption> optionList28 = list82;
		NodeOption nodeOption165 = new NodeOption();
		nodeOption165.Name = "Strength";
		nodeOption165.Id = "b959";
		nodeOption165.Icon = null;
		nodeOption165.Broken = false;
		nodeOption165.Extra = null;
		NodeOption nodeOption166 = nodeOption165;
		nodeOption166.Mods = new List<Mod>
		{
			new Mod(Stat.AttrMight, 5f)
		};
		optionList28.Add(nodeOption165);
		List<NodeOption> list84 = list82;
		NodeOption nodeOption167 = new NodeOption();
		nodeOption167.Name = "Intelligence";
		nodeOption167.Id = "b960";
		nodeOption167.Icon = null;
		nodeOption167.Broken = false;
		nodeOption167.Extra = null;
		NodeOption nodeOption168 = nodeOption167;
		nodeOption168.Mods = new List<Mod>
		{
			new Mod(Stat.AttrSpirit, 5f)
		};
		list84.Add(nodeOption167);
		node85.Options = list82;
		// The three keystones are built from locals and use the six-argument AddNode overload,
		// which takes a Mod list. The calls above use five arguments. None of the keystones gets
		// Options, Tags or TopicTerms from this method.
		string id = "own1";
		string name = "The Eastern Rift";
		NodeSize size = NodeSize.Keystone;
		Branch br = Branch.OwnRouteToEast;
		Vector2 pos = new Vector2(2200f, -1340f);
		// mods starts empty and holds exactly one Mod when it is passed to AddNode.
		List<Mod> mods = new List<Mod>();
		// This Mod is built from a Stat alone, with no numeric value, unlike the 5f option mods.
		// The same single-argument form is used for all three keystones.
		Mod mod = new Mod(Stat.SubclassReveal);
		// Overs gets a new one-element Subject array. The three keystones use the same Subject
		// value, but each gets its own array instance.
		mod.Overs = new Subject[1] { Subject.PathRunereader };
		mods.Add(mod);
		// own1 is a Keystone on Branch.OwnRouteToEast at (2200, -1340). Its name, "The Eastern
		// Rift", matches the branch's direction.
		Node node88 = Tree.AddNode(id, name, size, br, pos, mods);
		// Extra, Icon and Category are all cleared to null, so the keystones carry no icon or
		// category from this method.
		node88.Extra = null;
		node88.Icon = null;
		node88.Category = null;
		// own2 sits at (-2250, -1240) on Branch.OwnRouteToWest. It does not exactly mirror own1:
		// its x magnitude is 50 larger and its y is 100 closer to zero.
		string id2 = "own2";
		string name2 = "The Western Rift";
		NodeSize size2 = NodeSize.Keystone;
		Branch br2 = Branch.OwnRouteToWest;
		Vector2 pos2 = new Vector2(-2250f, -1240f);
		// mods is given a new List rather than being cleared. The list own1 was handed is left as
		// it was, and own2 gets a separate instance. Clearing and refilling the old list would
		// change own1's list too, if AddNode keeps that reference.
		mods = new List<Mod>();
		Mod mod2 = new Mod(Stat.SubclassReveal);
		mod2.Overs = new Subject[1] { Subject.PathRunereader };
		mods.Add(mod2);
		Node node89 = Tree.AddNode(id2, name2, size2, br2, pos2, mods);
		node89.Extra = null;
		node89.Icon = null;
		node89.Category = null;
		// own3 sits at (50, 2570) on Branch.OwnRouteToSouth. It is the only keystone with a
		// positive y.
		string id3 = "own3";
		string name3 = "The Southern Rift";
		NodeSize size3 = NodeSize.Keystone;
		Branch br3 = Branch.OwnRouteToSouth;
		Vector2 pos3 = new Vector2(50f, 2570f);
		// As with own2, a new list is used, so each of the three keystones gets its own Mod list.
		mods = new List<Mod>();
		Mod mod3 = new Mod(Stat.SubclassReveal);
		mod3.Overs = new Subject[1] { Subject.PathRunereader };
		mods.Add(mod3);
		Node node90 = Tree.AddNode(id3, name3, size3, br3, pos3, mods);
		node90.Extra = null;
		node90.Icon = null;
		node90.Category = null;
		// This starts the last group, eight Travel nodes on Branch.Core, own9317 to own9324. These
		// blocks set no Tags or TopicTerms, so lookups over those lists see no values from this
		// method for these nodes. Their options use ids o2136–o2159.
		Node node91 = Tree.AddNode("own9317", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1211f, -317f));
		node91.Extra = null;
		node91.Icon = "v2:attribute";
		node91.Category = "Attributes";
		// The same Dexterity, Strength, Intelligence order and 5f mods appear here, written as
		// one-line collection initialisers. The lists that result match those built by the
		// multi-line form above.
		List<NodeOption> list85 = new List<NodeOption>();
		List<NodeOption> list86 = list85;
		NodeOption nodeOption169 = new NodeOption();
		nodeOption169.Name = "Dexterity";
		nodeOption169.Id = "o2136";
		nodeOption169.Icon = null;
		nodeOption169.Broken = false;
		nodeOption169.Extra = null;
		NodeOption nodeOption170 = nodeOption169;
		// A single-element collection initialiser builds the list and calls Add once. Mods ends up
		// holding exactly one Mod, as in every other option.
		nodeOption170.Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) };
		list86.Add(nodeOption169);
		List<NodeOption> list87 = list85;
		NodeOption nodeOption171 = new NodeOption();
		nodeOption171.Name = "Strength";
		nodeOption171.Id = "o2137";
		nodeOption171.Icon = null;
		nodeOption171.Broken = false;
		nodeOption171.Extra = null;
		NodeOption nodeOption172 = nodeOption171;
		nodeOption172.Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) };
		list87.Add(nodeOption171);
		List<NodeOption> list88 = list85;
		NodeOption nodeOption173 = new NodeOption();
		nodeOption173.Name = "Intelligence";
		nodeOption173.Id = "o2138";
		nodeOption173.Icon = null;
		nodeOption173.Broken = false;
		nodeOption173.Extra = null;
		NodeOption nodeOption174 = nodeOption173;
		nodeOption174.Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) };
		list88.Add(nodeOption173);
		node91.Options = list85;
		// own9318 sits at (-387, -1249) with options o2139–o2141. It has no mirrored partner among
		// these eight.
		Node node92 = Tree.AddNode("own9318", "Path", NodeSize.Travel, Branch.Core, new Vector2(-387f, -1249f));
		node92.Extra = null;
		node92.Icon = "v2:attribute";
		node92.Category = "Attributes";
		List<NodeOption> list89 = new List<NodeOption>();
		List<NodeOption> list90 = list89;
		NodeOption nodeOption175 = new NodeOption();
		nodeOption175.Name = "Dexterity";
		nodeOption175.Id = "o2139";
		nodeOption175.Icon = null;
		nodeOption175.Broken = false;
		nodeOption175.Extra = null;
		NodeOption nodeOption176 = nodeOption175;
		nodeOption176.Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) };
		list90.Add(nodeOption175);
		List<NodeOption> list91 = list89;
		NodeOption nodeOption177 = new NodeOption();
		nodeOption177.Name = "Strength";
		nodeOption177.Id = "o2140";
		nodeOption177.Icon = null;
		nodeOption177.Broken = false;
		nodeOption177.Extra = null;
		NodeOption nodeOption178 = nodeOption177;
		nodeOption178.Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) };
		list91.Add(nodeOption177);
		List<NodeOption> list92 = list89;
		NodeOption nodeOption179 = new NodeOption();
		nodeOption179.Name = "Intelligence";
		nodeOption179.Id = "o2141";
		nodeOption179.Icon = null;
		nodeOption179.Broken = false;
		nodeOption179.Extra = null;
		NodeOption nodeOption180 = nodeOption179;
		nodeOption180.Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) };
		list92.Add(nodeOption179);
		node92.Options = list89;
		// own9319 sits at (880, -890). own9324 at (-880, -890) mirrors it across the y axis. Its
		// options are o2142–o2144.
		Node node93 = Tree.AddNode("own9319", "Path", NodeSize.Travel, Branch.Core, new Vector2(880f, -890f));
		node93.Extra = null;
		node93.Icon = "v2:attribute";
		node93.Category = "Attributes";
		List<NodeOption> list93 = new List<NodeOption>();
		List<NodeOption> list94 = list93;
		NodeOption nodeOption181 = new NodeOption();
		nodeOption181.Name = "Dexterity";
		nodeOption181.Id = "o2142";
		nodeOption181.Icon = null;
		nodeOption181.Broken = false;
		nodeOption181.Extra = null;
		NodeOption nodeOption182 = nodeOption181;
		nodeOption182.Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) };
		list94.Add(nodeOption181);
		List<NodeOption> list95 = list93;
		NodeOption nodeOption183 = new NodeOption();
		nodeOption183.Name = "Strength";
		nodeOption183.Id = "o2143";
		nodeOption183.Icon = null;
		nodeOption183.Broken = false;
		nodeOption183.Extra = null;
		NodeOption nodeOption184 = nodeOption183;
		nodeOption184.Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) };
		list95.Add(nodeOption183);
		List<NodeOption> list96 = list93;
		NodeOption nodeOption185 = new NodeOption();
		nodeOption185.Name = "Intelligence";
		nodeOption185.Id = "o2144";
		nodeOption185.Icon = null;
		nodeOption185.Broken = false;
		nodeOption185.Extra = null;
		NodeOption nodeOption186 = nodeOption185;
		nodeOption186.Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) };
		list96.Add(nodeOption185);
		node93.Options = list93;
		// own9320 sits at (1275, 289). own9323 at (-1275, 289) mirrors it. Its options are
		// o2145–o2147.
		Node node94 = Tree.AddNode("own9320", "Path", NodeSize.Travel, Branch.Core, new Vector2(1275f, 289f));
		node94.Extra = null;
		node94.Icon = "v2:attribute";
		node94.Category = "Attributes";
		List<NodeOption> list97 = new List<NodeOption>();
		List<NodeOption> list98 = list97;
		NodeOption nodeOption187 = new NodeOption();
		nodeOption187.Name = "Dexterity";
		nodeOption187.Id = "o2145";
		nodeOption187.Icon = null;
		nodeOption187.Broken = false;
		nodeOption187.Extra = null;
		NodeOption nodeOption188 = nodeOption187;
		nodeOption188.Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) };
		list98.Add(nodeOption187);
		List<NodeOption> list99 = list97;
		NodeOption nodeOption189 = new NodeOption();
		nodeOption189.Name = "Strength";
		nodeOption189.Id = "o2146";
		nodeOption189.Icon = null;
		nodeOption189.Broken = false;
		nodeOption189.Extra = null;
		NodeOption nodeOption190 = nodeOption189;
		nodeOption190.Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) };
		list99.Add(nodeOption189);
		List<NodeOption> list100 = list97;
		NodeOption nodeOption191 = new NodeOption();
		nodeOption191.Name = "Intelligence";
		nodeOption191.Id = "o2147";
		nodeOption191.Icon = null;
		nodeOption191.Broken = false;
		nodeOption191.Extra = null;
		NodeOption nodeOption192 = nodeOption191;
		nodeOption192.Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) };
		list100.Add(nodeOption191);
		node94.Options = list97;
		// own9321 sits at (331, 1207) with options o2148–o2150.
		Node node95 = Tree.AddNode("own9321", "Path", NodeSize.Travel, Branch.Core, new Vector2(331f, 1207f));
		node95.Extra = null;
		node95.Icon = "v2:attribute";
		node95.Category = "Attributes";
		List<NodeOption> list101 = new List<NodeOption>();
		List<NodeOption> list102 = list101;
		NodeOption nodeOption193 = new NodeOption();
		nodeOption193.Name = "Dexterity";
		nodeOption193.Id = "o2148";
		nodeOption193.Icon = null;
		nodeOption193.Broken = false;
		nodeOption193.Extra = null;
		NodeOption nodeOption194 = nodeOption193;
		nodeOption194.Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) };
		list102.Add(nodeOption193);
		List<NodeOption> list103 = list101;
		NodeOption nodeOption195 = new NodeOption();
		nodeOption195.Name = "Strength";
		nodeOption195.Id = "o2149";
		nodeOption195.Icon = null;
		nodeOption195.Broken = false;
		nodeOption195.Extra = null;
		NodeOption nodeOption196 = nodeOption195;
		nodeOption196.Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) };
		list103.Add(nodeOption195);
		List<NodeOption> list104 = list101;
		NodeOption nodeOption197 = new NodeOption();
		nodeOption197.Name = "Intelligence";
		nodeOption197.Id = "o2150";
		nodeOption197.Icon = null;
		nodeOption197.Broken = false;
		nodeOption197.Extra = null;
		NodeOption nodeOption198 = nodeOption197;
		nodeOption198.Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) };
		list104.Add(nodeOption197);
		node95.Options = list101;
		// own9322 sits at (-888, 960) with options o2151–o2153.
		Node node96 = Tree.AddNode("own9322", "Path", NodeSize.Travel, Branch.Core, new Vector2(-888f, 960f));
		node96.Extra = null;
		node96.Icon = "v2:attribute";
		node96.Category = "Attributes";
		List<NodeOption> list105 = new List<NodeOption>();
		List<NodeOption> list106 = list105;
		NodeOption nodeOption199 = new NodeOption();
		nodeOption199.Name = "Dexterity";
		nodeOption199.Id = "o2151";
		nodeOption199.Icon = null;
		nodeOption199.Broken = false;
		nodeOption199.Extra = null;
		NodeOption nodeOption200 = nodeOption199;
		nodeOption200.Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) };
		list106.Add(nodeOption199);
		List<NodeOption> list107 = list105;
		NodeOption nodeOption201 = new NodeOption();
		nodeOption201.Name = "Strength";
		nodeOption201.Id = "o2152";
		nodeOption201.Icon = null;
		nodeOption201.Broken = false;
		nodeOption201.Extra = null;
		NodeOption nodeOption202 = nodeOption201;
		nodeOption202.Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) };
		list107.Add(nodeOption201);
		List<NodeOption> list108 = list105;
		NodeOption nodeOption203 = new NodeOption();
		nodeOption203.Name = "Intelligence";
		nodeOption203.Id = "o2153";
		nodeOption203.Icon = null;
		nodeOption203.Broken = false;
		nodeOption203.Extra = null;
		NodeOption nodeOption204 = nodeOption203;
		nodeOption204.Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) };
		list108.Add(nodeOption203);
		node96.Options = list105;
		// own9323 mirrors own9320 across the y axis, at (-1275, 289). Its options are o2154–o2156.
		Node node97 = Tree.AddNode("own9323", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1275f, 289f));
		node97.Extra = null;
		node97.Icon = "v2:attribute";
		node97.Category = "Attributes";
		List<NodeOption> list109 = new List<NodeOption>();
		List<NodeOption> list110 = list109;
		NodeOption nodeOption205 = new NodeOption();
		nodeOption205.Name = "Dexterity";
		nodeOption205.Id = "o2154";
		nodeOption205.Icon = null;
		nodeOption205.Broken = false;
		nodeOption205.Extra = null;
		NodeOption nodeOption206 = nodeOption205;
		nodeOption206.Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) };
		list110.Add(nodeOption205);
		List<NodeOption> list111 = list109;
		NodeOption nodeOption207 = new NodeOption();
		nodeOption207.Name = "Strength";
		nodeOption207.Id = "o2155";
		nodeOption207.Icon = null;
		nodeOption207.Broken = false;
		nodeOption207.Extra = null;
		NodeOption nodeOption208 = nodeOption207;
		nodeOption208.Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) };
		list111.Add(nodeOption207);
		List<NodeOption> list112 = list109;
		NodeOption nodeOption209 = new NodeOption();
		nodeOption209.Name = "Intelligence";
		nodeOption209.Id = "o2156";
		nodeOption209.Icon = null;
		nodeOption209.Broken = false;
		nodeOption209.Extra = null;
		NodeOption nodeOption210 = nodeOption209;
		nodeOption210.Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) };
		list112.Add(nodeOption209);
		node97.Options = list109;
		// own9324 mirrors own9319 at (-880, -890) and is the last node added here. Its options
		// o2157–o2159 close the o2136 run.
		Node node98 = Tree.AddNode("own9324", "Path", NodeSize.Travel, Branch.Core, new Vector2(-880f, -890f));
		node98.Extra = null;
		node98.Icon = "v2:attribute";
		node98.Category = "Attributes";
		List<NodeOption> list113 = new List<NodeOption>();
		List<NodeOption> list114 = list113;
		NodeOption nodeOption211 = new NodeOption();
		nodeOption211.Name = "Dexterity";
		nodeOption211.Id = "o2157";
		nodeOption211.Icon = null;
		nodeOption211.Broken = false;
		nodeOption211.Extra = null;
		NodeOption nodeOption212 = nodeOption211;
		nodeOption212.Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) };
		list114.Add(nodeOption211);
		List<NodeOption> list115 = list113;
		NodeOption nodeOption213 = new NodeOption();
		nodeOption213.Name = "Strength";
		nodeOption213.Id = "o2158";
		nodeOption213.Icon = null;
		nodeOption213.Broken = false;
		nodeOption213.Extra = null;
		NodeOption nodeOption214 = nodeOption213;
		nodeOption214.Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) };
		list115.Add(nodeOption213);
		List<NodeOption> list116 = list113;
		NodeOption nodeOption215 = new NodeOption();
		nodeOption215.Name = "Intelligence";
		nodeOption215.Id = "o2159";
		nodeOption215.Icon = null;
		nodeOption215.Broken = false;
		nodeOption215.Extra = null;
		NodeOption nodeOption216 = nodeOption215;
		nodeOption216.Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) };
		list116.Add(nodeOption215);
		// This is the last write in the method. Once own9324's Options holds its three options,
		// the method returns with every node configured.
		node98.Options = list113;
	}
}
