/*
 * Builds one slice of the passive tree. Nodes79 adds forty nodes, own12642 through own12681, each
 * in its own brace block, by calling Tree.AddNode and then writing display fields on the Node it
 * returns. Every block follows the same order: declare the id, display name, size, branch and
 * position; optionally build a list of Mod values; call AddNode; then set Extra, Icon, Category
 * and, where present, Tags, TopicTerms and mastery data. Nodes with no stats use the five-argument
 * AddNode overload. Positions mostly come in left–right mirror pairs, such as (-2484, 3478) and
 * (2484, 3478), so moving one node on one side leaves the pair uneven unless its partner moves
 * too.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Runs straight through with no loops or branches, so the result depends only on the order
        /// and content of the AddNode calls and the writes that follow each one. Every literal id
        /// in this method is distinct and ascends by one from own12642 to own12681. This method
        /// does not check for duplicate ids itself.
        /// </summary>
        private static void Nodes79()
        {
            {
                // Each node sits in its own brace block so the locals id, dn, s, b, pos, mods and
                // node can be redeclared with the same names in the next block. Without the
                // braces, every later declaration would be a compile error for reusing a name in
                // the same scope.
                string id = "own12642";
                string dn = ("Weapon Oils");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(1630, -3870);
                // This single Mod sets only Overs. Its Form keeps whatever value the Mod type
                // leaves by default, unlike most mods below, which set Form explicitly.
                var mods = new List<Mod>
                {
                    new Mod(Stat.DurationPct, 0.08f)
                    {
                        // Overs takes an array, so one mod can name several subjects. The Bombs
                        // node below lists Bombs and Ailment in one mod.
                        Overs = new[] { Subject.AppliedOil },
                    },
                };
                // The mods list must exist before this call because AddNode takes it as an
                // argument. The Node returned here is the object the following block writes to, so
                // every property assignment depends on this call coming first.
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    // Extra is set to null on every node in this method, including the ones
                    // without mods. Only the NodeOption entries inside True Infusion carry Extra
                    // text.
                    node.Extra = null;
                    // Node icons in this method use the "v2:" prefix. The option icons under True
                    // Infusion use "v2m:" instead.
                    node.Icon = "v2:oils";
                    node.Category = ("Weapon Oils");
// TopicTerms starts with the Category text, then the same heading in Russian, then lowercase
// subject words. Every node sharing a Category repeats the same first two entries, so rewording a
// category means editing each of its nodes.
node.TopicTerms = new List<string> {
                        ("Weapon Oils"),
                        ("Оружейные масла"),
                        "applied oil",
                    };
                }
            }
            {
                string id = "own12643";
                string dn = ("Bombs");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Blood;
                Vector2 pos = new Vector2(2537, 3347);
                // This mod sets Form.Inc and names two subjects, Bombs and Ailment, in one Overs
                // array rather than using two separate mods.
                var mods = new List<Mod>
                {
                    new Mod(Stat.AilmentBuildPct, 0.16f)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Bombs, Subject.Ailment },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:bombs";
                    node.Category = ("Bombs");
// Besides the usual Bombs terms, this list adds "ailment" and its Russian counterpart, matching
// the second subject in Overs. The other Bombs nodes stop after "with bombs".
node.TopicTerms = new List<string> {
                        ("Bombs"),
                        ("Бомбы"),
                        "bomb",
                        "with bombs",
                        "ailment",
                        "недуг",
                    };
                }
            }
            {
                // The display name differs from the Category, "Ally Links", which is shared with
                // Shieldbrother's Strength on the Ward branch. This node sits on Steel.
                string id = "own12644";
                string dn = ("Forging the Link");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Steel;
                Vector2 pos = new Vector2(-4167, 523);
                // The only mod has no Overs array, so it names no subject; Form is set to Flat.
                var mods = new List<Mod>
                {
                    new Mod(Stat.LinkGraceSeconds, 0.5f)
                    {
                        Form = Form.Flat,
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:link";
                    node.Category = ("Ally Links");
// Only the two category entries appear here, with no lowercase subject words, because the mod has
// no Overs to echo.
node.TopicTerms = new List<string> {
                        ("Ally Links"),
                        ("Связи с союзниками"),
                    };
                }
            }
            {
                // This is the one Notable-size node in this method. It mirrors True Infusion,
                // own12648, at (1770, -3890).
                string id = "own12645";
                string dn = ("Rest Beneath the Rafters");
                NodeSize s = NodeSize.Notable;
                Branch b = Branch.Flesh;
                Vector2 pos = new Vector2(-1770, -3890);
                // From and Per appear on no other mod in this method. How they combine with the
                // 0.01875 value is decided wherever Mod is evaluated, not in this block.
                var mods = new List<Mod>
                {
                    new Mod(Stat.EvasionRatingPct, 0.01875f)
                    {
                        Form = Form.Inc,
                        From = AffixSource.Comfort,
                        Per = 10,
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:comfort";
                    node.Category = ("Comfort and Rest");
                    // Tags holds a single Russian entry. Fateful Shard's Tags is lowercase
                    // English, and the Polearms node mixes both languages, so Tags entries here
                    // follow no single language.
                    node.Tags = new List<string> { ("Комфорт") };
node.TopicTerms = new List<string> {
                        ("Comfort and Rest"),
                        ("Комфорт и отдых"),
                        "comfort",
                    };
                }
            }
            {
                // Mirrors Shieldbrother's Strength at (-4254, 412) across the vertical axis,
                // although the two sit on different branches, Blood and Ward.
                string id = "own12646";
                string dn = ("True Fuse");
                NodeSize s = NodeSize.Medium;
                Branch b = Branch.Blood;
                Vector2 pos = new Vector2(4254, 412);
                // Both mods target Bombs but use different Forms: the crit chance mod is Inc and
                // the crit damage mod is Flat. They stay separate Mod entries because each carries
                // its own Form.
                var mods = new List<Mod>
                {
                    new Mod(Stat.CritChance, 0.30f)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Bombs },
                    },
                    new Mod(Stat.CritDamagePct, 0.20f)
                    {
                        Form = Form.Flat,
                        Overs = new[] { Subject.Bombs },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:bombs";
                    node.Category = ("Bombs");
node.TopicTerms = new List<string> {
                        ("Bombs"),
                        ("Бомбы"),
                        "bomb",
                        "with bombs",
                    };
                }
            }
            {
                // Mirrors Fateful Shard at (2484, 3478). Both carry the same CritDamagePct Flat
                // 0.20 mod, but this one targets Scepters instead of Bombs.
                string id = "own12647";
                string dn = ("Seal of Sentence");
                NodeSize s = NodeSize.Medium;
                Branch b = Branch.Ward;
                Vector2 pos = new Vector2(-2484, 3478);
                var mods = new List<Mod>
                {
                    new Mod(Stat.CritDamagePct, 0.20f)
                    {
                        Form = Form.Flat,
                        Overs = new[] { Subject.Scepters },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    // The icon key spells "sceptres", while Category and TopicTerms spell
                    // "Scepters". The key and the category text are separate strings and are not
                    // interchangeable.
                    node.Icon = "v2:weapon-sceptres";
                    node.Category = ("Scepters");
node.TopicTerms = new List<string> {
                        ("Scepters"),
                        ("Скипетры"),
                        "scepter",
                        "with scepters",
                    };
                }
            }
            {
                // Combines two stat mods with a set of three selectable options, making it the
                // richest block in this method.
                string id = "own12648";
                string dn = ("True Infusion");
                NodeSize s = NodeSize.Medium;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(1770, -3890);
                // Neither mod sets Form. Both target AppliedOil, the same subject as the small
                // Weapon Oils node own12642.
                var mods = new List<Mod>
                {
                    new Mod(Stat.PotencyPct, 0.15f)
                    {
                        Overs = new[] { Subject.AppliedOil },
                    },
                    new Mod(Stat.DurationPct, 0.20f)
                    {
                        Overs = new[] { Subject.AppliedOil },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:oils";
                    node.Category = ("Weapon Oils");
node.TopicTerms = new List<string> {
                        ("Weapon Oils"),
                        ("Оружейные масла"),
                        "applied oil",
                    };
                    // MasteryNotable, MasteryId and Options are set together only on this node.
                    // Fateful Shard sets MasteryNotable alone and leaves MasteryId and Options as
                    // Node's defaults.
                    node.MasteryNotable = true;
                    node.MasteryId = "cat:pov:plan-oils";
                    // Three options, ids o1610 to o1612. Each has a name, an icon, Broken set to
                    // false, a one-sentence Extra and exactly one Mod with value 1. The third icon
                    // key is the second one with "-fists" appended.
                    node.Options = new List<NodeOption>
                    {
                        new NodeOption
                        {
                            // Option mods are built with the two-argument Mod constructor only.
                            // None of them sets Form or Overs.
                            Name = "Oil on the Move",
                            Id = "o1610",
                            Icon = "v2m:plan-oils-m-203cef75",
                            Broken = false,
                            Extra = "You can apply weapon oils while moving.",
                            Mods = new List<Mod>
                            {
                                new Mod(Stat.OilOnMove, 1),
                            },
                        },
                        new NodeOption
                        {
                            Name = "Oiled Clubs",
                            Id = "o1611",
                            Icon = "v2m:plan-oils-m-24b3378a",
                            Broken = false,
                            Extra = "Weapon oils can be applied to clubs.",
                            Mods = new List<Mod>
                            {
                                new Mod(Stat.OilOnClubs, 1),
                            },
                        },
                        new NodeOption
                        {
                            Name = "Oiled Fists",
                            Id = "o1612",
                            Icon = "v2m:plan-oils-m-24b3378a-fists",
                            Broken = false,
                            Extra = "Weapon oils can be applied to fists.",
                            Mods = new List<Mod>
                            {
                                new Mod(Stat.OilOnFists, 1),
                            },
                        },
                    };
                }
            }
            {
                // Sits at (2484, 3478), mirroring Seal of Sentence. It has the same single mod as
                // that node apart from the subject.
                string id = "own12649";
                string dn = ("Fateful Shard");
                NodeSize s = NodeSize.Medium;
                Branch b = Branch.Blood;
                Vector2 pos = new Vector2(2484, 3478);
                var mods = new List<Mod>
                {
                    new Mod(Stat.CritDamagePct, 0.20f)
                    {
                        Form = Form.Flat,
                        Overs = new[] { Subject.Bombs },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:bombs";
                    node.Category = ("Bombs");
                    // This is the only Bombs node in this method with Tags. Its lowercase entry
                    // matches neither the Category casing nor the Russian Tags used elsewhere.
                    node.Tags = new List<string> { "bombs" };
node.TopicTerms = new List<string> {
                        ("Bombs"),
                        ("Бомбы"),
                        "bomb",
                        "with bombs",
                    };
                    // Unlike True Infusion, this node sets MasteryNotable without a MasteryId or
                    // Options list.
                    node.MasteryNotable = true;
                }
            }
            {
                // Sits at (-4254, 412), mirroring True Fuse on the Blood branch.
                string id = "own12650";
                string dn = ("Shieldbrother's Strength");
                NodeSize s = NodeSize.Medium;
                Branch b = Branch.Ward;
                Vector2 pos = new Vector2(-4254, 412);
                // A Flat mod whose Overs names OfStamina. The matching lowercase "stamina" entry
                // is the third TopicTerms item.
                var mods = new List<Mod>
                {
                    new Mod(Stat.LinkRegenTransferPct, 0.05f)
                    {
                        Form = Form.Flat,
                        Overs = new[] { Subject.OfStamina },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:link";
                    node.Category = ("Ally Links");
node.TopicTerms = new List<string> {
                        ("Ally Links"),
                        ("Связи с союзниками"),
                        ("stamina"),
                    };
                }
            }
            {
                // Mirrors Ailment Build-up Resistance at (770, -3910). It has no mods and uses the
                // five-argument AddNode overload.
                string id = "own12651";
                string dn = ("");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Flesh;
                Vector2 pos = new Vector2(-770, -3910);
                Node node = Tree.AddNode(id, dn, s, b, pos);
                {
                    node.Extra = null;
                    node.Icon = null;
                    // Category is an empty string here, not null as on the other mod-less nodes. A
                    // null check treats the two differently.
                    node.Category = ("");
                }
            }
            {
                // The display name is the id itself, there are no mods, and Icon and Category are
                // null. Ten nodes in this method have this shape. All ten are on the Toil branch
                // at positive x, and each mirrors a named node at the same negative x.
                string id = "own12652";
                string dn = ("own12652");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                // Mirrors Ailment Resistance and Cleansing at (-3771, 1288).
                Vector2 pos = new Vector2(3771, 1288);
                Node node = Tree.AddNode(id, dn, s, b, pos);
                {
                    node.Extra = null;
                    node.Icon = null;
                    node.Category = null;
                }
            }
            {
                // Sits at (-3001, 2622); its mirror is own12655.
                string id = "own12653";
                string dn = ("Meads");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Ward;
                Vector2 pos = new Vector2(-3001, 2622);
                // Overs names Mead with no Form set. TopicTerms uses "fermented mead" rather than
                // the bare subject word.
                var mods = new List<Mod>
                {
                    new Mod(Stat.ConsumedBrewEffectPct, 0.06f)
                    {
                        Overs = new[] { Subject.Mead },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:mead";
                    node.Category = ("Meads");
node.TopicTerms = new List<string> {
                        ("Meads"),
                        ("Медовухи"),
                        "fermented mead",
                    };
                }
            }
            {
                // The display name differs from the Category, "Ailment Resistance", which it
                // shares with own12656. It mirrors own12651 at (-770, -3910).
                string id = "own12654";
                string dn = ("Ailment Build-up Resistance");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(770, -3910);
                // The same stat, value and Form as own12656's mod, except that this one narrows it
                // with Overs to Poisoning. "poisoning" is echoed in TopicTerms.
                var mods = new List<Mod>
                {
                    new Mod(Stat.AilmentResistPct, 0.04f)
                    {
                        Form = Form.Flat,
                        Overs = new[] { Subject.Poisoning },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    // The icon differs from own12656's, "v2:ailment-res", although both nodes
                    // share a Category.
                    node.Icon = "v2:poison-defence";
                    node.Category = ("Ailment Resistance");
node.TopicTerms = new List<string> {
                        ("Ailment Resistance"),
                        ("Сопротивление недугам"),
                        "poisoning",
                    };
                }
            }
            {
                // Mirrors Meads at (-3001, 2622).
                string id = "own12655";
                string dn = ("own12655");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(3001, 2622);
                Node node = Tree.AddNode(id, dn, s, b, pos);
                {
                    node.Extra = null;
                    node.Icon = null;
                    node.Category = null;
                }
            }
            {
                // Sits on Steel at (-3771, 1288), mirrored by own12652.
                string id = "own12656";
                string dn = ("Ailment Resistance and Cleansing");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Steel;
                Vector2 pos = new Vector2(-3771, 1288);
                // No Overs, so this resistance mod names no subject, unlike the Poisoning-only mod
                // on own12654.
                var mods = new List<Mod>
                {
                    new Mod(Stat.AilmentResistPct, 0.04f)
                    {
                        Form = Form.Flat,
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:ailment-res";
                    node.Category = ("Ailment Resistance");
node.TopicTerms = new List<string> {
                        ("Ailment Resistance"),
                        ("Сопротивление недугам"),
                    };
                }
            }
            {
                // Begins a run of six blocks that repeats four times, from own12657 to own12680:
                // Crossbows, a mod-less Toil node, Polearms, Weight of Steel, another mod-less
                // Toil node, Sceptres. Each Crossbows node mirrors the Weight of Steel node three
                // ids later, here (830, -3780).
                string id = "own12657";
                string dn = ("Crossbows");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(-830, -3780);
                // KnockbackPct with no Form, over Bolt. Crossbow's Press uses the same stat and
                // subject but sets Form.Inc, so the two mods differ in more than value.
                var mods = new List<Mod>
                {
                    new Mod(Stat.KnockbackPct, 0.04f)
                    {
                        Overs = new[] { Subject.Bolt },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:weapon-crossbows";
                    node.Category = ("Crossbows");
// Uses "bolt" only, without "crossbow"; only Crossbow's Press adds the weapon words to TopicTerms.
node.TopicTerms = new List<string> {
                        ("Crossbows"),
                        ("Арбалеты"),
                        "bolt",
                    };
                }
            }
            {
                // Mirrors Sceptres own12662 at (-3689, 1171).
                string id = "own12658";
                string dn = ("own12658");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(3689, 1171);
                Node node = Tree.AddNode(id, dn, s, b, pos);
                {
                    node.Extra = null;
                    node.Icon = null;
                    node.Category = null;
                }
            }
            {
                // Mirrors own12661 at (2859, 2609).
                string id = "own12659";
                string dn = ("Polearms");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Ward;
                Vector2 pos = new Vector2(-2859, 2609);
                // AttackSpeedPct 0.02 with Form.Inc over Polearms. The Sceptres nodes use the same
                // stat and value but leave Form unset.
                var mods = new List<Mod>
                {
                    new Mod(Stat.AttackSpeedPct, 0.02f)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Polearms },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:weapon-polearms";
                    node.Category = ("Polearms");
                    // Of the four Polearms nodes, only this one sets Tags; its three entries mix
                    // English and Russian. The others leave Tags as Node's default.
                    node.Tags = new List<string> { ("Древковое оружие"), ("Polearms"), ("Скорость") };
node.TopicTerms = new List<string> {
                        ("Polearms"),
                        ("Древковое оружие"),
                        "polearm",
                        "with polearms",
                    };
                }
            }
            {
                // Mirrors Crossbows own12657 at (-830, -3780), though it has a different stat,
                // subject and icon.
                string id = "own12660";
                string dn = ("Weight of Steel");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(830, -3780);
                // One Inc mod with two subjects, Attack and Blunt.
                var mods = new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.08f)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Attack, Subject.Blunt },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:physical-blunt";
                    node.Category = ("Blunt Damage");
// "current armour" is the one term here with no matching Overs subject; every other lowercase term
// echoes Attack or Blunt.
node.TopicTerms = new List<string> {
                        ("Blunt Damage"),
                        ("Дробящий урон"),
                        "attack",
                        "with attacks",
                        "blunt",
                        "current armour",
                    };
                }
            }
            {
                // Mirrors Polearms own12659 at (-2859, 2609).
                string id = "own12661";
                string dn = ("own12661");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(2859, 2609);
                Node node = Tree.AddNode(id, dn, s, b, pos);
                {
                    node.Extra = null;
                    node.Icon = null;
                    node.Category = null;
                }
            }
            {
                // The display name spells "Sceptres", while Category spells "Scepters", as on Seal
                // of Sentence. Mirrored by own12658 at (3689, 1171).
                string id = "own12662";
                string dn = ("Sceptres");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Ward;
                Vector2 pos = new Vector2(-3689, 1171);
                // The mod sets only Overs, so its Form keeps the Mod default. The Polearms mod of
                // equal value sets Form.Inc.
                var mods = new List<Mod>
                {
                    new Mod(Stat.AttackSpeedPct, 0.02f)
                    {
                        Overs = new[] { Subject.Scepters },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:weapon-sceptres";
                    node.Category = ("Scepters");
node.TopicTerms = new List<string> {
                        ("Scepters"),
                        ("Скипетры"),
                        "scepter",
                        "with scepters",
                    };
                }
            }
            {
                // Second Crossbows node, mirrored by Weight of Steel own12666 at (910, -3710).
                string id = "own12663";
                string dn = ("Crossbows");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(-910, -3710);
                var mods = new List<Mod>
                {
                    new Mod(Stat.KnockbackPct, 0.04f)
                    {
                        Overs = new[] { Subject.Bolt },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:weapon-crossbows";
                    node.Category = ("Crossbows");
node.TopicTerms = new List<string> {
                        ("Crossbows"),
                        ("Арбалеты"),
                        "bolt",
                    };
                }
            }
            {
                // Mirrors Sceptres own12668 at (-3668, 1067).
                string id = "own12664";
                string dn = ("own12664");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(3668, 1067);
                Node node = Tree.AddNode(id, dn, s, b, pos);
                {
                    node.Extra = null;
                    node.Icon = null;
                    node.Category = null;
                }
            }
            {
                // Second Polearms node, at (-2758, 2643), mirrored by own12667. It sets no Tags,
                // unlike own12659.
                string id = "own12665";
                string dn = ("Polearms");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Ward;
                Vector2 pos = new Vector2(-2758, 2643);
                var mods = new List<Mod>
                {
                    new Mod(Stat.AttackSpeedPct, 0.02f)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Polearms },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:weapon-polearms";
                    node.Category = ("Polearms");
node.TopicTerms = new List<string> {
                        ("Polearms"),
                        ("Древковое оружие"),
                        "polearm",
                        "with polearms",
                    };
                }
            }
            {
                // Mirrors Crossbows own12663 at (-910, -3710). Its mod and TopicTerms match
                // own12660 entry for entry.
                string id = "own12666";
                string dn = ("Weight of Steel");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(910, -3710);
                var mods = new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.08f)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Attack, Subject.Blunt },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:physical-blunt";
                    node.Category = ("Blunt Damage");
node.TopicTerms = new List<string> {
                        ("Blunt Damage"),
                        ("Дробящий урон"),
                        "attack",
                        "with attacks",
                        "blunt",
                        "current armour",
                    };
                }
            }
            {
                // Mirrors Polearms own12665 at (-2758, 2643).
                string id = "own12667";
                string dn = ("own12667");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(2758, 2643);
                Node node = Tree.AddNode(id, dn, s, b, pos);
                {
                    node.Extra = null;
                    node.Icon = null;
                    node.Category = null;
                }
            }
            {
                // Second Sceptres node, at (-3668, 1067), mirrored by own12664.
                string id = "own12668";
                string dn = ("Sceptres");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Ward;
                Vector2 pos = new Vector2(-3668, 1067);
                var mods = new List<Mod>
                {
                    new Mod(Stat.AttackSpeedPct, 0.02f)
                    {
                        Overs = new[] { Subject.Scepters },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:weapon-sceptres";
                    node.Category = ("Scepters");
node.TopicTerms = new List<string> {
                        ("Scepters"),
                        ("Скипетры"),
                        "scepter",
                        "with scepters",
                    };
                }
            }
            {
                // Third Crossbows node, mirrored by Weight of Steel own12672 at (1030, -3740).
                string id = "own12669";
                string dn = ("Crossbows");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(-1030, -3740);
                var mods = new List<Mod>
                {
                    new Mod(Stat.KnockbackPct, 0.04f)
                    {
                        Overs = new[] { Subject.Bolt },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:weapon-crossbows";
                    node.Category = ("Crossbows");
node.TopicTerms = new List<string> {
                        ("Crossbows"),
                        ("Арбалеты"),
                        "bolt",
                    };
                }
            }
            {
                // Mirrors Sceptres own12674 at (-3754, 978).
                string id = "own12670";
                string dn = ("own12670");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(3754, 978);
                Node node = Tree.AddNode(id, dn, s, b, pos);
                {
                    node.Extra = null;
                    node.Icon = null;
                    node.Category = null;
                }
            }
            {
                // Third Polearms node, at (-2724, 2762), mirrored by own12673.
                string id = "own12671";
                string dn = ("Polearms");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Ward;
                Vector2 pos = new Vector2(-2724, 2762);
                var mods = new List<Mod>
                {
                    new Mod(Stat.AttackSpeedPct, 0.02f)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Polearms },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:weapon-polearms";
                    node.Category = ("Polearms");
node.TopicTerms = new List<string> {
                        ("Polearms"),
                        ("Древковое оружие"),
                        "polearm",
                        "with polearms",
                    };
                }
            }
            {
                // Mirrors Crossbows own12669 at (-1030, -3740).
                string id = "own12672";
                string dn = ("Weight of Steel");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(1030, -3740);
                var mods = new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.08f)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Attack, Subject.Blunt },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:physical-blunt";
                    node.Category = ("Blunt Damage");
node.TopicTerms = new List<string> {
                        ("Blunt Damage"),
                        ("Дробящий урон"),
                        "attack",
                        "with attacks",
                        "blunt",
                        "current armour",
                    };
                }
            }
            {
                // Mirrors Polearms own12671 at (-2724, 2762).
                string id = "own12673";
                string dn = ("own12673");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(2724, 2762);
                Node node = Tree.AddNode(id, dn, s, b, pos);
                {
                    node.Extra = null;
                    node.Icon = null;
                    node.Category = null;
                }
            }
            {
                // Third Sceptres node, at (-3754, 978), mirrored by own12670.
                string id = "own12674";
                string dn = ("Sceptres");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Ward;
                Vector2 pos = new Vector2(-3754, 978);
                var mods = new List<Mod>
                {
                    new Mod(Stat.AttackSpeedPct, 0.02f)
                    {
                        Overs = new[] { Subject.Scepters },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:weapon-sceptres";
                    node.Category = ("Scepters");
node.TopicTerms = new List<string> {
                        ("Scepters"),
                        ("Скипетры"),
                        "scepter",
                        "with scepters",
                    };
                }
            }
            {
                // Fourth and last Crossbows node in the repeating run, mirrored by Weight of Steel
                // own12678 at (1060, -3840).
                string id = "own12675";
                string dn = ("Crossbows");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(-1060, -3840);
                var mods = new List<Mod>
                {
                    new Mod(Stat.KnockbackPct, 0.04f)
                    {
                        Overs = new[] { Subject.Bolt },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:weapon-crossbows";
                    node.Category = ("Crossbows");
node.TopicTerms = new List<string> {
                        ("Crossbows"),
                        ("Арбалеты"),
                        "bolt",
                    };
                }
            }
            {
                // Mirrors Sceptres own12680 at (-3856, 1002).
                string id = "own12676";
                string dn = ("own12676");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(3856, 1002);
                Node node = Tree.AddNode(id, dn, s, b, pos);
                {
                    node.Extra = null;
                    node.Icon = null;
                    node.Category = null;
                }
            }
            {
                // Fourth Polearms node, at (-2796, 2838), mirrored by own12679.
                string id = "own12677";
                string dn = ("Polearms");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Ward;
                Vector2 pos = new Vector2(-2796, 2838);
                var mods = new List<Mod>
                {
                    new Mod(Stat.AttackSpeedPct, 0.02f)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Polearms },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:weapon-polearms";
                    node.Category = ("Polearms");
node.TopicTerms = new List<string> {
                        ("Polearms"),
                        ("Древковое оружие"),
                        "polearm",
                        "with polearms",
                    };
                }
            }
            {
                // Mirrors Crossbows own12675 at (-1060, -3840) and closes the last Weight of Steel
                // group.
                string id = "own12678";
                string dn = ("Weight of Steel");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(1060, -3840);
                var mods = new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.08f)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Attack, Subject.Blunt },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:physical-blunt";
                    node.Category = ("Blunt Damage");
node.TopicTerms = new List<string> {
                        ("Blunt Damage"),
                        ("Дробящий урон"),
                        "attack",
                        "with attacks",
                        "blunt",
                        "current armour",
                    };
                }
            }
            {
                // Mirrors Polearms own12677 at (-2796, 2838).
                string id = "own12679";
                string dn = ("own12679");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(2796, 2838);
                Node node = Tree.AddNode(id, dn, s, b, pos);
                {
                    node.Extra = null;
                    node.Icon = null;
                    node.Category = null;
                }
            }
            {
                // Last Sceptres node and last block of the repeating run, at (-3856, 1002),
                // mirrored by own12676.
                string id = "own12680";
                string dn = ("Sceptres");
                NodeSize s = NodeSize.Small;
                Branch b = Branch.Ward;
                Vector2 pos = new Vector2(-3856, 1002);
                var mods = new List<Mod>
                {
                    new Mod(Stat.AttackSpeedPct, 0.02f)
                    {
                        Overs = new[] { Subject.Scepters },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:weapon-sceptres";
                    node.Category = ("Scepters");
node.TopicTerms = new List<string> {
                        ("Scepters"),
                        ("Скипетры"),
                        "scepter",
                        "with scepters",
                    };
                }
            }
            {
                // The Medium Crossbows node, sitting among the four small Crossbows nodes on the
                // Toil branch. No node in this method sits at its mirror position (990, -3930).
                string id = "own12681";
                string dn = ("Crossbow's Press");
                NodeSize s = NodeSize.Medium;
                Branch b = Branch.Toil;
                Vector2 pos = new Vector2(-990, -3930);
                // Two Inc mods with different subjects: reload speed over Crossbows and knockback
                // over Bolt. Its knockback value of 0.10 is larger than the 0.04 on each small
                // Crossbows node, and it sets Form.Inc, which they do not.
                var mods = new List<Mod>
                {
                    new Mod(Stat.ReloadSpeedPct, 0.10f)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Crossbows },
                    },
                    new Mod(Stat.KnockbackPct, 0.10f)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Bolt },
                    },
                };
                Node node = Tree.AddNode(id, dn, s, b, pos, mods);
                {
                    node.Extra = null;
                    node.Icon = "v2:weapon-crossbows";
                    node.Category = ("Crossbows");
// Unlike the small Crossbows nodes, this list adds "crossbow" and "with crossbows", matching the
// Crossbows subject that only this node's mods name.
node.TopicTerms = new List<string> {
                        ("Crossbows"),
                        ("Арбалеты"),
                        "crossbow",
                        "with crossbows",
                        "bolt",
                    };
                }
            }
        }
    }
}
