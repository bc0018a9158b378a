/*
 * Registers one contiguous run of passive-tree nodes, ids own13730 through own13786, by calling
 * Tree.AddNode once per node and then setting that node's Extra, Icon, Category and, for some
 * nodes, TopicTerms. Nodes102 adds own13730–own13769 and Nodes103 adds own13770–own13786, so the
 * ids continue from one method into the next. Each node is configured right after it is created
 * and is never touched again here. Nodes that carry stats pass a List<Mod> to AddNode. The others
 * are added without a mod list and get null Icon and Category. Many positions come in pairs with
 * the same y and opposite x, placing matching nodes on opposite sides of the tree.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;
public static partial class CleanTree
{
    /// <summary>
    /// Adds the 40 nodes own13730–own13769 in id order. Every local is used only in the statements
    /// right after its AddNode call, so nodes can be reordered or removed one at a time without
    /// affecting the others.
    /// </summary>
    private static void Nodes102()
    {
        // Nodes added without a mod list use their id as the display name and set Extra, Icon and
        // Category to null explicitly instead of relying on whatever AddNode leaves in them. They
        // also leave TopicTerms unassigned.
        Node own13730 = Tree.AddNode("own13730", "own13730", NodeSize.Small, Branch.Wind, new Vector2(3940f, -420f));
        own13730.Extra = null;
        own13730.Icon = null;
        own13730.Category = null;
        Node own13731 = Tree.AddNode("own13731", "own13731", NodeSize.Small, Branch.Eitr, new Vector2(-1606f, 3622f));
        own13731.Extra = null;
        own13731.Icon = null;
        own13731.Category = null;
        // Sits at (-3980, -340), the mirror image across x of the Wind notable own13736 at (3980,
        // -340). Its DamageOverTimeMultiplier mod has no Overs list, while the lightning and fire
        // versions below narrow the same stat with a Subject.
        Node own13732 = Tree.AddNode("own13732", "Unrelenting Decay", NodeSize.Notable, Branch.War, new Vector2(-3980f, -340f), new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.05f, false)
                {
                    // Form is set in an object initializer after the constructor runs. Flat marks
                    // the 0.05 as a flat amount, as opposed to the Inc form used by the armour
                    // nodes further down.
                    Form = Form.Flat
                }

            });
        own13732.Extra = null;
        own13732.Icon = "v2:damage-over-time";
        own13732.Category = "Damage over Time";
        // new List<string>(array) copies the three strings into a fresh list, so each node owns
        // its own TopicTerms list. Entries mix a category label, a Stat name and an attribute tag.
        // Here the tag is "STR-INT", while the Eitr-branch lightning nodes use "INT".
        own13732.TopicTerms = new List<string>(new string[3]
        {
                "Damage over Time",
                "DamageOverTimeMultiplier",
                "STR-INT"
        });
        // own13733–own13737 are all Notable and come in x-mirrored pairs. For example, own13733 at
        // (2284, -3277) is paired with own13735 at (-2284, -3277), and own13734 at (1696, 3617)
        // with own13737 at (-1696, 3617).
        Node own13733 = Tree.AddNode("own13733", "own13733", NodeSize.Notable, Branch.Wind, new Vector2(2284f, -3277f));
        own13733.Extra = null;
        own13733.Icon = null;
        own13733.Category = null;
        Node own13734 = Tree.AddNode("own13734", "own13734", NodeSize.Notable, Branch.Eitr, new Vector2(1696f, 3617f));
        own13734.Extra = null;
        own13734.Icon = null;
        own13734.Category = null;
        Node own13735 = Tree.AddNode("own13735", "own13735", NodeSize.Notable, Branch.War, new Vector2(-2284f, -3277f));
        own13735.Extra = null;
        own13735.Icon = null;
        own13735.Category = null;
        Node own13736 = Tree.AddNode("own13736", "own13736", NodeSize.Notable, Branch.Wind, new Vector2(3980f, -340f));
        own13736.Extra = null;
        own13736.Icon = null;
        own13736.Category = null;
        Node own13737 = Tree.AddNode("own13737", "own13737", NodeSize.Notable, Branch.Eitr, new Vector2(-1696f, 3617f));
        own13737.Extra = null;
        own13737.Icon = null;
        own13737.Category = null;
        // Starts a ring of six small nodes (own13738–own13743) built as three mirrored pairs:
        // (-2540, 90) with (2540, 90), (1192, -2245) with (-1192, -2245), and (1348, 2155) with
        // (-1348, 2155). Only the Eitr member of the ring carries a mod.
        Node own13738 = Tree.AddNode("own13738", "own13738", NodeSize.Small, Branch.Steel, new Vector2(-2540f, 90f));
        own13738.Extra = null;
        own13738.Icon = null;
        own13738.Category = null;
        Node own13739 = Tree.AddNode("own13739", "own13739", NodeSize.Small, Branch.Flesh, new Vector2(1192f, -2245f));
        own13739.Extra = null;
        own13739.Icon = null;
        own13739.Category = null;
        Node own13740 = Tree.AddNode("own13740", "own13740", NodeSize.Small, Branch.Toil, new Vector2(1348f, 2155f));
        own13740.Extra = null;
        own13740.Icon = null;
        own13740.Category = null;
        // Gives a flat 0.02 DamageOverTimeMultiplier restricted by Overs to Subject.Lightning. The
        // single-element Subject array is what separates this node from the unrestricted
        // Unrelenting Decay bonus above.
        Node own13741 = Tree.AddNode("own13741", "Lightning Damage over Time", NodeSize.Small, Branch.Eitr, new Vector2(-1348f, 2155f), new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false)
                {
                    Form = Form.Flat,
                    Overs = new Subject[1]
                    {
                            Subject.Lightning
                    }
                }

            });
        own13741.Extra = null;
        own13741.Icon = "v2:shock";
        own13741.Category = "Lightning and Shock";
        // Lists the Category string first, then the broader "Damage over Time" topic, then the
        // attribute tag "INT". All lightning and Eitr-branch fire nodes in this file use this same
        // three-part shape.
        own13741.TopicTerms = new List<string>(new string[3]
        {
                "Lightning and Shock",
                "Damage over Time",
                "INT"
        });
        Node own13742 = Tree.AddNode("own13742", "own13742", NodeSize.Small, Branch.Flesh, new Vector2(-1192f, -2245f));
        own13742.Extra = null;
        own13742.Icon = null;
        own13742.Category = null;
        Node own13743 = Tree.AddNode("own13743", "own13743", NodeSize.Small, Branch.Toil, new Vector2(2540f, 90f));
        own13743.Extra = null;
        own13743.Icon = null;
        own13743.Category = null;
        // Second ring (own13744–own13749) repeats the branch order of the first ring with shifted
        // coordinates. For example, the Steel node moves from (-2540, 90) to (-2550, 170), and its
        // Toil mirror moves from (2540, 90) to (2550, 170).
        Node own13744 = Tree.AddNode("own13744", "own13744", NodeSize.Small, Branch.Steel, new Vector2(-2550f, 170f));
        own13744.Extra = null;
        own13744.Icon = null;
        own13744.Category = null;
        Node own13745 = Tree.AddNode("own13745", "own13745", NodeSize.Small, Branch.Flesh, new Vector2(1128f, -2293f));
        own13745.Extra = null;
        own13745.Icon = null;
        own13745.Category = null;
        Node own13746 = Tree.AddNode("own13746", "own13746", NodeSize.Small, Branch.Toil, new Vector2(1422f, 2123f));
        own13746.Extra = null;
        own13746.Icon = null;
        own13746.Category = null;
        // Same mod, icon, category and topics as own13741. Only the id and position differ:
        // (-1422, 2123) here against (-1348, 2155) there.
        Node own13747 = Tree.AddNode("own13747", "Lightning Damage over Time", NodeSize.Small, Branch.Eitr, new Vector2(-1422f, 2123f), new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false)
                {
                    Form = Form.Flat,
                    Overs = new Subject[1]
                    {
                            Subject.Lightning
                    }
                }

            });
        own13747.Extra = null;
        own13747.Icon = "v2:shock";
        own13747.Category = "Lightning and Shock";
        own13747.TopicTerms = new List<string>(new string[3]
        {
                "Lightning and Shock",
                "Damage over Time",
                "INT"
        });
        Node own13748 = Tree.AddNode("own13748", "own13748", NodeSize.Small, Branch.Flesh, new Vector2(-1128f, -2293f));
        own13748.Extra = null;
        own13748.Icon = null;
        own13748.Category = null;
        Node own13749 = Tree.AddNode("own13749", "own13749", NodeSize.Small, Branch.Toil, new Vector2(2550f, 170f));
        own13749.Extra = null;
        own13749.Icon = null;
        own13749.Category = null;
        // Third ring (own13750–own13755) uses the same branches as the two small rings, but at
        // Notable size and at the coordinate midpoint area, e.g. (-2600, 120) for Steel and (2600,
        // 120) for Toil.
        Node own13750 = Tree.AddNode("own13750", "own13750", NodeSize.Notable, Branch.Steel, new Vector2(-2600f, 120f));
        own13750.Extra = null;
        own13750.Icon = null;
        own13750.Category = null;
        Node own13751 = Tree.AddNode("own13751", "own13751", NodeSize.Notable, Branch.Flesh, new Vector2(1196f, -2312f));
        own13751.Extra = null;
        own13751.Icon = null;
        own13751.Category = null;
        Node own13752 = Tree.AddNode("own13752", "own13752", NodeSize.Notable, Branch.Toil, new Vector2(1404f, 2192f));
        own13752.Extra = null;
        own13752.Icon = null;
        own13752.Category = null;
        // The notable of the lightning chain uses the same Stat, Form and Subject as the two small
        // lightning nodes. Its value is 0.05 against their 0.02, i.e. 2.5 times a single small
        // node.
        Node own13753 = Tree.AddNode("own13753", "Lingering Current", NodeSize.Notable, Branch.Eitr, new Vector2(-1404f, 2192f), new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.05f, false)
                {
                    Form = Form.Flat,
                    Overs = new Subject[1]
                    {
                            Subject.Lightning
                    }
                }

            });
        own13753.Extra = null;
        own13753.Icon = "v2:shock";
        own13753.Category = "Lightning and Shock";
        own13753.TopicTerms = new List<string>(new string[3]
        {
                "Lightning and Shock",
                "Damage over Time",
                "INT"
        });
        Node own13754 = Tree.AddNode("own13754", "own13754", NodeSize.Notable, Branch.Flesh, new Vector2(-1196f, -2312f));
        own13754.Extra = null;
        own13754.Icon = null;
        own13754.Category = null;
        Node own13755 = Tree.AddNode("own13755", "own13755", NodeSize.Notable, Branch.Toil, new Vector2(2600f, 120f));
        own13755.Extra = null;
        own13755.Icon = null;
        own13755.Category = null;
        // Uses Form.Inc with Stat.EffectivenessPct restricted to Subject.ItemArmour, unlike the
        // Flat damage-over-time mods. Three small armour nodes at 0.02 lead to the Tempered
        // Defence notable at 0.05 in Nodes103.
        Node own13756 = Tree.AddNode("own13756", "Armour Effectiveness", NodeSize.Small, Branch.Eitr, new Vector2(-3430f, 60f), new List<Mod>
            {
                new Mod(Stat.EffectivenessPct, 0.02f, false)
                {
                    Form = Form.Inc,
                    Overs = new Subject[1]
                    {
                            Subject.ItemArmour
                    }
                }

            });
        own13756.Extra = null;
        own13756.Icon = "armor";
        own13756.Category = "Armour";
        // Armour nodes use two lowercase topic terms and no attribute tag, unlike the three-entry
        // lists on the damage-over-time nodes.
        own13756.TopicTerms = new List<string>(new string[2] {"armour", "defense"});
        // Flat 0.08 AdditionalProjectileChance with no Overs, on the Flesh branch at (1663,
        // -3000). The Wind fire node own13760 sits at its x-mirror, (-1663, -3000).
        Node own13757 = Tree.AddNode("own13757", "Additional Projectile Chance", NodeSize.Small, Branch.Flesh, new Vector2(1663f, -3000f), new List<Mod>
            {
                new Mod(Stat.AdditionalProjectileChance, 0.08f, false)
                {
                    Form = Form.Flat
                }

            });
        own13757.Extra = null;
        own13757.Icon = "v2:additional-projectiles";
        own13757.Category = "Projectiles";
        // The middle entry "Overflowing Chance" is neither this node's Category nor a Stat name.
        // It is a separate topic shared by all four projectile-chance nodes here.
        own13757.TopicTerms = new List<string>(new string[3]
        {
                "Projectiles",
                "Overflowing Chance",
                "additional projectile chance"
        });
        Node own13758 = Tree.AddNode("own13758", "own13758", NodeSize.Small, Branch.Toil, new Vector2(1767f, 2940f));
        own13758.Extra = null;
        own13758.Icon = null;
        own13758.Category = null;
        // Fire version of the small damage-over-time node: 0.02 Flat with Overs limited to
        // Subject.Fire. It sits at (-1767, 2940), mirroring the Toil node own13758 at (1767,
        // 2940).
        Node own13759 = Tree.AddNode("own13759", "Fire Damage over Time", NodeSize.Small, Branch.Eitr, new Vector2(-1767f, 2940f), new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false)
                {
                    Form = Form.Flat,
                    Overs = new Subject[1]
                    {
                            Subject.Fire
                    }
                }

            });
        own13759.Extra = null;
        own13759.Icon = "v2:fire";
        own13759.Category = "Fire and Burning";
        own13759.TopicTerms = new List<string>(new string[3]
        {
                "Fire and Burning",
                "Damage over Time",
                "INT"
        });
        // Identical mod to the Eitr fire node own13759 but placed on Branch.Wind. Its TopicTerms
        // end with "STR" instead of "INT", so the attribute tag follows the branch rather than the
        // stat.
        Node own13760 = Tree.AddNode("own13760", "Fire Damage over Time", NodeSize.Small, Branch.Wind, new Vector2(-1663f, -3000f), new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false)
                {
                    Form = Form.Flat,
                    Overs = new Subject[1]
                    {
                            Subject.Fire
                    }
                }

            });
        own13760.Extra = null;
        own13760.Icon = "v2:fire";
        own13760.Category = "Fire and Burning";
        own13760.TopicTerms = new List<string>(new string[3]
        {
                "Fire and Burning",
                "Damage over Time",
                "STR"
        });
        Node own13761 = Tree.AddNode("own13761", "own13761", NodeSize.Small, Branch.Toil, new Vector2(3430f, 60f));
        own13761.Extra = null;
        own13761.Icon = null;
        own13761.Category = null;
        // Second armour small keeps x at -3430 and moves y from 60 to 140. Its Toil mirror
        // own13767 sits at (3430, 140).
        Node own13762 = Tree.AddNode("own13762", "Armour Effectiveness", NodeSize.Small, Branch.Eitr, new Vector2(-3430f, 140f), new List<Mod>
            {
                new Mod(Stat.EffectivenessPct, 0.02f, false)
                {
                    Form = Form.Inc,
                    Overs = new Subject[1]
                    {
                            Subject.ItemArmour
                    }
                }

            });
        own13762.Extra = null;
        own13762.Icon = "armor";
        own13762.Category = "Armour";
        own13762.TopicTerms = new List<string>(new string[2] {"armour", "defense"});
        // Second projectile-chance small: the same 0.08 Flat mod at (1594, -3040), mirrored by the
        // Wind fire node own13766 at (-1594, -3040).
        Node own13763 = Tree.AddNode("own13763", "Additional Projectile Chance", NodeSize.Small, Branch.Flesh, new Vector2(1594f, -3040f), new List<Mod>
            {
                new Mod(Stat.AdditionalProjectileChance, 0.08f, false)
                {
                    Form = Form.Flat
                }

            });
        own13763.Extra = null;
        own13763.Icon = "v2:additional-projectiles";
        own13763.Category = "Projectiles";
        own13763.TopicTerms = new List<string>(new string[3]
        {
                "Projectiles",
                "Overflowing Chance",
                "additional projectile chance"
        });
        Node own13764 = Tree.AddNode("own13764", "own13764", NodeSize.Small, Branch.Toil, new Vector2(1836f, 2900f));
        own13764.Extra = null;
        own13764.Icon = null;
        own13764.Category = null;
        // Second Eitr fire small at (-1836, 2900). It mirrors the Toil node own13764 at (1836,
        // 2900) and carries the same "INT" tag as own13759.
        Node own13765 = Tree.AddNode("own13765", "Fire Damage over Time", NodeSize.Small, Branch.Eitr, new Vector2(-1836f, 2900f), new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false)
                {
                    Form = Form.Flat,
                    Overs = new Subject[1]
                    {
                            Subject.Fire
                    }
                }

            });
        own13765.Extra = null;
        own13765.Icon = "v2:fire";
        own13765.Category = "Fire and Burning";
        own13765.TopicTerms = new List<string>(new string[3]
        {
                "Fire and Burning",
                "Damage over Time",
                "INT"
        });
        // Second Wind fire small, again tagged "STR" to match its branch.
        Node own13766 = Tree.AddNode("own13766", "Fire Damage over Time", NodeSize.Small, Branch.Wind, new Vector2(-1594f, -3040f), new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false)
                {
                    Form = Form.Flat,
                    Overs = new Subject[1]
                    {
                            Subject.Fire
                    }
                }

            });
        own13766.Extra = null;
        own13766.Icon = "v2:fire";
        own13766.Category = "Fire and Burning";
        own13766.TopicTerms = new List<string>(new string[3]
        {
                "Fire and Burning",
                "Damage over Time",
                "STR"
        });
        Node own13767 = Tree.AddNode("own13767", "own13767", NodeSize.Small, Branch.Toil, new Vector2(3430f, 140f));
        own13767.Extra = null;
        own13767.Icon = null;
        own13767.Category = null;
        // Third armour small moves inward to x = -3370. The Tempered Defence notable in Nodes103
        // uses the same x at y = 180.
        Node own13768 = Tree.AddNode("own13768", "Armour Effectiveness", NodeSize.Small, Branch.Eitr, new Vector2(-3370f, 100f), new List<Mod>
            {
                new Mod(Stat.EffectivenessPct, 0.02f, false)
                {
                    Form = Form.Inc,
                    Overs = new Subject[1]
                    {
                            Subject.ItemArmour
                    }
                }

            });
        own13768.Extra = null;
        own13768.Icon = "armor";
        own13768.Category = "Armour";
        own13768.TopicTerms = new List<string>(new string[2] {"armour", "defense"});
        // Third projectile-chance small at (1598, -2969). Its fire mirror own13772 is added at the
        // start of Nodes103, so this pair is split across the two methods.
        Node own13769 = Tree.AddNode("own13769", "Additional Projectile Chance", NodeSize.Small, Branch.Flesh, new Vector2(1598f, -2969f), new List<Mod>
            {
                new Mod(Stat.AdditionalProjectileChance, 0.08f, false)
                {
                    Form = Form.Flat
                }

            });
        own13769.Extra = null;
        own13769.Icon = "v2:additional-projectiles";
        own13769.Category = "Projectiles";
        own13769.TopicTerms = new List<string>(new string[3]
        {
                "Projectiles",
                "Overflowing Chance",
                "additional projectile chance"
        });
    }
    /// <summary>
    /// Adds own13770–own13786, finishing the fire, armour and projectile chains begun in Nodes102,
    /// then adds seven Keystone nodes. Named keystones pair bonuses with maluses in one mod list,
    /// and every mod on them except UninterruptedEvasion passes true as the third constructor
    /// argument and leaves Form unset.
    /// </summary>
    private static void Nodes103()
    {
        Node own13770 = Tree.AddNode("own13770", "own13770", NodeSize.Small, Branch.Toil, new Vector2(1772f, 2869f));
        own13770.Extra = null;
        own13770.Icon = null;
        own13770.Category = null;
        // Third Eitr fire small, at (-1772, 2869), mirrored by the Toil node own13770 created just
        // above.
        Node own13771 = Tree.AddNode("own13771", "Fire Damage over Time", NodeSize.Small, Branch.Eitr, new Vector2(-1772f, 2869f), new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false)
                {
                    Form = Form.Flat,
                    Overs = new Subject[1]
                    {
                            Subject.Fire
                    }
                }

            });
        own13771.Extra = null;
        own13771.Icon = "v2:fire";
        own13771.Category = "Fire and Burning";
        own13771.TopicTerms = new List<string>(new string[3]
        {
                "Fire and Burning",
                "Damage over Time",
                "INT"
        });
        // Third Wind fire small, completing the mirror of own13769 from Nodes102 at (1598, -2969).
        Node own13772 = Tree.AddNode("own13772", "Fire Damage over Time", NodeSize.Small, Branch.Wind, new Vector2(-1598f, -2969f), new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false)
                {
                    Form = Form.Flat,
                    Overs = new Subject[1]
                    {
                            Subject.Fire
                    }
                }

            });
        own13772.Extra = null;
        own13772.Icon = "v2:fire";
        own13772.Category = "Fire and Burning";
        own13772.TopicTerms = new List<string>(new string[3]
        {
                "Fire and Burning",
                "Damage over Time",
                "STR"
        });
        Node own13773 = Tree.AddNode("own13773", "own13773", NodeSize.Small, Branch.Toil, new Vector2(3370f, 100f));
        own13773.Extra = null;
        own13773.Icon = null;
        own13773.Category = null;
        // Armour chain notable: 0.05 Inc EffectivenessPct over ItemArmour, 2.5 times each small
        // armour node's 0.02, at (-3370, 180) next to the small at (-3370, 100).
        Node own13774 = Tree.AddNode("own13774", "Tempered Defence", NodeSize.Notable, Branch.Eitr, new Vector2(-3370f, 180f), new List<Mod>
            {
                new Mod(Stat.EffectivenessPct, 0.05f, false)
                {
                    Form = Form.Inc,
                    Overs = new Subject[1]
                    {
                            Subject.ItemArmour
                    }
                }

            });
        own13774.Extra = null;
        own13774.Icon = "armor";
        own13774.Category = "Armour";
        own13774.TopicTerms = new List<string>(new string[2] {"armour", "defense"});
        // Projectile chain notable: 0.2 Flat AdditionalProjectileChance against 0.08 on each
        // small, a ratio of 2.5 like the other chains in this file.
        Node own13775 = Tree.AddNode("own13775", "One More Projectile", NodeSize.Notable, Branch.Flesh, new Vector2(1529f, -3009f), new List<Mod>
            {
                new Mod(Stat.AdditionalProjectileChance, 0.2f, false)
                {
                    Form = Form.Flat
                }

            });
        own13775.Extra = null;
        own13775.Icon = "v2:additional-projectiles";
        own13775.Category = "Projectiles";
        own13775.TopicTerms = new List<string>(new string[3]
        {
                "Projectiles",
                "Overflowing Chance",
                "additional projectile chance"
        });
        Node own13776 = Tree.AddNode("own13776", "own13776", NodeSize.Notable, Branch.Toil, new Vector2(1841f, 2829f));
        own13776.Extra = null;
        own13776.Icon = null;
        own13776.Category = null;
        // Eitr fire notable: 0.05 Flat over Subject.Fire, keeping the "INT" tag used by the Eitr
        // fire smalls.
        Node own13777 = Tree.AddNode("own13777", "Enduring Flame", NodeSize.Notable, Branch.Eitr, new Vector2(-1841f, 2829f), new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.05f, false)
                {
                    Form = Form.Flat,
                    Overs = new Subject[1]
                    {
                            Subject.Fire
                    }
                }

            });
        own13777.Extra = null;
        own13777.Icon = "v2:fire";
        own13777.Category = "Fire and Burning";
        own13777.TopicTerms = new List<string>(new string[3]
        {
                "Fire and Burning",
                "Damage over Time",
                "INT"
        });
        // Wind fire notable at (-1529, -3009), the x-mirror of One More Projectile at (1529,
        // -3009). It keeps the "STR" tag of the Wind fire smalls.
        Node own13778 = Tree.AddNode("own13778", "Tenacious Embers", NodeSize.Notable, Branch.Wind, new Vector2(-1529f, -3009f), new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.05f, false)
                {
                    Form = Form.Flat,
                    Overs = new Subject[1]
                    {
                            Subject.Fire
                    }
                }

            });
        own13778.Extra = null;
        own13778.Icon = "v2:fire";
        own13778.Category = "Fire and Burning";
        own13778.TopicTerms = new List<string>(new string[3]
        {
                "Fire and Burning",
                "Damage over Time",
                "STR"
        });
        Node own13779 = Tree.AddNode("own13779", "own13779", NodeSize.Notable, Branch.Toil, new Vector2(3370f, 180f));
        own13779.Extra = null;
        own13779.Icon = null;
        own13779.Category = null;
        // Keystone holding two mods: RangePct 1 over Shooting and Falloff, and DamagePct -0.5 over
        // Shooting alone. The negative value is what makes the damage part a reduction.
        Node own13780 = Tree.AddNode("own13780", "Distant Horizon", NodeSize.Keystone, Branch.Flesh, new Vector2(1270f, -2090f), new List<Mod>
            {
                new Mod(Stat.RangePct, 1f, true)
                {
                    // With two Subjects in Overs, the range bonus is tied to both Shooting and
                    // Falloff, while the damage penalty below lists only Shooting.
                    Overs = new Subject[2]
                    {
                            Subject.Shooting,
                            Subject.Falloff
                    }
                },
                new Mod(Stat.DamagePct, -0.5f, true)
                {
                    Overs = new Subject[1]
                    {
                            Subject.Shooting
                    }
                }
            });
        own13780.Extra = null;
        // The icon key uses the "v2m:" prefix and embeds the node id, unlike the shared "v2:" icon
        // keys used by the other nodes.
        own13780.Icon = "v2m:newtry-keystone-own13780";
        own13780.Category = "Projectiles";
        // Holds four terms: two English ones followed by two in Cyrillic script, so topic lookups
        // that match on these strings can hit either set.
        own13780.TopicTerms = new List<string>(new string[4]
        {
                "Shooting",
                "Effective range",
                "Стрельба",
                "Эффективная дальность"
        });
        // Keystone nodes added without mods use the same null-field pattern as the small and
        // notable ones. The following own13782 is likewise on the War branch at (-2445, -55).
        Node own13781 = Tree.AddNode("own13781", "own13781", NodeSize.Keystone, Branch.Eitr, new Vector2(1175f, 2145f));
        own13781.Extra = null;
        own13781.Icon = null;
        own13781.Category = null;
        Node own13782 = Tree.AddNode("own13782", "own13782", NodeSize.Keystone, Branch.War, new Vector2(-2445f, -55f));
        own13782.Extra = null;
        own13782.Icon = null;
        own13782.Category = null;
        // Three crossbow-only mods on one keystone: LoadedBolts 1, FireRatePct 0.3 and DamagePct
        // -0.6. Each is limited to Subject.Crossbows through its own Overs array, so a
        // non-crossbow subject gets none of the three.
        Node own13783 = Tree.AddNode("own13783", "Hail of Iron", NodeSize.Keystone, Branch.Wind, new Vector2(-130f, -3830f), new List<Mod>
            {
                new Mod(Stat.LoadedBolts, 1f, true)
                {
                    Overs = new Subject[1]
                    {
                            Subject.Crossbows
                    }
                },
                new Mod(Stat.FireRatePct, 0.3f, true)
                {
                    Overs = new Subject[1]
                    {
                            Subject.Crossbows
                    }
                },
                new Mod(Stat.DamagePct, -0.6f, true)
                {
                    Overs = new Subject[1]
                    {
                            Subject.Crossbows
                    }
                }
            });
        own13783.Extra = null;
        own13783.Icon = "v2:weapon-crossbows";
        own13783.Category = "Crossbows";
        // Mixes the English category name, its Cyrillic-script counterpart and the lowercase term
        // "bolt".
        own13783.TopicTerms = new List<string>(new string[3]
        {
                "Crossbows",
                "Арбалеты",
                "bolt"
        });
        // Keystones own13784 at (3382, 1802) and own13785 at (-3252, 2028) are added without mods.
        // Unlike most pairs in this file, their coordinates are not exact mirrors.
        Node own13784 = Tree.AddNode("own13784", "own13784", NodeSize.Keystone, Branch.Toil, new Vector2(3382f, 1802f));
        own13784.Extra = null;
        own13784.Icon = null;
        own13784.Category = null;
        Node own13785 = Tree.AddNode("own13785", "own13785", NodeSize.Keystone, Branch.Steel, new Vector2(-3252f, 2028f));
        own13785.Extra = null;
        own13785.Icon = null;
        own13785.Category = null;
        // Combines a Flat UninterruptedEvasion of 1 (third argument false) with EvasionRatingPct
        // -0.3 (third argument true). The second mod has no object initializer, so it keeps its
        // constructor defaults for Form and has no Overs restriction.
        Node own13786 = Tree.AddNode("own13786", "Unbroken Footing", NodeSize.Keystone, Branch.Wind, new Vector2(3630f, -1140f), new List<Mod>
            {
                new Mod(Stat.UninterruptedEvasion, 1f, false)
                {
                    Form = Form.Flat
                },
                new Mod(Stat.EvasionRatingPct, -0.3f, true)
            });
        own13786.Extra = null;
        own13786.Icon = "tree:dodge";
        own13786.Category = "Evasion";
        // Uses the "tree:" icon prefix and two topic terms, the second of which names a stat that
        // neither mod on this node sets.
        own13786.TopicTerms = new List<string>(new string[2] {"Evasion rating", "Stamina regeneration"});
    }
}
