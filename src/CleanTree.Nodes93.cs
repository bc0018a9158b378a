/*
 * Builds one batch of passive tree nodes. Each block calls Tree.AddNode with an id string, a
 * display name, a NodeSize, a Branch, a Vector2 position and, for nodes that grant bonuses, a list
 * of Mod entries. It then writes Extra, Icon and Category on the Node that comes back and, for
 * bonus nodes, also sets a TopicTerms list. Blocks share no state with one another except Tree
 * itself, and their order only decides the order of the AddNode calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no arguments and returns nothing. Its only effects are the AddNode calls and the
        /// field writes on the nodes those calls return, and the Node locals go out of scope once
        /// it ends.
        /// </summary>
        private static void Nodes93()
        {
            // Nodes without a Mod list use the five-argument AddNode form. This one passes an
            // empty display name, while the later placeholder nodes repeat their own id string as
            // the name.
            Node n13361 = Tree.AddNode("own13362", "", NodeSize.Small, Branch.Flesh, new Vector2(-1191f, -3499f));
            // Extra, Icon and Category are assigned explicitly right after creation, so they end
            // up with these values whatever AddNode left in them. The same three fields are
            // written after every AddNode call in this method.
            n13361.Extra = null; n13361.Icon = null; n13361.Category = null;

            Node n13362 = Tree.AddNode("own13363", "", NodeSize.Small, Branch.Toil, new Vector2(3626f, 718f));
            n13362.Extra = null; n13362.Icon = null; n13362.Category = null;

            // A Notable with a display name but no Mod list, a null Icon and Category, and no
            // TopicTerms. Apart from its name, it carries only size, branch and position.
            Node n13363 = Tree.AddNode("own13364", "Trail of Retribution", NodeSize.Notable, Branch.Steel, new Vector2(-3640f, 634f));
            n13363.Extra = null; n13363.Icon = null; n13363.Category = null;

            // Positions here come in pairs reflected across the vertical axis. This Flesh node at
            // (1271, -3469) has a twin at (-1271, -3469), and the Toil and Steel Notables that
            // follow sit at (2369, 2835) and (-2369, 2835). Moving one node without its twin
            // breaks that symmetry.
            Node n13364 = Tree.AddNode("own13365", "", NodeSize.Notable, Branch.Flesh, new Vector2(1271f, -3469f));
            n13364.Extra = null; n13364.Icon = null; n13364.Category = null;

            Node n13365 = Tree.AddNode("own13366", "", NodeSize.Notable, Branch.Toil, new Vector2(2369f, 2835f));
            n13365.Extra = null; n13365.Icon = null; n13365.Category = null;

            Node n13366 = Tree.AddNode("own13367", "", NodeSize.Notable, Branch.Steel, new Vector2(-2369f, 2835f));
            n13366.Extra = null; n13366.Icon = null; n13366.Category = null;

            Node n13367 = Tree.AddNode("own13368", "", NodeSize.Notable, Branch.Flesh, new Vector2(-1271f, -3469f));
            n13367.Extra = null; n13367.Icon = null; n13367.Category = null;

            Node n13368 = Tree.AddNode("own13369", "", NodeSize.Notable, Branch.Toil, new Vector2(3640f, 634f));
            n13368.Extra = null; n13368.Icon = null; n13368.Category = null;

            // Uses the overload that also takes a List<Mod>. Each Mod gets a Stat, a float written
            // as a fraction and a false flag, then an initializer sets Form and Overs. Both mods
            // here are limited to Subject.Polearms, with CritChance marked Form.Inc and
            // CritDamagePct marked Form.Flat.
            Node n13369 = Tree.AddNode("own13370", "Polearms", NodeSize.Small, Branch.Steel, new Vector2(-3870f, 630f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Polearms } },
                new Mod(Stat.CritDamagePct, 0.08f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Polearms } },
            });
            // Icon holds a prefixed key string and Category repeats the display name. Every
            // Polearms node below reuses this same icon key and category text.
            n13369.Extra = null; n13369.Icon = "v2:weapon-polearms"; n13369.Category = "Polearms";
            // Each TopicTerms assignment builds a new List, so no two nodes share an instance and
            // editing one node's terms leaves the others unchanged. Every Polearms node carries
            // these same four entries, and every Swords node carries its own matching four.
            n13369.TopicTerms = new List<string> { "Polearms", "Древковое оружие", "polearm", "with polearms" };

            // The first mod leaves Form unset, so it keeps whatever value Mod has when built this
            // way; the second sets Form.Inc and names OfHealth as its subject. The Flesh
            // placeholder at (-1389, -3667) is this node's twin.
            Node n13370 = Tree.AddNode("own13371", "Long Road Rations", NodeSize.Small, Branch.Toil, new Vector2(1389f, -3667f), new List<Mod>
            {
                new Mod(Stat.DurationPct, 0.06f, false) { Overs = new Subject[] { Subject.FoodEffect } },
                new Mod(Stat.FoodPowerPct, 0.08f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.OfHealth } },
            });
            n13370.Extra = null; n13370.Icon = "v2:fed"; n13370.Category = "Food";
            n13370.TopicTerms = new List<string> { "Food", "Еда", "food", "eitr" };

            // A Toil placeholder whose display name equals its id. Its reflected counterpart is
            // the Swords node at (-2481, 3037).
            Node n13371 = Tree.AddNode("own13372", "own13372", NodeSize.Small, Branch.Toil, new Vector2(2481f, 3037f));
            n13371.Extra = null; n13371.Icon = null; n13371.Category = null;

            Node n13372 = Tree.AddNode("own13373", "Swords", NodeSize.Small, Branch.Steel, new Vector2(-2481f, 3037f), new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.02f, false) { Overs = new Subject[] { Subject.Swords } },
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Swords } },
            });
            n13372.Extra = null; n13372.Icon = "v2:weapon-swords"; n13372.Category = "Swords";
            n13372.TopicTerms = new List<string> { "Swords", "Мечи", "sword", "with swords" };

            Node n13373 = Tree.AddNode("own13374", "own13374", NodeSize.Small, Branch.Flesh, new Vector2(-1389f, -3667f));
            n13373.Extra = null; n13373.Icon = null; n13373.Category = null;

            Node n13374 = Tree.AddNode("own13375", "own13375", NodeSize.Small, Branch.Toil, new Vector2(3870f, 630f));
            n13374.Extra = null; n13374.Icon = null; n13374.Category = null;

            // A single-mod Polearms node. AreaPct 0.04f is limited to Polearms and, like some of
            // the food mods, leaves Form unset.
            Node n13375 = Tree.AddNode("own13376", "Polearms", NodeSize.Small, Branch.Steel, new Vector2(-3810f, 740f), new List<Mod>
            {
                new Mod(Stat.AreaPct, 0.04f, false) { Overs = new Subject[] { Subject.Polearms } },
            });
            n13375.Extra = null; n13375.Icon = "v2:weapon-polearms"; n13375.Category = "Polearms";
            n13375.TopicTerms = new List<string> { "Polearms", "Древковое оружие", "polearm", "with polearms" };

            // This mod has Gates instead of Overs: an array with one Gate built from
            // Condition.Fed. The bonus is therefore tied to that condition rather than to a
            // subject.
            Node n13376 = Tree.AddNode("own13377", "Strength from the Meal", NodeSize.Small, Branch.Toil, new Vector2(1264f, -3670f), new List<Mod>
            {
                new Mod(Stat.StaminaRegenPct, 0.05f, false) { Form = Form.Inc, Gates = new Gate[] { new Gate(Condition.Fed) } },
            });
            n13376.Extra = null; n13376.Icon = "v2:fed"; n13376.Category = "Food";
            // Unlike the other food nodes, this list has three entries and no lowercase "food".
            // TopicTerms vary node by node even within one Category.
            n13376.TopicTerms = new List<string> { "Food", "Еда", "eitr" };

            Node n13377 = Tree.AddNode("own13378", "own13378", NodeSize.Small, Branch.Toil, new Vector2(2546f, 2930f));
            n13377.Extra = null; n13377.Icon = null; n13377.Category = null;

            Node n13378 = Tree.AddNode("own13379", "Swords", NodeSize.Small, Branch.Steel, new Vector2(-2546f, 2930f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f, false) { Overs = new Subject[] { Subject.Swords } },
            });
            n13378.Extra = null; n13378.Icon = "v2:weapon-swords"; n13378.Category = "Swords";
            n13378.TopicTerms = new List<string> { "Swords", "Мечи", "sword", "with swords" };

            Node n13379 = Tree.AddNode("own13380", "own13380", NodeSize.Small, Branch.Flesh, new Vector2(-1264f, -3670f));
            n13379.Extra = null; n13379.Icon = null; n13379.Category = null;

            Node n13380 = Tree.AddNode("own13381", "own13381", NodeSize.Small, Branch.Toil, new Vector2(3810f, 740f));
            n13380.Extra = null; n13380.Icon = null; n13380.Category = null;

            // Same two mods and values as the first Polearms node (0.12f Inc crit chance, 0.08f
            // Flat crit damage), placed further out at x = -3980. The Toil placeholder at (3980,
            // 630) is its twin.
            Node n13381 = Tree.AddNode("own13382", "Polearms", NodeSize.Small, Branch.Steel, new Vector2(-3980f, 630f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Polearms } },
                new Mod(Stat.CritDamagePct, 0.08f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Polearms } },
            });
            n13381.Extra = null; n13381.Icon = "v2:weapon-polearms"; n13381.Category = "Polearms";
            n13381.TopicTerms = new List<string> { "Polearms", "Древковое оружие", "polearm", "with polearms" };

            // Carries the same two mods and values as the Long Road Rations nodes, but has its own
            // name and a TopicTerms list ending in "health".
            Node n13382 = Tree.AddNode("own13383", "Health from Food", NodeSize.Small, Branch.Toil, new Vector2(1444f, -3762f), new List<Mod>
            {
                new Mod(Stat.DurationPct, 0.06f, false) { Overs = new Subject[] { Subject.FoodEffect } },
                new Mod(Stat.FoodPowerPct, 0.08f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.OfHealth } },
            });
            n13382.Extra = null; n13382.Icon = "v2:fed"; n13382.Category = "Food";
            n13382.TopicTerms = new List<string> { "Food", "Еда", "food", "health" };

            Node n13383 = Tree.AddNode("own13384", "own13384", NodeSize.Small, Branch.Toil, new Vector2(2536f, 3132f));
            n13383.Extra = null; n13383.Icon = null; n13383.Category = null;

            Node n13384 = Tree.AddNode("own13385", "Swords", NodeSize.Small, Branch.Steel, new Vector2(-2536f, 3132f), new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.02f, false) { Overs = new Subject[] { Subject.Swords } },
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Swords } },
            });
            n13384.Extra = null; n13384.Icon = "v2:weapon-swords"; n13384.Category = "Swords";
            n13384.TopicTerms = new List<string> { "Swords", "Мечи", "sword", "with swords" };

            Node n13385 = Tree.AddNode("own13386", "own13386", NodeSize.Small, Branch.Flesh, new Vector2(-1444f, -3762f));
            n13385.Extra = null; n13385.Icon = null; n13385.Category = null;

            Node n13386 = Tree.AddNode("own13387", "own13387", NodeSize.Small, Branch.Toil, new Vector2(3980f, 630f));
            n13386.Extra = null; n13386.Icon = null; n13386.Category = null;

            // Only the CritChance mod of the paired Polearms nodes appears here, without the
            // CritDamagePct entry.
            Node n13387 = Tree.AddNode("own13388", "Polearms", NodeSize.Small, Branch.Steel, new Vector2(-4070f, 570f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Polearms } },
            });
            n13387.Extra = null; n13387.Icon = "v2:weapon-polearms"; n13387.Category = "Polearms";
            n13387.TopicTerms = new List<string> { "Polearms", "Древковое оружие", "polearm", "with polearms" };

            // A single DurationPct mod on FoodEffect with Form left unset. Its terms drop both
            // "eitr" and "health".
            Node n13388 = Tree.AddNode("own13389", "Satiety and Active Food", NodeSize.Small, Branch.Toil, new Vector2(1541f, -3810f), new List<Mod>
            {
                new Mod(Stat.DurationPct, 0.06f, false) { Overs = new Subject[] { Subject.FoodEffect } },
            });
            n13388.Extra = null; n13388.Icon = "v2:fed"; n13388.Category = "Food";
            n13388.TopicTerms = new List<string> { "Food", "Еда", "food" };

            Node n13389 = Tree.AddNode("own13390", "own13390", NodeSize.Small, Branch.Toil, new Vector2(2529f, 3240f));
            n13389.Extra = null; n13389.Icon = null; n13389.Category = null;

            Node n13390 = Tree.AddNode("own13391", "Swords", NodeSize.Small, Branch.Steel, new Vector2(-2529f, 3240f), new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.02f, false) { Overs = new Subject[] { Subject.Swords } },
            });
            n13390.Extra = null; n13390.Icon = "v2:weapon-swords"; n13390.Category = "Swords";
            n13390.TopicTerms = new List<string> { "Swords", "Мечи", "sword", "with swords" };

            Node n13391 = Tree.AddNode("own13392", "own13392", NodeSize.Small, Branch.Flesh, new Vector2(-1541f, -3810f));
            n13391.Extra = null; n13391.Icon = null; n13391.Category = null;

            Node n13392 = Tree.AddNode("own13393", "own13393", NodeSize.Small, Branch.Toil, new Vector2(4070f, 570f));
            n13392.Extra = null; n13392.Icon = null; n13392.Category = null;

            // The CritChance value of 0.3f on this Notable is 2.5 times the 0.12f on the small
            // Polearms nodes: 0.12 × 2.5 = 0.3.
            Node n13393 = Tree.AddNode("own13394", "Watchman's Point", NodeSize.Notable, Branch.Steel, new Vector2(-4180f, 610f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Polearms } },
            });
            n13393.Extra = null; n13393.Icon = "v2:weapon-polearms"; n13393.Category = "Polearms";
            n13393.TopicTerms = new List<string> { "Polearms", "Древковое оружие", "polearm", "with polearms" };

            // Three mods on one node: two are scoped by Overs (OfStamina, FoodEffect) and one by
            // the Fed gate. Against the small food nodes, 0.125f stamina regen is 2.5 × 0.05f and
            // 0.15f duration is 2.5 × 0.06f. Here DurationPct also sets Form.Inc explicitly, where
            // the small nodes leave it unset.
            Node n13394 = Tree.AddNode("own13395", "Roadside Feast", NodeSize.Notable, Branch.Toil, new Vector2(1562f, -3925f), new List<Mod>
            {
                new Mod(Stat.FoodPowerPct, 0.2f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.OfStamina } },
                new Mod(Stat.DurationPct, 0.15f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.FoodEffect } },
                new Mod(Stat.StaminaRegenPct, 0.125f, false) { Form = Form.Inc, Gates = new Gate[] { new Gate(Condition.Fed) } },
            });
            n13394.Extra = null; n13394.Icon = "v2:fed"; n13394.Category = "Food";
            n13394.TopicTerms = new List<string> { "Food", "Еда", "stamina", "food", "while fed" };

            Node n13395 = Tree.AddNode("own13396", "own13396", NodeSize.Notable, Branch.Toil, new Vector2(2618f, 3315f));
            n13395.Extra = null; n13395.Icon = null; n13395.Category = null;

            // AttackSpeedPct 0.05f is 2.5 × the 0.02f on the small Swords nodes. CostPct carries
            // -0.1f, the only negative value in this method, with Form.Inc.
            Node n13396 = Tree.AddNode("own13397", "Retainer's Hand", NodeSize.Notable, Branch.Steel, new Vector2(-2618f, 3315f), new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.05f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Swords } },
                new Mod(Stat.CostPct, -0.1f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Swords } },
            });
            n13396.Extra = null; n13396.Icon = "v2:weapon-swords"; n13396.Category = "Swords";
            n13396.TopicTerms = new List<string> { "Swords", "Мечи", "sword", "with swords" };

            // The Flesh and Toil Notable placeholders mirror the named Notables: (-1562, -3925)
            // against Roadside Feast at (1562, -3925), and (4180, 610) against Watchman's Point at
            // (-4180, 610).
            Node n13397 = Tree.AddNode("own13398", "own13398", NodeSize.Notable, Branch.Flesh, new Vector2(-1562f, -3925f));
            n13397.Extra = null; n13397.Icon = null; n13397.Category = null;

            Node n13398 = Tree.AddNode("own13399", "own13399", NodeSize.Notable, Branch.Toil, new Vector2(4180f, 610f));
            n13398.Extra = null; n13398.Icon = null; n13398.Category = null;

            // The outermost small Polearms node at (-4190, 730) has the same two mods as the ones
            // at x = -3870 and x = -3980. No Toil twin is created for it in this method.
            Node n13399 = Tree.AddNode("own13400", "Polearms", NodeSize.Small, Branch.Steel, new Vector2(-4190f, 730f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Polearms } },
                new Mod(Stat.CritDamagePct, 0.08f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Polearms } },
            });
            n13399.Extra = null; n13399.Icon = "v2:weapon-polearms"; n13399.Category = "Polearms";
            n13399.TopicTerms = new List<string> { "Polearms", "Древковое оружие", "polearm", "with polearms" };

            // Same display name, mods and values as the Long Road Rations node at (1389, -3667).
            // The id string, the position and the final TopicTerms entry ("stamina" rather than
            // "eitr") are what set the two apart.
            Node n13400 = Tree.AddNode("own13401", "Long Road Rations", NodeSize.Small, Branch.Toil, new Vector2(1463f, -3994f), new List<Mod>
            {
                new Mod(Stat.DurationPct, 0.06f, false) { Overs = new Subject[] { Subject.FoodEffect } },
                new Mod(Stat.FoodPowerPct, 0.08f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.OfHealth } },
            });
            n13400.Extra = null; n13400.Icon = "v2:fed"; n13400.Category = "Food";
            // The last assignment in the method. After this line no further writes are made to any
            // node created here.
            n13400.TopicTerms = new List<string> { "Food", "Еда", "food", "stamina" };
        }
    }
}
