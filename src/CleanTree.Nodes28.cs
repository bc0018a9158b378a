/*
 * Registers one batch of passive-tree nodes by calling Tree.AddNode for each one and then setting
 * its display and search properties on the returned node. Three AddNode forms appear: one with a
 * list of Mod objects, one with (Stat, float) tuples, and one with no modifiers. The no-modifier
 * form is the one that gets a null icon and an empty or null category. Positions mostly come in
 * mirrored pairs. Wind nodes at positive x match Flux or War nodes at the same y and negative x,
 * and Earth nodes near x = 0 pair up at ±x. Two notables also carry a mastery id and a list of
 * NodeOption choices.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {

        /// <summary>
        /// Builds every node in one straight pass with no branching. Each AddNode result is held in
        /// a local only long enough to set its properties.
        /// </summary>
        private static void Nodes28()
        {
            // Phantom Strikes node with a Flat-form PhantomStrikeChance of 0.040. Its twin n41
            // repeats the same mod at (2747, -1278). The Flux Aftershocks nodes n37 and n43 sit at
            // the mirrored x values -2612 and -2747.
            var n35 = Tree.AddNode("own10490", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(2612f, -1344f),
                new List<Mod> { new Mod(Stat.PhantomStrikeChance, 0.040f) { Form = Form.Flat } });
            // Every node in this method sets Extra to null right after creation. Icon strings use
            // a "v2:" or "v2m:" prefix, and Category carries the shared group label, here "Phantom
            // Strikes".
            n35.Extra = null; n35.Icon = "v2:phantom-strikes"; n35.Category = "Phantom Strikes";
            // Only the Phantom Strikes nodes set Tags here. TopicTerms lists the category name,
            // then its Russian form, and for some nodes extra English keywords.
            n35.Tags = new List<string> { "phantom", "melee" };
            n35.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары" };
            // No Form is set on this mod, unlike the Flat and Inc mods nearby, so it keeps
            // whatever default Mod has. Overs names Subject.Frost for the 0.060 DamagePct.
            var n36 = Tree.AddNode("own10491", "Frost Damage", NodeSize.Small, Branch.Earth, new Vector2(-142f, 2934f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.060f) { Overs = new[] { Subject.Frost } } });
            n36.Extra = null; n36.Icon = "v2:cold"; n36.Category = "Cold and Chill";
            n36.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "frost" };
            var n37 = Tree.AddNode("own10492", "Aftershocks", NodeSize.Small, Branch.Flux, new Vector2(-2612f, -1344f),
                new List<Mod> { new Mod(Stat.AreaPct, 0.040f) { Overs = new[] { Subject.Aftershock } } });
            n37.Extra = null; n37.Icon = "v2:aftershock"; n37.Category = "Aftershocks";
            n37.TopicTerms = new List<string> { "Aftershocks", "Афтершоки", "aftershock", "with aftershocks" };
            // Node with an empty name, no mods, a null icon and an empty category. It uses the
            // AddNode form that takes no modifier argument. Its position (2470, -1590) has no Flux
            // or War partner at x = -2470 in this method.
            var n38 = Tree.AddNode("own10493", "", NodeSize.Small, Branch.Wind, new Vector2(2470f, -1590f));
            n38.Extra = null; n38.Icon = null; n38.Category = "";
            // Ring suffixes and Ring prefixes (n45) differ only in Subject.Suffixes versus
            // Subject.Prefixes and in position. Both give a 0.030 Inc EquipmentAffixEffectPct over
            // Subject.Ring.
            var n39 = Tree.AddNode("own10494", "Ring suffixes", NodeSize.Small, Branch.Earth, new Vector2(142f, 2934f),
                new List<Mod> { new Mod(Stat.EquipmentAffixEffectPct, 0.030f) { Form = Form.Inc, Overs = new[] { Subject.Ring, Subject.Suffixes } } });
            n39.Extra = null; n39.Icon = "v2m:newtry-ring-polished-bands"; n39.Category = "Rings";
            n39.TopicTerms = new List<string> { "Rings", "Кольца", "ring affixes", "аффиксы колец" };
            // Carries two mods, both over Subject.Clubs: a 0.020 AttackSpeedPct with no form set
            // and a 0.120 Inc CritChance. The 0.120 is the same Inc crit value that Minion Crits
            // (n71) gives over Subject.Minion.
            var n40 = Tree.AddNode("own10495", "Clubs", NodeSize.Small, Branch.Flux, new Vector2(-2480f, -1740f),
                new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.020f) { Overs = new[] { Subject.Clubs } }, new Mod(Stat.CritChance, 0.120f) { Form = Form.Inc, Overs = new[] { Subject.Clubs } } });
            n40.Extra = null; n40.Icon = "v2:weapon-clubs"; n40.Category = "Clubs";
            n40.TopicTerms = new List<string> { "Clubs", "Дубины", "club", "with clubs" };
            var n41 = Tree.AddNode("own10496", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(2747f, -1278f),
                new List<Mod> { new Mod(Stat.PhantomStrikeChance, 0.040f) { Form = Form.Flat } });
            n41.Extra = null; n41.Icon = "v2:phantom-strikes"; n41.Category = "Phantom Strikes";
            n41.Tags = new List<string> { "phantom", "melee" };
            n41.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары" };
            var n42 = Tree.AddNode("own10497", "Frost Damage", NodeSize.Small, Branch.Earth, new Vector2(-267f, 3018f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.060f) { Overs = new[] { Subject.Frost } } });
            n42.Extra = null; n42.Icon = "v2:cold"; n42.Category = "Cold and Chill";
            n42.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "frost" };
            var n43 = Tree.AddNode("own10498", "Aftershocks", NodeSize.Small, Branch.Flux, new Vector2(-2747f, -1278f),
                new List<Mod> { new Mod(Stat.AreaPct, 0.040f) { Overs = new[] { Subject.Aftershock } } });
            n43.Extra = null; n43.Icon = "v2:aftershock"; n43.Category = "Aftershocks";
            n43.TopicTerms = new List<string> { "Aftershocks", "Афтершоки", "aftershock", "with aftershocks" };
            // Blank Wind node at (2480, -1740), mirroring the Clubs node n40 at (-2480, -1740).
            var n44 = Tree.AddNode("own10499", "", NodeSize.Small, Branch.Wind, new Vector2(2480f, -1740f));
            n44.Extra = null; n44.Icon = null; n44.Category = "";
            var n45 = Tree.AddNode("own10500", "Ring prefixes", NodeSize.Small, Branch.Earth, new Vector2(267f, 3018f),
                new List<Mod> { new Mod(Stat.EquipmentAffixEffectPct, 0.030f) { Form = Form.Inc, Overs = new[] { Subject.Ring, Subject.Prefixes } } });
            n45.Extra = null; n45.Icon = "v2m:newtry-ring-polished-bands"; n45.Category = "Rings";
            n45.TopicTerms = new List<string> { "Rings", "Кольца", "ring affixes", "аффиксы колец" };
            // Uses the tuple form, passing the stat and value as a (Stat, float) pair instead of a
            // Mod, so no Form, Overs or Gates are given here. The Fortitude nodes at (-2840,
            // -1730) and (-2800, -1800) mirror the blank Wind nodes n50 and n56.
            var n46 = Tree.AddNode("own10501", "Fortitude", NodeSize.Small, Branch.War, new Vector2(-2840f, -1730f),
                (Stat.SteadfastThresholdFlat, 5f));
            n46.Extra = null; n46.Icon = "v2:steadfast"; n46.Category = "Endurance";
            n46.TopicTerms = new List<string> { "Endurance", "Стойкость" };
            var n47 = Tree.AddNode("own10502", "", NodeSize.Small, Branch.Wind, new Vector2(2918f, -1595f));
            n47.Extra = null; n47.Icon = null; n47.Category = "";
            // Small minion node giving a 0.040 Inc ReservationEfficiencyPct. n54 repeats it at x =
            // -159, and the notable n77 triples it to 0.120.
            var n48 = Tree.AddNode("own10503", "Minion Eitr Reservation", NodeSize.Small, Branch.Earth, new Vector2(-78f, 3325f),
                new List<Mod> { new Mod(Stat.ReservationEfficiencyPct, 0.040f) { Form = Form.Inc, Overs = new[] { Subject.Minion } } });
            n48.Extra = null; n48.Icon = "v2:minions"; n48.Category = "Minions";
            n48.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
            var n49 = Tree.AddNode("own10504", "", NodeSize.Small, Branch.War, new Vector2(-2918f, -1595f));
            n49.Extra = null; n49.Icon = null; n49.Category = "";
            // Unlike the empty-name blanks, this node's name equals its id and its Category is
            // null rather than "". The same pattern repeats for n56, n65, n73 and n79, all Wind
            // nodes at positions mirroring War or Flux nodes.
            var n50 = Tree.AddNode("own10505", "own10505", NodeSize.Small, Branch.Wind, new Vector2(2840f, -1730f));
            n50.Extra = null; n50.Icon = null; n50.Category = null;
            // Overs is Subject.Fire here, while n57 and n74 use Subject.Frost and
            // Subject.Lightning. All three share the same 0.030 Flat value, icon and TopicTerms.
            var n51 = Tree.AddNode("own10506", "Elemental Resistances", NodeSize.Small, Branch.Earth, new Vector2(78f, 3325f),
                new List<Mod> { new Mod(Stat.ResistancePct, 0.030f) { Form = Form.Flat, Overs = new[] { Subject.Fire } } });
            n51.Extra = null; n51.Icon = "v2:shock-defence"; n51.Category = "Damage Resistances";
            n51.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "lightning" };
            var n52 = Tree.AddNode("own10507", "Fortitude", NodeSize.Small, Branch.War, new Vector2(-2800f, -1800f),
                (Stat.SteadfastThresholdFlat, 5f));
            n52.Extra = null; n52.Icon = "v2:steadfast"; n52.Category = "Endurance";
            n52.TopicTerms = new List<string> { "Endurance", "Стойкость" };
            var n53 = Tree.AddNode("own10508", "", NodeSize.Small, Branch.Wind, new Vector2(2959f, -1525f));
            n53.Extra = null; n53.Icon = null; n53.Category = "";
            var n54 = Tree.AddNode("own10509", "Minion Eitr Reservation", NodeSize.Small, Branch.Earth, new Vector2(-159f, 3325f),
                new List<Mod> { new Mod(Stat.ReservationEfficiencyPct, 0.040f) { Form = Form.Inc, Overs = new[] { Subject.Minion } } });
            n54.Extra = null; n54.Icon = "v2:minions"; n54.Category = "Minions";
            n54.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
            var n55 = Tree.AddNode("own10510", "", NodeSize.Small, Branch.War, new Vector2(-2959f, -1525f));
            n55.Extra = null; n55.Icon = null; n55.Category = "";
            var n56 = Tree.AddNode("own10511", "own10511", NodeSize.Small, Branch.Wind, new Vector2(2800f, -1800f));
            n56.Extra = null; n56.Icon = null; n56.Category = null;
            var n57 = Tree.AddNode("own10512", "Elemental Resistances", NodeSize.Small, Branch.Earth, new Vector2(159f, 3325f),
                new List<Mod> { new Mod(Stat.ResistancePct, 0.030f) { Form = Form.Flat, Overs = new[] { Subject.Frost } } });
            n57.Extra = null; n57.Icon = "v2:shock-defence"; n57.Category = "Damage Resistances";
            n57.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "lightning" };
            // Notable with two mods. The first is a Flat 12.5 SteadfastThresholdFlat, 2.5 times
            // the 5 on each small Fortitude node. The second is a 0.075 SteadfastReductionPct
            // carrying a Gate on Condition.ShieldUp, and TopicTerms adds "while shield raised" to
            // match.
            var n60 = Tree.AddNode("own10519", "Shieldbearer's Oath", NodeSize.Notable, Branch.Flux, new Vector2(-2760f, -1670f),
                new List<Mod> { new Mod(Stat.SteadfastThresholdFlat, 12.5f) { Form = Form.Flat }, new Mod(Stat.SteadfastReductionPct, 0.075f) { Gates = new[] { new Gate(Condition.ShieldUp) } } });
            n60.Extra = null; n60.Icon = "v2:steadfast"; n60.Category = "Endurance";
            n60.TopicTerms = new List<string> { "Endurance", "Стойкость", "while shield raised" };
            // Flags the node as a mastery notable and sets its MasteryId. Options then holds two
            // NodeOption choices, each with its own Name, Id and Icon and a single Flat mod of
            // value 1 on its own stat.
            n60.MasteryNotable = true; n60.MasteryId = "cat:pov:plan-steadfast";
            n60.Options = new List<NodeOption> { new NodeOption { Name = "Непоколебимость", Id = "o1926", Icon = "v2m:newtry-SteadfastStaggerGuard", Mods = new List<Mod> { new Mod(Stat.SteadfastStaggerGuard, 1f) { Form = Form.Flat } } }, new NodeOption { Name = "Рунный рубеж", Id = "o1927", Icon = "v2m:newtry-SteadfastRuneThreshold", Mods = new List<Mod> { new Mod(Stat.SteadfastRuneThreshold, 1f) { Form = Form.Flat } } } };
            var n61 = Tree.AddNode("own10520", "", NodeSize.Notable, Branch.Wind, new Vector2(2826f, -1555f));
            n61.Extra = null; n61.Icon = null; n61.Category = "";
            // 0.30 Inc CritChance over Subject.Minion, which is 2.5 times the 0.120 of the small
            // Minion Crits node n71.
            var n63 = Tree.AddNode("own10521", "Keen-Eyed Servant", NodeSize.Notable, Branch.Earth, new Vector2(-66f, 3225f),
                new List<Mod> { new Mod(Stat.CritChance, 0.30f) { Form = Form.Inc, Overs = new[] { Subject.Minion } } });
            n63.Extra = null; n63.Icon = "v2:minions"; n63.Category = "Minions";
            n63.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
            var n64 = Tree.AddNode("own10522", "", NodeSize.Notable, Branch.War, new Vector2(-2826f, -1555f));
            n64.Extra = null; n64.Icon = null; n64.Category = "";
            var n65 = Tree.AddNode("own10523", "own10523", NodeSize.Notable, Branch.Wind, new Vector2(2760f, -1670f));
            n65.Extra = null; n65.Icon = null; n65.Category = null;
            // 0.075 Flat ResistancePct over Subject.Elemental, which is 2.5 times the 0.030 of
            // each small resistance node.
            var n67 = Tree.AddNode("own10524", "Ward of the Passes", NodeSize.Notable, Branch.Earth, new Vector2(66f, 3225f),
                new List<Mod> { new Mod(Stat.ResistancePct, 0.075f) { Form = Form.Flat, Overs = new[] { Subject.Elemental } } });
            n67.Extra = null; n67.Icon = "v2:elemental-defence"; n67.Category = "Damage Resistances";
            n67.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "elemental" };
            // Second mastery notable in the batch. Like n60, it sets MasteryNotable, a MasteryId
            // and two options.
            n67.MasteryNotable = true; n67.MasteryId = "cat:pov:plan-resists";
            // The first option holds one MasteryResists1 mod of 1 with no form set. The second
            // pairs a +0.1125 Flat ResistancePct gated on Condition.FullShield with a -0.1125
            // ResistancePct gated on Condition.EmptyShield. The negative mod is passed with an
            // extra true constructor argument. 0.1125 is 1.5 × the notable's own 0.075.
            n67.Options = new List<NodeOption> { new NodeOption { Name = "Residual Resistance", Id = "o1879", Icon = "v2m:plan-resists-m-3e1374b3", Mods = new List<Mod> { new Mod(Stat.MasteryResists1, 1f) } }, new NodeOption { Name = "Runic Ward", Id = "o1880", Icon = "v2m:plan-resists-m-b6381079", Mods = new List<Mod> { new Mod(Stat.ResistancePct, 0.1125f) { Form = Form.Flat, Gates = new[] { new Gate(Condition.FullShield) } }, new Mod(Stat.ResistancePct, -0.1125f, true) { Gates = new[] { new Gate(Condition.EmptyShield) } } } } };
            // Passes two tuples at once, so this Fortitude node adds a 0.020 SteadfastReductionPct
            // on top of the usual 5 SteadfastThresholdFlat, unlike n46 and n52.
            var n69 = Tree.AddNode("own10525", "Fortitude", NodeSize.Small, Branch.War, new Vector2(-2690f, -1770f),
                (Stat.SteadfastThresholdFlat, 5f), (Stat.SteadfastReductionPct, 0.020f));
            n69.Extra = null; n69.Icon = "v2:steadfast"; n69.Category = "Endurance";
            n69.TopicTerms = new List<string> { "Endurance", "Стойкость" };
            var n70 = Tree.AddNode("own10526", "", NodeSize.Small, Branch.Wind, new Vector2(2878f, -1445f));
            n70.Extra = null; n70.Icon = null; n70.Category = "";
            // Same 0.120 Inc crit over Subject.Minion as the Clubs node's crit value. It sits at
            // (-188, 3215), mirrored by the lightning resistance node n74 at (188, 3215).
            var n71 = Tree.AddNode("own10527", "Minion Crits", NodeSize.Small, Branch.Earth, new Vector2(-188f, 3215f),
                new List<Mod> { new Mod(Stat.CritChance, 0.120f) { Form = Form.Inc, Overs = new[] { Subject.Minion } } });
            n71.Extra = null; n71.Icon = "v2:minions"; n71.Category = "Minions";
            n71.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
            var n72 = Tree.AddNode("own10528", "", NodeSize.Small, Branch.War, new Vector2(-2878f, -1445f));
            n72.Extra = null; n72.Icon = null; n72.Category = "";
            var n73 = Tree.AddNode("own10529", "own10529", NodeSize.Small, Branch.Wind, new Vector2(2690f, -1770f));
            n73.Extra = null; n73.Icon = null; n73.Category = null;
            var n74 = Tree.AddNode("own10530", "Elemental Resistances", NodeSize.Small, Branch.Earth, new Vector2(188f, 3215f),
                new List<Mod> { new Mod(Stat.ResistancePct, 0.030f) { Form = Form.Flat, Overs = new[] { Subject.Lightning } } });
            n74.Extra = null; n74.Icon = "v2:shock-defence"; n74.Category = "Damage Resistances";
            n74.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "lightning" };
            // Notable built with the tuple form and only a 12.5 SteadfastThresholdFlat. That is
            // the same threshold as Shieldbearer's Oath, but without the gated reduction or the
            // options.
            var n75 = Tree.AddNode("own10531", "Last Stronghold", NodeSize.Notable, Branch.War, new Vector2(-2750f, -1880f),
                (Stat.SteadfastThresholdFlat, 12.5f));
            n75.Extra = null; n75.Icon = "v2:steadfast"; n75.Category = "Endurance";
            n75.TopicTerms = new List<string> { "Endurance", "Стойкость" };
            var n76 = Tree.AddNode("own10532", "", NodeSize.Notable, Branch.Wind, new Vector2(3003f, -1442f));
            n76.Extra = null; n76.Icon = null; n76.Category = "";
            // Its one mod is a 0.120 Inc ReservationEfficiencyPct over Subject.Minion, three times
            // the 0.040 of each small Minion Eitr Reservation node. It is the only Earth node here
            // with no partner at the opposite x.
            var n77 = Tree.AddNode("own10533", "Steadfast Oath", NodeSize.Notable, Branch.Earth, new Vector2(-253f, 3322f),
                new List<Mod> { new Mod(Stat.ReservationEfficiencyPct, 0.120f) { Form = Form.Inc, Overs = new[] { Subject.Minion } } });
            n77.Extra = null; n77.Icon = "v2:minions"; n77.Category = "Minions";
            n77.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
            var n78 = Tree.AddNode("own10534", "", NodeSize.Notable, Branch.War, new Vector2(-3003f, -1442f));
            n78.Extra = null; n78.Icon = null; n78.Category = "";
            // Last node of the batch: a blank Wind notable at (2750, -1880), matching Last
            // Stronghold's War position at x = -2750.
            var n79 = Tree.AddNode("own10535", "own10535", NodeSize.Notable, Branch.Wind, new Vector2(2750f, -1880f));
            n79.Extra = null; n79.Icon = null; n79.Category = null;
        }

    }
}
