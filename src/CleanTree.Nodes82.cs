/*
 * Registers a batch of passive-tree nodes, one `Tree.AddNode` call per node, and then sets
 * `Extra`, `Icon`, `Category` and sometimes `TopicTerms` on the node it returns. Nodes that carry
 * bonuses are built through reusable locals (`Name`, `Note`, `Size`, `Color`, `Pos`, `Mods`), with
 * the ints cast to `NodeSize` and `Branch` at the call. The remaining nodes are added inline, some
 * with a one-item `Mod` list and most with no mods at all. Each `Mod` pairs a `Stat` with a
 * fractional value and may narrow itself with `Form`, an `Overs` subject list or `Gates`
 * conditions. The single variable `N` is overwritten by every `AddNode` call, so each block's
 * property writes must come after its own call and before the next one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
		public static partial class CleanTree
		{
				/// <summary>
				/// Adds the nodes strictly in source order; the method returns nothing, and the
				/// `Tree.AddNode` calls are its only output.
				/// </summary>
				private static void Nodes82()
				{
						// These locals are reassigned in full for every staged block, so no value
						// leaks from one node into the next.
						var Name = "own12769";
						var Note = "Meads";
						var Size = 1;
						var Color = 10;
						// Many positions come in x-mirrored pairs, for example (-3130, 2719) here
						// and (3130, 2719) for own12771, or (-860, -4150) for own12773 and (860,
						// -4150) for own12776.
						var Pos = new Vector2(-3130f, 2719f);
						// A new list is made for each staged node, so later `Add` calls never go
						// into a list already handed to an earlier `AddNode` call.
						var Mods = new List<Mod>();
						// more: false with no Form set leaves the bonus type to the Mod default,
						// unlike the Flat and Inc bonuses below; 0.06f reads as 6% on a 1.0 scale.
						Mods.Add(new Mod(Stat.ConsumedBrewEffectPct, 0.06f, more: false)
						{
								Overs = [Subject.Mead],
						});
						// `N` now holds this node, and the three property writes below must stay
						// ahead of the next `AddNode` call, which reassigns it.
						var N = Tree.AddNode(Name, Note, (NodeSize)Size, (Branch)Color, Pos, Mods);
						
						// `Extra` is set to null explicitly on every node this method adds.
						N.Extra = null;
						N.Icon = "v2:mead";
						N.Category = "Meads";
						
						// `TopicTerms` mixes English and Russian terms, and each node gets its own
						// new list rather than a shared one.
						N.TopicTerms = new List<string> { "Meads", "Медовухи", "fermented mead" };

						Name = "own12770";
						Note = "Ailment Build-up Resistance";
						Size = 1;
						Color = 11;
						Pos = new Vector2(790f, -4070f);
						Mods = new List<Mod>();
						// A flat 0.04f resistance that applies only over the Poisoning subject;
						// own12776 repeats it exactly at the mirrored position.
						Mods.Add(new Mod(Stat.AilmentResistPct, 0.04f, more: false)
						{
								Form = Form.Flat,
								Overs = [Subject.Poisoning],
						});
						N = Tree.AddNode(Name, Note, (NodeSize)Size, (Branch)Color, Pos, Mods);
						
						N.Extra = null;
						N.Icon = "v2:poison-defence";
						N.Category = "Ailment Resistance";
						
						N.TopicTerms = new List<string> { "Ailment Resistance",
								"Сопротивление недугам", "poisoning" };

						// A node added with no mods, whose `Note` repeats its name and whose
						// `Icon` and `Category` are null; the Toil and Steel nodes added this way
						// in this method all follow that pattern and get no `TopicTerms`.
						N = Tree.AddNode("own12771", "own12771", NodeSize.Small, Branch.Toil, new Vector2(3130f, 2719f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						// The mod list is built inline, and its resistance has no `Overs`, unlike
						// own12770, which narrows the same 0.04f to Poisoning.
						N = Tree.AddNode("own12772", "Ailment Resistance and Cleansing", NodeSize.Small, Branch.Steel, new Vector2(-3920f, 1351f), new List<Mod> { new Mod(Stat.AilmentResistPct, 0.04f, more: false)
								{
										Form = Form.Flat,
								} });
						
						N.Extra = null;
						N.Icon = "v2:ailment-res";
						N.Category = "Ailment Resistance";
						
						N.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам" };

						// Flesh placeholders get an empty `Note` or "Reserve" and an empty
						// `Category`, while Toil and Steel placeholders use null, so code that
						// tests for null and code that tests for empty would treat the two groups
						// differently.
						N = Tree.AddNode("own12773", "", NodeSize.Small, Branch.Flesh, new Vector2(-860f, -4150f));
						
						N.Extra = null;
						
						N.Icon = null;
						N.Category = "";

						N = Tree.AddNode("own12774", "own12774", NodeSize.Small, Branch.Toil, new Vector2(4024f, 1330f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						Name = "own12775";
						Note = "Meads";
						Size = 1;
						Color = 10;
						Pos = new Vector2(-3164f, 2820f);
						Mods = new List<Mod>();
						Mods.Add(new Mod(Stat.ConsumedBrewEffectPct, 0.06f, more: false)
						{
								Overs = [Subject.Mead],
						});
						N = Tree.AddNode(Name, Note, (NodeSize)Size, (Branch)Color, Pos, Mods);
						
						N.Extra = null;
						N.Icon = "v2:mead";
						N.Category = "Meads";
						
						N.TopicTerms = new List<string> { "Meads", "Медовухи", "fermented mead" };

						Name = "own12776";
						Note = "Ailment Build-up Resistance";
						Size = 1;
						Color = 11;
						Pos = new Vector2(860f, -4150f);
						Mods = new List<Mod>();
						Mods.Add(new Mod(Stat.AilmentResistPct, 0.04f, more: false)
						{
								Form = Form.Flat,
								Overs = [Subject.Poisoning],
						});
						N = Tree.AddNode(Name, Note, (NodeSize)Size, (Branch)Color, Pos, Mods);
						
						N.Extra = null;
						N.Icon = "v2:poison-defence";
						N.Category = "Ailment Resistance";
						
						N.TopicTerms = new List<string> { "Ailment Resistance",
								"Сопротивление недугам", "poisoning" };

						N = Tree.AddNode("own12777", "own12777", NodeSize.Small, Branch.Toil, new Vector2(3164f, 2820f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						N = Tree.AddNode("own12778", "Ailment Resistance and Cleansing", NodeSize.Small, Branch.Steel, new Vector2(-4024f, 1330f), new List<Mod> { new Mod(Stat.AilmentResistPct, 0.04f, more: false)
								{
										Form = Form.Flat,
								} });
						
						N.Extra = null;
						N.Icon = "v2:ailment-res";
						N.Category = "Ailment Resistance";
						
						N.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам" };

						// Same empty-string treatment as own12773, but added at
						// `NodeSize.Notable`.
						N = Tree.AddNode("own12779", "", NodeSize.Notable, Branch.Flesh, new Vector2(-930f, -4080f));
						
						N.Extra = null;
						
						N.Icon = null;
						N.Category = "";

						N = Tree.AddNode("own12780", "own12780", NodeSize.Notable, Branch.Toil, new Vector2(3998f, 1235f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						Name = "own12781";
						Note = "Horn Before the Road";
						Size = 2;
						Color = 10;
						Pos = new Vector2(-3068f, 2845f);
						Mods = new List<Mod>();
						// The first of three `Inc` bonuses: 0.15f to consumed brew effect over
						// Mead, which is larger than the 0.06f that own12769 and own12775 carry
						// with no `Form`.
						Mods.Add(new Mod(Stat.ConsumedBrewEffectPct, 0.15f, more: false)
						{
								Form = Form.Inc,
								Overs = [Subject.Mead],
						});
						// A single bonus can list more than one subject: this 0.2f duration
						// increase covers both `Mead` and `ConsumedMead`.
						Mods.Add(new Mod(Stat.DurationPct, 0.2f, more: false)
						{
								Form = Form.Inc,
								Overs = [Subject.Mead, Subject.ConsumedMead],
						});
						// `Gate` is built here with its constructor and a `Condition` plus 0f,
						// while own12784 uses `Gate.On` with a `Trigger`; the two forms appear
						// side by side in this method.
						Mods.Add(new Mod(Stat.StaminaRegenPct, 0.125f, more: false)
						{
								Form = Form.Inc,
								Gates = [new Gate(Condition.MeadEffectActive, 0f)],
						});
						N = Tree.AddNode(Name, Note, (NodeSize)Size, (Branch)Color, Pos, Mods);
						
						N.Extra = null;
						N.Icon = "v2:mead";
						N.Category = "Meads";
						
						N.TopicTerms = new List<string> { "Meads", "Медовухи", "fermented mead",
								"consumed mead", "while affected by a mead",
								"под действием медовухи" };

						Name = "own12782";
						Note = "Swamp Dweller's Skin";
						Size = 2;
						Color = 11;
						Pos = new Vector2(930f, -4080f);
						Mods = new List<Mod>();
						// The same Poisoning-only flat resistance as own12770 and own12776, raised
						// from 0.04f to 0.1f on this Size 2 node.
						Mods.Add(new Mod(Stat.AilmentResistPct, 0.1f, more: false)
						{
								Form = Form.Flat,
								Overs = [Subject.Poisoning],
						});
						N = Tree.AddNode(Name, Note, (NodeSize)Size, (Branch)Color, Pos, Mods);
						
						N.Extra = null;
						N.Icon = "v2:poison-defence";
						N.Category = "Ailment Resistance";
						
						N.TopicTerms = new List<string> { "Ailment Resistance",
								"Сопротивление недугам", "poisoning" };

						N = Tree.AddNode("own12783", "own12783", NodeSize.Notable, Branch.Toil, new Vector2(3068f, 2845f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						Name = "own12784";
						Note = "Accustomed to Flame";
						Size = 2;
						Color = 10;
						Pos = new Vector2(-3998f, 1235f);
						Mods = new List<Mod>();
						// 0.2f flat resistance that holds only through the `WasIgnited` gate,
						// against the ungated 0.04f on own12772 and own12778.
						Mods.Add(new Mod(Stat.AilmentResistPct, 0.2f, more: false)
						{
								Form = Form.Flat,
								Gates = [Gate.On(Trigger.WasIgnited, 3f)],
						});
						N = Tree.AddNode(Name, Note, (NodeSize)Size, (Branch)Color, Pos, Mods);
						
						N.Extra = null;
						N.Icon = "v2:ailment-res";
						N.Category = "Ailment Resistance";
						
						N.TopicTerms = new List<string> { "Ailment Resistance",
								"Сопротивление недугам",
								"when burning is inflicted on you",
								"когда на вас накладывают горение" };

						// From here the method adds eight groups of three mod-less nodes in a
						// fixed order: Flesh "Reserve" near (0, -4000), Toil near (3500, 2000) and
						// Steel near (-3500, 2000).
						N = Tree.AddNode("own12791", "Reserve", NodeSize.Small, Branch.Flesh, new Vector2(-50f, -4090f));
						
						N.Extra = null;
						
						N.Icon = null;
						N.Category = "";

						N = Tree.AddNode("own12792", "own12792", NodeSize.Small, Branch.Toil, new Vector2(3567f, 2002f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						N = Tree.AddNode("own12793", "own12793", NodeSize.Small, Branch.Steel, new Vector2(-3517f, 2088f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						// Second group; its Flesh node sits at (50, -4120), next to own12791 at
						// (-50, -4090).
						N = Tree.AddNode("own12794", "Reserve", NodeSize.Small, Branch.Flesh, new Vector2(50f, -4120f));
						
						N.Extra = null;
						
						N.Icon = null;
						N.Category = "";

						N = Tree.AddNode("own12795", "own12795", NodeSize.Small, Branch.Toil, new Vector2(3543f, 2103f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						N = Tree.AddNode("own12796", "own12796", NodeSize.Small, Branch.Steel, new Vector2(-3593f, 2017f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						N = Tree.AddNode("own12797", "Reserve", NodeSize.Small, Branch.Flesh, new Vector2(30f, -3880f));
						
						N.Extra = null;
						
						N.Icon = null;
						N.Category = "";

						N = Tree.AddNode("own12798", "own12798", NodeSize.Small, Branch.Toil, new Vector2(3345f, 1966f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						N = Tree.AddNode("own12799", "own12799", NodeSize.Small, Branch.Steel, new Vector2(-3375f, 1914f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						// Fourth group; the Flesh node sits on the x = 0 line at (0, -3990).
						N = Tree.AddNode("own12800", "Reserve", NodeSize.Small, Branch.Flesh, new Vector2(0f, -3990f));
						
						N.Extra = null;
						
						N.Icon = null;
						N.Category = "";

						N = Tree.AddNode("own12801", "own12801", NodeSize.Small, Branch.Toil, new Vector2(3455f, 1995f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						// own12802 at (-3455, 1995) exactly mirrors own12801 at (3455, 1995); in
						// most other groups the Steel and Toil positions are only close to
						// mirrors.
						N = Tree.AddNode("own12802", "own12802", NodeSize.Small, Branch.Steel, new Vector2(-3455f, 1995f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						N = Tree.AddNode("own12803", "Reserve", NodeSize.Small, Branch.Flesh, new Vector2(10f, -4220f));
						
						N.Extra = null;
						
						N.Icon = null;
						N.Category = "";

						N = Tree.AddNode("own12804", "own12804", NodeSize.Small, Branch.Toil, new Vector2(3650f, 2119f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						N = Tree.AddNode("own12805", "own12805", NodeSize.Small, Branch.Steel, new Vector2(-3660f, 2101f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						// Sixth group; the Flesh y values in this run stay between -3880 and
						// -4320.
						N = Tree.AddNode("own12806", "Reserve", NodeSize.Small, Branch.Flesh, new Vector2(10f, -4320f));
						
						N.Extra = null;
						
						N.Icon = null;
						N.Category = "";

						N = Tree.AddNode("own12807", "own12807", NodeSize.Small, Branch.Toil, new Vector2(3736f, 2169f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						N = Tree.AddNode("own12808", "own12808", NodeSize.Small, Branch.Steel, new Vector2(-3746f, 2151f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						N = Tree.AddNode("own12809", "Reserve", NodeSize.Small, Branch.Flesh, new Vector2(100f, -4300f));
						
						N.Extra = null;
						
						N.Icon = null;
						N.Category = "";

						N = Tree.AddNode("own12810", "own12810", NodeSize.Small, Branch.Toil, new Vector2(3674f, 2237f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						N = Tree.AddNode("own12811", "own12811", NodeSize.Small, Branch.Steel, new Vector2(-3774f, 2063f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						N = Tree.AddNode("own12812", "Reserve", NodeSize.Small, Branch.Flesh, new Vector2(120f, -4200f));
						
						N.Extra = null;
						
						N.Icon = null;
						N.Category = "";

						N = Tree.AddNode("own12813", "own12813", NodeSize.Small, Branch.Toil, new Vector2(3577f, 2204f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;

						// This is the last node; the method ends here, leaving `N` on own12814
						// with no further use.
						N = Tree.AddNode("own12814", "own12814", NodeSize.Small, Branch.Steel, new Vector2(-3697f, 1996f));
						
						N.Extra = null;
						
						N.Icon = null;
						
						N.Category = null;
				}
		}

}
