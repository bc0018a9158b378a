/*
 * Registers one batch of passive-tree nodes. Each Tree.AddNode call takes an id string, a display
 * name, a NodeSize, a Branch, a Vector2 position and, optionally, modifiers, and it returns a Node
 * that the following lines fill in with Extra, Icon, Category and sometimes Tags, TopicTerms and
 * mastery data. War nodes all sit at negative x and Wind nodes at positive x, and most War nodes
 * have a Wind twin at the same y with the opposite x. Eitr nodes sit at positive y, mostly in
 * pairs mirrored across x = 0. Two notables are turned into mastery notables with selectable
 * options.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no arguments and returns nothing. Its only effect is the series of Tree.AddNode
        /// calls and the property writes on the returned nodes, so each call to it repeats every
        /// AddNode with the same ids.
        /// </summary>
        private static void Nodes12()
        {
            // The Mod list holds one modifier: PhantomStrikeChance with value 0.04 and Form.Flat.
            // Every Mod constructed in this method passes false as its third argument.
            Node a_297b = Tree.AddNode("own9665", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(912f, -1092f), new List<Mod> { new Mod(Stat.PhantomStrikeChance, 0.04f, false) { Form = Form.Flat } });
            // Each node created in this method has Extra set to null right after AddNode returns,
            // so whatever AddNode may have put there is cleared.
            a_297b.Extra = null;
            a_297b.Icon = "v2:phantom-strikes";
            a_297b.Category = "Phantom Strikes";
            a_297b.Tags = new List<string> { "phantom", "melee" };
            // TopicTerms pairs the English category name with its Russian equivalent, and some
            // later lists add phrase forms such as "while running". Only this list differs between
            // nodes of the same category; the Rain Tempering notable adds "elemental".
            a_297b.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары" };
            // This AddNode call passes no modifier argument and an empty name. Nodes built this
            // way get a null Icon and an empty Category and set neither Tags nor TopicTerms.
            Node a_2982 = Tree.AddNode("own9667", "", NodeSize.Small, Branch.Eitr, new Vector2(490f, 1336f));
            a_2982.Extra = null;
            a_2982.Icon = null;
            a_2982.Category = "";
            // Unlike the Flat phantom-strike mod, this one uses Form.Inc and names
            // Subject.ItemArmour in Overs. The value is 0.02 here and 0.05 on the Tempered Defence
            // notable.
            Node a_297c = Tree.AddNode("own9669", "Armour Effectiveness", NodeSize.Small, Branch.War, new Vector2(-876f, -1008f), new List<Mod> { new Mod(Stat.EffectivenessPct, 0.02f, false) { Form = Form.Inc, Overs = new[] { Subject.ItemArmour } } });
            a_297c.Extra = null;
            a_297c.Icon = "armor";
            a_297c.Category = "Armour";
            a_297c.TopicTerms = new List<string> { "armour", "defense" };
            // This Wind node sits at (1311, -255) and the empty War node a_298a sits at (-1311,
            // -255), the same mirror pairing that holds for most nodes in this batch.
            Node a_2986 = Tree.AddNode("own9671", "", NodeSize.Small, Branch.Wind, new Vector2(1311f, -255f));
            a_2986.Extra = null;
            a_2986.Icon = null;
            a_2986.Category = "";
            Node a_2983 = Tree.AddNode("own9673", "", NodeSize.Small, Branch.Eitr, new Vector2(-435f, 1263f));
            a_2983.Extra = null;
            a_2983.Icon = null;
            a_2983.Category = "";
            Node a_298a = Tree.AddNode("own9675", "", NodeSize.Small, Branch.War, new Vector2(-1311f, -255f));
            a_298a.Extra = null;
            a_298a.Icon = null;
            a_298a.Category = "";
            // This second Phantom Strikes small is identical to a_297b except for its id and its
            // position (876, -1008), which mirrors the armour node a_297c at (-876, -1008).
            Node a_298b = Tree.AddNode("own9677", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(876f, -1008f), new List<Mod> { new Mod(Stat.PhantomStrikeChance, 0.04f, false) { Form = Form.Flat } });
            a_298b.Extra = null;
            a_298b.Icon = "v2:phantom-strikes";
            a_298b.Category = "Phantom Strikes";
            a_298b.Tags = new List<string> { "phantom", "melee" };
            a_298b.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары" };
            Node a_2984 = Tree.AddNode("own9679", "", NodeSize.Small, Branch.Eitr, new Vector2(435f, 1263f));
            a_2984.Extra = null;
            a_2984.Icon = null;
            a_2984.Category = "";
            Node a_297d = Tree.AddNode("own9681", "Armour Effectiveness", NodeSize.Small, Branch.War, new Vector2(-780f, -1044f), new List<Mod> { new Mod(Stat.EffectivenessPct, 0.02f, false) { Form = Form.Inc, Overs = new[] { Subject.ItemArmour } } });
            a_297d.Extra = null;
            a_297d.Icon = "armor";
            a_297d.Category = "Armour";
            a_297d.TopicTerms = new List<string> { "armour", "defense" };
            Node a_2987 = Tree.AddNode("own9683", "", NodeSize.Small, Branch.Wind, new Vector2(1294f, -153f));
            a_2987.Extra = null;
            a_2987.Icon = null;
            a_2987.Category = "";
            Node a_2985 = Tree.AddNode("own9685", "", NodeSize.Small, Branch.Eitr, new Vector2(-514f, 1197f));
            a_2985.Extra = null;
            a_2985.Icon = null;
            a_2985.Category = "";
            Node a_298c = Tree.AddNode("own9687", "", NodeSize.Small, Branch.War, new Vector2(-1294f, -153f));
            a_298c.Extra = null;
            a_298c.Icon = null;
            a_298c.Category = "";
            // The three Phantom Strikes smalls carry 0.04 each and the Fleeting Double notable
            // carries 0.1, so the values on those four nodes total 0.04 × 3 + 0.1 = 0.22.
            Node a_298d = Tree.AddNode("own9689", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(780f, -1044f), new List<Mod> { new Mod(Stat.PhantomStrikeChance, 0.04f, false) { Form = Form.Flat } });
            a_298d.Extra = null;
            a_298d.Icon = "v2:phantom-strikes";
            a_298d.Category = "Phantom Strikes";
            a_298d.Tags = new List<string> { "phantom", "melee" };
            a_298d.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары" };
            Node a_2988 = Tree.AddNode("own9691", "", NodeSize.Small, Branch.Eitr, new Vector2(514f, 1197f));
            a_2988.Extra = null;
            a_2988.Icon = null;
            a_2988.Category = "";
            // The notable reuses the armour smalls' stat, Form and Overs with a larger value.
            // Together with the two smalls, the numbers total 0.02 + 0.02 + 0.05 = 0.09.
            Node a_297f = Tree.AddNode("own9693", "Tempered Defence", NodeSize.Notable, Branch.War, new Vector2(-830f, -1100f), new List<Mod> { new Mod(Stat.EffectivenessPct, 0.05f, false) { Form = Form.Inc, Overs = new[] { Subject.ItemArmour } } });
            a_297f.Extra = null;
            a_297f.Icon = "armor";
            a_297f.Category = "Armour";
            a_297f.TopicTerms = new List<string> { "armour", "defense" };
            Node a_298e = Tree.AddNode("own9695", "", NodeSize.Notable, Branch.Wind, new Vector2(1368f, -169f));
            a_298e.Extra = null;
            a_298e.Icon = null;
            a_298e.Category = "";
            Node a_2989 = Tree.AddNode("own9697", "", NodeSize.Notable, Branch.Eitr, new Vector2(-538f, 1269f));
            a_2989.Extra = null;
            a_2989.Icon = null;
            a_2989.Category = "";
            Node a_298f = Tree.AddNode("own9699", "", NodeSize.Notable, Branch.War, new Vector2(-1368f, -169f));
            a_298f.Extra = null;
            a_298f.Icon = null;
            a_298f.Category = "";
            // Fleeting Double at (830, -1100) mirrors Tempered Defence at (-830, -1100). It uses
            // the same Icon, Category, Tags and TopicTerms as the Phantom Strikes smalls, so only
            // NodeSize, name and value set it apart.
            Node a_2991 = Tree.AddNode("own9701", "Fleeting Double", NodeSize.Notable, Branch.Wind, new Vector2(830f, -1100f), new List<Mod> { new Mod(Stat.PhantomStrikeChance, 0.1f, false) { Form = Form.Flat } });
            a_2991.Extra = null;
            a_2991.Icon = "v2:phantom-strikes";
            a_2991.Category = "Phantom Strikes";
            a_2991.Tags = new List<string> { "phantom", "melee" };
            a_2991.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары" };
            // a_298a_ is a separate local from a_298a declared earlier, because C# does not allow
            // two locals with the same name in one method body. The same holds for a_298b_,
            // a_2955_ and a_2953_ below.
            Node a_298a_ = Tree.AddNode("own9703", "", NodeSize.Notable, Branch.Eitr, new Vector2(538f, 1269f));
            a_298a_.Extra = null;
            a_298a_.Icon = null;
            a_298a_.Category = "";
            // The Strength smalls raise AttrMight by 0.04 with Form.Inc and no Overs. Compare the
            // Giant's Heart notable, which passes 15 through the tuple overload.
            Node a_294d = Tree.AddNode("own9717", "Strength", NodeSize.Small, Branch.War, new Vector2(-1044f, -1224f), new List<Mod> { new Mod(Stat.AttrMight, 0.04f, false) { Form = Form.Inc } });
            a_294d.Extra = null;
            a_294d.Icon = "v2:attribute-strength";
            a_294d.Category = "Attributes";
            a_294d.TopicTerms = new List<string> { "Attributes", "Атрибуты" };
            // The value is negative (-0.04) with Form.Inc and Subject.Run in Overs. The sign, not
            // the Form, makes this a reduction of CostPct, and Measured Pace uses -0.05 the same
            // way.
            Node a_294e = Tree.AddNode("own9719", "Running Endurance", NodeSize.Small, Branch.Wind, new Vector2(1582f, -292f), new List<Mod> { new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Run } } });
            a_294e.Extra = null;
            a_294e.Icon = "v2:running";
            a_294e.Category = "Running";
            a_294e.Tags = new List<string> { "movement", "stamina", "running" };
            a_294e.TopicTerms = new List<string> { "Running", "Бег", "running", "while running" };
            // WetResistPct 0.06 Flat with no Overs. Two of these smalls give 0.12, and the Rain
            // Tempering notable adds another 0.15 on the same stat.
            Node a_298b_ = Tree.AddNode("own9721", "Resistances", NodeSize.Small, Branch.Eitr, new Vector2(-538f, 1516f), new List<Mod> { new Mod(Stat.WetResistPct, 0.06f, false) { Form = Form.Flat } });
            a_298b_.Extra = null;
            a_298b_.Icon = "v2:resistance";
            a_298b_.Category = "Damage Resistances";
            a_298b_.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону" };
            // DamagePct 0.08 Inc, limited by Overs to Subject.VsBurning. The TopicTerms include
            // the phrase "against burning enemies" and its Russian form to match that Overs.
            Node a_294f = Tree.AddNode("own9723", "Burning", NodeSize.Small, Branch.War, new Vector2(-1582f, -292f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.VsBurning } } });
            a_294f.Extra = null;
            a_294f.Icon = "v2:fire";
            a_294f.Category = "Fire and Burning";
            a_294f.Tags = new List<string> { "ignite" };
            a_294f.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "against burning enemies", "по горящим врагам" };
            // FallDamagePct -0.03 Inc. With the second Jump small, the two give -0.06, and the
            // Soft Landing notable adds -0.075 on the same stat.
            Node a_2950 = Tree.AddNode("own9725", "Jump", NodeSize.Small, Branch.Wind, new Vector2(1044f, -1224f), new List<Mod> { new Mod(Stat.FallDamagePct, -0.03f, false) { Form = Form.Inc } });
            a_2950.Extra = null;
            a_2950.Icon = "v2:movement";
            a_2950.Category = "Jumping";
            a_2950.Tags = new List<string> { "jump" };
            a_2950.TopicTerms = new List<string> { "Jumping", "Прыжки" };
            // CritDamagePct for Subject.Staves uses Form.Flat, unlike the Inc Burning damage
            // nodes. Two smalls at 0.08 and the Staff's Crown notable at 0.2 total 0.36.
            Node a_2951 = Tree.AddNode("own9727", "Staves", NodeSize.Small, Branch.Eitr, new Vector2(538f, 1516f), new List<Mod> { new Mod(Stat.CritDamagePct, 0.08f, false) { Form = Form.Flat, Overs = new[] { Subject.Staves } } });
            a_2951.Extra = null;
            a_2951.Icon = "v2:weapon-staves";
            a_2951.Category = "Staves";
            a_2951.Tags = new List<string> { "staves" };
            a_2951.TopicTerms = new List<string> { "Staves", "Посохи", "staff", "with staves" };
            Node a_2952 = Tree.AddNode("own9729", "Strength", NodeSize.Small, Branch.War, new Vector2(-1104f, -1128f), new List<Mod> { new Mod(Stat.AttrMight, 0.04f, false) { Form = Form.Inc } });
            a_2952.Extra = null;
            a_2952.Icon = "v2:attribute-strength";
            a_2952.Category = "Attributes";
            a_2952.TopicTerms = new List<string> { "Attributes", "Атрибуты" };
            Node a_2953 = Tree.AddNode("own9731", "Running Endurance", NodeSize.Small, Branch.Wind, new Vector2(1529f, -392f), new List<Mod> { new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Run } } });
            a_2953.Extra = null;
            a_2953.Icon = "v2:running";
            a_2953.Category = "Running";
            a_2953.Tags = new List<string> { "movement", "stamina", "running" };
            a_2953.TopicTerms = new List<string> { "Running", "Бег", "running", "while running" };
            Node a_2954 = Tree.AddNode("own9733", "Resistances", NodeSize.Small, Branch.Eitr, new Vector2(-425f, 1520f), new List<Mod> { new Mod(Stat.WetResistPct, 0.06f, false) { Form = Form.Flat } });
            a_2954.Extra = null;
            a_2954.Icon = "v2:resistance";
            a_2954.Category = "Damage Resistances";
            a_2954.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону" };
            // This second Burning small sets no Tags list, while a_294f sets Tags to "ignite".
            // Likewise the second Jump and Staves smalls below set no Tags.
            Node a_2955 = Tree.AddNode("own9735", "Burning", NodeSize.Small, Branch.War, new Vector2(-1529f, -392f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.VsBurning } } });
            a_2955.Extra = null;
            a_2955.Icon = "v2:fire";
            a_2955.Category = "Fire and Burning";
            a_2955.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "against burning enemies", "по горящим врагам" };
            Node a_2956 = Tree.AddNode("own9737", "Jump", NodeSize.Small, Branch.Wind, new Vector2(1104f, -1128f), new List<Mod> { new Mod(Stat.FallDamagePct, -0.03f, false) { Form = Form.Inc } });
            a_2956.Extra = null;
            a_2956.Icon = "v2:movement";
            a_2956.Category = "Jumping";
            a_2956.TopicTerms = new List<string> { "Jumping", "Прыжки" };
            Node a_2957 = Tree.AddNode("own9739", "Staves", NodeSize.Small, Branch.Eitr, new Vector2(425f, 1520f), new List<Mod> { new Mod(Stat.CritDamagePct, 0.08f, false) { Form = Form.Flat, Overs = new[] { Subject.Staves } } });
            a_2957.Extra = null;
            a_2957.Icon = "v2:weapon-staves";
            a_2957.Category = "Staves";
            a_2957.TopicTerms = new List<string> { "Staves", "Посохи", "staff", "with staves" };
            // This call uses the overload taking an array of (Stat, float) tuples instead of a Mod
            // list. No Form or Overs is given in this call, and the value 15 is on a different
            // scale from the 0.04 Form.Inc Strength smalls.
            Node a_2958 = Tree.AddNode("own9741", "Giant's Heart", NodeSize.Notable, Branch.War, new Vector2(-1008f, -1092f), new[] { (Stat.AttrMight, 15f) });
            a_2958.Extra = null;
            a_2958.Icon = "v2:attribute-strength";
            a_2958.Category = "Attributes";
            a_2958.TopicTerms = new List<string> { "Attributes", "Атрибуты" };
            Node a_2959 = Tree.AddNode("own9743", "Measured Pace", NodeSize.Notable, Branch.Wind, new Vector2(1450f, -327f), new List<Mod> { new Mod(Stat.CostPct, -0.05f, false) { Form = Form.Inc, Overs = new[] { Subject.Run } } });
            a_2959.Extra = null;
            a_2959.Icon = "v2:running";
            a_2959.Category = "Running";
            a_2959.Tags = new List<string> { "movement", "stamina", "running" };
            a_2959.TopicTerms = new List<string> { "Running", "Бег", "running", "while running" };
            // This notable passes two Mods in one list: WetResistPct 0.15 Flat, and ResistancePct
            // 0.075 Flat with Subject.Elemental in Overs. Its TopicTerms add "elemental" for the
            // second one.
            Node a_295a = Tree.AddNode("own9745", "Rain Tempering", NodeSize.Notable, Branch.Eitr, new Vector2(-442f, 1419f), new List<Mod>
        {
            new Mod(Stat.WetResistPct, 0.15f, false) { Form = Form.Flat },
            new Mod(Stat.ResistancePct, 0.075f, false) { Form = Form.Flat, Overs = new[] { Subject.Elemental } },
        });
            a_295a.Extra = null;
            a_295a.Icon = "v2:resistance";
            a_295a.Category = "Damage Resistances";
            a_295a.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "elemental" };
            Node a_295b = Tree.AddNode("own9747", "On Burning Coals", NodeSize.Notable, Branch.War, new Vector2(-1450f, -327f), new List<Mod> { new Mod(Stat.DamagePct, 0.2f, false) { Form = Form.Inc, Overs = new[] { Subject.VsBurning } } });
            a_295b.Extra = null;
            a_295b.Icon = "v2:fire";
            a_295b.Category = "Fire and Burning";
            a_295b.Tags = new List<string> { "ignite" };
            a_295b.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "against burning enemies", "по горящим врагам" };
            // MasteryNotable marks this notable as a mastery notable, and MasteryId names the
            // mastery set it belongs to. Only this node and Soft Landing set these fields in this
            // method.
            a_295b.MasteryNotable = true;
            a_295b.MasteryId = "cat:pov:plan-ignite";
            // Each NodeOption carries its own Name, Id, Icon and Broken flag plus a single Mod of
            // value 1 on its own Mastery stat. Unlike the node's main mods, no Form is set on
            // these.
            a_295b.Options = new List<NodeOption>
        {
            new NodeOption { Name = "Зола к золе", Id = "o1686", Icon = "v2m:plan-ignite-m-32a62cfc", Broken = false, Mods = new List<Mod> { new Mod(Stat.MasteryIgnite1, 1f, false) } },
            new NodeOption { Name = "Вспышка", Id = "o1687", Icon = "v2m:plan-ignite-m-5d9e70b7", Broken = false, Mods = new List<Mod> { new Mod(Stat.MasteryIgnite2, 1f, false) } },
        };
            Node a_295c = Tree.AddNode("own9749", "Soft Landing", NodeSize.Notable, Branch.Wind, new Vector2(1008f, -1092f), new List<Mod> { new Mod(Stat.FallDamagePct, -0.075f, false) { Form = Form.Inc } });
            a_295c.Extra = null;
            a_295c.Icon = "v2:movement";
            a_295c.Category = "Jumping";
            a_295c.Tags = new List<string> { "jump" };
            a_295c.TopicTerms = new List<string> { "Jumping", "Прыжки" };
            a_295c.MasteryNotable = true;
            a_295c.MasteryId = "cat:pov:newtry-jump";
            // Soft Landing offers three options instead of two. Only the third, Wall Rebound, sets
            // Form.Flat on its Mod, and its Name is in English while the other option names are in
            // Russian.
            a_295c.Options = new List<NodeOption>
        {
            new NodeOption { Name = "Второй толчок", Id = "o1667", Icon = "v2m:d3", Broken = false, Mods = new List<Mod> { new Mod(Stat.DoubleJump, 1f, false) } },
            new NodeOption { Name = "Прыжок из кувырка", Id = "o1668", Icon = "v2m:d2", Broken = false, Mods = new List<Mod> { new Mod(Stat.JumpDodgeCarry, 1f, false) } },
            new NodeOption { Name = "Wall Rebound", Id = "o1669", Icon = "v2m:newtry-WallJump", Broken = false, Mods = new List<Mod> { new Mod(Stat.WallJump, 1f, false) { Form = Form.Flat } } },
        };
            Node a_295d = Tree.AddNode("own9751", "Staff's Crown", NodeSize.Notable, Branch.Eitr, new Vector2(442f, 1419f), new List<Mod> { new Mod(Stat.CritDamagePct, 0.2f, false) { Form = Form.Flat, Overs = new[] { Subject.Staves } } });
            a_295d.Extra = null;
            a_295d.Icon = "v2:weapon-staves";
            a_295d.Category = "Staves";
            a_295d.Tags = new List<string> { "staves" };
            a_295d.TopicTerms = new List<string> { "Staves", "Посохи", "staff", "with staves" };
            // This node also uses the tuple overload, with 0.04 on CarryCapacityPct. Its position
            // (-859, -1293) has no Wind twin at (859, -1293) in this batch.
            Node a_2955_ = Tree.AddNode("own9765", "Carry Weight", NodeSize.Small, Branch.War, new Vector2(-859f, -1293f), new[] { (Stat.CarryCapacityPct, 0.04f) });
            a_2955_.Extra = null;
            a_2955_.Icon = "v2:capacity";
            a_2955_.Category = "Carry Capacity";
            a_2955_.TopicTerms = new List<string> { "Carry Capacity", "Грузоподъёмность" };
            // The id own9766 follows own9765 by one, where the ids above step by two. This empty
            // Wind node at (1549, -97) has no War twin at (-1549, -97) in this batch.
            Node a_2953_ = Tree.AddNode("own9766", "", NodeSize.Small, Branch.Wind, new Vector2(1549f, -97f));
            a_2953_.Extra = null;
            a_2953_.Icon = null;
            a_2953_.Category = "";
        }
    }
}
