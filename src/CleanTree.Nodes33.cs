/*
 * Registers one batch of passive-tree nodes across the War, Wind and Eitr branches. Each node is
 * added with AddNode, and then its display and search data are filled in. A single local holds the
 * node just added, so each block's property writes must follow its own AddNode call and come
 * before the next one, or they land on the wrong node. Three notables also get a mastery id and a
 * list of selectable NodeOption entries with their own mods. The batch covers the ids own10696
 * through own10735, forty nodes in all.
 */
using System;
using System.Collections.Generic;
using static PassiveTree.Tree;
using Vector2 = UnityEngine.Vector2;
namespace PassiveTree {
public static partial class CleanTree {
/// <summary>
/// Takes no input and returns nothing. Its whole effect is the AddNode calls and the property
/// writes on the nodes they return.
/// </summary>
private static void Nodes33() {
// Reused for every node in the batch. Once it is reassigned, the previous node can no longer be
// reached from here, which is why each block is finished before the next AddNode.
Node node;

node = AddNode("own10696","Thorns",NodeSize.Small,Branch.War,new Vector2(-3005,-864),new[]{(Stat.Thorns,4f)});
// Extra is assigned null explicitly on every node in the batch, so whatever AddNode may have
// stored there is overwritten.
node.Extra = null;
node.Icon = "v2:thorns";
node.Category = "Thorns";
// TopicTerms mixes English and Russian search terms. Nodes of one category repeat the same base
// list, and words such as the trigger name are appended when the node has a gated mod.
node.TopicTerms = new List<string>{"Thorns","Шипы"};

// Gate.On is passed the trigger, 3f and Subject.None. Every Gate.On call in this batch follows
// that pattern except the one in Oak's Wrath, which passes Subject.Clubs.
node = AddNode("own10697","Movement and Stamina",NodeSize.Small,Branch.Wind,new Vector2(2251,-2170),new List<Mod>{new Mod(Stat.MoveSpeedPct,0.04f,false){Gates = new Gate[]{Gate.On(Trigger.Evade,3f,Subject.None)}}});
node.Extra = null;
node.Icon = "v2:movement";
node.Category = "Movement";
node.TopicTerms = new List<string>{"Movement","Передвижение","on evade","при пассивном уклонении"};

// One mod lists three subjects in Overs, covering Burning, Chill and Shock at once. own10704
// repeats this exact mod at a different position.
node = AddNode("own10698","Elemental Build-up",NodeSize.Small,Branch.Eitr,new Vector2(754,3034),new List<Mod>{new Mod(Stat.AilmentBuildPct,0.16f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Burning,Subject.Chill,Subject.Shock}}});
node.Extra = null;
// Icon stays null on all three Elemental Ailments nodes even though they have a category; every
// other named category in the batch gets an icon key.
node.Icon = null;
node.Category = "Elemental Ailments";
node.TopicTerms = new List<string>{"Elemental Ailments","Стихийные недуги","burning","горение","chill","shock"};

// The only mod here raises AilmentBuildPct over Subject.Corrosion and sets no Form, so it keeps
// whatever Form the Mod constructor leaves.
node = AddNode("own10699","Blunt Damage",NodeSize.Small,Branch.War,new Vector2(-2093,-2016),new List<Mod>{new Mod(Stat.AilmentBuildPct,0.16f,false){Overs = new Subject[]{Subject.Corrosion}}});
node.Extra = null;
node.Icon = "v2:physical-blunt";
node.Category = "Blunt Damage";
node.TopicTerms = new List<string>{"Blunt Damage","Дробящий урон","armour break"};

// 0.03f is the small-node step. The Elusive Footwork notable uses 0.075f on the same stat, which
// is 0.03 × 2.5.
node = AddNode("own10700","Evasion Rating",NodeSize.Small,Branch.Wind,new Vector2(2792,-805),new List<Mod>{new Mod(Stat.EvasionRatingPct,0.03f,false){Form = Form.Inc}});
node.Extra = null;
node.Icon = "v2:evasion";
node.Category = "Evasion";
node.TopicTerms = new List<string>{"Evasion","Пассивное уклонение"};

// An empty pair array gives this node no mods. Its display name is its own id, and it gets no
// Icon, no Category and no TopicTerms.
node = AddNode("own10701","own10701",NodeSize.Small,Branch.Eitr,new Vector2(-699,2821),Array.Empty<(Stat,float)>());
node.Extra = null;
node.Icon = null;
node.Category = null;

// Sits at (-2792,-805), the x-mirror of the Wind evasion node own10700 at (2792,-805). Several
// other War/Wind pairs in the batch mirror the same way.
node = AddNode("own10702","Thorns",NodeSize.Small,Branch.War,new Vector2(-2792,-805),new List<Mod>{new Mod(Stat.Thorns,0.08f,false){Form = Form.Inc}});
node.Extra = null;
node.Icon = "v2:thorns";
node.Category = "Thorns";
node.TopicTerms = new List<string>{"Thorns","Шипы"};

// Crit-gated movement bonus of 0.05f. Moment for Pursuit uses the same gate with 0.125f, that is
// 0.05 × 2.5.
node = AddNode("own10703","Seize the Moment",NodeSize.Small,Branch.Wind,new Vector2(2093,-2015),new List<Mod>{new Mod(Stat.MoveSpeedPct,0.05f,false){Gates = new Gate[]{Gate.On(Trigger.Crit,3f,Subject.None)}}});
node.Extra = null;
node.Icon = "v2:movement";
node.Category = "Movement";
node.TopicTerms = new List<string>{"Movement","Передвижение","on crit"};

node = AddNode("own10704","Elemental Build-up",NodeSize.Small,Branch.Eitr,new Vector2(699,2820),new List<Mod>{new Mod(Stat.AilmentBuildPct,0.16f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Burning,Subject.Chill,Subject.Shock}}});
node.Extra = null;
node.Icon = null;
node.Category = "Elemental Ailments";
node.TopicTerms = new List<string>{"Elemental Ailments","Стихийные недуги","burning","горение","chill","shock"};

// Both mods share the same Block gate but target different subjects: 0.3f damage over Blunt, and
// 0.8f build-up over Corrosion. The 0.8f is five times the 0.16f of the small Blunt node own10699.
node = AddNode("own10705","Bone Beneath Iron",NodeSize.Notable,Branch.War,new Vector2(-2174,-2100),new List<Mod>{
new Mod(Stat.DamagePct,0.3f,false){Gates = new Gate[]{Gate.On(Trigger.Block,3f,Subject.None)},Overs = new Subject[]{Subject.Blunt}},
new Mod(Stat.AilmentBuildPct,0.8f,false){Gates = new Gate[]{Gate.On(Trigger.Block,3f,Subject.None)},Overs = new Subject[]{Subject.Corrosion}}});
node.Extra = null;
node.Icon = "v2:physical-blunt";
node.Category = "Blunt Damage";
node.TopicTerms = new List<string>{"Blunt Damage","Дробящий урон","blunt","on block","armour break"};
// MasteryId and Options are set on only three nodes here: this one, Two Steady Hands and Oak's
// Wrath. The other notables set MasteryNotable alone or not at all.
node.MasteryNotable = true;
node.MasteryId = "cat:pov:plan-blunt";
// Each NodeOption carries its own Id, icon key and Mod list, separate from the node's own mods.
// Broken is false and Extra is null on every option in this batch. In the first option both mods
// share the NextHitAfterParry gate, and only the second passes true as the third Mod argument,
// alongside a negative value.
node.Options = new List<NodeOption>{
new NodeOption{Name = "Ember of the Maul",Id = "o1861",Icon = "v2m:plan-blunt-m-b425a864",Broken = false,Extra = null,Mods = new List<Mod>{
new Mod(Stat.GainAsExtra,0.27f,false){Form = Form.Inc,Gates = new Gate[]{new Gate(Condition.NextHitAfterParry,0f)},Overs = new Subject[]{Subject.Blunt,Subject.Fire}},
new Mod(Stat.AilmentBuildPct,-0.45f,true){Gates = new Gate[]{new Gate(Condition.NextHitAfterParry,0f)},Overs = new Subject[]{Subject.Staggering}}}},
new NodeOption{Name = "Split the Blow",Id = "o1862",Icon = "v2m:plan-blunt-m-9e9ab4a9",Broken = false,Extra = null,Mods = new List<Mod>{
new Mod(Stat.Conversion,0.5f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Blunt,Subject.Slashing}}}}
};

