/*
 * Registers a batch of passive-tree nodes on the shared Tree. Each node comes from one
 * Tree.AddNode call, and properties are then assigned on the Node it returns. The first nineteen
 * nodes pass only an id, which is reused as the name, plus a size, a branch and a position. The
 * later nodes add a display name and modifiers, given either as a List<Mod> with Form, Overs or
 * Gates set in initializers, or as an array of (Stat, float) pairs. Every node then gets Extra,
 * Icon and Category, and each named node also gets TopicTerms. Some notables are flagged
 * MasteryNotable, and two of them also get a MasteryId and a list of NodeOption choices.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// Takes no input and returns nothing; its only effect is what it passes to and sets on Tree's
    /// nodes, so calling it a second time would call AddNode again with the same ids. Being
    /// private, it can be called only from code inside CleanTree.
    /// </summary>
    private static void Nodes91()
    {
        // Bare node: the id string is passed as both id and name, no modifier argument is given,
        // and the three null assignments that follow leave it with no Extra, Icon or Category.
        Node item = Tree.AddNode("own13092", "own13092", NodeSize.Notable, Branch.Eitr, new Vector2(492f, 3448f));
        // Extra, Icon and Category are assigned explicitly after AddNode for every node in this
        // method, so whatever AddNode may have stored in them is overwritten.
        item.Extra = null;
        item.Icon = null;
        item.Category = null;
        // Branch and position are independent arguments; this War node sits at negative x and y,
        // while the Eitr nodes sit at small positive x and large positive y.
        Node item2 = Tree.AddNode("own13100", "own13100", NodeSize.Small, Branch.War, new Vector2(-3142f, -1362f));
        item2.Extra = null;
        item2.Icon = null;
        item2.Category = null;
        Node item3 = Tree.AddNode("own13102", "own13102", NodeSize.Small, Branch.Wind, new Vector2(2750f, -2040f));
        item3.Extra = null;
        item3.Icon = null;
        item3.Category = null;
        Node item4 = Tree.AddNode("own13104", "own13104", NodeSize.Small, Branch.Eitr, new Vector2(392f, 3402f));
        item4.Extra = null;
        item4.Icon = null;
        item4.Category = null;
        // NodeSize.Notable alone does not set MasteryNotable: this node and the Notable nodes
        // created just before and after it leave the flag untouched.
        Node item5 = Tree.AddNode("own13112", "own13112", NodeSize.Notable, Branch.War, new Vector2(-3097f, -1445f));
        item5.Extra = null;
        item5.Icon = null;
        item5.Category = null;
        Node item6 = Tree.AddNode("own13114", "own13114", NodeSize.Notable, Branch.Wind, new Vector2(2800f, -1960f));
        item6.Extra = null;
        item6.Icon = null;
        item6.Category = null;
        Node item7 = Tree.AddNode("own13116", "own13116", NodeSize.Notable, Branch.Eitr, new Vector2(297f, 3405f));
        item7.Extra = null;
        item7.Icon = null;
        item7.Category = null;
        Node item8 = Tree.AddNode("own13124", "own13124", NodeSize.Small, Branch.War, new Vector2(-3323f, -1315f));
        item8.Extra = null;
        item8.Icon = null;
        item8.Category = null;
        Node item9 = Tree.AddNode("own13126", "own13126", NodeSize.Small, Branch.Wind, new Vector2(2800f, -2220f));
        item9.Extra = null;
        item9.Icon = null;
        item9.Category = null;
        Node item10 = Tree.AddNode("own13128", "own13128", NodeSize.Small, Branch.Eitr, new Vector2(523f, 3535f));
        item10.Extra = null;
        item10.Icon = null;
        item10.Category = null;
        Node item11 = Tree.AddNode("own13136", "own13136", NodeSize.Notable, Branch.War, new Vector2(-3413f, -1332f));
        item11.Extra = null;
        item11.Icon = null;
        item11.Category = null;
        // Only three bare nodes get MasteryNotable, one each on War, Wind and Eitr, all of size
        // Notable.
        item11.MasteryNotable = true;
        Node item12 = Tree.AddNode("own13138", "own13138", NodeSize.Notable, Branch.Wind, new Vector2(2860f, -2290f));
        item12.Extra = null;
        item12.Icon = null;
        item12.Category = null;
        item12.MasteryNotable = true;
        Node item13 = Tree.AddNode("own13140", "own13140", NodeSize.Notable, Branch.Eitr, new Vector2(553f, 3622f));
        item13.Extra = null;
        item13.Icon = null;
        item13.Category = null;
        item13.MasteryNotable = true;
        Node item14 = Tree.AddNode("own13148", "own13148", NodeSize.Small, Branch.War, new Vector2(-3327f, -1243f));
        item14.Extra = null;
        item14.Icon = null;
        item14.Category = null;
        Node item15 = Tree.AddNode("own13150", "own13150", NodeSize.Small, Branch.Wind, new Vector2(2740f, -2260f));
        item15.Extra = null;
        item15.Icon = null;
        item15.Category = null;
        Node item16 = Tree.AddNode("own13152", "own13152", NodeSize.Small, Branch.Eitr, new Vector2(587f, 3503f));
        item16.Extra = null;
        item16.Icon = null;
        item16.Category = null;
        Node item17 = Tree.AddNode("own13160", "own13160", NodeSize.Small, Branch.War, new Vector2(-3421f, -1246f));
        item17.Extra = null;
        item17.Icon = null;
        item17.Category = null;
        Node item18 = Tree.AddNode("own13162", "own13162", NodeSize.Small, Branch.Wind, new Vector2(2790f, -2340f));
        item18.Extra = null;
        item18.Icon = null;
        item18.Category = null;
        Node item19 = Tree.AddNode("own13164", "own13164", NodeSize.Small, Branch.Eitr, new Vector2(631f, 3586f));
        item19.Extra = null;
        item19.Icon = null;
        item19.Category = null;
        // First named node with modifiers, using the List<Mod> overload of AddNode: one Mod on
        // DamageOverTimeMultiplier worth 0.02, with Subject.Fire listed in Overs.
        Node item20 = Tree.AddNode("own13172", "Damage over Time — Fire", NodeSize.Medium, Branch.Fire, new Vector2(-2651f, -1472f), new List<Mod>
        {
            new Mod(Stat.DamageOverTimeMultiplier, 0.02f)
            {
                // Form picks how the value is applied: the damage-over-time mods use Flat, the
                // Burning Ground mods below use Inc, and some mods, such as the jump RangePct
                // ones, leave Form unset.
                Form = Form.Flat,
                Overs = new Subject[1] { Subject.Fire }
            }
        });
        item20.Extra = null;
        // Node icons here use the "v2:" prefix, while the mastery option icons further down use
        // "v2m:".
        item20.Icon = "v2:fire";
        item20.Category = "Fire and Burning";
        // TopicTerms holds extra strings stored on the node next to its name and category; the
        // fire, frost and lightning damage-over-time nodes each carry their own set.
        item20.TopicTerms = new List<string> { "Damage over Time — Fire", "dot-Fire", "Damage over Time — Fire" };
        // Same 0.02 Flat multiplier as the fire node, but on Branch.Wind with Subject.Frost in
        // Overs and the cold icon and category.
        Node item21 = Tree.AddNode("own13174", "Frost Damage over Time", NodeSize.Medium, Branch.Wind, new Vector2(2600f, -1560f), new List<Mod>
        {
            new Mod(Stat.DamageOverTimeMultiplier, 0.02f)
            {
                Form = Form.Flat,
                Overs = new Subject[1] { Subject.Frost }
            }
        });
        item21.Extra = null;
        item21.Icon = "v2:cold";
        item21.Category = "Cold and Chill";
        item21.TopicTerms = new List<string> { "Cold and Chill", "Damage over Time", "DamageOverTimeMultiplier" };
        // Lightning counterpart on Branch.Shock: again 0.02 Flat on DamageOverTimeMultiplier, with
        // Subject.Lightning in Overs.
        Node item22 = Tree.AddNode("own13176", "Damage over Time — Lightning", NodeSize.Medium, Branch.Shock, new Vector2(51f, 3032f), new List<Mod>
        {
            new Mod(Stat.DamageOverTimeMultiplier, 0.02f)
            {
                Form = Form.Flat,
                Overs = new Subject[1] { Subject.Lightning }
            }
        });
        item22.Extra = null;
        item22.Icon = "v2:shock";
        item22.Category = "Lightning and Shock";
        item22.TopicTerms = new List<string> { "Damage over Time — Lightning", "dot-Lightning", "Damage over Time — Lightning" };
        // The (Stat, float)[] overload gives plain stat/value pairs with no Form, Overs or Gates;
        // here ReflectPct gets 0.04.
        Node item23 = Tree.AddNode("own13184", "Reflection", NodeSize.Small, Branch.War, new Vector2(-2611f, -1402f), new (Stat, float)[1] { (Stat.ReflectPct, 0.04f) });
        item23.Extra = null;
        item23.Icon = "v2:reflection";
        item23.Category = "Reflection";
        // TopicTerms mix English and Russian strings, which are stored exactly as written.
        item23.TopicTerms = new List<string> { "Reflection", "Отражение", "while moving" };
        Node item24 = Tree.AddNode("own13186", "Jump", NodeSize.Small, Branch.Wind, new Vector2(2520f, -1560f), new (Stat, float)[1] { (Stat.JumpPct, 0.04f) });
        item24.Extra = null;
        item24.Icon = "v2:movement";
        item24.Category = "Jumping";
        item24.TopicTerms = new List<string> { "Jumping", "Прыжки" };
        // Burning Ground small: DamagePct 0.08 with Form.Inc, and Overs lists two subjects,
        // GroundEffect and Fire.
        Node item25 = Tree.AddNode("own13188", "Burning Ground", NodeSize.Medium, Branch.Shock, new Vector2(91f, 2962f), new List<Mod>
        {
            new Mod(Stat.DamagePct, 0.08f)
            {
                Form = Form.Inc,
                Overs = new Subject[2] { Subject.GroundEffect, Subject.Fire }
            }
        });
        item25.Extra = null;
        item25.Icon = "v2:ground-burning";
        item25.Category = "Burning Ground";
        item25.TopicTerms = new List<string> { "Burning Ground", "source-Fire", "Ground Effects" };
        // Same 0.04 ReflectPct as the earlier Reflection node; only the id and position differ.
        Node item26 = Tree.AddNode("own13196", "Reflection", NodeSize.Small, Branch.War, new Vector2(-2848f, -1312f), new (Stat, float)[1] { (Stat.ReflectPct, 0.04f) });
        item26.Extra = null;
        item26.Icon = "v2:reflection";
        item26.Category = "Reflection";
        item26.TopicTerms = new List<string> { "Reflection", "Отражение", "while moving" };
        // Same 0.04 JumpPct pair as the earlier Jump node, at a different position.
        Node item27 = Tree.AddNode("own13198", "Jump", NodeSize.Small, Branch.Wind, new Vector2(2560f, -1810f), new (Stat, float)[1] { (Stat.JumpPct, 0.04f) });
        item27.Extra = null;
        item27.Icon = "v2:movement";
        item27.Category = "Jumping";
        item27.TopicTerms = new List<string> { "Jumping", "Прыжки" };
        // Same mod and terms as the earlier Burning Ground node, placed further along the Shock
        // branch.
        Node item28 = Tree.AddNode("own13200", "Burning Ground", NodeSize.Medium, Branch.Shock, new Vector2(288f, 3122f), new List<Mod>
        {
            new Mod(Stat.DamagePct, 0.08f)
            {
                Form = Form.Inc,
                Overs = new Subject[2] { Subject.GroundEffect, Subject.Fire }
            }
        });
        item28.Extra = null;
        item28.Icon = "v2:ground-burning";
        item28.Category = "Burning Ground";
        item28.TopicTerms = new List<string> { "Burning Ground", "source-Fire", "Ground Effects" };
        // Reflection notable: ReflectPct 0.1, which is 2.5 times the 0.04 on each small Reflection
        // node in this method.
        Node item29 = Tree.AddNode("own13208", "Blade's Mirror", NodeSize.Notable, Branch.War, new Vector2(-2898f, -1179f), new (Stat, float)[1] { (Stat.ReflectPct, 0.1f) });
        item29.Extra = null;
        item29.Icon = "v2:reflection";
        item29.Category = "Reflection";
        item29.TopicTerms = new List<string> { "Reflection", "Отражение" };
        item29.MasteryNotable = true;
        // MasteryId is a plain string set after creation; the option below has its own Id,
        // separate from both this and the node id.
        item29.MasteryId = "cat:pov:plan-reflect";
        // One option only; its single mod sets MasteryReflect1 to 1f, a flag-style value rather
        // than a percentage.
        item29.Options = new List<NodeOption>
        {
            new NodeOption
            {
                // Each NodeOption carries its own Name, Id and Icon, and sets Broken and Extra
                // explicitly to false and null.
                Name = "Clean Mirror",
                Id = "o2084",
                Icon = "v2m:plan-reflect-m-e316a373",
                Broken = false,
                Extra = null,
                Mods = new List<Mod>
                {
                    new Mod(Stat.MasteryReflect1, 1f)
                }
            }
        };
        // Jump notable with two mods: JumpPct 0.1 with no Form set, and RangePct 0.05 with
        // Subject.Jump in Overs.
        Node item30 = Tree.AddNode("own13210", "Deer's Leap", NodeSize.Notable, Branch.Wind, new Vector2(2470f, -1920f), new List<Mod>
        {
            new Mod(Stat.JumpPct, 0.1f),
            new Mod(Stat.RangePct, 0.05f)
            {
                Overs = new Subject[1] { Subject.Jump }
            }
        });
        item30.Extra = null;
        item30.Icon = "v2:movement";
        item30.Category = "Jumping";
        item30.TopicTerms = new List<string> { "Jumping", "Прыжки", "jump", "when jumping" };
        item30.MasteryNotable = true;
        item30.MasteryId = "cat:pov:newtry-jump";
        // Three options, each with a single mod at 1f: DoubleJump, JumpDodgeCarry and WallJump.
        item30.Options = new List<NodeOption>
        {
            new NodeOption
            {
                // Option names are stored as given, whether Russian or English.
                Name = "Второй толчок",
                Id = "o2107",
                Icon = "v2m:d3",
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.DoubleJump, 1f) }
            },
            new NodeOption
            {
                Name = "Прыжок из кувырка",
                Id = "o2108",
                Icon = "v2m:d2",
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.JumpDodgeCarry, 1f) }
            },
            new NodeOption
            {
                Name = "Wall Rebound",
                Id = "o2109",
                Icon = "v2m:newtry-WallJump",
                Broken = false,
                Extra = null,
                Mods = new List<Mod>
                {
                    new Mod(Stat.WallJump, 1f)
                    {
                        // Only this option's mod sets Form; the other two options leave Form
                        // unset.
                        Form = Form.Flat
                    }
                }
            }
        };
        // Burning Ground notable with four mods. DamagePct 0.2 is 2.5 times the small node's 0.08,
        // AreaPct 0.1 is 2.5 times the medium node's 0.04, EitrRegenPct 0.3 is gated, and
        // CreateGround is set to 1.
        Node item31 = Tree.AddNode("own13212", "Ashen Wake", NodeSize.Notable, Branch.Shock, new Vector2(428f, 3099f), new List<Mod>
        {
            new Mod(Stat.DamagePct, 0.2f)
            {
                // Inc with the same two Overs subjects as the Burning Ground smalls. The
                // EitrRegenPct mod below uses Gates with Condition.OnBurningGround instead of
                // Overs, and CreateGround is Flat with Spell and Fire as its subjects.
                Form = Form.Inc,
                Overs = new Subject[2] { Subject.GroundEffect, Subject.Fire }
            },
            new Mod(Stat.AreaPct, 0.1f)
            {
                Form = Form.Inc,
                Overs = new Subject[2] { Subject.GroundEffect, Subject.Fire }
            },
            new Mod(Stat.EitrRegenPct, 0.3f)
            {
                Form = Form.Inc,
                Gates = new Gate[1]
                {
                    new Gate(Condition.OnBurningGround)
                }
            },
            new Mod(Stat.CreateGround, 1f)
            {
                Form = Form.Flat,
                Overs = new Subject[2] { Subject.Spell, Subject.Fire }
            }
        });
        item31.Extra = null;
        item31.Icon = "v2:ground-burning";
        item31.Category = "Burning Ground";
        item31.TopicTerms = new List<string> { "Burning Ground", "source-Fire", "Ground Effects" };
        // This notable is flagged MasteryNotable but, unlike the two notables above, gets no
        // MasteryId or Options in this method.
        item31.MasteryNotable = true;
        // Small Reflection node with 0.04 ReflectPct; its TopicTerms lack the "while moving" entry
        // that the first two Reflection nodes carry.
        Node item32 = Tree.AddNode("own13220", "Reflection", NodeSize.Small, Branch.War, new Vector2(-3095f, -1100f), new (Stat, float)[1] { (Stat.ReflectPct, 0.04f) });
        item32.Extra = null;
        item32.Icon = "v2:reflection";
        item32.Category = "Reflection";
        item32.TopicTerms = new List<string> { "Reflection", "Отражение" };
        // Medium Jump node using RangePct 0.02 over Subject.Jump, not the JumpPct pair used by the
        // small Jump nodes.
        Node item33 = Tree.AddNode("own13222", "Jump", NodeSize.Medium, Branch.Wind, new Vector2(2500f, -2130f), new List<Mod>
        {
            new Mod(Stat.RangePct, 0.02f)
            {
                Overs = new Subject[1] { Subject.Jump }
            }
        });
        item33.Extra = null;
        item33.Icon = "v2:movement";
        item33.Category = "Jumping";
        item33.TopicTerms = new List<string> { "Jumping", "Прыжки", "jump", "when jumping" };
        // Medium Burning Ground node: AreaPct 0.04 with Form.Inc over GroundEffect and Fire,
        // instead of the DamagePct used by the small ones.
        Node item34 = Tree.AddNode("own13224", "Burning Ground", NodeSize.Medium, Branch.Shock, new Vector2(595f, 3230f), new List<Mod>
        {
            new Mod(Stat.AreaPct, 0.04f)
            {
                Form = Form.Inc,
                Overs = new Subject[2] { Subject.GroundEffect, Subject.Fire }
            }
        });
        item34.Extra = null;
        item34.Icon = "v2:ground-burning";
        item34.Category = "Burning Ground";
        item34.TopicTerms = new List<string> { "Burning Ground", "source-Fire", "Ground Effects" };
        // Fourth 0.04 Reflection node, identical to the one before it except for id and position.
        Node item35 = Tree.AddNode("own13232", "Reflection", NodeSize.Small, Branch.War, new Vector2(-3270f, -1103f), new (Stat, float)[1] { (Stat.ReflectPct, 0.04f) });
        item35.Extra = null;
        item35.Icon = "v2:reflection";
        item35.Category = "Reflection";
        item35.TopicTerms = new List<string> { "Reflection", "Отражение" };
        // Repeats the medium Jump mod, RangePct 0.02 over Subject.Jump, at a new position.
        Node item36 = Tree.AddNode("own13234", "Jump", NodeSize.Medium, Branch.Wind, new Vector2(2590f, -2280f), new List<Mod>
        {
            new Mod(Stat.RangePct, 0.02f)
            {
                Overs = new Subject[1] { Subject.Jump }
            }
        });
        item36.Extra = null;
        item36.Icon = "v2:movement";
        item36.Category = "Jumping";
        item36.TopicTerms = new List<string> { "Jumping", "Прыжки", "jump", "when jumping" };
        // Repeats the medium AreaPct 0.04 Burning Ground mod, further out on the Shock branch.
        Node item37 = Tree.AddNode("own13236", "Burning Ground", NodeSize.Medium, Branch.Shock, new Vector2(680f, 3383f), new List<Mod>
        {
            new Mod(Stat.AreaPct, 0.04f)
            {
                Form = Form.Inc,
                Overs = new Subject[2] { Subject.GroundEffect, Subject.Fire }
            }
        });
        item37.Extra = null;
        item37.Icon = "v2:ground-burning";
        item37.Category = "Burning Ground";
        item37.TopicTerms = new List<string> { "Burning Ground", "source-Fire", "Ground Effects" };
        // Second fire damage-over-time node with the same 0.02 Flat mod and terms as the first, at
        // a nearby position on Branch.Fire.
        Node item38 = Tree.AddNode("own13244", "Damage over Time — Fire", NodeSize.Medium, Branch.Fire, new Vector2(-2743f, -1511f), new List<Mod>
        {
            new Mod(Stat.DamageOverTimeMultiplier, 0.02f)
            {
                Form = Form.Flat,
                Overs = new Subject[1] { Subject.Fire }
            }
        });
        item38.Extra = null;
        item38.Icon = "v2:fire";
        item38.Category = "Fire and Burning";
        item38.TopicTerms = new List<string> { "Damage over Time — Fire", "dot-Fire", "Damage over Time — Fire" };
        // Second frost damage-over-time node on Branch.Wind, identical to the first apart from id
        // and position.
        Node item39 = Tree.AddNode("own13246", "Frost Damage over Time", NodeSize.Medium, Branch.Wind, new Vector2(2680f, -1620f), new List<Mod>
        {
            new Mod(Stat.DamageOverTimeMultiplier, 0.02f)
            {
                Form = Form.Flat,
                Overs = new Subject[1] { Subject.Frost }
            }
        });
        item39.Extra = null;
        item39.Icon = "v2:cold";
        item39.Category = "Cold and Chill";
        item39.TopicTerms = new List<string> { "Cold and Chill", "Damage over Time", "DamageOverTimeMultiplier" };
        // Second lightning damage-over-time node on Branch.Shock, matching the first except for id
        // and position.
        Node item40 = Tree.AddNode("own13248", "Damage over Time — Lightning", NodeSize.Medium, Branch.Shock, new Vector2(63f, 3131f), new List<Mod>
        {
            new Mod(Stat.DamageOverTimeMultiplier, 0.02f)
            {
                Form = Form.Flat,
                Overs = new Subject[1] { Subject.Lightning }
            }
        });
        item40.Extra = null;
        item40.Icon = "v2:shock";
        item40.Category = "Lightning and Shock";
        item40.TopicTerms = new List<string> { "Damage over Time — Lightning", "dot-Lightning", "Damage over Time — Lightning" };
    }
}
