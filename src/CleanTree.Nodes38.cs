/*
 * Registers a batch of passive-tree nodes on the shared Tree. Each block calls Tree.AddNode with
 * an id, a name, a size, a branch, a 2D position and optionally some stats. It then sets display
 * fields on the Node that the call returns: Extra, Icon, Category, TopicTerms and sometimes Tags
 * or MasteryNotable. Size and branch arrive either as enum members or as ints cast to NodeSize and
 * Branch. Stats arrive as a Mod list, as a single (Stat, float) tuple, or not at all. Many nodes
 * come in pairs placed by negating x, so one side of the tree matches the other.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Runs straight through, with no branching and no return value. Node ids go up one at a
        /// time from own10896 to own10935 in call order. What AddNode does with an id that is
        /// already used depends on Tree.
        /// </summary>
        private static void Nodes38()
        {
            // The id, name, size, branch and position locals are only passed to the AddNode call
            // that follows them. Their number suffixes keep each block's names distinct within one
            // method scope.
            string id = "own10896";
            string name = "Frost";
            // C# does not check casts from int to an enum. A number with no matching NodeSize or
            // Branch member would still compile and reach AddNode unchanged.
            int size = 1;
            int branch = 13;
            // Many positions here are x-mirrors. Shooting Effective Range at (2943, -137) pairs
            // with the placeholder at (-2943, -137), and Attack Chain at (-1590, -2480) pairs with
            // Glancing Blows at (1590, -2480). Moving one node without its partner breaks that
            // symmetry.
            Vector2 position = new Vector2(1338f, 2481f);
            // AddNode returns the created Node, and the assignments below apply to it. They must
            // run after this call and before n is reassigned by the next AddNode.
            Node n = Tree.AddNode(id, name, (NodeSize)size, (Branch)branch, position, new List<Mod>
            {
        new Mod(Stat.AilmentBuildPct, 0.16f)
        {
          // Overs lists the subjects the mod is tagged with, here only Chill. No Form is given, so
          // Mod's default form applies, unlike the Form.Inc and Form.Flat mods further down.
          Overs = new Subject[1]{Subject.Chill}
        }
            });
            // Extra is set to null on every node in this method, placeholders included.
            n.Extra = null;
            // Icon strings are "v2:" followed by a key. Every Cold and Chill node here (own10896,
            // own10902, own10908, own10914) uses v2:cold.
            n.Icon = "v2:cold";
            n.Category = "Cold and Chill";
            // TopicTerms starts with the category label, then a Russian form of it, then lowercase
            // keywords that match the mod's subject: chill here, frost on the damage nodes.
            n.TopicTerms = new List<string>() { "Cold and Chill", "Холод и обморожение", "chill" };
            string id2 = "own10897";
            string name2 = "Attack Chain";
            int size2 = 1;
            int branch2 = 9;
            Vector2 position2 = new Vector2(-1590f, -2480f);
            // Same mod as own10903, which sits at (-1610, -2420). The two Attack Chain nodes
            // differ only in id and position.
            n = Tree.AddNode(id2, name2, (NodeSize)size2, (Branch)branch2, position2, new List<Mod> { new Mod(Stat.DamagePct, 0.01f)
            {
                // Besides Overs, this mod sets From to AffixSource.StreakLinks with Per = 1f, so
                // its 0.01f value is tied to that source. How From and Per combine is decided by
                // whatever reads Mod.
                Overs = new Subject[1] { Subject.Attack },
                From = AffixSource.StreakLinks,
                Per = 1f
            } });
            n.Extra = null;
            n.Icon = "v2:attack-combo";
            n.Category = "Attack Combo";
            n.TopicTerms = new List<string>() { "Attack Combo", "Серия атак", "attack", "with attacks", "combo hit", "Combo hit" };
            string id3 = "own10898";
            string name3 = "Shooting Effective Range";
            int size3 = 1;
            int branch3 = 12;
            Vector2 position3 = new Vector2(2943f, -137f);
            n = Tree.AddNode(id3, name3, (NodeSize)size3, (Branch)branch3, position3, new List<Mod> { new Mod(Stat.RangePct, 0.05f)
            {
                // The RangePct of 0.05f uses Form.Inc over Falloff. Point Blank uses the same
                // Stat, Form and subject but raises the value to 0.12f.
                Form = Form.Inc,
                Overs = new Subject[1] { Subject.Falloff }
            } });
            n.Extra = null;
            n.Icon = "v2:bow";
            n.Category = "Bows";
            n.TopicTerms = new List<string>() { "Bows", "Луки", "arrow", "bolt", "shooting effective range", "эффективная дальность стрельбы" };
            string id4 = "own10899";
            string name4 = "Ground Effects";
            int size4 = 1;
            int branch4 = 13;
            Vector2 position4 = new Vector2(-1353f, 2617f);
            n = Tree.AddNode(id4, name4, (NodeSize)size4, (Branch)branch4, position4, new List<Mod> { new Mod(Stat.EffectDurationPct, 0.08f)
            {
                Form = Form.Inc,
                Overs = new Subject[1] { Subject.GroundEffect }
            } });
            n.Extra = null;
            n.Icon = "v2:ground-effects";
            n.Category = "Ground Effects";
            n.TopicTerms = new List<string>() { "Ground Effects", "ground-area", "Ground Effects" };
            // This overload takes no stats, so the node carries none. The name is passed as "",
            // Icon and Category are set to null, and TopicTerms is never assigned. The node sits
            // at (-2943, -137), the x-mirror of own10898.
            Node mirror = Tree.AddNode("own10900", "", NodeSize.Small, Branch.War, new Vector2(-2943f, -137f));
            // mirror is a second Node variable used for the War and Wind side nodes. Like n it is
            // reassigned at each use, so its fields must be set right after its own AddNode call.
            mirror.Extra = null;
            mirror.Icon = null;
            mirror.Category = null;
            // NodeSize.Small and Branch.Wind are passed as enum members instead of cast ints. The
            // GlancingChance here is a flat 0.02f, against the flat 0.1f on Slipping Guard.
            n = Tree.AddNode("own10901", "Glancing Blows", NodeSize.Small, Branch.Wind, new Vector2(1590f, -2480f), new List<Mod> { new Mod(Stat.GlancingChance, 0.02f)
            {
                Form = Form.Flat
            } });
            n.Extra = null;
            n.Icon = "v2:glancing";
            n.Category = "Glancing Blows";
            n.TopicTerms = new List<string>() { "Glancing Blows", "Скользящие удары" };
            string id8 = "own10902";
            string name8 = "Frost Damage";
            int size8 = 1;
            int branch8 = 13;
            Vector2 position8 = new Vector2(1353f, 2617f);
            n = Tree.AddNode(id8, name8, (NodeSize)size8, (Branch)branch8, position8, new List<Mod> { new Mod(Stat.DamagePct, 0.06f)
            {
                Overs = new Subject[1] { Subject.Frost }
            } });
            n.Extra = null;
            n.Icon = "v2:cold";
            n.Category = "Cold and Chill";
            n.TopicTerms = new List<string>() { "Cold and Chill", "Холод и обморожение", "frost" };
            string id9 = "own10903";
            string name9 = "Attack Chain";
            int size9 = 1;
            int branch9 = 9;
            Vector2 position9 = new Vector2(-1610f, -2420f);
            n = Tree.AddNode(id9, name9, (NodeSize)size9, (Branch)branch9, position9, new List<Mod> { new Mod(Stat.DamagePct, 0.01f)
            {
                Overs = new Subject[1] { Subject.Attack },
                From = AffixSource.StreakLinks,
                Per = 1f
            } });
            n.Extra = null;
            n.Icon = "v2:attack-combo";
            n.Category = "Attack Combo";
            n.TopicTerms = new List<string>() { "Attack Combo", "Серия атак", "attack", "with attacks", "combo hit", "Combo hit" };
            string id10 = "own10904";
            string name10 = "Shooting Effective Range";
            int size10 = 1;
            int branch10 = 12;
            Vector2 position10 = new Vector2(2901f, -184f);
            n = Tree.AddNode(id10, name10, (NodeSize)size10, (Branch)branch10, position10, new List<Mod> { new Mod(Stat.RangePct, 0.05f)
            {
                Form = Form.Inc,
                Overs = new Subject[1] { Subject.Falloff }
            } });
            n.Extra = null;
            n.Icon = "v2:bow";
            n.Category = "Bows";
            n.TopicTerms = new List<string>() { "Bows", "Луки", "arrow", "bolt", "shooting effective range", "эффективная дальность стрельбы" };
            string id11 = "own10905";
            string name11 = "Ground Effects";
            int size11 = 1;
            int branch11 = 13;
            Vector2 position11 = new Vector2(-1291f, 2604f);
            n = Tree.AddNode(id11, name11, (NodeSize)size11, (Branch)branch11, position11, new List<Mod> { new Mod(Stat.EffectDurationPct, 0.08f)
            {
                Form = Form.Inc,
                Overs = new Subject[1] { Subject.GroundEffect }
            } });
            n.Extra = null;
            n.Icon = "v2:ground-effects";
            n.Category = "Ground Effects";
            n.TopicTerms = new List<string>() { "Ground Effects", "ground-area", "Ground Effects" };
            // Same placeholder shape as own10900, placed at the x-mirror of own10904 at (2901,
            // -184).
            mirror = Tree.AddNode("own10906", "", NodeSize.Small, Branch.War, new Vector2(-2901f, -184f));
            mirror.Extra = null;
            mirror.Icon = null;
            mirror.Category = null;
            n = Tree.AddNode("own10907", "Glancing Blows", NodeSize.Small, Branch.Wind, new Vector2(1610f, -2420f), new List<Mod> { new Mod(Stat.GlancingChance, 0.02f)
            {
                Form = Form.Flat
            } });
            n.Extra = null;
            n.Icon = "v2:glancing";
            n.Category = "Glancing Blows";
            n.TopicTerms = new List<string>() { "Glancing Blows", "Скользящие удары" };
            string id15 = "own10908";
            string name15 = "Frost Damage";
            int size15 = 1;
            int branch15 = 13;
            Vector2 position15 = new Vector2(1291f, 2604f);
            n = Tree.AddNode(id15, name15, (NodeSize)size15, (Branch)branch15, position15, new List<Mod> { new Mod(Stat.DamagePct, 0.06f)
            {
                Overs = new Subject[1] { Subject.Frost }
            } });
            n.Extra = null;
            n.Icon = "v2:cold";
            n.Category = "Cold and Chill";
            n.TopicTerms = new List<string>() { "Cold and Chill", "Холод и обморожение", "frost" };
            string id16 = "own10909";
            string name16 = "Unbroken Fray";
            // size16 is 2 for this block and the blocks after it up to Glassy Frost. The
            // single-mod nodes above use 1.
            int size16 = 2;
            int branch16 = 9;
            Vector2 position16 = new Vector2(-1570f, -2360f);
            // Unbroken Fray lists three mods. The first two take the StreakLinks source with Per =
            // 1f. The third is a flat SeriesLimit of 1f with no Overs and no source.
            n = Tree.AddNode(id16, name16, (NodeSize)size16, (Branch)branch16, position16, new List<Mod>
            {
        new Mod(Stat.DamagePct, 0.025f)
        {
          // This attack DamagePct of 0.025f is 2.5 times the 0.01f on each Attack Chain node (0.01
          // × 2.5 = 0.025). Its Overs, From and Per match theirs.
          Overs = new Subject[1]{Subject.Attack},
          From = AffixSource.StreakLinks,
          Per = 1f
        },
        new Mod(Stat.AttackSpeedPct, 0.005f)
        {
          From = AffixSource.StreakLinks,
          Per = 1f
        },
        new Mod(Stat.SeriesLimit, 1f)
        {
          Form = Form.Flat
        }
            });
            n.Extra = null;
            n.Icon = "v2:attack-combo";
            n.Category = "Attack Combo";
            n.TopicTerms = new List<string>() { "Attack Combo", "Серия атак", "attack", "with attacks", "combo hit", "Combo hit" };
            // Only this node sets MasteryNotable to true. The other nodes here leave it at
            // whatever AddNode gives.
            n.MasteryNotable = true;
            string id17 = "own10910";
            string name17 = "Point Blank";
            int size17 = 2;
            int branch17 = 12;
            Vector2 position17 = new Vector2(2829f, -180f);
            n = Tree.AddNode(id17, name17, (NodeSize)size17, (Branch)branch17, position17, new List<Mod> { new Mod(Stat.RangePct, 0.12f)
            {
                Form = Form.Inc,
                Overs = new Subject[1] { Subject.Falloff }
            } });
            n.Extra = null;
            n.Icon = "v2:bow";
            n.Category = "Bows";
            n.TopicTerms = new List<string>() { "Bows", "Луки", "arrow", "bolt", "shooting effective range", "эффективная дальность стрельбы" };
            string id18 = "own10911";
            string name18 = "Rune Circle";
            int size18 = 2;
            int branch18 = 13;
            Vector2 position18 = new Vector2(-1259f, 2540f);
            // Rune Circle stacks three mods, all over GroundEffect: AreaPct 0.1f as Form.Inc,
            // EffectDurationPct 0.2f as Form.Inc, and a flat Limit of 2f.
            n = Tree.AddNode(id18, name18, (NodeSize)size18, (Branch)branch18, position18, new List<Mod>
            {
        new Mod(Stat.AreaPct, 0.1f)
        {
          // The 0.2f EffectDurationPct below shares Stat, Form and subject with the 0.08f Ground
          // Effects nodes, so here the value is 2.5 times theirs.
          Form = Form.Inc,
          Overs = new Subject[1]{Subject.GroundEffect}
        },
        new Mod(Stat.EffectDurationPct, 0.2f)
        {
          Form = Form.Inc,
          Overs = new Subject[1]{Subject.GroundEffect}
        },
        new Mod(Stat.Limit, 2f)
        {
          Form = Form.Flat,
          Overs = new Subject[1]{Subject.GroundEffect}
        }
            });
            n.Extra = null;
            n.Icon = "v2:ground-effects";
            n.Category = "Ground Effects";
            n.TopicTerms = new List<string>() { "Ground Effects", "ground-area", "Ground Effects" };
            string id19 = "own10912";
            string name19 = "Giant's Run-Up";
            int size19 = 2;
            int branch19 = 9;
            Vector2 position19 = new Vector2(-2829f, -180f);
            n = Tree.AddNode(id19, name19, (NodeSize)size19, (Branch)branch19, position19, new List<Mod>
            {
        new Mod(Stat.MoveSpeedPct, 0.1f)
        {
          // Gates holds conditions for the mod. This one is built with the Gate constructor from
          // Condition.LowHealth and 0f, while the trigger gates further down use the Gate.On
          // factory. The MovementCharge mod after it has no initializer, so it keeps Mod's
          // defaults.
          Gates = new Gate[1] { new Gate(Condition.LowHealth, 0f) }
        },
        new Mod(Stat.MovementCharge, 1f)
      });
            n.Extra = null;
            n.Icon = "v2:charged";
            n.Category = "Charged Attacks";
            n.TopicTerms = new List<string>() { "Charged Attacks", "Заряженные атаки", "at low life" };
            string id20 = "own10913";
            string name20 = "Slipping Guard";
            int size20 = 2;
            int branch20 = 12;
            // Slipping Guard uses branch 12 and its own Category. It sits at (1570, -2360), the
            // x-mirror of Unbroken Fray at (-1570, -2360).
            Vector2 position20 = new Vector2(1570f, -2360f);
            n = Tree.AddNode(id20, name20, (NodeSize)size20, (Branch)branch20, position20, new List<Mod>
            {
        new Mod(Stat.EvasionRatingPct, 0.075f)
        {
          // EvasionRatingPct is Form.Inc at 0.075f. The GlancingChance after it is gated through
          // Gate.On with Trigger.Evade and 3f. That is the only Gate.On call in this method whose
          // float is not 0f.
          Form = Form.Inc
        },
        new Mod(Stat.GlancingChance, 0.1f)
        {
          Form = Form.Flat,
          Gates = new Gate[1] { Gate.On(Trigger.Evade, 3f, Subject.None) }
        }
            });
            n.Extra = null;
            n.Icon = "v2:evasion";
            n.Category = "Slipping Guard";
            n.TopicTerms = new List<string>() { "Slipping Guard", "Ускользающая защита" };
            string id21 = "own10914";
            string name21 = "Glassy Frost";
            int size21 = 2;
            int branch21 = 13;
            Vector2 position21 = new Vector2(1259f, 2540f);
            n = Tree.AddNode(id21, name21, (NodeSize)size21, (Branch)branch21, position21, new List<Mod>
            {
        new Mod(Stat.DamagePct, 0.2f)
        {
          // Each Overs array here holds two subjects, pairing an element subject (Frost, then
          // Chill) with VsFrozen. TopicTerms below carries both frost and chill and the
          // frozen-target phrase to match.
          Overs = new Subject[2]{Subject.Frost, Subject.VsFrozen}
        },
        new Mod(Stat.AilmentBuildPct, 0.4f)
        {
          Overs = new Subject[2]{Subject.Chill, Subject.VsFrozen}
        }
            });
            n.Extra = null;
            n.Icon = "v2:cold";
            n.Category = "Cold and Chill";
            n.TopicTerms = new List<string>() { "Cold and Chill", "Холод и обморожение", "frost", "against frozen targets", "chill" };
            // Reserve nodes take no stats and set Category to "", whereas the unnamed placeholders
            // set it to null. Code that tests Category against null will treat the two kinds
            // differently.
            mirror = Tree.AddNode("own10915", "Reserve", NodeSize.Small, Branch.War, new Vector2(-1780f, -2880f));
            mirror.Extra = null;
            mirror.Icon = null;
            mirror.Category = "";
            // This overload takes one (Stat, float) tuple instead of a Mod list, so no Form, Overs
            // or Gates can be given. All three Movement nodes here use it with MoveSpeedPct 0.02f.
            mirror = Tree.AddNode("own10916", "Movement", NodeSize.Small, Branch.Wind, new Vector2(3384f, -102f), (Stat.MoveSpeedPct, 0.02f));
            mirror.Extra = null;
            mirror.Icon = "v2:movement";
            mirror.Category = "Movement";
            mirror.TopicTerms = new List<string>() { "Movement", "Передвижение" };
            string id24 = "own10917";
            string name24 = "Eitr";
            int size24 = 1;
            int branch24 = 13;
            Vector2 position24 = new Vector2(-1604f, 2982f);
            // A flat Restore of 5f with Overs OfEitr and a Block trigger gate. own10923 uses the
            // same shape with an Ignite trigger and 7.5f. The Spell Leech nodes use a Kill trigger
            // with 10f and no Form.
            n = Tree.AddNode(id24, name24, (NodeSize)size24, (Branch)branch24, position24, new List<Mod> { new Mod(Stat.Restore, 5f)
            {
                Form = Form.Flat,
                Gates = new Gate[1] { Gate.On(Trigger.Block, 0f, Subject.None) },
                Overs = new Subject[1] { Subject.OfEitr }
            } });
            n.Extra = null;
            n.Icon = "v2:eitr";
            n.Category = "Eitr";
            // Tags is a list separate from TopicTerms. It is set on this node and on own10923; the
            // other nodes leave it at whatever AddNode gives.
            n.Tags = new List<string> { "eitr" };
            n.TopicTerms = new List<string>() { "Eitr", "Эйтр", "eitr", "on block" };
            // A full Mod list is used here so that Form.Inc can be set on the 0.04f AttrMight.
            // own10924 instead passes the tuple (Stat.AttrMight, 6f), which carries no Form.
            mirror = Tree.AddNode("own10918", "Strength", NodeSize.Small, Branch.War, new Vector2(-3384f, -102f), new List<Mod> { new Mod(Stat.AttrMight, 0.04f)
            {
                Form = Form.Inc
            } });
            mirror.Extra = null;
            mirror.Icon = "v2:attribute-strength";
            mirror.Category = "Attributes";
            mirror.TopicTerms = new List<string>() { "Attributes", "Атрибуты" };
            string id25 = "own10919";
            string name25 = "Pierce Damage";
            int size25 = 1;
            int branch25 = 12;
            Vector2 position25 = new Vector2(1780f, -2880f);
            n = Tree.AddNode(id25, name25, (NodeSize)size25, (Branch)branch25, position25, new List<Mod> { new Mod(Stat.DamagePct, 0.06f)
            {
                Overs = new Subject[1] { Subject.Piercing }
            } });
            n.Extra = null;
            n.Icon = "v2:physical-pierce";
            n.Category = "Piercing Damage";
            n.TopicTerms = new List<string>() { "Piercing Damage", "Колющий урон", "piercing" };
            string id26 = "own10920";
            string name26 = "Spell Leech";
            int size26 = 1;
            int branch26 = 13;
            Vector2 position26 = new Vector2(1604f, 2982f);
            n = Tree.AddNode(id26, name26, (NodeSize)size26, (Branch)branch26, position26, new List<Mod> { new Mod(Stat.Restore, 10f)
            {
                Gates = new Gate[1] { Gate.On(Trigger.Kill, 0f, Subject.None) },
                Overs = new Subject[1]{Subject.OfEitr}
            } });
            n.Extra = null;
            n.Icon = "v2:life-leech";
            n.Category = "Leech";
            n.TopicTerms = new List<string>() { "Leech", "Похищение ресурсов", "eitr", "on kill" };
            mirror = Tree.AddNode("own10921", "Reserve", NodeSize.Small, Branch.War, new Vector2(-1750f, -2820f));
            mirror.Extra = null;
            mirror.Icon = null;
            mirror.Category = "";
            string id27 = "own10922";
            string name27 = "Movement and Stamina";
            int size27 = 1;
            int branch27 = 12;
            Vector2 position27 = new Vector2(3317f, -106f);
            n = Tree.AddNode(id27, name27, (NodeSize)size27, (Branch)branch27, position27, new List<Mod> { new Mod(Stat.MoveSpeedPct, 0.06f)
            {
                // The Gate constructor with Condition.Airborne gates this mod, the same way
                // Giant's Run-Up is gated by LowHealth.
                Gates = new Gate[1] { new Gate(Condition.Airborne, 0f) }
            } });
            n.Extra = null;
            n.Icon = "v2:movement";
            n.Category = "Movement";
            n.TopicTerms = new List<string>() { "Movement", "Передвижение", "airborne" };
            string id29 = "own10923";
            string name29 = "Eitr";
            int size29 = 1;
            int branch29 = 13;
            Vector2 position29 = new Vector2(-1567f, 2926f);
            n = Tree.AddNode(id29, name29, (NodeSize)size29, (Branch)branch29, position29, new List<Mod> { new Mod(Stat.Restore, 7.5f)
            {
                Form = Form.Flat,
                Gates = new Gate[1] { Gate.On(Trigger.Ignite, 0f, Subject.None) },
                Overs = new Subject[1] { Subject.OfEitr }
            } });
            n.Extra = null;
            n.Icon = "v2:eitr";
            n.Category = "Eitr";
            n.Tags = new List<string> { "eitr" };
            n.TopicTerms = new List<string>() { "Eitr", "Эйтр", "eitr", "on inflicting burning", "при наложении горения" };
            // Placed at (-3317, -106), the x-mirror of own10922 at (3317, -106). The tuple sets
            // only the Stat and its 6f value.
            mirror = Tree.AddNode("own10924", "Strength", NodeSize.Small, Branch.War, new Vector2(-3317f, -106f), (Stat.AttrMight, 6f));
            mirror.Extra = null;
            mirror.Icon = "v2:attribute-strength";
            mirror.Category = "Attributes";
            mirror.TopicTerms = new List<string>() { "Attributes", "Атрибуты" };
            string id30 = "own10925";
            string name30 = "Pierce Damage";
            int size30 = 1;
            int branch30 = 12;
            Vector2 position30 = new Vector2(1750f, -2820f);
            // Named Pierce Damage like own10919 and own10931, but the mod is AilmentBuildPct 0.16f
            // over Impale rather than DamagePct 0.06f over Piercing. TopicTerms carries impale to
            // match.
            n = Tree.AddNode(id30, name30, (NodeSize)size30, (Branch)branch30, position30, new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f)
            {
                Overs = new Subject[1] { Subject.Impale }
            } });
            n.Extra = null;
            n.Icon = "v2:physical-pierce";
            n.Category = "Piercing Damage";
            n.TopicTerms = new List<string>() { "Piercing Damage", "Колющий урон", "impale" };
            // Passes Branch.Eitr directly and a tuple giving EitrRegenPct 0.08f. The other Spell
            // Leech nodes use a gated Restore mod instead.
            n = Tree.AddNode("own10926", "Spell Leech", NodeSize.Small, Branch.Eitr, new Vector2(1567f, 2926f), (Stat.EitrRegenPct, 0.08f));
            n.Extra = null;
            n.Icon = "v2:life-leech";
            n.Category = "Leech";
            n.TopicTerms = new List<string>() { "Leech", "Похищение ресурсов" };
            mirror = Tree.AddNode("own10927", "Reserve", NodeSize.Small, Branch.War, new Vector2(-1840f, -2910f));
            mirror.Extra = null;
            mirror.Icon = null;
            mirror.Category = "";
            mirror = Tree.AddNode("own10928", "Movement", NodeSize.Small, Branch.Wind, new Vector2(3440f, -138f), (Stat.MoveSpeedPct, 0.02f));
            mirror.Extra = null;
            mirror.Icon = "v2:movement";
            mirror.Category = "Movement";
            mirror.TopicTerms = new List<string>() { "Movement", "Передвижение" };
            string id33 = "own10929";
            string name33 = "Eitr";
            int size33 = 1;
            int branch33 = 13;
            Vector2 position33 = new Vector2(-1600f, 3048f);
            n = Tree.AddNode(id33, name33, (NodeSize)size33, (Branch)branch33, position33, new List<Mod> { new Mod(Stat.Restore, 5f)
            {
                Form = Form.Flat,
                Gates = new Gate[1] { Gate.On(Trigger.Block, 0f, Subject.None) },
                Overs = new Subject[1] { Subject.OfEitr }
            } });
            n.Extra = null;
            n.Icon = "v2:eitr";
            n.Category = "Eitr";
            n.TopicTerms = new List<string>() { "Eitr", "Эйтр", "eitr", "on block" };
            mirror = Tree.AddNode("own10930", "Strength", NodeSize.Small, Branch.War, new Vector2(-3440f, -138f), new List<Mod> { new Mod(Stat.AttrMight, 0.04f)
            {
                Form = Form.Inc
            } });
            mirror.Extra = null;
            mirror.Icon = "v2:attribute-strength";
            mirror.Category = "Attributes";
            mirror.TopicTerms = new List<string>() { "Attributes", "Атрибуты" };
            string id35 = "own10931";
            string name35 = "Pierce Damage";
            int size35 = 1;
            int branch35 = 12;
            Vector2 position35 = new Vector2(1840f, -2910f);
            n = Tree.AddNode(id35, name35, (NodeSize)size35, (Branch)branch35, position35, new List<Mod> { new Mod(Stat.DamagePct, 0.06f)
            {
                Overs = new Subject[1] { Subject.Piercing }
            } });
            n.Extra = null;
            n.Icon = "v2:physical-pierce";
            n.Category = "Piercing Damage";
            n.TopicTerms = new List<string>() { "Piercing Damage", "Колющий урон", "piercing" };
            string id36 = "own10932";
            string name36 = "Spell Leech";
            int size36 = 1;
            int branch36 = 13;
            Vector2 position36 = new Vector2(1600f, 3048f);
            n = Tree.AddNode(id36, name36, (NodeSize)size36, (Branch)branch36, position36, new List<Mod> { new Mod(Stat.Restore, 10f)
            {
                Gates = new Gate[1] { Gate.On(Trigger.Kill, 0f, Subject.None) },
                Overs = new Subject[1]{Subject.OfEitr}
            } });
            n.Extra = null;
            n.Icon = "v2:life-leech";
            n.Category = "Leech";
            n.TopicTerms = new List<string>() { "Leech", "Похищение ресурсов", "eitr", "on kill" };
            // Three of the four Reserve nodes mirror the Pierce Damage nodes at (1780, -2880),
            // (1750, -2820) and (1840, -2910). This one, at (-1910, -2850), has no Pierce partner
            // in this method.
            mirror = Tree.AddNode("own10933", "Reserve", NodeSize.Small, Branch.War, new Vector2(-1910f, -2850f));
            mirror.Extra = null;
            mirror.Icon = null;
            mirror.Category = "";
            mirror = Tree.AddNode("own10934", "Movement", NodeSize.Small, Branch.Wind, new Vector2(3423f, -229f), (Stat.MoveSpeedPct, 0.02f));
            mirror.Extra = null;
            mirror.Icon = "v2:movement";
            mirror.Category = "Movement";
            mirror.TopicTerms = new List<string>() { "Movement", "Передвижение" };
            string id39 = "own10935";
            string name39 = "Eitr";
            int size39 = 1;
            int branch39 = 13;
            Vector2 position39 = new Vector2(-1513f, 3079f);
            // The last node added. Like own10929, it restores a flat 5f with Overs OfEitr when the
            // Block trigger fires. A node appended after it would follow the same order: AddNode
            // first, then the field assignments.
            n = Tree.AddNode(id39, name39, (NodeSize)size39, (Branch)branch39, position39, new List<Mod> { new Mod(Stat.Restore, 5f)
            {
                Form = Form.Flat,
                Gates = new Gate[1] { Gate.On(Trigger.Block, 0f, Subject.None) },
                Overs = new Subject[1] { Subject.OfEitr }
            } });
            n.Extra = null;
            n.Icon = "v2:eitr";
            n.Category = "Eitr";
            n.TopicTerms = new List<string>() { "Eitr", "Эйтр", "eitr", "on block" };
        }
    }
}
