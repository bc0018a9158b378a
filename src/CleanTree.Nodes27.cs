/*
 * Registers one batch of passive-tree nodes by repeating a single pattern. Each block builds one
 * or two Mod objects and sets their Form, Gates and Overs, and in one case From and Per. It passes
 * them to Tree.AddNode with an id, a display name, a size, a branch and a 2D position. It then
 * assigns the returned node's Extra, Icon, Category, Tags and TopicTerms, and on some notables
 * mastery data. Blocks read nothing from each other, so Tree is the only state they share. Many
 * nodes sit in pairs whose x coordinates differ only in sign.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no input and returns nothing; its whole effect is the nodes it adds through
        /// Tree.AddNode. Each node lives in its own brace block so the locals m, m0, m1 and n can
        /// be declared again, which C# rejects within one shared scope. Ids run from own10446 to
        /// own10489, skipping own10448, own10449, own10454 and own10455, and no id repeats within
        /// this method.
        /// </summary>
        private static void Nodes27()
        {
            {
                // Notable Night node: 0.6 is 2.5 times the 0.24 on the small Night nodes own10452
                // and own10458, and all three carry the same Condition.Night gate and the same
                // TopicTerms.
                var m = new Mod(Stat.BackstabPct, 0.6f);
                m.Gates = [new Gate(Condition.Night)];
                var n = Tree.AddNode("own10446", "Shadow Behind the Shoulder", NodeSize.Notable, Branch.Wind, new Vector2(341f, 2529f), new List<Mod> { m });
                // Extra is assigned null on every node in this method; only the mastery option
                // lists further down carry Extra text.
                n.Extra = null;
                n.Icon = "v2:night";
                n.Category = "Night";
                // TopicTerms start with the English category name and its Russian form, then add
                // lowercase phrases. The same list is copied verbatim onto each node of a
                // category, so editing one copy leaves the others unchanged.
                n.TopicTerms = ["Night", "Ночь", "at night"];
            }
            {
                // The two Tower Shields nodes, this one and own10453, differ only in id and
                // position. No Form is set, so the mod keeps whatever default Mod gives it.
                var m = new Mod(Stat.BlockPowerPct, 0.06f);
                m.Overs = [Subject.TowerShield];
                var n = Tree.AddNode("own10447", "Tower Shields", NodeSize.Small, Branch.Defence, new Vector2(-2020f, -1640f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:block";
                n.Category = "Tower Shields";
                n.TopicTerms = ["Tower Shields", "Башенные щиты", "tower shield", "with tower shields"];
            }
            {
                // Form.Flat is set explicitly here, unlike on the BlockPowerPct mod above, so this
                // 0.04 is read in the Flat form rather than the default. own10456 repeats it at a
                // nearby position.
                var m = new Mod(Stat.KnockbackTakenPct, 0.04f);
                m.Form = Form.Flat;
                var n = Tree.AddNode("own10450", "Knockback Protection", NodeSize.Small, Branch.War, new Vector2(-2425f, -921f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:knockback-res";
                n.Category = "Knockback Resistance";
                n.TopicTerms = ["Knockback Resistance", "Сопротивление отталкиванию"];
            }
            {
                // A single mod carries both a gate and an Overs list: Condition.Airborne in Gates
                // and Subject.Staggering in Overs, with Form.Inc. The TopicTerms include stagger
                // next to airborne.
                var m = new Mod(Stat.AilmentBuildPct, 0.48f);
                m.Form = Form.Inc;
                m.Gates = [new Gate(Condition.Airborne)];
                m.Overs = [Subject.Staggering];
                var n = Tree.AddNode("own10451", "Airborne", NodeSize.Small, Branch.Resistance, new Vector2(2010f, -1640f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:air";
                n.Category = "Airborne";
                n.TopicTerms = ["Airborne", "В воздухе", "stagger", "airborne"];
            }
            {
                var m = new Mod(Stat.BackstabPct, 0.24f);
                m.Gates = [new Gate(Condition.Night)];
                var n = Tree.AddNode("own10452", "Night", NodeSize.Small, Branch.Wind, new Vector2(415f, 2561f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:night";
                n.Category = "Night";
                n.TopicTerms = ["Night", "Ночь", "at night"];
            }
            {
                var m = new Mod(Stat.BlockPowerPct, 0.06f);
                m.Overs = [Subject.TowerShield];
                var n = Tree.AddNode("own10453", "Tower Shields", NodeSize.Small, Branch.Defence, new Vector2(-1940f, -1653f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:block";
                n.Category = "Tower Shields";
                n.TopicTerms = ["Tower Shields", "Башенные щиты", "tower shield", "with tower shields"];
            }
            {
                var m = new Mod(Stat.KnockbackTakenPct, 0.04f);
                m.Form = Form.Flat;
                var n = Tree.AddNode("own10456", "Knockback Protection", NodeSize.Small, Branch.War, new Vector2(-2385f, -851f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:knockback-res";
                n.Category = "Knockback Resistance";
                n.TopicTerms = ["Knockback Resistance", "Сопротивление отталкиванию"];
            }
            {
                var m = new Mod(Stat.AilmentBuildPct, 0.48f);
                m.Form = Form.Inc;
                m.Gates = [new Gate(Condition.Airborne)];
                m.Overs = [Subject.Staggering];
                var n = Tree.AddNode("own10457", "Airborne", NodeSize.Small, Branch.Resistance, new Vector2(1929f, -1640f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:air";
                n.Category = "Airborne";
                n.TopicTerms = ["Airborne", "В воздухе", "stagger", "airborne"];
            }
            {
                var m = new Mod(Stat.BackstabPct, 0.24f);
                m.Gates = [new Gate(Condition.Night)];
                var n = Tree.AddNode("own10458", "Night", NodeSize.Small, Branch.Wind, new Vector2(456f, 2491f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:night";
                n.Category = "Night";
                n.TopicTerms = ["Night", "Ночь", "at night"];
            }
            {
                // Two mods in one node, both scoped by Subject.Clubs: AttackSpeedPct with the
                // default Form, and CritChance with Form.Inc. The list order m0, m1 is the order
                // handed to AddNode; own10489 at the end of the method repeats this exact pair.
                var m0 = new Mod(Stat.AttackSpeedPct, 0.02f);
                m0.Overs = [Subject.Clubs];
                var m1 = new Mod(Stat.CritChance, 0.12f);
                m1.Form = Form.Inc;
                m1.Overs = [Subject.Clubs];
                var n = Tree.AddNode("own10459", "Clubs", NodeSize.Small, Branch.Defence, new Vector2(-2370f, -1480f), new List<Mod> { m0, m1 });
                n.Extra = null;
                n.Icon = "v2:weapon-clubs";
                n.Category = "Clubs";
                n.TopicTerms = ["Clubs", "Дубины", "club", "with clubs"];
            }
            {
                // Only the Phantom Strikes nodes set Tags to phantom and melee. The mod has no
                // Overs list, so only the stat and Form.Flat describe it.
                var m = new Mod(Stat.PhantomStrikeChance, 0.04f);
                m.Form = Form.Flat;
                // Position (2467, -1312) is the Aftershocks node own10462 at (-2467, -1312) with x
                // negated. The later Phantom Strikes and Aftershocks nodes pair the same way, so
                // moving one leaves its partner where it is.
                var n = Tree.AddNode("own10460", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(2467f, -1312f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:phantom-strikes";
                n.Category = "Phantom Strikes";
                n.Tags = ["phantom", "melee"];
                n.TopicTerms = ["Phantom Strikes", "Фантомные удары"];
            }
            {
                // Of the Frost Damage nodes, only this first one sets Tags; own10467 and own10473
                // carry the same 0.06 mod without them.
                var m = new Mod(Stat.DamagePct, 0.06f);
                m.Overs = [Subject.Frost];
                // (-97, 2792) is the Ring prefixes node own10464 at (97, 2792) with x negated; the
                // Frost and Ring nodes below pair up the same way.
                var n = Tree.AddNode("own10461", "Frost Damage", NodeSize.Small, Branch.Wind, new Vector2(-97f, 2792f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:cold";
                n.Category = "Cold and Chill";
                n.Tags = ["frost", "damage"];
                n.TopicTerms = ["Cold and Chill", "Холод и обморожение", "frost"];
            }
            {
                // The first Aftershocks node has only the area mod. own10468 and own10474 keep the
                // same 0.04 mod, add an AilmentBuildPct mod over Aftershock and Staggering, and
                // add stagger to TopicTerms.
                var m = new Mod(Stat.AreaPct, 0.04f);
                m.Overs = [Subject.Aftershock];
                var n = Tree.AddNode("own10462", "Aftershocks", NodeSize.Small, Branch.Defence, new Vector2(-2467f, -1312f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:aftershock";
                n.Category = "Aftershocks";
                n.TopicTerms = ["Aftershocks", "Афтершоки", "aftershock", "with aftershocks"];
            }
            {
                // Calls the AddNode overload that takes (Stat, float) tuples and passes an empty
                // array, so no stat entries come in through it. Name and Category are empty
                // strings, Icon is null, and no Tags or TopicTerms are set. Its position (2370,
                // -1480) is own10459's (-2370, -1480) with x negated.
                var n = Tree.AddNode("own10463", "", NodeSize.Small, Branch.Wind, new Vector2(2370f, -1480f), Array.Empty<(Stat, float)>());
                n.Extra = null;
                n.Icon = null;
                n.Category = "";
            }
            {
                // Overs names two subjects, Ring and Prefixes. own10470 swaps Prefixes for
                // Suffixes and keeps the value 0.03, and own10476 repeats this prefix version.
                var m = new Mod(Stat.EquipmentAffixEffectPct, 0.03f);
                m.Form = Form.Inc;
                m.Overs = [Subject.Ring, Subject.Prefixes];
                var n = Tree.AddNode("own10464", "Ring prefixes", NodeSize.Small, Branch.Wind, new Vector2(97f, 2792f), new List<Mod> { m });
                n.Extra = null;
                // Every Ring node here uses this icon string except One More Ring, which has its
                // own.
                n.Icon = "v2m:newtry-ring-polished-bands";
                n.Category = "Rings";
                n.TopicTerms = ["Rings", "Кольца", "ring affixes", "аффиксы колец"];
            }
            {
                // This node and own10471 carry only the CritChance mod, at the same 0.12 Inc that
                // own10459 and own10489 pair with AttackSpeedPct.
                var m = new Mod(Stat.CritChance, 0.12f);
                m.Form = Form.Inc;
                m.Overs = [Subject.Clubs];
                var n = Tree.AddNode("own10465", "Clubs", NodeSize.Small, Branch.Defence, new Vector2(-2390f, -1590f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:weapon-clubs";
                n.Category = "Clubs";
                n.TopicTerms = ["Clubs", "Дубины", "club", "with clubs"];
            }
            {
                var m = new Mod(Stat.PhantomStrikeChance, 0.04f);
                m.Form = Form.Flat;
                var n = Tree.AddNode("own10466", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(2572f, -1275f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:phantom-strikes";
                n.Category = "Phantom Strikes";
                n.Tags = ["phantom", "melee"];
                n.TopicTerms = ["Phantom Strikes", "Фантомные удары"];
            }
            {
                var m = new Mod(Stat.DamagePct, 0.06f);
                m.Overs = [Subject.Frost];
                var n = Tree.AddNode("own10467", "Frost Damage", NodeSize.Small, Branch.Wind, new Vector2(-182f, 2865f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:cold";
                n.Category = "Cold and Chill";
                n.TopicTerms = ["Cold and Chill", "Холод и обморожение", "frost"];
            }
            {
                // m0 gives AilmentBuildPct 0.1 with no Form set, over both Aftershock and
                // Staggering; m1 is the same area mod as own10462. The Airborne nodes use the same
                // stat at 0.48 with Form.Inc, scoped by Staggering alone.
                var m0 = new Mod(Stat.AilmentBuildPct, 0.1f);
                m0.Overs = [Subject.Aftershock, Subject.Staggering];
                var m1 = new Mod(Stat.AreaPct, 0.04f);
                m1.Overs = [Subject.Aftershock];
                var n = Tree.AddNode("own10468", "Aftershocks", NodeSize.Small, Branch.Defence, new Vector2(-2572f, -1275f), new List<Mod> { m0, m1 });
                n.Extra = null;
                n.Icon = "v2:aftershock";
                n.Category = "Aftershocks";
                n.TopicTerms = ["Aftershocks", "Афтершоки", "aftershock", "with aftershocks", "stagger"];
            }
            {
                // Another empty node built the same way as own10463. Its position (2390, -1590) is
                // own10465's (-2390, -1590) with x negated.
                var n = Tree.AddNode("own10469", "", NodeSize.Small, Branch.Wind, new Vector2(2390f, -1590f), Array.Empty<(Stat, float)>());
                n.Extra = null;
                n.Icon = null;
                n.Category = "";
            }
            {
                var m = new Mod(Stat.EquipmentAffixEffectPct, 0.03f);
                m.Form = Form.Inc;
                m.Overs = [Subject.Ring, Subject.Suffixes];
                var n = Tree.AddNode("own10470", "Ring suffixes", NodeSize.Small, Branch.Wind, new Vector2(182f, 2865f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2m:newtry-ring-polished-bands";
                n.Category = "Rings";
                n.TopicTerms = ["Rings", "Кольца", "ring affixes", "аффиксы колец"];
            }
            {
                var m = new Mod(Stat.CritChance, 0.12f);
                m.Form = Form.Inc;
                m.Overs = [Subject.Clubs];
                var n = Tree.AddNode("own10471", "Clubs", NodeSize.Small, Branch.Defence, new Vector2(-2370f, -1720f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:weapon-clubs";
                n.Category = "Clubs";
                n.TopicTerms = ["Clubs", "Дубины", "club", "with clubs"];
            }
            {
                var m = new Mod(Stat.PhantomStrikeChance, 0.04f);
                m.Form = Form.Flat;
                var n = Tree.AddNode("own10472", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(2675f, -1192f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:phantom-strikes";
                n.Category = "Phantom Strikes";
                n.Tags = ["phantom", "melee"];
                n.TopicTerms = ["Phantom Strikes", "Фантомные удары"];
            }
            {
                var m = new Mod(Stat.DamagePct, 0.06f);
                m.Overs = [Subject.Frost];
                var n = Tree.AddNode("own10473", "Frost Damage", NodeSize.Small, Branch.Wind, new Vector2(-305f, 2912f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:cold";
                n.Category = "Cold and Chill";
                n.TopicTerms = ["Cold and Chill", "Холод и обморожение", "frost"];
            }
            {
                var m0 = new Mod(Stat.AilmentBuildPct, 0.1f);
                m0.Overs = [Subject.Aftershock, Subject.Staggering];
                var m1 = new Mod(Stat.AreaPct, 0.04f);
                m1.Overs = [Subject.Aftershock];
                var n = Tree.AddNode("own10474", "Aftershocks", NodeSize.Small, Branch.Defence, new Vector2(-2675f, -1192f), new List<Mod> { m0, m1 });
                n.Extra = null;
                n.Icon = "v2:aftershock";
                n.Category = "Aftershocks";
                n.TopicTerms = ["Aftershocks", "Афтершоки", "aftershock", "with aftershocks", "stagger"];
            }
            {
                // Another empty node. Its x of 2370 is the negation of own10471's -2370, while its
                // y is -1721 against that node's -1720.
                var n = Tree.AddNode("own10475", "", NodeSize.Small, Branch.Wind, new Vector2(2370f, -1721f), Array.Empty<(Stat, float)>());
                n.Extra = null;
                n.Icon = null;
                n.Category = "";
            }
            {
                var m = new Mod(Stat.EquipmentAffixEffectPct, 0.03f);
                m.Form = Form.Inc;
                m.Overs = [Subject.Ring, Subject.Prefixes];
                var n = Tree.AddNode("own10476", "Ring prefixes", NodeSize.Small, Branch.Wind, new Vector2(305f, 2913f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2m:newtry-ring-polished-bands";
                n.Category = "Rings";
                n.TopicTerms = ["Rings", "Кольца", "ring affixes", "аффиксы колец"];
            }
            {
                // Notable Clubs node with AttackSpeedPct 0.05 and Form.Inc, where the small Clubs
                // nodes give 0.02 with the default Form. Its Tags hold category names in Russian
                // and English rather than the lowercase keywords other nodes use.
                var m = new Mod(Stat.AttackSpeedPct, 0.05f);
                m.Form = Form.Inc;
                m.Overs = [Subject.Clubs];
                var n = Tree.AddNode("own10477", "Oakwood Swing", NodeSize.Notable, Branch.Defence, new Vector2(-2400f, -1860f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:weapon-clubs";
                n.Category = "Clubs";
                n.Tags = ["Дубины", "Clubs", "Скорость и расход стамины"];
                n.TopicTerms = ["Clubs", "Дубины", "club", "with clubs"];
            }
            {
                // Notable counterpart of the small Phantom Strikes nodes: 0.1 Flat is 2.5 times
                // their 0.04. It sits at (2811, -1148), the negation of Rumble of the Depths at
                // (-2811, -1148).
                var m = new Mod(Stat.PhantomStrikeChance, 0.1f);
                m.Form = Form.Flat;
                var n = Tree.AddNode("own10478", "Echoing Blows", NodeSize.Notable, Branch.Wind, new Vector2(2811f, -1148f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:phantom-strikes";
                n.Category = "Phantom Strikes";
                n.Tags = ["phantom", "melee"];
                n.TopicTerms = ["Phantom Strikes", "Фантомные удары"];
            }
            {
                // Overs holds Chill and VsWet, so this AilmentBuildPct mod is scoped by two
                // subjects at once. TopicTerms list chill and a wet-targets phrase in place of
                // frost, although Category stays Cold and Chill.
                var m = new Mod(Stat.AilmentBuildPct, 0.4f);
                m.Overs = [Subject.Chill, Subject.VsWet];
                var n = Tree.AddNode("own10479", "Blizzard's Breath", NodeSize.Notable, Branch.Wind, new Vector2(-411f, 3008f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:cold";
                n.Category = "Cold and Chill";
                n.Tags = ["frost", "damage"];
                n.TopicTerms = ["Cold and Chill", "Холод и обморожение", "chill", "against wet targets"];
            }
            {
                // The only mod in this method that sets From and Per: the 0.025 AreaPct is linked
                // to AffixSource.MaxHealth with Per set to 100. TopicTerms add maximum health to
                // the usual Aftershocks terms.
                var m = new Mod(Stat.AreaPct, 0.025f);
                m.Overs = [Subject.Aftershock];
                m.From = AffixSource.MaxHealth;
                m.Per = 100;
                var n = Tree.AddNode("own10480", "Rumble of the Depths", NodeSize.Notable, Branch.Defence, new Vector2(-2811f, -1148f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:aftershock";
                n.Category = "Aftershocks";
                n.TopicTerms = ["Aftershocks", "Афтершоки", "aftershock", "with aftershocks", "maximum health"];
                // Sets MasteryNotable, a MasteryId and four Options. Second Tremor (own10486) uses
                // the same MasteryId and identical names, icons and mods, but its option Ids run
                // o1635 to o1638 where these run o1885 to o1888, so no option Id is shared.
                n.MasteryNotable = true;
                n.MasteryId = "cat:pov:plan-aftershock";
                // Four options. The first holds one MasteryAftershock1 mod of 1. The second pairs
                // a negative AreaPct, built with the three-argument constructor, with an Inc
                // AilmentBuildPct over Aftershock and Staggering. The third grants
                // AftershockChance 0.16 Flat over Slam. The fourth grants AftershockChance 1 Flat,
                // gated by Gate.On(Trigger.Hit, 3) and scoped by Attack and VsArmourBroken, with a
                // Russian Extra text.
                n.Options =
                [
                    new() { Name = "Shifted Aftershock", Id = "o1885", Icon = "v2m:plan-aftershock-m-e51e825d", Mods = [new Mod(Stat.MasteryAftershock1, 1)] },
                    new()
                    {
                        Name = "Gathered Rumble",
                        Id = "o1886",
                        Icon = "v2m:plan-aftershock-m-7ac764cc",
                        Mods =
                        [
                            new Mod(Stat.AreaPct, -0.10f, true) { Overs = [Subject.Aftershock] },
                            new Mod(Stat.AilmentBuildPct, 0.25f)
                            {
                                Form = Form.Inc,
                                Overs = [Subject.Aftershock, Subject.Staggering],
                            },
                        ],
                    },
                    new()
                    {
                        Name = "Отзвук слэма",
                        Id = "o1887",
                        Icon = "v2m:newtry-AftershockChance",
                        Mods = [new Mod(Stat.AftershockChance, 0.16f) { Form = Form.Flat, Overs = [Subject.Slam] }],
                    },
                    new()
                    {
                        Name = "Эхо пролома",
                        Id = "o1888",
                        Icon = "v2m:newtry-EchoOfTheBreach",
                        Extra = "Атака вызывает афтершок, если после её попадания броня цели полностью разрушена. Удар, который доломил броню, тоже подходит. Одна атака создаёт не более одного исходного афтершока, независимо от числа целей, снарядов и попаданий.",
                        Mods = [new Mod(Stat.AftershockChance, 1f) { Form = Form.Flat, Gates = [Gate.On(Trigger.Hit, 3)], Overs = [Subject.Attack, Subject.VsArmourBroken] }],
                    },
                ];
            }
            {
                // Empty node built like own10463 but with NodeSize.Notable. Its position (2400,
                // -1860) is Oakwood Swing's (-2400, -1860) with x negated.
                var n = Tree.AddNode("own10481", "", NodeSize.Notable, Branch.Wind, new Vector2(2400f, -1860f), Array.Empty<(Stat, float)>());
                n.Extra = null;
                n.Icon = null;
                n.Category = "";
            }
            {
                // EquipmentSlots takes the integer 1 with Form.Flat over Ring. MasteryNotable is
                // set true, but unlike the two Aftershocks notables no MasteryId or Options are
                // assigned.
                var m = new Mod(Stat.EquipmentSlots, 1);
                m.Form = Form.Flat;
                m.Overs = [Subject.Ring];
                var n = Tree.AddNode("own10482", "One More Ring", NodeSize.Notable, Branch.Wind, new Vector2(411f, 3008f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2m:newtry-ring-one-more";
                n.Category = "Rings";
                n.TopicTerms = ["Rings", "Кольца", "ring affixes", "аффиксы колец"];
                n.MasteryNotable = true;
            }
            {
                // CritChance 0.3 Inc is 2.5 times the 0.12 on the small Clubs nodes. The added
                // CritDamagePct 0.2 Flat has the same value and Form that Second Shadow scopes by
                // PhantomStrike.
                var m0 = new Mod(Stat.CritChance, 0.3f);
                m0.Form = Form.Inc;
                m0.Overs = [Subject.Clubs];
                var m1 = new Mod(Stat.CritDamagePct, 0.2f);
                m1.Form = Form.Flat;
                m1.Overs = [Subject.Clubs];
                var n = Tree.AddNode("own10483", "Enemy's Temple", NodeSize.Notable, Branch.Defence, new Vector2(-2240f, -1810f), new List<Mod> { m0, m1 });
                n.Extra = null;
                n.Icon = "v2:weapon-clubs";
                n.Category = "Clubs";
                n.TopicTerms = ["Clubs", "Дубины", "club", "with clubs"];
            }
            {
                // Combines the notable PhantomStrikeChance 0.1 Flat with CritDamagePct 0.2 Flat
                // over Subject.PhantomStrike. It is placed on Branch.Resistance, where the other
                // Phantom Strikes nodes use Branch.Wind, and TopicTerms add phrases for phantom
                // strikes.
                var m0 = new Mod(Stat.PhantomStrikeChance, 0.1f);
                m0.Form = Form.Flat;
                var m1 = new Mod(Stat.CritDamagePct, 0.2f);
                m1.Form = Form.Flat;
                m1.Overs = [Subject.PhantomStrike];
                var n = Tree.AddNode("own10484", "Second Shadow", NodeSize.Notable, Branch.Resistance, new Vector2(2688f, -1035f), new List<Mod> { m0, m1 });
                n.Extra = null;
                n.Icon = "v2:phantom-strikes";
                n.Category = "Phantom Strikes";
                n.Tags = ["phantom", "melee"];
                n.TopicTerms = ["Phantom Strikes", "Фантомные удары", "Phantom strike", "with phantom strikes", "фантомными ударами"];
            }
            {
                // Notable frost node: 0.15 is 2.5 times the 0.06 on the small Frost Damage nodes,
                // with the same Subject.Frost scope and no Form set.
                var m = new Mod(Stat.DamagePct, 0.15f);
                m.Overs = [Subject.Frost];
                var n = Tree.AddNode("own10485", "Glacier's Heart", NodeSize.Notable, Branch.Wind, new Vector2(-448f, 2845f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:cold";
                n.Category = "Cold and Chill";
                n.Tags = ["frost", "damage"];
                n.TopicTerms = ["Cold and Chill", "Холод и обморожение", "frost"];
            }
            {
                // AilmentBuildPct 0.25 over Aftershock and Staggering with no Form set. The
                // Gathered Rumble option below uses the same value and subjects but sets Form.Inc.
                var m = new Mod(Stat.AilmentBuildPct, 0.25f);
                m.Overs = [Subject.Aftershock, Subject.Staggering];
                var n = Tree.AddNode("own10486", "Second Tremor", NodeSize.Notable, Branch.Defence, new Vector2(-2688f, -1035f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2:aftershock";
                n.Category = "Aftershocks";
                n.TopicTerms = ["Aftershocks", "Афтершоки", "aftershock", "with aftershocks", "stagger"];
                n.MasteryNotable = true;
                n.MasteryId = "cat:pov:plan-aftershock";
                n.Options =
                [
                    new() { Name = "Shifted Aftershock", Id = "o1635", Icon = "v2m:plan-aftershock-m-e51e825d", Mods = [new Mod(Stat.MasteryAftershock1, 1)] },
                    new()
                    {
                        Name = "Gathered Rumble",
                        Id = "o1636",
                        Icon = "v2m:plan-aftershock-m-7ac764cc",
                        Mods =
                        [
                            new Mod(Stat.AreaPct, -0.10f, true) { Overs = [Subject.Aftershock] },
                            new Mod(Stat.AilmentBuildPct, 0.25f)
                            {
                                Form = Form.Inc,
                                Overs = [Subject.Aftershock, Subject.Staggering],
                            },
                        ],
                    },
                    new()
                    {
                        Name = "Отзвук слэма",
                        Id = "o1637",
                        Icon = "v2m:newtry-AftershockChance",
                        Mods = [new Mod(Stat.AftershockChance, 0.16f) { Form = Form.Flat, Overs = [Subject.Slam] }],
                    },
                    new()
                    {
                        Name = "Эхо пролома",
                        Id = "o1638",
                        Icon = "v2m:newtry-EchoOfTheBreach",
                        Extra = "Атака вызывает афтершок, если после её попадания броня цели полностью разрушена. Удар, который доломил броню, тоже подходит. Одна атака создаёт не более одного исходного афтершока, независимо от числа целей, снарядов и попаданий.",
                        Mods = [new Mod(Stat.AftershockChance, 1f) { Form = Form.Flat, Gates = [Gate.On(Trigger.Hit, 3)], Overs = [Subject.Attack, Subject.VsArmourBroken] }],
                    },
                ];
            }
            {
                // Empty notable node. Its position (2240, -1810) is Enemy's Temple's (-2240,
                // -1810) with x negated.
                var n = Tree.AddNode("own10487", "", NodeSize.Notable, Branch.Wind, new Vector2(2240f, -1810f), Array.Empty<(Stat, float)>());
                n.Extra = null;
                n.Icon = null;
                n.Category = "";
            }
            {
                // Overs names Ring alone, with no Prefixes or Suffixes subject, at 0.08 Inc
                // against the 0.03 on each small ring node.
                var m = new Mod(Stat.EquipmentAffixEffectPct, 0.08f);
                m.Form = Form.Inc;
                m.Overs = [Subject.Ring];
                var n = Tree.AddNode("own10488", "Polished Bands", NodeSize.Notable, Branch.Wind, new Vector2(448f, 2845f), new List<Mod> { m });
                n.Extra = null;
                n.Icon = "v2m:newtry-ring-polished-bands";
                n.Category = "Rings";
                n.TopicTerms = ["Rings", "Кольца", "ring affixes", "аффиксы колец"];
            }
            {
                // Repeats own10459's two mods exactly, AttackSpeedPct 0.02 and CritChance 0.12 Inc
                // over Clubs, at a separate position (-2470, -1590) with its own id.
                var m0 = new Mod(Stat.AttackSpeedPct, 0.02f);
                m0.Overs = [Subject.Clubs];
                var m1 = new Mod(Stat.CritChance, 0.12f);
                m1.Form = Form.Inc;
                m1.Overs = [Subject.Clubs];
                var n = Tree.AddNode("own10489", "Clubs", NodeSize.Small, Branch.Defence, new Vector2(-2470f, -1590f), new List<Mod> { m0, m1 });
                n.Extra = null;
                n.Icon = "v2:weapon-clubs";
                n.Category = "Clubs";
                n.TopicTerms = ["Clubs", "Дубины", "club", "with clubs"];
            }
        }
    }
}
