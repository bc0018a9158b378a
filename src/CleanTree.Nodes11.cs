/*
 * Registers a fixed batch of passive-tree nodes and sets display and search fields on each one.
 * Every block calls Tree.AddNode with an id, a name, a NodeSize, a Branch, a 2D position and, for
 * most nodes, modifiers. It then sets Extra, Icon, Category and, for most nodes, TopicTerms on the
 * node it gets back. Modifiers come in two forms: a List<Mod> whose entries can carry Overs
 * subjects, Gates or a Form, or bare (Stat, value) tuples that set none of these. Most positions
 * come in pairs mirrored across x = 0, such as (-888, -768) and (888, -768).
 */
using System.Collections.Generic;
using UnityEngine;
namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// Takes no input and returns nothing, so all of its effect goes through Tree. Each node sits
    /// in its own brace block, which lets the local n_ be declared again for every node without a
    /// name clash. Ids run in ascending order through the method.
    /// </summary>
    private static void Nodes11()
    {
        { var n_ = Tree.AddNode("own9621",
                "Melee damage",
                NodeSize.Small,
                Branch.War,
                new Vector2(-888f, -768f),
                new List<Mod>{new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.Melee} }});
        // Every node in this method sets Extra to null explicitly. The single Mod is limited by
        // Overs to Subject.Melee, so this 0.06 DamagePct is tied to that subject rather than left
        // open as a tuple modifier would be.
        n_.Extra = null;
        n_.Icon = "v2:melee";
        n_.Category = "Melee";
        // In the nodes with v2: icons, the first TopicTerms entry matches Category exactly. It is
        // followed by a Russian counterpart and then lowercase phrases such as "in melee" that
        // echo the Overs subject.
        n_.TopicTerms = new List<string>{"Melee","Ближний бой","melee","in melee"};}
        
        { var n_ = Tree.AddNode("own9622",
                "Projectile damage",
                NodeSize.Small,
                Branch.Haste,
                new Vector2(190f, -1100f),
                new List<Mod>{new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.Projectile} }});
        // The Haste node at (190, -1100) mirrors own9628, the Haste ailment node at (-190, -1100).
        // Same y, opposite x.
        n_.Extra = null;
        n_.Icon = "v2:projectiles";
        n_.Category = "Projectiles";
        n_.TopicTerms = new List<string>{"Projectiles","Снаряды","projectile","with projectiles"};}
        
        { var n_ = Tree.AddNode("own9623",
                "Projectile damage",
                NodeSize.Small,
                Branch.Wind,
                new Vector2(1109f, -385f),
                new List<Mod>{new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.Projectile} }});
        // This Wind node at (1109, -385) mirrors the War stagger node own9627 at (-1109, -385).
        n_.Extra = null;
        n_.Icon = "v2:projectiles";
        n_.Category = "Projectiles";
        n_.TopicTerms = new List<string>{"Projectiles","Снаряды","projectile","with projectiles"};}
        
        { var n_ = Tree.AddNode("own9624",
                "Elemental build-up",
                NodeSize.Small,
                Branch.Cold,
                new Vector2(858f, 715f),
                new List<Mod>{new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new Subject[] { Subject.Ailment} }, new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.Elemental} }});
        // Two modifiers: ailment build-up of 0.16 limited to Subject.Ailment, and DamagePct of
        // 0.06 limited to Subject.Elemental. The "elemental" topic term is added only in nodes
        // that carry that second modifier.
        n_.Extra = null;
        n_.Icon = "v2:general-ailments";
        n_.Category = "Ailments";
        // Searches for "elemental" reach this node as well as the plain ailment nodes' terms.
        n_.TopicTerms = new List<string>{"Ailments","Недуги","ailment","недуг","elemental"};}
        
        { var n_ = Tree.AddNode("own9625",
                "Ailment build-up",
                NodeSize.Small,
                Branch.Negotiation,
                new Vector2(-221f, 1153f),
                new List<Mod>{new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new Subject[] { Subject.Ailment} }});
        // Mirrors own9631 across x = 0: (-221, 1153) here and (221, 1153) there.
        n_.Extra = null;
        n_.Icon = "v2:general-ailments";
        n_.Category = "Ailments";
        n_.TopicTerms = new List<string>{"Ailments","Недуги","ailment","недуг"};}
        
        { var n_ = Tree.AddNode("own9626",
                "Vital Force",
                NodeSize.Small,
                Branch.Steel,
                new Vector2(-1048f, 385f),
                (Stat.HealthRegenPct, 0.06f), (Stat.DamagePct, 0.08f));
        // This node uses the tuple form of AddNode, so neither HealthRegenPct nor DamagePct has an
        // Overs list or Gates in this code. Compare own9626 with the Minion-limited modifiers of
        // own9632.
        n_.Extra = null;
        n_.Icon = "v2:health";
        n_.Category = "Health";
        n_.TopicTerms = new List<string>{"Health","Здоровье"};}
        
        { var n_ = Tree.AddNode("own9627",
                "Stagger resistance",
                NodeSize.Small,
                Branch.War,
                new Vector2(-1109f, -385f),
                (Stat.StaggerResistPct, 0.04f));
        // A single tuple modifier of 0.04. The larger War node own9639 grants five times this
        // value, not the 2.5 ratio most pairs in this file show.
        n_.Extra = null;
        n_.Icon = "v2:stagger-res";
        n_.Category = "Stagger Resistance";
        n_.TopicTerms = new List<string>{"Stagger Resistance","Сопротивление оглушению"};}
        
        { var n_ = Tree.AddNode("own9628",
                "Ailment build-up",
                NodeSize.Small,
                Branch.Haste,
                new Vector2(-190f, -1100f),
                new List<Mod>{new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new Subject[] { Subject.Ailment} }});
        // Same modifier as own9625, placed on Branch.Haste at (-190, -1100).
        n_.Extra = null;
        n_.Icon = "v2:general-ailments";
        n_.Category = "Ailments";
        n_.TopicTerms = new List<string>{"Ailments","Недуги","ailment","недуг"};}
        
        { var n_ = Tree.AddNode("own9629",
                "Dodge speed",
                NodeSize.Small,
                Branch.Wind,
                new Vector2(888f, -768f),
                (Stat.EvasionRatingPct, 0.03f), (Stat.DodgeSpeedPct, 0.05f));
        // Two tuple modifiers, evasion 0.03 and dodge speed 0.05. The position (888, -768) mirrors
        // the melee node own9621.
        n_.Extra = null;
        n_.Icon = "v2:dodge";
        n_.Category = "Dodge Rolls";
        n_.TopicTerms = new List<string>{"Dodge Rolls","Кувырки"};}
        
        { var n_ = Tree.AddNode("own9630",
                "Rune shield recharge",
                NodeSize.Small,
                Branch.Toil,
                new Vector2(1048f, 385f),
                (Stat.ShieldRegenPct, 0.05f));
        // Mirrors the Steel node own9626: (1048, 385) here and (-1048, 385) there.
        n_.Extra = null;
        n_.Icon = "v2:rune-shield";
        n_.Category = "Rune Shield";
        n_.TopicTerms = new List<string>{"Rune Shield","Рунный щит"};}
        
        { var n_ = Tree.AddNode("own9631",
                "Eitr and rune shield",
                NodeSize.Small,
                Branch.Eitr,
                new Vector2(221f, 1153f),
                (Stat.MaxEitrPct, 0.05f), (Stat.ShieldPct, 0.05f));
        // A composite icon key covers a node that raises two stats, MaxEitrPct and ShieldPct, each
        // by 0.05.
        n_.Extra = null;
        n_.Icon = "v2:composite-eitr-rune";
        n_.Category = "Eitr and Rune Shield";
        n_.TopicTerms = new List<string>{"Eitr and Rune Shield","Эйтр и рунный щит"};}
        
        { var n_ = Tree.AddNode("own9632",
                "Minion Vitality",
                NodeSize.Small,
                Branch.Debilitation,
                new Vector2(-858f, 715f),
                new List<Mod>{new Mod(Stat.DamagePct, 0.08f, false) { Overs = new Subject[] { Subject.Minion} }, new Mod(Stat.MaxHealthPct, 0.03f, false) { Overs = new Subject[] { Subject.Minion} }});
        // Both modifiers are limited to Subject.Minion. The position (-858, 715) mirrors the Cold
        // node own9624 at (858, 715).
        n_.Extra = null;
        n_.Icon = "v2:minions";
        n_.Category = "Minions";
        n_.TopicTerms = new List<string>{"Minions","Приспешники","minion","for minions","для приспешников"};}
        
        { var n_ = Tree.AddNode("own9633",
                "Giant-Toppler",
                NodeSize.Large,
                Branch.War,
                new Vector2(-948f, -852f),
                new List<Mod>{new Mod(Stat.DamagePct, 0.15f, false) { Overs = new Subject[] { Subject.Melee} }, new Mod(Stat.DamagePct, 0.3f, false) { Overs = new Subject[] { Subject.Melee, Subject.VsStaggered} }});
        // A Large node whose first modifier is 0.15, which is 2.5 times the 0.06 of the small
        // melee nodes. The second modifier's Overs lists both Melee and VsStaggered, and the extra
        // topic term "against staggered targets" matches it.
        n_.Extra = null;
        n_.Icon = "v2:melee";
        n_.Category = "Melee";
        n_.TopicTerms = new List<string>{"Melee","Ближний бой","melee","in melee","against staggered targets"};}
        
        { var n_ = Tree.AddNode("own9634",
                "Skyfall Volley",
                NodeSize.Large,
                Branch.Haste,
                new Vector2(240f, -1200f),
                new List<Mod>{new Mod(Stat.DamagePct, 0.15f, false) { Overs = new Subject[] { Subject.Projectile} }});
        // Large counterpart of own9622: 0.15 projectile damage against the small node's 0.06. The
        // position (240, -1200) lies further out along roughly the same direction.
        n_.Extra = null;
        n_.Icon = "v2:projectiles";
        n_.Category = "Projectiles";
        n_.TopicTerms = new List<string>{"Projectiles","Снаряды","projectile","with projectiles"};}
        
        { var n_ = Tree.AddNode("own9635",
                "Hawk's Flight",
                NodeSize.Large,
                Branch.Wind,
                new Vector2(1212f, -395f),
                new List<Mod>{new Mod(Stat.DamagePct, 0.15f, false) { Overs = new Subject[] { Subject.Projectile} }});
        // Mirrors own9634 except for its branch and position, (1212, -395). It repeats the same
        // 0.15 Projectile modifier.
        n_.Extra = null;
        n_.Icon = "v2:projectiles";
        n_.Category = "Projectiles";
        n_.TopicTerms = new List<string>{"Projectiles","Снаряды","projectile","with projectiles"};}
        
        { var n_ = Tree.AddNode("own9636",
                "Frost and Flame",
                NodeSize.Large,
                Branch.Cold,
                new Vector2(919f, 808f),
                new List<Mod>{new Mod(Stat.AilmentBuildPct, 0.4f, false) { Overs = new Subject[] { Subject.Ailment} }, new Mod(Stat.DamagePct, 0.15f, false) { Overs = new Subject[] { Subject.Elemental} }});
        // Both values are 2.5 times those of the small "Elemental build-up" node. For example,
        // 0.16 × 2.5 = 0.4 for ailment build-up and 0.06 × 2.5 = 0.15 for elemental damage.
        n_.Extra = null;
        n_.Icon = "v2:general-ailments";
        n_.Category = "Ailments";
        n_.TopicTerms = new List<string>{"Ailments","Недуги","ailment","недуг","elemental"};}
        
        { var n_ = Tree.AddNode("own9637",
                "Creeping Blight",
                NodeSize.Large,
                Branch.Negotiation,
                new Vector2(-264f, 1247f),
                new List<Mod>{new Mod(Stat.AilmentBuildPct, 0.4f, false) { Overs = new Subject[] { Subject.Ailment} }});
        // Large ailment node at (-264, 1247), with 0.4 build-up against the small node's 0.16.
        n_.Extra = null;
        n_.Icon = "v2:general-ailments";
        n_.Category = "Ailments";
        n_.TopicTerms = new List<string>{"Ailments","Недуги","ailment","недуг"};}
        
        { var n_ = Tree.AddNode("own9638",
                "Vigorous Heart",
                NodeSize.Notable,
                Branch.Steel,
                new Vector2(-1159f, 392f),
                (Stat.HealthRegenPct, 0.15f), (Stat.DamagePct, 0.2f));
        // One of three nodes here created with NodeSize.Notable rather than Large. Its 0.15 regen
        // and 0.2 damage are 2.5 times Vital Force's 0.06 and 0.08.
        n_.Extra = null;
        n_.Icon = "v2:health";
        n_.Category = "Health";
        n_.TopicTerms = new List<string>{"Health","Здоровье"};}
        
        { var n_ = Tree.AddNode("own9639",
                "Wanderer's Footing",
                NodeSize.Large,
                Branch.War,
                new Vector2(-1212f, -395f),
                new List<Mod>{new Mod(Stat.StaggerResistPct, 0.2f, false) { }, new Mod(Stat.HealthRegenPct, 0.1875f, false) { Gates = new Gate[] { new Gate(Condition.Moving, 0f)} }});
        // The stagger modifier has an empty initializer, so it has no Overs or Gates. The regen
        // modifier of 0.1875 has one Gate on Condition.Moving, and the topic term "while moving"
        // reflects that gate.
        n_.Extra = null;
        n_.Icon = "v2:stagger-res";
        n_.Category = "Stagger Resistance";
        n_.TopicTerms = new List<string>{"Stagger Resistance","Сопротивление оглушению","while moving"};}
        
        { var n_ = Tree.AddNode("own9640",
                "Lingering Rot",
                NodeSize.Large,
                Branch.Haste,
                new Vector2(-240f, -1200f),
                new List<Mod>{new Mod(Stat.AilmentBuildPct, 0.4f, false) { Overs = new Subject[] { Subject.Ailment} }});
        // Large ailment node on Haste, at (-240, -1200), mirroring own9634 at (240, -1200).
        n_.Extra = null;
        n_.Icon = "v2:general-ailments";
        n_.Category = "Ailments";
        n_.TopicTerms = new List<string>{"Ailments","Недуги","ailment","недуг"};}
        
        { var n_ = Tree.AddNode("own9641",
                "Wind Dancer",
                NodeSize.Large,
                Branch.Wind,
                new Vector2(948f, -852f),
                new List<Mod>{new Mod(Stat.EvasionRatingPct, 0.075f, false) { }, new Mod(Stat.DodgeSpeedPct, 0.125f, false) { }, new Mod(Stat.CostPct, -0.05f, false) { Overs = new Subject[] { Subject.Dodge} }});
        // The 0.075 evasion and 0.125 dodge speed are 2.5 times the small dodge node's 0.03 and
        // 0.05. CostPct is negative, -0.05, and limited to Subject.Dodge, which is why "when
        // dodging" is a topic term.
        n_.Extra = null;
        n_.Icon = "v2:dodge";
        n_.Category = "Dodge Rolls";
        n_.TopicTerms = new List<string>{"Dodge Rolls","Кувырки","dodge","when dodging"};}
        
        { var n_ = Tree.AddNode("own9642",
                "Renewing Rune",
                NodeSize.Notable,
                Branch.Toil,
                new Vector2(1159f, 392f),
                (Stat.ShieldRegenPct, 0.125f), (Stat.ShieldDelayPct, -0.125f));
        // Notable node with a 0.125 regen, 2.5 times the small node's 0.05. It is paired with a
        // negative ShieldDelayPct of -0.125, given as a tuple and so carrying no subject.
        n_.Extra = null;
        n_.Icon = "v2:rune-shield";
        n_.Category = "Rune Shield";
        n_.TopicTerms = new List<string>{"Rune Shield","Рунный щит"};}
        
        { var n_ = Tree.AddNode("own9643",
                "Eitr Bulwark",
                NodeSize.Notable,
                Branch.Eitr,
                new Vector2(264f, 1247f),
                (Stat.MaxEitrPct, 0.125f), (Stat.ShieldPct, 0.125f));
        // Notable node mirroring own9638 across x = 0, at (264, 1247). Both stats are 2.5 times
        // the small node's 0.05.
        n_.Extra = null;
        n_.Icon = "v2:composite-eitr-rune";
        n_.Category = "Eitr and Rune Shield";
        n_.TopicTerms = new List<string>{"Eitr and Rune Shield","Эйтр и рунный щит"};}
        
        { var n_ = Tree.AddNode("own9644",
                "Pact of the Host",
                NodeSize.Large,
                Branch.Debilitation,
                new Vector2(-919f, 808f),
                new List<Mod>{new Mod(Stat.DamagePct, 0.2f, false) { Overs = new Subject[] { Subject.Minion} }, new Mod(Stat.MaxHealthPct, 0.075f, false) { Overs = new Subject[] { Subject.Minion} }});
        // Minion damage 0.2 and health 0.075 are 2.5 times Minion Vitality's 0.08 and 0.03. Both
        // remain limited to Subject.Minion.
        n_.Extra = null;
        n_.Icon = "v2:minions";
        n_.Category = "Minions";
        n_.TopicTerms = new List<string>{"Minions","Приспешники","minion","for minions","для приспешников"};}
        
        { var n_ = Tree.AddNode("own9645",
                "Melee damage",
                NodeSize.Small,
                Branch.War,
                new Vector2(-1056f, -876f),
                new List<Mod>{new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.Melee} }});
        // From here the small nodes repeat earlier definitions at positions further from the
        // origin. This one matches own9621 but sits at (-1056, -876) instead of (-888, -768).
        n_.Extra = null;
        n_.Icon = "v2:melee";
        n_.Category = "Melee";
        n_.TopicTerms = new List<string>{"Melee","Ближний бой","melee","in melee"};}
        
        { var n_ = Tree.AddNode("own9646",
                "Projectile damage",
                NodeSize.Small,
                Branch.Haste,
                new Vector2(220f, -1280f),
                new List<Mod>{new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.Projectile} }});
        // Repeats own9622 at (220, -1280).
        n_.Extra = null;
        n_.Icon = "v2:projectiles";
        n_.Category = "Projectiles";
        n_.TopicTerms = new List<string>{"Projectiles","Снаряды","projectile","with projectiles"};}
        
        { var n_ = Tree.AddNode("own9647",
                "Projectile damage",
                NodeSize.Small,
                Branch.Wind,
                new Vector2(1287f, -477f),
                new List<Mod>{new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.Projectile} }});
        // Repeats own9623 at (1287, -477), mirroring own9651 at (-1287, -477).
        n_.Extra = null;
        n_.Icon = "v2:projectiles";
        n_.Category = "Projectiles";
        n_.TopicTerms = new List<string>{"Projectiles","Снаряды","projectile","with projectiles"};}
        
        { var n_ = Tree.AddNode("own9648",
                "Elemental build-up",
                NodeSize.Small,
                Branch.Cold,
                new Vector2(999f, 831f),
                new List<Mod>{new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new Subject[] { Subject.Ailment} }, new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.Elemental} }});
        // Repeats own9624's two modifiers at (999, 831), mirroring own9656.
        n_.Extra = null;
        n_.Icon = "v2:general-ailments";
        n_.Category = "Ailments";
        n_.TopicTerms = new List<string>{"Ailments","Недуги","ailment","недуг","elemental"};}
        
        { var n_ = Tree.AddNode("own9649",
                "Ailment build-up",
                NodeSize.Small,
                Branch.Negotiation,
                new Vector2(-231f, 1353f),
                new List<Mod>{new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new Subject[] { Subject.Ailment} }});
        // Repeats own9625 at (-231, 1353), mirroring own9655 at (231, 1353).
        n_.Extra = null;
        n_.Icon = "v2:general-ailments";
        n_.Category = "Ailments";
        n_.TopicTerms = new List<string>{"Ailments","Недуги","ailment","недуг"};}
        
        { var n_ = Tree.AddNode("own9650",
                "Vital Force",
                NodeSize.Small,
                Branch.Steel,
                new Vector2(-1219f, 449f),
                (Stat.HealthRegenPct, 0.06f), (Stat.DamagePct, 0.08f));
        // Repeats the tuple-based Vital Force of own9626 at (-1219, 449).
        n_.Extra = null;
        n_.Icon = "v2:health";
        n_.Category = "Health";
        n_.TopicTerms = new List<string>{"Health","Здоровье"};}
        
        { var n_ = Tree.AddNode("own9651",
                "Stagger resistance",
                NodeSize.Small,
                Branch.War,
                new Vector2(-1287f, -477f),
                (Stat.StaggerResistPct, 0.04f));
        // Repeats own9627 with the same 0.04 value.
        n_.Extra = null;
        n_.Icon = "v2:stagger-res";
        n_.Category = "Stagger Resistance";
        n_.TopicTerms = new List<string>{"Stagger Resistance","Сопротивление оглушению"};}
        
        { var n_ = Tree.AddNode("own9652",
                "Ailment build-up",
                NodeSize.Small,
                Branch.Haste,
                new Vector2(-220f, -1280f),
                new List<Mod>{new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new Subject[] { Subject.Ailment} }});
        // Repeats own9628 at (-220, -1280), mirroring own9646.
        n_.Extra = null;
        n_.Icon = "v2:general-ailments";
        n_.Category = "Ailments";
        n_.TopicTerms = new List<string>{"Ailments","Недуги","ailment","недуг"};}
        
        { var n_ = Tree.AddNode("own9653",
                "Dodge speed",
                NodeSize.Small,
                Branch.Wind,
                new Vector2(1056f, -876f),
                (Stat.EvasionRatingPct, 0.03f), (Stat.DodgeSpeedPct, 0.05f));
        // Repeats own9629 at (1056, -876), mirroring own9645.
        n_.Extra = null;
        n_.Icon = "v2:dodge";
        n_.Category = "Dodge Rolls";
        n_.TopicTerms = new List<string>{"Dodge Rolls","Кувырки"};}
        
        { var n_ = Tree.AddNode("own9654",
                "Rune shield recharge",
                NodeSize.Small,
                Branch.Toil,
                new Vector2(1219f, 449f),
                (Stat.ShieldRegenPct, 0.05f));
        // Repeats own9630 at (1219, 449), mirroring own9650.
        n_.Extra = null;
        n_.Icon = "v2:rune-shield";
        n_.Category = "Rune Shield";
        n_.TopicTerms = new List<string>{"Rune Shield","Рунный щит"};}
        
        { var n_ = Tree.AddNode("own9655",
                "Eitr and rune shield",
                NodeSize.Small,
                Branch.Eitr,
                new Vector2(231f, 1353f),
                (Stat.MaxEitrPct, 0.05f), (Stat.ShieldPct, 0.05f));
        // Repeats own9631 with the same 0.05 pair.
        n_.Extra = null;
        n_.Icon = "v2:composite-eitr-rune";
        n_.Category = "Eitr and Rune Shield";
        n_.TopicTerms = new List<string>{"Eitr and Rune Shield","Эйтр и рунный щит"};}
        
        { var n_ = Tree.AddNode("own9656",
                "Minion Vitality",
                NodeSize.Small,
                Branch.Debilitation,
                new Vector2(-999f, 831f),
                new List<Mod>{new Mod(Stat.DamagePct, 0.08f, false) { Overs = new Subject[] { Subject.Minion} }, new Mod(Stat.MaxHealthPct, 0.03f, false) { Overs = new Subject[] { Subject.Minion} }});
        // Repeats own9632's Minion-limited pair at (-999, 831).
        n_.Extra = null;
        n_.Icon = "v2:minions";
        n_.Category = "Minions";
        n_.TopicTerms = new List<string>{"Minions","Приспешники","minion","for minions","для приспешников"};}
        
        { var n_ = Tree.AddNode("own9657",
                "Armour Effectiveness",
                NodeSize.Small,
                Branch.War,
                new Vector2(-912f, -1092f),
                new List<Mod>{new Mod(Stat.EffectivenessPct, 0.02f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.ItemArmour} }});
        // This is the only modifier in this method that sets Form, here Form.Inc, and its Overs
        // subject is ItemArmour. Its icon key has no v2: prefix, and its TopicTerms neither start
        // with the Category text nor include a Russian entry.
        n_.Extra = null;
        n_.Icon = "armor";
        n_.Category = "Armour";
        n_.TopicTerms = new List<string>{"armour","defense"};}
        
        { var n_ = Tree.AddNode("own9659",
                "",
                NodeSize.Small,
                Branch.Wind,
                new Vector2(1402f, -244f));
        // This node and the two after it get a blank name, no modifiers, a null Icon and a blank
        // Category, and no TopicTerms are assigned. Its position (1402, -244) mirrors own9663 at
        // (-1402, -244).
        n_.Extra = null;
        n_.Icon = null;
        n_.Category = "";}
        
        { var n_ = Tree.AddNode("own9661",
                "",
                NodeSize.Small,
                Branch.Eitr,
                new Vector2(-490f, 1336f));
        // Same blank setup as own9659, placed on Branch.Eitr at (-490, 1336).
        n_.Extra = null;
        n_.Icon = null;
        n_.Category = "";}
        
        { var n_ = Tree.AddNode("own9663",
                "",
                NodeSize.Small,
                Branch.War,
                new Vector2(-1402f, -244f));
        // Blank node on Branch.War at (-1402, -244), mirroring the Wind node own9659.
        n_.Extra = null;
        n_.Icon = null;
        n_.Category = "";}
    }
}