// Sets MasteryNotable without a MasteryId or Options, as do own10707 and Lingering Afflictions.
node = AddNode("own10706","Elusive Footwork",NodeSize.Notable,Branch.Wind,new Vector2(2906,-833),new List<Mod>{new Mod(Stat.EvasionRatingPct,0.075f,false){Form = Form.Inc}});
node.Extra = null;
node.Icon = "v2:evasion";
node.Category = "Evasion";
node.TopicTerms = new List<string>{"Evasion","Пассивное уклонение"};
node.MasteryNotable = true;

// Notable counterpart of the empty own10701: no mods, its id as its name, no Icon and no Category,
// yet still flagged MasteryNotable.
node = AddNode("own10707","own10707",NodeSize.Notable,Branch.Eitr,new Vector2(-732,2933),Array.Empty<(Stat,float)>());
node.Extra = null;
node.Icon = null;
node.Category = null;
node.MasteryNotable = true;

// From and Per tie this 0.0625f amount to AffixSource.Armour with a Per of 20f. No other mod in
// the batch sets these fields, and "current armour" is added to TopicTerms to match.
node = AddNode("own10708","Iron Briar",NodeSize.Notable,Branch.War,new Vector2(-2906,-833),new List<Mod>{new Mod(Stat.Thorns,0.0625f,false){From = AffixSource.Armour,Per = 20f}});
node.Extra = null;
node.Icon = "v2:thorns";
node.Category = "Thorns";
node.TopicTerms = new List<string>{"Thorns","Шипы","current armour"};

