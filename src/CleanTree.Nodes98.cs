/*
 * Builds a batch of passive-tree nodes in one fixed sequence. For each node it calls Tree.AddNode
 * with an id, a label, a size, a branch and a 2D position, plus the node's modifiers, then fills
 * in display and search fields on the Node it gets back. Most nodes pass a list of Mod objects.
 * Four nodes pass an array of stat/value tuples instead. Seven nodes pass no modifiers and use
 * their id as their label. Many nodes form pairs at x-mirrored positions, with the same label or
 * theme on opposite sides.
 */
namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// Takes no arguments and returns nothing. Its whole effect is the AddNode calls and the
    /// property writes on the nodes they return, so each run repeats every AddNode call with the
    /// same ids in the same order.
    /// </summary>
    private static void Nodes98()
    {
        // Phantom
        string _ph;
        // _ph holds the id for the next AddNode call and is overwritten before each use. When
        // moving or copying a block, set it again first, or the node gets the id left from the
        // block above.
        _ph = "own13566";
        // This first Phantom Strikes node has one Mod with two Subjects in Overs, PhantomStrike
        // and Staggering. Its twin further down uses the same values at (3754, -962).
        Node n = Tree.AddNode(_ph, "Phantom Strikes", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(3806f,-1013f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.AilmentBuildPct, 0.1f, false){Form = Form.Inc, Overs = new Subject[]{ Subject.PhantomStrike, Subject.Staggering }}, 
        });
        // Every property write on a node has to come after its AddNode call, because the returned
        // reference is the only handle this method keeps to that node.
        n.Extra = null;
        n.Icon = "v2:phantom-strikes";
        n.Category = "Phantom Strikes";
        // Tags are set on only some nodes: the two Phantom Strikes nodes and four of the Effect
        // Duration nodes. The other blocks leave Tags as AddNode left it.
        n.Tags = new System.Collections.Generic.List<string>{ "phantom", "melee"};
        // TopicTerms mixes the category title, a Russian translation and lower-case phrases such
        // as "stagger", so one list covers several ways of naming the same topic.
        n.TopicTerms = new System.Collections.Generic.List<string>{ "Phantom Strikes", "Фантомные удары", "Phantom strike", "with phantom strikes", "фантомными ударами", "stagger"};
        // This is one of seven nodes added with no modifier argument. Its label is its id, and
        // Icon and Category are cleared below.
        Node n2 = Tree.AddNode("own13567", "own13567", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-1026f,3803f));
        n2.Extra = null;
        n2.Icon = null;
        n2.Category = null;
        // The Burning Mod sets Overs but no Form, unlike the Lightning and Stagger nodes around
        // it.
        Node n3 = Tree.AddNode("own13568", "Burning", (NodeSize)1, (Branch)9, new UnityEngine.Vector2(-3754f,-962f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.AilmentDamagePct, 0.08f, false){Overs = new Subject[]{ Subject.Burning }}, 
        });
        n3.Extra = null;
        n3.Icon = "v2:fire";
        n3.Category = "Fire and Burning";
        n3.TopicTerms = new System.Collections.Generic.List<string>{ "Fire and Burning", "Огонь и горение", "burning", "горение"};
        _ph = "own13570";
        // Lightning applies its DamagePct Mod over two Subjects, Lightning and VsWet. The
        // TopicTerms below list matching search phrases for both.
        Node n4 = Tree.AddNode(_ph, "Lightning", (NodeSize)1, (Branch)13, new UnityEngine.Vector2(1044f,3732f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.DamagePct, 0.08f, false){Form = Form.Inc, Overs = new Subject[]{ Subject.Lightning, Subject.VsWet }}, 
        });
        n4.Extra = null;
        n4.Icon = "v2:shock";
        n4.Category = "Lightning and Shock";
        n4.TopicTerms = new System.Collections.Generic.List<string>{ "Lightning and Shock", "Молния и шок", "lightning", "against wet targets"};
        // This node is another one with no modifiers, on Branch.War, placed at (-2710, -2770).
        Node n5 = Tree.AddNode("own13571", "own13571", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2710f,-2770f));
        n5.Extra = null;
        n5.Icon = null;
        n5.Category = null;
        _ph = "own13572";
        // Assigning to n again drops the reference to the first Phantom Strikes node. From here
        // on, n refers to this second one at (3754, -962), the x-mirror of the Burning node at
        // (-3754, -962).
        n = Tree.AddNode(_ph, "Phantom Strikes", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(3754f,-962f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.AilmentBuildPct, 0.1f, false){Form = Form.Inc, Overs = new Subject[]{ Subject.PhantomStrike, Subject.Staggering }}, 
        });
        n.Extra = null;
        n.Icon = "v2:phantom-strikes";
        n.Category = "Phantom Strikes";
        n.Tags = new System.Collections.Generic.List<string>{ "phantom", "melee"};
        n.TopicTerms = new System.Collections.Generic.List<string>{ "Phantom Strikes", "Фантомные удары", "Phantom strike", "with phantom strikes", "фантомными ударами", "stagger"};
        // This modifier-less node sits at (-1044, 3732), the x-mirror of the Lightning node at
        // (1044, 3732).
        Node n6 = Tree.AddNode("own13573", "own13573", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-1044f,3732f));
        n6.Extra = null;
        n6.Icon = null;
        n6.Category = null;
        // This is the first of three small Stagger nodes, each giving the same 0.08 DamagePct over
        // VsStaggered. Their x-mirrors on Branch 12 are the Night nodes, for example this one at
        // (-1330, -2170) and a Night node at (1330, -2170).
        Node n7 = Tree.AddNode("own13574", "Stagger", (NodeSize)1, (Branch)9, new UnityEngine.Vector2(-1330f,-2170f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.DamagePct, 0.08f, false){Form = Form.Inc, Overs = new Subject[]{ Subject.VsStaggered }}, 
        });
        n7.Extra = null;
        n7.Icon = "v2:stagger";
        n7.Category = "Stagger";
        n7.TopicTerms = new System.Collections.Generic.List<string>{ "Stagger", "Оглушение", "against staggered targets"};
        _ph = "own13575";
        // Stamina nodes with the same label grant different stats depending on branch. On
        // (Branch)12 they give EvasionRatingPct 0.06; on (Branch)9 they give GlancingChance 0.04.
        // Both are gated on Condition.LowStamina.
        Node n8 = Tree.AddNode(_ph, "Stamina", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(2544f,-67f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.EvasionRatingPct, 0.06f, false){Gates = new Gate[]{ new Gate(Condition.LowStamina, 0f) }}, 
        });
        n8.Extra = null;
        n8.Icon = "v2:stamina";
        n8.Category = "Stamina";
        n8.TopicTerms = new System.Collections.Generic.List<string>{ "Stamina", "Стамина", "at low stamina"};
        // Long Echo adds EffectDurationPct 0.08 with Form.Inc. Its x-mirror Brief Moment at (1214,
        // 2237) lowers the same stat instead.
        Node n9 = Tree.AddNode("own13576", "Long Echo", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-1214f,2237f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.EffectDurationPct, 0.08f, false){Form = Form.Inc}, 
        });
        n9.Extra = null;
        n9.Icon = "v2:effect-duration";
        n9.Category = "Effect Duration";
        n9.Tags = new System.Collections.Generic.List<string>{ "duration", "эффекты"};
        n9.TopicTerms = new System.Collections.Generic.List<string>{ "Effect Duration", "Длительность эффектов"};
        _ph = "own13577";
        // This Stamina node mirrors the one at (2544, -67) in x but uses GlancingChance. Changing
        // one side does not change the other.
        Node n10 = Tree.AddNode(_ph, "Stamina", (NodeSize)1, (Branch)9, new UnityEngine.Vector2(-2544f,-67f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.GlancingChance, 0.04f, false){Gates = new Gate[]{ new Gate(Condition.LowStamina, 0f) }}, 
        });
        n10.Extra = null;
        n10.Icon = "v2:stamina";
        n10.Category = "Stamina";
        n10.TopicTerms = new System.Collections.Generic.List<string>{ "Stamina", "Стамина", "at low stamina"};
        _ph = "own13578";
        // Night gates its EvasionRatingPct Mod on Condition.Night and sets no Form, matching the
        // Stamina nodes' Gates pattern.
        Node n11 = Tree.AddNode(_ph, "Night", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(1330f,-2170f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.EvasionRatingPct, 0.06f, false){Gates = new Gate[]{ new Gate(Condition.Night, 0f) }}, 
        });
        n11.Extra = null;
        n11.Icon = "v2:night";
        n11.Category = "Night";
        n11.TopicTerms = new System.Collections.Generic.List<string>{ "Night", "Ночь", "at night"};
        // Brief Moment uses the AddNode overload that takes (Stat, float) tuples. The tuple
        // carries only a stat and a value, -0.06 here, with no Form, Overs or Gates.
        Node n12 = Tree.AddNode("own13579", "Brief Moment", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(1214f,2237f),
        new System.ValueTuple<Stat, float>[]
        {
            System.ValueTuple.Create<Stat, float>(Stat.EffectDurationPct, -0.06f), 
        });
        n12.Extra = null;
        n12.Icon = "v2:effect-duration";
        n12.Category = "Effect Duration";
        n12.Tags = new System.Collections.Generic.List<string>{ "duration", "эффекты"};
        n12.TopicTerms = new System.Collections.Generic.List<string>{ "Effect Duration", "Длительность эффектов"};
        _ph = "own13580";
        // This is the second Stagger node, at (-1410, -2140). Its x-mirror is the Night node at
        // (1410, -2140).
        Node n13 = Tree.AddNode(_ph, "Stagger", (NodeSize)1, (Branch)9, new UnityEngine.Vector2(-1410f,-2140f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.DamagePct, 0.08f, false){Form = Form.Inc, Overs = new Subject[]{ Subject.VsStaggered }}, 
        });
        n13.Extra = null;
        n13.Icon = "v2:stagger";
        n13.Category = "Stagger";
        n13.TopicTerms = new System.Collections.Generic.List<string>{ "Stagger", "Оглушение", "against staggered targets"};
        _ph = "own13581";
        // This is the second (Branch)12 Stamina node, at (2558, -151), paired with the
        // GlancingChance node at (-2558, -151).
        Node n14 = Tree.AddNode(_ph, "Stamina", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(2558f,-151f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.EvasionRatingPct, 0.06f, false){Gates = new Gate[]{ new Gate(Condition.LowStamina, 0f) }}, 
        });
        n14.Extra = null;
        n14.Icon = "v2:stamina";
        n14.Category = "Stamina";
        n14.TopicTerms = new System.Collections.Generic.List<string>{ "Stamina", "Стамина", "at low stamina"};
        // This Long Echo node sets no Tags, unlike the first one. Search code that relies on the
        // "duration" tag will not find it through Tags.
        Node n15 = Tree.AddNode("own13582", "Long Echo", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-1148f,2291f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.EffectDurationPct, 0.08f, false){Form = Form.Inc}, 
        });
        n15.Extra = null;
        n15.Icon = "v2:effect-duration";
        n15.Category = "Effect Duration";
        n15.TopicTerms = new System.Collections.Generic.List<string>{ "Effect Duration", "Длительность эффектов"};
        _ph = "own13583";
        // This is the (Branch)9 GlancingChance counterpart of the Stamina node at (2558, -151).
        Node n16 = Tree.AddNode(_ph, "Stamina", (NodeSize)1, (Branch)9, new UnityEngine.Vector2(-2558f,-151f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.GlancingChance, 0.04f, false){Gates = new Gate[]{ new Gate(Condition.LowStamina, 0f) }}, 
        });
        n16.Extra = null;
        n16.Icon = "v2:stamina";
        n16.Category = "Stamina";
        n16.TopicTerms = new System.Collections.Generic.List<string>{ "Stamina", "Стамина", "at low stamina"};
        _ph = "own13584";
        // This is the second Night node. Its coordinates flip the sign of x on the Stagger node at
        // (-1410, -2140).
        Node n17 = Tree.AddNode(_ph, "Night", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(1410f,-2140f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.EvasionRatingPct, 0.06f, false){Gates = new Gate[]{ new Gate(Condition.Night, 0f) }}, 
        });
        n17.Extra = null;
        n17.Icon = "v2:night";
        n17.Category = "Night";
        n17.TopicTerms = new System.Collections.Generic.List<string>{ "Night", "Ночь", "at night"};
        // This is the second Brief Moment, again built from a tuple array with EffectDurationPct
        // -0.06. It mirrors Long Echo at (-1148, 2291).
        Node n18 = Tree.AddNode("own13585", "Brief Moment", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(1148f,2291f),
        new System.ValueTuple<Stat, float>[]
        {
            System.ValueTuple.Create<Stat, float>(Stat.EffectDurationPct, -0.06f), 
        });
        n18.Extra = null;
        n18.Icon = "v2:effect-duration";
        n18.Category = "Effect Duration";
        n18.TopicTerms = new System.Collections.Generic.List<string>{ "Effect Duration", "Длительность эффектов"};
        _ph = "own13586";
        // This is the third Stagger node, at (-1390, -2230), paired with the Night node at (1390,
        // -2230).
        Node n19 = Tree.AddNode(_ph, "Stagger", (NodeSize)1, (Branch)9, new UnityEngine.Vector2(-1390f,-2230f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.DamagePct, 0.08f, false){Form = Form.Inc, Overs = new Subject[]{ Subject.VsStaggered }}, 
        });
        n19.Extra = null;
        n19.Icon = "v2:stagger";
        n19.Category = "Stagger";
        n19.TopicTerms = new System.Collections.Generic.List<string>{ "Stagger", "Оглушение", "against staggered targets"};
        _ph = "own13587";
        // This is the third (Branch)12 Stamina node, at (2626, -89), mirrored by the
        // GlancingChance node at (-2626, -89).
        Node n20 = Tree.AddNode(_ph, "Stamina", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(2626f,-89f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.EvasionRatingPct, 0.06f, false){Gates = new Gate[]{ new Gate(Condition.LowStamina, 0f) }}, 
        });
        n20.Extra = null;
        n20.Icon = "v2:stamina";
        n20.Category = "Stamina";
        n20.TopicTerms = new System.Collections.Generic.List<string>{ "Stamina", "Стамина", "at low stamina"};
        // This is the third Long Echo, at (-1236, 2319), with the same 0.08 Form.Inc Mod as the
        // other two.
        Node n21 = Tree.AddNode("own13588", "Long Echo", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-1236f,2319f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.EffectDurationPct, 0.08f, false){Form = Form.Inc}, 
        });
        n21.Extra = null;
        n21.Icon = "v2:effect-duration";
        n21.Category = "Effect Duration";
        n21.TopicTerms = new System.Collections.Generic.List<string>{ "Effect Duration", "Длительность эффектов"};
        _ph = "own13589";
        // This is the third GlancingChance Stamina node, gated on LowStamina like its pair at
        // (2626, -89).
        Node n22 = Tree.AddNode(_ph, "Stamina", (NodeSize)1, (Branch)9, new UnityEngine.Vector2(-2626f,-89f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.GlancingChance, 0.04f, false){Gates = new Gate[]{ new Gate(Condition.LowStamina, 0f) }}, 
        });
        n22.Extra = null;
        n22.Icon = "v2:stamina";
        n22.Category = "Stamina";
        n22.TopicTerms = new System.Collections.Generic.List<string>{ "Stamina", "Стамина", "at low stamina"};
        _ph = "own13590";
        // This is the third Night node, mirroring the Stagger node at (-1390, -2230).
        Node n23 = Tree.AddNode(_ph, "Night", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(1390f,-2230f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.EvasionRatingPct, 0.06f, false){Gates = new Gate[]{ new Gate(Condition.Night, 0f) }}, 
        });
        n23.Extra = null;
        n23.Icon = "v2:night";
        n23.Category = "Night";
        n23.TopicTerms = new System.Collections.Generic.List<string>{ "Night", "Ночь", "at night"};
        // This is the third Brief Moment. Its tuple array holds a single EffectDurationPct entry
        // of -0.06.
        Node n24 = Tree.AddNode("own13591", "Brief Moment", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(1236f,2319f),
        new System.ValueTuple<Stat, float>[]
        {
            System.ValueTuple.Create<Stat, float>(Stat.EffectDurationPct, -0.06f), 
        });
        n24.Extra = null;
        n24.Icon = "v2:effect-duration";
        n24.Category = "Effect Duration";
        n24.TopicTerms = new System.Collections.Generic.List<string>{ "Effect Duration", "Длительность эффектов"};
        _ph = "own13592";
        // fallenStance is the only local here named for its node. (NodeSize)2 replaces the small
        // nodes' size, and the VsStaggered bonus grows from 0.08 to 0.2, two and a half times the
        // small Stagger value.
        Node fallenStance = Tree.AddNode(_ph, "Fallen Stance", (NodeSize)2, (Branch)9, new UnityEngine.Vector2(-1480f,-2200f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.DamagePct, 0.2f, false){Form = Form.Inc, Overs = new Subject[]{ Subject.VsStaggered }}, 
        });
        fallenStance.Extra = null;
        fallenStance.Icon = "v2:stagger";
        fallenStance.Category = "Stagger";
        fallenStance.TopicTerms = new System.Collections.Generic.List<string>{ "Stagger", "Оглушение", "against staggered targets"};
        _ph = "own13593";
        // Deer's Manoeuvre is the size-2 end of the (Branch)12 Stamina line. It raises
        // EvasionRatingPct from 0.06 to 0.15, again gated on LowStamina, and is mirrored by Weary
        // Guard at (-2645, -182).
        Node n25 = Tree.AddNode(_ph, "Deer's Manoeuvre", (NodeSize)2, (Branch)12, new UnityEngine.Vector2(2645f,-182f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.EvasionRatingPct, 0.15f, false){Gates = new Gate[]{ new Gate(Condition.LowStamina, 0f) }}, 
        });
        n25.Extra = null;
        n25.Icon = "v2:stamina";
        n25.Category = "Stamina";
        n25.TopicTerms = new System.Collections.Generic.List<string>{ "Stamina", "Стамина", "at low stamina"};
        // Unfading Echo uses NodeSize.Notable directly rather than a cast and gives
        // EffectDurationPct 0.2 Form.Inc. Its mirror is Fleetingness at (1165, 2382).
        Node n26 = Tree.AddNode("own13594", "Unfading Echo", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(-1165f,2382f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.EffectDurationPct, 0.2f, false){Form = Form.Inc}, 
        });
        n26.Extra = null;
        n26.Icon = "v2:effect-duration";
        n26.Category = "Effect Duration";
        n26.Tags = new System.Collections.Generic.List<string>{ "duration", "эффекты"};
        n26.TopicTerms = new System.Collections.Generic.List<string>{ "Effect Duration", "Длительность эффектов"};
        _ph = "own13595";
        // Weary Guard raises the (Branch)9 GlancingChance from 0.04 to 0.1 under LowStamina.
        Node n27 = Tree.AddNode(_ph, "Weary Guard", (NodeSize)2, (Branch)9, new UnityEngine.Vector2(-2645f,-182f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.GlancingChance, 0.1f, false){Gates = new Gate[]{ new Gate(Condition.LowStamina, 0f) }}, 
        });
        n27.Extra = null;
        n27.Icon = "v2:stamina";
        n27.Category = "Stamina";
        n27.TopicTerms = new System.Collections.Generic.List<string>{ "Stamina", "Стамина", "at low stamina"};
        _ph = "own13596";
        // Steps Between Shadows raises the Night EvasionRatingPct from 0.06 to 0.15. It sits at
        // (1480, -2200), opposite Fallen Stance.
        Node n28 = Tree.AddNode(_ph, "Steps Between Shadows", (NodeSize)2, (Branch)12, new UnityEngine.Vector2(1480f,-2200f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.EvasionRatingPct, 0.15f, false){Gates = new Gate[]{ new Gate(Condition.Night, 0f) }}, 
        });
        n28.Extra = null;
        n28.Icon = "v2:night";
        n28.Category = "Night";
        n28.TopicTerms = new System.Collections.Generic.List<string>{ "Night", "Ночь", "at night"};
        // Fleetingness is the Notable counterpart of Brief Moment. Its tuple value is -0.15, two
        // and a half times the small nodes' -0.06.
        Node n29 = Tree.AddNode("own13597", "Fleetingness", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(1165f,2382f),
        new System.ValueTuple<Stat, float>[]
        {
            System.ValueTuple.Create<Stat, float>(Stat.EffectDurationPct, -0.15f), 
        });
        n29.Extra = null;
        n29.Icon = "v2:effect-duration";
        n29.Category = "Effect Duration";
        n29.Tags = new System.Collections.Generic.List<string>{ "duration", "эффекты"};
        n29.TopicTerms = new System.Collections.Generic.List<string>{ "Effect Duration", "Длительность эффектов"};
        _ph = "own13598";
        // This Mod uses Form.Flat on DamageOverTimeMultiplier with Subject.Physical, at 0.02. The
        // Category below is "Bleeding" rather than the node label.
        Node physicalDot = Tree.AddNode(_ph, "Physical Damage over Time", (NodeSize)1, (Branch)11, new UnityEngine.Vector2(610f,-3280f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false){Form = Form.Flat, Overs = new Subject[]{ Subject.Physical }}, 
        });
        physicalDot.Extra = null;
        physicalDot.Icon = "v2:bleed";
        physicalDot.Category = "Bleeding";
        physicalDot.TopicTerms = new System.Collections.Generic.List<string>{ "Bleeding", "Damage over Time"};
        // This is a modifier-less node on Branch.Toil at (2536, 2168). The rune-shield node sits
        // at its x-mirror (-2536, 2168).
        Node n30 = Tree.AddNode("own13599", "own13599", NodeSize.Small, Branch.Toil, new UnityEngine.Vector2(2536f,2168f));
        n30.Extra = null;
        n30.Icon = null;
        n30.Category = null;
        _ph = "own13600";
        // Additional Strikes gives DamagePct 0.06 Form.Inc over Subject.Strike. The modifier-less
        // node at (3146, 1112) mirrors it.
        Node n31 = Tree.AddNode(_ph, "Additional Strikes", (NodeSize)1, (Branch)10, new UnityEngine.Vector2(-3146f,1112f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.DamagePct, 0.06f, false){Form = Form.Inc, Overs = new Subject[]{ Subject.Strike }}, 
        });
        n31.Extra = null;
        n31.Icon = "v2:strikes";
        n31.Category = "Strikes";
        n31.TopicTerms = new System.Collections.Generic.List<string>{ "Strikes", "Страйки", "strike", "with strikes"};
        // This modifier-less node at (-610, -3280) is the x-mirror of the Physical Damage over
        // Time node at (610, -3280).
        Node n32 = Tree.AddNode("own13601", "own13601", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(-610f,-3280f));
        n32.Extra = null;
        n32.Icon = null;
        n32.Category = null;
        Node n33 = Tree.AddNode("own13602", "own13602", NodeSize.Small, Branch.Toil, new UnityEngine.Vector2(3146f,1112f));
        n33.Extra = null;
        n33.Icon = null;
        n33.Category = null;
        // runeShield applies Form.Inc to a stat named ShieldFlat with value 0.05. The Form set
        // here, not the stat name, is what this call passes.
        Node runeShield = Tree.AddNode("own13603", "Eitr and Rune Shield", NodeSize.Small, Branch.Steel, new UnityEngine.Vector2(-2536f,2168f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.ShieldFlat, 0.05f, false){Form = Form.Inc}, 
        });
        runeShield.Extra = null;
        runeShield.Icon = "v2:composite-eitr-rune";
        runeShield.Category = "Eitr and Rune Shield";
        runeShield.TopicTerms = new System.Collections.Generic.List<string>{ "Eitr and Rune Shield", "Эйтр и рунный щит"};
        _ph = "own13604";
        // This second Physical Damage over Time node repeats the Flat 0.02 Mod at (510, -3260) and
        // has no mirrored partner in this batch.
        Node n34 = Tree.AddNode(_ph, "Physical Damage over Time", (NodeSize)1, (Branch)11, new UnityEngine.Vector2(510f,-3260f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false){Form = Form.Flat, Overs = new Subject[]{ Subject.Physical }}, 
        });
        n34.Extra = null;
        n34.Icon = "v2:bleed";
        n34.Category = "Bleeding";
        n34.TopicTerms = new System.Collections.Generic.List<string>{ "Bleeding", "Damage over Time"};
        // This is the last modifier-less node added here. Like the others, its label equals its id
        // and its Icon and Category are null.
        Node n35 = Tree.AddNode("own13605", "own13605", NodeSize.Small, Branch.Toil, new UnityEngine.Vector2(2568f,2072f));
        n35.Extra = null;
        n35.Icon = null;
        n35.Category = null;
        _ph = "own13606";
        // This second Additional Strikes node, at (-3078, 1188), closes the batch. It repeats the
        // Strike Mod and TopicTerms of the first one.
        Node n36 = Tree.AddNode(_ph, "Additional Strikes", (NodeSize)1, (Branch)10, new UnityEngine.Vector2(-3078f,1188f),
        new System.Collections.Generic.List<Mod>
        {
            new Mod(Stat.DamagePct, 0.06f, false){Form = Form.Inc, Overs = new Subject[]{ Subject.Strike }}, 
        });
        n36.Extra = null;
        n36.Icon = "v2:strikes";
        n36.Category = "Strikes";
        n36.TopicTerms = new System.Collections.Generic.List<string>{ "Strikes", "Страйки", "strike", "with strikes"};
    }
}
