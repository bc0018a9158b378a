/*
 * Registers forty small passive-tree nodes, own12402 through own12441. Each node is added with one
 * Tree.AddNode call, and its Extra, Icon and Category are then set on the returned Node, plus
 * TopicTerms or Tags for some. The nodes come in repeating runs across the Flesh, Toil and Steel
 * branches, and most positions are mirrored across the vertical axis. A Steel node at (-x, y) is
 * matched by a Toil node at (x, y), and a stat-bearing Flesh node at (-x, y) by an unnamed Flesh
 * node at (x, y). Only the Flesh nodes on the negative-x side pass a stat tuple to AddNode.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class CleanTree
{
	/// <summary>
	/// Each AddNode call passes the id, display name, size, branch, a Vector2 position and, for
	/// some nodes, a (Stat, amount) tuple. The property assignments follow at once, so every node
	/// is fully set before the next one is added.
	/// </summary>
	private static void Nodes73()
	{
		// Unnamed Flesh node with no stat. Its name and Category are empty strings, while nodes
		// named after their id get a null Category. Each node keeps the form given here.
		Node node = Tree.AddNode("own12402", "", NodeSize.Small, Branch.Flesh, new Vector2(810f, -2980f));
		node.Extra = null;
		node.Icon = null;
		node.Category = "";
		// Toil node whose display name repeats its id and whose Category is null; every Toil node
		// in this method has this form.
		Node node2 = Tree.AddNode("own12403", "own12403", NodeSize.Small, Branch.Toil, new Vector2(2176f, 2191f));
		node2.Extra = null;
		node2.Icon = null;
		node2.Category = null;
		// Steel nodes alternate between two forms: named after their id with a null Category, like
		// this one, or unnamed with an empty Category, like own12407.
		Node node3 = Tree.AddNode("own12404", "own12404", NodeSize.Small, Branch.Steel, new Vector2(-2986f, 789f));
		node3.Extra = null;
		node3.Icon = null;
		node3.Category = null;
		// Stat-bearing node: the tuple (Stat.ArmorPct, 0.06f) goes to AddNode. The Icon, Category
		// and TopicTerms below label it Armour and Evasion even though only the armour stat is
		// passed.
		Node node4 = Tree.AddNode("own12405", "Armour and Evasion", NodeSize.Small, Branch.Flesh, new Vector2(-920f, -3130f), (Stat.ArmorPct, 0.06f));
		node4.Extra = null;
		node4.Icon = "v2:composite-armour-evasion";
		node4.Category = "Armour and Evasion";
		// TopicTerms holds the same topic in English and Russian. A new list is built for each
		// node, so editing one node's list leaves the others unchanged.
		node4.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };
		// Toil node at (3171, 768) mirrors the Steel node own12410 at (-3171, 768). Moving one
		// without the other breaks the left-right symmetry of this run.
		Node node5 = Tree.AddNode("own12406", "own12406", NodeSize.Small, Branch.Toil, new Vector2(3171f, 768f));
		node5.Extra = null;
		node5.Icon = null;
		node5.Category = null;
		Node node6 = Tree.AddNode("own12407", "", NodeSize.Small, Branch.Steel, new Vector2(-2251f, 2362f));
		node6.Extra = null;
		node6.Icon = null;
		node6.Category = "";
		// Unnamed Flesh node at (920, -3130), mirroring the Armour and Evasion node own12405 at
		// (-920, -3130) but carrying no stat.
		Node node7 = Tree.AddNode("own12408", "", NodeSize.Small, Branch.Flesh, new Vector2(920f, -3130f));
		node7.Extra = null;
		node7.Icon = null;
		node7.Category = "";
		Node node8 = Tree.AddNode("own12409", "own12409", NodeSize.Small, Branch.Toil, new Vector2(2251f, 2362f));
		node8.Extra = null;
		node8.Icon = null;
		node8.Category = null;
		Node node9 = Tree.AddNode("own12410", "own12410", NodeSize.Small, Branch.Steel, new Vector2(-3171f, 768f));
		node9.Extra = null;
		node9.Icon = null;
		node9.Category = null;
		// Same form as own12405: ArmorPct 0.06f at (-1000, -3050), matched by the unnamed own12414
		// at (1000, -3050).
		Node node10 = Tree.AddNode("own12411", "Armour and Evasion", NodeSize.Small, Branch.Flesh, new Vector2(-1000f, -3050f), (Stat.ArmorPct, 0.06f));
		node10.Extra = null;
		node10.Icon = "v2:composite-armour-evasion";
		node10.Category = "Armour and Evasion";
		node10.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };
		Node node11 = Tree.AddNode("own12412", "own12412", NodeSize.Small, Branch.Toil, new Vector2(3141f, 659f));
		node11.Extra = null;
		node11.Icon = null;
		node11.Category = null;
		Node node12 = Tree.AddNode("own12413", "", NodeSize.Small, Branch.Steel, new Vector2(-2141f, 2391f));
		node12.Extra = null;
		node12.Icon = null;
		node12.Category = "";
		Node node13 = Tree.AddNode("own12414", "", NodeSize.Small, Branch.Flesh, new Vector2(1000f, -3050f));
		node13.Extra = null;
		node13.Icon = null;
		node13.Category = "";
		Node node14 = Tree.AddNode("own12415", "own12415", NodeSize.Small, Branch.Toil, new Vector2(2141f, 2391f));
		node14.Extra = null;
		node14.Icon = null;
		node14.Category = null;
		Node node15 = Tree.AddNode("own12416", "own12416", NodeSize.Small, Branch.Steel, new Vector2(-3141f, 659f));
		node15.Extra = null;
		node15.Icon = null;
		node15.Category = null;
		// Evasion variant: EvasionRatingPct at 0.03f, half the 0.06f given on the ArmorPct nodes.
		// It uses the same Armour and Evasion icon, Category and TopicTerms.
		Node node16 = Tree.AddNode("own12417", "Armour and Evasion", NodeSize.Small, Branch.Flesh, new Vector2(-740f, -3180f), (Stat.EvasionRatingPct, 0.03f));
		node16.Extra = null;
		node16.Icon = "v2:composite-armour-evasion";
		node16.Category = "Armour and Evasion";
		node16.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };
		Node node17 = Tree.AddNode("own12418", "own12418", NodeSize.Small, Branch.Toil, new Vector2(3124f, 949f));
		node17.Extra = null;
		node17.Icon = null;
		node17.Category = null;
		Node node18 = Tree.AddNode("own12419", "", NodeSize.Small, Branch.Steel, new Vector2(-2384f, 2231f));
		node18.Extra = null;
		node18.Icon = null;
		node18.Category = "";
		Node node19 = Tree.AddNode("own12420", "", NodeSize.Small, Branch.Flesh, new Vector2(740f, -3180f));
		node19.Extra = null;
		node19.Icon = null;
		node19.Category = "";
		Node node20 = Tree.AddNode("own12421", "own12421", NodeSize.Small, Branch.Toil, new Vector2(2384f, 2231f));
		node20.Extra = null;
		node20.Icon = null;
		node20.Category = null;
		Node node21 = Tree.AddNode("own12422", "own12422", NodeSize.Small, Branch.Steel, new Vector2(-3124f, 949f));
		node21.Extra = null;
		node21.Icon = null;
		node21.Category = null;
		// Second evasion node, at (-730, -3270), paired with the unnamed own12426 at (730, -3270).
		Node node22 = Tree.AddNode("own12423", "Armour and Evasion", NodeSize.Small, Branch.Flesh, new Vector2(-730f, -3270f), (Stat.EvasionRatingPct, 0.03f));
		node22.Extra = null;
		node22.Icon = "v2:composite-armour-evasion";
		node22.Category = "Armour and Evasion";
		node22.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };
		Node node23 = Tree.AddNode("own12424", "own12424", NodeSize.Small, Branch.Toil, new Vector2(3197f, 1003f));
		node23.Extra = null;
		node23.Icon = null;
		node23.Category = null;
		Node node24 = Tree.AddNode("own12425", "", NodeSize.Small, Branch.Steel, new Vector2(-2467f, 2267f));
		node24.Extra = null;
		node24.Icon = null;
		node24.Category = "";
		Node node25 = Tree.AddNode("own12426", "", NodeSize.Small, Branch.Flesh, new Vector2(730f, -3270f));
		node25.Extra = null;
		node25.Icon = null;
		node25.Category = "";
		Node node26 = Tree.AddNode("own12427", "own12427", NodeSize.Small, Branch.Toil, new Vector2(2467f, 2267f));
		node26.Extra = null;
		node26.Icon = null;
		node26.Category = null;
		Node node27 = Tree.AddNode("own12428", "own12428", NodeSize.Small, Branch.Steel, new Vector2(-3197f, 1003f));
		node27.Extra = null;
		node27.Icon = null;
		node27.Category = null;
		Node node28 = Tree.AddNode("own12429", "Armour and Evasion", NodeSize.Small, Branch.Flesh, new Vector2(-880f, -3200f), (Stat.ArmorPct, 0.06f));
		node28.Extra = null;
		node28.Icon = "v2:composite-armour-evasion";
		node28.Category = "Armour and Evasion";
		node28.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };
		Node node29 = Tree.AddNode("own12430", "own12430", NodeSize.Small, Branch.Toil, new Vector2(3211f, 838f));
		node29.Extra = null;
		node29.Icon = null;
		node29.Category = null;
		Node node30 = Tree.AddNode("own12431", "", NodeSize.Small, Branch.Steel, new Vector2(-2331f, 2362f));
		node30.Extra = null;
		node30.Icon = null;
		node30.Category = "";
		Node node31 = Tree.AddNode("own12432", "", NodeSize.Small, Branch.Flesh, new Vector2(880f, -3200f));
		node31.Extra = null;
		node31.Icon = null;
		node31.Category = "";
		Node node32 = Tree.AddNode("own12433", "own12433", NodeSize.Small, Branch.Toil, new Vector2(2331f, 2362f));
		node32.Extra = null;
		node32.Icon = null;
		node32.Category = null;
		Node node33 = Tree.AddNode("own12434", "own12434", NodeSize.Small, Branch.Steel, new Vector2(-3211f, 838f));
		node33.Extra = null;
		node33.Icon = null;
		node33.Category = null;
		// Last Armour and Evasion node here. Of the six, four pass ArmorPct 0.06f (own12405,
		// own12411, own12429, own12435) and two pass EvasionRatingPct 0.03f (own12417, own12423).
		Node node34 = Tree.AddNode("own12435", "Armour and Evasion", NodeSize.Small, Branch.Flesh, new Vector2(-900f, -3300f), (Stat.ArmorPct, 0.06f));
		node34.Extra = null;
		node34.Icon = "v2:composite-armour-evasion";
		node34.Category = "Armour and Evasion";
		node34.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };
		Node node35 = Tree.AddNode("own12436", "own12436", NodeSize.Small, Branch.Toil, new Vector2(3308f, 871f));
		node35.Extra = null;
		node35.Icon = null;
		node35.Category = null;
		Node node36 = Tree.AddNode("own12437", "", NodeSize.Small, Branch.Steel, new Vector2(-2408f, 2429f));
		node36.Extra = null;
		node36.Icon = null;
		node36.Category = "";
		Node node37 = Tree.AddNode("own12438", "", NodeSize.Small, Branch.Flesh, new Vector2(900f, -3300f));
		node37.Extra = null;
		node37.Icon = null;
		node37.Category = "";
		Node node38 = Tree.AddNode("own12439", "own12439", NodeSize.Small, Branch.Toil, new Vector2(2408f, 2429f));
		node38.Extra = null;
		node38.Icon = null;
		node38.Category = null;
		Node node39 = Tree.AddNode("own12440", "own12440", NodeSize.Small, Branch.Steel, new Vector2(-3308f, 871f));
		node39.Extra = null;
		node39.Icon = null;
		node39.Category = null;
		// The only Thorns node in this method, passing a Thorns amount of 4f. Unlike the other
		// stat-bearing Flesh nodes, it has no unnamed partner at the mirrored positive-x position.
		Node node40 = Tree.AddNode("own12441", "Thorns", NodeSize.Small, Branch.Flesh, new Vector2(-1060f, -3560f), (Stat.Thorns, 4f));
		node40.Extra = null;
		node40.Icon = "v2:thorns";
		node40.Category = "Thorns";
		// Also the only node given Tags, a one-entry list set separately from TopicTerms, which
		// again pairs the English and Russian words.
		node40.Tags = new List<string> { "Thorns" };
		node40.TopicTerms = new List<string> { "Thorns", "Шипы" };
	}
}