// Shares the Crit gate and movement icon with Seize the Moment but, unlike Elusive Footwork,
// carries no MasteryNotable flag.
node = AddNode("own10709","Moment for Pursuit",NodeSize.Notable,Branch.Wind,new Vector2(2174,-2100),new List<Mod>{new Mod(Stat.MoveSpeedPct,0.125f,false){Gates = new Gate[]{Gate.On(Trigger.Crit,3f,Subject.None)}}});
node.Extra = null;
node.Icon = "v2:movement";
node.Category = "Movement";
node.TopicTerms = new List<string>{"Movement","Передвижение","on crit"};

// The 0.4f build-up is 2.5 times the 0.16f on the small Elemental Ailments nodes. The second mod
// adds ailment duration over the same three subjects.
node = AddNode("own10710","Lingering Afflictions",NodeSize.Notable,Branch.Eitr,new Vector2(732,2933),new List<Mod>{
new Mod(Stat.AilmentBuildPct,0.4f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Burning,Subject.Chill,Subject.Shock}},
new Mod(Stat.AilmentDurationPct,0.15f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Burning,Subject.Chill,Subject.Shock}}});
node.Extra = null;
node.Icon = null;
node.Category = "Elemental Ailments";
node.TopicTerms = new List<string>{"Elemental Ailments","Стихийные недуги","burning","горение","chill","shock"};
node.MasteryNotable = true;

