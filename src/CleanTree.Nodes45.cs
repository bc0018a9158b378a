/*
 * Registers forty passive-tree nodes, ids own11267 to own11306, by calling Tree.AddNode once per
 * node and then setting display and search fields on the Node it returns. Each AddNode call takes
 * an id, a display name, a NodeSize, a Branch, a UnityEngine Vector2 position and a set of stat
 * modifiers. The follow-up assignments always set Extra, Icon and Category, and for some nodes
 * also set TopicTerms, Options, Tags or MasteryNotable. No node here refers to another, so only
 * the order of AddNode calls and the node data they pass is shared.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Being private to the static partial CleanTree class, this method can only be called from
        /// within CleanTree. Every node it creates goes into the shared Tree and is kept in a local
        /// that is then used only for property assignment.
        /// </summary>
        private static void Nodes45()
        {
            // The List<Mod> overload lets each Mod carry its own Form and optional Overs subjects.
            // Here CritChance uses Form.Inc with 0.12 and CritDamagePct uses Form.Flat with 0.06,
            // and neither restricts Overs. This is the only node in the batch on Branch.War.
            Node n1 = Tree.AddNode("own11267", "Critical Strikes", NodeSize.Small, Branch.War, new Vector2(-2340, -3290),
            new List<Mod>{new Mod(Stat.CritChance, 0.12f)
            {Form = Form.Inc},
            new Mod(Stat.CritDamagePct, 0.06f)
            {Form = Form.Flat}});
            // Extra, Icon and Category are assigned on every node in this method, even when null,
            // so none depends on what AddNode leaves in them.
            n1.Extra = null;
            n1.Icon = "v2:crit";
            n1.Category = "Critical Strikes";
            // TopicTerms pairs the category label with its Russian form. Some nodes also append
            // lowercase terms such as "arrow" or "with bows".
            n1.TopicTerms = new List<string>{"Critical Strikes", "Критические удары"};
            // This travel node passes an empty tuple array, so it has no fixed stats of its own.
            // Its only effect comes from the Options list set below.
            Node n2 = Tree.AddNode("own11268", "Path", NodeSize.Travel, Branch.Core, new Vector2(1650, -267),
            System.Array.Empty<(Stat, float)>());
            n2.Extra = null;
            n2.Icon = "v2:attribute";
            n2.Category = "Attributes";
            // The three options are labelled Dexterity, Strength and Intelligence and grant 5 to
            // Stat.AttrFinesse, Stat.AttrMight and Stat.AttrSpirit respectively. Their ids run
            // o2379 to o2381, and the values are whole points rather than the fractions used
            // elsewhere.
            n2.Options = new List<NodeOption> { new NodeOption { Name = "Dexterity", Id = "o2379", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } }, new NodeOption { Name = "Strength", Id = "o2380", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } }, new NodeOption { Name = "Intelligence", Id = "o2381", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } } };
            // n3 has the same layout as n2 on Branch.Core but sits at another position, and its
            // option ids continue the sequence at o2382 to o2384.
            Node n3 = Tree.AddNode("own11269", "Path", NodeSize.Travel, Branch.Core, new Vector2(1056, -1295),
            System.Array.Empty<(Stat, float)>());
            n3.Extra = null;
            n3.Icon = "v2:attribute";
            n3.Category = "Attributes";
            n3.Options = new List<NodeOption> { new NodeOption { Name = "Dexterity", Id = "o2382", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5f) } }, new NodeOption { Name = "Strength", Id = "o2383", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5f) } }, new NodeOption { Name = "Intelligence", Id = "o2384", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5f) } } };
            // n4's display name repeats its own id, and it gets no mods, icon, category or
            // TopicTerms, so nothing set here gives it an effect or a search term.
            Node n4 = Tree.AddNode("own11270", "own11270", NodeSize.Small, Branch.Wind, new Vector2(830, -1400),
            System.Array.Empty<(Stat, float)>());
            n4.Extra = null;
            n4.Icon = null;
            n4.Category = null;
            // The two RangePct entries stay separate Mods because their Overs differ. The first is
            // 0.2 Inc over Arrow and Bolt, the second 0.1 Inc over Falloff.
            // AdditionalProjectileChance is 0.2 in Flat form, limited to Bows.
            Node n5 = Tree.AddNode("own11271", "Distant Flight", NodeSize.Notable, Branch.Wind, new Vector2(2009, -560),
            new List<Mod>{new Mod(Stat.RangePct, 0.2f)
            {Form = Form.Inc, Overs = new Subject[]{Subject.Arrow,
            Subject.Bolt}},
            new Mod(Stat.AdditionalProjectileChance, 0.2f)
            {Form = Form.Flat, Overs = new Subject[]{Subject.Bows}},
            new Mod(Stat.RangePct, 0.1f)
            {Form = Form.Inc, Overs = new Subject[]{Subject.Falloff}}});
            n5.Extra = null;
            n5.Icon = "v2:additional-projectiles";
            n5.Category = "Bows";
            n5.TopicTerms = new List<string>{"Bows", "Луки", "arrow", "bolt"};
            // Only n5 and n31 set MasteryNotable in this batch. The other Notable-size nodes leave
            // it at whatever AddNode gave them.
            n5.MasteryNotable = true;
            // n6 and n8 carry identical mods, each 0.12 Inc CritChance over Bows, and differ only
            // in id and position. Between them sits the notable n7, which raises the same stat to
            // 0.3.
            Node n6 = Tree.AddNode("own11272", "Bows", NodeSize.Small, Branch.Wind, new Vector2(1951, -479),
            new List<Mod>{new Mod(Stat.CritChance, 0.12f)
            {Form = Form.Inc, Overs = new Subject[]{Subject.Bows}}});
            n6.Extra = null;
            n6.Icon = "v2:bow";
            n6.Category = "Bows";
            n6.TopicTerms = new List<string>{"Bows", "Луки", "bow", "with bows"};
            // Falcon's Eye keeps both of its mods limited to Bows. Unlike n1, its CritDamagePct of
            // 0.2 is Flat with an Overs restriction rather than unrestricted.
            Node n7 = Tree.AddNode("own11273", "Falcon's Eye", NodeSize.Notable, Branch.Wind, new Vector2(1940, -381),
            new List<Mod>{new Mod(Stat.CritChance, 0.3f)
            {Form = Form.Inc, Overs = new Subject[]{Subject.Bows}},
            new Mod(Stat.CritDamagePct, 0.2f)
            {Form = Form.Flat, Overs = new Subject[]{Subject.Bows}}});
            n7.Extra = null;
            n7.Icon = "v2:bow";
            n7.Category = "Bows";
            n7.TopicTerms = new List<string>{"Bows", "Луки", "bow", "with bows"};
            Node n8 = Tree.AddNode("own11274", "Bows", NodeSize.Small, Branch.Wind, new Vector2(1940, -300),
            new List<Mod>{new Mod(Stat.CritChance, 0.12f)
            {Form = Form.Inc, Overs = new Subject[]{Subject.Bows}}});
            n8.Extra = null;
            n8.Icon = "v2:bow";
            n8.Category = "Bows";
            n8.TopicTerms = new List<string>{"Bows", "Луки", "bow", "with bows"};
            // Twin Nocks mixes scopes. AccuracyPct at 0.1 Inc has no Overs, while its
            // AdditionalProjectileChance at 0.2 Flat is limited to Bows.
            Node n9 = Tree.AddNode("own11275", "Twin Nocks", NodeSize.Notable, Branch.Wind, new Vector2(1994, -234),
            new List<Mod>{new Mod(Stat.AccuracyPct, 0.1f)
            {Form = Form.Inc},
            new Mod(Stat.AdditionalProjectileChance, 0.2f)
            {Form = Form.Flat, Overs = new Subject[]{Subject.Bows}}});
            n9.Extra = null;
            n9.Icon = "v2:additional-projectiles";
            n9.Category = "Bows";
            // n9 is the only node here that sets Tags. Its TopicTerms also lacks the lowercase
            // "bow" and "with bows" entries that its Bows neighbours carry.
            n9.Tags = new List<string> { "bows" };
            n9.TopicTerms = new List<string>{"Bows", "Луки"};
            // n10 repeats n5's two RangePct entries at lower values, 0.08 against 0.2 over Arrow
            // and Bolt and 0.04 against 0.1 over Falloff. It has no projectile-chance mod.
            Node n10 = Tree.AddNode("own11276", "Bows", NodeSize.Small, Branch.Wind, new Vector2(2037, -648),
            new List<Mod>{new Mod(Stat.RangePct, 0.08f)
            {Form = Form.Inc, Overs = new Subject[]{Subject.Arrow, Subject.Bolt}},
            new Mod(Stat.RangePct, 0.04f)
            {Form = Form.Inc, Overs = new Subject[]{Subject.Falloff}}});
            n10.Extra = null;
            n10.Icon = "v2:bow";
            n10.Category = "Bows";
            n10.TopicTerms = new List<string>{"Bows", "Луки", "arrow", "bolt"};
            // The (Stat, float) tuple overload gives only a stat and a value, with no Form or
            // Overs. n11 to n14 are four identical EvasionRatingPct 0.03 nodes that differ only in
            // id and position.
            Node n11 = Tree.AddNode("own11277", "Passive Evasion", NodeSize.Small, Branch.Wind, new Vector2(2305, -1065),
            new (Stat, float)[]{new(Stat.EvasionRatingPct, 0.03f)});
            n11.Extra = null;
            n11.Icon = "v2:evasion";
            n11.Category = "Evasion";
            n11.TopicTerms = new List<string>{"Evasion", "Уклонение"};
            Node n12 = Tree.AddNode("own11278", "Passive Evasion", NodeSize.Small, Branch.Wind, new Vector2(2384, -1049),
            new (Stat, float)[]{new(Stat.EvasionRatingPct, 0.03f)});
            n12.Extra = null;
            n12.Icon = "v2:evasion";
            n12.Category = "Evasion";
            n12.TopicTerms = new List<string>{"Evasion", "Уклонение"};
            Node n13 = Tree.AddNode("own11279", "Passive Evasion", NodeSize.Small, Branch.Wind, new Vector2(2430, -929),
            new (Stat, float)[]{new(Stat.EvasionRatingPct, 0.03f)});
            n13.Extra = null;
            n13.Icon = "v2:evasion";
            n13.Category = "Evasion";
            n13.TopicTerms = new List<string>{"Evasion", "Уклонение"};
            Node n14 = Tree.AddNode("own11280", "Passive Evasion", NodeSize.Small, Branch.Wind, new Vector2(2402, -854),
            new (Stat, float)[]{new(Stat.EvasionRatingPct, 0.03f)});
            n14.Extra = null;
            n14.Icon = "v2:evasion";
            n14.Category = "Evasion";
            n14.TopicTerms = new List<string>{"Evasion", "Уклонение"};
            // Eight Projectile Paths small nodes, n15 to n20 plus n23 and n24, each use the tuple
            // form with ProjectileSpeedPct 0.04. They surround the notables n21 and n22, which are
            // placed among them in the call order.
            Node n15 = Tree.AddNode("own11281", "Projectile Paths", NodeSize.Small, Branch.Wind, new Vector2(2409, -3340),
            new (Stat, float)[]{new(Stat.ProjectileSpeedPct, 0.04f)});
            n15.Extra = null;
            n15.Icon = "v2:projectiles";
            n15.Category = "Projectiles";
            n15.TopicTerms = new List<string>{"Projectiles", "Снаряды"};
            Node n16 = Tree.AddNode("own11282", "Projectile Paths", NodeSize.Small, Branch.Wind, new Vector2(2519, -3364),
            new (Stat, float)[]{new(Stat.ProjectileSpeedPct, 0.04f)});
            n16.Extra = null;
            n16.Icon = "v2:projectiles";
            n16.Category = "Projectiles";
            n16.TopicTerms = new List<string>{"Projectiles", "Снаряды"};
            Node n17 = Tree.AddNode("own11283", "Projectile Paths", NodeSize.Small, Branch.Wind, new Vector2(2613, -3272),
            new (Stat, float)[]{new(Stat.ProjectileSpeedPct, 0.04f)});
            n17.Extra = null;
            n17.Icon = "v2:projectiles";
            n17.Category = "Projectiles";
            n17.TopicTerms = new List<string>{"Projectiles", "Снаряды"};
            Node n18 = Tree.AddNode("own11284", "Projectile Paths", NodeSize.Small, Branch.Wind, new Vector2(2594, -3043),
            new (Stat, float)[]{new(Stat.ProjectileSpeedPct, 0.04f)});
            n18.Extra = null;
            n18.Icon = "v2:projectiles";
            n18.Category = "Projectiles";
            n18.TopicTerms = new List<string>{"Projectiles", "Снаряды"};
            Node n19 = Tree.AddNode("own11285", "Projectile Paths", NodeSize.Small, Branch.Wind, new Vector2(2711, -3180),
            new (Stat, float)[]{new(Stat.ProjectileSpeedPct, 0.04f)});
            n19.Extra = null;
            n19.Icon = "v2:projectiles";
            n19.Category = "Projectiles";
            n19.TopicTerms = new List<string>{"Projectiles", "Снаряды"};
            Node n20 = Tree.AddNode("own11286", "Projectile Paths", NodeSize.Small, Branch.Wind, new Vector2(2688, -3082),
            new (Stat, float)[]{new(Stat.ProjectileSpeedPct, 0.04f)});
            n20.Extra = null;
            n20.Icon = "v2:projectiles";
            n20.Category = "Projectiles";
            n20.TopicTerms = new List<string>{"Projectiles", "Снаряды"};
            // The first Mod has no initializer, so its Form and Overs are whatever the Mod
            // constructor sets. The second Mod is ModifierTransferPct at 0.5 Flat, whose Overs
            // array combines Self, ProjectileSpeedBonuses, DamageBonuses and Projectile. How these
            // four subjects combine is decided wherever Overs is read.
            Node n21 = Tree.AddNode("own11287", "Fair Wind", NodeSize.Notable, Branch.Wind, new Vector2(2618, -3144),
            new List<Mod>{new Mod(Stat.ProjectileSpeedPct, 0.1f),
            new Mod(Stat.ModifierTransferPct, 0.5f)
            {Form = Form.Flat, Overs = new Subject[]{Subject.Self,
            Subject.ProjectileSpeedBonuses,
            Subject.DamageBonuses,
            Subject.Projectile}}});
            n21.Extra = null;
            n21.Icon = "v2:projectiles";
            n21.Category = "Projectiles";
            n21.TopicTerms = new List<string>{"Projectiles", "Снаряды"};
            // True Flight scopes ProjectileSpeedPct explicitly, at 0.2 Inc over Projectile. It
            // adds "projectile" and "with projectiles" to its TopicTerms, which the 0.04 small
            // nodes around it do not carry.
            Node n22 = Tree.AddNode("own11288", "True Flight", NodeSize.Notable, Branch.Wind, new Vector2(2475, -3277),
            new List<Mod>{new Mod(Stat.ProjectileSpeedPct, 0.2f)
            {Form = Form.Inc, Overs = new Subject[]{Subject.Projectile}}});
            n22.Extra = null;
            n22.Icon = "v2:projectiles";
            n22.Category = "Projectiles";
            n22.TopicTerms = new List<string>{"Projectiles", "Снаряды", "projectile", "with projectiles"};
            Node n23 = Tree.AddNode("own11289", "Projectile Paths", NodeSize.Small, Branch.Wind, new Vector2(2394, -3222),
            new (Stat, float)[]{new(Stat.ProjectileSpeedPct, 0.04f)});
            n23.Extra = null;
            n23.Icon = "v2:projectiles";
            n23.Category = "Projectiles";
            n23.TopicTerms = new List<string>{"Projectiles", "Снаряды"};
            Node n24 = Tree.AddNode("own11290", "Projectile Paths", NodeSize.Small, Branch.Wind, new Vector2(2496, -3143),
            new (Stat, float)[]{new(Stat.ProjectileSpeedPct, 0.04f)});
            n24.Extra = null;
            n24.Icon = "v2:projectiles";
            n24.Category = "Projectiles";
            n24.TopicTerms = new List<string>{"Projectiles", "Снаряды"};
            // CostPct uses negative values with Form.Inc, -0.04 on each of the three Fists small
            // nodes and -0.1 on the notable n28. All four are limited to Fists.
            Node n25 = Tree.AddNode("own11291", "Fists and Unarmed", NodeSize.Small, Branch.Wind, new Vector2(2705, -2826),
            new List<Mod>{new Mod(Stat.CostPct, -0.04f)
            {Form = Form.Inc, Overs = new Subject[]{Subject.Fists}}});
            n25.Extra = null;
            n25.Icon = "v2:fists";
            n25.Category = "Fists";
            n25.TopicTerms = new List<string>{"Fists", "Кулаки", "unarmed", "with fists"};
            Node n26 = Tree.AddNode("own11292", "Fists and Unarmed", NodeSize.Small, Branch.Wind, new Vector2(2760, -2904),
            new List<Mod>{new Mod(Stat.CostPct, -0.04f)
            {Form = Form.Inc, Overs = new Subject[]{Subject.Fists}}});
            n26.Extra = null;
            n26.Icon = "v2:fists";
            n26.Category = "Fists";
            n26.TopicTerms = new List<string>{"Fists", "Кулаки", "unarmed", "with fists"};
            Node n27 = Tree.AddNode("own11293", "Fists and Unarmed", NodeSize.Small, Branch.Wind, new Vector2(2843, -2886),
            new List<Mod>{new Mod(Stat.CostPct, -0.04f)
            {Form = Form.Inc, Overs = new Subject[]{Subject.Fists}}});
            n27.Extra = null;
            n27.Icon = "v2:fists";
            n27.Category = "Fists";
            n27.TopicTerms = new List<string>{"Fists", "Кулаки", "unarmed", "with fists"};
            Node n28 = Tree.AddNode("own11294", "Brawler's Breath", NodeSize.Notable, Branch.Wind, new Vector2(2789, -2824),
            new List<Mod>{new Mod(Stat.CostPct, -0.1f)
            {Form = Form.Inc, Overs = new Subject[]{Subject.Fists}}});
            n28.Extra = null;
            n28.Icon = "v2:fists";
            n28.Category = "Fists";
            n28.TopicTerms = new List<string>{"Fists", "Кулаки", "unarmed", "with fists"};
            // From n29 to n40, each node's display name is a different own-prefixed id rather than
            // its own id. They pass empty stat arrays and leave Icon and Category null, so size,
            // position and, for n31, MasteryNotable are their only distinguishing data.
            Node n29 = Tree.AddNode("own11295", "own10768", NodeSize.Notable, Branch.Wind, new Vector2(3090, -2512),
            System.Array.Empty<(Stat, float)>());
            n29.Extra = null;
            n29.Icon = null;
            n29.Category = null;
            Node n30 = Tree.AddNode("own11296", "own10774", NodeSize.Small, Branch.Wind, new Vector2(3139, -2458),
            System.Array.Empty<(Stat, float)>());
            n30.Extra = null;
            n30.Icon = null;
            n30.Category = null;
            Node n31 = Tree.AddNode("own11297", "own10780", NodeSize.Notable, Branch.Wind, new Vector2(3219, -2357),
            System.Array.Empty<(Stat, float)>());
            n31.Extra = null;
            n31.Icon = null;
            n31.Category = null;
            // n31 is marked MasteryNotable even though it has no mods, icon or category.
            n31.MasteryNotable = true;
            Node n32 = Tree.AddNode("own11298", "own10792", NodeSize.Small, Branch.Wind, new Vector2(3280, -2423),
            System.Array.Empty<(Stat, float)>());
            n32.Extra = null;
            n32.Icon = null;
            n32.Category = null;
            Node n33 = Tree.AddNode("own11299", "own10798", NodeSize.Small, Branch.Wind, new Vector2(3045, -2432),
            System.Array.Empty<(Stat, float)>());
            n33.Extra = null;
            n33.Icon = null;
            n33.Category = null;
            Node n34 = Tree.AddNode("own11300", "own10804", NodeSize.Small, Branch.Wind, new Vector2(3145, -2307),
            System.Array.Empty<(Stat, float)>());
            n34.Extra = null;
            n34.Icon = null;
            n34.Category = null;
            Node n35 = Tree.AddNode("own11301", "own10810", NodeSize.Small, Branch.Wind, new Vector2(3298, -2256),
            System.Array.Empty<(Stat, float)>());
            n35.Extra = null;
            n35.Icon = null;
            n35.Category = null;
            Node n36 = Tree.AddNode("own11302", "own10786", NodeSize.Small, Branch.Wind, new Vector2(3183, -2553),
            System.Array.Empty<(Stat, float)>());
            n36.Extra = null;
            n36.Icon = null;
            n36.Category = null;
            Node n37 = Tree.AddNode("own11303", "own10828", NodeSize.Small, Branch.Wind, new Vector2(3393, -2279),
            System.Array.Empty<(Stat, float)>());
            n37.Extra = null;
            n37.Icon = null;
            n37.Category = null;
            // n38 is the third Notable-size node in this unnamed group, after n29 and n31. It does
            // not set MasteryNotable.
            Node n38 = Tree.AddNode("own11304", "own10816", NodeSize.Notable, Branch.Wind, new Vector2(3340, -2205),
            System.Array.Empty<(Stat, float)>());
            n38.Extra = null;
            n38.Icon = null;
            n38.Category = null;
            Node n39 = Tree.AddNode("own11305", "own10822", NodeSize.Small, Branch.Wind, new Vector2(3257, -2162),
            System.Array.Empty<(Stat, float)>());
            n39.Extra = null;
            n39.Icon = null;
            n39.Category = null;
            // n40 lies at (3710, -1206), well away from n29 to n39, which fall between x 3045 and
            // 3393 and y -2162 and -2553. Like them, it has no mods, icon or category.
            Node n40 = Tree.AddNode("own11306", "own10885", NodeSize.Small, Branch.Wind, new Vector2(3710, -1206),
            System.Array.Empty<(Stat, float)>());
            n40.Extra = null;
            n40.Icon = null;
            n40.Category = null;
        }
    }
}
