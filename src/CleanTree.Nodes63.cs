/*
 * Registers forty passive-tree nodes, own12002 through own12041, each with one Tree.AddNode call
 * followed by property assignments on the Node it returns. Named Blood nodes hold Crossbows, Axes
 * and Bleeding modifiers. Named Steel nodes hold Eitr, Adrenaline and Trinkets, and Ally Links
 * modifiers, and the one named Toil node holds Immobilize. The remaining Toil and Steel entries
 * get an empty name, an empty modifier array, a null icon and an empty category. Nothing here
 * reads earlier nodes, so each node is built independently and the calls run in id order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree {
public static partial class CleanTree {
    /// <summary>
    /// Private static within a static partial class, so only other CleanTree code can call it. It
    /// returns nothing, and its whole effect goes through Tree.AddNode and the returned Node
    /// objects.
    /// </summary>
    private static void Nodes63() {
        // Positions mirror across the vertical axis. For example, Steel own12008 at (-2491, 665)
        // pairs with Toil own12004 at (2491, 665), and Blood Crossbows nodes at negative x pair
        // with Axes nodes at the same y and positive x. Moving one node without its partner breaks
        // that symmetry.
        Node n12002 = Tree.AddNode("own12002", "Area at Full Eitr", NodeSize.Small, Branch.Steel, new Vector2(-2121, 1005), new List<Mod>{
            new Mod(Stat.AreaPct, 0.06f) { Gates = new[] { new Gate(Condition.FullEitr) } }});
        // Every node in this method sets Extra to null explicitly. TopicTerms mixes English and
        // Russian words for the same topic in one list.
        n12002.Extra = null; n12002.Icon = "v2:eitr"; n12002.Category = "Eitr"; n12002.TopicTerms = new List<string>{ "Eitr", "Эйтр", "area of effect", "область эффекта", "full eitr", "полный эйтр" };
        // All three modifiers are narrowed to Subject.Crossbows through Overs. The reload modifier
        // sets no Form, so it keeps whatever Mod defaults to, unlike Swift Windlass, which sets
        // Form.Inc. The cost reduction is written as a negative value, -0.04, rather than through
        // a separate form.
        Node n12003 = Tree.AddNode("own12003", "Crossbows", NodeSize.Small, Branch.Blood, new Vector2(-670, -2490), new List<Mod>{
            new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } },
            new Mod(Stat.ReloadSpeedPct, 0.04f) { Overs = new[] { Subject.Crossbows } },
            new Mod(Stat.CostPct, -0.04f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } }});
        n12003.Extra = null; n12003.Icon = "v2:weapon-crossbows"; n12003.Category = "Crossbows"; n12003.TopicTerms = new List<string>{ "Crossbows", "Арбалеты", "crossbow", "with crossbows" };
        // Uses the tuple-array overload with an empty array, so the node gets no modifiers at all.
        Node n12004 = Tree.AddNode("own12004", "", NodeSize.Small, Branch.Toil, new Vector2(2491, 665), new (Stat, float)[] { });
        // Unnamed nodes assign no TopicTerms or Tags, so those keep whatever value Node gives
        // them.
        n12004.Extra = null; n12004.Icon = null; n12004.Category = "";
        // The first two modifiers set neither Form nor Overs. Only the trinket duration modifier
        // marks itself as Form.Inc.
        Node n12005 = Tree.AddNode("own12005", "Adrenaline and Trinkets", NodeSize.Small, Branch.Steel, new Vector2(-1821, 1825), new List<Mod>{
            new Mod(Stat.AdrenalineGainPct, 0.04f),
            new Mod(Stat.AdrenalineDecayDelaySeconds, 0.5f),
            new Mod(Stat.TrinketDurationPct, 0.06f) { Form = Form.Inc }});
        // In this method, Tags is assigned only on Adrenaline and Trinkets nodes and the Ally
        // Links node. Here the single tag repeats the Category string exactly.
        n12005.Extra = null; n12005.Icon = "v2:adrenaline"; n12005.Category = "Adrenaline and Trinkets"; n12005.Tags = new List<string>{ "Adrenaline and Trinkets" }; n12005.TopicTerms = new List<string>{ "Adrenaline", "Trinkets", "Адреналин", "Тринкеты" };
        // The third modifier lists three subjects in one Overs array: Axes, Bleeding and
        // VsLowLife. The TopicTerms on the next line carry matching words such as "bleed" and
        // "against low life enemies".
        Node n12006 = Tree.AddNode("own12006", "Axes", NodeSize.Small, Branch.Blood, new Vector2(670, -2490), new List<Mod>{
            new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Axes } },
            new Mod(Stat.AttackSpeedPct, 0.02f) { Form = Form.Inc, Overs = new[] { Subject.Axes } },
            new Mod(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.Axes, Subject.Bleeding, Subject.VsLowLife } }});
        n12006.Extra = null; n12006.Icon = "v2:weapon-axes"; n12006.Category = "Axes"; n12006.TopicTerms = new List<string>{ "Axes", "Топоры", "axe", "with axes", "bleed", "bleeding", "against low life enemies" };
        Node n12007 = Tree.AddNode("own12007", "", NodeSize.Small, Branch.Toil, new Vector2(1821, 1825), new (Stat, float)[] { });
        n12007.Extra = null; n12007.Icon = null; n12007.Category = "";
        Node n12008 = Tree.AddNode("own12008", "", NodeSize.Small, Branch.Steel, new Vector2(-2491, 665), new (Stat, float)[] { });
        n12008.Extra = null; n12008.Icon = null; n12008.Category = "";
        // Two DamagePct modifiers share Subject.Crossbows but set different From sources, each
        // with Per = 1, paired with 0.25 and 0.05 respectively. How Per combines with the source's
        // count is decided by whatever code reads From and Per, not here.
        Node n12009 = Tree.AddNode("own12009", "Besieger's Stores", NodeSize.Notable, Branch.Blood, new Vector2(-496, -2564), new List<Mod>{
            new Mod(Stat.CostPct, -0.10f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } },
            new Mod(Stat.DamagePct, 0.25f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows }, From = AffixSource.DistinctAmmunitionFiredRecently, Per = 1 },
            new Mod(Stat.DamagePct, 0.05f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows }, From = AffixSource.BoltsFiredRecently, Per = 1 }});
        // TopicTerms here also includes a full English phrase and its Russian counterpart, not
        // only single topic words.
        n12009.Extra = null; n12009.Icon = "v2:weapon-crossbows"; n12009.Category = "Crossbows"; n12009.TopicTerms = new List<string>{ "Crossbows", "Арбалеты", "crossbow", "with crossbows", "different type of Bolt fired in the past 10 seconds", "тип болта, выпущенного за последние 10 секунд" };
        // Unnamed notables are built exactly like the unnamed smalls, differing only in
        // NodeSize.Notable and their position.
        Node n12010 = Tree.AddNode("own12010", "", NodeSize.Notable, Branch.Toil, new Vector2(2468, 852), new (Stat, float)[] { });
        n12010.Extra = null; n12010.Icon = null; n12010.Category = "";
        // The stamina modifier uses From = AffixSource.Adrenaline with Per = 10 and a value of
        // 0.025. It is the only modifier in this method whose Per is not 1.
        Node n12011 = Tree.AddNode("own12011", "Viking's Pulse", NodeSize.Notable, Branch.Steel, new Vector2(-1972, 1712), new List<Mod>{
            new Mod(Stat.TrinketDurationPct, 0.15f) { Form = Form.Inc },
            new Mod(Stat.StaminaRegenPct, 0.025f) { From = AffixSource.Adrenaline, Per = 10 }});
        n12011.Extra = null; n12011.Icon = "v2:adrenaline"; n12011.Category = "Adrenaline and Trinkets"; n12011.Tags = new List<string>{ "Adrenaline and Trinkets" }; n12011.TopicTerms = new List<string>{ "Adrenaline", "Trinkets", "Адреналин", "Тринкеты" };
        // The DamagePct modifier here sets no Form, while every other DamagePct modifier in this
        // method sets Form.Inc.
        Node n12012 = Tree.AddNode("own12012", "Axe Bite", NodeSize.Notable, Branch.Blood, new Vector2(496, -2564), new List<Mod>{
            new Mod(Stat.DamagePct, 0.20f) { Overs = new[] { Subject.Axes } },
            new Mod(Stat.AilmentBuildPct, 0.40f) { Form = Form.Inc, Overs = new[] { Subject.Axes, Subject.Bleeding } }});
        n12012.Extra = null; n12012.Icon = "v2:weapon-axes"; n12012.Category = "Axes"; n12012.TopicTerms = new List<string>{ "Axes", "Топоры", "axe", "with axes", "bleed", "bleeding" };
        // MasteryNotable and MasteryId are set only on this node within Nodes63.
        n12012.MasteryNotable = true; n12012.MasteryId = "cat:pov:plan-axes";
        // Each NodeOption carries its own Id, Icon, Broken flag, Extra text and Mods list,
        // independent of the node's own modifiers. The first has a Russian Name and Extra text,
        // while the second has an English Name and null Extra. The first option's single modifier
        // is WeaponThrow at 1 with Form.Flat. The second is AilmentBuildPct at 1.5, narrowed to
        // Axes, Bleeding and ChargedAttack together.
        n12012.Options = new List<NodeOption> {
            new NodeOption { Name = "Метнуть топор", Id = "o1652", Icon = "v2m:newtry-WeaponThrow-Axes", Broken = false, Extra = "Альтернативная атака бросает топор как снаряд. В конце полёта он падает на землю. Возврат доступен в мастерстве метательного оружия.", Mods = new List<Mod>{
                new Mod(Stat.WeaponThrow, 1f) { Form = Form.Flat, Overs = new[] { Subject.Axes } }}},
            new NodeOption { Name = "Bloodied Charge", Id = "o2442", Icon = "v2m:newtry-BloodiedCharge", Broken = false, Extra = null, Mods = new List<Mod>{
                new Mod(Stat.AilmentBuildPct, 1.5f) { Form = Form.Inc, Overs = new[] { Subject.Axes, Subject.Bleeding, Subject.ChargedAttack } }}} };
        Node n12013 = Tree.AddNode("own12013", "", NodeSize.Notable, Branch.Toil, new Vector2(1972, 1712), new (Stat, float)[] { });
        n12013.Extra = null; n12013.Icon = null; n12013.Category = "";
        Node n12014 = Tree.AddNode("own12014", "", NodeSize.Notable, Branch.Steel, new Vector2(-2468, 852), new (Stat, float)[] { });
        n12014.Extra = null; n12014.Icon = null; n12014.Category = "";
        // AttrFinesse is given the integer literal 15, which C# converts to float for the Mod
        // constructor, and it uses Form.Flat. Projectile speed is narrowed to Subject.Bolt rather
        // than Subject.Crossbows, unlike the damage modifier beside it.
        Node n12015 = Tree.AddNode("own12015", "Drengr's Bolt", NodeSize.Notable, Branch.Blood, new Vector2(-846, -2416), new List<Mod>{
            new Mod(Stat.DamagePct, 0.20f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } },
            new Mod(Stat.ProjectileSpeedPct, 0.10f) { Form = Form.Inc, Overs = new[] { Subject.Bolt } },
            new Mod(Stat.AttrFinesse, 15) { Form = Form.Flat }});
        n12015.Extra = null; n12015.Icon = "v2:weapon-crossbows"; n12015.Category = "Crossbows"; n12015.TopicTerms = new List<string>{ "Crossbows", "Арбалеты", "crossbow", "with crossbows", "bolt" };
        Node n12016 = Tree.AddNode("own12016", "", NodeSize.Notable, Branch.Toil, new Vector2(2515, 475), new (Stat, float)[] { });
        n12016.Extra = null; n12016.Icon = null; n12016.Category = "";
        // The decay-delay modifier is gated through the factory Gate.On(Trigger.Parry, 3f),
        // whereas own12002 builds its gate with new Gate(Condition.FullEitr). Both forms fill the
        // same Gates array property.
        Node n12017 = Tree.AddNode("own12017", "Battle Fervour", NodeSize.Notable, Branch.Steel, new Vector2(-1669, 1941), new List<Mod>{
            new Mod(Stat.AdrenalineGainPct, 0.10f),
            new Mod(Stat.AdrenalineDecayDelaySeconds, 3.75f) { Gates = new[] { Gate.On(Trigger.Parry, 3f) } }});
        n12017.Extra = null; n12017.Icon = "v2:adrenaline"; n12017.Category = "Adrenaline and Trinkets"; n12017.Tags = new List<string>{ "Adrenaline and Trinkets" }; n12017.TopicTerms = new List<string>{ "Adrenaline", "Trinkets", "Адреналин", "Тринкеты" };
        // The ailment modifier pairs Subject.Axes with Subject.Staggering, and the TopicTerms for
        // this node add "stagger" to match.
        Node n12018 = Tree.AddNode("own12018", "Raider's Poll", NodeSize.Notable, Branch.Blood, new Vector2(846, -2416), new List<Mod>{
            new Mod(Stat.CritChance, 0.30f) { Form = Form.Inc, Overs = new[] { Subject.Axes } },
            new Mod(Stat.AilmentBuildPct, 0.40f) { Form = Form.Inc, Overs = new[] { Subject.Axes, Subject.Staggering } }});
        n12018.Extra = null; n12018.Icon = "v2:weapon-axes"; n12018.Category = "Axes"; n12018.TopicTerms = new List<string>{ "Axes", "Топоры", "axe", "with axes", "stagger" };
        Node n12019 = Tree.AddNode("own12019", "", NodeSize.Notable, Branch.Toil, new Vector2(1669, 1941), new (Stat, float)[] { });
        n12019.Extra = null; n12019.Icon = null; n12019.Category = "";
        Node n12020 = Tree.AddNode("own12020", "", NodeSize.Notable, Branch.Steel, new Vector2(-2515, 475), new (Stat, float)[] { });
        n12020.Extra = null; n12020.Icon = null; n12020.Category = "";
        // Reload speed sets Form.Inc here, unlike the small Crossbows nodes, whose reload modifier
        // sets no Form.
        Node n12021 = Tree.AddNode("own12021", "Swift Windlass", NodeSize.Notable, Branch.Blood, new Vector2(-776, -2706), new List<Mod>{
            new Mod(Stat.ReloadSpeedPct, 0.10f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } },
            new Mod(Stat.AttrFinesse, 15) { Form = Form.Flat }});
        n12021.Extra = null; n12021.Icon = "v2:weapon-crossbows"; n12021.Category = "Crossbows"; n12021.TopicTerms = new List<string>{ "Crossbows", "Арбалеты", "crossbow", "with crossbows" };
        Node n12022 = Tree.AddNode("own12022", "", NodeSize.Notable, Branch.Toil, new Vector2(2731, 681), new (Stat, float)[] { });
        n12022.Extra = null; n12022.Icon = null; n12022.Category = "";
        // This is the only named node in the method built with the tuple overload. A (Stat, float)
        // pair cannot express Form, Overs, Gates, From or Per, so the modifier carries only a stat
        // and a value.
        Node n12023 = Tree.AddNode("own12023", "Unfading Zeal", NodeSize.Notable, Branch.Steel, new Vector2(-1955, 2025), new (Stat, float)[] {
            (Stat.AdrenalineDecayDelaySeconds, 1.25f) });
        n12023.Extra = null; n12023.Icon = "v2:adrenaline"; n12023.Category = "Adrenaline and Trinkets"; n12023.Tags = new List<string>{ "Adrenaline and Trinkets" }; n12023.TopicTerms = new List<string>{ "Adrenaline", "Trinkets", "Адреналин", "Тринкеты" };
        Node n12024 = Tree.AddNode("own12024", "Axe Dance", NodeSize.Notable, Branch.Blood, new Vector2(776, -2706), new List<Mod>{
            new Mod(Stat.AttackSpeedPct, 0.05f) { Form = Form.Inc, Overs = new[] { Subject.Axes } }});
        n12024.Extra = null; n12024.Icon = "v2:weapon-axes"; n12024.Category = "Axes"; n12024.TopicTerms = new List<string>{ "Axes", "Топоры", "axe", "with axes" };
        Node n12025 = Tree.AddNode("own12025", "", NodeSize.Notable, Branch.Toil, new Vector2(1955, 2025), new (Stat, float)[] { });
        n12025.Extra = null; n12025.Icon = null; n12025.Category = "";
        Node n12026 = Tree.AddNode("own12026", "", NodeSize.Notable, Branch.Steel, new Vector2(-2731, 681), new (Stat, float)[] { });
        n12026.Extra = null; n12026.Icon = null; n12026.Category = "";
        // The modifiers are identical to own12003 but written as a separate list literal. The
        // repeated small Crossbows, Axes and Adrenaline nodes below each own their copy, so a
        // value change must be made on every copy.
        Node n12027 = Tree.AddNode("own12027", "Crossbows", NodeSize.Small, Branch.Blood, new Vector2(-659, -2590), new List<Mod>{
            new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } },
            new Mod(Stat.ReloadSpeedPct, 0.04f) { Overs = new[] { Subject.Crossbows } },
            new Mod(Stat.CostPct, -0.04f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } }});
        n12027.Extra = null; n12027.Icon = "v2:weapon-crossbows"; n12027.Category = "Crossbows"; n12027.TopicTerms = new List<string>{ "Crossbows", "Арбалеты", "crossbow", "with crossbows" };
        Node n12028 = Tree.AddNode("own12028", "", NodeSize.Small, Branch.Toil, new Vector2(2573, 724), new (Stat, float)[] { });
        n12028.Extra = null; n12028.Icon = null; n12028.Category = "";
        // Same three modifiers as own12005, at a different position.
        Node n12029 = Tree.AddNode("own12029", "Adrenaline and Trinkets", NodeSize.Small, Branch.Steel, new Vector2(-1914, 1866), new List<Mod>{
            new Mod(Stat.AdrenalineGainPct, 0.04f),
            new Mod(Stat.AdrenalineDecayDelaySeconds, 0.5f),
            new Mod(Stat.TrinketDurationPct, 0.06f) { Form = Form.Inc }});
        n12029.Extra = null; n12029.Icon = "v2:adrenaline"; n12029.Category = "Adrenaline and Trinkets"; n12029.Tags = new List<string>{ "Adrenaline and Trinkets" }; n12029.TopicTerms = new List<string>{ "Adrenaline", "Trinkets", "Адреналин", "Тринкеты" };
        // Same three modifiers as own12006, mirrored from own12027 across the vertical axis.
        Node n12030 = Tree.AddNode("own12030", "Axes", NodeSize.Small, Branch.Blood, new Vector2(659, -2590), new List<Mod>{
            new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Axes } },
            new Mod(Stat.AttackSpeedPct, 0.02f) { Form = Form.Inc, Overs = new[] { Subject.Axes } },
            new Mod(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.Axes, Subject.Bleeding, Subject.VsLowLife } }});
        n12030.Extra = null; n12030.Icon = "v2:weapon-axes"; n12030.Category = "Axes"; n12030.TopicTerms = new List<string>{ "Axes", "Топоры", "axe", "with axes", "bleed", "bleeding", "against low life enemies" };
        Node n12031 = Tree.AddNode("own12031", "", NodeSize.Small, Branch.Toil, new Vector2(1914, 1866), new (Stat, float)[] { });
        n12031.Extra = null; n12031.Icon = null; n12031.Category = "";
        Node n12032 = Tree.AddNode("own12032", "", NodeSize.Small, Branch.Steel, new Vector2(-2573, 724), new (Stat, float)[] { });
        n12032.Extra = null; n12032.Icon = null; n12032.Category = "";
        // Another copy of the small Crossbows modifiers, placed between own12003 and own12027.
        Node n12033 = Tree.AddNode("own12033", "Crossbows", NodeSize.Small, Branch.Blood, new Vector2(-758, -2540), new List<Mod>{
            new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } },
            new Mod(Stat.ReloadSpeedPct, 0.04f) { Overs = new[] { Subject.Crossbows } },
            new Mod(Stat.CostPct, -0.04f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } }});
        n12033.Extra = null; n12033.Icon = "v2:weapon-crossbows"; n12033.Category = "Crossbows"; n12033.TopicTerms = new List<string>{ "Crossbows", "Арбалеты", "crossbow", "with crossbows" };
        Node n12034 = Tree.AddNode("own12034", "", NodeSize.Small, Branch.Toil, new Vector2(2579, 614), new (Stat, float)[] { });
        n12034.Extra = null; n12034.Icon = null; n12034.Category = "";
        // Another copy of the small Adrenaline and Trinkets modifiers, with its own Tags list.
        Node n12035 = Tree.AddNode("own12035", "Adrenaline and Trinkets", NodeSize.Small, Branch.Steel, new Vector2(-1821, 1926), new List<Mod>{
            new Mod(Stat.AdrenalineGainPct, 0.04f),
            new Mod(Stat.AdrenalineDecayDelaySeconds, 0.5f),
            new Mod(Stat.TrinketDurationPct, 0.06f) { Form = Form.Inc }});
        n12035.Extra = null; n12035.Icon = "v2:adrenaline"; n12035.Category = "Adrenaline and Trinkets"; n12035.Tags = new List<string>{ "Adrenaline and Trinkets" }; n12035.TopicTerms = new List<string>{ "Adrenaline", "Trinkets", "Адреналин", "Тринкеты" };
        // Another copy of the small Axes modifiers, mirroring own12033.
        Node n12036 = Tree.AddNode("own12036", "Axes", NodeSize.Small, Branch.Blood, new Vector2(758, -2540), new List<Mod>{
            new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Axes } },
            new Mod(Stat.AttackSpeedPct, 0.02f) { Form = Form.Inc, Overs = new[] { Subject.Axes } },
            new Mod(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.Axes, Subject.Bleeding, Subject.VsLowLife } }});
        n12036.Extra = null; n12036.Icon = "v2:weapon-axes"; n12036.Category = "Axes"; n12036.TopicTerms = new List<string>{ "Axes", "Топоры", "axe", "with axes", "bleed", "bleeding", "against low life enemies" };
        Node n12037 = Tree.AddNode("own12037", "", NodeSize.Small, Branch.Toil, new Vector2(1821, 1926), new (Stat, float)[] { });
        n12037.Extra = null; n12037.Icon = null; n12037.Category = "";
        Node n12038 = Tree.AddNode("own12038", "", NodeSize.Small, Branch.Steel, new Vector2(-2579, 614), new (Stat, float)[] { });
        n12038.Extra = null; n12038.Icon = null; n12038.Category = "";
        // A single ailment modifier narrowed to Subject.Bleeding alone, with no Form set.
        Node n12039 = Tree.AddNode("own12039", "Bleeding", NodeSize.Small, Branch.Blood, new Vector2(-100, -2840), new List<Mod>{
            new Mod(Stat.AilmentBuildPct, 0.16f) { Overs = new[] { Subject.Bleeding } }});
        n12039.Extra = null; n12039.Icon = "v2:bleed"; n12039.Category = "Bleeding"; n12039.TopicTerms = new List<string>{ "Bleeding", "Кровотечение", "bleed", "bleeding" };
        // The only named Toil node in this method. Its chance modifier uses Form.Flat with value
        // 0.04.
        Node n12040 = Tree.AddNode("own12040", "Immobilize Chance", NodeSize.Small, Branch.Toil, new Vector2(2510, 1333), new List<Mod>{
            new Mod(Stat.ImmobilizeChance, 0.04f) { Form = Form.Flat }});
        n12040.Extra = null; n12040.Icon = "v2:immobilize"; n12040.Category = "Immobilize"; n12040.TopicTerms = new List<string>{ "Immobilize", "Иммобилизация" };
        // The transfer modifier uses Form.Flat and is narrowed by Subject.OfHealth.
        Node n12041 = Tree.AddNode("own12041", "Shared Health Regeneration", NodeSize.Small, Branch.Steel, new Vector2(-2410, 1507), new List<Mod>{
            new Mod(Stat.LinkRegenTransferPct, 0.02f) { Form = Form.Flat, Overs = new[] { Subject.OfHealth } }});
        // Unlike the Adrenaline nodes, the tag here is a Russian string that differs from the
        // English Category "Ally Links".
        n12041.Extra = null; n12041.Icon = "v2:link"; n12041.Category = "Ally Links"; n12041.Tags = new List<string>{ "Связь: регенерация здоровья" }; n12041.TopicTerms = new List<string>{ "Ally Links", "Связи с союзниками", "health" };
    }
}
}
