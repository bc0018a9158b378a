/*
 * Registers one batch of passive-tree nodes, ids own12729 through own12768, by calling
 * Tree.AddNode once per node and then setting display and grouping properties on the object it
 * returns. The only shared state it touches is the static Tree it writes into. Most nodes come in
 * mirrored pairs with the same y and negated x. Labelled Steel and Weave nodes on negative x have
 * unlabelled Toil partners on positive x. Poisoning-resistance Flesh nodes on positive x have
 * unlabelled Flesh partners on negative x. Three labelled notables also get a mastery id and two
 * NodeOption choices.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;


public static partial class CleanTree {
	/// <summary>
	/// Each node comes from one AddNode call taking id, label, size, branch and position, with a
	/// mods list passed only for nodes that carry stats. The returned object is then edited in
	/// place through a local that is not read again after its own block.
	/// </summary>
	static void Nodes81() {
		// Toil placeholders like this one use their own id as the label and leave Category null.
		// This one has no partner at (-3275, 2607) in this method.
		var node_12729 = Tree.AddNode("own12729", "own12729", NodeSize.Small, Branch.Toil, pos: new Vector2(3275f, 2607f));
		// Extra, Icon and Category are assigned after AddNode on every node, so these writes
		// replace whatever AddNode set, even when the new value is null.
		node_12729.Extra = null;
		node_12729.Icon = null;
		node_12729.Category = null;
		// Small Steel node with one flat 0.04 mod on Stat.AilmentResistPct; the boolean third Mod
		// argument is false on every mod in this method.
		var node_12730 = Tree.AddNode("own12730", "Ailment Resistance and Cleansing", NodeSize.Small, Branch.Steel, pos: new Vector2(-3895f, 1533f), mods: new List<Mod> { new Mod(Stat.AilmentResistPct, 0.04f, false) { Form = Form.Flat } });
		node_12730.Extra = null;
		node_12730.Icon = "v2:ailment-res";
		node_12730.Category = "Ailment Resistance";
		// TopicTerms pairs the English category name with its Russian form. Nodes whose mods carry
		// an Overs subject or a gate also get extra phrases.
		node_12730.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам" };
		// Flesh placeholders differ from Toil ones: they have an empty label and an empty-string
		// Category rather than the id and null. This one sits at the mirror of Green Tempering,
		// (670, -4220).
		var node_12731 = Tree.AddNode("own12731", "", NodeSize.Notable, Branch.Flesh, pos: new Vector2(-670f, -4220f));
		node_12731.Extra = null;
		node_12731.Icon = null;
		node_12731.Category = "";
		// Mirror of Stout Blood at (-3990, 1530), with the same y, negated x and the same Notable
		// size.
		var node_12732 = Tree.AddNode("own12732", "own12732", NodeSize.Notable, Branch.Toil, pos: new Vector2(3990f, 1530f));
		node_12732.Extra = null;
		node_12732.Icon = null;
		node_12732.Category = null;
		// Both mods use Form.Inc. The 0.15 on ConsumedBrewEffectPct is limited by Overs to
		// Subject.Mead. The 0.25 on EitrRegenPct sits behind a Gate built from
		// Condition.MeadEffectActive with a 0 argument.
		var node_12733 = Tree.AddNode("own12733", "Runekeeper's Brew", NodeSize.Notable, Branch.Weave, pos: new Vector2(-3320f, 2690f), mods: new List<Mod> { new Mod(Stat.ConsumedBrewEffectPct, 0.15f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Mead } }, new Mod(Stat.EitrRegenPct, 0.25f, false) { Form = Form.Inc, Gates = new Gate[] { new Gate(Condition.MeadEffectActive, 0f) } } });
		node_12733.Extra = null;
		node_12733.Icon = "v2:mead";
		node_12733.Category = "Meads";
		node_12733.TopicTerms = new List<string> { "Meads", "Медовухи", "fermented mead", "while affected by a mead", "под действием медовухи" };
		// The 0.2 flat poisoning resistance is gated through Gate.On with Trigger.Dodge and an
		// argument of 3, not through the Gate constructor used for the mead condition. It is five
		// times the 0.04 of each small poisoning node.
		var node_12734 = Tree.AddNode("own12734", "Green Tempering", NodeSize.Notable, Branch.Flesh, pos: new Vector2(670f, -4220f), mods: new List<Mod> { new Mod(Stat.AilmentResistPct, 0.2f, false) { Form = Form.Flat, Gates = new Gate[] { Gate.On(Trigger.Dodge, 3f) }, Overs = new Subject[] { Subject.Poisoning } } });
		node_12734.Extra = null;
		node_12734.Icon = "v2:poison-defence";
		node_12734.Category = "Ailment Resistance";
		node_12734.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам", "poisoning", "on dodge" };
		var node_12735 = Tree.AddNode("own12735", "own12735", NodeSize.Notable, Branch.Toil, pos: new Vector2(3320f, 2690f));
		node_12735.Extra = null;
		node_12735.Icon = null;
		node_12735.Category = null;
		// Stout Blood is the ungated Steel notable: 0.1 flat, twice what five small Steel nodes
		// would give only if counted as half, i.e. 0.1 against their combined 0.20.
		var node_12736 = Tree.AddNode("own12736", "Stout Blood", NodeSize.Notable, Branch.Steel, pos: new Vector2(-3990f, 1530f), mods: new List<Mod> { new Mod(Stat.AilmentResistPct, 0.1f, false) { Form = Form.Flat } });
		node_12736.Extra = null;
		node_12736.Icon = "v2:ailment-res";
		node_12736.Category = "Ailment Resistance";
		node_12736.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам" };
		var node_12737 = Tree.AddNode("own12737", "", NodeSize.Small, Branch.Flesh, pos: new Vector2(-770f, -3990f));
		node_12737.Extra = null;
		node_12737.Icon = null;
		node_12737.Category = "";
		var node_12738 = Tree.AddNode("own12738", "own12738", NodeSize.Small, Branch.Toil, pos: new Vector2(3840f, 1328f));
		node_12738.Extra = null;
		node_12738.Icon = null;
		node_12738.Category = null;
		// Small mead mods set no Form, unlike every AilmentResistPct mod and both notable mead
		// mods, so Form keeps whatever the Mod constructor leaves.
		var node_12739 = Tree.AddNode("own12739", "Meads", NodeSize.Small, Branch.Weave, pos: new Vector2(-3070f, 2662f), mods: new List<Mod> { new Mod(Stat.ConsumedBrewEffectPct, 0.06f, false) { Overs = new Subject[] { Subject.Mead } } });
		node_12739.Extra = null;
		node_12739.Icon = "v2:mead";
		node_12739.Category = "Meads";
		node_12739.TopicTerms = new List<string> { "Meads", "Медовухи", "fermented mead" };
		// Small poisoning node: 0.04 flat, scoped by Overs to Subject.Poisoning, whereas the Steel
		// nodes give the same stat with no subject.
		var node_12740 = Tree.AddNode("own12740", "Ailment Build-up Resistance", NodeSize.Small, Branch.Flesh, pos: new Vector2(770f, -3990f), mods: new List<Mod> { new Mod(Stat.AilmentResistPct, 0.04f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Poisoning } } });
		node_12740.Extra = null;
		node_12740.Icon = "v2:poison-defence";
		node_12740.Category = "Ailment Resistance";
		node_12740.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам", "poisoning" };
		// Mirror of the Meads node at (-3070, 2662).
		var node_12741 = Tree.AddNode("own12741", "own12741", NodeSize.Small, Branch.Toil, pos: new Vector2(3070f, 2662f));
		node_12741.Extra = null;
		node_12741.Icon = null;
		node_12741.Category = null;
		// One of five identical small Steel nodes (own12730, own12742, own12748, own12754,
		// own12766), at 0.04 each and 0.20 together.
		var node_12742 = Tree.AddNode("own12742", "Ailment Resistance and Cleansing", NodeSize.Small, Branch.Steel, pos: new Vector2(-3840f, 1328f), mods: new List<Mod> { new Mod(Stat.AilmentResistPct, 0.04f, false) { Form = Form.Flat } });
		node_12742.Extra = null;
		node_12742.Icon = "v2:ailment-res";
		node_12742.Category = "Ailment Resistance";
		node_12742.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам" };
		var node_12743 = Tree.AddNode("own12743", "", NodeSize.Small, Branch.Flesh, pos: new Vector2(-710f, -4070f));
		node_12743.Extra = null;
		node_12743.Icon = null;
		node_12743.Category = "";
		var node_12744 = Tree.AddNode("own12744", "own12744", NodeSize.Small, Branch.Toil, pos: new Vector2(3880f, 1420f));
		node_12744.Extra = null;
		node_12744.Icon = null;
		node_12744.Category = null;
		// One of four identical small mead nodes; with own12739, own12751 and own12763 they carry
		// 4 × 0.06 = 0.24 on ConsumedBrewEffectPct.
		var node_12745 = Tree.AddNode("own12745", "Meads", NodeSize.Small, Branch.Weave, pos: new Vector2(-3170f, 2650f), mods: new List<Mod> { new Mod(Stat.ConsumedBrewEffectPct, 0.06f, false) { Overs = new Subject[] { Subject.Mead } } });
		node_12745.Extra = null;
		node_12745.Icon = "v2:mead";
		node_12745.Category = "Meads";
		node_12745.TopicTerms = new List<string> { "Meads", "Медовухи", "fermented mead" };
		// One of four small poisoning nodes at 0.04 each, 0.16 together, set against 0.1 on Salt
		// of the Swamps and the gated 0.2 on Green Tempering.
		var node_12746 = Tree.AddNode("own12746", "Ailment Build-up Resistance", NodeSize.Small, Branch.Flesh, pos: new Vector2(710f, -4070f), mods: new List<Mod> { new Mod(Stat.AilmentResistPct, 0.04f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Poisoning } } });
		node_12746.Extra = null;
		node_12746.Icon = "v2:poison-defence";
		node_12746.Category = "Ailment Resistance";
		node_12746.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам", "poisoning" };
		var node_12747 = Tree.AddNode("own12747", "own12747", NodeSize.Small, Branch.Toil, pos: new Vector2(3170f, 2650f));
		node_12747.Extra = null;
		node_12747.Icon = null;
		node_12747.Category = null;
		var node_12748 = Tree.AddNode("own12748", "Ailment Resistance and Cleansing", NodeSize.Small, Branch.Steel, pos: new Vector2(-3880f, 1420f), mods: new List<Mod> { new Mod(Stat.AilmentResistPct, 0.04f, false) { Form = Form.Flat } });
		node_12748.Extra = null;
		node_12748.Icon = "v2:ailment-res";
		node_12748.Category = "Ailment Resistance";
		node_12748.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам" };
		var node_12749 = Tree.AddNode("own12749", "", NodeSize.Small, Branch.Flesh, pos: new Vector2(-740f, -4150f));
		node_12749.Extra = null;
		node_12749.Icon = null;
		node_12749.Category = "";
		// Mirror of the Steel node at (-3964, 1434); the x values here are not multiples of ten,
		// unlike most positions above.
		var node_12750 = Tree.AddNode("own12750", "own12750", NodeSize.Small, Branch.Toil, pos: new Vector2(3964f, 1434f));
		node_12750.Extra = null;
		node_12750.Icon = null;
		node_12750.Category = null;
		var node_12751 = Tree.AddNode("own12751", "Meads", NodeSize.Small, Branch.Weave, pos: new Vector2(-3224f, 2716f), mods: new List<Mod> { new Mod(Stat.ConsumedBrewEffectPct, 0.06f, false) { Overs = new Subject[] { Subject.Mead } } });
		node_12751.Extra = null;
		node_12751.Icon = "v2:mead";
		node_12751.Category = "Meads";
		node_12751.TopicTerms = new List<string> { "Meads", "Медовухи", "fermented mead" };
		var node_12752 = Tree.AddNode("own12752", "Ailment Build-up Resistance", NodeSize.Small, Branch.Flesh, pos: new Vector2(740f, -4150f), mods: new List<Mod> { new Mod(Stat.AilmentResistPct, 0.04f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Poisoning } } });
		node_12752.Extra = null;
		node_12752.Icon = "v2:poison-defence";
		node_12752.Category = "Ailment Resistance";
		node_12752.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам", "poisoning" };
		var node_12753 = Tree.AddNode("own12753", "own12753", NodeSize.Small, Branch.Toil, pos: new Vector2(3224f, 2716f));
		node_12753.Extra = null;
		node_12753.Icon = null;
		node_12753.Category = null;
		var node_12754 = Tree.AddNode("own12754", "Ailment Resistance and Cleansing", NodeSize.Small, Branch.Steel, pos: new Vector2(-3964f, 1434f), mods: new List<Mod> { new Mod(Stat.AilmentResistPct, 0.04f, false) { Form = Form.Flat } });
		node_12754.Extra = null;
		node_12754.Icon = "v2:ailment-res";
		node_12754.Category = "Ailment Resistance";
		node_12754.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам" };
		// Mirror of Salt of the Swamps at (810, -4220). Unlike the Toil mirrors of mastery
		// notables, it does not get MasteryNotable.
		var node_12755 = Tree.AddNode("own12755", "", NodeSize.Notable, Branch.Flesh, pos: new Vector2(-810f, -4220f));
		node_12755.Extra = null;
		node_12755.Icon = null;
		node_12755.Category = "";
		var node_12756 = Tree.AddNode("own12756", "own12756", NodeSize.Notable, Branch.Toil, pos: new Vector2(4060f, 1409f));
		node_12756.Extra = null;
		node_12756.Icon = null;
		node_12756.Category = null;
		// MasteryNotable is set here with no MasteryId or Options, while the mirror, Flesh of the
		// North at (-4060, 1409), gets all three.
		node_12756.MasteryNotable = true;
		// Healing Mead repeats the 0.15 mead-effect increase of Runekeeper's Brew and moves the
		// gated second mod to HealthRegenPct at 0.1875.
		var node_12757 = Tree.AddNode("own12757", "Healing Mead", NodeSize.Notable, Branch.Weave, pos: new Vector2(-3250f, 2811f), mods: new List<Mod> { new Mod(Stat.ConsumedBrewEffectPct, 0.15f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Mead } }, new Mod(Stat.HealthRegenPct, 0.1875f, false) { Form = Form.Inc, Gates = new Gate[] { new Gate(Condition.MeadEffectActive, 0f) } } });
		node_12757.Extra = null;
		node_12757.Icon = "v2:mead";
		node_12757.Category = "Meads";
		node_12757.TopicTerms = new List<string> { "Meads", "Медовухи", "fermented mead", "while affected by a mead", "под действием медовухи" };
		node_12757.MasteryNotable = true;
		// MasteryId and Options are set together only on the three labelled mastery notables. Each
		// option holds a name, an Id, an icon key and one mod of value 1 on its own mastery stat.
		node_12757.MasteryId = "cat:pov:plan-mead";
		// Option Ids come in consecutive pairs: o1688/o1689 here, then o1695/o1696 and o1843/o1844
		// below. The two stats in a pair differ only in their 1 or 2 suffix.
		node_12757.Options = new List<NodeOption> { new NodeOption { Name = "Measured Sip", Id = "o1688", Icon = "v2m:plan-mead-m-89a6e36f", Mods = new List<Mod> { new Mod(Stat.MasteryMead1, 1f, false) } }, new NodeOption { Name = "Shared Sip", Id = "o1689", Icon = "v2m:plan-mead-m-0870f882", Mods = new List<Mod> { new Mod(Stat.MasteryMead2, 1f, false) } } };
		var node_12758 = Tree.AddNode("own12758", "Salt of the Swamps", NodeSize.Notable, Branch.Flesh, pos: new Vector2(810f, -4220f), mods: new List<Mod> { new Mod(Stat.AilmentResistPct, 0.1f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Poisoning } } });
		node_12758.Extra = null;
		node_12758.Icon = "v2:poison-defence";
		node_12758.Category = "Ailment Resistance";
		node_12758.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам", "poisoning" };
		node_12758.MasteryNotable = true;
		node_12758.MasteryId = "cat:pov:plan-ailmentres";
		node_12758.Options = new List<NodeOption> { new NodeOption { Name = "Buildup Barrier", Id = "o1695", Icon = "v2m:plan-ailmentres-m-69060d10", Mods = new List<Mod> { new Mod(Stat.MasteryAilmentres1, 1f, false) } }, new NodeOption { Name = "Careful Blood", Id = "o1696", Icon = "v2m:plan-ailmentres-m-5312449d", Mods = new List<Mod> { new Mod(Stat.MasteryAilmentres2, 1f, false) } } };
		// Mirror of Healing Mead at (-3250, 2811), marked as a mastery notable without options.
		var node_12759 = Tree.AddNode("own12759", "own12759", NodeSize.Notable, Branch.Toil, pos: new Vector2(3250f, 2811f));
		node_12759.Extra = null;
		node_12759.Icon = null;
		node_12759.Category = null;
		node_12759.MasteryNotable = true;
		// Flesh of the North carries the same 0.1 flat mod as Stout Blood; only its mastery id and
		// options set it apart.
		var node_12760 = Tree.AddNode("own12760", "Flesh of the North", NodeSize.Notable, Branch.Steel, pos: new Vector2(-4060f, 1409f), mods: new List<Mod> { new Mod(Stat.AilmentResistPct, 0.1f, false) { Form = Form.Flat } });
		node_12760.Extra = null;
		node_12760.Icon = "v2:ailment-res";
		node_12760.Category = "Ailment Resistance";
		node_12760.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам" };
		node_12760.MasteryNotable = true;
		node_12760.MasteryId = "cat:pov:plan-cleanse";
		node_12760.Options = new List<NodeOption> { new NodeOption { Name = "Clean Parry", Id = "o1843", Icon = "v2m:plan-cleanse-m-7128db7e", Mods = new List<Mod> { new Mod(Stat.MasteryCleanse1, 1f, false) } }, new NodeOption { Name = "Shared Cleanse", Id = "o1844", Icon = "v2m:plan-cleanse-m-04eb4981", Mods = new List<Mod> { new Mod(Stat.MasteryCleanse2, 1f, false) } } };
		// Mirror of the small poisoning node at (860, -4010).
		var node_12761 = Tree.AddNode("own12761", "", NodeSize.Small, Branch.Flesh, pos: new Vector2(-860f, -4010f));
		node_12761.Extra = null;
		node_12761.Icon = null;
		node_12761.Category = "";
		var node_12762 = Tree.AddNode("own12762", "own12762", NodeSize.Small, Branch.Toil, pos: new Vector2(3903f, 1260f));
		node_12762.Extra = null;
		node_12762.Icon = null;
		node_12762.Category = null;
		var node_12763 = Tree.AddNode("own12763", "Meads", NodeSize.Small, Branch.Weave, pos: new Vector2(-3043f, 2750f), mods: new List<Mod> { new Mod(Stat.ConsumedBrewEffectPct, 0.06f, false) { Overs = new Subject[] { Subject.Mead } } });
		node_12763.Extra = null;
		node_12763.Icon = "v2:mead";
		node_12763.Category = "Meads";
		node_12763.TopicTerms = new List<string> { "Meads", "Медовухи", "fermented mead" };
		var node_12764 = Tree.AddNode("own12764", "Ailment Build-up Resistance", NodeSize.Small, Branch.Flesh, pos: new Vector2(860f, -4010f), mods: new List<Mod> { new Mod(Stat.AilmentResistPct, 0.04f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Poisoning } } });
		node_12764.Extra = null;
		node_12764.Icon = "v2:poison-defence";
		node_12764.Category = "Ailment Resistance";
		node_12764.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам", "poisoning" };
		var node_12765 = Tree.AddNode("own12765", "own12765", NodeSize.Small, Branch.Toil, pos: new Vector2(3043f, 2750f));
		node_12765.Extra = null;
		node_12765.Icon = null;
		node_12765.Category = null;
		// Last of the five small Steel nodes, mirrored by the Toil node at (3903, 1260).
		var node_12766 = Tree.AddNode("own12766", "Ailment Resistance and Cleansing", NodeSize.Small, Branch.Steel, pos: new Vector2(-3903f, 1260f), mods: new List<Mod> { new Mod(Stat.AilmentResistPct, 0.04f, false) { Form = Form.Flat } });
		node_12766.Extra = null;
		node_12766.Icon = "v2:ailment-res";
		node_12766.Category = "Ailment Resistance";
		node_12766.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам" };
		// This method has no node at (790, -4070), so this empty Flesh node has no partner. The
		// same holds for own12768 below and for own12729 and own12730 above.
		var node_12767 = Tree.AddNode("own12767", "", NodeSize.Small, Branch.Flesh, pos: new Vector2(-790f, -4070f));
		node_12767.Extra = null;
		node_12767.Icon = null;
		node_12767.Category = "";
		// Final node of the batch; this Toil placeholder has no Steel node at (-3920, 1351) to
		// mirror.
		var node_12768 = Tree.AddNode("own12768", "own12768", NodeSize.Small, Branch.Toil, pos: new Vector2(3920f, 1351f));
		node_12768.Extra = null;
		node_12768.Icon = null;
		node_12768.Category = null;
	}
}
