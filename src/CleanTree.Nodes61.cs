/*
 * Registers forty passive-tree nodes, ids own11922 to own11961, by calling Tree.AddNode with an
 * id, display name, size, branch, map position and optionally modifiers, then setting display and
 * search fields on each Node it returns. Three AddNode forms appear: no modifiers, a List<Mod>,
 * and an array of (Stat, float) pairs. Most entries cycle through six kinds: an unnamed Flesh
 * node, Throwing Weapons, Rune Shield, One-Handed Weapons, a Toil node named by its id, and
 * Defensive Accessories, with notables of the same kinds in the middle. Seven differing small
 * nodes close the method. Most nodes face a partner at the same y with x negated.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PathOfSelnotix;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
namespace PassiveTree
{
	public static partial class CleanTree
	{
		/// <summary>
		/// Takes no arguments and returns nothing. Its whole effect is the AddNode calls and the
		/// field writes on each returned Node, so what a second call does with ids already
		/// registered depends on Tree.AddNode.
		/// </summary>
		private static void Nodes61()
		{
			// A Flesh node with an empty name and no modifiers. Its Category is the empty string,
			// while the Toil nodes built the same way get null, so a check for a missing category
			// has to accept both values.
			Node node = Tree.AddNode("own11922", "", NodeSize.Small, Branch.Flesh, new Vector2(950f, -2510f));
			node.Extra = null;
			node.Icon = null;
			node.Category = "";
			// Each small Throwing Weapons node carries one DamagePct mod of 0.06, limited by Overs
			// to Subject.Throwing. (NodeSize)1 and the (Branch) casts pass raw enum values where
			// other calls use named members.
			Node node2 = Tree.AddNode("own11923", "Throwing Weapons", (NodeSize)1, (Branch)14, new Vector2(1699f, 2078f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[1] { Subject.Throwing }
				}
			});
			node2.Extra = null;
			node2.Icon = "v2:throwing";
			node2.Category = "Throwing Weapons";
			// TopicTerms pairs the English category with its Russian form, then adds lowercase
			// phrases. Scattered Steel and Caster's Weave keep fewer terms.
			node2.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие", "throwing", "when throwing" };
			// Small Rune Shield nodes use the (Stat, float) overload with a single ShieldFlat of
			// 8, so no Form or Overs can be attached. This one at (-2649, 432) has no partner with
			// x negated, unlike the later Rune Shield nodes.
			Node node3 = Tree.AddNode("own11924", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-2649f, 432f), new (Stat, float)[1] { (Stat.ShieldFlat, 8f) });
			node3.Extra = null;
			node3.Icon = "v2:rune-shield";
			node3.Category = "Rune Shield";
			node3.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
			// One-Handed small nodes give AttackSpeedPct 0.02 under Subject.OneHanded at negative
			// x. Each faces a Flesh node with x negated, e.g. (-1180, -3310) against (1180,
			// -3310).
			Node node4 = Tree.AddNode("own11925", "One-Handed Weapons", (NodeSize)1, (Branch)11, new Vector2(-1180f, -3310f), new List<Mod>
			{
				new Mod(Stat.AttackSpeedPct, 0.02f, false)
				{
					Overs = new Subject[1] { Subject.OneHanded }
				}
			});
			node4.Extra = null;
			node4.Icon = "v2:onehanded";
			node4.Category = "One-Handed Weapons";
			node4.TopicTerms = new List<string> { "One-Handed Weapons", "Одноручное оружие", "one-handed", "with one-handed weapons" };
			// A Toil node named by its own id, with no modifiers and a null Category. It sits at
			// (3457, 633), facing the Rune Shield node at (-3457, 633).
			Node node5 = Tree.AddNode("own11926", "own11926", NodeSize.Small, Branch.Toil, new Vector2(3457f, 633f));
			node5.Extra = null;
			node5.Icon = null;
			node5.Category = null;
			// Adds two EquipmentAffixEffectPct mods of 0.06 that share Subject.ItemAccessory and
			// differ only in the affix group, defensive or resource. (-2277, 2677) faces the
			// Throwing Weapons node at (2277, 2677).
			Node node6 = Tree.AddNode("own11927", "Defensive Accessories", (NodeSize)1, (Branch)10, new Vector2(-2277f, 2677f), new List<Mod>
			{
				new Mod(Stat.EquipmentAffixEffectPct, 0.06f, false)
				{
					Overs = new Subject[2] { Subject.ItemAccessory, Subject.EquipmentDefensiveAffixes }
				},
				new Mod(Stat.EquipmentAffixEffectPct, 0.06f, false)
				{
					Overs = new Subject[2] { Subject.ItemAccessory, Subject.EquipmentResourceAffixes }
				}
			});
			node6.Extra = null;
			node6.Icon = "v2:utility-equipment";
			// Category and Icon name the wider equipment group rather than the display name, and
			// TopicTerms lists phrases for both affix groups.
			node6.Category = "Equipment and Accessories";
			node6.TopicTerms = new List<string> { "Equipment and Accessories", "Экипировка и аксессуары", "accessory", "аксессуар", "for defensive affixes", "for resource and recovery affixes" };
			Node node7 = Tree.AddNode("own11928", "", NodeSize.Small, Branch.Flesh, new Vector2(1180f, -3310f));
			node7.Extra = null;
			node7.Icon = null;
			node7.Category = "";
			Node node8 = Tree.AddNode("own11929", "Throwing Weapons", (NodeSize)1, (Branch)14, new Vector2(2277f, 2677f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[1] { Subject.Throwing }
				}
			});
			node8.Extra = null;
			node8.Icon = "v2:throwing";
			node8.Category = "Throwing Weapons";
			node8.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие", "throwing", "when throwing" };
			Node node9 = Tree.AddNode("own11930", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-3457f, 633f), new (Stat, float)[1] { (Stat.ShieldFlat, 8f) });
			node9.Extra = null;
			node9.Icon = "v2:rune-shield";
			node9.Category = "Rune Shield";
			node9.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
			// The second cycle steps each position inward. One-Handed moves from y -3310 to -3170,
			// and the Flesh partner follows at (1110, -3170).
			Node node10 = Tree.AddNode("own11931", "One-Handed Weapons", (NodeSize)1, (Branch)11, new Vector2(-1110f, -3170f), new List<Mod>
			{
				new Mod(Stat.AttackSpeedPct, 0.02f, false)
				{
					Overs = new Subject[1] { Subject.OneHanded }
				}
			});
			node10.Extra = null;
			node10.Icon = "v2:onehanded";
			node10.Category = "One-Handed Weapons";
			node10.TopicTerms = new List<string> { "One-Handed Weapons", "Одноручное оружие", "one-handed", "with one-handed weapons" };
			Node node11 = Tree.AddNode("own11932", "own11932", NodeSize.Small, Branch.Toil, new Vector2(3300f, 624f));
			node11.Extra = null;
			node11.Icon = null;
			node11.Category = null;
			// The same two 0.06 mods as the first Defensive Accessories node. (-2190, 2546) faces
			// the Throwing node at (2190, 2546).
			Node node12 = Tree.AddNode("own11933", "Defensive Accessories", (NodeSize)1, (Branch)10, new Vector2(-2190f, 2546f), new List<Mod>
			{
				new Mod(Stat.EquipmentAffixEffectPct, 0.06f, false)
				{
					Overs = new Subject[2] { Subject.ItemAccessory, Subject.EquipmentDefensiveAffixes }
				},
				new Mod(Stat.EquipmentAffixEffectPct, 0.06f, false)
				{
					Overs = new Subject[2] { Subject.ItemAccessory, Subject.EquipmentResourceAffixes }
				}
			});
			node12.Extra = null;
			node12.Icon = "v2:utility-equipment";
			node12.Category = "Equipment and Accessories";
			node12.TopicTerms = new List<string> { "Equipment and Accessories", "Экипировка и аксессуары", "accessory", "аксессуар", "for defensive affixes", "for resource and recovery affixes" };
			Node node13 = Tree.AddNode("own11934", "", NodeSize.Small, Branch.Flesh, new Vector2(1110f, -3170f));
			node13.Extra = null;
			node13.Icon = null;
			node13.Category = "";
			Node node14 = Tree.AddNode("own11935", "Throwing Weapons", (NodeSize)1, (Branch)14, new Vector2(2190f, 2546f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[1] { Subject.Throwing }
				}
			});
			node14.Extra = null;
			node14.Icon = "v2:throwing";
			node14.Category = "Throwing Weapons";
			node14.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие", "throwing", "when throwing" };
			// (-3300, 624) faces the Toil node at (3300, 624). ShieldFlat stays at 8 on every
			// small Rune Shield node.
			Node node15 = Tree.AddNode("own11936", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-3300f, 624f), new (Stat, float)[1] { (Stat.ShieldFlat, 8f) });
			node15.Extra = null;
			node15.Icon = "v2:rune-shield";
			node15.Category = "Rune Shield";
			node15.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
			// The One-Handed notable. Its attack speed of 0.05 is 2.5 times the 0.02 of a small
			// node. It also adds a KnockbackPct of 0.1 with Form.Inc under the same subject.
			Node node16 = Tree.AddNode("own11937", "Free Fist", NodeSize.Notable, (Branch)11, new Vector2(-1070f, -2980f), new List<Mod>
			{
				new Mod(Stat.AttackSpeedPct, 0.05f, false)
				{
					Overs = new Subject[1] { Subject.OneHanded }
				},
				new Mod(Stat.KnockbackPct, 0.1f, false)
				{
					Form = Form.Inc,
					Overs = new Subject[1] { Subject.OneHanded }
				}
			});
			node16.Extra = null;
			node16.Icon = "v2:onehanded";
			node16.Category = "One-Handed Weapons";
			node16.TopicTerms = new List<string> { "One-Handed Weapons", "Одноручное оружие", "one-handed", "with one-handed weapons" };
			// MasteryNotable, MasteryId and Options are set together here. This gives the node two
			// NodeOption entries, each holding one mastery stat at value 1 plus its own Id and
			// Icon.
			node16.MasteryNotable = true;
			node16.MasteryId = "cat:pov:plan-onehand";
			node16.Options = new List<NodeOption>
			{
				new NodeOption
				{
					// Option names are Russian or English in this method. Ids o1682 and o1683 run
					// in sequence, as o2617 to o2620 do for Caster's Weave.
					Name = "Перехват",
					Id = "o1682",
					Icon = "v2m:plan-onehand-m-f6aab25a",
					Broken = false,
					Extra = null,
					Mods = new List<Mod>
					{
						new Mod(Stat.MasteryOnehand1, 1f, false)
					}
				},
				new NodeOption
				{
					Name = "Лёгкая рука",
					Id = "o1683",
					Icon = "v2m:plan-onehand-m-1c3b06ac",
					Broken = false,
					Extra = null,
					Mods = new List<Mod>
					{
						new Mod(Stat.MasteryOnehand2, 1f, false)
					}
				}
			};
			// A Toil notable named by its id, with no modifiers. It is flagged MasteryNotable but
			// gets no MasteryId or Options. (3116, 563) faces Caster's Weave at (-3116, 563).
			Node node17 = Tree.AddNode("own11938", "own11938", NodeSize.Notable, Branch.Toil, new Vector2(3116f, 563f));
			node17.Extra = null;
			node17.Icon = null;
			node17.Category = null;
			node17.MasteryNotable = true;
			// Repeats the Defensive Accessories pair at 0.15 each, 2.5 times the 0.06 of a small
			// node.
			Node node18 = Tree.AddNode("own11939", "Keeper's Ward", NodeSize.Notable, (Branch)10, new Vector2(-2046f, 2417f), new List<Mod>
			{
				new Mod(Stat.EquipmentAffixEffectPct, 0.15f, false)
				{
					Overs = new Subject[2] { Subject.ItemAccessory, Subject.EquipmentDefensiveAffixes }
				},
				new Mod(Stat.EquipmentAffixEffectPct, 0.15f, false)
				{
					Overs = new Subject[2] { Subject.ItemAccessory, Subject.EquipmentResourceAffixes }
				}
			});
			node18.Extra = null;
			node18.Icon = "v2:utility-equipment";
			node18.Category = "Equipment and Accessories";
			node18.TopicTerms = new List<string> { "Equipment and Accessories", "Экипировка и аксессуары", "accessory", "аксессуар", "for defensive affixes", "for resource and recovery affixes" };
			// The Flesh notable at (1070, -2980), facing Free Fist. Like the small Flesh nodes, it
			// has an empty name and no modifiers.
			Node node19 = Tree.AddNode("own11940", "", NodeSize.Notable, Branch.Flesh, new Vector2(1070f, -2980f));
			node19.Extra = null;
			node19.Icon = null;
			node19.Category = "";
			// Pairs one flat extra projectile with a DamagePct of -0.25 on Subject.Projectile.
			// That Mod is the only one here built with true as its third argument.
			Node node20 = Tree.AddNode("own11941", "Scattered Steel", NodeSize.Notable, (Branch)14, new Vector2(2046f, 2417f), new List<Mod>
			{
				new Mod(Stat.ExtraProjectiles, 1f, false)
				{
					Form = Form.Flat
				},
				new Mod(Stat.DamagePct, -0.25f, true)
				{
					Overs = new Subject[1] { Subject.Projectile }
				}
			});
			node20.Extra = null;
			node20.Icon = "v2:additional-projectiles";
			node20.Category = "Throwing Weapons";
			// Only the two category names appear, without the lowercase throwing phrases of the
			// small nodes.
			node20.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие" };
			// ShieldFlat 20, against 8 on each small Rune Shield node. It also adds ShieldPct
			// 0.125, limited to Subject.FromEquipped together with Subject.ItemBody.
			Node node21 = Tree.AddNode("own11942", "Caster's Weave", NodeSize.Notable, (Branch)10, new Vector2(-3116f, 563f), new List<Mod>
			{
				new Mod(Stat.ShieldFlat, 20f, false),
				new Mod(Stat.ShieldPct, 0.125f, false)
				{
					Overs = new Subject[2] { Subject.FromEquipped, Subject.ItemBody }
				}
			});
			node21.Extra = null;
			node21.Icon = "v2:rune-shield";
			node21.Category = "Rune Shield";
			// Tags and TopicTerms hold only the English category, with no Russian term as on the
			// small Rune Shield nodes.
			node21.Tags = new List<string> { "Rune Shield" };
			node21.TopicTerms = new List<string> { "Rune Shield" };
			node21.MasteryNotable = true;
			node21.MasteryId = "cat:pov:plan-rune";
			// Four options, ids o2617 to o2620. Option icons use the v2m: prefix, while node icons
			// use v2:.
			node21.Options = new List<NodeOption>
			{
				new NodeOption
				{
					// A single HealthToShieldPct of 0.1 with no Form or Overs.
					Name = "Between Wound and Rune",
					Id = "o2617",
					Icon = "v2m:plan-rune-m-a85ddd07",
					Broken = false,
					Extra = null,
					Mods = new List<Mod>
					{
						new Mod(Stat.HealthToShieldPct, 0.1f, false)
					}
				},
				new NodeOption
				{
					Name = "Пластины и руны",
					Id = "o2618",
					Icon = "v2m:plan-armour-m-dbe83c39",
					Broken = false,
					Extra = "Указанная доля брони от шлема и нагрудника становится рунным щитом по коэффициенту защитных баз. Перенесённая броня теряется. Несовместимо с «Рунной закалкой».",
					Mods = new List<Mod>
					{
						new Mod(Stat.EquipmentDefenceConversionPct, 0.5f, false)
						{
							// The option's Extra holds a Russian note about moving part of helmet
							// and body armour into rune shield and losing the moved armour. The
							// Mod encodes 0.5 with four Subjects: from armour, to rune shield,
							// helmet and body.
							Overs = new Subject[4] { Subject.FromItemArmour, Subject.ToItemRuneShield, Subject.ItemHelmet, Subject.ItemBody }
						}
					}
				},
				new NodeOption
				{
					Name = "Runic Mending",
					Id = "o2619",
					Icon = "v2m:i5",
					Broken = false,
					Extra = null,
					Mods = new List<Mod>
					{
						new Mod(Stat.RegenToShield, 1f, false)
					}
				},
				new NodeOption
				{
					Name = "Keep the Rune",
					Id = "o2620",
					Icon = "v2m:newtry-MasteryEvasion1",
					Broken = false,
					Extra = null,
					Mods = new List<Mod>
					{
						new Mod(Stat.MasteryEvasion1, 1f, false)
						{
							// Mastery stat at value 1, the same shape as the Free Fist options
							// except that Form.Flat is set explicitly.
							Form = Form.Flat
						}
					}
				}
			};
			// After the notables the small-node cycle resumes further inward. One-Handed y runs
			// -3310, -3170, -2980, -2810, then -2680.
			Node node22 = Tree.AddNode("own11943", "One-Handed Weapons", (NodeSize)1, (Branch)11, new Vector2(-1100f, -2810f), new List<Mod>
			{
				new Mod(Stat.AttackSpeedPct, 0.02f, false)
				{
					Overs = new Subject[1] { Subject.OneHanded }
				}
			});
			node22.Extra = null;
			node22.Icon = "v2:onehanded";
			node22.Category = "One-Handed Weapons";
			node22.TopicTerms = new List<string> { "One-Handed Weapons", "Одноручное оружие", "one-handed", "with one-handed weapons" };
			// (2984, 452) faces the Rune Shield node at (-2984, 452).
			Node node23 = Tree.AddNode("own11944", "own11944", NodeSize.Small, Branch.Toil, new Vector2(2984f, 452f));
			node23.Extra = null;
			node23.Icon = null;
			node23.Category = null;
			// (-1884, 2358) faces the Throwing Weapons node at (1884, 2358).
			Node node24 = Tree.AddNode("own11945", "Defensive Accessories", (NodeSize)1, (Branch)10, new Vector2(-1884f, 2358f), new List<Mod>
			{
				new Mod(Stat.EquipmentAffixEffectPct, 0.06f, false)
				{
					Overs = new Subject[2] { Subject.ItemAccessory, Subject.EquipmentDefensiveAffixes }
				},
				new Mod(Stat.EquipmentAffixEffectPct, 0.06f, false)
				{
					Overs = new Subject[2] { Subject.ItemAccessory, Subject.EquipmentResourceAffixes }
				}
			});
			node24.Extra = null;
			node24.Icon = "v2:utility-equipment";
			node24.Category = "Equipment and Accessories";
			node24.TopicTerms = new List<string> { "Equipment and Accessories", "Экипировка и аксессуары", "accessory", "аксессуар", "for defensive affixes", "for resource and recovery affixes" };
			Node node25 = Tree.AddNode("own11946", "", NodeSize.Small, Branch.Flesh, new Vector2(1100f, -2810f));
			node25.Extra = null;
			node25.Icon = null;
			node25.Category = "";
			Node node26 = Tree.AddNode("own11947", "Throwing Weapons", (NodeSize)1, (Branch)14, new Vector2(1884f, 2358f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[1] { Subject.Throwing }
				}
			});
			node26.Extra = null;
			node26.Icon = "v2:throwing";
			node26.Category = "Throwing Weapons";
			node26.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие", "throwing", "when throwing" };
			Node node27 = Tree.AddNode("own11948", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-2984f, 452f), new (Stat, float)[1] { (Stat.ShieldFlat, 8f) });
			node27.Extra = null;
			node27.Icon = "v2:rune-shield";
			node27.Category = "Rune Shield";
			node27.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
			Node node28 = Tree.AddNode("own11949", "One-Handed Weapons", (NodeSize)1, (Branch)11, new Vector2(-990f, -2680f), new List<Mod>
			{
				new Mod(Stat.AttackSpeedPct, 0.02f, false)
				{
					Overs = new Subject[1] { Subject.OneHanded }
				}
			});
			node28.Extra = null;
			node28.Icon = "v2:onehanded";
			node28.Category = "One-Handed Weapons";
			node28.TopicTerms = new List<string> { "One-Handed Weapons", "Одноручное оружие", "one-handed", "with one-handed weapons" };
			// (2816, 483) faces the last small Rune Shield node at (-2816, 483).
			Node node29 = Tree.AddNode("own11950", "own11950", NodeSize.Small, Branch.Toil, new Vector2(2816f, 483f));
			node29.Extra = null;
			node29.Icon = null;
			node29.Category = null;
			// (-1826, 2197) faces the last Throwing Weapons node at (1826, 2197).
			Node node30 = Tree.AddNode("own11951", "Defensive Accessories", (NodeSize)1, (Branch)10, new Vector2(-1826f, 2197f), new List<Mod>
			{
				new Mod(Stat.EquipmentAffixEffectPct, 0.06f, false)
				{
					Overs = new Subject[2] { Subject.ItemAccessory, Subject.EquipmentDefensiveAffixes }
				},
				new Mod(Stat.EquipmentAffixEffectPct, 0.06f, false)
				{
					Overs = new Subject[2] { Subject.ItemAccessory, Subject.EquipmentResourceAffixes }
				}
			});
			node30.Extra = null;
			node30.Icon = "v2:utility-equipment";
			node30.Category = "Equipment and Accessories";
			node30.TopicTerms = new List<string> { "Equipment and Accessories", "Экипировка и аксессуары", "accessory", "аксессуар", "for defensive affixes", "for resource and recovery affixes" };
			Node node31 = Tree.AddNode("own11952", "", NodeSize.Small, Branch.Flesh, new Vector2(990f, -2680f));
			node31.Extra = null;
			node31.Icon = null;
			node31.Category = "";
			Node node32 = Tree.AddNode("own11953", "Throwing Weapons", (NodeSize)1, (Branch)14, new Vector2(1826f, 2197f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[1] { Subject.Throwing }
				}
			});
			node32.Extra = null;
			node32.Icon = "v2:throwing";
			node32.Category = "Throwing Weapons";
			node32.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие", "throwing", "when throwing" };
			Node node33 = Tree.AddNode("own11954", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-2816f, 483f), new (Stat, float)[1] { (Stat.ShieldFlat, 8f) });
			node33.Extra = null;
			node33.Icon = "v2:rune-shield";
			node33.Category = "Rune Shield";
			node33.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
			// DamagePct 0.01 with Form.Inc. From ties it to AffixSource.StreakLinks with Per 1,
			// rather than leaving it a fixed amount. (-50, -2950) faces Health and Stamina at (50,
			// -2950).
			Node node34 = Tree.AddNode("own11955", "Attack Chain", NodeSize.Small, Branch.Flesh, new Vector2(-50f, -2950f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.01f, false)
				{
					Form = Form.Inc,
					From = AffixSource.StreakLinks,
					Per = 1f
				}
			});
			node34.Extra = null;
			node34.Icon = "v2:attack-combo";
			node34.Category = "Attack Combo";
			node34.TopicTerms = new List<string> { "Attack Combo", "Серия атак", "combo hit", "Combo hit" };
			// PenetrationPct 0.04 with Form.Flat under Subject.Poison. (2580, 1432) faces
			// Resilience at (-2580, 1432).
			Node node35 = Tree.AddNode("own11956", "Poison Penetration", (NodeSize)1, (Branch)14, new Vector2(2580f, 1432f), new List<Mod>
			{
				new Mod(Stat.PenetrationPct, 0.04f, false)
				{
					Form = Form.Flat,
					Overs = new Subject[1] { Subject.Poison }
				}
			});
			node35.Extra = null;
			node35.Icon = "v2:poison";
			node35.Category = "Poison and Poisoning";
			// Tags hold lowercase English keywords, kept apart from the TopicTerms list.
			node35.Tags = new List<string> { "poison", "damage", "penetration" };
			node35.TopicTerms = new List<string> { "Poison and Poisoning", "Яд и отравление", "poison" };
			// DamagePct 0.06 with Form.Inc under Subject.Area. (-2530, 1518) faces Knives at
			// (2530, 1518).
			Node node36 = Tree.AddNode("own11957", "Area of Effect", (NodeSize)1, (Branch)10, new Vector2(-2530f, 1518f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Form = Form.Inc,
					Overs = new Subject[1] { Subject.Area }
				}
			});
			node36.Extra = null;
			node36.Icon = "v2:area";
			node36.Category = "Area";
			node36.TopicTerms = new List<string> { "Area", "Область действия", "area" };
			// The only modifier is 0.03 on MaxHealthFlat with Form.Inc and no Subject.
			Node node37 = Tree.AddNode("own11958", "Health and Stamina", NodeSize.Small, Branch.Flesh, new Vector2(50f, -2950f), new List<Mod>
			{
				new Mod(Stat.MaxHealthFlat, 0.03f, false)
				{
					Form = Form.Inc
				}
			});
			node37.Extra = null;
			node37.Icon = "v2:composite-health-stamina";
			node37.Category = "Health and Stamina";
			node37.TopicTerms = new List<string> { "Health and Stamina", "Здоровье и стамина" };
			// AilmentBuildPct 0.16 with Form.Inc, limited by two Subjects, Knives and Ailment.
			Node node38 = Tree.AddNode("own11959", "Knives", (NodeSize)1, (Branch)14, new Vector2(2530f, 1518f), new List<Mod>
			{
				new Mod(Stat.AilmentBuildPct, 0.16f, false)
				{
					Form = Form.Inc,
					Overs = new Subject[2] { Subject.Knives, Subject.Ailment }
				}
			});
			node38.Extra = null;
			node38.Icon = "v2:weapon-knives";
			node38.Category = "Knives";
			// Tags mix Russian and English keywords. TopicTerms adds singular and phrase forms in
			// both languages.
			node38.Tags = new List<string> { "Ножи", "недуги", "накопление", "ailment buildup", "Knives" };
			node38.TopicTerms = new List<string> { "Knives", "Ножи", "knife", "with knives", "ailment", "недуг" };
			// SteadfastReductionPct 0.02 with Form.Inc. Category, Tags and TopicTerms all use
			// Endurance, not the display name.
			Node node39 = Tree.AddNode("own11960", "Resilience", NodeSize.Small, Branch.Steel, new Vector2(-2580f, 1432f), new List<Mod>
			{
				new Mod(Stat.SteadfastReductionPct, 0.02f, false)
				{
					Form = Form.Inc
				}
			});
			node39.Extra = null;
			node39.Icon = "v2:damage-mitigation";
			node39.Category = "Endurance";
			node39.Tags = new List<string> { "Endurance" };
			node39.TopicTerms = new List<string> { "Endurance" };
			// Carries the same mod and topic fields as the first Attack Chain. Its position (-110,
			// -3010) has no partner with x negated.
			Node node40 = Tree.AddNode("own11961", "Attack Chain", NodeSize.Small, Branch.Flesh, new Vector2(-110f, -3010f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.01f, false)
				{
					Form = Form.Inc,
					From = AffixSource.StreakLinks,
					Per = 1f
				}
			});
			node40.Extra = null;
			node40.Icon = "v2:attack-combo";
			node40.Category = "Attack Combo";
			node40.TopicTerms = new List<string> { "Attack Combo", "Серия атак", "combo hit", "Combo hit" };
		}

	}
}