// The damage bonus applies over TwoHanded and Melee, while the cost reduction applies over
// TwoHanded and Attack. CostPct is negative yet passes false as the third argument, so that flag
// does not simply follow the sign.
node = AddNode("own10711","Two-Handed Melee Weapons",NodeSize.Small,Branch.War,new Vector2(-2450,-2670),new List<Mod>{
new Mod(Stat.DamagePct,0.06f,false){Overs = new Subject[]{Subject.TwoHanded,Subject.Melee}},
new Mod(Stat.CostPct,-0.04f,false){Overs = new Subject[]{Subject.TwoHanded,Subject.Attack}}});
node.Extra = null;
node.Icon = "v2:twohanded";
node.Category = "Two-Handed Weapons";
node.TopicTerms = new List<string>{"Two-Handed Weapons","Двуручное оружие","two-handed","with two-handed weapons","melee","in melee","attack","with attacks"};

// Same two-mod shape as the War-side Clubs node, DamagePct plus an Inc CritChance of 0.12f, placed
// at (3537,-787) opposite Clubs at (-3537,-787).
node = AddNode("own10712","Fists and Unarmed",NodeSize.Small,Branch.Wind,new Vector2(3537,-787),new List<Mod>{
new Mod(Stat.DamagePct,0.08f,false){Overs = new Subject[]{Subject.Fists}},
new Mod(Stat.CritChance,0.12f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Fists}}});
node.Extra = null;
node.Icon = "v2:fists";
node.Category = "Fists";
node.TopicTerms = new List<string>{"Fists","Кулаки","unarmed","with fists"};

// Among the small Shock nodes, only this one has the Flat StunChance mod and sets Tags. own10719
// and own10725 keep just the build-up mod.
node = AddNode("own10713","Shock",NodeSize.Small,Branch.Eitr,new Vector2(-1087,3457),new List<Mod>{
new Mod(Stat.StunChance,0.02f,false){Form = Form.Flat,Overs = new Subject[]{Subject.Shock}},
new Mod(Stat.AilmentBuildPct,0.16f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Shock,Subject.VsWet}}});
node.Extra = null;
node.Icon = "v2:shock";
node.Category = "Lightning and Shock";
node.Tags = new List<string>{"shock"};
node.TopicTerms = new List<string>{"Lightning and Shock","Молния и шок","shock","against wet targets"};

node = AddNode("own10714","Clubs",NodeSize.Small,Branch.War,new Vector2(-3537,-787),new List<Mod>{
new Mod(Stat.CritChance,0.12f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Clubs}},
new Mod(Stat.DamagePct,0.05f,false){Overs = new Subject[]{Subject.Clubs}}});
node.Extra = null;
node.Icon = "v2:weapon-clubs";
node.Category = "Clubs";
node.TopicTerms = new List<string>{"Clubs","Дубины","club","with clubs"};

// An empty pair array leaves this node with no mods. Name and Category are assigned "" instead of
// null, and own10721, own10727 and the notable own10733 follow the same pattern.
node = AddNode("own10715","",NodeSize.Small,Branch.Wind,new Vector2(2450,-2670),Array.Empty<(Stat,float)>());
node.Extra = null;
node.Icon = null;
node.Category = "";

// The spell cost reduction appears only on this first Spirit node; own10722 and own10728 keep just
// the 0.06f Inc damage mod. Every Spirit node sets both Tags and TopicTerms to the single term
// "Spirit Damage".
node = AddNode("own10716","Spirit Damage",NodeSize.Small,Branch.Eitr,new Vector2(1087,3457),new List<Mod>{
new Mod(Stat.CostPct,-0.03f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Spell}},
new Mod(Stat.DamagePct,0.06f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Spirit}}});
node.Extra = null;
node.Icon = "v2:spirit";
node.Category = "Spirit Damage";
node.Tags = new List<string>{"Spirit Damage"};
node.TopicTerms = new List<string>{"Spirit Damage"};

