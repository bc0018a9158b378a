/*
 * Registers one batch of passive tree nodes by calling Tree.AddNode once per node and then setting
 * display and search fields on the node it returns. Most nodes come in pairs that share a y
 * coordinate and negate x, such as (-2727, 3264) and (2727, 3264). In every Toil pair here the
 * negative-x node carries the mods and the positive-x one is empty, while in every Flesh pair the
 * positive-x node carries them. Empty nodes reuse their id as their name, pass an empty stat-tuple
 * array and get a null icon and category. Content nodes get a Mod list, an icon key, a category
 * and search terms, and one mastery notable also gets selectable options.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Private, so only members of the CleanTree partial class can call it. It returns nothing
        /// and works only through Tree.AddNode and the fields it sets on each returned node. The
        /// calls run in source order, so nodes reach Tree in the order written. Each local is used
        /// only to set fields on its own node.
        /// </summary>
        private static void Nodes94()
        {
            // Empty placeholder: the id doubles as the display name, and System.Array.Empty
            // supplies a zero-length array of (Stat, float) tuples where content nodes pass a List
            // of Mod.
            Node own13 = Tree.AddNode("own13402", "own13402", NodeSize.Small, Branch.Toil, new Vector2(2727, 3264), System.Array.Empty<System.ValueTuple<Stat, float>>());
            // Extra, Icon and Category are assigned explicitly on every node in this method,
            // placeholders included, instead of being left at whatever a new Node starts with.
            own13.Extra = null;
            own13.Icon = null;
            own13.Category = null;

            // Small sword node. The 0.02f attack speed mod sets no Form, so it keeps whatever Form
            // a Mod starts with. The 0.12f crit chance mod is marked Inc. Overs limits both mods
            // to Subject.Swords.
            Node own13403 = Tree.AddNode("own13403", "Swords", NodeSize.Small, Branch.Toil, new Vector2(-2727, 3264), new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.02f) { Overs = new[] { Subject.Swords } },
                new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Swords } },
            });
            own13403.Extra = null;
            own13403.Icon = "v2:weapon-swords";
            own13403.Category = "Swords";
            // Search terms pair the category name with a Cyrillic entry and lowercase phrasings.
            // Placeholders get no TopicTerms at all.
            own13403.TopicTerms = new List<string> { "Swords", "Мечи", "sword", "with swords" };

            Node own13404 = Tree.AddNode("own13404", "own13404", NodeSize.Small, Branch.Flesh, new Vector2(-1463, -3994), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13404.Extra = null;
            own13404.Icon = null;
            own13404.Category = null;

            Node own13405 = Tree.AddNode("own13405", "own13405", NodeSize.Small, Branch.Toil, new Vector2(4190, 730), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13405.Extra = null;
            own13405.Icon = null;
            own13405.Category = null;

            // Notable at (-3900, 760), whose empty mirror is own13411 at (3900, 760). AreaPct
            // keeps the default Form, while attack speed is Inc; both apply only to Polearms.
            Node own13406 = Tree.AddNode("own13406", "Glaive Whirl", NodeSize.Notable, Branch.Toil, new Vector2(-3900, 760), new List<Mod>
            {
                new Mod(Stat.AreaPct, 0.1f) { Overs = new[] { Subject.Polearms } },
                new Mod(Stat.AttackSpeedPct, 0.05f) { Form = Form.Inc, Overs = new[] { Subject.Polearms } },
            });
            own13406.Extra = null;
            own13406.Icon = "v2:weapon-polearms";
            own13406.Category = "Polearms";
            own13406.TopicTerms = new List<string> { "Polearms", "Древковое оружие", "polearm", "with polearms" };

            // One mod is gated on Condition.Fed. The other uses From = AffixSource.FoodStamina
            // with Per = 30 and a step of 0.005f, much smaller than the fixed values on other
            // nodes.
            Node own13407 = Tree.AddNode("own13407", "Bread for the Road", NodeSize.Notable, Branch.Flesh, new Vector2(1292, -3757), new List<Mod>
            {
                new Mod(Stat.StaminaRegenPct, 0.125f) { Form = Form.Inc, Gates = new[] { new Gate(Condition.Fed) } },
                new Mod(Stat.AttackSpeedPct, 0.005f) { Form = Form.Inc, From = AffixSource.FoodStamina, Per = 30 },
            });
            own13407.Extra = null;
            own13407.Icon = "v2:fed";
            own13407.Category = "Food";
            // The search terms mention stamina, matching the stamina stats both mods here use.
            own13407.TopicTerms = new List<string> { "Food", "Еда", "stamina", "stamina from food" };

            // Empty notable mirrored by Jagged Wound at (-2608, 2997); notables and smalls use the
            // same placeholder pattern.
            Node own13408 = Tree.AddNode("own13408", "own13408", NodeSize.Notable, Branch.Toil, new Vector2(2608, 2997), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13408.Extra = null;
            own13408.Icon = null;
            own13408.Category = null;

            // The build mod lists two subjects in Overs, Bleeding and Swords. The DamagePct mod
            // sets no Form.
            Node own13409 = Tree.AddNode("own13409", "Jagged Wound", NodeSize.Notable, Branch.Toil, new Vector2(-2608, 2997), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.2f) { Overs = new[] { Subject.Swords } },
                new Mod(Stat.AilmentBuildPct, 0.4f) { Form = Form.Inc, Overs = new[] { Subject.Bleeding, Subject.Swords } },
            });
            own13409.Extra = null;
            own13409.Icon = "v2:weapon-swords";
            own13409.Category = "Swords";
            // The extra bleed terms match the Bleeding subject on this node's second mod.
            own13409.TopicTerms = new List<string> { "Swords", "Мечи", "sword", "with swords", "bleed", "bleeding" };

            Node own13410 = Tree.AddNode("own13410", "own13410", NodeSize.Notable, Branch.Flesh, new Vector2(-1292, -3757), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13410.Extra = null;
            own13410.Icon = null;
            own13410.Category = null;

            Node own13411 = Tree.AddNode("own13411", "own13411", NodeSize.Notable, Branch.Toil, new Vector2(3900, 760), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13411.Extra = null;
            own13411.Icon = null;
            own13411.Category = null;

            // In this method CritDamagePct is always Form.Flat and CritChance is always Form.Inc.
            // Keep that pairing when adding crit mods here.
            Node own13412 = Tree.AddNode("own13412", "Outstretched Blade", NodeSize.Notable, Branch.Toil, new Vector2(-4090, 790), new List<Mod>
            {
                new Mod(Stat.CritDamagePct, 0.2f) { Form = Form.Flat, Overs = new[] { Subject.Polearms } },
            });
            own13412.Extra = null;
            own13412.Icon = "v2:weapon-polearms";
            own13412.Category = "Polearms";
            own13412.TopicTerms = new List<string> { "Polearms", "Древковое оружие", "polearm", "with polearms" };

            // Its three mods each use a different mechanism: Overs alone, a Fed gate plus Overs,
            // and a From/Per source. 0.09375f is exactly 3/32, so float stores it without
            // rounding.
            Node own13413 = Tree.AddNode("own13413", "Hearty Feast", NodeSize.Notable, Branch.Flesh, new Vector2(1361, -3937), new List<Mod>
            {
                new Mod(Stat.FoodPowerPct, 0.2f) { Form = Form.Inc, Overs = new[] { Subject.OfHealth } },
                new Mod(Stat.ResistancePct, 0.09375f) { Form = Form.Flat, Gates = new[] { new Gate(Condition.Fed) }, Overs = new[] { Subject.Elemental } },
                new Mod(Stat.DamagePct, 0.025f) { Form = Form.Inc, Overs = new[] { Subject.Physical }, From = AffixSource.FoodHealth, Per = 15 },
            });
            own13413.Extra = null;
            own13413.Icon = "v2:fed";
            own13413.Category = "Food";
            own13413.TopicTerms = new List<string> { "Food", "Еда", "health", "elemental", "while fed" };

            // Empty notable mirrored by Jarl's Verdict at (-2729, 3147).
            Node own13414 = Tree.AddNode("own13414", "own13414", NodeSize.Notable, Branch.Toil, new Vector2(2729, 3147), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13414.Extra = null;
            own13414.Icon = null;
            own13414.Category = null;

            // Same values as Passage Warden, but for Swords instead of Polearms. The notable crit
            // chance of 0.3f compares with 0.12f on the small sword nodes.
            Node own13415 = Tree.AddNode("own13415", "Jarl's Verdict", NodeSize.Notable, Branch.Toil, new Vector2(-2729, 3147), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.3f) { Form = Form.Inc, Overs = new[] { Subject.Swords } },
                new Mod(Stat.CritDamagePct, 0.2f) { Form = Form.Flat, Overs = new[] { Subject.Swords } },
            });
            own13415.Extra = null;
            own13415.Icon = "v2:weapon-swords";
            own13415.Category = "Swords";
            own13415.TopicTerms = new List<string> { "Swords", "Мечи", "sword", "with swords" };

            // Empty Flesh notable mirroring Hearty Feast at (1361, -3937).
            Node own13416 = Tree.AddNode("own13416", "own13416", NodeSize.Notable, Branch.Flesh, new Vector2(-1361, -3937), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13416.Extra = null;
            own13416.Icon = null;
            own13416.Category = null;

            Node own13417 = Tree.AddNode("own13417", "own13417", NodeSize.Notable, Branch.Toil, new Vector2(4090, 790), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13417.Extra = null;
            own13417.Icon = null;
            own13417.Category = null;

            // Small polearm crit damage is 0.08f Flat, against 0.2f on the notables Outstretched
            // Blade and Passage Warden.
            Node own13418 = Tree.AddNode("own13418", "Polearms", NodeSize.Small, Branch.Toil, new Vector2(-3990, 750), new List<Mod>
            {
                new Mod(Stat.CritDamagePct, 0.08f) { Form = Form.Flat, Overs = new[] { Subject.Polearms } },
            });
            own13418.Extra = null;
            own13418.Icon = "v2:weapon-polearms";
            own13418.Category = "Polearms";
            own13418.TopicTerms = new List<string> { "Polearms", "Древковое оружие", "polearm", "with polearms" };

            // Display names repeat in this method: Swords three times, Polearms and Health from
            // Food twice each. Every id is distinct.
            Node own13419 = Tree.AddNode("own13419", "Health from Food", NodeSize.Small, Branch.Flesh, new Vector2(1345, -3830), new List<Mod>
            {
                new Mod(Stat.FoodPowerPct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.OfHealth } },
            });
            own13419.Extra = null;
            own13419.Icon = "v2:fed";
            own13419.Category = "Food";
            own13419.TopicTerms = new List<string> { "Food", "Еда", "health" };

            // Empty mirror of the sword node own13421 at (-2645, 3080).
            Node own13420 = Tree.AddNode("own13420", "own13420", NodeSize.Small, Branch.Toil, new Vector2(2645, 3080), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13420.Extra = null;
            own13420.Icon = null;
            own13420.Category = null;

            // Only the crit chance mod of the other Swords smalls, with no attack speed mod.
            Node own13421 = Tree.AddNode("own13421", "Swords", NodeSize.Small, Branch.Toil, new Vector2(-2645, 3080), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Swords } },
            });
            own13421.Extra = null;
            own13421.Icon = "v2:weapon-swords";
            own13421.Category = "Swords";
            own13421.TopicTerms = new List<string> { "Swords", "Мечи", "sword", "with swords" };

            Node own13422 = Tree.AddNode("own13422", "own13422", NodeSize.Small, Branch.Flesh, new Vector2(-1345, -3830), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13422.Extra = null;
            own13422.Icon = null;
            own13422.Category = null;

            // Empty mirror of the Polearms small at (-3990, 750).
            Node own13423 = Tree.AddNode("own13423", "own13423", NodeSize.Small, Branch.Toil, new Vector2(3990, 750), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13423.Extra = null;
            own13423.Icon = null;
            own13423.Category = null;

            // Combines both small polearm crit values: 0.12f Inc chance and 0.08f Flat damage.
            Node own13424 = Tree.AddNode("own13424", "Polearms", NodeSize.Small, Branch.Toil, new Vector2(-4280, 770), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Polearms } },
                new Mod(Stat.CritDamagePct, 0.08f) { Form = Form.Flat, Overs = new[] { Subject.Polearms } },
            });
            own13424.Extra = null;
            own13424.Icon = "v2:weapon-polearms";
            own13424.Category = "Polearms";
            own13424.TopicTerms = new List<string> { "Polearms", "Древковое оружие", "polearm", "with polearms" };

            // Adds a DurationPct mod on Subject.FoodEffect with no Form, on top of the 0.08f
            // FoodPowerPct also carried by own13419. Its terms list both "Food" and "food", which
            // differ only in case.
            Node own13425 = Tree.AddNode("own13425", "Health from Food", NodeSize.Small, Branch.Flesh, new Vector2(1473, -4092), new List<Mod>
            {
                new Mod(Stat.DurationPct, 0.06f) { Overs = new[] { Subject.FoodEffect } },
                new Mod(Stat.FoodPowerPct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.OfHealth } },
            });
            own13425.Extra = null;
            own13425.Icon = "v2:fed";
            own13425.Category = "Food";
            own13425.TopicTerms = new List<string> { "Food", "Еда", "food", "health" };

            // Empty mirror of the third Swords small at (-2807, 3322).
            Node own13426 = Tree.AddNode("own13426", "own13426", NodeSize.Small, Branch.Toil, new Vector2(2807, 3322), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13426.Extra = null;
            own13426.Icon = null;
            own13426.Category = null;

            Node own13427 = Tree.AddNode("own13427", "Swords", NodeSize.Small, Branch.Toil, new Vector2(-2807, 3322), new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.02f) { Overs = new[] { Subject.Swords } },
                new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Swords } },
            });
            own13427.Extra = null;
            own13427.Icon = "v2:weapon-swords";
            own13427.Category = "Swords";
            own13427.TopicTerms = new List<string> { "Swords", "Мечи", "sword", "with swords" };

            Node own13428 = Tree.AddNode("own13428", "own13428", NodeSize.Small, Branch.Flesh, new Vector2(-1473, -4092), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13428.Extra = null;
            own13428.Icon = null;
            own13428.Category = null;

            Node own13429 = Tree.AddNode("own13429", "own13429", NodeSize.Small, Branch.Toil, new Vector2(4280, 770), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13429.Extra = null;
            own13429.Icon = null;
            own13429.Category = null;

            // Last notable in the polearm run by x: -3900, -3990, -4090, -4280 and then -4370.
            Node own13430 = Tree.AddNode("own13430", "Passage Warden", NodeSize.Notable, Branch.Toil, new Vector2(-4370, 810), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.3f) { Form = Form.Inc, Overs = new[] { Subject.Polearms } },
                new Mod(Stat.CritDamagePct, 0.2f) { Form = Form.Flat, Overs = new[] { Subject.Polearms } },
            });
            own13430.Extra = null;
            own13430.Icon = "v2:weapon-polearms";
            own13430.Category = "Polearms";
            own13430.TopicTerms = new List<string> { "Polearms", "Древковое оружие", "polearm", "with polearms" };

            // 0.1875f is exactly 3/16. The third mod has a Fed gate but no Overs, so no subject
            // limits it here.
            Node own13431 = Tree.AddNode("own13431", "Food for a Long Life", NodeSize.Notable, Branch.Flesh, new Vector2(1484, -4190), new List<Mod>
            {
                new Mod(Stat.FoodPowerPct, 0.2f) { Form = Form.Inc, Overs = new[] { Subject.OfHealth } },
                new Mod(Stat.DurationPct, 0.15f) { Form = Form.Inc, Overs = new[] { Subject.FoodEffect } },
                new Mod(Stat.HealthRegenPct, 0.1875f) { Form = Form.Inc, Gates = new[] { new Gate(Condition.Fed) } },
            });
            own13431.Extra = null;
            own13431.Icon = "v2:fed";
            own13431.Category = "Food";
            own13431.TopicTerms = new List<string> { "Food", "Еда", "health", "food", "while fed" };

            // Empty mirror of Steel in a Half Turn; it still gets MasteryNotable.
            Node own13432 = Tree.AddNode("own13432", "own13432", NodeSize.Notable, Branch.Toil, new Vector2(2886, 3380), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13432.Extra = null;
            own13432.Icon = null;
            own13432.Category = null;
            // MasteryNotable is set on four nodes here, two of them empty placeholders. Only
            // own13433 also gets a MasteryId and Options.
            own13432.MasteryNotable = true;

            Node own13433 = Tree.AddNode("own13433", "Steel in a Half Turn", NodeSize.Notable, Branch.Toil, new Vector2(-2886, 3380), new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.05f) { Overs = new[] { Subject.Swords } },
                new Mod(Stat.CritChance, 0.3f) { Form = Form.Inc, Overs = new[] { Subject.Swords } },
            });
            own13433.Extra = null;
            own13433.Icon = "v2:weapon-swords";
            own13433.Category = "Swords";
            own13433.TopicTerms = new List<string> { "Swords", "Мечи", "sword", "with swords" };
            own13433.MasteryNotable = true;
            own13433.MasteryId = "cat:pov:plan-swords";
            // Options is a separate list from the Mod list given to AddNode. Each option has its
            // own Id, Icon, Broken flag, Extra and Mods, so picking one option adds mods beside
            // the node's base two.
            own13433.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // The first option converts on Slashing, Lightning and Swords at 0.5f. The
                    // second option's @ verbatim name has no escapes, so it equals the plain
                    // string.
                    Name = "Рунная кромка",
                    Id = "o2045",
                    Icon = "v2m:plan-siweapons-m-39b15965",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.Conversion, 0.5f) { Overs = new[] { Subject.Slashing, Subject.Lightning, Subject.Swords } },
                    },
                },
                new NodeOption
                {
                    Name = @"Elemental Edge",
                    Id = "o2455",
                    Icon = "v2m:newtry-ElementalEdge",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.DamagePct, 0.6f) { Form = Form.Inc, Overs = new[] { Subject.Swords, Subject.Elemental, Subject.ChargedAttack } },
                    },
                },
            };

            // Empty Flesh mastery placeholder mirroring Food for a Long Life at (1484, -4190).
            Node own13434 = Tree.AddNode("own13434", "own13434", NodeSize.Notable, Branch.Flesh, new Vector2(-1484, -4190), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13434.Extra = null;
            own13434.Icon = null;
            own13434.Category = null;
            own13434.MasteryNotable = true;

            // Empty Toil mastery placeholder mirroring Passage Warden at (-4370, 810).
            Node own13435 = Tree.AddNode("own13435", "own13435", NodeSize.Notable, Branch.Toil, new Vector2(4370, 810), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13435.Extra = null;
            own13435.Icon = null;
            own13435.Category = null;
            own13435.MasteryNotable = true;

            // Gate.On builds a trigger gate from Trigger.ConsecutiveHits and a count of 3, where
            // Fed gates above use the Gate constructor with a Condition.
            Node own13436 = Tree.AddNode("own13436", "Adrenaline and Trinkets", NodeSize.Small, Branch.Toil, new Vector2(-3830, 420), new List<Mod>
            {
                new Mod(Stat.AdrenalineGainPct, 0.08f) { Gates = new[] { Gate.On(Trigger.ConsecutiveHits, 3) } },
            });
            own13436.Extra = null;
            own13436.Icon = "v2:adrenaline";
            own13436.Category = "Adrenaline and Trinkets";
            // The only node in this method that sets Tags; its single tag is the same string as
            // its Category.
            own13436.Tags = new List<string> { "Adrenaline and Trinkets" };
            own13436.TopicTerms = new List<string> { "Adrenaline", "Trinkets", "Адреналин", "Тринкеты" };

            // Flesh crossbow node, paired with the empty own13440 at (-1551, -3527).
            Node own13437 = Tree.AddNode("own13437", "Crossbows", NodeSize.Small, Branch.Flesh, new Vector2(1551, -3527), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } },
            });
            own13437.Extra = null;
            own13437.Icon = "v2:weapon-crossbows";
            own13437.Category = "Crossbows";
            own13437.TopicTerms = new List<string> { "Crossbows", "Арбалеты", "crossbow", "with crossbows" };

            // In the Steel pair, both sides carry mods: Spores here and Forging the Link at
            // (-2279, 3107).
            Node own13438 = Tree.AddNode("own13438", "Spores", NodeSize.Small, Branch.Steel, new Vector2(2279, 3107), new List<Mod>
            {
                new Mod(Stat.StatusDurationPct, 0.08f) { Overs = new[] { Subject.Spore } },
            });
            own13438.Extra = null;
            own13438.Icon = "v2:spores";
            own13438.Category = "Spores";
            own13438.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };

            // Uses a Flat mod with no Overs or Gates, so nothing here limits it to a subject or
            // condition. The stat name gives its unit as seconds.
            Node own13439 = Tree.AddNode("own13439", "Forging the Link", NodeSize.Small, Branch.Steel, new Vector2(-2279, 3107), new List<Mod>
            {
                new Mod(Stat.LinkGraceSeconds, 0.5f) { Form = Form.Flat },
            });
            own13439.Extra = null;
            own13439.Icon = "v2:link";
            own13439.Category = "Ally Links";
            own13439.TopicTerms = new List<string> { "Ally Links", "Связи с союзниками" };

            Node own13440 = Tree.AddNode("own13440", "own13440", NodeSize.Small, Branch.Flesh, new Vector2(-1551, -3527), System.Array.Empty<System.ValueTuple<Stat, float>>());
            own13440.Extra = null;
            own13440.Icon = null;
            own13440.Category = null;

            // Overs names two subjects, GroundEffect and Poison. This node sits at (3830, 420),
            // mirroring the Toil adrenaline node at (-3830, 420).
            Node own13441 = Tree.AddNode("own13441", "Poisoned Ground", NodeSize.Small, Branch.Steel, new Vector2(3830, 420), new List<Mod>
            {
                new Mod(Stat.AreaPct, 0.04f) { Form = Form.Inc, Overs = new[] { Subject.GroundEffect, Subject.Poison } },
            });
            own13441.Extra = null;
            own13441.Icon = "v2:ground-poisoned";
            own13441.Category = "Poisoned Ground";
            // The terms include a hyphenated "source-Poison" token beside the plain category
            // phrases. This is the last node the method registers.
            own13441.TopicTerms = new List<string> { "Poisoned Ground", "source-Poison", "Ground Effects" };
        }
    }
}
