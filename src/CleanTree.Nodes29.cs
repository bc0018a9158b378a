/*
 * Registers forty passive-tree nodes, ids own10536 through own10575 in order, from one static
 * method of the partial CleanTree class. Each Tree.AddNode call takes an id, display name, size,
 * branch, a Vector2 position and optionally mods. The Node it returns is then given its icon,
 * category, topic terms and, for some nodes, tags or mastery options. The nodes share no state:
 * every list and array below is a fresh instance. Many positions come in pairs that differ only in
 * the sign of x, such as (-2870, -1880) on War and (2870, -1880) on Wind.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Runs straight through with no branching or loops. The only ordering it relies on is that
        /// each AddNode call returns its Node before that node's property assignments. The local
        /// variables n through n40 exist only to hold each returned node while it is filled in.
        /// </summary>
        private static void Nodes29()
        {
            // Medium node with one Flat ResistancePct mod of 0.075, carrying Subject.Elemental in
            // Overs. Every stat value in this method whose stat name ends in Pct is written as a
            // fraction with magnitude below one, such as 0.075, 0.03 or -0.1, never as a whole
            // number.
            Node n = Tree.AddNode("own10536", "Tempering of Four Winds", NodeSize.Medium, Branch.Fire, new Vector2(253f, 3322f), new List<Mod>
            {
                new Mod(Stat.ResistancePct, 0.075f, false)
                {
                    // Form is chosen per mod. Mods such as those on n14, n15 and n16 leave it out,
                    // so they keep whatever Form the Mod constructor itself gives.
                    Form = Form.Flat,
                    Overs = new[]
                    {
                        Subject.Elemental
                    }
                }
            });
            // Extra is assigned null on every one of the forty nodes here, and on both NodeOption
            // entries, so none of them carries extra data.
            n.Extra = null;
            n.Icon = "v2:elemental-defence";
            n.Category = "Damage Resistances";
            // TopicTerms starts with the category label in English and Russian, followed by
            // lowercase English phrases. Each node gets its own new list, so editing one node's
            // terms never changes another's.
            n.TopicTerms = new List<string>
            {
                "Damage Resistances",
                "Сопротивления урону",
                "elemental"
            };
            // This AddNode overload takes a single (Stat, value) tuple instead of a List<Mod>. The
            // four nodes built this way (n2, n8, n34, n40) set no Form, Overs or Gates.
            Node n2 = Tree.AddNode("own10537", "Fortitude", NodeSize.Small, Branch.War, new Vector2(-2870f, -1880f), (Stat.SteadfastThresholdFlat, 5f));
            n2.Extra = null;
            n2.Icon = "v2:steadfast";
            n2.Category = "Endurance";
            n2.TopicTerms = new List<string>
            {
                "Endurance",
                "Стойкость"
            };
            // Added with no mod argument, an empty name and an empty-string Category, with Icon
            // left null. n5, n11 and n36 follow the same form. n6, n9 and n12 instead reuse their
            // id as the name and set Category to null rather than to an empty string.
            Node n3 = Tree.AddNode("own10538", "", NodeSize.Small, Branch.Wind, new Vector2(3063f, -1545f));
            n3.Extra = null;
            n3.Icon = null;
            n3.Category = "";
            // Small Fire-branch node whose CritDamagePct of 0.06 carries Subject.Minion. Its
            // position (-193, 3425) is the x-mirror of n7 at (193, 3425).
            Node n4 = Tree.AddNode("own10539", "Minion Crits", NodeSize.Small, Branch.Fire, new Vector2(-193f, 3425f), new List<Mod>
            {
                new Mod(Stat.CritDamagePct, 0.06f, false)
                {
                    Form = Form.Flat,
                    Overs = new[]
                    {
                        Subject.Minion
                    }
                }
            });
            n4.Extra = null;
            n4.Icon = "v2:minions";
            n4.Category = "Minions";
            n4.TopicTerms = new List<string>
            {
                "Minions",
                "Приспешники",
                "minion",
                "summon",
                "summoned creatures",
                "призыв",
                "for minions"
            };
            Node n5 = Tree.AddNode("own10540", "", NodeSize.Small, Branch.War, new Vector2(-3063f, -1545f));
            n5.Extra = null;
            n5.Icon = null;
            n5.Category = "";
            // Wind-branch node at (2870, -1880), the x-mirror of the War node n2 at (-2870,
            // -1880). It has no mods and no icon.
            Node n6 = Tree.AddNode("own10541", "own10541", NodeSize.Small, Branch.Wind, new Vector2(2870f, -1880f));
            n6.Extra = null;
            n6.Icon = null;
            n6.Category = null;
            Node n7 = Tree.AddNode("own10542", "Elemental Resistances", NodeSize.Small, Branch.Fire, new Vector2(193f, 3425f), new List<Mod>
            {
                new Mod(Stat.ResistancePct, 0.03f, false)
                {
                    Form = Form.Flat,
                    Overs = new[]
                    {
                        Subject.Fire
                    }
                }
            });
            n7.Extra = null;
            n7.Icon = "v2:shock-defence";
            n7.Category = "Damage Resistances";
            n7.TopicTerms = new List<string>
            {
                "Damage Resistances",
                "Сопротивления урону",
                "lightning"
            };
            // Notable War node built with the tuple overload, holding SteadfastReductionPct 0.05.
            // It sits offset by (-60, +100) from the small Fortitude node n2 at (-2870, -1880).
            Node n8 = Tree.AddNode("own10543", "Stone in the Chest", NodeSize.Notable, Branch.War, new Vector2(-2930f, -1780f), (Stat.SteadfastReductionPct, 0.05f));
            n8.Extra = null;
            n8.Icon = "v2:steadfast";
            n8.Category = "Endurance";
            n8.TopicTerms = new List<string>
            {
                "Endurance",
                "Стойкость"
            };
            Node n9 = Tree.AddNode("own10544", "own10544", NodeSize.Notable, Branch.Wind, new Vector2(3007f, -1647f));
            n9.Extra = null;
            n9.Icon = null;
            n9.Category = null;
            // Medium counterpart of the small n4: the same stat and Minion subject at 0.15, which
            // is 2.5 times n4's 0.06. The same 2.5 ratio links small and medium values elsewhere
            // in this method: evasion 0.03 to 0.075, cost -0.04 to -0.1, ailment build 0.16 to
            // 0.4, and minion damage 0.12 to 0.3.
            Node n10 = Tree.AddNode("own10545", "Ruthless Servant", NodeSize.Medium, Branch.Fire, new Vector2(-77f, 3427f), new List<Mod>
            {
                new Mod(Stat.CritDamagePct, 0.15f, false)
                {
                    Form = Form.Flat,
                    Overs = new[]
                    {
                        Subject.Minion
                    }
                }
            });
            n10.Extra = null;
            n10.Icon = "v2:minions";
            n10.Category = "Minions";
            n10.TopicTerms = new List<string>
            {
                "Minions",
                "Приспешники",
                "minion",
                "summon",
                "summoned creatures",
                "призыв",
                "for minions"
            };
            Node n11 = Tree.AddNode("own10546", "", NodeSize.Notable, Branch.War, new Vector2(-3007f, -1647f));
            n11.Extra = null;
            n11.Icon = null;
            n11.Category = "";
            Node n12 = Tree.AddNode("own10547", "own10547", NodeSize.Notable, Branch.Wind, new Vector2(2930f, -1781f));
            n12.Extra = null;
            n12.Icon = null;
            n12.Category = null;
            Node n13 = Tree.AddNode("own10548", "Circle of Elements", NodeSize.Medium, Branch.Fire, new Vector2(77f, 3428f), new List<Mod>
            {
                new Mod(Stat.ResistancePct, 0.075f, false)
                {
                    Form = Form.Flat,
                    Overs = new[]
                    {
                        Subject.Elemental
                    }
                }
            });
            n13.Extra = null;
            n13.Icon = "v2:elemental-defence";
            n13.Category = "Damage Resistances";
            n13.TopicTerms = new List<string>
            {
                "Damage Resistances",
                "Сопротивления урону",
                "elemental"
            };
            // CostPct takes a negative value here, -0.04, and no Form is set. Overs carries two
            // subjects, Melee and Attack. The TopicTerms below carry phrases for both.
            Node n14 = Tree.AddNode("own10549", "Melee Impact", NodeSize.Small, Branch.Brawn, new Vector2(-3050f, -2070f), new List<Mod>
            {
                new Mod(Stat.CostPct, -0.04f, false)
                {
                    Overs = new[]
                    {
                        Subject.Melee,
                        Subject.Attack
                    }
                }
            });
            n14.Extra = null;
            n14.Icon = "v2:melee";
            n14.Category = "Melee";
            n14.TopicTerms = new List<string>
            {
                "Melee",
                "Ближний бой",
                "melee",
                "in melee",
                "attack",
                "with attacks"
            };
            // AilmentBuildPct 0.16 carries Subject.Impale and sets no Form. Armour Break nodes n32
            // and n38 use the same stat and value but carry Subject.Corrosion instead.
            Node n15 = Tree.AddNode("own10550", "Puncture", NodeSize.Small, Branch.Finesse, new Vector2(3318f, -1606f), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.16f, false)
                {
                    Overs = new[]
                    {
                        Subject.Impale
                    }
                }
            });
            n15.Extra = null;
            n15.Icon = "v2:impale";
            n15.Category = "Impale";
            n15.TopicTerms = new List<string>
            {
                "Impale",
                "Прокол",
                "impale"
            };
            Node n16 = Tree.AddNode("own10551", "Fire", NodeSize.Small, Branch.Fire, new Vector2(-268f, 3676f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.06f, false)
                {
                    Overs = new[]
                    {
                        Subject.Fire
                    }
                }
            });
            n16.Extra = null;
            n16.Icon = "v2:fire";
            n16.Category = "Fire and Burning";
            n16.TopicTerms = new List<string>
            {
                "Fire and Burning",
                "Огонь и горение",
                "fire"
            };
            // RageLossRatePct is negative at -0.04 with Form.Inc. This node sits at (-3318,
            // -1606), the x-mirror of the Finesse node n15 at (3318, -1606).
            Node n17 = Tree.AddNode("own10552", "Hold the Rage", NodeSize.Small, Branch.War, new Vector2(-3318f, -1606f), new List<Mod>
            {
                new Mod(Stat.RageLossRatePct, -0.04f, false)
                {
                    Form = Form.Inc
                }
            });
            n17.Extra = null;
            n17.Icon = "v2:rage";
            n17.Category = "Rage";
            // Tags here holds a single Russian label, separate from the English and Russian
            // category names in TopicTerms.
            n17.Tags = new List<string> { "Удержать ярость" };
            n17.TopicTerms = new List<string>
            {
                "Rage",
                "Ярость"
            };
            // Wind-branch mirror of n14 at (-3050, -2070). Its Tags and TopicTerms each hold only
            // the English word Evasion, with no Russian entry, unlike most nodes in this method.
            Node n18 = Tree.AddNode("own10553", "Back in Line", NodeSize.Small, Branch.Wind, new Vector2(3050f, -2070f), new List<Mod>
            {
                new Mod(Stat.EvasionRatingPct, 0.03f, false)
                {
                    Form = Form.Inc
                }
            });
            n18.Extra = null;
            n18.Icon = "v2:evasion";
            n18.Category = "Evasion";
            n18.Tags = new List<string> { "Evasion" };
            n18.TopicTerms = new List<string> { "Evasion" };
            // DamagePct 0.12 with Form.Inc and two Overs subjects, Minion and NearKeeper. The
            // TopicTerms below add the matching phrase "near its keeper".
            Node n19 = Tree.AddNode("own10554", "Minions", NodeSize.Small, Branch.Fire, new Vector2(268f, 3676f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.12f, false)
                {
                    Form = Form.Inc,
                    Overs = new[]
                    {
                        Subject.Minion,
                        Subject.NearKeeper
                    }
                }
            });
            n19.Extra = null;
            n19.Icon = "v2:minions";
            n19.Category = "Minions";
            n19.TopicTerms = new List<string>
            {
                "Minions",
                "Приспешники",
                "minion",
                "for minions",
                "для приспешников",
                "near its keeper"
            };
            // Shares the name "Melee Impact" and its mod with n14 but has its own id and position.
            // Nine names repeat in this method (Melee Impact, Puncture, Fire, Hold the Rage, Back
            // in Line, Minions, Armour Break, Bleeding, Eitr Regeneration), so only the id tells
            // those nodes apart.
            Node n20 = Tree.AddNode("own10555", "Melee Impact", NodeSize.Small, Branch.Brawn, new Vector2(-3070f, -2000f), new List<Mod>
            {
                new Mod(Stat.CostPct, -0.04f, false)
                {
                    Overs = new[]
                    {
                        Subject.Melee,
                        Subject.Attack
                    }
                }
            });
            n20.Extra = null;
            n20.Icon = "v2:melee";
            n20.Category = "Melee";
            n20.TopicTerms = new List<string>
            {
                "Melee",
                "Ближний бой",
                "melee",
                "in melee",
                "attack",
                "with attacks"
            };
            Node n21 = Tree.AddNode("own10556", "Puncture", NodeSize.Small, Branch.Finesse, new Vector2(3267f, -1659f), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.16f, false)
                {
                    Overs = new[]
                    {
                        Subject.Impale
                    }
                }
            });
            n21.Extra = null;
            n21.Icon = "v2:impale";
            n21.Category = "Impale";
            n21.TopicTerms = new List<string>
            {
                "Impale",
                "Прокол",
                "impale"
            };
            Node n22 = Tree.AddNode("own10557", "Fire", NodeSize.Small, Branch.Fire, new Vector2(-197f, 3659f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.06f, false)
                {
                    Overs = new[]
                    {
                        Subject.Fire
                    }
                }
            });
            n22.Extra = null;
            n22.Icon = "v2:fire";
            n22.Category = "Fire and Burning";
            n22.TopicTerms = new List<string>
            {
                "Fire and Burning",
                "Огонь и горение",
                "fire"
            };
            Node n23 = Tree.AddNode("own10558", "Hold the Rage", NodeSize.Small, Branch.War, new Vector2(-3267f, -1659f), new List<Mod>
            {
                new Mod(Stat.RageLossRatePct, -0.04f, false)
                {
                    Form = Form.Inc
                }
            });
            n23.Extra = null;
            n23.Icon = "v2:rage";
            n23.Category = "Rage";
            n23.TopicTerms = new List<string>
            {
                "Rage",
                "Ярость"
            };
            Node n24 = Tree.AddNode("own10559", "Back in Line", NodeSize.Small, Branch.Wind, new Vector2(3070f, -2000f), new List<Mod>
            {
                new Mod(Stat.EvasionRatingPct, 0.03f, false)
                {
                    Form = Form.Inc
                }
            });
            n24.Extra = null;
            n24.Icon = "v2:evasion";
            n24.Category = "Evasion";
            n24.Tags = new List<string> { "Evasion" };
            n24.TopicTerms = new List<string> { "Evasion" };
            Node n25 = Tree.AddNode("own10560", "Minions", NodeSize.Small, Branch.Fire, new Vector2(197f, 3659f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.12f, false)
                {
                    Form = Form.Inc,
                    Overs = new[]
                    {
                        Subject.Minion,
                        Subject.NearKeeper
                    }
                }
            });
            n25.Extra = null;
            n25.Icon = "v2:minions";
            n25.Category = "Minions";
            n25.TopicTerms = new List<string>
            {
                "Minions",
                "Приспешники",
                "minion",
                "for minions",
                "для приспешников",
                "near its keeper"
            };
            // The name contains a typographic apostrophe (’), not an ASCII one, so an exact string
            // match on this name must use that character. CostPct -0.1 is 2.5 times the -0.04 on
            // the small Melee Impact nodes.
            Node n26 = Tree.AddNode("own10561", "Fighter’s Grip", NodeSize.Medium, Branch.Brawn, new Vector2(-3100f, -1920f), new List<Mod>
            {
                new Mod(Stat.CostPct, -0.1f, false)
                {
                    Overs = new[]
                    {
                        Subject.Melee,
                        Subject.Attack
                    }
                }
            });
            n26.Extra = null;
            n26.Icon = "v2:melee";
            n26.Category = "Melee";
            n26.TopicTerms = new List<string>
            {
                "Melee",
                "Ближний бой",
                "melee",
                "in melee",
                "attack",
                "with attacks"
            };
            // Carries two mods on the same Impale subject. The first, AilmentBuildPct 0.4, sets no
            // Form and is 2.5 times the 0.16 on the small Puncture nodes. The second,
            // AilmentDamagePct 0.2, uses Form.Inc.
            Node n27 = Tree.AddNode("own10562", "Deep Puncture", NodeSize.Medium, Branch.Finesse, new Vector2(3213f, -1725f), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.4f, false)
                {
                    Overs = new[]
                    {
                        Subject.Impale
                    }
                },
                new Mod(Stat.AilmentDamagePct, 0.2f, false)
                {
                    Form = Form.Inc,
                    Overs = new[]
                    {
                        Subject.Impale
                    }
                }
            });
            n27.Extra = null;
            n27.Icon = "v2:impale";
            n27.Category = "Impale";
            n27.TopicTerms = new List<string>
            {
                "Impale",
                "Прокол",
                "impale"
            };
            // Only this node and n30 set MasteryNotable, MasteryId and Options. They set all three
            // together.
            n27.MasteryNotable = true;
            n27.MasteryId = "cat:pov:partial-dex-impale";
            // Options holds one NodeOption with its own name, id, icon and Mods list. Its single
            // Flat mod puts 2 into Stat.Limit with Subject.Impale, and Broken is set to false.
            n27.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    Name = "Pinned",
                    Id = "o1685",
                    Icon = "v2m:newtry-Limit",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.Limit, 2f, false)
                        {
                            Form = Form.Flat,
                            Overs = new[]
                            {
                                Subject.Impale
                            }
                        }
                    }
                }
            };
            // DamagePct 0.375 on Fire, with no Form set, applies through a Gate built by
            // Gate.On(Trigger.Crit, 3f, Subject.None). The value is 6.25 times the 0.06 on the
            // ungated small Fire nodes n16 and n22, and TopicTerms adds "on crit" to match the
            // gate.
            Node n28 = Tree.AddNode("own10563", "Forge Flare", NodeSize.Medium, Branch.Fire, new Vector2(-113f, 3645f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.375f, false)
                {
                    Gates = new[]
                    {
                        Gate.On(Trigger.Crit, 3f, Subject.None)
                    },
                    Overs = new[]
                    {
                        Subject.Fire
                    }
                }
            });
            n28.Extra = null;
            n28.Icon = "v2:fire";
            n28.Category = "Fire and Burning";
            // Unlike the Russian label on the Rage nodes or "Evasion" on the evasion nodes, Tags
            // here holds two lowercase English words.
            n28.Tags = new List<string>
            {
                "fire",
                "damage"
            };
            n28.TopicTerms = new List<string>
            {
                "Fire and Burning",
                "Огонь и горение",
                "fire",
                "on crit"
            };
            // Notable with two Rage mods. RageLossRatePct -0.1 with Form.Inc is 2.5 times the
            // -0.04 on the small Hold the Rage nodes. RageLossDelaySeconds 1.25 uses Form.Flat.
            Node n29 = Tree.AddNode("own10564", "Held Wrath", NodeSize.Notable, Branch.War, new Vector2(-3213f, -1725f), new List<Mod>
            {
                new Mod(Stat.RageLossRatePct, -0.1f, false)
                {
                    Form = Form.Inc
                },
                new Mod(Stat.RageLossDelaySeconds, 1.25f, false)
                {
                    Form = Form.Flat
                }
            });
            n29.Extra = null;
            n29.Icon = "v2:rage";
            n29.Category = "Rage";
            n29.Tags = new List<string> { "Удержать ярость" };
            n29.TopicTerms = new List<string>
            {
                "Rage",
                "Ярость"
            };
            // Finesse-branch node at (3100, -1920), the x-mirror of Fighter’s Grip n26. The first
            // mod is ungated. The second, StaminaRegenPct 0.2, is gated by Gate.On(Trigger.Evade,
            // 3f, Subject.None).
            Node n30 = Tree.AddNode("own10565", "Elusive Sign", NodeSize.Medium, Branch.Finesse, new Vector2(3100f, -1920f), new List<Mod>
            {
                new Mod(Stat.EvasionRatingPct, 0.075f, false)
                {
                    Form = Form.Inc
                },
                new Mod(Stat.StaminaRegenPct, 0.2f, false)
                {
                    Form = Form.Inc,
                    Gates = new[]
                    {
                        Gate.On(Trigger.Evade, 3f, Subject.None)
                    }
                }
            });
            n30.Extra = null;
            n30.Icon = "v2:evasion";
            n30.Category = "Evasion";
            n30.Tags = new List<string> { "Evasion" };
            n30.TopicTerms = new List<string> { "Evasion" };
            n30.MasteryNotable = true;
            n30.MasteryId = "cat:pov:plan-evasion";
            // One option whose single Flat mod puts 1 into Stat.MasteryEvasion2. Its Icon string
            // follows the same "v2m:" prefix as the option on n27.
            n30.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    Name = "Countermove",
                    Id = "o1943",
                    Icon = "v2m:newtry-MasteryEvasion2",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.MasteryEvasion2, 1f, false)
                        {
                            Form = Form.Flat
                        }
                    }
                }
            };
            // DamagePct 0.3 with Form.Inc and the same Minion and NearKeeper subjects as the small
            // Minions nodes. Their 0.12 times 2.5 gives this 0.3.
            Node n31 = Tree.AddNode("own10566", "Guard by the Keeper", NodeSize.Medium, Branch.Fire, new Vector2(113f, 3645f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.3f, false)
                {
                    Form = Form.Inc,
                    Overs = new[]
                    {
                        Subject.Minion,
                        Subject.NearKeeper
                    }
                }
            });
            n31.Extra = null;
            n31.Icon = "v2:minions";
            n31.Category = "Minions";
            n31.TopicTerms = new List<string>
            {
                "Minions",
                "Приспешники",
                "minion",
                "for minions",
                "для приспешников",
                "near its keeper"
            };
            // Brawn node at (-2700, -1960), x-mirror of the empty Wind node n36 at (2700, -1960).
            // AilmentBuildPct 0.16 carries Subject.Corrosion and sets no Form.
            Node n32 = Tree.AddNode("own10567", "Armour Break", NodeSize.Small, Branch.Brawn, new Vector2(-2700f, -1960f), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.16f, false)
                {
                    Overs = new[]
                    {
                        Subject.Corrosion
                    }
                }
            });
            n32.Extra = null;
            n32.Icon = "v2:armour-break";
            n32.Category = "Armour Break";
            n32.TopicTerms = new List<string>
            {
                "Armour Break",
                "Разрушение брони",
                "armour break"
            };
            // CritChance 0.12 with Form.Inc carries Subject.VsBleeding. Though its stat name lacks
            // Pct, the value is still written as a fraction like the Pct stats.
            Node n33 = Tree.AddNode("own10568", "Bleeding", NodeSize.Small, Branch.Finesse, new Vector2(3047f, -1358f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false)
                {
                    Form = Form.Inc,
                    Overs = new[]
                    {
                        Subject.VsBleeding
                    }
                }
            });
            n33.Extra = null;
            n33.Icon = "v2:bleed";
            n33.Category = "Bleeding";
            n33.TopicTerms = new List<string>
            {
                "Bleeding",
                "Кровотечение",
                "against bleeding enemies"
            };
            // First node on Branch.Eitr, built with the tuple overload as EitrRegenPct 0.08. Its
            // position (-347, 3318) mirrors the Fire-branch Meads node n37 at (347, 3318).
            Node n34 = Tree.AddNode("own10569", "Eitr Regeneration", NodeSize.Small, Branch.Eitr, new Vector2(-347f, 3318f), (Stat.EitrRegenPct, 0.08f));
            n34.Extra = null;
            n34.Icon = "v2:eitr";
            n34.Category = "Eitr";
            n34.TopicTerms = new List<string>
            {
                "Eitr",
                "Эйтр",
                "Eitr regeneration",
                "Регенерация эйтра"
            };
            // Same CritChance 0.12 Inc mod as the Bleeding node n33 but with Subject.Melee. Its
            // position (-3047, -1358) mirrors n33 at (3047, -1358).
            Node n35 = Tree.AddNode("own10570", "General Melee", NodeSize.Small, Branch.Brawn, new Vector2(-3047f, -1358f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false)
                {
                    Form = Form.Inc,
                    Overs = new[]
                    {
                        Subject.Melee
                    }
                }
            });
            n35.Extra = null;
            n35.Icon = "v2:melee";
            n35.Category = "Melee";
            n35.TopicTerms = new List<string>
            {
                "Melee",
                "Ближний бой",
                "melee",
                "in melee"
            };
            Node n36 = Tree.AddNode("own10571", "", NodeSize.Small, Branch.Wind, new Vector2(2700f, -1960f));
            n36.Extra = null;
            n36.Icon = null;
            n36.Category = "";
            // ShieldPct 0.0625 with Form.Inc applies through a Gate made with the constructor and
            // Condition.MeadEffectActive, rather than through Gate.On with a Trigger as on n28 and
            // n30.
            Node n37 = Tree.AddNode("own10572", "Meads", NodeSize.Small, Branch.Fire, new Vector2(347f, 3318f), new List<Mod>
            {
                new Mod(Stat.ShieldPct, 0.0625f, false)
                {
                    Form = Form.Inc,
                    Gates = new[]
                    {
                        new Gate(Condition.MeadEffectActive, 0f)
                    }
                }
            });
            n37.Extra = null;
            n37.Icon = "v2:mead";
            n37.Category = "Meads";
            n37.TopicTerms = new List<string>
            {
                "Meads",
                "Медовухи",
                "while affected by a mead",
                "под действием медовухи"
            };
            Node n38 = Tree.AddNode("own10573", "Armour Break", NodeSize.Small, Branch.Brawn, new Vector2(-2660f, -2070f), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.16f, false)
                {
                    Overs = new[]
                    {
                        Subject.Corrosion
                    }
                }
            });
            n38.Extra = null;
            n38.Icon = "v2:armour-break";
            n38.Category = "Armour Break";
            n38.TopicTerms = new List<string>
            {
                "Armour Break",
                "Разрушение брони",
                "armour break"
            };
            // Second Bleeding node with the same mod as n33, placed at (3123, -1269).
            Node n39 = Tree.AddNode("own10574", "Bleeding", NodeSize.Small, Branch.Finesse, new Vector2(3123f, -1269f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false)
                {
                    Form = Form.Inc,
                    Overs = new[]
                    {
                        Subject.VsBleeding
                    }
                }
            });
            n39.Extra = null;
            n39.Icon = "v2:bleed";
            n39.Category = "Bleeding";
            n39.TopicTerms = new List<string>
            {
                "Bleeding",
                "Кровотечение",
                "against bleeding enemies"
            };
            // Last node added, closing the id run at own10575. It repeats n34's EitrRegenPct 0.08
            // tuple at (-463, 3339), and TopicTerms lists English and Russian forms of both the
            // category and the regeneration phrase.
            Node n40 = Tree.AddNode("own10575", "Eitr Regeneration", NodeSize.Small, Branch.Eitr, new Vector2(-463f, 3339f), (Stat.EitrRegenPct, 0.08f));
            n40.Extra = null;
            n40.Icon = "v2:eitr";
            n40.Category = "Eitr";
            n40.TopicTerms = new List<string>
            {
                "Eitr",
                "Эйтр",
                "Eitr regeneration",
                "Регенерация эйтра"
            };
        }
    }
}
