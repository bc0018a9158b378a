/*
 * Builds one batch of forty passive-tree nodes, n0 through n39. Each node comes from a
 * Tree.AddNode call that takes an id, display name, size, branch, position and modifiers, and
 * returns the Node. The node's presentation fields (Extra, Icon, Category, Tags, TopicTerms) are
 * assigned right after that call. Modifiers arrive either as a list of Mod objects, which can
 * carry a Form and an Overs subject list, or as an array of (Stat, value) tuples. Most nodes come
 * in pairs mirrored across the vertical axis, and two notables, n9 and n32, also carry selectable
 * NodeOptions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class CleanTree
{
  /// <summary>
  /// Each node is reached only through its local n0 to n39, so its follow-up assignments must come
  /// after its own AddNode call; nothing is returned and no local survives the method.
  /// </summary>
  private static void Nodes51()
  {
    // A Mod takes a stat, a value and a boolean, with Form set by initializer, here 0.04f as
    // Form.Inc. The Toil node n0 at (937, 1257) has no mirrored partner in this batch, unlike most
    // nodes below.
    Node n0 = Tree.AddNode("own11510", "Stamina Recovery", NodeSize.Small, Branch.Toil, new Vector2(937f, 1257f), new List<Mod>
    {
      new Mod(Stat.StaminaRegenPct, 0.04f, false) { Form = Form.Inc },
    });
    // Extra is set to null on every node in this method; the only descriptive text here is on the
    // options of n9.
    n0.Extra = null;
    n0.Icon = "v2:stamina";
    n0.Category = "Stamina";
    // Tags and TopicTerms pair English terms with Russian equivalents in the same list.
    n0.Tags = new List<string> { "stamina", "regeneration", "выносливость", "восстановление" };
    n0.TopicTerms = new List<string> { "Stamina", "Стамина" };
    // Carries the same stamina mods as n0 but sits on the Steel branch at (-1557, 183), far from
    // n0, under its own id.
    Node n1 = Tree.AddNode("own11511", "Stamina Recovery", NodeSize.Small, Branch.Steel, new Vector2(-1557f, 183f), new List<Mod>
    {
      new Mod(Stat.StaminaRegenPct, 0.04f, false) { Form = Form.Inc },
    });
    n1.Extra = null;
    n1.Icon = "v2:stamina";
    n1.Category = "Stamina";
    n1.Tags = new List<string> { "stamina", "regeneration", "выносливость", "восстановление" };
    n1.TopicTerms = new List<string> { "Stamina", "Стамина" };
    // Tuple entries carry no Form or Overs; every node built with the tuple overload in this
    // method grants a plain stat such as this 0.02f GlancingChance.
    Node n2 = Tree.AddNode("own11512", "Glancing Blow", NodeSize.Small, Branch.Flesh, new Vector2(60f, -1880f), new[] { (Stat.GlancingChance, 0.02f) });
    n2.Extra = null;
    n2.Icon = "v2:glancing";
    n2.Category = "Glancing Blows";
    n2.TopicTerms = new List<string> { "Glancing Blows", "Скользящие удары" };
    Node n3 = Tree.AddNode("own11513", "Throwing Weapons", NodeSize.Small, Branch.Marsh, new Vector2(1598f, 992f), new List<Mod>
    {
      new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Throwing } },
    });
    n3.Extra = null;
    n3.Icon = "v2:throwing";
    n3.Category = "Throwing Weapons";
    n3.Tags = new List<string> { "throwing" };
    n3.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие", "throwing", "when throwing" };
    // n4 at (-1658, 888) mirrors the Toil node n6 at (1658, 888): same y, x with its sign flipped.
    Node n4 = Tree.AddNode("own11514", "Healing", NodeSize.Small, Branch.Steel, new Vector2(-1658f, 888f), new[] { (Stat.HealingEffectPct, 0.06f) });
    n4.Extra = null;
    n4.Icon = "v2:healing";
    n4.Category = "Healing";
    n4.TopicTerms = new List<string> { "Healing", "Лечение" };
    // n5 at (-60, -1880) mirrors n2 at (60, -1880). DamageOverTimeMultiplier is Form.Flat on
    // Subject.Physical, and the notable n11 raises its 0.02f to 0.05f.
    Node n5 = Tree.AddNode("own11515", "Damage over Time — Physical", NodeSize.Small, Branch.Flesh, new Vector2(-60f, -1880f), new List<Mod>
    {
      new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Physical } },
    });
    n5.Extra = null;
    n5.Icon = "v2:bleed";
    n5.Category = "Bleeding";
    n5.TopicTerms = new List<string> { "Damage over Time — Physical", "dot-Physical", "Damage over Time — Physical" };
    Node n6 = Tree.AddNode("own11516", "Saturated Damp", NodeSize.Small, Branch.Toil, new Vector2(1658f, 888f), new List<Mod>
    {
      new Mod(Stat.WetEffectPct, 0.1f, false) { Form = Form.Inc },
    });
    n6.Extra = null;
    n6.Icon = "v2:wet";
    n6.Category = "Wet";
    n6.Tags = new List<string> { "Насыщенная влажность" };
    n6.TopicTerms = new List<string> { "Wet", "Влажность" };
    // This small node grants only ShieldFlat 8. The notable n13 adds ArmorPct 0.15 and ShieldFlat
    // 20, which is 8 × 2.5.
    Node n7 = Tree.AddNode("own11517", "Armour and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-1598f, 992f), new[] { (Stat.ShieldFlat, 8f) });
    n7.Extra = null;
    n7.Icon = "v2:armour";
    n7.Category = "Armour";
    n7.TopicTerms = new List<string> { "Armour", "Броня" };
    // Notables here mostly scale their small node's value by 2.5. GlancingChance goes from 0.02f
    // to 0.05f, healing from 0.06f to 0.15f in n10, and wet from 0.1f to 0.25f in n12. Spore Limit
    // (1 to 2) and jump CostPct (-0.04 to -0.05) do not follow that ratio.
    Node n8 = Tree.AddNode("own11518", "Shield's Turn", NodeSize.Notable, Branch.Flesh, new Vector2(70f, -1770f), new[] { (Stat.GlancingChance, 0.05f) });
    n8.Extra = null;
    n8.Icon = "v2:glancing";
    n8.Category = "Glancing Blows";
    n8.TopicTerms = new List<string> { "Glancing Blows", "Скользящие удары" };
    // The second Mod is the only one in this method whose boolean argument is true. It pairs the
    // 0.5f throwing extra-projectile chance with a -0.25f DamagePct on Subject.Projectile.
    Node n9 = Tree.AddNode("own11519", "Rain of Points", NodeSize.Notable, Branch.Marsh, new Vector2(1498f, 946f), new List<Mod>
    {
      new Mod(Stat.AdditionalProjectileChance, 0.5f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Throwing } },
      new Mod(Stat.DamagePct, -0.25f, true) { Overs = new Subject[] { Subject.Projectile } },
    });
    n9.Extra = null;
    n9.Icon = "v2:additional-projectiles";
    n9.Category = "Throwing Weapons";
    n9.Tags = new List<string> { "throwing" };
    n9.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие" };
    // MasteryNotable, MasteryId and Options are set only on n9 and n32. Each option carries its
    // own Name, Id, Icon and Mods, kept apart from the mods passed to AddNode.
    n9.MasteryNotable = true;
    n9.MasteryId = "cat:pov:newtry-throwing";
    n9.Options = new List<NodeOption>
    {
      new NodeOption
      {
        // The behaviour described in Extra rests on a single ThrownReturnOnImpact mod of 1f. The
        // second option has a null Icon and grants only a flat MasterySlot of 1f.
        Name = "Weapon Return", Id = "o1968", Icon = "v2m:newtry-ThrownReturnOnKill", Broken = false,
        Extra = "Your thrown weapon comes back once its flight is over: after its chains, pierces and ricochets, when it strikes something or after 1.4 s of flight - faster throws fly farther. On the way back it pierces enemies. Its slot stays reserved until it returns; extra projectiles vanish. Arrows and bolts do not return.",
        Mods = new List<Mod>
        {
          new Mod(Stat.ThrownReturnOnImpact, 1f, false),
        },
      },
      new NodeOption
      {
        Name = "◇ Свободный вариант 1", Id = "o1969", Icon = null, Broken = false,
        Extra = "Резерв темы. Игрового эффекта пока нет.",
        Mods = new List<Mod>
        {
          new Mod(Stat.MasterySlot, 1f, false) { Form = Form.Flat },
        },
      },
    };
    // n10 at (-1568, 824) mirrors the Toil notable n12 at (1568, 824).
    Node n10 = Tree.AddNode("own11520", "Eir's Palm", NodeSize.Notable, Branch.Steel, new Vector2(-1568f, 824f), new[] { (Stat.HealingEffectPct, 0.15f) });
    n10.Extra = null;
    n10.Icon = "v2:healing";
    n10.Category = "Healing";
    n10.TopicTerms = new List<string> { "Healing", "Лечение" };
    Node n11 = Tree.AddNode("own11521", "Mortal Wound", NodeSize.Notable, Branch.Flesh, new Vector2(-70f, -1770f), new List<Mod>
    {
      new Mod(Stat.DamageOverTimeMultiplier, 0.05f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Physical } },
    });
    n11.Extra = null;
    n11.Icon = "v2:bleed";
    n11.Category = "Bleeding";
    n11.TopicTerms = new List<string> { "Damage over Time — Physical", "dot-Physical", "Damage over Time — Physical" };
    Node n12 = Tree.AddNode("own11522", "Rain to the Bones", NodeSize.Notable, Branch.Toil, new Vector2(1568f, 824f), new List<Mod>
    {
      new Mod(Stat.WetEffectPct, 0.25f, false) { Form = Form.Inc },
    });
    n12.Extra = null;
    n12.Icon = "v2:wet";
    n12.Category = "Wet";
    n12.Tags = new List<string> { "Насыщенная влажность" };
    n12.TopicTerms = new List<string> { "Wet", "Влажность" };
    // One tuple array gives this notable two stats, ArmorPct and ShieldFlat. Its position (-1498,
    // 946) mirrors n9 at (1498, 946).
    Node n13 = Tree.AddNode("own11523", "Rune Beneath Steel", NodeSize.Notable, Branch.Steel, new Vector2(-1498f, 946f), new[] { (Stat.ArmorPct, 0.15f), (Stat.ShieldFlat, 20f) });
    n13.Extra = null;
    n13.Icon = "v2:armour";
    n13.Category = "Armour";
    n13.TopicTerms = new List<string> { "Armour", "Броня" };
    // Repeats n2's 0.02f GlancingChance at (130, -1820) and is mirrored by n17 at (-130, -1820).
    Node n14 = Tree.AddNode("own11524", "Glancing Blow", NodeSize.Small, Branch.Flesh, new Vector2(130f, -1820f), new[] { (Stat.GlancingChance, 0.02f) });
    n14.Extra = null;
    n14.Icon = "v2:glancing";
    n14.Category = "Glancing Blows";
    n14.TopicTerms = new List<string> { "Glancing Blows", "Скользящие удары" };
    // Unlike n3, n15 never assigns Tags. It is mirrored by the Steel node n19 at (-1511, 1023).
    Node n15 = Tree.AddNode("own11525", "Throwing Weapons", NodeSize.Small, Branch.Marsh, new Vector2(1511f, 1023f), new List<Mod>
    {
      new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Throwing } },
    });
    n15.Extra = null;
    n15.Icon = "v2:throwing";
    n15.Category = "Throwing Weapons";
    n15.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие", "throwing", "when throwing" };
    // n16 at (-1641, 797) mirrors the wet node n18 at (1641, 797).
    Node n16 = Tree.AddNode("own11526", "Healing", NodeSize.Small, Branch.Steel, new Vector2(-1641f, 797f), new[] { (Stat.HealingEffectPct, 0.06f) });
    n16.Extra = null;
    n16.Icon = "v2:healing";
    n16.Category = "Healing";
    n16.TopicTerms = new List<string> { "Healing", "Лечение" };
    Node n17 = Tree.AddNode("own11527", "Damage over Time — Physical", NodeSize.Small, Branch.Flesh, new Vector2(-130f, -1820f), new List<Mod>
    {
      new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Physical } },
    });
    n17.Extra = null;
    n17.Icon = "v2:bleed";
    n17.Category = "Bleeding";
    n17.TopicTerms = new List<string> { "Damage over Time — Physical", "dot-Physical", "Damage over Time — Physical" };
    // Unlike n6, n18 never assigns Tags.
    Node n18 = Tree.AddNode("own11528", "Saturated Damp", NodeSize.Small, Branch.Toil, new Vector2(1641f, 797f), new List<Mod>
    {
      new Mod(Stat.WetEffectPct, 0.1f, false) { Form = Form.Inc },
    });
    n18.Extra = null;
    n18.Icon = "v2:wet";
    n18.Category = "Wet";
    n18.TopicTerms = new List<string> { "Wet", "Влажность" };
    Node n19 = Tree.AddNode("own11529", "Armour and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-1511f, 1023f), new[] { (Stat.ShieldFlat, 8f) });
    n19.Extra = null;
    n19.Icon = "v2:armour";
    n19.Category = "Armour";
    n19.TopicTerms = new List<string> { "Armour", "Броня" };
    // AilmentResistPct is tied to Subject.Burning and uses Form.Flat. n20, n26 and n32 step from
    // (-70, -2040) by (-80, -50) each, to (-150, -2090) and then (-230, -2140). n23, n29 and n35
    // mirror them with x positive.
    Node n20 = Tree.AddNode("own11530", "Ailment Build-up Resistance", NodeSize.Small, Branch.Flesh, new Vector2(-70f, -2040f), new List<Mod>
    {
      new Mod(Stat.AilmentResistPct, 0.04f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Burning } },
    });
    n20.Extra = null;
    n20.Icon = "v2:fire-defence";
    n20.Category = "Ailment Resistance";
    n20.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам", "burning", "горение" };
    // Stat.Limit on Subject.Spore gets no Form. n21, n27 and n33 step by (+83, -44) from (1802,
    // 959) to (1968, 871), and the Steel crit nodes n25, n31 and n37 mirror that line.
    Node n21 = Tree.AddNode("own11531", "Spores", NodeSize.Small, Branch.Marsh, new Vector2(1802f, 959f), new List<Mod>
    {
      new Mod(Stat.Limit, 1f, false) { Overs = new Subject[] { Subject.Spore } },
    });
    n21.Extra = null;
    n21.Icon = "v2:spores";
    n21.Category = "Spores";
    n21.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };
    // n22, n28 and n34 move x by -3 and y by +94 per step, from (-1732, 1081) to (-1738, 1269).
    // The Marsh poison nodes n24, n30 and n36 mirror them.
    Node n22 = Tree.AddNode("own11532", "Auras and Presence", NodeSize.Small, Branch.Iron, new Vector2(-1732f, 1081f), new List<Mod>
    {
      new Mod(Stat.AreaPct, 0.04f, false) { Overs = new Subject[] { Subject.Aura } },
    });
    n22.Extra = null;
    n22.Icon = "v2:auras";
    n22.Category = "Auras";
    n22.TopicTerms = new List<string> { "Auras", "Ауры", "aura", "with auras" };
    // The CostPct value is negative under Form.Inc on Subject.Jump; the notable n35 carries
    // -0.05f.
    Node n23 = Tree.AddNode("own11533", "Stamina", NodeSize.Small, Branch.Flesh, new Vector2(70f, -2040f), new List<Mod>
    {
      new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Jump } },
    });
    n23.Extra = null;
    n23.Icon = "v2:stamina";
    n23.Category = "Stamina";
    n23.TopicTerms = new List<string> { "Stamina", "Стамина", "jump", "when jumping" };
    Node n24 = Tree.AddNode("own11534", "Poison Resistance", NodeSize.Small, Branch.Marsh, new Vector2(1732f, 1081f), new List<Mod>
    {
      new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Poison } },
    });
    n24.Extra = null;
    n24.Icon = "v2:poison-defence";
    n24.Category = "Damage Resistances";
    n24.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "poison" };
    // The two mods use different forms: CritChance as Form.Inc and CritDamagePct as Form.Flat. The
    // notable n37 scales both by 2.5, to 0.3f and 0.15f.
    Node n25 = Tree.AddNode("own11535", "Critical Strikes", NodeSize.Small, Branch.Steel, new Vector2(-1802f, 959f), new List<Mod>
    {
      new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc },
      new Mod(Stat.CritDamagePct, 0.06f, false) { Form = Form.Flat },
    });
    n25.Extra = null;
    n25.Icon = "v2:crit";
    n25.Category = "Critical Strikes";
    n25.Tags = new List<string> { "Критические удары", "crit" };
    n25.TopicTerms = new List<string> { "Critical Strikes", "Критические удары" };
    Node n26 = Tree.AddNode("own11536", "Ailment Build-up Resistance", NodeSize.Small, Branch.Flesh, new Vector2(-150f, -2090f), new List<Mod>
    {
      new Mod(Stat.AilmentResistPct, 0.04f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Burning } },
    });
    n26.Extra = null;
    n26.Icon = "v2:fire-defence";
    n26.Category = "Ailment Resistance";
    n26.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам", "burning", "горение" };
    Node n27 = Tree.AddNode("own11537", "Spores", NodeSize.Small, Branch.Marsh, new Vector2(1885f, 915f), new List<Mod>
    {
      new Mod(Stat.Limit, 1f, false) { Overs = new Subject[] { Subject.Spore } },
    });
    n27.Extra = null;
    n27.Icon = "v2:spores";
    n27.Category = "Spores";
    n27.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };
    Node n28 = Tree.AddNode("own11538", "Auras and Presence", NodeSize.Small, Branch.Iron, new Vector2(-1735f, 1175f), new List<Mod>
    {
      new Mod(Stat.AreaPct, 0.04f, false) { Overs = new Subject[] { Subject.Aura } },
    });
    n28.Extra = null;
    n28.Icon = "v2:auras";
    n28.Category = "Auras";
    n28.TopicTerms = new List<string> { "Auras", "Ауры", "aura", "with auras" };
    Node n29 = Tree.AddNode("own11539", "Stamina", NodeSize.Small, Branch.Flesh, new Vector2(150f, -2090f), new List<Mod>
    {
      new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Jump } },
    });
    n29.Extra = null;
    n29.Icon = "v2:stamina";
    n29.Category = "Stamina";
    n29.TopicTerms = new List<string> { "Stamina", "Стамина", "jump", "when jumping" };
    // The poison notable n36 gives 0.075f, which is this 0.03f × 2.5.
    Node n30 = Tree.AddNode("own11540", "Poison Resistance", NodeSize.Small, Branch.Marsh, new Vector2(1735f, 1175f), new List<Mod>
    {
      new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Poison } },
    });
    n30.Extra = null;
    n30.Icon = "v2:poison-defence";
    n30.Category = "Damage Resistances";
    n30.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "poison" };
    Node n31 = Tree.AddNode("own11541", "Critical Strikes", NodeSize.Small, Branch.Steel, new Vector2(-1885f, 915f), new List<Mod>
    {
      new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc },
      new Mod(Stat.CritDamagePct, 0.06f, false) { Form = Form.Flat },
    });
    n31.Extra = null;
    n31.Icon = "v2:crit";
    n31.Category = "Critical Strikes";
    n31.TopicTerms = new List<string> { "Critical Strikes", "Критические удары" };
    // Second mastery notable. Its own burning AilmentResistPct is 0.1f, which is 0.04 × 2.5. Its
    // two options grant MasteryAilmentres1 and MasteryAilmentres2 at 1f, with null Extra.
    Node n32 = Tree.AddNode("own11542", "Ash Tempering", NodeSize.Notable, Branch.Flesh, new Vector2(-230f, -2140f), new List<Mod>
    {
      new Mod(Stat.AilmentResistPct, 0.1f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Burning } },
    });
    n32.Extra = null;
    n32.Icon = "v2:fire-defence";
    n32.Category = "Ailment Resistance";
    n32.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам", "burning", "горение" };
    n32.MasteryNotable = true;
    n32.MasteryId = "cat:pov:plan-ailmentres";
    n32.Options = new List<NodeOption>
    {
      new NodeOption
      {
        Name = "Buildup Barrier", Id = "o2027", Icon = "v2m:plan-ailmentres-m-69060d10", Broken = false, Extra = null,
        Mods = new List<Mod>
        {
          new Mod(Stat.MasteryAilmentres1, 1f, false),
        },
      },
      new NodeOption
      {
        Name = "Careful Blood", Id = "o2028", Icon = "v2m:plan-ailmentres-m-5312449d", Broken = false, Extra = null,
        Mods = new List<Mod>
        {
          new Mod(Stat.MasteryAilmentres2, 1f, false),
        },
      },
    };
    // Limit doubles from the small nodes' 1f to 2f rather than following the 2.5 ratio.
    Node n33 = Tree.AddNode("own11543", "Mire Blossom", NodeSize.Notable, Branch.Marsh, new Vector2(1968f, 871f), new List<Mod>
    {
      new Mod(Stat.Limit, 2f, false) { Overs = new Subject[] { Subject.Spore } },
    });
    n33.Extra = null;
    n33.Icon = "v2:spores";
    n33.Category = "Spores";
    n33.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };
    Node n34 = Tree.AddNode("own11544", "Banner's Circle", NodeSize.Notable, Branch.Iron, new Vector2(-1738f, 1269f), new List<Mod>
    {
      new Mod(Stat.AreaPct, 0.1f, false) { Overs = new Subject[] { Subject.Aura } },
    });
    n34.Extra = null;
    n34.Icon = "v2:auras";
    n34.Category = "Auras";
    n34.TopicTerms = new List<string> { "Auras", "Ауры", "aura", "with auras" };
    Node n35 = Tree.AddNode("own11545", "Light Takeoff", NodeSize.Notable, Branch.Flesh, new Vector2(230f, -2140f), new List<Mod>
    {
      new Mod(Stat.CostPct, -0.05f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Jump } },
    });
    n35.Extra = null;
    n35.Icon = "v2:stamina";
    n35.Category = "Stamina";
    n35.TopicTerms = new List<string> { "Stamina", "Стамина", "jump", "when jumping" };
    Node n36 = Tree.AddNode("own11546", "Bitterness of the Swamps", NodeSize.Notable, Branch.Marsh, new Vector2(1738f, 1269f), new List<Mod>
    {
      new Mod(Stat.ResistancePct, 0.075f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Poison } },
    });
    n36.Extra = null;
    n36.Icon = "v2:poison-defence";
    n36.Category = "Damage Resistances";
    n36.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "poison" };
    Node n37 = Tree.AddNode("own11547", "Weakest Link", NodeSize.Notable, Branch.Steel, new Vector2(-1968f, 871f), new List<Mod>
    {
      new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc },
      new Mod(Stat.CritDamagePct, 0.15f, false) { Form = Form.Flat },
    });
    n37.Extra = null;
    n37.Icon = "v2:crit";
    n37.Category = "Critical Strikes";
    n37.Tags = new List<string> { "Критические удары", "crit" };
    n37.TopicTerms = new List<string> { "Critical Strikes", "Критические удары" };
    // n38 at (-220, -2050) and n39 at (1885, 834) sit off the stepped lines above and have no
    // mirrored partner; the method ends after n39 is configured.
    Node n38 = Tree.AddNode("own11548", "Ailment Build-up Resistance", NodeSize.Small, Branch.Flesh, new Vector2(-220f, -2050f), new List<Mod>
    {
      new Mod(Stat.AilmentResistPct, 0.04f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Burning } },
    });
    n38.Extra = null;
    n38.Icon = "v2:fire-defence";
    n38.Category = "Ailment Resistance";
    n38.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам", "burning", "горение" };
    Node n39 = Tree.AddNode("own11549", "Spores", NodeSize.Small, Branch.Marsh, new Vector2(1885f, 834f), new List<Mod>
    {
      new Mod(Stat.Limit, 1f, false) { Overs = new Subject[] { Subject.Spore } },
    });
    n39.Extra = null;
    n39.Icon = "v2:spores";
    n39.Category = "Spores";
    n39.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };
  }
}
