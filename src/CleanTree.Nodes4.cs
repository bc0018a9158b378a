/*
 * Registers forty nodes through Tree.AddNode and then fills in fields on each returned Node:
 * Extra, Icon, Category, Tags and TopicTerms, plus an Options list on thirty-eight of them. Every
 * Options list holds three choices, and each choice is a single Mod worth 5 of one attribute. The
 * positions form two families of nodes turned 60 degrees from each other around the origin. The
 * sp4_* row and the c3_4_* arc lie around the positive x axis. The sp3_* row and the c3_3_* curve
 * are the same shapes rotated toward negative y. The sd3_* and c2_* nodes fill in nearer the
 * centre.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class CleanTree
{
	/// <summary>
	/// Nodes4 adds forty nodes to the tree. Most are Travel nodes on Branch.Core, and each of those
	/// offers the same three choices: a flat +5 to Dexterity (AttrFinesse), Strength (AttrMight) or
	/// Intelligence (AttrSpirit). Four nodes are Socket nodes on other branches. The method only
	/// registers nodes and their data; this method adds no edges between them.
	/// </summary>
	private static void Nodes4()
	{
		// Every node in this method gets its own new List for Tags, TopicTerms and Options.
		// Editing one node's lists later does not affect the others. Extra is cleared explicitly
		// on every node and every option.
		Node node = Tree.AddNode("c2_3_10", "Path", NodeSize.Travel, Branch.Core, new Vector2(2004f, -1428f));
		// Every assignment after AddNode works on the Node reference that the call returns. Each
		// block reuses that local variable instead of looking the node up again by its id string,
		// so the id passed to AddNode is the only place that string appears.
		node.Extra = null;
		// "v2:attribute" is the shared icon key for the attribute path nodes. The two socket nodes
		// that set Icon to null are the only nodes here without it.
		node.Icon = "v2:attribute";
		// Category "Attributes" and the single "attributes" tag group these nodes with the rest of
		// the attribute nodes. Keep the lower-case tag consistent, because a differing string
		// counts as a different tag in an exact comparison.
		node.Category = "Attributes";
		// Tags holds the lower-case "attributes" while TopicTerms holds "Attributes" with a
		// capital. They are separate fields with separate lists, so a change to one does not carry
		// over to the other.
		node.Tags = new List<string> { "attributes" };
		// On every node in this method TopicTerms holds only the single term "Attributes", with no
		// translated or extra terms, unlike node lists that carry several terms per node.
		node.TopicTerms = new List<string> { "Attributes" };
		// The three options are alternatives for the same node, and the player picks one of them.
		// Their order here is Dexterity, Strength, Intelligence, and most nodes in this method
		// follow it.
		node.Options = new List<NodeOption>
		{
			new NodeOption
			{
				// Each option Id must stay distinct. Within this method the "b" ids are never
				// reused, and each node takes three consecutive numbers. For example, this node
				// uses b710 to b712 and the next uses b719 to b721. The gaps between blocks are
				// left as given, so do not renumber into them without checking other files.
				Name = "Dexterity",
				Id = "b710",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b711",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b712",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// sp3_2 is a Socket node on Branch.Wind, but unlike the Flesh and Toil sockets it still
		// carries the three attribute options and the attribute icon. The socket size alone
		// therefore does not decide whether a node has options.
		Node node2 = Tree.AddNode("sp3_2", "Path", NodeSize.Socket, Branch.Wind, new Vector2(648f, -1122f));
		// sp3_2 sits 1296 from the origin: its x of 648 is half that distance on a 60-degree ray,
		// and its y of -1122 is 648 times the square root of 3, rounded. That is the same distance
		// as the sp4_2 socket at (1296, 0), so the two Wind sockets hold the same place in their
		// rows, turned 60 degrees apart.
		node2.Extra = null;
		node2.Icon = "v2:attribute";
		node2.Category = "Attributes";
		node2.Tags = new List<string> { "attributes" };
		node2.TopicTerms = new List<string> { "Attributes" };
		// This socket's ids b719 to b721 run straight into b722 on sp3_3, so the ids along this
		// ray have no break between the socket and the Travel nodes that follow it.
		node2.Options = new List<NodeOption>
		{
			new NodeOption
			{
				// Name and stat always go together in this method: Dexterity carries AttrFinesse,
				// Strength AttrMight and Intelligence AttrSpirit. This holds in all 114 options,
				// including the reordered list on c2_4_6.
				Name = "Dexterity",
				Id = "b719",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b720",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b721",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// sp3_3, sp3_4, sp3_5 and sp3_6 continue the line that starts at the sp3_2 socket. Their
		// coordinates step from (852, -1488) to (1135, -1966), then to (1495, -2589) and (1735,
		// -3005). The fractional coordinates are kept as given so these nodes stay on the same
		// line.
		Node node3 = Tree.AddNode("sp3_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(852f, -1488f));
		// One step past the socket the branch changes from Wind to Core. In this method only the
		// four Socket nodes use a branch other than Branch.Core.
		node3.Extra = null;
		node3.Icon = "v2:attribute";
		node3.Category = "Attributes";
		node3.Tags = new List<string> { "attributes" };
		node3.TopicTerms = new List<string> { "Attributes" };
		node3.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b722",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b723",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b724",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// sp3_4 lies exactly on the 60-degree ray: its x of about 1135 is half of 2270, and its y
		// of about -1965.88 is 1135 times the square root of 3. A distance of 2270 equals the x of
		// sp4_4 on the y = 0 row. sp3_5 and sp3_6 match sp4_5 and sp4_6 the same way, at 2990 and
		// 3470.
		Node node4 = Tree.AddNode("sp3_4", "Path", NodeSize.Travel, Branch.Core, new Vector2(1134.9998f, -1965.8777f));
		node4.Extra = null;
		node4.Icon = "v2:attribute";
		node4.Category = "Attributes";
		node4.Tags = new List<string> { "attributes" };
		node4.TopicTerms = new List<string> { "Attributes" };
		// Each Options list is written out in full. Changing the 5f bonus or an option name
		// therefore means editing all thirty-eight lists in this method, c2_4_6 included.
		node4.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b725",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b726",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b727",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// c3_3_1 through c3_3_9 run along one ordered curve. x grows from 417 to 3012, while y
		// rises from -3718 toward -2220, passing the Flesh socket c3_3_5 at about (2005, -3473).
		// The index in each name follows the position along the curve.
		Node node5 = Tree.AddNode("c3_3_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(417f, -3718f));
		// c3_3_1 at (417, -3718) is about 3741 from the origin, the same distance as c3_4_1 at
		// (3429, -1498). The c3_3_* curve is the c3_4_* arc turned 60 degrees toward negative y,
		// so each c3_3_k pairs with the c3_4_k that has the same index.
		node5.Extra = null;
		node5.Icon = "v2:attribute";
		node5.Category = "Attributes";
		node5.Tags = new List<string> { "attributes" };
		node5.TopicTerms = new List<string> { "Attributes" };
		node5.Options = new List<NodeOption>
		{
			new NodeOption
			{
				// Each option mod is built from a stat, a value and the named argument more:
				// false. All 114 option mods in this method share the same 5f value and the same
				// flag and differ only in the stat.
				Name = "Dexterity",
				Id = "b728",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b729",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b730",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// From c3_3_1 to c3_3_4 the distance from the origin grows from about 3741 to 3758, 3803
		// and 3872 as the curve nears the socket at 4010. c3_3_6 to c3_3_9 then step back down
		// through the same four distances.
		Node node6 = Tree.AddNode("c3_3_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(741f, -3684f));
		node6.Extra = null;
		node6.Icon = "v2:attribute";
		node6.Category = "Attributes";
		node6.Tags = new List<string> { "attributes" };
		node6.TopicTerms = new List<string> { "Attributes" };
		node6.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b731",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b732",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b733",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		Node node7 = Tree.AddNode("c3_3_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(1082f, -3646f));
		node7.Extra = null;
		node7.Icon = "v2:attribute";
		node7.Category = "Attributes";
		node7.Tags = new List<string> { "attributes" };
		node7.TopicTerms = new List<string> { "Attributes" };
		node7.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b734",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b735",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b736",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// Turning c3_4_4 at (3834, -544) by 60 degrees gives x = 3834 × 0.5 − 544 × 0.866 ≈ 1446
		// and y = −3834 × 0.866 − 544 × 0.5 ≈ −3592, which is c3_3_4. Moving a node in one arc
		// without its counterpart in the other breaks this match.
		Node node8 = Tree.AddNode("c3_3_4", "Path", NodeSize.Travel, Branch.Core, new Vector2(1446f, -3592f));
		node8.Extra = null;
		node8.Icon = "v2:attribute";
		node8.Category = "Attributes";
		node8.Tags = new List<string> { "attributes" };
		node8.TopicTerms = new List<string> { "Attributes" };
		// c3_3_4 takes b737 to b739. The next Options block, on c3_3_6 after the socket, begins at
		// b743.
		node8.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b737",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b738",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b739",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// c3_3_5 is a Socket node on Branch.Flesh. Unlike the Travel nodes, it gets no Options
		// list and its Icon is null, so whatever fills or draws this socket is not set here. Do
		// not copy the three-attribute block onto it without checking how sockets are handled
		// elsewhere.
		Node node9 = Tree.AddNode("c3_3_5", "Path", NodeSize.Socket, Branch.Flesh, new Vector2(2004.9996f, -3472.762f));
		// The socket at (2004.9996, -3472.762) is 4010 from the origin on the 60-degree ray, since
		// 2005 × 2 = 4010. That is the same distance as the Toil socket c3_4_5 at (4010, 0), so
		// the Flesh and Toil sockets hold matching places in their two arcs.
		node9.Extra = null;
		node9.Icon = null;
		// Category, Tags and TopicTerms get the same attribute values as on the Travel nodes. Any
		// code that selects nodes by these fields picks up this socket as well, even though it has
		// no Options.
		node9.Category = "Attributes";
		node9.Tags = new List<string> { "attributes" };
		node9.TopicTerms = new List<string> { "Attributes" };
		// c3_3_6 at (2388, -3048) and c3_3_4 at (1446, -3592) are both about 3872 from the origin,
		// one on each side of the socket. They match c3_4_4 and c3_4_6 at (3834, ∓544).
		Node node10 = Tree.AddNode("c3_3_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(2388f, -3048f));
		node10.Extra = null;
		node10.Icon = "v2:attribute";
		node10.Category = "Attributes";
		node10.Tags = new List<string> { "attributes" };
		node10.TopicTerms = new List<string> { "Attributes" };
		node10.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b743",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b744",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b745",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// c3_3_7 at (2616, -2760) and c3_3_3 at (1082, -3646) are both about 3803 from the origin,
		// one on each side of the socket's ray. This is the same distance as c3_4_3 and c3_4_7 at
		// (3698, ∓886).
		Node node11 = Tree.AddNode("c3_3_7", "Path", NodeSize.Travel, Branch.Core, new Vector2(2616f, -2760f));
		node11.Extra = null;
		node11.Icon = "v2:attribute";
		node11.Category = "Attributes";
		node11.Tags = new List<string> { "attributes" };
		node11.TopicTerms = new List<string> { "Attributes" };
		node11.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b746",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b747",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b748",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// c3_3_8 at (2820, -2484) and c3_3_2 at (741, -3684) both lie about 3758 from the origin,
		// matching c3_4_2 and c3_4_8 at (3561, ∓1200).
		Node node12 = Tree.AddNode("c3_3_8", "Path", NodeSize.Travel, Branch.Core, new Vector2(2820f, -2484f));
		node12.Extra = null;
		node12.Icon = "v2:attribute";
		node12.Category = "Attributes";
		node12.Tags = new List<string> { "attributes" };
		node12.TopicTerms = new List<string> { "Attributes" };
		node12.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b749",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b750",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b751",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// c3_3_9 ends the curve about 3742 from the origin at an angle of about −36.4 degrees.
		// That is c3_4_9's angle of +23.6 degrees turned by −60.
		Node node13 = Tree.AddNode("c3_3_9", "Path", NodeSize.Travel, Branch.Core, new Vector2(3012f, -2220f));
		node13.Extra = null;
		node13.Icon = "v2:attribute";
		node13.Category = "Attributes";
		node13.Tags = new List<string> { "attributes" };
		node13.TopicTerms = new List<string> { "Attributes" };
		node13.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b752",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b753",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b754",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// sp3_5 and sp3_6 are registered after the c3_3_* curve rather than next to sp3_4. The
		// node variable numbers and option ids follow registration order, b755 onward here, not
		// position along the ray.
		Node node14 = Tree.AddNode("sp3_5", "Path", NodeSize.Travel, Branch.Core, new Vector2(1494.9998f, -2589.416f));
		node14.Extra = null;
		node14.Icon = "v2:attribute";
		node14.Category = "Attributes";
		node14.Tags = new List<string> { "attributes" };
		node14.TopicTerms = new List<string> { "Attributes" };
		node14.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b755",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b756",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b757",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// sp3_6 at 3470 from the origin is the outermost node of this ray. The Flesh socket c3_3_5
		// lies further out on the same ray at 4010.
		Node node15 = Tree.AddNode("sp3_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(1734.9996f, -3005.1084f));
		node15.Extra = null;
		node15.Icon = "v2:attribute";
		node15.Category = "Attributes";
		node15.Tags = new List<string> { "attributes" };
		node15.TopicTerms = new List<string> { "Attributes" };
		node15.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b758",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b759",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b760",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// sd3_a_1 and sd3_a_2 are a short pair near (732, -804) and (756, -972). sd3_b_1 and
		// sd3_b_2 further down form a second pair near (330, -1036) and (464, -1141).
		Node node16 = Tree.AddNode("sd3_a_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(732f, -804f));
		// sd3_a_k and sd3_b_k mirror each other across the 60-degree ray that the sp3_* nodes
		// follow. sd3_a_1 at about −47.7 degrees and sd3_b_1 at about −72.3 degrees are both about
		// 1087 from the origin, 12.3 degrees on either side of −60.
		node16.Extra = null;
		node16.Icon = "v2:attribute";
		node16.Category = "Attributes";
		node16.Tags = new List<string> { "attributes" };
		node16.TopicTerms = new List<string> { "Attributes" };
		node16.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b761",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b762",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b763",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// sd3_a_2 and sd3_b_2 pair the same way. Both are about 1231 from the origin, at about
		// −52.1 and −67.9 degrees, which is 7.9 degrees on either side of the ray, so move them as
		// a pair.
		Node node17 = Tree.AddNode("sd3_a_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(756f, -972f));
		node17.Extra = null;
		node17.Icon = "v2:attribute";
		node17.Category = "Attributes";
		node17.Tags = new List<string> { "attributes" };
		node17.TopicTerms = new List<string> { "Attributes" };
		// sd3_a_2 takes b764 to b766 straight after sd3_a_1, and sd3_b_1 continues at b767. The
		// four sd3_* nodes therefore share one unbroken id run from b761 to b772.
		node17.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b764",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b765",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b766",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		Node node18 = Tree.AddNode("sd3_b_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(330f, -1036f));
		node18.Extra = null;
		node18.Icon = "v2:attribute";
		node18.Category = "Attributes";
		node18.Tags = new List<string> { "attributes" };
		node18.TopicTerms = new List<string> { "Attributes" };
		node18.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b767",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b768",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b769",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		Node node19 = Tree.AddNode("sd3_b_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(464f, -1141f));
		node19.Extra = null;
		node19.Icon = "v2:attribute";
		node19.Category = "Attributes";
		node19.Tags = new List<string> { "attributes" };
		node19.TopicTerms = new List<string> { "Attributes" };
		node19.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b770",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b771",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b772",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// c2_4_2 and c2_4_10 mirror each other across y = 0, at (2239, -1022) and (2239, 1022).
		// The same holds for c2_4_3 and c2_4_9 at ±619, and for c2_4_5 and c2_4_7 at ±176, with
		// c2_4_6 at y = 1 between them. Moving one node of a pair without its partner breaks the
		// symmetry of this arc.
		Node node20 = Tree.AddNode("c2_4_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(2239f, -1022f));
		// c2_4_2 resumes at b776 after sd3_b_2 ended at b772. Across the c2_4_* arc the ids keep
		// rising in registration order up to b806 on c2_4_10, except on c2_4_6. c2_4_2 and
		// c2_3_10, the first node registered here, both lie about 2461 from the origin.
		node20.Extra = null;
		node20.Icon = "v2:attribute";
		node20.Category = "Attributes";
		node20.Tags = new List<string> { "attributes" };
		node20.TopicTerms = new List<string> { "Attributes" };
		node20.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b776",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b777",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b778",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		Node node21 = Tree.AddNode("c2_4_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(2408f, -619f));
		node21.Extra = null;
		node21.Icon = "v2:attribute";
		node21.Category = "Attributes";
		node21.Tags = new List<string> { "attributes" };
		node21.TopicTerms = new List<string> { "Attributes" };
		node21.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b779",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b780",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b781",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// c2_4_5 at (2489, -176) and c2_4_7 at (2489, 176) flank c2_4_6. c2_4_6 sits at x = 2495,
		// six units further out than either of them.
		Node node22 = Tree.AddNode("c2_4_5", "Path", NodeSize.Travel, Branch.Core, new Vector2(2489f, -176f));
		node22.Extra = null;
		node22.Icon = "v2:attribute";
		node22.Category = "Attributes";
		node22.Tags = new List<string> { "attributes" };
		node22.TopicTerms = new List<string> { "Attributes" };
		node22.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b785",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b786",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b787",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// c2_4_6 is the only node in this method with a MasteryId. Its options also differ from
		// every other node here. They use the "o" id prefix instead of "b", and they are listed
		// Strength, Dexterity, Intelligence rather than Dexterity, Strength, Intelligence. Code
		// that picks an option by list index rather than by Id or Name would get a different
		// attribute on this node.
		Node node23 = Tree.AddNode("c2_4_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(2495f, 1f));
		// The ids o2606 to o2608 fall outside the b710 to b854 range used by every other node in
		// this method. A scan that looks only for "b" ids would skip this node's options.
		node23.Extra = null;
		node23.Icon = "v2:attribute";
		node23.Category = "Attributes";
		// The Tags entry on this node is written as shown. Any tag lookup that compares strings
		// exactly will treat it differently from the "attributes" entries on the other nodes.
		node23.Tags = new List<string> { "Attributes" };
		node23.TopicTerms = new List<string> { "Attributes" };
		// The MasteryId is an opaque string kept exactly as given. Its separators (':', '|', '='
		// and ';') are parsed outside this method, so change it only together with that parser.
		node23.MasteryId = "menu:219=1|222=1|229=1|230=1|238=1|246=2;247=2;248=2|398=1";
		node23.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Strength",
				Id = "o2606",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Dexterity",
				Id = "o2607",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "o2608",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		Node node24 = Tree.AddNode("c2_4_7", "Path", NodeSize.Travel, Branch.Core, new Vector2(2489f, 176f));
		node24.Extra = null;
		node24.Icon = "v2:attribute";
		node24.Category = "Attributes";
		node24.Tags = new List<string> { "attributes" };
		node24.TopicTerms = new List<string> { "Attributes" };
		node24.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b795",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b796",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b797",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		Node node25 = Tree.AddNode("c2_4_9", "Path", NodeSize.Travel, Branch.Core, new Vector2(2408f, 619f));
		node25.Extra = null;
		node25.Icon = "v2:attribute";
		node25.Category = "Attributes";
		node25.Tags = new List<string> { "attributes" };
		node25.TopicTerms = new List<string> { "Attributes" };
		node25.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b801",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b802",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b803",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		Node node26 = Tree.AddNode("c2_4_10", "Path", NodeSize.Travel, Branch.Core, new Vector2(2239f, 1022f));
		node26.Extra = null;
		node26.Icon = "v2:attribute";
		node26.Category = "Attributes";
		node26.Tags = new List<string> { "attributes" };
		node26.TopicTerms = new List<string> { "Attributes" };
		node26.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b804",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b805",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b806",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// sp4_2 is the second Wind socket. Like sp3_2, it keeps the attribute options. It sits at
		// (1296, 0) on the horizontal axis and starts the sp4_* line, which continues outward
		// through x = 1581, 2270, 2990 and 3470.
		Node node27 = Tree.AddNode("sp4_2", "Path", NodeSize.Socket, Branch.Wind, new Vector2(1296f, 0f));
		// sp4_2 and sp3_2 are both Wind sockets and keep the attribute Icon and Options, while the
		// Flesh and Toil sockets have neither. Within this method, the Wind sockets are the only
		// sockets with options.
		node27.Extra = null;
		node27.Icon = "v2:attribute";
		node27.Category = "Attributes";
		node27.Tags = new List<string> { "attributes" };
		node27.TopicTerms = new List<string> { "Attributes" };
		// This socket's ids b813 to b815 run straight into b816 on sp4_3, the same way sp3_2's
		// b719 to b721 run into sp3_3.
		node27.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b813",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b814",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b815",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// sp4_3 at (1581, 2) is 1581 from the origin. Its counterpart sp3_3 on the 60-degree row
		// is about 1715 from the origin and uses whole-number coordinates. Of the five pairs
		// across the two rows, this is the only one whose distances differ.
		Node node28 = Tree.AddNode("sp4_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(1581f, 2f));
		node28.Extra = null;
		node28.Icon = "v2:attribute";
		node28.Category = "Attributes";
		node28.Tags = new List<string> { "attributes" };
		node28.TopicTerms = new List<string> { "Attributes" };
		node28.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b816",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b817",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b818",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// The y value 0.0003968994 is within a thousandth of zero. This node is effectively on the
		// same horizontal line as sp4_2 at y = 0. The other near-zero y values below (for example
		// 0.00060671405) behave the same way.
		Node node29 = Tree.AddNode("sp4_4", "Path", NodeSize.Travel, Branch.Core, new Vector2(2270f, 0.0003968994f));
		node29.Extra = null;
		node29.Icon = "v2:attribute";
		node29.Category = "Attributes";
		node29.Tags = new List<string> { "attributes" };
		node29.TopicTerms = new List<string> { "Attributes" };
		// sp4_4's ids b819 to b821 come just before the c3_4_* arc, which starts at b822. The
		// arc's block interrupts the sp4_* row in registration order until sp4_5 resumes at b849.
		node29.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b819",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b820",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b821",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// c3_4_1 through c3_4_9 form an arc mirrored across y = 0. The pairs are ±1498 at x =
		// 3429, ±1200 at x = 3561, ±886 at x = 3698 and ±544 at x = 3834, with the Toil socket at
		// x = 4010 in the middle. Keep the x values equal for each ± pair when editing.
		Node node30 = Tree.AddNode("c3_4_1", "Path", NodeSize.Travel, Branch.Core, new Vector2(3429f, -1498f));
		// c3_4_1 starts the run from b822 to b848 over the c3_4_* arc, with the b834 to b836 range
		// not used around the socket, matching the b740 to b742 range on the c3_3_* curve.
		node30.Extra = null;
		node30.Icon = "v2:attribute";
		node30.Category = "Attributes";
		node30.Tags = new List<string> { "attributes" };
		node30.TopicTerms = new List<string> { "Attributes" };
		node30.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b822",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b823",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b824",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		Node node31 = Tree.AddNode("c3_4_2", "Path", NodeSize.Travel, Branch.Core, new Vector2(3561f, -1200f));
		node31.Extra = null;
		node31.Icon = "v2:attribute";
		node31.Category = "Attributes";
		node31.Tags = new List<string> { "attributes" };
		node31.TopicTerms = new List<string> { "Attributes" };
		node31.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b825",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b826",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b827",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		Node node32 = Tree.AddNode("c3_4_3", "Path", NodeSize.Travel, Branch.Core, new Vector2(3698f, -886f));
		node32.Extra = null;
		node32.Icon = "v2:attribute";
		node32.Category = "Attributes";
		node32.Tags = new List<string> { "attributes" };
		node32.TopicTerms = new List<string> { "Attributes" };
		node32.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b828",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b829",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b830",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		Node node33 = Tree.AddNode("c3_4_4", "Path", NodeSize.Travel, Branch.Core, new Vector2(3834f, -544f));
		node33.Extra = null;
		node33.Icon = "v2:attribute";
		node33.Category = "Attributes";
		node33.Tags = new List<string> { "attributes" };
		node33.TopicTerms = new List<string> { "Attributes" };
		node33.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b831",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b832",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b833",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// c3_4_5 is set up the same way as c3_3_5: a Socket node, this time on Branch.Toil, with a
		// null Icon and no Options. It sits at x = 4010 on the y = 0 line, at the far end of the
		// mirrored c3_4_* arc. The arc runs from c3_4_1 at (3429, -1498) to c3_4_9 at (3429,
		// 1498).
		Node node34 = Tree.AddNode("c3_4_5", "Path", NodeSize.Socket, Branch.Toil, new Vector2(4010f, 0.00070113066f));
		// Its y of 0.00070113066 is one more near-zero value on the x axis. Like the Flesh socket,
		// this node gets Category, Tags and TopicTerms, and the next AddNode follows directly with
		// no Options block in between.
		node34.Extra = null;
		node34.Icon = null;
		node34.Category = "Attributes";
		node34.Tags = new List<string> { "attributes" };
		node34.TopicTerms = new List<string> { "Attributes" };
		// c3_4_6 restarts at b837 after c3_4_4's b831 to b833. This mirrors the step from b739 to
		// b743 across the c3_3_5 socket.
		Node node35 = Tree.AddNode("c3_4_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(3834f, 544f));
		node35.Extra = null;
		node35.Icon = "v2:attribute";
		node35.Category = "Attributes";
		node35.Tags = new List<string> { "attributes" };
		node35.TopicTerms = new List<string> { "Attributes" };
		node35.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b837",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b838",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b839",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		Node node36 = Tree.AddNode("c3_4_7", "Path", NodeSize.Travel, Branch.Core, new Vector2(3698f, 886f));
		node36.Extra = null;
		node36.Icon = "v2:attribute";
		node36.Category = "Attributes";
		node36.Tags = new List<string> { "attributes" };
		node36.TopicTerms = new List<string> { "Attributes" };
		node36.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b840",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b841",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b842",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		Node node37 = Tree.AddNode("c3_4_8", "Path", NodeSize.Travel, Branch.Core, new Vector2(3561f, 1200f));
		node37.Extra = null;
		node37.Icon = "v2:attribute";
		node37.Category = "Attributes";
		node37.Tags = new List<string> { "attributes" };
		node37.TopicTerms = new List<string> { "Attributes" };
		node37.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b843",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b844",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b845",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// c3_4_9 closes the arc at (3429, 1498), mirroring c3_4_1. The sp4_5 and sp4_6 blocks that
		// follow return to the y = 0 row; they are registered after the arc, just as sp3_5 and
		// sp3_6 follow the c3_3_* curve.
		Node node38 = Tree.AddNode("c3_4_9", "Path", NodeSize.Travel, Branch.Core, new Vector2(3429f, 1498f));
		node38.Extra = null;
		node38.Icon = "v2:attribute";
		node38.Category = "Attributes";
		node38.Tags = new List<string> { "attributes" };
		node38.TopicTerms = new List<string> { "Attributes" };
		node38.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b846",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b847",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b848",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		Node node39 = Tree.AddNode("sp4_5", "Path", NodeSize.Travel, Branch.Core, new Vector2(2990f, 0.0005227882f));
		node39.Extra = null;
		node39.Icon = "v2:attribute";
		node39.Category = "Attributes";
		node39.Tags = new List<string> { "attributes" };
		node39.TopicTerms = new List<string> { "Attributes" };
		node39.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b849",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b850",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b851",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
		// sp4_6 at x = 3470 is the last node on the y = 0 row before the Toil socket at 4010, a
		// gap of 540 along x.
		Node node40 = Tree.AddNode("sp4_6", "Path", NodeSize.Travel, Branch.Core, new Vector2(3470f, 0.00060671405f));
		node40.Extra = null;
		node40.Icon = "v2:attribute";
		node40.Category = "Attributes";
		node40.Tags = new List<string> { "attributes" };
		node40.TopicTerms = new List<string> { "Attributes" };
		// sp4_6's options end on b854, the highest b id in this method.
		node40.Options = new List<NodeOption>
		{
			new NodeOption
			{
				Name = "Dexterity",
				Id = "b852",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Strength",
				Id = "b853",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, more: false) }
			},
			new NodeOption
			{
				Name = "Intelligence",
				Id = "b854",
				Icon = null,
				Broken = false,
				Extra = null,
				Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, more: false) }
			}
		};
	}
}
