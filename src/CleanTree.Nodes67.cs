/*
 * Defines a fixed batch of passive-tree nodes by calling Tree.AddNode once per node and then
 * setting display and search fields on each returned object. Each call passes a string id, a name,
 * a NodeSize, a Branch and a Vector2 position, and most calls also pass Mod values. Each Mod is
 * built from a Stat, a number and a bool, and can be narrowed further by Overs subjects, Gates or
 * a Form. After creation every node gets Extra, Icon and Category, most get TopicTerms and a few
 * get Tags. Four large nodes also become mastery notables, each with a MasteryId and a list of
 * selectable NodeOption entries.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
/// <summary>
/// Takes no input and returns nothing; its whole effect comes from the AddNode calls and the
/// property writes. The local variables are only written, never read for any other purpose. Ids run
/// from own12162 to own12201 in steps of one across the forty nodes, so a skipped or repeated id is
/// easy to spot when a node is added or removed here.
/// </summary>
static void Nodes67()
{
    // n1 shows the common shape. A single Mod on Stat.AilmentBuildPct is narrowed through Overs to
    // Subject.Bleeding, and no Form is set, so it keeps whatever default the Mod type gives.
    // Values for the Pct stats in this method are written as fractions such as 0.16f rather than
    // whole numbers like 16.
    var n1 = Tree.AddNode("own12162", "Bleeding", NodeSize.Medium, Branch.Toil, new Vector2(1270f, -2620f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new [] { Subject.Bleeding } } });
    // Extra is set to null on every node right after creation, before Icon and Category.
    // NodeOption entries use their own Extra field to carry description text.
    n1.Extra = null;
    n1.Icon = "v2:bleed";
    // TopicTerms starts with the Category string, then a translated form of it, then lower-case
    // keywords such as "bleed". Nodes whose mods carry a Gate or an extra subject add a matching
    // phrase: n7 adds "on parry" for its Parry gate and n19 adds "against moving targets" for
    // VsMoving.
    n1.Category = "Bleeding"; n1.TopicTerms = new List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding" };

    // DeathXpLossPct is given a negative value, -0.04f, with Form.Inc. n8 uses the same Stat and
    // Form with -0.10f, so the large node carries the bigger magnitude of this medium one.
    var n2 = Tree.AddNode("own12163", "Experience and Skill Retention", NodeSize.Medium, Branch.Steel, new Vector2(1634f, 2410f), new List<Mod> { new Mod(Stat.DeathXpLossPct, -0.04f, false) { Form = Form.Inc } });
    n2.Extra = null;
    n2.Icon = "v2:skill-experience";
    n2.Category = "Experience and Skill Retention"; n2.TopicTerms = new List<string> { "Experience and Skill Retention", "Опыт и сохранение навыков" };

    // Category and name are set separately. Here the name is "Auras and Presence" but the Category
    // is "Auras", the same string used on n9, n15, n21 and n27. Any lookup by Category has to use
    // the shorter string.
    var n3 = Tree.AddNode("own12164", "Auras and Presence", NodeSize.Medium, Branch.Sorrow, new Vector2(-2904f, 210f), new List<Mod> { new Mod(Stat.AreaPct, 0.04f, false) { Overs = new [] { Subject.Aura } } });
    n3.Extra = null;
    n3.Icon = "v2:auras";
    n3.Category = "Auras"; n3.TopicTerms = new List<string> { "Auras", "Ауры", "aura", "with auras" };

    // The Gate built by Gate.On(Trigger.ConsecutiveHits, 3f) is attached to this one Mod only. A
    // node's other mods are not affected, so one node can mix gated and ungated mods, as n5 does.
    // n4 at x = -1190 mirrors n7 at x = 1190 with the same y; many nodes in this batch pair up
    // like this across x = 0.
    var n4 = Tree.AddNode("own12165", "Lasting Infusion", NodeSize.Large, Branch.Toil, new Vector2(-1190f, -2730f), new List<Mod> { new Mod(Stat.DurationPct, 0.40f, false) { Gates = new[] { Gate.On(Trigger.ConsecutiveHits, 3f) }, Overs = new [] { Subject.AppliedOil } } });
    n4.Extra = null;
    n4.Icon = "v2:oils";
    n4.Category = "Weapon Oils"; n4.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла", "applied oil", "on consecutive hits" };
    // MasteryNotable and MasteryId are set together on each of the four nodes that receive Options
    // (n4, n5, n19 and n21). Every MasteryId here starts with "cat:pov:plan-" followed by a topic
    // word.
    n4.MasteryNotable = true; n4.MasteryId = "cat:pov:plan-oils";
    // Each NodeOption bundles a Name, an Id made of "o" plus digits, an icon key, Broken = false
    // and its own Mods list. Option ids are consecutive within a node, here o1881 to o1883. These
    // three options each hold a single Mod on a dedicated stat with the value 1f.
    n4.Options = new List<NodeOption> {
        new NodeOption { Name = "Oil on the Move", Id = "o1881", Icon = "v2m:plan-oils-m-203cef75", Broken = false, Extra = "You can apply weapon oils while moving.", Mods = new List<Mod> { new Mod(Stat.OilOnMove, 1f, false) } },
        new NodeOption { Name = "Oiled Clubs", Id = "o1882", Icon = "v2m:plan-oils-m-24b3378a", Broken = false, Extra = "Weapon oils can be applied to clubs.", Mods = new List<Mod> { new Mod(Stat.OilOnClubs, 1f, false) } },
        new NodeOption { Name = "Oiled Fists", Id = "o1883", Icon = "v2m:plan-oils-m-24b3378a-fists", Broken = false, Extra = "Weapon oils can be applied to fists.", Mods = new List<Mod> { new Mod(Stat.OilOnFists, 1f, false) } },
    };

    // n5 holds three mods, and two of them use Stat.ShieldRegenPct. The first is unconditional at
    // 0.125f. The third adds 0.25f with Form.Inc behind an Evade gate. They stay as separate
    // entries in the list.
    var n5 = Tree.AddNode("own12166", "Circlet Inscription", NodeSize.Large, Branch.Steel, new Vector2(2959f, 334f), new List<Mod> {
        new Mod(Stat.ShieldRegenPct, 0.125f, false),
        new Mod(Stat.ShieldPct, 0.125f, false) { Overs = new [] { Subject.FromEquipped, Subject.ItemHelmet } },
        new Mod(Stat.ShieldRegenPct, 0.25f, false) { Form = Form.Inc, Gates = new[] { Gate.On(Trigger.Evade, 3f) } }
    });
    n5.Extra = null;
    n5.Icon = "v2:rune-shield";
    // n5 is the only Rune Shield node in this method that gets a Tags list. Its TopicTerms holds
    // just the English term, while n11, n17 and n23 also include a translated term.
    n5.Category = "Rune Shield"; n5.Tags = new List<string> { "Rune Shield" }; n5.TopicTerms = new List<string> { "Rune Shield" };
    n5.MasteryNotable = true; n5.MasteryId = "cat:pov:plan-rune";
    // Option ids run from o2621 to o2624. The second option has a Cyrillic Name and Extra, and its
    // icon key uses the plan-armour prefix instead of plan-rune. Its single Mod lists four Overs
    // subjects: a source, a target and two item slots.
    n5.Options = new List<NodeOption> {
        new NodeOption { Name = "Between Wound and Rune", Id = "o2621", Icon = "v2m:plan-rune-m-a85ddd07", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.HealthToShieldPct, 0.1f, false) } },
        new NodeOption { Name = "Пластины и руны", Id = "o2622", Icon = "v2m:plan-armour-m-dbe83c39", Broken = false, Extra = "Указанная доля брони от шлема и нагрудника становится рунным щитом по коэффициенту защитных баз. Перенесённая броня теряется. Несовместимо с «Рунной закалкой».", Mods = new List<Mod> { new Mod(Stat.EquipmentDefenceConversionPct, 0.5f, false) { Overs = new [] { Subject.FromItemArmour, Subject.ToItemRuneShield, Subject.ItemHelmet, Subject.ItemBody } } } },
        new NodeOption { Name = "Runic Mending", Id = "o2623", Icon = "v2m:i5", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.RegenToShield, 1f, false) } },
        new NodeOption { Name = "Keep the Rune", Id = "o2624", Icon = "v2m:newtry-MasteryEvasion1", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.MasteryEvasion1, 1f, false) { Form = Form.Flat } } },
    };

    // This node uses Form.Flat on CritDamagePct at 0.2f, restricted to Subject.TwoHanded. The
    // medium node n12 repeats that Stat, Form and subject at 0.08f and pairs it with a CritChance
    // mod.
    var n6 = Tree.AddNode("own12167", "Strike to the Bone", NodeSize.Large, Branch.Sorrow, new Vector2(-1769f, 2396f), new List<Mod> { new Mod(Stat.CritDamagePct, 0.2f, false) { Form = Form.Flat, Overs = new [] { Subject.TwoHanded } } });
    n6.Extra = null;
    n6.Icon = "v2:twohanded";
    // Tags "twohand" appears only on the two large Two-Handed nodes, n6 and n18, and not on the
    // medium ones, n12 and n24.
    n6.Category = "Two-Handed Weapons"; n6.Tags = new List<string> { "twohand" }; n6.TopicTerms = new List<string> { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons" };

    // n7's gated value of 1.2f is far above the 0.16f used by the ungated Bleeding mediums.
    // Nothing in this method checks ranges, so AddNode receives each value exactly as written.
    var n7 = Tree.AddNode("own12168", "Fresh Incision", NodeSize.Large, Branch.Toil, new Vector2(1190f, -2730f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 1.2f, false) { Gates = new[] { Gate.On(Trigger.Parry, 3f) }, Overs = new [] { Subject.Bleeding } } });
    n7.Extra = null;
    n7.Icon = "v2:bleed";
    n7.Category = "Bleeding"; n7.TopicTerms = new List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding", "on parry" };

    // n8 and n20 sit at x = 1769 and x = 1789, mirroring n6 and n18 at -1769 and -1789 with
    // matching y values. Both carry Tags "experience".
    var n8 = Tree.AddNode("own12169", "Hugin's Memory", NodeSize.Large, Branch.Steel, new Vector2(1769f, 2396f), new List<Mod> { new Mod(Stat.DeathXpLossPct, -0.10f, false) { Form = Form.Inc } });
    n8.Extra = null;
    n8.Icon = "v2:skill-experience";
    n8.Category = "Experience and Skill Retention"; n8.Tags = new List<string> { "experience" }; n8.TopicTerms = new List<string> { "Experience and Skill Retention", "Опыт и сохранение навыков" };

    // n9 mirrors n5's position at (±2959, 334). It gives AreaPct 0.10f over Subject.Aura, the
    // large-node counterpart of n3's 0.04f.
    var n9 = Tree.AddNode("own12170", "Banner Above the Ranks", NodeSize.Large, Branch.Sorrow, new Vector2(-2959f, 334f), new List<Mod> { new Mod(Stat.AreaPct, 0.10f, false) { Overs = new [] { Subject.Aura } } });
    n9.Extra = null;
    n9.Icon = "v2:auras";
    n9.Category = "Auras"; n9.TopicTerms = new List<string> { "Auras", "Ауры", "aura", "with auras" };

    // A node can hold two mods over the same subject. Here PotencyPct 0.06f and DurationPct 0.08f
    // both target Subject.AppliedOil, while n22 keeps only the potency mod.
    var n10 = Tree.AddNode("own12171", "Weapon Oils", NodeSize.Medium, Branch.Toil, new Vector2(-1300f, -2700f), new List<Mod> { new Mod(Stat.PotencyPct, 0.06f, false) { Overs = new [] { Subject.AppliedOil } }, new Mod(Stat.DurationPct, 0.08f, false) { Overs = new [] { Subject.AppliedOil } } });
    n10.Extra = null;
    n10.Icon = "v2:oils";
    n10.Category = "Weapon Oils"; n10.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла", "applied oil" };

    // n11 uses a shorter AddNode overload that takes (Stat, float) tuples instead of a List<Mod>.
    // A tuple has no slot for Overs, Gates or Form, so the list form is needed whenever any of
    // those is required.
    var n11 = Tree.AddNode("own12172", "Rune Shield", NodeSize.Small, Branch.Toil, new Vector2(2988f, 224f), (Stat.ShieldFlat, 8f), (Stat.ShieldRegenPct, 0.05f));
    n11.Extra = null;
    n11.Icon = "v2:rune-shield";
    n11.Category = "Rune Shield"; n11.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };

    // n12 mixes two Forms over one subject: CritChance uses Form.Inc and CritDamagePct uses
    // Form.Flat, and both are narrowed to Subject.TwoHanded.
    var n12 = Tree.AddNode("own12173", "Two-Handed Melee Weapons", NodeSize.Medium, Branch.Sorrow, new Vector2(-1688f, 2476f), new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new [] { Subject.TwoHanded } }, new Mod(Stat.CritDamagePct, 0.08f, false) { Form = Form.Flat, Overs = new [] { Subject.TwoHanded } } });
    n12.Extra = null;
    n12.Icon = "v2:twohanded";
    n12.Category = "Two-Handed Weapons"; n12.TopicTerms = new List<string> { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons" };

    // n13 at (1300, -2700) mirrors n10 at (-1300, -2700). Its two Bleeding mods repeat n1's build
    // value and add n25's damage value.
    var n13 = Tree.AddNode("own12174", "Bleeding", NodeSize.Medium, Branch.Toil, new Vector2(1300f, -2700f), new List<Mod> { new Mod(Stat.AilmentDamagePct, 0.08f, false) { Overs = new [] { Subject.Bleeding } }, new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new [] { Subject.Bleeding } } });
    n13.Extra = null;
    n13.Icon = "v2:bleed";
    n13.Category = "Bleeding"; n13.TopicTerms = new List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding" };

    // n14 combines n26's XpGainPct 0.04f with n2's DeathXpLossPct -0.04f, both with Form.Inc.
    var n14 = Tree.AddNode("own12175", "Experience and Skill Retention", NodeSize.Medium, Branch.Steel, new Vector2(1688f, 2476f), new List<Mod> { new Mod(Stat.XpGainPct, 0.04f, false) { Form = Form.Inc }, new Mod(Stat.DeathXpLossPct, -0.04f, false) { Form = Form.Inc } });
    n14.Extra = null;
    n14.Icon = "v2:skill-experience";
    n14.Category = "Experience and Skill Retention"; n14.TopicTerms = new List<string> { "Experience and Skill Retention", "Опыт и сохранение навыков" };

    // Only the second Mod is narrowed. The AuraEffectPct entry has no Overs, while AreaPct is
    // restricted to Subject.Aura.
    var n15 = Tree.AddNode("own12176", "Auras and Presence", NodeSize.Medium, Branch.Sorrow, new Vector2(-2988f, 224f), new List<Mod> { new Mod(Stat.AuraEffectPct, 0.04f, false), new Mod(Stat.AreaPct, 0.04f, false) { Overs = new [] { Subject.Aura } } });
    n15.Extra = null;
    n15.Icon = "v2:auras";
    n15.Category = "Auras"; n15.TopicTerms = new List<string> { "Auras", "Ауры", "aura", "with auras" };

    // n16 and n19 share y = -2810 at x = -1290 and x = 1290. n16's PotencyPct mod is gated on
    // Parry, the same trigger n7 uses.
    var n16 = Tree.AddNode("own12177", "Oiled Edge", NodeSize.Large, Branch.Toil, new Vector2(-1290f, -2810f), new List<Mod> { new Mod(Stat.PotencyPct, 0.45f, false) { Gates = new[] { Gate.On(Trigger.Parry, 3f) }, Overs = new [] { Subject.AppliedOil } } });
    n16.Extra = null;
    n16.Icon = "v2:oils";
    n16.Category = "Weapon Oils"; n16.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла", "applied oil", "on parry" };

    // n17's single Mod is ShieldFlat at 0.125f with Form.Inc. By contrast, n11 and n23 pass
    // ShieldFlat through the tuple overload as 8f with no Form.
    var n17 = Tree.AddNode("own12178", "Shelter of Signs", NodeSize.Large, Branch.Steel, new Vector2(3079f, 288f), new List<Mod> { new Mod(Stat.ShieldFlat, 0.125f, false) { Form = Form.Inc } });
    n17.Extra = null;
    n17.Icon = "v2:rune-shield";
    n17.Category = "Rune Shield"; n17.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };

    var n18 = Tree.AddNode("own12179", "Cleaver's Gaze", NodeSize.Large, Branch.Sorrow, new Vector2(-1789f, 2522f), new List<Mod> { new Mod(Stat.CritChance, 0.30f, false) { Form = Form.Inc, Overs = new [] { Subject.TwoHanded } } });
    n18.Extra = null;
    n18.Icon = "v2:twohanded";
    n18.Category = "Two-Handed Weapons"; n18.Tags = new List<string> { "twohand" }; n18.TopicTerms = new List<string> { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons" };

    // Both mods carry the Overs subjects Bleeding and VsMoving. The second also sets Form.Inc, and
    // the first leaves Form unset.
    var n19 = Tree.AddNode("own12180", "Fugitive's Bloody Trail", NodeSize.Large, Branch.Toil, new Vector2(1290f, -2810f), new List<Mod> { new Mod(Stat.AilmentDurationPct, 0.15f, false) { Overs = new [] { Subject.Bleeding, Subject.VsMoving } }, new Mod(Stat.AilmentDamagePct, 0.10f, false) { Form = Form.Inc, Overs = new [] { Subject.Bleeding, Subject.VsMoving } } });
    n19.Extra = null;
    n19.Icon = "v2:bleed";
    n19.Category = "Bleeding"; n19.TopicTerms = new List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding", "against moving targets" };
    n19.MasteryNotable = true; n19.MasteryId = "cat:pov:plan-bleed";
    // Options o1865 to o1869. Three of them have Cyrillic names, and one has Cyrillic Extra text.
    // The last option's Mod is the only one in this method built with true as its third
    // constructor argument. That bool is not read anywhere in this method.
    n19.Options = new List<NodeOption> {
        new NodeOption { Name = "Пересадка раны", Id = "o1865", Icon = "v2m:plan-bleed-m-57288206", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.MasteryBleed1, 1f, false) } },
        new NodeOption { Name = "Рана к земле", Id = "o1866", Icon = "v2m:plan-bleed-m-78fedad8", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.MasteryBleed2, 1f, false) } },
        new NodeOption { Name = "Unclosing Wound", Id = "o1867", Icon = "v2m:newtry-BleedWhileMoving", Broken = false, Extra = "Кровотечение на враге не затухает, пока он движется — самостоятельно или от внешнего воздействия, включая отталкивание. Когда цель останавливается, затухание возобновляется. Эффект сам не накладывает кровотечение.", Mods = new List<Mod> { new Mod(Stat.BleedWhileMoving, 1f, false) { Form = Form.Flat } } },
        new NodeOption { Name = "Blood Burst", Id = "o1868", Icon = "v2m:newtry-BleedBurstPct", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.BleedBurstPct, 0.5f, false) { Form = Form.Inc } } },
        new NodeOption { Name = "Кровь в движении", Id = "o1869", Icon = "v2m:newtry-bleed-moving", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AilmentDamagePct, 0.5f, true) { Overs = new [] { Subject.Bleeding, Subject.VsMoving } } } },
    };

    var n20 = Tree.AddNode("own12181", "Munin's Word", NodeSize.Large, Branch.Steel, new Vector2(1789f, 2522f), new List<Mod> { new Mod(Stat.XpGainPct, 0.10f, false) { Form = Form.Inc } });
    n20.Extra = null;
    n20.Icon = "v2:skill-experience";
    n20.Category = "Experience and Skill Retention"; n20.Tags = new List<string> { "experience" }; n20.TopicTerms = new List<string> { "Experience and Skill Retention", "Опыт и сохранение навыков" };

    // n21's second Mod carries From = AffixSource.MaxHealth and Per = 100f in addition to its
    // 0.025f value. It is the only Mod in this batch tied to a source quantity, and its TopicTerms
    // add "maximum health" to match.
    var n21 = Tree.AddNode("own12182", "Living Presence", NodeSize.Large, Branch.Sorrow, new Vector2(-3079f, 288f), new List<Mod> { new Mod(Stat.AuraEffectPct, 0.10f, false), new Mod(Stat.AreaPct, 0.025f, false) { Overs = new [] { Subject.Aura }, From = AffixSource.MaxHealth, Per = 100f } });
    n21.Extra = null;
    n21.Icon = "v2:auras";
    n21.Category = "Auras"; n21.TopicTerms = new List<string> { "Auras", "Ауры", "aura", "with auras", "maximum health" };
    n21.MasteryNotable = true; n21.MasteryId = "cat:pov:plan-auras";
    // Two options, o2132 and o2133. Only the second has Extra text; the first leaves Extra null.
    n21.Options = new List<NodeOption> {
        new NodeOption { Name = "Remote Bearer", Id = "o2132", Icon = "v2m:plan-auras-m-bc2b0824", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.MasteryAuras1, 1f, false) } },
        new NodeOption { Name = "Guarding Pulse", Id = "o2133", Icon = "v2m:plan-auras-m-e75bd211", Broken = false, Extra = "While blocking, your aura pulses at the listed strength for its listed duration, then waits for its cooldown.", Mods = new List<Mod> { new Mod(Stat.MasteryAuras2, 1f, false) } },
    };

    var n22 = Tree.AddNode("own12183", "Weapon Oils", NodeSize.Medium, Branch.Toil, new Vector2(-1380f, -2720f), new List<Mod> { new Mod(Stat.PotencyPct, 0.06f, false) { Overs = new [] { Subject.AppliedOil } } });
    n22.Extra = null;
    n22.Icon = "v2:oils";
    n22.Category = "Weapon Oils"; n22.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла", "applied oil" };

    // n23 is another tuple-overload Rune Shield node that holds only ShieldFlat 8f. n27 at (-3046,
    // 165) mirrors its position.
    var n23 = Tree.AddNode("own12184", "Rune Shield", NodeSize.Small, Branch.Toil, new Vector2(3046f, 165f), (Stat.ShieldFlat, 8f));
    n23.Extra = null;
    n23.Icon = "v2:rune-shield";
    n23.Category = "Rune Shield"; n23.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };

    var n24 = Tree.AddNode("own12185", "Two-Handed Melee Weapons", NodeSize.Medium, Branch.Sorrow, new Vector2(-1666f, 2555f), new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new [] { Subject.TwoHanded } } });
    n24.Extra = null;
    n24.Icon = "v2:twohanded";
    n24.Category = "Two-Handed Weapons"; n24.TopicTerms = new List<string> { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons" };

    var n25 = Tree.AddNode("own12186", "Bleeding", NodeSize.Medium, Branch.Toil, new Vector2(1380f, -2720f), new List<Mod> { new Mod(Stat.AilmentDamagePct, 0.08f, false) { Overs = new [] { Subject.Bleeding } } });
    n25.Extra = null;
    n25.Icon = "v2:bleed";
    n25.Category = "Bleeding"; n25.TopicTerms = new List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding" };

    var n26 = Tree.AddNode("own12187", "Experience and Skill Retention", NodeSize.Medium, Branch.Steel, new Vector2(1666f, 2555f), new List<Mod> { new Mod(Stat.XpGainPct, 0.04f, false) { Form = Form.Inc } });
    n26.Extra = null;
    n26.Icon = "v2:skill-experience";
    n26.Category = "Experience and Skill Retention"; n26.TopicTerms = new List<string> { "Experience and Skill Retention", "Опыт и сохранение навыков" };

    // n27 also uses the tuple overload. Its TopicTerms hold only the two category terms, without
    // lower-case keywords such as "aura". Its Branch is Steel, while n3, n9, n15 and n21 use
    // Sorrow.
    var n27 = Tree.AddNode("own12188", "Auras and Presence", NodeSize.Small, Branch.Steel, new Vector2(-3046f, 165f), (Stat.AuraEffectPct, 0.04f));
    n27.Extra = null;
    n27.Icon = "v2:auras";
    n27.Category = "Auras"; n27.TopicTerms = new List<string> { "Auras", "Ауры" };

    // n28 and n34 have the same name and the same AilmentDurationPct 0.04f mod but different
    // positions. Only the id tells such nodes apart.
    var n28 = Tree.AddNode("own12189", "Bleeding", NodeSize.Medium, Branch.Toil, new Vector2(-1480f, -2690f), new List<Mod> { new Mod(Stat.AilmentDurationPct, 0.04f, false) { Overs = new [] { Subject.Bleeding } } });
    n28.Extra = null;
    n28.Icon = "v2:bleed";
    n28.Category = "Bleeding"; n28.TopicTerms = new List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding" };

    // n29 is the only Effect Duration node here with Tags "duration"; n35 has identical mods and
    // no Tags.
    var n29 = Tree.AddNode("own12190", "Effect Duration", NodeSize.Medium, Branch.Steel, new Vector2(3070f, 63f), new List<Mod> { new Mod(Stat.BuffDurationPct, 0.06f, false) { Form = Form.Inc } });
    n29.Extra = null;
    n29.Icon = "v2:effect-duration";
    n29.Category = "Effect Duration"; n29.Tags = new List<string> { "duration" }; n29.TopicTerms = new List<string> { "Effect Duration", "Длительность эффектов" };

    // This Gate is built with new Gate(Condition.ShieldUp, 0f) rather than Gate.On, so it refers
    // to a Condition instead of a Trigger. n36 repeats the same construction.
    var n30 = Tree.AddNode("own12191", "Ailment Resistance and Cleansing", NodeSize.Medium, Branch.Sorrow, new Vector2(-1590f, 2627f), new List<Mod> { new Mod(Stat.AilmentResistPct, 0.06f, false) { Form = Form.Flat, Gates = new[] { new Gate(Condition.ShieldUp, 0f) } } });
    n30.Extra = null;
    n30.Icon = "v2:ailment-res";
    n30.Category = "Ailment Resistance"; n30.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам", "while shield raised" };

    // Two Overs subjects, ChargedAttack and Staggering, narrow this AilmentBuildPct mod. The
    // trailing "stagger" in TopicTerms corresponds to the second subject. n37 repeats the node at
    // (1470, -2760).
    var n31 = Tree.AddNode("own12192", "Charged Attacks", NodeSize.Medium, Branch.Toil, new Vector2(1480f, -2690f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.32f, false) { Overs = new [] { Subject.ChargedAttack, Subject.Staggering } } });
    n31.Extra = null;
    n31.Icon = "v2:charged";
    n31.Category = "Charged Attacks"; n31.TopicTerms = new List<string> { "Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks", "stagger" };

    // n32 is created from only an id, an empty name, a size, a branch and a position, with no mods
    // argument. It then gets a null Icon, an empty Category and no TopicTerms. n38 follows the
    // same shape at (1655, 2653).
    var n32 = Tree.AddNode("own12193", "", NodeSize.Small, Branch.Toil, new Vector2(1590f, 2627f));
    n32.Extra = null;
    n32.Icon = null;
    n32.Category = "";

    // Overs lists both Mead and ConsumedMead for the DurationPct mod, and the TopicTerms carry one
    // phrase for each subject. n39 is identical except for its id and position.
    var n33 = Tree.AddNode("own12194", "Meads", NodeSize.Medium, Branch.Sorrow, new Vector2(-3070f, 63f), new List<Mod> { new Mod(Stat.DurationPct, 0.08f, false) { Overs = new [] { Subject.Mead, Subject.ConsumedMead } } });
    n33.Extra = null;
    n33.Icon = "v2:mead";
    n33.Category = "Meads"; n33.TopicTerms = new List<string> { "Meads", "Медовухи", "fermented mead", "consumed mead" };

    var n34 = Tree.AddNode("own12195", "Bleeding", NodeSize.Medium, Branch.Toil, new Vector2(-1470f, -2760f), new List<Mod> { new Mod(Stat.AilmentDurationPct, 0.04f, false) { Overs = new [] { Subject.Bleeding } } });
    n34.Extra = null;
    n34.Icon = "v2:bleed";
    n34.Category = "Bleeding"; n34.TopicTerms = new List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding" };

    // n35 at (3125, 107) mirrors n39 at (-3125, 107).
    var n35 = Tree.AddNode("own12196", "Effect Duration", NodeSize.Medium, Branch.Steel, new Vector2(3125f, 107f), new List<Mod> { new Mod(Stat.BuffDurationPct, 0.06f, false) { Form = Form.Inc } });
    n35.Extra = null;
    n35.Icon = "v2:effect-duration";
    n35.Category = "Effect Duration"; n35.TopicTerms = new List<string> { "Effect Duration", "Длительность эффектов" };

    var n36 = Tree.AddNode("own12197", "Ailment Resistance and Cleansing", NodeSize.Medium, Branch.Sorrow, new Vector2(-1655f, 2653f), new List<Mod> { new Mod(Stat.AilmentResistPct, 0.06f, false) { Form = Form.Flat, Gates = new[] { new Gate(Condition.ShieldUp, 0f) } } });
    n36.Extra = null;
    n36.Icon = "v2:ailment-res";
    n36.Category = "Ailment Resistance"; n36.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам", "while shield raised" };

    var n37 = Tree.AddNode("own12198", "Charged Attacks", NodeSize.Medium, Branch.Toil, new Vector2(1470f, -2760f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.32f, false) { Overs = new [] { Subject.ChargedAttack, Subject.Staggering } } });
    n37.Extra = null;
    n37.Icon = "v2:charged";
    n37.Category = "Charged Attacks"; n37.TopicTerms = new List<string> { "Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks", "stagger" };

    var n38 = Tree.AddNode("own12199", "", NodeSize.Small, Branch.Toil, new Vector2(1655f, 2653f));
    n38.Extra = null;
    n38.Icon = null;
    n38.Category = "";

    var n39 = Tree.AddNode("own12200", "Meads", NodeSize.Medium, Branch.Sorrow, new Vector2(-3125f, 107f), new List<Mod> { new Mod(Stat.DurationPct, 0.08f, false) { Overs = new [] { Subject.Mead, Subject.ConsumedMead } } });
    n39.Extra = null;
    n39.Icon = "v2:mead";
    n39.Category = "Meads"; n39.TopicTerms = new List<string> { "Meads", "Медовухи", "fermented mead", "consumed mead" };

    // n40 is the last node in the batch, a Bleeding medium with AilmentDamagePct 0.08f like n25.
    // The method ends right after its Category and TopicTerms are set.
    var n40 = Tree.AddNode("own12201", "Bleeding", NodeSize.Medium, Branch.Toil, new Vector2(-1430f, -2830f), new List<Mod> { new Mod(Stat.AilmentDamagePct, 0.08f, false) { Overs = new [] { Subject.Bleeding } } });
    n40.Extra = null;
    n40.Icon = "v2:bleed";
    n40.Category = "Bleeding"; n40.TopicTerms = new List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding" };

}
    }
}
