/*
 * Registers forty small passive-tree nodes, ids own9541 through own9580, each by one Tree.AddNode
 * call followed by writes to Extra, Icon, Category and TopicTerms on the node that call returns.
 * Stats that always apply are passed as an array of (Stat, float) pairs. Stats limited to a
 * subject such as Melee, Spell or Attack are passed as a List of Mod objects whose Overs array
 * names that subject. Many positions come in pairs mirrored across the vertical axis, for example
 * (65, 703) and (-65, 703). The method is straight-line data with no branching, and one local
 * variable is reassigned for every entry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
	public static partial class CleanTree
	{
		/// <summary>
		/// Takes no arguments and returns nothing, so its only effect is what the AddNode calls and
		/// the property writes do. Every entry repeats the same five steps in the same order. A new
		/// node should copy a whole block and continue the consecutive id sequence.
		/// </summary>
		private static void Nodes9()
		{
			// ShieldFlat is given as a whole amount, 8, while the Pct stats further down are
			// written as fractions such as 0.05. The same name "Rune shield" is reused by own9553
			// and own9565, which grant ShieldPct instead, so the name alone does not show which
			// stat a node carries. Its mirror is own9547 at (-65, 703).
			Node node = Tree.AddNode("own9541", "Rune shield", NodeSize.Small, Branch.Eitr, new Vector2(65f, 703f), new (Stat, float)[] { (Stat.ShieldFlat, 8f) });
			// Every node in this method has Extra set to null explicitly rather than keeping
			// whatever AddNode gave it.
			node.Extra = null;
			node.Icon = "v2:rune-shield";
			node.Category = "Rune Shield";
			// The first two TopicTerms are the Category text and its Russian equivalent. Nodes
			// built from plain stat pairs carry only these two terms.
			node.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };

			// Grants two percentage stats, ArmorPct 0.06 and ShieldPct 0.05, yet the icon,
			// Category and TopicTerms name only armour. It mirrors own9546 at (546, 454).
			node = Tree.AddNode("own9542", "Armour and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-546f, 454f), new (Stat, float)[] { (Stat.ArmorPct, 0.06f), (Stat.ShieldPct, 0.05f) });
			node.Extra = null;
			node.Icon = "v2:armour";
			node.Category = "Armour";
			node.TopicTerms = new List<string> { "Armour", "Броня" };

			// A stat that applies only to one subject goes through the List<Mod> overload. The Mod
			// holds the stat and amount, and its Overs array restricts it to Subject.Melee.
			node = Tree.AddNode("own9543", "Melee damage", NodeSize.Small, Branch.Fists, new Vector2(-576f, -408f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[]
					{
						Subject.Melee
					}
				}
			});
			node.Extra = null;
			node.Icon = "v2:melee";
			node.Category = "Melee";
			// Nodes whose mods are restricted by Overs add lowercase phrases for that subject,
			// here "melee" and "in melee", after the category pair.
			node.TopicTerms = new List<string> { "Melee", "Ближний бой", "melee", "in melee" };

			// Uses two separate DamagePct mods of 0.06, one restricted to Melee and one to
			// Projectile, rather than one mod naming both subjects. Each mod keeps its own
			// single-subject restriction.
			node = Tree.AddNode("own9544", "Melee and projectile damage", NodeSize.Small, Branch.Wood, new Vector2(120f, -700f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[]
					{
						Subject.Melee
					}
				},
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[]
					{
						Subject.Projectile
					}
				}
			});
			node.Extra = null;
			node.Icon = "v2:general-combat";
			node.Category = "Combat";
			// Phrases for both subjects follow the category pair, in the same order as the mods.
			node.TopicTerms = new List<string> { "Combat", "Бой", "melee", "in melee", "projectile", "with projectiles" };

			// Draw speed, 0.04 DrawSpeedPct, sits on the Wind branch with the bow icon. own9557
			// and own9569 repeat it at positions further out.
			node = Tree.AddNode("own9545", "Draw speed", NodeSize.Small, Branch.Wind, new Vector2(641f, -295f), new (Stat, float)[] { (Stat.DrawSpeedPct, 0.04f) });
			node.Extra = null;
			node.Icon = "v2:bow";
			node.Category = "Bows";
			node.TopicTerms = new List<string> { "Bows", "Луки" };

			// Mirrors own9542 across the vertical axis. The only mod is DamagePct 0.06 restricted
			// to Subject.Attack, so TopicTerms add "attack" phrases.
			node = Tree.AddNode("own9546", "Attack damage", NodeSize.Small, Branch.Axes, new Vector2(546f, 454f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[]
					{
						Subject.Attack
					}
				}
			});
			node.Extra = null;
			node.Icon = "v2:general-combat";
			node.Category = "Combat";
			node.TopicTerms = new List<string> { "Combat", "Бой", "attack", "with attacks" };

			// MaxEitrFlat 5 is a flat amount. It shares the Eitr icon and category with the
			// EitrRegenPct nodes, so the Category groups by theme, not by stat.
			node = Tree.AddNode("own9547", "Maximum eitr", NodeSize.Small, Branch.Eitr, new Vector2(-65f, 703f), new (Stat, float)[] { (Stat.MaxEitrFlat, 5f) });
			node.Extra = null;
			node.Icon = "v2:eitr";
			node.Category = "Eitr";
			node.TopicTerms = new List<string> { "Eitr", "Эйтр" };

			// Pairs DamagePct 0.06 with CritDamagePct 0.08, and both are restricted to
			// Subject.Spell. One node therefore carries two spell-only mods with different stats.
			node = Tree.AddNode("own9548", "Spell Lethality", NodeSize.Small, Branch.WaterMagic, new Vector2(-666f, 246f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[]
					{
						Subject.Spell
					}
				},
				new Mod(Stat.CritDamagePct, 0.08f, false)
				{
					Overs = new Subject[]
					{
						Subject.Spell
					}
				}
			});
			node.Extra = null;
			node.Icon = "v2:spell";
			node.Category = "Spells";
			node.TopicTerms = new List<string> { "Spells", "Заклинания", "spell", "with spells" };

			// StaggerResistPct 0.04 on the War branch. It has no subject restriction, so it uses
			// the pair array.
			node = Tree.AddNode("own9549", "Stagger resistance", NodeSize.Small, Branch.War, new Vector2(-716f, -376f), new (Stat, float)[] { (Stat.StaggerResistPct, 0.04f) });
			node.Extra = null;
			node.Icon = "v2:stagger-res";
			node.Category = "Stagger Resistance";
			node.TopicTerms = new List<string> { "Stagger Resistance", "Сопротивление оглушению" };

			// AttackSpeedPct 0.02 has no subject restriction, so its TopicTerms hold only the
			// Combat pair. own9546 shares the Combat category but adds "attack" phrases. It
			// mirrors own9556 at (50, -770).
			node = Tree.AddNode("own9550", "Attack speed", NodeSize.Small, Branch.Flesh, new Vector2(-50f, -770f), new (Stat, float)[] { (Stat.AttackSpeedPct, 0.02f) });
			node.Extra = null;
			node.Icon = "v2:general-combat";
			node.Category = "Combat";
			node.TopicTerms = new List<string> { "Combat", "Бой" };

			node = Tree.AddNode("own9551", "Movement speed", NodeSize.Small, Branch.Wind, new Vector2(684f, -432f), new (Stat, float)[] { (Stat.MoveSpeedPct, 0.02f) });
			node.Extra = null;
			node.Icon = "v2:movement";
			node.Category = "Movement";
			node.TopicTerms = new List<string> { "Movement", "Передвижение" };

			node = Tree.AddNode("own9552", "Eitr regeneration", NodeSize.Small, Branch.Toil, new Vector2(692f, 342f), new (Stat, float)[] { (Stat.EitrRegenPct, 0.08f) });
			node.Extra = null;
			node.Icon = "v2:eitr";
			node.Category = "Eitr";
			node.TopicTerms = new List<string> { "Eitr", "Эйтр" };

			// Same visible name as own9541, but this node grants ShieldPct 0.05 instead of flat
			// shield.
			node = Tree.AddNode("own9553", "Rune shield", NodeSize.Small, Branch.Eitr, new Vector2(32f, 808f), new (Stat, float)[] { (Stat.ShieldPct, 0.05f) });
			node.Extra = null;
			node.Icon = "v2:rune-shield";
			node.Category = "Rune Shield";
			node.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };

			// Sits on Branch.Steel but combines MaxEitrFlat 5 with EitrRegenPct 0.08. These are
			// the same amounts as the separate Maximum eitr and Eitr regeneration nodes, and a
			// flat value and a fraction share one array.
			node = Tree.AddNode("own9554", "Eitr Flow", NodeSize.Small, Branch.Steel, new Vector2(-642f, 428f), new (Stat, float)[] { (Stat.MaxEitrFlat, 5f), (Stat.EitrRegenPct, 0.08f) });
			node.Extra = null;
			node.Icon = "v2:eitr";
			node.Category = "Eitr";
			node.TopicTerms = new List<string> { "Eitr", "Эйтр" };

			node = Tree.AddNode("own9555", "Melee damage", NodeSize.Small, Branch.Fists, new Vector2(-684f, -432f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[]
					{
						Subject.Melee
					}
				}
			});
			node.Extra = null;
			node.Icon = "v2:melee";
			node.Category = "Melee";
			node.TopicTerms = new List<string> { "Melee", "Ближний бой", "melee", "in melee" };

			node = Tree.AddNode("own9556", "Attack speed", NodeSize.Small, Branch.Flesh, new Vector2(50f, -770f), new (Stat, float)[] { (Stat.AttackSpeedPct, 0.02f) });
			node.Extra = null;
			node.Icon = "v2:general-combat";
			node.Category = "Combat";
			node.TopicTerms = new List<string> { "Combat", "Бой" };

			node = Tree.AddNode("own9557", "Draw speed", NodeSize.Small, Branch.Wind, new Vector2(716f, -376f), new (Stat, float)[] { (Stat.DrawSpeedPct, 0.04f) });
			node.Extra = null;
			node.Icon = "v2:bow";
			node.Category = "Bows";
			node.TopicTerms = new List<string> { "Bows", "Луки" };

			node = Tree.AddNode("own9558", "Attack damage", NodeSize.Small, Branch.Axes, new Vector2(642f, 428f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[]
					{
						Subject.Attack
					}
				}
			});
			node.Extra = null;
			node.Icon = "v2:general-combat";
			node.Category = "Combat";
			node.TopicTerms = new List<string> { "Combat", "Бой", "attack", "with attacks" };

			node = Tree.AddNode("own9559", "Maximum eitr", NodeSize.Small, Branch.Eitr, new Vector2(-32f, 808f), new (Stat, float)[] { (Stat.MaxEitrFlat, 5f) });
			node.Extra = null;
			node.Icon = "v2:eitr";
			node.Category = "Eitr";
			node.TopicTerms = new List<string> { "Eitr", "Эйтр" };

			// The two mods use different subjects: AreaPct 0.04 is restricted to Attack and
			// DamagePct 0.06 to Area. TopicTerms carry phrases for both.
			node = Tree.AddNode("own9560", "Attack Area", NodeSize.Small, Branch.WaterMagic, new Vector2(-692f, 342f), new List<Mod>
			{
				new Mod(Stat.AreaPct, 0.04f, false)
				{
					Overs = new Subject[]
					{
						Subject.Attack
					}
				},
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[]
					{
						Subject.Area
					}
				}
			});
			node.Extra = null;
			node.Icon = "v2:area";
			node.Category = "Area";
			node.TopicTerms = new List<string> { "Area", "Область действия", "attack", "with attacks", "area" };

			node = Tree.AddNode("own9561", "Stagger resistance", NodeSize.Small, Branch.War, new Vector2(-841f, -401f), new (Stat, float)[] { (Stat.StaggerResistPct, 0.04f) });
			node.Extra = null;
			node.Icon = "v2:stagger-res";
			node.Category = "Stagger Resistance";
			node.TopicTerms = new List<string> { "Stagger Resistance", "Сопротивление оглушению" };

			// Repeats the Flesh attack-speed node one step further out, at (-100, -870) against
			// (-50, -770). own9568 is its mirror.
			node = Tree.AddNode("own9562", "Attack speed", NodeSize.Small, Branch.Flesh, new Vector2(-100f, -870f), new (Stat, float)[] { (Stat.AttackSpeedPct, 0.02f) });
			node.Extra = null;
			node.Icon = "v2:general-combat";
			node.Category = "Combat";
			node.TopicTerms = new List<string> { "Combat", "Бой" };

			node = Tree.AddNode("own9563", "Movement speed", NodeSize.Small, Branch.Wind, new Vector2(768f, -528f), new (Stat, float)[] { (Stat.MoveSpeedPct, 0.02f) });
			node.Extra = null;
			node.Icon = "v2:movement";
			node.Category = "Movement";
			node.TopicTerms = new List<string> { "Movement", "Передвижение" };

			node = Tree.AddNode("own9564", "Eitr regeneration", NodeSize.Small, Branch.Toil, new Vector2(803f, 348f), new (Stat, float)[] { (Stat.EitrRegenPct, 0.08f) });
			node.Extra = null;
			node.Icon = "v2:eitr";
			node.Category = "Eitr";
			node.TopicTerms = new List<string> { "Eitr", "Эйтр" };

			node = Tree.AddNode("own9565", "Rune shield", NodeSize.Small, Branch.Eitr, new Vector2(73f, 929f), new (Stat, float)[] { (Stat.ShieldPct, 0.05f) });
			node.Extra = null;
			node.Icon = "v2:rune-shield";
			node.Category = "Rune Shield";
			node.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };

			node = Tree.AddNode("own9566", "Eitr Flow", NodeSize.Small, Branch.Steel, new Vector2(-703f, 522f), new (Stat, float)[] { (Stat.MaxEitrFlat, 5f), (Stat.EitrRegenPct, 0.08f) });
			node.Extra = null;
			node.Icon = "v2:eitr";
			node.Category = "Eitr";
			node.TopicTerms = new List<string> { "Eitr", "Эйтр" };

			node = Tree.AddNode("own9567", "Melee damage", NodeSize.Small, Branch.Fists, new Vector2(-768f, -528f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[]
					{
						Subject.Melee
					}
				}
			});
			node.Extra = null;
			node.Icon = "v2:melee";
			node.Category = "Melee";
			node.TopicTerms = new List<string> { "Melee", "Ближний бой", "melee", "in melee" };

			node = Tree.AddNode("own9568", "Attack speed", NodeSize.Small, Branch.Flesh, new Vector2(100f, -870f), new (Stat, float)[] { (Stat.AttackSpeedPct, 0.02f) });
			node.Extra = null;
			node.Icon = "v2:general-combat";
			node.Category = "Combat";
			node.TopicTerms = new List<string> { "Combat", "Бой" };

			node = Tree.AddNode("own9569", "Draw speed", NodeSize.Small, Branch.Wind, new Vector2(841f, -401f), new (Stat, float)[] { (Stat.DrawSpeedPct, 0.04f) });
			node.Extra = null;
			node.Icon = "v2:bow";
			node.Category = "Bows";
			node.TopicTerms = new List<string> { "Bows", "Луки" };

			node = Tree.AddNode("own9570", "Attack damage", NodeSize.Small, Branch.Axes, new Vector2(703f, 522f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[]
					{
						Subject.Attack
					}
				}
			});
			node.Extra = null;
			node.Icon = "v2:general-combat";
			node.Category = "Combat";
			node.TopicTerms = new List<string> { "Combat", "Бой", "attack", "with attacks" };

			node = Tree.AddNode("own9571", "Maximum eitr", NodeSize.Small, Branch.Eitr, new Vector2(-73f, 929f), new (Stat, float)[] { (Stat.MaxEitrFlat, 5f) });
			node.Extra = null;
			node.Icon = "v2:eitr";
			node.Category = "Eitr";
			node.TopicTerms = new List<string> { "Eitr", "Эйтр" };

			// Same mods and terms as own9560, placed further out at (-803, 348).
			node = Tree.AddNode("own9572", "Attack Area", NodeSize.Small, Branch.WaterMagic, new Vector2(-803f, 348f), new List<Mod>
			{
				new Mod(Stat.AreaPct, 0.04f, false)
				{
					Overs = new Subject[]
					{
						Subject.Attack
					}
				},
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[]
					{
						Subject.Area
					}
				}
			});
			node.Extra = null;
			node.Icon = "v2:area";
			node.Category = "Area";
			node.TopicTerms = new List<string> { "Area", "Область действия", "attack", "with attacks", "area" };

			// HealthRegenPct 0.06 on the War branch. It is the only Health-category node in this
			// method.
			node = Tree.AddNode("own9573", "Health regeneration", NodeSize.Small, Branch.War, new Vector2(-875f, -340f), new (Stat, float)[] { (Stat.HealthRegenPct, 0.06f) });
			node.Extra = null;
			node.Icon = "v2:health";
			node.Category = "Health";
			node.TopicTerms = new List<string> { "Health", "Здоровье" };

			// Combines ArmorPct 0.06 with EvasionRatingPct 0.03. Unlike own9542, the icon,
			// Category and TopicTerms name both stats.
			node = Tree.AddNode("own9574", "Armour and evasion", NodeSize.Small, Branch.Flesh, new Vector2(-150f, -870f), new (Stat, float)[] { (Stat.ArmorPct, 0.06f), (Stat.EvasionRatingPct, 0.03f) });
			node.Extra = null;
			node.Icon = "v2:composite-armour-evasion";
			node.Category = "Armour and Evasion";
			node.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };

			node = Tree.AddNode("own9575", "Evasion", NodeSize.Small, Branch.Wind, new Vector2(732f, -588f), new (Stat, float)[] { (Stat.EvasionRatingPct, 0.03f) });
			node.Extra = null;
			node.Icon = "v2:evasion";
			node.Category = "Evasion";
			node.TopicTerms = new List<string> { "Evasion", "Уклонение" };

			// Pairs EvasionRatingPct 0.03 with ShieldPct 0.05 under a composite icon and category
			// that name both.
			node = Tree.AddNode("own9576", "Evasion and rune shield", NodeSize.Small, Branch.Toil, new Vector2(828f, 305f), new (Stat, float)[] { (Stat.EvasionRatingPct, 0.03f), (Stat.ShieldPct, 0.05f) });
			node.Extra = null;
			node.Icon = "v2:composite-evasion-rune";
			node.Category = "Evasion and Rune Shield";
			node.TopicTerms = new List<string> { "Evasion and Rune Shield", "Уклонение и рунный щит" };

			// ShieldRegenPct 0.05 shares the Rune Shield icon and category with the ShieldFlat and
			// ShieldPct nodes.
			node = Tree.AddNode("own9577", "Rune shield recharge", NodeSize.Small, Branch.Eitr, new Vector2(143f, 928f), new (Stat, float)[] { (Stat.ShieldRegenPct, 0.05f) });
			node.Extra = null;
			node.Icon = "v2:rune-shield";
			node.Category = "Rune Shield";
			node.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };

			node = Tree.AddNode("own9578", "Armour and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-678f, 565f), new (Stat, float)[] { (Stat.ArmorPct, 0.06f), (Stat.ShieldPct, 0.05f) });
			node.Extra = null;
			node.Icon = "v2:armour";
			node.Category = "Armour";
			node.TopicTerms = new List<string> { "Armour", "Броня" };

			// AilmentBuildPct 0.16 is restricted to Subject.Staggering, the largest single amount
			// in this method. Its TopicTerms add only "stagger".
			node = Tree.AddNode("own9579", "Stagger power", NodeSize.Small, Branch.Fists, new Vector2(-732f, -588f), new List<Mod>
			{
				new Mod(Stat.AilmentBuildPct, 0.16f, false)
				{
					Overs = new Subject[]
					{
						Subject.Staggering
					}
				}
			});
			node.Extra = null;
			node.Icon = "v2:stagger";
			node.Category = "Stagger";
			node.TopicTerms = new List<string> { "Stagger", "Оглушение", "stagger" };

			// Same mods and terms as own9544 at (120, -700), placed further out at (150, -870).
			node = Tree.AddNode("own9580", "Melee and projectile damage", NodeSize.Small, Branch.Wood, new Vector2(150f, -870f), new List<Mod>
			{
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[]
					{
						Subject.Melee
					}
				},
				new Mod(Stat.DamagePct, 0.06f, false)
				{
					Overs = new Subject[]
					{
						Subject.Projectile
					}
				}
			});
			node.Extra = null;
			node.Icon = "v2:general-combat";
			node.Category = "Combat";
			node.TopicTerms = new List<string> { "Combat", "Бой", "melee", "in melee", "projectile", "with projectiles" };
		}
	}
}
