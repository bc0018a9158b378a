/*
 * Adds a fixed batch of passive-tree nodes to Tree, one block per node, and then sets display and
 * search fields on each Node that AddNode returns. Every block runs in the same order: it builds
 * the id, name, size, branch, board position and effect set in its own locals, calls Tree.AddNode,
 * and then assigns Extra, Icon, Category and sometimes TopicTerms or MasteryNotable. Nodes with
 * scoped or conditional effects pass a List<Mod>, plain ones pass an array of (Stat, float) pairs,
 * and effect-free ones pass an empty array. Every node with a non-empty effect set also gets a
 * TopicTerms list. Tree is the only state the blocks share.
 */
using UnityEngine;


namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// Takes no input and returns nothing. Its whole effect is the nodes it adds to Tree and the
    /// fields it sets on them. If it runs twice, AddNode is called again with the same id strings,
    /// so whether ids must be unique is a rule kept by AddNode and not by this method.
    /// </summary>
    private static void Nodes47()
    {
        // Each block has its own locals, suffixed c234 through c273. Blocks share no variables, so
        // one can be moved or deleted without touching the others. The id string is passed as
        // AddNode's first argument.
        string idc234 = "own11347";
        string namec234 = "Infusion";
        // Size and branch are numeric enum casts in the List<Mod> blocks and named members such as
        // NodeSize.Notable in the array blocks. Both give the same enum type. C# accepts any
        // integer in such a cast, so a mistyped number still compiles.
        NodeSize sizec234 = (NodeSize)1;
        Branch branchc234 = (Branch)13;
        // Board position as a Unity Vector2. This Infusion cluster lies close together: the three
        // size 1 nodes and the size 2 Gathered Essence span x from 954 to 1037 and y from 3472 to
        // 3617.
        Vector2 posc234 = new Vector2(1023f, 3617f);
        // Each node gets a new list. Each Mod is built from a stat, a value and a false flag, and
        // its object initializer then sets Form and the Subjects in Overs.
        System.Collections.Generic.List<Mod> modsc234 = new System.Collections.Generic.List<Mod>();
        // Stat.PotencyPct with Form.Inc, scoped by Overs to Subject.Infusion. Each size 1 Infusion
        // node passes 0.06f, and Gathered Essence passes 0.15f, which is 2.5 times as much.
        modsc234.Add(new Mod(Stat.PotencyPct, 0.06f, false){Form = Form.Inc,Overs = new Subject[]{Subject.Infusion}});
        // AddNode has an overload taking a List<Mod> and one taking a (Stat, float)[]; this block
        // uses the list form. Every assignment below acts on the Node it returns.
        Node nodec234 = Tree.AddNode(idc234, namec234, (NodeSize)sizec234, (Branch)branchc234, posc234, modsc234);
        // Extra is assigned null in every block, and Icon and Category are also assigned even when
        // they are null. Each field therefore ends up with the value written here, whatever
        // AddNode left in it.
        nodec234.Extra = null;
        // Icon is a string key with a "v2:" prefix. Every node of one category in this method uses
        // the same key, so changing a category's icon means editing each block in it.
        nodec234.Icon = "v2:infusion";
        nodec234.Category = "Infusion";
        // A new TopicTerms list per node, with the category label first. In the Infusion blocks
        // that label appears twice, and a List keeps both entries.
        nodec234.TopicTerms = new System.Collections.Generic.List<string>(){"Infusion","infusion-potency","Infusion"};

        string idc235 = "own11348";
        string namec235 = "Infusion";
        NodeSize sizec235 = (NodeSize)1;
        Branch branchc235 = (Branch)13;
        Vector2 posc235 = new Vector2(954f, 3552f);
        System.Collections.Generic.List<Mod> modsc235 = new System.Collections.Generic.List<Mod>();
        modsc235.Add(new Mod(Stat.PotencyPct, 0.06f, false){Form = Form.Inc,Overs = new Subject[]{Subject.Infusion}});
        Node nodec235 = Tree.AddNode(idc235, namec235, (NodeSize)sizec235, (Branch)branchc235, posc235, modsc235);
        nodec235.Extra = null;
        nodec235.Icon = "v2:infusion";
        nodec235.Category = "Infusion";
        nodec235.TopicTerms = new System.Collections.Generic.List<string>(){"Infusion","infusion-potency","Infusion"};

        string idc236 = "own11349";
        string namec236 = "Infusion";
        NodeSize sizec236 = (NodeSize)1;
        Branch branchc236 = (Branch)13;
        Vector2 posc236 = new Vector2(983f, 3472f);
        System.Collections.Generic.List<Mod> modsc236 = new System.Collections.Generic.List<Mod>();
        modsc236.Add(new Mod(Stat.PotencyPct, 0.06f, false){Form = Form.Inc,Overs = new Subject[]{Subject.Infusion}});
        Node nodec236 = Tree.AddNode(idc236, namec236, (NodeSize)sizec236, (Branch)branchc236, posc236, modsc236);
        nodec236.Extra = null;
        nodec236.Icon = "v2:infusion";
        nodec236.Category = "Infusion";
        nodec236.TopicTerms = new System.Collections.Generic.List<string>(){"Infusion","infusion-potency","Infusion"};

        // The size 2 node of the Infusion cluster. It has the same stat, Form and scope as its
        // three size 1 neighbours, but its value is 0.15f.
        string idc237 = "own11350";
        string namec237 = "Gathered Essence";
        NodeSize sizec237 = (NodeSize)2;
        Branch branchc237 = (Branch)13;
        Vector2 posc237 = new Vector2(1037f, 3531f);
        System.Collections.Generic.List<Mod> modsc237 = new System.Collections.Generic.List<Mod>();
        modsc237.Add(new Mod(Stat.PotencyPct, 0.15f, false){Form = Form.Inc,Overs = new Subject[]{Subject.Infusion}});
        Node nodec237 = Tree.AddNode(idc237, namec237, (NodeSize)sizec237, (Branch)branchc237, posc237, modsc237);
        nodec237.Extra = null;
        nodec237.Icon = "v2:infusion";
        nodec237.Category = "Infusion";
        nodec237.TopicTerms = new System.Collections.Generic.List<string>(){"Infusion","infusion-potency","Infusion"};
        // Only two nodes in this method set MasteryNotable to true: this one and the Eitr node
        // own11353. Every other block leaves the field as AddNode set it.
        nodec237.MasteryNotable = true;

        // Nodes own11351 to own11361 have no effects. Each name is another own-prefixed string,
        // used as it stands. Size and branch use named enum members. System.Array.Empty supplies
        // one shared empty array, so these blocks allocate nothing for their effects.
        string idc238 = "own11351";
        string namec238 = "own10768";
        NodeSize sizec238 = NodeSize.Notable;
        Branch branchc238 = Branch.Eitr;
        Vector2 posc238 = new Vector2(630f, 3932f);
        (Stat, float)[] modsc238 = System.Array.Empty<(Stat, float)>();
        // The array overload of AddNode. These effect-free nodes then get a null Icon and Category
        // and no TopicTerms.
        Node nodec238 = Tree.AddNode(idc238, namec238, (NodeSize)sizec238, (Branch)branchc238, posc238, modsc238);
        nodec238.Extra = null;
        nodec238.Icon = null;
        nodec238.Category = null;

        string idc239 = "own11352";
        string namec239 = "own10774";
        NodeSize sizec239 = NodeSize.Small;
        Branch branchc239 = Branch.Eitr;
        Vector2 posc239 = new Vector2(559f, 3948f);
        (Stat, float)[] modsc239 = System.Array.Empty<(Stat, float)>();
        Node nodec239 = Tree.AddNode(idc239, namec239, (NodeSize)sizec239, (Branch)branchc239, posc239, modsc239);
        nodec239.Extra = null;
        nodec239.Icon = null;
        nodec239.Category = null;

        string idc240 = "own11353";
        string namec240 = "own10780";
        // The second of three Notable nodes among these eleven Eitr nodes; own11351 and own11360
        // are the others.
        NodeSize sizec240 = NodeSize.Notable;
        Branch branchc240 = Branch.Eitr;
        Vector2 posc240 = new Vector2(432f, 3966f);
        (Stat, float)[] modsc240 = System.Array.Empty<(Stat, float)>();
        Node nodec240 = Tree.AddNode(idc240, namec240, (NodeSize)sizec240, (Branch)branchc240, posc240, modsc240);
        nodec240.Extra = null;
        nodec240.Icon = null;
        nodec240.Category = null;
        // This is the only Notable among the effect-free Eitr nodes that sets MasteryNotable. It
        // does so with an empty effect set, so the flag does not depend on the node having mods.
        nodec240.MasteryNotable = true;

        string idc241 = "own11354";
        string namec241 = "own10792";
        NodeSize sizec241 = NodeSize.Small;
        Branch branchc241 = Branch.Eitr;
        Vector2 posc241 = new Vector2(458f, 4052f);
        (Stat, float)[] modsc241 = System.Array.Empty<(Stat, float)>();
        Node nodec241 = Tree.AddNode(idc241, namec241, (NodeSize)sizec241, (Branch)branchc241, posc241, modsc241);
        nodec241.Extra = null;
        nodec241.Icon = null;
        nodec241.Category = null;

        string idc242 = "own11355";
        string namec242 = "own10798";
        NodeSize sizec242 = NodeSize.Small;
        Branch branchc242 = Branch.Eitr;
        Vector2 posc242 = new Vector2(584f, 3853f);
        (Stat, float)[] modsc242 = System.Array.Empty<(Stat, float)>();
        Node nodec242 = Tree.AddNode(idc242, namec242, (NodeSize)sizec242, (Branch)branchc242, posc242, modsc242);
        nodec242.Extra = null;
        nodec242.Icon = null;
        nodec242.Category = null;

        string idc243 = "own11356";
        string namec243 = "own10804";
        NodeSize sizec243 = NodeSize.Small;
        Branch branchc243 = Branch.Eitr;
        Vector2 posc243 = new Vector2(425f, 3877f);
        (Stat, float)[] modsc243 = System.Array.Empty<(Stat, float)>();
        Node nodec243 = Tree.AddNode(idc243, namec243, (NodeSize)sizec243, (Branch)branchc243, posc243, modsc243);
        nodec243.Extra = null;
        nodec243.Icon = null;
        nodec243.Category = null;

        string idc244 = "own11357";
        string namec244 = "own10810";
        NodeSize sizec244 = NodeSize.Small;
        Branch branchc244 = Branch.Eitr;
        Vector2 posc244 = new Vector2(305f, 3984f);
        (Stat, float)[] modsc244 = System.Array.Empty<(Stat, float)>();
        Node nodec244 = Tree.AddNode(idc244, namec244, (NodeSize)sizec244, (Branch)branchc244, posc244, modsc244);
        nodec244.Extra = null;
        nodec244.Icon = null;
        nodec244.Category = null;

        string idc245 = "own11358";
        string namec245 = "own10786";
        NodeSize sizec245 = NodeSize.Small;
        Branch branchc245 = Branch.Eitr;
        Vector2 posc245 = new Vector2(619f, 4033f);
        (Stat, float)[] modsc245 = System.Array.Empty<(Stat, float)>();
        Node nodec245 = Tree.AddNode(idc245, namec245, (NodeSize)sizec245, (Branch)branchc245, posc245, modsc245);
        nodec245.Extra = null;
        nodec245.Icon = null;
        nodec245.Category = null;

        string idc246 = "own11359";
        string namec246 = "own10828";
        NodeSize sizec246 = NodeSize.Small;
        Branch branchc246 = Branch.Eitr;
        Vector2 posc246 = new Vector2(277f, 4078f);
        (Stat, float)[] modsc246 = System.Array.Empty<(Stat, float)>();
        Node nodec246 = Tree.AddNode(idc246, namec246, (NodeSize)sizec246, (Branch)branchc246, posc246, modsc246);
        nodec246.Extra = null;
        nodec246.Icon = null;
        nodec246.Category = null;

        // The third Eitr Notable. Across own11351 to own11361, positions span x from 240 to 630
        // and y from 3853 to 4078, which keeps this group apart from the Infusion cluster near x
        // 1000.
        string idc247 = "own11360";
        string namec247 = "own10816";
        NodeSize sizec247 = NodeSize.Notable;
        Branch branchc247 = Branch.Eitr;
        Vector2 posc247 = new Vector2(240f, 3995f);
        (Stat, float)[] modsc247 = System.Array.Empty<(Stat, float)>();
        Node nodec247 = Tree.AddNode(idc247, namec247, (NodeSize)sizec247, (Branch)branchc247, posc247, modsc247);
        nodec247.Extra = null;
        nodec247.Icon = null;
        nodec247.Category = null;

        // The last of the eleven effect-free Eitr nodes in this run; the Lightning cluster
        // follows.
        string idc248 = "own11361";
        string namec248 = "own10822";
        NodeSize sizec248 = NodeSize.Small;
        Branch branchc248 = Branch.Eitr;
        Vector2 posc248 = new Vector2(244f, 3901f);
        (Stat, float)[] modsc248 = System.Array.Empty<(Stat, float)>();
        Node nodec248 = Tree.AddNode(idc248, namec248, (NodeSize)sizec248, (Branch)branchc248, posc248, modsc248);
        nodec248.Extra = null;
        nodec248.Icon = null;
        nodec248.Category = null;

        // The Lightning Damage nodes use Stat.DamagePct with Overs set to Subject.Lightning but no
        // Form. Form therefore keeps whatever value the Mod constructor gives it, unlike the
        // Infusion and Shocked Ground mods, which set Form.Inc.
        string idc249 = "own11362";
        string namec249 = "Lightning Damage";
        NodeSize sizec249 = (NodeSize)1;
        Branch branchc249 = (Branch)13;
        Vector2 posc249 = new Vector2(-810f, 3816f);
        System.Collections.Generic.List<Mod> modsc249 = new System.Collections.Generic.List<Mod>();
        modsc249.Add(new Mod(Stat.DamagePct, 0.06f, false){Overs = new Subject[]{Subject.Lightning}});
        Node nodec249 = Tree.AddNode(idc249, namec249, (NodeSize)sizec249, (Branch)branchc249, posc249, modsc249);
        nodec249.Extra = null;
        nodec249.Icon = "v2:shock";
        nodec249.Category = "Lightning and Shock";
        // The second term is the same category label in Russian, stored beside the English ones. A
        // renamed category needs both the English and the Russian entries updated to stay findable
        // in either language.
        nodec249.TopicTerms = new System.Collections.Generic.List<string>(){"Lightning and Shock","Молния и шок","lightning"};

        string idc250 = "own11363";
        string namec250 = "Lightning Damage";
        NodeSize sizec250 = (NodeSize)1;
        Branch branchc250 = (Branch)13;
        Vector2 posc250 = new Vector2(-752f, 3957f);
        System.Collections.Generic.List<Mod> modsc250 = new System.Collections.Generic.List<Mod>();
        modsc250.Add(new Mod(Stat.DamagePct, 0.06f, false){Overs = new Subject[]{Subject.Lightning}});
        Node nodec250 = Tree.AddNode(idc250, namec250, (NodeSize)sizec250, (Branch)branchc250, posc250, modsc250);
        nodec250.Extra = null;
        nodec250.Icon = "v2:shock";
        nodec250.Category = "Lightning and Shock";
        nodec250.TopicTerms = new System.Collections.Generic.List<string>(){"Lightning and Shock","Молния и шок","lightning"};

        string idc251 = "own11364";
        string namec251 = "Lightning Damage";
        NodeSize sizec251 = (NodeSize)1;
        Branch branchc251 = (Branch)13;
        Vector2 posc251 = new Vector2(-895f, 3850f);
        System.Collections.Generic.List<Mod> modsc251 = new System.Collections.Generic.List<Mod>();
        modsc251.Add(new Mod(Stat.DamagePct, 0.06f, false){Overs = new Subject[]{Subject.Lightning}});
        Node nodec251 = Tree.AddNode(idc251, namec251, (NodeSize)sizec251, (Branch)branchc251, posc251, modsc251);
        nodec251.Extra = null;
        nodec251.Icon = "v2:shock";
        nodec251.Category = "Lightning and Shock";
        nodec251.TopicTerms = new System.Collections.Generic.List<string>(){"Lightning and Shock","Молния и шок","lightning"};

        string idc252 = "own11365";
        string namec252 = "Lightning Damage";
        NodeSize sizec252 = (NodeSize)1;
        Branch branchc252 = (Branch)13;
        Vector2 posc252 = new Vector2(-900f, 3945f);
        System.Collections.Generic.List<Mod> modsc252 = new System.Collections.Generic.List<Mod>();
        modsc252.Add(new Mod(Stat.DamagePct, 0.06f, false){Overs = new Subject[]{Subject.Lightning}});
        Node nodec252 = Tree.AddNode(idc252, namec252, (NodeSize)sizec252, (Branch)branchc252, posc252, modsc252);
        nodec252.Extra = null;
        nodec252.Icon = "v2:shock";
        nodec252.Category = "Lightning and Shock";
        nodec252.TopicTerms = new System.Collections.Generic.List<string>(){"Lightning and Shock","Молния и шок","lightning"};

        // White Flash is the size 2 node of the Lightning cluster. Its position (-832, 4000) lies
        // among the four size 1 nodes, which span x from -900 to -752.
        string idc253 = "own11366";
        string namec253 = "White Flash";
        NodeSize sizec253 = (NodeSize)2;
        Branch branchc253 = (Branch)13;
        Vector2 posc253 = new Vector2(-832f, 4000f);
        System.Collections.Generic.List<Mod> modsc253 = new System.Collections.Generic.List<Mod>();
        // The value 0.375f is 6.25 times the 0.06f on each Lightning Damage node, but this mod
        // carries a gate. Gate.On(Trigger.Crit, 3f, Subject.None) attaches a crit trigger with a
        // 3f argument and no subject, and TopicTerms adds "on crit" so the condition can be
        // searched.
        modsc253.Add(new Mod(Stat.DamagePct, 0.375f, false){Gates = new Gate[]{Gate.On(Trigger.Crit, 3f, Subject.None)},Overs = new Subject[]{Subject.Lightning}});
        Node nodec253 = Tree.AddNode(idc253, namec253, (NodeSize)sizec253, (Branch)branchc253, posc253, modsc253);
        nodec253.Extra = null;
        nodec253.Icon = "v2:shock";
        nodec253.Category = "Lightning and Shock";
        nodec253.TopicTerms = new System.Collections.Generic.List<string>(){"Lightning and Shock","Молния и шок","lightning","on crit"};

        // The four Ice Crystals nodes are identical apart from id and position, and all sit
        // between x -1354 and -1224.
        string idc254 = "own11367";
        string namec254 = "Ice Crystals";
        NodeSize sizec254 = (NodeSize)1;
        Branch branchc254 = (Branch)13;
        Vector2 posc254 = new Vector2(-1224f, 3720f);
        System.Collections.Generic.List<Mod> modsc254 = new System.Collections.Generic.List<Mod>();
        // Stat.Limit with 1f, scoped to Subject.IceCrystal, and no Form set. The TopicTerms below
        // give singular and phrase forms ("ice crystal", "for ice crystals") next to the category
        // label.
        modsc254.Add(new Mod(Stat.Limit, 1f, false){Overs = new Subject[]{Subject.IceCrystal}});
        Node nodec254 = Tree.AddNode(idc254, namec254, (NodeSize)sizec254, (Branch)branchc254, posc254, modsc254);
        nodec254.Extra = null;
        nodec254.Icon = "v2:ice-crystals";
        nodec254.Category = "Ice Crystals";
        nodec254.TopicTerms = new System.Collections.Generic.List<string>(){"Ice Crystals","Ледяные кристаллы","ice crystal","for ice crystals"};

        string idc255 = "own11368";
        string namec255 = "Ice Crystals";
        NodeSize sizec255 = (NodeSize)1;
        Branch branchc255 = (Branch)13;
        Vector2 posc255 = new Vector2(-1253f, 3830f);
        System.Collections.Generic.List<Mod> modsc255 = new System.Collections.Generic.List<Mod>();
        modsc255.Add(new Mod(Stat.Limit, 1f, false){Overs = new Subject[]{Subject.IceCrystal}});
        Node nodec255 = Tree.AddNode(idc255, namec255, (NodeSize)sizec255, (Branch)branchc255, posc255, modsc255);
        nodec255.Extra = null;
        nodec255.Icon = "v2:ice-crystals";
        nodec255.Category = "Ice Crystals";
        nodec255.TopicTerms = new System.Collections.Generic.List<string>(){"Ice Crystals","Ледяные кристаллы","ice crystal","for ice crystals"};

        string idc256 = "own11369";
        string namec256 = "Ice Crystals";
        NodeSize sizec256 = (NodeSize)1;
        Branch branchc256 = (Branch)13;
        Vector2 posc256 = new Vector2(-1331f, 3690f);
        System.Collections.Generic.List<Mod> modsc256 = new System.Collections.Generic.List<Mod>();
        modsc256.Add(new Mod(Stat.Limit, 1f, false){Overs = new Subject[]{Subject.IceCrystal}});
        Node nodec256 = Tree.AddNode(idc256, namec256, (NodeSize)sizec256, (Branch)branchc256, posc256, modsc256);
        nodec256.Extra = null;
        nodec256.Icon = "v2:ice-crystals";
        nodec256.Category = "Ice Crystals";
        nodec256.TopicTerms = new System.Collections.Generic.List<string>(){"Ice Crystals","Ледяные кристаллы","ice crystal","for ice crystals"};

        string idc257 = "own11370";
        string namec257 = "Ice Crystals";
        NodeSize sizec257 = (NodeSize)1;
        Branch branchc257 = (Branch)13;
        Vector2 posc257 = new Vector2(-1354f, 3795f);
        System.Collections.Generic.List<Mod> modsc257 = new System.Collections.Generic.List<Mod>();
        modsc257.Add(new Mod(Stat.Limit, 1f, false){Overs = new Subject[]{Subject.IceCrystal}});
        Node nodec257 = Tree.AddNode(idc257, namec257, (NodeSize)sizec257, (Branch)branchc257, posc257, modsc257);
        nodec257.Extra = null;
        nodec257.Icon = "v2:ice-crystals";
        nodec257.Category = "Ice Crystals";
        nodec257.TopicTerms = new System.Collections.Generic.List<string>(){"Ice Crystals","Ледяные кристаллы","ice crystal","for ice crystals"};

        // Four size 1 Shocked Ground nodes, each with DamagePct 0.08f and Form.Inc, surround the
        // Stormbed node at (-1500, 3903).
        string idc258 = "own11371";
        string namec258 = "Shocked Ground";
        NodeSize sizec258 = (NodeSize)1;
        Branch branchc258 = (Branch)13;
        Vector2 posc258 = new Vector2(-1465f, 3802f);
        System.Collections.Generic.List<Mod> modsc258 = new System.Collections.Generic.List<Mod>();
        // Overs names two subjects, GroundEffect and Lightning. The Mod stores both, and how
        // several subjects combine is decided wherever Overs is read.
        modsc258.Add(new Mod(Stat.DamagePct, 0.08f, false){Form = Form.Inc,Overs = new Subject[]{Subject.GroundEffect,Subject.Lightning}});
        Node nodec258 = Tree.AddNode(idc258, namec258, (NodeSize)sizec258, (Branch)branchc258, posc258, modsc258);
        nodec258.Extra = null;
        nodec258.Icon = "v2:ground-shocked";
        nodec258.Category = "Shocked Ground";
        // These terms include "source-Lightning" and "Ground Effects". A search for either finds
        // this cluster, and Stormbed uses the same list.
        nodec258.TopicTerms = new System.Collections.Generic.List<string>(){"Shocked Ground","source-Lightning","Ground Effects"};

        string idc259 = "own11372";
        string namec259 = "Shocked Ground";
        NodeSize sizec259 = (NodeSize)1;
        Branch branchc259 = (Branch)13;
        Vector2 posc259 = new Vector2(-1421f, 3891f);
        System.Collections.Generic.List<Mod> modsc259 = new System.Collections.Generic.List<Mod>();
        modsc259.Add(new Mod(Stat.DamagePct, 0.08f, false){Form = Form.Inc,Overs = new Subject[]{Subject.GroundEffect,Subject.Lightning}});
        Node nodec259 = Tree.AddNode(idc259, namec259, (NodeSize)sizec259, (Branch)branchc259, posc259, modsc259);
        nodec259.Extra = null;
        nodec259.Icon = "v2:ground-shocked";
        nodec259.Category = "Shocked Ground";
        nodec259.TopicTerms = new System.Collections.Generic.List<string>(){"Shocked Ground","source-Lightning","Ground Effects"};

        string idc260 = "own11373";
        string namec260 = "Shocked Ground";
        NodeSize sizec260 = (NodeSize)1;
        Branch branchc260 = (Branch)13;
        Vector2 posc260 = new Vector2(-1557f, 3843f);
        System.Collections.Generic.List<Mod> modsc260 = new System.Collections.Generic.List<Mod>();
        modsc260.Add(new Mod(Stat.DamagePct, 0.08f, false){Form = Form.Inc,Overs = new Subject[]{Subject.GroundEffect,Subject.Lightning}});
        Node nodec260 = Tree.AddNode(idc260, namec260, (NodeSize)sizec260, (Branch)branchc260, posc260, modsc260);
        nodec260.Extra = null;
        nodec260.Icon = "v2:ground-shocked";
        nodec260.Category = "Shocked Ground";
        nodec260.TopicTerms = new System.Collections.Generic.List<string>(){"Shocked Ground","source-Lightning","Ground Effects"};

        string idc261 = "own11374";
        string namec261 = "Shocked Ground";
        NodeSize sizec261 = (NodeSize)1;
        Branch branchc261 = (Branch)13;
        Vector2 posc261 = new Vector2(-1453f, 4003f);
        System.Collections.Generic.List<Mod> modsc261 = new System.Collections.Generic.List<Mod>();
        modsc261.Add(new Mod(Stat.DamagePct, 0.08f, false){Form = Form.Inc,Overs = new Subject[]{Subject.GroundEffect,Subject.Lightning}});
        Node nodec261 = Tree.AddNode(idc261, namec261, (NodeSize)sizec261, (Branch)branchc261, posc261, modsc261);
        nodec261.Extra = null;
        nodec261.Icon = "v2:ground-shocked";
        nodec261.Category = "Shocked Ground";
        nodec261.TopicTerms = new System.Collections.Generic.List<string>(){"Shocked Ground","source-Lightning","Ground Effects"};

        // Stormbed carries three mods on one node. The first is Inc AreaPct 0.1f over GroundEffect
        // and Lightning. The second is Inc CastSpeedPct 0.075f behind a condition gate. The third
        // is Flat CreateGround 1f over Spell and Lightning.
        string idc262 = "own11375";
        string namec262 = "Stormbed";
        NodeSize sizec262 = (NodeSize)2;
        Branch branchc262 = (Branch)13;
        Vector2 posc262 = new Vector2(-1500f, 3903f);
        System.Collections.Generic.List<Mod> modsc262 = new System.Collections.Generic.List<Mod>();
        modsc262.Add(new Mod(Stat.AreaPct, 0.1f, false){Form = Form.Inc,Overs = new Subject[]{Subject.GroundEffect,Subject.Lightning}});
        // Gates and Overs are independent. This mod has a condition, new
        // Gate(Condition.OnShockedGround, 0f), but no subject list. The next mod has a subject
        // list but no condition.
        modsc262.Add(new Mod(Stat.CastSpeedPct, 0.075f, false){Form = Form.Inc,Gates = new Gate[]{new Gate(Condition.OnShockedGround, 0f)}});
        modsc262.Add(new Mod(Stat.CreateGround, 1f, false){Form = Form.Flat,Overs = new Subject[]{Subject.Spell,Subject.Lightning}});
        Node nodec262 = Tree.AddNode(idc262, namec262, (NodeSize)sizec262, (Branch)branchc262, posc262, modsc262);
        nodec262.Extra = null;
        nodec262.Icon = "v2:ground-shocked";
        nodec262.Category = "Shocked Ground";
        nodec262.TopicTerms = new System.Collections.Generic.List<string>(){"Shocked Ground","source-Lightning","Ground Effects"};

        // Nodes own11376 to own11379 use their id as their name and set Category to an empty
        // string, while the earlier Eitr nodes use null. Any check for null alone will treat these
        // four differently from those. One of the four, own11378, is Notable.
        string idc263 = "own11376";
        string namec263 = "own11376";
        NodeSize sizec263 = NodeSize.Small;
        Branch branchc263 = Branch.Eitr;
        Vector2 posc263 = new Vector2(-1544f, 3663f);
        (Stat, float)[] modsc263 = System.Array.Empty<(Stat, float)>();
        Node nodec263 = Tree.AddNode(idc263, namec263, (NodeSize)sizec263, (Branch)branchc263, posc263, modsc263);
        nodec263.Extra = null;
        nodec263.Icon = null;
        nodec263.Category = "";

        string idc264 = "own11377";
        string namec264 = "own11377";
        NodeSize sizec264 = NodeSize.Small;
        Branch branchc264 = Branch.Eitr;
        Vector2 posc264 = new Vector2(-1616f, 3601f);
        (Stat, float)[] modsc264 = System.Array.Empty<(Stat, float)>();
        Node nodec264 = Tree.AddNode(idc264, namec264, (NodeSize)sizec264, (Branch)branchc264, posc264, modsc264);
        nodec264.Extra = null;
        nodec264.Icon = null;
        nodec264.Category = "";

        string idc265 = "own11378";
        string namec265 = "own11378";
        NodeSize sizec265 = NodeSize.Notable;
        Branch branchc265 = Branch.Eitr;
        Vector2 posc265 = new Vector2(-1608f, 3734f);
        (Stat, float)[] modsc265 = System.Array.Empty<(Stat, float)>();
        Node nodec265 = Tree.AddNode(idc265, namec265, (NodeSize)sizec265, (Branch)branchc265, posc265, modsc265);
        nodec265.Extra = null;
        nodec265.Icon = null;
        nodec265.Category = "";

        string idc266 = "own11379";
        string namec266 = "own11379";
        NodeSize sizec266 = NodeSize.Small;
        Branch branchc266 = Branch.Eitr;
        Vector2 posc266 = new Vector2(-1679f, 3671f);
        (Stat, float)[] modsc266 = System.Array.Empty<(Stat, float)>();
        Node nodec266 = Tree.AddNode(idc266, namec266, (NodeSize)sizec266, (Branch)branchc266, posc266, modsc266);
        nodec266.Extra = null;
        nodec266.Icon = null;
        nodec266.Category = "";

        // Evasion uses the (Stat, float)[] overload with one pair, EvasionRatingPct 0.03f. A tuple
        // has no place for Form, Overs or Gates, so a scoped or conditional effect would need the
        // List<Mod> overload instead.
        string idc267 = "own11380";
        string namec267 = "Evasion";
        NodeSize sizec267 = NodeSize.Small;
        Branch branchc267 = Branch.Flesh;
        // The two Evasion nodes mirror each other across x = 0, at (-50, -1140) and (50, -1140).
        // The Notable Elusive Shade sits between them at (0, -1270).
        Vector2 posc267 = new Vector2(-50f, -1140f);
        (Stat, float)[] modsc267 = new (Stat, float)[]{(Stat.EvasionRatingPct, 0.03f)};
        Node nodec267 = Tree.AddNode(idc267, namec267, (NodeSize)sizec267, (Branch)branchc267, posc267, modsc267);
        nodec267.Extra = null;
        nodec267.Icon = "v2:evasion";
        nodec267.Category = "Evasion";
        nodec267.TopicTerms = new System.Collections.Generic.List<string>(){"Evasion","Уклонение"};

        // Lifesteal adds two LifestealPct mods of 0.002f each on one node: one with no Overs and
        // one scoped to Subject.Spell. Each Mod keeps its own scope.
        string idc268 = "own11381";
        string namec268 = "Lifesteal";
        NodeSize sizec268 = (NodeSize)1;
        Branch branchc268 = (Branch)14;
        // The Lifesteal and Area nodes mirror each other across x = 0. Lifesteal sits at (1012,
        // 527) and (962, 613), and Area at (-1012, 527) and (-962, 613).
        Vector2 posc268 = new Vector2(1012f, 527f);
        System.Collections.Generic.List<Mod> modsc268 = new System.Collections.Generic.List<Mod>();
        modsc268.Add(new Mod(Stat.LifestealPct, 0.002f, false));
        modsc268.Add(new Mod(Stat.LifestealPct, 0.002f, false){Overs = new Subject[]{Subject.Spell}});
        Node nodec268 = Tree.AddNode(idc268, namec268, (NodeSize)sizec268, (Branch)branchc268, posc268, modsc268);
        nodec268.Extra = null;
        nodec268.Icon = "v2:life-leech";
        nodec268.Category = "Leech";
        // "spell" and "with spells" are added to TopicTerms to cover the Spell-scoped mod, which
        // the Area and Evasion nodes lack.
        nodec268.TopicTerms = new System.Collections.Generic.List<string>(){"Leech","Похищение ресурсов","spell","with spells"};

        string idc269 = "own11382";
        string namec269 = "Area";
        NodeSize sizec269 = NodeSize.Small;
        Branch branchc269 = Branch.Steel;
        Vector2 posc269 = new Vector2(-962f, 613f);
        (Stat, float)[] modsc269 = new (Stat, float)[]{(Stat.AreaPct, 0.04f)};
        Node nodec269 = Tree.AddNode(idc269, namec269, (NodeSize)sizec269, (Branch)branchc269, posc269, modsc269);
        nodec269.Extra = null;
        nodec269.Icon = "v2:area";
        nodec269.Category = "Area";
        nodec269.TopicTerms = new System.Collections.Generic.List<string>(){"Area","Область действия"};

        string idc270 = "own11383";
        string namec270 = "Evasion";
        NodeSize sizec270 = NodeSize.Small;
        Branch branchc270 = Branch.Flesh;
        Vector2 posc270 = new Vector2(50f, -1140f);
        (Stat, float)[] modsc270 = new (Stat, float)[]{(Stat.EvasionRatingPct, 0.03f)};
        Node nodec270 = Tree.AddNode(idc270, namec270, (NodeSize)sizec270, (Branch)branchc270, posc270, modsc270);
        nodec270.Extra = null;
        nodec270.Icon = "v2:evasion";
        nodec270.Category = "Evasion";
        nodec270.TopicTerms = new System.Collections.Generic.List<string>(){"Evasion","Уклонение"};

        string idc271 = "own11384";
        string namec271 = "Lifesteal";
        NodeSize sizec271 = (NodeSize)1;
        Branch branchc271 = (Branch)14;
        Vector2 posc271 = new Vector2(962f, 613f);
        System.Collections.Generic.List<Mod> modsc271 = new System.Collections.Generic.List<Mod>();
        modsc271.Add(new Mod(Stat.LifestealPct, 0.002f, false));
        modsc271.Add(new Mod(Stat.LifestealPct, 0.002f, false){Overs = new Subject[]{Subject.Spell}});
        Node nodec271 = Tree.AddNode(idc271, namec271, (NodeSize)sizec271, (Branch)branchc271, posc271, modsc271);
        nodec271.Extra = null;
        nodec271.Icon = "v2:life-leech";
        nodec271.Category = "Leech";
        nodec271.TopicTerms = new System.Collections.Generic.List<string>(){"Leech","Похищение ресурсов","spell","with spells"};

        string idc272 = "own11385";
        string namec272 = "Area";
        NodeSize sizec272 = NodeSize.Small;
        Branch branchc272 = Branch.Steel;
        Vector2 posc272 = new Vector2(-1012f, 527f);
        (Stat, float)[] modsc272 = new (Stat, float)[]{(Stat.AreaPct, 0.04f)};
        Node nodec272 = Tree.AddNode(idc272, namec272, (NodeSize)sizec272, (Branch)branchc272, posc272, modsc272);
        nodec272.Extra = null;
        nodec272.Icon = "v2:area";
        nodec272.Category = "Area";
        nodec272.TopicTerms = new System.Collections.Generic.List<string>(){"Area","Область действия"};

        // Elusive Shade is the Notable above the Evasion pair. Its position is 130 units further
        // along negative y (-1270 against -1140), and its value is 0.075f, 2.5 times each small
        // node's 0.03f.
        string idc273 = "own11386";
        string namc273 = "Elusive Shade";
        NodeSize sizc273 = NodeSize.Notable;
        Branch branchc273 = Branch.Flesh;
        Vector2 posc273 = new Vector2(0f, -1270f);
        (Stat, float)[] modsc273 = new (Stat, float)[]{(Stat.EvasionRatingPct, 0.075f)};
        Node nodec273 = Tree.AddNode(idc273, namc273, (NodeSize)sizc273, (Branch)branchc273, posc273, modsc273);
        nodec273.Extra = null;
        nodec273.Icon = "v2:evasion";
        nodec273.Category = "Evasion";
        // The last node added by this method. The method keeps no reference to any Node it
        // created, so only Tree holds them after it returns.
        nodec273.TopicTerms = new System.Collections.Generic.List<string>(){"Evasion","Уклонение"};
    }


}
