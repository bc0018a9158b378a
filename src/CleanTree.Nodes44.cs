/*
 * Builds one batch of passive-tree nodes by passing each node's id, name, size, branch, position
 * and modifiers to Tree.AddNode, then setting display and search fields on the Node it returns.
 * Most nodes go through the local helper Add9, which turns a params array of Mod into the
 * List<Mod> that one AddNode overload takes. Other nodes use an overload with no modifiers, or one
 * that takes (Stat, float) pairs. Each block reuses the same variable for the returned node, so
 * its fields must be set before that variable moves on to the next node. Mastery notables also get
 * a list of NodeOption choices, each carrying its own modifiers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no input and only calls Tree.AddNode and sets fields on the nodes it gets back, so
        /// running it a second time would pass every id here to AddNode again.
        /// </summary>
        private static void Nodes44()
        {
            // Copies mods into a new List<Mod>, so no two nodes share a list instance. It accepts
            // both comma-separated Mods and an explicit Mod[] (as at the Ignite node), because C#
            // passes an array argument straight through as the params array. No mods gives an
            // empty list. An explicit null array makes the foreach throw a NullReferenceException
            // before AddNode is reached.
            Node Add9(string nodeId, string name, NodeSize size, Branch branch, UnityEngine.Vector2 position,
                params Mod[] mods)
            {
                var mlist = new List<Mod>();
                foreach (var m in mods) mlist.Add(m);
                return Tree.AddNode(nodeId, name, size, branch, position, mlist);
            }

            // Holds whichever node was created last. Any field assignment meant for a node has to
            // come before the next Add9 or AddNode call overwrites this variable.
            Node p;

            // The Mod sets Form to Inc and limits the stat to Subject.Lightning through Overs.
            // TopicTerms lists the English category, its Russian form and a lowercase keyword.
            p = Add9("own11226", "Lightning", NodeSize.Medium, Branch.Eitr, new UnityEngine.Vector2(-958f, 4003f),
                new Mod(Stat.GainAsExtra, 0.06f, false) { Form = Form.Inc, Overs = new[] { Subject.Lightning } });
            // Every node in this batch gets Extra set to null right after creation, including the
            // unnamed Wind nodes.
            p.Extra = null;
            p.Icon = "v2:shock";
            p.Category = "Lightning and Shock";
            p.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "lightning" };

            // Uses the explicit-array form of Add9. This Mod sets no Form, so Form stays at
            // whatever Mod's default is.
            p = Add9("own11227", "Ignite", NodeSize.Medium, Branch.War, new UnityEngine.Vector2(-3150f, -2650f),
                new[] { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new[] { Subject.Burning } } });
            p.Extra = null;
            p.Icon = "v2:fire";
            p.Category = "Fire and Burning";
            p.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "burning", "горение" };

            // Uses the AddNode overload with no modifiers and reuses the id as the name. Icon and
            // Category are null here, while the later unnamed Wind nodes use empty strings, so
            // code reading these fields sees both null and "".
            Node u228 = Tree.AddNode("own11228", "own11228", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(3870f, -1403f));
            u228.Extra = null;
            u228.Icon = null;
            u228.Category = null;

            p = Add9("own11229", "Lightning Damage", NodeSize.Medium, Branch.Eitr, new UnityEngine.Vector2(-720f, 4053f),
                new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Lightning } });
            p.Extra = null;
            p.Icon = "v2:shock";
            p.Category = "Lightning and Shock";
            p.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "lightning" };

            p = Add9("own11230", "Fire in the Veins", NodeSize.Large, Branch.War, new UnityEngine.Vector2(-2920f, -2890f),
                new[] { new Mod(Stat.AilmentDamagePct, 0.2f, false) { Overs = new[] { Subject.Burning } } });
            p.Extra = null;
            p.Icon = "v2:fire";
            p.Category = "Fire and Burning";
            p.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "burning", "горение" };

            // Notable size, but it is given no modifiers, no MasteryId and no Options.
            Node u231 = Tree.AddNode("own11231", "own11231", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(3963f, -1084f));
            u231.Extra = null;
            u231.Icon = null;
            u231.Category = null;

            // Overs names two subjects, Shock and VsWet. The last TopicTerms entry matches the
            // VsWet condition rather than the category.
            p = Add9("own11232", "Storm Above Water", NodeSize.Large, Branch.Eitr, new UnityEngine.Vector2(-1043f, 3974f),
                new[] { new Mod(Stat.AilmentBuildPct, 0.4f, false) { Overs = new[] { Subject.Shock, Subject.VsWet } } });
            p.Extra = null;
            p.Icon = "v2:shock";
            p.Category = "Lightning and Shock";
            p.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "shock", "against wet targets" };

            p = Add9("own11233", "Spark Beneath the Skin", NodeSize.Large, Branch.War, new UnityEngine.Vector2(-3200f, -2580f),
                new[] { new Mod(Stat.AilmentBuildPct, 0.4f, false) { Overs = new[] { Subject.Burning } } });
            p.Extra = null;
            p.Icon = "v2:fire";
            p.Category = "Fire and Burning";
            p.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "burning", "горение" };

            Node u234 = Tree.AddNode("own11234", "own11234", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(3834f, -1481f));
            u234.Extra = null;
            u234.Icon = null;
            u234.Category = null;

            p = Add9("own11235", "Thunderer's Hand", NodeSize.Large, Branch.Eitr, new UnityEngine.Vector2(-634f, 4061f),
                new Mod(Stat.DamagePct, 0.15f, false) { Overs = new[] { Subject.Lightning } });
            p.Extra = null;
            p.Icon = "v2:shock";
            p.Category = "Lightning and Shock";
            p.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "lightning" };

            // One of three "Clubs" nodes with the same 0.08 Flat CritDamagePct. Together with
            // Skull Beneath the Hammer's 0.2, the cluster lists 0.08 × 3 + 0.2 = 0.44
            // CritDamagePct over Subject.Clubs.
            p = Add9("own11236", "Clubs", NodeSize.Medium, Branch.War, new UnityEngine.Vector2(-2586f, -2676f),
                new Mod(Stat.CritDamagePct, 0.08f, false) { Form = Form.Flat, Overs = new[] { Subject.Clubs } });
            p.Extra = null;
            p.Icon = "v2:weapon-clubs";
            p.Category = "Clubs";
            p.TopicTerms = new List<string> { "Clubs", "Дубины", "club", "with clubs" };

            // Empty name and empty Category, unlike the null values on the id-named Wind nodes
            // above.
            Node u237 = Tree.AddNode("own11237", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(3610f, -902f));
            u237.Extra = null;
            u237.Icon = null;
            u237.Category = "";

            // Three of these Eitr nodes each give 0.1 Flat CritDamagePct against Subject.VsMoving,
            // for 0.3 in all under that condition. Wolf's Gaze adds 0.15 with no Overs.
            p = Add9("own11238", "Critical Strikes", NodeSize.Medium, Branch.Eitr, new UnityEngine.Vector2(-1024f, 3578f),
                new Mod(Stat.CritDamagePct, 0.1f, false) { Form = Form.Flat, Overs = new[] { Subject.VsMoving } });
            p.Extra = null;
            p.Icon = "v2:crit";
            p.Category = "Critical Strikes";
            p.TopicTerms = new List<string> { "Critical Strikes", "Критические удары", "against moving targets" };

            p = Add9("own11239", "Clubs", NodeSize.Medium, Branch.War, new UnityEngine.Vector2(-2650f, -2650f),
                new Mod(Stat.CritDamagePct, 0.08f, false) { Form = Form.Flat, Overs = new[] { Subject.Clubs } });
            p.Extra = null;
            p.Icon = "v2:weapon-clubs";
            p.Category = "Clubs";
            p.TopicTerms = new List<string> { "Clubs", "Дубины", "club", "with clubs" };

            Node u240 = Tree.AddNode("own11240", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(3620f, -970f));
            u240.Extra = null;
            u240.Icon = null;
            u240.Category = "";

            p = Add9("own11241", "Critical Strikes", NodeSize.Medium, Branch.Eitr, new UnityEngine.Vector2(-970f, 3620f),
                new Mod(Stat.CritDamagePct, 0.1f, false) { Form = Form.Flat, Overs = new[] { Subject.VsMoving } });
            p.Extra = null;
            p.Icon = "v2:crit";
            p.Category = "Critical Strikes";
            p.TopicTerms = new List<string> { "Critical Strikes", "Критические удары", "against moving targets" };

            p = Add9("own11242", "Clubs", NodeSize.Medium, Branch.War, new UnityEngine.Vector2(-2634f, -2582f),
                new Mod(Stat.CritDamagePct, 0.08f, false) { Form = Form.Flat, Overs = new[] { Subject.Clubs } });
            p.Extra = null;
            p.Icon = "v2:weapon-clubs";
            p.Category = "Clubs";
            p.TopicTerms = new List<string> { "Clubs", "Дубины", "club", "with clubs" };

            Node u243 = Tree.AddNode("own11243", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(3553f, -990f));
            u243.Extra = null;
            u243.Icon = null;
            u243.Category = "";

            p = Add9("own11244", "Critical Strikes", NodeSize.Medium, Branch.Eitr, new UnityEngine.Vector2(-919f, 3572f),
                new Mod(Stat.CritDamagePct, 0.1f, false) { Form = Form.Flat, Overs = new[] { Subject.VsMoving } });
            p.Extra = null;
            p.Icon = "v2:crit";
            p.Category = "Critical Strikes";
            p.TopicTerms = new List<string> { "Critical Strikes", "Критические удары", "against moving targets" };

            p = Add9("own11245", "Skull Beneath the Hammer", NodeSize.Large, Branch.War, new UnityEngine.Vector2(-2550f, -2600f),
                new Mod(Stat.CritDamagePct, 0.2f, false) { Form = Form.Flat, Overs = new[] { Subject.Clubs } });
            p.Extra = null;
            p.Icon = "v2:weapon-clubs";
            p.Category = "Clubs";
            p.TopicTerms = new List<string> { "Clubs", "Дубины", "club", "with clubs" };

            Node u246 = Tree.AddNode("own11246", "", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(3527f, -908f));
            u246.Extra = null;
            u246.Icon = null;
            u246.Category = "";

            // Passes two Mods and no Overs, so neither stat is tied to a subject. Its TopicTerms
            // hold only the category pair, with no keyword.
            p = Add9("own11247", "Wolf's Gaze", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(-977f, 3508f),
                new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc },
                new Mod(Stat.CritDamagePct, 0.15f, false) { Form = Form.Flat });
            p.Extra = null;
            p.Icon = "v2:crit";
            p.Category = "Critical Strikes";
            p.TopicTerms = new List<string> { "Critical Strikes", "Критические удары" };

            // Four "War Picks" nodes each carry -0.04 Inc CostPct on Subject.Pickaxes. With
            // Stubborn Miner's -0.1, the cluster sums to -0.26.
            p = Add9("own11248", "War Picks", NodeSize.Medium, Branch.War, new UnityEngine.Vector2(-2610f, -2920f),
                new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } });
            p.Extra = null;
            p.Icon = "v2:weapon-pickaxes";
            p.Category = "Pickaxes";
            p.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };

            p = Add9("own11249", "War Picks", NodeSize.Medium, Branch.War, new UnityEngine.Vector2(-2690f, -3000f),
                new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } });
            p.Extra = null;
            p.Icon = "v2:weapon-pickaxes";
            p.Category = "Pickaxes";
            p.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };

            p = Add9("own11250", "War Picks", NodeSize.Medium, Branch.War, new UnityEngine.Vector2(-2530f, -2998f),
                new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } });
            p.Extra = null;
            p.Icon = "v2:weapon-pickaxes";
            p.Category = "Pickaxes";
            p.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };

            p = Add9("own11251", "War Picks", NodeSize.Medium, Branch.War, new UnityEngine.Vector2(-2610f, -3070f),
                new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } });
            p.Extra = null;
            p.Icon = "v2:weapon-pickaxes";
            p.Category = "Pickaxes";
            p.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };

            // Placed at (-2610, -2990), near the middle of the four War Picks positions, whose
            // average is about (-2610, -2997). It is one of only two nodes here that set Tags, and
            // its Tags mix Russian and English entries.
            p = Add9("own11253", "Stubborn Miner", NodeSize.Large, Branch.War, new UnityEngine.Vector2(-2610f, -2990f),
                new Mod(Stat.CostPct, -0.1f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } });
            p.Extra = null;
            p.Icon = "v2:weapon-pickaxes";
            p.Category = "Pickaxes";
            p.Tags = new List<string> { "Кирки", "Pickaxes", "Расход стамины" };
            p.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };

            // Sits on Branch.Core and is one of three mastery notables in this batch. Each of them
            // sets MasteryNotable, a MasteryId string and an Options list.
            p = Add9("own11254", "Talisman's Memory", NodeSize.Large, Branch.Core, new UnityEngine.Vector2(3894f, -765f),
                new Mod(Stat.DurationPct, 0.15f, false) { Form = Form.Inc, Overs = new[] { Subject.Trinket } });
            p.Extra = null;
            p.Icon = "v2:adrenaline";
            p.Category = "Adrenaline and Trinkets";
            p.Tags = new List<string> { "Долгое действие оберегов" };
            p.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };
            p.MasteryNotable = true;
            p.MasteryId = "cat:pov:trinket-effects";
            // Four options with ids o2011 to o2014, all with Broken = false. Flash Response is the
            // only option with two Mods. One Mod is gated with Gate.On(Trigger.TrinketActivation,
            // 0f), and the other is the only Mod in this file whose third constructor argument is
            // true. The other options each carry a single Mod with value 1f.
            p.Options = new List<NodeOption>
            {
                new NodeOption{ Name = "Flash Response", Id = "o2011", Icon = "v2m:plan-adrenaline-m-e281e6c7", Broken = false,
                    Extra = "Activating a trinket charges your next attack. The charge is spent when the attack is performed, even if it misses. Cooldown: 2 s.",
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.ChargeNextAttack, 1f, false){ Form = Form.Flat, Gates = new[]{ Gate.On(Trigger.TrinketActivation, 0f) } },
                        new Mod(Stat.DurationPct, -0.30f, true){ Overs = new[]{ Subject.Trinket } },
                    } },
                new NodeOption{ Name = "Shared Fervour", Id = "o2012", Icon = "v2m:plan-adrenaline-m-8de088c7", Broken = false,
                    Extra = null, Mods = new List<Mod>{ new Mod(Stat.MasteryAdrenaline2, 1f, false) } },
                new NodeOption{ Name = "Тринкет в свободной руке", Id = "o2013", Icon = "v2m:newtry-TrinketHandSlot", Broken = false,
                    Extra = "Дополнительная ячейка тринкета занимает левую руку только пока заполнена. Пустая ячейка оставляет руку свободной.", Mods = new List<Mod>{ new Mod(Stat.TrinketHandSlot, 1f, false) } },
                new NodeOption{ Name = "Тринкеты становятся аурами", Id = "o2014", Icon = "v2m:newtry-TrinketAura", Broken = false,
                    Extra = null, Mods = new List<Mod>{ new Mod(Stat.TrinketAura, 1f, false) } },
            };

            // The Limit Mod sets no Form and is limited to Subject.IceCrystal. CrystalOnColdKill
            // is passed with no initializer at all.
            p = Add9("own11255", "Icy Legacy", NodeSize.Large, Branch.Eitr, new UnityEngine.Vector2(-1284f, 3755f),
                new Mod(Stat.Limit, 2f, false) { Overs = new[] { Subject.IceCrystal } },
                new Mod(Stat.CrystalOnColdKill, 1f, false));
            p.Extra = null;
            p.Icon = "v2:ice-crystals";
            p.Category = "Ice Crystals";
            p.TopicTerms = new List<string> { "Ice Crystals", "Ледяные кристаллы", "ice crystal", "for ice crystals" };
            p.MasteryNotable = true;
            p.MasteryId = "cat:pov:newtry-crystals";
            // Two options, o2110 and o2111, each holding one Mod with value 1f. Their Extra text
            // is null.
            p.Options = new List<NodeOption>
            {
                new NodeOption{ Name = "Ледяная преграда", Id = "o2110", Icon = "v2m:n-ice", Broken = false,
                    Extra = null, Mods = new List<Mod>{ new Mod(Stat.CrystalObstacle, 1f, false) } },
                new NodeOption{ Name = "Раздробить лёд", Id = "o2111", Icon = "v2m:newtry-CrystalImpact", Broken = false,
                    Extra = null, Mods = new List<Mod>{ new Mod(Stat.CrystalImpact, 1f, false) } },
            };

            // Uses the AddNode overload that takes (Stat, float) tuples. Here no Mod object is
            // built, so no Form or Overs can be attached.
            p = Tree.AddNode("own11256", "Fortification", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2560f, -3170f),
                (Stat.FortEffectPct, 0.040f),
                (Stat.FortFlat, 2f));
            p.Extra = null;
            p.Icon = "v2:fortification";
            p.Category = "Fortification";
            p.TopicTerms = new List<string> { "Fortification", "Укрепление" };

            // Has a single tuple, so this node carries only FortEffectPct.
            p = Tree.AddNode("own11257", "Fortification", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2659f, -3176f),
                (Stat.FortEffectPct, 0.040f));
            p.Extra = null;
            p.Icon = "v2:fortification";
            p.Category = "Fortification";
            p.TopicTerms = new List<string> { "Fortification", "Укрепление" };

            p = Tree.AddNode("own11258", "Fortification", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2550f, -3270f),
                (Stat.FortFlat, 2f));
            p.Extra = null;
            p.Icon = "v2:fortification";
            p.Category = "Fortification";
            p.TopicTerms = new List<string> { "Fortification", "Укрепление" };

            p = Tree.AddNode("own11259", "Fortification", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2740f, -3260f),
                (Stat.FortEffectPct, 0.040f));
            p.Extra = null;
            p.Icon = "v2:fortification";
            p.Category = "Fortification";
            p.TopicTerms = new List<string> { "Fortification", "Укрепление" };

            // Across this cluster FortFlat comes to 2 + 2 + 5 + 2 = 11 (nodes 11256, 11258, 11260,
            // 11261). FortEffectPct comes to 0.04 × 3 + 0.1 = 0.22 (nodes 11256, 11257, 11259,
            // 11260).
            p = Tree.AddNode("own11260", "Shieldbearer's Roots", NodeSize.Notable, Branch.War, new UnityEngine.Vector2(-2630f, -3250f),
                (Stat.FortFlat, 5f),
                (Stat.FortEffectPct, 0.100f));
            p.Extra = null;
            p.Icon = "v2:fortification";
            p.Category = "Fortification";
            p.TopicTerms = new List<string> { "Fortification", "Укрепление" };
            p.MasteryNotable = true;
            p.MasteryId = "cat:pov:plan-fort";
            // Two options, o1763 and o1764, each with one Mastery Stat Mod valued 1f.
            p.Options = new List<NodeOption>
            {
                new NodeOption{ Name = "Recoil Bulwark", Id = "o1763", Icon = "v2m:plan-fort-m-e8d9a274", Broken = false,
                    Extra = null, Mods = new List<Mod>{ new Mod(Stat.MasteryFort1, 1f, false) } },
                new NodeOption{ Name = "Moving Rampart", Id = "o1764", Icon = "v2m:plan-fort-m-fe9d7d6c", Broken = false,
                    Extra = null, Mods = new List<Mod>{ new Mod(Stat.MasteryFort2, 1f, false) } },
            };

            p = Tree.AddNode("own11261", "Fortification", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2620f, -3360f),
                (Stat.FortFlat, 2f));
            p.Extra = null;
            p.Icon = "v2:fortification";
            p.Category = "Fortification";
            p.TopicTerms = new List<string> { "Fortification", "Укрепление" };

            // Mirrors the Lightning node at the start of the batch, on Branch.Core with
            // Subject.Frost, using the same 0.06 Inc GainAsExtra.
            p = Add9("own11262", "Frost", NodeSize.Medium, Branch.Core, new UnityEngine.Vector2(4220f, -589f),
                new Mod(Stat.GainAsExtra, 0.06f, false) { Form = Form.Inc, Overs = new[] { Subject.Frost } });
            p.Extra = null;
            p.Icon = "v2:cold";
            p.Category = "Cold and Chill";
            p.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "frost" };

            // Overs holds both GroundEffect and Lightning. Unlike every other TopicTerms list
            // here, it has no Russian entry and includes the term "source-Lightning".
            p = Add9("own11263", "Shocked Ground", NodeSize.Medium, Branch.Eitr, new UnityEngine.Vector2(-1600f, 3949f),
                new Mod(Stat.AreaPct, 0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.GroundEffect, Subject.Lightning } });
            p.Extra = null;
            p.Icon = "v2:ground-shocked";
            p.Category = "Shocked Ground";
            p.TopicTerms = new List<string> { "Shocked Ground", "source-Lightning", "Ground Effects" };

            // The War crit cluster sums to 0.12 + 0.12 + 0.30 = 0.54 Inc CritChance and 0.06 +
            // 0.06 + 0.15 = 0.27 Flat CritDamagePct, counting both Small nodes and True Notch.
            p = Add9("own11264", "Critical Strikes", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2400f, -3169f),
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc },
                new Mod(Stat.CritDamagePct, 0.06f, false) { Form = Form.Flat });
            p.Extra = null;
            p.Icon = "v2:crit";
            p.Category = "Critical Strikes";
            p.TopicTerms = new List<string> { "Critical Strikes", "Критические удары" };

            p = Add9("own11265", "Critical Strikes", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2310f, -3200f),
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc },
                new Mod(Stat.CritDamagePct, 0.06f, false) { Form = Form.Flat });
            p.Extra = null;
            p.Icon = "v2:crit";
            p.Category = "Critical Strikes";
            p.TopicTerms = new List<string> { "Critical Strikes", "Критические удары" };

            // Carries the same two Mods and values as Wolf's Gaze, but on Branch.War, and sets no
            // MasteryNotable or Options.
            p = Add9("own11266", "True Notch", NodeSize.Notable, Branch.War, new UnityEngine.Vector2(-2430f, -3260f),
                new Mod(Stat.CritChance, 0.30f, false) { Form = Form.Inc },
                new Mod(Stat.CritDamagePct, 0.15f, false) { Form = Form.Flat });
            p.Extra = null;
            p.Icon = "v2:crit";
            p.Category = "Critical Strikes";
            p.TopicTerms = new List<string> { "Critical Strikes", "Критические удары" };

        }
    }
}