// Cost-only variant of own10711. The two-handed small nodes step along x by 50 each, from -2450
// through -2400 to -2350, toward the notable at -2250.
node = AddNode("own10717","Two-handed Melee Weapons",NodeSize.Small,Branch.War,new Vector2(-2400,-2550),new List<Mod>{new Mod(Stat.CostPct,-0.04f,false){Overs = new Subject[]{Subject.TwoHanded,Subject.Attack}}});
node.Extra = null;
node.Icon = "v2:twohanded";
node.Category = "Two-Handed Weapons";
node.TopicTerms = new List<string>{"Two-Handed Weapons","Двуручное оружие","two-handed","with two-handed weapons","attack","with attacks"};

node = AddNode("own10718","Fists and Unarmed",NodeSize.Small,Branch.Wind,new Vector2(3408,-803),new List<Mod>{new Mod(Stat.CritChance,0.12f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Fists}}});
node.Extra = null;
node.Icon = "v2:fists";
node.Category = "Fists";
node.TopicTerms = new List<string>{"Fists","Кулаки","unarmed","with fists"};

node = AddNode("own10719","Shock",NodeSize.Small,Branch.Eitr,new Vector2(-1008,3353),new List<Mod>{new Mod(Stat.AilmentBuildPct,0.16f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Shock,Subject.VsWet}}});
node.Extra = null;
node.Icon = "v2:shock";
node.Category = "Lightning and Shock";
node.TopicTerms = new List<string>{"Lightning and Shock","Молния и шок","shock","against wet targets"};

node = AddNode("own10720","Clubs",NodeSize.Small,Branch.War,new Vector2(-3408,-803),new List<Mod>{new Mod(Stat.DamagePct,0.05f,false){Overs = new Subject[]{Subject.Clubs}}});
node.Extra = null;
node.Icon = "v2:weapon-clubs";
node.Category = "Clubs";
node.TopicTerms = new List<string>{"Clubs","Дубины","club","with clubs"};

node = AddNode("own10721","",NodeSize.Small,Branch.Wind,new Vector2(2399,-2550),Array.Empty<(Stat,float)>());
node.Extra = null;
node.Icon = null;
node.Category = "";

node = AddNode("own10722","Spirit Damage",NodeSize.Small,Branch.Eitr,new Vector2(1009,3353),new List<Mod>{new Mod(Stat.DamagePct,0.06f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Spirit}}});
node.Extra = null;
node.Icon = "v2:spirit";
node.Category = "Spirit Damage";
node.Tags = new List<string>{"Spirit Damage"};
node.TopicTerms = new List<string>{"Spirit Damage"};

node = AddNode("own10723","Two-handed Melee Weapons",NodeSize.Small,Branch.War,new Vector2(-2350,-2450),new List<Mod>{new Mod(Stat.CostPct,-0.04f,false){Overs = new Subject[]{Subject.TwoHanded,Subject.Attack}}});
node.Extra = null;
node.Icon = "v2:twohanded";
node.Category = "Two-Handed Weapons";
node.TopicTerms = new List<string>{"Two-Handed Weapons","Двуручное оружие","two-handed","with two-handed weapons","attack","with attacks"};

node = AddNode("own10724","Fists and Unarmed",NodeSize.Small,Branch.Wind,new Vector2(3297,-810),new List<Mod>{new Mod(Stat.CritChance,0.12f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Fists}}});
node.Extra = null;
node.Icon = "v2:fists";
node.Category = "Fists";
node.TopicTerms = new List<string>{"Fists","Кулаки","unarmed","with fists"};

node = AddNode("own10725","Shock",NodeSize.Small,Branch.Eitr,new Vector2(-947,3260),new List<Mod>{new Mod(Stat.AilmentBuildPct,0.16f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Shock,Subject.VsWet}}});
node.Extra = null;
node.Icon = "v2:shock";
node.Category = "Lightning and Shock";
node.TopicTerms = new List<string>{"Lightning and Shock","Молния и шок","shock","against wet targets"};

node = AddNode("own10726","Clubs",NodeSize.Small,Branch.War,new Vector2(-3297,-810),new List<Mod>{new Mod(Stat.DamagePct,0.05f,false){Overs = new Subject[]{Subject.Clubs}}});
node.Extra = null;
node.Icon = "v2:weapon-clubs";
node.Category = "Clubs";
node.TopicTerms = new List<string>{"Clubs","Дубины","club","with clubs"};

