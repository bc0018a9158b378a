/*
 * Registers one batch of passive-tree nodes by calling Tree.AddNode once per node and then setting
 * display properties on the node object that each call returns. Most nodes get a list of Mod
 * entries, each built from a Stat and a number and optionally given a Form, Gates or Overs
 * subjects. The remaining nodes pass an empty array of (Stat, float) tuples and so carry no mods.
 * The three mastery notables also set MasteryNotable, a MasteryId and an Options list of
 * NodeOption choices, and each choice holds its own Mod list. Nothing is returned, and no node
 * made here is read back or linked to another within the method.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree {
    public static partial class CleanTree {
        /// <summary>
        /// Takes no input and builds everything from literals. Each AddNode call is followed
        /// straight away by assignments to the node it returned, so code that reads these
        /// properties has to run after this method.
        /// </summary>
        static void Nodes17() {
            // нода "Slams"
            var node17 = Tree.AddNode("own9981", @"Slams", NodeSize.Small, Branch.Wind,
                new Vector2(-1230, -1530),
                new List<Mod> {
                    new Mod(Stat.AilmentBuildPct, 0.16f) { Overs = new Subject[] { Subject.Slam, Subject.Staggering } },
                });
            // Extra, Icon and Category are assigned explicitly on every node in this method, even
            // where the value is null. None of them keeps whatever AddNode had put there.
            node17.Extra = null; node17.Icon = "v2:slam"; node17.Category = "Slams";
            // TopicTerms mixes English and Russian phrases for the same topic. Only this Slams
            // node adds stagger, matching the Subject.Staggering in its Overs list; the other
            // Slams nodes use the list without it.
            node17.TopicTerms = new List<string>{ "Slams", "Слэмы", "slam", "with slams", "stagger" };

            // нода "Onslaught"
            var node20 = Tree.AddNode("own9984", @"Onslaught", NodeSize.Small, Branch.Wind,
                new Vector2(-1938, -336),
                new List<Mod> {
                    new Mod(Stat.OnslaughtChance, 0.04f) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Kill) }, },
                });
            // Unlike the slam mod above, this mod is Form.Flat and fires through
            // Gate.On(Trigger.Kill) rather than being scoped by Overs.
            node20.Extra = null; node20.Icon = "v2:onslaught"; node20.Category = "Onslaught";
            // The on kill term matches the kill gate on this node's mod.
            node20.TopicTerms = new List<string>{ "Onslaught", "Натиск", "on kill" };

            // Uses the AddNode overload that takes an array of (Stat, float) tuples, passed empty,
            // so this node has no mods. Its display name repeats its id own9985.
            var node21 = Tree.AddNode("own9985", @"own9985", NodeSize.Small, Branch.Wind, new Vector2(1260, -1510), System.Array.Empty<(Stat, float)>());
            // Icon and Category are null here, while the later modless nodes set Category to an
            // empty string. No modless node in this method is given TopicTerms.
            node21.Extra = null; node21.Icon = null; node21.Category = null;

            //  нода "Minion Eitr Reservation"
            var nodeMC1 = Tree.AddNode("own9986", @"Minion Eitr Reservation", NodeSize.Small, Branch.MinionEitr,
                new Vector2(678, 1846),
                new List<Mod> {
                    new Mod(Stat.ReservationEfficiencyPct, 0.04f) { Form = Form.Inc, Overs = new Subject[] { Subject.Minion } },
                });
            // The reservation mod is Form.Inc and scoped to Subject.Minion through Overs, on
            // Branch.MinionEitr rather than Branch.Wind.
            nodeMC1.Extra = null; nodeMC1.Icon = "v2:minions"; nodeMC1.Category = "Minions";
            nodeMC1.TopicTerms = new List<string>{ "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };

            // нода "Breath Before the Fracture"
            var node18 = Tree.AddNode("own9987", @"Breath Before the Fracture", NodeSize.Notable, Branch.Wind,
                new Vector2(-1200, -1610),
                new List<Mod> {
                    new Mod(Stat.CostPct, -0.05f) { Overs = new Subject[] { Subject.Slam } },
                });
            // Notable counterpart of the small Slams cost nodes. It uses the same Stat.CostPct
            // with Subject.Slam at -0.05f, against -0.04f on own9993 and own9999. It sits among
            // them at (-1200, -1610), near (-1230, -1530), (-1140, -1650) and (-1070, -1690).
            node18.Extra = null; node18.Icon = "v2:slam"; node18.Category = "Slams";
            node18.TopicTerms = new List<string>{ "Slams", "Слэмы", "slam", "with slams" };

            // нода "Echo Beneath Stone"
            var node23 = Tree.AddNode("own9990", @"Echo Beneath Stone", NodeSize.Notable, Branch.Wind,
                new Vector2(-1982, -253),
                new List<Mod> {
                    new Mod(Stat.AreaPct, 0.1f) { Overs = new Subject[] { Subject.Aftershock } },
                });
            // Shares Stat.AreaPct scoped to Subject.Aftershock with the small Aftershocks nodes
            // own9996 and own10002, at 0.1f against their 0.04f.
            node23.Extra = null; node23.Icon = "v2:aftershock"; node23.Category = "Aftershocks";
            node23.TopicTerms = new List<string>{ "Aftershocks", "Афтершоки", "aftershock", "with aftershocks" };
            // Only the three notables that carry an Options list set MasteryNotable and a
            // MasteryId. The other notables here (own9987, own9992 and own10024) set neither.
            node23.MasteryNotable = true; node23.MasteryId = "cat:pov:plan-aftershock";
            // Four NodeOption entries, each with its own Id and Mod list and Broken set to false.
            // Gathered Rumble pairs a -0.10f AreaPct mod on aftershocks, built with the
            // three-argument Mod constructor, with a Form.Inc stagger buildup mod. Эхо пролома
            // keeps a Russian description in Extra; its single mod is an AftershockChance of 1f,
            // gated on Trigger.Hit and scoped to Subject.Attack and Subject.VsArmourBroken.
            node23.Options = new List<NodeOption>{
                    new NodeOption{ Name = "Shifted Aftershock", Id = "o1802", Icon = "v2m:plan-aftershock-m-e51e825d", Broken = false, Extra = null, Mods = new List<Mod>{
                        new Mod(Stat.MasteryAftershock1, 1f),
                    }},
                    new NodeOption{ Name = "Gathered Rumble", Id = "o1803", Icon = "v2m:plan-aftershock-m-7ac764cc", Broken = false, Extra = null, Mods = new List<Mod>{
                        new Mod(Stat.AreaPct, -0.10f, true) { Overs = new Subject[] { Subject.Aftershock } },
                        new Mod(Stat.AilmentBuildPct, 0.25f) { Form = Form.Inc, Overs = new Subject[] { Subject.Aftershock, Subject.Staggering } },
                    }},
                    new NodeOption{ Name = "Отзвук слэма", Id = "o1804", Icon = "v2m:newtry-AftershockChance", Broken = false, Extra = null, Mods = new List<Mod>{
                        new Mod(Stat.AftershockChance, 0.16f) { Form = Form.Flat, Overs = new Subject[] { Subject.Slam } },
                    }},
                    new NodeOption{ Name = "Эхо пролома", Id = "o1805", Icon = "v2m:newtry-EchoOfTheBreach", Broken = false, Extra = "Атака вызывает афтершок, если после её попадания броня цели полностью разрушена. Удар, который доломил броню, тоже подходит. Одна атака создаёт не более одного исходного афтершока, независимо от числа целей, снарядов и попаданий.", Mods = new List<Mod>{
                        new Mod(Stat.AftershockChance, 1f, false) { Form = Form.Flat, Gates = new Gate[] { Gate.On(Trigger.Hit, 3f, Subject.None) }, Overs = new Subject[] { Subject.Attack, Subject.VsArmourBroken } },
                    }},
            };

            // нода "Elk's Heart"
            var nodeStamina1 = Tree.AddNode("own9991", @"Elk's Heart", NodeSize.Notable, Branch.Wind,
                new Vector2(1210, -1590),
                new List<Mod> {
                    new Mod(Stat.MaxStaminaPct, 0.125f) { Form = Form.Inc }, new Mod(Stat.StaminaRegenPct, 0.10f) { Form = Form.Inc }
                });
            // Carries the same two Form.Inc stamina stats as the small Stamina nodes. Here they
            // are 0.125f and 0.10f, against 0.05f and 0.04f on own9997 and own10003.
            nodeStamina1.Extra = null; nodeStamina1.Icon = "v2:stamina"; nodeStamina1.Category = "Stamina";
            nodeStamina1.TopicTerms = new List<string>{ "Stamina", "Стамина" };
            // The mastery id is paired with the Options list set on the next line.
            nodeStamina1.MasteryNotable = true; nodeStamina1.MasteryId = "cat:pov:plan-stamina";
            // Each of the two options holds one mod of value 1f on its own mastery stat,
            // MasteryStamina1 or MasteryStamina2, with no Form, Gates or Overs.
            nodeStamina1.Options = new List<NodeOption>{
                    new NodeOption{ Name = "Stamina Debt", Id = "o2419", Icon = "v2m:plan-stamina-m-40f688b4", Broken = false, Extra = null, Mods = new List<Mod>{
                        new Mod(Stat.MasteryStamina1, 1f),
                    }},
                    new NodeOption{ Name = "Second Breath", Id = "o2420", Icon = "v2m:plan-stamina-m-39f377df", Broken = false, Extra = null, Mods = new List<Mod>{
                        new Mod(Stat.MasteryStamina2, 1f),
                    }},
            };

            // нода "Summoner's Will"
            var nodeM2 = Tree.AddNode("own9992", @"Summoner's Will", NodeSize.Notable, Branch.MinionEitr,
            new Vector2(772, 1843),
            new List<Mod> {
                new Mod(Stat.DamagePct, 0.20f) { Form = Form.Inc, Overs = new Subject[] { Subject.Minion } },
                new Mod(Stat.ModifierTransferPct, 0.25f) { Form = Form.Flat, Overs = new Subject[] { Subject.Minion, Subject.DamageBonuses } },
            });
            // Pairs a Form.Inc minion damage mod with a Form.Flat ModifierTransferPct mod whose
            // Overs names both Subject.Minion and Subject.DamageBonuses. Although it is a Notable,
            // it sets no MasteryNotable or Options.
            nodeM2.Extra = null; nodeM2.Icon = "v2:minions"; nodeM2.Category = "Minions";
            // The damage bonus phrases, in both languages, match the second mod's
            // Subject.DamageBonuses. The other minion nodes stop at the for minions terms.
            nodeM2.TopicTerms = new List<string>{ "Minions", "Приспешники", "minion", "for minions", "для приспешников", "damage bonus", "damage bonuses", "прибавки к урону" };

            // нода "Slams"
            var node22 = Tree.AddNode("own9993", @"Slams", NodeSize.Small, Branch.Wind,
                new Vector2(-1140, -1650),
                new List<Mod> {
                    new Mod(Stat.CostPct, -0.04f) { Overs = new Subject[] { Subject.Slam } },
                });
            // One of two small Slams cost nodes. Its mod and terms match own9999 exactly, and only
            // its id and position differ.
            node22.Extra = null; node22.Icon = "v2:slam"; node22.Category = "Slams";
            node22.TopicTerms = new List<string>{ "Slams", "Слэмы", "slam", "with slams" };

            // нода "Bows"
            var node24 = Tree.AddNode("own9994", @"Bows", NodeSize.Small, Branch.Wind,
                new Vector2(1999, -162),
                new List<Mod> {
                    new Mod(Stat.AccuracyPct, 0.04f) { Form = Form.Inc },
                });
            // Has the same accuracy mod as own10000 at (1999, -82). Only own10000 also sets Tags.
            node24.Extra = null; node24.Icon = "v2:bow"; node24.Category = "Bows";
            node24.TopicTerms = new List<string>{ "Bows", "Луки" };

            // нода "Minion Defence"
            var node5 = Tree.AddNode("own9995", @"Minion Defence", NodeSize.Small, Branch.MinionEitr,
                new Vector2(-859, 1812),
                new List<Mod> { 
                    new Mod(Stat.MaxHealthPct, 0.03f) { Form = Form.Inc, Overs = new Subject[] { Subject.Minion } }
                });
            // Scopes a Form.Inc MaxHealthPct mod of 0.03f to Subject.Minion. It sits at (-859,
            // 1812), the mirror in x of Minions own9998 at (859, 1812).
            node5.Extra = null; node5.Icon = "v2:minions"; node5.Category = "Minions";
            node5.TopicTerms = new List<string>{ "Minions", "Приспешники", "minion", "for minions", "для приспешников" };

            // нода "Aftershocks"
            var node26 = Tree.AddNode("own9996", @"Aftershocks", NodeSize.Small, Branch.Wind,
                new Vector2(-1999, -162),
                new List<Mod> {
                    new Mod(Stat.AreaPct, 0.04f) { Overs = new Subject[] { Subject.Aftershock } },
                });
            // Placed at (-1999, -162), the mirror in x of Bows own9994 at (1999, -162). own10002
            // and own10000 repeat this pair at y = -82.
            node26.Extra = null; node26.Icon = "v2:aftershock"; node26.Category = "Aftershocks";
            node26.TopicTerms = new List<string>{ "Aftershocks", "Афтершоки", "aftershock", "with aftershocks" };

            // нода "Stamina"
            var node29 = Tree.AddNode("own9997", @"Stamina", NodeSize.Small, Branch.Wind,
                new Vector2(1140, -1650),
                new List<Mod> {
                    new Mod(Stat.MaxStaminaPct, 0.05f) { Form = Form.Inc }, new Mod(Stat.StaminaRegenPct, 0.04f) { Form = Form.Inc }
                });
            // Sits at (1140, -1650), the mirror in x of Slams own9993 at (-1140, -1650).
            node29.Extra = null; node29.Icon = "v2:stamina"; node29.Category = "Stamina";
            node29.TopicTerms = new List<string>{ "Stamina", "Стамина" };

            // нода "Minions"
            var node31 = Tree.AddNode("own9998", @"Minions", NodeSize.Small, Branch.MinionEitr,
            new Vector2(859, 1812),
            new List<Mod> { 
                new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new Subject[] { Subject.Minion } }
            });
            // Uses 0.08f Form.Inc damage scoped to Subject.Minion, against 0.20f on the notable
            // Summoner's Will.
            node31.Extra = null; node31.Icon = "v2:minions"; node31.Category = "Minions";
            node31.TopicTerms = new List<string>{ "Minions", "Приспешники", "minion", "for minions", "для приспешников" };

            // нода "Slams"
            var node33 = Tree.AddNode("own9999", @"Slams", NodeSize.Small, Branch.Wind,
                new Vector2(-1070, -1690),
                new List<Mod> {
                    new Mod(Stat.CostPct, -0.04f) { Overs = new Subject[] { Subject.Slam } },
                });
            // Second small Slams cost node. From here on, several node comments show the id, but
            // AddNode still receives a separate display name such as Bows or Stamina.
            node33.Extra = null; node33.Icon = "v2:slam"; node33.Category = "Slams";
            node33.TopicTerms = new List<string>{ "Slams", "Слэмы", "slam", "with slams" };

            // нода "own10000"
            var node34 = Tree.AddNode("own10000", @"Bows", NodeSize.Small, Branch.Wind,
                new Vector2(1999, -82),
                new List<Mod> {
                    new Mod(Stat.AccuracyPct, 0.04f) { Form = Form.Inc },
                });
            // The display name passed is Bows, not the id shown in the comment. This is the only
            // Bows node that assigns Tags, here a one-element list.
            node34.Extra = null; node34.Icon = "v2:bow"; node34.Category = "Bows"; node34.Tags = new List<string>() { "bows" };
            node34.TopicTerms = new List<string>{ "Bows", "Луки" };

            // нода "own10001"
            var node35 = Tree.AddNode("own10001", @"Minion Defence", NodeSize.Small, Branch.MinionEitr,
                new Vector2(-929, 1772),
                new List<Mod> { 
                    new Mod(Stat.MaxHealthPct, 0.03f) { Form = Form.Inc, Overs = new Subject[] { Subject.Minion } }
                });
            // Repeats own9995's minion health mod at a position shifted by (-70, -40), from (-859,
            // 1812) to (-929, 1772).
            node35.Extra = null; node35.Icon = "v2:minions"; node35.Category = "Minions";
            node35.TopicTerms = new List<string>{ "Minions", "Приспешники", "minion", "for minions", "для приспешников" };

            // нода "own10002"
            var node37 = Tree.AddNode("own10002", @"Aftershocks", NodeSize.Small, Branch.Wind,
                new Vector2(-1999, -82),
                new List<Mod> {
                    new Mod(Stat.AreaPct, 0.04f) { Overs = new Subject[] { Subject.Aftershock } },
                });
            // Repeats own9996's area mod at (-1999, -82), mirrored in x by own10000 at (1999,
            // -82).
            node37.Extra = null; node37.Icon = "v2:aftershock"; node37.Category = "Aftershocks";
            node37.TopicTerms = new List<string>{ "Aftershocks", "Афтершоки", "aftershock", "with aftershocks" };

            // нода "own10003"
            var node38 = Tree.AddNode("own10003", @"Stamina", NodeSize.Small, Branch.Wind,
                new Vector2(1071, -1690),
                new List<Mod> {
                    new Mod(Stat.MaxStaminaPct, 0.05f) { Form = Form.Inc }, new Mod(Stat.StaminaRegenPct, 0.04f) { Form = Form.Inc }
                });
            // Repeats own9997's two stamina mods at (1071, -1690), near the mirror of Slams
            // own9999 at (-1070, -1690).
            node38.Extra = null; node38.Icon = "v2:stamina"; node38.Category = "Stamina";
            node38.TopicTerms = new List<string>{ "Stamina", "Стамина" };

            // нода "own10004"
            var node39 = Tree.AddNode("own10004", @"Minions", NodeSize.Small, Branch.MinionEitr,
                new Vector2(928, 1772),
                new List<Mod> { 
                    new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new Subject[] { Subject.Minion } }
                });
            // Repeats own9998's minion damage mod at (928, 1772), close to the mirror of own10001
            // at (-929, 1772).
            node39.Extra = null; node39.Icon = "v2:minions"; node39.Category = "Minions";
            node39.TopicTerms = new List<string>{ "Minions", "Приспешники", "minion", "for minions", "для приспешников" };

            // нода "Blocking"
            var node40 = Tree.AddNode("own10005", @"Blocking", NodeSize.Small, Branch.Wind,
                new Vector2(-1440, -1360),
                new List<Mod> {
                    new Mod(Stat.BlockPowerPct, 0.06f),
                    new Mod(Stat.CostPct, -0.02f) { Overs = new Subject[] { Subject.Block } },
                });
            // Pairs an ungated BlockPowerPct mod of 0.06f with a -0.02f CostPct mod scoped to
            // Subject.Block. own10011 and own10017 repeat it exactly at other positions.
            node40.Extra = null; node40.Icon = "v2:block"; node40.Category = "Blocking";
            node40.TopicTerms = new List<string>{ "Blocking", "Блокирование", "block", "when blocking" };

            // Modless node at (1898, -567), the mirror in x of Clubs own10008 at (-1898, -567).
            var node41 = Tree.AddNode("own10006", @"", NodeSize.Small, Branch.Wind, new Vector2(1898, -567), System.Array.Empty<(Stat, float)>());
            // Category is an empty string here rather than the null used on own9985.
            node41.Extra = null; node41.Icon = null; node41.Category = "";

            // нода "Critical Strikes" 
            var node42 = Tree.AddNode("own10007", @"Critical Strikes", NodeSize.Small, Branch.MinionEitr,
                new Vector2(-458, 1927),
                new List<Mod> {
                    new Mod(Stat.CritDamagePct, 0.1f) { Form = Form.Flat, Overs = new Subject[] { Subject.VsMoving } },
                });
            // Scopes a Form.Flat CritDamagePct mod of 0.1f to Subject.VsMoving. Of the three
            // Critical Strikes nodes, only this one assigns Tags.
            node42.Extra = null; node42.Icon = "v2:crit"; node42.Category = "Critical Strikes"; node42.Tags = new List<string>() { "crit" };
            node42.TopicTerms = new List<string>{ "Critical Strikes", "Критические удары", "against moving targets" };

            // нода "Clubs"
            var node43 = Tree.AddNode("own10008", @"Clubs", NodeSize.Small, Branch.Wind,
                new Vector2(-1898, -567),
                new List<Mod> {
                    new Mod(Stat.CostPct, -0.04f) { Overs = new Subject[] { Subject.Clubs } },
                    new Mod(Stat.AttackSpeedPct, 0.02f) { Overs = new Subject[] { Subject.Clubs } },
                });
            // Each Clubs node carries two mods scoped to Subject.Clubs: a -0.04f cost mod and a
            // 0.02f attack speed mod, both with no Form given.
            node43.Extra = null; node43.Icon = "v2:weapon-clubs"; node43.Category = "Clubs";
            node43.TopicTerms = new List<string>{ "Clubs", "Дубины", "club", "with clubs" };

            // Modless node at (1440, -1360), the mirror in x of Blocking own10005 at (-1440,
            // -1360).
            var node44 = Tree.AddNode("own10009", @"", NodeSize.Small, Branch.Wind, new Vector2(1440, -1360), System.Array.Empty<(Stat, float)>());
            node44.Extra = null; node44.Icon = null; node44.Category = "";

            // Modless node at (458, 1927), the mirror in x of Critical Strikes own10007. It is on
            // Branch.Eitr, while that node is on Branch.MinionEitr.
            var node45 = Tree.AddNode("own10010", @"", NodeSize.Small, Branch.Eitr, new Vector2(458, 1927), System.Array.Empty<(Stat, float)>());
            node45.Extra = null; node45.Icon = null; node45.Category = "";

            // нода "Blocking"
            var node46 = Tree.AddNode("own10011", @"Blocking", NodeSize.Small, Branch.Wind,
                new Vector2(-1340, -1390),
                new List<Mod> {
                    new Mod(Stat.BlockPowerPct, 0.06f),
                    new Mod(Stat.CostPct, -0.02f) { Overs = new Subject[] { Subject.Block } },
                });
            // Second of the three identical Blocking nodes, at (-1340, -1390).
            node46.Extra = null; node46.Icon = "v2:block"; node46.Category = "Blocking";
            node46.TopicTerms = new List<string>{ "Blocking", "Блокирование", "block", "when blocking" };

            // Modless node at (1874, -465), the mirror in x of Clubs own10014 at (-1874, -465).
            var node47 = Tree.AddNode("own10012", @"", NodeSize.Small, Branch.Wind, new Vector2(1874, -465), System.Array.Empty<(Stat, float)>());
            node47.Extra = null; node47.Icon = null; node47.Category = "";

            // нода "Critical Strikes" 
            var node48 = Tree.AddNode("own10013", @"Critical Strikes", NodeSize.Small, Branch.MinionEitr,
                new Vector2(-534, 1855),
                new List<Mod> {
                    new Mod(Stat.CritDamagePct, 0.1f) { Form = Form.Flat, Overs = new Subject[] { Subject.VsMoving } },
                });
            // Same crit mod as own10007 at (-534, 1855), without the Tags assignment.
            node48.Extra = null; node48.Icon = "v2:crit"; node48.Category = "Critical Strikes";
            node48.TopicTerms = new List<string>{ "Critical Strikes", "Критические удары", "against moving targets" };

            // нода "Clubs"
            var node49 = Tree.AddNode("own10014", @"Clubs", NodeSize.Small, Branch.Wind,
                new Vector2(-1874, -465),
                new List<Mod> {
                    new Mod(Stat.CostPct, -0.04f) { Overs = new Subject[] { Subject.Clubs } },
                    new Mod(Stat.AttackSpeedPct, 0.02f) { Overs = new Subject[] { Subject.Clubs } },
                });
            // Second of the three identical Clubs nodes, at (-1874, -465).
            node49.Extra = null; node49.Icon = "v2:weapon-clubs"; node49.Category = "Clubs";
            node49.TopicTerms = new List<string>{ "Clubs", "Дубины", "club", "with clubs" };

            // Modless node at (1340, -1390), the mirror in x of Blocking own10011.
            var node50 = Tree.AddNode("own10015", @"", NodeSize.Small, Branch.Wind, new Vector2(1340, -1390), System.Array.Empty<(Stat, float)>());
            node50.Extra = null; node50.Icon = null; node50.Category = "";

            // Modless node at (534, 1855) on Branch.Eitr, the mirror in x of Critical Strikes
            // own10013.
            var node51 = Tree.AddNode("own10016", @"", NodeSize.Small, Branch.Eitr, new Vector2(534, 1855), System.Array.Empty<(Stat, float)>());
            node51.Extra = null; node51.Icon = null; node51.Category = "";

            // нода "Blocking"
            var node52 = Tree.AddNode("own10017", @"Blocking", NodeSize.Small, Branch.Wind,
                new Vector2(-1360, -1300),
                new List<Mod> {
                    new Mod(Stat.BlockPowerPct, 0.06f),
                    new Mod(Stat.CostPct, -0.02f) { Overs = new Subject[] { Subject.Block } },
                });
            // Third identical Blocking node, at (-1360, -1300).
            node52.Extra = null; node52.Icon = "v2:block"; node52.Category = "Blocking";
            node52.TopicTerms = new List<string>{ "Blocking", "Блокирование", "block", "when blocking" };

            // Modless node at (1806, -528), the mirror in x of Clubs own10020 at (-1806, -528).
            var node53 = Tree.AddNode("own10018", @"", NodeSize.Small, Branch.Wind, new Vector2(1806, -528), System.Array.Empty<(Stat, float)>());
            node53.Extra = null; node53.Icon = null; node53.Category = "";

            // нода "Critical Strikes" 
            var node54 = Tree.AddNode("own10019", @"Critical Strikes", NodeSize.Small, Branch.MinionEitr,
                new Vector2(-446, 1828),
                new List<Mod> {
                    new Mod(Stat.CritDamagePct, 0.1f) { Form = Form.Flat, Overs = new Subject[] { Subject.VsMoving } },
                });
            // Third identical crit node, at (-446, 1828), also without Tags.
            node54.Extra = null; node54.Icon = "v2:crit"; node54.Category = "Critical Strikes";
            node54.TopicTerms = new List<string>{ "Critical Strikes", "Критические удары", "against moving targets" };

            // нода "Clubs"
            var node55 = Tree.AddNode("own10020", @"Clubs", NodeSize.Small, Branch.Wind,
                new Vector2(-1806, -528),
                new List<Mod> {
                    new Mod(Stat.CostPct, -0.04f) { Overs = new Subject[] { Subject.Clubs } },
                    new Mod(Stat.AttackSpeedPct, 0.02f) { Overs = new Subject[] { Subject.Clubs } },
                });
            // Third identical Clubs node, at (-1806, -528).
            node55.Extra = null; node55.Icon = "v2:weapon-clubs"; node55.Category = "Clubs";
            node55.TopicTerms = new List<string>{ "Clubs", "Дубины", "club", "with clubs" };

            // Modless node at (1360, -1300), the mirror in x of Blocking own10017.
            var node56 = Tree.AddNode("own10021", @"", NodeSize.Small, Branch.Wind, new Vector2(1360, -1300), System.Array.Empty<(Stat, float)>());
            node56.Extra = null; node56.Icon = null; node56.Category = "";

            // Modless node at (446, 1828) on Branch.Eitr, the mirror in x of Critical Strikes
            // own10019.
            var node57 = Tree.AddNode("own10022", @"", NodeSize.Small, Branch.Eitr, new Vector2(446, 1828), System.Array.Empty<(Stat, float)>());
            node57.Extra = null; node57.Icon = null; node57.Category = "";

            // нода "Shield After the Blow"
            var nodeBlock4 = Tree.AddNode("own10023", @"Shield After the Blow", NodeSize.Notable, Branch.Wind,
                new Vector2(-1280, -1330),
                new List<Mod> {
                    new Mod(Stat.BlockPowerPct, 0.15f),
                    new Mod(Stat.CostPct, -0.05f) { Overs = new Subject[] { Subject.Block } },
                    new Mod(Stat.Restore, 5f) { Gates = new Gate[] { Gate.On(Trigger.Block) }, Overs = new Subject[] { Subject.OfHealth } },
                });
            // Extends the Blocking pattern to 0.15f block power and a -0.05f cost mod. It adds a
            // third mod, Stat.Restore at 5f, gated on Trigger.Block and scoped to
            // Subject.OfHealth.
            nodeBlock4.Extra = null; nodeBlock4.Icon = "v2:block"; nodeBlock4.Category = "Blocking";
            // The health and on block terms match the third, restore mod; the smaller Blocking
            // nodes lack them.
            nodeBlock4.TopicTerms = new List<string>{ "Blocking", "Блокирование", "block", "when blocking", "health", "on block" };
            // Third and last mastery notable in this method, paired with the five options below.
            nodeBlock4.MasteryNotable = true; nodeBlock4.MasteryId = "cat:pov:plan-block";
            // The first two options each hold one mastery stat at 1f. The other three each hold
            // one Form.Flat mod at 1f, on DualShield, ShieldBlockThorns or ProvokeOnHit.
            nodeBlock4.Options = new List<NodeOption>{
                    new NodeOption{ Name = "Щитовой рывок", Id = "o1715", Icon = "v2m:plan-block-m-f444c6c7", Broken = false, Extra = null, Mods = new List<Mod>{
                        new Mod(Stat.MasteryBlock1, 1f),
                    }},
                    new NodeOption{ Name = "Щит вместо клинка", Id = "o1716", Icon = "v2m:plan-block-m-f65da979", Broken = false, Extra = null, Mods = new List<Mod>{
                        new Mod(Stat.MasteryBlock2, 1f),
                    }},
                    new NodeOption{ Name = "Two Shields", Id = "o1717", Icon = "v2m:newtry-DualShield", Broken = false, Extra = null, Mods = new List<Mod>{
                        new Mod(Stat.DualShield, 1f) { Form = Form.Flat },
                    }},
                    new NodeOption{ Name = "Spiked Shield", Id = "o1718", Icon = "v2m:s3", Broken = false, Extra = null, Mods = new List<Mod>{
                        new Mod(Stat.ShieldBlockThorns, 1f) { Form = Form.Flat },
                    }},
                    new NodeOption{ Name = "Challenger", Id = "o1719", Icon = "v2m:newtry-ProvokeOnHit", Broken = false, Extra = null, Mods = new List<Mod>{
                        new Mod(Stat.ProvokeOnHit, 1f) { Form = Form.Flat },
                    }},
            };

            // A Notable with no mods at (1792, -444). Unlike own9990, own9991 and own10023, it
            // gets no MasteryNotable flag or Options.
            var node59 = Tree.AddNode("own10024", @"", NodeSize.Notable, Branch.Wind, new Vector2(1792, -444), System.Array.Empty<(Stat, float)>());
            // Like the other modless nodes, it gets empty Category and null Icon and Extra, and no
            // TopicTerms.
            node59.Extra = null; node59.Icon = null; node59.Category = "";

        }
    }
}
