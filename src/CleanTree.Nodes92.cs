/*
 * Registers one batch of passive-tree nodes through PassiveTree.Tree.AddNode, giving each an id,
 * display name, size, branch, 2D position and, for most, a set of modifiers. After each AddNode
 * call, the returned node has Extra, Icon, Category and TopicTerms assigned. Three Blocking
 * notables also get a shared MasteryId and a list of selectable options, and one Bows notable gets
 * its own. The batch covers fire, cold and lightning damage-over-time notables, Blocking, Bows and
 * Rings clusters, and a closing run of unnamed, mod-less small nodes at mirrored coordinates. The
 * method returns nothing and keeps no state of its own.
 */
using System.Collections.Generic;
using UnityEngine;
using Type = PassiveTree.Tree;

namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// Private and parameterless, so it runs only when other code in the partial CleanTree class
    /// calls it. Every id passed to AddNode here is distinct, which matters if the tree keys nodes
    /// by id.
    /// </summary>
    private static void Nodes92()
    {
        // The three damage-over-time notables share one shape: a single DamageOverTimeMultiplier
        // mod of 0.05 with Form.Flat, scoped by Overs to one element. Only the element subject,
        // branch, position and text differ between them.
        var f23 = Type.AddNode("own13256", "Embers That Endure", (NodeSize)2, (Branch)9, new UnityEngine.Vector2(-2748f, -1439f),
            new List<Mod> { new(Stat.DamageOverTimeMultiplier, 0.05f, false) { Form = Form.Flat, Overs = [Subject.Fire] } });
        // Each node is configured by assigning properties on the object AddNode returns, so these
        // assignments have to follow the AddNode call that creates it.
        f23.Extra = null;
        f23.Icon = "v2:fire";
        f23.Category = "Fire and Burning";
        // These terms use a per-element phrasing (a dash form and a dot- prefixed form), which the
        // lightning notable repeats; the cold notable instead lists its category name and the stat
        // name.
        f23.TopicTerms = new List<string> { "Damage over Time — Fire", "dot-Fire", "Damage over Time — Fire" };

        // Same mod as the fire notable, with Subject.Frost in Overs.
        var f24 = Type.AddNode("own13258", "Lasting Rime", (NodeSize)2, (Branch)12, new UnityEngine.Vector2(2620f, -1660f),
            new List<Mod> { new(Stat.DamageOverTimeMultiplier, 0.05f, false) { Form = Form.Flat, Overs = [Subject.Frost] } });
        f24.Extra = null;
        f24.Icon = "v2:cold";
        f24.Category = "Cold and Chill";
        f24.TopicTerms = new List<string> { "Cold and Chill", "Damage over Time", "DamageOverTimeMultiplier" };

        // Lightning variant on branch 13 at (128, 3099).
        var f25 = Type.AddNode("own13260", "Lingering Voltage", (NodeSize)2, (Branch)13, new UnityEngine.Vector2(128f, 3099f),
            new List<Mod> { new(Stat.DamageOverTimeMultiplier, 0.05f, false) { Form = Form.Flat, Overs = [Subject.Lightning] } });
        f25.Extra = null;
        f25.Icon = "v2:shock";
        f25.Category = "Lightning and Shock";
        f25.TopicTerms = new List<string> { "Damage over Time — Lightning", "dot-Lightning", "Damage over Time — Lightning" };

        // Small Blocking node with one CostPct mod of -0.02 scoped to Subject.Block. No Form is
        // set, so the mod keeps whatever Form the Mod type defaults to.
        var f26 = Type.AddNode("own13268", "Blocking", (NodeSize)1, (Branch)9, new UnityEngine.Vector2(-3740f, -577f),
            new List<Mod> { new(Stat.CostPct, -0.02f, false) { Overs = [Subject.Block] } });
        f26.Extra = null;
        f26.Icon = "v2:block";
        f26.Category = "Blocking";
        f26.TopicTerms = new List<string> { "Blocking", "Блокирование", "block", "when blocking" };

        // DrawSpeedPct 0.04 over Subject.Bows; own13330 below carries this same mod at a different
        // position.
        var f27 = Type.AddNode("own13270", "Bows", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(2370f, -2950f),
            new List<Mod> { new(Stat.DrawSpeedPct, 0.04f, false) { Overs = [Subject.Bows] } });
        f27.Extra = null;
        f27.Icon = "v2:bow";
        f27.Category = "Bows";
        f27.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows" };

        // Ring prefix node using Form.Inc with two Overs subjects, Ring and Prefixes. own13308 and
        // own13332 are the matching suffix nodes with the same 0.03 value.
        var f28 = Type.AddNode("own13272", "Ring prefixes", (NodeSize)1, (Branch)13, new UnityEngine.Vector2(1370f, 3527f),
            new List<Mod> { new(Stat.EquipmentAffixEffectPct, 0.03f, false) { Form = Form.Inc, Overs = [Subject.Ring, Subject.Prefixes] } });
        f28.Extra = null;
        f28.Icon = "v2m:newtry-ring-polished-bands";
        f28.Category = "Rings";
        f28.TopicTerms = new List<string> { "Rings", "Кольца", "ring affixes", "аффиксы колец" };

        // Uses the AddNode overload that takes a (Stat, value) tuple instead of a Mod list, so no
        // Form, Overs or Gates are given. Its size and branch are named enum members rather than
        // casts.
        var f29 = Type.AddNode("own13280", "Blocking", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-3648f, -538f),
            (Stat.BlockPowerPct, 0.06f));
        f29.Extra = null;
        f29.Icon = "v2:block";
        f29.Category = "Blocking";
        // Only two terms here; the Mod-list Blocking nodes also list "block" and "when blocking".
        f29.TopicTerms = new List<string> { "Blocking", "Блокирование" };

        // CostPct -0.04 over Subject.Bows, twice the -0.02 used on the small Blocking cost nodes.
        var f30 = Type.AddNode("own13282", "Bows", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(2290f, -2890f),
            new List<Mod> { new(Stat.CostPct, -0.04f, false) { Overs = [Subject.Bows] } });
        f30.Extra = null;
        f30.Icon = "v2:bow";
        f30.Category = "Bows";
        f30.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows" };

        // The name repeats the id, no mods are passed, and Icon and Category are null. TopicTerms
        // is never assigned, so it keeps whatever value AddNode or the node type gives it.
        var f31 = Type.AddNode("own13284", "own13284", NodeSize.Small, Branch.Eitr,
            new UnityEngine.Vector2(1358f, 3428f));
        f31.Extra = null;
        f31.Icon = null;
        f31.Category = null;

        // First of three Blocking mastery notables. It carries two separate BlockPowerPct entries:
        // 0.225 gated on Condition.Standing, and 0.15 scoped to Subject.FromEquipped and
        // Subject.ItemShield. When both apply their values sum to 0.375; how they stack depends on
        // the code that reads Mods.
        var freeNotableRow32 = Type.AddNode("own13292", "Guard at the Gate", (NodeSize)2, (Branch)9,
            new UnityEngine.Vector2(-3570f, -503f),
            new List<Mod> { new(Stat.BlockPowerPct, 0.225f, false) { Gates = [new(Condition.Standing, 0f)] }, new(Stat.BlockPowerPct, 0.15f, false) { Overs = [Subject.FromEquipped, Subject.ItemShield] } });
        freeNotableRow32.Extra = null;
        freeNotableRow32.Icon = "v2:block";
        freeNotableRow32.Category = "Blocking";
        freeNotableRow32.TopicTerms = new List<string> { "Blocking", "Блокирование", "while standing still", "from equipped", "от надетого", "shield", "щит" };
        // All three Blocking notables set the same MasteryId, "cat:pov:plan-block".
        freeNotableRow32.MasteryNotable = true;
        freeNotableRow32.MasteryId = "cat:pov:plan-block";
        // Each node gets a fresh Options list. The same five choices are repeated on own13316 and
        // own13340, but with different Ids (o2035–o2039 here), so option ids stay unique across
        // nodes. Any change to the choices has to be copied to all three lists.
        freeNotableRow32.Options = new List<NodeOption>
        {
            new() { Name = "Щитовой рывок", Id = "o2035", Icon = "v2m:plan-block-m-f444c6c7", Broken = false, Extra = null, Mods = [new(Stat.MasteryBlock1, 1f, false)] },
            new() { Name = "Щит вместо клинка", Id = "o2036", Icon = "v2m:plan-block-m-f65da979", Broken = false, Extra = null, Mods = [new(Stat.MasteryBlock2, 1f, false)] },
            new() { Name = "Two Shields", Id = "o2037", Icon = "v2m:newtry-DualShield", Broken = false, Extra = null, Mods = [new(Stat.DualShield, 1f, false) { Form = Form.Flat }] },
            new() { Name = "Spiked Shield", Id = "o2038", Icon = "v2m:s3", Broken = false, Extra = null, Mods = [new(Stat.ShieldBlockThorns, 1f, false) { Form = Form.Flat }] },
            new() { Name = "Challenger", Id = "o2039", Icon = "v2m:newtry-ProvokeOnHit", Broken = false, Extra = null, Mods = [new(Stat.ProvokeOnHit, 1f, false) { Form = Form.Flat }] }
        };

        // Bows notable with DamagePct 0.35 and CostPct -0.1, both Form.Inc. own13318 below has the
        // same two values plus DrawSpeedPct 0.1, but sets no Form.
        var f35 = Type.AddNode("own13294", "Wanderer's Bow", (NodeSize)2, (Branch)12, new UnityEngine.Vector2(2220f, -2840f),
            new List<Mod> { new(Stat.DamagePct, 0.35f, false) { Form = Form.Inc, Overs = [Subject.Bows] }, new(Stat.CostPct, -0.1f, false) { Form = Form.Inc, Overs = [Subject.Bows] } });
        f35.Extra = null;
        f35.Icon = "v2:bow";
        f35.Category = "Bows";
        f35.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows" };

        // Notable-sized but otherwise empty: the name equals the id, no mods are passed, and Icon
        // and Category are null.
        var f36 = Type.AddNode("own13296", "own13296", NodeSize.Notable, Branch.Eitr,
            new UnityEngine.Vector2(1350f, 3343f));
        f36.Extra = null;
        f36.Icon = null;
        f36.Category = null;

        // Another tuple-overload BlockPowerPct 0.06 node, identical in data to own13280 apart from
        // position.
        var f37 = Type.AddNode("own13304", "Blocking", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-3718f, -659f),
            (Stat.BlockPowerPct, 0.06f));
        f37.Extra = null;
        f37.Icon = "v2:block";
        f37.Category = "Blocking";
        f37.TopicTerms = new List<string> { "Blocking", "Блокирование" };

        // DamagePct 0.12 over Subject.Bows with no Form; the Bows notables use 0.35 for the same
        // stat.
        var f38 = Type.AddNode("own13306", "Bows", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(2430f, -2890f),
            new List<Mod> { new(Stat.DamagePct, 0.12f, false) { Overs = [Subject.Bows] } });
        f38.Extra = null;
        f38.Icon = "v2:bow";
        f38.Category = "Bows";
        f38.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows" };

        // Suffix counterpart to own13272. own13332 repeats exactly this mod at (1288, 3469), 80
        // units lower in y than this one at 3549.
        var f39 = Type.AddNode("own13308", "Ring suffixes", (NodeSize)1, (Branch)13, new UnityEngine.Vector2(1288f, 3549f),
            new List<Mod> { new(Stat.EquipmentAffixEffectPct, 0.03f, false) { Form = Form.Inc, Overs = [Subject.Ring, Subject.Suffixes] } });
        f39.Extra = null;
        f39.Icon = "v2m:newtry-ring-polished-bands";
        f39.Category = "Rings";
        f39.TopicTerms = new List<string> { "Rings", "Кольца", "ring affixes", "аффиксы колец" };

        // Both mods carry their own Condition.LowStamina gate: BlockPowerPct 0.3, and CostPct -0.1
        // on Subject.Block. Because each Mod holds its own Gates list, removing the gate from one
        // leaves the other conditional.
        var freeNotableRow41 = Type.AddNode("own13316", "Weary Shieldbearer", (NodeSize)2, (Branch)9,
            new UnityEngine.Vector2(-3687f, -746f),
            new List<Mod> { new(Stat.BlockPowerPct, 0.3f, false) { Gates = [new(Condition.LowStamina, 0f)] }, new(Stat.CostPct, -0.1f, false) { Gates = [new(Condition.LowStamina, 0f)], Overs = [Subject.Block] } });
        freeNotableRow41.Extra = null;
        freeNotableRow41.Icon = "v2:block";
        freeNotableRow41.Category = "Blocking";
        freeNotableRow41.TopicTerms = new List<string> { "Blocking", "Блокирование", "at low stamina", "block", "when blocking" };
        freeNotableRow41.MasteryNotable = true;
        freeNotableRow41.MasteryId = "cat:pov:plan-block";
        // Same five plan-block choices as the first Blocking notable, with ids o2046–o2050.
        freeNotableRow41.Options = new List<NodeOption>
        {
            new() { Name = "Щитовой рывок", Id = "o2046", Icon = "v2m:plan-block-m-f444c6c7", Broken = false, Extra = null, Mods = [new(Stat.MasteryBlock1, 1f, false)] },
            new() { Name = "Щит вместо клинка", Id = "o2047", Icon = "v2m:plan-block-m-f65da979", Broken = false, Extra = null, Mods = [new(Stat.MasteryBlock2, 1f, false)] },
            new() { Name = "Two Shields", Id = "o2048", Icon = "v2m:newtry-DualShield", Broken = false, Extra = null, Mods = [new(Stat.DualShield, 1f, false) { Form = Form.Flat }] },
            new() { Name = "Spiked Shield", Id = "o2049", Icon = "v2m:s3", Broken = false, Extra = null, Mods = [new(Stat.ShieldBlockThorns, 1f, false) { Form = Form.Flat }] },
            new() { Name = "Challenger", Id = "o2050", Icon = "v2m:newtry-ProvokeOnHit", Broken = false, Extra = null, Mods = [new(Stat.ProvokeOnHit, 1f, false) { Form = Form.Flat }] }
        };

        // Three Bows mods, none setting Form, unlike Wanderer's Bow, which marks its damage and
        // cost mods Form.Inc.
        var f47 = Type.AddNode("own13318", "Stout Bowstring", (NodeSize)2, (Branch)12, new UnityEngine.Vector2(2490f, -2820f),
            new List<Mod>
            {
                new(Stat.DamagePct, 0.35f, false) { Overs = [Subject.Bows] },
                new(Stat.DrawSpeedPct, 0.1f, false) { Overs = [Subject.Bows] },
                new(Stat.CostPct, -0.1f, false) { Overs = [Subject.Bows] }
            });
        f47.Extra = null;
        f47.Icon = "v2:bow";
        f47.Category = "Bows";
        f47.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows" };

        // EquipmentAffixEffectPct 0.08 with Form.Inc over Subject.Ring alone. It is not narrowed
        // to Prefixes or Suffixes like the 0.03 small ring nodes.
        var f48 = Type.AddNode("own13320", "Polished Bands", (NodeSize)2, (Branch)13, new UnityEngine.Vector2(1197f, 3566f),
            new List<Mod> { new(Stat.EquipmentAffixEffectPct, 0.08f, false) { Form = Form.Inc, Overs = [Subject.Ring] } });
        f48.Extra = null;
        f48.Icon = "v2m:newtry-ring-polished-bands";
        f48.Category = "Rings";
        f48.TopicTerms = new List<string> { "Rings", "Кольца", "ring affixes", "аффиксы колец" };

        // Same CostPct -0.02 Blocking mod as own13268, placed at (-3648, -619).
        var f49 = Type.AddNode("own13328", "Blocking", (NodeSize)1, (Branch)9, new UnityEngine.Vector2(-3648f, -619f),
            new List<Mod> { new(Stat.CostPct, -0.02f, false) { Overs = [Subject.Block] } });
        f49.Extra = null;
        f49.Icon = "v2:block";
        f49.Category = "Blocking";
        f49.TopicTerms = new List<string> { "Blocking", "Блокирование", "block", "when blocking" };

        // Same DrawSpeedPct 0.04 Bows mod as own13270, placed at (2360, -2850).
        var f50 = Type.AddNode("own13330", "Bows", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(2360f, -2850f),
            new List<Mod> { new(Stat.DrawSpeedPct, 0.04f, false) { Overs = [Subject.Bows] } });
        f50.Extra = null;
        f50.Icon = "v2:bow";
        f50.Category = "Bows";
        f50.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows" };

        var f51 = Type.AddNode("own13332", "Ring suffixes", (NodeSize)1, (Branch)13, new UnityEngine.Vector2(1288f, 3469f),
            new List<Mod> { new(Stat.EquipmentAffixEffectPct, 0.03f, false) { Form = Form.Inc, Overs = [Subject.Ring, Subject.Suffixes] } });
        f51.Extra = null;
        f51.Icon = "v2m:newtry-ring-polished-bands";
        f51.Category = "Rings";
        f51.TopicTerms = new List<string> { "Rings", "Кольца", "ring affixes", "аффиксы колец" };

        // A single CostPct -0.1 on Subject.Block, gated by Gate.On(Trigger.WasHit, 3f,
        // Subject.None). This is a trigger-style gate, unlike the Condition gates on the other two
        // Blocking notables.
        var freeNotableRow52 = Type.AddNode("own13340", "Scar on the Shield", (NodeSize)2, (Branch)9,
            new UnityEngine.Vector2(-3565f, -655f),
            new List<Mod> { new(Stat.CostPct, -0.1f, false) { Gates = [Gate.On(Trigger.WasHit, 3f, Subject.None)], Overs = [Subject.Block] } });
        freeNotableRow52.Extra = null;
        freeNotableRow52.Icon = "v2:block";
        freeNotableRow52.Category = "Blocking";
        freeNotableRow52.TopicTerms = new List<string> { "Blocking", "Блокирование", "block", "when blocking", "when hit" };
        freeNotableRow52.MasteryNotable = true;
        freeNotableRow52.MasteryId = "cat:pov:plan-block";
        // Third copy of the plan-block options, with ids o2121–o2125.
        freeNotableRow52.Options = new List<NodeOption>
        {
            new() { Name = "Щитовой рывок", Id = "o2121", Icon = "v2m:plan-block-m-f444c6c7", Broken = false, Extra = null, Mods = [new(Stat.MasteryBlock1, 1f, false)] },
            new() { Name = "Щит вместо клинка", Id = "o2122", Icon = "v2m:plan-block-m-f65da979", Broken = false, Extra = null, Mods = [new(Stat.MasteryBlock2, 1f, false)] },
            new() { Name = "Two Shields", Id = "o2123", Icon = "v2m:newtry-DualShield", Broken = false, Extra = null, Mods = [new(Stat.DualShield, 1f, false) { Form = Form.Flat }] },
            new() { Name = "Spiked Shield", Id = "o2124", Icon = "v2m:s3", Broken = false, Extra = null, Mods = [new(Stat.ShieldBlockThorns, 1f, false) { Form = Form.Flat }] },
            new() { Name = "Challenger", Id = "o2125", Icon = "v2m:newtry-ProvokeOnHit", Broken = false, Extra = null, Mods = [new(Stat.ProvokeOnHit, 1f, false) { Form = Form.Flat }] }
        };

        // Bows mastery notable with its own MasteryId, "cat:pov:newtry-draw". Its DrawSpeedPct 0.2
        // uses a Gate.On gate with Trigger.Dodge and the same 3f argument as the WasHit gate
        // above.
        var freeNotableRow56 = Type.AddNode("own13342", "Last Draw", (NodeSize)2, (Branch)12,
            new UnityEngine.Vector2(2350f, -2760f),
            new List<Mod> { new(Stat.DrawSpeedPct, 0.2f, false) { Gates = [Gate.On(Trigger.Dodge, 3f, Subject.None)], Overs = [Subject.Bows] } });
        freeNotableRow56.Extra = null;
        freeNotableRow56.Icon = "v2:bow";
        freeNotableRow56.Category = "Bows";
        freeNotableRow56.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows", "on dodge" };
        freeNotableRow56.MasteryNotable = true;
        freeNotableRow56.MasteryId = "cat:pov:newtry-draw";
        // Two options use a bare Mod of value 1 on a dedicated stat. Charged Volley instead adds 1
        // flat ExtraProjectiles scoped to both Subject.Bows and Subject.ChargedAttack.
        freeNotableRow56.Options = new List<NodeOption>
        {
            new() { Name = "Зависнуть на тетиве", Id = "o2127", Icon = "v2m:v2-hover", Broken = false, Extra = null, Mods = [new(Stat.DrawHover, 1f, false)] },
            new() { Name = "Сохранить натяжение", Id = "o2128", Icon = "v2m:newtry-DrawStoredAim", Broken = false, Extra = null, Mods = [new(Stat.DrawStoredAim, 1f, false)] },
            new() { Name = "Charged Volley", Id = "o2439", Icon = "v2m:newtry-ChargedVolley", Broken = false, Extra = null, Mods = [new(Stat.ExtraProjectiles, 1f, false) { Form = Form.Flat, Overs = [Subject.Bows, Subject.ChargedAttack] }] }
        };

        // Adds one flat EquipmentSlots over Subject.Ring. MasteryNotable is set, but MasteryId and
        // Options are not, so those keep whatever values the node already has.
        var f57 = Type.AddNode("own13344", "One More Ring", (NodeSize)2, (Branch)13, new UnityEngine.Vector2(1215f, 3415f),
            new List<Mod> { new(Stat.EquipmentSlots, 1f, false) { Form = Form.Flat, Overs = [Subject.Ring] } });
        f57.Extra = null;
        f57.Icon = "v2m:newtry-ring-one-more";
        f57.Category = "Rings";
        f57.TopicTerms = new List<string> { "Rings", "Кольца", "ring affixes", "аффиксы колец" };
        f57.MasteryNotable = true;

        // From here on the nodes have no mods, Icon or Category, and positions come in mirrored
        // pairs with x negated. This Steel node at (-3730, 640) matches the Toil node own13351 at
        // (3730, 640), and the Flesh nodes at (1311, -3550) and (-1311, -3550) mirror each other.
        // Moving one point without its partner breaks that symmetry.
        var f58 = Type.AddNode("own13346", "Sceptres First", NodeSize.Small, Branch.Steel,
            new UnityEngine.Vector2(-3730f, 640f));
        f58.Extra = null;
        f58.Icon = null;
        f58.Category = null;

        // The name is an empty string, not null. Each group opens with a Steel node named
        // "Sceptres First"; the rest, including the second Steel node, use "".
        var f59 = Type.AddNode("own13347", "", NodeSize.Small, Branch.Flesh,
            new UnityEngine.Vector2(1311f, -3550f));
        f59.Extra = null;
        f59.Icon = null;
        f59.Category = null;

        var f60 = Type.AddNode("own13348", "", NodeSize.Small, Branch.Toil,
            new UnityEngine.Vector2(2419f, 2910f));
        f60.Extra = null;
        f60.Icon = null;
        f60.Category = null;

        // Steel counterpart to the Toil node own13348: (-2419, 2910) versus (2419, 2910).
        var f61 = Type.AddNode("own13349", "", NodeSize.Small, Branch.Steel,
            new UnityEngine.Vector2(-2419f, 2910f));
        f61.Extra = null;
        f61.Icon = null;
        f61.Category = null;

        var f62 = Type.AddNode("own13350", "", NodeSize.Small, Branch.Flesh,
            new UnityEngine.Vector2(-1311f, -3550f));
        f62.Extra = null;
        f62.Icon = null;
        f62.Category = null;

        var f63 = Type.AddNode("own13351", "", NodeSize.Small, Branch.Toil,
            new UnityEngine.Vector2(3730f, 640f));
        f63.Extra = null;
        f63.Icon = null;
        f63.Category = null;

        // The second group of six repeats the layout with shifted points. Here (-3716, 724)
        // mirrors own13357 at (3716, 724), and (1231, -3580) mirrors own13356 at (-1231, -3580).
        var f64 = Type.AddNode("own13352", "Sceptres First", NodeSize.Small, Branch.Steel,
            new UnityEngine.Vector2(-3716f, 724f));
        f64.Extra = null;
        f64.Icon = null;
        f64.Category = null;

        var f65 = Type.AddNode("own13353", "", NodeSize.Small, Branch.Flesh,
            new UnityEngine.Vector2(1231f, -3580f));
        f65.Extra = null;
        f65.Icon = null;
        f65.Category = null;

        var f66 = Type.AddNode("own13354", "", NodeSize.Small, Branch.Toil,
            new UnityEngine.Vector2(2485f, 2856f));
        f66.Extra = null;
        f66.Icon = null;
        f66.Category = null;

        var f67 = Type.AddNode("own13355", "", NodeSize.Small, Branch.Steel,
            new UnityEngine.Vector2(-2485f, 2856f));
        f67.Extra = null;
        f67.Icon = null;
        f67.Category = null;

        var f68 = Type.AddNode("own13356", "", NodeSize.Small, Branch.Flesh,
            new UnityEngine.Vector2(-1231f, -3580f));
        f68.Extra = null;
        f68.Icon = null;
        f68.Category = null;

        var f69 = Type.AddNode("own13357", "", NodeSize.Small, Branch.Toil,
            new UnityEngine.Vector2(3716f, 724f));
        f69.Extra = null;
        f69.Icon = null;
        f69.Category = null;

        // The third group has four nodes rather than six. (-3626, 718) and (1191, -3499) have no
        // mirrored partner in this method, while own13360 and own13361 at (2435, 2781) and (-2435,
        // 2781) still pair up.
        var f70 = Type.AddNode("own13358", "Sceptres First", NodeSize.Small, Branch.Steel,
            new UnityEngine.Vector2(-3626f, 718f));
        f70.Extra = null;
        f70.Icon = null;
        f70.Category = null;

        var f71 = Type.AddNode("own13359", "", NodeSize.Small, Branch.Flesh,
            new UnityEngine.Vector2(1191f, -3499f));
        f71.Extra = null;
        f71.Icon = null;
        f71.Category = null;

        var f72 = Type.AddNode("own13360", "", NodeSize.Small, Branch.Toil,
            new UnityEngine.Vector2(2435f, 2781f));
        f72.Extra = null;
        f72.Icon = null;
        f72.Category = null;

        // Last node of the batch; Steel, with an empty name, mirroring own13360 across x.
        var f73 = Type.AddNode("own13361", "", NodeSize.Small, Branch.Steel,
            new UnityEngine.Vector2(-2435f, 2781f));
        f73.Extra = null;
        f73.Icon = null;
        f73.Category = null;
    }
}
