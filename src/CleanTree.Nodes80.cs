/*
 * Registers one batch of passive-tree nodes by calling AddNode once per node and then writing
 * display and lookup fields on the node it returns. Nodes belong to the Steel, Flesh and Toil
 * branches. Toil entries carry no mods and repeat their id as their name, while most Steel entries
 * sit at the x-mirror of a Toil entry with the same y, for example (-3898,1108) against
 * (3898,1108). Each mod is a Mod built from a Stat and a magnitude, optionally narrowed by a Form,
 * by Gates tied to a Trigger, and by Overs subjects. The single local n carries each node from its
 * AddNode call to the property lines after it, so those statements must stay in that order.
 */
using System.Collections.Generic;
using UnityEngine;
using static PassiveTree.Tree;

namespace PassiveTree;

public static partial class CleanTree {
	/// <summary>
	/// Ids here run from own12682 to own12698 and from own12706 to own12728, with no id used twice.
	/// </summary>
	static void Nodes80() {
		// Toil nodes are added with no mod argument and then get a null Icon and Category. The
		// empty-named Flesh nodes further down get an empty Category string instead.
		var n = AddNode("own12682", "own12682", NodeSize.Notable, Branch.Toil, new(3898,1108));
		n.Extra = null; n.Icon = null; n.Category = null;
		// Uses the List<Mod> overload: one Mod that raises AttackSpeedPct by 0.05 in Inc form,
		// limited to Polearms through Overs.
		n = AddNode("own12683", "Halberd Circle", NodeSize.Notable, Branch.Steel, new(-2908,2822), new List<Mod>{new(Stat.AttackSpeedPct, 0.05f){Form = Form.Inc, Overs = new Subject[]{Subject.Polearms}}});
		// Tags is set on only a few nodes in this method. TopicTerms mixes English and Russian
		// category names with lower-case match phrases such as "with polearms".
		n.Extra = null; n.Icon = "v2:weapon-polearms"; n.Category = "Polearms"; n.Tags = new(){ "Древковое оружие", "Polearms", "Скорость" }; n.TopicTerms = new(){ "Polearms", "Древковое оружие", "polearm", "with polearms" };
		// This is the only Mod here gated on Trigger.Block. The gate passes 3f and Subject.None,
		// the same shape as the parry gate on Warden's Hand and the dodge gates below. Overs lists
		// both Attack and Blunt, and the "on block" topic term mirrors the gate.
		n = AddNode("own12684", "Counterblow's Weight", NodeSize.Notable, Branch.Flesh, new(990,-3930), new List<Mod>{new(Stat.DamagePct, 0.4f){Form = Form.Inc, Gates = new Gate[]{Gate.On(Trigger.Block, 3f, Subject.None)}, Overs = new Subject[]{Subject.Attack, Subject.Blunt}}});
		n.Extra = null; n.Icon = "v2:physical-blunt"; n.Category = "Blunt Damage"; n.TopicTerms = new(){ "Blunt Damage", "Дробящий урон", "attack", "with attacks", "blunt", "current armour", "on block" };
		n = AddNode("own12685", "own12685", NodeSize.Notable, Branch.Toil, new(2908,2822));
		n.Extra = null; n.Icon = null; n.Category = null;
		// No Form is set, so this Mod keeps whatever Form the Mod type defaults to, unlike the Inc
		// polearm speed nodes. Its gate uses Trigger.Parry.
		n = AddNode("own12686", "Warden's Hand", NodeSize.Notable, Branch.Steel, new(-3898,1108), new List<Mod>{new(Stat.AttackSpeedPct, 0.15f){Gates = new Gate[]{Gate.On(Trigger.Parry, 3f, Subject.None)}, Overs = new Subject[]{Subject.Scepters}}});
		// MasteryNotable is set true on four nodes in this method: this one, own12694, own12696
		// and own12697.
		n.Extra = null; n.Icon = "v2:weapon-sceptres"; n.Category = "Scepters"; n.TopicTerms = new(){ "Scepters", "Скипетры", "scepter", "with scepters", "on parry" }; n.MasteryNotable = true;
		// The Crossbows small node narrows KnockbackPct by Subject.Bolt, while its notable, Helm
		// on a Skewer, narrows crit damage by Subject.Crossbows.
		n = AddNode("own12687", "Crossbows", NodeSize.Small, Branch.Flesh, new(-880,-3860), new List<Mod>{new(Stat.KnockbackPct, 0.04f){Overs = new Subject[]{Subject.Bolt}}});
		n.Extra = null; n.Icon = "v2:weapon-crossbows"; n.Category = "Crossbows"; n.TopicTerms = new(){ "Crossbows", "Арбалеты", "bolt" };
		n = AddNode("own12688", "own12688", NodeSize.Small, Branch.Toil, new(3783,1168));
		n.Extra = null; n.Icon = null; n.Category = null;
		n = AddNode("own12689", "Polearms", NodeSize.Small, Branch.Steel, new(-2903,2692), new List<Mod>{new(Stat.AttackSpeedPct, 0.02f){Form = Form.Inc, Overs = new Subject[]{Subject.Polearms}}});
		n.Extra = null; n.Icon = "v2:weapon-polearms"; n.Category = "Polearms"; n.TopicTerms = new(){ "Polearms", "Древковое оружие", "polearm", "with polearms" };
		n = AddNode("own12690", "Weight of Steel", NodeSize.Small, Branch.Flesh, new(880,-3860), new List<Mod>{new(Stat.DamagePct, 0.08f){Form = Form.Inc, Overs = new Subject[]{Subject.Attack, Subject.Blunt}}});
		n.Extra = null; n.Icon = "v2:physical-blunt"; n.Category = "Blunt Damage"; n.TopicTerms = new(){ "Blunt Damage", "Дробящий урон", "attack", "with attacks", "blunt", "current armour" };
		n = AddNode("own12691", "own12691", NodeSize.Small, Branch.Toil, new(2903,2692));
		n.Extra = null; n.Icon = null; n.Category = null;
		n = AddNode("own12692", "Sceptres", NodeSize.Small, Branch.Steel, new(-3783,1168), new List<Mod>{new(Stat.AttackSpeedPct, 0.02f){Overs = new Subject[]{Subject.Scepters}}});
		n.Extra = null; n.Icon = "v2:weapon-sceptres"; n.Category = "Scepters"; n.TopicTerms = new(){ "Scepters", "Скипетры", "scepter", "with scepters" };
		// Three mods on one node. There are two CritDamagePct entries, 0.2 Flat and 0.4 Inc, and
		// the second also requires Subject.LastLoadedShot in Overs. A KnockbackPct of 0.1 Inc
		// applies to Bolt. Keeping the two crit entries separate lets their Form and Overs differ.
		n = AddNode("own12693", "Helm on a Skewer", NodeSize.Notable, Branch.Flesh, new(-960,-3810), new List<Mod>{new(Stat.CritDamagePct, 0.2f){Form = Form.Flat, Overs = new Subject[]{Subject.Crossbows}}, new(Stat.KnockbackPct, 0.1f){Form = Form.Inc, Overs = new Subject[]{Subject.Bolt}}, new(Stat.CritDamagePct, 0.4f){Form = Form.Inc, Overs = new Subject[]{Subject.Crossbows, Subject.LastLoadedShot}}});
		n.Extra = null; n.Icon = "v2:weapon-crossbows"; n.Category = "Crossbows"; n.Tags = new(){ "Арбалеты", "Crossbows", "Критические удары" }; n.TopicTerms = new(){ "Crossbows", "Арбалеты", "crossbow", "with crossbows", "bolt" };
		n = AddNode("own12694", "own12694", NodeSize.Notable, Branch.Toil, new(3780,1074));
		n.Extra = null; n.Icon = null; n.Category = null; n.MasteryNotable = true;
		n = AddNode("own12695", "Shaft Dance", NodeSize.Notable, Branch.Steel, new(-2820,2736), new List<Mod>{new(Stat.AttackSpeedPct, 0.05f){Form = Form.Inc, Overs = new Subject[]{Subject.Polearms}}});
		n.Extra = null; n.Icon = "v2:weapon-polearms"; n.Category = "Polearms"; n.Tags = new(){ "Древковое оружие", "Polearms", "Скорость" }; n.TopicTerms = new(){ "Polearms", "Древковое оружие", "polearm", "with polearms" };
		n = AddNode("own12696", "Steel to the Bone", NodeSize.Notable, Branch.Flesh, new(960,-3810), new List<Mod>{new(Stat.DamagePct, 0.2f){Form = Form.Inc, Overs = new Subject[]{Subject.Attack, Subject.Blunt}}});
		// This is the only node in the method that sets MasteryId and Options.
		n.Extra = null; n.Icon = "v2:physical-blunt"; n.Category = "Blunt Damage"; n.TopicTerms = new(){ "Blunt Damage", "Дробящий урон", "attack", "with attacks", "blunt", "current armour" }; n.MasteryNotable = true; n.MasteryId = "cat:pov:plan-armourattacks";
		// Holds a single option, o1830, with Broken false and one Conversion Mod of 0.5 in Inc
		// form over Blunt, Fire and Attack. Its Icon starts with v2m:, like the keystone's, rather
		// than v2:.
		n.Options = new(){ new(){ Name = "Steel Ablaze", Id = "o1830", Icon = "v2m:plan-armourattacks-m-61a0b184", Broken = false, Extra = null, Mods = new(){ new(Stat.Conversion, 0.5f){Form = Form.Inc, Overs = new Subject[]{Subject.Blunt, Subject.Fire, Subject.Attack}} } } };
		n = AddNode("own12697", "own12697", NodeSize.Notable, Branch.Toil, new(2820,2736));
		n.Extra = null; n.Icon = null; n.Category = null; n.MasteryNotable = true;
		// Two mods for scepters: AttackSpeedPct 0.05 with no Form set, and DamagePct 0.2 in Inc
		// form.
		n = AddNode("own12698", "Sceptre in the Dust", NodeSize.Notable, Branch.Steel, new(-3780,1074), new List<Mod>{new(Stat.AttackSpeedPct, 0.05f){Overs = new Subject[]{Subject.Scepters}}, new(Stat.DamagePct, 0.2f){Form = Form.Inc, Overs = new Subject[]{Subject.Scepters}}});
		n.Extra = null; n.Icon = "v2:weapon-sceptres"; n.Category = "Scepters"; n.TopicTerms = new(){ "Scepters", "Скипетры", "scepter", "with scepters" };
		// Five identical Slash Damage small nodes (own12706 to own12709 and own12711) differ only
		// in position. Each adds 0.16 AilmentBuildPct over Bleeding.
		n = AddNode("own12706", "Slash Damage", NodeSize.Small, Branch.Flesh, new(-690,-3800), new List<Mod>{new(Stat.AilmentBuildPct, 0.16f){Overs = new Subject[]{Subject.Bleeding}}});
		n.Extra = null; n.Icon = "v2:physical-slash"; n.Category = "Slashing Damage"; n.TopicTerms = new(){ "Slashing Damage", "Рассекающий урон", "bleed", "bleeding" };
		n = AddNode("own12707", "Slash Damage", NodeSize.Small, Branch.Flesh, new(-610,-3730), new List<Mod>{new(Stat.AilmentBuildPct, 0.16f){Overs = new Subject[]{Subject.Bleeding}}});
		n.Extra = null; n.Icon = "v2:physical-slash"; n.Category = "Slashing Damage"; n.TopicTerms = new(){ "Slashing Damage", "Рассекающий урон", "bleed", "bleeding" };
		n = AddNode("own12708", "Slash Damage", NodeSize.Small, Branch.Flesh, new(-490,-3760), new List<Mod>{new(Stat.AilmentBuildPct, 0.16f){Overs = new Subject[]{Subject.Bleeding}}});
		n.Extra = null; n.Icon = "v2:physical-slash"; n.Category = "Slashing Damage"; n.TopicTerms = new(){ "Slashing Damage", "Рассекающий урон", "bleed", "bleeding" };
		n = AddNode("own12709", "Slash Damage", NodeSize.Small, Branch.Flesh, new(-460,-3860), new List<Mod>{new(Stat.AilmentBuildPct, 0.16f){Overs = new Subject[]{Subject.Bleeding}}});
		n.Extra = null; n.Icon = "v2:physical-slash"; n.Category = "Slashing Damage"; n.TopicTerms = new(){ "Slashing Damage", "Рассекающий урон", "bleed", "bleeding" };
		// Ragged Edge raises the same stat to 0.4 and adds VsMoving to Overs, matching its
		// "against moving targets" topic term.
		n = AddNode("own12710", "Ragged Edge", NodeSize.Notable, Branch.Flesh, new(-530,-3950), new List<Mod>{new(Stat.AilmentBuildPct, 0.4f){Overs = new Subject[]{Subject.Bleeding, Subject.VsMoving}}});
		n.Extra = null; n.Icon = "v2:physical-slash"; n.Category = "Slashing Damage"; n.TopicTerms = new(){ "Slashing Damage", "Рассекающий урон", "bleed", "bleeding", "against moving targets" };
		n = AddNode("own12711", "Slash Damage", NodeSize.Small, Branch.Flesh, new(-640,-3880), new List<Mod>{new(Stat.AilmentBuildPct, 0.16f){Overs = new Subject[]{Subject.Bleeding}}});
		n.Extra = null; n.Icon = "v2:physical-slash"; n.Category = "Slashing Damage"; n.TopicTerms = new(){ "Slashing Damage", "Рассекающий урон", "bleed", "bleeding" };
		// The keystone uses the (Stat, float)[] overload instead of a Mod list. It passes
		// CritChance and CritNoBonus, each with 1f and no Form, Gates or Overs.
		n = AddNode("own12712", "Precise Calculation", NodeSize.Keystone, Branch.Flesh, new(-660,-3610), new (Stat, float)[]{ (Stat.CritChance, 1f), (Stat.CritNoBonus, 1f) });
		n.Extra = null; n.Icon = "v2m:newtry-keystone-own12712"; n.Category = "Critical Strikes"; n.Tags = new(){ "критический удар", "кейстоун" }; n.TopicTerms = new(){ "Critical Strikes", "Критические удары" };
		// Flesh node with an empty name and no mods. Its Category is an empty string rather than
		// null, so a null test on Category treats it differently from the Toil nodes.
		n = AddNode("own12713", "", NodeSize.Small, Branch.Flesh, new(-690,-3960));
		n.Extra = null; n.Icon = null; n.Category = "";
		n = AddNode("own12714", "own12714", NodeSize.Small, Branch.Toil, new(3774,1382));
		n.Extra = null; n.Icon = null; n.Category = null;
		// Meads small nodes appear three times (own12715, own12721 and own12727), each with the
		// same 0.06 ConsumedBrewEffectPct over Mead.
		n = AddNode("own12715", "Meads", NodeSize.Small, Branch.Steel, new(-3084,2578), new List<Mod>{new(Stat.ConsumedBrewEffectPct, 0.06f){Overs = new Subject[]{Subject.Mead}}});
		n.Extra = null; n.Icon = "v2:mead"; n.Category = "Meads"; n.TopicTerms = new(){ "Meads", "Медовухи", "fermented mead" };
		// The Flesh ailment nodes use a Flat AilmentResistPct of 0.08, gated on Trigger.Dodge and
		// limited to Poisoning. Each sits at the x-mirror of an empty-named Flesh node, for
		// example (690,-3960) against (-690,-3960).
		n = AddNode("own12716", "Ailment Build-up Resistance", NodeSize.Small, Branch.Flesh, new(690,-3960), new List<Mod>{new(Stat.AilmentResistPct, 0.08f){Form = Form.Flat, Gates = new Gate[]{Gate.On(Trigger.Dodge, 3f, Subject.None)}, Overs = new Subject[]{Subject.Poisoning}}});
		n.Extra = null; n.Icon = "v2:poison-defence"; n.Category = "Ailment Resistance"; n.TopicTerms = new(){ "Ailment Resistance", "Сопротивление недугам", "poisoning", "on dodge" };
		n = AddNode("own12717", "own12717", NodeSize.Small, Branch.Toil, new(3084,2578));
		n.Extra = null; n.Icon = null; n.Category = null;
		// The Steel ailment nodes carry a plain 0.04 Flat AilmentResistPct with no gate or
		// subject, half the Flesh value of 0.08.
		n = AddNode("own12718", "Ailment Resistance and Cleansing", NodeSize.Small, Branch.Steel, new(-3774,1382), new List<Mod>{new(Stat.AilmentResistPct, 0.04f){Form = Form.Flat}});
		n.Extra = null; n.Icon = "v2:ailment-res"; n.Category = "Ailment Resistance"; n.TopicTerms = new(){ "Ailment Resistance", "Сопротивление недугам" };
		n = AddNode("own12719", "", NodeSize.Small, Branch.Flesh, new(-630,-4040));
		n.Extra = null; n.Icon = null; n.Category = "";
		n = AddNode("own12720", "own12720", NodeSize.Small, Branch.Toil, new(3814,1474));
		n.Extra = null; n.Icon = null; n.Category = null;
		n = AddNode("own12721", "Meads", NodeSize.Small, Branch.Steel, new(-3184,2566), new List<Mod>{new(Stat.ConsumedBrewEffectPct, 0.06f){Overs = new Subject[]{Subject.Mead}}});
		n.Extra = null; n.Icon = "v2:mead"; n.Category = "Meads"; n.TopicTerms = new(){ "Meads", "Медовухи", "fermented mead" };
		n = AddNode("own12722", "Ailment Build-up Resistance", NodeSize.Small, Branch.Flesh, new(630,-4040), new List<Mod>{new(Stat.AilmentResistPct, 0.08f){Form = Form.Flat, Gates = new Gate[]{Gate.On(Trigger.Dodge, 3f, Subject.None)}, Overs = new Subject[]{Subject.Poisoning}}});
		n.Extra = null; n.Icon = "v2:poison-defence"; n.Category = "Ailment Resistance"; n.TopicTerms = new(){ "Ailment Resistance", "Сопротивление недугам", "poisoning", "on dodge" };
		n = AddNode("own12723", "own12723", NodeSize.Small, Branch.Toil, new(3184,2566));
		n.Extra = null; n.Icon = null; n.Category = null;
		n = AddNode("own12724", "Ailment Resistance and Cleansing", NodeSize.Small, Branch.Steel, new(-3814,1474), new List<Mod>{new(Stat.AilmentResistPct, 0.04f){Form = Form.Flat}});
		n.Extra = null; n.Icon = "v2:ailment-res"; n.Category = "Ailment Resistance"; n.TopicTerms = new(){ "Ailment Resistance", "Сопротивление недугам" };
		n = AddNode("own12725", "", NodeSize.Small, Branch.Flesh, new(-620,-4140));
		n.Extra = null; n.Icon = null; n.Category = "";
		// Unlike the other Toil nodes, own12726 at (3895,1533) has no Steel node at its x-mirror.
		// The neighbouring Meads node own12727 sits at (-3275,2607).
		n = AddNode("own12726", "own12726", NodeSize.Small, Branch.Toil, new(3895,1533));
		n.Extra = null; n.Icon = null; n.Category = null;
		n = AddNode("own12727", "Meads", NodeSize.Small, Branch.Steel, new(-3275,2607), new List<Mod>{new(Stat.ConsumedBrewEffectPct, 0.06f){Overs = new Subject[]{Subject.Mead}}});
		n.Extra = null; n.Icon = "v2:mead"; n.Category = "Meads"; n.TopicTerms = new(){ "Meads", "Медовухи", "fermented mead" };
		// This is the third and last of the dodge-gated Poisoning nodes. Its Icon, Category and
		// TopicTerms match own12716 and own12722.
		n = AddNode("own12728", "Ailment Build-up Resistance", NodeSize.Small, Branch.Flesh, new(620,-4140), new List<Mod>{new(Stat.AilmentResistPct, 0.08f){Form = Form.Flat, Gates = new Gate[]{Gate.On(Trigger.Dodge, 3f, Subject.None)}, Overs = new Subject[]{Subject.Poisoning}}});
		n.Extra = null; n.Icon = "v2:poison-defence"; n.Category = "Ailment Resistance"; n.TopicTerms = new(){ "Ailment Resistance", "Сопротивление недугам", "poisoning", "on dodge" };
	}
}
