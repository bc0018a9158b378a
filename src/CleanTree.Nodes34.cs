/*
 * Registers forty passive-tree nodes, with ids own10736 through own10775, by calling Tree.AddNode.
 * Each call passes an id, a display name, a NodeSize, a Branch, a 2D position and, on most nodes,
 * the node's stat mods. The node returned by each call is then given an icon key, a category and
 * search terms; some nodes also get tags, mastery flags or selectable options. Many nodes come in
 * mirrored pairs: a Wind node at (x, y) has a War counterpart at (-x, y), and Eitr shock nodes sit
 * opposite Eitr spirit nodes across x = 0. No node is looked up again once its block ends, so the
 * only state shared between entries is whatever Tree keeps from each AddNode call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Each node is built inside its own brace block, so the local name node can be declared
        /// again for every entry. Without the braces, the repeated declarations in one scope would
        /// not compile.
        /// </summary>
        private static void Nodes34()
        {
            {
                // Both mods are limited to Subject.Fists. The DamagePct mod sets no Form and keeps
                // whatever the Mod constructor leaves, while the CritChance mod sets Form.Inc
                // explicitly.
                Node node = Tree.AddNode("own10736", "Fists and Unarmed", NodeSize.Small, Branch.Wind, new Vector2(3173f, -616f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Overs = new Subject[] { Subject.Fists } }, new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Fists } } });
                // Every node in this method sets Extra to null. Among the options, Dash Punch puts
                // its text in its own Extra and Phantom Fist leaves it null.
                node.Extra = null;
                node.Icon = "v2:fists";
                node.Category = "Fists";
                // TopicTerms holds the category name, its Russian form and lowercase phrases such
                // as "with fists". Fist nodes later in the method repeat this exact list.
                node.TopicTerms = new List<string> { "Fists", "Кулаки", "unarmed", "with fists" };
            }
            {
                // This node mirrors Spirit node own10740 across x = 0: (-1053, 3056) against
                // (1053, 3056). The second mod lists two subjects, Shock and VsWet.
                Node node = Tree.AddNode("own10737", "Shock", NodeSize.Small, Branch.Eitr, new Vector2(-1053f, 3056f), new List<Mod> { new Mod(Stat.StunChance, 0.02f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Shock } }, new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Shock, Subject.VsWet } } });
                node.Extra = null;
                node.Icon = "v2:shock";
                node.Category = "Lightning and Shock";
                node.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "shock", "against wet targets" };
            }
            {
                // This node mirrors own10736: y stays at -616 and x flips from 3173 to -3173.
                // Compared with the fist node, the two mods come in the opposite order and the
                // damage value is 0.05f instead of 0.08f.
                Node node = Tree.AddNode("own10738", "Clubs", NodeSize.Small, Branch.War, new Vector2(-3173f, -616f), new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Clubs } }, new Mod(Stat.DamagePct, 0.05f, false) { Overs = new Subject[] { Subject.Clubs } } });
                node.Extra = null;
                node.Icon = "v2:weapon-clubs";
                node.Category = "Clubs";
                node.TopicTerms = new List<string> { "Clubs", "Дубины", "club", "with clubs" };
            }
            {
                // This node has an empty name and uses the AddNode overload without mods. Icon is
                // null, and Category is an empty string rather than null as on own10767.
                Node node = Tree.AddNode("own10739", "", NodeSize.Small, Branch.Wind, new Vector2(2120f, -2440f));
                node.Extra = null;
                node.Icon = null;
                node.Category = "";
            }
            {
                // The two mods have different subjects: a negative CostPct of -0.03f on Spell and
                // a DamagePct on Spirit, both Form.Inc. Spirit nodes also set Tags, which the fist
                // and club nodes do not.
                Node node = Tree.AddNode("own10740", "Spirit Damage", NodeSize.Small, Branch.Eitr, new Vector2(1053f, 3056f), new List<Mod> { new Mod(Stat.CostPct, -0.03f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Spell } }, new Mod(Stat.DamagePct, 0.06f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Spirit } } });
                node.Extra = null;
                node.Icon = "v2:spirit";
                node.Category = "Spirit Damage";
                node.Tags = new List<string> { "Spirit Damage" };
                node.TopicTerms = new List<string> { "Spirit Damage" };
            }
            {
                // This notable has a single AilmentBuildPct of 0.4f limited to TwoHanded and
                // Staggering, with no Form set. Its position (-2230, -2530) is mirrored by the
                // empty Wind notable own10745 at (2230, -2530).
                Node node = Tree.AddNode("own10741", "Two-Hander's Weight", NodeSize.Notable, Branch.War, new Vector2(-2230f, -2530f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.4f, false) { Overs = new Subject[] { Subject.TwoHanded, Subject.Staggering } } });
                node.Extra = null;
                node.Icon = "v2:twohanded";
                node.Category = "Two-Handed Weapons";
                node.TopicTerms = new List<string> { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons", "stagger" };
            }
            {
                // This is the only node in the method that sets a MasteryId and Options. Crit
                // chance uses Form.Inc here, while crit damage uses Form.Flat.
                Node node = Tree.AddNode("own10742", "Fenring's Claw", NodeSize.Notable, Branch.Wind, new Vector2(3306f, -666f), new List<Mod> { new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Fists } }, new Mod(Stat.CritDamagePct, 0.2f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Fists } } });
                node.Extra = null;
                node.Icon = "v2:fists";
                node.Category = "Fists";
                node.TopicTerms = new List<string> { "Fists", "Кулаки", "unarmed", "with fists" };
                // Lightning Loop (own10743) and Enchanted Edge (own10746) also set MasteryNotable
                // to true, but they give no MasteryId and no options.
                node.MasteryNotable = true;
                node.MasteryId = "cat:pov:partial-dex-fists";
                // Each of the two options has its own id, icon, Broken set to false and a Mods
                // list. Both grant their stat with the value 1f and Form.Flat. Only Phantom Fist
                // narrows its mod, through Overs, to Fists and ChargedAttack.
                node.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dash Punch", Id = "o2113", Icon = "v2m:newtry-FistDash", Broken = false, Extra = "Charged fist and unarmed attacks dash towards the aimed target, stopping at striking range when the hit is released. Obstacles stop the dash; area modifiers do not increase its range.", Mods = new List<Mod> { new Mod(Stat.FistDash, 1f, false) { Form = Form.Flat } } },
                new NodeOption { Name = "Phantom Fist", Id = "o2466", Icon = "v2m:newtry-PhantomFist", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.PhantomStrikeChance, 1f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Fists, Subject.ChargedAttack } } } }
            };
            }
            {
                // Both mods share the same Overs pair, Shock and VsWet. Unlike the small shock
                // nodes, this notable adds a duration mod and a "shock" tag.
                Node node = Tree.AddNode("own10743", "Lightning Loop", NodeSize.Notable, Branch.Eitr, new Vector2(-1076f, 3196f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Shock, Subject.VsWet } }, new Mod(Stat.AilmentDurationPct, 0.15f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Shock, Subject.VsWet } } });
                node.Extra = null;
                node.Icon = "v2:shock";
                node.Category = "Lightning and Shock";
                node.Tags = new List<string> { "shock" };
                node.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "shock", "against wet targets" };
                node.MasteryNotable = true;
            }
            {
                // The name uses a typographic apostrophe (’), while Fenring's Claw and Drengr's
                // Answer use the ASCII one. An ordinal string comparison treats these as different
                // characters.
                Node node = Tree.AddNode("own10744", "Bonebreaker’s Grip", NodeSize.Notable, Branch.War, new Vector2(-3306f, -666f), new List<Mod> { new Mod(Stat.CostPct, -0.1f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Clubs } } });
                node.Extra = null;
                node.Icon = "v2:weapon-clubs";
                node.Category = "Clubs";
                node.TopicTerms = new List<string> { "Clubs", "Дубины", "club", "with clubs" };
            }
            {
                // This empty Wind notable mirrors own10741: (2230, -2530) against (-2230, -2530).
                // Like own10739, it has no mods, a null Icon and an empty Category.
                Node node = Tree.AddNode("own10745", "", NodeSize.Notable, Branch.Wind, new Vector2(2230f, -2530f));
                node.Extra = null;
                node.Icon = null;
                node.Category = "";
            }
            {
                // The two DamagePct mods of 0.15f are kept as separate entries, one limited to
                // Spirit and one to Spell, rather than as one mod with both subjects.
                Node node = Tree.AddNode("own10746", "Enchanted Edge", NodeSize.Notable, Branch.Eitr, new Vector2(1076f, 3196f), new List<Mod> { new Mod(Stat.DamagePct, 0.15f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Spirit } }, new Mod(Stat.DamagePct, 0.15f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Spell } } });
                node.Extra = null;
                node.Icon = "v2:spirit";
                node.Category = "Spirit Damage";
                node.Tags = new List<string> { "Spirit Damage" };
                node.TopicTerms = new List<string> { "Spirit Damage" };
                node.MasteryNotable = true;
            }
            {
                // This node uses the same stat and value as the other Two-Handed Melee small node,
                // own10753. Its TopicTerms add "melee" and "in melee", which match its second
                // subject, Melee.
                Node node = Tree.AddNode("own10747", "Two-Handed Melee Weapons", NodeSize.Small, Branch.War, new Vector2(-2320f, -2670f), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.TwoHanded, Subject.Melee } } });
                node.Extra = null;
                node.Icon = "v2:twohanded";
                node.Category = "Two-Handed Weapons";
                node.TopicTerms = new List<string> { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons", "melee", "in melee" };
            }
            {
                // This node, own10754 and the club nodes own10750 and own10756 each carry only the
                // 0.12f Inc crit chance mod, with no damage mod.
                Node node = Tree.AddNode("own10748", "Fists and Unarmed", NodeSize.Small, Branch.Wind, new Vector2(3472f, -674f), new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Fists } } });
                node.Extra = null;
                node.Icon = "v2:fists";
                node.Category = "Fists";
                node.TopicTerms = new List<string> { "Fists", "Кулаки", "unarmed", "with fists" };
            }
            {
                // This node mirrors Spirit node own10752 at (1152, 3344).
                Node node = Tree.AddNode("own10749", "Shock", NodeSize.Small, Branch.Eitr, new Vector2(-1152f, 3344f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Shock, Subject.VsWet } } });
                node.Extra = null;
                node.Icon = "v2:shock";
                node.Category = "Lightning and Shock";
                node.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "shock", "against wet targets" };
            }
            {
                // This node mirrors own10748: (-3472, -674) against (3472, -674).
                Node node = Tree.AddNode("own10750", "Clubs", NodeSize.Small, Branch.War, new Vector2(-3472f, -674f), new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Clubs } } });
                node.Extra = null;
                node.Icon = "v2:weapon-clubs";
                node.Category = "Clubs";
                node.TopicTerms = new List<string> { "Clubs", "Дубины", "club", "with clubs" };
            }
            {
                // This empty Wind node mirrors own10747: (2320, -2670) against (-2320, -2670).
                Node node = Tree.AddNode("own10751", "", NodeSize.Small, Branch.Wind, new Vector2(2320f, -2670f));
                node.Extra = null;
                node.Icon = null;
                node.Category = "";
            }
            {
                // Spirit small nodes like this one keep only the 0.06f Inc DamagePct. The negative
                // spell cost mod appears only on own10740.
                Node node = Tree.AddNode("own10752", "Spirit Damage", NodeSize.Small, Branch.Eitr, new Vector2(1152f, 3344f), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Spirit } } });
                node.Extra = null;
                node.Icon = "v2:spirit";
                node.Category = "Spirit Damage";
                node.Tags = new List<string> { "Spirit Damage" };
                node.TopicTerms = new List<string> { "Spirit Damage" };
            }
            {
                // The x of -2190 is paired with 2191 on own10757, so the two nodes are one unit
                // away from an exact mirror.
                Node node = Tree.AddNode("own10753", "Two-Handed Melee Weapons", NodeSize.Small, Branch.War, new Vector2(-2190f, -2660f), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.TwoHanded, Subject.Melee } } });
                node.Extra = null;
                node.Icon = "v2:twohanded";
                node.Category = "Two-Handed Weapons";
                node.TopicTerms = new List<string> { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons", "melee", "in melee" };
            }
            {
                // This node mirrors club node own10756: (3399, -567) against (-3399, -567).
                Node node = Tree.AddNode("own10754", "Fists and Unarmed", NodeSize.Small, Branch.Wind, new Vector2(3399f, -567f), new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Fists } } });
                node.Extra = null;
                node.Icon = "v2:fists";
                node.Category = "Fists";
                node.TopicTerms = new List<string> { "Fists", "Кулаки", "unarmed", "with fists" };
            }
            {
                // This node mirrors Spirit node own10758: (-1209, 3227) against (1208, 3227),
                // again one unit off in x.
                Node node = Tree.AddNode("own10755", "Shock", NodeSize.Small, Branch.Eitr, new Vector2(-1209f, 3227f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Shock, Subject.VsWet } } });
                node.Extra = null;
                node.Icon = "v2:shock";
                node.Category = "Lightning and Shock";
                node.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "shock", "against wet targets" };
            }
            {
                // This node has the same mod as own10750 and differs only in id and position.
                Node node = Tree.AddNode("own10756", "Clubs", NodeSize.Small, Branch.War, new Vector2(-3399f, -567f), new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Clubs } } });
                node.Extra = null;
                node.Icon = "v2:weapon-clubs";
                node.Category = "Clubs";
                node.TopicTerms = new List<string> { "Clubs", "Дубины", "club", "with clubs" };
            }
            {
                // The empty name, null Icon and empty Category follow the same pattern as own10739
                // and own10751.
                Node node = Tree.AddNode("own10757", "", NodeSize.Small, Branch.Wind, new Vector2(2191f, -2660f));
                node.Extra = null;
                node.Icon = null;
                node.Category = "";
            }
            {
                // The Tags and TopicTerms both hold only the single entry "Spirit Damage", with no
                // Russian form.
                Node node = Tree.AddNode("own10758", "Spirit Damage", NodeSize.Small, Branch.Eitr, new Vector2(1208f, 3227f), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Spirit } } });
                node.Extra = null;
                node.Icon = "v2:spirit";
                node.Category = "Spirit Damage";
                node.Tags = new List<string> { "Spirit Damage" };
                node.TopicTerms = new List<string> { "Spirit Damage" };
            }
            {
                // This DamagePct of 0.3f carries a Gates array with Gate.On(Trigger.Block, 3f,
                // Subject.None), alongside Overs for TwoHanded and Melee. The TopicTerms add "on
                // block" to match the gate.
                Node node = Tree.AddNode("own10759", "Drengr's Answer", NodeSize.Notable, Branch.War, new Vector2(-2080f, -2580f), new List<Mod> { new Mod(Stat.DamagePct, 0.3f, false) { Gates = new Gate[] { Gate.On(Trigger.Block, 3f, Subject.None) }, Overs = new Subject[] { Subject.TwoHanded, Subject.Melee } } });
                node.Extra = null;
                node.Icon = "v2:twohanded";
                node.Category = "Two-Handed Weapons";
                node.TopicTerms = new List<string> { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons", "melee", "in melee", "on block" };
            }
            {
                // This node has the same two mods as Fenring's Claw but no mastery flag and no
                // options. It mirrors True Bludgeon at (-3274, -511).
                Node node = Tree.AddNode("own10760", "Bare Bones", NodeSize.Notable, Branch.Wind, new Vector2(3274f, -511f), new List<Mod> { new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Fists } }, new Mod(Stat.CritDamagePct, 0.2f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Fists } } });
                node.Extra = null;
                node.Icon = "v2:fists";
                node.Category = "Fists";
                node.TopicTerms = new List<string> { "Fists", "Кулаки", "unarmed", "with fists" };
            }
            {
                // This node keeps only the 0.4f build mod from Lightning Loop, without the
                // duration mod or the mastery flag. It still sets the "shock" tag.
                Node node = Tree.AddNode("own10761", "Thunder in the Reeds", NodeSize.Notable, Branch.Eitr, new Vector2(-1194f, 3091f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Shock, Subject.VsWet } } });
                node.Extra = null;
                node.Icon = "v2:shock";
                node.Category = "Lightning and Shock";
                node.Tags = new List<string> { "shock" };
                node.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "shock", "against wet targets" };
            }
            {
                // The club notable has a single Inc crit chance of 0.3f.
                Node node = Tree.AddNode("own10762", "True Bludgeon", NodeSize.Notable, Branch.War, new Vector2(-3274f, -511f), new List<Mod> { new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Clubs } } });
                node.Extra = null;
                node.Icon = "v2:weapon-clubs";
                node.Category = "Clubs";
                node.TopicTerms = new List<string> { "Clubs", "Дубины", "club", "with clubs" };
            }
            {
                // This empty Wind notable mirrors Drengr's Answer: (2080, -2580) against (-2080,
                // -2580).
                Node node = Tree.AddNode("own10763", "", NodeSize.Notable, Branch.Wind, new Vector2(2080f, -2580f));
                node.Extra = null;
                node.Icon = null;
                node.Category = "";
            }
            {
                // This Spirit notable keeps one of Enchanted Edge's two 0.15f mods, the Spirit
                // one, and does not set MasteryNotable.
                Node node = Tree.AddNode("own10764", "Song of Enchantment", NodeSize.Notable, Branch.Eitr, new Vector2(1194f, 3091f), new List<Mod> { new Mod(Stat.DamagePct, 0.15f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Spirit } } });
                node.Extra = null;
                node.Icon = "v2:spirit";
                node.Category = "Spirit Damage";
                node.Tags = new List<string> { "Spirit Damage" };
                node.TopicTerms = new List<string> { "Spirit Damage" };
            }
            {
                // This call uses an AddNode overload that takes a (Stat, float) tuple instead of a
                // Mod list. Because of that, no Form or Overs can be attached to the 12f
                // CarryWeightFlat value.
                Node node = Tree.AddNode("own10765", "Carry Weight", NodeSize.Small, Branch.War, new Vector2(-1870f, -2650f), (Stat.CarryWeightFlat, 12f));
                node.Extra = null;
                node.Icon = "v2:capacity";
                node.Category = "Carry Capacity";
                node.TopicTerms = new List<string> { "Carry Capacity", "Грузоподъёмность" };
            }
            {
                // AdditionalProjectileChance of 0.08f uses Form.Flat. TopicTerms include
                // "Overflowing Chance" but no Russian form, unlike most categories in this method.
                Node node = Tree.AddNode("own10766", "Additional Projectile Chance", NodeSize.Small, Branch.Wind, new Vector2(3230f, -294f), new List<Mod> { new Mod(Stat.AdditionalProjectileChance, 0.08f, false) { Form = Form.Flat } });
                node.Extra = null;
                node.Icon = "v2:additional-projectiles";
                node.Category = "Projectiles";
                node.TopicTerms = new List<string> { "Projectiles", "Overflowing Chance", "additional projectile chance" };
            }
            {
                // The name repeats the id. The node has no mods, and both Icon and Category are
                // null rather than empty strings. It mirrors own10770: (-1360, 2944) against
                // (1360, 2944).
                Node node = Tree.AddNode("own10767", "own10767", NodeSize.Small, Branch.Eitr, new Vector2(-1360f, 2944f));
                node.Extra = null;
                node.Icon = null;
                node.Category = null;
            }
            {
                // The mod is AilmentBuildPct limited to Subject.Corrosion, with no Form set, even
                // though the category and icon refer to armour break.
                Node node = Tree.AddNode("own10768", "Armour Break", NodeSize.Small, Branch.War, new Vector2(-3230f, -294f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new Subject[] { Subject.Corrosion } } });
                node.Extra = null;
                node.Icon = "v2:armour-break";
                node.Category = "Armour Break";
                node.TopicTerms = new List<string> { "Armour Break", "Разрушение брони", "armour break" };
            }
            {
                // A negative CostPct of -0.04f with Form.Inc is limited to Subject.Evade. This
                // node mirrors own10765: (1870, -2650) against (-1870, -2650).
                Node node = Tree.AddNode("own10769", "Measured Evasion", NodeSize.Small, Branch.Wind, new Vector2(1870f, -2650f), new List<Mod> { new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Evade } } });
                node.Extra = null;
                node.Icon = "v2:evasion";
                node.Category = "Measured Evasion";
                node.TopicTerms = new List<string> { "Measured Evasion", "Размеренное уклонение" };
            }
            {
                // ProjectileSpeedPct of 0.04f is limited to both Spell and Projectile and sets no
                // Form. The TopicTerms carry phrases for both subjects.
                Node node = Tree.AddNode("own10770", "Spell Projectiles", NodeSize.Small, Branch.Eitr, new Vector2(1360f, 2944f), new List<Mod> { new Mod(Stat.ProjectileSpeedPct, 0.04f, false) { Overs = new Subject[] { Subject.Spell, Subject.Projectile } } });
                node.Extra = null;
                node.Icon = "v2:spell";
                node.Category = "Spells";
                node.TopicTerms = new List<string> { "Spells", "Заклинания", "spell", "with spells", "projectile", "with projectiles" };
            }
            {
                // This second Carry Weight node repeats own10765 with the same tuple overload. It
                // mirrors own10775: (-1860, -2520) against (1860, -2520).
                Node node = Tree.AddNode("own10771", "Carry Weight", NodeSize.Small, Branch.War, new Vector2(-1860f, -2520f), (Stat.CarryWeightFlat, 12f));
                node.Extra = null;
                node.Icon = "v2:capacity";
                node.Category = "Carry Capacity";
                node.TopicTerms = new List<string> { "Carry Capacity", "Грузоподъёмность" };
            }
            {
                // This node repeats own10766 and mirrors Armour Break node own10774: (3112, -351)
                // against (-3112, -351).
                Node node = Tree.AddNode("own10772", "Additional Projectile Chance", NodeSize.Small, Branch.Wind, new Vector2(3112f, -351f), new List<Mod> { new Mod(Stat.AdditionalProjectileChance, 0.08f, false) { Form = Form.Flat } });
                node.Extra = null;
                node.Icon = "v2:additional-projectiles";
                node.Category = "Projectiles";
                node.TopicTerms = new List<string> { "Projectiles", "Overflowing Chance", "additional projectile chance" };
            }
            {
                // Like own10767, this node's name is its id, it has no mods, and both Icon and
                // Category are null.
                Node node = Tree.AddNode("own10773", "own10773", NodeSize.Small, Branch.Eitr, new Vector2(-1252f, 2871f));
                node.Extra = null;
                node.Icon = null;
                node.Category = null;
            }
            {
                // This Armour Break node repeats own10768: the same 0.16f Corrosion build mod, at
                // a different position.
                Node node = Tree.AddNode("own10774", "Armour Break", NodeSize.Small, Branch.War, new Vector2(-3112f, -351f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new Subject[] { Subject.Corrosion } } });
                node.Extra = null;
                node.Icon = "v2:armour-break";
                node.Category = "Armour Break";
                node.TopicTerms = new List<string> { "Armour Break", "Разрушение брони", "armour break" };
            }
            {
                // This Measured Evasion node repeats own10769's -0.04f Evade cost mod. It is the
                // last node registered by this method.
                Node node = Tree.AddNode("own10775", "Measured Evasion", NodeSize.Small, Branch.Wind, new Vector2(1860f, -2520f), new List<Mod> { new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Evade } } });
                node.Extra = null;
                node.Icon = "v2:evasion";
                node.Category = "Measured Evasion";
                node.TopicTerms = new List<string> { "Measured Evasion", "Размеренное уклонение" };
            }
        }
    }
}
