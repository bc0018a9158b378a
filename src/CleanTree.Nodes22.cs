/*
 * Builds one batch of passive-tree nodes by calling Tree.AddNode once per node and then writing
 * display and search fields onto the Node it returns. Every block follows the same order: build
 * the mod list, add the node, then set Extra, Icon, Category, optional Tags and TopicTerms, and
 * for some notables the mastery fields and a list of NodeOption choices. All results land in Tree.
 * The locals are only handles. Positions mostly come in mirrored pairs: War nodes at negative x
 * face Wind nodes at the same positive x, and Magic nodes sit at positive y, split left and right
 * of x = 0.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no input and returns nothing. Its only effects are the AddNode calls and the
        /// property writes on the nodes those calls return, so the order of blocks matters only
        /// through whatever order Tree keeps.
        /// </summary>
        private static void Nodes22()
        {
            // AddNode(id, name, size, branch, position, mods) opens a node block.
            const string Id1 = "own10191";
            const string Name1 = "Circle of Broken Earth";
            const int Size1 = 2; // (NodeSize)2 = Notable
            const int Branch1 = 9; // (Branch)9 = War
            // (-1750, -1060) is the x-mirror of Bowstring Song at (1750, -1060), a War notable
            // facing a Wind notable.
            Vector2 Pos1 = new Vector2(-1750f, -1060f);
            // Only the knockback mod carries a gate: Gate.On with Trigger.Stagger, 3f and
            // Subject.Slam. The area mod has no gate. Both are limited to Subject.Slam through
            // Overs, which is why "on stagger" and "with slams" appear in the topic terms.
            List<Mod> Mods1 = new List<Mod>
            {
                new Mod(Stat.KnockbackPct, 0.15f, false) { Form = Form.Inc, Gates = new[] { Gate.On(Trigger.Stagger, 3f, Subject.Slam) }, Overs = new[] { Subject.Slam } },
                new Mod(Stat.AreaPct, 0.1f, false) { Form = Form.Inc, Overs = new[] { Subject.Slam } },
            };
            // AddNode takes only id, name, size, branch, position and mods. Every other field is
            // written afterwards on the returned Node, so these writes must follow the call and
            // target that same object.
            Node Node1 = Tree.AddNode(Id1, Name1, (NodeSize)Size1, (Branch)Branch1, Pos1, Mods1);
            Node1.Extra = null;
            Node1.Icon = "v2:slam";
            Node1.Category = "Slams";
            // TopicTerms hold the English category, its Russian form, and lowercase keywords.
            // Across this method the extra phrases follow the mods: "on stagger" here matches the
            // Stagger gate, just as "on kill" later appears only where a Kill gate exists.
            Node1.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams", "on stagger" };

            const string Id2 = "own10192";
            const string Name2 = "Knuckle Dance";
            const int Size2 = 2; // (NodeSize)2 = Notable
            const int Branch2 = 12; // (Branch)12 = Wind
            // (1793, -986) mirrors Clear the Way at (-1793, -986).
            Vector2 Pos2 = new Vector2(1793f, -986f);
            // The attack speed mod leaves Form at whatever Mod sets by default. The buildup mod
            // sets Form.Inc and lists two subjects in Overs, Fists and Staggering, which is why
            // "stagger" appears in the topic terms.
            List<Mod> Mods2 = new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.05f, false) { Overs = new[] { Subject.Fists } },
                new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = new[] { Subject.Fists, Subject.Staggering } },
            };
            Node Node2 = Tree.AddNode(Id2, Name2, (NodeSize)Size2, (Branch)Branch2, Pos2, Mods2);
            Node2.Extra = null;
            Node2.Icon = "v2:fists";
            Node2.Category = "Fists";
            Node2.TopicTerms = new List<string> { "Fists", "Кулаки", "unarmed", "with fists", "stagger" };

            const string Id3 = "own10193";
            const string Name3 = "Hungry Flame";
            const int Size3 = 2; // (NodeSize)2 = Notable
            const int Branch3 = 13; // (Branch)13 = Magic
            // (-43, 2046) mirrors Broad Inscription at (43, 2046), just left of the Magic centre
            // line.
            Vector2 Pos3 = new Vector2(-43f, 2046f);
            List<Mod> Mods3 = new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.15f, false) { Overs = new[] { Subject.Fire } },
            };
            Node Node3 = Tree.AddNode(Id3, Name3, (NodeSize)Size3, (Branch)Branch3, Pos3, Mods3);
            Node3.Extra = null;
            Node3.Icon = "v2:fire";
            Node3.Category = "Fire and Burning";
            // Tags is assigned only on some nodes in this method. The rest leave it at whatever
            // Node holds by default.
            Node3.Tags = new List<string> { "fire", "damage" };
            Node3.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "fire" };

            // This AddNode overload takes a single (Stat, float) tuple instead of a List<Mod>. It
            // gives a one-mod node without building a Mod, so Form, Gates and Overs cannot be set
            // this way.
            Node Node4 = Tree.AddNode("own10194", "Clear the Way", NodeSize.Notable, Branch.War, new Vector2(-1793f, -986f), (Stat.KnockbackPct, 0.1f));
            Node4.Extra = null;
            Node4.Icon = "v2:knockback";
            Node4.Category = "Knockback";
            Node4.TopicTerms = new List<string> { "Knockback", "Отталкивание" };
            // Mastery notables carry three extra pieces: the MasteryNotable flag, a MasteryId
            // string, and an Options list. The list is filled in full before it is assigned to the
            // node.
            Node4.MasteryNotable = true;
            Node4.MasteryId = "cat:pov:plan-knockback";
            List<NodeOption> Opts4 = new List<NodeOption>();
            // Each option has its own id and a mod of value 1f on a feature-style stat. Only the
            // third option sets Form, to Form.Flat. Option names mix English and Russian text.
            Opts4.Add(new NodeOption() { Name = "Knockback Wave", Id = "o1923", Icon = "v2m:plan-knockback-m-56fed205", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.KnockbackWave, 1f, false) } });
            Opts4.Add(new NodeOption() { Name = "Обратный импульс", Id = "o1924", Icon = "v2m:newtry-KnockbackInvert", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.KnockbackInvert, 1f, false) } });
            Opts4.Add(new NodeOption() { Name = "Toppling Blow", Id = "o1925", Icon = "v2m:newtry-KnockbackStagger", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.KnockbackStagger, 1f, false) { Form = Form.Flat } } });
            Node4.Options = Opts4;

            const string Id5 = "own10195";
            const string Name5 = "Bowstring Song";
            const int Size5 = 2; // (NodeSize)2 = Notable
            const int Branch5 = 12; // (Branch)12 = Wind
            Vector2 Pos5 = new Vector2(1750f, -1060f);
            // The draw speed mod alone sets From = AffixSource.Stat, Source = Stat.AttrFinesse and
            // Per = 20f, tying its 0.005 value to the AttrFinesse stat. The projectile speed mod
            // is a plain Form.Inc value limited to bows.
            List<Mod> Mods5 = new List<Mod>
            {
                new Mod(Stat.ProjectileSpeedPct, 0.1f, false) { Form = Form.Inc, Overs = new[] { Subject.Bows } },
                new Mod(Stat.DrawSpeedPct, 0.005f, false)
                {
                    Form = Form.Inc, Overs = new[] { Subject.Bows },
                    From = AffixSource.Stat, Source = Stat.AttrFinesse, Per = 20f,
                },
            };
            // Same shape as the first block. Wind branch, at (1750, -1060).
            Node Node5 = Tree.AddNode(Id5, Name5, (NodeSize)Size5, (Branch)Branch5, Pos5, Mods5);
            Node5.Extra = null;
            Node5.Icon = "v2:bow";
            Node5.Category = "Bows";
            Node5.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows" };
            Node5.MasteryNotable = true;
            // The MasteryId uses the same "cat:pov:" prefix as the other mastery ids in this
            // method. Options follow the same build-then-assign order as on Clear the Way.
            Node5.MasteryId = "cat:pov:newtry-draw";
            List<NodeOption> Opts5 = new List<NodeOption>();
            Opts5.Add(new NodeOption() { Name = "Зависнуть на тетиве", Id = "o2435", Icon = "v2m:v2-hover", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.DrawHover, 1f, false) } });
            Opts5.Add(new NodeOption() { Name = "Сохранить натяжение", Id = "o2436", Icon = "v2m:newtry-DrawStoredAim", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.DrawStoredAim, 1f, false) } });
            // Unlike the two other options, Charged Volley gives a counted Form.Flat bonus of 1
            // limited to two subjects at once, Bows and ChargedAttack. The other options each
            // switch on a single stat.
            Opts5.Add(new NodeOption() { Name = "Charged Volley", Id = "o2437", Icon = "v2m:newtry-ChargedVolley", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.ExtraProjectiles, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Bows, Subject.ChargedAttack } } } });
            Node5.Options = Opts5;

            // This block passes an inline List<Mod> to AddNode, the form used for the rest of the
            // method.
            Node Node6 = Tree.AddNode("own10196", "Broad Inscription", NodeSize.Notable, Branch.Magic, new Vector2(43f, 2046f),
                new List<Mod> { new Mod(Stat.AreaPct, 0.1f, false) { Overs = new[] { Subject.Spell } } });
            Node6.Extra = null;
            Node6.Icon = "v2:spell";
            Node6.Category = "Spells";
            Node6.TopicTerms = new List<string> { "Spells", "Заклинания", "spell", "with spells" };

            // This is the start of small-node clusters, each set around a notable added further
            // down. Small values are mostly 2.5 times smaller than the matching notable values:
            // 0.06 damage here against 0.15 on Giant's Grip, and 0.02 attack speed against 0.05.
            Node Node43 = Tree.AddNode("own10203", "Two-Handed Melee Weapons", NodeSize.Small, Branch.War, new Vector2(-1160f, -1880f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.06f, false) { Form = Form.Inc, Overs = new[] { Subject.TwoHanded } },
                    new Mod(Stat.AttackSpeedPct, 0.02f, false) { Form = Form.Inc, Overs = new[] { Subject.TwoHanded } },
                });
            // These are the same property writes as in the earlier blocks, packed onto one line.
            Node43.Extra = null; Node43.Icon = "v2:twohanded"; Node43.Category = "Two-Handed Weapons"; Node43.TopicTerms = new List<string> { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons" };

            // CostPct is negative (-0.04) and limited by Overs to Subject.Dodge. The speed mod has
            // no Overs, so it is not limited to a subject in that way.
            Node Node44 = Tree.AddNode("own10204", "Dodge Roll", NodeSize.Small, Branch.Wind, new Vector2(2208f, -65f),
                new List<Mod>
                {
                    new Mod(Stat.DodgeSpeedPct, 0.05f, false),
                    new Mod(Stat.CostPct, -0.04f, false) { Overs = new[] { Subject.Dodge } },
                });
            Node44.Extra = null; Node44.Icon = "v2:dodge"; Node44.Category = "Dodge Rolls"; Node44.TopicTerms = new List<string> { "Dodge Rolls", "Кувырки", "dodge", "when dodging" };

            // The fire small node pairs a fire damage mod with a Burning buildup mod. "burning"
            // and "горение" therefore join its topic terms.
            Node Node71 = Tree.AddNode("own10205", "Fire", NodeSize.Small, Branch.Magic, new Vector2(-1048f, 1945f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Fire } },
                    new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new[] { Subject.Burning } },
                });
            Node71.Extra = null; Node71.Icon = "v2:fire"; Node71.Category = "Fire and Burning"; Node71.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "fire", "burning", "горение" };

            // This node mixes forms: a Form.Inc effect of 0.04 and a Form.Flat amount of 2.
            // Berserker's Wrath later scales both by 2.5, to 0.1 and 5.
            Node Node33 = Tree.AddNode("own10206", "Rage Reserve", NodeSize.Small, Branch.War, new Vector2(-2208f, -65f),
                new List<Mod>
                {
                    new Mod(Stat.RageEffectPct, 0.04f, false) { Form = Form.Inc },
                    new Mod(Stat.RageFlat, 2f, false) { Form = Form.Flat },
                });
            Node33.Extra = null; Node33.Icon = "v2:rage"; Node33.Category = "Rage"; Node33.TopicTerms = new List<string> { "Rage", "Ярость" };

            // The chance mod uses Gate.On(Trigger.Kill, 0f, Subject.None), with a zero value and
            // no subject, while the slam gate earlier passes 3f and Slam. "on kill" is added to
            // the topic terms because of this gate.
            Node Node79 = Tree.AddNode("own10207", "Onslaught", NodeSize.Small, Branch.Wind, new Vector2(1160f, -1880f),
                new List<Mod>
                {
                    new Mod(Stat.OnslaughtPowerPct, 0.06f, false) { Form = Form.Inc },
                    new Mod(Stat.OnslaughtChance, 0.04f, false) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Kill, 0f, Subject.None) } },
                });
            Node79.Extra = null; Node79.Icon = "v2:onslaught"; Node79.Category = "Onslaught"; Node79.TopicTerms = new List<string> { "Onslaught", "Натиск", "on kill" };

            // Mirrors the fire small node above: (1048, 1945) against (-1048, 1945), with
            // Lightning and Shock in place of Fire and Burning.
            Node Node80 = Tree.AddNode("own10208", "Lightning Damage", NodeSize.Small, Branch.Magic, new Vector2(1048f, 1945f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Lightning } },
                    new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new[] { Subject.Shock } },
                });
            Node80.Extra = null; Node80.Icon = "v2:shock"; Node80.Category = "Lightning and Shock"; Node80.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "lightning", "shock" };

            // Local names like Node54 or Node80o do not follow the id strings. C# forbids two
            // locals with the same name in one method, so repeated node kinds get new names or
            // suffixes. Only the id passed to AddNode identifies the node.
            Node Node54 = Tree.AddNode("own10209", "Two-Handed Melee Weapons", NodeSize.Small, Branch.War, new Vector2(-1100f, -1820f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Form = Form.Inc, Overs = new[] { Subject.TwoHanded } } });
            Node54.Extra = null; Node54.Icon = "v2:twohanded"; Node54.Category = "Two-Handed Weapons"; Node54.TopicTerms = new List<string> { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons" };

            // This second ring of small nodes keeps just the first mod of each kind. Its topic
            // terms drop the keywords tied to the missing mod, so there is no "dodge" or "when
            // dodging" without the Dodge cost mod.
            Node Node55 = Tree.AddNode("own10210", "Dodge Roll", NodeSize.Small, Branch.Wind, new Vector2(2126f, -43f), (Stat.DodgeSpeedPct, 0.05f));
            Node55.Extra = null; Node55.Icon = "v2:dodge"; Node55.Category = "Dodge Rolls"; Node55.TopicTerms = new List<string> { "Dodge Rolls", "Кувырки" };

            Node Node81 = Tree.AddNode("own10211", "Fire", NodeSize.Small, Branch.Magic, new Vector2(-1026f, 1863f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Fire } } });
            // The Burning buildup mod is absent here, so "burning" and "горение" are left out of
            // the topic terms.
            Node81.Extra = null; Node81.Icon = "v2:fire"; Node81.Category = "Fire and Burning"; Node81.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "fire" };

            Node Node36 = Tree.AddNode("own10212", "Rage Reserve", NodeSize.Small, Branch.War, new Vector2(-2126f, -43f),
                new List<Mod> { new Mod(Stat.RageEffectPct, 0.04f, false) { Form = Form.Inc } });
            Node36.Extra = null; Node36.Icon = "v2:rage"; Node36.Category = "Rage"; Node36.TopicTerms = new List<string> { "Rage", "Ярость" };

            // Without the Kill-gated chance mod, this Onslaught node has no "on kill" topic term.
            Node Node80o = Tree.AddNode("own10213", "Onslaught", NodeSize.Small, Branch.Wind, new Vector2(1100f, -1820f),
                new List<Mod> { new Mod(Stat.OnslaughtPowerPct, 0.06f, false) { Form = Form.Inc } });
            Node80o.Extra = null; Node80o.Icon = "v2:onslaught"; Node80o.Category = "Onslaught"; Node80o.TopicTerms = new List<string> { "Onslaught", "Натиск" };

            Node Node72 = Tree.AddNode("own10214", "Lightning Damage", NodeSize.Small, Branch.Magic, new Vector2(1026f, 1863f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Lightning } } });
            Node72.Extra = null; Node72.Icon = "v2:shock"; Node72.Category = "Lightning and Shock"; Node72.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "lightning" };

            // This third variant repeats the two-mod set of own10203 at a third point around
            // Giant's Grip: (-1220, -1820), against (-1100, -1820) and (-1160, -1880).
            Node Node55t = Tree.AddNode("own10215", "Two-Handed Melee Weapons", NodeSize.Small, Branch.War, new Vector2(-1220f, -1820f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.06f, false) { Form = Form.Inc, Overs = new[] { Subject.TwoHanded } },
                    new Mod(Stat.AttackSpeedPct, 0.02f, false) { Form = Form.Inc, Overs = new[] { Subject.TwoHanded } },
                });
            Node55t.Extra = null; Node55t.Icon = "v2:twohanded"; Node55t.Category = "Two-Handed Weapons"; Node55t.TopicTerms = new List<string> { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons" };

            // Same mods as own10204. Together with own10204 and own10210, this node surrounds
            // Tracker's Roll at (2061, -150).
            Node Node56 = Tree.AddNode("own10216", "Dodge Roll", NodeSize.Small, Branch.Wind, new Vector2(2186f, -147f),
                new List<Mod>
                {
                    new Mod(Stat.DodgeSpeedPct, 0.05f, false),
                    new Mod(Stat.CostPct, -0.04f, false) { Overs = new[] { Subject.Dodge } },
                });
            Node56.Extra = null; Node56.Icon = "v2:dodge"; Node56.Category = "Dodge Rolls"; Node56.TopicTerms = new List<string> { "Dodge Rolls", "Кувырки", "dodge", "when dodging" };

            Node Node82 = Tree.AddNode("own10217", "Fire", NodeSize.Small, Branch.Magic, new Vector2(-966f, 1967f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Fire } },
                    new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new[] { Subject.Burning } },
                });
            Node82.Extra = null; Node82.Icon = "v2:fire"; Node82.Category = "Fire and Burning"; Node82.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "fire", "burning", "горение" };

            // Mirrors the dodge node at (2186, -147). The three rage small nodes sit around
            // Berserker's Wrath at (-2061, -150).
            Node Node42 = Tree.AddNode("own10218", "Rage Reserve", NodeSize.Small, Branch.War, new Vector2(-2186f, -147f),
                new List<Mod>
                {
                    new Mod(Stat.RageEffectPct, 0.04f, false) { Form = Form.Inc },
                    new Mod(Stat.RageFlat, 2f, false) { Form = Form.Flat },
                });
            Node42.Extra = null; Node42.Icon = "v2:rage"; Node42.Category = "Rage"; Node42.TopicTerms = new List<string> { "Rage", "Ярость" };

            // The Onslaught small nodes at (1160, -1880), (1100, -1820) and (1220, -1820) mirror
            // the two-handed trio around (1160, -1710).
            Node Node81o = Tree.AddNode("own10219", "Onslaught", NodeSize.Small, Branch.Wind, new Vector2(1220f, -1820f),
                new List<Mod>
                {
                    new Mod(Stat.OnslaughtPowerPct, 0.06f, false) { Form = Form.Inc },
                    new Mod(Stat.OnslaughtChance, 0.04f, false) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Kill, 0f, Subject.None) } },
                });
            Node81o.Extra = null; Node81o.Icon = "v2:onslaught"; Node81o.Category = "Onslaught"; Node81o.TopicTerms = new List<string> { "Onslaught", "Натиск", "on kill" };

            Node Node82l = Tree.AddNode("own10220", "Lightning Damage", NodeSize.Small, Branch.Magic, new Vector2(966f, 1967f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Lightning } },
                    new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new[] { Subject.Shock } },
                });
            Node82l.Extra = null; Node82l.Icon = "v2:shock"; Node82l.Category = "Lightning and Shock"; Node82l.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "lightning", "shock" };

            // This notable sits at the centre of the two-handed cluster. Its 0.15 damage and 0.05
            // attack speed are 2.5 times the 0.06 and 0.02 of the small nodes.
            Node Node57 = Tree.AddNode("own10221", "Giant's Grip", NodeSize.Notable, Branch.War, new Vector2(-1160f, -1710f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.15f, false) { Form = Form.Inc, Overs = new[] { Subject.TwoHanded } },
                    new Mod(Stat.AttackSpeedPct, 0.05f, false) { Form = Form.Inc, Overs = new[] { Subject.TwoHanded } },
                });
            Node57.Extra = null; Node57.Icon = "v2:twohanded"; Node57.Category = "Two-Handed Weapons"; Node57.TopicTerms = new List<string> { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons" };
            Node57.MasteryNotable = true;
            Node57.MasteryId = "cat:pov:plan-twohand";
            List<NodeOption> Opts57 = new List<NodeOption>();
            // The single option holds two mods, both gated by new Gate(Condition.OffHandFree, 0f).
            // One is a 0.15 knockback gain for AltAttack. The other is -0.075 attack speed for
            // PrimaryAttack, the only Mod in this method whose third constructor argument is true.
            Opts57.Add(new NodeOption() { Name = "Пустая вторая рука", Id = "o1801", Icon = "v2m:plan-twohand-m-56d16c99", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.KnockbackPct, 0.15f, false) { Form = Form.Inc, Gates = new[] { new Gate(Condition.OffHandFree, 0f) }, Overs = new[] { Subject.TwoHanded, Subject.AltAttack } }, new Mod(Stat.AttackSpeedPct, -0.075f, true) { Gates = new[] { new Gate(Condition.OffHandFree, 0f) }, Overs = new[] { Subject.TwoHanded, Subject.PrimaryAttack } } } });
            Node57.Options = Opts57;

            // Dodge speed 0.125 is 2.5 × 0.05. The cost reduction only goes from -0.04 to -0.05,
            // so the 2.5 ratio does not hold for every stat.
            Node Node57t = Tree.AddNode("own10222", "Tracker's Roll", NodeSize.Notable, Branch.Wind, new Vector2(2061f, -150f),
                new List<Mod>
                {
                    new Mod(Stat.DodgeSpeedPct, 0.125f, false),
                    new Mod(Stat.CostPct, -0.05f, false) { Overs = new[] { Subject.Dodge } },
                });
            Node57t.Extra = null; Node57t.Icon = "v2:dodge"; Node57t.Category = "Dodge Rolls"; Node57t.TopicTerms = new List<string> { "Dodge Rolls", "Кувырки", "dodge", "when dodging" };
            Node57t.MasteryNotable = true;
            Node57t.MasteryId = "cat:pov:partial-dex-dodge";
            List<NodeOption> Opts57t = new List<NodeOption>();
            // Slide is the only NodeOption here with a non-null Extra. It holds a full
            // player-facing description of the granted move.
            Opts57t.Add(new NodeOption() { Name = "Slide", Id = "o2422", Icon = "v2m:d4", Broken = false, Extra = "Crouch while running fast or right after landing a jump to slide along the ground, keeping your speed; on a slope you ride down faster than you run.", Mods = new List<Mod> { new Mod(Stat.Slide, 1f, false) { Form = Form.Flat } } });
            Node57t.Options = Opts57t;

            Node Node83 = Tree.AddNode("own10223", "Fiery Trail", NodeSize.Notable, Branch.Magic, new Vector2(-901f, 1860f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.15f, false) { Overs = new[] { Subject.Fire } },
                    new Mod(Stat.AilmentBuildPct, 0.4f, false) { Overs = new[] { Subject.Burning } },
                });
            Node83.Extra = null; Node83.Icon = "v2:fire"; Node83.Category = "Fire and Burning"; Node83.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "fire", "burning", "горение" };

            // Flat rage 5 is 2.5 × 2, and effect 0.1 is 2.5 × 0.04. The mod order is reversed from
            // the small rage nodes, which does not change which mods the list holds.
            Node Node48 = Tree.AddNode("own10224", "Berserker's Wrath", NodeSize.Notable, Branch.War, new Vector2(-2061f, -150f),
                new List<Mod>
                {
                    new Mod(Stat.RageFlat, 5f, false) { Form = Form.Flat },
                    new Mod(Stat.RageEffectPct, 0.1f, false) { Form = Form.Inc },
                });
            Node48.Extra = null;
            Node48.Icon = "v2:rage";
            Node48.Category = "Rage";
            // The only Tags entry here is a Russian phrase, with no English counterpart.
            Node48.Tags = new List<string> { "Запас ярости" };
            Node48.TopicTerms = new List<string> { "Rage", "Ярость" };
            Node48.MasteryNotable = true;
            Node48.MasteryId = "cat:pov:newtry-rage";
            List<NodeOption> Opts48 = new List<NodeOption>();
            // RageGain of 2 is Form.Flat and is gated by Gate.On(Trigger.WasHit, 3f,
            // Subject.None), a trigger on being hit rather than on dealing a hit.
            Opts48.Add(new NodeOption() { Name = "Удар разжигает ярость", Id = "o1845", Icon = "v2m:newtry-RageGain", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.RageGain, 2f, false) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.WasHit, 3f, Subject.None) } } } });
            Node48.Options = Opts48;

            // Mirrors Giant's Grip at (1160, -1710). Its Kill-gated chance of 0.1 is 2.5 times the
            // 0.04 on the small Onslaught nodes.
            Node Node84 = Tree.AddNode("own10225", "Kindled Fray", NodeSize.Notable, Branch.Wind, new Vector2(1160f, -1710f),
                new List<Mod>
                {
                    new Mod(Stat.OnslaughtChance, 0.1f, false) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Kill, 0f, Subject.None) } },
                    new Mod(Stat.OnslaughtPowerPct, 0.15f, false) { Form = Form.Inc },
                });
            Node84.Extra = null;
            Node84.Icon = "v2:onslaught";
            Node84.Category = "Onslaught";
            Node84.TopicTerms = new List<string> { "Onslaught", "Натиск", "on kill" };
            Node84.MasteryNotable = true;

            // Mirrors Fiery Trail at (-901, 1860). It has the same 0.15 damage and 0.4 buildup
            // values, with Lightning and Shock as subjects.
            Node Node85 = Tree.AddNode("own10226", "Thunder's Trail", NodeSize.Notable, Branch.Magic, new Vector2(901f, 1860f),
                new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.15f, false) { Overs = new[] { Subject.Lightning } },
                    new Mod(Stat.AilmentBuildPct, 0.4f, false) { Overs = new[] { Subject.Shock } },
                });
            Node85.Extra = null; Node85.Icon = "v2:shock"; Node85.Category = "Lightning and Shock"; Node85.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "lightning", "shock" };

            // A later id range, own10233 to own10242, adds a further ring of small nodes. Clubs at
            // (-1200, -1970) mirrors Fists and Unarmed at (1200, -1970), and both limit buildup to
            // their weapon plus Staggering.
            Node Node119 = Tree.AddNode("own10233", "Clubs", NodeSize.Small, Branch.War,
                new Vector2(-1200f, -1970f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Clubs, Subject.Staggering } } });
            Node119.Extra = null;
            Node119.Icon = "v2:weapon-clubs";
            Node119.Category = "Clubs";
            Node119.Tags = new List<string> { "Дубины", "недуги", "накопление", "ailment buildup", "Clubs" };
            Node119.TopicTerms = new List<string> { "Clubs", "Дубины", "club", "with clubs", "stagger" };

            // This node uses the constructor form new Gate(Condition.Airborne, 0f), a standing
            // condition, instead of Gate.On with a trigger. Its position (2306, -54) mirrors
            // Knockback Protection.
            Node Node120 = Tree.AddNode("own10234", "Airborne", NodeSize.Small, Branch.Wind,
                new Vector2(2306f, -54f),
                new List<Mod> { new Mod(Stat.KnockbackPct, 0.12f, false) { Gates = new[] { new Gate(Condition.Airborne, 0f) } } });
            Node120.Extra = null;
            Node120.Icon = "v2:air";
            Node120.Category = "Airborne";
            Node120.TopicTerms = new List<string> { "Airborne", "В воздухе", "airborne" };

            // It raises AilmentDamagePct rather than AilmentBuildPct, so it scales Burning damage
            // while the earlier fire nodes scale buildup.
            Node Node121 = Tree.AddNode("own10235", "Burning", NodeSize.Small, Branch.Magic,
                new Vector2(-1106f, 2024f),
                new List<Mod> { new Mod(Stat.AilmentDamagePct, 0.08f, false) { Overs = new[] { Subject.Burning } } });
            Node121.Extra = null;
            Node121.Icon = "v2:fire";
            Node121.Category = "Fire and Burning";
            Node121.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "burning", "горение" };

            // KnockbackTakenPct is set with Form.Flat, unlike the Form.Inc knockback mods dealt by
            // slams and two-handed options.
            Node Node122 = Tree.AddNode("own10236", "Knockback Protection", NodeSize.Small, Branch.War,
                new Vector2(-2306f, -54f),
                new List<Mod> { new Mod(Stat.KnockbackTakenPct, 0.04f, false) { Form = Form.Flat } });
            Node122.Extra = null;
            Node122.Icon = "v2:knockback-res";
            Node122.Category = "Knockback Resistance";
            Node122.TopicTerms = new List<string> { "Knockback Resistance", "Сопротивление отталкиванию" };

            Node Node123 = Tree.AddNode("own10237", "Fists and Unarmed", NodeSize.Small,
                Branch.Wind, new Vector2(1200f, -1970f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc,
                    Overs = new[] { Subject.Fists, Subject.Staggering } } });
            Node123.Extra = null; Node123.Icon = "v2:fists"; Node123.Category = "Fists";
            Node123.Tags = new List<string> { "Кулаки и бой без оружия", "недуги", "накопление", "ailment buildup", "Fists" };
            Node123.TopicTerms = new List<string> { "Fists", "Кулаки", "unarmed", "with fists", "stagger" };

            // Overs pairs Chill with VsWet, and the topic term "against wet targets" follows that
            // second subject.
            Node Node124 = Tree.AddNode("own10238", "Frostbite", NodeSize.Small,
                Branch.Magic, new Vector2(1106f, 2024f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc,
                    Overs = new[] { Subject.Chill, Subject.VsWet } } });
            Node124.Extra = null; Node124.Icon = "v2:cold"; Node124.Category = "Cold and Chill";
            Node124.Tags = new List<string> { "chill" };
            Node124.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "chill", "against wet targets" };

            // Same mod as own10233 at a nearby point, but no Tags are set on this node.
            Node Node125 = Tree.AddNode("own10239", "Clubs", NodeSize.Small,
                Branch.War, new Vector2(-1250f, -1920f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc,
                    Overs = new[] { Subject.Clubs, Subject.Staggering } } });
            Node125.Extra = null; Node125.Icon = "v2:weapon-clubs"; Node125.Category = "Clubs";
            Node125.TopicTerms = new List<string> { "Clubs", "Дубины", "club", "with clubs", "stagger" };

            // The second Airborne node, (2288, -123), mirrors the second Knockback Protection node
            // at (-2288, -123).
            Node Node126 = Tree.AddNode("own10240", "Airborne", NodeSize.Small,
                Branch.Wind, new Vector2(2288f, -123f),
                new List<Mod> { new Mod(Stat.KnockbackPct, 0.12f, false) { Gates = new[] { new Gate(Condition.Airborne, 0f) } } });
            Node126.Extra = null; Node126.Icon = "v2:air"; Node126.Category = "Airborne";
            Node126.TopicTerms = new List<string> { "Airborne", "В воздухе", "airborne" };

            // This second Burning node sits at (-1038, 2043) and has no lightning or cold
            // counterpart among the nodes added here.
            Node Node127 = Tree.AddNode("own10241", "Burning", NodeSize.Small,
                Branch.Magic, new Vector2(-1038f, 2043f),
                new List<Mod> { new Mod(Stat.AilmentDamagePct, 0.08f, false) {
                    Overs = new[] { Subject.Burning } } });
            Node127.Extra = null; Node127.Icon = "v2:fire"; Node127.Category = "Fire and Burning";
            Node127.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "burning", "горение" };

            // This is the last block. It matches own10236 apart from its position, and it leaves
            // Tags unset.
            Node Node128 = Tree.AddNode("own10242", "Knockback Protection", NodeSize.Small,
                Branch.War, new Vector2(-2288f, -123f),
                new List<Mod> { new Mod(Stat.KnockbackTakenPct, 0.04f, false) { Form = Form.Flat } });
            Node128.Extra = null; Node128.Icon = "v2:knockback-res"; Node128.Category = "Knockback Resistance";
            Node128.TopicTerms = new List<string> { "Knockback Resistance", "Сопротивление отталкиванию" };
        }
    }
}
