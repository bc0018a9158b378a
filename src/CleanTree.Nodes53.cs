/*
 * Builds one batch of passive-tree nodes, ids own11590 to own11629, by calling Tree.AddNode once
 * per node and then setting display and search properties on the node it returns. Ids run in
 * repeating groups of six: an unnamed node, a poison node, a rune shield node, a blunt damage
 * node, an immobilize node and a resistance node. Within a group the blunt node sits at the
 * unnamed node's x negated, the resistance node at the poison node's x negated, and the immobilize
 * node at the rune shield node's x negated. The fourth group is the Notable tier and the fifth
 * holds the option-bearing masteries.
 */
using System.Collections.Generic; 
using UnityEngine;
namespace PassiveTree { 
	public static partial class CleanTree { 
		/// <summary>
		/// Adds forty nodes to the shared Tree in a fixed sequence with no branching. Each local
		/// variable is used only inside its own block, so the blocks can be reordered or moved
		/// without affecting one another here.
		/// </summary>
		private static void Nodes53() {
			// Unnamed nodes (every sixth id from own11590) are created without a mod argument,
			// keep a null Icon and an empty Category, and get no TopicTerms. They still carry a
			// size, a branch and a position.
			var nd11590 = Tree.AddNode("own11590", "", NodeSize.Small, Branch.Flesh, new Vector2(-740, -2150));
			// Every node in this method sets Extra to null explicitly.
			nd11590.Extra = null;
			nd11590.Icon = null;
			nd11590.Category = "";
			// Mods passed as a List<Mod> can carry an object initializer. Form and Overs are set
			// on the mod itself, and Overs lists the Subject values the stat is scoped to. This
			// 0.06 GainAsExtra value reappears at 0.15 on the Notable own11615, which is 2.5 times
			// as large.
			var nd11591 = Tree.AddNode("own11591", "Poisoning", NodeSize.Small, Branch.Flesh, new Vector2(2232, 434), new List<Mod> {new(Stat.GainAsExtra, 0.06f) { Form=Form.Inc, Overs=new[]{ Subject.Poison} }});
			nd11591.Extra = null;
			nd11591.Icon = "v2:poison";
			nd11591.Category = "Poison and Poisoning";
			// TopicTerms mixes the Category text, a Russian equivalent and lowercase qualifiers
			// that repeat the mod's subjects ("poison" here). A term list that does not match the
			// mods will not describe them.
			nd11591.TopicTerms = new(){"Poison and Poisoning", "Яд и отравление", "poison"};
			// Rune shield nodes pass (Stat, value) tuples straight to AddNode instead of a
			// List<Mod>. That form has no place for Form, Overs or Gates. The literal 8 is an int,
			// while the other values in this file are floats.
			var nd11592 = Tree.AddNode("own11592", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-1492, 1716), (Stat.ShieldFlat,8));
			nd11592.Extra = null;
			nd11592.Icon = "v2:rune-shield";
			nd11592.Category = "Rune Shield";
			nd11592.TopicTerms = new(){"Rune Shield", "Рунный щит"};
			// Two subjects in Overs, Attack and Blunt, sit on a single DamagePct mod rather than
			// on two mods.
			var nd11593 = Tree.AddNode("own11593", "Blunt Onslaught", NodeSize.Small, Branch.Steel, new Vector2(740, -2150), new List<Mod> {new(Stat.DamagePct, 0.08f) { Form=Form.Inc, Overs=new[]{ Subject.Attack, Subject.Blunt} }});
			nd11593.Extra = null;
			nd11593.Icon = "v2:physical-blunt";
			nd11593.Category = "Blunt Damage";
			// Tags is set only on the Blunt Damage nodes in this method. Every other node leaves
			// Tags unassigned.
			nd11593.Tags = new(){"Blunt Damage"};
			nd11593.TopicTerms = new(){"Blunt Damage", "Дробящий урон"};
			// own11594 and own11600 carry identical mods and terms and differ only in position.
			// The Notable own11612 raises the same 0.16 build value to 0.4.
			var nd11594 = Tree.AddNode("own11594", "Hobbling Blows", NodeSize.Small, Branch.Flesh, new Vector2(1492, 1716), new List<Mod> {new(Stat.AilmentBuildPct, 0.16f) { Form=Form.Inc, Overs=new[]{ Subject.Staggering, Subject.VsImmobilized} }});
			nd11594.Extra = null;
			nd11594.Icon = "v2:immobilize";
			nd11594.Category = "Immobilize";
			nd11594.TopicTerms = new(){"Immobilize", "Иммобилизация", "stagger", "against immobilized enemies", "по обездвиженным"};
			// This mod uses Form.Flat, unlike the Form.Inc mods around it. The same BlastResistPct
			// stat at 0.08 appears again on own11625, and at 0.2 on the Notable own11619.
			var nd11595 = Tree.AddNode("own11595", "Resistances", NodeSize.Small, Branch.Steel, new Vector2(-2232, 434), new List<Mod> {new(Stat.BlastResistPct, 0.08f) { Form=Form.Flat }});
			nd11595.Extra = null;
			nd11595.Icon = "v2:resistance";
			nd11595.Category = "Damage Resistances";
			nd11595.TopicTerms = new(){"Damage Resistances", "Сопротивления урону"};
			var nd11596 = Tree.AddNode("own11596", "", NodeSize.Small, Branch.Flesh, new Vector2(-830, -2060));
			nd11596.Extra = null;
			nd11596.Icon = null;
			nd11596.Category = "";
			var nd11597 = Tree.AddNode("own11597", "Poisoning", NodeSize.Small, Branch.Flesh, new Vector2(2199, 311), new List<Mod> {new(Stat.AilmentDamagePct, 0.04f) { Form=Form.Inc, Overs=new[]{ Subject.Poisoning, Subject.VsLowLife} }});
			nd11597.Extra = null;
			nd11597.Icon = "v2:poison";
			nd11597.Category = "Poison and Poisoning";
			nd11597.TopicTerms = new(){"Poison and Poisoning", "Яд и отравление", "poisoning", "against low life enemies"};
			// The second and third rune shield nodes swap ShieldFlat for ShieldRegenPct at 0.05.
			// The Notable own11610 then uses 0.125 of the same stat (0.05 × 2.5).
			var nd11598 = Tree.AddNode("own11598", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-1369, 1749), (Stat.ShieldRegenPct,0.05f));
			nd11598.Extra = null;
			nd11598.Icon = "v2:rune-shield";
			nd11598.Category = "Rune Shield";
			nd11598.TopicTerms = new(){"Rune Shield", "Рунный щит"};
			var nd11599 = Tree.AddNode("own11599", "Blunt Onslaught", NodeSize.Small, Branch.Steel, new Vector2(830, -2060), new List<Mod> {new(Stat.AilmentBuildPct, 0.16f) { Form=Form.Inc, Overs=new[]{ Subject.Blunt, Subject.Corrosion} }});
			nd11599.Extra = null;
			nd11599.Icon = "v2:physical-blunt";
			nd11599.Category = "Blunt Damage";
			nd11599.Tags = new(){"Blunt Damage"};
			nd11599.TopicTerms = new(){"Blunt Damage", "Дробящий урон"};
			var nd11600 = Tree.AddNode("own11600", "Hobbling Blows", NodeSize.Small, Branch.Flesh, new Vector2(1369, 1749), new List<Mod> {new(Stat.AilmentBuildPct, 0.16f) { Form=Form.Inc, Overs=new[]{ Subject.Staggering, Subject.VsImmobilized} }});
			nd11600.Extra = null;
			nd11600.Icon = "v2:immobilize";
			nd11600.Category = "Immobilize";
			nd11600.TopicTerms = new(){"Immobilize", "Иммобилизация", "stagger", "against immobilized enemies", "по обездвиженным"};
			// The elemental resistance nodes use Branch.Toil, while the plain "Resistances" nodes
			// in the same slot of other groups use Branch.Steel. So branch is not fixed by
			// Category.
			var nd11601 = Tree.AddNode("own11601", "Elemental Resistances", NodeSize.Small, Branch.Toil, new Vector2(-2199, 311), new List<Mod> {new(Stat.ResistancePct, 0.03f) { Form=Form.Flat, Overs=new[]{ Subject.Fire} }});
			nd11601.Extra = null;
			nd11601.Icon = "v2:fire-defence";
			nd11601.Category = "Damage Resistances";
			nd11601.TopicTerms = new(){"Damage Resistances", "Сопротивления урону", "fire"};
			var nd11602 = Tree.AddNode("own11602", "", NodeSize.Small, Branch.Flesh, new Vector2(-830, -1960));
			nd11602.Extra = null;
			nd11602.Icon = null;
			nd11602.Category = "";
			var nd11603 = Tree.AddNode("own11603", "Poisoning", NodeSize.Small, Branch.Flesh, new Vector2(2112, 261), new List<Mod> {new(Stat.AilmentDamagePct, 0.04f) { Form=Form.Inc, Overs=new[]{ Subject.Poisoning, Subject.VsLowLife} }});
			nd11603.Extra = null;
			nd11603.Icon = "v2:poison";
			nd11603.Category = "Poison and Poisoning";
			nd11603.TopicTerms = new(){"Poison and Poisoning", "Яд и отравление", "poisoning", "against low life enemies"};
			var nd11604 = Tree.AddNode("own11604", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-1282, 1699), (Stat.ShieldRegenPct,0.05f));
			nd11604.Extra = null;
			nd11604.Icon = "v2:rune-shield";
			nd11604.Category = "Rune Shield";
			nd11604.TopicTerms = new(){"Rune Shield", "Рунный щит"};
			var nd11605 = Tree.AddNode("own11605", "Blunt Onslaught", NodeSize.Small, Branch.Steel, new Vector2(830, -1960), new List<Mod> {new(Stat.AilmentBuildPct, 0.16f) { Form=Form.Inc, Overs=new[]{ Subject.Blunt, Subject.Corrosion} }});
			nd11605.Extra = null;
			nd11605.Icon = "v2:physical-blunt";
			nd11605.Category = "Blunt Damage";
			nd11605.Tags = new(){"Blunt Damage"};
			nd11605.TopicTerms = new(){"Blunt Damage", "Дробящий урон"};
			var nd11606 = Tree.AddNode("own11606", "Pinned Prey", NodeSize.Small, Branch.Flesh, new Vector2(1282, 1699), new List<Mod> {new(Stat.DamagePct, 0.08f) { Form=Form.Inc, Overs=new[]{ Subject.VsImmobilized} }});
			nd11606.Extra = null;
			nd11606.Icon = "v2:immobilize";
			nd11606.Category = "Immobilize";
			nd11606.TopicTerms = new(){"Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным"};
			var nd11607 = Tree.AddNode("own11607", "Elemental Resistances", NodeSize.Small, Branch.Toil, new Vector2(-2112, 261), new List<Mod> {new(Stat.ResistancePct, 0.03f) { Form=Form.Flat, Overs=new[]{ Subject.Frost} }});
			nd11607.Extra = null;
			nd11607.Icon = "v2:fire-defence";
			nd11607.Category = "Damage Resistances";
			nd11607.TopicTerms = new(){"Damage Resistances", "Сопротивления урону", "fire"};
			// Two of the unnamed nodes, own11608 and own11614, are Notable-sized, matching the
			// Notable tier of their groups. They are still created without mods.
			var nd11608 = Tree.AddNode("own11608", "", NodeSize.Notable, Branch.Flesh, new Vector2(-750, -1900));
			nd11608.Extra = null;
			nd11608.Icon = null;
			nd11608.Category = "";
			// Notable values in this method are 2.5 times the matching small node's value: 0.04 →
			// 0.1 here, 0.03 → 0.075 on own11613, and 8 → 20 on own11616. MasteryNotable is set to
			// true on only five nodes: own11609, own11612, own11615, own11617 and own11618.
			var nd11609 = Tree.AddNode("own11609", "Last Venom", NodeSize.Notable, Branch.Flesh, new Vector2(2020, 300), new List<Mod> {new(Stat.AilmentDamagePct, 0.1f) { Form=Form.Inc, Overs=new[]{ Subject.Poisoning, Subject.VsLowLife} }});
			nd11609.Extra = null;
			nd11609.Icon = "v2:poison";
			nd11609.Category = "Poison and Poisoning";
			nd11609.TopicTerms = new(){"Poison and Poisoning", "Яд и отравление", "poisoning", "against low life enemies"};
			nd11609.MasteryNotable = true;
			// The list holds two mods. The initializer after the second one applies only to that
			// mod, so Form.Inc and the Block gate belong to ShieldDelayPct, while ShieldRegenPct
			// 0.125 has no Form or Gates assigned. Gate.On receives Trigger.Block, 3f and
			// Subject.None in that order.
			var nd11610 = Tree.AddNode("own11610", "Ward Rune", NodeSize.Notable, Branch.Toil, new Vector2(-1270, 1600), new List<Mod> {new(Stat.ShieldRegenPct,0.125f), new(Stat.ShieldDelayPct,-0.25f) { Form=Form.Inc, Gates=new[]{ Gate.On (Trigger.Block, 3f, Subject.None) } }});
			nd11610.Extra = null;
			nd11610.Icon = "v2:rune-shield";
			nd11610.Category = "Rune Shield";
			// These terms add "on block" for the gated mod and equipment words that none of this
			// node's mods reference.
			nd11610.TopicTerms = new(){"Rune Shield", "Рунный щит", "from equipped", "от надетого", "helmet", "шлем", "on block"};
			var nd11611 = Tree.AddNode("own11611", "Yielding Armour", NodeSize.Notable, Branch.Steel, new Vector2(750, -1900), new List<Mod> {new(Stat.AilmentBuildPct, 0.4f) { Form=Form.Inc, Overs=new[]{ Subject.Blunt, Subject.Corrosion} }});
			nd11611.Extra = null;
			nd11611.Icon = "v2:physical-blunt";
			nd11611.Category = "Blunt Damage";
			nd11611.Tags = new(){"Blunt Damage"};
			nd11611.TopicTerms = new(){"Blunt Damage", "Дробящий урон"};
			// Both mods scale from the small immobilize nodes by 2.5. The stagger build value goes
			// 0.16 → 0.4, as on own11594, and the damage value goes 0.08 → 0.2, as on own11606.
			var nd11612 = Tree.AddNode("own11612", "Crushing Hold", NodeSize.Notable, Branch.Flesh, new Vector2(1270, 1600), new List<Mod> {new(Stat.AilmentBuildPct, 0.4f) { Form=Form.Inc, Overs=new[]{ Subject.Staggering, Subject.VsImmobilized} },new(Stat.DamagePct, 0.2f) { Form=Form.Inc, Overs=new[]{ Subject.VsImmobilized} }});
			nd11612.Extra = null;
			nd11612.Icon = "v2:immobilize";
			nd11612.Category = "Immobilize";
			nd11612.TopicTerms = new(){"Immobilize", "Иммобилизация", "stagger", "against immobilized enemies", "по обездвиженным"};
			nd11612.MasteryNotable = true;
			var nd11613 = Tree.AddNode("own11613", "Sign of the Hardy Body", NodeSize.Notable, Branch.Toil, new Vector2(-2020, 300), new List<Mod> {new(Stat.ResistancePct, 0.075f) { Form=Form.Flat, Overs=new[]{ Subject.Elemental} }});
			nd11613.Extra = null;
			nd11613.Icon = "v2:elemental-defence";
			nd11613.Category = "Damage Resistances";
			nd11613.TopicTerms = new(){"Damage Resistances", "Сопротивления урону", "elemental"};
			var nd11614 = Tree.AddNode("own11614", "", NodeSize.Notable, Branch.Flesh, new Vector2(-630, -2090));
			nd11614.Extra = null;
			nd11614.Icon = null;
			nd11614.Category = "";
			var nd11615 = Tree.AddNode("own11615", "Serpent's Admixture", NodeSize.Notable, Branch.Flesh, new Vector2(2125, 499), new List<Mod> {new(Stat.GainAsExtra, 0.15f) { Form=Form.Inc, Overs=new[]{ Subject.Poison} }});
			nd11615.Extra = null;
			nd11615.Icon = "v2:poison";
			nd11615.Category = "Poison and Poisoning";
			nd11615.TopicTerms = new(){"Poison and Poisoning", "Яд и отравление", "poison"};
			nd11615.MasteryNotable = true;
			// MasteryId and Options are assigned together and only on own11615, own11617 and
			// own11618. Each of those nodes also has MasteryNotable set.
			nd11615.MasteryId ="cat:pov:partial-di-poisoning";
			// Options is a list of option objects, each with its own Name, Id, Icon, Broken flag,
			// Extra and Mods list. This one holds a single option whose one mod is a flat
			// PoisonHealthPct of 0.025.
			nd11615.Options = new(){new(){Name="Venom in the Blood",Id="o2063",Icon="v2m:newtry-PoisonHealthPct",Broken=false,Extra=null,Mods=new(){new(Stat.PoisonHealthPct,0.025f) { Form=Form.Flat }}}};
			var nd11616 = Tree.AddNode("own11616", "Keeper's Circle", NodeSize.Notable, Branch.Steel, new Vector2(-1495, 1591), (Stat.ShieldFlat,20));
			nd11616.Extra = null;
			nd11616.Icon = "v2:rune-shield";
			nd11616.Category = "Rune Shield";
			nd11616.TopicTerms = new(){"Rune Shield", "Рунный щит"};
			var nd11617 = Tree.AddNode("own11617", "Steel Stride", NodeSize.Notable, Branch.Steel, new Vector2(630, -2090), new List<Mod> {new(Stat.DamagePct, 0.2f) { Form=Form.Inc, Overs=new[]{ Subject.Attack, Subject.Blunt} }});
			nd11617.Extra = null;
			nd11617.Icon = "v2:physical-blunt";
			nd11617.Category = "Blunt Damage";
			nd11617.Tags = new(){"Blunt Damage"};
			nd11617.TopicTerms = new(){"Blunt Damage", "Дробящий урон"};
			nd11617.MasteryNotable = true;
			nd11617.MasteryId ="cat:pov:plan-armourattacks";
			// The single option here holds a Conversion mod of 0.5 scoped to three subjects at
			// once: Blunt, Fire and Attack.
			nd11617.Options = new(){new(){Name="Steel Ablaze",Id="o1617",Icon="v2m:plan-armourattacks-m-61a0b184",Broken=false,Extra=null,Mods=new(){new(Stat.Conversion,0.5f) { Form=Form.Inc, Overs=new[]{ Subject.Blunt, Subject.Fire, Subject.Attack} }}}};
			// Root and Ruin has no small counterpart in this method, so its 0.1 ImmobilizeChance
			// does not follow the 2.5 ratio seen on the other Notables.
			var nd11618 = Tree.AddNode("own11618", "Root and Ruin", NodeSize.Notable, Branch.Toil, new Vector2(1495, 1591), new List<Mod> {new(Stat.ImmobilizeChance,0.1f) { Form=Form.Flat }});
			nd11618.Extra = null;
			nd11618.Icon = "v2:immobilize";
			nd11618.Category = "Immobilize";
			nd11618.TopicTerms = new(){"Immobilize", "Иммобилизация"};
			nd11618.MasteryNotable = true;
			nd11618.MasteryId ="cat:pov:immobilize";
			// This node carries two options instead of one. The first scales AilmentBuildPct by 2f
			// under Poisoning and VsImmobilized; the second is a flat ImmobilizeDeathBurst of 1f.
			nd11618.Options = new(){new(){Name="Choking Roots",Id="o2473",Icon="v2m:newtry-ChokingRoots",Broken=false,Extra=null,Mods=new(){new(Stat.AilmentBuildPct,2f) { Form=Form.Inc, Overs=new[]{ Subject.Poisoning, Subject.VsImmobilized} }}},new(){Name="Rootburst",Id="o2474",Icon="v2m:newtry-Rootburst",Broken=false,Extra=null,Mods=new(){new(Stat.ImmobilizeDeathBurst,1f) { Form=Form.Flat }}}};
			var nd11619 = Tree.AddNode("own11619", "Skin Amid Sparks", NodeSize.Notable, Branch.Steel, new Vector2(-2125, 499), new List<Mod> {new(Stat.BlastResistPct,0.2f) { Form=Form.Flat }});
			nd11619.Extra = null;
			nd11619.Icon = "v2:resistance";
			nd11619.Category = "Damage Resistances";
			nd11619.TopicTerms = new(){"Damage Resistances", "Сопротивления урону"};
			var nd11620 = Tree.AddNode("own11620", "", NodeSize.Small, Branch.Flesh, new Vector2(-520, -2040));
			nd11620.Extra = null;
			nd11620.Icon = null;
			nd11620.Category = "";
			// From the sixth group on, the small poison nodes stack a second mod, DamagePct
			// against poisoned targets. "against poisoned targets" is appended to TopicTerms to
			// cover it.
			var nd11621 = Tree.AddNode("own11621", "Poisoning", NodeSize.Small, Branch.Flesh, new Vector2(2027, 570), new List<Mod> {new(Stat.GainAsExtra, 0.06f) { Form=Form.Inc, Overs=new[]{ Subject.Poison} },new(Stat.DamagePct, 0.08f) { Form=Form.Inc, Overs=new[]{ Subject.VsPoisoned} }});
			nd11621.Extra = null;
			nd11621.Icon = "v2:poison";
			nd11621.Category = "Poison and Poisoning";
			nd11621.TopicTerms = new(){"Poison and Poisoning", "Яд и отравление", "poison", "against poisoned targets"};
			// AddNode also accepts several tuples in one call. Here it adds ShieldFlat 8 plus a
			// negative ShieldDelayPct of -0.05.
			var nd11622 = Tree.AddNode("own11622", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-1507, 1470), (Stat.ShieldFlat,8), (Stat.ShieldDelayPct,-0.05f));
			nd11622.Extra = null;
			nd11622.Icon = "v2:rune-shield";
			nd11622.Category = "Rune Shield";
			nd11622.TopicTerms = new(){"Rune Shield", "Рунный щит"};
			// KnockbackPct sets Overs but not Form, so it takes whatever Form a Mod holds by
			// default, unlike the explicit Form.Inc DamagePct beside it.
			var nd11623 = Tree.AddNode("own11623", "Blunt Onslaught", NodeSize.Small, Branch.Steel, new Vector2(520, -2040), new List<Mod> {new(Stat.DamagePct, 0.08f) { Form=Form.Inc, Overs=new[]{ Subject.Attack, Subject.Blunt} },new(Stat.KnockbackPct, 0.04f) { Overs=new[]{ Subject.Blunt} }});
			nd11623.Extra = null;
			nd11623.Icon = "v2:physical-blunt";
			nd11623.Category = "Blunt Damage";
			nd11623.Tags = new(){"Blunt Damage"};
			nd11623.TopicTerms = new(){"Blunt Damage", "Дробящий урон"};
			var nd11624 = Tree.AddNode("own11624", "Pinned Prey", NodeSize.Small, Branch.Flesh, new Vector2(1507, 1470), new List<Mod> {new(Stat.DamagePct, 0.08f) { Form=Form.Inc, Overs=new[]{ Subject.VsImmobilized} }});
			nd11624.Extra = null;
			nd11624.Icon = "v2:immobilize";
			nd11624.Category = "Immobilize";
			nd11624.TopicTerms = new(){"Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным"};
			// Two Flat mods on different stats, BlastResistPct 0.08 and ColdResistPct 0.03, make
			// this resistance node the only one here with a second mod.
			var nd11625 = Tree.AddNode("own11625", "Resistances", NodeSize.Small, Branch.Steel, new Vector2(-2027, 570), new List<Mod> {new(Stat.BlastResistPct,0.08f) { Form=Form.Flat },new(Stat.ColdResistPct,0.03f) { Form=Form.Flat }});
			nd11625.Extra = null;
			nd11625.Icon = "v2:resistance";
			nd11625.Category = "Damage Resistances";
			nd11625.TopicTerms = new(){"Damage Resistances", "Сопротивления урону"};
			var nd11626 = Tree.AddNode("own11626", "", NodeSize.Small, Branch.Flesh, new Vector2(-410, -2050));
			nd11626.Extra = null;
			nd11626.Icon = null;
			nd11626.Category = "";
			var nd11627 = Tree.AddNode("own11627", "Poisoning", NodeSize.Small, Branch.Flesh, new Vector2(1980, 670), new List<Mod> {new(Stat.GainAsExtra, 0.06f) { Form=Form.Inc, Overs=new[]{ Subject.Poison} },new(Stat.DamagePct, 0.08f) { Form=Form.Inc, Overs=new[]{ Subject.VsPoisoned} }});
			nd11627.Extra = null;
			nd11627.Icon = "v2:poison";
			nd11627.Category = "Poison and Poisoning";
			nd11627.TopicTerms = new(){"Poison and Poisoning", "Яд и отравление", "poison", "against poisoned targets"};
			var nd11628 = Tree.AddNode("own11628", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-1570, 1380), (Stat.ShieldFlat,8), (Stat.ShieldDelayPct,-0.05f));
			nd11628.Extra = null;
			nd11628.Icon = "v2:rune-shield";
			nd11628.Category = "Rune Shield";
			nd11628.TopicTerms = new(){"Rune Shield", "Рунный щит"};
			// own11629 repeats own11623's mods, icon, tags and terms. Only the id and the position
			// differ: it sits at x 410, the negation of the unnamed own11626 at -410.
			var nd11629 = Tree.AddNode("own11629", "Blunt Onslaught", NodeSize.Small, Branch.Steel, new Vector2(410, -2050), new List<Mod> {new(Stat.DamagePct, 0.08f) { Form=Form.Inc, Overs=new[]{ Subject.Attack, Subject.Blunt} },new(Stat.KnockbackPct, 0.04f) { Overs=new[]{ Subject.Blunt} }});
			nd11629.Extra = null;
			nd11629.Icon = "v2:physical-blunt";
			nd11629.Category = "Blunt Damage";
			nd11629.Tags = new(){"Blunt Damage"};
			nd11629.TopicTerms = new(){"Blunt Damage", "Дробящий урон"};
		}
	}
}
