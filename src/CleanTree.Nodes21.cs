/*
 * Registers one batch of passive-tree nodes in the shared Tree by calling Tree.AddNode once per
 * node, then filling display and search data on the Node it returns. A single local n is
 * reassigned at every AddNode call, so each block of property assignments must stay directly after
 * its own AddNode; a line moved past the next call would attach to the wrong node. After four
 * standalone notables, ids own10155 to own10184 cycle through six themes in a fixed order five
 * times: slam, fists, fire, knockback, bows and spell area. Ids own10185 to own10190 then add one
 * notable per theme in that same order. Three of those notables are mastery notables and also
 * receive a MasteryId and a list of selectable NodeOption entries.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Adds nodes own10151 to own10190 in id order. It takes no input and returns nothing, and
        /// works only through the static Tree and the Node objects that AddNode hands back. Every
        /// id in the batch is distinct, but display names repeat heavily, so the id is what tells
        /// two nodes with the same name apart. Calling the method a second time would submit the
        /// same ids again, and how a repeated id is handled is up to AddNode.
        /// </summary>
        private static void Nodes21()
        {
            // This is the short AddNode form. Mods are passed as (Stat, value) tuples instead of
            // Mod objects, so no Form or Overs can be given for them here. Pct stats in this file
            // carry fractional amounts such as 0.125 and 0.04, not whole numbers. Runic Shell sits
            // at (-48, 2337), and Deep Eitr mirrors it at (48, 2337); both nodes are on
            // Branch.Eitr.
            Node n = Tree.AddNode("own10151", "Runic Shell", NodeSize.Notable, Branch.Eitr, new Vector2(-48f, 2337f),
                (Stat.ShieldFlat, 20f), (Stat.ShieldRegenPct, 0.125f));
            // Extra is set to null on every node in this batch. The only Extra text in the file
            // belongs to the Dash Punch option further down.
            n.Extra = null;
            n.Icon = "v2:rune-shield";
            n.Category = "Rune Shield";
            // Each TopicTerms list starts with the category name, then gives its Russian form,
            // then adds lowercase phrases for the theme. The result is a mix of English and
            // Russian terms in one list.
            n.TopicTerms = new List<string>{"Rune Shield", "Рунный щит"};
            // Uses the List<Mod> overload so each Mod can carry a Form and Overs. The cost mod has
            // a negative amount, -0.1, under Form.Inc, so it pushes the stat down rather than up.
            // The second mod uses 0.4 under Form.Inc, the same build amount that Troll's Fist uses
            // for fists.
            n = Tree.AddNode("own10152", "Miner at War", NodeSize.Notable, Branch.War, new Vector2(-2048f, -1127f),
                new List<Mod>
                {
                    new Mod(Stat.CostPct, -0.1f, false)
                    {
                        // Overs narrows a mod to the listed subjects. The ailment mod below lists
                        // two subjects, Pickaxes and Staggering, in one array, and that pairing
                        // matches the extra "stagger" term in TopicTerms.
                        Form = Form.Inc,
                        Overs = new[] { Subject.Pickaxes }
                    },
                    new Mod(Stat.AilmentBuildPct, 0.4f, false)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Pickaxes, Subject.Staggering }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:weapon-pickaxes";
            n.Category = "Pickaxes";
            // Tags is set on only three nodes in this batch: this one, Deep Eitr and Campfire
            // Spark. All other nodes skip the assignment.
            n.Tags = new List<string>{"pickaxes"};
            n.TopicTerms = new List<string>{"Pickaxes", "Кирки", "pickaxe", "with pickaxes", "stagger"};
            // Both chance mods are Form.Flat with 0.2, and neither lists Overs. Splintering Flight
            // is on Branch.Wind, the only node in the file on that branch, at (2000, -1210).
            n = Tree.AddNode("own10153", "Splintering Flight", NodeSize.Notable, Branch.Wind, new Vector2(2000f, -1210f),
                new List<Mod>
                {
                    new Mod(Stat.ProjectileChainChance, 0.2f, false)
                    {
                        Form = Form.Flat
                    },
                    new Mod(Stat.AdditionalProjectileChance, 0.2f, false)
                    {
                        Form = Form.Flat
                    }
                });
            n.Extra = null;
            n.Icon = "v2:chain";
            n.Category = "Projectiles";
            n.TopicTerms = new List<string>{"Projectiles", "Overflowing Chance", "additional projectile chance"};
            // Deep Eitr lowers eitr cost with -0.1 and raises maximum eitr with 0.125, both under
            // Form.Inc. Its 0.125 amount matches the regeneration value on its mirrored partner,
            // Runic Shell.
            n = Tree.AddNode("own10154", "Deep Eitr", NodeSize.Notable, Branch.Eitr, new Vector2(48f, 2337f),
                new List<Mod>
                {
                    new Mod(Stat.EitrCostPct, -0.1f, false)
                    {
                        Form = Form.Inc
                    },
                    new Mod(Stat.MaxEitrPct, 0.125f, false)
                    {
                        Form = Form.Inc
                    }
                });
            n.Extra = null;
            n.Icon = "v2:eitr";
            n.Category = "Eitr";
            n.Tags = new List<string>{"eitr"};
            n.TopicTerms = new List<string>{"Eitr", "Эйтр"};
            // First rotation of six small nodes. Slam Shockwave at (-1670, -1030) mirrors the Bows
            // node at (1670, -1030) across x = 0. Within this rotation the fists and knockback
            // nodes pair the same way, and so do the fire and spell area nodes. Mirrored partners
            // can sit on different branches: slam and knockback are on War, fists and bows on
            // Eitr, and fire and spell area on Haste.
            n = Tree.AddNode("own10155", "Slam Shockwave", NodeSize.Small, Branch.War, new Vector2(-1670f, -1030f),
                new List<Mod>
                {
                    new Mod(Stat.AreaPct, 0.04f, false)
                    {
                        // No Form is set on this mod, unlike the fists and bows mods, so it keeps
                        // whatever default value Mod.Form has. The spell area nodes use the same
                        // AreaPct of 0.04 and differ only in their Overs subject.
                        Overs = new[] { Subject.Slam }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:slam";
            n.Category = "Slams";
            n.TopicTerms = new List<string>{"Slams", "Слэмы", "slam", "with slams"};
            // The only bonus on a fists node is attack speed, 0.02 under Form.Inc, narrowed to
            // Fists. Five of these nodes together add up to 0.1.
            n = Tree.AddNode("own10156", "Fists and Unarmed", NodeSize.Small, Branch.Eitr, new Vector2(1727f, -931f),
                new List<Mod>
                {
                    new Mod(Stat.AttackSpeedPct, 0.02f, false)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Fists }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:fists";
            n.Category = "Fists";
            n.TopicTerms = new List<string>{"Fists", "Кулаки", "unarmed", "with fists"};
            // Fire damage is 0.06 per small node with no Form given. Across the five rotations
            // this gives 0.3 in total, before the Campfire Spark notable adds its own 0.15.
            n = Tree.AddNode("own10157", "Fire", NodeSize.Small, Branch.Haste, new Vector2(-57f, 1961f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.06f, false)
                    {
                        Overs = new[] { Subject.Fire }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:fire";
            n.Category = "Fire and Burning";
            n.TopicTerms = new List<string>{"Fire and Burning", "Огонь и горение", "fire"};
            // Uses the tuple overload, so this knockback bonus has no Overs. The Spreading Earth
            // notable later uses the List<Mod> form so it can narrow knockback to slams.
            n = Tree.AddNode("own10158", "Outgoing Knockback", NodeSize.Small, Branch.War,
                new Vector2(-1727f, -931f), (Stat.KnockbackPct, 0.04f));
            n.Extra = null;
            n.Icon = "v2:knockback";
            n.Category = "Knockback";
            n.TopicTerms = new List<string>{"Knockback", "Отталкивание"};
            // Crit damage uses Form.Flat while projectile speed uses Form.Inc, and both are
            // narrowed to Bows. This two-mod layout is shared only by the Bows nodes in the first
            // three rotations.
            n = Tree.AddNode("own10159", "Bows", NodeSize.Small, Branch.Eitr, new Vector2(1670f, -1030f),
                new List<Mod>
                {
                    new Mod(Stat.CritDamagePct, 0.08f, false)
                    {
                        Form = Form.Flat,
                        Overs = new[] { Subject.Bows }
                    },
                    new Mod(Stat.ProjectileSpeedPct, 0.04f, false)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Bows }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:bow";
            n.Category = "Bows";
            n.TopicTerms = new List<string>{"Bows", "Луки", "bow", "with bows"};
            // Same AreaPct of 0.04 as Slam Shockwave, but narrowed to Spell. It sits at (57,
            // 1961), the mirror of the Fire node's (-57, 1961).
            n = Tree.AddNode("own10160", "Spell Area", NodeSize.Small, Branch.Haste, new Vector2(57f, 1961f),
                new List<Mod>
                {
                    new Mod(Stat.AreaPct, 0.04f, false)
                    {
                        Overs = new[] { Subject.Spell }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:spell";
            n.Category = "Spells";
            n.TopicTerms = new List<string>{"Spells", "Заклинания", "spell", "with spells"};
            // Second rotation. Its names, mods, icons and terms copy the first rotation, so only
            // the id and position differ. The positions mirror again, for example (-1680, -1090)
            // here against Bows at (1680, -1090).
            n = Tree.AddNode("own10161", "Slam Shockwave", NodeSize.Small, Branch.War, new Vector2(-1680f, -1090f),
                new List<Mod>
                {
                    new Mod(Stat.AreaPct, 0.04f, false)
                    {
                        Overs = new[] { Subject.Slam }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:slam";
            n.Category = "Slams";
            n.TopicTerms = new List<string>{"Slams", "Слэмы", "slam", "with slams"};
            n = Tree.AddNode("own10162", "Fists and Unarmed", NodeSize.Small, Branch.Eitr, new Vector2(1784f, -910f),
                new List<Mod>
                {
                    new Mod(Stat.AttackSpeedPct, 0.02f, false)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Fists }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:fists";
            n.Category = "Fists";
            n.TopicTerms = new List<string>{"Fists", "Кулаки", "unarmed", "with fists"};
            n = Tree.AddNode("own10163", "Fire", NodeSize.Small, Branch.Haste, new Vector2(-104f, 2000f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.06f, false)
                    {
                        Overs = new[] { Subject.Fire }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:fire";
            n.Category = "Fire and Burning";
            n.TopicTerms = new List<string>{"Fire and Burning", "Огонь и горение", "fire"};
            n = Tree.AddNode("own10164", "Outgoing Knockback", NodeSize.Small, Branch.War,
                new Vector2(-1784f, -910f), (Stat.KnockbackPct, 0.04f));
            n.Extra = null;
            n.Icon = "v2:knockback";
            n.Category = "Knockback";
            n.TopicTerms = new List<string>{"Knockback", "Отталкивание"};
            n = Tree.AddNode("own10165", "Bows", NodeSize.Small, Branch.Eitr, new Vector2(1680f, -1090f),
                new List<Mod>
                {
                    new Mod(Stat.CritDamagePct, 0.08f, false)
                    {
                        Form = Form.Flat,
                        Overs = new[] { Subject.Bows }
                    },
                    new Mod(Stat.ProjectileSpeedPct, 0.04f, false)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Bows }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:bow";
            n.Category = "Bows";
            n.TopicTerms = new List<string>{"Bows", "Луки", "bow", "with bows"};
            n = Tree.AddNode("own10166", "Spell Area", NodeSize.Small, Branch.Haste, new Vector2(104f, 2000f),
                new List<Mod>
                {
                    new Mod(Stat.AreaPct, 0.04f, false)
                    {
                        Overs = new[] { Subject.Spell }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:spell";
            n.Category = "Spells";
            n.TopicTerms = new List<string>{"Spells", "Заклинания", "spell", "with spells"};
            // Third rotation, with the same content as before. Pairs mirror across x = 0, for
            // example (-1690, -1150) against Bows at (1690, -1150).
            n = Tree.AddNode("own10167", "Slam Shockwave", NodeSize.Small, Branch.War, new Vector2(-1690f, -1150f),
                new List<Mod>
                {
                    new Mod(Stat.AreaPct, 0.04f, false)
                    {
                        Overs = new[] { Subject.Slam }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:slam";
            n.Category = "Slams";
            n.TopicTerms = new List<string>{"Slams", "Слэмы", "slam", "with slams"};
            n = Tree.AddNode("own10168", "Fists and Unarmed", NodeSize.Small, Branch.Eitr, new Vector2(1841f, -889f),
                new List<Mod>
                {
                    new Mod(Stat.AttackSpeedPct, 0.02f, false)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Fists }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:fists";
            n.Category = "Fists";
            n.TopicTerms = new List<string>{"Fists", "Кулаки", "unarmed", "with fists"};
            n = Tree.AddNode("own10169", "Fire", NodeSize.Small, Branch.Haste, new Vector2(-151f, 2039f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.06f, false)
                    {
                        Overs = new[] { Subject.Fire }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:fire";
            n.Category = "Fire and Burning";
            n.TopicTerms = new List<string>{"Fire and Burning", "Огонь и горение", "fire"};
            n = Tree.AddNode("own10170", "Outgoing Knockback", NodeSize.Small, Branch.War,
                new Vector2(-1841f, -889f), (Stat.KnockbackPct, 0.04f));
            n.Extra = null;
            n.Icon = "v2:knockback";
            n.Category = "Knockback";
            n.TopicTerms = new List<string>{"Knockback", "Отталкивание"};
            n = Tree.AddNode("own10171", "Bows", NodeSize.Small, Branch.Eitr, new Vector2(1690f, -1150f),
                new List<Mod>
                {
                    new Mod(Stat.CritDamagePct, 0.08f, false)
                    {
                        Form = Form.Flat,
                        Overs = new[] { Subject.Bows }
                    },
                    new Mod(Stat.ProjectileSpeedPct, 0.04f, false)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Bows }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:bow";
            n.Category = "Bows";
            n.TopicTerms = new List<string>{"Bows", "Луки", "bow", "with bows"};
            n = Tree.AddNode("own10172", "Spell Area", NodeSize.Small, Branch.Haste, new Vector2(151f, 2039f),
                new List<Mod>
                {
                    new Mod(Stat.AreaPct, 0.04f, false)
                    {
                        Overs = new[] { Subject.Spell }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:spell";
            n.Category = "Spells";
            n.TopicTerms = new List<string>{"Spells", "Заклинания", "spell", "with spells"};
            // Fourth rotation. It has the same mirror pairs, with (-1630, -1140) against (1630,
            // -1140), (1802, -842) against (-1802, -842), and (-172, 1982) against (172, 1982).
            n = Tree.AddNode("own10173", "Slam Shockwave", NodeSize.Small, Branch.War, new Vector2(-1630f, -1140f),
                new List<Mod>
                {
                    new Mod(Stat.AreaPct, 0.04f, false)
                    {
                        Overs = new[] { Subject.Slam }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:slam";
            n.Category = "Slams";
            n.TopicTerms = new List<string>{"Slams", "Слэмы", "slam", "with slams"};
            n = Tree.AddNode("own10174", "Fists and Unarmed", NodeSize.Small, Branch.Eitr, new Vector2(1802f, -842f),
                new List<Mod>
                {
                    new Mod(Stat.AttackSpeedPct, 0.02f, false)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Fists }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:fists";
            n.Category = "Fists";
            n.TopicTerms = new List<string>{"Fists", "Кулаки", "unarmed", "with fists"};
            n = Tree.AddNode("own10175", "Fire", NodeSize.Small, Branch.Haste, new Vector2(-172f, 1982f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.06f, false)
                    {
                        Overs = new[] { Subject.Fire }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:fire";
            n.Category = "Fire and Burning";
            n.TopicTerms = new List<string>{"Fire and Burning", "Огонь и горение", "fire"};
            n = Tree.AddNode("own10176", "Outgoing Knockback", NodeSize.Small, Branch.War,
                new Vector2(-1802f, -842f), (Stat.KnockbackPct, 0.04f));
            n.Extra = null;
            n.Icon = "v2:knockback";
            n.Category = "Knockback";
            n.TopicTerms = new List<string>{"Knockback", "Отталкивание"};
            // Unlike the Bows nodes in the first three rotations, this one carries only the crit
            // damage mod.
            n = Tree.AddNode("own10177", "Bows", NodeSize.Small, Branch.Eitr, new Vector2(1630f, -1140f),
                new List<Mod>
                {
                    new Mod(Stat.CritDamagePct, 0.08f, false)
                    {
                        Form = Form.Flat,
                        Overs = new[] { Subject.Bows }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:bow";
            n.Category = "Bows";
            n.TopicTerms = new List<string>{"Bows", "Луки", "bow", "with bows"};
            n = Tree.AddNode("own10178", "Spell Area", NodeSize.Small, Branch.Haste, new Vector2(172f, 1982f),
                new List<Mod>
                {
                    new Mod(Stat.AreaPct, 0.04f, false)
                    {
                        Overs = new[] { Subject.Spell }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:spell";
            n.Category = "Spells";
            n.TopicTerms = new List<string>{"Spells", "Заклинания", "spell", "with spells"};
            // Fifth and last rotation of small nodes. Its fists and knockback pair, (1854, -951)
            // and (-1854, -951), mirrors exactly.
            n = Tree.AddNode("own10179", "Slam Shockwave", NodeSize.Small, Branch.War, new Vector2(-1750f, -1130f),
                new List<Mod>
                {
                    new Mod(Stat.AreaPct, 0.04f, false)
                    {
                        Overs = new[] { Subject.Slam }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:slam";
            n.Category = "Slams";
            n.TopicTerms = new List<string>{"Slams", "Слэмы", "slam", "with slams"};
            n = Tree.AddNode("own10180", "Fists and Unarmed", NodeSize.Small, Branch.Eitr, new Vector2(1854f, -951f),
                new List<Mod>
                {
                    new Mod(Stat.AttackSpeedPct, 0.02f, false)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Fists }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:fists";
            n.Category = "Fists";
            n.TopicTerms = new List<string>{"Fists", "Кулаки", "unarmed", "with fists"};
            n = Tree.AddNode("own10181", "Fire", NodeSize.Small, Branch.Haste, new Vector2(-104f, 2081f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.06f, false)
                    {
                        Overs = new[] { Subject.Fire }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:fire";
            n.Category = "Fire and Burning";
            n.TopicTerms = new List<string>{"Fire and Burning", "Огонь и горение", "fire"};
            n = Tree.AddNode("own10182", "Outgoing Knockback", NodeSize.Small, Branch.War,
                new Vector2(-1854f, -951f), (Stat.KnockbackPct, 0.04f));
            n.Extra = null;
            n.Icon = "v2:knockback";
            n.Category = "Knockback";
            n.TopicTerms = new List<string>{"Knockback", "Отталкивание"};
            // This Bows node carries only the projectile speed mod. In the last two rotations the
            // two Bows bonuses are therefore split across separate nodes.
            n = Tree.AddNode("own10183", "Bows", NodeSize.Small, Branch.Eitr, new Vector2(1751f, -1130f),
                new List<Mod>
                {
                    new Mod(Stat.ProjectileSpeedPct, 0.04f, false)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Bows }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:bow";
            n.Category = "Bows";
            n.TopicTerms = new List<string>{"Bows", "Луки", "bow", "with bows"};
            n = Tree.AddNode("own10184", "Spell Area", NodeSize.Small, Branch.Haste, new Vector2(103f, 2081f),
                new List<Mod>
                {
                    new Mod(Stat.AreaPct, 0.04f, false)
                    {
                        Overs = new[] { Subject.Spell }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:spell";
            n.Category = "Spells";
            n.TopicTerms = new List<string>{"Spells", "Заклинания", "spell", "with spells"};
            // Notables own10185 to own10190 follow the same theme order as the small-node
            // rotations and sit in mirrored x pairs. For example, this node is at (-1610, -1070)
            // and Arrow Above the Heather is at (1610, -1070).
            n = Tree.AddNode("own10185", "Old Fighter's Sweep", NodeSize.Notable, Branch.War, new Vector2(-1610f, -1070f),
                new List<Mod>
                {
                    new Mod(Stat.AreaPct, 0.15f, false)
                    {
                        // This is the only mod in the file with a Gate. Gate.On is given
                        // Trigger.PrimaryAttackHit, 3f and Subject.None exactly as written, and
                        // the terms "on primary attack hit" are added to TopicTerms to match.
                        Gates = new[] { Gate.On(Trigger.PrimaryAttackHit, 3f, Subject.None) }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:slam";
            n.Category = "Slams";
            n.TopicTerms = new List<string>{"Slams", "Слэмы", "on primary attack hit", "при попадании основной атакой"};
            // MasteryNotable, MasteryId and Options are set only on three nodes: this one, Troll's
            // Fist and Spreading Earth. These lines must come after this node's AddNode and before
            // the next one, because n is reassigned at the next call.
            n.MasteryNotable = true;
            n.MasteryId = "cat:pov:plan-slam";
            // Options is a new list of NodeOption objects. Each entry carries its own Name, Id,
            // Icon and Mods, separate from the node's own mods.
            n.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // The options here use consecutive ids, o1819 to o1821. Each grants a single
                    // mastery stat at 1f with no Form or Overs, and they differ only in which
                    // MasterySlam stat they carry.
                    Name = "Ground Strike",
                    Id = "o1819",
                    Icon = "v2m:plan-slam-m-8dd67acb",
                    Mods = new List<Mod>{new Mod(Stat.MasterySlam1, 1f, false)}
                },
                new NodeOption
                {
                    Name = "Fault Line",
                    Id = "o1820",
                    Icon = "v2m:plan-slam-m-60194fe9",
                    Mods = new List<Mod>{new Mod(Stat.MasterySlam2, 1f, false)}
                },
                new NodeOption
                {
                    Name = "Raise the Earth",
                    Id = "o1821",
                    Icon = "v2m:plan-slam-m-c6419868",
                    Mods = new List<Mod>{new Mod(Stat.MasterySlam3, 1f, false)}
                }
            };
            // Troll's Fist combines fists damage (0.2, Inc), fists-and-staggering build (0.4, Inc)
            // and AttrMight. AttrMight is a whole amount, 15, under Form.Flat, unlike the
            // fractional Pct stats. The node is at (1732, -859), mirrored by Spreading Earth at
            // (-1732, -859).
            n = Tree.AddNode("own10186", "Troll's Fist", NodeSize.Notable, Branch.Eitr, new Vector2(1732f, -859f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.2f, false)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Fists }
                    },
                    new Mod(Stat.AilmentBuildPct, 0.4f, false)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Fists, Subject.Staggering }
                    },
                    new Mod(Stat.AttrMight, 15f, false)
                    {
                        Form = Form.Flat
                    }
                });
            n.Extra = null;
            n.Icon = "v2:fists";
            n.Category = "Fists";
            n.TopicTerms = new List<string>{"Fists", "Кулаки", "unarmed", "with fists", "stagger"};
            n.MasteryNotable = true;
            n.MasteryId = "cat:pov:partial-dex-fists";
            // This node offers two options; the other two mastery notables offer three each. Its
            // option ids, o2446 and o2447, are numbered apart from the o17xx and o18xx ids used
            // elsewhere.
            n.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // Dash Punch is the only option with Extra text, built by joining three string
                    // literals with +. Its mod sets Form.Flat, whereas the slam options above set
                    // no Form.
                    Name = "Dash Punch",
                    Id = "o2446",
                    Icon = "v2m:newtry-FistDash",
                    Extra = "Charged fist and unarmed attacks dash towards the aimed target, stopping at " +
                            "striking range when the hit is released. Obstacles stop the dash; area modifiers " +
                            "do not increase its range.",
                    Mods = new List<Mod>{new Mod(Stat.FistDash, 1f, false) {Form = Form.Flat}}
                },
                new NodeOption
                {
                    Name = "Phantom Fist",
                    Id = "o2447",
                    Icon = "v2m:newtry-PhantomFist",
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.PhantomStrikeChance, 1f, false)
                        {
                            // Phantom Fist narrows its chance to two subjects, Fists and
                            // ChargedAttack. Its 1f amount is the same value every other option in
                            // the file uses.
                            Form = Form.Flat,
                            Overs = new[] { Subject.Fists, Subject.ChargedAttack }
                        }
                    }
                }
            };
            // Campfire Spark pairs fire damage (0.15, Inc) with build narrowed to Burning (0.4,
            // Inc). It has no Mastery fields, so only three of the six closing notables take
            // options.
            n = Tree.AddNode("own10187", "Campfire Spark", NodeSize.Notable, Branch.Haste, new Vector2(-122f, 1929f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.15f, false)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Fire }
                    },
                    new Mod(Stat.AilmentBuildPct, 0.4f, false)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Burning }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:fire";
            n.Category = "Fire and Burning";
            n.Tags = new List<string>{"fire", "damage"};
            n.TopicTerms = new List<string>{"Fire and Burning", "Огонь и горение", "fire", "burning", "горение"};
            // Spreading Earth narrows knockback to Slam with 0.1 and no Form. Its TopicTerms add
            // slam phrases even though its Category stays Knockback.
            n = Tree.AddNode("own10188", "Spreading Earth", NodeSize.Notable, Branch.War,
                new Vector2(-1732f, -859f), new List<Mod>
                {
                    new Mod(Stat.KnockbackPct, 0.1f, false)
                    {
                        Overs = new[] { Subject.Slam }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:knockback";
            n.Category = "Knockback";
            n.TopicTerms = new List<string>{"Knockback", "Отталкивание", "slam", "with slams"};
            n.MasteryNotable = true;
            n.MasteryId = "cat:pov:plan-knockback";
            // These three options have ids o1739 to o1741, and each gives one knockback-related
            // stat at 1f. Toppling Blow is the only one of the three whose mod sets Form.Flat.
            n.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    Name = "Knockback Wave",
                    Id = "o1739",
                    Icon = "v2m:plan-knockback-m-56fed205",
                    Mods = new List<Mod>{new Mod(Stat.KnockbackWave, 1f, false)}
                },
                new NodeOption
                {
                    Name = "Обратный импульс",
                    Id = "o1740",
                    Icon = "v2m:newtry-KnockbackInvert",
                    Mods = new List<Mod>{new Mod(Stat.KnockbackInvert, 1f, false)}
                },
                new NodeOption
                {
                    Name = "Toppling Blow",
                    Id = "o1741",
                    Icon = "v2m:newtry-KnockbackStagger",
                    Mods = new List<Mod>{new Mod(Stat.KnockbackStagger, 1f, false) {Form = Form.Flat}}
                }
            };
            // Arrow Above the Heather gives projectile speed of 0.1 under Form.Inc, narrowed to
            // Bows, which is 2.5 times the 0.04 on a small Bows node. It has no mastery options.
            n = Tree.AddNode("own10189", "Arrow Above the Heather", NodeSize.Notable, Branch.Eitr,
                new Vector2(1610f, -1070f), new List<Mod>
                {
                    new Mod(Stat.ProjectileSpeedPct, 0.1f, false)
                    {
                        Form = Form.Inc,
                        Overs = new[] { Subject.Bows }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:bow";
            n.Category = "Bows";
            n.TopicTerms = new List<string>{"Bows", "Луки", "bow", "with bows"};
            // Seer's Circle gives damage of 0.15 with no Form, narrowed to two subjects, Spell and
            // Area. Its TopicTerms end with "area" to match the second subject.
            n = Tree.AddNode("own10190", "Seer's Circle", NodeSize.Notable, Branch.Haste, new Vector2(122f, 1929f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.15f, false)
                    {
                        Overs = new[] { Subject.Spell, Subject.Area }
                    }
                });
            n.Extra = null;
            n.Icon = "v2:spell";
            n.Category = "Spells";
            n.TopicTerms = new List<string>{"Spells", "Заклинания", "spell", "with spells", "area"};
        }
    }
}
