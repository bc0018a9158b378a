/*
 * Registers a batch of passive-tree nodes with Tree by calling Tree.AddNode for each one and then
 * filling in display and search fields on the node it returns. Nodes68 takes no input and returns
 * nothing, so its only effect goes through Tree, and a second call would issue every AddNode again
 * with the same ids. The single local node is reused: each block assigns it the newly added node
 * and then sets Extra, Icon, Category and, where present, Tags, TopicTerms, mastery fields and
 * Options, so those setters must follow their own AddNode. Most positions come in pairs with x
 * negated and y equal.
 */
using UnityEngine;
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Builds nodes own12202 through own12241 in id order. The id strings go to Tree.AddNode as
        /// written, so editing one changes the id that reaches Tree.
        /// </summary>
        private static void Nodes68()
        {
            // AddNode takes an id, display name, size, branch, position and an optional mod list,
            // and returns the node that the following lines configure. Here StatusDurationPct is
            // 0.08 with Form.Inc; the notable own12214 uses the same stat and form at 0.2.
            Node node = Tree.AddNode("own12202", "Effect Duration", NodeSize.Small, Branch.Etched, new Vector2(3166f, 177f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.StatusDurationPct, 0.08f) { Form = Form.Inc } });
            // Every node in this method sets Extra to null. In this method, the only Extra text is
            // on one NodeOption of own12219.
            node.Extra = null;
            node.Icon = "v2:effect-duration";
            node.Category = "Effect Duration";
            // Only own12202, own12214 and own12220 set Tags here, each to the single tag
            // "duration". The other nodes never assign Tags.
            node.Tags = new System.Collections.Generic.List<string> { "duration" };
            // TopicTerms pairs the English category with its Russian form. Later nodes append
            // phrases that match the subjects or conditions their mods use.
            node.TopicTerms = new System.Collections.Generic.List<string> { "Effect Duration", "Длительность эффектов" };

            // Form.Flat sets how the value is applied, and the Gate built from Condition.ShieldUp
            // ties the mod to that condition. TopicTerms adds the matching phrase "while shield
            // raised".
            node = Tree.AddNode("own12203", "Ailment Resistance and Cleansing", NodeSize.Small, Branch.Dormant, new Vector2(-1736f, 2653f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentResistPct, 0.06f) { Form = Form.Flat, Gates = new[] { new Gate(Condition.ShieldUp) } } });
            node.Extra = null;
            node.Icon = "v2:ailment-res";
            node.Category = "Ailment Resistance";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Ailment Resistance", "Сопротивление недугам", "while shield raised" };

            // Overs narrows the mod to the listed Subject values, here only ChargedAttack. No Form
            // is set, so DamagePct 0.12 takes whatever Mod uses by default.
            node = Tree.AddNode("own12204", "Charged Attacks", NodeSize.Small, Branch.Ascended, new Vector2(1430f, -2830f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.12f) { Overs = new[] { Subject.ChargedAttack } } });
            node.Extra = null;
            node.Icon = "v2:charged";
            node.Category = "Charged Attacks";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks" };

            // This node is called without a mod list, so it gets no mods, and its name and
            // Category are empty strings with a null Icon. It sits at (1736, 2653), mirroring
            // own12203 at (-1736, 2653). In the same way, own12211, own12217 and own12223 mirror
            // the other Dormant ailment-resistance nodes.
            node = Tree.AddNode("own12205", "", NodeSize.Small, Branch.Toil, new Vector2(1736f, 2653f));
            node.Extra = null;
            node.Icon = null;
            node.Category = "";

            // Mirrors own12202 across x. Subject.Mead scopes ConsumedBrewEffectPct 0.06, the stat
            // that notable own12218 sets to 0.15.
            node = Tree.AddNode("own12206", "Meads", NodeSize.Small, Branch.Dormant, new Vector2(-3166f, 177f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.ConsumedBrewEffectPct, 0.06f) { Overs = new[] { Subject.Mead } } });
            node.Extra = null;
            node.Icon = "v2:mead";
            node.Category = "Meads";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Meads", "Медовухи", "fermented mead" };

            // AilmentDurationPct 0.04 is scoped to Bleeding. The notable own12219 uses the same
            // stat and subject at 0.1.
            node = Tree.AddNode("own12207", "Bleeding", NodeSize.Small, Branch.Ascended, new Vector2(-1500f, -2840f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentDurationPct, 0.04f) { Overs = new[] { Subject.Bleeding } } });
            node.Extra = null;
            node.Icon = "v2:bleed";
            node.Category = "Bleeding";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding" };

            // Shares its name, icon and category with own12202 but uses a different stat,
            // BuffDurationPct, at 0.06, and sets no Tags.
            node = Tree.AddNode("own12208", "Effect Duration", NodeSize.Small, Branch.Etched, new Vector2(3210f, 121f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.BuffDurationPct, 0.06f) { Form = Form.Inc } });
            node.Extra = null;
            node.Icon = "v2:effect-duration";
            node.Category = "Effect Duration";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Effect Duration", "Длительность эффектов" };

            // Repeats the mod of own12203 exactly, at a nearby position, (-1710, 2719).
            node = Tree.AddNode("own12209", "Ailment Resistance and Cleansing", NodeSize.Small, Branch.Dormant, new Vector2(-1710f, 2719f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentResistPct, 0.06f) { Form = Form.Flat, Gates = new[] { new Gate(Condition.ShieldUp) } } });
            node.Extra = null;
            node.Icon = "v2:ailment-res";
            node.Category = "Ailment Resistance";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Ailment Resistance", "Сопротивление недугам", "while shield raised" };

            // Lists two Overs subjects, ChargedAttack and Staggering, and adds "stagger" to
            // TopicTerms to match. Notable own12222 uses the same stat and subjects at 0.8.
            node = Tree.AddNode("own12210", "Charged Attacks", NodeSize.Small, Branch.Ascended, new Vector2(1500f, -2840f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentBuildPct, 0.32f) { Overs = new[] { Subject.ChargedAttack, Subject.Staggering } } });
            node.Extra = null;
            node.Icon = "v2:charged";
            node.Category = "Charged Attacks";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks", "stagger" };

            node = Tree.AddNode("own12211", "", NodeSize.Small, Branch.Toil, new Vector2(1710f, 2719f));
            node.Extra = null;
            node.Icon = null;
            node.Category = "";

            // Scopes DurationPct 0.08 to Mead and ConsumedMead and adds the "consumed mead" term.
            // The same stat and pair reappear at 0.2 on own12224.
            node = Tree.AddNode("own12212", "Meads", NodeSize.Small, Branch.Dormant, new Vector2(-3210f, 121f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.DurationPct, 0.08f) { Overs = new[] { Subject.Mead, Subject.ConsumedMead } } });
            node.Extra = null;
            node.Icon = "v2:mead";
            node.Category = "Meads";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Meads", "Медовухи", "fermented mead", "consumed mead" };

            // The first notable here; in the AddNode call, only the NodeSize changes.
            // AilmentDamagePct 0.1 is scoped to Bleeding and VsLowLife, and TopicTerms adds
            // "against low life enemies".
            node = Tree.AddNode("own12213", "Last Drops", NodeSize.Notable, Branch.Ascended, new Vector2(-1370f, -2890f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentDamagePct, 0.1f) { Overs = new[] { Subject.Bleeding, Subject.VsLowLife } } });
            node.Extra = null;
            node.Icon = "v2:bleed";
            node.Category = "Bleeding";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding", "against low life enemies" };

            // The notable counterpart of own12202, with StatusDurationPct raised from 0.08 to 0.2
            // under the same Form.Inc and tag.
            node = Tree.AddNode("own12214", "Lingering Resonance", NodeSize.Notable, Branch.Etched, new Vector2(3188f, 259f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.StatusDurationPct, 0.2f) { Form = Form.Inc } });
            node.Extra = null;
            node.Icon = "v2:effect-duration";
            node.Category = "Effect Duration";
            node.Tags = new System.Collections.Generic.List<string> { "duration" };
            node.TopicTerms = new System.Collections.Generic.List<string> { "Effect Duration", "Длительность эффектов" };

            // Unlike the small ailment-resistance nodes, this notable's mod has no ShieldUp gate,
            // so its TopicTerms leave out "while shield raised".
            node = Tree.AddNode("own12215", "Stubborn Flesh", NodeSize.Notable, Branch.Dormant, new Vector2(-1818f, 2631f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentResistPct, 0.1f) { Form = Form.Flat } });
            node.Extra = null;
            node.Icon = "v2:ailment-res";
            node.Category = "Ailment Resistance";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Ailment Resistance", "Сопротивление недугам" };

            // Holds two mods in one list, both scoped to ChargedAttack: DamagePct 0.3 with no
            // Form, and CritChance 0.6 with Form.Inc.
            node = Tree.AddNode("own12216", "Decisive Swing", NodeSize.Notable, Branch.Ascended, new Vector2(1370f, -2890f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.3f) { Overs = new[] { Subject.ChargedAttack } }, new Mod(Stat.CritChance, 0.6f) { Form = Form.Inc, Overs = new[] { Subject.ChargedAttack } } });
            node.Extra = null;
            node.Icon = "v2:charged";
            node.Category = "Charged Attacks";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks" };

            // The notable-size version of the empty Toil nodes, mirroring own12215 at (-1818,
            // 2631).
            node = Tree.AddNode("own12217", "", NodeSize.Notable, Branch.Toil, new Vector2(1818f, 2631f));
            node.Extra = null;
            node.Icon = null;
            node.Category = "";

            node = Tree.AddNode("own12218", "Art of the Draught", NodeSize.Notable, Branch.Dormant, new Vector2(-3188f, 259f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.ConsumedBrewEffectPct, 0.15f) { Overs = new[] { Subject.Mead } } });
            node.Extra = null;
            node.Icon = "v2:mead";
            node.Category = "Meads";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Meads", "Медовухи", "fermented mead" };
            // MasteryNotable and MasteryId are set only on own12218 and own12219 in this method.
            // Both are assigned before Options on the same node.
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:plan-mead";
            // Each NodeOption carries a Name, Id, Icon key and its own mod list. Measured Sip and
            // Shared Sip each grant one mastery stat with the value 1.
            node.Options = new System.Collections.Generic.List<NodeOption>
            {
                new NodeOption { Name = "Measured Sip", Id = "o2005", Icon = "v2m:plan-mead-m-89a6e36f", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.MasteryMead1, 1f) } },
                new NodeOption { Name = "Shared Sip", Id = "o2006", Icon = "v2m:plan-mead-m-0870f882", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.MasteryMead2, 1f) } }
            };

            node = Tree.AddNode("own12219", "Unhealed Mark", NodeSize.Notable, Branch.Ascended, new Vector2(-1550f, -2910f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentDurationPct, 0.1f) { Overs = new[] { Subject.Bleeding } } });
            node.Extra = null;
            node.Icon = "v2:bleed";
            node.Category = "Bleeding";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding" };
            // The second mastery notable. Its five options mix two mastery stats at 1 with three
            // options that apply ordinary stats directly.
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:plan-bleed";
            // Option names appear in English or Russian as given, and the Ids run o1662 to o1666.
            // Unclosing Wound is the only option with Extra text and uses Form.Flat on
            // BleedWhileMoving 1. Blood Burst uses Form.Inc on BleedBurstPct 0.5. The last option
            // passes a third argument, true, to the Mod constructor and scopes AilmentDamagePct
            // 0.5 to Bleeding and VsMoving.
            node.Options = new System.Collections.Generic.List<NodeOption>
            {
                new NodeOption { Name = "Пересадка раны", Id = "o1662", Icon = "v2m:plan-bleed-m-57288206", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.MasteryBleed1, 1f) } },
                new NodeOption { Name = "Рана к земле", Id = "o1663", Icon = "v2m:plan-bleed-m-78fedad8", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.MasteryBleed2, 1f) } },
                new NodeOption { Name = "Unclosing Wound", Id = "o1664", Icon = "v2m:newtry-BleedWhileMoving", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.BleedWhileMoving, 1f) { Form = Form.Flat } }, Extra = "Кровотечение на враге не затухает, пока он движется — самостоятельно или от внешнего воздействия, включая отталкивание. Когда цель останавливается, затухание возобновляется. Эффект сам не накладывает кровотечение." },
                new NodeOption { Name = "Blood Burst", Id = "o1665", Icon = "v2m:newtry-BleedBurstPct", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.BleedBurstPct, 0.5f) { Form = Form.Inc } } },
                new NodeOption { Name = "Кровь в движении", Id = "o1666", Icon = "v2m:newtry-bleed-moving", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentDamagePct, 0.5f, true) { Overs = new[] { Subject.Bleeding, Subject.VsMoving } } } }
            };

            // The notable counterpart of own12208: BuffDurationPct goes from 0.06 to 0.15, and
            // this node does set the "duration" tag.
            node = Tree.AddNode("own12220", "Lasting Blessing", NodeSize.Notable, Branch.Etched, new Vector2(3295f, 113f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.BuffDurationPct, 0.15f) { Form = Form.Inc } });
            node.Extra = null;
            node.Icon = "v2:effect-duration";
            node.Category = "Effect Duration";
            node.Tags = new System.Collections.Generic.List<string> { "duration" };
            node.TopicTerms = new System.Collections.Generic.List<string> { "Effect Duration", "Длительность эффектов" };

            // Gate.On builds this gate from Trigger.MeadConsumed and the number 3 rather than from
            // a Condition. It is the only gate built that way in this method.
            node = Tree.AddNode("own12221", "Draught Against Sickness", NodeSize.Notable, Branch.Dormant, new Vector2(-1745f, 2797f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentResistPct, 0.15f) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.MeadConsumed, 3f) } } });
            node.Extra = null;
            node.Icon = "v2:ailment-res";
            node.Category = "Ailment Resistance";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Ailment Resistance", "Сопротивление недугам" };

            // Uses the same stat and subjects as own12210, with the value raised from 0.32 to 0.8.
            node = Tree.AddNode("own12222", "Weighty Anticipation", NodeSize.Notable, Branch.Ascended, new Vector2(1550f, -2910f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentBuildPct, 0.8f) { Overs = new[] { Subject.ChargedAttack, Subject.Staggering } } });
            node.Extra = null;
            node.Icon = "v2:charged";
            node.Category = "Charged Attacks";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks", "stagger" };

            // Another empty Toil notable, mirroring own12221 at (-1745, 2797).
            node = Tree.AddNode("own12223", "", NodeSize.Notable, Branch.Toil, new Vector2(1745f, 2797f));
            node.Extra = null;
            node.Icon = null;
            node.Category = "";

            // Two mods: DurationPct 0.2 over Mead and ConsumedMead, and ResistancePct 0.09375 with
            // Form.Flat, gated on Condition.MeadEffectActive and scoped to Poison. TopicTerms adds
            // "poison" and the mead-effect phrase in both languages.
            node = Tree.AddNode("own12224", "Bitterness in the Mead Horn", NodeSize.Notable, Branch.Dormant, new Vector2(-3295f, 113f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.DurationPct, 0.2f) { Overs = new[] { Subject.Mead, Subject.ConsumedMead } }, new Mod(Stat.ResistancePct, 0.09375f) { Form = Form.Flat, Gates = new[] { new Gate(Condition.MeadEffectActive) }, Overs = new[] { Subject.Poison } } });
            node.Extra = null;
            node.Icon = "v2:mead";
            node.Category = "Meads";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Meads", "Медовухи", "fermented mead", "consumed mead", "poison", "while affected by a mead", "под действием медовухи" };

            // Travel nodes on Branch.Core take no mod list. Their effect comes only from Options:
            // three per node, each giving 5 to one attribute stat.
            node = Tree.AddNode("own12225", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1460f, -3170f));
            node.Extra = null;
            node.Icon = "v2:attribute";
            node.Category = "Attributes";
            // The option names differ from the stat names: Dexterity uses AttrFinesse, Strength
            // AttrMight and Intelligence AttrSpirit, in this order in all six Path nodes.
            node.Options = new System.Collections.Generic.List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2391", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "o2392", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "o2393", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } }
            };

            // Option Ids run consecutively through the six Path nodes, o2391 through o2408, three
            // per node. This node mirrors own12230 at (-3475, 321).
            node = Tree.AddNode("own12226", "Path", NodeSize.Travel, Branch.Core, new Vector2(3475f, 321f));
            node.Extra = null;
            node.Icon = "v2:attribute";
            node.Category = "Attributes";
            node.Options = new System.Collections.Generic.List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2394", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "o2395", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "o2396", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } }
            };

            // Mirrors own12229 at (2015, 2849).
            node = Tree.AddNode("own12227", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2015f, 2849f));
            node.Extra = null;
            node.Icon = "v2:attribute";
            node.Category = "Attributes";
            node.Options = new System.Collections.Generic.List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2397", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "o2398", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "o2399", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } }
            };

            // Mirrors own12225 at (-1460, -3170).
            node = Tree.AddNode("own12228", "Path", NodeSize.Travel, Branch.Core, new Vector2(1460f, -3170f));
            node.Extra = null;
            node.Icon = "v2:attribute";
            node.Category = "Attributes";
            node.Options = new System.Collections.Generic.List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2400", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "o2401", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "o2402", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } }
            };

            node = Tree.AddNode("own12229", "Path", NodeSize.Travel, Branch.Core, new Vector2(2015f, 2849f));
            node.Extra = null;
            node.Icon = "v2:attribute";
            node.Category = "Attributes";
            node.Options = new System.Collections.Generic.List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2403", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "o2404", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "o2405", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } }
            };

            // The last of the six Path nodes; its options take Ids o2406 to o2408.
            node = Tree.AddNode("own12230", "Path", NodeSize.Travel, Branch.Core, new Vector2(-3475f, 321f));
            node.Extra = null;
            node.Icon = "v2:attribute";
            node.Category = "Attributes";
            node.Options = new System.Collections.Generic.List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2406", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrFinesse, 5f) } },
                new NodeOption { Name = "Strength", Id = "o2407", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 5f) } },
                new NodeOption { Name = "Intelligence", Id = "o2408", Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrSpirit, 5f) } }
            };

            // Scopes AilmentResistPct 0.04, with Form.Flat, to Burning. It shares the Ailment
            // Resistance category but uses a different icon from the other nodes in that category
            // here.
            node = Tree.AddNode("own12231", "Ailment Build-up Resistance", NodeSize.Small, Branch.Ascended, new Vector2(-1530f, -3220f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentResistPct, 0.04f) { Form = Form.Flat, Overs = new[] { Subject.Burning } } });
            node.Extra = null;
            node.Icon = "v2:fire-defence";
            node.Category = "Ailment Resistance";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Ailment Resistance", "Сопротивление недугам", "burning", "горение" };

            // Passes a (Stat, float) tuple instead of a Mod list, so no Form, Gates or Overs are
            // given. ShieldDelayPct is set to -0.05, a negative value.
            node = Tree.AddNode("own12232", "Health and Rune Shield", NodeSize.Small, Branch.Toil, new Vector2(3554f, 285f),
                (Stat.ShieldDelayPct, -0.05f));
            node.Extra = null;
            node.Icon = "v2:composite-health-rune";
            node.Category = "Health and Rune Shield";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Health and Rune Shield", "Здоровье и рунный щит" };

            // The category "Adrenaline and Trinkets" differs from the node's name. PotencyPct 0.06
            // with Form.Inc is scoped to Trinket.
            node = Tree.AddNode("own12233", "Ward Potency", NodeSize.Small, Branch.Dormant, new Vector2(-2024f, 2935f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.PotencyPct, 0.06f) { Form = Form.Inc, Overs = new[] { Subject.Trinket } } });
            node.Extra = null;
            node.Icon = "v2:adrenaline";
            node.Category = "Adrenaline and Trinkets";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };

            // CostPct -0.04 is scoped to both OneHanded and Attack. The minus sign is written into
            // the value, with no Form set.
            node = Tree.AddNode("own12234", "One-Handed Weapons", NodeSize.Small, Branch.Ascended, new Vector2(1530f, -3220f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.CostPct, -0.04f) { Overs = new[] { Subject.OneHanded, Subject.Attack } } });
            node.Extra = null;
            node.Icon = "v2:onehanded";
            node.Category = "One-Handed Weapons";
            node.TopicTerms = new System.Collections.Generic.List<string> { "One-Handed Weapons", "Одноручное оружие", "one-handed", "with one-handed weapons", "attack", "with attacks" };

            // Uses the same tuple form and ShieldDelayPct -0.05 as own12232, with a different
            // name, icon and category. It mirrors own12233.
            node = Tree.AddNode("own12235", "Evasion and Rune Shield", NodeSize.Small, Branch.Toil, new Vector2(2024f, 2935f),
                (Stat.ShieldDelayPct, -0.05f));
            node.Extra = null;
            node.Icon = "v2:composite-evasion-rune";
            node.Category = "Evasion and Rune Shield";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Evasion and Rune Shield", "Уклонение и рунный щит" };

            // Mirrors own12232 at (3554, 285) and applies DamagePct 0.08 to Swords.
            node = Tree.AddNode("own12236", "Swords", NodeSize.Small, Branch.Dormant, new Vector2(-3554f, 285f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Overs = new[] { Subject.Swords } } });
            node.Extra = null;
            node.Icon = "v2:weapon-swords";
            node.Category = "Swords";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Swords", "Мечи", "sword", "with swords" };

            // Repeats the mod of own12231 at (-1590, -3260); own12240 mirrors it.
            node = Tree.AddNode("own12237", "Ailment Build-up Resistance", NodeSize.Small, Branch.Ascended, new Vector2(-1590f, -3260f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentResistPct, 0.04f) { Form = Form.Flat, Overs = new[] { Subject.Burning } } });
            node.Extra = null;
            node.Icon = "v2:fire-defence";
            node.Category = "Ailment Resistance";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Ailment Resistance", "Сопротивление недугам", "burning", "горение" };

            // The third ShieldDelayPct tuple node. At (3618, 253) it has no mirrored partner in
            // this method, and the same is true of own12204.
            node = Tree.AddNode("own12238", "Health and Rune Shield", NodeSize.Small, Branch.Toil, new Vector2(3618f, 253f),
                (Stat.ShieldDelayPct, -0.05f));
            node.Extra = null;
            node.Icon = "v2:composite-health-rune";
            node.Category = "Health and Rune Shield";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Health and Rune Shield", "Здоровье и рунный щит" };

            // Repeats the mod of own12233 at (-2028, 3007); own12241 mirrors it.
            node = Tree.AddNode("own12239", "Ward Potency", NodeSize.Small, Branch.Dormant, new Vector2(-2028f, 3007f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.PotencyPct, 0.06f) { Form = Form.Inc, Overs = new[] { Subject.Trinket } } });
            node.Extra = null;
            node.Icon = "v2:adrenaline";
            node.Category = "Adrenaline and Trinkets";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };

            // Repeats the mod of own12234, mirroring own12237 at (-1590, -3260).
            node = Tree.AddNode("own12240", "One-Handed Weapons", NodeSize.Small, Branch.Ascended, new Vector2(1590f, -3260f),
                new System.Collections.Generic.List<Mod> { new Mod(Stat.CostPct, -0.04f) { Overs = new[] { Subject.OneHanded, Subject.Attack } } });
            node.Extra = null;
            node.Icon = "v2:onehanded";
            node.Category = "One-Handed Weapons";
            node.TopicTerms = new System.Collections.Generic.List<string> { "One-Handed Weapons", "Одноручное оружие", "one-handed", "with one-handed weapons", "attack", "with attacks" };

            // The last node here: the same tuple mod as own12235, at (2028, 3007).
            node = Tree.AddNode("own12241", "Evasion and Rune Shield", NodeSize.Small, Branch.Toil, new Vector2(2028f, 3007f),
                (Stat.ShieldDelayPct, -0.05f));
            node.Extra = null;
            node.Icon = "v2:composite-evasion-rune";
            node.Category = "Evasion and Rune Shield";
            node.TopicTerms = new System.Collections.Generic.List<string> { "Evasion and Rune Shield", "Уклонение и рунный щит" };
        }
    }
}
