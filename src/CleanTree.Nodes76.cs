/*
 * Builds one batch of passive-tree nodes: Nodes76 creates forty nodes through Tree.AddNode and,
 * after each call, sets display and grouping fields on the Node that call returns. One local
 * variable holds the latest node, so each block of setters must come right after its own AddNode
 * call. Nodes rotate through the Flesh, Toil and Steel branches in that order, and many Toil and
 * Steel nodes sit at positions mirrored across x = 0. Two nodes also attach a mastery id and a
 * list of NodeOption choices, each choice carrying a single mod.
 */
using System;
using System.Collections.Generic;
using PassiveTree;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no input and returns nothing; its only effects are the AddNode calls and the field
        /// writes on the nodes they return.
        /// </summary>
        private static void Nodes76()
        {
            // AddNode is called in two shapes here: a List<Mod> wherever a mod sets Form, Overs or
            // Gates, and a (Stat, float)[] array only for a bare stat and value. In this call the
            // 0.06 DamagePct is limited through Overs to Subject.OneHanded.
            Node node = Tree.AddNode("own12522", "One-Handed Weapons", NodeSize.Small, Branch.Flesh, new Vector2(210f, -3390f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.OneHanded } }
            });
            // Extra is written as null explicitly on each node in this method, rather than left at
            // whatever the returned Node holds.
            node.Extra = null;
            node.Icon = "v2:onehanded";
            node.Category = "One-Handed Weapons";
            // TopicTerms mixes the English category, its Russian equivalent and lower-case
            // phrases. Several gated nodes below also append their trigger phrase, such as "when
            // hit" or "on dodge".
            node.TopicTerms = new List<string> { "One-Handed Weapons", "Одноручное оружие", "one-handed", "with one-handed weapons" };

            // This node, own12526, own12529 and own12535 use their id as the name, pass an empty
            // stat array and set Icon and Category to null.
            node = Tree.AddNode("own12523", "own12523", NodeSize.Small, Branch.Toil, new Vector2(2831f, 1877f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            // Overs can take more than one subject. This node passes TwoHanded and Melee, and the
            // two-handed notables below reuse the same pair.
            node = Tree.AddNode("own12524", "Two-Handed Melee Weapons", NodeSize.Small, Branch.Steel, new Vector2(-3041f, 1513f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.TwoHanded, Subject.Melee } }
            });
            node.Extra = null;
            node.Icon = "v2:twohanded";
            node.Category = "Two-Handed Weapons";
            node.TopicTerms = new List<string> { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons", "melee", "in melee" };

            // Unlike the id-named nodes, this one and own12531 get an empty name and an empty
            // Category string instead of null, so a check for null alone will not match them.
            node = Tree.AddNode("own12525", "", NodeSize.Notable, Branch.Flesh, new Vector2(-220f, -3300f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = "";

            node = Tree.AddNode("own12526", "own12526", NodeSize.Notable, Branch.Toil, new Vector2(2968f, 1459f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
            // MasteryNotable is set here without a MasteryId or Options, as on own12529. Only
            // own12528 and own12561 in this method set all three.
            node.MasteryNotable = true;

            // A gated mod: Gates holds one Gate from Gate.On with Trigger.WasHit and Subject.None.
            // Every Gate.On call in this method passes the same 3f second argument. No Overs is
            // set on this mod.
            node = Tree.AddNode("own12527", "Tempered by Scars", NodeSize.Notable, Branch.Steel, new Vector2(-2748f, 1841f), new List<Mod>
            {
                new Mod(Stat.ArmorPct, 0.3f, false) { Gates = new Gate[] { Gate.On(Trigger.WasHit, 3f, Subject.None) } }
            });
            node.Extra = null;
            node.Icon = "v2:composite-health-armour";
            node.Category = "Health and Armour";
            node.TopicTerms = new List<string> { "Health and Armour", "Здоровье и броня", "when hit" };

            // Two mods on one node, both over Subject.OneHanded: a DamagePct with no Form set and
            // a CritChance with Form.Inc. Compare own12522, which gives 0.06 DamagePct on the same
            // subject against 0.15 here.
            node = Tree.AddNode("own12528", "Jarl's Right Hand", NodeSize.Notable, Branch.Flesh, new Vector2(220f, -3300f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.15f, false) { Overs = new Subject[] { Subject.OneHanded } },
                new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.OneHanded } }
            });
            node.Extra = null;
            node.Icon = "v2:onehanded";
            node.Category = "One-Handed Weapons";
            node.TopicTerms = new List<string> { "One-Handed Weapons", "Одноручное оружие", "one-handed", "with one-handed weapons" };
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:plan-onehand";
            // Options holds the choices attached to this notable. Each NodeOption has its own Id
            // and icon and exactly one Mod, with value 1f, whose stat belongs to that option
            // alone.
            node.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // Option names on this node are in Russian and Extra is null. The options on
                    // own12561 use English names and a descriptive Extra sentence instead.
                    Name = "Перехват",
                    Id = "o1748",
                    Icon = "v2m:plan-onehand-m-f6aab25a",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.MasteryOnehand1, 1f, false) }
                },
                new NodeOption
                {
                    Name = "Лёгкая рука",
                    Id = "o1749",
                    Icon = "v2m:plan-onehand-m-1c3b06ac",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.MasteryOnehand2, 1f, false) }
                }
            };

            // Positioned as the mirror of Tempered by Scars across x = 0: (2748, 1841) here
            // against (-2748, 1841). This Toil node has no stats and its id as its name.
            node = Tree.AddNode("own12529", "own12529", NodeSize.Notable, Branch.Toil, new Vector2(2748f, 1841f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
            node.MasteryNotable = true;

            // Three mods: DamagePct and AreaPct, both Form.Inc over TwoHanded and Melee, and a
            // Form.Flat AttrMight of 15f with no Overs.
            node = Tree.AddNode("own12530", "Giant's Sweep", NodeSize.Notable, Branch.Steel, new Vector2(-2968f, 1459f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.15f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.TwoHanded, Subject.Melee } },
                new Mod(Stat.AreaPct, 0.1f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.TwoHanded, Subject.Melee } },
                new Mod(Stat.AttrMight, 15f, false) { Form = Form.Flat }
            });
            node.Extra = null;
            node.Icon = "v2:twohanded";
            node.Category = "Two-Handed Weapons";
            // Tags is assigned on only some nodes: "twohand" here and on Rumble of Heavy Steel,
            // "traps" on own12544 and own12550, and "general-ailments" on own12547 and own12553.
            // The rest leave Tags as the returned node had it.
            node.Tags = new List<string> { "twohand" };
            node.TopicTerms = new List<string> { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons", "melee", "in melee" };

            node = Tree.AddNode("own12531", "", NodeSize.Notable, Branch.Flesh, new Vector2(-310f, -3380f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = "";

            // Each mod names its own subjects: AttackSpeedPct applies over Bombs, while the
            // Form.Flat RefundChance of 0.125 applies over ThrownAmmo and Throwing.
            node = Tree.AddNode("own12532", "Careful Throw", NodeSize.Notable, Branch.Toil, new Vector2(3082f, 1422f), new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.05f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Bombs } },
                new Mod(Stat.RefundChance, 0.125f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.ThrownAmmo, Subject.Throwing } }
            });
            node.Extra = null;
            node.Icon = "v2:bombs";
            node.Category = "Bombs";
            node.TopicTerms = new List<string> { "Bombs", "Бомбы", "bomb throwing", "бросок бомбы", "chance to save bombs", "шанс не потратить бомбу", "bomb throw speed", "скорость броска бомб" };

            // Uses the array form, so this 0.15 ArmorPct sets no Form, Overs or Gates at the call
            // site. Anvil's Memory (own12546) gives the same 0.15 ArmorPct through a Mod with
            // Form.Inc.
            node = Tree.AddNode("own12533", "Old Drengr's Armour", NodeSize.Notable, Branch.Steel, new Vector2(-2772f, 1958f), new (Stat, float)[] { (Stat.ArmorPct, 0.15f) });
            node.Extra = null;
            node.Icon = "v2:composite-health-armour";
            node.Category = "Health and Armour";
            node.TopicTerms = new List<string> { "Health and Armour", "Здоровье и броня" };

            // The Dodge gate and the OneHanded Overs sit on the same DamagePct mod. The
            // CritDamagePct mod has Overs but no gate, and TopicTerms adds "on dodge" to match.
            node = Tree.AddNode("own12534", "One Hand's Steel", NodeSize.Notable, Branch.Flesh, new Vector2(310f, -3380f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.3f, false) { Gates = new Gate[] { Gate.On(Trigger.Dodge, 3f, Subject.None) }, Overs = new Subject[] { Subject.OneHanded } },
                new Mod(Stat.CritDamagePct, 0.2f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.OneHanded } }
            });
            node.Extra = null;
            node.Icon = "v2:onehanded";
            node.Category = "One-Handed Weapons";
            node.TopicTerms = new List<string> { "One-Handed Weapons", "Одноручное оружие", "one-handed", "with one-handed weapons", "on dodge" };

            node = Tree.AddNode("own12535", "own12535", NodeSize.Notable, Branch.Toil, new Vector2(2772f, 1958f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            // Unlike Giant's Sweep, the AreaPct mod here has no Overs. It is conditioned instead
            // through its Gate, which uses Trigger.Stagger with Subject.TwoHandedMelee as the
            // third argument. The DamagePct and AttrMight mods repeat Giant's Sweep values.
            node = Tree.AddNode("own12536", "Rumble of Heavy Steel", NodeSize.Notable, Branch.Steel, new Vector2(-3082f, 1422f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.15f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.TwoHanded, Subject.Melee } },
                new Mod(Stat.AreaPct, 0.15f, false) { Form = Form.Inc, Gates = new Gate[] { Gate.On(Trigger.Stagger, 3f, Subject.TwoHandedMelee) } },
                new Mod(Stat.AttrMight, 15f, false) { Form = Form.Flat }
            });
            node.Extra = null;
            node.Icon = "v2:twohanded";
            node.Category = "Two-Handed Weapons";
            node.Tags = new List<string> { "twohand" };
            node.TopicTerms = new List<string> { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons", "melee", "in melee", "on stagger" };

            // The three Weapon Oils small nodes (own12537, own12549, own12555) each give 0.06
            // PotencyPct over Subject.AppliedOil. The oil notables give 0.3 (own12543) and 0.225
            // (own12561).
            node = Tree.AddNode("own12537", "Weapon Oils", NodeSize.Small, Branch.Flesh, new Vector2(-590f, -3610f), new List<Mod>
            {
                new Mod(Stat.PotencyPct, 0.06f, false) { Overs = new Subject[] { Subject.AppliedOil } }
            });
            node.Extra = null;
            node.Icon = "v2:oils";
            node.Category = "Weapon Oils";
            node.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла", "applied oil" };

            // This first Traps small node raises CritChance by 0.12. The later Traps small nodes
            // (own12550, own12556) raise DamagePct by 0.08 instead, also Form.Inc over
            // Subject.Traps.
            node = Tree.AddNode("own12538", "Traps", NodeSize.Small, Branch.Toil, new Vector2(3421f, 1294f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Traps } }
            });
            node.Extra = null;
            node.Icon = "v2:traps";
            node.Category = "Traps";
            node.TopicTerms = new List<string> { "Traps", "Ловушки", "trap", "with mines and traps" };

            // Uses the same MeadConsumed gate as Healing Draught (own12545), which gives 0.225
            // against 0.09 here. The other two Healing small nodes use the array form with 0.06
            // and no gate.
            node = Tree.AddNode("own12539", "Healing", NodeSize.Small, Branch.Steel, new Vector2(-2831f, 2316f), new List<Mod>
            {
                new Mod(Stat.HealingEffectPct, 0.09f, false) { Gates = new Gate[] { Gate.On(Trigger.MeadConsumed, 3f, Subject.None) } }
            });
            node.Extra = null;
            node.Icon = "v2:healing";
            node.Category = "Healing";
            node.TopicTerms = new List<string> { "Healing", "Лечение" };

            node = Tree.AddNode("own12540", "Armour", NodeSize.Small, Branch.Flesh, new Vector2(590f, -3610f), new (Stat, float)[] { (Stat.ArmorPct, 0.06f) });
            node.Extra = null;
            node.Icon = "v2:armour";
            node.Category = "Armour";
            node.TopicTerms = new List<string> { "Armour", "Броня" };

            // Display names repeat with different stats. This "Ailment Potency" node sets
            // AilmentDurationPct, while own12553 and own12559 of the same name set
            // AilmentDamagePct, so find nodes by id rather than by name.
            node = Tree.AddNode("own12541", "Ailment Potency", NodeSize.Small, Branch.Toil, new Vector2(2831f, 2316f), new List<Mod>
            {
                new Mod(Stat.AilmentDurationPct, 0.06f, false) { Form = Form.Inc }
            });
            node.Extra = null;
            node.Icon = "v2:general-ailments";
            node.Category = "Ailments";
            node.TopicTerms = new List<string> { "Ailments", "Недуги" };

            node = Tree.AddNode("own12542", "Auras and Presence", NodeSize.Small, Branch.Steel, new Vector2(-3421f, 1294f), new (Stat, float)[] { (Stat.AuraEffectPct, 0.04f) });
            node.Extra = null;
            node.Icon = "v2:auras";
            node.Category = "Auras";
            node.TopicTerms = new List<string> { "Auras", "Ауры" };

            // This gate comes from the Gate constructor with Condition.ComboFinisher and 0f, not
            // from Gate.On with a Trigger. TopicTerms marks it with "on chain finishers".
            node = Tree.AddNode("own12543", "Oil of the Last Blow", NodeSize.Notable, Branch.Flesh, new Vector2(-580f, -3500f), new List<Mod>
            {
                new Mod(Stat.PotencyPct, 0.3f, false) { Gates = new Gate[] { new Gate(Condition.ComboFinisher, 0f) }, Overs = new Subject[] { Subject.AppliedOil } }
            });
            node.Extra = null;
            node.Icon = "v2:oils";
            node.Category = "Weapon Oils";
            node.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла", "applied oil", "on chain finishers" };

            // The AilmentBuildPct mod lists Staggering and Traps in Overs, and TopicTerms adds
            // "stagger" to match. The CritChance mod keeps the Traps subject alone.
            node = Tree.AddNode("own12544", "Steel Snare", NodeSize.Notable, Branch.Toil, new Vector2(3321f, 1248f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Traps } },
                new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Staggering, Subject.Traps } }
            });
            node.Extra = null;
            node.Icon = "v2:traps";
            node.Category = "Traps";
            node.Tags = new List<string> { "traps" };
            node.TopicTerms = new List<string> { "Traps", "Ловушки", "trap", "with mines and traps", "stagger" };

            node = Tree.AddNode("own12545", "Healing Draught", NodeSize.Notable, Branch.Steel, new Vector2(-2741f, 2252f), new List<Mod>
            {
                new Mod(Stat.HealingEffectPct, 0.225f, false) { Gates = new Gate[] { Gate.On(Trigger.MeadConsumed, 3f, Subject.None) } }
            });
            node.Extra = null;
            node.Icon = "v2:healing";
            node.Category = "Healing";
            node.TopicTerms = new List<string> { "Healing", "Лечение" };

            node = Tree.AddNode("own12546", "Anvil's Memory", NodeSize.Notable, Branch.Flesh, new Vector2(580f, -3500f), new List<Mod>
            {
                new Mod(Stat.ArmorPct, 0.15f, false) { Form = Form.Inc }
            });
            node.Extra = null;
            node.Icon = "v2:armour";
            node.Category = "Armour";
            node.TopicTerms = new List<string> { "Armour", "Броня" };

            // Lingering Sickness gives 0.15 AilmentDurationPct against 0.06 on own12541. It
            // mirrors Healing Draught across x = 0 at (2741, 2252).
            node = Tree.AddNode("own12547", "Lingering Sickness", NodeSize.Notable, Branch.Toil, new Vector2(2741f, 2252f), new List<Mod>
            {
                new Mod(Stat.AilmentDurationPct, 0.15f, false) { Form = Form.Inc }
            });
            node.Extra = null;
            node.Icon = "v2:general-ailments";
            node.Category = "Ailments";
            node.Tags = new List<string> { "general-ailments" };
            node.TopicTerms = new List<string> { "Ailments", "Недуги" };

            // Gives 0.1 AuraEffectPct through the array form and mirrors Steel Snare at (3321,
            // 1248). The small aura nodes use AuraEffectPct 0.04 once and AuraLingerSeconds 1.2
            // twice.
            node = Tree.AddNode("own12548", "Strength Beneath the Banner", NodeSize.Notable, Branch.Steel, new Vector2(-3321f, 1248f), new (Stat, float)[] { (Stat.AuraEffectPct, 0.1f) });
            node.Extra = null;
            node.Icon = "v2:auras";
            node.Category = "Auras";
            node.TopicTerms = new List<string> { "Auras", "Ауры" };

            node = Tree.AddNode("own12549", "Weapon Oils", NodeSize.Small, Branch.Flesh, new Vector2(-420f, -3470f), new List<Mod>
            {
                new Mod(Stat.PotencyPct, 0.06f, false) { Overs = new Subject[] { Subject.AppliedOil } }
            });
            node.Extra = null;
            node.Icon = "v2:oils";
            node.Category = "Weapon Oils";
            node.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла", "applied oil" };

            node = Tree.AddNode("own12550", "Traps", NodeSize.Small, Branch.Toil, new Vector2(3215f, 1371f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Traps } }
            });
            node.Extra = null;
            node.Icon = "v2:traps";
            node.Category = "Traps";
            node.Tags = new List<string> { "traps" };
            node.TopicTerms = new List<string> { "Traps", "Ловушки", "trap", "with mines and traps" };

            // The Healing small nodes own12551 and own12557 sit at (-2795, 2099) and (-2709,
            // 2049). The Ailment Potency nodes own12553 and own12559 mirror them on the Toil side.
            node = Tree.AddNode("own12551", "Healing", NodeSize.Small, Branch.Steel, new Vector2(-2795f, 2099f), new (Stat, float)[] { (Stat.HealingEffectPct, 0.06f) });
            node.Extra = null;
            node.Icon = "v2:healing";
            node.Category = "Healing";
            node.TopicTerms = new List<string> { "Healing", "Лечение" };

            node = Tree.AddNode("own12552", "Armour", NodeSize.Small, Branch.Flesh, new Vector2(420f, -3470f), new (Stat, float)[] { (Stat.ArmorPct, 0.06f) });
            node.Extra = null;
            node.Icon = "v2:armour";
            node.Category = "Armour";
            node.TopicTerms = new List<string> { "Armour", "Броня" };

            node = Tree.AddNode("own12553", "Ailment Potency", NodeSize.Small, Branch.Toil, new Vector2(2795f, 2099f), new List<Mod>
            {
                new Mod(Stat.AilmentDamagePct, 0.04f, false) { Form = Form.Inc }
            });
            node.Extra = null;
            node.Icon = "v2:general-ailments";
            node.Category = "Ailments";
            node.Tags = new List<string> { "general-ailments" };
            node.TopicTerms = new List<string> { "Ailments", "Недуги" };

            // Shares its name with own12542 but sets a different stat, AuraLingerSeconds instead
            // of AuraEffectPct. own12560 repeats this node's stat and value.
            node = Tree.AddNode("own12554", "Auras and Presence", NodeSize.Small, Branch.Steel, new Vector2(-3215f, 1371f), new (Stat, float)[] { (Stat.AuraLingerSeconds, 1.2f) });
            node.Extra = null;
            node.Icon = "v2:auras";
            node.Category = "Auras";
            node.TopicTerms = new List<string> { "Auras", "Ауры" };

            node = Tree.AddNode("own12555", "Weapon Oils", NodeSize.Small, Branch.Flesh, new Vector2(-420f, -3370f), new List<Mod>
            {
                new Mod(Stat.PotencyPct, 0.06f, false) { Overs = new Subject[] { Subject.AppliedOil } }
            });
            node.Extra = null;
            node.Icon = "v2:oils";
            node.Category = "Weapon Oils";
            node.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла", "applied oil" };

            node = Tree.AddNode("own12556", "Traps", NodeSize.Small, Branch.Toil, new Vector2(3129f, 1321f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Traps } }
            });
            node.Extra = null;
            node.Icon = "v2:traps";
            node.Category = "Traps";
            node.TopicTerms = new List<string> { "Traps", "Ловушки", "trap", "with mines and traps" };

            node = Tree.AddNode("own12557", "Healing", NodeSize.Small, Branch.Steel, new Vector2(-2709f, 2049f), new (Stat, float)[] { (Stat.HealingEffectPct, 0.06f) });
            node.Extra = null;
            node.Icon = "v2:healing";
            node.Category = "Healing";
            node.TopicTerms = new List<string> { "Healing", "Лечение" };

            // The three small Armour nodes (own12540, own12552, own12558) each give 0.06 ArmorPct
            // through the array form. All sit on the Flesh side at x = 590, 420 and 420.
            node = Tree.AddNode("own12558", "Armour", NodeSize.Small, Branch.Flesh, new Vector2(420f, -3370f), new (Stat, float)[] { (Stat.ArmorPct, 0.06f) });
            node.Extra = null;
            node.Icon = "v2:armour";
            node.Category = "Armour";
            node.TopicTerms = new List<string> { "Armour", "Броня" };

            node = Tree.AddNode("own12559", "Ailment Potency", NodeSize.Small, Branch.Toil, new Vector2(2709f, 2049f), new List<Mod>
            {
                new Mod(Stat.AilmentDamagePct, 0.04f, false) { Form = Form.Inc }
            });
            node.Extra = null;
            node.Icon = "v2:general-ailments";
            node.Category = "Ailments";
            node.TopicTerms = new List<string> { "Ailments", "Недуги" };

            node = Tree.AddNode("own12560", "Auras and Presence", NodeSize.Small, Branch.Steel, new Vector2(-3129f, 1321f), new (Stat, float)[] { (Stat.AuraLingerSeconds, 1.2f) });
            node.Extra = null;
            node.Icon = "v2:auras";
            node.Category = "Auras";
            node.TopicTerms = new List<string> { "Auras", "Ауры" };

            // The last node in the method: a mastery notable whose own mod is 0.225 PotencyPct
            // over AppliedOil, gated on PrimaryAttackHit. Its TopicTerms gives that trigger phrase
            // in both English and Russian.
            node = Tree.AddNode("own12561", "Oil of the First Blow", NodeSize.Notable, Branch.Flesh, new Vector2(-420f, -3280f), new List<Mod>
            {
                new Mod(Stat.PotencyPct, 0.225f, false) { Gates = new Gate[] { Gate.On(Trigger.PrimaryAttackHit, 3f, Subject.None) }, Overs = new Subject[] { Subject.AppliedOil } }
            });
            node.Extra = null;
            node.Icon = "v2:oils";
            node.Category = "Weapon Oils";
            node.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла", "applied oil", "on primary attack hit", "при попадании основной атакой" };
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:plan-oils";
            // Three options, each pairing a one-sentence Extra with a single 1f mod of its own
            // stat: OilOnMove, OilOnClubs and OilOnFists. Broken is false on all three, as on the
            // one-handed options.
            node.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    Name = "Oil on the Move",
                    Id = "o1734",
                    Icon = "v2m:plan-oils-m-203cef75",
                    Broken = false,
                    Extra = "You can apply weapon oils while moving.",
                    Mods = new List<Mod> { new Mod(Stat.OilOnMove, 1f, false) }
                },
                new NodeOption
                {
                    Name = "Oiled Clubs",
                    Id = "o1735",
                    Icon = "v2m:plan-oils-m-24b3378a",
                    Broken = false,
                    Extra = "Weapon oils can be applied to clubs.",
                    Mods = new List<Mod> { new Mod(Stat.OilOnClubs, 1f, false) }
                },
                new NodeOption
                {
                    Name = "Oiled Fists",
                    Id = "o1736",
                    Icon = "v2m:plan-oils-m-24b3378a-fists",
                    Broken = false,
                    Extra = "Weapon oils can be applied to fists.",
                    Mods = new List<Mod> { new Mod(Stat.OilOnFists, 1f, false) }
                }
            };
        }
    }
}
