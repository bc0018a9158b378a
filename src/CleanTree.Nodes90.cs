/*
 * Registers a hard-coded batch of passive-tree nodes: it calls Tree.AddNode for each one, then
 * sets display and grouping fields on the node object that call returns. Most nodes get a name, a
 * size, a branch, a 2D position and a list of Mod objects. Three notables also get NodeOption
 * objects, which are built as locals first and then attached through the node's Options list. The
 * method takes no input and reads no shared state. Its only effects are the AddNode calls and the
 * property writes on the nodes they return.
 */
using System.Collections.Generic;

namespace PassiveTree {
    public static partial class CleanTree {
        /// <summary>
        /// Adds 40 nodes and 7 options. In every position here, War nodes sit at negative x and
        /// negative y, Wind nodes at positive x and negative y, and Eitr nodes at positive y. The
        /// first 32 ids rise in steps of two and cycle through Wind, Eitr and War. The last eight
        /// ids are lower but are added after them, so nodes are not added in id order.
        /// </summary>
        private static void Nodes90() {
            // Small dual-wield node with one attack-speed mod. It sets Overs but no Form, so Form
            // keeps whatever value the Mod type gives it by default. Most other mods in this
            // method set Form explicitly.
            var own13216 = Tree.AddNode(id: "own13216", name: "Paired Weapons", size: NodeSize.Small,
                b: Branch.Wind, pos: new UnityEngine.Vector2(3095f, -1100f), mods: new List<Mod> {
                    new Mod(Stat.AttackSpeedPct, 0.02f, more: false) {
                        Overs = new [] { Subject.Paired }
                    }
                });
            // Extra is set to null on every node in this method. The only descriptive text here
            // sits on NodeOption.Extra, and only two options carry it.
            own13216.Extra = null;
            own13216.Icon = "v2:dual";
            own13216.Category = "Dual Wielding";
            // Topic terms mix the English category, a Russian counterpart and short phrases such
            // as "with dual-wielded weapons". The same list is repeated on the twin node own13228.
            own13216.TopicTerms = new List<string> { "Dual Wielding", "Парное оружие", "dual-wielding", "with dual-wielded weapons" };
            // Small ground-effects node. It raises AilmentEffectPct by 0.10 with Form.Inc and is
            // limited through Overs to Subject.GroundEffect. own13230 repeats it exactly at a
            // nearby position.
            var own13218 = Tree.AddNode(id: "own13218", name: "Ground Effects", size: NodeSize.Small,
                b: Branch.Eitr, pos: new UnityEngine.Vector2(-595f, 3230f), mods: new List<Mod> {
                    new Mod(Stat.AilmentEffectPct, 0.10f, more: false) {
                        Form = Form.Inc,
                        Overs = new [] { Subject.GroundEffect }
                    }
                });
            own13218.Extra = null;
            own13218.Icon = "v2:ground-effects";
            own13218.Category = "Ground Effects";
            own13218.TopicTerms = new List<string> { "Ground Effects", "ground-buildup", "Ground Effects" };
            // Uses the positional AddNode overload with no mod list, and the name is set equal to
            // the id. Icon and Category are set to null explicitly, and no TopicTerms are
            // assigned.
            var own13226 = Tree.AddNode("own13226", "own13226", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2590f, -2280f));
            own13226.Extra = null;
            own13226.Icon = null;
            own13226.Category = null;
            // Same name, mod and topic terms as own13216. It sits 175 units further along x and 3
            // units lower in y, so the two appear as separate nodes with identical effects.
            var own13228 = Tree.AddNode(id: "own13228", name: "Paired Weapons", size: NodeSize.Small,
                b: Branch.Wind, pos: new UnityEngine.Vector2(3270f, -1103f), mods: new List<Mod> {
                    new Mod(Stat.AttackSpeedPct, 0.02f, more: false) {
                        Overs = new [] { Subject.Paired }
                    }
                });
            own13228.Extra = null;
            own13228.Icon = "v2:dual";
            own13228.Category = "Dual Wielding";
            own13228.TopicTerms = new List<string> { "Dual Wielding", "Парное оружие", "dual-wielding", "with dual-wielded weapons" };
            var own13230 = Tree.AddNode(id: "own13230", name: "Ground Effects", size: NodeSize.Small,
                b: Branch.Eitr, pos: new UnityEngine.Vector2(-680f, 3383f), mods: new List<Mod> {
                    new Mod(Stat.AilmentEffectPct, 0.10f, more: false) {
                        Form = Form.Inc,
                        Overs = new [] { Subject.GroundEffect }
                    }
                });
            own13230.Extra = null;
            own13230.Icon = "v2:ground-effects";
            own13230.Category = "Ground Effects";
            own13230.TopicTerms = new List<string> { "Ground Effects", "ground-buildup", "Ground Effects" };
            // Small trinket-duration node with DurationPct 0.06 under Form.Inc for
            // Subject.Trinket. The notable own13250 uses the same stat at 0.15, which is 2.5 times
            // this value.
            var own13238 = Tree.AddNode(id: "own13238", name: "Lasting Wards", size: NodeSize.Small,
                b: Branch.War, pos: new UnityEngine.Vector2(-2680f, -1620f), mods: new List<Mod> {
                    new Mod(Stat.DurationPct, 0.06f, more: false) {
                        Form = Form.Inc,
                        Overs = new [] { Subject.Trinket }
                    }
                });
            own13238.Extra = null;
            own13238.Icon = "v2:adrenaline";
            own13238.Category = "Adrenaline and Trinkets";
            own13238.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };
            // The Restore mod here combines four parts: a hit trigger gate built with
            // Gate.On(Trigger.Hit, 0.0f, Subject.None), two Overs subjects, a From source of
            // AffixSource.MissingHealth, and Per = 100.0f. The notable own13252 has the same shape
            // with a value of 0.025 instead of 0.01. The topic terms list each of these conditions
            // ("charged attack", "missing health", "on hit") so the node can be found by any of
            // them.
            var own13240 = Tree.AddNode(id: "own13240", name: "Health and Recovery", size: NodeSize.Small,
                b: Branch.Wind, pos: new UnityEngine.Vector2(2743f, -1511f), mods: new List<Mod> {
                    new Mod(Stat.Restore, 0.01f, more: false) {
                        Form = Form.Flat,
                        Gates = new [] { Gate.On(Trigger.Hit, 0.0f, Subject.None) },
                        Overs = new [] { Subject.ChargedAttack, Subject.OfHealth },
                        From = AffixSource.MissingHealth,
                        Per = 100.0f
                    }
                });
            own13240.Extra = null;
            own13240.Icon = "v2:health";
            own13240.Category = "Health";
            own13240.TopicTerms = new List<string> { "Health", "Здоровье", "charged attack", "with charged attacks", "health", "missing health", "on hit" };
            // Flat +1.0 to Stat.Limit with no Overs, so it is not scoped to any subject. The
            // notable own13254 gives a flat 2.0 on the same stat.
            var own13242 = Tree.AddNode(id: "own13242", name: "Skill Limit", size: NodeSize.Small,
                b: Branch.Eitr, pos: new UnityEngine.Vector2(-63f, 3131f), mods: new List<Mod> {
                    new Mod(Stat.Limit, 1.0f, more: false) {
                        Form = Form.Flat
                    }
                });
            own13242.Extra = null;
            own13242.Icon = "v2:skill-limit";
            own13242.Category = "Skill Limits";
            own13242.TopicTerms = new List<string> { "Skill Limits", "Лимиты умений" };
            // The four options for own13250 are built before the node so they exist when the
            // Options list is assigned. Their ids run o2015 to o2018, in the same order the list
            // uses. This first option pairs a next-attack charge, gated on
            // Trigger.TrinketActivation, with a negative trinket DurationPct of -0.3.
            var own13250_opt = new NodeOption {
                Name = "Flash Response",
                Id = "o2015",
                Icon = "v2m:plan-adrenaline-m-e281e6c7",
                Broken = false,
                Extra = "Activating a trinket charges your next attack. The charge is spent when the attack is performed, even if it misses. Cooldown: 2 s.",
                Mods = new List<Mod> {
                    new Mod(Stat.ChargeNextAttack, 1.0f, more: false) {
                        Form = Form.Flat,
                        Gates = new [] { Gate.On(Trigger.TrinketActivation, 0.0f, Subject.None) }
                    },
                    new Mod(Stat.DurationPct, -0.3f) { Form = Form.Inc,
                        Overs = new [] { Subject.Trinket }
                    }
                }
            };
            // Carries a single Mod with only a stat and a value. No Form, Gates or Overs are set,
            // so its whole effect depends on how Stat.MasteryAdrenaline2 is handled elsewhere.
            var own13250_opt1 = new NodeOption {
                Name = "Shared Fervour",
                Id = "o2016",
                Icon = "v2m:plan-adrenaline-m-8de088c7",
                Broken = false,
                Mods = new List<Mod> {
                    new Mod(Stat.MasteryAdrenaline2, 1.0f, more: false)
                }
            };
            // This option's Name and Extra are in Russian, while own13250's first two options use
            // English. Its only mod is Stat.TrinketHandSlot at 1.0.
            var own13250_opt2 = new NodeOption {
                Name = "Тринкет в свободной руке",
                Id = "o2017",
                Icon = "v2m:newtry-TrinketHandSlot",
                Broken = false,
                Extra = "Дополнительная ячейка тринкета занимает левую руку только пока заполнена. Пустая ячейка оставляет руку свободной.",
                Mods = new List<Mod> {
                    new Mod(Stat.TrinketHandSlot, 1.0f, more: false)
                }
            };
            // Like the option before it, this holds one flag-style mod, Stat.TrinketAura at 1.0,
            // with no Form or scope.
            var own13250_opt3 = new NodeOption {
                Name = "Тринкеты становятся аурами",
                Id = "o2018",
                Icon = "v2m:newtry-TrinketAura",
                Broken = false,
                Mods = new List<Mod> {
                    new Mod(Stat.TrinketAura, 1.0f, more: false)
                }
            };
            // Notable at the head of the trinket group. Its base mod is the small node's
            // DurationPct scaled from 0.06 to 0.15. It is the only node here with four options,
            // and it also sets Tags, MasteryNotable and MasteryId.
            var own13250 = Tree.AddNode(id: "own13250", name: "Long-Resounding Sign", size: NodeSize.Notable,
                b: Branch.War, pos: new UnityEngine.Vector2(-2620f, -1660f), mods: new List<Mod> {
                    new Mod(Stat.DurationPct, 0.15f, more: false) {
                        Form = Form.Inc,
                        Overs = new [] { Subject.Trinket }
                    }
                });
            own13250.Extra = null;
            own13250.Icon = "v2:adrenaline";
            own13250.Category = "Adrenaline and Trinkets";
            // Tags is assigned on only two notables in this method (own13250 and own13254). Both
            // hold a single Russian string.
            own13250.Tags = new List<string> { "Долгое действие оберегов" };
            own13250.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };
            own13250.MasteryNotable = true;
            own13250.MasteryId = "cat:pov:trinket-effects";
            // The list holds the four option locals in their declaration and id order, o2015
            // through o2018.
            own13250.Options = new List<NodeOption> {
                own13250_opt,
                own13250_opt1,
                own13250_opt2,
                own13250_opt3
            };
            // Notable counterpart of own13240. It has the same gate, Overs, From and Per, and its
            // value rises from 0.01 to 0.025. The Wind positions of the two differ by 5 in x and
            // 72 in y.
            var own13252 = Tree.AddNode(id: "own13252", name: "Life in the Fist", size: NodeSize.Notable,
                b: Branch.Wind, pos: new UnityEngine.Vector2(2748f, -1439f), mods: new List<Mod> {
                    new Mod(Stat.Restore, 0.025f, more: false) {
                        Form = Form.Flat,
                        Gates = new [] { Gate.On(Trigger.Hit, 0.0f, Subject.None) },
                        Overs = new [] { Subject.ChargedAttack, Subject.OfHealth },
                        From = AffixSource.MissingHealth,
                        Per = 100.0f
                    }
                });
            own13252.Extra = null;
            own13252.Icon = "v2:health";
            own13252.Category = "Health";
            own13252.TopicTerms = new List<string> { "Health", "Здоровье", "charged attack", "with charged attacks", "health", "missing health", "on hit" };
            // Skill-limit notable with Flat 2.0, twice the small node own13242. Unlike that node
            // it also gets a Tags list.
            var own13254 = Tree.AddNode(id: "own13254", name: "Capacity of the Sign", size: NodeSize.Notable,
                b: Branch.Eitr, pos: new UnityEngine.Vector2(-128f, 3099f), mods: new List<Mod> {
                    new Mod(Stat.Limit, 2.0f, more: false) {
                        Form = Form.Flat
                    }
                });
            own13254.Extra = null;
            own13254.Icon = "v2:skill-limit";
            own13254.Category = "Skill Limits";
            own13254.Tags = new List<string> { "Лимит умений" };
            own13254.TopicTerms = new List<string> { "Skill Limits", "Лимиты умений" };
            // Named "Fire Damage" like own13274, but its mod is AilmentBuildPct 0.16 over
            // Subject.Burning rather than DamagePct. Its topic terms say "burning" instead of
            // "fire" to match. own13322 repeats this shape.
            var own13262 = Tree.AddNode(id: "own13262", name: "Fire Damage", size: NodeSize.Small,
                b: Branch.War, pos: new UnityEngine.Vector2(-2370f, -2950f), mods: new List<Mod> {
                    new Mod(Stat.AilmentBuildPct, 0.16f, more: false) {
                        Overs = new [] { Subject.Burning }
                    }
                });
            own13262.Extra = null;
            own13262.Icon = "v2:fire";
            own13262.Category = "Fire and Burning";
            own13262.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "burning", "горение" };
            // Small crit node raising CritChance by 0.12 with Form.Inc, scoped to Subject.VsNear.
            // own13324 repeats it at a nearby position.
            var own13264 = Tree.AddNode(id: "own13264", name: "Critical Strikes", size: NodeSize.Small,
                b: Branch.Wind, pos: new UnityEngine.Vector2(3740f, -577f), mods: new List<Mod> {
                    new Mod(Stat.CritChance, 0.12f, more: false) {
                        Form = Form.Inc,
                        Overs = new [] { Subject.VsNear }
                    }
                });
            own13264.Extra = null;
            own13264.Icon = "v2:crit";
            own13264.Category = "Critical Strikes";
            own13264.TopicTerms = new List<string> { "Critical Strikes", "Критические удары", "against nearby enemies" };
            // Small chilled-ground node with AreaPct 0.04, scoped to both GroundEffect and Frost.
            // Glassbound (own13290) raises the same scoped stat by 0.10.
            var own13266 = Tree.AddNode(id: "own13266", name: "Chilled Ground", size: NodeSize.Small,
                b: Branch.Eitr, pos: new UnityEngine.Vector2(-1370f, 3527f), mods: new List<Mod> {
                    new Mod(Stat.AreaPct, 0.04f, more: false) {
                        Form = Form.Inc,
                        Overs = new [] { Subject.GroundEffect, Subject.Frost }
                    }
                });
            own13266.Extra = null;
            own13266.Icon = "v2:ground-chilled";
            own13266.Category = "Chilled Ground";
            own13266.TopicTerms = new List<string> { "Chilled Ground", "source-Frost", "Ground Effects" };
            // Fire DamagePct of 0.06 with no Form set, like the other fire DamagePct mods in this
            // method. The two notables own13286 and own13310 use 0.15 on the same stat.
            var own13274 = Tree.AddNode(id: "own13274", name: "Fire Damage", size: NodeSize.Small,
                b: Branch.War, pos: new UnityEngine.Vector2(-2290f, -2890f), mods: new List<Mod> {
                    new Mod(Stat.DamagePct, 0.06f, more: false) {
                        Overs = new [] { Subject.Fire }
                    }
                });
            own13274.Extra = null;
            own13274.Icon = "v2:fire";
            own13274.Category = "Fire and Burning";
            own13274.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "fire" };
            // Crit damage here uses Form.Flat and is scoped to Subject.VsStaggered. The
            // neighbouring crit-chance nodes use Form.Inc, so the two stats are added in different
            // forms.
            var own13276 = Tree.AddNode(id: "own13276", name: "Critical Strikes", size: NodeSize.Small,
                b: Branch.Wind, pos: new UnityEngine.Vector2(3648f, -538f), mods: new List<Mod> {
                    new Mod(Stat.CritDamagePct, 0.10f, more: false) {
                        Form = Form.Flat,
                        Overs = new [] { Subject.VsStaggered }
                    }
                });
            own13276.Extra = null;
            own13276.Icon = "v2:crit";
            own13276.Category = "Critical Strikes";
            own13276.TopicTerms = new List<string> { "Critical Strikes", "Критические удары", "against staggered targets" };
            var own13278 = Tree.AddNode(id: "own13278", name: "Chilled Ground", size: NodeSize.Small,
                b: Branch.Eitr, pos: new UnityEngine.Vector2(-1358f, 3428f), mods: new List<Mod> {
                    new Mod(Stat.AreaPct, 0.04f, more: false) {
                        Form = Form.Inc,
                        Overs = new [] { Subject.GroundEffect, Subject.Frost }
                    }
                });
            own13278.Extra = null;
            own13278.Icon = "v2:ground-chilled";
            own13278.Category = "Chilled Ground";
            own13278.TopicTerms = new List<string> { "Chilled Ground", "source-Frost", "Ground Effects" };
            // First of two options for own13286, with ids o2055 and o2056. It holds only
            // Stat.MasteryFire1 at 1.0, and its Name is in Russian.
            var own13286_opt = new NodeOption {
                Name = "Угольный след",
                Id = "o2055",
                Icon = "v2m:plan-fire-m-d731eaf8",
                Broken = false,
                Mods = new List<Mod> {
                    new Mod(Stat.MasteryFire1, 1.0f, more: false)
                }
            };
            // GainAsExtra of 0.06 with Form.Inc, and Overs listing Physical before Fire. Any code
            // that reads the Overs order to tell source from target depends on that order.
            var own13286_opt1 = new NodeOption {
                Name = "Расплавленный удар",
                Id = "o2056",
                Icon = "v2m:plan-fire-m-003fbb25",
                Broken = false,
                Mods = new List<Mod> {
                    new Mod(Stat.GainAsExtra, 0.06f, more: false) {
                        Form = Form.Inc,
                        Overs = new [] { Subject.Physical, Subject.Fire }
                    }
                }
            };
            // Fire notable raising fire DamagePct from the small nodes' 0.06 to 0.15. It is marked
            // MasteryNotable and gets a MasteryId plus the two options declared above.
            var own13286 = Tree.AddNode(id: "own13286", name: "Ashlands Flame", size: NodeSize.Notable,
                b: Branch.War, pos: new UnityEngine.Vector2(-2220f, -2840f), mods: new List<Mod> {
                    new Mod(Stat.DamagePct, 0.15f, more: false) {
                        Overs = new [] { Subject.Fire }
                    }
                });
            own13286.Extra = null;
            own13286.Icon = "v2:fire";
            own13286.Category = "Fire and Burning";
            own13286.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "fire" };
            own13286.MasteryNotable = true;
            own13286.MasteryId = "cat:pov:plan-fire";
            own13286.Options = new List<NodeOption> {
                own13286_opt,
                own13286_opt1
            };
            // Both mods read the same From source (CriticalMultiplierFocus) with Per 1.0, so they
            // scale together. Crit chance moves by -0.15 and crit damage by +0.25 per unit.
            // own13300 has the mirror shape on CriticalChanceFocus, with +0.6 chance and -0.4
            // damage.
            var own13288 = Tree.AddNode(id: "own13288", name: "Executioner's Wager", size: NodeSize.Notable,
                b: Branch.Wind, pos: new UnityEngine.Vector2(3570f, -503f), mods: new List<Mod> {
                    new Mod(Stat.CritChance, -0.15f, more: false) {
                        Form = Form.Inc,
                        From = AffixSource.CriticalMultiplierFocus,
                        Per = 1.0f
                    },
                    new Mod(Stat.CritDamagePct, 0.25f, more: false) {
                        Form = Form.Inc,
                        From = AffixSource.CriticalMultiplierFocus,
                        Per = 1.0f
                    }
                });
            own13288.Extra = null;
            own13288.Icon = "v2:crit";
            own13288.Category = "Critical Strikes";
            own13288.TopicTerms = new List<string> { "Critical Strikes", "Критические удары", "selected critical tradeoff mode", "режим компромисса критов" };
            // Carries three mods. AreaPct 0.10 is scoped to ground and frost. CostPct -0.15 is
            // gated by a Gate built with its constructor on Condition.OnChilledGround, rather than
            // by a Gate.On trigger. A flat CreateGround of 1.0 is scoped to Spell and Frost.
            var own13290 = Tree.AddNode(id: "own13290", name: "Glassbound", size: NodeSize.Notable,
                b: Branch.Eitr, pos: new UnityEngine.Vector2(-1350f, 3343f), mods: new List<Mod> {
                    new Mod(Stat.AreaPct, 0.10f, more: false) {
                        Form = Form.Inc,
                        Overs = new [] { Subject.GroundEffect, Subject.Frost }
                    },
                    new Mod(Stat.CostPct, -0.15f, more: false) {
                        Form = Form.Inc,
                        Gates = new [] { new Gate(Condition.OnChilledGround, 0.0f) }
                    },
                    new Mod(Stat.CreateGround, 1.0f, more: false) {
                        Form = Form.Flat,
                        Overs = new [] { Subject.Spell, Subject.Frost }
                    }
                });
            own13290.Extra = null;
            own13290.Icon = "v2:ground-chilled";
            own13290.Category = "Chilled Ground";
            own13290.TopicTerms = new List<string> { "Chilled Ground", "source-Frost", "Ground Effects" };
            // Third small fire-damage node, identical in mod to own13274. It sits 140 units
            // further along x at the same y of -2890.
            var own13298 = Tree.AddNode(id: "own13298", name: "Fire Damage", size: NodeSize.Small,
                b: Branch.War, pos: new UnityEngine.Vector2(-2430f, -2890f), mods: new List<Mod> {
                    new Mod(Stat.DamagePct, 0.06f, more: false) {
                        Overs = new [] { Subject.Fire }
                    }
                });
            own13298.Extra = null;
            own13298.Icon = "v2:fire";
            own13298.Category = "Fire and Burning";
            own13298.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "fire" };
            // Although it is a Small node, its values are larger than the crit notables': +0.6
            // CritChance and -0.4 CritDamagePct, both read per 1.0 of CriticalChanceFocus. Its
            // topic terms match own13288's "selected critical tradeoff mode".
            var own13300 = Tree.AddNode(id: "own13300", name: "Critical Strikes", size: NodeSize.Small,
                b: Branch.Wind, pos: new UnityEngine.Vector2(3718f, -659f), mods: new List<Mod> {
                    new Mod(Stat.CritChance, 0.6f, more: false) {
                        Form = Form.Inc,
                        From = AffixSource.CriticalChanceFocus,
                        Per = 1.0f
                    },
                    new Mod(Stat.CritDamagePct, -0.4f, more: false) {
                        Form = Form.Inc,
                        From = AffixSource.CriticalChanceFocus,
                        Per = 1.0f
                    }
                });
            own13300.Extra = null;
            own13300.Icon = "v2:crit";
            own13300.Category = "Critical Strikes";
            own13300.TopicTerms = new List<string> { "Critical Strikes", "Критические удары", "selected critical tradeoff mode", "режим компромисса критов" };
            // Uses AilmentBuildPct with Subject.Chill in Overs, where the other chilled-ground
            // nodes here use Frost. The notable own13314 applies the same pair of Overs at 0.40.
            var own13302 = Tree.AddNode(id: "own13302", name: "Chilled Ground", size: NodeSize.Small,
                b: Branch.Eitr, pos: new UnityEngine.Vector2(-1288f, 3549f), mods: new List<Mod> {
                    new Mod(Stat.AilmentBuildPct, 0.16f, more: false) {
                        Form = Form.Inc,
                        Overs = new [] { Subject.GroundEffect, Subject.Chill }
                    }
                });
            own13302.Extra = null;
            own13302.Icon = "v2:ground-chilled";
            own13302.Category = "Chilled Ground";
            own13302.TopicTerms = new List<string> { "Chilled Ground", "source-Frost", "Ground Effects" };
            // Same single mod as Ashlands Flame (fire DamagePct 0.15), but it sets no mastery
            // flag, id or options.
            var own13310 = Tree.AddNode(id: "own13310", name: "Hand at the Brazier", size: NodeSize.Notable,
                b: Branch.War, pos: new UnityEngine.Vector2(-2490f, -2820f), mods: new List<Mod> {
                    new Mod(Stat.DamagePct, 0.15f, more: false) {
                        Overs = new [] { Subject.Fire }
                    }
                });
            own13310.Extra = null;
            own13310.Icon = "v2:fire";
            own13310.Category = "Fire and Burning";
            own13310.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "fire" };
            // Crit notable with two mods: CritChance +0.3 under Form.Inc and CritDamagePct +0.15
            // under Form.Flat, both with no scope. Its mastery fields are set before its only
            // option is built, and the option is attached last through Options.
            var own13312 = Tree.AddNode(id: "own13312", name: "Hunter's Instinct", size: NodeSize.Notable,
                b: Branch.Wind, pos: new UnityEngine.Vector2(3687f, -746f), mods: new List<Mod> {
                    new Mod(Stat.CritChance, 0.3f, more: false) {
                        Form = Form.Inc
                    },
                    new Mod(Stat.CritDamagePct, 0.15f, more: false) {
                        Form = Form.Flat
                    }
                });
            own13312.Extra = null;
            own13312.Icon = "v2:crit";
            own13312.Category = "Critical Strikes";
            own13312.TopicTerms = new List<string> { "Critical Strikes", "Критические удары" };
            own13312.MasteryNotable = true;
            own13312.MasteryId = "cat:pov:partial-int-crit";
            // The charge comes from a Gate.On(Trigger.Crit, ...) gate, where the trinket option
            // uses TrinketActivation with the same ChargeNextAttack stat. Its Extra text states a
            // 0.2 s cooldown and that spells do not consume the charge.
            var own13312_opt = new NodeOption {
                Name = "Critical Charge",
                Id = "o2059",
                Icon = "v2m:newtry-ChargeNextAttack-Crit",
                Broken = false,
                Extra = "Your critical hit charges your next attack. Cooldown: 0.2 s. The charge is consumed when that attack is performed, even if it misses; spells do not consume it.",
                Mods = new List<Mod> {
                    new Mod(Stat.ChargeNextAttack, 1.0f, more: false) {
                        Form = Form.Flat,
                        Gates = new [] { Gate.On(Trigger.Crit, 0.0f, Subject.None) }
                    }
                }
            };
            // A one-item list. It is assigned after the option is declared, because the option
            // local has to exist before it can be used.
            own13312.Options = new List<NodeOption> {
                own13312_opt
            };
            // Chill build-up notable. Its 0.40 is 2.5 times the 0.16 on the small node own13302,
            // which uses the same Overs.
            var own13314 = Tree.AddNode(id: "own13314", name: "Winter's Reach", size: NodeSize.Notable,
                b: Branch.Eitr, pos: new UnityEngine.Vector2(-1197f, 3566f), mods: new List<Mod> {
                    new Mod(Stat.AilmentBuildPct, 0.40f, more: false) {
                        Form = Form.Inc,
                        Overs = new [] { Subject.GroundEffect, Subject.Chill }
                    }
                });
            own13314.Extra = null;
            own13314.Icon = "v2:ground-chilled";
            own13314.Category = "Chilled Ground";
            own13314.TopicTerms = new List<string> { "Chilled Ground", "source-Frost", "Ground Effects" };
            // Matches own13262: burning AilmentBuildPct 0.16. Fire's Bite (own13334) raises the
            // same stat to 0.40.
            var own13322 = Tree.AddNode(id: "own13322", name: "Fire Damage", size: NodeSize.Small,
                b: Branch.War, pos: new UnityEngine.Vector2(-2360f, -2850f), mods: new List<Mod> {
                    new Mod(Stat.AilmentBuildPct, 0.16f, more: false) {
                        Overs = new [] { Subject.Burning }
                    }
                });
            own13322.Extra = null;
            own13322.Icon = "v2:fire";
            own13322.Category = "Fire and Burning";
            own13322.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "burning", "горение" };
            // Matches own13264: nearby-enemy crit chance of 0.12 under Form.Inc.
            var own13324 = Tree.AddNode(id: "own13324", name: "Critical Strikes", size: NodeSize.Small,
                b: Branch.Wind, pos: new UnityEngine.Vector2(3648f, -619f), mods: new List<Mod> {
                    new Mod(Stat.CritChance, 0.12f, more: false) {
                        Form = Form.Inc,
                        Overs = new [] { Subject.VsNear }
                    }
                });
            own13324.Extra = null;
            own13324.Icon = "v2:crit";
            own13324.Category = "Critical Strikes";
            own13324.TopicTerms = new List<string> { "Critical Strikes", "Критические удары", "against nearby enemies" };
            // Chilled-ground DamagePct of 0.08 scoped to GroundEffect and Frost. The notable
            // own13338 gives 0.20 on the same scope.
            var own13326 = Tree.AddNode(id: "own13326", name: "Chilled Ground", size: NodeSize.Small,
                b: Branch.Eitr, pos: new UnityEngine.Vector2(-1288f, 3469f), mods: new List<Mod> {
                    new Mod(Stat.DamagePct, 0.08f, more: false) {
                        Form = Form.Inc,
                        Overs = new [] { Subject.GroundEffect, Subject.Frost }
                    }
                });
            own13326.Extra = null;
            own13326.Icon = "v2:ground-chilled";
            own13326.Category = "Chilled Ground";
            own13326.TopicTerms = new List<string> { "Chilled Ground", "source-Frost", "Ground Effects" };
            // Burning build-up notable with AilmentBuildPct 0.40 and no Form set, like the small
            // burning nodes.
            var own13334 = Tree.AddNode(id: "own13334", name: "Fire's Bite", size: NodeSize.Notable,
                b: Branch.War, pos: new UnityEngine.Vector2(-2350f, -2760f), mods: new List<Mod> {
                    new Mod(Stat.AilmentBuildPct, 0.40f, more: false) {
                        Overs = new [] { Subject.Burning }
                    }
                });
            own13334.Extra = null;
            own13334.Icon = "v2:fire";
            own13334.Category = "Fire and Burning";
            own13334.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "burning", "горение" };
            // Same two mods and values as Hunter's Instinct, but it sets no mastery fields and no
            // options.
            var own13336 = Tree.AddNode(id: "own13336", name: "Fate's Aim", size: NodeSize.Notable,
                b: Branch.Wind, pos: new UnityEngine.Vector2(3565f, -655f), mods: new List<Mod> {
                    new Mod(Stat.CritChance, 0.3f, more: false) {
                        Form = Form.Inc
                    },
                    new Mod(Stat.CritDamagePct, 0.15f, more: false) {
                        Form = Form.Flat
                    }
                });
            own13336.Extra = null;
            own13336.Icon = "v2:crit";
            own13336.Category = "Critical Strikes";
            own13336.TopicTerms = new List<string> { "Critical Strikes", "Критические удары" };
            // Chilled-ground damage notable. Its 0.20 is 2.5 times the small node's 0.08.
            var own13338 = Tree.AddNode(id: "own13338", name: "Frozen Memory", size: NodeSize.Notable,
                b: Branch.Eitr, pos: new UnityEngine.Vector2(-1215f, 3415f), mods: new List<Mod> {
                    new Mod(Stat.DamagePct, 0.20f, more: false) {
                        Form = Form.Inc,
                        Overs = new [] { Subject.GroundEffect, Subject.Frost }
                    }
                });
            own13338.Extra = null;
            own13338.Icon = "v2:ground-chilled";
            own13338.Category = "Chilled Ground";
            own13338.TopicTerms = new List<string> { "Chilled Ground", "source-Frost", "Ground Effects" };
            own13338.MasteryNotable = true;
            // The last eight nodes use the positional overload with name equal to id and no mods.
            // Their Icon and Category are set to null.
            var own13064 = Tree.AddNode("own13064", "own13064", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-3383f, -1419f));
            own13064.Extra = null;
            own13064.Icon = null;
            own13064.Category = null;
            var own13066 = Tree.AddNode("own13066", "own13066", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(2920f, -2220f));
            own13066.Extra = null;
            own13066.Icon = null;
            own13066.Category = null;
            var own13068 = Tree.AddNode("own13068", "own13068", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(463f, 3639f));
            own13068.Extra = null;
            own13068.Icon = null;
            own13068.Category = null;
            var own13076 = Tree.AddNode("own13076", "own13076", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-3304f, -1383f));
            own13076.Extra = null;
            own13076.Icon = null;
            own13076.Category = null;
            var own13078 = Tree.AddNode("own13078", "own13078", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(2850f, -2170f));
            own13078.Extra = null;
            own13078.Icon = null;
            own13078.Category = null;
            var own13080 = Tree.AddNode("own13080", "own13080", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(454f, 3553f));
            own13080.Extra = null;
            own13080.Icon = null;
            own13080.Category = null;
            // Registered as NodeSize.Notable, yet like the small nodes in this block it has no
            // mods, icon or category. Only its size differs.
            var own13088 = Tree.AddNode("own13088", "own13088", NodeSize.Notable, Branch.War, new UnityEngine.Vector2(-3232f, -1298f));
            own13088.Extra = null;
            own13088.Icon = null;
            own13088.Category = null;
            var own13090 = Tree.AddNode("own13090", "own13090", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(2740f, -2150f));
            own13090.Extra = null;
            own13090.Icon = null;
            own13090.Category = null;
        }
    }
}
