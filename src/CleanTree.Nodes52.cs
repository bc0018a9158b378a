/*
 * Builds forty passive tree nodes, ids own11550 through own11589 in steps of one. Each node comes
 * from a call to Tree.AddNode with a name, size, branch, 2D position and stat mods, and its
 * display and search fields are then filled on the returned node. Each node's follow-up
 * assignments run right after its own AddNode call through one reused local, so the order of lines
 * decides which node each field lands on. Many nodes repeat the same name, mods and fields at
 * another position, and many positions come as x-mirrored pairs such as (-1665, 1216) and (1665,
 * 1216). One notable also carries four selectable options with their own mods.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no input and returns nothing. All its effect goes through Tree.AddNode and the
        /// fields set on the nodes that call returns.
        /// </summary>
        private static void Nodes52()
        {
            // Holds only the node from the latest AddNode. Each following n.… line writes to that
            // node, so a field line moved past the next AddNode would land on the wrong node.
            Node n;
            // Mods are given as a List<Mod> whose object initializers set Overs, and elsewhere
            // Form or Gates. No Form is set here, so the Mod's default form applies to the 0.04f
            // AreaPct amount tied to Subject.Aura.
            n = Tree.AddNode("own11550", "Auras and Presence", NodeSize.Large, Branch.Mind, new Vector2(-1665f, 1216f), new List<Mod> { new Mod(Stat.AreaPct, 0.04f) { Overs = new[] { Subject.Aura } } });
            // Extra is set to null explicitly, whatever AddNode put there. TopicTerms mixes the
            // category name, its Russian label and extra English phrases, here "aura" and "with
            // auras".
            n.Extra = null; n.Icon = "v2:auras"; n.Category = "Auras"; n.TopicTerms = new List<string> { "Auras", "Ауры", "aura", "with auras" };
            // The only negative amounts in this batch are on CostPct and ShieldDelayPct: -0.04f
            // here, -0.05f on the small Rune Shield nodes and -0.125f on own11574.
            n = Tree.AddNode("own11551", "Stamina", NodeSize.Large, Branch.Flesh, new Vector2(220f, -2050f), new List<Mod> { new Mod(Stat.CostPct, -0.04f) { Form = Form.Inc, Overs = new[] { Subject.Jump } } });
            n.Extra = null; n.Icon = "v2:stamina"; n.Category = "Stamina"; n.TopicTerms = new List<string> { "Stamina", "Стамина", "jump", "when jumping" };
            // Form.Flat is set explicitly for ResistancePct, unlike the Form.Inc on CostPct above,
            // and the single Overs entry ties it to Subject.Poison.
            n = Tree.AddNode("own11552", "Poison Resistance", NodeSize.Large, Branch.Steel, new Vector2(1665f, 1216f), new List<Mod> { new Mod(Stat.ResistancePct, 0.03f) { Form = Form.Flat, Overs = new[] { Subject.Poison } } });
            n.Extra = null; n.Icon = "v2:poison-defence"; n.Category = "Damage Resistances"; n.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "poison" };
            // Small node with two mods in one list: CritChance 0.12f as Form.Inc and CritDamagePct
            // 0.06f as Form.Flat. Each mod picks its own form, so one node can mix them.
            n = Tree.AddNode("own11553", "Critical Strikes", NodeSize.Small, Branch.Steel, new Vector2(-1885f, 834f), new List<Mod> { new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc }, new Mod(Stat.CritDamagePct, 0.06f) { Form = Form.Flat } });
            n.Extra = null; n.Icon = "v2:crit"; n.Category = "Critical Strikes"; n.TopicTerms = new List<string> { "Critical Strikes", "Критические удары" };
            // Named for build-up resistance under the category "Ailment Resistance", while the
            // mod's subject is Subject.Burning and the icon is fire-defence. TopicTerms adds
            // "burning" in both languages.
            n = Tree.AddNode("own11554", "Ailment Build-up Resistance", NodeSize.Large, Branch.Flesh, new Vector2(-300f, -2080f), new List<Mod> { new Mod(Stat.AilmentResistPct, 0.04f) { Form = Form.Flat, Overs = new[] { Subject.Burning } } });
            n.Extra = null; n.Icon = "v2:fire-defence"; n.Category = "Ailment Resistance"; n.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам", "burning", "горение" };
            // Stat.Limit with 1f and no Form is the only mod here. Like the option mods
            // RegenToShield and MasteryEvasion1 below, it uses a whole 1f rather than a fraction.
            n = Tree.AddNode("own11555", "Spores", NodeSize.Large, Branch.Steel, new Vector2(1951f, 780f), new List<Mod> { new Mod(Stat.Limit, 1f) { Overs = new[] { Subject.Spore } } });
            n.Extra = null; n.Icon = "v2:spores"; n.Category = "Spores"; n.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };
            // Same name, mods, icon, category and TopicTerms as own11550, differing only in id and
            // position: (-1651, 1300) against (-1665, 1216). The next three nodes repeat own11551,
            // own11552 and own11553 in the same way.
            n = Tree.AddNode("own11556", "Auras and Presence", NodeSize.Large, Branch.Mind, new Vector2(-1651f, 1300f), new List<Mod> { new Mod(Stat.AreaPct, 0.04f) { Overs = new[] { Subject.Aura } } });
            n.Extra = null; n.Icon = "v2:auras"; n.Category = "Auras"; n.TopicTerms = new List<string> { "Auras", "Ауры", "aura", "with auras" };
            n = Tree.AddNode("own11557", "Stamina", NodeSize.Large, Branch.Flesh, new Vector2(300f, -2080f), new List<Mod> { new Mod(Stat.CostPct, -0.04f) { Form = Form.Inc, Overs = new[] { Subject.Jump } } });
            n.Extra = null; n.Icon = "v2:stamina"; n.Category = "Stamina"; n.TopicTerms = new List<string> { "Stamina", "Стамина", "jump", "when jumping" };
            n = Tree.AddNode("own11558", "Poison Resistance", NodeSize.Large, Branch.Steel, new Vector2(1651f, 1300f), new List<Mod> { new Mod(Stat.ResistancePct, 0.03f) { Form = Form.Flat, Overs = new[] { Subject.Poison } } });
            n.Extra = null; n.Icon = "v2:poison-defence"; n.Category = "Damage Resistances"; n.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "poison" };
            n = Tree.AddNode("own11559", "Critical Strikes", NodeSize.Small, Branch.Steel, new Vector2(-1951f, 780f), new List<Mod> { new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc }, new Mod(Stat.CritDamagePct, 0.06f) { Form = Form.Flat } });
            n.Extra = null; n.Icon = "v2:crit"; n.Category = "Critical Strikes"; n.TopicTerms = new List<string> { "Critical Strikes", "Критические удары" };
            // Empty name, no mods via Array.Empty<(Stat, float)>(), null Icon, empty Category and
            // no TopicTerms assigned. AddNode is called here with a tuple array instead of a
            // List<Mod>.
            n = Tree.AddNode("own11560", "", NodeSize.Small, Branch.Flesh, new Vector2(-140f, -1970f), System.Array.Empty<(Stat, float)>());
            n.Extra = null; n.Icon = null; n.Category = "";
            // DamagePct 0.08f as Form.Inc tied to Subject.VsPoisoned. own11567 repeats it at
            // (1786, 766), and the notable own11573 uses the same mod at 0.2f.
            n = Tree.AddNode("own11561", "Poisoning", NodeSize.Large, Branch.Steel, new Vector2(1776f, 864f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsPoisoned } } });
            n.Extra = null; n.Icon = "v2:poison"; n.Category = "Poison and Poisoning"; n.TopicTerms = new List<string> { "Poison and Poisoning", "Яд и отравление", "against poisoned targets" };
            // With mods given as a (Stat, float) tuple array, no Form or Overs can be attached,
            // only the stat and amount, here ShieldDelayPct -0.05f.
            n = Tree.AddNode("own11562", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-1636f, 1106f), new (Stat, float)[] { (Stat.ShieldDelayPct, -0.05f) });
            n.Extra = null; n.Icon = "v2:rune-shield"; n.Category = "Rune Shield"; n.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
            n = Tree.AddNode("own11563", "Blunt Onslaught", NodeSize.Large, Branch.Flesh, new Vector2(140f, -1970f), new List<Mod> { new Mod(Stat.KnockbackPct, 0.04f) { Overs = new[] { Subject.Blunt } } });
            // Tags is set only on Blunt Damage nodes and on own11574. Every other node leaves Tags
            // as AddNode left it.
            n.Extra = null; n.Icon = "v2:physical-blunt"; n.Category = "Blunt Damage"; n.Tags = new List<string> { "Blunt Damage" }; n.TopicTerms = new List<string> { "Blunt Damage", "Дробящий урон" };
            // Branch.Toil appears only on the three Immobilize Chance smalls (own11564, own11570,
            // own11582). The Immobilize notable and Hobbling Blows use Branch.Steel.
            n = Tree.AddNode("own11564", "Immobilize Chance", NodeSize.Small, Branch.Toil, new Vector2(1636f, 1106f), new List<Mod> { new Mod(Stat.ImmobilizeChance, 0.04f) { Form = Form.Flat } });
            n.Extra = null; n.Icon = "v2:immobilize"; n.Category = "Immobilize"; n.TopicTerms = new List<string> { "Immobilize", "Иммобилизация" };
            // Small resistance node with ColdResistPct 0.03f Flat. own11571 mirrors it at (-1786,
            // 766), and the notable own11577 gives 0.075f, 2.5 times this amount.
            n = Tree.AddNode("own11565", "Resistances", NodeSize.Small, Branch.Steel, new Vector2(-1776f, 864f), new List<Mod> { new Mod(Stat.ColdResistPct, 0.03f) { Form = Form.Flat } });
            n.Extra = null; n.Icon = "v2:cold-defence"; n.Category = "Damage Resistances"; n.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону" };
            n = Tree.AddNode("own11566", "", NodeSize.Small, Branch.Flesh, new Vector2(-230f, -1930f), System.Array.Empty<(Stat, float)>());
            n.Extra = null; n.Icon = null; n.Category = "";
            n = Tree.AddNode("own11567", "Poisoning", NodeSize.Large, Branch.Steel, new Vector2(1786f, 766f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsPoisoned } } });
            n.Extra = null; n.Icon = "v2:poison"; n.Category = "Poison and Poisoning"; n.TopicTerms = new List<string> { "Poison and Poisoning", "Яд и отравление", "against poisoned targets" };
            n = Tree.AddNode("own11568", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-1556f, 1164f), new (Stat, float)[] { (Stat.ShieldDelayPct, -0.05f) });
            n.Extra = null; n.Icon = "v2:rune-shield"; n.Category = "Rune Shield"; n.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
            n = Tree.AddNode("own11569", "Blunt Onslaught", NodeSize.Large, Branch.Flesh, new Vector2(230f, -1930f), new List<Mod> { new Mod(Stat.KnockbackPct, 0.04f) { Overs = new[] { Subject.Blunt } } });
            n.Extra = null; n.Icon = "v2:physical-blunt"; n.Category = "Blunt Damage"; n.Tags = new List<string> { "Blunt Damage" }; n.TopicTerms = new List<string> { "Blunt Damage", "Дробящий урон" };
            n = Tree.AddNode("own11570", "Immobilize Chance", NodeSize.Small, Branch.Toil, new Vector2(1556f, 1164f), new List<Mod> { new Mod(Stat.ImmobilizeChance, 0.04f) { Form = Form.Flat } });
            n.Extra = null; n.Icon = "v2:immobilize"; n.Category = "Immobilize"; n.TopicTerms = new List<string> { "Immobilize", "Иммобилизация" };
            n = Tree.AddNode("own11571", "Resistances", NodeSize.Small, Branch.Steel, new Vector2(-1786f, 766f), new List<Mod> { new Mod(Stat.ColdResistPct, 0.03f) { Form = Form.Flat } });
            n.Extra = null; n.Icon = "v2:cold-defence"; n.Category = "Damage Resistances"; n.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону" };
            // Empty node like own11560 and own11566 but with NodeSize.Notable; the other empty
            // nodes in this batch are Small.
            n = Tree.AddNode("own11572", "", NodeSize.Notable, Branch.Flesh, new Vector2(-310f, -1980f), System.Array.Empty<(Stat, float)>());
            n.Extra = null; n.Icon = null; n.Category = "";
            // At 0.2f against 0.08f on each Large Poisoning node with the same stat, form and
            // subject, this notable's amount is 2.5 times one of theirs.
            n = Tree.AddNode("own11573", "Swamp Dweller's Feast", NodeSize.Notable, Branch.Steel, new Vector2(1870f, 722f), new List<Mod> { new Mod(Stat.DamagePct, 0.2f) { Form = Form.Inc, Overs = new[] { Subject.VsPoisoned } } });
            n.Extra = null; n.Icon = "v2:poison"; n.Category = "Poison and Poisoning"; n.TopicTerms = new List<string> { "Poison and Poisoning", "Яд и отравление", "against poisoned targets" };
            // Two mods, the second gated. The single Gate on Condition.LowShield is attached only
            // to HealingEffectPct 0.3f, while ShieldDelayPct -0.125f has no gate.
            n = Tree.AddNode("own11574", "Rune at the Breaking Point", NodeSize.Notable, Branch.Mind, new Vector2(-1560f, 1258f), new List<Mod> { new Mod(Stat.ShieldDelayPct, -0.125f), new Mod(Stat.HealingEffectPct, 0.3f) { Gates = new[] { new Gate(Condition.LowShield) } } });
            // MasteryNotable, MasteryId and the Options on the next line all hang off this node.
            // Its TopicTerms holds only the English term, without the Russian label the small Rune
            // Shield nodes carry.
            n.Extra = null; n.Icon = "v2:rune-shield"; n.Category = "Rune Shield"; n.Tags = new List<string> { "Rune Shield" }; n.TopicTerms = new List<string> { "Rune Shield" }; n.MasteryNotable = true; n.MasteryId = "cat:pov:plan-rune";
            // Four NodeOption entries, each with its own Id, Icon, Broken = false and a Mods list.
            // Only "Пластины и руны" sets Extra, to a Russian description. Its conversion mod
            // lists four Overs subjects: armour source, rune shield target, helmet and body. The
            // last two options use whole 1f amounts, and only the last sets Form.Flat.
            n.Options = new List<NodeOption> { new NodeOption { Name = "Between Wound and Rune", Id = "o1684", Icon = "v2m:plan-rune-m-a85ddd07", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.HealthToShieldPct, 0.1f) } }, new NodeOption { Name = "Пластины и руны", Id = "o2614", Icon = "v2m:plan-armour-m-dbe83c39", Broken = false, Extra = "Указанная доля брони от шлема и нагрудника становится рунным щитом по коэффициенту защитных баз. Перенесённая броня теряется. Несовместимо с «Рунной закалкой».", Mods = new List<Mod> { new Mod(Stat.EquipmentDefenceConversionPct, 0.5f) { Overs = new[] { Subject.FromItemArmour, Subject.ToItemRuneShield, Subject.ItemHelmet, Subject.ItemBody } } } }, new NodeOption { Name = "Runic Mending", Id = "o2615", Icon = "v2m:i5", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.RegenToShield, 1f) } }, new NodeOption { Name = "Keep the Rune", Id = "o2616", Icon = "v2m:newtry-MasteryEvasion1", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.MasteryEvasion1, 1f) { Form = Form.Flat } } } };
            n = Tree.AddNode("own11575", "Crushing Push", NodeSize.Notable, Branch.Flesh, new Vector2(310f, -1980f), new List<Mod> { new Mod(Stat.KnockbackPct, 0.1f) { Overs = new[] { Subject.Blunt } } });
            n.Extra = null; n.Icon = "v2:physical-blunt"; n.Category = "Blunt Damage"; n.Tags = new List<string> { "Blunt Damage" }; n.TopicTerms = new List<string> { "Blunt Damage", "Дробящий урон" };
            // Combines ImmobilizeChance 0.1f Flat with AilmentBuildPct 0.4f Inc on two Overs
            // subjects. Hobbling Blows (own11588) carries that second mod at 0.16f, so this value
            // is 2.5 times it.
            n = Tree.AddNode("own11576", "Hobble", NodeSize.Notable, Branch.Steel, new Vector2(1560f, 1258f), new List<Mod> { new Mod(Stat.ImmobilizeChance, 0.1f) { Form = Form.Flat }, new Mod(Stat.AilmentBuildPct, 0.4f) { Form = Form.Inc, Overs = new[] { Subject.Staggering, Subject.VsImmobilized } } });
            // MasteryNotable is set true here without a MasteryId or Options, unlike own11574.
            n.Extra = null; n.Icon = "v2:immobilize"; n.Category = "Immobilize"; n.TopicTerms = new List<string> { "Immobilize", "Иммобилизация", "stagger", "against immobilized enemies", "по обездвиженным" }; n.MasteryNotable = true;
            n = Tree.AddNode("own11577", "Cloak of Mountain Cold", NodeSize.Notable, Branch.Steel, new Vector2(-1870f, 722f), new List<Mod> { new Mod(Stat.ColdResistPct, 0.075f) { Form = Form.Flat } });
            n.Extra = null; n.Icon = "v2:cold-defence"; n.Category = "Damage Resistances"; n.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону" };
            n = Tree.AddNode("own11578", "", NodeSize.Small, Branch.Flesh, new Vector2(-960f, -2200f), System.Array.Empty<(Stat, float)>());
            n.Extra = null; n.Icon = null; n.Category = "";
            // GainAsExtra 0.06f Inc on Subject.Poison. This is a different stat from the DamagePct
            // used by own11561 and own11567, which share this name and category.
            n = Tree.AddNode("own11579", "Poisoning", NodeSize.Large, Branch.Steel, new Vector2(2385f, 269f), new List<Mod> { new Mod(Stat.GainAsExtra, 0.06f) { Form = Form.Inc, Overs = new[] { Subject.Poison } } });
            n.Extra = null; n.Icon = "v2:poison"; n.Category = "Poison and Poisoning"; n.TopicTerms = new List<string> { "Poison and Poisoning", "Яд и отравление", "poison" };
            // ShieldFlat 8f is the largest amount in the batch, given as a plain tuple with no
            // form or subject.
            n = Tree.AddNode("own11580", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-1425f, 1931f), new (Stat, float)[] { (Stat.ShieldFlat, 8f) });
            n.Extra = null; n.Icon = "v2:rune-shield"; n.Category = "Rune Shield"; n.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
            // DamagePct 0.08f with two Overs subjects, Attack and Blunt. own11563 and own11569
            // share this name but use KnockbackPct instead.
            n = Tree.AddNode("own11581", "Blunt Onslaught", NodeSize.Large, Branch.Flesh, new Vector2(960f, -2200f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Attack, Subject.Blunt } } });
            n.Extra = null; n.Icon = "v2:physical-blunt"; n.Category = "Blunt Damage"; n.Tags = new List<string> { "Blunt Damage" }; n.TopicTerms = new List<string> { "Blunt Damage", "Дробящий урон" };
            n = Tree.AddNode("own11582", "Immobilize Chance", NodeSize.Small, Branch.Toil, new Vector2(1425f, 1931f), new List<Mod> { new Mod(Stat.ImmobilizeChance, 0.04f) { Form = Form.Flat } });
            n.Extra = null; n.Icon = "v2:immobilize"; n.Category = "Immobilize"; n.TopicTerms = new List<string> { "Immobilize", "Иммобилизация" };
            // BlastResistPct 0.08f Flat uses the generic "v2:resistance" icon. The same-named
            // ColdResistPct nodes use cold-defence.
            n = Tree.AddNode("own11583", "Resistances", NodeSize.Small, Branch.Steel, new Vector2(-2385f, 269f), new List<Mod> { new Mod(Stat.BlastResistPct, 0.08f) { Form = Form.Flat } });
            n.Extra = null; n.Icon = "v2:resistance"; n.Category = "Damage Resistances"; n.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону" };
            n = Tree.AddNode("own11584", "", NodeSize.Small, Branch.Flesh, new Vector2(-860f, -2170f), System.Array.Empty<(Stat, float)>());
            n.Extra = null; n.Icon = null; n.Category = "";
            n = Tree.AddNode("own11585", "Poisoning", NodeSize.Large, Branch.Steel, new Vector2(2309f, 340f), new List<Mod> { new Mod(Stat.GainAsExtra, 0.06f) { Form = Form.Inc, Overs = new[] { Subject.Poison } } });
            n.Extra = null; n.Icon = "v2:poison"; n.Category = "Poison and Poisoning"; n.TopicTerms = new List<string> { "Poison and Poisoning", "Яд и отравление", "poison" };
            n = Tree.AddNode("own11586", "Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-1449f, 1830f), new (Stat, float)[] { (Stat.ShieldFlat, 8f) });
            n.Extra = null; n.Icon = "v2:rune-shield"; n.Category = "Rune Shield"; n.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
            n = Tree.AddNode("own11587", "Blunt Onslaught", NodeSize.Large, Branch.Flesh, new Vector2(860f, -2170f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Attack, Subject.Blunt } } });
            n.Extra = null; n.Icon = "v2:physical-blunt"; n.Category = "Blunt Damage"; n.Tags = new List<string> { "Blunt Damage" }; n.TopicTerms = new List<string> { "Blunt Damage", "Дробящий урон" };
            // The single mod matches Hobble's second mod at 0.16f, and the TopicTerms list is
            // identical to Hobble's.
            n = Tree.AddNode("own11588", "Hobbling Blows", NodeSize.Small, Branch.Steel, new Vector2(1449f, 1830f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.Staggering, Subject.VsImmobilized } } });
            n.Extra = null; n.Icon = "v2:immobilize"; n.Category = "Immobilize"; n.TopicTerms = new List<string> { "Immobilize", "Иммобилизация", "stagger", "against immobilized enemies", "по обездвиженным" };
            // Last node: repeats own11583 at (-2309, 340), the x-mirror of own11585's position
            // (2309, 340).
            n = Tree.AddNode("own11589", "Resistances", NodeSize.Small, Branch.Steel, new Vector2(-2309f, 340f), new List<Mod> { new Mod(Stat.BlastResistPct, 0.08f) { Form = Form.Flat } });
            n.Extra = null; n.Icon = "v2:resistance"; n.Category = "Damage Resistances"; n.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону" };
        }
    }
}
