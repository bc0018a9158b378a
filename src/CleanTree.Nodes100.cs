/*
 * Builds a batch of forty passive-tree nodes, ids own13647 through own13686. It calls Tree.AddNode
 * once per node with an id, display name, size, branch, 2D position and stat modifiers, then sets
 * display and search fields on the returned Node. Every node gets Extra set to null. The first
 * eighteen also get an icon key, a category and a list of topic terms, and five of them get tags.
 * The last twenty-two grant only a JewelReveal modifier aimed at ThreeFacesOfDelusion and have
 * Icon and Category set to null. Most nodes come in mirrored pairs, with a point at (x, y) matched
 * by a partner at (-x, y).
 */
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no input and returns nothing, so its only effects are the AddNode calls and the
        /// property writes on each returned Node. Calling it again would repeat the same forty
        /// AddNode calls with the same ids. Each local such as nd13647 is used only in the
        /// statements that follow its own AddNode call.
        /// </summary>
        private static void Nodes100()
        {
            // Medium trinket node: 0.06 increased PotencyPct, restricted by Overs to
            // Subject.Trinket. The same mod recurs on own13652 and own13653, and the Large nodes
            // own13658 and own13659 raise it to 0.15, which is 2.5 times the Medium value. Its
            // position (2746, 1643) mirrors own13651 at (-2746, 1643).
            Node nd13647 = Tree.AddNode("own13647", "Ward Potency", NodeSize.Medium, Branch.Discipline, new UnityEngine.Vector2(2746f, 1643f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.PotencyPct, 0.06f) { Form = Form.Inc, Overs = new[] { Subject.Trinket } } });
            // Extra is set to null on every node in this method, so no node built here carries
            // extra data; each node's effect comes from its modifiers alone.
            nd13647.Extra = null;
            nd13647.Icon = "v2:adrenaline";
            nd13647.Category = "Adrenaline and Trinkets";
            // Tags is assigned on only five nodes in this method: this one and the Large trinket
            // nodes own13658 and own13659, which share this same single tag, plus the two
            // keystones, which have their own pairs. The other Medium Ward Potency nodes, own13652
            // and own13653, leave Tags unassigned.
            nd13647.Tags = new System.Collections.Generic.List<string> { "Сила оберегов" };
            // TopicTerms mixes the category name, its Cyrillic counterpart and lowercase phrases
            // such as "trinket", so one node can be matched by several search strings. The
            // Adrenaline nodes share only the first two of these entries.
            nd13647.TopicTerms = new System.Collections.Generic.List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };
            // Attack speed gated on Condition.NearFullAdrenaline, with 0f as the gate's second
            // argument; every Gate in this method uses that same value. No Form is assigned here,
            // unlike the trinket, crossbow and airborne mods, so whatever form Mod uses when none
            // is set applies. Each Medium node gives 0.03, and the Large own13660 gives 0.075.
            Node nd13648 = Tree.AddNode("own13648", "Adrenaline", NodeSize.Medium, Branch.Spell, new UnityEngine.Vector2(-2796f, 1557f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.AttackSpeedPct, 0.03f) { Gates = new[] { new Gate(Condition.NearFullAdrenaline, 0f) } } });
            nd13648.Extra = null;
            nd13648.Icon = "v2:adrenaline";
            nd13648.Category = "Adrenaline and Trinkets";
            nd13648.TopicTerms = new System.Collections.Generic.List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты" };
            // Small crossbow node adding 0.02 increased FireRatePct, with no gate and no Overs
            // filter, so the bonus is not restricted by condition or subject. own13655 repeats it
            // at (-90, -3130), the mirror of the Guile trinket node own13652 at (90, -3130).
            Node nd13649 = Tree.AddNode("own13649", "Crossbow fire rate", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(-50f, -3200f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.FireRatePct, 0.02f) { Form = Form.Inc } });
            nd13649.Extra = null;
            nd13649.Icon = "v2:weapon-crossbows";
            nd13649.Category = "Crossbows";
            nd13649.TopicTerms = new System.Collections.Generic.List<string> { "Crossbows", "Crossbow fire rate", "Скорострельность арбалета" };
            // Airborne nodes use Form.Flat rather than Form.Inc for AilmentResistPct. The amount
            // is 0.12 here and 0.3 on the Large own13662, both under the Condition.Airborne gate.
            // This node's position (2796, 1557) mirrors the Adrenaline node own13648 at (-2796,
            // 1557).
            Node nd13650 = Tree.AddNode("own13650", "Airborne", NodeSize.Medium, Branch.Discipline, new UnityEngine.Vector2(2796f, 1557f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.AilmentResistPct, 0.12f) { Form = Form.Flat, Gates = new[] { new Gate(Condition.Airborne, 0f) } } });
            nd13650.Extra = null;
            nd13650.Icon = "v2:air";
            nd13650.Category = "Airborne";
            nd13650.TopicTerms = new System.Collections.Generic.List<string> { "Airborne", "В воздухе", "airborne" };
            // Named "Life", with a health icon and category, but its modifier is BlockPowerPct
            // 0.12 gated on Condition.LowHealth. The "at low life" entry in TopicTerms lines up
            // with that gate.
            Node nd13651 = Tree.AddNode("own13651", "Life", NodeSize.Medium, Branch.Spell, new UnityEngine.Vector2(-2746f, 1643f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.BlockPowerPct, 0.12f) { Gates = new[] { new Gate(Condition.LowHealth, 0f) } } });
            nd13651.Extra = null;
            nd13651.Icon = "v2:health";
            nd13651.Category = "Health";
            nd13651.TopicTerms = new System.Collections.Generic.List<string> { "Health", "Здоровье", "at low life" };
            // Same mod, icon, category and terms as own13647, but placed on Branch.Guile near the
            // bottom of the layout at (90, -3130) and with no Tags list.
            Node nd13652 = Tree.AddNode("own13652", "Ward Potency", NodeSize.Medium, Branch.Guile, new UnityEngine.Vector2(90f, -3130f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.PotencyPct, 0.06f) { Form = Form.Inc, Overs = new[] { Subject.Trinket } } });
            nd13652.Extra = null;
            nd13652.Icon = "v2:adrenaline";
            nd13652.Category = "Adrenaline and Trinkets";
            nd13652.TopicTerms = new System.Collections.Generic.List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };
            // Third Medium Ward Potency node, 80 units left of own13647 at the same height (2666
            // vs 2746). It is mirrored by own13657 at (-2666, 1643).
            Node nd13653 = Tree.AddNode("own13653", "Ward Potency", NodeSize.Medium, Branch.Discipline, new UnityEngine.Vector2(2666f, 1643f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.PotencyPct, 0.06f) { Form = Form.Inc, Overs = new[] { Subject.Trinket } } });
            nd13653.Extra = null;
            nd13653.Icon = "v2:adrenaline";
            nd13653.Category = "Adrenaline and Trinkets";
            nd13653.TopicTerms = new System.Collections.Generic.List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };
            // Second Medium Adrenaline node at (-2756, 1487), the mirror of Airborne node
            // own13656. The Spell and Discipline clusters in this batch are laid out as
            // reflections of each other across x.
            Node nd13654 = Tree.AddNode("own13654", "Adrenaline", NodeSize.Medium, Branch.Spell, new UnityEngine.Vector2(-2756f, 1487f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.AttackSpeedPct, 0.03f) { Gates = new[] { new Gate(Condition.NearFullAdrenaline, 0f) } } });
            nd13654.Extra = null;
            nd13654.Icon = "v2:adrenaline";
            nd13654.Category = "Adrenaline and Trinkets";
            nd13654.TopicTerms = new System.Collections.Generic.List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты" };
            // Second crossbow node with the identical 0.02 FireRatePct mod; together the two Small
            // nodes give 0.04.
            Node nd13655 = Tree.AddNode("own13655", "Crossbow fire rate", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(-90f, -3130f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.FireRatePct, 0.02f) { Form = Form.Inc } });
            nd13655.Extra = null;
            nd13655.Icon = "v2:weapon-crossbows";
            nd13655.Category = "Crossbows";
            nd13655.TopicTerms = new System.Collections.Generic.List<string> { "Crossbows", "Crossbow fire rate", "Скорострельность арбалета" };
            // Second Medium Airborne node, identical to own13650 except for its position.
            Node nd13656 = Tree.AddNode("own13656", "Airborne", NodeSize.Medium, Branch.Discipline, new UnityEngine.Vector2(2756f, 1487f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.AilmentResistPct, 0.12f) { Form = Form.Flat, Gates = new[] { new Gate(Condition.Airborne, 0f) } } });
            nd13656.Extra = null;
            nd13656.Icon = "v2:air";
            nd13656.Category = "Airborne";
            nd13656.TopicTerms = new System.Collections.Generic.List<string> { "Airborne", "В воздухе", "airborne" };
            // Second Medium low-health node; its position (-2666, 1643) mirrors the Ward Potency
            // node own13653.
            Node nd13657 = Tree.AddNode("own13657", "Life", NodeSize.Medium, Branch.Spell, new UnityEngine.Vector2(-2666f, 1643f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.BlockPowerPct, 0.12f) { Gates = new[] { new Gate(Condition.LowHealth, 0f) } } });
            nd13657.Extra = null;
            nd13657.Icon = "v2:health";
            nd13657.Category = "Health";
            nd13657.TopicTerms = new System.Collections.Generic.List<string> { "Health", "Здоровье", "at low life" };
            // Large Guile trinket node: 0.15 increased PotencyPct for Subject.Trinket. That is 2.5
            // times the 0.06 on each Medium node, so in this stat one Large node equals two and a
            // half Medium ones.
            Node nd13658 = Tree.AddNode("own13658", "Viking's Knot", NodeSize.Large, Branch.Guile, new UnityEngine.Vector2(50f, -3070f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.PotencyPct, 0.15f) { Form = Form.Inc, Overs = new[] { Subject.Trinket } } });
            nd13658.Extra = null;
            nd13658.Icon = "v2:adrenaline";
            nd13658.Category = "Adrenaline and Trinkets";
            nd13658.Tags = new System.Collections.Generic.List<string> { "Сила оберегов" };
            nd13658.TopicTerms = new System.Collections.Generic.List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };
            // Large Discipline counterpart of own13658 with the identical mod, tag and terms; only
            // the branch and the position (2634, 1578) differ.
            Node nd13659 = Tree.AddNode("own13659", "Sign of the Old Faith", NodeSize.Large, Branch.Discipline, new UnityEngine.Vector2(2634f, 1578f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.PotencyPct, 0.15f) { Form = Form.Inc, Overs = new[] { Subject.Trinket } } });
            nd13659.Extra = null;
            nd13659.Icon = "v2:adrenaline";
            nd13659.Category = "Adrenaline and Trinkets";
            nd13659.Tags = new System.Collections.Generic.List<string> { "Сила оберегов" };
            nd13659.TopicTerms = new System.Collections.Generic.List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };
            // Large Adrenaline node: 0.075 AttackSpeedPct under the same NearFullAdrenaline gate,
            // 2.5 times the 0.03 Medium value. It is mirrored by own13662 at (2684, 1492).
            Node nd13660 = Tree.AddNode("own13660", "At Battle's Peak", NodeSize.Large, Branch.Spell, new UnityEngine.Vector2(-2684f, 1492f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.AttackSpeedPct, 0.075f) { Gates = new[] { new Gate(Condition.NearFullAdrenaline, 0f) } } });
            nd13660.Extra = null;
            nd13660.Icon = "v2:adrenaline";
            nd13660.Category = "Adrenaline and Trinkets";
            nd13660.TopicTerms = new System.Collections.Generic.List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты" };
            // Keystone passed a ValueTuple<Stat, float> array instead of a List<Mod>, so it goes
            // through a different AddNode overload and specifies no Form, Gates or Overs. Its two
            // entries pair EvasionToArmour at 1 with ArmorPct at -0.5.
            Node nd13661 = Tree.AddNode("own13661", "Iron Reflexes", NodeSize.Keystone, Branch.Flesh, new UnityEngine.Vector2(-130f, -2930f), new System.ValueTuple<Stat, float>[]
            {
                (Stat.EvasionToArmour, 1f),
                (Stat.ArmorPct, -0.5f),
            });
            nd13661.Extra = null;
            // Each keystone uses a "v2m:" icon key ending in its own id, whereas the other nodes
            // share "v2:" keys such as "v2:adrenaline".
            nd13661.Icon = "v2m:newtry-keystone-own13661";
            nd13661.Category = "Armour and Evasion";
            // Keystone tags hold two Cyrillic entries, a category label and a keystone label.
            nd13661.Tags = new System.Collections.Generic.List<string> { "броня и уклонение", "кейстоун" };
            nd13661.TopicTerms = new System.Collections.Generic.List<string> { "Armour and Evasion", "Броня и уклонение" };
            // Large Airborne node: 0.3 flat AilmentResistPct, 2.5 times the 0.12 on each Medium
            // Airborne node.
            Node nd13662 = Tree.AddNode("own13662", "Open Sky", NodeSize.Large, Branch.Discipline, new UnityEngine.Vector2(2684f, 1492f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.AilmentResistPct, 0.3f) { Form = Form.Flat, Gates = new[] { new Gate(Condition.Airborne, 0f) } } });
            nd13662.Extra = null;
            nd13662.Icon = "v2:air";
            nd13662.Category = "Airborne";
            nd13662.TopicTerms = new System.Collections.Generic.List<string> { "Airborne", "В воздухе", "airborne" };
            // Large low-health node: 0.3 BlockPowerPct, 2.5 times the Medium 0.12. Its position
            // (-2634, 1578) mirrors own13659.
            Node nd13663 = Tree.AddNode("own13663", "Last Bulwark", NodeSize.Large, Branch.Spell, new UnityEngine.Vector2(-2634f, 1578f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.BlockPowerPct, 0.3f) { Gates = new[] { new Gate(Condition.LowHealth, 0f) } } });
            nd13663.Extra = null;
            nd13663.Icon = "v2:health";
            nd13663.Category = "Health";
            nd13663.TopicTerms = new System.Collections.Generic.List<string> { "Health", "Здоровье", "at low life" };
            // Second keystone, built with a List<Mod> unlike own13661. It holds ReloadWhileMoving
            // 1f with Form.Flat, then ReloadSpeedPct -0.6f through a three-argument Mod
            // constructor. The third argument, true, appears nowhere else in this method.
            Node nd13664 = Tree.AddNode("own13664", "On the Move", NodeSize.Keystone, Branch.Flesh, new UnityEngine.Vector2(-1040f, -2340f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.ReloadWhileMoving, 1f) { Form = Form.Flat }, new Mod(Stat.ReloadSpeedPct, -0.6f, true) });
            nd13664.Extra = null;
            nd13664.Icon = "v2m:newtry-keystone-own13664";
            nd13664.Category = "Crossbows";
            // Keystone tags again pair a Cyrillic category label with a keystone label.
            nd13664.Tags = new System.Collections.Generic.List<string> { "Арбалеты", "Ключевой узел" };
            nd13664.TopicTerms = new System.Collections.Generic.List<string> { "Crossbows", "Арбалеты" };
            // First of twenty-two JewelReveal nodes. Each has one Mod of Stat.JewelReveal with
            // value 0f and Overs set to Subject.ThreeFacesOfDelusion, so the node's content lies
            // in the stat and its subject rather than in an amount.
            Node nd13665 = Tree.AddNode("own13665", "Loki's Mask", NodeSize.Large, Branch.Fate, new UnityEngine.Vector2(-2110f, -3430f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13665.Extra = null;
            // Icon and Category are explicitly null on every JewelReveal node, and neither Tags
            // nor TopicTerms is assigned on any of them.
            nd13665.Icon = null;
            nd13665.Category = null;
            // Instinct node at (4025, -112); its mirror own13668 at (-4025, -112) is on
            // Branch.Fate. Among the JewelReveal nodes, every Fate node sits at negative x and
            // every Instinct node at positive x, while Elegance nodes appear on both sides.
            Node nd13666 = Tree.AddNode("own13666", "The Watching Face", NodeSize.Large, Branch.Instinct, new UnityEngine.Vector2(4025f, -112f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13666.Extra = null;
            nd13666.Icon = null;
            nd13666.Category = null;
            // Elegance nodes sit at positive y between 3421 and 3573 and pair with each other
            // across x, for example (-1915, 3542) here and (1915, 3542) on own13670.
            Node nd13667 = Tree.AddNode("own13667", "Face of the Past", NodeSize.Large, Branch.Elegance, new UnityEngine.Vector2(-1915f, 3542f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13667.Extra = null;
            nd13667.Icon = null;
            nd13667.Category = null;
            // From own13665 through own13682 the branches cycle Fate, Instinct, Elegance, six
            // rounds in all, so each of those three branches gets six JewelReveal nodes.
            Node nd13668 = Tree.AddNode("own13668", "Face of What Comes", NodeSize.Large, Branch.Fate, new UnityEngine.Vector2(-4025f, -112f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13668.Extra = null;
            nd13668.Icon = null;
            nd13668.Category = null;
            // Mirrors own13665 at (-2110, -3430) on the opposite branch.
            Node nd13669 = Tree.AddNode("own13669", "Mistborn Phantom", NodeSize.Large, Branch.Instinct, new UnityEngine.Vector2(2110f, -3430f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13669.Extra = null;
            nd13669.Icon = null;
            nd13669.Category = null;
            Node nd13670 = Tree.AddNode("own13670", "Veiled Gaze", NodeSize.Large, Branch.Elegance, new UnityEngine.Vector2(1915f, 3542f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13670.Extra = null;
            nd13670.Icon = null;
            nd13670.Category = null;
            // Pairs with own13675 at (2010, -3360).
            Node nd13671 = Tree.AddNode("own13671", "Mirror of Lies", NodeSize.Large, Branch.Fate, new UnityEngine.Vector2(-2010f, -3360f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13671.Extra = null;
            nd13671.Icon = null;
            nd13671.Category = null;
            // Pairs with own13674 at (-3915, -61).
            Node nd13672 = Tree.AddNode("own13672", "Trickster's Grin", NodeSize.Large, Branch.Instinct, new UnityEngine.Vector2(3915f, -61f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13672.Extra = null;
            nd13672.Icon = null;
            nd13672.Category = null;
            Node nd13673 = Tree.AddNode("own13673", "False Dawn", NodeSize.Large, Branch.Elegance, new UnityEngine.Vector2(-1905f, 3421f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13673.Extra = null;
            nd13673.Icon = null;
            nd13673.Category = null;
            Node nd13674 = Tree.AddNode("own13674", "Mist Whispers", NodeSize.Large, Branch.Fate, new UnityEngine.Vector2(-3915f, -61f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13674.Extra = null;
            nd13674.Icon = null;
            nd13674.Category = null;
            Node nd13675 = Tree.AddNode("own13675", "Threefold Gaze", NodeSize.Large, Branch.Instinct, new UnityEngine.Vector2(2010f, -3360f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13675.Extra = null;
            nd13675.Icon = null;
            nd13675.Category = null;
            Node nd13676 = Tree.AddNode("own13676", "Fever Vision", NodeSize.Large, Branch.Elegance, new UnityEngine.Vector2(1905f, 3421f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13676.Extra = null;
            nd13676.Icon = null;
            nd13676.Category = null;
            // Pairs with own13681 at (2070, -3560).
            Node nd13677 = Tree.AddNode("own13677", "Hollow Visage", NodeSize.Large, Branch.Fate, new UnityEngine.Vector2(-2070f, -3560f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13677.Extra = null;
            nd13677.Icon = null;
            nd13677.Category = null;
            // Pairs with own13680 at (-4118, -13), the widest x in this batch.
            Node nd13678 = Tree.AddNode("own13678", "Glamour of Mist", NodeSize.Large, Branch.Instinct, new UnityEngine.Vector2(4118f, -13f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13678.Extra = null;
            nd13678.Icon = null;
            nd13678.Category = null;
            Node nd13679 = Tree.AddNode("own13679", "Liar's Crown", NodeSize.Large, Branch.Elegance, new UnityEngine.Vector2(-2048f, 3573f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13679.Extra = null;
            nd13679.Icon = null;
            nd13679.Category = null;
            Node nd13680 = Tree.AddNode("own13680", "Seer's Folly", NodeSize.Large, Branch.Fate, new UnityEngine.Vector2(-4118f, -13f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13680.Extra = null;
            nd13680.Icon = null;
            nd13680.Category = null;
            Node nd13681 = Tree.AddNode("own13681", "Unseen Witness", NodeSize.Large, Branch.Instinct, new UnityEngine.Vector2(2070f, -3560f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13681.Extra = null;
            nd13681.Icon = null;
            nd13681.Category = null;
            Node nd13682 = Tree.AddNode("own13682", "Echo of Yesterday", NodeSize.Large, Branch.Elegance, new UnityEngine.Vector2(2048f, 3573f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13682.Extra = null;
            nd13682.Icon = null;
            nd13682.Category = null;
            // After the three-branch cycle come four more JewelReveal nodes on Guile, Discipline,
            // Spell and Guile. This one at (-50, -2420) pairs with own13686 at (50, -2420).
            Node nd13683 = Tree.AddNode("own13683", "Dreamer's Veil", NodeSize.Large, Branch.Guile, new UnityEngine.Vector2(-50f, -2420f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13683.Extra = null;
            nd13683.Icon = null;
            nd13683.Category = null;
            // This Discipline node at (2121, 1167) and the Spell node own13685 at (-2071, 1253)
            // lie near each other's mirror points but differ by 50 in x and 86 in y, so unlike
            // most pairs here they are not exact reflections.
            Node nd13684 = Tree.AddNode("own13684", "Borrowed Skin", NodeSize.Large, Branch.Discipline, new UnityEngine.Vector2(2121f, 1167f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13684.Extra = null;
            nd13684.Icon = null;
            nd13684.Category = null;
            Node nd13685 = Tree.AddNode("own13685", "Phantom Kin", NodeSize.Large, Branch.Spell, new UnityEngine.Vector2(-2071f, 1253f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13685.Extra = null;
            nd13685.Icon = null;
            nd13685.Category = null;
            // Last node of the batch; it completes the Guile pair with own13683, and the method
            // ends after its three property writes.
            Node nd13686 = Tree.AddNode("own13686", "Twisted Reflection", NodeSize.Large, Branch.Guile, new UnityEngine.Vector2(50f, -2420f), new System.Collections.Generic.List<Mod>{ new Mod(Stat.JewelReveal, 0f) { Overs = new[] { Subject.ThreeFacesOfDelusion } } });
            nd13686.Extra = null;
            nd13686.Icon = null;
            nd13686.Category = null;
        }
    }
}
