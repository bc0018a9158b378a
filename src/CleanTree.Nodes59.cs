/*
 * Builds one batch of forty passive-tree nodes, own11842 through own11881, by calling Tree.AddNode
 * once per node and then setting display and search fields on the Node it returns. Each node gets
 * a size, a branch and a Vector2 position. Its stat modifiers are passed either as a List<Mod> or
 * as a single (Stat, float) tuple. Three notables are also marked as mastery notables and given
 * NodeOption choices, and each option carries its own mods. Most positions come in mirrored pairs:
 * a node at (x, y) usually has a partner at (-x, y) on another branch, and only own11844 and
 * own11878 lack one.
 */
using UnityEngine;
using System.Collections.Generic;
using PassiveTree;
namespace PassiveTree {
public static partial class CleanTree {
    /// <summary>
    /// Every block follows the same order. AddNode takes the id, display name, size, branch and
    /// position. Then Extra, Icon and Category are set on the returned node, followed by the
    /// optional TopicTerms, Tags, mastery fields and Options. Each id string matches its local
    /// variable name, so a search for either finds the whole block.
    /// </summary>
    private static void Nodes59() {
        // Unnamed nodes take no mods, get a null Icon and an empty Category, and set no
        // TopicTerms. own11843, own11845, own11848, own11849, own11851, own11854, own11855 and
        // own11857 have the same shape.
        Node own11842 = Tree.AddNode("own11842","",NodeSize.Notable,Branch.Toil,new Vector2(1806f,1332f)); own11842.Extra=null; own11842.Icon=null; own11842.Category="";
        Node own11843 = Tree.AddNode("own11843","",NodeSize.Notable,Branch.Steel,new Vector2(-2056f,898f)); own11843.Extra=null; own11843.Icon=null; own11843.Category="";
        // Lot of Battle's two mods are 2.5 times those of the small Critical Strikes nodes
        // own11850 and own11856: 0.12 × 2.5 = 0.3 Form.Inc CritChance and 0.06 × 2.5 = 0.15
        // Form.Flat CritDamagePct.
        Node own11844 = Tree.AddNode("own11844","Lot of Battle",NodeSize.Notable,Branch.Flesh,new Vector2(-250f,-2230f),
          new List<Mod>{new Mod(Stat.CritChance,0.3f){Form=Form.Inc},new Mod(Stat.CritDamagePct,0.15f){Form=Form.Flat}});
        // Node icons here use "v2:" keys, and every node of one Category carries the same key, for
        // example "v2:crit" on all three Critical Strikes nodes.
        own11844.Extra=null; own11844.Icon="v2:crit"; own11844.Category="Critical Strikes";
        // Each TopicTerms list in this method opens with the node's Category string and follows it
        // with a Russian equivalent, sometimes adding lower-case phrases such as "with strikes".
        own11844.TopicTerms = new List<string>{"Critical Strikes","Критические удары"};
        Node own11845 = Tree.AddNode("own11845","",NodeSize.Notable,Branch.Toil,new Vector2(2056f,898f)); own11845.Extra=null; own11845.Icon=null; own11845.Category="";
        // Blade's Echo pairs a Form.Inc DamagePct mod whose Overs names Subject.Strike with a
        // Form.Flat ExtraStrikes of 1. Its 0.15 is 2.5 times the 0.06 on the small Additional
        // Strikes nodes own11852 and own11858.
        Node own11846 = Tree.AddNode("own11846","Blade's Echo",NodeSize.Notable,Branch.Steel,new Vector2(-1806f,1332f),
          new List<Mod>{new Mod(Stat.DamagePct,0.15f){Form=Form.Inc,Overs=new[]{Subject.Strike}},new Mod(Stat.ExtraStrikes,1f){Form=Form.Flat}});
        own11846.Extra=null; own11846.Icon="v2:strikes"; own11846.Category="Strikes";
        own11846.TopicTerms = new List<string>{"Strikes","Страйки","strike","with strikes"};
        // A MasteryNotable flag with a "cat:pov:plan-" MasteryId is set on exactly three nodes
        // here: own11846, own11874 and own11876, the same three that get Options.
        own11846.MasteryNotable = true; own11846.MasteryId="cat:pov:plan-strikes";
        // Every NodeOption Id in this method is distinct: o1713, o1714, o2631, o2632 and o1906 to
        // o1910. All nine options set Broken to false and Extra to null, and their Names mix
        // Russian and English text.
        own11846.Options = new List<NodeOption>{
          new NodeOption{Name="Удвоить на крите",Id="o1713",Icon="v2m:newtry-StrikeCritDouble",Broken=false,Extra=null,
            Mods=new List<Mod>{new Mod(Stat.StrikeCritDouble,1f){Form=Form.Flat}}},
          new NodeOption{Name="Все в одну цель",Id="o1714",Icon="v2m:newtry-StrikeFocusFire",Broken=false,Extra=null,
            Mods=new List<Mod>{new Mod(Stat.StrikeFocusFire,1f){Form=Form.Flat}}},
        };
        // The small Spears nodes carry a 0.04 Form.Inc AilmentDamagePct mod with Overs of
        // Subject.Impale and Subject.Spears. own11853 repeats the same mod at (310, -2360).
        Node own11847 = Tree.AddNode("own11847","Spears",NodeSize.Small,Branch.Toil,new Vector2(110f,-2150f),
          new List<Mod>{new Mod(Stat.AilmentDamagePct,0.04f){Form=Form.Inc,Overs=new[]{Subject.Impale,Subject.Spears}}});
        own11847.Extra=null; own11847.Icon="v2:weapon-spears"; own11847.Category="Spears";
        own11847.TopicTerms = new List<string>{"Spears","Копья","impale","spear","with spears"};
        Node own11848 = Tree.AddNode("own11848","",NodeSize.Small,Branch.Toil,new Vector2(1807f,1170f)); own11848.Extra=null; own11848.Icon=null; own11848.Category="";
        Node own11849 = Tree.AddNode("own11849","",NodeSize.Small,Branch.Steel,new Vector2(-1917f,980f)); own11849.Extra=null; own11849.Icon=null; own11849.Category="";
        // This node mirrors own11847: (-110, -2150) on Flesh against (110, -2150) on Toil, with
        // Critical Strikes opposite Spears.
        Node own11850 = Tree.AddNode("own11850","Critical Strikes",NodeSize.Small,Branch.Flesh,new Vector2(-110f,-2150f),
          new List<Mod>{new Mod(Stat.CritChance,0.12f){Form=Form.Inc},new Mod(Stat.CritDamagePct,0.06f){Form=Form.Flat}});
        own11850.Extra=null; own11850.Icon="v2:crit"; own11850.Category="Critical Strikes";
        own11850.TopicTerms = new List<string>{"Critical Strikes","Критические удары"};
        Node own11851 = Tree.AddNode("own11851","",NodeSize.Small,Branch.Toil,new Vector2(1917f,980f)); own11851.Extra=null; own11851.Icon=null; own11851.Category="";
        // Additional Strikes carries only the DamagePct mod. ExtraStrikes appears in this batch
        // only on the notable own11846.
        Node own11852 = Tree.AddNode("own11852","Additional Strikes",NodeSize.Small,Branch.Steel,new Vector2(-1807f,1170f),
          new List<Mod>{new Mod(Stat.DamagePct,0.06f){Form=Form.Inc,Overs=new[]{Subject.Strike}}});
        own11852.Extra=null; own11852.Icon="v2:strikes"; own11852.Category="Strikes";
        own11852.TopicTerms = new List<string>{"Strikes","Страйки","strike","with strikes"};
        Node own11853 = Tree.AddNode("own11853","Spears",NodeSize.Small,Branch.Toil,new Vector2(310f,-2360f),
          new List<Mod>{new Mod(Stat.AilmentDamagePct,0.04f){Form=Form.Inc,Overs=new[]{Subject.Impale,Subject.Spears}}});
        own11853.Extra=null; own11853.Icon="v2:weapon-spears"; own11853.Category="Spears";
        own11853.TopicTerms = new List<string>{"Spears","Копья","impale","spear","with spears"};
        Node own11854 = Tree.AddNode("own11854","",NodeSize.Small,Branch.Toil,new Vector2(1889f,1448f)); own11854.Extra=null; own11854.Icon=null; own11854.Category="";
        Node own11855 = Tree.AddNode("own11855","",NodeSize.Small,Branch.Steel,new Vector2(-2199f,912f)); own11855.Extra=null; own11855.Icon=null; own11855.Category="";
        // This node mirrors own11853 at (310, -2360), the same pairing as own11850 with own11847.
        Node own11856 = Tree.AddNode("own11856","Critical Strikes",NodeSize.Small,Branch.Flesh,new Vector2(-310f,-2360f),
          new List<Mod>{new Mod(Stat.CritChance,0.12f){Form=Form.Inc},new Mod(Stat.CritDamagePct,0.06f){Form=Form.Flat}});
        own11856.Extra=null; own11856.Icon="v2:crit"; own11856.Category="Critical Strikes";
        own11856.TopicTerms = new List<string>{"Critical Strikes","Критические удары"};
        Node own11857 = Tree.AddNode("own11857","",NodeSize.Small,Branch.Toil,new Vector2(2199f,912f)); own11857.Extra=null; own11857.Icon=null; own11857.Category="";
        // This node mirrors own11854 at (1889, 1448), a mod-less Toil node.
        Node own11858 = Tree.AddNode("own11858","Additional Strikes",NodeSize.Small,Branch.Steel,new Vector2(-1889f,1448f),
          new List<Mod>{new Mod(Stat.DamagePct,0.06f){Form=Form.Inc,Overs=new[]{Subject.Strike}}});
        own11858.Extra=null; own11858.Icon="v2:strikes"; own11858.Category="Strikes";
        own11858.TopicTerms = new List<string>{"Strikes","Страйки","strike","with strikes"};
        // The small Axes and Crossbows nodes use AilmentBuildPct 0.16 Form.Inc, with Overs naming
        // the weapon subject plus Subject.Ailment. own11859 at x = -590 mirrors own11862 at x =
        // 590.
        Node own11859 = Tree.AddNode("own11859","Axes",NodeSize.Small,Branch.Toil,new Vector2(-590f,-2360f),
          new List<Mod>{new Mod(Stat.AilmentBuildPct,0.16f){Form=Form.Inc,Overs=new[]{Subject.Axes,Subject.Ailment}}});
        own11859.Extra=null; own11859.Icon="v2:weapon-axes"; own11859.Category="Axes";
        own11859.TopicTerms = new List<string>{"Axes","Топоры","axe","with axes","ailment","недуг"};
        // Paired Weapons uses a Form.Flat CritDamagePct mod with Overs of Subject.Paired. Tags of
        // "paired" are set here and on own11872, but not on own11866.
        Node own11860 = Tree.AddNode("own11860","Paired Weapons",NodeSize.Small,Branch.Flesh,new Vector2(2339f,669f),
          new List<Mod>{new Mod(Stat.CritDamagePct,0.08f){Form=Form.Flat,Overs=new[]{Subject.Paired}}});
        own11860.Extra=null; own11860.Icon="v2:dual"; own11860.Category="Dual Wielding";
        own11860.Tags = new List<string>{"paired"};
        own11860.TopicTerms = new List<string>{"Dual Wielding","Парное оружие","dual-wielding","with dual-wielded weapons"};
        // This mod is gated by Gate.On(Trigger.Stagger, 3f). own11867 and the first mod of
        // own11873 use the identical gate.
        Node own11861 = Tree.AddNode("own11861","Combat Rhythm",NodeSize.Small,Branch.Steel,new Vector2(-1749f,1691f),
          new List<Mod>{new Mod(Stat.AttackSpeedPct,0.03f){Form=Form.Inc,Gates=new[]{Gate.On(Trigger.Stagger,3f)}}});
        own11861.Extra=null; own11861.Icon="v2:general-combat"; own11861.Category="Combat";
        own11861.TopicTerms = new List<string>{"Combat","Бой","on stagger"};
        Node own11862 = Tree.AddNode("own11862","Crossbows",NodeSize.Small,Branch.Toil,new Vector2(590f,-2360f),
          new List<Mod>{new Mod(Stat.AilmentBuildPct,0.16f){Form=Form.Inc,Overs=new[]{Subject.Crossbows,Subject.Ailment}}});
        own11862.Extra=null; own11862.Icon="v2:weapon-crossbows"; own11862.Category="Crossbows";
        own11862.TopicTerms = new List<string>{"Crossbows","Арбалеты","crossbow","with crossbows","ailment","недуг"};
        // This AddNode overload takes a single (Stat, float) tuple instead of a List<Mod>, so no
        // Form, Overs or Gates appear. All three BackstabPct nodes and all three BlockPowerPct
        // nodes in this batch use it.
        Node own11863 = Tree.AddNode("own11863","Backstab Damage",NodeSize.Small,Branch.Toil,new Vector2(1749f,1691f),
          (Stat.BackstabPct,0.12f));
        own11863.Extra=null; own11863.Icon="v2:night"; own11863.Category="Night";
        own11863.TopicTerms = new List<string>{"Night","Ночь"};
        // Blocking at (-2339, 669) on Steel mirrors Paired Weapons own11860 at (2339, 669) on
        // Flesh, so mirrored partners need not share a category or branch.
        Node own11864 = Tree.AddNode("own11864","Blocking",NodeSize.Small,Branch.Steel,new Vector2(-2339f,669f),
          (Stat.BlockPowerPct,0.06f));
        own11864.Extra=null; own11864.Icon="v2:block"; own11864.Category="Blocking";
        own11864.TopicTerms = new List<string>{"Blocking","Блокирование"};
        Node own11865 = Tree.AddNode("own11865","Axes",NodeSize.Small,Branch.Toil,new Vector2(-660f,-2330f),
          new List<Mod>{new Mod(Stat.AilmentBuildPct,0.16f){Form=Form.Inc,Overs=new[]{Subject.Axes,Subject.Ailment}}});
        own11865.Extra=null; own11865.Icon="v2:weapon-axes"; own11865.Category="Axes";
        own11865.TopicTerms = new List<string>{"Axes","Топоры","axe","with axes","ailment","недуг"};
        // This node mirrors the Blocking node own11870 at (-2348, 593), repeating the 0.08 mod of
        // own11860.
        Node own11866 = Tree.AddNode("own11866","Paired Weapons",NodeSize.Small,Branch.Flesh,new Vector2(2348f,593f),
          new List<Mod>{new Mod(Stat.CritDamagePct,0.08f){Form=Form.Flat,Overs=new[]{Subject.Paired}}});
        own11866.Extra=null; own11866.Icon="v2:dual"; own11866.Category="Dual Wielding";
        own11866.TopicTerms = new List<string>{"Dual Wielding","Парное оружие","dual-wielding","with dual-wielded weapons"};
        Node own11867 = Tree.AddNode("own11867","Combat Rhythm",NodeSize.Small,Branch.Steel,new Vector2(-1688f,1737f),
          new List<Mod>{new Mod(Stat.AttackSpeedPct,0.03f){Form=Form.Inc,Gates=new[]{Gate.On(Trigger.Stagger,3f)}}});
        own11867.Extra=null; own11867.Icon="v2:general-combat"; own11867.Category="Combat";
        own11867.TopicTerms = new List<string>{"Combat","Бой","on stagger"};
        Node own11868 = Tree.AddNode("own11868","Crossbows",NodeSize.Small,Branch.Toil,new Vector2(660f,-2330f),
          new List<Mod>{new Mod(Stat.AilmentBuildPct,0.16f){Form=Form.Inc,Overs=new[]{Subject.Crossbows,Subject.Ailment}}});
        own11868.Extra=null; own11868.Icon="v2:weapon-crossbows"; own11868.Category="Crossbows";
        own11868.TopicTerms = new List<string>{"Crossbows","Арбалеты","crossbow","with crossbows","ailment","недуг"};
        Node own11869 = Tree.AddNode("own11869","Backstab Damage",NodeSize.Small,Branch.Toil,new Vector2(1688f,1737f),
          (Stat.BackstabPct,0.12f));
        own11869.Extra=null; own11869.Icon="v2:night"; own11869.Category="Night";
        own11869.TopicTerms = new List<string>{"Night","Ночь"};
        Node own11870 = Tree.AddNode("own11870","Blocking",NodeSize.Small,Branch.Steel,new Vector2(-2348f,593f),
          (Stat.BlockPowerPct,0.06f));
        own11870.Extra=null; own11870.Icon="v2:block"; own11870.Category="Blocking";
        own11870.TopicTerms = new List<string>{"Blocking","Блокирование"};
        // Bloodied Edge raises the small Axes value from 0.16 to 0.4, which is 2.5 times, and
        // keeps the same Overs. It sits at (-740, -2330), opposite Latch Click.
        Node own11871 = Tree.AddNode("own11871","Bloodied Edge",NodeSize.Notable,Branch.Toil,new Vector2(-740f,-2330f),
          new List<Mod>{new Mod(Stat.AilmentBuildPct,0.4f){Form=Form.Inc,Overs=new[]{Subject.Axes,Subject.Ailment}}});
        own11871.Extra=null; own11871.Icon="v2:weapon-axes"; own11871.Category="Axes";
        own11871.TopicTerms = new List<string>{"Axes","Топоры","axe","with axes","ailment","недуг"};
        // Twin Sentence gives 0.2 Form.Flat CritDamagePct, which is 0.08 × 2.5 over the small
        // Paired Weapons nodes, and it is the second node here tagged "paired".
        Node own11872 = Tree.AddNode("own11872","Twin Sentence",NodeSize.Notable,Branch.Flesh,new Vector2(2388f,524f),
          new List<Mod>{new Mod(Stat.CritDamagePct,0.2f){Form=Form.Flat,Overs=new[]{Subject.Paired}}});
        own11872.Extra=null; own11872.Icon="v2:dual"; own11872.Category="Dual Wielding";
        own11872.Tags = new List<string>{"paired"};
        own11872.TopicTerms = new List<string>{"Dual Wielding","Парное оружие","dual-wielding","with dual-wielded weapons"};
        // Rhythm of the Fray has two Form.Inc AttackSpeedPct mods. The first is 0.075 (2.5 × 0.03)
        // under the stagger gate, and the second is 0.05 with no gate at all.
        Node own11873 = Tree.AddNode("own11873","Rhythm of the Fray",NodeSize.Notable,Branch.Steel,new Vector2(-1648f,1806f),
          new List<Mod>{new Mod(Stat.AttackSpeedPct,0.075f){Form=Form.Inc,Gates=new[]{Gate.On(Trigger.Stagger,3f)}},new Mod(Stat.AttackSpeedPct,0.05f){Form=Form.Inc}});
        own11873.Extra=null; own11873.Icon="v2:general-combat"; own11873.Category="Combat";
        own11873.TopicTerms = new List<string>{"Combat","Бой","on stagger"};
        // Latch Click adds a second mod to its 0.4 crossbow build-up: 0.3 Form.Flat
        // InstantActionChance with Overs of Subject.Crossbows. Its gate,
        // Gate.On(Trigger.ReloadStart), takes no number, unlike the stagger gate.
        Node own11874 = Tree.AddNode("own11874","Latch Click",NodeSize.Notable,Branch.Toil,new Vector2(740f,-2330f),
          new List<Mod>{new Mod(Stat.AilmentBuildPct,0.4f){Form=Form.Inc,Overs=new[]{Subject.Crossbows,Subject.Ailment}},
            new Mod(Stat.InstantActionChance,0.3f){Form=Form.Flat,Gates=new[]{Gate.On(Trigger.ReloadStart)},Overs=new[]{Subject.Crossbows}}});
        own11874.Extra=null; own11874.Icon="v2:weapon-crossbows"; own11874.Category="Crossbows";
        // Beyond the usual crossbow terms, TopicTerms adds the reload phrase in English and
        // Russian, matching the ReloadStart gate.
        own11874.TopicTerms = new List<string>{"Crossbows","Арбалеты","crossbow","with crossbows","ailment","недуг","when you start Reloading","при начале перезарядки"};
        own11874.MasteryNotable = true; own11874.MasteryId="cat:pov:plan-crossbows-buildup";
        // Piercing Charge's ProjectileChain mod names both Subject.Crossbows and
        // Subject.ChargedAttack in Overs. Winding Tumble reuses the node's "v2:weapon-crossbows"
        // icon instead of a "v2m:" key, and its Reload mod is gated on Trigger.Dodge.
        own11874.Options = new List<NodeOption>{
          new NodeOption{Name="Piercing Charge",Id="o2631",Icon="v2m:newtry-PiercingCharge",Broken=false,Extra=null,
            Mods=new List<Mod>{new Mod(Stat.ProjectileChain,1f){Form=Form.Flat,Overs=new[]{Subject.Crossbows,Subject.ChargedAttack}}}},
          new NodeOption{Name="Winding Tumble",Id="o2632",Icon="v2:weapon-crossbows",Broken=false,Extra=null,
            Mods=new List<Mod>{new Mod(Stat.Reload,1f){Form=Form.Flat,Gates=new[]{Gate.On(Trigger.Dodge)},Overs=new[]{Subject.Crossbows}}}},
        };
        // Back in the Gloom passes 0.3 through the tuple overload, which is 0.12 × 2.5 over the
        // small Backstab Damage nodes.
        Node own11875 = Tree.AddNode("own11875","Back in the Gloom",NodeSize.Notable,Branch.Toil,new Vector2(1648f,1806f),
          (Stat.BackstabPct,0.3f));
        own11875.Extra=null; own11875.Icon="v2:night"; own11875.Category="Night";
        own11875.TopicTerms = new List<string>{"Night","Ночь"};
        // Shieldbearer's Grip gives BlockPowerPct 0.15, which is 0.06 × 2.5, and its five options
        // are the most on any node in this batch.
        Node own11876 = Tree.AddNode("own11876","Shieldbearer's Grip",NodeSize.Notable,Branch.Steel,new Vector2(-2388f,524f),
          (Stat.BlockPowerPct,0.15f));
        own11876.Extra=null; own11876.Icon="v2:block"; own11876.Category="Blocking";
        own11876.TopicTerms = new List<string>{"Blocking","Блокирование"};
        own11876.MasteryNotable = true; own11876.MasteryId="cat:pov:plan-block";
        // The first two options build their Mod from only a Stat and a value, with no Form
        // initializer, so Form keeps whatever the Mod constructor sets. The other three set
        // Form.Flat explicitly.
        own11876.Options = new List<NodeOption>{
          new NodeOption{Name="Щитовой рывок",Id="o1906",Icon="v2m:plan-block-m-f444c6c7",Broken=false,Extra=null,
            Mods=new List<Mod>{new Mod(Stat.MasteryBlock1,1f)}},
          new NodeOption{Name="Щит вместо клинка",Id="o1907",Icon="v2m:plan-block-m-f65da979",Broken=false,Extra=null,
            Mods=new List<Mod>{new Mod(Stat.MasteryBlock2,1f)}},
          new NodeOption{Name="Two Shields",Id="o1908",Icon="v2m:newtry-DualShield",Broken=false,Extra=null,
            Mods=new List<Mod>{new Mod(Stat.DualShield,1f){Form=Form.Flat}}},
          new NodeOption{Name="Spiked Shield",Id="o1909",Icon="v2m:s3",Broken=false,Extra=null,
            Mods=new List<Mod>{new Mod(Stat.ShieldBlockThorns,1f){Form=Form.Flat}}},
          new NodeOption{Name="Challenger",Id="o1910",Icon="v2m:newtry-ProvokeOnHit",Broken=false,Extra=null,
            Mods=new List<Mod>{new Mod(Stat.ProvokeOnHit,1f){Form=Form.Flat}}},
        };
        // Stamina from Food gives FoodPowerPct 0.08 Form.Inc with Overs of Subject.OfStamina. It
        // mirrors Weapon Oils own11880: (-340, -2290) against (340, -2290).
        Node own11877 = Tree.AddNode("own11877","Stamina from Food",NodeSize.Small,Branch.Toil,new Vector2(-340f,-2290f),
          new List<Mod>{new Mod(Stat.FoodPowerPct,0.08f){Form=Form.Inc,Overs=new[]{Subject.OfStamina}}});
        own11877.Extra=null; own11877.Icon="v2:fed"; own11877.Category="Food";
        own11877.TopicTerms = new List<string>{"Food","Еда","stamina"};
        // Unlike the other mod-less nodes, this one uses its id as the display name and sets
        // Category to null instead of an empty string. It has no mirrored partner in this batch.
        Node own11878 = Tree.AddNode("own11878","own11878",NodeSize.Small,Branch.Toil,new Vector2(2153f,851f)); own11878.Extra=null; own11878.Icon=null; own11878.Category=null;
        // The display name reads "Sceptres" while Category, Icon, Overs and TopicTerms use
        // "Scepters". Its Tags hold display strings in both languages rather than a key like
        // "paired".
        Node own11879 = Tree.AddNode("own11879","Sceptres",NodeSize.Small,Branch.Steel,new Vector2(-1813f,1439f),
          new List<Mod>{new Mod(Stat.CritChance,0.12f){Form=Form.Inc,Overs=new[]{Subject.Scepters}}});
        own11879.Extra=null; own11879.Icon="v2:weapon-sceptres"; own11879.Category="Scepters";
        own11879.Tags = new List<string>{"Скипетры","Scepters","Шанс крита"};
        own11879.TopicTerms = new List<string>{"Scepters","Скипетры","scepter","with scepters"};
        // This PotencyPct mod sets Overs of Subject.AppliedOil but no Form, so Form again comes
        // from the Mod constructor.
        Node own11880 = Tree.AddNode("own11880","Weapon Oils",NodeSize.Small,Branch.Toil,new Vector2(340f,-2290f),
          new List<Mod>{new Mod(Stat.PotencyPct,0.06f){Overs=new[]{Subject.AppliedOil}}});
        own11880.Extra=null; own11880.Icon="v2:oils"; own11880.Category="Weapon Oils";
        own11880.TopicTerms = new List<string>{"Weapon Oils","Оружейные масла","applied oil"};
        // Bomb Conservation gives RefundChance 0.05 Form.Flat with Overs of Subject.ThrownAmmo and
        // Subject.Throwing. It mirrors Sceptres own11879: (1813, 1439) against (-1813, 1439).
        Node own11881 = Tree.AddNode("own11881","Bomb Conservation",NodeSize.Small,Branch.Flesh,new Vector2(1813f,1439f),
          new List<Mod>{new Mod(Stat.RefundChance,0.05f){Form=Form.Flat,Overs=new[]{Subject.ThrownAmmo,Subject.Throwing}}});
        own11881.Extra=null; own11881.Icon="v2:bombs"; own11881.Category="Bombs";
        own11881.TopicTerms = new List<string>{"Bombs","Бомбы","bomb throwing","бросок бомбы","chance to save bombs","шанс не потратить бомбу"};
    }
}
}
