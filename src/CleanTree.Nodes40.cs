/*
 * Registers one batch of passive-tree nodes. Each node is created by a call to Tree.AddNode, which
 * takes an id, a display name, a size, a branch, a 2D position and the node's stat modifiers. The
 * node that comes back then gets its Extra text, its icon key, its category and its search terms.
 * Modifiers come in two shapes: a List<Mod> whose object initializers can set Form, Gates, Overs,
 * From and Per, or an array of (Stat, float) tuples for plain stat lines. Two notables are also
 * made mastery notables, each with a MasteryId and a list of NodeOption choices that carry their
 * own id, icon and Mod list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Adds its nodes in a fixed order and returns nothing. Tree is reached statically, so
        /// every call to this method repeats every AddNode call below with the same ids.
        /// </summary>
        private static void Nodes40()
        {
            // One local is reused for every node. Each AddNode result lands here and is configured
            // before the next AddNode call overwrites it, so every property assignment must stay
            // below its own AddNode call.
            Node node;

            // Small ranged node giving increased crit chance 0.12, limited by Overs to
            // Subject.Ranged. Its position (3602, -299) is the x-mirror of the Fortitude node at
            // (-3602, -299), and a twin with the same modifier sits nearby at (3686, -285).
            node = Tree.AddNode("own10976", "Ranged Combat", NodeSize.Small, Branch.CrownN, new Vector2(3602f, -299f),
                new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Ranged } } });
            // Every node in this file sets Extra to null explicitly. The only non-null Extra text
            // in the file belongs to a NodeOption further down.
            node.Extra = null;
            // Node icons use keys with a "v2:" prefix, while the option icons further down use
            // "v2m:". Nodes in the same category share one icon key.
            node.Icon = "v2:projectiles";
            node.Category = "Projectiles";
            // TopicTerms mix the English category, its Russian counterpart and qualifier phrases
            // that echo the mod's Overs; here "ranged" and "at range" go with Subject.Ranged.
            node.TopicTerms = new List<string> { "Projectiles", "Снаряды", "ranged", "at range" };

            // Increases ailment duration by 0.04, limited to Subject.Shock. Its x-mirror at (1542,
            // 3269) is the Eitr node below, and it has a twin at (-1596, 3335).
            node = Tree.AddNode("own10977", "Shock", NodeSize.Small, Branch.FireThunderE, new Vector2(-1542f, 3269f),
                new List<Mod> { new Mod(Stat.AilmentDurationPct, 0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Shock } } });
            node.Extra = null;
            node.Icon = "v2:shock";
            node.Category = "Lightning and Shock";
            node.TopicTerms = new List<string> { "Shock", "shock-effect", "Shock" };

            // Uses the tuple overload: one flat 5 on the steadfast threshold, with no Form, Gates
            // or Overs, since the tuple shape has no place for them.
            node = Tree.AddNode("own10978", "Fortitude", NodeSize.Small, Branch.War, new Vector2(-3602f, -299f),
                new[] { (Stat.SteadfastThresholdFlat, 5f) });
            node.Extra = null;
            node.Icon = "v2:steadfast";
            node.Category = "Endurance";
            node.TopicTerms = new List<string> { "Endurance", "Стойкость" };

            // Two Overs entries apply together, VsFullLife and Ailment, and the TopicTerms repeat
            // them as "against full life enemies" and "ailment".
            node = Tree.AddNode("own10979", "Ailments", NodeSize.Small, Branch.CrownN, new Vector2(2060f, -2970f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.VsFullLife, Subject.Ailment } } });
            node.Extra = null;
            node.Icon = "v2:general-ailments";
            node.Category = "Ailments";
            node.TopicTerms = new List<string> { "Ailments", "Недуги", "against full life enemies", "ailment", "недуг" };

            // The mod's effect depends on a Gate on Condition.LowEitr with argument 0, which the
            // terms call "at low eitr". Unlike its neighbours, this mod sets no Form, so Mod's
            // default Form applies. Its value of 0.32 is twice the 0.16 of the full-life ailment
            // node.
            node = Tree.AddNode("own10980", "Eitr", NodeSize.Small, Branch.FireThunderE, new Vector2(1542f, 3269f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.32f, false) { Gates = new[] { new Gate(Condition.LowEitr, 0f) }, Overs = new[] { Subject.Ailment } } });
            node.Extra = null;
            node.Icon = "v2:eitr";
            node.Category = "Eitr";
            node.TopicTerms = new List<string> { "Eitr", "Эйтр", "ailment", "недуг", "at low eitr" };

            // Increases stamina regeneration by 0.04 with no Overs, so it is not limited to any
            // subject. It sits next to the Wolf's Breath notable at (-2100, -3130).
            node = Tree.AddNode("own10981", "Stamina Recovery", NodeSize.Small, Branch.War, new Vector2(-2090f, -3050f),
                new List<Mod> { new Mod(Stat.StaminaRegenPct, 0.04f, false) { Form = Form.Inc } });
            node.Extra = null;
            node.Icon = "v2:composite-health-stamina";
            node.Category = "Health and Stamina";
            node.TopicTerms = new List<string> { "Health and Stamina", "Здоровье и стамина" };

            // Same modifier, category and terms as the ranged node above, placed 84 units further
            // out on x.
            node = Tree.AddNode("own10982", "Ranged Combat", NodeSize.Small, Branch.CrownN, new Vector2(3686f, -285f),
                new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Ranged } } });
            node.Extra = null;
            node.Icon = "v2:projectiles";
            node.Category = "Projectiles";
            node.TopicTerms = new List<string> { "Projectiles", "Снаряды", "ranged", "at range" };

            // Twin of the earlier Shock node, with the same 0.04 duration increase, at (-1596,
            // 3335).
            node = Tree.AddNode("own10983", "Shock", NodeSize.Small, Branch.FireThunderE, new Vector2(-1596f, 3335f),
                new List<Mod> { new Mod(Stat.AilmentDurationPct, 0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Shock } } });
            node.Extra = null;
            node.Icon = "v2:shock";
            node.Category = "Lightning and Shock";
            node.TopicTerms = new List<string> { "Shock", "shock-effect", "Shock" };

            // Twin of the earlier Fortitude node, again through the tuple overload with a flat 5.
            node = Tree.AddNode("own10984", "Fortitude", NodeSize.Small, Branch.War, new Vector2(-3686f, -285f),
                new[] { (Stat.SteadfastThresholdFlat, 5f) });
            node.Extra = null;
            node.Icon = "v2:steadfast";
            node.Category = "Endurance";
            node.TopicTerms = new List<string> { "Endurance", "Стойкость" };

            // Twin of the earlier full-life ailment node, with the same pair of Overs.
            node = Tree.AddNode("own10985", "Ailments", NodeSize.Small, Branch.CrownN, new Vector2(2090f, -3050f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.VsFullLife, Subject.Ailment } } });
            node.Extra = null;
            node.Icon = "v2:general-ailments";
            node.Category = "Ailments";
            node.TopicTerms = new List<string> { "Ailments", "Недуги", "against full life enemies", "ailment", "недуг" };

            // Twin of the earlier Eitr node, again gated on LowEitr and with no Form.
            node = Tree.AddNode("own10986", "Eitr", NodeSize.Small, Branch.FireThunderE, new Vector2(1596f, 3335f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.32f, false) { Gates = new[] { new Gate(Condition.LowEitr, 0f) }, Overs = new[] { Subject.Ailment } } });
            node.Extra = null;
            node.Icon = "v2:eitr";
            node.Category = "Eitr";
            node.TopicTerms = new List<string> { "Eitr", "Эйтр", "ailment", "недуг", "at low eitr" };

            // In every small/notable pair in this file, the notable's value is 2.5 times the small
            // one's. Here that is 0.1 against 0.04. The other pairs are 0.3/0.12, 0.4/0.16,
            // 0.8/0.32 and 0.15/0.06. Reserve of Resolve is the one notable that does not follow
            // this.
            node = Tree.AddNode("own10987", "Wolf's Breath", NodeSize.Notable, Branch.War, new Vector2(-2100f, -3130f),
                new List<Mod> { new Mod(Stat.StaminaRegenPct, 0.1f, false) { Form = Form.Inc } });
            node.Extra = null;
            node.Icon = "v2:composite-health-stamina";
            node.Category = "Health and Stamina";
            node.TopicTerms = new List<string> { "Health and Stamina", "Здоровье и стамина" };

            // Ranged crit notable at 0.3, the outermost of the three ranged nodes along x (3602,
            // 3686, 3761).
            node = Tree.AddNode("own10988", "Eye Above the Plains", NodeSize.Notable, Branch.CrownN, new Vector2(3761f, -254f),
                new List<Mod> { new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc, Overs = new[] { Subject.Ranged } } });
            node.Extra = null;
            node.Icon = "v2:projectiles";
            node.Category = "Projectiles";
            node.TopicTerms = new List<string> { "Projectiles", "Снаряды", "ranged", "at range" };

            // Shock duration notable at 0.1, at the x-mirror position of Last Spark.
            node = Tree.AddNode("own10989", "Sustained Discharge", NodeSize.Notable, Branch.FireThunderE, new Vector2(-1661f, 3384f),
                new List<Mod> { new Mod(Stat.AilmentDurationPct, 0.1f, false) { Form = Form.Inc, Overs = new[] { Subject.Shock } } });
            node.Extra = null;
            node.Icon = "v2:shock";
            node.Category = "Lightning and Shock";
            node.TopicTerms = new List<string> { "Shock", "shock-effect", "Shock" };

            // Instead of the flat 5 of the small Fortitude nodes, this notable gives a value of 1
            // tied to AffixSource.MaxHealth through From, with Per set to 10. It uses a List<Mod>,
            // because the tuple overload cannot set From or Per.
            node = Tree.AddNode("own10990", "Reserve of Resolve", NodeSize.Notable, Branch.War, new Vector2(-3761f, -254f),
                new List<Mod> { new Mod(Stat.SteadfastThresholdFlat, 1f, false) { From = AffixSource.MaxHealth, Per = 10f } });
            node.Extra = null;
            node.Icon = "v2:steadfast";
            node.Category = "Endurance";
            node.TopicTerms = new List<string> { "Endurance", "Стойкость" };
            // MasteryNotable, MasteryId and Options are set together. Rift's Peal is the only
            // other node in this file that sets them.
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:plan-steadfast";
            // Two choices, each with a distinct option id, a "v2m:" icon and one Flat mod of value
            // 1. Unlike the node names, both option names are written in Russian.
            node.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // Broken is false and Extra is null for this option. Its single mod is a flat
                    // 1 on SteadfastStaggerGuard; the second option instead gives a flat 1 on
                    // SteadfastRuneThreshold.
                    Name = "Непоколебимость", Id = "o1870",
                    Icon = "v2m:newtry-SteadfastStaggerGuard",
                    Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.SteadfastStaggerGuard, 1f, false) { Form = Form.Flat } }
                },
                new NodeOption
                {
                    Name = "Рунный рубеж", Id = "o1871",
                    Icon = "v2m:newtry-SteadfastRuneThreshold",
                    Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.SteadfastRuneThreshold, 1f, false) { Form = Form.Flat } }
                }
            };

            // Notable at 0.4, with the same VsFullLife and Ailment pair as the two small nodes at
            // 0.16.
            node = Tree.AddNode("own10991", "First Sign of Sickness", NodeSize.Notable, Branch.CrownN, new Vector2(2100f, -3130f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = new[] { Subject.VsFullLife, Subject.Ailment } } });
            node.Extra = null;
            node.Icon = "v2:general-ailments";
            node.Category = "Ailments";
            node.TopicTerms = new List<string> { "Ailments", "Недуги", "against full life enemies", "ailment", "недуг" };

            // Eitr notable at 0.8 under the same LowEitr gate, again with no Form.
            node = Tree.AddNode("own10992", "Last Spark", NodeSize.Notable, Branch.FireThunderE, new Vector2(1661f, 3384f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.8f, false) { Gates = new[] { new Gate(Condition.LowEitr, 0f) }, Overs = new[] { Subject.Ailment } } });
            node.Extra = null;
            node.Icon = "v2:eitr";
            node.Category = "Eitr";
            node.TopicTerms = new List<string> { "Eitr", "Эйтр", "ailment", "недуг", "at low eitr" };

            // Opens a cluster of eight small stagger nodes and two notables between x -3932 and
            // -4173 and y -416 and -787. These small nodes give 0.04 resist, 0.04 recovery, or
            // both, all through the tuple overload.
            node = Tree.AddNode("own10993", "Stagger Protection", NodeSize.Small, Branch.War, new Vector2(-4097f, -416f),
                new[] { (Stat.StaggerResistPct, 0.04f) });
            node.Extra = null;
            node.Icon = "v2:stagger-res";
            node.Category = "Stagger Resistance";
            node.TopicTerms = new List<string> { "Stagger Resistance", "Сопротивление оглушению" };

            node = Tree.AddNode("own10994", "Stagger Protection", NodeSize.Small, Branch.War, new Vector2(-4173f, -499f),
                new[] { (Stat.StaggerResistPct, 0.04f) });
            node.Extra = null;
            node.Icon = "v2:stagger-res";
            node.Category = "Stagger Resistance";
            node.TopicTerms = new List<string> { "Stagger Resistance", "Сопротивление оглушению" };

            // One of two small nodes in the cluster that pass two tuples and so grant both stagger
            // resist and stagger recovery, each at 0.04.
            node = Tree.AddNode("own10995", "Stagger Protection", NodeSize.Small, Branch.War, new Vector2(-4140f, -627f),
                new[] { (Stat.StaggerResistPct, 0.04f), (Stat.StaggerRecoveryPct, 0.04f) });
            node.Extra = null;
            node.Icon = "v2:stagger-res";
            node.Category = "Stagger Resistance";
            node.TopicTerms = new List<string> { "Stagger Resistance", "Сопротивление оглушению" };

            // Recovery-only small node. Three of these lead toward Return to the Ranks.
            node = Tree.AddNode("own10996", "Stagger Protection", NodeSize.Small, Branch.War, new Vector2(-3932f, -725f),
                new[] { (Stat.StaggerRecoveryPct, 0.04f) });
            node.Extra = null;
            node.Icon = "v2:stagger-res";
            node.Category = "Stagger Resistance";
            node.TopicTerms = new List<string> { "Stagger Resistance", "Сопротивление оглушению" };

            node = Tree.AddNode("own10997", "Stagger Protection", NodeSize.Small, Branch.War, new Vector2(-4110f, -758f),
                new[] { (Stat.StaggerRecoveryPct, 0.04f) });
            node.Extra = null;
            node.Icon = "v2:stagger-res";
            node.Category = "Stagger Resistance";
            node.TopicTerms = new List<string> { "Stagger Resistance", "Сопротивление оглушению" };

            node = Tree.AddNode("own10998", "Stagger Protection", NodeSize.Small, Branch.War, new Vector2(-4013f, -787f),
                new[] { (Stat.StaggerRecoveryPct, 0.04f) });
            node.Extra = null;
            node.Icon = "v2:stagger-res";
            node.Category = "Stagger Resistance";
            node.TopicTerms = new List<string> { "Stagger Resistance", "Сопротивление оглушению" };

            // Recovery notable at 0.1, still a plain tuple with no From or Per, unlike Reserve of
            // Resolve.
            node = Tree.AddNode("own10999", "Return to the Ranks", NodeSize.Notable, Branch.War, new Vector2(-4032f, -695f),
                new[] { (Stat.StaggerRecoveryPct, 0.1f) });
            node.Extra = null;
            node.Icon = "v2:stagger-res";
            node.Category = "Stagger Resistance";
            node.TopicTerms = new List<string> { "Stagger Resistance", "Сопротивление оглушению" };

            // Resist notable at 0.1, set between the resist-only small nodes at (-4097, -416) and
            // (-4173, -499).
            node = Tree.AddNode("own11000", "Stout Neck", NodeSize.Notable, Branch.War, new Vector2(-4076f, -505f),
                new[] { (Stat.StaggerResistPct, 0.1f) });
            node.Extra = null;
            node.Icon = "v2:stagger-res";
            node.Category = "Stagger Resistance";
            node.TopicTerms = new List<string> { "Stagger Resistance", "Сопротивление оглушению" };

            // Resist-only small node closest to the cluster's inner edge.
            node = Tree.AddNode("own11001", "Stagger Protection", NodeSize.Small, Branch.War, new Vector2(-3987f, -462f),
                new[] { (Stat.StaggerResistPct, 0.04f) });
            node.Extra = null;
            node.Icon = "v2:stagger-res";
            node.Category = "Stagger Resistance";
            node.TopicTerms = new List<string> { "Stagger Resistance", "Сопротивление оглушению" };

            // The second combined node in the cluster, giving both resist and recovery at 0.04
            // each.
            node = Tree.AddNode("own11002", "Stagger Protection", NodeSize.Small, Branch.War, new Vector2(-3970f, -590f),
                new[] { (Stat.StaggerResistPct, 0.04f), (Stat.StaggerRecoveryPct, 0.04f) });
            node.Extra = null;
            node.Icon = "v2:stagger-res";
            node.Category = "Stagger Resistance";
            node.TopicTerms = new List<string> { "Stagger Resistance", "Сопротивление оглушению" };

            // Area increase of 0.06 for Subject.Aftershock, gated by Gate.On with Trigger.Stagger,
            // argument 3 and Subject.None. The "on stagger" term echoes that gate.
            node = Tree.AddNode("own11003", "Aftershocks", NodeSize.Small, Branch.PoWS, new Vector2(-3783f, -807f),
                new List<Mod> { new Mod(Stat.AreaPct, 0.06f, false) { Gates = new[] { Gate.On(Trigger.Stagger, 3f, Subject.None) }, Overs = new[] { Subject.Aftershock } } });
            node.Extra = null;
            node.Icon = "v2:aftershock";
            node.Category = "Aftershocks";
            node.TopicTerms = new List<string> { "Aftershocks", "Афтершоки", "aftershock", "with aftershocks", "on stagger" };

            node = Tree.AddNode("own11004", "Aftershocks", NodeSize.Small, Branch.PoWS, new Vector2(-3863f, -754f),
                new List<Mod> { new Mod(Stat.AreaPct, 0.06f, false) { Gates = new[] { Gate.On(Trigger.Stagger, 3f, Subject.None) }, Overs = new[] { Subject.Aftershock } } });
            node.Extra = null;
            node.Icon = "v2:aftershock";
            node.Category = "Aftershocks";
            node.TopicTerms = new List<string> { "Aftershocks", "Афтершоки", "aftershock", "with aftershocks", "on stagger" };

            node = Tree.AddNode("own11005", "Aftershocks", NodeSize.Small, Branch.PoWS, new Vector2(-3933f, -802f),
                new List<Mod> { new Mod(Stat.AreaPct, 0.06f, false) { Gates = new[] { Gate.On(Trigger.Stagger, 3f, Subject.None) }, Overs = new[] { Subject.Aftershock } } });
            node.Extra = null;
            node.Icon = "v2:aftershock";
            node.Category = "Aftershocks";
            node.TopicTerms = new List<string> { "Aftershocks", "Афтершоки", "aftershock", "with aftershocks", "on stagger" };

            // Aftershock notable at 0.15, under the same stagger gate and Overs as the three small
            // nodes. It also carries the second mastery option list in this file.
            node = Tree.AddNode("own11006", "Rift's Peal", NodeSize.Notable, Branch.PoWS, new Vector2(-3860f, -840f),
                new List<Mod> { new Mod(Stat.AreaPct, 0.15f, false) { Gates = new[] { Gate.On(Trigger.Stagger, 3f, Subject.None) }, Overs = new[] { Subject.Aftershock } } });
            node.Extra = null;
            node.Icon = "v2:aftershock";
            node.Category = "Aftershocks";
            node.TopicTerms = new List<string> { "Aftershocks", "Афтершоки", "aftershock", "with aftershocks", "on stagger" };
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:plan-aftershock";
            // Four choices. Gathered Rumble is a trade-off: an AreaPct value of -0.1 on
            // aftershocks, paired with a 0.25 increase to ailment build on aftershocks against
            // Staggering targets. It is the only Mod in this file built with true as its third
            // constructor argument.
            node.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // This option's single mod has no initializer, so Form, Gates and Overs keep
                    // the defaults Mod gives them, with only the value 1 set.
                    Name = "Shifted Aftershock", Id = "o1806",
                    Icon = "v2m:plan-aftershock-m-e51e825d",
                    Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.MasteryAftershock1, 1f, false) }
                },
                new NodeOption
                {
                    Name = "Gathered Rumble", Id = "o1807",
                    Icon = "v2m:plan-aftershock-m-7ac764cc",
                    Broken = false, Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.AreaPct, -0.1f, true) { Overs = new[] { Subject.Aftershock } },
                        new Mod(Stat.AilmentBuildPct, 0.25f, false) { Form = Form.Inc, Overs = new[] { Subject.Aftershock, Subject.Staggering } }
                    }
                },
                new NodeOption
                {
                    Name = "Отзвук слэма", Id = "o1808",
                    Icon = "v2m:newtry-AftershockChance",
                    Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.AftershockChance, 0.16f, false) { Form = Form.Flat, Overs = new[] { Subject.Slam } } }
                },
                new NodeOption
                {
                    Name = "Эхо пролома", Id = "o1809",
                    Icon = "v2m:newtry-EchoOfTheBreach",
                    Broken = false,
                    Extra = "Атака вызывает афтершок, если после её попадания броня цели полностью разрушена. Удар, который доломил броню, тоже подходит. Одна атака создаёт не более одного исходного афтершока, независимо от числа целей, снарядов и попаданий.",
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.AftershockChance, 1f, false)
                        {
                            // Aftershock chance of 1, gated by Gate.On with Trigger.Hit and
                            // argument 3 and limited to Attack against VsArmourBroken. The Extra
                            // text says that an attack which leaves the target's armour fully
                            // broken causes an aftershock, including the hit that breaks it, and
                            // that one attack creates at most one source aftershock.
                            Form = Form.Flat,
                            Gates = new[] { Gate.On(Trigger.Hit, 3f, Subject.None) },
                            Overs = new[] { Subject.Attack, Subject.VsArmourBroken }
                        }
                    }
                }
            };

            // Pickaxe damage increase of 0.08. The two later pickaxe nodes give attack speed
            // instead.
            node = Tree.AddNode("own11019", "Pickaxes", NodeSize.Small, Branch.PoWS, new Vector2(-3670f, -1230f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } } });
            node.Extra = null;
            node.Icon = "v2:weapon-pickaxes";
            node.Category = "Pickaxes";
            node.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };

            // Damage increase of 0.08 against Subject.VsFrozen, under the cold category but with
            // "against frozen targets" as its qualifier term.
            node = Tree.AddNode("own11021", "Frost", NodeSize.Small, Branch.CrownN, new Vector2(2900f, -2563f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.VsFrozen } } });
            node.Extra = null;
            node.Icon = "v2:cold";
            node.Category = "Cold and Chill";
            node.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "against frozen targets" };

            // Blood Magic damage of 0.08 with no Form set, unlike the Pickaxe and Frost damage
            // nodes, which use Form.Inc.
            node = Tree.AddNode("own11023", "Blood Magic", NodeSize.Small, Branch.FireThunderE, new Vector2(770f, 3793f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Overs = new[] { Subject.BloodMagic } } });
            node.Extra = null;
            node.Icon = "v2:blood";
            node.Category = "Blood Magic";
            node.TopicTerms = new List<string> { "Blood Magic", "Магия крови", "blood staff", "with blood magic staves" };

            // Increases pickaxe attack speed by 0.02.
            node = Tree.AddNode("own11031", "Pickaxes", NodeSize.Small, Branch.PoWS, new Vector2(-3700f, -1315f),
                new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.02f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } } });
            node.Extra = null;
            node.Icon = "v2:weapon-pickaxes";
            node.Category = "Pickaxes";
            node.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };

            // Penetration of 0.04 using Form.Flat rather than Inc, limited to Subject.Frost.
            node = Tree.AddNode("own11033", "Frost Penetration", NodeSize.Small, Branch.CrownN, new Vector2(2989f, -2547f),
                new List<Mod> { new Mod(Stat.PenetrationPct, 0.04f, false) { Form = Form.Flat, Overs = new[] { Subject.Frost } } });
            node.Extra = null;
            node.Icon = "v2:cold";
            node.Category = "Cold and Chill";
            node.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "frost" };

            // Blood Magic cast speed of 0.02, again with no Form.
            node = Tree.AddNode("own11035", "Blood Magic", NodeSize.Small, Branch.FireThunderE, new Vector2(711f, 3862f),
                new List<Mod> { new Mod(Stat.CastSpeedPct, 0.02f, false) { Overs = new[] { Subject.BloodMagic } } });
            node.Extra = null;
            node.Icon = "v2:blood";
            node.Category = "Blood Magic";
            node.TopicTerms = new List<string> { "Blood Magic", "Магия крови", "blood staff", "with blood magic staves" };

            // Second pickaxe attack-speed node at 0.02, further out than its twin at (-3700,
            // -1315).
            node = Tree.AddNode("own11043", "Pickaxes", NodeSize.Small, Branch.PoWS, new Vector2(-3784f, -1350f),
                new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.02f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } } });
            node.Extra = null;
            node.Icon = "v2:weapon-pickaxes";
            node.Category = "Pickaxes";
            node.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };

            // Twin of the earlier frost penetration node, with the same Flat 0.04.
            node = Tree.AddNode("own11045", "Frost Penetration", NodeSize.Small, Branch.CrownN, new Vector2(3061f, -2602f),
                new List<Mod> { new Mod(Stat.PenetrationPct, 0.04f, false) { Form = Form.Flat, Overs = new[] { Subject.Frost } } });
            node.Extra = null;
            node.Icon = "v2:cold";
            node.Category = "Cold and Chill";
            node.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "frost" };

            // Last node of the batch: a second Blood Magic cast-speed node at 0.02, with no Form.
            node = Tree.AddNode("own11047", "Blood Magic", NodeSize.Small, Branch.FireThunderE, new Vector2(723f, 3952f),
                new List<Mod> { new Mod(Stat.CastSpeedPct, 0.02f, false) { Overs = new[] { Subject.BloodMagic } } });
            node.Extra = null;
            node.Icon = "v2:blood";
            node.Category = "Blood Magic";
            node.TopicTerms = new List<string> { "Blood Magic", "Магия крови", "blood staff", "with blood magic staves" };
        }
    }
}
