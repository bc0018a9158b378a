/*
 * Builds forty passive-tree nodes. For each one it calls Tree.AddNode with an id, display name,
 * size, branch, map position and, for most, their Mod values, then sets display and search fields
 * on the Node that comes back. The nodes fall into groups: Spirit-branch food and minion nodes,
 * War-branch thorns, slam and onslaught nodes, Wind-branch nodes that mostly carry no mods, and
 * six Core travel nodes that offer a choice of attribute. Many War/Wind and Spirit positions
 * mirror each other across the vertical axis, so moving one node usually means moving its partner
 * too. Each Node is reached only through its local variable, so its field writes follow its own
 * AddNode call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// Runs straight through with no branches or loops. The locals n0 to n39 serve only to
    /// configure the node just added and are not used again after that.
    /// </summary>
    private static void Nodes16()
    {
        // Spirit notable with two mods. FoodPowerPct 0.2 (Inc, over OfEitr) is 2.5 times the 0.08
        // on the small nodes n6 and n12. The EitrRegenPct 0.25 mod alone carries a gate, built
        // with the Gate constructor from Condition.Fed and 0, so only that second mod is
        // conditional.
        Node n0 = Tree.AddNode("own9935", "Runecarver's Feast", NodeSize.Notable, Branch.Spirit, new Vector2(-237f, 2169f), new List<Mod> { new Mod(Stat.FoodPowerPct, 0.2f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.OfEitr } }, new Mod(Stat.EitrRegenPct, 0.25f, false) { Form = Form.Inc, Gates = new Gate[] { new Gate(Condition.Fed, 0) } } });
        // All forty nodes and all eighteen options write null to Extra explicitly.
        n0.Extra = null;
        // Icon keys share the "v2:" prefix, and nodes in one group reuse the same key, so every
        // food node here uses the same string.
        n0.Icon = "v2:food";
        n0.Category = "Food";
        // Tags and TopicTerms are separate lists, and each node gets its own new list instances.
        // Editing one node's list at runtime therefore leaves the others unchanged.
        n0.Tags = new List<string>() { "Food" };
        n0.TopicTerms = new List<string>() { "Food" };
        // War notable with an empty display name and no mods. Its Category is an empty string, not
        // null, unlike the Wind nodes whose name repeats their id.
        Node n1 = Tree.AddNode("own9936", "", NodeSize.Notable, Branch.War, new Vector2(-1997f, -879f));
        n1.Extra = null;
        n1.Icon = null;
        // An empty-string Category appears only on the unnamed War and Wind nodes (n1, n5, n7,
        // n11, n13). Keep each value as written rather than switching between "" and null.
        n1.Category = "";
        // Wind notable whose display name is the id string itself. It has no mods, and its Icon
        // and Category are both null.
        Node n2 = Tree.AddNode("own9937", "own9937", NodeSize.Notable, Branch.Wind, new Vector2(1760f, -1290f));
        n2.Extra = null;
        n2.Icon = null;
        n2.Category = null;
        // Only n2 and n38, both Wind notables, set MasteryNotable. The other Wind notable, n30,
        // leaves it unset.
        n2.MasteryNotable = true;
        // Mirror of n0 at x = 237. Flat ResistancePct 0.075 over Minion is 2.5 times the 0.03 on
        // the small minion nodes n9 and n15.
        Node n3 = Tree.AddNode("own9938", "Servants' Ward", NodeSize.Notable, Branch.Spirit, new Vector2(237f, 2169f), new List<Mod> { new Mod(Stat.ResistancePct, 0.075f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Minion } } });
        n3.Extra = null;
        n3.Icon = "v2:minions";
        n3.Category = "Minions";
        // The minion TopicTerms mix English and Russian search words. The minion nodes set no
        // Tags, unlike the food and thorns nodes.
        n3.TopicTerms = new List<string>() { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
        // Uses the AddNode overload that takes one (Stat, value) tuple instead of a Mod list, so
        // no Form, Overs or Gates can be given. n4 and n10 differ only in id and position.
        Node n4 = Tree.AddNode("own9939", "Thorns", NodeSize.Small, Branch.War, new Vector2(-1680f, -1240f), (Stat.Thorns, 4f));
        n4.Extra = null;
        n4.Icon = "v2:thorns";
        n4.Category = "Thorns";
        n4.Tags = new List<string>() { "Thorns" };
        n4.TopicTerms = new List<string>() { "Thorns", "Шипы" };
        // Unnamed Wind small node mirroring n7 at (-1914, -835).
        Node n5 = Tree.AddNode("own9940", "", NodeSize.Small, Branch.Wind, new Vector2(1914f, -835f));
        n5.Extra = null;
        n5.Icon = null;
        n5.Category = "";
        // Small food node carrying only the FoodPowerPct part of n0, without the Fed-gated
        // regeneration mod.
        Node n6 = Tree.AddNode("own9941", "Eitr from Food", NodeSize.Small, Branch.Spirit, new Vector2(-234f, 2075f), new List<Mod> { new Mod(Stat.FoodPowerPct, 0.08f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.OfEitr } } });
        n6.Extra = null;
        n6.Icon = "v2:food";
        n6.Category = "Food";
        n6.Tags = new List<string>() { "Food" };
        n6.TopicTerms = new List<string>() { "Food" };
        Node n7 = Tree.AddNode("own9942", "", NodeSize.Small, Branch.War, new Vector2(-1914f, -835f));
        n7.Extra = null;
        n7.Icon = null;
        n7.Category = "";
        // Id-named Wind small node mirroring the thorns node n4 at (-1680, -1240).
        Node n8 = Tree.AddNode("own9943", "own9943", NodeSize.Small, Branch.Wind, new Vector2(1680f, -1240f));
        n8.Extra = null;
        n8.Icon = null;
        n8.Category = null;
        // Mirror of n6. It repeats n9's full minion TopicTerms list as its own new list.
        Node n9 = Tree.AddNode("own9944", "Minion Protection", NodeSize.Small, Branch.Spirit, new Vector2(234f, 2075f), new List<Mod> { new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Minion } } });
        n9.Extra = null;
        n9.Icon = "v2:minions";
        n9.Category = "Minions";
        n9.TopicTerms = new List<string>() { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
        // Second thorns node, identical to n4 apart from id and position.
        Node n10 = Tree.AddNode("own9945", "Thorns", NodeSize.Small, Branch.War, new Vector2(-1710f, -1370f), (Stat.Thorns, 4f));
        n10.Extra = null;
        n10.Icon = "v2:thorns";
        n10.Category = "Thorns";
        n10.Tags = new List<string>() { "Thorns" };
        n10.TopicTerms = new List<string>() { "Thorns", "Шипы" };
        Node n11 = Tree.AddNode("own9946", "", NodeSize.Small, Branch.Wind, new Vector2(2041f, -796f));
        n11.Extra = null;
        n11.Icon = null;
        n11.Category = "";
        // Third food node, placed just left of n0; it mirrors n15 on the right.
        Node n12 = Tree.AddNode("own9947", "Eitr from Food", NodeSize.Small, Branch.Spirit, new Vector2(-331f, 2166f), new List<Mod> { new Mod(Stat.FoodPowerPct, 0.08f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.OfEitr } } });
        n12.Extra = null;
        n12.Icon = "v2:food";
        n12.Category = "Food";
        n12.Tags = new List<string>() { "Food" };
        n12.TopicTerms = new List<string>() { "Food" };
        Node n13 = Tree.AddNode("own9948", "", NodeSize.Small, Branch.War, new Vector2(-2041f, -796f));
        n13.Extra = null;
        n13.Icon = null;
        n13.Category = "";
        Node n14 = Tree.AddNode("own9949", "own9949", NodeSize.Small, Branch.Wind, new Vector2(1710f, -1370f));
        n14.Extra = null;
        n14.Icon = null;
        n14.Category = null;
        Node n15 = Tree.AddNode("own9950", "Minion Protection", NodeSize.Small, Branch.Spirit, new Vector2(331f, 2166f), new List<Mod> { new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Minion } } });
        n15.Extra = null;
        n15.Icon = "v2:minions";
        n15.Category = "Minions";
        n15.TopicTerms = new List<string>() { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
        // First of six Core travel nodes placed roughly every 60 degrees on a ring of radius about
        // 1990. For example, (-1000, -1720) gives sqrt(1000² + 1720²) ≈ 1989.6. Traced in order,
        // the angles go about -120°, -60°, 0°, 60°, 120°, 180° for n16 to n21.
        Node n16 = Tree.AddNode("own9951", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1000f, -1720f));
        n16.Extra = null;
        n16.Icon = "v2:attribute";
        n16.Category = "Attributes";
        // Travel nodes get their mods through Options rather than AddNode. Each one lists the same
        // three choices, each giving 5 to one attribute stat.
        n16.Options = new List<NodeOption>
        {
            new NodeOption
            {
                // The option name does not match its stat name. Dexterity maps to AttrFinesse,
                // Strength to AttrMight and Intelligence to AttrSpirit. Broken is false on every
                // option.
                Name = "Dexterity",
                Id = "o2361",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) }
            },
            new NodeOption
            {
                Name = "Strength",
                Id = "o2362",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) }
            },
            new NodeOption
            {
                Name = "Intelligence",
                Id = "o2363",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) }
            }
        };
        // Second ring node at (990, -1726); its option ids run o2364 to o2366. Across the six
        // nodes the option ids run consecutively from o2361 to o2378, three per node.
        Node n17 = Tree.AddNode("own9952", "Path", NodeSize.Travel, Branch.Core, new Vector2(990f, -1726f));
        n17.Extra = null;
        n17.Icon = "v2:attribute";
        n17.Category = "Attributes";
        n17.Options = new List<NodeOption>
        {
            new NodeOption
            {
                Name = "Dexterity",
                Id = "o2364",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) }
            },
            new NodeOption
            {
                Name = "Strength",
                Id = "o2365",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) }
            },
            new NodeOption
            {
                Name = "Intelligence",
                Id = "o2366",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) }
            }
        };
        // Third ring node at (1990, -6), near the positive x axis; its option ids run o2367 to
        // o2369.
        Node n18 = Tree.AddNode("own9953", "Path", NodeSize.Travel, Branch.Core, new Vector2(1990f, -6f));
        n18.Extra = null;
        n18.Icon = "v2:attribute";
        n18.Category = "Attributes";
        n18.Options = new List<NodeOption>
        {
            new NodeOption
            {
                Name = "Dexterity",
                Id = "o2367",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) }
            },
            new NodeOption
            {
                Name = "Strength",
                Id = "o2368",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) }
            },
            new NodeOption
            {
                Name = "Intelligence",
                Id = "o2369",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) }
            }
        };
        // Fourth ring node at (1000, 1720), mirroring n16 through the origin; its option ids run
        // o2370 to o2372.
        Node n19 = Tree.AddNode("own9954", "Path", NodeSize.Travel, Branch.Core, new Vector2(1000f, 1720f));
        n19.Extra = null;
        n19.Icon = "v2:attribute";
        n19.Category = "Attributes";
        n19.Options = new List<NodeOption>
        {
            new NodeOption
            {
                Name = "Dexterity",
                Id = "o2370",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) }
            },
            new NodeOption
            {
                Name = "Strength",
                Id = "o2371",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) }
            },
            new NodeOption
            {
                Name = "Intelligence",
                Id = "o2372",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) }
            }
        };
        // Fifth ring node at (-990, 1726), mirroring n17 through the origin; its option ids run
        // o2373 to o2375.
        Node n20 = Tree.AddNode("own9955", "Path", NodeSize.Travel, Branch.Core, new Vector2(-990f, 1726f));
        n20.Extra = null;
        n20.Icon = "v2:attribute";
        n20.Category = "Attributes";
        n20.Options = new List<NodeOption>
        {
            new NodeOption
            {
                Name = "Dexterity",
                Id = "o2373",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) }
            },
            new NodeOption
            {
                Name = "Strength",
                Id = "o2374",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) }
            },
            new NodeOption
            {
                Name = "Intelligence",
                Id = "o2375",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) }
            }
        };
        // Sixth ring node at (-1990, 6), mirroring n18 through the origin; its option ids run
        // o2376 to o2378.
        Node n21 = Tree.AddNode("own9956", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1990f, 6f));
        n21.Extra = null;
        n21.Icon = "v2:attribute";
        n21.Category = "Attributes";
        n21.Options = new List<NodeOption>
        {
            new NodeOption
            {
                Name = "Dexterity",
                Id = "o2376",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f, false) }
            },
            new NodeOption
            {
                Name = "Strength",
                Id = "o2377",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f, false) }
            },
            new NodeOption
            {
                Name = "Intelligence",
                Id = "o2378",
                Icon = null,
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f, false) }
            }
        };
        // CostPct -0.04 over Slam sets no Form, so it keeps whatever Form the Mod constructor
        // leaves. By contrast, the slam notable n28 sets Form.Inc explicitly.
        Node n22 = Tree.AddNode("own9957", "Slams", NodeSize.Small, Branch.War, new Vector2(-1650f, -1420f), new List<Mod> { new Mod(Stat.CostPct, -0.04f, false) { Overs = new Subject[] { Subject.Slam } } });
        n22.Extra = null;
        n22.Icon = "v2:slam";
        n22.Category = "Slams";
        n22.TopicTerms = new List<string>() { "Slams", "Слэмы", "slam", "with slams" };
        // The only Wind node here with mods; it mirrors the War onslaught node n25. RangePct
        // appears twice because the two values cover different subjects: 0.08 over Arrow and Bolt,
        // and 0.04 over Falloff.
        Node n23 = Tree.AddNode("own9958", "Bows", NodeSize.Small, Branch.Wind, new Vector2(2055f, -719f), new List<Mod> { new Mod(Stat.RangePct, 0.08f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Arrow, Subject.Bolt } }, new Mod(Stat.RangePct, 0.04f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Falloff } } });
        n23.Extra = null;
        n23.Icon = "v2:bow";
        n23.Category = "Bows";
        n23.TopicTerms = new List<string>() { "Bows", "Луки", "arrow", "bolt" };
        // Flat AilmentResistPct 0.04 over Minion. Its TopicTerms differ from the other minion
        // nodes: it drops the summon words and adds another Russian phrase.
        Node n24 = Tree.AddNode("own9959", "Minion Defence", NodeSize.Small, Branch.Spirit, new Vector2(-405f, 2139f), new List<Mod> { new Mod(Stat.AilmentResistPct, 0.04f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Minion } } });
        n24.Extra = null;
        n24.Icon = "v2:minions";
        n24.Category = "Minions";
        n24.TopicTerms = new List<string>() { "Minions", "Приспешники", "minion", "for minions", "для приспешников" };
        // OnslaughtChance 0.04 is gated with the Gate.On factory (Trigger.Kill, 0, Subject.None)
        // rather than the Gate constructor used on n0.
        Node n25 = Tree.AddNode("own9960", "Onslaught", NodeSize.Small, Branch.War, new Vector2(-2055f, -719f), new List<Mod> { new Mod(Stat.OnslaughtChance, 0.04f, false) { Form = Form.Flat, Gates = new Gate[] { Gate.On(Trigger.Kill, 0, Subject.None) } } });
        n25.Extra = null;
        n25.Icon = "v2:onslaught";
        n25.Category = "Onslaught";
        n25.Tags = new List<string>() { "onslaught" };
        n25.TopicTerms = new List<string>() { "Onslaught", "Натиск", "on kill" };
        // Id-named Wind small node mirroring the slam node n22 at (±1650, -1420).
        Node n26 = Tree.AddNode("own9961", "own9961", NodeSize.Small, Branch.Wind, new Vector2(1650f, -1420f));
        n26.Extra = null;
        n26.Icon = null;
        n26.Category = null;
        // Small minion reservation node. The notables n31 and n39 carry three times this 0.04
        // ReservationEfficiencyPct.
        Node n27 = Tree.AddNode("own9962", "Minion Eitr Reservation", NodeSize.Small, Branch.Spirit, new Vector2(405f, 2139f), new List<Mod> { new Mod(Stat.ReservationEfficiencyPct, 0.04f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Minion } } });
        n27.Extra = null;
        n27.Icon = "v2:minions";
        n27.Category = "Minions";
        n27.TopicTerms = new List<string>() { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
        // Both mods apply over Slam. The KnockbackPct 0.15 mod alone is gated by Gate.On with
        // Trigger.Stagger and 3, and the "on stagger" search term matches that gate.
        Node n28 = Tree.AddNode("own9963", "Rumble Underfoot", NodeSize.Notable, Branch.War, new Vector2(-1490f, -1460f), new List<Mod> { new Mod(Stat.CostPct, -0.05f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Slam } }, new Mod(Stat.KnockbackPct, 0.15f, false) { Form = Form.Inc, Gates = new Gate[] { Gate.On(Trigger.Stagger, 3, Subject.None) }, Overs = new Subject[] { Subject.Slam } } });
        n28.Extra = null;
        n28.Icon = "v2:slam";
        n28.Category = "Slams";
        n28.TopicTerms = new List<string>() { "Slams", "Слэмы", "slam", "with slams", "on stagger" };
        // Same two mods as n37. OnslaughtChance 0.1 on kill is 2.5 times the 0.04 of the small
        // onslaught nodes. OnslaughtPowerPct 0.15 has no gate.
        Node n29 = Tree.AddNode("own9966", "Retainer's Onslaught", NodeSize.Notable, Branch.War, new Vector2(-2026f, -609f), new List<Mod> { new Mod(Stat.OnslaughtChance, 0.1f, false) { Form = Form.Flat, Gates = new Gate[] { Gate.On(Trigger.Kill, 0, Subject.None) } }, new Mod(Stat.OnslaughtPowerPct, 0.15f, false) { Form = Form.Inc } });
        n29.Extra = null;
        n29.Icon = "v2:onslaught";
        n29.Category = "Onslaught";
        n29.Tags = new List<string>() { "onslaught" };
        n29.TopicTerms = new List<string>() { "Onslaught", "Натиск", "on kill" };
        // Id-named Wind notable near n28's position on the other side, without MasteryNotable.
        Node n30 = Tree.AddNode("own9967", "own9967", NodeSize.Notable, Branch.Wind, new Vector2(1540f, -1450f));
        n30.Extra = null;
        n30.Icon = null;
        n30.Category = null;
        // Minion notable with ReservationEfficiencyPct 0.12 (Inc). It sits next to the small
        // reservation node n35.
        Node n31 = Tree.AddNode("own9968", "Light Burden", NodeSize.Notable, Branch.Spirit, new Vector2(486f, 2059f), new List<Mod> { new Mod(Stat.ReservationEfficiencyPct, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Minion } } });
        n31.Extra = null;
        n31.Icon = "v2:minions";
        n31.Category = "Minions";
        n31.TopicTerms = new List<string>() { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
        // AilmentBuildPct 0.16 over both Slam and Staggering, with no Form set. The notable n36
        // carries 2.5 times this value (0.4).
        Node n32 = Tree.AddNode("own9969", "Slams", NodeSize.Small, Branch.War, new Vector2(-1390f, -1450f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new Subject[] { Subject.Slam, Subject.Staggering } } });
        n32.Extra = null;
        n32.Icon = "v2:slam";
        n32.Category = "Slams";
        n32.TopicTerms = new List<string>() { "Slams", "Слэмы", "slam", "with slams", "stagger" };
        // Same mod as n25 but with no Tags, so it appears only through its TopicTerms.
        Node n33 = Tree.AddNode("own9972", "Onslaught", NodeSize.Small, Branch.War, new Vector2(-1967f, -527f), new List<Mod> { new Mod(Stat.OnslaughtChance, 0.04f, false) { Form = Form.Flat, Gates = new Gate[] { Gate.On(Trigger.Kill, 0, Subject.None) } } });
        n33.Extra = null;
        n33.Icon = "v2:onslaught";
        n33.Category = "Onslaught";
        n33.TopicTerms = new List<string>() { "Onslaught", "Натиск", "on kill" };
        // Id-named Wind small node at (1440, -1440), mirroring the slam node n32's side of the
        // tree.
        Node n34 = Tree.AddNode("own9973", "own9973", NodeSize.Small, Branch.Wind, new Vector2(1440f, -1440f));
        n34.Extra = null;
        n34.Icon = null;
        n34.Category = null;
        // Second small reservation node, identical in mods to n27.
        Node n35 = Tree.AddNode("own9974", "Minion Eitr Reservation", NodeSize.Small, Branch.Spirit, new Vector2(527f, 1967f), new List<Mod> { new Mod(Stat.ReservationEfficiencyPct, 0.04f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Minion } } });
        n35.Extra = null;
        n35.Icon = "v2:minions";
        n35.Category = "Minions";
        n35.TopicTerms = new List<string>() { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
        // Slam notable with a single AilmentBuildPct 0.4 mod over Slam and Staggering, and no
        // gate.
        Node n36 = Tree.AddNode("own9975", "Earth Shall Tremble", NodeSize.Notable, Branch.War, new Vector2(-1300f, -1490f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.4f, false) { Overs = new Subject[] { Subject.Slam, Subject.Staggering } } });
        n36.Extra = null;
        n36.Icon = "v2:slam";
        n36.Category = "Slams";
        n36.TopicTerms = new List<string>() { "Slams", "Слэмы", "slam", "with slams", "stagger" };
        // Same mods, icon, tags and terms as n29; only id, name and position differ.
        Node n37 = Tree.AddNode("own9978", "Victor's Pursuit", NodeSize.Notable, Branch.War, new Vector2(-1957f, -429f), new List<Mod> { new Mod(Stat.OnslaughtChance, 0.1f, false) { Form = Form.Flat, Gates = new Gate[] { Gate.On(Trigger.Kill, 0, Subject.None) } }, new Mod(Stat.OnslaughtPowerPct, 0.15f, false) { Form = Form.Inc } });
        n37.Extra = null;
        n37.Icon = "v2:onslaught";
        n37.Category = "Onslaught";
        n37.Tags = new List<string>() { "onslaught" };
        n37.TopicTerms = new List<string>() { "Onslaught", "Натиск", "on kill" };
        // Id-named Wind notable at (1350, -1480).
        Node n38 = Tree.AddNode("own9979", "own9979", NodeSize.Notable, Branch.Wind, new Vector2(1350f, -1480f));
        n38.Extra = null;
        n38.Icon = null;
        n38.Category = null;
        // Second and last MasteryNotable flag in this batch.
        n38.MasteryNotable = true;
        // Last node created. Its ReservationEfficiencyPct 0.12 repeats n31, so the minion
        // reservation chain has two notables with equal values.
        Node n39 = Tree.AddNode("own9980", "Call of the Host", NodeSize.Notable, Branch.Spirit, new Vector2(607f, 1909f), new List<Mod> { new Mod(Stat.ReservationEfficiencyPct, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Minion } } });
        n39.Extra = null;
        n39.Icon = "v2:minions";
        n39.Category = "Minions";
        n39.TopicTerms = new List<string>() { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
    }
}
