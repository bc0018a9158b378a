/*
 * Creates one batch of passive-tree nodes by calling Tree.AddNode for each node and then writing
 * display and lookup properties onto the node object it returns. Each node belongs to Branch.War,
 * Branch.Wind or Branch.Eitr. Most War nodes have a Wind counterpart at the mirrored X coordinate,
 * and Eitr nodes pair up across x = 0. Four notables are turned into mastery notables and get
 * option lists. One of those lists is built first in movementOptions and attached later. Several
 * nodes are created with an empty name, no stats and a null icon.
 */
using System.Collections.Generic;
using UnityEngine;
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no input and returns nothing. Its whole effect is the AddNode calls plus the
        /// property writes on each returned node. The locals only keep each node in reach for those
        /// writes, and movementOptions is the only local read again later.
        /// </summary>
        private static void Nodes26()
        {
    // Has four options, each carrying a single Mod. The third is an Inc mod of 0.5 on MoveSpeedPct
    // gated on Condition.Encumbered. The fourth has no Icon, uses a Flat MasterySlot mod and
    // carries an Extra text. It must be declared before own10372 assigns it as Options, or that
    // line would not compile.
    var movementOptions = new List<NodeOption> { new NodeOption { Name = "Поднять импульс", Id = "o2415", Icon = "v2m:newtry-JumpFromSprint", Mods = new List<Mod> { new Mod(Stat.JumpFromSprint, 1f, false) } }, new NodeOption { Name = "Набрать ход", Id = "o2416", Icon = "v2m:newtry-SprintGuard", Mods = new List<Mod> { new Mod(Stat.SprintGuard, 1f, false) } }, new NodeOption { Name = "Идти с ношей", Id = "o2417", Icon = "v2m:newtry-MoveSpeedPct", Mods = new List<Mod> { new Mod(Stat.MoveSpeedPct, 0.5f, false) { Form = Form.Inc, Gates = new Gate[] { new Gate(Condition.Encumbered, 0f) } } } }, new NodeOption { Name = "◇ Свободный вариант 1", Id = "o2418", Mods = new List<Mod> { new Mod(Stat.MasterySlot, 1f, false) { Form = Form.Flat } }, Extra = "Резерв темы. Игрового эффекта пока нет." } };
    // The same pattern repeats for every node below: the id string equals the variable name, then
    // come the display name, size, branch, position and the mod list. The lines that follow set
    // Extra, Icon, Category and TopicTerms. This small node gives 0.09 BlockPowerPct while
    // ShieldUp holds, and the Raised Guard notable gives 0.225 under the same gate, which is 2.5
    // times as much.
    var own10369 = Tree.AddNode("own10369", "Shield Guard", NodeSize.Small, Branch.Wind, new Vector2(1600, -1620), new List<Mod> { new Mod(Stat.BlockPowerPct, 0.09f, false) { Gates = new Gate[] { new Gate(Condition.ShieldUp, 0f) } } });
    // Extra is set to null right after creation on every node in this method, so any value AddNode
    // put there is overwritten.
    own10369.Extra = null;
    own10369.Icon = "v2:block";
    own10369.Category = "Blocking";
    // TopicTerms pairs the English category name with its Russian counterpart. Where the mod has a
    // gate, it adds a phrase for that gate, here "while shield raised".
    own10369.TopicTerms = new List<string> { "Blocking", "Блокирование", "while shield raised" };
    // Uses Form.Flat, and Overs limits the mod to Subject.Lightning. The Storm Spear notable at
    // (550, 2107) gives 0.12 of the same stat, three times this 0.04.
    var own10370 = Tree.AddNode("own10370", "Lightning Penetration", NodeSize.Small, Branch.Eitr, new Vector2(603, 2196), new List<Mod> { new Mod(Stat.PenetrationPct, 0.04f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Lightning } } });
    own10370.Extra = null;
    own10370.Icon = "v2:shock";
    own10370.Category = "Lightning and Shock";
    own10370.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "lightning" };
    // Gives 0.2 StaggerResistPct only under LowStamina. It sits at (-1550, -1530), the X-mirror of
    // the Wind notable Raised Guard at (1550, -1530).
    var own10371 = Tree.AddNode("own10371", "On the Last Breath", NodeSize.Notable, Branch.War, new Vector2(-1550, -1530), new List<Mod> { new Mod(Stat.StaggerResistPct, 0.2f, false) { Gates = new Gate[] { new Gate(Condition.LowStamina, 0f) } } });
    own10371.Extra = null;
    own10371.Icon = "v2:stamina";
    own10371.Category = "Stamina";
    own10371.TopicTerms = new List<string> { "Stamina", "Стамина", "at low stamina" };
    // Unlike the condition gates elsewhere, this gate is built with Gate.On from Trigger.Evade, an
    // argument of 3 and Subject.None. Its War counterpart, Steady Tread, sits at the mirrored
    // position (-2100, -577).
    var own10372 = Tree.AddNode("own10372", "Step Beyond the Blow", NodeSize.Notable, Branch.Wind, new Vector2(2100, -577), new List<Mod> { new Mod(Stat.MoveSpeedPct, 0.1f, false) { Gates = new Gate[] { Gate.On(Trigger.Evade, 3f, Subject.None) } } });
    own10372.Extra = null;
    own10372.Icon = "v2:movement";
    own10372.Category = "Movement";
    own10372.TopicTerms = new List<string> { "Movement", "Передвижение", "on evade", "при пассивном уклонении" };
    // A mastery notable needs three writes: MasteryNotable, MasteryId and Options. This node
    // receives the movementOptions list object itself, so any change to that list shows up here.
    own10372.MasteryNotable = true;
    own10372.MasteryId = "cat:pov:mastery-movement";
    own10372.Options = movementOptions;
    // Both mods are gated on Airborne and both use Form.Inc. DamagePct gets +0.6, and CostPct gets
    // a negative value of -0.3. Each mod builds its own Gate array rather than sharing one.
    var own10373 = Tree.AddNode("own10373", "Fray Above the Ground", NodeSize.Notable, Branch.Eitr, new Vector2(-550, 2107), new List<Mod> { new Mod(Stat.DamagePct, 0.6f, false) { Form = Form.Inc, Gates = new Gate[] { new Gate(Condition.Airborne, 0f) } }, new Mod(Stat.CostPct, -0.3f, false) { Form = Form.Inc, Gates = new Gate[] { new Gate(Condition.Airborne, 0f) } } });
    own10373.Extra = null;
    own10373.Icon = "v2:air";
    own10373.Category = "Airborne";
    own10373.Tags = new List<string> { "В воздухе" };
    own10373.TopicTerms = new List<string> { "Airborne", "В воздухе", "airborne" };
    // Uses the same stat as On the Last Breath but under a different gate and value: 0.125 while
    // Moving, against 0.2 at LowStamina.
    var own10374 = Tree.AddNode("own10374", "Steady Tread", NodeSize.Notable, Branch.War, new Vector2(-2100, -577), new List<Mod> { new Mod(Stat.StaggerResistPct, 0.125f, false) { Gates = new Gate[] { new Gate(Condition.Moving, 0f) } } });
    own10374.Extra = null;
    own10374.Icon = "v2:stagger-res";
    own10374.Category = "Stagger Resistance";
    own10374.TopicTerms = new List<string> { "Stagger Resistance", "Сопротивление оглушению", "while moving" };
    own10374.MasteryNotable = true;
    own10374.MasteryId = "cat:pov:plan-staggerres";
    // Here the option list is built inline. Each of the two options holds a single mastery stat at
    // 1, with Ids following the same "o" numbering as movementOptions.
    own10374.Options = new List<NodeOption> { new NodeOption { Name = "Hold the Line", Id = "o1839", Icon = "v2m:plan-staggerres-m-f735b768", Mods = new List<Mod> { new Mod(Stat.MasteryStaggerres1, 1f, false) } }, new NodeOption { Name = "Shift the Footing", Id = "o1840", Icon = "v2m:plan-staggerres-m-270cff6d", Mods = new List<Mod> { new Mod(Stat.MasteryStaggerres2, 1f, false) } } };
    var own10375 = Tree.AddNode("own10375", "Raised Guard", NodeSize.Notable, Branch.Wind, new Vector2(1550, -1530), new List<Mod> { new Mod(Stat.BlockPowerPct, 0.225f, false) { Gates = new Gate[] { new Gate(Condition.ShieldUp, 0f) } } });
    own10375.Extra = null;
    own10375.Icon = "v2:block";
    own10375.Category = "Blocking";
    own10375.TopicTerms = new List<string> { "Blocking", "Блокирование", "while shield raised" };
    var own10376 = Tree.AddNode("own10376", "Storm Spear", NodeSize.Notable, Branch.Eitr, new Vector2(550, 2107), new List<Mod> { new Mod(Stat.PenetrationPct, 0.12f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Lightning } } });
    own10376.Extra = null;
    own10376.Icon = "v2:shock";
    own10376.Category = "Lightning and Shock";
    own10376.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "lightning" };
    // No Form is set here, unlike most mods in this method. The value -0.04 on CostPct applies
    // through Overs only to Subject.Slam.
    var own10404 = Tree.AddNode("own10404", "Slams", NodeSize.Small, Branch.War, new Vector2(-1580, -1440), new List<Mod> { new Mod(Stat.CostPct, -0.04f, false) { Overs = new Subject[] { Subject.Slam } } });
    own10404.Extra = null;
    own10404.Icon = "v2:slam";
    own10404.Category = "Slams";
    own10404.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };
    // Inc 0.16 on AilmentBuildPct, applied to both Impale and Thorns. The notable Thorn Under the
    // Skin gives 0.4, which is 2.5 times this, and a second Puncture node with the same mod
    // appears further down.
    var own10411 = Tree.AddNode("own10411", "Puncture", NodeSize.Small, Branch.War, new Vector2(-2220, -1460), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Impale, Subject.Thorns } } });
    own10411.Extra = null;
    own10411.Icon = "v2:impale";
    own10411.Category = "Impale";
    own10411.Tags = new List<string> { "impale" };
    own10411.TopicTerms = new List<string> { "Impale", "Прокол", "impale", "thorns", "with thorns" };
    // Nodes without effects use the AddNode overload that takes a (Stat, float)[] array instead of
    // a List<Mod>, passed here as an empty array. Icon is null and Category is empty. There are
    // nine such nodes, all Wind or Eitr. Each sits at or next to the mirror position of a filled
    // node: this one at (2374, -1193) mirrors Stamina Recovery at (-2374, -1193).
    var own10412 = Tree.AddNode("own10412", "", NodeSize.Small, Branch.Wind, new Vector2(2374, -1193), new (Stat, float)[0]);
    own10412.Extra = null;
    own10412.Icon = null;
    own10412.Category = "";
    // Mirrors Stamina Recovery at (154, 2652) across x = 0, one unit off in Y.
    var own10413 = Tree.AddNode("own10413", "", NodeSize.Small, Branch.Eitr, new Vector2(-154, 2653), new (Stat, float)[0]);
    own10413.Extra = null;
    own10413.Icon = null;
    own10413.Category = "";
    // Inc 0.04 on StaminaRegenPct with no gate. That is why TopicTerms holds only the two category
    // names, while Tags adds English and Russian keywords.
    var own10414 = Tree.AddNode("own10414", "Stamina Recovery", NodeSize.Small, Branch.War, new Vector2(-2374, -1193), new List<Mod> { new Mod(Stat.StaminaRegenPct, 0.04f, false) { Form = Form.Inc } });
    own10414.Extra = null;
    own10414.Icon = "v2:stamina";
    own10414.Category = "Stamina";
    own10414.Tags = new List<string> { "stamina", "regeneration", "выносливость", "восстановление" };
    own10414.TopicTerms = new List<string> { "Stamina", "Стамина" };
    // Mirrors the War Puncture node at (-2220, -1460), one unit off in Y.
    var own10415 = Tree.AddNode("own10415", "", NodeSize.Small, Branch.Wind, new Vector2(2220, -1459), new (Stat, float)[0]);
    own10415.Extra = null;
    own10415.Icon = null;
    own10415.Category = "";
    var own10416 = Tree.AddNode("own10416", "Stamina Recovery", NodeSize.Small, Branch.Eitr, new Vector2(154, 2652), new List<Mod> { new Mod(Stat.StaminaRegenPct, 0.04f, false) { Form = Form.Inc } });
    own10416.Extra = null;
    own10416.Icon = "v2:stamina";
    own10416.Category = "Stamina";
    own10416.Tags = new List<string> { "stamina", "regeneration", "выносливость", "восстановление" };
    own10416.TopicTerms = new List<string> { "Stamina", "Стамина" };
    var own10417 = Tree.AddNode("own10417", "Thorn Under the Skin", NodeSize.Notable, Branch.War, new Vector2(-2200, -1660), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Impale, Subject.Thorns } } });
    own10417.Extra = null;
    own10417.Icon = "v2:impale";
    own10417.Category = "Impale";
    own10417.Tags = new List<string> { "impale" };
    own10417.TopicTerms = new List<string> { "Impale", "Прокол", "impale", "thorns", "with thorns" };
    // Mirrors the War notable Stone Breath at (-2538, -1075).
    var own10418 = Tree.AddNode("own10418", "", NodeSize.Notable, Branch.Wind, new Vector2(2538, -1075), new (Stat, float)[0]);
    own10418.Extra = null;
    own10418.Icon = null;
    own10418.Category = "";
    var own10419 = Tree.AddNode("own10419", "", NodeSize.Notable, Branch.Eitr, new Vector2(-338, 2735), new (Stat, float)[0]);
    own10419.Extra = null;
    own10419.Icon = null;
    own10419.Category = "";
    // Gives 0.1 against the small nodes' 0.04, the same 2.5 ratio seen in the other small and
    // notable pairs here.
    var own10420 = Tree.AddNode("own10420", "Stone Breath", NodeSize.Notable, Branch.War, new Vector2(-2538, -1075), new List<Mod> { new Mod(Stat.StaminaRegenPct, 0.1f, false) { Form = Form.Inc } });
    own10420.Extra = null;
    own10420.Icon = "v2:stamina";
    own10420.Category = "Stamina";
    own10420.Tags = new List<string> { "stamina", "regeneration", "выносливость", "восстановление" };
    own10420.TopicTerms = new List<string> { "Stamina", "Стамина" };
    // Mirrors Thorn Under the Skin at (-2200, -1660).
    var own10421 = Tree.AddNode("own10421", "", NodeSize.Notable, Branch.Wind, new Vector2(2200, -1660), new (Stat, float)[0]);
    own10421.Extra = null;
    own10421.Icon = null;
    own10421.Category = "";
    // The Eitr copy of Stone Breath's mod. The empty Eitr notable at (-338, 2735) mirrors it
    // across x = 0.
    var own10422 = Tree.AddNode("own10422", "Quiet Breath", NodeSize.Notable, Branch.Eitr, new Vector2(338, 2735), new List<Mod> { new Mod(Stat.StaminaRegenPct, 0.1f, false) { Form = Form.Inc } });
    own10422.Extra = null;
    own10422.Icon = "v2:stamina";
    own10422.Category = "Stamina";
    own10422.Tags = new List<string> { "stamina", "regeneration", "выносливость", "восстановление" };
    own10422.TopicTerms = new List<string> { "Stamina", "Стамина" };
    // Has the same mod as the first Puncture node but at a different position, and sets no Tags.
    var own10423 = Tree.AddNode("own10423", "Puncture", NodeSize.Small, Branch.War, new Vector2(-2000, -1740), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Impale, Subject.Thorns } } });
    own10423.Extra = null;
    own10423.Icon = "v2:impale";
    own10423.Category = "Impale";
    own10423.TopicTerms = new List<string> { "Impale", "Прокол", "impale", "thorns", "with thorns" };
    // Mirrors Stamina Recovery at (-2507, -862), and the empty Eitr node below mirrors the Eitr
    // Stamina Recovery at (507, 2602).
    var own10424 = Tree.AddNode("own10424", "", NodeSize.Small, Branch.Wind, new Vector2(2507, -862), new (Stat, float)[0]);
    own10424.Extra = null;
    own10424.Icon = null;
    own10424.Category = "";
    var own10425 = Tree.AddNode("own10425", "", NodeSize.Small, Branch.Eitr, new Vector2(-507, 2602), new (Stat, float)[0]);
    own10425.Extra = null;
    own10425.Icon = null;
    own10425.Category = "";
    var own10426 = Tree.AddNode("own10426", "Stamina Recovery", NodeSize.Small, Branch.War, new Vector2(-2507, -862), new List<Mod> { new Mod(Stat.StaminaRegenPct, 0.04f, false) { Form = Form.Inc } });
    own10426.Extra = null;
    own10426.Icon = "v2:stamina";
    own10426.Category = "Stamina";
    own10426.Tags = new List<string> { "stamina", "regeneration", "выносливость", "восстановление" };
    own10426.TopicTerms = new List<string> { "Stamina", "Стамина" };
    // Mirrors the second Puncture node at (-2000, -1740).
    var own10427 = Tree.AddNode("own10427", "", NodeSize.Small, Branch.Wind, new Vector2(2000, -1740), new (Stat, float)[0]);
    own10427.Extra = null;
    own10427.Icon = null;
    own10427.Category = "";
    var own10428 = Tree.AddNode("own10428", "Stamina Recovery", NodeSize.Small, Branch.Eitr, new Vector2(507, 2602), new List<Mod> { new Mod(Stat.StaminaRegenPct, 0.04f, false) { Form = Form.Inc } });
    own10428.Extra = null;
    own10428.Icon = "v2:stamina";
    own10428.Category = "Stamina";
    own10428.Tags = new List<string> { "stamina", "regeneration", "выносливость", "восстановление" };
    own10428.TopicTerms = new List<string> { "Stamina", "Стамина" };
    // Gives 0.06 BlockPowerPct only through Subject.TowerShield, with no ShieldUp gate. Two such
    // small nodes and the notable Retainer's Wall sit close together around (-2050, -1520).
    var own10429 = Tree.AddNode("own10429", "Tower Shields", NodeSize.Small, Branch.War, new Vector2(-2075, -1464), new List<Mod> { new Mod(Stat.BlockPowerPct, 0.06f, false) { Overs = new Subject[] { Subject.TowerShield } } });
    own10429.Extra = null;
    own10429.Icon = "v2:block";
    own10429.Category = "Tower Shields";
    own10429.TopicTerms = new List<string> { "Tower Shields", "Башенные щиты", "tower shield", "with tower shields" };
    // A Flat 0.04 on KnockbackTakenPct. The notable Rooted Stone gives 0.1, which is 2.5 times as
    // much.
    var own10432 = Tree.AddNode("own10432", "Knockback Protection", NodeSize.Small, Branch.War, new Vector2(-2318, -1075), new List<Mod> { new Mod(Stat.KnockbackTakenPct, 0.04f, false) { Form = Form.Flat } });
    own10432.Extra = null;
    own10432.Icon = "v2:knockback-res";
    own10432.Category = "Knockback Resistance";
    own10432.TopicTerms = new List<string> { "Knockback Resistance", "Сопротивление отталкиванию" };
    // Combines a gate and a subject: the Inc 0.48 on AilmentBuildPct needs Airborne and applies
    // only to Subject.Staggering. TopicTerms therefore carries both "stagger" and "airborne".
    var own10433 = Tree.AddNode("own10433", "Airborne", NodeSize.Small, Branch.Wind, new Vector2(2090, -1470), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.48f, false) { Form = Form.Inc, Gates = new Gate[] { new Gate(Condition.Airborne, 0f) }, Overs = new Subject[] { Subject.Staggering } } });
    own10433.Extra = null;
    own10433.Icon = "v2:air";
    own10433.Category = "Airborne";
    own10433.TopicTerms = new List<string> { "Airborne", "В воздухе", "stagger", "airborne" };
    // Gives 0.24 BackstabPct only while the Night condition holds. This batch has two such small
    // nodes and no notable in the Night category.
    var own10434 = Tree.AddNode("own10434", "Night", NodeSize.Small, Branch.Eitr, new Vector2(228, 2545), new List<Mod> { new Mod(Stat.BackstabPct, 0.24f, false) { Gates = new Gate[] { new Gate(Condition.Night, 0f) } } });
    own10434.Extra = null;
    own10434.Icon = "v2:night";
    own10434.Category = "Night";
    own10434.TopicTerms = new List<string> { "Night", "Ночь", "at night" };
    var own10435 = Tree.AddNode("own10435", "Tower Shields", NodeSize.Small, Branch.War, new Vector2(-2100, -1540), new List<Mod> { new Mod(Stat.BlockPowerPct, 0.06f, false) { Overs = new Subject[] { Subject.TowerShield } } });
    own10435.Extra = null;
    own10435.Icon = "v2:block";
    own10435.Category = "Tower Shields";
    own10435.TopicTerms = new List<string> { "Tower Shields", "Башенные щиты", "tower shield", "with tower shields" };
    var own10438 = Tree.AddNode("own10438", "Knockback Protection", NodeSize.Small, Branch.War, new Vector2(-2392, -1044), new List<Mod> { new Mod(Stat.KnockbackTakenPct, 0.04f, false) { Form = Form.Flat } });
    own10438.Extra = null;
    own10438.Icon = "v2:knockback-res";
    own10438.Category = "Knockback Resistance";
    own10438.TopicTerms = new List<string> { "Knockback Resistance", "Сопротивление отталкиванию" };
    var own10439 = Tree.AddNode("own10439", "Airborne", NodeSize.Small, Branch.Wind, new Vector2(2100, -1550), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.48f, false) { Form = Form.Inc, Gates = new Gate[] { new Gate(Condition.Airborne, 0f) }, Overs = new Subject[] { Subject.Staggering } } });
    own10439.Extra = null;
    own10439.Icon = "v2:air";
    own10439.Category = "Airborne";
    own10439.TopicTerms = new List<string> { "Airborne", "В воздухе", "stagger", "airborne" };
    var own10440 = Tree.AddNode("own10440", "Night", NodeSize.Small, Branch.Eitr, new Vector2(292, 2594), new List<Mod> { new Mod(Stat.BackstabPct, 0.24f, false) { Gates = new Gate[] { new Gate(Condition.Night, 0f) } } });
    own10440.Extra = null;
    own10440.Icon = "v2:night";
    own10440.Category = "Night";
    own10440.TopicTerms = new List<string> { "Night", "Ночь", "at night" };
    // A mastery notable with an inline option list of two stat mods, MasteryTower1 and
    // MasteryTower2. Its own mod is 0.15, which is 2.5 times the 0.06 of the Tower Shields small
    // nodes.
    var own10441 = Tree.AddNode("own10441", "Retainer's Wall", NodeSize.Notable, Branch.War, new Vector2(-2020, -1560), new List<Mod> { new Mod(Stat.BlockPowerPct, 0.15f, false) { Overs = new Subject[] { Subject.TowerShield } } });
    own10441.Extra = null;
    own10441.Icon = "v2:block";
    own10441.Category = "Tower Shields";
    own10441.TopicTerms = new List<string> { "Tower Shields", "Башенные щиты", "tower shield", "with tower shields" };
    own10441.MasteryNotable = true;
    own10441.MasteryId = "cat:pov:plan-tower";
    own10441.Options = new List<NodeOption> { new NodeOption { Name = "Open the Gap", Id = "o1721", Icon = "v2m:plan-tower-m-aa502982", Mods = new List<Mod> { new Mod(Stat.MasteryTower1, 1f, false) } }, new NodeOption { Name = "Sealed Wall", Id = "o1722", Icon = "v2m:plan-tower-m-a84aa252", Mods = new List<Mod> { new Mod(Stat.MasteryTower2, 1f, false) } } };
    // Holds two EvasionRatingPct mods: an ungated 0.075, and 0.225 limited through Overs to
    // FromEquipped and ItemBody. TopicTerms lists terms for both subjects in English and Russian.
    var own10442 = Tree.AddNode("own10442", "Tracker's Leather", NodeSize.Notable, Branch.Wind, new Vector2(2361, -969), new List<Mod> { new Mod(Stat.EvasionRatingPct, 0.075f, false), new Mod(Stat.EvasionRatingPct, 0.225f, false) { Overs = new Subject[] { Subject.FromEquipped, Subject.ItemBody } } });
    own10442.Extra = null;
    own10442.Icon = "v2:evasion";
    own10442.Category = "Evasion";
    own10442.TopicTerms = new List<string> { "Evasion", "Уклонение", "from equipped", "от надетого", "body armour", "нагрудник" };
    // Gated on NearFullAdrenaline. Unlike the other gated nodes, its TopicTerms holds no gate
    // phrase.
    var own10443 = Tree.AddNode("own10443", "Heat of Battle", NodeSize.Notable, Branch.Eitr, new Vector2(-341, 2529), new List<Mod> { new Mod(Stat.DamagePct, 0.3f, false) { Gates = new Gate[] { new Gate(Condition.NearFullAdrenaline, 0f) } } });
    own10443.Extra = null;
    own10443.Icon = "v2:adrenaline";
    own10443.Category = "Adrenaline and Trinkets";
    own10443.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты" };
    // Sits at (-2361, -969), the X-mirror of Tracker's Leather. Its MasteryId and options follow
    // the same two-option form as the other mastery notables.
    var own10444 = Tree.AddNode("own10444", "Rooted Stone", NodeSize.Notable, Branch.War, new Vector2(-2361, -969), new List<Mod> { new Mod(Stat.KnockbackTakenPct, 0.1f, false) { Form = Form.Flat } });
    own10444.Extra = null;
    own10444.Icon = "v2:knockback-res";
    own10444.Category = "Knockback Resistance";
    own10444.TopicTerms = new List<string> { "Knockback Resistance", "Сопротивление отталкиванию" };
    own10444.MasteryNotable = true;
    own10444.MasteryId = "cat:pov:plan-pushres";
    own10444.Options = new List<NodeOption> { new NodeOption { Name = "Braced", Id = "o1656", Icon = "v2m:plan-pushres-m-ac90f087", Mods = new List<Mod> { new Mod(Stat.MasteryPushres1, 1f, false) } }, new NodeOption { Name = "Grounded Recoil", Id = "o1657", Icon = "v2m:plan-pushres-m-8c896c5c", Mods = new List<Mod> { new Mod(Stat.MasteryPushres2, 1f, false) } } };
    // The notable form of the Airborne small nodes, with the same gate and subject. Its 1.2 is 2.5
    // times their 0.48.
    var own10445 = Tree.AddNode("own10445", "Falling Stone's Weight", NodeSize.Notable, Branch.Wind, new Vector2(2020, -1560), new List<Mod> { new Mod(Stat.AilmentBuildPct, 1.2f, false) { Form = Form.Inc, Gates = new Gate[] { new Gate(Condition.Airborne, 0f) }, Overs = new Subject[] { Subject.Staggering } } });
    own10445.Extra = null;
    own10445.Icon = "v2:air";
    own10445.Category = "Airborne";
    own10445.TopicTerms = new List<string> { "Airborne", "В воздухе", "stagger", "airborne" };
        }
    }
}
