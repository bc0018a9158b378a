/*
 * Registers a batch of passive-tree nodes through Tree.AddNode, each in its own brace block so the
 * local n can be declared again, then sets display and search fields (Extra, Icon, Category,
 * TopicTerms) on the node each call returns. Nodes sit on the War, Wind and Eitr branches, and
 * most positions are mirrored across x: a War node at (-x, y) usually faces a Wind node at (x, y),
 * while Eitr nodes face each other. Six stat categories each get three small nodes and two
 * notables, with one more category, Bows, holding a small node and a notable. Two notables are
 * also masteries that carry selectable NodeOption lists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// Works only through Tree.AddNode and the fields set on the nodes it returns; the ids run from
    /// own10283 to own10292 and from own10299 to own10328, with no gaps inside either run.
    /// </summary>
    private static void Nodes24()
    {
        {
            // The first ten nodes that carry no mods come in two forms: the name repeats the id
            // and Category is null (own10283, own10288, own10289), or the name is empty and
            // Category is the empty string (own10284, own10286, own10287, own10290, own10292).
            var n = Tree.AddNode("own10283", "own10283", NodeSize.Small, Branch.Eitr, new Vector2(-868f, 2037f));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
        }
        {
            // This War node at (-2198, -267) has no Wind node at (2198, -267) in this method,
            // unlike most positions here.
            var n = Tree.AddNode("own10284", "", NodeSize.Small, Branch.War, new Vector2(-2198f, -267f));
            n.Extra = null;
            n.Icon = null;
            n.Category = "";
        }
        {
            // A single RangePct Mod at 0.05 with Form.Inc, narrowed by Overs to Subject.Falloff;
            // the notable own10291 uses the same stat and Subject at 0.12, with the same Bows
            // category and TopicTerms.
            var n = Tree.AddNode("own10285", "Shooting Effective Range", NodeSize.Small, Branch.Wind, new Vector2(1330f, -1770f), new List<Mod>{new Mod(Stat.RangePct, 0.05f, false){Form = Form.Inc, Overs = new[]{Subject.Falloff}}});
            n.Extra = null;
            n.Icon = "v2:bow";
            n.Category = "Bows";
            // TopicTerms holds the category in English and Russian, then extra keywords; here the
            // keywords repeat the node name in both languages.
            n.TopicTerms = new List<string>{"Bows", "Луки", "arrow", "bolt", "shooting effective range", "эффективная дальность стрельбы"};
        }
        {
            var n = Tree.AddNode("own10286", "", NodeSize.Small, Branch.Eitr, new Vector2(868f, 2037f));
            n.Extra = null;
            n.Icon = null;
            n.Category = "";
        }
        {
            // War notable at (-1300, -1600), mirrored by the Wind notable own10291 at (1300,
            // -1600).
            var n = Tree.AddNode("own10287", "", NodeSize.Notable, Branch.War, new Vector2(-1300f, -1600f));
            n.Extra = null;
            n.Icon = null;
            n.Category = "";
        }
        {
            // own10288 at (2036, -326) and own10290 at (-2036, -326) mirror each other across
            // branches, and own10289 and own10292 do the same on Eitr at x = ±736.
            var n = Tree.AddNode("own10288", "own10288", NodeSize.Notable, Branch.Wind, new Vector2(2036f, -326f));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
        }
        {
            var n = Tree.AddNode("own10289", "own10289", NodeSize.Notable, Branch.Eitr, new Vector2(-736f, 1926f));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
        }
        {
            var n = Tree.AddNode("own10290", "", NodeSize.Notable, Branch.War, new Vector2(-2036f, -326f));
            n.Extra = null;
            n.Icon = null;
            n.Category = "";
        }
        {
            var n = Tree.AddNode("own10291", "Patient Hunter", NodeSize.Notable, Branch.Wind, new Vector2(1300f, -1600f), new List<Mod>{new Mod(Stat.RangePct, 0.12f, false){Form = Form.Inc, Overs = new[]{Subject.Falloff}}});
            n.Extra = null;
            n.Icon = "v2:bow";
            n.Category = "Bows";
            n.TopicTerms = new List<string>{"Bows", "Луки", "arrow", "bolt", "shooting effective range", "эффективная дальность стрельбы"};
        }
        {
            var n = Tree.AddNode("own10292", "", NodeSize.Notable, Branch.Eitr, new Vector2(736f, 1926f));
            n.Extra = null;
            n.Icon = null;
            n.Category = "";
        }
        {
            // Combined small node: it carries both mods that own10305 and own10317 each hold
            // alone, at the same 0.06 values. The same split into one combined node and two
            // single-mod nodes repeats for Frostbite, Staves, Health and Armour, Comfort and
            // Critical Strikes. The first Mod sets Form.Flat, while the ArmorPct Mod sets no Form.
            var n = Tree.AddNode("own10299", "Armour", NodeSize.Small, Branch.War, new Vector2(-1554f, -1916f), new List<Mod>{
                new Mod(Stat.EquipmentMovePenaltyReductionPct, 0.06f, false){Form = Form.Flat},
                new Mod(Stat.ArmorPct, 0.06f, false)});
            n.Extra = null;
            n.Icon = "v2:armour";
            n.Category = "Armour";
            n.TopicTerms = new List<string>{"Armour", "Броня"};
        }
        {
            // Both Mods are narrowed to Subject.Chill through Overs, which matches "chill" in
            // TopicTerms; neither sets Form.
            var n = Tree.AddNode("own10300", "Frostbite", NodeSize.Small, Branch.Wind, new Vector2(2436f, -388f), new List<Mod>{
                new Mod(Stat.AilmentBuildPct, 0.16f, false){Overs = new[]{Subject.Chill}},
                new Mod(Stat.AilmentDurationPct, 0.04f, false){Overs = new[]{Subject.Chill}}});
            n.Extra = null;
            n.Icon = "v2:cold";
            n.Category = "Cold and Chill";
            n.TopicTerms = new List<string>{"Cold and Chill", "Холод и обморожение", "chill"};
        }
        {
            // EitrCostPct carries a negative value (-0.04) together with Form.Inc, so the sign
            // alone marks it as a cost cut; both mods are limited to Subject.Staves.
            var n = Tree.AddNode("own10301", "Staves", NodeSize.Small, Branch.Eitr, new Vector2(-882f, 2304f), new List<Mod>{
                new Mod(Stat.EitrCostPct, -0.04f, false){Form = Form.Inc, Overs = new[]{Subject.Staves}},
                new Mod(Stat.CastSpeedPct, 0.02f, false){Overs = new[]{Subject.Staves}}});
            n.Extra = null;
            n.Icon = "v2:weapon-staves";
            n.Category = "Staves";
            n.TopicTerms = new List<string>{"Staves", "Посохи", "staff", "with staves"};
        }
        {
            // MaxHealthFlat is given Form.Inc and a fractional 0.03, so the stat name does not
            // reveal the form; read Form on each Mod. ArmorPct again has no Form, as in own10299.
            var n = Tree.AddNode("own10302", "Health and Armour", NodeSize.Small, Branch.War, new Vector2(-2436f, -388f), new List<Mod>{
                new Mod(Stat.MaxHealthFlat, 0.03f, false){Form = Form.Inc},
                new Mod(Stat.ArmorPct, 0.06f, false)});
            n.Extra = null;
            n.Icon = "v2:composite-health-armour";
            n.Category = "Health and Armour";
            n.TopicTerms = new List<string>{"Health and Armour", "Здоровье и броня"};
        }
        {
            // The DamagePct Mod is gated on Condition.Rested. own10309, which lacks this Mod, also
            // drops "while rested" from its TopicTerms, so the keywords follow the mods rather
            // than the category.
            var n = Tree.AddNode("own10303", "Comfort", NodeSize.Small, Branch.Wind, new Vector2(1554f, -1916f), new List<Mod>{
                new Mod(Stat.ComfortFlat, 1f, false){Form = Form.Flat},
                new Mod(Stat.DamagePct, 0.14f, false){Gates = new[]{new Gate(Condition.Rested)}}});
            n.Extra = null;
            n.Icon = "v2:comfort";
            n.Category = "Comfort and Rest";
            n.TopicTerms = new List<string>{"Comfort and Rest", "Комфорт и отдых", "while rested"};
        }
        {
            var n = Tree.AddNode("own10304", "Critical Strikes", NodeSize.Small, Branch.Eitr, new Vector2(882f, 2304f), new List<Mod>{
                new Mod(Stat.CritChance, 0.12f, false){Form = Form.Inc, Overs = new[]{Subject.Spell}},
                new Mod(Stat.CritDamagePct, 0.08f, false){Overs = new[]{Subject.Spell}}});
            n.Extra = null;
            n.Icon = "v2:crit";
            n.Category = "Critical Strikes";
            n.TopicTerms = new List<string>{"Critical Strikes", "Критические удары", "spell", "with spells"};
        }
        {
            // Holds only the first Mod of own10299, a flat EquipmentMovePenaltyReductionPct of
            // 0.06.
            var n = Tree.AddNode("own10305", "Armour", NodeSize.Small, Branch.War, new Vector2(-1474f, -1946f), new List<Mod>{new Mod(Stat.EquipmentMovePenaltyReductionPct, 0.06f, false){Form = Form.Flat}});
            n.Extra = null;
            n.Icon = "v2:armour";
            n.Category = "Armour";
            n.TopicTerms = new List<string>{"Armour", "Броня"};
        }
        {
            // Holds only the AilmentBuildPct half of own10300, still narrowed to Subject.Chill.
            var n = Tree.AddNode("own10306", "Frostbite", NodeSize.Small, Branch.Wind, new Vector2(2422f, -304f), new List<Mod>{new Mod(Stat.AilmentBuildPct, 0.16f, false){Overs = new[]{Subject.Chill}}});
            n.Extra = null;
            n.Icon = "v2:cold";
            n.Category = "Cold and Chill";
            n.TopicTerms = new List<string>{"Cold and Chill", "Холод и обморожение", "chill"};
        }
        {
            var n = Tree.AddNode("own10307", "Staves", NodeSize.Small, Branch.Eitr, new Vector2(-948f, 2250f), new List<Mod>{new Mod(Stat.EitrCostPct, -0.04f, false){Form = Form.Inc, Overs = new[]{Subject.Staves}}});
            n.Extra = null;
            n.Icon = "v2:weapon-staves";
            n.Category = "Staves";
            n.TopicTerms = new List<string>{"Staves", "Посохи", "staff", "with staves"};
        }
        {
            var n = Tree.AddNode("own10308", "Health and Armour", NodeSize.Small, Branch.War, new Vector2(-2422f, -304f), new List<Mod>{new Mod(Stat.MaxHealthFlat, 0.03f, false){Form = Form.Inc}});
            n.Extra = null;
            n.Icon = "v2:composite-health-armour";
            n.Category = "Health and Armour";
            n.TopicTerms = new List<string>{"Health and Armour", "Здоровье и броня"};
        }
        {
            var n = Tree.AddNode("own10309", "Comfort", NodeSize.Small, Branch.Wind, new Vector2(1474f, -1946f), new List<Mod>{new Mod(Stat.ComfortFlat, 1f, false){Form = Form.Flat}});
            n.Extra = null;
            n.Icon = "v2:comfort";
            n.Category = "Comfort and Rest";
            // Without the Rested-gated damage Mod, TopicTerms here leaves out "while rested".
            n.TopicTerms = new List<string>{"Comfort and Rest", "Комфорт и отдых"};
        }
        {
            var n = Tree.AddNode("own10310", "Critical Strikes", NodeSize.Small, Branch.Eitr, new Vector2(948f, 2250f), new List<Mod>{new Mod(Stat.CritChance, 0.12f, false){Form = Form.Inc, Overs = new[]{Subject.Spell}}});
            n.Extra = null;
            n.Icon = "v2:crit";
            n.Category = "Critical Strikes";
            n.TopicTerms = new List<string>{"Critical Strikes", "Критические удары", "spell", "with spells"};
        }
        {
            // In each of the six three-node categories, a notable's value is 2.5 times the
            // small-node value for the same stat; here, for example, 0.15 equals 2.5 × 0.06.
            // EquipmentMovePenaltyReductionPct appears twice in this list, once as flat 0.15 and
            // once with From = AffixSource.Armour and Per = 100f, so these are two separate
            // entries. The ArmorPct 0.6 Mod is gated by Gate.On(Trigger.WasHit, 3f) and narrowed
            // to equipped body armour, matching "when hit", "from equipped" and "body armour" in
            // TopicTerms.
            var n = Tree.AddNode("own10311", "Lightened Forging", NodeSize.Notable, Branch.War, new Vector2(-1424f, -1886f), new List<Mod>{
                new Mod(Stat.EquipmentMovePenaltyReductionPct, 0.15f, false){Form = Form.Flat},
                new Mod(Stat.ArmorPct, 0.6f, false){Gates = new[]{Gate.On(Trigger.WasHit, 3f)}, Overs = new[]{Subject.FromEquipped, Subject.ItemBody}},
                new Mod(Stat.EquipmentMovePenaltyReductionPct, 0.15f, false){From = AffixSource.Armour, Per = 100f}});
            n.Extra = null;
            n.Icon = "v2:armour";
            n.Category = "Armour";
            n.TopicTerms = new List<string>{"Armour", "Броня", "from equipped", "от надетого", "body armour", "нагрудник", "when hit"};
            // In this method, MasteryNotable and MasteryId are set only here and on own10315, and
            // only these two nodes receive Options.
            n.MasteryNotable = true;
            n.MasteryId = "cat:pov:plan-armour";
            // Each NodeOption has its own Id, an icon with the v2m prefix instead of the v2 prefix
            // used by nodes, Broken = false and its own Mods. The Russian Extra on o1661 says that
            // the chosen share of rune shield from helmet and body armour turns into armour, that
            // the moved rune shield is lost, and that it cannot be combined with "Plates and
            // Runes"; its 0.5 EquipmentDefenceConversionPct is narrowed by four Subjects naming
            // the source, the target and the two item slots.
            n.Options = new List<NodeOption>
            {
                new() { Name = "Tempered Guard", Id = "o1660", Icon = "v2m:s2", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.Restore, 1f, false){Form = Form.Flat, Gates = new[]{Gate.On(Trigger.Block)}, Overs = new[]{Subject.OfFortification}} } },
                new() { Name = "Рунная закалка", Id = "o1661", Icon = "v2m:newtry-EquipmentDefenceConversionPct", Broken = false, Extra = "Указанная доля рунного щита от шлема и нагрудника становится бронёй по обратному коэффициенту защитных баз. Перенесённый рунный щит теряется. Несовместимо с «Пластинами и рунами».", Mods = new List<Mod> { new Mod(Stat.EquipmentDefenceConversionPct, 0.5f, false){Overs = new[]{Subject.FromItemRuneShield, Subject.ToItemArmour, Subject.ItemHelmet, Subject.ItemBody}} } },
            };
        }
        {
            // Adds Subject.VsMoving next to Subject.Chill in Overs, and TopicTerms gains "against
            // moving targets" to match.
            var n = Tree.AddNode("own10312", "Cold in the Joints", NodeSize.Notable, Branch.Wind, new Vector2(2345f, -290f), new List<Mod>{new Mod(Stat.AilmentBuildPct, 0.4f, false){Overs = new[]{Subject.Chill, Subject.VsMoving}}});
            n.Extra = null;
            n.Icon = "v2:cold";
            n.Category = "Cold and Chill";
            n.TopicTerms = new List<string>{"Cold and Chill", "Холод и обморожение", "chill", "against moving targets"};
        }
        {
            // -0.1 is 2.5 times the -0.04 EitrCostPct of the small Staves nodes, with the same
            // Form.Inc and Subject.Staves.
            var n = Tree.AddNode("own10313", "Frugal Enchanter", NodeSize.Notable, Branch.Eitr, new Vector2(-921f, 2176f), new List<Mod>{new Mod(Stat.EitrCostPct, -0.1f, false){Form = Form.Inc, Overs = new[]{Subject.Staves}}});
            n.Extra = null;
            n.Icon = "v2:weapon-staves";
            n.Category = "Staves";
            n.TopicTerms = new List<string>{"Staves", "Посохи", "staff", "with staves"};
        }
        {
            var n = Tree.AddNode("own10314", "Blood Beneath Mail", NodeSize.Notable, Branch.War, new Vector2(-2345f, -290f), new List<Mod>{
                new Mod(Stat.MaxHealthFlat, 0.075f, false){Form = Form.Inc}});
            n.Extra = null;
            n.Icon = "v2:composite-health-armour";
            n.Category = "Health and Armour";
            n.TopicTerms = new List<string>{"Health and Armour", "Здоровье и броня"};
        }
        {
            // Pairs a flat 2.5 ComfortFlat with a DamagePct Mod of 0.025 Inc that sets From =
            // AffixSource.Comfort and Per = 10f.
            var n = Tree.AddNode("own10315", "Familiar Walls", NodeSize.Notable, Branch.Wind, new Vector2(1424f, -1886f), new List<Mod>{
                new Mod(Stat.ComfortFlat, 2.5f, false){Form = Form.Flat},
                new Mod(Stat.DamagePct, 0.025f, false){Form = Form.Inc, From = AffixSource.Comfort, Per = 10f}});
            n.Extra = null;
            n.Icon = "v2:comfort";
            n.Category = "Comfort and Rest";
            n.TopicTerms = new List<string>{"Comfort and Rest", "Комфорт и отдых", "comfort"};
            n.MasteryNotable = true;
            n.MasteryId = "cat:pov:plan-comfort";
            // The option names are Russian, while the Extra on o1785 is English. Each option holds
            // a single MasteryComfort1 or MasteryComfort2 Mod of 1 with an empty initializer, so
            // no Form, Overs or Gates are set on them.
            n.Options = new List<NodeOption>
            {
                new() { Name = "Походный очаг", Id = "o1785", Icon = "v2m:plan-comfort-m-fde7f105", Broken = false, Extra = "Holding a lit torch grants comfort and lets your comfort count outside shelter.", Mods = new List<Mod> { new Mod(Stat.MasteryComfort1, 1f, false){} } },
                new() { Name = "Уют в строю", Id = "o1786", Icon = "v2m:plan-comfort-m-b3a64089", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.MasteryComfort2, 1f, false){} } },
            };
        }
        {
            // Spell CritChance at 0.3 Inc is 2.5 times the 0.12 on own10304 and own10310.
            var n = Tree.AddNode("own10316", "Rune's Opening", NodeSize.Notable, Branch.Eitr, new Vector2(921f, 2176f), new List<Mod>{new Mod(Stat.CritChance, 0.3f, false){Form = Form.Inc, Overs = new[]{Subject.Spell}}});
            n.Extra = null;
            n.Icon = "v2:crit";
            n.Category = "Critical Strikes";
            n.TopicTerms = new List<string>{"Critical Strikes", "Критические удары", "spell", "with spells"};
        }
        {
            // Calls the AddNode overload that takes a (Stat, value) tuple instead of a Mod list.
            // Here it is used only for single ArmorPct mods with no Form, Overs or Gates, as in
            // own10320 and own10326.
            var n = Tree.AddNode("own10317", "Armour", NodeSize.Small, Branch.War, new Vector2(-1604f, -1846f), (Stat.ArmorPct, 0.06f));
            n.Extra = null;
            n.Icon = "v2:armour";
            n.Category = "Armour";
            n.TopicTerms = new List<string>{"Armour", "Броня"};
        }
        {
            var n = Tree.AddNode("own10318", "Frostbite", NodeSize.Small, Branch.Wind, new Vector2(2401f, -466f), new List<Mod>{new Mod(Stat.AilmentDurationPct, 0.04f, false){Overs = new[]{Subject.Chill}}});
            n.Extra = null;
            n.Icon = "v2:cold";
            n.Category = "Cold and Chill";
            n.TopicTerms = new List<string>{"Cold and Chill", "Холод и обморожение", "chill"};
        }
        {
            var n = Tree.AddNode("own10319", "Staves", NodeSize.Small, Branch.Eitr, new Vector2(-797f, 2312f), new List<Mod>{new Mod(Stat.CastSpeedPct, 0.02f, false){Overs = new[]{Subject.Staves}}});
            n.Extra = null;
            n.Icon = "v2:weapon-staves";
            n.Category = "Staves";
            n.TopicTerms = new List<string>{"Staves", "Посохи", "staff", "with staves"};
        }
        {
            var n = Tree.AddNode("own10320", "Health and Armour", NodeSize.Small, Branch.War, new Vector2(-2401f, -466f), (Stat.ArmorPct, 0.06f));
            n.Extra = null;
            n.Icon = "v2:composite-health-armour";
            n.Category = "Health and Armour";
            n.TopicTerms = new List<string>{"Health and Armour", "Здоровье и броня"};
        }
        {
            // Named after its category, "Comfort and Rest", rather than "Comfort" like own10303
            // and own10309.
            var n = Tree.AddNode("own10321", "Comfort and Rest", NodeSize.Small, Branch.Wind, new Vector2(1604f, -1846f), new List<Mod>{new Mod(Stat.DamagePct, 0.14f, false){Gates = new[]{new Gate(Condition.Rested)}}});
            n.Extra = null;
            n.Icon = "v2:comfort";
            n.Category = "Comfort and Rest";
            n.TopicTerms = new List<string>{"Comfort and Rest", "Комфорт и отдых", "while rested"};
        }
        {
            var n = Tree.AddNode("own10322", "Critical Strikes", NodeSize.Small, Branch.Eitr, new Vector2(797f, 2312f), new List<Mod>{new Mod(Stat.CritDamagePct, 0.08f, false){Overs = new[]{Subject.Spell}}});
            n.Extra = null;
            n.Icon = "v2:crit";
            n.Category = "Critical Strikes";
            n.TopicTerms = new List<string>{"Critical Strikes", "Критические удары", "spell", "with spells"};
        }
        {
            // ArmorPct appears twice: 0.15 with no qualifier, and 0.1 narrowed to the equipped
            // helmet, which is why TopicTerms includes "helmet" and "шлем".
            var n = Tree.AddNode("own10323", "Iron Circlet", NodeSize.Notable, Branch.War, new Vector2(-1564f, -1786f), new List<Mod>{
                new Mod(Stat.ArmorPct, 0.15f, false),
                new Mod(Stat.ArmorPct, 0.1f, false){Overs = new[]{Subject.FromEquipped, Subject.ItemHelmet}}});
            n.Extra = null;
            n.Icon = "v2:armour";
            n.Category = "Armour";
            n.TopicTerms = new List<string>{"Armour", "Броня", "from equipped", "от надетого", "helmet", "шлем"};
        }
        {
            // Adds AilmentDamagePct at 0.2 to a 0.1 chill duration; only the damage Mod sets
            // Form.Inc.
            var n = Tree.AddNode("own10324", "Frost's Grasp", NodeSize.Notable, Branch.Wind, new Vector2(2329f, -461f), new List<Mod>{
                new Mod(Stat.AilmentDurationPct, 0.1f, false){Overs = new[]{Subject.Chill}},
                new Mod(Stat.AilmentDamagePct, 0.2f, false){Form = Form.Inc, Overs = new[]{Subject.Chill}}});
            n.Extra = null;
            n.Icon = "v2:cold";
            n.Category = "Cold and Chill";
            n.TopicTerms = new List<string>{"Cold and Chill", "Холод и обморожение", "chill"};
        }
        {
            // Both the cast-speed Mod and the crit-chance Mod are limited to Subject.Staves, so
            // this crit bonus sits in the Staves category, not in Critical Strikes.
            var n = Tree.AddNode("own10325", "Swift Inscription", NodeSize.Notable, Branch.Eitr, new Vector2(-765f, 2247f), new List<Mod>{
                new Mod(Stat.CastSpeedPct, 0.05f, false){Overs = new[]{Subject.Staves}},
                new Mod(Stat.CritChance, 0.3f, false){Form = Form.Inc, Overs = new[]{Subject.Staves}}});
            n.Extra = null;
            n.Icon = "v2:weapon-staves";
            n.Category = "Staves";
            n.TopicTerms = new List<string>{"Staves", "Посохи", "staff", "with staves"};
        }
        {
            // In Health and Armour, this notable gives only ArmorPct 0.15 and own10314 gives only
            // health at 0.075 Inc. This follows the same split as the small nodes own10320 and
            // own10308.
            var n = Tree.AddNode("own10326", "Forged Heart", NodeSize.Notable, Branch.War, new Vector2(-2329f, -461f), (Stat.ArmorPct, 0.15f));
            n.Extra = null;
            n.Icon = "v2:composite-health-armour";
            n.Category = "Health and Armour";
            n.TopicTerms = new List<string>{"Health and Armour", "Здоровье и броня"};
        }
        {
            // Rested-gated DamagePct at 0.35 is 2.5 times the 0.14 on own10303 and own10321.
            var n = Tree.AddNode("own10327", "Coals Until Dawn", NodeSize.Notable, Branch.Wind, new Vector2(1564f, -1786f), new List<Mod>{new Mod(Stat.DamagePct, 0.35f, false){Gates = new[]{new Gate(Condition.Rested)}}});
            n.Extra = null;
            n.Icon = "v2:comfort";
            n.Category = "Comfort and Rest";
            n.TopicTerms = new List<string>{"Comfort and Rest", "Комфорт и отдых", "while rested"};
        }
        {
            // Spell CritDamagePct at 0.2 is 2.5 times the 0.08 on own10304 and own10322.
            var n = Tree.AddNode("own10328", "Fatal Inscription", NodeSize.Notable, Branch.Eitr, new Vector2(765f, 2247f), new List<Mod>{new Mod(Stat.CritDamagePct, 0.2f, false){Overs = new[]{Subject.Spell}}});
            n.Extra = null;
            n.Icon = "v2:crit";
            n.Category = "Critical Strikes";
            n.TopicTerms = new List<string>{"Critical Strikes", "Критические удары", "spell", "with spells"};
        }
    }
}
