/*
 * Registers a first batch of passive-tree nodes. Each block calls Tree.AddNode with an id, a
 * display name, a size, a branch, a 2D position and optional stat modifiers, then sets text and
 * search fields on the Node it returns. The batch has one root node near the origin and six
 * starter nodes placed roughly 470 units out, about 60 degrees apart. Each starter has two small
 * stat nodes beside it, and there are 21 Core travel nodes whose Options hold a three-way
 * attribute pick. Every node sits in its own brace block so the local n can be reused, and no
 * value passes from one block to the next.
 */
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no input and returns nothing; its whole effect goes through Tree.AddNode and the
        /// properties set on each returned node. The node ids here (root, g0 to g5, gN_x0/gN_x1,
        /// brA_B) are all distinct, and so are the option Ids starting at b1. New entries added
        /// here should keep that true.
        /// </summary>
        private static void Nodes0()
        {
            {
                // The root sits at (10, 10), close to the origin that the starter ring is centred
                // on. It uses NodeSize.Root and Branch.Toil, the same branch as the g5 starter.
                Node n = Tree.AddNode("root", "Awakening", NodeSize.Root, Branch.Toil, new Vector2(10f, 10f));
                // This is the only node in this method whose Extra holds text; every other block
                // sets Extra to null.
                n.Extra = "The start of the path. Every level grants one point.";
                // The root and all six starters have no icon. The small and travel nodes use icon
                // keys with a "v2:" prefix instead.
                n.Icon = null;
                n.Category = "Start";
                // The root block sets TopicTerms but never assigns Tags, so the root keeps
                // whatever Tags value AddNode or the Node type gives it.
                n.TopicTerms = ["Start"];
            }

            {
                // Starter g0 is placed straight above the origin: (5, 465) lies about 465 units
                // out. Each starter gets its own Branch (Eitr, Steel, War, Flesh, Wind, Toil for
                // g0 to g5), and its two small neighbours reuse that same branch.
                Node n = Tree.AddNode("g0", "Brewing", NodeSize.Starter, Branch.Eitr, new Vector2(5f, 465f));
                n.Extra = null;
                n.Icon = null;
                n.Category = "Start";
                n.Tags = ["defence", "ailments", "fire", "resistances"];
                // Tags and TopicTerms are filled separately and need not match. Here TopicTerms
                // capitalises "Resistances" and adds "ailment resistance", which Tags does not
                // have.
                n.TopicTerms = ["Resistances", "defence", "ailments", "ailment resistance"];
            }
            {
                // In the tuple form of AddNode, each (Stat, float) pair becomes one modifier with
                // no Subject attached; here that is a flat 8 to ShieldFlat. The two neighbours of
                // g0 mirror each other across x = 0, at (44, 524) and (-44, 524), both 59 units
                // above the starter.
                Node n = Tree.AddNode("g0_x0", "Runic Ward", NodeSize.Small, Branch.Eitr, new Vector2(44f, 524f), (Stat.ShieldFlat, 8f));
                n.Extra = null;
                n.Icon = "v2:rune-shield";
                n.Category = "Rune Shield";
                n.Tags = ["Rune shield", "rune shield"];
                // Every small node's TopicTerms starts with its English category name followed by
                // a Russian rendering of it. Starters carry no Russian term.
                n.TopicTerms = ["Rune Shield", "Рунный щит"];
            }
            {
                // Spell damage (+%) and magicka (+Eitr flat) — magic build routing.
                Node n = Tree.AddNode("g0_x1", "Runic Focus", NodeSize.Small, Branch.Eitr, new Vector2(-44f, 524f),
                    new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.DamagePct, 0.06f) { Overs = new[] { Subject.Spell } },
                        new Mod(Stat.MaxEitrFlat, 5f)
                    });
                // The node above uses the List<Mod> overload because a Subject can only be
                // attached through the Overs initializer, and a tuple cannot carry it. Percent
                // stats are written as fractions (DamagePct 0.06), while flat stats use plain
                // amounts (MaxEitrFlat 5).
                n.Extra = null;
                n.Icon = "v2:spell";
                n.Category = "Spells";
                n.Tags = ["magic", "eitr", "damage"];
                n.TopicTerms = ["Spells", "Заклинания", "spell", "with spells"];
            }

            {
                Node n = Tree.AddNode("g1", "Reach", NodeSize.Starter, Branch.Steel, new Vector2(-406.96353f, 234.96053f));
                n.Extra = null;
                n.Icon = null;
                n.Category = "Start";
                n.Tags = ["area of effect", "damage"];
                n.TopicTerms = ["area of effect", "damage"];
            }
            {
                // Passing two tuples yields two modifiers on one node. This node combines the
                // ArmorFlat 2 of g2_x0 with the ShieldFlat 8 of g0_x0.
                Node n = Tree.AddNode("g1_x0", "Runic Plating", NodeSize.Small, Branch.Steel, new Vector2(-430f, 300f), (Stat.ArmorFlat, 2f), (Stat.ShieldFlat, 8f));
                n.Extra = null;
                // A composite icon key is used here because the node pairs two defensive stats.
                // The same pattern appears on g3_x0 and g5_x0.
                n.Icon = "v2:composite-armour-rune";
                n.Category = "Armour and Rune Shield";
                n.Tags = ["armour", "Armour", "Rune shield", "rune shield"];
                n.TopicTerms = ["Armour and Rune Shield", "Броня и рунный щит"];
            }
            {
                // Attack damage (+%) and spell damage (+%) — dual-skill combat build.
                Node n = Tree.AddNode("g1_x1", "Battlecraft", NodeSize.Small, Branch.Steel, new Vector2(-475f, 222f),
                    new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.DamagePct, 0.06f) { Overs = new[] { Subject.Attack } },
                        new Mod(Stat.DamagePct, 0.06f) { Overs = new[] { Subject.Spell } }
                    });
                // Battlecraft keeps attack and spell damage as two separate DamagePct entries,
                // each with a one-element Overs. Each subject therefore has its own 0.06 entry
                // rather than one Mod listing both subjects.
                n.Extra = null;
                n.Icon = "v2:general-combat";
                n.Category = "Combat";
                // This Tags list is identical to the one on g2_x1. Both are literal copies, so
                // editing one does not change the other.
                n.Tags = ["stamina", "blocking", "damage", "melee", "eitr", "cost"];
                n.TopicTerms = ["Combat", "Бой", "attack", "with attacks", "spell", "with spells"];
            }

            {
                // g2 mirrors g1 across the horizontal axis: x is the same -406.96353 and y is
                // negated, -234.96048 against 234.96053.
                Node n = Tree.AddNode("g2", "Armour", NodeSize.Starter, Branch.War, new Vector2(-406.96353f, -234.96048f));
                n.Extra = null;
                n.Icon = null;
                n.Category = "Start";
                n.Tags = ["armour", "defence"];
                n.TopicTerms = ["armour", "defence"];
            }
            {
                // A single tuple gives one flat armour modifier of 2, the same amount that g1_x0
                // carries alongside its shield.
                Node n = Tree.AddNode("g2_x0", "Sound armour", NodeSize.Small, Branch.War, new Vector2(-476f, -224f), (Stat.ArmorFlat, 2f));
                n.Extra = null;
                n.Icon = "v2:armour";
                n.Category = "Armour";
                n.Tags = ["armour", "Armour"];
                n.TopicTerms = ["Armour", "Броня"];
            }
            {
                // Melee damage (+%) — melee build.
                Node n = Tree.AddNode("g2_x1", "Melee Training", NodeSize.Small, Branch.War, new Vector2(-432f, -300f),
                    new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.DamagePct, 0.06f) { Overs = new[] { Subject.Melee } }
                    });
                // Melee Training has only one Mod, but it still needs the List<Mod> form because
                // it sets Overs to Subject.Melee.
                n.Extra = null;
                n.Icon = "v2:melee";
                n.Category = "Melee";
                n.Tags = ["stamina", "blocking", "damage", "melee", "eitr", "cost"];
                n.TopicTerms = ["Melee", "Ближний бой", "melee", "in melee"];
            }

            {
                // The x value 5.6037525e-06 is effectively zero. That puts g3 on the vertical axis
                // 469.92 units below the origin, opposite g0.
                Node n = Tree.AddNode("g3", "Blood", NodeSize.Starter, Branch.Flesh, new Vector2(5.6037525e-06f, -469.92102f));
                n.Extra = null;
                n.Icon = null;
                n.Category = "Start";
                n.Tags = ["bleeding", "ailments", "damage"];
                n.TopicTerms = ["bleeding", "ailments", "damage"];
            }
            {
                // Percent stats also work in the tuple form: ArmorPct 0.06 and EvasionRatingPct
                // 0.03 are fractions with no Subject. The node's neighbour pair mirrors across x =
                // 0, at (-45, -522) and (45, -522).
                Node n = Tree.AddNode("g3_x0", "Flexible Mail", NodeSize.Small, Branch.Flesh, new Vector2(-45f, -522f), (Stat.ArmorPct, 0.06f), (Stat.EvasionRatingPct, 0.03f));
                n.Extra = null;
                n.Icon = "v2:composite-armour-evasion";
                n.Category = "Armour and Evasion";
                // Nothing in this method derives Tags or TopicTerms from a node's mods. Changing a
                // mod leaves these strings exactly as written.
                n.Tags = ["parry", "Parrying"];
                n.TopicTerms = ["Armour and Evasion", "Броня и уклонение"];
            }
            {
                // Melee damage (+%) and projectile damage (+%) — dual-skill combat build.
                Node n = Tree.AddNode("g3_x1", "Versatile Assault", NodeSize.Small, Branch.Flesh, new Vector2(45f, -522f),
                    new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.DamagePct, 0.06f) { Overs = new[] { Subject.Melee } },
                        new Mod(Stat.DamagePct, 0.06f) { Overs = new[] { Subject.Projectile } }
                    });
                // As on Battlecraft, the two damage bonuses are separate Mods with different
                // single Subjects, here Melee and Projectile, at 0.06 each.
                n.Extra = null;
                n.Icon = "v2:general-combat";
                n.Category = "Combat";
                n.Tags = ["melee", "stamina", "damage", "eitr", "cost"];
                n.TopicTerms = ["Combat", "Бой", "melee", "in melee", "projectile", "with projectiles"];
            }

            {
                // g4 uses rounded coordinates (408, -240), about 473 units from the origin. That
                // is close to, but not exactly on, the 470-unit ring the other starters sit on.
                Node n = Tree.AddNode("g4", "Jump", NodeSize.Starter, Branch.Wind, new Vector2(408f, -240f));
                n.Extra = null;
                n.Icon = null;
                n.Category = "Start";
                n.Tags = ["movement"];
                n.TopicTerms = ["Air", "movement"];
            }
            {
                // EvasionRating takes a fractional flat amount of 1.5. Its name has neither a Flat
                // nor a Pct suffix, unlike ArmorFlat or EvasionRatingPct.
                Node n = Tree.AddNode("g4_x0", "Evasion", NodeSize.Small, Branch.Wind, new Vector2(432f, -300f), (Stat.EvasionRating, 1.5f));
                n.Extra = null;
                n.Icon = "v2:evasion";
                n.Category = "Evasion";
                n.Tags = ["Stealth", "stealth"];
                n.TopicTerms = ["Evasion", "Уклонение"];
            }
            {
                // Bow marksmanship: shooting stamina/eitr cost (−%) + projectile damage (+%).
                Node n = Tree.AddNode("g4_x1", "Steady Aim", NodeSize.Small, Branch.Wind, new Vector2(476f, -224f),
                    new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.CostPct, -0.03f) { Overs = new[] { Subject.Shooting } },
                        new Mod(Stat.DamagePct, 0.06f) { Overs = new[] { Subject.Projectile } }
                    });
                // The negative CostPct lowers cost, matching the "−%" in the comment above. The
                // two Mods on this node use different Subjects, Shooting for cost and Projectile
                // for damage.
                n.Extra = null;
                n.Icon = "v2:projectiles";
                n.Category = "Projectiles";
                n.Tags = ["marksmanship", "stamina", "damage", "eitr", "cost"];
                n.TopicTerms = ["Projectiles", "Снаряды", "shooting", "when shooting", "projectile", "with projectiles"];
            }

            {
                // g5 mirrors g1 across the vertical axis (x negated, same y) and shares
                // Branch.Toil with the root.
                Node n = Tree.AddNode("g5", "From Behind", NodeSize.Starter, Branch.Toil, new Vector2(406.96353f, 234.96051f));
                n.Extra = null;
                n.Icon = null;
                n.Category = "Start";
                n.Tags = ["damage", "stealth"];
                n.TopicTerms = ["backstabs", "damage", "stealth"];
            }
            {
                // Runic Veil reuses the EvasionRating 1.5 of g4_x0 and the ShieldFlat 8 of g0_x0
                // as two tuples.
                Node n = Tree.AddNode("g5_x0", "Runic Veil", NodeSize.Small, Branch.Toil, new Vector2(475f, 222f), (Stat.EvasionRating, 1.5f), (Stat.ShieldFlat, 8f));
                n.Extra = null;
                n.Icon = "v2:composite-evasion-rune";
                n.Category = "Evasion and Rune Shield";
                n.Tags = ["movement", "defence", "gathering", "carrying"];
                n.TopicTerms = ["Evasion and Rune Shield", "Уклонение и рунный щит"];
            }
            {
                // Physical-ability melee: attack cost (−%) + physical damage (+%).
                Node n = Tree.AddNode("g5_x1", "Measured Strike", NodeSize.Small, Branch.Toil, new Vector2(430f, 300f),
                    new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.CostPct, -0.04f) { Overs = new[] { Subject.Attack } },
                        new Mod(Stat.DamagePct, 0.06f) { Overs = new[] { Subject.Physical } }
                    });
                // The attack cost cut here is -0.04, larger than the -0.03 shooting cut on g4_x1.
                // The damage bonus uses the Physical subject rather than a skill type.
                n.Extra = null;
                n.Icon = "v2:general-combat";
                n.Category = "Combat";
                n.Tags = ["stamina", "melee", "damage", "physical damage", "eitr", "cost"];
                n.TopicTerms = ["Combat", "Бой", "attack", "with attacks", "physical"];
            }

            // Core travel nodes. Each offers a choice of Dexterity, Strength or
            // Intelligence.
            {
                // Travel nodes fall on two rings around the origin. Suffixes _1 and _9 lie about
                // 713 units out; for example, (-217, 680) gives sqrt(217² + 680²) ≈ 713.8.
                // Suffixes _2 and _8 lie about 892 units out.
                Node n = Tree.AddNode("br0_1", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(-217f, 680f));
                // All 21 travel blocks are identical except for id, position and the three option
                // Ids. A change to their Icon, Category, Tags, TopicTerms or option mods has to be
                // repeated in every block.
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                // Each option holds one Mod of +5 on a single attribute. The option names map to
                // stats the same way in every travel node: Dexterity to AttrFinesse, Strength to
                // AttrMight, Intelligence to AttrSpirit. Option Ids come in runs of three
                // consecutive numbers, b1 to b3 here.
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b1", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b2", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b3", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br0_2 lies on the same ray as br0_1 at about 1.25 times its distance: (-217,
                // 680) × 1.25 ≈ (-271, 850). Its Ids continue directly at b4.
                Node n = Tree.AddNode("br0_2", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(-272f, 850f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b4", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b5", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b6", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br0_8 is br0_9 scaled by 1.25: (-480, 528) × 1.25 = (-600, 660). Within a group,
                // _8 option Ids start 25 after the group's base, so b1 + 25 gives b26.
                Node n = Tree.AddNode("br0_8", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(-600f, 660f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b26", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b27", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b28", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br0_9 is mirrored on the right side by br5_1 at (480, 528). The Ids of a _9 node
                // start 28 after its group base, here b29.
                Node n = Tree.AddNode("br0_9", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(-480f, 528f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b29", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b30", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b31", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // Each brA group's Ids start at 1 + 31 × A. For br1 that is 1 + 31 = b32, and the
                // other Ids in the group follow the same offsets as br0.
                Node n = Tree.AddNode("br1_1", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(-697f, 152f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b32", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b33", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b34", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br1_2 is br1_1 scaled by 1.25: (-697, 152) × 1.25 ≈ (-871, 190). Its Ids start
                // at base + 3 = b35.
                Node n = Tree.AddNode("br1_2", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(-872f, 190f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b35", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b36", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b37", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br1_8 mirrors br1_2 across the horizontal axis (y negated). Its Ids start at
                // base + 25: 32 + 25 = b57.
                Node n = Tree.AddNode("br1_8", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(-872f, -190f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b57", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b58", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b59", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br1_9 mirrors br1_1 across the horizontal axis. Its Ids start at base + 28: 32 +
                // 28 = b60.
                Node n = Tree.AddNode("br1_9", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(-697f, -152f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b60", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b61", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b62", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // The br2 group base is 1 + 31 × 2 = b63. Its position mirrors br0_9 across the
                // horizontal axis.
                Node n = Tree.AddNode("br2_1", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(-480f, -528f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b63", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b64", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b65", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br2_2 mirrors br0_8 across the horizontal axis: (-600, 660) becomes (-600,
                // -660). Its Ids start at 63 + 3 = b66.
                Node n = Tree.AddNode("br2_2", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(-600f, -660f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b66", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b67", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b68", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br2_8 mirrors br0_2 across the horizontal axis. Its Ids start at 63 + 25 = b88.
                Node n = Tree.AddNode("br2_8", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(-272f, -850f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b88", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b89", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b90", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br2_9 mirrors br0_1 across the horizontal axis, on the inner ring about 713
                // units out. Its Ids start at 63 + 28 = b91.
                Node n = Tree.AddNode("br2_9", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(-217f, -680f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b91", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b92", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b93", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // The br3 group mirrors br2 across the vertical axis (x negated), with its slots
                // in reverse order. Its base is 1 + 31 × 3 = b94.
                Node n = Tree.AddNode("br3_1", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(217f, -680f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b94", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b95", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b96", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br3_2 at (272, -850) mirrors br2_8 across the vertical axis and sits on the
                // outer ring. Its Ids start at 94 + 3 = b97.
                Node n = Tree.AddNode("br3_2", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(272f, -850f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b97", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b98", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b99", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br3_8 at (600, -660) mirrors br2_2 across the vertical axis. Its Ids start at 94
                // + 25 = b119.
                Node n = Tree.AddNode("br3_8", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(600f, -660f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b119", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b120", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b121", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br3_9 at (480, -528) mirrors br2_1 across the vertical axis. Its Ids start at 94
                // + 28 = b122.
                Node n = Tree.AddNode("br3_9", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(480f, -528f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b122", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b123", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b124", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br4_1 at (697, -152) mirrors br1_9 across the vertical axis. The br4 base is 1 +
                // 31 × 4 = b125.
                Node n = Tree.AddNode("br4_1", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(697f, -152f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b125", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b126", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b127", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br4_2 at (872, -190) mirrors br1_8 across the vertical axis. It is also br4_1
                // scaled by 1.25, and its Ids start at 125 + 3 = b128.
                Node n = Tree.AddNode("br4_2", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(872f, -190f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b128", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b129", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b130", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br4_8 at (872, 190) mirrors br1_2 across the vertical axis. Its Ids start at 125
                // + 25 = b150.
                Node n = Tree.AddNode("br4_8", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(872f, 190f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b150", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b151", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b152", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br4_9 at (697, 152) mirrors br1_1 across the vertical axis. Its Ids start at 125
                // + 28 = b153.
                Node n = Tree.AddNode("br4_9", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(697f, 152f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b153", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b154", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b155", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
            {
                // br5_1 at (480, 528) mirrors br0_9 across the vertical axis. Its Ids start at the
                // br5 base, 1 + 31 × 5 = b156, the highest option Ids used in this method.
                Node n = Tree.AddNode("br5_1", "Path", NodeSize.Travel, Branch.Core,
                              new Vector2(480f, 528f));
                n.Extra = null;
                n.Icon = "v2:attribute";
                n.Category = "Attributes";
                n.Tags = ["attributes"];
                n.TopicTerms = ["Attributes"];
                n.Options = new System.Collections.Generic.List<NodeOption>
                {
                    new NodeOption { Name = "Dexterity", Id = "b156", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                    new NodeOption { Name = "Strength", Id = "b157", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                    new NodeOption { Name = "Intelligence", Id = "b158", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } },
                };
            }
        }
    }
}
