/*
 * Builds a batch of passive-tree nodes. It calls Tree.AddNode once per node, then sets Extra,
 * Icon, Category and, for most nodes, TopicTerms on the Node that call returns. Six Notable nodes
 * come first, each with its own hand-written affixes. They are followed by Small nodes in
 * repeating runs of General Melee, Ranged Combat, an unnamed Eitr node, Offensive Stagger,
 * Elemental Resistances and a second unnamed Eitr node; the last run stops after Offensive
 * Stagger. Most nodes sit in pairs mirrored across x = 0, and the code only writes through Tree
 * and never reads back an earlier result.
 */
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no arguments and returns nothing, so its whole effect is the ordered AddNode calls
        /// and property writes below. Calling it a second time would issue every AddNode call again
        /// with the same "own…" ids.
        /// </summary>
        private static void Nodes14()
        {
            {
            // Id, name, size, branch and position each get their own local before the AddNode
            // call. The numeric suffix matches the id, which keeps every local name distinct
            // inside the one block that holds all of them.
            string id9843 = "own9843";
            string name9843 = "Boar's Point";
            int size9843 = (int)NodeSize.Notable;
            int branch9843 = (int)Branch.Eitr;
            // (-530, -1270) mirrors Blade's Touch at (530, -1270) across x = 0. The six Notables
            // form three such pairs: this one, Thicket's Sting and Strength by the Hearth at x =
            // ±1365, and the two Toil nodes at x = ±835.
            UnityEngine.Vector2 pos9843 = new UnityEngine.Vector2(-530f, -1270f);
            // This node uses the AddNode overload that takes a List<Mod>, filled one Add at a time
            // before the call.
            var affixes9843 = new System.Collections.Generic.List<Mod>();
            // Mod here is built with three constructor arguments (the third is false in all of
            // them), and its object initializer sets Form to Flat. The next mod on the same node
            // sets Form to Inc, so one node's affixes can carry different Form values.
            affixes9843.Add(new Mod(Stat.CritDamagePct, 0.2f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } });
            // Overs is an array, so one mod can list several subjects. This one lists
            // Subject.Impale and Subject.Spears, while the mod above lists Spears alone.
            affixes9843.Add(new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Impale, Subject.Spears } });
            // The list object built above is the affix argument, and the casts restore NodeSize
            // and Branch from the int locals. Every later property write goes to the Node this
            // call returns.
            Node n9843 = Tree.AddNode(id9843, name9843, (NodeSize)size9843, (Branch)branch9843, pos9843, affixes9843);
            // Extra is written null explicitly, replacing whatever AddNode left there. Every node
            // in this method gets the same assignment.
            n9843.Extra = null;
            // Every icon string set in this method starts with the "v2:" prefix. The unnamed Eitr
            // nodes get null instead.
            n9843.Icon = "v2:weapon-spears";
            n9843.Category = "Spears";
            // TopicTerms starts with the Category text, then the same label in Russian, then
            // lower-case keywords such as "spear" and "impale". A new list is created for each
            // node, so no two nodes share one list instance.
            n9843.TopicTerms = new System.Collections.Generic.List<string>(){ "Spears", "Копья", "spear", "with spears", "impale" };
            string id9844 = "own9844";
            string name9844 = "Thicket's Sting";
            int size9844 = (int)NodeSize.Notable;
            int branch9844 = (int)Branch.Flesh;
            // (1365, 176) mirrors Strength by the Hearth at (-1365, 176), although the two sit on
            // different branches (Flesh and Steel).
            UnityEngine.Vector2 pos9844 = new UnityEngine.Vector2(1365f, 176f);
            var affixes9844 = new System.Collections.Generic.List<Mod>();
            // None of Thicket's Sting's three mods sets Form, so each keeps whatever Form the
            // three-argument Mod constructor gives. The first targets Subject.Poison and the other
            // two target Subject.Poisoning.
            affixes9844.Add(new Mod(Stat.DamagePct, 0.15f, false) { Overs = new Subject[] { Subject.Poison } });
            affixes9844.Add(new Mod(Stat.AilmentBuildPct, 0.2f, false) { Overs = new Subject[] { Subject.Poisoning } });
            // AilmentBuildPct and AilmentDamagePct both use 0.2f with the same Poisoning subject,
            // so the two entries differ only in Stat.
            affixes9844.Add(new Mod(Stat.AilmentDamagePct, 0.2f, false) { Overs = new Subject[] { Subject.Poisoning } });
            Node n9844 = Tree.AddNode(id9844, name9844, (NodeSize)size9844, (Branch)branch9844, pos9844, affixes9844);
            n9844.Extra = null;
            n9844.Icon = "v2:poison";
            n9844.Category = "Poison and Poisoning";
            n9844.TopicTerms = new System.Collections.Generic.List<string>(){ "Poison and Poisoning", "Яд и отравление", "poison", "poisoning" };
            string id9845 = "own9845";
            string name9845 = "Challenge to the Mighty";
            int size9845 = (int)NodeSize.Notable;
            int branch9845 = (int)Branch.Toil;
            // (-835, 1094) mirrors Shadow Behind the Rune at (835, 1094). Both nodes are on
            // Branch.Toil, unlike the other Notable pairs.
            UnityEngine.Vector2 pos9845 = new UnityEngine.Vector2(-835f, 1094f);
            var affixes9845 = new System.Collections.Generic.List<Mod>();
            // The only affix on this node uses Form.Inc with Subject.VsBoss as its single subject.
            affixes9845.Add(new Mod(Stat.DamagePct, 0.2f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.VsBoss } });
            Node n9845 = Tree.AddNode(id9845, name9845, (NodeSize)size9845, (Branch)branch9845, pos9845, affixes9845);
            n9845.Extra = null;
            n9845.Icon = "v2:general-combat";
            n9845.Category = "Combat";
            // Besides the category label and its Russian form, the only keyword is the phrase
            // "against bosses".
            n9845.TopicTerms = new System.Collections.Generic.List<string>(){ "Combat", "Бой", "against bosses" };
            // This call passes an array of (Stat, float) tuples instead of a List<Mod>. The single
            // GlancingChance entry of 0.05f therefore has no way to set Form or Overs, and which
            // settings it ends up with is left to that AddNode overload.
            Node n9846 = Tree.AddNode("own9846", "Blade's Touch", NodeSize.Notable, Branch.Flesh, new UnityEngine.Vector2(530f, -1270f), new (Stat,float)[]{(Stat.GlancingChance, 0.05f)});
            n9846.Extra = null;
            n9846.Icon = "v2:glancing";
            n9846.Category = "Glancing Blows";
            n9846.TopicTerms = new System.Collections.Generic.List<string>(){ "Glancing Blows", "Скользящие удары" };
            // The affix list here is written inline as a collection initializer. Each Mod uses the
            // two-argument constructor, and only ShieldFlat sets Form (Inc). ShieldDelayPct is
            // given a negative value, -0.125f.
            Node n9847 = Tree.AddNode("own9847", "Shadow Behind the Rune", NodeSize.Notable, Branch.Toil, new UnityEngine.Vector2(835f, 1094f),
                new System.Collections.Generic.List<Mod>() {
                    new Mod(Stat.EvasionRatingPct, 0.075f), new Mod(Stat.ShieldFlat, 0.125f){Form = Form.Inc}, new Mod(Stat.ShieldDelayPct, -0.125f)
                });
            n9847.Extra = null;
            // The icon and category name two stats together, matching the two kinds of mods above:
            // evasion rating and the shield entries.
            n9847.Icon = "v2:composite-evasion-rune";
            n9847.Category = "Evasion and Rune Shield";
            n9847.TopicTerms = new System.Collections.Generic.List<string>(){ "Evasion and Rune Shield", "Уклонение и рунный щит" };
            // The one mod here also sets From = AffixSource.RestedStacks and Per = 1f alongside
            // Form.Inc. It is the only mod in this method with a From or Per value.
            Node n9848 = Tree.AddNode("own9848", "Strength by the Hearth", NodeSize.Notable, Branch.Steel, new UnityEngine.Vector2(-1365f, 176f),
                new System.Collections.Generic.List<Mod>() {
                    new Mod(Stat.DamagePct, 0.025f){Form = Form.Inc, From = AffixSource.RestedStacks, Per = 1f}
                });
            n9848.Extra = null;
            n9848.Icon = "v2:comfort";
            n9848.Category = "Comfort and Rest";
            // The extra keyword "rested charge" sits after the category label and its Russian
            // form.
            n9848.TopicTerms = new System.Collections.Generic.List<string>(){ "Comfort and Rest", "Комфорт и отдых", "rested charge" };
            // Small nodes start here. Each run has six nodes: Steel General Melee at (-x, y),
            // Woods Ranged Combat at (u, v), Eitr at (-a, b), Steel Offensive Stagger at (-u, v),
            // Woods Elemental Resistances at (x, y), and Eitr at (a, b). In this first run u =
            // 1650 and v = -627.
            string id9855 = "own9855";
            string name9855 = "General Melee";
            int size9855 = (int)NodeSize.Small;
            int branch9855 = (int)Branch.Steel;
            // (-1368, -1116) pairs with this run's Elemental Resistances node at x = 1368 on the
            // Woods side.
            UnityEngine.Vector2 pos9855 = new UnityEngine.Vector2(-1368f, -1116f);
            var affixes9855 = new System.Collections.Generic.List<Mod>();
            // Every General Melee node in this method has this one mod: DamagePct 0.08f over Melee
            // and Attack, with no Form set.
            affixes9855.Add(new Mod(Stat.DamagePct, 0.08f, false) { Overs = new Subject[] { Subject.Melee, Subject.Attack } });
            Node n9855 = Tree.AddNode(id9855, name9855, (NodeSize)size9855, (Branch)branch9855, pos9855, affixes9855);
            n9855.Extra = null;
            n9855.Icon = "v2:alternative";
            n9855.Category = "Alternative Attacks";
            n9855.TopicTerms = new System.Collections.Generic.List<string>(){ "Alternative Attacks", "Альтернативные атаки", "melee", "in melee", "attack", "with attacks" };
            string id9856 = "own9856";
            string name9856 = "Ranged Combat";
            int size9856 = (int)NodeSize.Small;
            int branch9856 = (int)Branch.Woods;
            // (1650, -627) mirrors this run's Offensive Stagger node at (-1650, -627).
            UnityEngine.Vector2 pos9856 = new UnityEngine.Vector2(1650f, -627f);
            var affixes9856 = new System.Collections.Generic.List<Mod>();
            // Every Ranged Combat node repeats this single mod: DamagePct 0.06f over
            // Subject.Ranged, with no Form set.
            affixes9856.Add(new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.Ranged } });
            Node n9856 = Tree.AddNode(id9856, name9856, (NodeSize)size9856, (Branch)branch9856, pos9856, affixes9856);
            n9856.Extra = null;
            n9856.Icon = "v2:projectiles";
            n9856.Category = "Projectiles";
            n9856.TopicTerms = new System.Collections.Generic.List<string>(){ "Projectiles", "Снаряды", "ranged", "at range" };
            // This overload takes no affix argument at all. The node's name is the id string
            // itself, and Icon and Category are set to null. No TopicTerms are written, so that
            // property keeps whatever AddNode gave it.
            Node n9857 = Tree.AddNode("own9857", "own9857", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-282f, 1743f));
            n9857.Extra = null;
            n9857.Icon = null;
            n9857.Category = null;
            string id9858 = "own9858";
            string name9858 = "Offensive Stagger";
            int size9858 = (int)NodeSize.Small;
            int branch9858 = (int)Branch.Steel;
            UnityEngine.Vector2 pos9858 = new UnityEngine.Vector2(-1650f, -627f);
            var affixes9858 = new System.Collections.Generic.List<Mod>();
            // Every Offensive Stagger node carries only AilmentBuildPct 0.16f over
            // Subject.Staggering.
            affixes9858.Add(new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new Subject[] { Subject.Staggering } });
            Node n9858 = Tree.AddNode(id9858, name9858, (NodeSize)size9858, (Branch)branch9858, pos9858, affixes9858);
            n9858.Extra = null;
            n9858.Icon = "v2:stagger";
            n9858.Category = "Stagger";
            n9858.TopicTerms = new System.Collections.Generic.List<string>(){ "Stagger", "Оглушение", "stagger" };
            string id9859 = "own9859";
            string name9859 = "Elemental Resistances";
            int size9859 = (int)NodeSize.Small;
            int branch9859 = (int)Branch.Woods;
            UnityEngine.Vector2 pos9859 = new UnityEngine.Vector2(1368f, -1115f);
            var affixes9859 = new System.Collections.Generic.List<Mod>();
            // The resistance subject changes from run to run: Fire here, then Frost, Lightning,
            // Fire and Frost in the next four runs. Icon, Category and TopicTerms are the same
            // strings in all five.
            affixes9859.Add(new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Fire } });
            Node n9859 = Tree.AddNode(id9859, name9859, (NodeSize)size9859, (Branch)branch9859, pos9859, affixes9859);
            n9859.Extra = null;
            n9859.Icon = "v2:cold-defence";
            n9859.Category = "Damage Resistances";
            n9859.TopicTerms = new System.Collections.Generic.List<string>(){ "Damage Resistances", "Сопротивления урону", "frost" };
            // This node sits at (282, 1742), across x = 0 from the first Eitr node of the run. It
            // passes "" as its name and sets Category to "" rather than null. A null check on
            // Category therefore tells it apart from the Eitr nodes that get null.
            Node n9860 = Tree.AddNode("own9860", "", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(282f, 1742f));
            n9860.Extra = null;
            n9860.Icon = null;
            n9860.Category = "";
            // The second run starts here. It repeats the same six-node order with larger offsets:
            // melee at (-1380, -1240) against resistances at (1380, -1240), and ranged and stagger
            // at x = ±1764, y = -575.
            string id9861 = "own9861";
            string name9861 = "General Melee";
            int size9861 = (int)NodeSize.Small;
            int branch9861 = (int)Branch.Steel;
            UnityEngine.Vector2 pos9861 = new UnityEngine.Vector2(-1380f, -1240f);
            var affixes9861 = new System.Collections.Generic.List<Mod>();
            affixes9861.Add(new Mod(Stat.DamagePct, 0.08f, false) { Overs = new Subject[] { Subject.Melee, Subject.Attack } });
            Node n9861 = Tree.AddNode(id9861, name9861, (NodeSize)size9861, (Branch)branch9861, pos9861, affixes9861);
            n9861.Extra = null;
            n9861.Icon = "v2:alternative";
            n9861.Category = "Alternative Attacks";
            n9861.TopicTerms = new System.Collections.Generic.List<string>(){ "Alternative Attacks", "Альтернативные атаки", "melee", "in melee", "attack", "with attacks" };
            string id9862 = "own9862";
            string name9862 = "Ranged Combat";
            int size9862 = (int)NodeSize.Small;
            int branch9862 = (int)Branch.Woods;
            // (1764, -575) is mirrored by this run's Offensive Stagger node at (-1764, -575).
            UnityEngine.Vector2 pos9862 = new UnityEngine.Vector2(1764f, -575f);
            var affixes9862 = new System.Collections.Generic.List<Mod>();
            affixes9862.Add(new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.Ranged } });
            Node n9862 = Tree.AddNode(id9862, name9862, (NodeSize)size9862, (Branch)branch9862, pos9862, affixes9862);
            n9862.Extra = null;
            n9862.Icon = "v2:projectiles";
            n9862.Category = "Projectiles";
            n9862.TopicTerms = new System.Collections.Generic.List<string>(){ "Projectiles", "Снаряды", "ranged", "at range" };
            // The first Eitr node of the second run is at (-384, 1815), and its partner is at
            // (384, 1815). As before, the name is the id string and no affixes are passed.
            Node n9863 = Tree.AddNode("own9863", "own9863", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-384f, 1815f));
            n9863.Extra = null;
            n9863.Icon = null;
            n9863.Category = null;
            string id9864 = "own9864";
            string name9864 = "Offensive Stagger";
            int size9864 = (int)NodeSize.Small;
            int branch9864 = (int)Branch.Steel;
            UnityEngine.Vector2 pos9864 = new UnityEngine.Vector2(-1764f, -575f);
            var affixes9864 = new System.Collections.Generic.List<Mod>();
            // The affix is the same as in the first run's Offensive Stagger node; only the id and
            // position differ.
            affixes9864.Add(new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new Subject[] { Subject.Staggering } });
            Node n9864 = Tree.AddNode(id9864, name9864, (NodeSize)size9864, (Branch)branch9864, pos9864, affixes9864);
            n9864.Extra = null;
            n9864.Icon = "v2:stagger";
            n9864.Category = "Stagger";
            n9864.TopicTerms = new System.Collections.Generic.List<string>(){ "Stagger", "Оглушение", "stagger" };
            string id9865 = "own9865";
            string name9865 = "Elemental Resistances";
            int size9865 = (int)NodeSize.Small;
            int branch9865 = (int)Branch.Woods;
            UnityEngine.Vector2 pos9865 = new UnityEngine.Vector2(1380f, -1240f);
            var affixes9865 = new System.Collections.Generic.List<Mod>();
            // Frost is the subject in this run, where the first run used Fire.
            affixes9865.Add(new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Frost } });
            Node n9865 = Tree.AddNode(id9865, name9865, (NodeSize)size9865, (Branch)branch9865, pos9865, affixes9865);
            n9865.Extra = null;
            n9865.Icon = "v2:cold-defence";
            n9865.Category = "Damage Resistances";
            n9865.TopicTerms = new System.Collections.Generic.List<string>(){ "Damage Resistances", "Сопротивления урону", "frost" };
            // This second Eitr node uses the id as its name and null for Category. That matches
            // the first Eitr node of this run rather than the empty-string form used in the first
            // run.
            Node n9866 = Tree.AddNode("own9866", "own9866", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(384f, 1815f));
            n9866.Extra = null;
            n9866.Icon = null;
            n9866.Category = null;
            // The third run starts here: melee at (-1490, -1290) pairs with resistances at (1490,
            // -1290), ranged and stagger sit at x = ±1862, y = -645, and the Eitr pair sits at x =
            // ±372, y = 1935.
            string id9867 = "own9867";
            string name9867 = "General Melee";
            int size9867 = (int)NodeSize.Small;
            int branch9867 = (int)Branch.Steel;
            UnityEngine.Vector2 pos9867 = new UnityEngine.Vector2(-1490f, -1290f);
            var affixes9867 = new System.Collections.Generic.List<Mod>();
            affixes9867.Add(new Mod(Stat.DamagePct, 0.08f, false) { Overs = new Subject[] { Subject.Melee, Subject.Attack } });
            Node n9867 = Tree.AddNode(id9867, name9867, (NodeSize)size9867, (Branch)branch9867, pos9867, affixes9867);
            n9867.Extra = null;
            n9867.Icon = "v2:alternative";
            n9867.Category = "Alternative Attacks";
            n9867.TopicTerms = new System.Collections.Generic.List<string>(){ "Alternative Attacks", "Альтернативные атаки", "melee", "in melee", "attack", "with attacks" };
            string id9868 = "own9868";
            string name9868 = "Ranged Combat";
            int size9868 = (int)NodeSize.Small;
            int branch9868 = (int)Branch.Woods;
            // (1862, -645) is mirrored by Offensive Stagger at (-1862, -645) a few nodes below.
            UnityEngine.Vector2 pos9868 = new UnityEngine.Vector2(1862f, -645f);
            var affixes9868 = new System.Collections.Generic.List<Mod>();
            affixes9868.Add(new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.Ranged } });
            Node n9868 = Tree.AddNode(id9868, name9868, (NodeSize)size9868, (Branch)branch9868, pos9868, affixes9868);
            n9868.Extra = null;
            n9868.Icon = "v2:projectiles";
            n9868.Category = "Projectiles";
            n9868.TopicTerms = new System.Collections.Generic.List<string>(){ "Projectiles", "Снаряды", "ranged", "at range" };
            // This Eitr node has the same shape as the earlier ones: no affixes, the id as its
            // name, and null Icon and Category.
            Node n9869 = Tree.AddNode("own9869", "own9869", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-372f, 1935f));
            n9869.Extra = null;
            n9869.Icon = null;
            n9869.Category = null;
            string id9870 = "own9870";
            string name9870 = "Offensive Stagger";
            int size9870 = (int)NodeSize.Small;
            int branch9870 = (int)Branch.Steel;
            UnityEngine.Vector2 pos9870 = new UnityEngine.Vector2(-1862f, -645f);
            var affixes9870 = new System.Collections.Generic.List<Mod>();
            affixes9870.Add(new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new Subject[] { Subject.Staggering } });
            Node n9870 = Tree.AddNode(id9870, name9870, (NodeSize)size9870, (Branch)branch9870, pos9870, affixes9870);
            n9870.Extra = null;
            n9870.Icon = "v2:stagger";
            n9870.Category = "Stagger";
            n9870.TopicTerms = new System.Collections.Generic.List<string>(){ "Stagger", "Оглушение", "stagger" };
            string id9871 = "own9871";
            string name9871 = "Elemental Resistances";
            int size9871 = (int)NodeSize.Small;
            int branch9871 = (int)Branch.Woods;
            UnityEngine.Vector2 pos9871 = new UnityEngine.Vector2(1490f, -1290f);
            var affixes9871 = new System.Collections.Generic.List<Mod>();
            // Lightning is the subject for this run's resistance node, the only one of the five
            // that uses it.
            affixes9871.Add(new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Lightning } });
            Node n9871 = Tree.AddNode(id9871, name9871, (NodeSize)size9871, (Branch)branch9871, pos9871, affixes9871);
            n9871.Extra = null;
            n9871.Icon = "v2:cold-defence";
            n9871.Category = "Damage Resistances";
            n9871.TopicTerms = new System.Collections.Generic.List<string>(){ "Damage Resistances", "Сопротивления урону", "frost" };
            // This is the partner of the Eitr node at (-372, 1935), at the mirrored x = 372.
            Node n9872 = Tree.AddNode("own9872", "own9872", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(372f, 1935f));
            n9872.Extra = null;
            n9872.Icon = null;
            n9872.Category = null;
            // The fourth run starts here: melee at (-1570, -1210) pairs with resistances at (1570,
            // -1210), ranged and stagger sit at x = ±1833, y = -755, and the Eitr pair sits at x =
            // ±263, y = 1965.
            string id9873 = "own9873";
            string name9873 = "General Melee";
            int size9873 = (int)NodeSize.Small;
            int branch9873 = (int)Branch.Steel;
            UnityEngine.Vector2 pos9873 = new UnityEngine.Vector2(-1570f, -1210f);
            var affixes9873 = new System.Collections.Generic.List<Mod>();
            affixes9873.Add(new Mod(Stat.DamagePct, 0.08f, false) { Overs = new Subject[] { Subject.Melee, Subject.Attack } });
            Node n9873 = Tree.AddNode(id9873, name9873, (NodeSize)size9873, (Branch)branch9873, pos9873, affixes9873);
            n9873.Extra = null;
            n9873.Icon = "v2:alternative";
            n9873.Category = "Alternative Attacks";
            n9873.TopicTerms = new System.Collections.Generic.List<string>(){ "Alternative Attacks", "Альтернативные атаки", "melee", "in melee", "attack", "with attacks" };
            string id9874 = "own9874";
            string name9874 = "Ranged Combat";
            int size9874 = (int)NodeSize.Small;
            int branch9874 = (int)Branch.Woods;
            // (1833, -755) is mirrored by this run's Offensive Stagger at (-1833, -755).
            UnityEngine.Vector2 pos9874 = new UnityEngine.Vector2(1833f, -755f);
            var affixes9874 = new System.Collections.Generic.List<Mod>();
            affixes9874.Add(new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.Ranged } });
            Node n9874 = Tree.AddNode(id9874, name9874, (NodeSize)size9874, (Branch)branch9874, pos9874, affixes9874);
            n9874.Extra = null;
            n9874.Icon = "v2:projectiles";
            n9874.Category = "Projectiles";
            n9874.TopicTerms = new System.Collections.Generic.List<string>(){ "Projectiles", "Снаряды", "ranged", "at range" };
            // The first Eitr node of the fourth run is at (-263, 1965).
            Node n9875 = Tree.AddNode("own9875", "own9875", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-263f, 1965f));
            n9875.Extra = null;
            n9875.Icon = null;
            n9875.Category = null;
            string id9876 = "own9876";
            string name9876 = "Offensive Stagger";
            int size9876 = (int)NodeSize.Small;
            int branch9876 = (int)Branch.Steel;
            UnityEngine.Vector2 pos9876 = new UnityEngine.Vector2(-1833f, -755f);
            var affixes9876 = new System.Collections.Generic.List<Mod>();
            affixes9876.Add(new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new Subject[] { Subject.Staggering } });
            Node n9876 = Tree.AddNode(id9876, name9876, (NodeSize)size9876, (Branch)branch9876, pos9876, affixes9876);
            n9876.Extra = null;
            n9876.Icon = "v2:stagger";
            n9876.Category = "Stagger";
            n9876.TopicTerms = new System.Collections.Generic.List<string>(){ "Stagger", "Оглушение", "stagger" };
            string id9877 = "own9877";
            string name9877 = "Elemental Resistances";
            int size9877 = (int)NodeSize.Small;
            int branch9877 = (int)Branch.Woods;
            UnityEngine.Vector2 pos9877 = new UnityEngine.Vector2(1570f, -1210f);
            var affixes9877 = new System.Collections.Generic.List<Mod>();
            // The subject returns to Fire, continuing the Fire, Frost, Lightning rotation from the
            // first run.
            affixes9877.Add(new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Fire } });
            Node n9877 = Tree.AddNode(id9877, name9877, (NodeSize)size9877, (Branch)branch9877, pos9877, affixes9877);
            n9877.Extra = null;
            n9877.Icon = "v2:cold-defence";
            n9877.Category = "Damage Resistances";
            n9877.TopicTerms = new System.Collections.Generic.List<string>(){ "Damage Resistances", "Сопротивления урону", "frost" };
            // This is the mirrored Eitr partner at (263, 1965), again with null Category.
            Node n9878 = Tree.AddNode("own9878", "own9878", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(263f, 1965f));
            n9878.Extra = null;
            n9878.Icon = null;
            n9878.Category = null;
            // The fifth run starts here: melee at (-1536, -1080) pairs with resistances at (1536,
            // -1080), ranged and stagger sit at x = ±1703, y = -790, and the Eitr pair sits at x =
            // ±167, y = 1870.
            string id9879 = "own9879";
            string name9879 = "General Melee";
            int size9879 = (int)NodeSize.Small;
            int branch9879 = (int)Branch.Steel;
            UnityEngine.Vector2 pos9879 = new UnityEngine.Vector2(-1536f, -1080f);
            var affixes9879 = new System.Collections.Generic.List<Mod>();
            affixes9879.Add(new Mod(Stat.DamagePct, 0.08f, false) { Overs = new Subject[] { Subject.Melee, Subject.Attack } });
            Node n9879 = Tree.AddNode(id9879, name9879, (NodeSize)size9879, (Branch)branch9879, pos9879, affixes9879);
            n9879.Extra = null;
            n9879.Icon = "v2:alternative";
            n9879.Category = "Alternative Attacks";
            n9879.TopicTerms = new System.Collections.Generic.List<string>(){ "Alternative Attacks", "Альтернативные атаки", "melee", "in melee", "attack", "with attacks" };
            string id9880 = "own9880";
            string name9880 = "Ranged Combat";
            int size9880 = (int)NodeSize.Small;
            int branch9880 = (int)Branch.Woods;
            // (1703, -790) is mirrored by Offensive Stagger at (-1703, -790).
            UnityEngine.Vector2 pos9880 = new UnityEngine.Vector2(1703f, -790f);
            var affixes9880 = new System.Collections.Generic.List<Mod>();
            affixes9880.Add(new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.Ranged } });
            Node n9880 = Tree.AddNode(id9880, name9880, (NodeSize)size9880, (Branch)branch9880, pos9880, affixes9880);
            n9880.Extra = null;
            n9880.Icon = "v2:projectiles";
            n9880.Category = "Projectiles";
            n9880.TopicTerms = new System.Collections.Generic.List<string>(){ "Projectiles", "Снаряды", "ranged", "at range" };
            // This is the first Eitr node of the fifth run, placed at (-167, 1870).
            Node n9881 = Tree.AddNode("own9881", "own9881", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-167f, 1870f));
            n9881.Extra = null;
            n9881.Icon = null;
            n9881.Category = null;
            string id9882 = "own9882";
            string name9882 = "Offensive Stagger";
            int size9882 = (int)NodeSize.Small;
            int branch9882 = (int)Branch.Steel;
            UnityEngine.Vector2 pos9882 = new UnityEngine.Vector2(-1703f, -790f);
            var affixes9882 = new System.Collections.Generic.List<Mod>();
            affixes9882.Add(new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new Subject[] { Subject.Staggering } });
            Node n9882 = Tree.AddNode(id9882, name9882, (NodeSize)size9882, (Branch)branch9882, pos9882, affixes9882);
            n9882.Extra = null;
            n9882.Icon = "v2:stagger";
            n9882.Category = "Stagger";
            n9882.TopicTerms = new System.Collections.Generic.List<string>(){ "Stagger", "Оглушение", "stagger" };
            string id9883 = "own9883";
            string name9883 = "Elemental Resistances";
            int size9883 = (int)NodeSize.Small;
            int branch9883 = (int)Branch.Woods;
            UnityEngine.Vector2 pos9883 = new UnityEngine.Vector2(1536f, -1080f);
            var affixes9883 = new System.Collections.Generic.List<Mod>();
            // Frost is the subject here, the same as in the second run.
            affixes9883.Add(new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Frost } });
            Node n9883 = Tree.AddNode(id9883, name9883, (NodeSize)size9883, (Branch)branch9883, pos9883, affixes9883);
            n9883.Extra = null;
            n9883.Icon = "v2:cold-defence";
            n9883.Category = "Damage Resistances";
            n9883.TopicTerms = new System.Collections.Generic.List<string>(){ "Damage Resistances", "Сопротивления урону", "frost" };
            // Like the first run's second Eitr node, this one passes "" as its name and sets
            // Category to "" instead of null.
            Node n9884 = Tree.AddNode("own9884", "", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(167f, 1870f));
            n9884.Extra = null;
            n9884.Icon = null;
            n9884.Category = "";
            // The sixth run starts here and holds only four nodes: General Melee, Ranged Combat,
            // one Eitr node and Offensive Stagger. Ranged (1514, -662) and stagger (-1514, -662)
            // still mirror each other.
            string id9885 = "own9885";
            string name9885 = "General Melee";
            int size9885 = (int)NodeSize.Small;
            int branch9885 = (int)Branch.Steel;
            UnityEngine.Vector2 pos9885 = new UnityEngine.Vector2(-1330f, -980f);
            var affixes9885 = new System.Collections.Generic.List<Mod>();
            affixes9885.Add(new Mod(Stat.DamagePct, 0.08f, false) { Overs = new Subject[] { Subject.Melee, Subject.Attack } });
            Node n9885 = Tree.AddNode(id9885, name9885, (NodeSize)size9885, (Branch)branch9885, pos9885, affixes9885);
            n9885.Extra = null;
            n9885.Icon = "v2:alternative";
            n9885.Category = "Alternative Attacks";
            n9885.TopicTerms = new System.Collections.Generic.List<string>(){ "Alternative Attacks", "Альтернативные атаки", "melee", "in melee", "attack", "with attacks" };
            string id9886 = "own9886";
            string name9886 = "Ranged Combat";
            int size9886 = (int)NodeSize.Small;
            int branch9886 = (int)Branch.Woods;
            // (1514, -662) is the Woods partner of the Offensive Stagger node that closes the
            // method.
            UnityEngine.Vector2 pos9886 = new UnityEngine.Vector2(1514f, -662f);
            var affixes9886 = new System.Collections.Generic.List<Mod>();
            affixes9886.Add(new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.Ranged } });
            Node n9886 = Tree.AddNode(id9886, name9886, (NodeSize)size9886, (Branch)branch9886, pos9886, affixes9886);
            n9886.Extra = null;
            n9886.Icon = "v2:projectiles";
            n9886.Category = "Projectiles";
            n9886.TopicTerms = new System.Collections.Generic.List<string>(){ "Projectiles", "Снаряды", "ranged", "at range" };
            // The last Eitr node here, at (-184, 1642), has no mirrored partner inside this
            // method.
            Node n9887 = Tree.AddNode("own9887", "own9887", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-184f, 1642f));
            n9887.Extra = null;
            n9887.Icon = null;
            n9887.Category = null;
            string id9888 = "own9888";
            string name9888 = "Offensive Stagger";
            int size9888 = (int)NodeSize.Small;
            int branch9888 = (int)Branch.Steel;
            UnityEngine.Vector2 pos9888 = new UnityEngine.Vector2(-1514f, -662f);
            var affixes9888 = new System.Collections.Generic.List<Mod>();
            // The affix matches every earlier Offensive Stagger node; only the id and position
            // make this one distinct.
            affixes9888.Add(new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new Subject[] { Subject.Staggering } });
            Node n9888 = Tree.AddNode(id9888, name9888, (NodeSize)size9888, (Branch)branch9888, pos9888, affixes9888);
            n9888.Extra = null;
            n9888.Icon = "v2:stagger";
            n9888.Category = "Stagger";
            // This is the last write in the method. After it the block closes and Nodes14 returns,
            // leaving the final run at four nodes.
            n9888.TopicTerms = new System.Collections.Generic.List<string>(){ "Stagger", "Оглушение", "stagger" };
            }
        }
    }
}
