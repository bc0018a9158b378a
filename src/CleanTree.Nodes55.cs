/*
 * Registers forty passive-tree nodes with Tree.AddNode, then fills in the display and search
 * fields of each Node it returns. Each result goes into the one local node, and the assignments
 * that follow apply to that node until the next AddNode call replaces it, so statement order ties
 * each property to its node. Mods are passed either as a List<Mod>, which can carry Form, Overs,
 * Gates, From and Per, or as an array of (Stat, float) pairs. Five notables are flagged
 * MasteryNotable, and four of those also get a MasteryId and a list of NodeOption choices, each
 * with its own Mods.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// The method has no branches or loops. Each block is one AddNode call followed by
        /// assignments to the node that call returned. Ids rise by one from own11670 to own11709,
        /// while names such as Bombs, Crossbows and Polearms repeat, so within this method only the
        /// id and the position tell those nodes apart.
        /// </summary>
        static void Nodes55()
        {
            // This single local is reused for all forty nodes and holds only the latest AddNode
            // result. An assignment moved below the following AddNode call would change the next
            // node instead of this one.
            Node node;
            // This Steel notable sits at (-1082, 1687), and the Toil notable own11672 sits at
            // (1082, 1687), which has the same y and the mirrored x. Several Steel/Toil pairs
            // below repeat this mirror, for example (-1173, 1428) and (1173, 1428). The second mod
            // here scales through From = AffixSource.RestedStacks with Per = 10f, the same pattern
            // the Comfort nodes use with AffixSource.Comfort.
            node = Tree.AddNode("own11670", "Strength of Hearth Warmth", NodeSize.Notable, Branch.Steel, new Vector2(-1082, 1687),
                new List<Mod>
                {
                    new Mod(Stat.PotencyPct, 0.125f, false) { Overs = new[] { Subject.RestedBonus } },
                    new Mod(Stat.ArmorPct, 0.025f, false) { From = AffixSource.RestedStacks, Per = 10f }
                });
            // Extra is set to null on every node in this method. Descriptive text in Extra appears
            // in this method only on some NodeOption entries.
            node.Extra = null;
            node.Icon = "v2:comfort";
            node.Category = "Comfort and Rest";
            // TopicTerms puts the English category name and its Russian label first, then
            // lowercase phrases that echo the mod subjects, such as the rested bonus.
            node.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых","Rested bonus","rested charge"};
            // The single mod is gated with Gate.On using Trigger.ConsecutiveHits, 3f and
            // Subject.None. own11677 below has the same shape with Trigger.Crit and 0.375 instead
            // of 0.3, which is 1.25 times this value.
            node = Tree.AddNode("own11671", "Gleam After the Fray", NodeSize.Notable, Branch.Flesh, new Vector2(920, -1780),
                new List<Mod>
                {
                    new Mod(Stat.PotencyPct, 0.3f, false) { Gates = new[] { Gate.On(Trigger.ConsecutiveHits, 3f, Subject.None) }, Overs = new[] { Subject.AppliedOil } }
                });
            node.Extra = null;
            node.Icon = "v2:oils";
            node.Category = "Weapon Oils";
            node.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла","applied oil","on consecutive hits"};
            // Both mods are scoped to Subject.Knives, but one uses Form.Flat and the other
            // Form.Inc. The Flat CritDamagePct 0.20 on knives is also given by own11678 at the
            // mirrored Toil position (1173, 1428)'s neighbour.
            node = Tree.AddNode("own11672", "Fang in the Dark", NodeSize.Notable, Branch.Toil, new Vector2(1082, 1687),
                new List<Mod>
                {
                    new Mod(Stat.CritDamagePct, 0.20f, false) { Form = Form.Flat, Overs = new[] { Subject.Knives } },
                    new Mod(Stat.BackstabPct, 0.30f, false) { Form = Form.Inc, Overs = new[] { Subject.Knives } }
                });
            node.Extra = null;
            node.Icon = "v2:weapon-knives";
            node.Category = "Knives";
            node.TopicTerms = new List<string> { "Knives", "Ножи","knife","with knives"};
            // MasteryNotable, MasteryId and Options are assigned together on the mastery notables
            // that have choices. The MasteryId strings share the "cat:pov:" prefix.
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:partial-di-knives";
            // The first option carries its player-facing explanation in Extra. The second leaves
            // Extra null and scopes its mod with two Overs subjects, Knives and ChargedAttack.
            // Every option in this method sets Broken = false.
            node.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dagger Throw", Id = "o2462", Icon = "v2m:newtry-KnifeAltThrow", Broken = false, Extra = "Your equipped one-handed knife’s alternative attack becomes a weapon throw (dual knives such as Skoll and Hati are not thrown). The actual knife falls on the ground unless a weapon-return effect brings it back.", Mods = new List<Mod> { new Mod(Stat.WeaponThrow, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Knives } } } },
                new NodeOption { Name = "Behind the Guard", Id = "o2463", Icon = "v2m:newtry-BehindTheGuard", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.GuardAttackTeleportBehind, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Knives, Subject.ChargedAttack } } } }
            };
            // This call uses the AddNode overload that takes (Stat, float) pairs. A pair has no
            // slot for Form or Overs. By contrast, own11679 below also gives AreaPct 0.10 but
            // passes it as a Mod with Form.Inc.
            node = Tree.AddNode("own11673", "Wide Circle of Battle", NodeSize.Notable, Branch.Steel, new Vector2(-2002, 93),
                new[] { (Stat.AreaPct, 0.10f) });
            node.Extra = null;
            node.Icon = "v2:area";
            node.Category = "Area";
            node.TopicTerms = new List<string> { "Area", "Область действия" };
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:plan-area";
            // Each option holds one mod on its own mastery stat (MasteryArea1 or MasteryArea2)
            // with value 1f and no Form. The trailing comma after the last option is legal in a C#
            // collection initializer.
            node.Options = new List<NodeOption>
            {
                new NodeOption{Name="Corridor",Id="o1639",Icon="v2m:plan-area-m-23507065",Broken=false,Extra=null,Mods=new List<Mod>{new Mod(Stat.MasteryArea1,1f,false)}},
                new NodeOption{Name="Twin Edges",Id="o1640",Icon="v2m:plan-area-m-c036a903",Broken=false,Extra=null,Mods=new List<Mod>{new Mod(Stat.MasteryArea2,1f,false)}},
            };
            // The first mod leaves Form at whatever default Mod has, and the second sets Form.Inc.
            // Its Flesh position (-650, -1730) is mirrored by own11677 at (650, -1730).
            node = Tree.AddNode("own11674", "Siege Crossbow", NodeSize.Notable, Branch.Flesh, new Vector2(-650, -1730),
                new List<Mod>
                {
                    new Mod(Stat.ReloadSpeedPct, 0.10f, false) { Overs = new[] { Subject.Crossbows } },
                    new Mod(Stat.DamagePct, 0.20f, false) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } }
                });
            node.Extra = null;
            node.Icon = "v2:weapon-crossbows";
            node.Category = "Crossbows";
            node.TopicTerms = new List<string> { "Crossbows", "Арбалеты","crossbow","with crossbows"};
            node = Tree.AddNode("own11675", "own11675", NodeSize.Notable, Branch.Toil, new Vector2(1823, 302), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
            node.MasteryNotable = true;
            // The same Stat.DurationPct also appears on the food nodes with 0.06. Here it is
            // paired with Subject.RestedBonus instead of Subject.FoodEffect, so the Overs subject
            // is what separates the two effects.
            node = Tree.AddNode("own11676", "Lasting Rest", NodeSize.Notable, Branch.Steel, new Vector2(-1173, 1428),
                new List<Mod>
                {
                    new Mod(Stat.DurationPct, 0.15f, false) { Overs = new[] { Subject.RestedBonus } }
                });
            node.Extra = null;
            node.Icon = "v2:comfort";
            node.Category = "Comfort and Rest";
            node.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых","Rested bonus"};
            // 0.375 is 1.25 times the 0.3 on own11671 and three times the 0.125 PotencyPct on
            // own11670. All three of these mods share a PotencyPct stat but use different Overs
            // subjects or gates.
            node = Tree.AddNode("own11677", "Oil on the Point", NodeSize.Notable, Branch.Flesh, new Vector2(650, -1730),
                new List<Mod>
                {
                    new Mod(Stat.PotencyPct, 0.375f, false) { Gates = new[] { Gate.On(Trigger.Crit, 3f, Subject.None) }, Overs = new[] { Subject.AppliedOil } }
                });
            node.Extra = null;
            node.Icon = "v2:oils";
            node.Category = "Weapon Oils";
            node.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла","applied oil","on crit"};
            // This node shares the Flat CritDamagePct 0.20 on knives with own11672 and adds a
            // Form.Inc CritChance of 0.3. Its position (1173, 1428) mirrors own11676 on the Steel
            // side.
            node = Tree.AddNode("own11678", "Knife Beneath the Rib", NodeSize.Notable, Branch.Toil, new Vector2(1173, 1428),
                new List<Mod>
                {
                    new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc, Overs = new[] { Subject.Knives } },
                    new Mod(Stat.CritDamagePct, 0.20f, false) { Form = Form.Flat, Overs = new[] { Subject.Knives } }
                });
            node.Extra = null;
            node.Icon = "v2:weapon-knives";
            node.Category = "Knives";
            node.TopicTerms = new List<string> { "Knives", "Ножи","knife","with knives"};
            // Only the first mod is limited by Overs to Subject.Area. The second has no Overs
            // array at all, unlike the other AreaPct in this method, which is given as a tuple.
            node = Tree.AddNode("own11679", "Lasting Presence", NodeSize.Notable, Branch.Steel, new Vector2(-1823, 302),
                new List<Mod>
                {
                    new Mod(Stat.BuffDurationPct, 0.15f, false) { Form = Form.Inc, Overs = new[] { Subject.Area } },
                    new Mod(Stat.AreaPct, 0.10f, false) { Form = Form.Inc }
                });
            node.Extra = null;
            node.Icon = "v2:area";
            node.Category = "Area";
            node.TopicTerms = new List<string> { "Area", "Область действия","area"};
            // Small nodes often hold a fraction of a matching notable's value. Here 0.05 × 2.5 =
            // 0.125 and 0.04 × 2.5 = 0.10, which match own11686, Mountain Endurance.
            node = Tree.AddNode("own11680", "Stamina", NodeSize.Small, Branch.Flesh, new Vector2(-650, -1580),
                new List<Mod>
                {
                    new Mod(Stat.MaxStaminaPct, 0.05f, false) { Form = Form.Inc },
                    new Mod(Stat.StaminaRegenPct, 0.04f, false) { Form = Form.Inc }
                });
            node.Extra = null;
            node.Icon = "v2:stamina";
            node.Category = "Stamina";
            node.TopicTerms = new List<string> { "Stamina", "Стамина"};
            // The small poison node gives 0.02, and Deep Venom (own11687) gives 0.05, which is
            // again 2.5 times as much. These positions, (1693, 227) and (1729, 305), are mirrored
            // by the link nodes own11685 and own11691.
            node = Tree.AddNode("own11681", "Damage over Time — Poison", NodeSize.Small, Branch.Toil, new Vector2(1693, 227),
                new List<Mod>
                {
                    new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false) { Form = Form.Flat, Overs = new[] { Subject.Poison } }
                });
            node.Extra = null;
            node.Icon = "v2:poison";
            node.Category = "Poison and Poisoning";
            node.TopicTerms = new List<string> { "Damage over Time — Poison", "dot-Poison","Damage over Time — Poison"};
            // Overs lists two subjects, Swords and Ailment. Blade's Furrow (own11688) uses the
            // same pair with 0.40, which is 0.16 × 2.5.
            node = Tree.AddNode("own11682", "Swords", NodeSize.Small, Branch.Steel, new Vector2(-1043, 1353),
                new List<Mod>
                {
                    new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Swords, Subject.Ailment } }
                });
            node.Extra = null;
            node.Icon = "v2:weapon-swords";
            node.Category = "Swords";
            node.TopicTerms = new List<string> { "Swords", "Мечи","sword","with swords","ailment","недуг"};
            // The value scales through From = AffixSource.Comfort with Per = 10f. Warmth of Home
            // (own11689) uses the same setup with 0.01875, which is 0.0075 × 2.5.
            node = Tree.AddNode("own11683", "Comfort", NodeSize.Small, Branch.Flesh, new Vector2(650, -1580),
                new List<Mod>
                {
                    new Mod(Stat.EvasionRatingPct, 0.0075f, false) { Form = Form.Inc, From = AffixSource.Comfort, Per = 10f }
                });
            node.Extra = null;
            node.Icon = "v2:comfort";
            node.Category = "Comfort and Rest";
            node.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            // Both values are negative. Silent Trail (own11690) raises NoisePct to -0.1, which is
            // 2.5 times as much, but CostPct only to -0.05, which is 1.25 times as much. So the
            // 2.5 factor seen elsewhere does not hold for every stat.
            node = Tree.AddNode("own11684", "Stealth", NodeSize.Small, Branch.Toil, new Vector2(1043, 1353),
                new List<Mod>
                {
                    new Mod(Stat.NoisePct, -0.04f, false) { Form = Form.Inc },
                    new Mod(Stat.CostPct, -0.04f, false) { Overs = new[] { Subject.Sneak } }
                });
            node.Extra = null;
            node.Icon = "v2:stealth";
            node.Category = "Stealth";
            node.TopicTerms = new List<string> { "Stealth", "Скрытность","sneaking","while sneaking"};
            // Overs names Subject.OfHealth. The notable own11691 gives 0.05, which is 2.5 times
            // this 0.02, and it also carries the link mastery options.
            node = Tree.AddNode("own11685", "Shared Health Regeneration", NodeSize.Small, Branch.Steel, new Vector2(-1693, 227),
                new List<Mod>
                {
                    new Mod(Stat.LinkRegenTransferPct, 0.02f, false) { Form = Form.Flat, Overs = new[] { Subject.OfHealth } }
                });
            node.Extra = null;
            node.Icon = "v2:link";
            node.Category = "Ally Links";
            node.TopicTerms = new List<string> { "Ally Links", "Связи с союзниками","health"};
            // Its position (-600, -1650) is mirrored by Warmth of Home at (600, -1650) on the
            // Flesh side.
            node = Tree.AddNode("own11686", "Mountain Endurance", NodeSize.Notable, Branch.Flesh, new Vector2(-600, -1650),
                new List<Mod>
                {
                    new Mod(Stat.MaxStaminaPct, 0.125f, false) { Form = Form.Inc },
                    new Mod(Stat.StaminaRegenPct, 0.10f, false) { Form = Form.Inc }
                });
            node.Extra = null;
            node.Icon = "v2:stamina";
            node.Category = "Stamina";
            node.TopicTerms = new List<string> { "Stamina", "Стамина"};
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:plan-stamina";
            // As with the area mastery, each option holds one mastery stat with value 1f and no
            // further scoping.
            node.Options = new List<NodeOption>
            {
                new NodeOption{Name="Stamina Debt",Id="o1863",Icon="v2m:plan-stamina-m-40f688b4",Broken=false,Extra=null,Mods=new List<Mod>{new Mod(Stat.MasteryStamina1,1f,false)}},
                new NodeOption{Name="Second Breath",Id="o1864",Icon="v2m:plan-stamina-m-39f377df",Broken=false,Extra=null,Mods=new List<Mod>{new Mod(Stat.MasteryStamina2,1f,false)}},
            };
            // The TopicTerms set on the next lines match those of the small poison node own11681
            // exactly.
            node = Tree.AddNode("own11687", "Deep Venom", NodeSize.Notable, Branch.Toil, new Vector2(1729, 305),
                new List<Mod>
                {
                    new Mod(Stat.DamageOverTimeMultiplier, 0.05f, false) { Form = Form.Flat, Overs = new[] { Subject.Poison } }
                });
            node.Extra = null;
            node.Icon = "v2:poison";
            node.Category = "Poison and Poisoning";
            node.TopicTerms = new List<string> { "Damage over Time — Poison", "dot-Poison", "Damage over Time — Poison" };
            // Both Swords nodes use Form.Inc and the same two Overs subjects, so they differ only
            // in value, id and position.
            node = Tree.AddNode("own11688", "Blade's Furrow", NodeSize.Notable, Branch.Steel, new Vector2(-1129, 1345),
                new List<Mod>
                {
                    new Mod(Stat.AilmentBuildPct, 0.40f, false) { Form = Form.Inc, Overs = new[] { Subject.Swords, Subject.Ailment } }
                });
            node.Extra = null;
            node.Icon = "v2:weapon-swords";
            node.Category = "Swords";
            node.TopicTerms = new List<string> { "Swords", "Мечи","sword","with swords","ailment","недуг"};
            node = Tree.AddNode("own11689", "Warmth of Home", NodeSize.Notable, Branch.Flesh, new Vector2(600, -1650),
                new List<Mod>
                {
                    new Mod(Stat.EvasionRatingPct, 0.01875f, false) { Form = Form.Inc, From = AffixSource.Comfort, Per = 10f }
                });
            node.Extra = null;
            node.Icon = "v2:comfort";
            node.Category = "Comfort and Rest";
            node.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            // This node and own11682-style smalls keep Overs only on the CostPct mod, which is
            // tied to Subject.Sneak. The NoisePct mod applies without a subject.
            node = Tree.AddNode("own11690", "Silent Trail", NodeSize.Notable, Branch.Toil, new Vector2(1129, 1345),
                new List<Mod>
                {
                    new Mod(Stat.NoisePct, -0.1f, false) { Form = Form.Inc },
                    new Mod(Stat.CostPct, -0.05f, false) { Overs = new[] { Subject.Sneak } }
                });
            node.Extra = null;
            node.Icon = "v2:stealth";
            node.Category = "Stealth";
            // Tags is set on only two nodes in this method: this one and the first Polearms node,
            // own11697.
            node.Tags = new List<string> { "stealth" };
            node.TopicTerms = new List<string> { "Stealth", "Скрытность","sneaking","while sneaking"};
            node = Tree.AddNode("own11691", "Thread of Life", NodeSize.Notable, Branch.Steel, new Vector2(-1729, 305),
                new List<Mod>
                {
                    new Mod(Stat.LinkRegenTransferPct, 0.05f, false) { Form = Form.Flat, Overs = new[] { Subject.OfHealth } }
                });
            node.Extra = null;
            node.Icon = "v2:link";
            node.Category = "Ally Links";
            node.TopicTerms = new List<string> { "Ally Links", "Связи с союзниками","health"};
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:plan-link";
            // The option names here are Russian, unlike the English names of the other masteries'
            // options. The first option holds two mods, and its AttackSpeedPct -0.5 on
            // Subject.LinkedAlly is the only Mod in this method built with true as the third
            // argument. Only the fourth option has Extra text.
            node.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Разделить темп", Id = "o1951", Icon = "v2m:newtry-ModifierTransferPct", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.ModifierTransferPct, 0.25f, false) { Form = Form.Flat, Overs = new[] { Subject.AttackSpeedBonuses } }, new Mod(Stat.AttackSpeedPct, -0.5f, true) { Overs = new[] { Subject.LinkedAlly } } } },
                new NodeOption{Name="Связь со спутником",Id="o1952",Icon="v2m:plan-link-m-ed854452",Broken=false,Extra=null,Mods=new List<Mod>{new Mod(Stat.MasteryLink2,1f,false){Form=Form.Flat}}},
                new NodeOption{Name="Командный трамплин",Id="o1953",Icon="v2m:plan-link-m-team-launch",Broken=false,Extra=null,Mods=new List<Mod>{new Mod(Stat.MasteryLink3,1f,false){Form=Form.Flat}}},
                new NodeOption{Name="Адреналин союзников",Id="o1954",Icon="v2m:newtry-LinkAdrenaline",Broken=false,Extra="Действия связанных союзников, дающие адреналин, также дают его носителю. Союзники сохраняют своё начисление; пересылка по цепочке невозможна.",Mods=new List<Mod>{new Mod(Stat.LinkAdrenaline,1f,false)}},
            };
            // From here on, six small node kinds (Food, Bombs, Sceptres, Crossbows, Paired Weapons
            // and Polearms) are added three times in the same order. The repeats have identical
            // mods and differ only in id and position. Within each round, Food and Crossbows
            // mirror in x, and so do Bombs with Polearms and Sceptres with Paired Weapons.
            node = Tree.AddNode("own11692", "Satiety and Active Food", NodeSize.Small, Branch.Flesh, new Vector2(-510, -1620),
                new List<Mod>
                {
                    new Mod(Stat.DurationPct, 0.06f, false) { Overs = new[] { Subject.FoodEffect } }
                });
            node.Extra = null;
            node.Icon = "v2:fed";
            node.Category = "Food";
            node.TopicTerms = new List<string> { "Food", "Еда","food"};
            // All three Bombs nodes give DamagePct 0.08 with Form.Inc. Their positions (1658,
            // 368), (1671, 445) and (1744, 499) are mirrored by the Polearms nodes.
            node = Tree.AddNode("own11693", "Bombs", NodeSize.Small, Branch.Toil, new Vector2(1658, 368),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.Bombs } }
                });
            node.Extra = null;
            node.Icon = "v2:bombs";
            node.Category = "Bombs";
            node.TopicTerms = new List<string> { "Bombs", "Бомбы"};
            // The name and Icon spell "Sceptres", while Category, TopicTerms and Subject.Scepters
            // spell "Scepters". Matching on either string has to use the spelling that field
            // holds.
            node = Tree.AddNode("own11694", "Sceptres", NodeSize.Small, Branch.Steel, new Vector2(-1148, 1252),
                new List<Mod>
                {
                    new Mod(Stat.CritDamagePct, 0.08f, false) { Form = Form.Flat, Overs = new[] { Subject.Scepters } }
                });
            node.Extra = null;
            node.Icon = "v2:weapon-sceptres";
            node.Category = "Scepters";
            node.TopicTerms = new List<string> { "Scepters", "Скипетры","scepter","with scepters"};
            // CostPct is negative and uses Form.Inc here. The Stealth CostPct on Subject.Sneak has
            // no Form, so the two reductions are not built the same way.
            node = Tree.AddNode("own11695", "Crossbows", NodeSize.Small, Branch.Flesh, new Vector2(510, -1620),
                new List<Mod>
                {
                    new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } }
                });
            node.Extra = null;
            node.Icon = "v2:weapon-crossbows";
            node.Category = "Crossbows";
            node.TopicTerms = new List<string> { "Crossbows", "Арбалеты","crossbow","with crossbows"};
            // DamagePct on Subject.Paired sets no Form, unlike the Bombs and Polearms damage mods,
            // which set Form.Inc.
            node = Tree.AddNode("own11696", "Paired Weapons", NodeSize.Small, Branch.Toil, new Vector2(1148, 1252),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Paired } }
                });
            node.Extra = null;
            node.Icon = "v2:dual";
            node.Category = "Dual Wielding";
            node.TopicTerms = new List<string> { "Dual Wielding", "Парное оружие","dual-wielding","with dual-wielded weapons"};
            node = Tree.AddNode("own11697", "Polearms", NodeSize.Small, Branch.Steel, new Vector2(-1658, 368),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Polearms } }
                });
            node.Extra = null;
            node.Icon = "v2:weapon-polearms";
            node.Category = "Polearms";
            // The first Polearms node has Tags, and the two repeats own11703 and own11709 do not.
            // The tag list mixes Russian and English strings.
            node.Tags = new List<string> { "Древковое оружие", "Polearms", "Урон и расход стамины" };
            node.TopicTerms = new List<string> { "Polearms", "Древковое оружие","polearm","with polearms"};
            // The second round of the six kinds starts here. Each position shifts slightly from
            // the first round, for example from (-510, -1620) to (-450, -1670).
            node = Tree.AddNode("own11698", "Satiety and Active Food", NodeSize.Small, Branch.Flesh, new Vector2(-450, -1670),
                new List<Mod>
                {
                    new Mod(Stat.DurationPct, 0.06f, false) { Overs = new[] { Subject.FoodEffect } }
                });
            node.Extra = null;
            node.Icon = "v2:fed";
            node.Category = "Food";
            node.TopicTerms = new List<string> { "Food", "Еда","food"};
            node = Tree.AddNode("own11699", "Bombs", NodeSize.Small, Branch.Toil, new Vector2(1671, 445),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.Bombs } }
                });
            node.Extra = null;
            node.Icon = "v2:bombs";
            node.Category = "Bombs";
            node.TopicTerms = new List<string> { "Bombs", "Бомбы"};
            node = Tree.AddNode("own11700", "Sceptres", NodeSize.Small, Branch.Steel, new Vector2(-1221, 1225),
                new List<Mod>
                {
                    new Mod(Stat.CritDamagePct, 0.08f, false) { Form = Form.Flat, Overs = new[] { Subject.Scepters } }
                });
            node.Extra = null;
            node.Icon = "v2:weapon-sceptres";
            node.Category = "Scepters";
            node.TopicTerms = new List<string> { "Scepters", "Скипетры","scepter","with scepters"};
            node = Tree.AddNode("own11701", "Crossbows", NodeSize.Small, Branch.Flesh, new Vector2(450, -1670),
                new List<Mod>
                {
                    new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } }
                });
            node.Extra = null;
            node.Icon = "v2:weapon-crossbows";
            node.Category = "Crossbows";
            node.TopicTerms = new List<string> { "Crossbows", "Арбалеты","crossbow","with crossbows"};
            node = Tree.AddNode("own11702", "Paired Weapons", NodeSize.Small, Branch.Toil, new Vector2(1221, 1225),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Paired } }
                });
            node.Extra = null;
            node.Icon = "v2:dual";
            node.Category = "Dual Wielding";
            node.TopicTerms = new List<string> { "Dual Wielding", "Парное оружие","dual-wielding","with dual-wielded weapons"};
            node = Tree.AddNode("own11703", "Polearms", NodeSize.Small, Branch.Steel, new Vector2(-1671, 445),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Polearms } }
                });
            node.Extra = null;
            node.Icon = "v2:weapon-polearms";
            node.Category = "Polearms";
            node.TopicTerms = new List<string> { "Polearms", "Древковое оружие","polearm","with polearms"};
            // The third and last round starts here, again with the same mods and new positions,
            // such as (-440, -1760) mirrored by Crossbows at (440, -1760).
            node = Tree.AddNode("own11704", "Satiety and Active Food", NodeSize.Small, Branch.Flesh, new Vector2(-440, -1760),
                new List<Mod>
                {
                    new Mod(Stat.DurationPct, 0.06f, false) { Overs = new[] { Subject.FoodEffect } }
                });
            node.Extra = null;
            node.Icon = "v2:fed";
            node.Category = "Food";
            node.TopicTerms = new List<string> { "Food", "Еда","food"};
            node = Tree.AddNode("own11705", "Bombs", NodeSize.Small, Branch.Toil, new Vector2(1744, 499),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.Bombs } }
                });
            node.Extra = null;
            node.Icon = "v2:bombs";
            node.Category = "Bombs";
            node.TopicTerms = new List<string> { "Bombs", "Бомбы"};
            node = Tree.AddNode("own11706", "Sceptres", NodeSize.Small, Branch.Steel, new Vector2(-1304, 1261),
                new List<Mod>
                {
                    new Mod(Stat.CritDamagePct, 0.08f, false) { Form = Form.Flat, Overs = new[] { Subject.Scepters } }
                });
            node.Extra = null;
            node.Icon = "v2:weapon-sceptres";
            node.Category = "Scepters";
            node.TopicTerms = new List<string> { "Scepters", "Скипетры","scepter","with scepters"};
            node = Tree.AddNode("own11707", "Crossbows", NodeSize.Small, Branch.Flesh, new Vector2(440, -1760),
                new List<Mod>
                {
                    new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } }
                });
            node.Extra = null;
            node.Icon = "v2:weapon-crossbows";
            node.Category = "Crossbows";
            node.TopicTerms = new List<string> { "Crossbows", "Арбалеты","crossbow","with crossbows"};
            node = Tree.AddNode("own11708", "Paired Weapons", NodeSize.Small, Branch.Toil, new Vector2(1304, 1261),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Paired } }
                });
            node.Extra = null;
            node.Icon = "v2:dual";
            node.Category = "Dual Wielding";
            node.TopicTerms = new List<string> { "Dual Wielding", "Парное оружие","dual-wielding","with dual-wielded weapons"};
            // This is the last node added by this method. It mirrors Bombs own11705 at (1744,
            // 499), and the method ends without returning anything.
            node = Tree.AddNode("own11709", "Polearms", NodeSize.Small, Branch.Steel, new Vector2(-1744, 499),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Polearms } }
                });
            node.Extra = null;
            node.Icon = "v2:weapon-polearms";
            node.Category = "Polearms";
            node.TopicTerms = new List<string> { "Polearms", "Древковое оружие","polearm","with polearms"};
        }
    }
}
