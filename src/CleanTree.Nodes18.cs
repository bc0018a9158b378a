/*
 * Adds forty passive-tree nodes, ids own10025 through own10064, to the tree by calling
 * Tree.AddNode once for each and then setting display and search fields on the Node it returns.
 * Four notables come first. Then come thirty-six small nodes in six rounds of six: a War Blocking
 * node, an empty Wind node, an Eitr Critical Strikes node, a War Clubs node, another empty Wind
 * node and an empty Eitr node. The local list carries the Mod objects for calls that need them,
 * and it is replaced with a new list each time before it is filled.
 */
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no arguments and returns nothing. The AddNode calls run in id order, so own10025
        /// is created first and own10064 last, and each node is fully configured before the next
        /// one is created.
        /// </summary>
        private static void Nodes18()
        {
            // Mods for the first notable: CritChance with Form.Inc plus a single Gate from Gate.On
            // with Trigger.Kill. This is the only kill-triggered gate in this method.
            System.Collections.Generic.List<Mod> list = new System.Collections.Generic.List<Mod>();
            list.Add(new Mod(Stat.CritChance, 1.2f, false)
            {
                Form = Form.Inc,
                Gates = new Gate[] { Gate.On(Trigger.Kill, 3f, Subject.None) }
            });
            // The second mod uses Form.Flat and carries no gate, so only the CritChance entry
            // above is tied to the kill trigger.
            list.Add(new Mod(Stat.CritDamagePct, 0.15f, false)
            {
                Form = Form.Flat
            });
            // This is an Eitr notable. Its CritChance of 1.2 is ten times the 0.12 on each small
            // Critical Strikes node below, and its CritDamagePct of 0.15 is two and a half times
            // their 0.06.
            Node node = Tree.AddNode("own10025", "On Victory's Edge", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(-512f, 1774f), list);
            // Extra is set to null right after AddNode on every node here, so no node leaves this
            // method holding whatever Extra value AddNode may have given it.
            node.Extra = null;
            node.Icon = "v2:crit";
            node.Category = "Critical Strikes";
            // In this method Tags is set only here and on own10049. Every other node keeps the
            // Tags that AddNode left it.
            node.Tags = new System.Collections.Generic.List<string> { "crit" };
            // On every node here that sets TopicTerms, the first entry equals Category, the second
            // is a Russian label, and any further entries name a condition of the node's mods,
            // such as on kill for the gate above.
            node.TopicTerms = new System.Collections.Generic.List<string> { "Critical Strikes", "Критические удары", "on kill" };
            // The code builds a new list instead of clearing the old one, so the list already
            // passed for own10025 is not the object refilled for own10026.
            list = new System.Collections.Generic.List<Mod>();
            // All three mods of this notable are scoped by Overs to Subject.Clubs alone, and none
            // sets Form, unlike the crit mods above.
            list.Add(new Mod(Stat.DamagePct, 0.125f, false)
            {
                Overs = new Subject[] { Subject.Clubs }
            });
            list.Add(new Mod(Stat.AttackSpeedPct, 0.05f, false)
            {
                Overs = new Subject[] { Subject.Clubs }
            });
            // CostPct is given as −0.1, a negative value. The small Clubs nodes in the first three
            // rounds use −0.04 for the same stat.
            list.Add(new Mod(Stat.CostPct, -0.1f, false)
            {
                Overs = new Subject[] { Subject.Clubs }
            });
            // War-branch notable whose mods are in list. It is the only node in this method that
            // also gets mastery fields and Options.
            Node node2 = Tree.AddNode("own10026", "Troll's Knuckle", NodeSize.Notable, Branch.War, new UnityEngine.Vector2(-1792f, -444f), list);
            node2.Extra = null;
            node2.Icon = "v2:weapon-clubs";
            node2.Category = "Clubs";
            node2.TopicTerms = new System.Collections.Generic.List<string> { "Clubs", "Дубины", "club", "with clubs" };
            // MasteryNotable and MasteryId are set on no other node in this method.
            node2.MasteryNotable = true;
            node2.MasteryId = "cat:pov:plan-clubs";
            // The options are gathered in a separate list first, then attached to node2 in one
            // assignment once all three are present.
            System.Collections.Generic.List<NodeOption> options = new System.Collections.Generic.List<NodeOption>();
            // Each option sets Name, Id, Icon, Broken and Extra explicitly, and Broken is false on
            // all three. Each option holds its own Mods list, separate from list.
            NodeOption item = new NodeOption
            {
                Name = "Искрящаяся дубина",
                Id = "o2413",
                Icon = "v2m:plan-clubs-m-609d5fb6",
                Broken = false,
                Extra = null,
                Mods = new System.Collections.Generic.List<Mod>
                {
                    new Mod(Stat.Conversion, 0.5f, false)
                    {
                        // The Conversion mod lists three Overs subjects in the order Blunt, Fire,
                        // Clubs.
                        Overs = new Subject[] { Subject.Blunt, Subject.Fire, Subject.Clubs }
                    }
                }
            };
            options.Add(item);
            // The second option is built inline inside Add. Its single mod, MasteryClubs2 with
            // value 1, sets neither Form nor Overs.
            options.Add(new NodeOption
            {
                Name = "Точный обух",
                Id = "o2414",
                Icon = "v2m:plan-clubs-m-7d81c6c4",
                Broken = false,
                Extra = null,
                Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.MasteryClubs2, 1f, false) }
            });
            // The item variable is reused for the third option after the second was added inline.
            // Each assignment builds a new NodeOption, so the earlier entry in options is not
            // changed.
            item = new NodeOption
            {
                Name = "Rumbling Charge",
                Id = "o2449",
                Icon = "v2m:newtry-RumblingCharge",
                Broken = false,
                Extra = null,
                Mods = new System.Collections.Generic.List<Mod>
                {
                    new Mod(Stat.AftershockChance, 1f, false)
                    {
                        // AftershockChance uses Form.Flat and is scoped to two subjects, Clubs and
                        // ChargedAttack, so it is narrower than the Clubs-only mods on the notable
                        // itself.
                        Form = Form.Flat,
                        Overs = new Subject[]
                        {
                            Subject.Clubs,
                            Subject.ChargedAttack
                        }
                    }
                }
            };
            options.Add(item);
            // Options is assigned only after all three entries are in options.
            node2.Options = options;
            // Notable with an empty name, a null Icon, an empty Category and an empty tuple array,
            // so AddNode receives no stats for it and no TopicTerms are set.
            Node node3 = Tree.AddNode("own10027", "", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(1281f, -1330f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node3.Extra = null;
            node3.Icon = null;
            node3.Category = "";
            // Second empty notable, at (511, 1774). That is within one unit of the x-mirror of
            // own10025 at (−512, 1774), on the same Eitr branch.
            Node node4 = Tree.AddNode("own10028", "", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(511f, 1774f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node4.Extra = null;
            node4.Icon = null;
            node4.Category = "";
            // First round of small nodes. The tuple-array overload of AddNode takes bare
            // stat/value pairs, which carry no Form, Overs or Gates, so it fits a plain
            // BlockPowerPct of 0.06.
            Node node5 = Tree.AddNode("own10029", "Blocking", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1200f, -1190f), new System.ValueTuple<Stat, float>[1]
            {
            new System.ValueTuple<Stat, float>(Stat.BlockPowerPct, 0.06f)
            });
            // The Blocking node gets an Icon, a Category and TopicTerms, just like the other named
            // nodes.
            node5.Extra = null;
            node5.Icon = "v2:block";
            node5.Category = "Blocking";
            node5.TopicTerms = new System.Collections.Generic.List<string> { "Blocking", "Блокирование" };
            // Empty Wind node at (1631, −444), the x-mirror of this round's Clubs node at (−1631,
            // −444). The empty nodes in every round sit at the negated x and the same y of that
            // round's named nodes, to within one unit.
            Node node6 = Tree.AddNode("own10030", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1631f, -444f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node6.Extra = null;
            node6.Icon = null;
            node6.Category = "";
            // The crit mods are passed as an inline List<Mod>, so the local list, which still
            // holds own10026's mods, is left untouched. The values are 0.12 Inc crit chance and
            // 0.06 Flat crit damage.
            Node node7 = Tree.AddNode("own10031", "Critical Strikes", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-431f, 1634f), new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.CritChance, 0.12f, false)
            {
                Form = Form.Inc
            },
            new Mod(Stat.CritDamagePct, 0.06f, false)
            {
                Form = Form.Flat
            }
        });
            node7.Extra = null;
            node7.Icon = "v2:crit";
            node7.Category = "Critical Strikes";
            node7.TopicTerms = new System.Collections.Generic.List<string> { "Critical Strikes", "Критические удары" };
            // The Clubs node's arguments are stored in locals first and then passed to AddNode.
            // The mod list is still built between these locals and the call, which gives the same
            // result as the inline arguments used elsewhere.
            string name = "own10032";
            string name2 = "Clubs";
            NodeSize size = NodeSize.Small;
            Branch branch = Branch.War;
            UnityEngine.Vector2 position = new UnityEngine.Vector2(-1631f, -444f);
            list = new System.Collections.Generic.List<Mod>();
            // CostPct of −0.04 scoped to Clubs. The same mod repeats unchanged on own10038 and
            // own10044.
            list.Add(new Mod(Stat.CostPct, -0.04f, false)
            {
                Overs = new Subject[] { Subject.Clubs }
            });
            Node node8 = Tree.AddNode(name, name2, size, branch, position, list);
            node8.Extra = null;
            node8.Icon = "v2:weapon-clubs";
            node8.Category = "Clubs";
            node8.TopicTerms = new System.Collections.Generic.List<string> { "Clubs", "Дубины", "club", "with clubs" };
            // Empty Wind node, the x-mirror of the Blocking node own10029 at (−1200, −1190).
            Node node9 = Tree.AddNode("own10033", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1200f, -1190f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node9.Extra = null;
            node9.Icon = null;
            node9.Category = "";
            // Empty Eitr node, mirroring own10031 at (−431, 1634).
            Node node10 = Tree.AddNode("own10034", "", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(431f, 1634f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node10.Extra = null;
            node10.Icon = null;
            node10.Category = "";
            // The second round, own10035 through own10040, repeats the first round's Blocking,
            // Critical Strikes and Clubs mods exactly. Only the ids and coordinates change.
            Node node11 = Tree.AddNode("own10035", "Blocking", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1280f, -1240f), new System.ValueTuple<Stat, float>[1]
            {
            new System.ValueTuple<Stat, float>(Stat.BlockPowerPct, 0.06f)
            });
            node11.Extra = null;
            node11.Icon = "v2:block";
            node11.Category = "Blocking";
            node11.TopicTerms = new System.Collections.Generic.List<string> { "Blocking", "Блокирование" };
            Node node12 = Tree.AddNode("own10036", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1714f, -489f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node12.Extra = null;
            node12.Icon = null;
            node12.Category = "";
            // Same two crit mods as own10031, again built inline.
            Node node13 = Tree.AddNode("own10037", "Critical Strikes", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-434f, 1729f), new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.CritChance, 0.12f, false)
            {
                Form = Form.Inc
            },
            new Mod(Stat.CritDamagePct, 0.06f, false)
            {
                Form = Form.Flat
            }
        });
            node13.Extra = null;
            node13.Icon = "v2:crit";
            node13.Category = "Critical Strikes";
            node13.TopicTerms = new System.Collections.Generic.List<string> { "Critical Strikes", "Критические удары" };
            string name3 = "own10038";
            string name4 = "Clubs";
            NodeSize size2 = NodeSize.Small;
            Branch branch2 = Branch.War;
            UnityEngine.Vector2 position2 = new UnityEngine.Vector2(-1714f, -489f);
            // The list is renewed before this Clubs node, so own10032's list is not the object
            // filled here.
            list = new System.Collections.Generic.List<Mod>();
            list.Add(new Mod(Stat.CostPct, -0.04f, false)
            {
                Overs = new Subject[] { Subject.Clubs }
            });
            Node node14 = Tree.AddNode(name3, name4, size2, branch2, position2, list);
            node14.Extra = null;
            node14.Icon = "v2:weapon-clubs";
            node14.Category = "Clubs";
            node14.TopicTerms = new System.Collections.Generic.List<string> { "Clubs", "Дубины", "club", "with clubs" };
            Node node15 = Tree.AddNode("own10039", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1280f, -1240f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node15.Extra = null;
            node15.Icon = null;
            node15.Category = "";
            Node node16 = Tree.AddNode("own10040", "", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(434f, 1729f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node16.Extra = null;
            node16.Icon = null;
            node16.Category = "";
            // The third round, own10041 through own10046, uses the same mods as the first two
            // rounds once more.
            Node node17 = Tree.AddNode("own10041", "Blocking", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1200f, -1280f), new System.ValueTuple<Stat, float>[1]
            {
            new System.ValueTuple<Stat, float>(Stat.BlockPowerPct, 0.06f)
            });
            node17.Extra = null;
            node17.Icon = "v2:block";
            node17.Category = "Blocking";
            node17.TopicTerms = new System.Collections.Generic.List<string> { "Blocking", "Блокирование" };
            Node node18 = Tree.AddNode("own10042", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1709f, -399f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node18.Extra = null;
            node18.Icon = null;
            node18.Category = "";
            Node node19 = Tree.AddNode("own10043", "Critical Strikes", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-509f, 1679f), new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.CritChance, 0.12f, false)
            {
                Form = Form.Inc
            },
            new Mod(Stat.CritDamagePct, 0.06f, false)
            {
                Form = Form.Flat
            }
        });
            node19.Extra = null;
            node19.Icon = "v2:crit";
            node19.Category = "Critical Strikes";
            node19.TopicTerms = new System.Collections.Generic.List<string> { "Critical Strikes", "Критические удары" };
            string name5 = "own10044";
            string name6 = "Clubs";
            NodeSize size3 = NodeSize.Small;
            Branch branch3 = Branch.War;
            UnityEngine.Vector2 position3 = new UnityEngine.Vector2(-1709f, -399f);
            list = new System.Collections.Generic.List<Mod>();
            list.Add(new Mod(Stat.CostPct, -0.04f, false)
            {
                Overs = new Subject[] { Subject.Clubs }
            });
            Node node20 = Tree.AddNode(name5, name6, size3, branch3, position3, list);
            node20.Extra = null;
            node20.Icon = "v2:weapon-clubs";
            node20.Category = "Clubs";
            node20.TopicTerms = new System.Collections.Generic.List<string> { "Clubs", "Дубины", "club", "with clubs" };
            // Its y of −1281 is one unit off the −1280 of the Blocking node own10041 that it
            // mirrors.
            Node node21 = Tree.AddNode("own10045", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1200f, -1281f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node21.Extra = null;
            node21.Icon = null;
            node21.Category = "";
            Node node22 = Tree.AddNode("own10046", "", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(509f, 1680f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node22.Extra = null;
            node22.Icon = null;
            node22.Category = "";
            // From here the last three rounds change the mods. Blocking nodes restore on block,
            // Critical Strikes nodes keep only a CritChance scoped to bleeding enemies, and Clubs
            // nodes give DamagePct instead of CostPct.
            list = new System.Collections.Generic.List<Mod>();
            // Restore with value 2 is gated on Trigger.Block and scoped to OfHealth. Because it
            // needs Gates and Overs, it goes through a Mod list and not the tuple overload.
            list.Add(new Mod(Stat.Restore, 2f, false)
            {
                Gates = new Gate[] { Gate.On(Trigger.Block, 0f, Subject.None) },
                Overs = new Subject[] { Subject.OfHealth }
            });
            Node node23 = Tree.AddNode("own10047", "Blocking", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1250f, -1420f), list);
            node23.Extra = null;
            node23.Icon = "v2:block";
            node23.Category = "Blocking";
            // The extra terms health and on block match this node's Overs subject and its gate
            // trigger.
            node23.TopicTerms = new System.Collections.Generic.List<string> { "Blocking", "Блокирование", "health", "on block" };
            Node node24 = Tree.AddNode("own10048", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1855f, -373f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node24.Extra = null;
            node24.Icon = null;
            node24.Category = "";
            list = new System.Collections.Generic.List<Mod>();
            // There is one mod only: 0.12 Inc CritChance with Overs VsBleeding. These nodes have
            // no CritDamagePct, unlike the first three rounds.
            list.Add(new Mod(Stat.CritChance, 0.12f, false)
            {
                Form = Form.Inc,
                Overs = new Subject[] { Subject.VsBleeding }
            });
            Node node25 = Tree.AddNode("own10049", "Critical Strikes", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-605f, 1793f), list);
            node25.Extra = null;
            node25.Icon = "v2:crit";
            node25.Category = "Critical Strikes";
            // Tags is set on this crit node only. own10055 and own10061 carry the same mod but
            // leave Tags unset.
            node25.Tags = new System.Collections.Generic.List<string> { "crit" };
            node25.TopicTerms = new System.Collections.Generic.List<string> { "Critical Strikes", "Критические удары", "against bleeding enemies" };
            string name7 = "own10050";
            string name8 = "Clubs";
            NodeSize size4 = NodeSize.Small;
            Branch branch4 = Branch.War;
            UnityEngine.Vector2 position4 = new UnityEngine.Vector2(-1855f, -373f);
            list = new System.Collections.Generic.List<Mod>();
            // DamagePct of 0.05 scoped to Clubs. The Troll's Knuckle notable gives 0.125 of the
            // same stat, two and a half times as much.
            list.Add(new Mod(Stat.DamagePct, 0.05f, false)
            {
                Overs = new Subject[] { Subject.Clubs }
            });
            Node node26 = Tree.AddNode(name7, name8, size4, branch4, position4, list);
            node26.Extra = null;
            node26.Icon = "v2:weapon-clubs";
            node26.Category = "Clubs";
            node26.TopicTerms = new System.Collections.Generic.List<string> { "Clubs", "Дубины", "club", "with clubs" };
            Node node27 = Tree.AddNode("own10051", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1251f, -1420f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node27.Extra = null;
            node27.Icon = null;
            node27.Category = "";
            Node node28 = Tree.AddNode("own10052", "", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(604f, 1793f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node28.Extra = null;
            node28.Icon = null;
            node28.Category = "";
            // The fifth round, own10053 through own10058, repeats the fourth round's mods. A new
            // list and new Mod objects are made again, so no Mod instance is shared with own10047.
            list = new System.Collections.Generic.List<Mod>();
            list.Add(new Mod(Stat.Restore, 2f, false)
            {
                Gates = new Gate[] { Gate.On(Trigger.Block, 0f, Subject.None) },
                Overs = new Subject[] { Subject.OfHealth }
            });
            Node node29 = Tree.AddNode("own10053", "Blocking", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1190f, -1360f), list);
            node29.Extra = null;
            node29.Icon = "v2:block";
            node29.Category = "Blocking";
            node29.TopicTerms = new System.Collections.Generic.List<string> { "Blocking", "Блокирование", "health", "on block" };
            Node node30 = Tree.AddNode("own10054", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1773f, -351f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node30.Extra = null;
            node30.Icon = null;
            node30.Category = "";
            // Same bleeding-scoped crit mod as own10049, in a fresh list.
            list = new System.Collections.Generic.List<Mod>();
            list.Add(new Mod(Stat.CritChance, 0.12f, false)
            {
                Form = Form.Inc,
                Overs = new Subject[] { Subject.VsBleeding }
            });
            Node node31 = Tree.AddNode("own10055", "Critical Strikes", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-583f, 1711f), list);
            node31.Extra = null;
            node31.Icon = "v2:crit";
            node31.Category = "Critical Strikes";
            node31.TopicTerms = new System.Collections.Generic.List<string> { "Critical Strikes", "Критические удары", "against bleeding enemies" };
            string name9 = "own10056";
            string name10 = "Clubs";
            NodeSize size5 = NodeSize.Small;
            Branch branch5 = Branch.War;
            UnityEngine.Vector2 position5 = new UnityEngine.Vector2(-1773f, -351f);
            // Same Clubs DamagePct of 0.05 as own10050.
            list = new System.Collections.Generic.List<Mod>();
            list.Add(new Mod(Stat.DamagePct, 0.05f, false)
            {
                Overs = new Subject[] { Subject.Clubs }
            });
            Node node32 = Tree.AddNode(name9, name10, size5, branch5, position5, list);
            node32.Extra = null;
            node32.Icon = "v2:weapon-clubs";
            node32.Category = "Clubs";
            node32.TopicTerms = new System.Collections.Generic.List<string> { "Clubs", "Дубины", "club", "with clubs" };
            Node node33 = Tree.AddNode("own10057", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1190f, -1360f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node33.Extra = null;
            node33.Icon = null;
            node33.Category = "";
            Node node34 = Tree.AddNode("own10058", "", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(583f, 1711f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node34.Extra = null;
            node34.Icon = null;
            node34.Category = "";
            // The sixth and last round, own10059 through own10064, repeats the same three mods
            // again.
            list = new System.Collections.Generic.List<Mod>();
            list.Add(new Mod(Stat.Restore, 2f, false)
            {
                Gates = new Gate[] { Gate.On(Trigger.Block, 0f, Subject.None) },
                Overs = new Subject[] { Subject.OfHealth }
            });
            Node node35 = Tree.AddNode("own10059", "Blocking", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1170f, -1440f), list);
            node35.Extra = null;
            node35.Icon = "v2:block";
            node35.Category = "Blocking";
            node35.TopicTerms = new System.Collections.Generic.List<string> { "Blocking", "Блокирование", "health", "on block" };
            Node node36 = Tree.AddNode("own10060", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1832f, -293f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node36.Extra = null;
            node36.Icon = null;
            node36.Category = "";
            // The last CritChance mod against bleeding enemies. This node, own10061, sets no Tags.
            list = new System.Collections.Generic.List<Mod>();
            list.Add(new Mod(Stat.CritChance, 0.12f, false)
            {
                Form = Form.Inc,
                Overs = new Subject[] { Subject.VsBleeding }
            });
            Node node37 = Tree.AddNode("own10061", "Critical Strikes", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-662f, 1733f), list);
            node37.Extra = null;
            node37.Icon = "v2:crit";
            node37.Category = "Critical Strikes";
            node37.TopicTerms = new System.Collections.Generic.List<string> { "Critical Strikes", "Критические удары", "against bleeding enemies" };
            string name11 = "own10062";
            string name12 = "Clubs";
            NodeSize size6 = NodeSize.Small;
            Branch branch6 = Branch.War;
            UnityEngine.Vector2 position6 = new UnityEngine.Vector2(-1832f, -293f);
            // The last Clubs node, at (−1832, −293), mirrored by own10060 at (1832, −293).
            list = new System.Collections.Generic.List<Mod>();
            list.Add(new Mod(Stat.DamagePct, 0.05f, false)
            {
                Overs = new Subject[] { Subject.Clubs }
            });
            Node node38 = Tree.AddNode(name11, name12, size6, branch6, position6, list);
            node38.Extra = null;
            node38.Icon = "v2:weapon-clubs";
            node38.Category = "Clubs";
            node38.TopicTerms = new System.Collections.Generic.List<string> { "Clubs", "Дубины", "club", "with clubs" };
            Node node39 = Tree.AddNode("own10063", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1170f, -1440f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node39.Extra = null;
            node39.Icon = null;
            node39.Category = "";
            // The final empty Eitr node, own10064, mirrors own10061 at (−662, 1733). No node local
            // is used after its own setup, so nothing here refers back to an earlier node.
            Node node40 = Tree.AddNode("own10064", "", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(662f, 1733f), System.Array.Empty<System.ValueTuple<Stat, float>>());
            node40.Extra = null;
            node40.Icon = null;
            node40.Category = "";
        }
    }
}
