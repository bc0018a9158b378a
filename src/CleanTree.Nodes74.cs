/*
 * Registers forty passive tree nodes, one after another, through Tree.AddNode. After each call the
 * code writes the returned node's Extra, Icon and Category, and TopicTerms on every node that has
 * a name. A few nodes also get Tags, mastery data and a list of NodeOption choices. Most nodes
 * come in pairs with the same y and opposite x, such as (-2553, 2698) and (2553, 2698). Mods are
 * passed in one of two forms: a List<Mod>, whose entries can carry Form, Gates and Overs, or an
 * array of stat and value tuples. No node variable is read outside its own block, so the order of
 * the blocks affects only the order of the AddNode calls.
 */
using System.Collections.Generic;
using UnityEngine;
using Trigger = PassiveTree.Trigger;
using Gate = PassiveTree.Gate;
using Condition = PassiveTree.Condition;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Registers one batch of passive tree nodes. Each node is added through Tree.AddNode and
        /// then has its presentation fields set right after, so every node's setup stays next to
        /// its own AddNode call.
        /// </summary>
        private static void Nodes74()
        {
            // This node has an empty name, no mods, a null Icon and an empty Category. It adds
            // only a position at (3613, 862) on the Toil branch. The same pattern repeats for the
            // other unnamed Toil nodes at positive x.
            var n1798 = Tree.AddNode(
                id: "own12442",
                name: "",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(3613f, 862f));
            // Extra is set to null explicitly on every node here, so no node in this batch carries
            // extra data, whatever AddNode may assign.
            n1798.Extra = null;
            // Together with the empty name, a null Icon and an empty Category give this node no
            // icon key or category string, unlike every named node in the batch, which sets both.
            n1798.Icon = null;
            n1798.Category = "";
            // Many Combat Rhythm nodes sit at mirrored positions to other nodes. For example,
            // (-2553, 2698) on Toil pairs with the Tide node at (2553, 2698). Moving one of them
            // without the other breaks that symmetry.
            var n1799 = Tree.AddNode(
                id: "own12443",
                name: "Combat Rhythm",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(-2553f, 2698f),
                mods: new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsRareOrUnique } } });
            // Every small Combat Rhythm node in this batch passes the same 0.08 to DamagePct with
            // Form.Inc; only the Overs subject changes between them (VsRareOrUnique, VsNear,
            // VsBoss or VsLowLife). The notable Hunt for the Chieftain passes 0.2 for this stat
            // and subject, which is 2.5 times 0.08.
            n1799.Extra = null;
            // Icon keys with the "v2:" prefix are shared by all nodes of one theme: every Combat
            // node here uses "v2:general-combat" and every swimming node "v2:swimming". The
            // mastery options further down use keys with the "v2m:" prefix instead.
            n1799.Icon = "v2:general-combat";
            n1799.Category = "Combat";
            // TopicTerms mixes English and Russian strings so searches in either language match.
            // The qualifier phrases repeat the Overs subject, so they must change together with
            // the mod.
            n1799.TopicTerms = new List<string> { "Combat", "Бой", "against rare or unique enemies", "по редким и уникальным врагам" };
            // The tuple-array form gives only stat and value pairs, here armour 0.06 and evasion
            // 0.03. Unlike the Mod-list nodes it writes no Form, Gates or Overs, so how these
            // values apply depends on how AddNode turns tuples into mods.
            var n1800 = Tree.AddNode(
                id: "own12444",
                name: "Armour and Evasion",
                size: NodeSize.Small,
                b: Branch.Flesh,
                pos: new Vector2(1060f, -3560f),
                mods: new[] { (Stat.ArmorPct, 0.06f), (Stat.EvasionRatingPct, 0.03f) });
            n1800.Extra = null;
            n1800.Icon = "v2:composite-armour-evasion";
            n1800.Category = "Armour and Evasion";
            n1800.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };
            // Sits at (2553, 2698) on Tide, the mirror of the Combat Rhythm node at (-2553, 2698)
            // on Toil. Its one Mod scales MoveSpeedPct by 0.02 under the Swim subject.
            var n1801 = Tree.AddNode(
                id: "own12445",
                name: "Combat in Water",
                size: NodeSize.Small,
                b: Branch.Tide,
                pos: new Vector2(2553f, 2698f),
                mods: new List<Mod> { new Mod(Stat.MoveSpeedPct, 0.02f) { Form = Form.Inc, Overs = new[] { Subject.Swim } } });
            n1801.Extra = null;
            n1801.Icon = "v2:swimming";
            // Category groups nodes by theme rather than by name. Combat in Water, Fighting in
            // Water, Water Combat and Fray Amid Waves all share "Swimming", so renaming a node
            // does not move it to another category.
            n1801.Category = "Swimming";
            // Tags is set only on some nodes, such as swimming, Thorns, traps, general-combat and
            // general-ailments. Nodes without it keep whatever default AddNode leaves.
            n1801.Tags = new List<string> { "swimming" };
            n1801.TopicTerms = new List<string> { "Swimming", "Плавание", "swimming", "while swimming" };
            // At (-3613, 862) this node mirrors the unnamed Toil node at (3613, 862). It is the
            // only Combat Rhythm node in this batch whose Overs subject is VsNear.
            var n1802 = Tree.AddNode(
                id: "own12446",
                name: "Combat Rhythm",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(-3613f, 862f),
                mods: new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsNear } } });
            n1802.Extra = null;
            n1802.Icon = "v2:general-combat";
            n1802.Category = "Combat";
            n1802.TopicTerms = new List<string> { "Combat", "Бой", "against nearby enemies" };
            // ── Колючий панцирь ────────────────────────────────────────────
            var n1803 = Tree.AddNode(
                id: "own12447",
                name: "Thorns",
                size: NodeSize.Small,
                b: Branch.Flesh,
                pos: new Vector2(-960f, -3490f),
                mods: new List<Mod> { new Mod(Stat.Thorns, 0.08f) { Form = Form.Inc } });
            // Thorns nodes here come in two kinds. This one passes 0.08 with Form.Inc and no gate.
            // Others pass a flat 6 with no Form and a ShieldUp gate.
            n1803.Extra = null;
            n1803.Icon = "v2:thorns";
            n1803.Category = "Thorns";
            n1803.Tags = new List<string> { "Thorns" };
            n1803.TopicTerms = new List<string> { "Thorns", "Шипы" };
            // ── Быстрый бой (вниз) ─────────────────────────────────────────
            var n1804 = Tree.AddNode(
                id: "own12448",
                name: "",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(3502f, 914f));
            // The unnamed node at (3502, 914) pairs with the Combat Rhythm node at (-3502, 914).
            n1804.Extra = null;
            n1804.Icon = null;
            n1804.Category = "";
            // Same DamagePct 0.08 Form.Inc as the other small Combat nodes, but with the VsBoss
            // subject. The node at (-2489, 2488) repeats this mod exactly.
            var n1805 = Tree.AddNode(
                id: "own12449",
                name: "Combat Rhythm",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(-2542f, 2576f),
                mods: new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsBoss } } });
            n1805.Extra = null;
            n1805.Icon = "v2:general-combat";
            n1805.Category = "Combat";
            n1805.TopicTerms = new List<string> { "Combat", "Бой", "against bosses" };
            // ── Прочность фланга ───────────────────────────────────────────
            var n1806 = Tree.AddNode(
                id: "own12450",
                name: "Armour and Evasion",
                size: NodeSize.Small,
                b: Branch.Flesh,
                pos: new Vector2(960f, -3490f),
                mods: new[] { (Stat.EvasionRatingPct, 0.03f) });
            // Only evasion is listed, at 0.03. The small Armour and Evasion nodes alternate: those
            // at x = 1060, 1140 and 1160 add armour 0.06 to it, and those at 960 and 910 give
            // evasion alone.
            n1806.Extra = null;
            n1806.Icon = "v2:composite-armour-evasion";
            n1806.Category = "Armour and Evasion";
            n1806.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };
            // ── Плавание + бой ─────────────────────────────────────────────
            var n1807 = Tree.AddNode(
                id: "own12451",
                name: "Fighting in Water",
                size: NodeSize.Small,
                b: Branch.Tide,
                pos: new Vector2(2542f, 2576f),
                mods: new List<Mod> { new Mod(Stat.DamagePct, 0.09f) { Form = Form.Inc, Gates = new[] { new Gate(Condition.InWater, 0f) }, Overs = new[] { Subject.Melee } } });
            // One Mod carries both a Gate on Condition.InWater and the Melee subject in Overs, so
            // the 0.09 DamagePct is tied to both at once. Each Condition gate in this batch passes
            // 0 as its second argument.
            n1807.Extra = null;
            n1807.Icon = "v2:swimming";
            n1807.Category = "Swimming";
            n1807.TopicTerms = new List<string> { "Swimming", "Плавание", "melee", "in melee", "while in water" };
            // Mirror of the unnamed node at (3502, 914), with the same VsRareOrUnique mod as the
            // Combat Rhythm node at (-2553, 2698).
            var n1808 = Tree.AddNode(
                id: "own12452",
                name: "Combat Rhythm",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(-3502f, 914f),
                mods: new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsRareOrUnique } } });
            n1808.Extra = null;
            n1808.Icon = "v2:general-combat";
            n1808.Category = "Combat";
            n1808.TopicTerms = new List<string> { "Combat", "Бой", "against rare or unique enemies", "по редким и уникальным врагам" };
            // ── Колючий панцирь ────────────────────────────────────────────
            var n1809 = Tree.AddNode(
                id: "own12453",
                name: "Thorns",
                size: NodeSize.Small,
                b: Branch.Flesh,
                pos: new Vector2(-1140f, -3480f),
                mods: new List<Mod> { new Mod(Stat.Thorns, 6f) { Gates = new[] { new Gate(Condition.ShieldUp, 0f) } } });
            // The value 6 is a plain number rather than a fraction like 0.08, and no Form is
            // written, so the Mod keeps whatever Form its constructor leaves. The ShieldUp gate
            // passes 0, like the InWater gates.
            n1809.Extra = null;
            n1809.Icon = "v2:thorns";
            n1809.Category = "Thorns";
            n1809.Tags = new List<string> { "Thorns" };
            n1809.TopicTerms = new List<string> { "Thorns", "Шипы" };
            // ── Быстрый бой (вниз) ─────────────────────────────────────────
            var n1810 = Tree.AddNode(
                id: "own12454",
                name: "",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(3584f, 753f));
            // Unnamed position node at (3584, 753), paired with the VsLowLife Combat Rhythm node
            // at (-3584, 753).
            n1810.Extra = null;
            n1810.Icon = null;
            n1810.Category = "";
            // At (-2444, 2727), opposite the Water Combat node at (2444, 2727) on Tide.
            var n1811 = Tree.AddNode(
                id: "own12455",
                name: "Combat Rhythm",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(-2444f, 2727f),
                mods: new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsRareOrUnique } } });
            n1811.Extra = null;
            n1811.Icon = "v2:general-combat";
            n1811.Category = "Combat";
            n1811.TopicTerms = new List<string> { "Combat", "Бой", "against rare or unique enemies", "по редким и уникальным врагам" };
            // ── Прочность фланга ───────────────────────────────────────────
            var n1812 = Tree.AddNode(
                id: "own12456",
                name: "Armour and Evasion",
                size: NodeSize.Small,
                b: Branch.Flesh,
                pos: new Vector2(1140f, -3480f),
                mods: new[] { (Stat.ArmorPct, 0.06f), (Stat.EvasionRatingPct, 0.03f) });
            // Armour 0.06 plus evasion 0.03, the same two tuples as the node at (1060, -3560).
            n1812.Extra = null;
            n1812.Icon = "v2:composite-armour-evasion";
            n1812.Category = "Armour and Evasion";
            n1812.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };
            // ── Плавание + бой ─────────────────────────────────────────────
            var n1813 = Tree.AddNode(
                id: "own12457",
                name: "Water Combat",
                size: NodeSize.Small,
                b: Branch.Tide,
                pos: new Vector2(2444f, 2727f),
                mods: new List<Mod> { new Mod(Stat.CostPct, -0.04f) { Form = Form.Inc, Overs = new[] { Subject.Swim } } });
            // The negative -0.04 with Form.Inc lowers CostPct under the Swim subject. Fray Amid
            // Waves passes -0.05 for the same stat and subject, so changing the sign here would
            // turn a reduction into an increase.
            n1813.Extra = null;
            n1813.Icon = "v2:swimming";
            n1813.Category = "Swimming";
            n1813.TopicTerms = new List<string> { "Swimming", "Плавание", "swimming", "while swimming" };
            // ── Быстрый бой (влево) ────────────────────────────────────────
            var n1814 = Tree.AddNode(
                id: "own12458",
                name: "Combat Rhythm",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(-3584f, 753f),
                mods: new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsLowLife } } });
            // The VsLowLife subject appears on this node and on the one at (-3499, 680).
            // Chieftain's End combines it with VsRareOrUnique at 0.2 each.
            n1814.Extra = null;
            n1814.Icon = "v2:general-combat";
            n1814.Category = "Combat";
            n1814.TopicTerms = new List<string> { "Combat", "Бой", "against low life enemies" };
            // ── Колючий панцирь ────────────────────────────────────────────
            var n1815 = Tree.AddNode(
                id: "own12459",
                name: "Thorns",
                size: NodeSize.Small,
                b: Branch.Flesh,
                pos: new Vector2(-910f, -3400f),
                mods: new List<Mod> { new Mod(Stat.Thorns, 0.08f) { Form = Form.Inc } });
            // The mod and presentation fields match the Thorns node at (-960, -3490); only id and
            // position differ.
            n1815.Extra = null;
            n1815.Icon = "v2:thorns";
            n1815.Category = "Thorns";
            n1815.Tags = new List<string> { "Thorns" };
            n1815.TopicTerms = new List<string> { "Thorns", "Шипы" };
            // ── Быстрый бой (вниз) ─────────────────────────────────────────
            var n1816 = Tree.AddNode(
                id: "own12460",
                name: "",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(3399f, 912f));
            // Unnamed node at (3399, 912), paired with the Combat Rhythm node at (-3399, 912).
            n1816.Extra = null;
            n1816.Icon = null;
            n1816.Category = "";
            var n1817 = Tree.AddNode(
                id: "own12461",
                name: "Combat Rhythm",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(-2489f, 2488f),
                mods: new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsBoss } } });
            // Repeats the VsBoss mod of the node at (-2542, 2576). The two differ only in id and
            // position.
            n1817.Extra = null;
            n1817.Icon = "v2:general-combat";
            n1817.Category = "Combat";
            n1817.TopicTerms = new List<string> { "Combat", "Бой", "against bosses" };
            // ── Прочность фланга ───────────────────────────────────────────
            var n1818 = Tree.AddNode(
                id: "own12462",
                name: "Armour and Evasion",
                size: NodeSize.Small,
                b: Branch.Flesh,
                pos: new Vector2(910f, -3400f),
                mods: new[] { (Stat.EvasionRatingPct, 0.03f) });
            // Evasion-only entry at (910, -3400), facing the Thorns node at (-910, -3400).
            n1818.Extra = null;
            n1818.Icon = "v2:composite-armour-evasion";
            n1818.Category = "Armour and Evasion";
            n1818.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };
            // ── Плавание + бой ─────────────────────────────────────────────
            var n1819 = Tree.AddNode(
                id: "own12463",
                name: "Fighting in Water",
                size: NodeSize.Small,
                b: Branch.Tide,
                pos: new Vector2(2489f, 2488f),
                mods: new List<Mod> { new Mod(Stat.DamagePct, 0.09f) { Form = Form.Inc, Gates = new[] { new Gate(Condition.InWater, 0f) }, Overs = new[] { Subject.Melee } } });
            // Copies the Fighting in Water node at (2542, 2576) in mods, icon, category and terms,
            // at its own mirrored position (2489, 2488).
            n1819.Extra = null;
            n1819.Icon = "v2:swimming";
            n1819.Category = "Swimming";
            n1819.TopicTerms = new List<string> { "Swimming", "Плавание", "melee", "in melee", "while in water" };
            var n1820 = Tree.AddNode(
                id: "own12464",
                name: "Combat Rhythm",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(-3399f, 912f),
                mods: new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsRareOrUnique } } });
            n1820.Extra = null;
            n1820.Icon = "v2:general-combat";
            n1820.Category = "Combat";
            n1820.TopicTerms = new List<string> { "Combat", "Бой", "against rare or unique enemies", "по редким и уникальным врагам" };
            // ── Колючий панцирь ────────────────────────────────────────────
            var n1821 = Tree.AddNode(
                id: "own12465",
                name: "Thorns",
                size: NodeSize.Small,
                b: Branch.Flesh,
                pos: new Vector2(-1160f, -3370f),
                mods: new List<Mod> { new Mod(Stat.Thorns, 6f) { Gates = new[] { new Gate(Condition.ShieldUp, 0f) } } });
            // Same gated flat Thorns mod as the node at (-1140, -3480), placed at (-1160, -3370).
            n1821.Extra = null;
            n1821.Icon = "v2:thorns";
            n1821.Category = "Thorns";
            n1821.Tags = new List<string> { "Thorns" };
            n1821.TopicTerms = new List<string> { "Thorns", "Шипы" };
            // ── Быстрый бой (вниз) ─────────────────────────────────────────
            var n1822 = Tree.AddNode(
                id: "own12466",
                name: "",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(3499f, 680f));
            // Unnamed node at (3499, 680), paired with the Combat Rhythm node at (-3499, 680).
            n1822.Extra = null;
            n1822.Icon = null;
            n1822.Category = "";
            var n1823 = Tree.AddNode(
                id: "own12467",
                name: "Combat Rhythm",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(-2339f, 2690f),
                mods: new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsRareOrUnique } } });
            // At (-2339, 2690), opposite the Water Combat node at (2339, 2690).
            n1823.Extra = null;
            n1823.Icon = "v2:general-combat";
            n1823.Category = "Combat";
            n1823.TopicTerms = new List<string> { "Combat", "Бой", "against rare or unique enemies", "по редким и уникальным врагам" };
            // ── Прочность фланга ───────────────────────────────────────────
            var n1824 = Tree.AddNode(
                id: "own12468",
                name: "Armour and Evasion",
                size: NodeSize.Small,
                b: Branch.Flesh,
                pos: new Vector2(1160f, -3370f),
                mods: new[] { (Stat.ArmorPct, 0.06f), (Stat.EvasionRatingPct, 0.03f) });
            // Both armour and evasion, matching the other full Armour and Evasion small nodes at x
            // = 1060 and 1140.
            n1824.Extra = null;
            n1824.Icon = "v2:composite-armour-evasion";
            n1824.Category = "Armour and Evasion";
            n1824.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };
            // ── Плавание + бой ─────────────────────────────────────────────
            var n1825 = Tree.AddNode(
                id: "own12469",
                name: "Water Combat",
                size: NodeSize.Small,
                b: Branch.Tide,
                pos: new Vector2(2339f, 2690f),
                mods: new List<Mod> { new Mod(Stat.CostPct, -0.04f) { Form = Form.Inc, Overs = new[] { Subject.Swim } } });
            // Same -0.04 CostPct under Swim as the node at (2444, 2727).
            n1825.Extra = null;
            n1825.Icon = "v2:swimming";
            n1825.Category = "Swimming";
            n1825.TopicTerms = new List<string> { "Swimming", "Плавание", "swimming", "while swimming" };
            // ── Быстрый бой (вправо) ───────────────────────────────────────
            var n1826 = Tree.AddNode(
                id: "own12470",
                name: "Combat Rhythm",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(-3499f, 680f),
                mods: new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsLowLife } } });
            // Second VsLowLife node, at (-3499, 680), which mirrors the unnamed node at (3499,
            // 680).
            n1826.Extra = null;
            n1826.Icon = "v2:general-combat";
            n1826.Category = "Combat";
            n1826.TopicTerms = new List<string> { "Combat", "Бой", "against low life enemies" };
            // ── Колючий панцирь ────────────────────────────────────────────
            var n1827 = Tree.AddNode(
                id: "own12471",
                name: "Barbed Ward",
                size: NodeSize.Notable,
                b: Branch.Flesh,
                pos: new Vector2(-1040f, -3430f),
                mods: new List<Mod>
                {
                    new Mod(Stat.Thorns, 0.2f) { Form = Form.Inc },
                    new Mod(Stat.Thorns, 15f) { Gates = new[] { new Gate(Condition.ShieldUp, 0f) } }
                });
            // Barbed Ward holds both kinds of small Thorns mod in one notable, each raised: 0.2
            // with Form.Inc against 0.08, and a flat 15 under ShieldUp against 6. It sits at
            // (-1040, -3430), opposite Supple Forging at (1040, -3430).
            n1827.Extra = null;
            n1827.Icon = "v2:thorns";
            n1827.Category = "Thorns";
            n1827.Tags = new List<string> { "Thorns" };
            n1827.TopicTerms = new List<string> { "Thorns", "Шипы" };
            // MasteryNotable together with MasteryId links this notable to the thorns mastery
            // group. The Options below are the selectable choices, and each option Id has to be
            // distinct.
            n1827.MasteryNotable = true;
            n1827.MasteryId = "cat:pov:plan-thorns";
            // The first option lists Piercing, Slashing and Thorns in one Overs array on a single
            // Conversion mod of 0.5. The second gives ThornsContact a value of 1 with no subject.
            // Both set Broken to false and Extra to null explicitly rather than leaving them to
            // the initializer's defaults.
            n1827.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // Option names are in Russian here while other options use English, so
                    // searches and display see these strings as written.
                    Name = "Рассекающие шипы",
                    Id = "o1798",
                    Icon = "v2m:newtry-Conversion",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.Conversion, 0.5f) { Overs = new[] { Subject.Piercing, Subject.Slashing, Subject.Thorns } } }
                },
                new NodeOption
                {
                    Name = "Колючий панцирь",
                    Id = "o1799",
                    Icon = "v2m:newtry-ThornsContact",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.ThornsContact, 1f) }
                }
            };
            // ── Охота за вождём ─────────────────────────────────────────────
            var n1828 = Tree.AddNode(
                id: "own12472",
                name: "",
                size: NodeSize.Notable,
                b: Branch.Toil,
                pos: new Vector2(3490f, 814f));
            // A Notable-size node with no name, mods, icon or category, at (3490, 814). It faces
            // Chieftain's End at (-3490, 814), as the unnamed small nodes face the Combat Rhythm
            // nodes.
            n1828.Extra = null;
            n1828.Icon = null;
            n1828.Category = "";
            var n1829 = Tree.AddNode(
                id: "own12473",
                name: "Hunt for the Chieftain",
                size: NodeSize.Notable,
                b: Branch.Toil,
                pos: new Vector2(-2450f, 2616f),
                mods: new List<Mod> { new Mod(Stat.DamagePct, 0.2f) { Form = Form.Inc, Overs = new[] { Subject.VsRareOrUnique } } });
            // Hunt for the Chieftain passes 0.2 for the VsRareOrUnique DamagePct that small Combat
            // Rhythm nodes give at 0.08. It sits at (-2450, 2616), opposite Fray Amid Waves.
            n1829.Extra = null;
            n1829.Icon = "v2:general-combat";
            n1829.Category = "Combat";
            n1829.TopicTerms = new List<string> { "Combat", "Бой", "against rare or unique enemies", "по редким и уникальным врагам" };
            // ── Прочность фланга ───────────────────────────────────────────
            var n1830 = Tree.AddNode(
                id: "own12474",
                name: "Supple Forging",
                size: NodeSize.Notable,
                b: Branch.Flesh,
                pos: new Vector2(1040f, -3430f),
                mods: new[] { (Stat.ArmorPct, 0.15f), (Stat.EvasionRatingPct, 0.075f) });
            // Supple Forging's values are 2.5 times those of the full small Armour and Evasion
            // nodes: 0.06 × 2.5 = 0.15 armour and 0.03 × 2.5 = 0.075 evasion.
            n1830.Extra = null;
            n1830.Icon = "v2:composite-armour-evasion";
            n1830.Category = "Armour and Evasion";
            n1830.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };
            // ── Плавание + бой ─────────────────────────────────────────────
            var n1831 = Tree.AddNode(
                id: "own12475",
                name: "Fray Amid Waves",
                size: NodeSize.Notable,
                b: Branch.Tide,
                pos: new Vector2(2450f, 2616f),
                mods: new List<Mod>
                {
                    new Mod(Stat.CostPct, -0.05f) { Form = Form.Inc, Overs = new[] { Subject.Swim } },
                    new Mod(Stat.DamagePct, 0.225f) { Form = Form.Inc, Gates = new[] { new Gate(Condition.InWater, 0f) }, Overs = new[] { Subject.Melee } }
                });
            // This notable merges the two small swimming mods. The CostPct value goes from -0.04
            // to -0.05 under Swim, and the gated melee DamagePct goes from 0.09 to 0.225, which is
            // 2.5 times 0.09.
            n1831.Extra = null;
            n1831.Icon = "v2:swimming";
            n1831.Category = "Swimming";
            n1831.Tags = new List<string> { "swimming" };
            // TopicTerms lists the terms of both mods, so a search for either effect finds this
            // node.
            n1831.TopicTerms = new List<string> { "Swimming", "Плавание", "swimming", "while swimming", "melee", "in melee", "while in water" };
            n1831.MasteryNotable = true;
            // The MasteryId follows the same "cat:pov:plan-" pattern as the thorns notable, ending
            // in "swimming" instead.
            n1831.MasteryId = "cat:pov:plan-swimming";
            n1831.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // This list holds a single option, unlike the two on Barbed Ward. Its one mod
                    // writes Form.Flat explicitly, the only place in this batch where Flat is
                    // named, with a value of 1 on WaterMelee.
                    Name = "Combat in the Depths",
                    Id = "o1973",
                    Icon = "v2m:newtry-WaterMelee",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.WaterMelee, 1f) { Form = Form.Flat }
                    }
                }
            };
            // ── Конец вождя ─────────────────────────────────────────────────
            var n1832 = Tree.AddNode(
                id: "own12476",
                name: "Chieftain's End",
                size: NodeSize.Notable,
                b: Branch.Toil,
                pos: new Vector2(-3490f, 814f),
                mods: new List<Mod>
                {
                    new Mod(Stat.DamagePct, 0.2f) { Form = Form.Inc, Overs = new[] { Subject.VsLowLife } },
                    new Mod(Stat.DamagePct, 0.2f) { Form = Form.Inc, Overs = new[] { Subject.VsRareOrUnique } }
                });
            // Two separate Mods with the same stat and value are used so that each keeps its own
            // Overs subject. The Conversion option above does the opposite, putting three subjects
            // in one Overs array on a single mod.
            n1832.Extra = null;
            n1832.Icon = "v2:general-combat";
            n1832.Category = "Combat";
            // Of the Combat nodes in this batch, only Chieftain's End sets Tags, with
            // "general-combat". The small Combat Rhythm nodes and Hunt for the Chieftain leave
            // Tags as AddNode left it.
            n1832.Tags = new List<string> { "general-combat" };
            n1832.TopicTerms = new List<string> { "Combat", "Бой", "against low life enemies", "against rare or unique enemies", "по редким и уникальным врагам" };
            // ── Смазки оружия ───────────────────────────────────────────────
            var n1833 = Tree.AddNode(
                id: "own12477",
                name: "Weapon Oils",
                size: NodeSize.Small,
                b: Branch.Flesh,
                pos: new Vector2(-420f, -3560f),
                mods: new List<Mod> { new Mod(Stat.PotencyPct, 0.06f) { Overs = new[] { Subject.AppliedOil } } });
            // PotencyPct 0.06 under the AppliedOil subject, with no Form written. The node sits at
            // (-420, -3560), opposite the Armour node at (420, -3560).
            n1833.Extra = null;
            n1833.Icon = "v2:oils";
            n1833.Category = "Weapon Oils";
            n1833.TopicTerms = new List<string> { "Weapon Oils", "Оружейные масла", "applied oil" };
            // ── Ловушки ────────────────────────────────────────────────────
            var n1834 = Tree.AddNode(
                id: "own12478",
                name: "Traps",
                size: NodeSize.Small,
                b: Branch.Tide,
                pos: new Vector2(3293f, 1416f),
                mods: new List<Mod> { new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Traps } } });
            // The Traps node at (3293, 1416) is the one node in this batch with no partner at the
            // mirrored x. Its CritChance mod of 0.12 uses Form.Inc and the Traps subject.
            n1834.Extra = null;
            n1834.Icon = "v2:traps";
            n1834.Category = "Traps";
            n1834.Tags = new List<string> { "traps" };
            n1834.TopicTerms = new List<string> { "Traps", "Ловушки", "trap", "with mines and traps" };
            // ── Перелив зелий ──────────────────────────────────────────────
            var n1835 = Tree.AddNode(
                id: "own12479",
                name: "Healing",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(-2873f, 2144f),
                mods: new List<Mod> { new Mod(Stat.HealingEffectPct, 0.09f) { Gates = new[] { Gate.On(Trigger.MeadConsumed, 3f) } } });
            // This gate is built with Gate.On from a Trigger rather than new Gate with a
            // Condition. It passes 3 as its second argument, where every Condition gate here
            // passes 0. No Form is written on this Mod.
            n1835.Extra = null;
            n1835.Icon = "v2:healing";
            n1835.Category = "Healing";
            n1835.TopicTerms = new List<string> { "Healing", "Лечение" };
            // ── Крепость света ─────────────────────────────────────────────
            var n1836 = Tree.AddNode(
                id: "own12480",
                name: "Armour",
                size: NodeSize.Small,
                b: Branch.Flesh,
                pos: new Vector2(420f, -3560f),
                mods: new[] { (Stat.ArmorPct, 0.06f) });
            // A single tuple, armour 0.06, the same armour value the combined Armour and Evasion
            // small nodes use.
            n1836.Extra = null;
            n1836.Icon = "v2:armour";
            n1836.Category = "Armour";
            n1836.TopicTerms = new List<string> { "Armour", "Броня" };
            // ── Мощность зелий ─────────────────────────────────────────────
            var n1837 = Tree.AddNode(
                id: "own12481",
                name: "Ailment Potency",
                size: NodeSize.Small,
                b: Branch.Toil,
                pos: new Vector2(2873f, 2144f),
                mods: new List<Mod> { new Mod(Stat.AilmentDurationPct, 0.06f) { Form = Form.Inc } });
            // The stat passed is AilmentDurationPct, 0.06 with Form.Inc. The node sits on Toil at
            // (2873, 2144), opposite the Healing node at (-2873, 2144), so both nodes of this pair
            // are on Toil.
            n1837.Extra = null;
            n1837.Icon = "v2:general-ailments";
            n1837.Category = "Ailments";
            n1837.Tags = new List<string> { "general-ailments" };
            n1837.TopicTerms = new List<string> { "Ailments", "Недуги" };
        }
    }
}
