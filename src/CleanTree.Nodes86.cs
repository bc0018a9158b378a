/*
 * Registers a batch of passive-tree nodes through Tree.AddNode, each with an id, a display name, a
 * size, a branch, a 2D position and, for many, a list of Mod objects that pair a Stat and a value
 * with optional Form, Gates, Overs, From and Per settings. Each returned node is held in n, and
 * its Extra, Icon, Category and, where present, Tags, TopicTerms and MasteryNotable are set before
 * n is replaced by the next AddNode result. Each group of assignments must therefore stay directly
 * after its own AddNode call. The nodes come in repeating runs of Toil, Steel and Flesh entries,
 * and several Toil nodes sit at the x-negated position of a Steel node.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Works only through calls on Tree and assignments to the nodes it gets back. It takes no
        /// arguments, returns nothing, and reuses the single local n for every node.
        /// </summary>
        private static void Nodes86()
        {
            // Toil nodes named with an own-prefixed id get no mod list, and their Icon and
            // Category are null. own12657 names only this node here, while later names such as
            // own12663 appear on exactly two Toil nodes each.
            var n = Tree.AddNode("own12938", "own12657", NodeSize.Small, Branch.Toil, new Vector2(2946, 2498));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            // Each small Eitr node carries one AttackSpeedPct mod of .04, gated on
            // Condition.LowEitr with 0 as the gate's second argument. No Form is set, so whatever
            // default Mod has applies.
            n = Tree.AddNode("own12939", "Eitr", NodeSize.Small, Branch.Steel, new Vector2(-3636, 1302), new List<Mod> { new Mod(Stat.AttackSpeedPct, .04f, false) { Gates = new[] { new Gate(Condition.LowEitr, 0) } } });
            n.Extra = null;
            // TopicTerms holds English and Russian forms of the category name plus a phrase for
            // the gate, here "at low eitr" for the LowEitr condition.
            n.Icon = "v2:eitr"; n.Category = "Eitr"; n.TopicTerms = new List<string> { "Eitr", "Эйтр", "at low eitr" };
            // Sits at the x-negated position of the Eitr node own12944 at (-3535, 1337). The same
            // mirroring holds for own12943 with own12941 and for own12945 with own12949.
            n = Tree.AddNode("own12940", "own12663", NodeSize.Small, Branch.Toil, new Vector2(3535, 1337));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            // Small Companion nodes give DamagePct .08 with Form.Inc, applied over
            // Subject.Companion.
            n = Tree.AddNode("own12941", "Companion", NodeSize.Small, Branch.Steel, new Vector2(-2925, 2393), new List<Mod> { new Mod(Stat.DamagePct, .08f, false) { Form = Form.Inc, Overs = new[] { Subject.Companion } } });
            n.Extra = null;
            n.Icon = "v2:companions"; n.Category = "Companions"; n.TopicTerms = new List<string> { "Companions", "Компаньоны", "companion", "for your companion", "для вашего компаньона" };
            // Small Comfort nodes give a flat AilmentResistPct of .01 tied to AffixSource.Comfort
            // with Per = 10. How From and Per scale the .01 is decided by whatever reads Mod, not
            // here.
            n = Tree.AddNode("own12942", "Comfort", NodeSize.Small, Branch.Flesh, new Vector2(610, -3730), new List<Mod> { new Mod(Stat.AilmentResistPct, .01f, false) { Form = Form.Flat, From = AffixSource.Comfort, Per = 10 } });
            n.Extra = null;
            n.Icon = "v2:comfort"; n.Category = "Comfort and Rest"; n.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            n = Tree.AddNode("own12943", "own12663", NodeSize.Small, Branch.Toil, new Vector2(2925, 2393));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            n = Tree.AddNode("own12944", "Eitr", NodeSize.Small, Branch.Steel, new Vector2(-3535, 1337), new List<Mod> { new Mod(Stat.AttackSpeedPct, .04f, false) { Gates = new[] { new Gate(Condition.LowEitr, 0) } } });
            n.Extra = null;
            n.Icon = "v2:eitr"; n.Category = "Eitr"; n.TopicTerms = new List<string> { "Eitr", "Эйтр", "at low eitr" };
            n = Tree.AddNode("own12945", "own12669", NodeSize.Small, Branch.Toil, new Vector2(3501, 1456));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            n = Tree.AddNode("own12946", "Companion", NodeSize.Small, Branch.Steel, new Vector2(-3011, 2304), new List<Mod> { new Mod(Stat.DamagePct, .08f, false) { Form = Form.Inc, Overs = new[] { Subject.Companion } } });
            n.Extra = null;
            n.Icon = "v2:companions"; n.Category = "Companions"; n.TopicTerms = new List<string> { "Companions", "Компаньоны", "companion", "for your companion", "для вашего компаньона" };
            n = Tree.AddNode("own12947", "Comfort", NodeSize.Small, Branch.Flesh, new Vector2(490, -3760), new List<Mod> { new Mod(Stat.AilmentResistPct, .01f, false) { Form = Form.Flat, From = AffixSource.Comfort, Per = 10 } });
            n.Extra = null;
            n.Icon = "v2:comfort"; n.Category = "Comfort and Rest"; n.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            n = Tree.AddNode("own12948", "own12669", NodeSize.Small, Branch.Toil, new Vector2(3011, 2304));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            n = Tree.AddNode("own12949", "Eitr", NodeSize.Small, Branch.Steel, new Vector2(-3501, 1456), new List<Mod> { new Mod(Stat.AttackSpeedPct, .04f, false) { Gates = new[] { new Gate(Condition.LowEitr, 0) } } });
            n.Extra = null;
            n.Icon = "v2:eitr"; n.Category = "Eitr"; n.TopicTerms = new List<string> { "Eitr", "Эйтр", "at low eitr" };
            n = Tree.AddNode("own12950", "own12675", NodeSize.Small, Branch.Toil, new Vector2(3573, 1532));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            n = Tree.AddNode("own12951", "Companion", NodeSize.Small, Branch.Steel, new Vector2(-3113, 2328), new List<Mod> { new Mod(Stat.DamagePct, .08f, false) { Form = Form.Inc, Overs = new[] { Subject.Companion } } });
            n.Extra = null;
            n.Icon = "v2:companions"; n.Category = "Companions"; n.TopicTerms = new List<string> { "Companions", "Компаньоны", "companion", "for your companion", "для вашего компаньона" };
            n = Tree.AddNode("own12952", "Comfort", NodeSize.Small, Branch.Flesh, new Vector2(460, -3860), new List<Mod> { new Mod(Stat.AilmentResistPct, .01f, false) { Form = Form.Flat, From = AffixSource.Comfort, Per = 10 } });
            n.Extra = null;
            n.Icon = "v2:comfort"; n.Category = "Comfort and Rest"; n.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            n = Tree.AddNode("own12953", "own12675", NodeSize.Small, Branch.Toil, new Vector2(3113, 2328));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            n = Tree.AddNode("own12954", "Eitr", NodeSize.Small, Branch.Steel, new Vector2(-3573, 1532), new List<Mod> { new Mod(Stat.AttackSpeedPct, .04f, false) { Gates = new[] { new Gate(Condition.LowEitr, 0) } } });
            n.Extra = null;
            n.Icon = "v2:eitr"; n.Category = "Eitr"; n.TopicTerms = new List<string> { "Eitr", "Эйтр", "at low eitr" };
            // The own12681 pair is the first pair of Toil nodes in this batch sized Notable rather
            // than Small.
            n = Tree.AddNode("own12955", "own12681", NodeSize.Notable, Branch.Toil, new Vector2(3686, 1516));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            // The value is .8, ten times the .08 on the small Companion nodes. It is the only mod
            // here gated by Gate.On with Trigger.Kill, and its TopicTerms add "on kill" to match
            // that gate.
            n = Tree.AddNode("own12956", "Shoulder-to-Shoulder Victory", NodeSize.Notable, Branch.Steel, new Vector2(-3156, 2434), new List<Mod> { new Mod(Stat.DamagePct, .8f, false) { Form = Form.Inc, Gates = new[] { Gate.On(Trigger.Kill, 3, Subject.None) }, Overs = new[] { Subject.Companion } } });
            n.Extra = null;
            n.Icon = "v2:companions"; n.Category = "Companions"; n.TopicTerms = new List<string> { "Companions", "Компаньоны", "companion", "for your companion", "для вашего компаньона", "on kill" };
            // Uses the same Form, From and Per as the small Comfort nodes with .025 instead of
            // .01, which is 2.5 times as much.
            n = Tree.AddNode("own12957", "Purity of Home", NodeSize.Notable, Branch.Flesh, new Vector2(530, -3950), new List<Mod> { new Mod(Stat.AilmentResistPct, .025f, false) { Form = Form.Flat, From = AffixSource.Comfort, Per = 10 } });
            n.Extra = null;
            n.Icon = "v2:comfort"; n.Category = "Comfort and Rest"; n.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            n = Tree.AddNode("own12958", "own12681", NodeSize.Notable, Branch.Toil, new Vector2(3156, 2434));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            // The notable counterpart of the small Eitr nodes: the same LowEitr gate with .1 in
            // place of .04, again 2.5 times as much.
            n = Tree.AddNode("own12959", "At Magic's End", NodeSize.Notable, Branch.Steel, new Vector2(-3686, 1516), new List<Mod> { new Mod(Stat.AttackSpeedPct, .1f, false) { Gates = new[] { new Gate(Condition.LowEitr, 0) } } });
            n.Extra = null;
            n.Icon = "v2:eitr"; n.Category = "Eitr"; n.TopicTerms = new List<string> { "Eitr", "Эйтр", "at low eitr" };
            n = Tree.AddNode("own12960", "own12687", NodeSize.Small, Branch.Toil, new Vector2(3680, 1386));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            n = Tree.AddNode("own12961", "Companion", NodeSize.Small, Branch.Steel, new Vector2(-3040, 2494), new List<Mod> { new Mod(Stat.DamagePct, .08f, false) { Form = Form.Inc, Overs = new[] { Subject.Companion } } });
            n.Extra = null;
            n.Icon = "v2:companions"; n.Category = "Companions"; n.TopicTerms = new List<string> { "Companions", "Компаньоны", "companion", "for your companion", "для вашего компаньона" };
            n = Tree.AddNode("own12962", "Comfort", NodeSize.Small, Branch.Flesh, new Vector2(640, -3880), new List<Mod> { new Mod(Stat.AilmentResistPct, .01f, false) { Form = Form.Flat, From = AffixSource.Comfort, Per = 10 } });
            n.Extra = null;
            n.Icon = "v2:comfort"; n.Category = "Comfort and Rest"; n.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            n = Tree.AddNode("own12963", "own12687", NodeSize.Small, Branch.Toil, new Vector2(3040, 2494));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            n = Tree.AddNode("own12964", "Eitr", NodeSize.Small, Branch.Steel, new Vector2(-3680, 1386), new List<Mod> { new Mod(Stat.AttackSpeedPct, .04f, false) { Gates = new[] { new Gate(Condition.LowEitr, 0) } } });
            n.Extra = null;
            n.Icon = "v2:eitr"; n.Category = "Eitr"; n.TopicTerms = new List<string> { "Eitr", "Эйтр", "at low eitr" };
            // MasteryNotable is set only on the two nodes named own12693, this one and own12968.
            n = Tree.AddNode("own12965", "own12693", NodeSize.Notable, Branch.Toil, new Vector2(3456, 1233));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            n.MasteryNotable = true;
            // Carries two mods, both over Subject.Companion. The second, HealthRegenPct, is tied
            // to AffixSource.Comfort, which is why "comfort" is appended to the usual Companion
            // topic terms.
            n = Tree.AddNode("own12966", "One Road", NodeSize.Notable, Branch.Steel, new Vector2(-2796, 2377), new List<Mod> { new Mod(Stat.DamagePct, .2f, false) { Form = Form.Inc, Overs = new[] { Subject.Companion } }, new Mod(Stat.HealthRegenPct, .025f, false) { Form = Form.Inc, Overs = new[] { Subject.Companion }, From = AffixSource.Comfort, Per = 10 } });
            n.Extra = null;
            n.Icon = "v2:companions"; n.Category = "Companions"; n.TopicTerms = new List<string> { "Companions", "Компаньоны", "companion", "for your companion", "для вашего компаньона", "comfort" };
            // Applies Form.Inc to StaminaRegenPct from the Comfort source. It is the only Flesh
            // node in this batch that sets Tags.
            n = Tree.AddNode("own12967", "Quiet Circle of the Hearth", NodeSize.Notable, Branch.Flesh, new Vector2(560, -3830), new List<Mod> { new Mod(Stat.StaminaRegenPct, .025f, false) { Form = Form.Inc, From = AffixSource.Comfort, Per = 10 } });
            n.Extra = null;
            n.Icon = "v2:comfort"; n.Category = "Comfort and Rest"; n.Tags = new List<string> { "Комфорт" }; n.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            n = Tree.AddNode("own12968", "own12693", NodeSize.Notable, Branch.Toil, new Vector2(3037, 2400));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            n.MasteryNotable = true;
            // The only Keystone in this batch. It adds one equipment slot flat over
            // Subject.Trinket and applies PotencyPct -.6 over both Trinket and Self. The
            // PotencyPct mod is the only Mod here built with true as its third constructor
            // argument.
            n = Tree.AddNode("own12969", "Ward Bearer", NodeSize.Keystone, Branch.Steel, new Vector2(-3597, 1430), new List<Mod> { new Mod(Stat.EquipmentSlots, 1, false) { Form = Form.Flat, Overs = new[] { Subject.Trinket } }, new Mod(Stat.PotencyPct, -.6f, true) { Overs = new[] { Subject.Trinket, Subject.Self } } });
            n.Extra = null;
            // The icon key uses the v2m: prefix followed by the node's own id, unlike the shared
            // v2: icon keys on the other nodes.
            n.Icon = "v2m:newtry-keystone-own12969"; n.Category = "Adrenaline and Trinkets"; n.Tags = new List<string> { "trinket", "keystone" }; n.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов", "self", "on the bearer", "на носителе" };
            // Has a name but no mod list, unlike the other named Flesh nodes in this batch.
            n = Tree.AddNode("own12970", "Reserve", NodeSize.Small, Branch.Flesh, new Vector2(-30, -3880));
            n.Extra = null;
            n.Icon = null;
            n.Category = "";
            // Name and id are the same string, there are no mods, and Icon and Category are null.
            // own12972 below follows the same pattern on Branch.Steel.
            n = Tree.AddNode("own12971", "own12971", NodeSize.Small, Branch.Toil, new Vector2(3375, 1914));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            n = Tree.AddNode("own12972", "own12972", NodeSize.Small, Branch.Steel, new Vector2(-3345, 1966));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            // Mirrors the Companion node own12977 at (-3835, 817), just as Area own12974 and
            // Critical Strikes own12976 mirror each other at x = ∓2625, y = 2913.
            n = Tree.AddNode("own12973", "Knives", NodeSize.Small, Branch.Toil, new Vector2(3835, 817), new List<Mod> { new Mod(Stat.DamagePct, .08f, false) { Form = Form.Inc, Overs = new[] { Subject.Knives } } });
            n.Extra = null;
            n.Icon = "v2:weapon-knives"; n.Category = "Knives"; n.TopicTerms = new List<string> { "Knives", "Ножи", "knife", "with knives" };
            // BuffDurationPct .06 over Subject.Area, with no Form set, like the Eitr mods.
            n = Tree.AddNode("own12974", "Area of Effect", NodeSize.Small, Branch.Steel, new Vector2(-2625, 2913), new List<Mod> { new Mod(Stat.BuffDurationPct, .06f, false) { Overs = new[] { Subject.Area } } });
            n.Extra = null;
            n.Icon = "v2:area"; n.Category = "Area"; n.TopicTerms = new List<string> { "Area", "Область действия", "area" };
            // Like the own-prefixed Toil nodes it has no mods and null Icon and Category, but it
            // sits on Branch.Flesh.
            n = Tree.AddNode("own12975", "", NodeSize.Small, Branch.Flesh, new Vector2(1210, -3730));
            n.Extra = null;
            n.Icon = null;
            n.Category = null;
            // The CritChance .12 increase names two Overs subjects, Projectile and VsFar.
            // TopicTerms carries a phrase for each, "with projectiles" and "against distant
            // enemies", and Tags adds "crit".
            n = Tree.AddNode("own12976", "Critical Strikes", NodeSize.Small, Branch.Toil, new Vector2(2625, 2913), new List<Mod> { new Mod(Stat.CritChance, .12f, false) { Form = Form.Inc, Overs = new[] { Subject.Projectile, Subject.VsFar } } });
            n.Extra = null;
            n.Icon = "v2:crit"; n.Category = "Critical Strikes"; n.Tags = new List<string> { "crit" }; n.TopicTerms = new List<string> { "Critical Strikes", "Критические удары", "projectile", "with projectiles", "against distant enemies" };
            // Shares the Companion icon and terms with the earlier Companion nodes, but raises
            // MaxHealthPct by .03 instead of DamagePct.
            n = Tree.AddNode("own12977", "Companion", NodeSize.Small, Branch.Steel, new Vector2(-3835, 817), new List<Mod> { new Mod(Stat.MaxHealthPct, .03f, false) { Form = Form.Inc, Overs = new[] { Subject.Companion } } });
            n.Extra = null;
            n.Icon = "v2:companions"; n.Category = "Companions"; n.TopicTerms = new List<string> { "Companions", "Компаньоны", "companion", "for your companion", "для вашего компаньона" };
        }
    }
}
