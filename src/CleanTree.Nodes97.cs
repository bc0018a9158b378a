/*
 * Registers a batch of passive-tree nodes. Each Tree.AddNode call creates a node from an id,
 * display name, size, branch, 2D position and optional modifiers. The statements after that call
 * fill in the returned node's icon, category, tags and search terms, and for some nodes its
 * mastery options. A single local `node` is reused, so every assignment belongs to the most recent
 * AddNode above it, and moving a line across an AddNode would attach it to the wrong node. Nodes
 * without modifiers get their id as their name, and their Icon and Category are null. Many
 * positions recur with the x coordinate negated, such as (1524, 3386) for own13522 and (-1524,
 * 3386) for own13525.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no input and returns nothing; all of its work is the side effect of adding nodes
        /// to Tree. Calling it a second time would pass the same ids to AddNode again, and this
        /// method does nothing to decide what happens then.
        /// </summary>
        private static void Nodes97()
        {
            // Small staff node with one CastSpeedPct mod of 0.02f, limited through Overs to
            // Subject.Staves. No Form is set on this mod, so it keeps whatever Form the Mod
            // constructor leaves, unlike most mods here, which pass Form.Inc explicitly.
            Node node = Tree.AddNode("own13522", "Staves", NodeSize.Small, Branch.Emberheart, new Vector2(1524, 3386), new List<Mod>() { new Mod(Stat.CastSpeedPct, 0.02f) { Overs = new[] { Subject.Staves } } });
            // Extra is cleared right after every AddNode in this method, so whatever the new node
            // held there is replaced with null before any other property is set.
            node.Extra = null;
            node.Icon = "v2:weapon-staves";
            node.Category = "Staves";
            // TopicTerms mix the English category name, its Russian translation and extra
            // lowercase phrases. Every Staves node here repeats this exact list, so a change to
            // the wording has to be made on each copy.
            node.TopicTerms = new List<string> { "Staves", "Посохи", "staff", "with staves" };
            // CostPct of -0.02f with Form.Inc over Subject.Block, a negative value on a cost stat.
            // own13526 and own13529 reuse the same mod at other positions.
            node = Tree.AddNode("own13523", "Steadfast Bulwark", NodeSize.Small, Branch.WarLess, new Vector2(-2170, -3013), new List<Mod>() { new Mod(Stat.CostPct, -0.02f) { Form = Form.Inc, Overs = new[] { Subject.Block } } });
            node.Extra = null;
            node.Icon = "v2:block";
            node.Category = "Blocking Movement";
            node.TopicTerms = new List<string> { "Blocking Movement", "Передвижение при блокировании", "block", "when blocking" };
            // Small stamina node with StaminaRegenPct 0.04f Inc. It is one of the few nodes that
            // also set Tags, and its TopicTerms carry only the English and Russian category names.
            node = Tree.AddNode("own13524", "Stamina Recovery", NodeSize.Small, Branch.Wind, new Vector2(3694, -373), new List<Mod>() { new Mod(Stat.StaminaRegenPct, 0.04f) { Form = Form.Inc } });
            node.Extra = null;
            node.Icon = "v2:running";
            node.Category = "Running";
            node.Tags = new List<string> { "movement", "stamina", "running" };
            node.TopicTerms = new List<string> { "Running", "Бег" };
            // Uses the overload without modifiers, so the node's name is just its id. Icon and
            // Category are set to null, and no Tags or TopicTerms are given. Its position is
            // own13522's with x negated.
            node = Tree.AddNode("own13525", "own13525", NodeSize.Small, Branch.Eitr, new Vector2(-1524, 3386));
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
            node = Tree.AddNode("own13526", "Steadfast Bulwark", NodeSize.Small, Branch.WarLess, new Vector2(-3776, -441), new List<Mod>() { new Mod(Stat.CostPct, -0.02f) { Form = Form.Inc, Overs = new[] { Subject.Block } } });
            node.Extra = null;
            node.Icon = "v2:block";
            node.Category = "Blocking Movement";
            node.TopicTerms = new List<string> { "Blocking Movement", "Передвижение при блокировании", "block", "when blocking" };
            // Projectile damage of 0.06f Inc. The notable own13539 further down uses the same stat
            // and subject at 0.15f.
            node = Tree.AddNode("own13527", "Projectile Damage", NodeSize.Small, Branch.Wind, new Vector2(2270, -3050), new List<Mod>() { new Mod(Stat.DamagePct, 0.06f) { Form = Form.Inc, Overs = new[] { Subject.Projectile } } });
            node.Extra = null;
            node.Icon = "v2:projectiles";
            node.Category = "Projectiles";
            node.TopicTerms = new List<string> { "Projectiles", "Снаряды" };
            node = Tree.AddNode("own13528", "Staves", NodeSize.Small, Branch.Emberheart, new Vector2(1506, 3491), new List<Mod>() { new Mod(Stat.CastSpeedPct, 0.02f) { Overs = new[] { Subject.Staves } } });
            node.Extra = null;
            node.Icon = "v2:weapon-staves";
            node.Category = "Staves";
            node.TopicTerms = new List<string> { "Staves", "Посохи", "staff", "with staves" };
            node = Tree.AddNode("own13529", "Steadfast Bulwark", NodeSize.Small, Branch.WarLess, new Vector2(-2270, -3050), new List<Mod>() { new Mod(Stat.CostPct, -0.02f) { Form = Form.Inc, Overs = new[] { Subject.Block } } });
            node.Extra = null;
            node.Icon = "v2:block";
            node.Category = "Blocking Movement";
            node.TopicTerms = new List<string> { "Blocking Movement", "Передвижение при блокировании", "block", "when blocking" };
            // Repeats own13524's stamina mod at (3776, -441), which is own13526's position with x
            // negated.
            node = Tree.AddNode("own13530", "Stamina Recovery", NodeSize.Small, Branch.Wind, new Vector2(3776, -441), new List<Mod>() { new Mod(Stat.StaminaRegenPct, 0.04f) { Form = Form.Inc } });
            node.Extra = null;
            node.Icon = "v2:running";
            node.Category = "Running";
            node.Tags = new List<string> { "movement", "stamina", "running" };
            node.TopicTerms = new List<string> { "Running", "Бег" };
            node = Tree.AddNode("own13531", "own13531", NodeSize.Small, Branch.Eitr, new Vector2(-1506, 3491));
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
            // Slam node at (-4314, -285). Its area mod has no Form set. The empty node own13536
            // sits at (4314, -285) on the opposite side.
            node = Tree.AddNode("own13532", "Slam Shockwave", NodeSize.Small, Branch.WarLess, new Vector2(-4314, -285), new List<Mod>() { new Mod(Stat.AreaPct, 0.04f) { Overs = new[] { Subject.Slam } } });
            node.Extra = null;
            node.Icon = "v2:slam";
            node.Category = "Slams";
            node.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };
            // PhantomStrikeChance is given with Form.Flat rather than Form.Inc. This sets it apart
            // from the phantom-strike nodes own13548 and own13554, which raise AilmentBuildPct
            // with Form.Inc instead.
            node = Tree.AddNode("own13533", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(2404, -3594), new List<Mod>() { new Mod(Stat.PhantomStrikeChance, 0.04f) { Form = Form.Flat } });
            node.Extra = null;
            node.Icon = "v2:phantom-strikes";
            node.Category = "Phantom Strikes";
            node.Tags = new List<string> { "phantom", "melee" };
            node.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары" };
            // Minion damage of 0.08f Inc. Its TopicTerms are the longest list in this method, with
            // several English and Russian synonyms.
            node = Tree.AddNode("own13534", "Minions", NodeSize.Small, Branch.Emberheart, new Vector2(1910, 3879), new List<Mod>() { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Minion } } });
            node.Extra = null;
            node.Icon = "v2:minions";
            node.Category = "Minions";
            node.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
            // Uses the AddNode overload that takes (Stat, float) tuples instead of Mod objects, so
            // the tuple itself carries no Form, Overs or Gates. It grants AttrMight 6f, a whole
            // number, unlike the fractional values on the other mods.
            node = Tree.AddNode("own13535", "Strength", NodeSize.Small, Branch.War, new Vector2(-2404, -3594), new ValueTuple<Stat, float>[] { new ValueTuple<Stat, float>(Stat.AttrMight, 6f) });
            node.Extra = null;
            node.Icon = "v2:attribute-strength";
            node.Category = "Attributes";
            node.TopicTerms = new List<string> { "Attributes", "Атрибуты" };
            // Empty Wind node placed at own13532's position with x negated.
            node = Tree.AddNode("own13536", "own13536", NodeSize.Small, Branch.Wind, new Vector2(4314, -285));
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
            node = Tree.AddNode("own13537", "own13537", NodeSize.Small, Branch.Eitr, new Vector2(-1910, 3879));
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
            // Medium node with two mods. MoveSpeedPct 0.075f Inc applies only under a Gate built
            // from Condition.ShieldUp and 0f. A larger block cost reduction of -0.05f replaces the
            // -0.02f on the small nodes. Its Tags are Russian words, while the Wind nodes use
            // English tags.
            node = Tree.AddNode("own13538", "Shieldbearer's Tread", NodeSize.Medium, Branch.WarLess, new Vector2(-3595, -377), new List<Mod>() { new Mod(Stat.MoveSpeedPct, 0.075f) { Form = Form.Inc, Gates = new[] { new Gate(Condition.ShieldUp, 0f) } }, new Mod(Stat.CostPct, -0.05f) { Form = Form.Inc, Overs = new[] { Subject.Block } } });
            node.Extra = null;
            node.Icon = "v2:block";
            node.Category = "Blocking Movement";
            node.Tags = new List<string> { "щит", "блок", "поднятый щит", "передвижение", "скорость" };
            node.TopicTerms = new List<string> { "Blocking Movement", "Передвижение при блокировании", "while shield raised", "block", "when blocking" };
            node = Tree.AddNode("own13539", "Driving Force", NodeSize.Medium, Branch.Wind, new Vector2(2124, -2925), new List<Mod>() { new Mod(Stat.DamagePct, 0.15f) { Form = Form.Inc, Overs = new[] { Subject.Projectile } } });
            node.Extra = null;
            node.Icon = "v2:projectiles";
            node.Category = "Projectiles";
            node.TopicTerms = new List<string> { "Projectiles", "Снаряды" };
            // Marks the node as a mastery notable and links it to a mastery id. The Options list
            // below holds the choices for that mastery.
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:newtry-projectile-routes";
            // Five options with ids o2076 to o2080. Each of the first three grants one
            // projectile-behaviour stat at 1f. The last two have no icon and a single Flat
            // MasterySlot mod, and they are the only options in this method that set Extra text.
            node.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Цепь через боевые цели", Id = "o2076", Icon = "v2m:n-relay", Mods = new List<Mod> { new Mod(Stat.ProjectileChainCreated, 1f) } },
                new NodeOption { Name = "Обратная траектория", Id = "o2077", Icon = "v2m:n-return", Mods = new List<Mod> { new Mod(Stat.ProjectileReturn, 1f) } },
                new NodeOption { Name = "От стены к цели", Id = "o2078", Icon = "v2m:newtry-ProjectileWallChain", Mods = new List<Mod> { new Mod(Stat.ProjectileWallChain, 1f) } },
                new NodeOption { Name = "◇ Свободный вариант 1", Id = "o2079", Icon = null, Mods = new List<Mod> { new Mod(Stat.MasterySlot, 1f) { Form = Form.Flat } }, Extra = "Резерв темы. Игрового эффекта пока нет." },
                new NodeOption { Name = "◇ Свободный вариант 2", Id = "o2080", Icon = null, Mods = new List<Mod> { new Mod(Stat.MasterySlot, 1f) { Form = Form.Flat } }, Extra = "Резерв темы. Игрового эффекта пока нет." },
            };
            // Staff notable with 0.05f cast speed Inc over Staves, compared with 0.02f and no Form
            // on the small Staves nodes. Its option ids run from o2458 to o2461 and do not
            // continue the o2076 to o2080 range above, so option ids do not follow file order.
            node = Tree.AddNode("own13540", "Caster's Gesture", NodeSize.Medium, Branch.Emberheart, new Vector2(1471, 3302), new List<Mod>() { new Mod(Stat.CastSpeedPct, 0.05f) { Form = Form.Inc, Overs = new[] { Subject.Staves } } });
            node.Extra = null;
            node.Icon = "v2:weapon-staves";
            node.Category = "Staves";
            node.TopicTerms = new List<string> { "Staves", "Посохи", "staff", "with staves" };
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:newtry-cast";
            node.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // This option gates its mod with Gate.On(Trigger.Cast), a trigger-based gate.
                    // The node-level gates in this method are built as new Gate(Condition, 0f)
                    // instead. Further down, Spell Echo pairs RepeatChance 1f with
                    // RepeatDelaySeconds 0.2f, both over Staves, Cast and InfusedCast.
                    Name = "Заклинание подготавливает удар",
                    Id = "o2458",
                    Icon = "v2m:newtry-ChargeNextAttack-Cast",
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.ChargeNextAttack, 1f) { Gates = new[] { Gate.On(Trigger.Cast) } }
                    }
                },
                new NodeOption { Name = "Опорный каст", Id = "o2459", Icon = "v2m:n-prism", Mods = new List<Mod> { new Mod(Stat.SpellBlockAnchor, 1f) } },
                new NodeOption
                {
                    Name = "Gather the Elements",
                    Id = "o2460",
                    Icon = "v2m:gather-the-elements",
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.AbsorbGround, 1f) { Form = Form.Flat, Overs = new[] { Subject.Staves } }
                    }
                },
                new NodeOption
                {
                    Name = "Spell Echo",
                    Id = "o2461",
                    Icon = "v2m:newtry-SpellEcho",
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.RepeatChance, 1f) { Form = Form.Flat, Overs = new[] { Subject.Staves, Subject.Cast, Subject.InfusedCast } },
                        new Mod(Stat.RepeatDelaySeconds, 0.2f) { Form = Form.Flat, Overs = new[] { Subject.Staves, Subject.Cast, Subject.InfusedCast } }
                    }
                }
            };
            // Same two mods as own13538 under a different name. It sits at (-2124, -2925), which
            // is own13539's position with x negated.
            node = Tree.AddNode("own13541", "Walking Bastion", NodeSize.Medium, Branch.WarLess, new Vector2(-2124, -2925), new List<Mod>() { new Mod(Stat.MoveSpeedPct, 0.075f) { Form = Form.Inc, Gates = new[] { new Gate(Condition.ShieldUp, 0f) } }, new Mod(Stat.CostPct, -0.05f) { Form = Form.Inc, Overs = new[] { Subject.Block } } });
            node.Extra = null;
            node.Icon = "v2:block";
            node.Category = "Blocking Movement";
            node.Tags = new List<string> { "щит", "блок", "поднятый щит", "передвижение", "скорость" };
            node.TopicTerms = new List<string> { "Blocking Movement", "Передвижение при блокировании", "while shield raised", "block", "when blocking" };
            // Medium stamina node with StaminaRegenPct 0.1f Inc, 2.5 times the 0.04f on the small
            // Running nodes. It adds a -0.05f CostPct limited to Subject.Run, and its TopicTerms
            // add lowercase running phrases.
            node = Tree.AddNode("own13542", "Long Breath", NodeSize.Medium, Branch.Wind, new Vector2(3595, -377), new List<Mod>() { new Mod(Stat.StaminaRegenPct, 0.1f) { Form = Form.Inc }, new Mod(Stat.CostPct, -0.05f) { Form = Form.Inc, Overs = new[] { Subject.Run } } });
            node.Extra = null;
            node.Icon = "v2:running";
            node.Category = "Running";
            node.Tags = new List<string> { "movement", "stamina", "running" };
            node.TopicTerms = new List<string> { "Running", "Бег", "running", "while running" };
            // Keystone built with the tuple overload, granting MinionInstability 1f. Its icon is
            // keyed by its own id, a pattern the other two keystones in this method also follow.
            node = Tree.AddNode("own13543", "Unstable Minions", NodeSize.Keystone, Branch.Eitr, new Vector2(-1471, 3302), new ValueTuple<Stat, float>[] { new ValueTuple<Stat, float>(Stat.MinionInstability, 1f) });
            node.Extra = null;
            node.Icon = "v2m:newtry-keystone-own13543";
            node.Category = "Minions";
            node.Tags = new List<string> { "minion", "fire", "explosion" };
            node.TopicTerms = new List<string> { "Minions", "Приспешники" };
            // Small Burning node with AilmentDamagePct 0.08f, no Form, limited to Subject.Burning.
            // own13550 and own13562 repeat it at nearby positions.
            node = Tree.AddNode("own13544", "Burning", NodeSize.Small, Branch.WarLess, new Vector2(-3800, -901), new List<Mod>() { new Mod(Stat.AilmentDamagePct, 0.08f) { Overs = new[] { Subject.Burning } } });
            node.Extra = null;
            node.Icon = "v2:fire";
            node.Category = "Fire and Burning";
            node.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "burning", "горение" };
            // Overs lists two subjects, Lightning and VsWet. The TopicTerms include "against wet
            // targets" to match the second one.
            node = Tree.AddNode("own13546", "Lightning", NodeSize.Small, Branch.Emberheart, new Vector2(1120, 3741), new List<Mod>() { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Lightning, Subject.VsWet } } });
            node.Extra = null;
            node.Icon = "v2:shock";
            node.Category = "Lightning and Shock";
            node.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "lightning", "against wet targets" };
            // Empty War node. Together with own13553 and own13565, it lies close to the
            // Unshakeable keystone at (-2820, -2860).
            node = Tree.AddNode("own13547", "own13547", NodeSize.Small, Branch.War, new Vector2(-2680, -2840));
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
            // AilmentBuildPct 0.1f Inc over PhantomStrike and Staggering. The TopicTerms add
            // "stagger" to cover the second subject.
            node = Tree.AddNode("own13548", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(3800, -901), new List<Mod>() { new Mod(Stat.AilmentBuildPct, 0.1f) { Form = Form.Inc, Overs = new[] { Subject.PhantomStrike, Subject.Staggering } } });
            node.Extra = null;
            node.Icon = "v2:phantom-strikes";
            node.Category = "Phantom Strikes";
            node.Tags = new List<string> { "phantom", "melee" };
            node.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары", "Phantom strike", "with phantom strikes", "фантомными ударами", "stagger" };
            node = Tree.AddNode("own13549", "own13549", NodeSize.Small, Branch.Eitr, new Vector2(-1120, 3741));
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
            node = Tree.AddNode("own13550", "Burning", NodeSize.Small, Branch.WarLess, new Vector2(-3869, -942), new List<Mod>() { new Mod(Stat.AilmentDamagePct, 0.08f) { Overs = new[] { Subject.Burning } } });
            node.Extra = null;
            node.Icon = "v2:fire";
            node.Category = "Fire and Burning";
            node.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "burning", "горение" };
            node = Tree.AddNode("own13552", "Lightning", NodeSize.Small, Branch.Emberheart, new Vector2(1119, 3822), new List<Mod>() { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Lightning, Subject.VsWet } } });
            node.Extra = null;
            node.Icon = "v2:shock";
            node.Category = "Lightning and Shock";
            node.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "lightning", "against wet targets" };
            // Second empty War node of the cluster, at (-2750, -2880).
            node = Tree.AddNode("own13553", "own13553", NodeSize.Small, Branch.War, new Vector2(-2750, -2880));
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
            node = Tree.AddNode("own13554", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(3869, -942), new List<Mod>() { new Mod(Stat.AilmentBuildPct, 0.1f) { Form = Form.Inc, Overs = new[] { Subject.PhantomStrike, Subject.Staggering } } });
            node.Extra = null;
            node.Icon = "v2:phantom-strikes";
            node.Category = "Phantom Strikes";
            node.Tags = new List<string> { "phantom", "melee" };
            node.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары", "Phantom strike", "with phantom strikes", "фантомными ударами", "stagger" };
            node = Tree.AddNode("own13555", "own13555", NodeSize.Small, Branch.Eitr, new Vector2(-1119, 3822));
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
            // Medium burning node at 0.1f with no Form, over Burning and VsLowLife. That is only
            // 0.02f above the small Burning nodes' 0.08f, and no MasteryNotable flag is set.
            node = Tree.AddNode("own13556", "Last Firebrand", NodeSize.Medium, Branch.WarLess, new Vector2(-3887, -1012), new List<Mod>() { new Mod(Stat.AilmentDamagePct, 0.1f) { Overs = new[] { Subject.Burning, Subject.VsLowLife } } });
            node.Extra = null;
            node.Icon = "v2:fire";
            node.Category = "Fire and Burning";
            node.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "burning", "горение", "against low life enemies" };
            // Lightning damage of 0.2f Inc, 2.5 times the small Lightning nodes' 0.08f.
            // MasteryNotable is set, but this method assigns no MasteryId or Options to this node,
            // unlike own13539 and own13540.
            node = Tree.AddNode("own13558", "Bolt Above the Swamp", NodeSize.Medium, Branch.Emberheart, new Vector2(1067, 3872), new List<Mod>() { new Mod(Stat.DamagePct, 0.2f) { Form = Form.Inc, Overs = new[] { Subject.Lightning, Subject.VsWet } } });
            node.Extra = null;
            node.Icon = "v2:shock";
            node.Category = "Lightning and Shock";
            node.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "lightning", "against wet targets" };
            node.MasteryNotable = true;
            // Keystone that combines StaggerResistPct +0.6f with MoveSpeedPct -0.4f, both Inc and
            // neither with Gates. Its Category is Armour and Evasion even though its two stats are
            // stagger resistance and movement speed.
            node = Tree.AddNode("own13559", "Unshakeable", NodeSize.Keystone, Branch.War, new Vector2(-2820, -2860), new List<Mod>() { new Mod(Stat.StaggerResistPct, 0.6f) { Form = Form.Inc }, new Mod(Stat.MoveSpeedPct, -0.4f) { Form = Form.Inc } });
            node.Extra = null;
            node.Icon = "v2m:newtry-keystone-own13559";
            node.Category = "Armour and Evasion";
            node.Tags = new List<string> { "сопротивление оглушению", "кейстоун" };
            node.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };
            // Medium version of the phantom-strike build nodes, with the same stat and subjects at
            // 0.25f instead of 0.1f.
            node = Tree.AddNode("own13560", "Weightless Hammer", NodeSize.Medium, Branch.Wind, new Vector2(3887, -1012), new List<Mod>() { new Mod(Stat.AilmentBuildPct, 0.25f) { Form = Form.Inc, Overs = new[] { Subject.PhantomStrike, Subject.Staggering } } });
            node.Extra = null;
            node.Icon = "v2:phantom-strikes";
            node.Category = "Phantom Strikes";
            node.Tags = new List<string> { "phantom", "melee" };
            node.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары", "Phantom strike", "with phantom strikes", "фантомными ударами", "stagger" };
            // Keystone with three mods. It has a Flat Levitation 1f, a -0.3f MoveSpeedPct gated on
            // Condition.Airborne with 0f, and a -0.3f JumpPct with no gate, so only the speed
            // penalty depends on the condition.
            node = Tree.AddNode("own13561", "Levitation", NodeSize.Keystone, Branch.Emberheart, new Vector2(-1067, 3872), new List<Mod>() { new Mod(Stat.Levitation, 1f) { Form = Form.Flat }, new Mod(Stat.MoveSpeedPct, -0.3f) { Form = Form.Inc, Gates = new[] { new Gate(Condition.Airborne, 0f) } }, new Mod(Stat.JumpPct, -0.3f) { Form = Form.Inc } });
            node.Extra = null;
            node.Icon = "v2m:newtry-keystone-own13561";
            node.Category = "Airborne";
            node.Tags = new List<string> { "Левитация", "В воздухе", "Прыжок", "Движение" };
            node.TopicTerms = new List<string> { "Airborne", "В воздухе" };
            // Third copy of the small Burning node, at (-3806, -1013).
            node = Tree.AddNode("own13562", "Burning", NodeSize.Small, Branch.WarLess, new Vector2(-3806, -1013), new List<Mod>() { new Mod(Stat.AilmentDamagePct, 0.08f) { Overs = new[] { Subject.Burning } } });
            node.Extra = null;
            node.Icon = "v2:fire";
            node.Category = "Fire and Burning";
            node.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "burning", "горение" };
            // Small Lightning node at (1026, 3803), near the Bolt Above the Swamp notable at
            // (1067, 3872).
            node = Tree.AddNode("own13564", "Lightning", NodeSize.Small, Branch.Emberheart, new Vector2(1026, 3803), new List<Mod>() { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Lightning, Subject.VsWet } } });
            node.Extra = null;
            node.Icon = "v2:shock";
            node.Category = "Lightning and Shock";
            node.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "lightning", "against wet targets" };
            // Last node added by this method: an empty War node like own13547 and own13553, so
            // `node` ends up holding it with Icon and Category set to null.
            node = Tree.AddNode("own13565", "own13565", NodeSize.Small, Branch.War, new Vector2(-2780, -2790));
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
        }
    }
}
