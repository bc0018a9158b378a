/*
 * Registers forty passive-tree nodes, identifiers own10656 through own10695, by calling
 * Tree.AddNode once per node and then writing Extra, Icon and Category on the returned Node, and
 * TopicTerms on most of them. Each node gets a size, a Branch and a Vector2 position, and
 * positions come in pairs that differ only in the sign of x. For example, (2992, -749) on Wind
 * pairs with (-2992, -749) on War, and (847, 2966) on Rogue pairs with (-847, 2966) on Eitr. Three
 * notables are also flagged as mastery notables. Each of those gets a NodeOption list that is
 * built in a local variable and then assigned to Options.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree {

    public static partial class CleanTree {

        /// <summary>
        /// Takes no input and returns nothing; every effect goes through Tree.AddNode and the
        /// property writes on the nodes it returns. Variable numbers follow identifiers by a fixed
        /// offset: node_255 is own10656, so node_N is own(N + 10401), which holds through node_294
        /// and own10695.
        /// </summary>
        static void Nodes32() {
            // Small Rogue node with one mod: DamagePct 0.08 with Form.Inc, narrowed by Overs to
            // Subject.VsElementalAilment. The same name and mod recur on node_267 and node_273 at
            // other positions, so the name alone does not tell these nodes apart; the identifier
            // does.
            Node node_255 = Tree.AddNode("own10656", "Afflicted Prey", NodeSize.Small, Branch.Rogue, new Vector2(679, 2705),
                new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsElementalAilment } } });
            // Extra, Icon and Category are written for every node in this method, even when the
            // value is null, so each write replaces whatever AddNode left on the node.
            node_255.Extra = null;
            node_255.Icon = null;
            node_255.Category = "Elemental Ailments";
            // TopicTerms mixes English and Russian strings. The list repeats the Category value
            // and adds phrases that describe the mod's condition.
            node_255.TopicTerms = new List<string> { "Elemental Ailments", "Стихийные недуги", "against enemies with an elemental ailment", "по целям со стихийным недугом" };

            // Bear notable at (-2145, -2217), paired with node_260 on Wind at (2145, -2217). Its
            // AilmentBuildPct 0.40 toward Subject.Corrosion leaves Form unset, so it takes
            // whatever default Mod has. By contrast, node_286 passes Form.Inc explicitly for its
            // own AilmentBuildPct.
            Node node_256 = Tree.AddNode("own10657", "Broken Carapace", NodeSize.Notable, Branch.Bear, new Vector2(-2145, -2217),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.40f) { Overs = new[] { Subject.Corrosion } } });
            node_256.Extra = null;
            node_256.Icon = "v2:physical-blunt";
            node_256.Category = "Blunt Damage";
            node_256.TopicTerms = new List<string> { "Blunt Damage", "Дробящий урон", "armour break" };

            // CostPct is negative here, -0.10 with Form.Inc on Subject.Evade, so it lowers the
            // cost it scales instead of raising it. The small nodes node_263 and node_269 carry
            // the same mod at -0.04 each.
            Node node_257 = Tree.AddNode("own10658", "Effortless Evasion", NodeSize.Notable, Branch.Wind, new Vector2(2992, -749),
                new List<Mod> { new Mod(Stat.CostPct, -0.10f) { Form = Form.Inc, Overs = new[] { Subject.Evade } } });
            node_257.Extra = null;
            node_257.Icon = "v2:evasion";
            node_257.Category = "Evasion";
            node_257.TopicTerms = new List<string> { "Evasion", "Пассивное уклонение", "Evasion stamina cost" };

            // Eitr nodes in this method pass no mod list, use their identifier as their display
            // name, leave Icon and Category null and never get TopicTerms. The same holds for
            // node_264, node_270, node_276, node_282, node_288 and node_294.
            Node node_258 = Tree.AddNode("own10659", "own10659", NodeSize.Notable, Branch.Eitr, new Vector2(-847, 2966));
            node_258.Extra = null;
            node_258.Icon = null;
            node_258.Category = null;

            // Two thorns mods: a bare 10, and 0.0625 with Form.Flat drawn From
            // AffixSource.ItemArmourBody with Per = 1. If Per counts units of that source, a
            // body-armour value of 160 adds 160 × 0.0625 = 10, which matches the first mod.
            Node node_259 = Tree.AddNode("own10660", "Thorns on the Cuirass", NodeSize.Notable, Branch.War, new Vector2(-2992, -749),
                new List<Mod> { new Mod(Stat.Thorns, 10), new Mod(Stat.Thorns, 0.0625f) { Form = Form.Flat, From = AffixSource.ItemArmourBody, Per = 1 } });
            node_259.Extra = null;
            node_259.Icon = "v2:thorns";
            node_259.Category = "Thorns";
            node_259.TopicTerms = new List<string> { "Thorns", "Шипы", "armour from equipped body armour", "брони надетого нагрудника" };
            // MasteryNotable and MasteryId mark this notable as one that carries options. Both
            // options are collected in opt_259 and attached through Options only after both have
            // been added.
            node_259.MasteryNotable = true;
            node_259.MasteryId = "cat:pov:plan-thorns";
            List<NodeOption> opt_259 = new List<NodeOption>();
            // The single Conversion mod of 0.50 lists three subjects in Overs: Piercing, Slashing
            // and Thorns. Broken is false and Extra is null on both of this node's options.
            opt_259.Add(new NodeOption {
                Name = "Рассекающие шипы", Id = "o1680", Icon = "v2m:newtry-Conversion", Broken = false, Extra = null,
                Mods = new List<Mod> { new Mod(Stat.Conversion, 0.50f) { Overs = new[] { Subject.Piercing, Subject.Slashing, Subject.Thorns } } }
            });
            // ThornsContact with value 1 stands alone, with no Form, Overs or Gates.
            opt_259.Add(new NodeOption {
                Name = "Колючий панцирь", Id = "o1681", Icon = "v2m:newtry-ThornsContact", Broken = false, Extra = null,
                Mods = new List<Mod> { new Mod(Stat.ThornsContact, 1) }
            });
            node_259.Options = opt_259;

            // A base of 0.05 MoveSpeedPct plus 0.015 per 5 of AffixSource.Comfort. Taking Per as a
            // step size, a comfort of 10 gives two steps, 2 × 0.015 = 0.03, for 0.08 together with
            // the base.
            Node node_260 = Tree.AddNode("own10661", "Path from the Hearth", NodeSize.Notable, Branch.Wind, new Vector2(2145, -2217),
                new List<Mod> { new Mod(Stat.MoveSpeedPct, 0.05f), new Mod(Stat.MoveSpeedPct, 0.015f) { From = AffixSource.Comfort, Per = 5 } });
            node_260.Extra = null;
            node_260.Icon = "v2:movement";
            node_260.Category = "Movement";
            node_260.TopicTerms = new List<string> { "Movement", "Передвижение", "comfort" };
            // node_260 and node_290 share the MasteryId cat:pov:mastery-movement. Their option
            // lists match in names, icons and mods but use distinct Ids: o2424 to o2427 here and
            // o2430 to o2433 there. Each node builds its own list and its own NodeOption objects.
            node_260.MasteryNotable = true;
            node_260.MasteryId = "cat:pov:mastery-movement";
            List<NodeOption> opt_260 = new List<NodeOption>();
            opt_260.Add(new NodeOption {
                Name = "Поднять импульс", Id = "o2424", Icon = "v2m:newtry-JumpFromSprint", Broken = false, Extra = null,
                Mods = new List<Mod> { new Mod(Stat.JumpFromSprint, 1) }
            });
            opt_260.Add(new NodeOption {
                Name = "Набрать ход", Id = "o2425", Icon = "v2m:newtry-SprintGuard", Broken = false, Extra = null,
                Mods = new List<Mod> { new Mod(Stat.SprintGuard, 1) }
            });
            // Gated by new Gate(Condition.Encumbered, 0) rather than the Gate.On trigger form used
            // on the small nodes. Its MoveSpeedPct is 0.50 with Form.Inc.
            opt_260.Add(new NodeOption {
                Name = "Идти с ношей", Id = "o2426", Icon = "v2m:newtry-MoveSpeedPct", Broken = false, Extra = null,
                Mods = new List<Mod> { new Mod(Stat.MoveSpeedPct, 0.50f) { Form = Form.Inc, Gates = new[] { new Gate(Condition.Encumbered, 0) } } }
            });
            // The fourth option has a null Icon, a MasterySlot mod of 1 with Form.Flat, and text
            // in Extra. Every other option in this method leaves Extra null.
            opt_260.Add(new NodeOption {
                Name = "◇ Свободный вариант 1", Id = "o2427", Icon = null, Broken = false, Extra = "Резерв темы. Игрового эффекта пока нет.",
                Mods = new List<Mod> { new Mod(Stat.MasterySlot, 1) { Form = Form.Flat } }
            });
            node_260.Options = opt_260;

            // Unlike Afflicted Prey, this notable scales its 0.25 Form.Inc DamagePct From
            // AffixSource.TargetElementalAilments with Per = 1. Counting one step per ailment, two
            // elemental ailments on the target give 2 × 0.25 = 0.50. Its TopicTerms add a pair
            // naming the ailment on the target.
            Node node_261 = Tree.AddNode("own10662", "Confluence", NodeSize.Notable, Branch.Rogue, new Vector2(847, 2966),
                new List<Mod> { new Mod(Stat.DamagePct, 0.25f) { Form = Form.Inc, Overs = new[] { Subject.VsElementalAilment }, From = AffixSource.TargetElementalAilments, Per = 1 } });
            node_261.Extra = null;
            node_261.Icon = null;
            node_261.Category = "Elemental Ailments";
            node_261.TopicTerms = new List<string> { "Elemental Ailments", "Стихийные недуги", "against enemies with an elemental ailment", "по целям со стихийным недугом", "elemental ailment on the target", "стихийный недуг на цели" };

            // Named Blunt Damage, but its mod is AilmentBuildPct 0.16 toward Subject.Corrosion, a
            // smaller version of node_256. node_274, node_280 and node_292 share this name yet
            // grant DamagePct toward Subject.Blunt, so go by the mod, not the name.
            Node node_262 = Tree.AddNode("own10663", "Blunt Damage", NodeSize.Small, Branch.Bear, new Vector2(-2020, -2178),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f) { Overs = new[] { Subject.Corrosion } } });
            node_262.Extra = null;
            node_262.Icon = "v2:physical-blunt";
            node_262.Category = "Blunt Damage";
            node_262.TopicTerms = new List<string> { "Blunt Damage", "Дробящий урон", "armour break" };

            // Small Wind node at (2896, -660), paired on War with node_265 at (-2896, -660); only
            // the sign of x differs.
            Node node_263 = Tree.AddNode("own10664", "Evasion Stamina Cost", NodeSize.Small, Branch.Wind, new Vector2(2896, -660),
                new List<Mod> { new Mod(Stat.CostPct, -0.04f) { Form = Form.Inc, Overs = new[] { Subject.Evade } } });
            node_263.Extra = null;
            node_263.Icon = "v2:evasion";
            node_263.Category = "Evasion";
            node_263.TopicTerms = new List<string> { "Evasion", "Пассивное уклонение", "Evasion stamina cost" };

            Node node_264 = Tree.AddNode("own10665", "own10665", NodeSize.Small, Branch.Eitr, new Vector2(-876, 2838));
            node_264.Extra = null;
            node_264.Icon = null;
            node_264.Category = null;

            // Thorns 0.08 with Form.Inc set explicitly. By contrast, the 4 thorns on node_277 and
            // node_283 come through the tuple overload with no Form.
            Node node_265 = Tree.AddNode("own10666", "Thorns", NodeSize.Small, Branch.War, new Vector2(-2896, -660),
                new List<Mod> { new Mod(Stat.Thorns, 0.08f) { Form = Form.Inc } });
            node_265.Extra = null;
            node_265.Icon = "v2:thorns";
            node_265.Category = "Thorns";
            node_265.TopicTerms = new List<string> { "Thorns", "Шипы" };

            // Gate.On(Trigger.Crit, 3f) ties the 0.05 MoveSpeedPct to a crit trigger with a value
            // of 3. node_278 and node_284 use the same shape with Trigger.Evade, and node_290 uses
            // it with Trigger.Landed.
            Node node_266 = Tree.AddNode("own10667", "Seize the Moment", NodeSize.Small, Branch.Wind, new Vector2(2020, -2178),
                new List<Mod> { new Mod(Stat.MoveSpeedPct, 0.05f) { Gates = new[] { Gate.On(Trigger.Crit, 3f) } } });
            node_266.Extra = null;
            node_266.Icon = "v2:movement";
            node_266.Category = "Movement";
            node_266.TopicTerms = new List<string> { "Movement", "Передвижение", "on crit" };

            Node node_267 = Tree.AddNode("own10668", "Afflicted Prey", NodeSize.Small, Branch.Rogue, new Vector2(876, 2838),
                new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsElementalAilment } } });
            node_267.Extra = null;
            node_267.Icon = null;
            node_267.Category = "Elemental Ailments";
            node_267.TopicTerms = new List<string> { "Elemental Ailments", "Стихийные недуги", "against enemies with an elemental ailment", "по целям со стихийным недугом" };

            Node node_268 = Tree.AddNode("own10669", "Blunt Damage", NodeSize.Small, Branch.Bear, new Vector2(-1960, -2065),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f) { Overs = new[] { Subject.Corrosion } } });
            node_268.Extra = null;
            node_268.Icon = "v2:physical-blunt";
            node_268.Category = "Blunt Damage";
            node_268.TopicTerms = new List<string> { "Blunt Damage", "Дробящий урон", "armour break" };

            Node node_269 = Tree.AddNode("own10670", "Evasion Stamina Cost", NodeSize.Small, Branch.Wind, new Vector2(2768, -665),
                new List<Mod> { new Mod(Stat.CostPct, -0.04f) { Form = Form.Inc, Overs = new[] { Subject.Evade } } });
            node_269.Extra = null;
            node_269.Icon = "v2:evasion";
            node_269.Category = "Evasion";
            node_269.TopicTerms = new List<string> { "Evasion", "Пассивное уклонение", "Evasion stamina cost" };

            Node node_270 = Tree.AddNode("own10671", "own10671", NodeSize.Small, Branch.Eitr, new Vector2(-808, 2730));
            node_270.Extra = null;
            node_270.Icon = null;
            node_270.Category = null;

            Node node_271 = Tree.AddNode("own10672", "Thorns", NodeSize.Small, Branch.War, new Vector2(-2768, -665),
                new List<Mod> { new Mod(Stat.Thorns, 0.08f) { Form = Form.Inc } });
            node_271.Extra = null;
            node_271.Icon = "v2:thorns";
            node_271.Category = "Thorns";
            node_271.TopicTerms = new List<string> { "Thorns", "Шипы" };

            Node node_272 = Tree.AddNode("own10673", "Seize the Moment", NodeSize.Small, Branch.Wind, new Vector2(1960, -2065),
                new List<Mod> { new Mod(Stat.MoveSpeedPct, 0.05f) { Gates = new[] { Gate.On(Trigger.Crit, 3f) } } });
            node_272.Extra = null;
            node_272.Icon = "v2:movement";
            node_272.Category = "Movement";
            node_272.TopicTerms = new List<string> { "Movement", "Передвижение", "on crit" };

            Node node_273 = Tree.AddNode("own10674", "Afflicted Prey", NodeSize.Small, Branch.Rogue, new Vector2(808, 2730),
                new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsElementalAilment } } });
            node_273.Extra = null;
            node_273.Icon = null;
            node_273.Category = "Elemental Ailments";
            node_273.TopicTerms = new List<string> { "Elemental Ailments", "Стихийные недуги", "against enemies with an elemental ailment", "по целям со стихийным недугом" };

            Node node_274 = Tree.AddNode("own10675", "Blunt Damage", NodeSize.Small, Branch.Bear, new Vector2(-2353, -2101),
                new List<Mod> { new Mod(Stat.DamagePct, 0.06f) { Overs = new[] { Subject.Blunt } } });
            node_274.Extra = null;
            node_274.Icon = "v2:physical-blunt";
            node_274.Category = "Blunt Damage";
            node_274.TopicTerms = new List<string> { "Blunt Damage", "Дробящий урон", "blunt" };

            // GlancingChance 0.04 with Form.Flat behind Gate.On(Trigger.Evade, 3f); the notable
            // node_287 repeats the mod at 0.10. These TopicTerms list both English terms first,
            // then their Russian pair, instead of alternating.
            Node node_275 = Tree.AddNode("own10676", "Glancing after Evasion", NodeSize.Small, Branch.Wind, new Vector2(2996, -987),
                new List<Mod> { new Mod(Stat.GlancingChance, 0.04f) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Evade, 3f) } } });
            node_275.Extra = null;
            node_275.Icon = "v2:evasion";
            node_275.Category = "Evasion";
            node_275.TopicTerms = new List<string> { "Evasion", "Glancing Blow", "Пассивное уклонение", "Скользящий удар" };

            Node node_276 = Tree.AddNode("own10677", "own10677", NodeSize.Small, Branch.Eitr, new Vector2(-643, 3088));
            node_276.Extra = null;
            node_276.Icon = null;
            node_276.Category = null;

            // This AddNode overload takes an array of (Stat, float) tuples in place of a
            // List<Mod>. The mod therefore carries only a stat and a value, 4 thorns, with no
            // Form, Overs or Gates set in this call.
            Node node_277 = Tree.AddNode("own10678", "Thorns", NodeSize.Small, Branch.War, new Vector2(-2996, -987),
                new[] { (Stat.Thorns, 4f) });
            node_277.Extra = null;
            node_277.Icon = "v2:thorns";
            node_277.Category = "Thorns";
            node_277.TopicTerms = new List<string> { "Thorns", "Шипы" };

            Node node_278 = Tree.AddNode("own10679", "Movement and Stamina", NodeSize.Small, Branch.Wind, new Vector2(2353, -2101),
                new List<Mod> { new Mod(Stat.MoveSpeedPct, 0.04f) { Gates = new[] { Gate.On(Trigger.Evade, 3f) } } });
            node_278.Extra = null;
            node_278.Icon = "v2:movement";
            node_278.Category = "Movement";
            node_278.TopicTerms = new List<string> { "Movement", "Передвижение", "on evade", "при пассивном уклонении" };

            // AilmentBuildPct 0.16 with Form.Inc applied to three subjects at once: Burning, Chill
            // and Shock.
            Node node_279 = Tree.AddNode("own10680", "Elemental Build-up", NodeSize.Small, Branch.Rogue, new Vector2(643, 3088),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.Burning, Subject.Chill, Subject.Shock } } });
            node_279.Extra = null;
            node_279.Icon = null;
            node_279.Category = "Elemental Ailments";
            node_279.TopicTerms = new List<string> { "Elemental Ailments", "Стихийные недуги", "burning", "горение", "chill", "shock" };

            Node node_280 = Tree.AddNode("own10681", "Blunt Damage", NodeSize.Small, Branch.Bear, new Vector2(-2286, -1979),
                new List<Mod> { new Mod(Stat.DamagePct, 0.06f) { Overs = new[] { Subject.Blunt } } });
            node_280.Extra = null;
            node_280.Icon = "v2:physical-blunt";
            node_280.Category = "Blunt Damage";
            node_280.TopicTerms = new List<string> { "Blunt Damage", "Дробящий урон", "blunt" };

            Node node_281 = Tree.AddNode("own10682", "Glancing after Evasion", NodeSize.Small, Branch.Wind, new Vector2(2857, -990),
                new List<Mod> { new Mod(Stat.GlancingChance, 0.04f) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Evade, 3f) } } });
            node_281.Extra = null;
            node_281.Icon = "v2:evasion";
            node_281.Category = "Evasion";
            node_281.TopicTerms = new List<string> { "Evasion", "Glancing Blow", "Пассивное уклонение", "Скользящий удар" };

            Node node_282 = Tree.AddNode("own10683", "own10683", NodeSize.Small, Branch.Eitr, new Vector2(-571, 2969));
            node_282.Extra = null;
            node_282.Icon = null;
            node_282.Category = null;

            Node node_283 = Tree.AddNode("own10684", "Thorns", NodeSize.Small, Branch.War, new Vector2(-2857, -990),
                new[] { (Stat.Thorns, 4f) });
            node_283.Extra = null;
            node_283.Icon = "v2:thorns";
            node_283.Category = "Thorns";
            node_283.TopicTerms = new List<string> { "Thorns", "Шипы" };

            Node node_284 = Tree.AddNode("own10685", "Movement and Stamina", NodeSize.Small, Branch.Wind, new Vector2(2286, -1979),
                new List<Mod> { new Mod(Stat.MoveSpeedPct, 0.04f) { Gates = new[] { Gate.On(Trigger.Evade, 3f) } } });
            node_284.Extra = null;
            node_284.Icon = "v2:movement";
            node_284.Category = "Movement";
            node_284.TopicTerms = new List<string> { "Movement", "Передвижение", "on evade", "при пассивном уклонении" };

            // A second copy of Elemental Build-up with the same mod and terms as node_279. It
            // differs only in identifier and in position (571, 2969), which pairs with node_282 on
            // Eitr.
            Node node_285 = Tree.AddNode("own10686", "Elemental Build-up", NodeSize.Small, Branch.Rogue, new Vector2(571, 2969),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.Burning, Subject.Chill, Subject.Shock } } });
            node_285.Extra = null;
            node_285.Icon = null;
            node_285.Category = "Elemental Ailments";
            node_285.TopicTerms = new List<string> { "Elemental Ailments", "Стихийные недуги", "burning", "горение", "chill", "shock" };

            // Two Form.Inc mods on one notable: DamagePct 0.15 toward Subject.Blunt and
            // AilmentBuildPct 0.40 toward Subject.Staggering. TopicTerms add stagger to cover the
            // second mod.
            Node node_286 = Tree.AddNode("own10687", "Ring of Bones", NodeSize.Notable, Branch.Bear, new Vector2(-2163, -1949),
                new List<Mod> { new Mod(Stat.DamagePct, 0.15f) { Form = Form.Inc, Overs = new[] { Subject.Blunt } }, new Mod(Stat.AilmentBuildPct, 0.40f) { Form = Form.Inc, Overs = new[] { Subject.Staggering } } });
            node_286.Extra = null;
            node_286.Icon = "v2:physical-blunt";
            node_286.Category = "Blunt Damage";
            node_286.TopicTerms = new List<string> { "Blunt Damage", "Дробящий урон", "blunt", "stagger" };

            Node node_287 = Tree.AddNode("own10688", "Graceful Retreat", NodeSize.Notable, Branch.Wind, new Vector2(2769, -899),
                new List<Mod> { new Mod(Stat.GlancingChance, 0.10f) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Evade, 3f) } } });
            node_287.Extra = null;
            node_287.Icon = "v2:evasion";
            node_287.Category = "Evasion";
            node_287.TopicTerms = new List<string> { "Evasion", "Glancing Blow", "Пассивное уклонение", "Скользящий удар" };

            Node node_288 = Tree.AddNode("own10689", "own10689", NodeSize.Notable, Branch.Eitr, new Vector2(-606, 2848));
            node_288.Extra = null;
            node_288.Icon = null;
            node_288.Category = null;

            // War notable paired with node_287 across x. It grants 0.20 Form.Inc thorns, the same
            // stat and form as the 0.08 small nodes at a larger value.
            Node node_289 = Tree.AddNode("own10690", "Thorny Carapace", NodeSize.Notable, Branch.War, new Vector2(-2769, -899),
                new List<Mod> { new Mod(Stat.Thorns, 0.20f) { Form = Form.Inc } });
            node_289.Extra = null;
            node_289.Icon = "v2:thorns";
            node_289.Category = "Thorns";
            node_289.TopicTerms = new List<string> { "Thorns", "Шипы" };

            // Form.Inc MoveSpeedPct 0.05 behind Gate.On(Trigger.Landed, 3f). This notable also
            // receives the same four movement options as node_260.
            Node node_290 = Tree.AddNode("own10691", "Step After the Fall", NodeSize.Notable, Branch.Wind, new Vector2(2163, -1949),
                new List<Mod> { new Mod(Stat.MoveSpeedPct, 0.05f) { Form = Form.Inc, Gates = new[] { Gate.On(Trigger.Landed, 3f) } } });
            node_290.Extra = null;
            node_290.Icon = "v2:movement";
            node_290.Category = "Movement";
            node_290.TopicTerms = new List<string> { "Movement", "Передвижение", "when you Land", "при приземлении" };
            node_290.MasteryNotable = true;
            node_290.MasteryId = "cat:pov:mastery-movement";
            List<NodeOption> opt_290 = new List<NodeOption>();
            opt_290.Add(new NodeOption {
                Name = "Поднять импульс", Id = "o2430", Icon = "v2m:newtry-JumpFromSprint", Broken = false, Extra = null,
                Mods = new List<Mod> { new Mod(Stat.JumpFromSprint, 1) }
            });
            opt_290.Add(new NodeOption {
                Name = "Набрать ход", Id = "o2431", Icon = "v2m:newtry-SprintGuard", Broken = false, Extra = null,
                Mods = new List<Mod> { new Mod(Stat.SprintGuard, 1) }
            });
            opt_290.Add(new NodeOption {
                Name = "Идти с ношей", Id = "o2432", Icon = "v2m:newtry-MoveSpeedPct", Broken = false, Extra = null,
                Mods = new List<Mod> { new Mod(Stat.MoveSpeedPct, 0.50f) { Form = Form.Inc, Gates = new[] { new Gate(Condition.Encumbered, 0) } } }
            });
            opt_290.Add(new NodeOption {
                Name = "◇ Свободный вариант 1", Id = "o2433", Icon = null, Broken = false, Extra = "Резерв темы. Игрового эффекта пока нет.",
                Mods = new List<Mod> { new Mod(Stat.MasterySlot, 1) { Form = Form.Flat } }
            });
            node_290.Options = opt_290;

            // Combines the Afflicted Prey DamagePct at 0.20 with the Elemental Build-up
            // AilmentBuildPct at 0.40, both Form.Inc. Its TopicTerms join both sets of terms.
            Node node_291 = Tree.AddNode("own10692", "Converging Afflictions", NodeSize.Notable, Branch.Rogue, new Vector2(606, 2848),
                new List<Mod> { new Mod(Stat.DamagePct, 0.20f) { Form = Form.Inc, Overs = new[] { Subject.VsElementalAilment } }, new Mod(Stat.AilmentBuildPct, 0.40f) { Form = Form.Inc, Overs = new[] { Subject.Burning, Subject.Chill, Subject.Shock } } });
            node_291.Extra = null;
            node_291.Icon = null;
            node_291.Category = "Elemental Ailments";
            node_291.TopicTerms = new List<string> { "Elemental Ailments", "Стихийные недуги", "against enemies with an elemental ailment", "по целям со стихийным недугом", "burning", "горение", "chill", "shock" };

            Node node_292 = Tree.AddNode("own10693", "Blunt Damage", NodeSize.Small, Branch.Bear, new Vector2(-2251, -2170),
                new List<Mod> { new Mod(Stat.DamagePct, 0.06f) { Overs = new[] { Subject.Blunt } } });
            node_292.Extra = null;
            node_292.Icon = "v2:physical-blunt";
            node_292.Category = "Blunt Damage";
            node_292.TopicTerms = new List<string> { "Blunt Damage", "Дробящий урон", "blunt" };

            // EvasionRatingPct 0.03 with Form.Inc, the only evasion-rating node in this method.
            // Its TopicTerms carry only the category pair.
            Node node_293 = Tree.AddNode("own10694", "Evasion Rating", NodeSize.Small, Branch.Wind, new Vector2(3005, -864),
                new List<Mod> { new Mod(Stat.EvasionRatingPct, 0.03f) { Form = Form.Inc } });
            node_293.Extra = null;
            node_293.Icon = "v2:evasion";
            node_293.Category = "Evasion";
            node_293.TopicTerms = new List<string> { "Evasion", "Пассивное уклонение" };

            // Last registration in the method. This Eitr small node follows the same empty pattern
            // as the other Eitr entries: no mods, identifier as name, null Icon and Category.
            Node node_294 = Tree.AddNode("own10695", "own10695", NodeSize.Small, Branch.Eitr, new Vector2(-754, 3034));
            node_294.Extra = null;
            node_294.Icon = null;
            node_294.Category = null;
        }
    }

}
