/*
 * Registers a batch of passive-tree nodes through Tree.AddNode. Each call gives the node an id, a
 * display name, a size, a branch, a map position and its starting stats. The returned Node is held
 * in one reused local and then given presentation and lookup data: Extra, Icon, Category, Tags and
 * TopicTerms, plus mastery flags and selectable options on some notables. Of the 40 nodes, 36 form
 * pairs in which a nameless node (its name equals its id, and it has no stats) sits at its
 * partner's position with x negated. The method keeps no state of its own, and everything it
 * builds goes into Tree or onto the returned nodes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Adds own13482 through own13521 in id order. From own13484 to own13519 the nodes come in
        /// six blocks of six: Slam (Earth), Phantom Strikes (Wind), Minions (Spirit), Strength
        /// (War), then nameless Wind and Eitr nodes. The nameless Wind node mirrors the block's
        /// Slam node, and the nameless Eitr node mirrors its Minions node. Within each block,
        /// Strength mirrors Phantom Strikes. The fifth block (own13508–own13513) is made of
        /// Notables, and the last two nodes stand outside the block pattern.
        /// </summary>
        private static void Nodes96()
        {
            // own13482 and own13483 use their id as the display name and an empty stat array.
            // Neither has a mirrored partner among the positions set here: nothing is placed at
            // (-4150, -168) or (1930, 3678).
            Node node = Tree.AddNode("own13482", "own13482", NodeSize.Small, Branch.Wind, new Vector2(4150f, -168f), Array.Empty<(Stat, float)>());
            // Extra, Icon and Category are set to null explicitly after AddNode, so these nodes
            // end up null in those fields whatever AddNode itself leaves there.
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            node = Tree.AddNode("own13483", "own13483", NodeSize.Small, Branch.Eitr, new Vector2(-1930f, 3678f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            // Each node with Mod stats gets a freshly built list rather than a cleared one. No two
            // nodes are handed the same list object, so adding mods for a later node cannot change
            // a list an earlier node received.
            List<Mod> mods = new List<Mod>();
            // AreaPct is scoped to Subject.Slam through Overs and leaves Form at the Mod default.
            // The minion mods below, by contrast, set Form.Inc explicitly.
            mods.Add(new Mod(Stat.AreaPct, 0.04f, false) { Overs = new[] { Subject.Slam } });
            // This Slam node sits at (-4236, -169). The nameless Wind node own13488 is placed at
            // (4236, -169), the same point with x negated. Each later Slam node pairs with the
            // nameless Wind node of its block in the same way.
            node = Tree.AddNode("own13484", "Slam Shockwave", NodeSize.Small, Branch.Earth, new Vector2(-4236f, -169f), mods);
            node.Extra = null;
            node.Icon = "v2:slam";
            node.Category = "Slams";
            // TopicTerms hold the category name in English and Russian, followed by extra English
            // phrasings of the same topic.
            node.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };

            // Phantom Strikes nodes build their one Mod inline. PhantomStrikeChance uses
            // Form.Flat, not Form.Inc, and every small Phantom Strikes node here uses the same
            // 0.04 value.
            node = Tree.AddNode("own13485", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(2264f, -3584f),
                new List<Mod> { new Mod(Stat.PhantomStrikeChance, 0.04f, false) { Form = Form.Flat } });
            node.Extra = null;
            node.Icon = "v2:phantom-strikes";
            node.Category = "Phantom Strikes";
            // Tags are a separate list from TopicTerms. Among the small nodes, only the Phantom
            // Strikes nodes set Tags.
            node.Tags = new List<string> { "phantom", "melee" };
            node.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары" };

            mods = new List<Mod>();
            // Minion damage is Form.Inc scoped by Overs to Subject.Minion. The first two blocks
            // use DamagePct 0.08, the next two use AttackSpeedPct 0.02, and the last block returns
            // to DamagePct.
            mods.Add(new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
            node = Tree.AddNode("own13486", "Minions", NodeSize.Small, Branch.Spirit, new Vector2(1972f, 3753f), mods);
            node.Extra = null;
            node.Icon = "v2:minions";
            node.Category = "Minions";
            node.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };

            // Strength passes a (Stat, float) tuple array rather than a Mod list, so no Form or
            // Overs can be given. Here AttrMight is 6, while own13499 and own13505 use a Mod with
            // Form.Inc and 0.04 for the same stat.
            node = Tree.AddNode("own13487", "Strength", NodeSize.Small, Branch.War, new Vector2(-2264f, -3584f), new[] { (Stat.AttrMight, 6f) });
            node.Extra = null;
            node.Icon = "v2:attribute-strength";
            node.Category = "Attributes";
            node.TopicTerms = new List<string> { "Attributes", "Атрибуты" };

            // Nameless Wind node, mirroring the Slam Shockwave node own13484 at (-4236, -169).
            node = Tree.AddNode("own13488", "own13488", NodeSize.Small, Branch.Wind, new Vector2(4236f, -169f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            // Nameless Eitr node, mirroring the Minions node own13486 at (1972, 3753).
            node = Tree.AddNode("own13489", "own13489", NodeSize.Small, Branch.Eitr, new Vector2(-1972f, 3753f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            mods = new List<Mod>();
            mods.Add(new Mod(Stat.AreaPct, 0.04f, false) { Overs = new[] { Subject.Slam } });
            // Each new block moves the Slam chain further out on x: -4236, then -4302, -4406 and
            // -4480, reaching the notable at -4468 before coming back in to -4347.
            node = Tree.AddNode("own13490", "Slam Shockwave", NodeSize.Small, Branch.Earth, new Vector2(-4302f, -196f), mods);
            node.Extra = null;
            node.Icon = "v2:slam";
            node.Category = "Slams";
            node.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };

            node = Tree.AddNode("own13491", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(2321f, -3628f),
                new List<Mod> { new Mod(Stat.PhantomStrikeChance, 0.04f, false) { Form = Form.Flat } });
            node.Extra = null;
            node.Icon = "v2:phantom-strikes";
            node.Category = "Phantom Strikes";
            node.Tags = new List<string> { "phantom", "melee" };
            node.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары" };

            mods = new List<Mod>();
            mods.Add(new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
            node = Tree.AddNode("own13492", "Minions", NodeSize.Small, Branch.Spirit, new Vector2(1981f, 3824f), mods);
            node.Extra = null;
            node.Icon = "v2:minions";
            node.Category = "Minions";
            node.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };

            node = Tree.AddNode("own13493", "Strength", NodeSize.Small, Branch.War, new Vector2(-2321f, -3628f), new[] { (Stat.AttrMight, 6f) });
            node.Extra = null;
            node.Icon = "v2:attribute-strength";
            node.Category = "Attributes";
            node.TopicTerms = new List<string> { "Attributes", "Атрибуты" };

            node = Tree.AddNode("own13494", "own13494", NodeSize.Small, Branch.Wind, new Vector2(4302f, -196f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            node = Tree.AddNode("own13495", "own13495", NodeSize.Small, Branch.Eitr, new Vector2(-1981f, 3824f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            mods = new List<Mod>();
            // CostPct takes a negative value, -0.04, with no Form set. The Valley Hammer notable
            // uses -0.05 for the same stat and subject.
            mods.Add(new Mod(Stat.CostPct, -0.04f, false) { Overs = new[] { Subject.Slam } });
            node = Tree.AddNode("own13496", "Slams", NodeSize.Small, Branch.Earth, new Vector2(-4406f, -223f), mods);
            node.Extra = null;
            node.Icon = "v2:slam";
            node.Category = "Slams";
            node.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };

            node = Tree.AddNode("own13497", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(2396f, -3704f),
                new List<Mod> { new Mod(Stat.PhantomStrikeChance, 0.04f, false) { Form = Form.Flat } });
            node.Extra = null;
            node.Icon = "v2:phantom-strikes";
            node.Category = "Phantom Strikes";
            node.Tags = new List<string> { "phantom", "melee" };
            node.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары" };

            mods = new List<Mod>();
            // From this block on, the small Minions nodes give AttackSpeedPct 0.02 instead of
            // DamagePct 0.08. Zeal of the Host later combines both, at 0.2 and 0.05.
            mods.Add(new Mod(Stat.AttackSpeedPct, 0.02f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
            node = Tree.AddNode("own13498", "Minions", NodeSize.Small, Branch.Spirit, new Vector2(2010f, 3927f), mods);
            node.Extra = null;
            node.Icon = "v2:minions";
            node.Category = "Minions";
            node.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };

            node = Tree.AddNode("own13499", "Strength", NodeSize.Small, Branch.War, new Vector2(-2396f, -3704f),
                new List<Mod> { new Mod(Stat.AttrMight, 0.04f, false) { Form = Form.Inc } });
            node.Extra = null;
            node.Icon = "v2:attribute-strength";
            node.Category = "Attributes";
            node.TopicTerms = new List<string> { "Attributes", "Атрибуты" };

            node = Tree.AddNode("own13500", "own13500", NodeSize.Small, Branch.Wind, new Vector2(4406f, -223f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            node = Tree.AddNode("own13501", "own13501", NodeSize.Small, Branch.Eitr, new Vector2(-2010f, 3927f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            mods = new List<Mod>();
            mods.Add(new Mod(Stat.CostPct, -0.04f, false) { Overs = new[] { Subject.Slam } });
            node = Tree.AddNode("own13502", "Slams", NodeSize.Small, Branch.Earth, new Vector2(-4480f, -280f), mods);
            node.Extra = null;
            node.Icon = "v2:slam";
            node.Category = "Slams";
            node.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };

            node = Tree.AddNode("own13503", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(2483f, -3740f),
                new List<Mod> { new Mod(Stat.PhantomStrikeChance, 0.04f, false) { Form = Form.Flat } });
            node.Extra = null;
            node.Icon = "v2:phantom-strikes";
            node.Category = "Phantom Strikes";
            node.Tags = new List<string> { "phantom", "melee" };
            node.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары" };

            mods = new List<Mod>();
            mods.Add(new Mod(Stat.AttackSpeedPct, 0.02f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
            node = Tree.AddNode("own13504", "Minions", NodeSize.Small, Branch.Spirit, new Vector2(1997f, 4020f), mods);
            node.Extra = null;
            node.Icon = "v2:minions";
            node.Category = "Minions";
            node.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };

            node = Tree.AddNode("own13505", "Strength", NodeSize.Small, Branch.War, new Vector2(-2483f, -3740f),
                new List<Mod> { new Mod(Stat.AttrMight, 0.04f, false) { Form = Form.Inc } });
            node.Extra = null;
            node.Icon = "v2:attribute-strength";
            node.Category = "Attributes";
            node.TopicTerms = new List<string> { "Attributes", "Атрибуты" };

            node = Tree.AddNode("own13506", "own13506", NodeSize.Small, Branch.Wind, new Vector2(4480f, -280f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            node = Tree.AddNode("own13507", "own13507", NodeSize.Small, Branch.Eitr, new Vector2(-1997f, 4020f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            mods = new List<Mod>();
            // The Valley Hammer notable stacks two Slam-scoped mods, AreaPct 0.1 and CostPct
            // -0.05. Each is larger in size than the small nodes' 0.04 and -0.04.
            mods.Add(new Mod(Stat.AreaPct, 0.1f, false) { Overs = new[] { Subject.Slam } });
            mods.Add(new Mod(Stat.CostPct, -0.05f, false) { Overs = new[] { Subject.Slam } });
            // Placed at (-4468, -385); its nameless mirror own13512 is at (4468, -385).
            node = Tree.AddNode("own13508", "Valley Hammer", NodeSize.Notable, Branch.Earth, new Vector2(-4468f, -385f), mods);
            node.Extra = null;
            node.Icon = "v2:slam";
            node.Category = "Slams";
            node.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };
            // Four nodes here set MasteryNotable: Valley Hammer, Zeal of the Host, own13512 and
            // own13513. Only Valley Hammer also sets a MasteryId and Options.
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:plan-slam";
            // Three options, each with its own Name, Id, Icon and a single Mod of value 1 on a
            // distinct MasterySlam stat. All three set Broken to false and Extra to null, and
            // their ids o2068–o2070 run in sequence.
            node.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    Name = "Ground Strike", Id = "o2068", Icon = "v2m:plan-slam-m-8dd67acb", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.MasterySlam1, 1f, false) }
                },
                new NodeOption
                {
                    Name = "Fault Line", Id = "o2069", Icon = "v2m:plan-slam-m-60194fe9", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.MasterySlam2, 1f, false) }
                },
                new NodeOption
                {
                    Name = "Raise the Earth", Id = "o2070", Icon = "v2m:plan-slam-m-c6419868", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.MasterySlam3, 1f, false) }
                }
            };

            mods = new List<Mod>();
            // Rending Apparition pairs a flat PhantomStrikeChance 0.1 with CritChance Form.Inc 0.3
            // scoped to Subject.PhantomStrike.
            mods.Add(new Mod(Stat.PhantomStrikeChance, 0.1f, false) { Form = Form.Flat });
            mods.Add(new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc, Overs = new[] { Subject.PhantomStrike } });
            node = Tree.AddNode("own13509", "Rending Apparition", NodeSize.Notable, Branch.Sky, new Vector2(2568f, -3677f), mods);
            node.Extra = null;
            node.Icon = "v2:phantom-strikes";
            node.Category = "Phantom Strikes";
            node.Tags = new List<string> { "phantom", "melee" };
            // This notable's TopicTerms extend the small nodes' two entries with three more
            // phrasings in English and Russian.
            node.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары", "Phantom strike", "with phantom strikes", "фантомными ударами" };

            mods = new List<Mod>();
            // Zeal of the Host applies both minion stats at once, DamagePct 0.2 and AttackSpeedPct
            // 0.05, each Form.Inc over Subject.Minion. It is mirrored by own13513 at (-1900,
            // 4062).
            mods.Add(new Mod(Stat.DamagePct, 0.2f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
            mods.Add(new Mod(Stat.AttackSpeedPct, 0.05f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
            node = Tree.AddNode("own13510", "Zeal of the Host", NodeSize.Notable, Branch.Spirit, new Vector2(1900f, 4062f), mods);
            node.Extra = null;
            node.Icon = "v2:minions";
            node.Category = "Minions";
            node.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
            node.MasteryNotable = true;

            // Mountain Roots uses the tuple form with AttrMight 15, against 6 on the small flat
            // nodes. It mirrors Rending Apparition at (2568, -3677) and sets no mastery flag.
            node = Tree.AddNode("own13511", "Mountain Roots", NodeSize.Notable, Branch.War, new Vector2(-2568f, -3677f), new[] { (Stat.AttrMight, 15f) });
            node.Extra = null;
            node.Icon = "v2:attribute-strength";
            node.Category = "Attributes";
            node.TopicTerms = new List<string> { "Attributes", "Атрибуты" };

            // The nameless notables own13512 and own13513 have no stats yet still set
            // MasteryNotable to true.
            node = Tree.AddNode("own13512", "own13512", NodeSize.Notable, Branch.Wind, new Vector2(4468f, -385f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
            node.MasteryNotable = true;

            node = Tree.AddNode("own13513", "own13513", NodeSize.Notable, Branch.Eitr, new Vector2(-1900f, 4062f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
            node.MasteryNotable = true;

            mods = new List<Mod>();
            mods.Add(new Mod(Stat.AreaPct, 0.04f, false) { Overs = new[] { Subject.Slam } });
            // The last block repeats the first block's stats (AreaPct 0.04, flat Strength 6,
            // minion DamagePct 0.08) at positions that move back from the notables. For example,
            // the Slam node is at x -4347, against -4468 for Valley Hammer.
            node = Tree.AddNode("own13514", "Slam Shockwave", NodeSize.Small, Branch.Earth, new Vector2(-4347f, -370f), mods);
            node.Extra = null;
            node.Icon = "v2:slam";
            node.Category = "Slams";
            node.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };

            node = Tree.AddNode("own13515", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(2494f, -3580f),
                new List<Mod> { new Mod(Stat.PhantomStrikeChance, 0.04f, false) { Form = Form.Flat } });
            node.Extra = null;
            node.Icon = "v2:phantom-strikes";
            node.Category = "Phantom Strikes";
            node.Tags = new List<string> { "phantom", "melee" };
            node.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары" };

            mods = new List<Mod>();
            mods.Add(new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
            node = Tree.AddNode("own13516", "Minions", NodeSize.Small, Branch.Spirit, new Vector2(1853f, 3950f), mods);
            node.Extra = null;
            node.Icon = "v2:minions";
            node.Category = "Minions";
            node.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };

            node = Tree.AddNode("own13517", "Strength", NodeSize.Small, Branch.War, new Vector2(-2494f, -3580f), new[] { (Stat.AttrMight, 6f) });
            node.Extra = null;
            node.Icon = "v2:attribute-strength";
            node.Category = "Attributes";
            node.TopicTerms = new List<string> { "Attributes", "Атрибуты" };

            node = Tree.AddNode("own13518", "own13518", NodeSize.Small, Branch.Wind, new Vector2(4347f, -370f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            node = Tree.AddNode("own13519", "own13519", NodeSize.Small, Branch.Eitr, new Vector2(-1853f, 3950f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            mods = new List<Mod>();
            // Steadfast Bulwark gives CostPct -0.02 with Form.Inc over Subject.Block. Its Tags are
            // all Russian words, and its TopicTerms mix English and Russian. No node here sits at
            // its x-mirror.
            mods.Add(new Mod(Stat.CostPct, -0.02f, false) { Form = Form.Inc, Overs = new[] { Subject.Block } });
            node = Tree.AddNode("own13520", "Steadfast Bulwark", NodeSize.Small, Branch.Earth, new Vector2(-3694f, -373f), mods);
            node.Extra = null;
            node.Icon = "v2:block";
            node.Category = "Blocking Movement";
            node.Tags = new List<string> { "щит", "блок", "поднятый щит", "передвижение", "скорость" };
            node.TopicTerms = new List<string> { "Blocking Movement", "Передвижение при блокировании", "block", "when blocking" };

            mods = new List<Mod>();
            // Projectile Damage gives DamagePct 0.06 with Form.Inc over Subject.Projectile on
            // Branch.Sky. Like Steadfast Bulwark it has no mirrored partner, and it is the last
            // node the method adds.
            mods.Add(new Mod(Stat.DamagePct, 0.06f, false) { Form = Form.Inc, Overs = new[] { Subject.Projectile } });
            node = Tree.AddNode("own13521", "Projectile Damage", NodeSize.Small, Branch.Sky, new Vector2(2170f, -3013f), mods);
            node.Extra = null;
            node.Icon = "v2:projectiles";
            node.Category = "Projectiles";
            node.TopicTerms = new List<string> { "Projectiles", "Снаряды" };
        }
    }
}
