/*
 * Registers one batch of passive-tree nodes on the shared Tree. Nodes85 calls Tree.AddNode once
 * per node with an id, display name, size, branch, map position and modifiers, then sets display
 * and search metadata on the node it gets back. Those properties can only be written after AddNode
 * returns the node, so the locals n2398 to n2437 just carry that reference from the call to its
 * assignments. Modifiers come in three shapes: a List<Mod> built with object initialisers, a
 * single (Stat, float) tuple, or no modifier argument at all. Several Venom nodes sit at
 * X-mirrored positions of Steel or Wild nodes.
 */
using System.Collections.Generic;
using UnityEngine;
using static PassiveTree.CleanTree;

namespace PassiveTree {
    public static partial class CleanTree {

	#region Nodes

    /// <summary>
    /// Adds forty nodes, n2398 through n2437, in one fixed sequence. No node here reads another, so
    /// none depends on an earlier one being added first.
    /// </summary>
    private static void Nodes85() {
      // Each Mod value is a fraction of one. Here 12f / 100 gives 0.12 CritChance in the Inc form,
      // limited by Overs to Subject.Spears.
      var n2398 = Tree.AddNode("own12898", "Spears", NodeSize.Medium, Branch.Hunt, new Vector2(-1130, -4020), new List<Mod>()
      { new(Stat.CritChance, 12f / 100) { Form = Form.Inc, Overs = new []{Subject.Spears} }
      });
      // Extra is set to null explicitly on every node in this method rather than left at whatever
      // AddNode assigns.
      n2398.Extra = null;
      n2398.Icon = "v2:weapon-spears";
      n2398.Category = "Spears";
      // TopicTerms mixes English and Russian topic names with lowercase phrases. Target-typed
      // new() builds a fresh list for each node, so editing one node's terms never touches
      // another's.
      n2398.TopicTerms = new(){"Spears", "Копья", "spear", "with spears"};
      // The notable pairs two Mods on the same subject in different forms: CritChance 30f / 100 =
      // 0.30 as Inc, and CritDamagePct 20f / 100 = 0.20 as Flat.
      var n2399 = Tree.AddNode("own12899", "Spearman's Eye", NodeSize.Notable, Branch.Hunt, new Vector2(-1170, -3900), new List<Mod>()
      { new(Stat.CritChance, 30f / 100) { Form = Form.Inc, Overs = new []{Subject.Spears} },
        new(Stat.CritDamagePct, 20f / 100) { Form = Form.Flat, Overs = new []{Subject.Spears} }
      });
      n2399.Extra = null;
      n2399.Icon = "v2:weapon-spears";
      n2399.Category = "Spears";
      n2399.TopicTerms = new(){"Spears", "Копья", "spear", "with spears"};
      var n2400 = Tree.AddNode("own12900", "Spears", NodeSize.Medium, Branch.Hunt, new Vector2(-1170, -3800), new List<Mod>()
      { new(Stat.CritChance, 12f / 100) { Form = Form.Inc, Overs = new []{Subject.Spears} }
      });
      n2400.Extra = null;
      n2400.Icon = "v2:weapon-spears";
      n2400.Category = "Spears";
      n2400.TopicTerms = new(){"Spears", "Копья", "spear", "with spears"};
      // The three Medium Spears nodes are identical apart from id and position, each carrying
      // 0.12, against 0.30 on the notable.
      var n2401 = Tree.AddNode("own12901", "Spears", NodeSize.Medium, Branch.Hunt, new Vector2(-1110, -3720), new List<Mod>()
      { new(Stat.CritChance, 12f / 100) { Form = Form.Inc, Overs = new []{Subject.Spears} }
      });
      n2401.Extra = null;
      n2401.Icon = "v2:weapon-spears";
      n2401.Category = "Spears";
      n2401.TopicTerms = new(){"Spears", "Копья", "spear", "with spears"};
      // This AddNode overload takes a single (Stat, float) tuple instead of a List<Mod>, so no
      // Form or Overs is given. The node carries EvasionRatingPct 3f / 100 = 0.03 with whatever
      // defaults AddNode applies.
      var n2402 = Tree.AddNode("own12902", "Armour and Passive Evasion", NodeSize.Small, Branch.Flesh, new Vector2(-790, -3620), (Stat.EvasionRatingPct, 3f / 100));
      n2402.Extra = null;
      n2402.Icon = "v2:evasion";
      n2402.Category = "Evasion";
      n2402.TopicTerms = new(){"Evasion", "Уклонение"};
      // Nodes n2402 to n2405 differ only in id and position.
      var n2403 = Tree.AddNode("own12903", "Armour and Passive Evasion", NodeSize.Small, Branch.Flesh, new Vector2(-761, -3511), (Stat.EvasionRatingPct, 3f / 100));
      n2403.Extra = null;
      n2403.Icon = "v2:evasion";
      n2403.Category = "Evasion";
      n2403.TopicTerms = new(){"Evasion", "Уклонение"};
      var n2404 = Tree.AddNode("own12904", "Armour and Passive Evasion", NodeSize.Small, Branch.Flesh, new Vector2(-898, -3593), (Stat.EvasionRatingPct, 3f / 100));
      n2404.Extra = null;
      n2404.Icon = "v2:evasion";
      n2404.Category = "Evasion";
      n2404.TopicTerms = new(){"Evasion", "Уклонение"};
      var n2405 = Tree.AddNode("own12905", "Armour and Passive Evasion", NodeSize.Small, Branch.Flesh, new Vector2(-865, -3490), (Stat.EvasionRatingPct, 3f / 100));
      n2405.Extra = null;
      n2405.Icon = "v2:evasion";
      n2405.Category = "Evasion";
      n2405.TopicTerms = new(){"Evasion", "Уклонение"};
      // Both EvasionRatingPct Mods set no Form. The first is a literal 0.09375 gated on
      // Condition.Moving with 0f as the gate's second argument. The second evaluates left to
      // right: 0.30 * 3 = 0.9, then / 4f = 0.225, restricted to Subject.FromEquipped and
      // Subject.ItemLegs. Regrouping it as (3/4) with two int operands would give 0.
      var n2406 = Tree.AddNode("own12906", "Step Through Grass", NodeSize.Notable, Branch.Hunt, new Vector2(-825, -3559), new List<Mod>()
      { new(Stat.EvasionRatingPct, 0.09375f) { Gates = new []{ new Gate(Condition.Moving, 0f) } },
        new(Stat.EvasionRatingPct, 30f / 100 * 3/4f) { Overs = new []{Subject.FromEquipped, Subject.ItemLegs} }
      });
      n2406.Extra = null;
      n2406.Icon = "v2:evasion";
      n2406.Category = "Evasion";
      // The extra TopicTerms phrases echo the gate and the Overs subjects of the two Mods above.
      n2406.TopicTerms = new(){"Evasion", "Уклонение", "while moving", "from equipped", "от надетого", "leg armour", "поножи"};
      // AilmentBuildPct values here are expressed over 75 rather than 100: 12f / 75f = 0.16.
      var n2407 = Tree.AddNode("own12907", "Axes", NodeSize.Medium, Branch.Hunt, new Vector2(-41, -3686), new List<Mod>()
      { new(Stat.AilmentBuildPct, 12f / 75f) { Form = Form.Inc, Overs = new []{Subject.Axes, Subject.Bleeding, Subject.VsLowLife} }
      });
      n2407.Extra = null;
      n2407.Icon = "v2:weapon-axes";
      n2407.Category = "Axes";
      n2407.TopicTerms = new(){"Axes", "Топоры", "axe", "with axes", "bleed", "bleeding", "against low life enemies"};
      var n2408 = Tree.AddNode("own12908", "Axes", NodeSize.Medium, Branch.Hunt, new Vector2(-84, -3581), new List<Mod>()
      { new(Stat.AilmentBuildPct, 12f / 75f) { Form = Form.Inc, Overs = new []{Subject.Axes, Subject.Bleeding, Subject.VsLowLife} }
      });
      n2408.Extra = null;
      n2408.Icon = "v2:weapon-axes";
      n2408.Category = "Axes";
      n2408.TopicTerms = new(){"Axes", "Топоры", "axe", "with axes", "bleed", "bleeding", "against low life enemies"};
      // Last Notch drops Subject.VsLowLife from the buildup Mod that both Medium Axes nodes carry,
      // and raises the value to 30f / 75f = 0.4. It also adds a Flat 0.20 CritDamagePct on Axes
      // alone, and its TopicTerms likewise omit the low-life phrase.
      var n2409 = Tree.AddNode("own12909", "Last Notch", NodeSize.Notable, Branch.Hunt, new Vector2(-169, -3638), new List<Mod>()
      { new(Stat.AilmentBuildPct, 30f / 75f) { Form = Form.Inc, Overs = new []{Subject.Axes, Subject.Bleeding} },
        new(Stat.CritDamagePct, 20f / 100) { Form = Form.Flat, Overs = new []{Subject.Axes} }
      });
      n2409.Extra = null;
      n2409.Icon = "v2:weapon-axes";
      n2409.Category = "Axes";
      n2409.TopicTerms = new(){"Axes", "Топоры", "axe", "with axes", "bleed", "bleeding"};
      // The Medium Bombs nodes n2410, n2415, n2425 and n2430 share one 0.16 Inc buildup on Bombs
      // and Ailment. Their positions are X-mirrors of the Ailment Resistance nodes on Branch.Wild,
      // for example (2253, 684) against (-2253, 684).
      var n2410 = Tree.AddNode("own12910", "Bombs", NodeSize.Medium, Branch.Venom, new Vector2(2253, 684), new List<Mod>()
      { new(Stat.AilmentBuildPct, 12f / 75f) { Form = Form.Inc, Overs = new []{Subject.Bombs, Subject.Ailment} }
      });
      n2410.Extra = null;
      n2410.Icon = "v2:bombs";
      n2410.Category = "Bombs";
      n2410.TopicTerms = new(){"Bombs", "Бомбы", "bomb", "with bombs", "ailment", "недуг"};
      // The Stat is MaxHealthFlat yet Form is set to Inc, and the value 3f / 100 = 0.03 is stored
      // with that form.
      var n2411 = Tree.AddNode("own12911", "Health and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-1719, 1609), new List<Mod>()
      { new(Stat.MaxHealthFlat, 3f / 100) { Form = Form.Inc }
      });
      n2411.Extra = null;
      n2411.Icon = "v2:composite-health-rune";
      n2411.Category = "Health and Rune Shield";
      n2411.TopicTerms = new(){"Health and Rune Shield", "Здоровье и рунный щит"};
      // Small Life Leech nodes use the tuple overload with 0.2f / 100 = 0.002 LifestealPct.
      var n2412 = Tree.AddNode("own12912", "Life Leech", NodeSize.Small, Branch.Flesh, new Vector2(534, -2293), (Stat.LifestealPct, 0.2f / 100));
      n2412.Extra = null;
      n2412.Icon = "v2:life-leech";
      n2412.Category = "Leech";
      n2412.TopicTerms = new(){"Leech", "Похищение ресурсов"};
      // The four Poison Damage over Time Medium nodes sit at X-mirrors of the four Small Health
      // and Rune Shield nodes on Branch.Steel, for example (1719, 1609) against (-1719, 1609).
      // Each adds a Flat 0.02 DamageOverTimeMultiplier on Subject.Poison.
      var n2413 = Tree.AddNode("own12913", "Poison Damage over Time", NodeSize.Medium, Branch.Venom, new Vector2(1719, 1609), new List<Mod>()
      { new(Stat.DamageOverTimeMultiplier, 2f / 100) { Form = Form.Flat, Overs = new []{Subject.Poison} }
      });
      n2413.Extra = null;
      n2413.Icon = "v2:poison";
      n2413.Category = "Poison and Poisoning";
      // TopicTerms here holds the stat identifier DamageOverTimeMultiplier as one of its strings
      // and has no Russian entry.
      n2413.TopicTerms = new(){"Poison and Poisoning", "Damage over Time", "DamageOverTimeMultiplier"};
      // Gate.On builds this gate through a factory rather than the Gate constructor used for
      // Condition.Moving. It ties the Flat 6f / 100 = 0.06 to Trigger.MeadConsumed, with 3f as its
      // second argument.
      var n2414 = Tree.AddNode("own12914", "Ailment Resistance and Cleansing", NodeSize.Medium, Branch.Wild, new Vector2(-2253, 684), new List<Mod>()
      { new(Stat.AilmentResistPct, 6f / 100) { Form = Form.Flat, Gates = new []{ Gate.On(Trigger.MeadConsumed, 3f) } }
      });
      n2414.Extra = null;
      n2414.Icon = "v2:ailment-res";
      n2414.Category = "Ailment Resistance";
      n2414.TopicTerms = new(){"Ailment Resistance", "Сопротивление недугам"};
      var n2415 = Tree.AddNode("own12915", "Bombs", NodeSize.Medium, Branch.Venom, new Vector2(2208, 618), new List<Mod>()
      { new(Stat.AilmentBuildPct, 12f / 75f) { Form = Form.Inc, Overs = new []{Subject.Bombs, Subject.Ailment} }
      });
      n2415.Extra = null;
      n2415.Icon = "v2:bombs";
      n2415.Category = "Bombs";
      n2415.TopicTerms = new(){"Bombs", "Бомбы", "bomb", "with bombs", "ailment", "недуг"};
      var n2416 = Tree.AddNode("own12916", "Health and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-1639, 1603), new List<Mod>()
      { new(Stat.MaxHealthFlat, 3f / 100) { Form = Form.Inc }
      });
      n2416.Extra = null;
      n2416.Icon = "v2:composite-health-rune";
      n2416.Category = "Health and Rune Shield";
      n2416.TopicTerms = new(){"Health and Rune Shield", "Здоровье и рунный щит"};
      var n2417 = Tree.AddNode("own12917", "Life Leech", NodeSize.Small, Branch.Flesh, new Vector2(569, -2221), (Stat.LifestealPct, 0.2f / 100));
      n2417.Extra = null;
      n2417.Icon = "v2:life-leech";
      n2417.Category = "Leech";
      n2417.TopicTerms = new(){"Leech", "Похищение ресурсов"};
      var n2418 = Tree.AddNode("own12918", "Poison Damage over Time", NodeSize.Medium, Branch.Venom, new Vector2(1639, 1603), new List<Mod>()
      { new(Stat.DamageOverTimeMultiplier, 2f / 100) { Form = Form.Flat, Overs = new []{Subject.Poison} }
      });
      n2418.Extra = null;
      n2418.Icon = "v2:poison";
      n2418.Category = "Poison and Poisoning";
      n2418.TopicTerms = new(){"Poison and Poisoning", "Damage over Time", "DamageOverTimeMultiplier"};
      var n2419 = Tree.AddNode("own12919", "Ailment Resistance and Cleansing", NodeSize.Medium, Branch.Wild, new Vector2(-2208, 618), new List<Mod>()
      { new(Stat.AilmentResistPct, 6f / 100) { Form = Form.Flat, Gates = new []{ Gate.On(Trigger.MeadConsumed, 3f) } }
      });
      n2419.Extra = null;
      n2419.Icon = "v2:ailment-res";
      n2419.Category = "Ailment Resistance";
      n2419.TopicTerms = new(){"Ailment Resistance", "Сопротивление недугам"};
      // The second Mod is built from a Stat alone, so the ProjectileBounce amount is whatever
      // Mod's single-argument constructor supplies. The first Mod is 30f / 75f = 0.4 buildup, 2.5
      // times the 0.16 on each Medium Bombs node.
      var n2420 = Tree.AddNode("own12920", "Caustic Wick", NodeSize.Notable, Branch.Venom, new Vector2(2277, 576), new List<Mod>()
      { new(Stat.AilmentBuildPct, 30f / 75f) { Form = Form.Inc, Overs = new []{Subject.Bombs, Subject.Ailment} },
        new(Stat.ProjectileBounce) { Form = Form.Flat }
      });
      n2420.Extra = null;
      n2420.Icon = "v2:bombs";
      n2420.Category = "Bombs";
      // Of the nodes in this method, only this one sets Tags, which holds its own mix of Russian
      // and English words alongside TopicTerms.
      n2420.Tags = new () { "Бомбы", "недуги", "накопление", "ailment buildup", "Bombs" };
      n2420.TopicTerms = new(){"Bombs", "Бомбы", "bomb", "with bombs", "ailment", "недуг"};
      // Both values are over 60: 4.5f / 60 = 0.075 Inc to MaxHealthFlat and 7.5f / 60 = 0.125 Inc
      // to ShieldFlat, against 0.03 on each Small node of this group.
      var n2421 = Tree.AddNode("own12921", "Blood Within the Circle", NodeSize.Notable, Branch.Steel, new Vector2(-1637, 1684), new List<Mod>()
      { new(Stat.MaxHealthFlat, 4.5f / 60) { Form = Form.Inc },
        new(Stat.ShieldFlat, 7.5f / 60) { Form = Form.Inc }
      });
      n2421.Extra = null;
      n2421.Icon = "v2:composite-health-rune";
      n2421.Category = "Health and Rune Shield";
      n2421.TopicTerms = new(){"Health and Rune Shield", "Здоровье и рунный щит"};
      // Three Mod shapes appear together. LifestealPct is 0.5f / 100 = 0.005 with no initializer.
      // HealthRegenFlat is 0.75 with no division. Restore takes an integer 10, gated on
      // Trigger.Kill with no second argument and limited to Subject.OfHealth.
      var n2422 = Tree.AddNode("own12922", "Draught of Another's Life", NodeSize.Notable, Branch.Hunt, new Vector2(640, -2260), new List<Mod>()
      { new(Stat.LifestealPct, 0.5f / 100),
        new(Stat.HealthRegenFlat, 0.75f), // Regeneration
        new(Stat.Restore, 10) { Gates = new []{ Gate.On(Trigger.Kill) }, Overs = new []{Subject.OfHealth} }
      });
      n2422.Extra = null;
      n2422.Icon = "v2:life-leech";
      n2422.Category = "Leech";
      n2422.TopicTerms = new(){"Leech", "Похищение ресурсов", "health", "on kill"};
      // Deepening Venom mirrors Blood Within the Circle at (-1637, 1684) and carries 0.05, two and
      // a half times each 0.02 Medium node.
      var n2423 = Tree.AddNode("own12923", "Deepening Venom", NodeSize.Notable, Branch.Venom, new Vector2(1637, 1684), new List<Mod>()
      { new(Stat.DamageOverTimeMultiplier, 5f / 100) { Form = Form.Flat, Overs = new []{Subject.Poison} }
      });
      n2423.Extra = null;
      n2423.Icon = "v2:poison";
      n2423.Category = "Poison and Poisoning";
      n2423.TopicTerms = new(){"Poison and Poisoning", "Damage over Time", "DamageOverTimeMultiplier"};
      // The same gate factory is used here with Trigger.WasStaggered and 3f. The Flat 30f / 100 =
      // 0.30 is five times the 0.06 on each Ailment Resistance Medium node.
      var n2424 = Tree.AddNode("own12924", "Lesson of the Blow", NodeSize.Notable, Branch.Wild, new Vector2(-2277, 576), new List<Mod>()
      { new(Stat.AilmentResistPct, 30f / 100) { Form = Form.Flat, Gates = new []{ Gate.On(Trigger.WasStaggered, 3f) } }
      });
      n2424.Extra = null;
      n2424.Icon = "v2:ailment-res";
      n2424.Category = "Ailment Resistance";
      n2424.TopicTerms = new(){"Ailment Resistance", "Сопротивление недугам", "when staggered"};
      // Of the nodes in this method, only this one gets MasteryNotable, a MasteryId and an Options
      // list.
      n2424.MasteryNotable = true;
      n2424.MasteryId = "cat:pov:plan-cleanse";
      // Options holds two NodeOption entries, each with its own Id and Icon, Broken = false, Extra
      // = null and one Mod built from a Stat alone. Their Icon strings use the v2m: prefix where
      // node icons use v2:.
      n2424.Options = new () { new NodeOption {
        Name = "Clean Parry",
        Id = "o1999",
        Icon = "v2m:plan-cleanse-m-7128db7e",
        Broken = false,
        Extra = null,
        Mods = new () { new Mod(Stat.MasteryCleanse1) } }, new NodeOption {
        Name = "Shared Cleanse",
        Id = "o2000",
        Icon = "v2m:plan-cleanse-m-04eb4981",
        Broken = false,
        Extra = null,
        Mods = new () { new Mod(Stat.MasteryCleanse2) } } };
      var n2425 = Tree.AddNode("own12925", "Bombs", NodeSize.Medium, Branch.Venom, new Vector2(2254, 499), new List<Mod>()
      { new(Stat.AilmentBuildPct, 12f / 75f) { Form = Form.Inc, Overs = new []{Subject.Bombs, Subject.Ailment} }
      });
      n2425.Extra = null;
      n2425.Icon = "v2:bombs";
      n2425.Category = "Bombs";
      n2425.TopicTerms = new(){"Bombs", "Бомбы", "bomb", "with bombs", "ailment", "недуг"};
      var n2426 = Tree.AddNode("own12926", "Health and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-1559, 1702), new List<Mod>()
      { new(Stat.MaxHealthFlat, 3f / 100) { Form = Form.Inc }
      });
      n2426.Extra = null;
      n2426.Icon = "v2:composite-health-rune";
      n2426.Category = "Health and Rune Shield";
      n2426.TopicTerms = new(){"Health and Rune Shield", "Здоровье и рунный щит"};
      // The four Life Leech Small nodes at x 534, 569, 695 and 760 surround the notable at (640,
      // -2260), each with the same 0.002.
      var n2427 = Tree.AddNode("own12927", "Life Leech", NodeSize.Small, Branch.Flesh, new Vector2(695, -2201), (Stat.LifestealPct, 0.2f / 100));
      n2427.Extra = null;
      n2427.Icon = "v2:life-leech";
      n2427.Category = "Leech";
      n2427.TopicTerms = new(){"Leech", "Похищение ресурсов"};
      var n2428 = Tree.AddNode("own12928", "Poison Damage over Time", NodeSize.Medium, Branch.Venom, new Vector2(1559, 1702), new List<Mod>()
      { new(Stat.DamageOverTimeMultiplier, 2f / 100) { Form = Form.Flat, Overs = new []{Subject.Poison} }
      });
      n2428.Extra = null;
      n2428.Icon = "v2:poison";
      n2428.Category = "Poison and Poisoning";
      n2428.TopicTerms = new(){"Poison and Poisoning", "Damage over Time", "DamageOverTimeMultiplier"};
      var n2429 = Tree.AddNode("own12929", "Ailment Resistance and Cleansing", NodeSize.Medium, Branch.Wild, new Vector2(-2254, 499), new List<Mod>()
      { new(Stat.AilmentResistPct, 6f / 100) { Form = Form.Flat, Gates = new []{ Gate.On(Trigger.MeadConsumed, 3f) } }
      });
      n2429.Extra = null;
      n2429.Icon = "v2:ailment-res";
      n2429.Category = "Ailment Resistance";
      n2429.TopicTerms = new(){"Ailment Resistance", "Сопротивление недугам"};
      var n2430 = Tree.AddNode("own12930", "Bombs", NodeSize.Medium, Branch.Venom, new Vector2(2325, 465), new List<Mod>()
      { new(Stat.AilmentBuildPct, 12f / 75f) { Form = Form.Inc, Overs = new []{Subject.Bombs, Subject.Ailment} }
      });
      n2430.Extra = null;
      n2430.Icon = "v2:bombs";
      n2430.Category = "Bombs";
      n2430.TopicTerms = new(){"Bombs", "Бомбы", "bomb", "with bombs", "ailment", "недуг"};
      var n2431 = Tree.AddNode("own12931", "Health and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-1565, 1781), new List<Mod>()
      { new(Stat.MaxHealthFlat, 3f / 100) { Form = Form.Inc }
      });
      n2431.Extra = null;
      n2431.Icon = "v2:composite-health-rune";
      n2431.Category = "Health and Rune Shield";
      n2431.TopicTerms = new(){"Health and Rune Shield", "Здоровье и рунный щит"};
      var n2432 = Tree.AddNode("own12932", "Life Leech", NodeSize.Small, Branch.Flesh, new Vector2(760, -2246), (Stat.LifestealPct, 0.2f / 100));
      n2432.Extra = null;
      n2432.Icon = "v2:life-leech";
      n2432.Category = "Leech";
      n2432.TopicTerms = new(){"Leech", "Похищение ресурсов"};
      var n2433 = Tree.AddNode("own12933", "Poison Damage over Time", NodeSize.Medium, Branch.Venom, new Vector2(1565, 1781), new List<Mod>()
      { new(Stat.DamageOverTimeMultiplier, 2f / 100) { Form = Form.Flat, Overs = new []{Subject.Poison} }
      });
      n2433.Extra = null;
      n2433.Icon = "v2:poison";
      n2433.Category = "Poison and Poisoning";
      n2433.TopicTerms = new(){"Poison and Poisoning", "Damage over Time", "DamageOverTimeMultiplier"};
      var n2434 = Tree.AddNode("own12934", "Ailment Resistance and Cleansing", NodeSize.Medium, Branch.Wild, new Vector2(-2325, 465), new List<Mod>()
      { new(Stat.AilmentResistPct, 6f / 100) { Form = Form.Flat, Gates = new []{ Gate.On(Trigger.MeadConsumed, 3f) } }
      });
      n2434.Extra = null;
      n2434.Icon = "v2:ailment-res";
      n2434.Category = "Ailment Resistance";
      n2434.TopicTerms = new(){"Ailment Resistance", "Сопротивление недугам"};
      // This node uses the AddNode overload with no modifier argument, and its Icon and Category
      // are set to null. No TopicTerms are assigned, and its name argument is another own-prefixed
      // id string.
      var n2435 = Tree.AddNode("own12935", "own12657", NodeSize.Small, Branch.Toil, new Vector2(3636, 1302));
      n2435.Extra = null;
      n2435.Icon = null;
      n2435.Category = null;
      // The single Companion node carries Inc DamagePct of 8f / 100 = 0.08, restricted to
      // Subject.Companion.
      var n2436 = Tree.AddNode("own12936", "Companion", NodeSize.Medium, Branch.Wild, new Vector2(-2946, 2498), new List<Mod>()
      { new(Stat.DamagePct, 8f / 100) { Form = Form.Inc, Overs = new []{Subject.Companion} }
      });
      n2436.Extra = null;
      n2436.Icon = "v2:companions";
      n2436.Category = "Companions";
      n2436.TopicTerms = new(){"Companions", "Компаньоны", "companion", "for your companion", "для вашего компаньона"};
      // Besides a Flat 1f / 100 = 0.01 AilmentResistPct, this Mod sets From to AffixSource.Comfort
      // and Per to 10.
      var n2437 = Tree.AddNode("own12937", "Comfort", NodeSize.Small, Branch.Flesh, new Vector2(690, -3800), new List<Mod>()
      { new(Stat.AilmentResistPct, 1f / 100) { Form = Form.Flat, From = AffixSource.Comfort, Per = 10 }
      });
      n2437.Extra = null;
      n2437.Icon = "v2:comfort";
      n2437.Category = "Comfort and Rest";
      // This is the method's last assignment. No local outlives Nodes85, so each node is reachable
      // afterwards only through whatever Tree.AddNode retained.
      n2437.TopicTerms = new(){"Comfort and Rest", "Комфорт и отдых", "comfort"};
    }

    #endregion

  }
}