node = AddNode("own10727","",NodeSize.Small,Branch.Wind,new Vector2(2350,-2450),Array.Empty<(Stat,float)>());
node.Extra = null;
node.Icon = null;
node.Category = "";

node = AddNode("own10728","Spirit Damage",NodeSize.Small,Branch.Eitr,new Vector2(947,3260),new List<Mod>{new Mod(Stat.DamagePct,0.06f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Spirit}}});
node.Extra = null;
node.Icon = "v2:spirit";
node.Category = "Spirit Damage";
node.Tags = new List<string>{"Spirit Damage"};
node.TopicTerms = new List<string>{"Spirit Damage"};

// The -0.1f Inc cost mod is 2.5 times the -0.04f on the small two-handed nodes. A second mod adds
// a Flat 15f to AttrMight.
node = AddNode("own10729","Two Steady Hands",NodeSize.Notable,Branch.War,new Vector2(-2250,-2390),new List<Mod>{
new Mod(Stat.CostPct,-0.1f,false){Form = Form.Inc,Overs = new Subject[]{Subject.TwoHanded,Subject.Attack}},
new Mod(Stat.AttrMight,15f,false){Form = Form.Flat}});
node.Extra = null;
node.Icon = "v2:twohanded";
node.Category = "Two-Handed Weapons";
node.TopicTerms = new List<string>{"Two-Handed Weapons","Двуручное оружие","two-handed","with two-handed weapons","attack","with attacks"};
node.MasteryNotable = true;
node.MasteryId = "cat:pov:plan-twohand";
// The single option's two mods both require Condition.OffHandFree but cover different attacks:
// knockback over AltAttack, and a negative attack speed, flagged true, over PrimaryAttack.
node.Options = new List<NodeOption>{
new NodeOption{Name = "Пустая вторая рука",Id = "o1898",Icon = "v2m:plan-twohand-m-56d16c99",Broken = false,Extra = null,Mods = new List<Mod>{
new Mod(Stat.KnockbackPct,0.15f,false){Form = Form.Inc,Gates = new Gate[]{new Gate(Condition.OffHandFree,0f)},Overs = new Subject[]{Subject.TwoHanded,Subject.AltAttack}},
new Mod(Stat.AttackSpeedPct,-0.075f,true){Gates = new Gate[]{new Gate(Condition.OffHandFree,0f)},Overs = new Subject[]{Subject.TwoHanded,Subject.PrimaryAttack}}}}
};

// Both mods are 0.3f Inc over Fists, so its crit value is 2.5 times the 0.12f on the small Fists
// nodes. It carries no MasteryNotable flag.
node = AddNode("own10730","Wolf's Grasp",NodeSize.Notable,Branch.Wind,new Vector2(3195,-754),new List<Mod>{
new Mod(Stat.CritChance,0.3f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Fists}},
new Mod(Stat.BackstabPct,0.3f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Fists}}});
node.Extra = null;
node.Icon = "v2:fists";
node.Category = "Fists";
node.TopicTerms = new List<string>{"Fists","Кулаки","unarmed","with fists"};

// Repeats the shock build-up mod at 0.4f, which is 0.16 × 2.5, and sets Tags as own10713 does.
node = AddNode("own10731","Storm's Tremor",NodeSize.Notable,Branch.Eitr,new Vector2(-945,3144),new List<Mod>{new Mod(Stat.AilmentBuildPct,0.4f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Shock,Subject.VsWet}}});
node.Extra = null;
node.Icon = "v2:shock";
node.Category = "Lightning and Shock";
node.Tags = new List<string>{"shock"};
node.TopicTerms = new List<string>{"Lightning and Shock","Молния и шок","shock","against wet targets"};

