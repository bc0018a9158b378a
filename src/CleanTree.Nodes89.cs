/*
 * Registers one batch of passive-tree nodes through Tree.AddNode, then fills in each returned
 * node's display and search fields right after it is created. Nodes are added in repeating groups
 * of a War, an Agi and an Eitr node, with ids rising by two inside a group; the last group holds
 * only a War node. Each node gets its stat mods when it is created. Some notables are also flagged
 * MasteryNotable and given a MasteryId and a list of NodeOption choices. A few War nodes are
 * created from an empty tuple array and get a null icon and category.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no input and returns nothing; its only effect is the calls into Tree. Being
        /// private, it can run only from code inside CleanTree, and these nodes exist in Tree only
        /// after it has run.
        /// </summary>
        static void Nodes89()
        {
            // One variable is reused for every node, and each block of assignments applies to
            // whatever AddNode returned last. A property line moved above its AddNode call would
            // change the previous node instead.
            Node node;

            // First War slam node. Overs limits KnockbackPct to Subject.Slam. Form is not set
            // here, unlike the Eitr crit mods that set Form.Inc, so the mod keeps whatever Form
            // value Mod starts with.
            node = Tree.AddNode("own13058", "Slam Shockwave", NodeSize.Small, Branch.War, new Vector2(-2920, -2220), new List<Mod> { new Mod(Stat.KnockbackPct, 0.04f) { Overs = new [] { Subject.Slam } } });
            // Extra is assigned null on every node in this batch, including the empty ones.
            node.Extra = null;
            node.Icon = "v2:slam";
            node.Category = "Slams";
            // TopicTerms mix the English category, its Russian label and phrase forms such as
            // "with slams". The same list is repeated on every slam node, so a wording change must
            // be copied to each of them.
            node.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };

            node = Tree.AddNode("own13060", "Bows", NodeSize.Small, Branch.Agi, new Vector2(3383, -1419), new List<Mod> { new Mod(Stat.DrawSpeedPct, 0.04f) { Overs = new [] { Subject.Bows } } });
            node.Extra = null;
            node.Icon = "v2:bow";
            node.Category = "Bows";
            node.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows" };

            // Eitr nodes sit near x = 0 with positive y. War nodes lie at negative x and y, and
            // Agi nodes at positive x and negative y.
            node = Tree.AddNode("own13062", "Spells", NodeSize.Small, Branch.Eitr, new Vector2(-463, 3639), new List<Mod> { new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new [] { Subject.ElementalMagic } } });
            node.Extra = null;
            node.Icon = "v2:spell";
            node.Category = "Spells";
            node.TopicTerms = new List<string> { "Spells", "Заклинания", "elemental staff", "with elemental staves" };

            // Same name and mod as own13058. Only the id and the position (-2850, -2170 against
            // -2920, -2220) tell the two apart, so a lookup by name cannot pick one of them.
            node = Tree.AddNode("own13070", "Slam Shockwave", NodeSize.Small, Branch.War, new Vector2(-2850, -2170), new List<Mod> { new Mod(Stat.KnockbackPct, 0.04f) { Overs = new [] { Subject.Slam } } });
            node.Extra = null;
            node.Icon = "v2:slam";
            node.Category = "Slams";
            node.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };

            node = Tree.AddNode("own13072", "Bows", NodeSize.Small, Branch.Agi, new Vector2(3304, -1383), new List<Mod> { new Mod(Stat.DrawSpeedPct, 0.04f) { Overs = new [] { Subject.Bows } } });
            node.Extra = null;
            node.Icon = "v2:bow";
            node.Category = "Bows";
            node.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows" };

            // The second group repeats the first group's Agi and Eitr mods exactly, at slightly
            // shifted positions.
            node = Tree.AddNode("own13074", "Spells", NodeSize.Small, Branch.Eitr, new Vector2(-454, 3553), new List<Mod> { new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new [] { Subject.ElementalMagic } } });
            node.Extra = null;
            node.Icon = "v2:spell";
            node.Category = "Spells";
            node.TopicTerms = new List<string> { "Spells", "Заклинания", "elemental staff", "with elemental staves" };

            // War notable with two mods in one list, KnockbackPct 0.1 and AreaPct 0.1, both over
            // Slam. The small slam nodes around it each carry 0.04 of one of these stats.
            node = Tree.AddNode("own13082", "Giant's Resonance", NodeSize.Notable, Branch.War, new Vector2(-2740, -2150), new List<Mod>
            {
                new Mod(Stat.KnockbackPct, 0.1f) { Overs = new [] { Subject.Slam } },
                new Mod(Stat.AreaPct, 0.1f) { Overs = new [] { Subject.Slam } }
            });
            node.Extra = null;
            node.Icon = "v2:slam";
            node.Category = "Slams";
            node.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };

            // The negative CostPct of -0.05 over Subject.Draw is a reduction. The TopicTerms
            // extend the plain bow list with "bow draw" phrases that match that Draw mod.
            node = Tree.AddNode("own13084", "Bending Ash", NodeSize.Notable, Branch.Agi, new Vector2(3232, -1298), new List<Mod>
            {
                new Mod(Stat.DrawSpeedPct, 0.1f) { Overs = new [] { Subject.Bows } },
                new Mod(Stat.CostPct, -0.05f) { Overs = new [] { Subject.Draw } }
            });
            node.Extra = null;
            node.Icon = "v2:bow";
            node.Category = "Bows";
            node.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows", "bow draw", "when drawing a bow" };
            // Unlike own13082, this notable also gets a MasteryId and three NodeOptions. Each
            // option has its own Id, icon and mods, and all three set Broken to false and Extra to
            // null.
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:newtry-draw";
            // Two options carry a single marker stat at 1. Charged Volley instead adds
            // ExtraProjectiles 1 as Form.Flat, limited by two subjects at once, Bows and
            // ChargedAttack.
            node.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Зависнуть на тетиве", Id = "o2090", Icon = "v2m:v2-hover", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.DrawHover, 1f) } },
                new NodeOption { Name = "Сохранить натяжение", Id = "o2091", Icon = "v2m:newtry-DrawStoredAim", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.DrawStoredAim, 1f) } },
                new NodeOption { Name = "Charged Volley", Id = "o2438", Icon = "v2m:newtry-ChargedVolley", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.ExtraProjectiles, 1f) { Form = Form.Flat, Overs = new [] { Subject.Bows, Subject.ChargedAttack } } } },
            };

            node = Tree.AddNode("own13086", "Enchanter's Precision", NodeSize.Notable, Branch.Eitr, new Vector2(-492, 3448), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.3f) { Form = Form.Inc, Overs = new [] { Subject.ElementalMagic } },
                new Mod(Stat.CritDamagePct, 0.2f) { Form = Form.Flat, Overs = new [] { Subject.ElementalMagic } }
            });
            node.Extra = null;
            node.Icon = "v2:spell";
            node.Category = "Spells";
            node.TopicTerms = new List<string> { "Spells", "Заклинания", "elemental staff", "with elemental staves" };
            // Flagged MasteryNotable but given no MasteryId or Options in this method, unlike
            // own13084. Code reading these fields meets a mastery notable whose Options were not
            // assigned here.
            node.MasteryNotable = true;

            // From this group on, the War small nodes named Slam Shockwave carry AreaPct instead
            // of KnockbackPct.
            node = Tree.AddNode("own13094", "Slam Shockwave", NodeSize.Small, Branch.War, new Vector2(-2750, -2040), new List<Mod> { new Mod(Stat.AreaPct, 0.04f) { Overs = new [] { Subject.Slam } } });
            node.Extra = null;
            node.Icon = "v2:slam";
            node.Category = "Slams";
            node.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };

            // ProjectileSpeedPct sets Form.Inc, while the DrawSpeedPct bow mods above leave Form
            // unset.
            node = Tree.AddNode("own13096", "Bows", NodeSize.Small, Branch.Agi, new Vector2(3142, -1362), new List<Mod> { new Mod(Stat.ProjectileSpeedPct, 0.04f) { Form = Form.Inc, Overs = new [] { Subject.Bows } } });
            node.Extra = null;
            node.Icon = "v2:bow";
            node.Category = "Bows";
            node.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows" };

            // This CastSpeedPct mod sets Form.Inc but no Overs array at all, unlike the other Eitr
            // mods so far.
            node = Tree.AddNode("own13098", "Spell Rhythm", NodeSize.Small, Branch.Eitr, new Vector2(-392, 3402), new List<Mod> { new Mod(Stat.CastSpeedPct, 0.02f) { Form = Form.Inc } });
            node.Extra = null;
            node.Icon = "v2:spell";
            node.Category = "Spells";
            node.TopicTerms = new List<string> { "Spells", "Заклинания" };

            // The single mod sets From = AffixSource.FallHeight and Per = 5, so its 0.025 AreaPct
            // is tied to a fall-height source rather than given as a plain amount. The TopicTerms
            // add "fall height" and "FallHeight" to match.
            node = Tree.AddNode("own13106", "Stone Ripples", NodeSize.Notable, Branch.War, new Vector2(-2800, -1960), new List<Mod> { new Mod(Stat.AreaPct, 0.025f) { Overs = new [] { Subject.Slam }, From = AffixSource.FallHeight, Per = 5f } });
            node.Extra = null;
            node.Icon = "v2:slam";
            node.Category = "Slams";
            node.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams", "fall height", "FallHeight" };

            node = Tree.AddNode("own13108", "Feather in the Wind", NodeSize.Notable, Branch.Agi, new Vector2(3097, -1445), new List<Mod> { new Mod(Stat.ProjectileSpeedPct, 0.1f) { Form = Form.Inc, Overs = new [] { Subject.Bows } } });
            node.Extra = null;
            node.Icon = "v2:bow";
            node.Category = "Bows";
            node.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows" };

            node = Tree.AddNode("own13110", "Whisper Above the Runes", NodeSize.Notable, Branch.Eitr, new Vector2(-297, 3405), new List<Mod> { new Mod(Stat.CastSpeedPct, 0.05f) { Form = Form.Inc } });
            node.Extra = null;
            node.Icon = "v2:spell";
            node.Category = "Spells";
            node.TopicTerms = new List<string> { "Spells", "Заклинания" };
            // Starts the first of two notables that share MasteryId "cat:pov:newtry-cast".
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:newtry-cast";
            // These four options match those of own13134 in name, icon and mods. Every option Id
            // still differs (o2052, o2053, o2054 and o2456 here; o2081, o2082, o2083 and o2464
            // there), so each option Id belongs to exactly one node.
            node.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Заклинание подготавливает удар", Id = "o2052", Icon = "v2m:newtry-ChargeNextAttack-Cast", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.ChargeNextAttack, 1f) { Gates = new[]{Gate.On(Trigger.Cast, 0)} } } },
                new NodeOption { Name = "Опорный каст", Id = "o2053", Icon = "v2m:n-prism", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.SpellBlockAnchor, 1f) } },
                new NodeOption { Name = "Gather the Elements", Id = "o2054", Icon = "v2m:gather-the-elements", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.AbsorbGround, 1f) { Form = Form.Flat, Overs = new [] { Subject.Staves } } } },
                new NodeOption { Name = "Spell Echo", Id = "o2456", Icon = "v2m:newtry-SpellEcho", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.RepeatChance, 1f) { Form = Form.Flat, Overs = new [] { Subject.Staves, Subject.Cast, Subject.InfusedCast } }, new Mod(Stat.RepeatDelaySeconds, 0.2f) { Form = Form.Flat, Overs = new [] { Subject.Staves, Subject.Cast, Subject.InfusedCast } } } },
            };

            // Slams small node with CostPct -0.04 over Slam. The notable own13130 gives -0.1 of
            // the same stat behind a block gate.
            node = Tree.AddNode("own13118", "Slams", NodeSize.Small, Branch.War, new Vector2(-2800, -2220), new List<Mod> { new Mod(Stat.CostPct, -0.04f) { Overs = new [] { Subject.Slam } } });
            node.Extra = null;
            node.Icon = "v2:slam";
            node.Category = "Slams";
            node.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };

            node = Tree.AddNode("own13120", "Bows", NodeSize.Small, Branch.Agi, new Vector2(3323, -1315), new List<Mod> { new Mod(Stat.AccuracyPct, 0.04f) { Form = Form.Inc, Overs = new [] { Subject.Bows } } });
            node.Extra = null;
            node.Icon = "v2:bow";
            node.Category = "Bows";
            node.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows" };

            node = Tree.AddNode("own13122", "Spell Rhythm", NodeSize.Small, Branch.Eitr, new Vector2(-523, 3535), new List<Mod> { new Mod(Stat.CostPct, -0.04f) { Overs = new [] { Subject.Cast } } });
            node.Extra = null;
            node.Icon = "v2:spell";
            node.Category = "Spells";
            node.TopicTerms = new List<string> { "Spells", "Заклинания", "cast", "when casting" };

            // The gate Gate.On(Trigger.Block, 3) is set on the mod itself, so this cost reduction
            // carries a block trigger condition. Its TopicTerms add "on block".
            node = Tree.AddNode("own13130", "Earthquake Stance", NodeSize.Notable, Branch.War, new Vector2(-2860, -2290), new List<Mod> { new Mod(Stat.CostPct, -0.1f) { Gates = new[]{Gate.On(Trigger.Block, 3)}, Overs = new [] { Subject.Slam } } });
            node.Extra = null;
            node.Icon = "v2:slam";
            node.Category = "Slams";
            node.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams", "on block" };

            // AccuracyPct 0.1 and CritChance 0.3 both apply over Bows. The nearby small node
            // own13120 carries 0.04 of the accuracy stat.
            node = Tree.AddNode("own13132", "Gaze Through the Mist", NodeSize.Notable, Branch.Agi, new Vector2(3413, -1332), new List<Mod>
            {
                new Mod(Stat.AccuracyPct, 0.1f) { Form = Form.Inc, Overs = new [] { Subject.Bows } },
                new Mod(Stat.CritChance, 0.3f) { Form = Form.Inc, Overs = new [] { Subject.Bows } }
            });
            node.Extra = null;
            node.Icon = "v2:bow";
            node.Category = "Bows";
            node.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows" };

            // Mixes subjects: CastSpeedPct is over Spell and CostPct -0.05 is over Cast. Its
            // TopicTerms list both the spell phrases and the cast phrases.
            node = Tree.AddNode("own13134", "Flowing Incantation", NodeSize.Notable, Branch.Eitr, new Vector2(-553, 3622), new List<Mod>
            {
                new Mod(Stat.CastSpeedPct, 0.05f) { Overs = new [] { Subject.Spell } },
                new Mod(Stat.CostPct, -0.05f) { Overs = new [] { Subject.Cast } }
            });
            node.Extra = null;
            node.Icon = "v2:spell";
            node.Category = "Spells";
            node.TopicTerms = new List<string> { "Spells", "Заклинания", "spell", "with spells", "cast", "when casting" };
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:newtry-cast";
            node.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Заклинание подготавливает удар", Id = "o2081", Icon = "v2m:newtry-ChargeNextAttack-Cast", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.ChargeNextAttack, 1f) { Gates = new[]{Gate.On(Trigger.Cast, 0)} } } },
                new NodeOption { Name = "Опорный каст", Id = "o2082", Icon = "v2m:n-prism", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.SpellBlockAnchor, 1f) } },
                new NodeOption { Name = "Gather the Elements", Id = "o2083", Icon = "v2m:gather-the-elements", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.AbsorbGround, 1f) { Form = Form.Flat, Overs = new [] { Subject.Staves } } } },
                new NodeOption { Name = "Spell Echo", Id = "o2464", Icon = "v2m:newtry-SpellEcho", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.RepeatChance, 1f) { Form = Form.Flat, Overs = new [] { Subject.Staves, Subject.Cast, Subject.InfusedCast } }, new Mod(Stat.RepeatDelaySeconds, 0.2f) { Form = Form.Flat, Overs = new [] { Subject.Staves, Subject.Cast, Subject.InfusedCast } } } },
            };

            node = Tree.AddNode("own13142", "Slam Shockwave", NodeSize.Small, Branch.War, new Vector2(-2740, -2260), new List<Mod> { new Mod(Stat.AreaPct, 0.04f) { Overs = new [] { Subject.Slam } } });
            node.Extra = null;
            node.Icon = "v2:slam";
            node.Category = "Slams";
            node.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };

            // Bow Draw nodes keep the Bows category, but their TopicTerms use only the draw
            // phrases and leave out "bow" and "with bows".
            node = Tree.AddNode("own13144", "Bow Draw", NodeSize.Small, Branch.Agi, new Vector2(3327, -1243), new List<Mod> { new Mod(Stat.CostPct, -0.04f) { Overs = new [] { Subject.Draw } } });
            node.Extra = null;
            node.Icon = "v2:bow";
            node.Category = "Bows";
            node.TopicTerms = new List<string> { "Bows", "Луки", "bow draw", "when drawing a bow" };

            // CritDamagePct here uses Form.Flat, while CritChance in the same category uses
            // Form.Inc.
            node = Tree.AddNode("own13146", "Spells", NodeSize.Small, Branch.Eitr, new Vector2(-587, 3503), new List<Mod> { new Mod(Stat.CritDamagePct, 0.08f) { Form = Form.Flat, Overs = new [] { Subject.ElementalMagic } } });
            node.Extra = null;
            node.Icon = "v2:spell";
            node.Category = "Spells";
            node.TopicTerms = new List<string> { "Spells", "Заклинания", "elemental staff", "with elemental staves" };

            node = Tree.AddNode("own13154", "Slam Shockwave", NodeSize.Small, Branch.War, new Vector2(-2790, -2340), new List<Mod> { new Mod(Stat.AreaPct, 0.04f) { Overs = new [] { Subject.Slam } } });
            node.Extra = null;
            node.Icon = "v2:slam";
            node.Category = "Slams";
            node.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };

            node = Tree.AddNode("own13156", "Bow Draw", NodeSize.Small, Branch.Agi, new Vector2(3421, -1246), new List<Mod> { new Mod(Stat.CostPct, -0.04f) { Overs = new [] { Subject.Draw } } });
            node.Extra = null;
            node.Icon = "v2:bow";
            node.Category = "Bows";
            node.TopicTerms = new List<string> { "Bows", "Луки", "bow draw", "when drawing a bow" };

            node = Tree.AddNode("own13158", "Spells", NodeSize.Small, Branch.Eitr, new Vector2(-631, 3586), new List<Mod> { new Mod(Stat.CritDamagePct, 0.08f) { Form = Form.Flat, Overs = new [] { Subject.ElementalMagic } } });
            node.Extra = null;
            node.Icon = "v2:spell";
            node.Category = "Spells";
            node.TopicTerms = new List<string> { "Spells", "Заклинания", "elemental staff", "with elemental staves" };

            // Begins a new category. This is one of two nodes in the batch that set Tags, each a
            // one-item list with a Russian label.
            node = Tree.AddNode("own13166", "Lasting Wards", NodeSize.Small, Branch.War, new Vector2(-2600, -1560), new List<Mod> { new Mod(Stat.DurationPct, 0.06f) { Form = Form.Inc, Overs = new [] { Subject.Trinket } } });
            node.Extra = null;
            node.Icon = "v2:adrenaline";
            node.Category = "Adrenaline and Trinkets";
            node.Tags = new List<string> { "Долгое действие оберегов" };
            node.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };

            // A single Restore mod of 0.01 as Form.Flat carries a hit gate, two subjects, and From
            // = MissingHealth with Per = 100. Its seven TopicTerms cover each of these parts.
            node = Tree.AddNode("own13168", "Health and Recovery", NodeSize.Small, Branch.Agi, new Vector2(2651, -1472), new List<Mod> { new Mod(Stat.Restore, 0.01f) { Form = Form.Flat, Gates = new[]{Gate.On(Trigger.Hit, 0)}, Overs = new [] { Subject.ChargedAttack, Subject.OfHealth }, From = AffixSource.MissingHealth, Per = 100f } });
            node.Extra = null;
            node.Icon = "v2:health";
            node.Category = "Health";
            node.TopicTerms = new List<string> { "Health", "Здоровье", "charged attack", "with charged attacks", "health", "missing health", "on hit" };

            // Limit 1 as Form.Flat with no Overs. Tags is set here as on Lasting Wards.
            node = Tree.AddNode("own13170", "Skill Limit", NodeSize.Small, Branch.Eitr, new Vector2(-51, 3032), new List<Mod> { new Mod(Stat.Limit, 1f) { Form = Form.Flat } });
            node.Extra = null;
            node.Icon = "v2:skill-limit";
            node.Category = "Skill Limits";
            node.Tags = new List<string> { "Лимит умений" };
            node.TopicTerms = new List<string> { "Skill Limits", "Лимиты умений" };

            // Empty node. It is created with an empty (Stat, float) array, which selects a
            // different AddNode overload than the List<Mod> calls, and its id is repeated as its
            // name. Icon and Category are null and TopicTerms is left unassigned.
            node = Tree.AddNode("own13178", "own13178", NodeSize.Small, Branch.War, new Vector2(-2520, -1560), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            // Paired Weapons small nodes give DamagePct 0.06 over Paired. The notable own13204
            // raises this to 0.15 and adds AttackSpeedPct 0.05.
            node = Tree.AddNode("own13180", "Paired Weapons", NodeSize.Small, Branch.Agi, new Vector2(2611, -1402), new List<Mod> { new Mod(Stat.DamagePct, 0.06f) { Overs = new [] { Subject.Paired } } });
            node.Extra = null;
            node.Icon = "v2:dual";
            node.Category = "Dual Wielding";
            node.TopicTerms = new List<string> { "Dual Wielding", "Парное оружие", "dual-wielding", "with dual-wielded weapons" };

            // AilmentBuildPct 0.16 as Form.Inc over GroundEffect. The TopicTerms for this category
            // hold no Russian label.
            node = Tree.AddNode("own13182", "Ground Effects", NodeSize.Small, Branch.Eitr, new Vector2(-91, 2962), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new [] { Subject.GroundEffect } } });
            node.Extra = null;
            node.Icon = "v2:ground-effects";
            node.Category = "Ground Effects";
            node.TopicTerms = new List<string> { "Ground Effects", "ground-buildup", "Ground Effects" };

            node = Tree.AddNode("own13190", "own13190", NodeSize.Small, Branch.War, new Vector2(-2560, -1810), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            node = Tree.AddNode("own13192", "Paired Weapons", NodeSize.Small, Branch.Agi, new Vector2(2848, -1312), new List<Mod> { new Mod(Stat.DamagePct, 0.06f) { Overs = new [] { Subject.Paired } } });
            node.Extra = null;
            node.Icon = "v2:dual";
            node.Category = "Dual Wielding";
            node.TopicTerms = new List<string> { "Dual Wielding", "Парное оружие", "dual-wielding", "with dual-wielded weapons" };

            node = Tree.AddNode("own13194", "Ground Effects", NodeSize.Small, Branch.Eitr, new Vector2(-288, 3122), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new [] { Subject.GroundEffect } } });
            node.Extra = null;
            node.Icon = "v2:ground-effects";
            node.Category = "Ground Effects";
            node.TopicTerms = new List<string> { "Ground Effects", "ground-buildup", "Ground Effects" };

            // Empty notable with no mods and a null icon and category, yet MasteryNotable is true.
            // Code handling mastery notables meets one here with no mods, MasteryId or Options
            // set.
            node = Tree.AddNode("own13202", "own13202", NodeSize.Notable, Branch.War, new Vector2(-2470, -1920), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
            node.MasteryNotable = true;

            node = Tree.AddNode("own13204", "Two Hands of the Storm", NodeSize.Notable, Branch.Agi, new Vector2(2898, -1179), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.15f) { Overs = new [] { Subject.Paired } },
                new Mod(Stat.AttackSpeedPct, 0.05f) { Overs = new [] { Subject.Paired } }
            });
            node.Extra = null;
            node.Icon = "v2:dual";
            node.Category = "Dual Wielding";
            node.TopicTerms = new List<string> { "Dual Wielding", "Парное оружие", "dual-wielding", "with dual-wielded weapons" };
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:mastery-paired";
            // A single NodeOption, written on one line, adds FreeDualWield 1 as Form.Flat.
            node.Options = new List<NodeOption>{ new NodeOption { Name = "Свободная пара", Id = "o2075", Icon = "v2m:x1", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.FreeDualWield, 1f) { Form = Form.Flat } } } };

            // Pairs 0.4 build-up with 0.25 ailment effect, both Form.Inc over GroundEffect. Like
            // own13086, it is marked MasteryNotable without a MasteryId or Options.
            node = Tree.AddNode("own13206", "Unsettled Ground", NodeSize.Notable, Branch.Eitr, new Vector2(-428, 3099), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.4f) { Form = Form.Inc, Overs = new [] { Subject.GroundEffect } },
                new Mod(Stat.AilmentEffectPct, 0.25f) { Form = Form.Inc, Overs = new [] { Subject.GroundEffect } }
            });
            node.Extra = null;
            node.Icon = "v2:ground-effects";
            node.Category = "Ground Effects";
            node.TopicTerms = new List<string> { "Ground Effects", "ground-buildup", "Ground Effects" };
            node.MasteryNotable = true;

            // Last node of the batch: an empty War node with no Agi or Eitr partner after it.
            node = Tree.AddNode("own13214", "own13214", NodeSize.Small, Branch.War, new Vector2(-2500, -2130), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
        }
    }
}
