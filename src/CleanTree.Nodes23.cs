/*
 * Registers one batch of passive tree nodes by calling Tree.AddNode once per node and then setting
 * display and search fields on the Node it returns. Each block passes an id, a name, a size, a
 * branch, a position and, for named nodes, an array of Mod values. It then fills Extra, Icon and
 * Category, plus TopicTerms and sometimes Tags. Many War and Wind nodes sit at mirrored positions,
 * with the same y and negated x, and the Eitr pairs mirror each other in the same way, so moving
 * one node usually means moving its twin too.
 */
using System.Collections.Generic;

namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// The Node locals go out of scope when this method returns, so later code can reach these
    /// nodes only through what Tree keeps from AddNode. Each local's number and its id suffix
    /// differ by the same 10014, for example n229 with own10243 and n268 with own10282, so keep
    /// both in step when inserting nodes.
    /// </summary>
    private static void Nodes23()
    {
        // A small node that raises AilmentBuildPct by 0.16 in Inc form, narrowed by Overs to Fists
        // and Staggering. The notable Fist's Seal below repeats the same Mod at 0.4, which is 2.5
        // times the small value.
        Node n229 = Tree.AddNode("own10243", "Fists and Unarmed",
            NodeSize.Small, Branch.Wind, new(1251, -1920),
            [new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = [Subject.Fists, Subject.Staggering] }]);
        // Extra is set to null on every node in this method, so any value AddNode may have put
        // there does not remain.
        n229.Extra = null;
        n229.Icon = "v2:fists";
        n229.Category = "Fists";
        // The search terms mix English and Russian words. This list is identical to the one on
        // Fist's Seal, so both nodes match the same queries.
        n229.TopicTerms = new List<string>(){"Fists","Кулаки","unarmed","with fists","stagger"};
        // Frostbite and the notable Rime on the Wound share Stat, Form and Overs (Chill and
        // VsWet). The small node gives 0.16 and the notable gives 0.4.
        Node n230 = Tree.AddNode("own10244", "Frostbite",
            NodeSize.Small, Branch.Eitr, new(1037, 2043),
            [new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = [Subject.Chill, Subject.VsWet] }]);
        n230.Extra = null;
        n230.Icon = "v2:cold";
        n230.Category = "Cold and Chill";
        n230.TopicTerms = new List<string>(){"Cold and Chill","Холод и обморожение","chill","against wet targets"};
        // This War notable matches Fist's Seal in value (0.40), Form and Staggering, but targets
        // Clubs. Its position (-1260, -2020) is Fist's Seal's (1260, -2020) with x negated.
        Node n231 = Tree.AddNode("own10245", "Giant's Bruise",
            NodeSize.Notable, Branch.War, new(-1260, -2020),
            [new Mod(Stat.AilmentBuildPct, 0.40f, false) { Form = Form.Inc, Overs = [Subject.Clubs, Subject.Staggering] }]);
        n231.Extra = null;
        n231.Icon = "v2:weapon-clubs";
        n231.Category = "Clubs";
        // Only three notables here set Tags: Giant's Bruise, Fist's Seal and Rime on the Wound.
        // The others leave Tags as AddNode returned it.
        n231.Tags = new List<string>(){"Дубины","недуги","накопление","ailment buildup","Clubs"};
        n231.TopicTerms = new List<string>(){"Clubs","Дубины","club","with clubs","stagger"};
        // This Mod has no Form or Overs and is limited instead by a gate on Condition.Airborne.
        // The node mirrors Weight of the Old Mountain at (-2379, -81).
        Node n232 = Tree.AddNode("own10246", "Skyward Press",
            NodeSize.Notable, Branch.Wind, new(2379, -81),
            [new Mod(Stat.KnockbackPct, 0.3f, false) { Gates = [new(Condition.Airborne)] }]);
        n232.Extra = null;
        n232.Icon = "v2:air";
        n232.Category = "Airborne";
        n232.TopicTerms = new List<string>(){"Airborne","В воздухе","airborne"};
        // This is the only Mod in the method gated by a trigger, Gate.On(Trigger.Crit, 3), and its
        // argument is passed through unchanged. Like the range and carry-capacity Mods, it uses
        // the two-argument Mod constructor without the trailing false.
        Node n233 = Tree.AddNode("own10247", "Scarlet Glow",
            NodeSize.Notable, Branch.Eitr, new(-1119, 2101),
            [new Mod(Stat.AilmentDamagePct, 0.5f) { Gates = [Gate.On(Trigger.Crit, 3)], Overs = [Subject.Burning] }]);
        n233.Extra = null;
        n233.Icon = "v2:fire";
        n233.Category = "Fire and Burning";
        n233.TopicTerms = new List<string>(){"Fire and Burning","Огонь и горение","burning","горение","on crit"};
        // The value is Flat and is taken from MaxCarryCapacity with Per set to 100, rather than
        // being a fixed bonus. TopicTerms includes the enum name MaxCarryCapacity, so a search by
        // that identifier also finds the node.
        Node n234 = Tree.AddNode("own10248", "Weight of the Old Mountain",
            NodeSize.Notable, Branch.War, new(-2379, -81),
            [new Mod(Stat.KnockbackTakenPct, 0.025f) { Form = Form.Flat, From = AffixSource.MaxCarryCapacity, Per = 100 }]);
        n234.Extra = null;
        n234.Icon = "v2:knockback-res";
        n234.Category = "Knockback Resistance";
        n234.TopicTerms = new List<string>(){"Knockback Resistance","Сопротивление отталкиванию","maximum carry capacity","MaxCarryCapacity"};
        Node n235 = Tree.AddNode("own10249", "Fist's Seal",
            NodeSize.Notable, Branch.Wind, new(1260, -2020),
            [new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = [Subject.Fists, Subject.Staggering] }]);
        n235.Extra = null;
        n235.Icon = "v2:fists";
        n235.Category = "Fists";
        n235.Tags = new List<string>(){"Кулаки и бой без оружия","недуги","накопление","ailment buildup","Fists"};
        n235.TopicTerms = new List<string>(){"Fists","Кулаки","unarmed","with fists","stagger"};
        Node n236 = Tree.AddNode("own10250", "Rime on the Wound",
            NodeSize.Notable, Branch.Eitr, new(1119, 2101),
            [new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = [Subject.Chill, Subject.VsWet] }]);
        n236.Extra = null;
        n236.Icon = "v2:cold";
        n236.Category = "Cold and Chill";
        n236.Tags = new List<string>(){"chill"};
        n236.TopicTerms = new List<string>(){"Cold and Chill","Холод и обморожение","chill","against wet targets"};
        // From here, nodes are added in repeating War, Wind, Eitr triples and carry no Mod array,
        // and Icon is null. Category is "" when the name is empty and null when the name repeats
        // the id, so code reading Category must handle both values. This node at (-1360, -1950)
        // mirrors n241 at (1360, -1950).
        Node n237 = Tree.AddNode("own10251", "", NodeSize.Small, Branch.War, new(-1360, -1950));
        n237.Extra = null;
        n237.Icon = null;
        n237.Category = "";
        // Name equals the id. This node at (2369, -203) mirrors n240 at (-2369, -203).
        Node n238 = Tree.AddNode("own10252", "own10252", NodeSize.Small, Branch.Wind, new(2369, -203));
        n238.Extra = null;
        n238.Icon = null;
        n238.Category = null;
        // Mirrors n242 on the Eitr side: (-1009, 2153) against (1009, 2153).
        Node n239 = Tree.AddNode("own10253", "own10253", NodeSize.Small, Branch.Eitr, new(-1009, 2153));
        n239.Extra = null;
        n239.Icon = null;
        n239.Category = null;
        Node n240 = Tree.AddNode("own10254", "", NodeSize.Small, Branch.War, new(-2369, -203));
        n240.Extra = null;
        n240.Icon = null;
        n240.Category = "";
        // One of four small Wind nodes, with n247, n259 and n265, each adding 0.05 Inc RangePct
        // over Falloff. The notable Steady Shot gives 0.12 with the same Form and Overs.
        Node n241 = Tree.AddNode("own10255", "Shooting Effective Range",
            NodeSize.Small, Branch.Wind, new(1360, -1950),
            [new Mod(Stat.RangePct, 0.05f) { Form = Form.Inc, Overs = [Subject.Falloff] }]);
        n241.Extra = null;
        n241.Icon = "v2:bow";
        n241.Category = "Bows";
        n241.TopicTerms = new List<string>(){"Bows","Луки","arrow","bolt","shooting effective range","эффективная дальность стрельбы"};
        Node n242 = Tree.AddNode("own10256", "", NodeSize.Small, Branch.Eitr, new(1009, 2153));
        n242.Extra = null;
        n242.Icon = null;
        n242.Category = "";
        // This node at (-1630, -1730) mirrors n247 at (1630, -1730). n244 and n246 mirror each
        // other at x = ±2313, and n245 and n248 at x = ±683.
        Node n243 = Tree.AddNode("own10257", "", NodeSize.Small, Branch.War, new(-1630, -1730));
        n243.Extra = null;
        n243.Icon = null;
        n243.Category = "";
        Node n244 = Tree.AddNode("own10258", "own10258", NodeSize.Small, Branch.Wind, new(2313, -547));
        n244.Extra = null;
        n244.Icon = null;
        n244.Category = null;
        Node n245 = Tree.AddNode("own10259", "own10259", NodeSize.Small, Branch.Eitr, new(-683, 2277));
        n245.Extra = null;
        n245.Icon = null;
        n245.Category = null;
        Node n246 = Tree.AddNode("own10260", "", NodeSize.Small, Branch.War, new(-2313, -547));
        n246.Extra = null;
        n246.Icon = null;
        n246.Category = "";
        Node n247 = Tree.AddNode("own10261", "Shooting Effective Range",
            NodeSize.Small, Branch.Wind, new(1630, -1730),
            [new Mod(Stat.RangePct, 0.05f) { Form = Form.Inc, Overs = [Subject.Falloff] }]);
        n247.Extra = null;
        n247.Icon = "v2:bow";
        n247.Category = "Bows";
        n247.TopicTerms = new List<string>(){"Bows","Луки","arrow","bolt","shooting effective range","эффективная дальность стрельбы"};
        Node n248 = Tree.AddNode("own10262", "", NodeSize.Small, Branch.Eitr, new(683, 2277));
        n248.Extra = null;
        n248.Icon = null;
        n248.Category = "";
        // These notable-sized nodes have no name or Mods. This one at (-1420, -1750) mirrors
        // Steady Shot at (1420, -1750).
        Node n249 = Tree.AddNode("own10263", "", NodeSize.Notable, Branch.War, new(-1420, -1750));
        n249.Extra = null;
        n249.Icon = null;
        n249.Category = "";
        // Mirrors n252 at (-2226, -355). The Eitr pair n251 and n254 mirrors at x = ±806.
        Node n250 = Tree.AddNode("own10264", "own10264", NodeSize.Notable, Branch.Wind, new(2226, -355));
        n250.Extra = null;
        n250.Icon = null;
        n250.Category = null;
        Node n251 = Tree.AddNode("own10265", "own10265", NodeSize.Notable, Branch.Eitr, new(-806, 2105));
        n251.Extra = null;
        n251.Icon = null;
        n251.Category = null;
        Node n252 = Tree.AddNode("own10266", "", NodeSize.Notable, Branch.War, new(-2226, -355));
        n252.Extra = null;
        n252.Icon = null;
        n252.Category = "";
        // The notable range node at 0.12, compared with 0.05 on each small Shooting Effective
        // Range node.
        Node n253 = Tree.AddNode("own10267", "Steady Shot",
            NodeSize.Notable, Branch.Wind, new(1420, -1750),
            [new Mod(Stat.RangePct, 0.12f) { Form = Form.Inc, Overs = [Subject.Falloff] }]);
        n253.Extra = null;
        n253.Icon = "v2:bow";
        n253.Category = "Bows";
        n253.TopicTerms = new List<string>(){"Bows","Луки","arrow","bolt","shooting effective range","эффективная дальность стрельбы"};
        Node n254 = Tree.AddNode("own10268", "", NodeSize.Notable, Branch.Eitr, new(806, 2105));
        n254.Extra = null;
        n254.Icon = null;
        n254.Category = "";
        // The same triple pattern repeats. n255 mirrors n259 at x = ±1350, n256 mirrors n258 at x
        // = ±2113, and n257 mirrors n260 at x = ±763.
        Node n255 = Tree.AddNode("own10269", "", NodeSize.Small, Branch.War, new(-1350, -1660));
        n255.Extra = null;
        n255.Icon = null;
        n255.Category = "";
        Node n256 = Tree.AddNode("own10270", "own10270", NodeSize.Small, Branch.Wind, new(2113, -339));
        n256.Extra = null;
        n256.Icon = null;
        n256.Category = null;
        Node n257 = Tree.AddNode("own10271", "own10271", NodeSize.Small, Branch.Eitr, new(-763, 1999));
        n257.Extra = null;
        n257.Icon = null;
        n257.Category = null;
        Node n258 = Tree.AddNode("own10272", "", NodeSize.Small, Branch.War, new(-2113, -339));
        n258.Extra = null;
        n258.Icon = null;
        n258.Category = "";
        Node n259 = Tree.AddNode("own10273", "Shooting Effective Range",
            NodeSize.Small, Branch.Wind, new(1350, -1660),
            [new Mod(Stat.RangePct, 0.05f) { Form = Form.Inc, Overs = [Subject.Falloff] }]);
        n259.Extra = null;
        n259.Icon = "v2:bow";
        n259.Category = "Bows";
        n259.TopicTerms = new List<string>(){"Bows","Луки","arrow","bolt","shooting effective range","эффективная дальность стрельбы"};
        Node n260 = Tree.AddNode("own10274", "", NodeSize.Small, Branch.Eitr, new(763, 1999));
        n260.Extra = null;
        n260.Icon = null;
        n260.Category = "";
        // n261 mirrors n265 at (±1460, -1670), n262 mirrors n264 at x = ±2176, and n263 mirrors
        // n266 at x = ±716.
        Node n261 = Tree.AddNode("own10275", "", NodeSize.Small, Branch.War, new(-1460, -1670));
        n261.Extra = null;
        n261.Icon = null;
        n261.Category = "";
        Node n262 = Tree.AddNode("own10276", "own10276", NodeSize.Small, Branch.Wind, new(2176, -429));
        n262.Extra = null;
        n262.Icon = null;
        n262.Category = null;
        Node n263 = Tree.AddNode("own10277", "own10277", NodeSize.Small, Branch.Eitr, new(-716, 2099));
        n263.Extra = null;
        n263.Icon = null;
        n263.Category = null;
        Node n264 = Tree.AddNode("own10278", "", NodeSize.Small, Branch.War, new(-2176, -429));
        n264.Extra = null;
        n264.Icon = null;
        n264.Category = "";
        Node n265 = Tree.AddNode("own10279", "Shooting Effective Range",
            NodeSize.Small, Branch.Wind, new(1460, -1670),
            [new Mod(Stat.RangePct, 0.05f) { Form = Form.Inc, Overs = [Subject.Falloff] }]);
        n265.Extra = null;
        n265.Icon = "v2:bow";
        n265.Category = "Bows";
        n265.TopicTerms = new List<string>(){"Bows","Луки","arrow","bolt","shooting effective range","эффективная дальность стрельбы"};
        Node n266 = Tree.AddNode("own10280", "", NodeSize.Small, Branch.Eitr, new(716, 2099));
        n266.Extra = null;
        n266.Icon = null;
        n266.Category = "";
        // The last two nodes follow the same convention: the empty-named War node gets Category
        // "", and the id-named Wind node gets null.
        Node n267 = Tree.AddNode("own10281", "", NodeSize.Small, Branch.War, new(-1330, -1770));
        n267.Extra = null;
        n267.Icon = null;
        n267.Category = "";
        Node n268 = Tree.AddNode("own10282", "own10282", NodeSize.Small, Branch.Wind, new(2198, -267));
        n268.Extra = null;
        n268.Icon = null;
        n268.Category = null;
    }
}