// The AreaPct mod is the only one in the batch whose gate names a subject, Subject.Clubs, which
// its Overs also lists. The other two mods are ungated.
node = AddNode("own10732","Oak's Wrath",NodeSize.Notable,Branch.War,new Vector2(-3195,-754),new List<Mod>{
new Mod(Stat.DamagePct,0.125f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Clubs}},
new Mod(Stat.AreaPct,0.15f,false){Form = Form.Inc,Gates = new Gate[]{Gate.On(Trigger.Stagger,3f,Subject.Clubs)},Overs = new Subject[]{Subject.Clubs}},
new Mod(Stat.KnockbackPct,0.1f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Clubs}}});
node.Extra = null;
node.Icon = "v2:weapon-clubs";
node.Category = "Clubs";
node.TopicTerms = new List<string>{"Clubs","Дубины","club","with clubs","on stagger"};
node.MasteryNotable = true;
node.MasteryId = "cat:pov:plan-clubs";
// Offers three options: a conversion over Blunt, Fire and Clubs; a single MasteryClubs2 mod of 1f
// with no Overs; and a Flat AftershockChance of 1f over Clubs and ChargedAttack.
node.Options = new List<NodeOption>{
new NodeOption{Name = "Искрящаяся дубина",Id = "o2450",Icon = "v2m:plan-clubs-m-609d5fb6",Broken = false,Extra = null,Mods = new List<Mod>{
new Mod(Stat.Conversion,0.5f,false){Overs = new Subject[]{Subject.Blunt,Subject.Fire,Subject.Clubs}}}},
new NodeOption{Name = "Точный обух",Id = "o2451",Icon = "v2m:plan-clubs-m-7d81c6c4",Broken = false,Extra = null,Mods = new List<Mod>{
new Mod(Stat.MasteryClubs2,1f,false)}},
new NodeOption{Name = "Rumbling Charge",Id = "o2452",Icon = "v2m:newtry-RumblingCharge",Broken = false,Extra = null,Mods = new List<Mod>{
new Mod(Stat.AftershockChance,1f,false){Form = Form.Flat,Overs = new Subject[]{Subject.Clubs,Subject.ChargedAttack}}}}
};

// Notable with no mods and no MasteryNotable flag, unlike the empty Eitr notable own10707.
node = AddNode("own10733","",NodeSize.Notable,Branch.Wind,new Vector2(2250,-2390),Array.Empty<(Stat,float)>());
node.Extra = null;
node.Icon = null;
node.Category = "";

node = AddNode("own10734","Spirit Within Steel",NodeSize.Notable,Branch.Eitr,new Vector2(945,3144),new List<Mod>{
new Mod(Stat.DamagePct,0.15f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Spirit}},
new Mod(Stat.GainAsExtra,0.15f,false){Form = Form.Inc,Overs = new Subject[]{Subject.Spirit}}});
node.Extra = null;
node.Icon = "v2:spirit";
node.Category = "Spirit Damage";
node.Tags = new List<string>{"Spirit Damage"};
node.TopicTerms = new List<string>{"Spirit Damage"};

// Last node of the batch. It repeats own10711's two mods exactly and sits at (-2120,-2440), beside
// the Two Steady Hands notable at (-2250,-2390).
node = AddNode("own10735","Two-Handed Melee Weapons",NodeSize.Small,Branch.War,new Vector2(-2120,-2440),new List<Mod>{
new Mod(Stat.DamagePct,0.06f,false){Overs = new Subject[]{Subject.TwoHanded,Subject.Melee}},
new Mod(Stat.CostPct,-0.04f,false){Overs = new Subject[]{Subject.TwoHanded,Subject.Attack}}});
node.Extra = null;
node.Icon = "v2:twohanded";
node.Category = "Two-Handed Weapons";
node.TopicTerms = new List<string>{"Two-Handed Weapons","Двуручное оружие","two-handed","with two-handed weapons","melee","in melee","attack","with attacks"};
}
}
}
