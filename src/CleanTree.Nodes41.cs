/*
 * Registers a batch of tree nodes by calling Tree.AddNode once per node and then setting display
 * and search fields on the object each call returns. AddNode is called in two shapes: with a
 * List<Mod>, where each modifier can also carry a Form, Overs subjects or Gates, or with (Stat,
 * float) pairs that hold only a stat and an amount. After creation every node has Extra set to
 * null and gets an icon key, a category and a TopicTerms list, and two notables also get a mastery
 * id and a list of NodeOption choices. Nodes of different categories are interleaved rather than
 * grouped, and each local variable is used only to finish configuring its own node.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Private and static, so it is reachable only from inside CleanTree; it takes no input and
        /// returns nothing, and its whole effect is the AddNode calls and the property writes on
        /// their results.
        /// </summary>
        private static void Nodes41()
        {
            // Built from a Mod list so the modifier can carry Form.Inc and the Pickaxes subject;
            // like every node here, its TopicTerms open with the category name in English and then
            // in Russian, and some nodes then add lowercase phrases.
            var _n41 = Tree.AddNode("own11055", "Pickaxes", (NodeSize)1, (Branch)9, new Vector2(-3900, -1311), new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, +0.02f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } },
            }); _n41.Extra = null; _n41.Icon = "v2:weapon-pickaxes"; _n41.Category = "Pickaxes"; _n41.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };
            // The penetration modifier uses Form.Flat over the Frost subject, unlike the Inc form
            // on neighbouring damage and speed mods; the same stat and subject appear at 0.04 on
            // own11081 and at 0.12 on the larger own11069.
            var _n43 = Tree.AddNode("own11057", "Frost Penetration", (NodeSize)1, (Branch)12, new Vector2(3085, -2722), new List<Mod>
            {
                new Mod(Stat.PenetrationPct, +0.04f, false) { Form = Form.Flat, Overs = new[] { Subject.Frost } },
            }); _n43.Extra = null; _n43.Icon = "v2:cold"; _n43.Category = "Cold and Chill"; _n43.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "frost" };
            // Blood magic mods set no Form, so they keep whatever Form a new Mod starts with;
            // every blood magic node in this method is written this way.
            var _n45 = Tree.AddNode("own11059", "Blood Magic", (NodeSize)1, (Branch)13, new Vector2(815, 4033), new List<Mod>
            {
                new Mod(Stat.CastSpeedPct, +0.02f, false) { Overs = new[] { Subject.BloodMagic } },
            }); _n45.Extra = null; _n45.Icon = "v2:blood"; _n45.Category = "Blood Magic"; _n45.TopicTerms = new List<string> { "Blood Magic", "Магия крови", "blood staff", "with blood magic staves" };
            // Two mods over Pickaxes: attack speed at 0.125 that also carries one Gate built from
            // Trigger.Crit with arguments 3 and Subject.None, and ungated crit chance at 0.3, and
            // its TopicTerms add "on crit" alongside the gated mod. MasteryNotable, MasteryId and
            // Options then give it two NodeOption choices, each holding one Mod of value 1 on its
            // own MasteryPickaxes stat, with Broken false and Extra null.
            var _n47 = Tree.AddNode("own11067", "Mineface Song", (NodeSize)2, (Branch)9, new Vector2(-3990, -1206), new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, +0.125f, false) { Form = Form.Inc, Gates = new[] { Gate.On(Trigger.Crit, 3, Subject.None) }, Overs = new[] { Subject.Pickaxes } },
                new Mod(Stat.CritChance, +0.3f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } },
            }); _n47.Extra = null; _n47.Icon = "v2:weapon-pickaxes"; _n47.Category = "Pickaxes"; _n47.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes", "on crit" }; _n47.MasteryNotable = true; _n47.MasteryId = "cat:pov:plan-pickaxes"; _n47.Options = new List<NodeOption>
            {
                new NodeOption(){Name="Зацеп", Id="o1706", Icon="v2m:plan-pickaxes-m-b0e00c2a", Broken=false,Extra=null,
                Mods = new List<Mod> { new Mod(Stat.MasteryPickaxes1, 1, false), },},
                new NodeOption(){Name="Раскрошить лёд", Id="o1707", Icon="v2m:plan-pickaxes-m-5bd9a273", Broken=false,Extra=null,
                Mods = new List<Mod> { new Mod(Stat.MasteryPickaxes2, 1, false), },},
            };
            // Larger cold node holding only the penetration mod, at 0.12 against 0.04 on the small
            // Frost Penetration node.
            var _n53 = Tree.AddNode("own11069", "Winter's Point", (NodeSize)2, (Branch)12, new Vector2(3039, -2852), new List<Mod>
            {
                new Mod(Stat.PenetrationPct, +0.12f, false) { Form = Form.Flat, Overs = new[] { Subject.Frost } },
            }); _n53.Extra = null; _n53.Icon = "v2:cold"; _n53.Category = "Cold and Chill"; _n53.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "frost" };
            var _n55 = Tree.AddNode("own11071", "Word Written in Blood", (NodeSize)2, (Branch)13, new Vector2(951, 4058), new List<Mod>
            {
                new Mod(Stat.CastSpeedPct, +0.05f, false) { Overs = new[] { Subject.BloodMagic } },
            }); _n55.Extra = null; _n55.Icon = "v2:blood"; _n55.Category = "Blood Magic"; _n55.TopicTerms = new List<string> { "Blood Magic", "Магия крови", "blood staff", "with blood magic staves" };
            // A small node can stack two mods; both here keep Form.Inc and the Pickaxes subject.
            var _n57 = Tree.AddNode("own11079", "Pickaxes", (NodeSize)1, (Branch)9, new Vector2(-3851, -1234), new List<Mod>
            {
                new Mod(Stat.DamagePct, +0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } },
                new Mod(Stat.AttackSpeedPct, +0.02f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } },
            }); _n57.Extra = null; _n57.Icon = "v2:weapon-pickaxes"; _n57.Category = "Pickaxes"; _n57.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };
            // TopicTerms follow the subjects present: this node has a VsFrozen damage mod and a
            // Frost penetration mod, so it lists both "against frozen targets" and "frost", while
            // own11105 with only the VsFrozen mod lists only the first and own11057 with only
            // penetration lists only "frost".
            var _n59 = Tree.AddNode("own11081", "Frost", (NodeSize)1, (Branch)12, new Vector2(2994, -2718), new List<Mod>
            {
                new Mod(Stat.DamagePct, +0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.VsFrozen } },
                new Mod(Stat.PenetrationPct, +0.04f, false) { Form = Form.Flat, Overs = new[] { Subject.Frost } },
            }); _n59.Extra = null; _n59.Icon = "v2:cold"; _n59.Category = "Cold and Chill"; _n59.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "against frozen targets", "frost" };
            var _n61 = Tree.AddNode("own11083", "Blood Magic", (NodeSize)1, (Branch)13, new Vector2(857, 3952), new List<Mod>
            {
                new Mod(Stat.DamagePct, +0.08f, false) { Overs = new[] { Subject.BloodMagic } },
                new Mod(Stat.CastSpeedPct, +0.02f, false) { Overs = new[] { Subject.BloodMagic } },
            }); _n61.Extra = null; _n61.Icon = "v2:blood"; _n61.Category = "Blood Magic"; _n61.TopicTerms = new List<string> { "Blood Magic", "Магия крови", "blood staff", "with blood magic staves" };
            // Mixes forms on one subject: damage at 0.2 as Form.Inc and crit damage at 0.2 as
            // Form.Flat, both over Pickaxes.
            var _n65 = Tree.AddNode("own11091", "Skull Cleft", (NodeSize)2, (Branch)9, new Vector2(-3907, -1151), new List<Mod>
            {
                new Mod(Stat.DamagePct, +0.2f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } },
                new Mod(Stat.CritDamagePct, +0.2f, false) { Form = Form.Flat, Overs = new[] { Subject.Pickaxes } },
            }); _n65.Extra = null; _n65.Icon = "v2:weapon-pickaxes"; _n65.Category = "Pickaxes"; _n65.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };
            // GainAsExtra takes Form.Inc over Frost while the damage mod targets VsFrozen, so the
            // two mods on this node apply to different subjects.
            var _n67 = Tree.AddNode("own11093", "Ice Floe's Fracture", (NodeSize)2, (Branch)12, new Vector2(2950, -2808), new List<Mod>
            {
                new Mod(Stat.DamagePct, +0.2f, false) { Form = Form.Inc, Overs = new[] { Subject.VsFrozen } },
                new Mod(Stat.GainAsExtra, +0.15f, false) { Form = Form.Inc, Overs = new[] { Subject.Frost } },
            }); _n67.Extra = null; _n67.Icon = "v2:cold"; _n67.Category = "Cold and Chill"; _n67.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "against frozen targets", "frost" };
            var _n69 = Tree.AddNode("own11095", "Scarlet Rune", (NodeSize)2, (Branch)13, new Vector2(957, 3959), new List<Mod>
            {
                new Mod(Stat.DamagePct, +0.2f, false) { Overs = new[] { Subject.BloodMagic } },
            }); _n69.Extra = null; _n69.Icon = "v2:blood"; _n69.Category = "Blood Magic"; _n69.TopicTerms = new List<string> { "Blood Magic", "Магия крови", "blood staff", "with blood magic staves" };
            var _n72 = Tree.AddNode("own11103", "Pickaxes", (NodeSize)1, (Branch)9, new Vector2(-3782, -1183), new List<Mod>
            {
                new Mod(Stat.DamagePct, +0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } },
            }); _n72.Extra = null; _n72.Icon = "v2:weapon-pickaxes"; _n72.Category = "Pickaxes"; _n72.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };
            var _n74 = Tree.AddNode("own11105", "Frost", (NodeSize)1, (Branch)12, new Vector2(2916, -2684), new List<Mod>
            {
                new Mod(Stat.DamagePct, +0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.VsFrozen } },
            }); _n74.Extra = null; _n74.Icon = "v2:cold"; _n74.Category = "Cold and Chill"; _n74.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "against frozen targets" };
            var _n76 = Tree.AddNode("own11107", "Blood Magic", (NodeSize)1, (Branch)13, new Vector2(866, 3867), new List<Mod>
            {
                new Mod(Stat.DamagePct, +0.08f, false) { Overs = new[] { Subject.BloodMagic } },
            }); _n76.Extra = null; _n76.Icon = "v2:blood"; _n76.Category = "Blood Magic"; _n76.TopicTerms = new List<string> { "Blood Magic", "Магия крови", "blood staff", "with blood magic staves" };
            // This node and the following health and knockback nodes use the pair overload, whose
            // (Stat, float) entries cannot carry Form, Overs or Gates, and they write size and
            // branch as named enum members instead of numeric casts. Viking Blood gives 20
            // MaxHealthFlat against 8 on each small health node around it.
            var _n78 = Tree.AddNode("own11115", "Viking Blood", NodeSize.Notable, Branch.War, new Vector2(-3720, -1420), new (Stat, float)[]
            {
                ( Stat.MaxHealthFlat, +20 ),
            }); _n78.Extra = null; _n78.Icon = "v2:health"; _n78.Category = "Health"; _n78.TopicTerms = new List<string> { "Health", "Здоровье" };
            var _n79 = Tree.AddNode("own11116", "Health and Recovery", NodeSize.Small, Branch.War, new Vector2(-3698, -1490), new (Stat, float)[]
            {
                ( Stat.MaxHealthFlat, +8 ),
            }); _n79.Extra = null; _n79.Icon = "v2:health"; _n79.Category = "Health"; _n79.TopicTerms = new List<string> { "Health", "Здоровье" };
            // Second mastery notable in this method: it has a single NodeOption holding one Mod of
            // value 1 on MasteryHealth1, under MasteryId cat:pov:plan-health.
            var _n81 = Tree.AddNode("own11117", "Warm Vein", NodeSize.Notable, Branch.War, new Vector2(-3651, -1609), new (Stat, float)[]
            {
                ( Stat.HealthRegenFlat, +0.75f ),
            }); _n81.Extra = null; _n81.Icon = "v2:health"; _n81.Category = "Health"; _n81.TopicTerms = new List<string> { "Health", "Здоровье" }; _n81.MasteryNotable = true; _n81.MasteryId = "cat:pov:plan-health"; _n81.Options = new List<NodeOption>
            {
                new NodeOption(){Name="Запас на потом", Id="o1676", Icon="v2m:plan-health-m-e8e5008c", Broken=false,Extra=null,
                Mods = new List<Mod> { new Mod(Stat.MasteryHealth1, 1, false), },},
            };
            // A pair array may list several stats; this node grants flat health and HealthRegenPct
            // together, the same mix used by own11120.
            var _n83 = Tree.AddNode("own11118", "Health and Recovery", NodeSize.Small, Branch.War, new Vector2(-3738, -1629), new (Stat, float)[]
            {
                ( Stat.MaxHealthFlat, +8 ),
                ( Stat.HealthRegenPct, +0.06f ),
            }); _n83.Extra = null; _n83.Icon = "v2:health"; _n83.Category = "Health"; _n83.TopicTerms = new List<string> { "Health", "Здоровье" };
            var _n85 = Tree.AddNode("own11119", "Health and Recovery", NodeSize.Small, Branch.War, new Vector2(-3629, -1421), new (Stat, float)[]
            {
                ( Stat.MaxHealthFlat, +8 ),
            }); _n85.Extra = null; _n85.Icon = "v2:health"; _n85.Category = "Health"; _n85.TopicTerms = new List<string> { "Health", "Здоровье" };
            var _n87 = Tree.AddNode("own11120", "Health and Recovery", NodeSize.Small, Branch.War, new Vector2(-3570, -1570), new (Stat, float)[]
            {
                ( Stat.MaxHealthFlat, +8 ),
                ( Stat.HealthRegenPct, +0.06f ),
            }); _n87.Extra = null; _n87.Icon = "v2:health"; _n87.Category = "Health"; _n87.TopicTerms = new List<string> { "Health", "Здоровье" };
            // The name Health and Recovery repeats across several nodes with different amounts; in
            // this code only the id string and the position tell them apart.
            var _n89 = Tree.AddNode("own11121", "Health and Recovery", NodeSize.Small, Branch.War, new Vector2(-3603, -1728), new (Stat, float)[]
            {
                ( Stat.HealthRegenPct, +0.06f ),
            }); _n89.Extra = null; _n89.Icon = "v2:health"; _n89.Category = "Health"; _n89.TopicTerms = new List<string> { "Health", "Здоровье" };
            var _n91 = Tree.AddNode("own11122", "Health and Recovery", NodeSize.Small, Branch.War, new Vector2(-3802, -1480), new (Stat, float)[]
            {
                ( Stat.MaxHealthFlat, +8 ),
            }); _n91.Extra = null; _n91.Icon = "v2:health"; _n91.Category = "Health"; _n91.TopicTerms = new List<string> { "Health", "Здоровье" };
            var _n93 = Tree.AddNode("own11123", "Health and Recovery", NodeSize.Small, Branch.War, new Vector2(-3670, -1799), new (Stat, float)[]
            {
                ( Stat.HealthRegenPct, +0.06f ),
            }); _n93.Extra = null; _n93.Icon = "v2:health"; _n93.Category = "Health"; _n93.TopicTerms = new List<string> { "Health", "Здоровье" };
            // Hardy Root gives 0.15 HealthRegenPct, compared with 0.06 on each small regeneration
            // node around it.
            var _n95 = Tree.AddNode("own11124", "Hardy Root", NodeSize.Notable, Branch.War, new Vector2(-3580, -1790), new (Stat, float)[]
            {
                ( Stat.HealthRegenPct, +0.15f ),
            }); _n95.Extra = null; _n95.Icon = "v2:health"; _n95.Category = "Health"; _n95.TopicTerms = new List<string> { "Health", "Здоровье" };
            var _n97 = Tree.AddNode("own11125", "Health and Recovery", NodeSize.Small, Branch.War, new Vector2(-3501, -1739), new (Stat, float)[]
            {
                ( Stat.HealthRegenPct, +0.06f ),
            }); _n97.Extra = null; _n97.Icon = "v2:health"; _n97.Category = "Health"; _n97.TopicTerms = new List<string> { "Health", "Здоровье" };
            // The five knockback nodes in this method are the same apart from id and position,
            // each giving 0.04 KnockbackPct.
            var _n99 = Tree.AddNode("own11132", "Outgoing Knockback", NodeSize.Small, Branch.War, new Vector2(-3581, -1882), new (Stat, float)[]
            {
                ( Stat.KnockbackPct, +0.04f ),
            }); _n99.Extra = null; _n99.Icon = "v2:knockback"; _n99.Category = "Knockback"; _n99.TopicTerms = new List<string> { "Knockback", "Отталкивание" };
            // Projectile nodes go back to the Mod list overload because each mod needs an Overs
            // subject: this one adds draw speed for Bows and reload speed for Crossbows, so a
            // single node carries a bonus for each of the two weapon subjects.
            var _n118 = Tree.AddNode("own11133", "Shot Preparation", (NodeSize)1, (Branch)12, new Vector2(3420, -2160), new List<Mod>
            {
                new Mod(Stat.DrawSpeedPct, +0.04f, false) { Overs = new[] { Subject.Bows } },
                new Mod(Stat.ReloadSpeedPct, +0.04f, false) { Overs = new[] { Subject.Crossbows } },
            }); _n118.Extra = null; _n118.Icon = "v2:projectiles"; _n118.Category = "Projectiles"; _n118.TopicTerms = new List<string> { "Projectiles", "Снаряды", "shooting", "when shooting" };
            // Spirit attribute nodes alternate between two shapes: this one adds a flat 6 through
            // the pair overload, while own11137 and own11143 use a Mod list because their 0.04
            // needs Form.Inc, which a pair cannot express.
            var _n102 = Tree.AddNode("own11134", "Attribute", NodeSize.Small, Branch.Eitr, new Vector2(161, 4042), new (Stat, float)[]
            {
                ( Stat.AttrSpirit, +6 ),
            }); _n102.Extra = null; _n102.Icon = "v2:attribute-intelligence"; _n102.Category = "Attributes"; _n102.TopicTerms = new List<string> { "Attributes", "Атрибуты" };
            var _n104 = Tree.AddNode("own11135", "Outgoing Knockback", NodeSize.Small, Branch.War, new Vector2(-3489, -2004), new (Stat, float)[]
            {
                ( Stat.KnockbackPct, +0.04f ),
            }); _n104.Extra = null; _n104.Icon = "v2:knockback"; _n104.Category = "Knockback"; _n104.TopicTerms = new List<string> { "Knockback", "Отталкивание" };
            // Gives 0.12 crit chance as Form.Inc under the Shooting subject rather than a weapon
            // subject; the other Ranged Combat node, own11142, differs only in position and id.
            var _n121 = Tree.AddNode("own11136", "Ranged Combat", (NodeSize)1, (Branch)12, new Vector2(3480, -2020), new List<Mod>
            {
                new Mod(Stat.CritChance,+0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Shooting } },
            }); _n121.Extra = null; _n121.Icon = "v2:projectiles"; _n121.Category = "Projectiles"; _n121.TopicTerms = new List<string> { "Projectiles", "Снаряды", "shooting", "when shooting" };
            var _n106 = Tree.AddNode("own11137", "Attribute", NodeSize.Small, Branch.Eitr, new Vector2(9, 4024), new List<Mod>
            {
                new Mod(Stat.AttrSpirit,+0.04f, false) { Form = Form.Inc },
            }); _n106.Extra = null; _n106.Icon = "v2:attribute-intelligence"; _n106.Category = "Attributes"; _n106.TopicTerms = new List<string> { "Attributes", "Атрибуты" };
            var _n108 = Tree.AddNode("own11138", "Outgoing Knockback", NodeSize.Small, Branch.War, new Vector2(-3670, -1917), new (Stat, float)[]
            {
                ( Stat.KnockbackPct, +0.04f ),
            }); _n108.Extra = null; _n108.Icon = "v2:knockback"; _n108.Category = "Knockback"; _n108.TopicTerms = new List<string> { "Knockback", "Отталкивание" };
            // One of three Shot Preparation nodes, own11133, own11139 and own11145, which share
            // the same mods and differ only in id and position.
            var _n124 = Tree.AddNode("own11139", "Shot Preparation", (NodeSize)1, (Branch)12, new Vector2(3495, -2220), new List<Mod>
            {
                new Mod(Stat.DrawSpeedPct, +0.04f, false) { Overs = new[] { Subject.Bows } },
                new Mod(Stat.ReloadSpeedPct, +0.04f, false) { Overs = new[] { Subject.Crossbows } },
            }); _n124.Extra = null; _n124.Icon = "v2:projectiles"; _n124.Category = "Projectiles"; _n124.TopicTerms = new List<string> { "Projectiles", "Снаряды", "shooting", "when shooting" };
            var _n110 = Tree.AddNode("own11140", "Attribute", NodeSize.Small, Branch.Eitr, new Vector2(175, 4137), new (Stat, float)[]
            {
                ( Stat.AttrSpirit, +6 ),
            }); _n110.Extra = null; _n110.Icon = "v2:attribute-intelligence"; _n110.Category = "Attributes"; _n110.TopicTerms = new List<string> { "Attributes", "Атрибуты" };
            var _n112 = Tree.AddNode("own11141", "Outgoing Knockback", NodeSize.Small, Branch.War, new Vector2(-3570, -2090), new (Stat, float)[]
            {
                ( Stat.KnockbackPct, +0.04f ),
            }); _n112.Extra = null; _n112.Icon = "v2:knockback"; _n112.Category = "Knockback"; _n112.TopicTerms = new List<string> { "Knockback", "Отталкивание" };
            var _n127 = Tree.AddNode("own11142", "Ranged Combat", (NodeSize)1, (Branch)12, new Vector2(3595, -2047), new List<Mod>
            {
                new Mod(Stat.CritChance,+0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Shooting } },
            }); _n127.Extra = null; _n127.Icon = "v2:projectiles"; _n127.Category = "Projectiles"; _n127.TopicTerms = new List<string> { "Projectiles", "Снаряды", "shooting", "when shooting" };
            var _n114 = Tree.AddNode("own11143", "Attribute", NodeSize.Small, Branch.Eitr, new Vector2(-25, 4137), new List<Mod>
            {
                new Mod(Stat.AttrSpirit,+0.04f, false) { Form = Form.Inc },
            }); _n114.Extra = null; _n114.Icon = "v2:attribute-intelligence"; _n114.Category = "Attributes"; _n114.TopicTerms = new List<string> { "Attributes", "Атрибуты" };
            var _n116 = Tree.AddNode("own11144", "Outgoing Knockback", NodeSize.Small, Branch.War, new Vector2(-3698, -2005), new (Stat, float)[]
            {
                ( Stat.KnockbackPct, +0.04f ),
            }); _n116.Extra = null; _n116.Icon = "v2:knockback"; _n116.Category = "Knockback"; _n116.TopicTerms = new List<string> { "Knockback", "Отталкивание" };
            // Last node registered here; like the other projectile nodes, its TopicTerms add
            // "shooting" and "when shooting" after the English and Russian category names.
            var _n130 = Tree.AddNode("own11145", "Shot Preparation", (NodeSize)1, (Branch)12, new Vector2(3585, -2200), new List<Mod>
            {
                new Mod(Stat.DrawSpeedPct, +0.04f, false) { Overs = new[] { Subject.Bows } },
                new Mod(Stat.ReloadSpeedPct, +0.04f, false) { Overs = new[] { Subject.Crossbows } },
            }); _n130.Extra = null; _n130.Icon = "v2:projectiles"; _n130.Category = "Projectiles"; _n130.TopicTerms = new List<string> { "Projectiles", "Снаряды", "shooting", "when shooting" };
        }
    }
}
