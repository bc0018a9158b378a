/*
 * Adds a batch of passive tree nodes to the shared Tree, grouped by Category and icon: Rune
 * Shield, Comfort and Rest, Glancing Blows, Charged Attacks and Spears, plus placeholders with no
 * bonuses. Each node lives in its own brace block, so the local n can be declared again in the
 * next block. Every block calls Tree.AddNode first and then writes Extra, Icon and Category, and
 * usually TopicTerms, on the node it returns. Bonuses are given either as a single (stat, value)
 * tuple or as a list of Mod objects, whose Form, Overs, Gates and From settings narrow how each
 * one applies. Glancing Blows nodes at negative x face Charged Attacks nodes at positive x, for
 * example (-340, -3880) and (340, -3880).
 */
using System.Collections.Generic;
using UnityEngine;
namespace PassiveTree;
public static partial class CleanTree
{
    /// <summary>
    /// Registers one batch of tree nodes. Each block calls Tree.AddNode with an id, display name,
    /// size, branch and position, then sets its display fields. The first two TopicTerms entries
    /// always repeat the Category in English and Russian, so a search in either language finds the
    /// node. Later entries add phrases tied to the node's conditions.
    /// </summary>
    static void Nodes84()
    {
        {
            // Nodes whose name equals their id carry no mods, icon or category, so allocating them
            // grants nothing. Their positions mirror real nodes across the vertical axis. For
            // example, (3786, 1782) here pairs with Rest and Vigour at (-3786, 1782). Moving one
            // side without the other breaks that symmetry.
            var n = Tree.AddNode("own12858", "own12858", NodeSize.Small, Branch.Toil, new Vector2(3786f, 1782f));
            // Extra is set to null in every block except Leap Before the Blow, which keeps its
            // cooldown text there.
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
        }
        { var n = Tree.AddNode("own12859", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-3436f, 2388f), (Stat.ShieldFlat, 8f));
            // The tuple overload passes one stat with its value. ShieldFlat takes a whole amount,
            // 8, while the Pct stats below use fractions such as 0.02. All four small Rune Shield
            // nodes give the same 8.
            n.Extra = null;
            n.Icon = "v2:rune-shield";
            n.Category = "Rune Shield";
            n.TopicTerms = ["Rune Shield", "Рунный щит"];
        }
        { var n = Tree.AddNode("own12860", "Charged Attacks", NodeSize.Small, Branch.Toil, new Vector2(350f, -4170f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.32f) { Overs = [Subject.ChargedAttack, Subject.Staggering] } });
            // With two Overs, the 0.32 build-up value is scoped to both charged attacks and
            // staggering, and the extra "stagger" search term matches that second subject.
            n.Extra = null;
            n.Icon = "v2:charged";
            n.Category = "Charged Attacks";
            n.TopicTerms = ["Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks", "stagger"];
        }
        { var n = Tree.AddNode("own12861", "own12861", NodeSize.Small, Branch.Toil, new Vector2(3436f, 2388f));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
        }
        { var n = Tree.AddNode("own12862", "Rest and Vigour", NodeSize.Small, Branch.Rime, new Vector2(-3786f, 1782f), new List<Mod> { new Mod(Stat.DurationPct, 0.06f) { Overs = [Subject.RestedBonus] } });
            // The three small Rest and Vigour nodes each give 0.06 duration scoped to RestedBonus,
            // so their raw values sum to 0.18. The notables Runekeeper's Sleep and Draught Before
            // Sleep add 0.15 and 0.225 on the same stat.
            n.Extra = null;
            n.Icon = "v2:comfort";
            n.Category = "Comfort and Rest";
            n.TopicTerms = ["Comfort and Rest", "Комфорт и отдых", "Rested bonus"];
        }
        { var n = Tree.AddNode("own12863", "Yielding Guard", NodeSize.Notable, Branch.Flesh, new Vector2(-480f, -4230f), (Stat.GlancingReductionPct, 0.05f));
            // Yielding Guard is a Notable but still uses the tuple form, giving 0.05, while each
            // small Glancing Blow node gives 0.02. It sits at the mirror of Held Might, (480,
            // -4230).
            n.Extra = null;
            n.Icon = "v2:glancing";
            n.Category = "Glancing Blows";
            n.TopicTerms = ["Glancing Blows", "Скользящие удары"];
        }
        { var n = Tree.AddNode("own12864", "own12864", NodeSize.Notable, Branch.Toil, new Vector2(3903f, 1699f));
            // Placed at the mirror of Draught Before Sleep, (-3903, 1699), which is also flagged
            // MasteryNotable.
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            // This node is flagged MasteryNotable but sets no MasteryId or Options, unlike
            // own12868, which sets both.
            n.MasteryNotable = true;
        }
        { var n = Tree.AddNode("own12865", "Runic Lining", NodeSize.Notable, Branch.Rime, new Vector2(-3423f, 2531f), new List<Mod> { new Mod(Stat.ShieldFlat, 20f), new Mod(Stat.ShieldRegenPct, 0.125f) { Form = Form.Inc, Gates = [Gate.On(Trigger.Cast, 3f)] } });
            // Only the second Mod, the 0.125 increased regen, carries the Cast gate that the "on
            // spell cast" term names. The flat 20 shield has no gate.
            n.Extra = null;
            n.Icon = "v2:rune-shield";
            n.Category = "Rune Shield";
            n.TopicTerms = ["Rune Shield", "Рунный щит", "from equipped", "от надетого", "body armour", "нагрудник", "on spell cast"];
        }
        { var n = Tree.AddNode("own12866", "Held Might", NodeSize.Notable, Branch.Toil, new Vector2(480f, -4230f), new List<Mod> { new Mod(Stat.DamagePct, 0.6f) { Gates = [Gate.On(Trigger.Block, 3f)], Overs = [Subject.ChargedAttack] } });
            // One Mod carries both a Block gate and a ChargedAttack scope for its 0.6 damage
            // value.
            n.Extra = null;
            n.Icon = "v2:charged";
            n.Category = "Charged Attacks";
            n.TopicTerms = ["Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks", "on block"];
        }
        { var n = Tree.AddNode("own12867", "own12867", NodeSize.Notable, Branch.Toil, new Vector2(3423f, 2531f));
            // Flagged MasteryNotable like own12864. It sits at the mirror of Runic Lining, (-3423,
            // 2531), which sets no MasteryNotable flag.
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            n.MasteryNotable = true;
        }
        { var n = Tree.AddNode("own12868", "Draught Before Sleep", NodeSize.Notable, Branch.Rime, new Vector2(-3903f, 1699f), new List<Mod> { new Mod(Stat.DurationPct, 0.225f) { Gates = [Gate.On(Trigger.MeadConsumed, 3f)], Overs = [Subject.RestedBonus] }, new Mod(Stat.StaminaRegenPct, 0.025f) { From = AffixSource.RestedStacks, Per = 1f } });
            // The two Mods are narrowed differently. The duration Mod uses a MeadConsumed gate
            // plus a RestedBonus scope. The stamina regen Mod has no gate and takes RestedStacks
            // as its source, with Per set to 1.
            n.Extra = null;
            n.Icon = "v2:comfort";
            n.Category = "Comfort and Rest";
            n.TopicTerms = ["Comfort and Rest", "Комфорт и отдых", "Rested bonus", "rested charge"];
            n.MasteryNotable = true;
            // The MasteryId ties this node's Options to the rested mastery. Option ids o1750 and
            // o1751 are used only here in this batch.
            n.MasteryId = "cat:pov:plan-rested";
            // "Short Sound Sleep" trades rested duration (-0.15) for rested potency (+0.125
            // increased), both scoped to the rested bonus. "Preserve Rest" grants only
            // Stat.MasteryRested2 at 1, and its effect is defined wherever that stat is read.
            n.Options = [new NodeOption { Name = "Short Sound Sleep", Id = "o1750", Icon = "v2m:plan-rested-m-aa484c96", Broken = false, Extra = null, Mods = [new Mod(Stat.DurationPct, -0.15f, true) { Overs = [Subject.RestedBonus] }, new Mod(Stat.PotencyPct, 0.125f) { Form = Form.Inc, Overs = [Subject.RestedBonus] }] }, new NodeOption { Name = "Preserve Rest", Id = "o1751", Icon = "v2m:plan-rested-m-d6b14417", Broken = false, Extra = null, Mods = [new Mod(Stat.MasteryRested2, 1f)] }];
        }
        { var n = Tree.AddNode("own12869", "Glancing Blow", NodeSize.Small, Branch.Flesh, new Vector2(-380f, -4100f), (Stat.GlancingReductionPct, 0.02f));
            // The small Glancing Blow nodes repeat 0.02 at (-380, -4100), (-340, -3880) and (-400,
            // -3800). These match the Charged Attacks and Charge nodes at the same positive x and
            // y.
            n.Extra = null;
            n.Icon = "v2:glancing";
            n.Category = "Glancing Blows";
            n.TopicTerms = ["Glancing Blows", "Скользящие удары"];
        }
        { var n = Tree.AddNode("own12870", "own12870", NodeSize.Small, Branch.Toil, new Vector2(3741f, 1721f));
            // Mirrors Rest and Vigour at (-3741, 1721).
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
        }
        { var n = Tree.AddNode("own12871", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-3361f, 2379f), (Stat.ShieldFlat, 8f));
            n.Extra = null;
            n.Icon = "v2:rune-shield";
            n.Category = "Rune Shield";
            n.TopicTerms = ["Rune Shield", "Рунный щит"];
        }
        { var n = Tree.AddNode("own12872", "Charged Attacks", NodeSize.Small, Branch.Toil, new Vector2(380f, -4100f), new List<Mod> { new Mod(Stat.DamagePct, 0.12f) { Overs = [Subject.ChargedAttack] } });
            // This small Charged Attacks node raises DamagePct by 0.12, where own12860 raises
            // AilmentBuildPct, so the two share a label but not a stat.
            n.Extra = null;
            n.Icon = "v2:charged";
            n.Category = "Charged Attacks";
            n.TopicTerms = ["Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks"];
        }
        { var n = Tree.AddNode("own12873", "own12873", NodeSize.Small, Branch.Toil, new Vector2(3361f, 2379f));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
        }
        { var n = Tree.AddNode("own12874", "Rest and Vigour", NodeSize.Small, Branch.Rime, new Vector2(-3741f, 1721f), new List<Mod> { new Mod(Stat.DurationPct, 0.06f) { Overs = [Subject.RestedBonus] } });
            n.Extra = null;
            n.Icon = "v2:comfort";
            n.Category = "Comfort and Rest";
            n.TopicTerms = ["Comfort and Rest", "Комфорт и отдых", "Rested bonus"];
        }
        { var n = Tree.AddNode("own12875", "Scar's Lesson", NodeSize.Notable, Branch.Toil, new Vector2(-340f, -3980f), new List<Mod> { new Mod(Stat.GlancingReductionPct, 0.1f) { Gates = [Gate.On(Trigger.WasHit, 3f)] } });
            // Scar's Lesson is on Branch.Toil, while the other Glancing Blows nodes use
            // Branch.Flesh. Its 0.1 sits under a WasHit gate, which matches the "when hit" search
            // term.
            n.Extra = null;
            n.Icon = "v2:glancing";
            n.Category = "Glancing Blows";
            n.TopicTerms = ["Glancing Blows", "Скользящие удары", "when hit"];
        }
        { var n = Tree.AddNode("own12876", "own12876", NodeSize.Notable, Branch.Toil, new Vector2(3617f, 1696f));
            // Mirrors Runekeeper's Sleep at (-3617, 1696). Unlike own12864 and own12867, it is not
            // flagged MasteryNotable.
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
        }
        { var n = Tree.AddNode("own12877", "Closed Circle", NodeSize.Notable, Branch.Steel, new Vector2(-3277f, 2284f), new List<Mod> { new Mod(Stat.ShieldPct, 0.125f) { Form = Form.Inc }, new Mod(Stat.ShieldDelayPct, -0.125f) { Form = Form.Inc } });
            // Both Mods use Form.Inc. The delay Mod carries -0.125, the same size as the 0.125
            // shield increase but with the opposite sign.
            n.Extra = null;
            n.Icon = "v2:rune-shield";
            n.Category = "Rune Shield";
            n.TopicTerms = ["Rune Shield", "Рунный щит"];
        }
        { var n = Tree.AddNode("own12878", "Leap Before the Blow", NodeSize.Notable, Branch.Toil, new Vector2(340f, -3980f), new List<Mod> { new Mod(Stat.CostPct, -0.1f) { Form = Form.Inc, Overs = [Subject.ChargedAttack] }, new Mod(Stat.ChargeNextAttack, 1f) { Form = Form.Flat, Gates = [Gate.On(Trigger.Jump, 2f)] } });
            // The 2 s cooldown in this text matches the Gate.On(Trigger.Jump, 2f) value above, so
            // change both together.
            n.Extra = "Jumping charges your next attack. Cooldown: 2 s. The charged attack keeps its weapon type and works with charged-attack effects.";
            // ChargeNextAttack uses Form.Flat with value 1. The cost Mod is a -0.1 increase scoped
            // to charged attacks, a larger value than the -0.08 on each small Charge node.
            n.Icon = "v2:charged";
            n.Category = "Charged Attacks";
            n.TopicTerms = ["Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks", "on jump"];
        }
        { var n = Tree.AddNode("own12879", "own12879", NodeSize.Notable, Branch.Toil, new Vector2(3277f, 2284f));
            // Mirrors Closed Circle at (-3277, 2284).
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
        }
        { var n = Tree.AddNode("own12880", "Runekeeper's Sleep", NodeSize.Notable, Branch.Rime, new Vector2(-3617f, 1696f), new List<Mod> { new Mod(Stat.DurationPct, 0.15f) { Overs = [Subject.RestedBonus] }, new Mod(Stat.EitrRegenPct, 0.025f) { From = AffixSource.RestedStacks, Per = 1f } });
            // Built like Draught Before Sleep: a RestedBonus duration Mod plus a 0.025 value
            // sourced from rested stacks with Per 1. Here the second Mod is on EitrRegenPct
            // instead of stamina, and the duration Mod has no gate.
            n.Extra = null;
            n.Icon = "v2:comfort";
            n.Category = "Comfort and Rest";
            n.TopicTerms = ["Comfort and Rest", "Комфорт и отдых", "Rested bonus", "rested charge"];
        }
        { var n = Tree.AddNode("own12881", "Glancing Blow", NodeSize.Small, Branch.Flesh, new Vector2(-340f, -3880f), (Stat.GlancingReductionPct, 0.02f));
            n.Extra = null;
            n.Icon = "v2:glancing";
            n.Category = "Glancing Blows";
            n.TopicTerms = ["Glancing Blows", "Скользящие удары"];
        }
        { var n = Tree.AddNode("own12882", "own12882", NodeSize.Small, Branch.Toil, new Vector2(3530f, 1646f));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
        }
        { var n = Tree.AddNode("own12883", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-3190f, 2234f), (Stat.ShieldFlat, 8f));
            n.Extra = null;
            n.Icon = "v2:rune-shield";
            n.Category = "Rune Shield";
            n.TopicTerms = ["Rune Shield", "Рунный щит"];
        }
        { var n = Tree.AddNode("own12884", "Charge", NodeSize.Small, Branch.Toil, new Vector2(340f, -3880f), new List<Mod> { new Mod(Stat.CostPct, -0.08f) { Overs = [Subject.ChargedAttack] } });
            // The small Charge nodes set no Form on their -0.08 CostPct, while Leap Before the
            // Blow sets Form.Inc on its -0.1.
            n.Extra = null;
            n.Icon = "v2:charged";
            n.Category = "Charged Attacks";
            n.TopicTerms = ["Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks"];
        }
        { var n = Tree.AddNode("own12885", "own12885", NodeSize.Small, Branch.Toil, new Vector2(3190f, 2234f));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
        }
        { var n = Tree.AddNode("own12886", "Rest and Vigour", NodeSize.Small, Branch.Rime, new Vector2(-3530f, 1646f), new List<Mod> { new Mod(Stat.DurationPct, 0.06f) { Overs = [Subject.RestedBonus] } });
            n.Extra = null;
            n.Icon = "v2:comfort";
            n.Category = "Comfort and Rest";
            n.TopicTerms = ["Comfort and Rest", "Комфорт и отдых", "Rested bonus"];
        }
        { var n = Tree.AddNode("own12887", "Glancing Blow", NodeSize.Small, Branch.Flesh, new Vector2(-400f, -3800f), (Stat.GlancingReductionPct, 0.02f));
            n.Extra = null;
            n.Icon = "v2:glancing";
            n.Category = "Glancing Blows";
            n.TopicTerms = ["Glancing Blows", "Скользящие удары"];
        }
        { var n = Tree.AddNode("own12888", "own12888", NodeSize.Small, Branch.Toil, new Vector2(3491f, 1554f));
            // Mirrors Rest and Vigour at (-3491, 1554).
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
        }
        { var n = Tree.AddNode("own12889", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-3091f, 2246f), (Stat.ShieldFlat, 8f));
            n.Extra = null;
            n.Icon = "v2:rune-shield";
            n.Category = "Rune Shield";
            n.TopicTerms = ["Rune Shield", "Рунный щит"];
        }
        { var n = Tree.AddNode("own12890", "Charge", NodeSize.Small, Branch.Toil, new Vector2(400f, -3800f), new List<Mod> { new Mod(Stat.CostPct, -0.08f) { Overs = [Subject.ChargedAttack] } });
            n.Extra = null;
            n.Icon = "v2:charged";
            n.Category = "Charged Attacks";
            n.TopicTerms = ["Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks"];
        }
        { var n = Tree.AddNode("own12891", "own12891", NodeSize.Small, Branch.Toil, new Vector2(3091f, 2246f));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
        }
        { var n = Tree.AddNode("own12892", "Rest and Vigour", NodeSize.Small, Branch.Rime, new Vector2(-3491f, 1554f), new List<Mod> { new Mod(Stat.DurationPct, 0.06f) { Overs = [Subject.RestedBonus] } });
            n.Extra = null;
            n.Icon = "v2:comfort";
            n.Category = "Comfort and Rest";
            n.TopicTerms = ["Comfort and Rest", "Комфорт и отдых", "Rested bonus"];
        }
        { var n = Tree.AddNode("own12893", "Spears", NodeSize.Small, Branch.Toil, new Vector2(-1210f, -3730f), new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.02f) { Overs = [Subject.Spears] } });
            // The Spears nodes sit near x = -1200 and have no counterpart at positive x in this
            // batch. Each of the three small ones gives 0.02 attack speed scoped to Spears.
            n.Extra = null;
            n.Icon = "v2:weapon-spears";
            n.Category = "Spears";
            n.TopicTerms = ["Spears", "Копья", "spear", "with spears"];
        }
        { var n = Tree.AddNode("own12894", "Spears", NodeSize.Small, Branch.Toil, new Vector2(-1250f, -3850f), new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.02f) { Overs = [Subject.Spears] } });
            // Identical to own12893 apart from id and position, (-1250, -3850) against (-1210,
            // -3730).
            n.Extra = null;
            n.Icon = "v2:weapon-spears";
            n.Category = "Spears";
            n.TopicTerms = ["Spears", "Копья", "spear", "with spears"];
        }
        { var n = Tree.AddNode("own12895", "Light Shaft", NodeSize.Notable, Branch.Toil, new Vector2(-1230f, -3970f), new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.05f) { Overs = [Subject.Spears] }, new Mod(Stat.CostPct, -0.1f) { Form = Form.Inc, Overs = [Subject.Spears] } });
            // Light Shaft gives 0.05 spear attack speed and adds a -0.1 increased cost Mod.
            // Together with the three small Spears nodes, the raw attack speed values sum to 0.11.
            n.Extra = null;
            n.Icon = "v2:weapon-spears";
            n.Category = "Spears";
            n.TopicTerms = ["Spears", "Копья", "spear", "with spears"];
        }
        { var n = Tree.AddNode("own12896", "Spears", NodeSize.Small, Branch.Toil, new Vector2(-1160f, -4090f), new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.02f) { Overs = [Subject.Spears] } });
            n.Extra = null;
            n.Icon = "v2:weapon-spears";
            n.Category = "Spears";
            n.TopicTerms = ["Spears", "Копья", "spear", "with spears"];
        }
        { var n = Tree.AddNode("own12897", "Wolf's Lunge", NodeSize.Notable, Branch.Toil, new Vector2(-1030f, -4150f), new List<Mod> { new Mod(Stat.DamagePct, 0.2f) { Form = Form.Inc, Overs = [Subject.Spears] }, new Mod(Stat.CritChance, 0.3f) { Form = Form.Inc, Overs = [Subject.Spears] } });
            // Wolf's Lunge is the only Spears node with damage and crit chance. Both use Form.Inc
            // and are scoped to Spears, at 0.2 and 0.3.
            n.Extra = null;
            n.Icon = "v2:weapon-spears";
            n.Category = "Spears";
            n.TopicTerms = ["Spears", "Копья", "spear", "with spears"];
        }
    }
}
