/*
 * Registers one batch of passive-tree nodes by calling Tree.AddNode for each, then sets display
 * and grouping fields on the Node it returns. The branches cycle Flesh, Toil, Steel, from cn83_0
 * through cn83_39. Toil nodes, and some Flesh and Steel nodes, carry no stats, and their name is
 * the same as their id. Most Steel nodes sit at the mirrored x of a Toil node. Nodes that have
 * stats set Icon, Category and TopicTerms, and some also set mastery fields and selectable
 * options. No links between nodes are created here, and each local variable is used only to set
 * that node's fields right after it is added.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        private static void Nodes83()
        {
            // The "Reserve" Flesh nodes set Category to an empty string, while the unnamed Toil
            // and Steel nodes set it to null. Code that tells null from empty will see the two
            // groups differently. The Reserve nodes cluster near x 0, with y from -3970 to -4420.
            Node cn83_0 = Tree.AddNode("own12815", "Reserve", NodeSize.Small, Branch.Flesh, new Vector2(140f, -4090f));
            cn83_0.Extra = null; cn83_0.Icon = null; cn83_0.Category = "";
            // A Toil node with no stat arguments, so no modifiers are attached. The Toil nodes lie
            // at positive x and positive y, from 3378 to 3823 on x.
            Node cn83_1 = Tree.AddNode("own12816", "own12816", NodeSize.Small, Branch.Toil, new Vector2(3472f, 2166f));
            cn83_1.Extra = null; cn83_1.Icon = null; cn83_1.Category = null;
            Node cn83_2 = Tree.AddNode("own12817", "own12817", NodeSize.Small, Branch.Steel, new Vector2(-3612f, 1924f));
            cn83_2.Extra = null; cn83_2.Icon = null; cn83_2.Category = null;
            Node cn83_3 = Tree.AddNode("own12818", "Reserve", NodeSize.Notable, Branch.Flesh, new Vector2(120f, -3970f));
            cn83_3.Extra = null; cn83_3.Icon = null; cn83_3.Category = "";
            Node cn83_4 = Tree.AddNode("own12819", "own12819", NodeSize.Notable, Branch.Toil, new Vector2(3378f, 2089f));
            cn83_4.Extra = null; cn83_4.Icon = null; cn83_4.Category = null;
            Node cn83_5 = Tree.AddNode("own12820", "own12820", NodeSize.Notable, Branch.Steel, new Vector2(-3498f, 1881f));
            // MasteryNotable is set here without a MasteryId or Options, unlike cn83_36 and
            // cn83_38. Any code that reads those fields for a mastery notable gets whatever
            // defaults Node holds.
            cn83_5.Extra = null; cn83_5.Icon = null; cn83_5.Category = null; cn83_5.MasteryNotable = true;
            Node cn83_6 = Tree.AddNode("own12821", "Reserve", NodeSize.Small, Branch.Flesh, new Vector2(-100f, -4290f));
            cn83_6.Extra = null; cn83_6.Icon = null; cn83_6.Category = "";
            Node cn83_7 = Tree.AddNode("own12822", "own12822", NodeSize.Small, Branch.Toil, new Vector2(3765f, 2058f));
            cn83_7.Extra = null; cn83_7.Icon = null; cn83_7.Category = null;
            Node cn83_8 = Tree.AddNode("own12823", "own12823", NodeSize.Small, Branch.Steel, new Vector2(-3665f, 2232f));
            cn83_8.Extra = null; cn83_8.Icon = null; cn83_8.Category = null;
            Node cn83_9 = Tree.AddNode("own12824", "Reserve", NodeSize.Small, Branch.Flesh, new Vector2(-110f, -4190f));
            cn83_9.Extra = null; cn83_9.Icon = null; cn83_9.Category = "";
            Node cn83_10 = Tree.AddNode("own12825", "own12825", NodeSize.Small, Branch.Toil, new Vector2(3684f, 2000f));
            cn83_10.Extra = null; cn83_10.Icon = null; cn83_10.Category = null;
            Node cn83_11 = Tree.AddNode("own12826", "own12826", NodeSize.Small, Branch.Steel, new Vector2(-3574f, 2190f));
            cn83_11.Extra = null; cn83_11.Icon = null; cn83_11.Category = null;
            Node cn83_12 = Tree.AddNode("own12827", "Reserve", NodeSize.Small, Branch.Flesh, new Vector2(-130f, -4090f));
            cn83_12.Extra = null; cn83_12.Icon = null; cn83_12.Category = "";
            Node cn83_13 = Tree.AddNode("own12828", "own12828", NodeSize.Small, Branch.Toil, new Vector2(3607f, 1932f));
            cn83_13.Extra = null; cn83_13.Icon = null; cn83_13.Category = null;
            Node cn83_14 = Tree.AddNode("own12829", "own12829", NodeSize.Small, Branch.Steel, new Vector2(-3477f, 2158f));
            cn83_14.Extra = null; cn83_14.Icon = null; cn83_14.Category = null;
            Node cn83_15 = Tree.AddNode("own12830", "Reserve", NodeSize.Notable, Branch.Flesh, new Vector2(-110f, -4000f));
            cn83_15.Extra = null; cn83_15.Icon = null; cn83_15.Category = "";
            Node cn83_16 = Tree.AddNode("own12831", "own12831", NodeSize.Notable, Branch.Toil, new Vector2(3519f, 1905f));
            cn83_16.Extra = null; cn83_16.Icon = null; cn83_16.Category = null;
            Node cn83_17 = Tree.AddNode("own12832", "own12832", NodeSize.Notable, Branch.Steel, new Vector2(-3409f, 2095f));
            cn83_17.Extra = null; cn83_17.Icon = null; cn83_17.Category = null;
            Node cn83_18 = Tree.AddNode("own12833", "Reserve", NodeSize.Notable, Branch.Flesh, new Vector2(10f, -4420f));
            cn83_18.Extra = null; cn83_18.Icon = null; cn83_18.Category = "";
            Node cn83_19 = Tree.AddNode("own12834", "own12834", NodeSize.Notable, Branch.Toil, new Vector2(3823f, 2219f));
            cn83_19.Extra = null; cn83_19.Icon = null; cn83_19.Category = null; cn83_19.MasteryNotable = true;
            Node cn83_20 = Tree.AddNode("own12835", "own12835", NodeSize.Notable, Branch.Steel, new Vector2(-3833f, 2201f));
            cn83_20.Extra = null; cn83_20.Icon = null; cn83_20.Category = null;
            // The first node with stats uses the tuple overload of AddNode, which carries a single
            // stat and value. The List<Mod> form is used further down wherever a Mod needs Overs,
            // Gates or other initializer fields.
            Node cn83_21 = Tree.AddNode("own12839", "Glancing Blow", NodeSize.Small, Branch.Flesh, new Vector2(-300f, -3810f),
                (Stat.GlancingReductionPct, 0.02f));
            cn83_21.Extra = null; cn83_21.Icon = "v2:glancing"; cn83_21.Category = "Glancing Blows";
            // TopicTerms lists the category name in English and in Russian. Later nodes add extra
            // phrases, such as "on parry" or "stagger", that match their gates or subjects.
            cn83_21.TopicTerms = new List<string>{"Glancing Blows", "Скользящие удары"};
            // Mirrors cn83_26 across the y axis: Toil sits at (3450, 1645) and Rest and Vigour at
            // (-3450, 1645). The same pairing links cn83_25 with cn83_23 at x ±3150.
            Node cn83_22 = Tree.AddNode("own12840", "own12840", NodeSize.Small, Branch.Toil, new Vector2(3450f, 1645f));
            cn83_22.Extra = null; cn83_22.Icon = null; cn83_22.Category = null;
            Node cn83_23 = Tree.AddNode("own12841", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-3150f, 2165f),
                (Stat.ShieldFlat, 8f));
            cn83_23.Extra = null; cn83_23.Icon = "v2:rune-shield"; cn83_23.Category = "Rune Shield";
            cn83_23.TopicTerms = new List<string>{"Rune Shield", "Рунный щит"};
            // Sits at (300, -3810), the mirror of Glancing Blow at (-300, -3810). The list form is
            // needed because Overs names two subjects, ChargedAttack and Staggering, for a 0.32
            // AilmentBuildPct.
            Node cn83_24 = Tree.AddNode("own12842", "Charged Attacks", NodeSize.Small, Branch.Flesh, new Vector2(300f, -3810f),
                new List<Mod>{ new Mod(Stat.AilmentBuildPct, 0.32f, false){Overs = new Subject[]{Subject.ChargedAttack,Subject.Staggering}} });
            cn83_24.Extra = null; cn83_24.Icon = "v2:charged"; cn83_24.Category = "Charged Attacks";
            cn83_24.TopicTerms = new List<string>{"Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks", "stagger"};
            Node cn83_25 = Tree.AddNode("own12843", "own12843", NodeSize.Small, Branch.Toil, new Vector2(3150f, 2165f));
            cn83_25.Extra = null; cn83_25.Icon = null; cn83_25.Category = null;
            // Limits its 0.06 DurationPct to Subject.RestedBonus through Overs, so it shares the
            // Comfort and Rest category with cn83_38.
            Node cn83_26 = Tree.AddNode("own12844", "Rest and Vigour", NodeSize.Small, Branch.Steel, new Vector2(-3450f, 1645f),
                new List<Mod>{ new Mod(Stat.DurationPct, 0.06f, false){Overs = new Subject[]{Subject.RestedBonus}} });
            cn83_26.Extra = null; cn83_26.Icon = "v2:comfort"; cn83_26.Category = "Comfort and Rest";
            cn83_26.TopicTerms = new List<string>{"Comfort and Rest", "Комфорт и отдых", "Rested bonus"};
            // Has the same stat and value as cn83_21, with a different id and position. Each copy
            // holds its own literal, so changing one value leaves the other copies unchanged.
            Node cn83_27 = Tree.AddNode("own12845", "Glancing Blow", NodeSize.Small, Branch.Flesh, new Vector2(-260f, -3930f),
                (Stat.GlancingReductionPct, 0.02f));
            cn83_27.Extra = null; cn83_27.Icon = "v2:glancing"; cn83_27.Category = "Glancing Blows";
            cn83_27.TopicTerms = new List<string>{"Glancing Blows", "Скользящие удары"};
            Node cn83_28 = Tree.AddNode("own12846", "own12846", NodeSize.Small, Branch.Toil, new Vector2(3533f, 1740f));
            cn83_28.Extra = null; cn83_28.Icon = null; cn83_28.Category = null;
            Node cn83_29 = Tree.AddNode("own12847", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-3273f, 2190f),
                (Stat.ShieldFlat, 8f));
            cn83_29.Extra = null; cn83_29.Icon = "v2:rune-shield"; cn83_29.Category = "Rune Shield";
            cn83_29.TopicTerms = new List<string>{"Rune Shield", "Рунный щит"};
            Node cn83_30 = Tree.AddNode("own12848", "Charged Attacks", NodeSize.Small, Branch.Flesh, new Vector2(260f, -3930f),
                new List<Mod>{ new Mod(Stat.AilmentBuildPct, 0.32f, false){Overs = new Subject[]{Subject.ChargedAttack,Subject.Staggering}} });
            cn83_30.Extra = null; cn83_30.Icon = "v2:charged"; cn83_30.Category = "Charged Attacks";
            cn83_30.TopicTerms = new List<string>{"Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks", "stagger"};
            Node cn83_31 = Tree.AddNode("own12849", "own12849", NodeSize.Small, Branch.Toil, new Vector2(3273f, 2190f));
            cn83_31.Extra = null; cn83_31.Icon = null; cn83_31.Category = null;
            Node cn83_32 = Tree.AddNode("own12850", "Rest and Vigour", NodeSize.Small, Branch.Steel, new Vector2(-3533f, 1740f),
                new List<Mod>{ new Mod(Stat.DurationPct, 0.06f, false){Overs = new Subject[]{Subject.RestedBonus}} });
            cn83_32.Extra = null; cn83_32.Icon = "v2:comfort"; cn83_32.Category = "Comfort and Rest";
            cn83_32.TopicTerms = new List<string>{"Comfort and Rest", "Комфорт и отдых", "Rested bonus"};
            // A notable raises GlancingReductionPct from the small nodes' 0.02 to 0.15, gated by
            // Gate.On(Trigger.Parry, 3f). Its TopicTerms add "on parry" to match the gate.
            Node cn83_33 = Tree.AddNode("own12851", "Spark on the Rim", NodeSize.Notable, Branch.Flesh, new Vector2(-280f, -4050f),
                new List<Mod>{ new Mod(Stat.GlancingReductionPct, 0.15f, false){Gates = new Gate[]{Gate.On(Trigger.Parry,3f)}} });
            cn83_33.Extra = null; cn83_33.Icon = "v2:glancing"; cn83_33.Category = "Glancing Blows";
            cn83_33.TopicTerms = new List<string>{"Glancing Blows", "Скользящие удары", "on parry"};
            Node cn83_34 = Tree.AddNode("own12852", "own12852", NodeSize.Notable, Branch.Toil, new Vector2(3647f, 1783f));
            cn83_34.Extra = null; cn83_34.Icon = null; cn83_34.Category = null;
            // Uses the tuple overload like the small Rune Shield nodes, but with 20 ShieldFlat
            // against their 8 each.
            Node cn83_35 = Tree.AddNode("own12853", "Rune's Thin Edge", NodeSize.Notable, Branch.Steel, new Vector2(-3367f, 2267f),
                (Stat.ShieldFlat, 20f));
            cn83_35.Extra = null; cn83_35.Icon = "v2:rune-shield"; cn83_35.Category = "Rune Shield";
            cn83_35.TopicTerms = new List<string>{"Rune Shield", "Рунный щит"};
            // Combines a Gates entry on PrimaryAttackHit with the same two Overs subjects as the
            // small Charged Attacks nodes. Its AilmentBuildPct is 1.2 against their 0.32.
            Node cn83_36 = Tree.AddNode("own12854", "Strength Before the Storm", NodeSize.Notable, Branch.Flesh, new Vector2(280f, -4050f),
                new List<Mod>{ new Mod(Stat.AilmentBuildPct, 1.2f, false){Gates = new Gate[]{Gate.On(Trigger.PrimaryAttackHit,3f)},
                    Overs = new Subject[]{Subject.ChargedAttack,Subject.Staggering}} });
            cn83_36.Extra = null; cn83_36.Icon = "v2:charged"; cn83_36.Category = "Charged Attacks";
            cn83_36.TopicTerms = new List<string>{"Charged Attacks", "Заряженные атаки", "charged attack",
                "with charged attacks", "stagger", "on primary attack hit", "при попадании основной атакой"};
            // This notable has a MasteryId and one option, "Choose the Spend", whose single mod is
            // Stat.MasteryCharged1 with value 1.
            cn83_36.MasteryNotable = true; cn83_36.MasteryId = "cat:pov:plan-charged";
            cn83_36.Options = new List<NodeOption>{ new NodeOption { Name = "Choose the Spend",
                Id = "o1632", Icon = "v2m:plan-charged-m-b8d1917f",
                Mods = new List<Mod>{ new Mod(Stat.MasteryCharged1, 1f) } } };
            Node cn83_37 = Tree.AddNode("own12855", "own12855", NodeSize.Notable, Branch.Toil, new Vector2(3367f, 2267f));
            cn83_37.Extra = null; cn83_37.Icon = null; cn83_37.Category = null;
            // Three mods: DurationPct 0.15 over RestedBonus, and two ShieldRegenPct 0.025 entries.
            // The first of these draws from RestedStacks with Per 1. The second draws from Comfort
            // with Per 10, uses Form.Inc and passes false as its third argument. They are separate
            // list entries, not one merged mod.
            Node cn83_38 = Tree.AddNode("own12856", "Runes After Sleep", NodeSize.Notable, Branch.Steel, new Vector2(-3647f, 1783f),
                new List<Mod>{
                new Mod(Stat.DurationPct, 0.15f){Overs = new Subject[]{Subject.RestedBonus}},
                new Mod(Stat.ShieldRegenPct, 0.025f){From = AffixSource.RestedStacks, Per = 1f},
                new Mod(Stat.ShieldRegenPct, 0.025f, false){Form = Form.Inc, From = AffixSource.Comfort, Per = 10f} });
            cn83_38.Extra = null; cn83_38.Icon = "v2:comfort"; cn83_38.Category = "Comfort and Rest";
            cn83_38.TopicTerms = new List<string>{"Comfort and Rest", "Комфорт и отдых", "Rested bonus", "rested charge"};
            cn83_38.MasteryNotable = true; cn83_38.MasteryId = "cat:pov:plan-rested";
            // Two options. The -0.15 DurationPct in "Short Sound Sleep" is the exact negative of
            // the node's own 0.15 on the same RestedBonus subject, paired with a 0.125 Inc
            // PotencyPct. The second option, "Preserve Rest", holds only Stat.MasteryRested2 with
            // value 1.
            cn83_38.Options = new List<NodeOption>{ new NodeOption { Name = "Short Sound Sleep",
                Id = "o1895", Icon = "v2m:plan-rested-m-aa484c96",
                Mods = new List<Mod>{
                    new Mod(Stat.DurationPct, -0.15f, true){Overs = new Subject[]{Subject.RestedBonus}},
                    new Mod(Stat.PotencyPct, 0.125f, false){Form = Form.Inc, Overs = new Subject[]{Subject.RestedBonus}}
                } },
                new NodeOption { Name = "Preserve Rest", Id = "o1896", Icon = "v2m:plan-rested-m-d6b14417",
                Mods = new List<Mod>{ new Mod(Stat.MasteryRested2, 1f) } } };
            // The third Glancing Blow copy, at (-350, -4170). It continues the line of small nodes
            // at -3810 and -3930 that leads toward the parry notable at -4050, and it is the last
            // node registered in this batch.
            Node cn83_39 = Tree.AddNode("own12857", "Glancing Blow", NodeSize.Small, Branch.Flesh, new Vector2(-350f, -4170f),
                (Stat.GlancingReductionPct, 0.02f));
            cn83_39.Extra = null; cn83_39.Icon = "v2:glancing"; cn83_39.Category = "Glancing Blows";
            cn83_39.TopicTerms = new List<string>{"Glancing Blows", "Скользящие удары"};
        } // end Nodes83
    }
}
