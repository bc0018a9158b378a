/*
 * Registers one batch of passive-tree nodes for the static partial CleanTree class. Nodes15 calls
 * Tree.AddNode once per node with an id, display name, size, branch, 2D position and, where
 * present, modifiers. It then fills in the returned node's icon, category and search terms. One
 * local list variable is replaced with a new list before each node that takes modifiers. Many
 * nodes come in pairs placed as mirror images, with the same y and opposite x. Every node
 * registered without modifiers has a null icon, and either an empty name and category or its own
 * id as name with a null category.
 */
using System.Collections.Generic;

namespace PassiveTree;

public static partial class CleanTree
{
	/// <summary>
	/// Runs straight through with no branching and returns nothing. Its effects come from the
	/// Tree.AddNode calls and the property writes on the nodes they return, so each node is fully
	/// configured only once its block has run.
	/// </summary>
	private static void Nodes15()
{
// Declared once but reassigned with a new list before every AddNode call that takes modifiers, so
// no two nodes are handed the same list instance. Calling Add on the previous list instead would
// append to the list object already passed to an earlier node.
List<Mod> mods;
// own9889
{
    // Each ownNNNN brace block is only a local scope, and a block can register more than one node,
    // as this one adds own9889 and own9890.
    mods = new List<Mod>();
    // Lightning resistance of 0.03 in Form.Flat. own9895 and own9901 repeat the same value for
    // Subject.Fire and Subject.Frost, with the same name, icon, category and terms, so the three
    // differ only in element and position.
    mods.Add(new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new[] { Subject.Lightning } });
    var act = Tree.AddNode("own9889", "Elemental Resistances", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(1330f, -980f), mods);
    // Extra is cleared explicitly on every node in this method, including those registered without
    // modifiers.
    act.Extra = null;
    act.Icon = "v2:cold-defence";
    act.Category = "Damage Resistances";
    // Each TopicTerms list pairs an English category name with a Russian one, followed by
    // keywords. This list is identical on all three small resistance nodes.
    act.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "frost" };
    // Uses the AddNode overload without modifiers and gets an empty name and category. Others,
    // such as own9893, use their own id as name and a null category, so code reading these fields
    // sees both forms.
    var act2 = Tree.AddNode("own9890", "", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(184f, 1642f));
    act2.Extra = null;
    act2.Icon = null;
    act2.Category = "";
}
// own9891
{
    mods = new List<Mod>();
    // Melee attack damage at 0.08 with no Form set, unlike the Form.Inc value on the notable
    // own9903. Overs lists both Subject.Melee and Subject.Attack.
    mods.Add(new Mod(Stat.DamagePct, 0.08f, false) { Overs = new[] { Subject.Melee, Subject.Attack } });
    var act3 = Tree.AddNode("own9891", "General Melee", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(-1510f, -950f), mods);
    act3.Extra = null;
    act3.Icon = "v2:alternative";
    act3.Category = "Alternative Attacks";
    act3.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "melee", "in melee", "attack", "with attacks" };
    // A fresh list is built before the second node in this block, so own9891's list keeps only its
    // melee modifier.
    mods = new List<Mod>();
    mods.Add(new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Ranged } });
    // Position (1578, -833) is the x-mirror of the stagger node own9894 at (-1578, -833). own9898
    // and own9900 pair the same way at y -761.
    var act4 = Tree.AddNode("own9892", "Ranged Combat", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(1578f, -833f), mods);
    act4.Extra = null;
    act4.Icon = "v2:projectiles";
    act4.Category = "Projectiles";
    act4.TopicTerms = new List<string> { "Projectiles", "Снаряды", "ranged", "at range" };
}
// own9893
{
    // Registered without modifiers and with its id as display name. Category is null here rather
    // than the empty string used by own9890.
    var act5 = Tree.AddNode("own9893", "own9893", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-68f, 1783f));
    act5.Extra = null;
    act5.Icon = null;
    act5.Category = null;
}
// own9894
{
    mods = new List<Mod>();
    // Stagger build-up of 0.16 on Subject.Staggering. The notables raise this to 0.4 (own9906) and
    // to 0.8 behind a block gate (own9912).
    mods.Add(new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new[] { Subject.Staggering } });
    var act6 = Tree.AddNode("own9894", "Offensive Stagger", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(-1578f, -833f), mods);
    act6.Extra = null;
    act6.Icon = "v2:stagger";
    act6.Category = "Stagger";
    act6.TopicTerms = new List<string> { "Stagger", "Оглушение", "stagger" };
}
// own9895
{
    mods = new List<Mod>();
    // Fire counterpart of own9889: same 0.03 Form.Flat value, same terms, placed at (1510, -950),
    // the x-mirror of own9891.
    mods.Add(new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new[] { Subject.Fire } });
    var act7 = Tree.AddNode("own9895", "Elemental Resistances", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(1510f, -950f), mods);
    act7.Extra = null;
    act7.Icon = "v2:cold-defence";
    act7.Category = "Damage Resistances";
    act7.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "frost" };
    // Position (68, 1783) is the x-mirror of own9893 at (-68, 1783). The modifier-less pairs at y
    // 1681 (own9899/own9902) and y 1743 (own9905/own9908) follow the same pattern.
    var act8 = Tree.AddNode("own9896", "", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(68f, 1783f));
    act8.Extra = null;
    act8.Icon = null;
    act8.Category = "";
}
// own9897
{
    mods = new List<Mod>();
    mods.Add(new Mod(Stat.DamagePct, 0.08f, false) { Overs = new[] { Subject.Melee, Subject.Attack } });
    var act9 = Tree.AddNode("own9897", "General Melee", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(-1410f, -920f), mods);
    act9.Extra = null;
    act9.Icon = "v2:alternative";
    act9.Category = "Alternative Attacks";
    act9.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "melee", "in melee", "attack", "with attacks" };
    mods = new List<Mod>();
    mods.Add(new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Ranged } });
    var act10 = Tree.AddNode("own9898", "Ranged Combat", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(1502f, -761f), mods);
    act10.Extra = null;
    act10.Icon = "v2:projectiles";
    act10.Category = "Projectiles";
    act10.TopicTerms = new List<string> { "Projectiles", "Снаряды", "ranged", "at range" };
}
// own9899
{
    var act11 = Tree.AddNode("own9899", "own9899", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-92f, 1681f));
    act11.Extra = null;
    act11.Icon = null;
    act11.Category = null;
}
// own9900
{
    mods = new List<Mod>();
    mods.Add(new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new[] { Subject.Staggering } });
    var act12 = Tree.AddNode("own9900", "Offensive Stagger", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(-1502f, -761f), mods);
    act12.Extra = null;
    act12.Icon = "v2:stagger";
    act12.Category = "Stagger";
    act12.TopicTerms = new List<string> { "Stagger", "Оглушение", "stagger" };
}
// own9901
{
    mods = new List<Mod>();
    // Frost counterpart of own9889 and own9895, placed at (1410, -920), the x-mirror of own9897.
    mods.Add(new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new[] { Subject.Frost } });
    var act13 = Tree.AddNode("own9901", "Elemental Resistances", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(1410f, -920f), mods);
    act13.Extra = null;
    act13.Icon = "v2:cold-defence";
    act13.Category = "Damage Resistances";
    act13.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "frost" };
    var act14 = Tree.AddNode("own9902", "", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(92f, 1681f));
    act14.Extra = null;
    act14.Icon = null;
    act14.Category = "";
}
// own9903
{
    mods = new List<Mod>();
    // Gives melee attacks both damage at 0.2 and area at 0.1, each marked Form.Inc. The two Overs
    // arrays list the same subjects in opposite order.
    mods.Add(new Mod(Stat.DamagePct, 0.2f, false) { Form = Form.Inc, Overs = new[] { Subject.Melee, Subject.Attack } });
    mods.Add(new Mod(Stat.AreaPct, 0.1f, false) { Form = Form.Inc, Overs = new[] { Subject.Attack, Subject.Melee } });
    var act15 = Tree.AddNode("own9903", "Drengr's Swing", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(-1430f, -1010f), mods);
    act15.Extra = null;
    act15.Icon = "v2:alternative";
    act15.Category = "Alternative Attacks";
    act15.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "melee", "in melee", "attack", "with attacks" };
    mods = new List<Mod>();
    // Ranged damage of 0.15 against 0.06 on the small ranged nodes, with no Form set.
    mods.Add(new Mod(Stat.DamagePct, 0.15f, false) { Overs = new[] { Subject.Ranged } });
    var act16 = Tree.AddNode("own9904", "Sentry's Gaze", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(1590f, -733f), mods);
    act16.Extra = null;
    act16.Icon = "v2:projectiles";
    act16.Category = "Projectiles";
    act16.TopicTerms = new List<string> { "Projectiles", "Снаряды", "ranged", "at range" };
}
// own9905
{
    // Notable-sized node with no modifiers and its id as name. It mirrors own9908 at (160, 1743),
    // which instead uses empty strings.
    var act17 = Tree.AddNode("own9905", "own9905", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(-160f, 1743f));
    act17.Extra = null;
    act17.Icon = null;
    act17.Category = null;
}
// own9906
{
    mods = new List<Mod>();
    // Notable stagger build-up of 0.4, against 0.16 on the small stagger nodes.
    mods.Add(new Mod(Stat.AilmentBuildPct, 0.4f, false) { Overs = new[] { Subject.Staggering } });
    var act18 = Tree.AddNode("own9906", "Ringing Skull", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(-1590f, -733f), mods);
    act18.Extra = null;
    act18.Icon = "v2:stagger";
    act18.Category = "Stagger";
    act18.TopicTerms = new List<string> { "Stagger", "Оглушение", "stagger" };
    // The only node in this method flagged MasteryNotable, with a mastery id string and a list of
    // selectable options.
    act18.MasteryNotable = true;
    act18.MasteryId = "cat:pov:plan-stagger";
    // Each option has its own id and icon, Broken set to false, null Extra, and a single modifier
    // of value 1 on its own stat, MasteryStagger1 or MasteryStagger2.
    act18.Options = new List<NodeOption> { new NodeOption { Name = "Crushing Blow", Id = "o1725", Icon = "v2m:plan-stagger-m-59133c56", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.MasteryStagger1, 1f, false) } }, new NodeOption { Name = "Precise Control", Id = "o1726", Icon = "v2m:plan-stagger-m-f62a8ece", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.MasteryStagger2, 1f, false) } } };
}
// own9907
{
    mods = new List<Mod>();
    // Notable resistance of 0.075 on Subject.Elemental, in Form.Flat like the small per-element
    // nodes at 0.03. own9913 repeats it exactly, and the terms switch the keyword to "elemental".
    mods.Add(new Mod(Stat.ResistancePct, 0.075f, false) { Form = Form.Flat, Overs = new[] { Subject.Elemental } });
    var act19 = Tree.AddNode("own9907", "Traveller's Hide", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(1430f, -1010f), mods);
    act19.Extra = null;
    act19.Icon = "v2:elemental-defence";
    act19.Category = "Damage Resistances";
    act19.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "elemental" };
    var act20 = Tree.AddNode("own9908", "", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(160f, 1743f));
    act20.Extra = null;
    act20.Icon = null;
    act20.Category = "";
}
// own9909
{
    mods = new List<Mod>();
    mods.Add(new Mod(Stat.DamagePct, 0.2f, false) { Overs = new[] { Subject.Melee, Subject.Attack } });
    var act21 = Tree.AddNode("own9909", "Meeting of Blades", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(-1470f, -1200f), mods);
    act21.Extra = null;
    act21.Icon = "v2:alternative";
    act21.Category = "Alternative Attacks";
    act21.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "melee", "in melee", "attack", "with attacks" };
    mods = new List<Mod>();
    // Overs adds Subject.VsFar next to Subject.Ranged, and the search terms add "against distant
    // enemies" to match.
    mods.Add(new Mod(Stat.DamagePct, 0.2f, false) { Overs = new[] { Subject.Ranged, Subject.VsFar } });
    var act22 = Tree.AddNode("own9910", "Beyond the Far Line", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(1774f, -673f), mods);
    act22.Extra = null;
    act22.Icon = "v2:projectiles";
    act22.Category = "Projectiles";
    act22.TopicTerms = new List<string> { "Projectiles", "Снаряды", "ranged", "at range", "against distant enemies" };
}
// own9911
{
    var act23 = Tree.AddNode("own9911", "own9911", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(-304f, 1873f));
    act23.Extra = null;
    act23.Icon = null;
    act23.Category = null;
}
// own9912
{
    mods = new List<Mod>();
    // The 0.8 build-up carries a Gates array holding Gate.On(Trigger.Block, 3f, Subject.None), so
    // the modifier is built with a block trigger. The search terms add "on block" accordingly.
    mods.Add(new Mod(Stat.AilmentBuildPct, 0.8f, false) { Gates = new[] { Gate.On(Trigger.Block, 3f, Subject.None) }, Overs = new[] { Subject.Staggering } });
    var act24 = Tree.AddNode("own9912", "Bell's Blow", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(-1774f, -673f), mods);
    act24.Extra = null;
    act24.Icon = "v2:stagger";
    act24.Category = "Stagger";
    act24.TopicTerms = new List<string> { "Stagger", "Оглушение", "stagger", "on block" };
}
// own9913
{
    mods = new List<Mod>();
    mods.Add(new Mod(Stat.ResistancePct, 0.075f, false) { Form = Form.Flat, Overs = new[] { Subject.Elemental } });
    var act25 = Tree.AddNode("own9913", "Hardened Soul", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(1470f, -1200f), mods);
    act25.Extra = null;
    act25.Icon = "v2:elemental-defence";
    act25.Category = "Damage Resistances";
    act25.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "elemental" };
    // Like own9911 at (-304, 1873), which it mirrors, this node uses its id as name and a null
    // category rather than empty strings.
    var act26 = Tree.AddNode("own9914", "own9914", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(304f, 1873f));
    act26.Extra = null;
    act26.Icon = null;
    act26.Category = null;
}
// own9921
{
    // Uses the AddNode overload that takes a single (Stat, value) tuple instead of a list:
    // Stat.Thorns at 4 on Branch.War. The notable own9933 passes 10 the same way.
    var act27 = Tree.AddNode("own9921", "Thorns", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1810f, -1210f), (Stat.Thorns, 4f));
    act27.Extra = null;
    act27.Icon = "v2:thorns";
    act27.Category = "Thorns";
    // Tags is set only on the Thorns and Food nodes in this method. The other nodes leave it
    // unassigned.
    act27.Tags = new List<string> { "Thorns" };
    act27.TopicTerms = new List<string> { "Thorns", "Шипы" };
    var act28 = Tree.AddNode("own9922", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1953f, -963f));
    act28.Extra = null;
    act28.Icon = null;
    act28.Category = "";
}
// own9923
{
    mods = new List<Mod>();
    // Food power for Subject.OfEitr at 0.08 in Form.Inc, placed on Branch.Last together with the
    // minion resistance nodes.
    mods.Add(new Mod(Stat.FoodPowerPct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.OfEitr } });
    var act29 = Tree.AddNode("own9923", "Eitr from Food", NodeSize.Small, Branch.Last, new UnityEngine.Vector2(-143f, 2173f), mods);
    act29.Extra = null;
    act29.Icon = "v2:food";
    act29.Category = "Food";
    act29.Tags = new List<string> { "Food" };
    act29.TopicTerms = new List<string> { "Food" };
    // This block registers three nodes. Only the first takes modifiers, so the list is not rebuilt
    // for the other two.
    var act30 = Tree.AddNode("own9924", "", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1953f, -963f));
    act30.Extra = null;
    act30.Icon = null;
    act30.Category = "";
    var act31 = Tree.AddNode("own9925", "own9925", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1810f, -1210f));
    act31.Extra = null;
    act31.Icon = null;
    act31.Category = null;
}
// own9926
{
    mods = new List<Mod>();
    // Minion resistance of 0.03 in Form.Flat on Subject.Minion. Its TopicTerms list is the longest
    // here, with several English and Russian keywords.
    mods.Add(new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new[] { Subject.Minion } });
    var act32 = Tree.AddNode("own9926", "Minion Protection", NodeSize.Small, Branch.Last, new UnityEngine.Vector2(143f, 2173f), mods);
    act32.Extra = null;
    act32.Icon = "v2:minions";
    act32.Category = "Minions";
    act32.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
    // Second small Thorns node, identical to own9921 except for its id and position.
    var act33 = Tree.AddNode("own9927", "Thorns", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1840f, -1340f), (Stat.Thorns, 4f));
    act33.Extra = null;
    act33.Icon = "v2:thorns";
    act33.Category = "Thorns";
    act33.Tags = new List<string> { "Thorns" };
    act33.TopicTerms = new List<string> { "Thorns", "Шипы" };
    var act34 = Tree.AddNode("own9928", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(2080f, -923f));
    act34.Extra = null;
    act34.Icon = null;
    act34.Category = "";
}
// own9929
{
    mods = new List<Mod>();
    mods.Add(new Mod(Stat.FoodPowerPct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.OfEitr } });
    var act35 = Tree.AddNode("own9929", "Eitr from Food", NodeSize.Small, Branch.Last, new UnityEngine.Vector2(-240f, 2263f), mods);
    act35.Extra = null;
    act35.Icon = "v2:food";
    act35.Category = "Food";
    act35.Tags = new List<string> { "Food" };
    act35.TopicTerms = new List<string> { "Food" };
    var act36 = Tree.AddNode("own9930", "", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2080f, -923f));
    act36.Extra = null;
    act36.Icon = null;
    act36.Category = "";
    var act37 = Tree.AddNode("own9931", "own9931", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1839f, -1340f));
    act37.Extra = null;
    act37.Icon = null;
    act37.Category = null;
}
// own9932
{
    mods = new List<Mod>();
    mods.Add(new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new[] { Subject.Minion } });
    // Repeats own9926 exactly at (241, 2263), across the vertical axis from the food node own9929
    // at (-240, 2263).
    var act38 = Tree.AddNode("own9932", "Minion Protection", NodeSize.Small, Branch.Last, new UnityEngine.Vector2(241f, 2263f), mods);
    act38.Extra = null;
    act38.Icon = "v2:minions";
    act38.Category = "Minions";
    act38.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
    // Notable Thorns node at value 10 through the tuple overload, sharing icon, category, tags and
    // terms with the small Thorns nodes.
    var act39 = Tree.AddNode("own9933", "Forged Thorns", NodeSize.Notable, Branch.War, new UnityEngine.Vector2(-1760f, -1290f), (Stat.Thorns, 10f));
    act39.Extra = null;
    act39.Icon = "v2:thorns";
    act39.Category = "Thorns";
    act39.Tags = new List<string> { "Thorns" };
    act39.TopicTerms = new List<string> { "Thorns", "Шипы" };
    // Notable-sized node on Branch.Wind with no modifiers, an empty name and an empty category.
    var act40 = Tree.AddNode("own9934", "", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(1997f, -879f));
    act40.Extra = null;
    act40.Icon = null;
    act40.Category = "";
}
}
}
