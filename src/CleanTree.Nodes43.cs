/*
 * Builds one batch of passive-tree nodes with forty Tree.AddNode calls, ids own11186 to own11225
 * in order, and sets display properties on each returned node right after its call. The nodes form
 * four groups in separate regions: tower-shield and fire/burning nodes on the EscapeComfort
 * branch, staff nodes plus one lightning node on Combat, and bare Wind nodes. Every non-Wind node
 * carries Mod values whose Overs array names the subjects they apply to. Two notables also become
 * masteries with two options each. No links between nodes are made here.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// Takes no input and returns nothing; its effect comes only from the AddNode calls and the
    /// property writes on the returned nodes. Calls rotate tower shield, wind, staff for most of
    /// the run, so a node's group is read from its branch, position and category, not from its
    /// place in the method.
    /// </summary>
    private static void Nodes43()
    {
        // Each call passes id, display name, size, branch, a position in tree coordinates and, for
        // nodes with an effect, a mod list. Values are written as fractions, here 0.06f of
        // BlockPowerPct scoped to Subject.TowerShield, the same value on all five plain
        // tower-shield nodes.
        var towerShield1 = Tree.AddNode("own11186", "Tower Shields", NodeSize.Normal, Branch.EscapeComfort, new Vector2(-3140f, -2280f), new List<Mod> { new Mod(Stat.BlockPowerPct, 0.06f) { Overs = new[] { Subject.TowerShield } } });
        // Every node in the method sets Extra to null explicitly. Icon is a "v2:" key shared by
        // the whole category, so all tower-shield nodes, notables included, show "v2:block".
        // TopicTerms pairs the English category name with its Russian counterpart plus short
        // phrases, and each node gets its own new list, so editing one node's terms leaves the
        // others unchanged.
        towerShield1.Extra = null; towerShield1.Icon = "v2:block"; towerShield1.Category = "Tower Shields"; towerShield1.TopicTerms = new() { "Tower Shields", "Башенные щиты", "tower shield", "with tower shields" };
        // Wind nodes repeat the id as display name, pass no mod list, set Icon and Category to
        // null and never receive TopicTerms here.
        var wind1 = Tree.AddNode("own11187", "own11187", NodeSize.Small, Branch.Wind, new Vector2(3545f, -1579f));
        // The Wind group stays within x 3480 to 3946 and y -1172 to -1696, the only group at
        // positive x.
        wind1.Extra = null; wind1.Icon = null; wind1.Category = null;
        var staves1 = Tree.AddNode("own11188", "Staves", NodeSize.Normal, Branch.Combat, new Vector2(-405f, 3859f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Overs = new[] { Subject.Staves } } });
        staves1.Extra = null; staves1.Icon = "v2:weapon-staves"; staves1.Category = "Staves"; staves1.TopicTerms = new() { "Staves", "Посохи", "staff", "with staves" };
        var towerShield2 = Tree.AddNode("own11189", "Tower Shields", NodeSize.Normal, Branch.EscapeComfort, new Vector2(-3090f, -2340f), new List<Mod> { new Mod(Stat.BlockPowerPct, 0.06f) { Overs = new[] { Subject.TowerShield } } });
        towerShield2.Extra = null; towerShield2.Icon = "v2:block"; towerShield2.Category = "Tower Shields"; towerShield2.TopicTerms = new() { "Tower Shields", "Башенные щиты", "tower shield", "with tower shields" };
        var wind2 = Tree.AddNode("own11190", "own11190", NodeSize.Small, Branch.Wind, new Vector2(3571f, -1506f));
        wind2.Extra = null; wind2.Icon = null; wind2.Category = null;
        var staves2 = Tree.AddNode("own11191", "Staves", NodeSize.Normal, Branch.Combat, new Vector2(-481f, 3846f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Overs = new[] { Subject.Staves } } });
        staves2.Extra = null; staves2.Icon = "v2:weapon-staves"; staves2.Category = "Staves"; staves2.TopicTerms = new() { "Staves", "Посохи", "staff", "with staves" };
        // Cost nodes differ from the plain tower-shield nodes in two ways: the value is negative,
        // -0.04f on CostPct, and Overs lists Subject.Block as well as Subject.TowerShield. With
        // towerShieldCost2 and Guard's Burden the written values are -0.04, -0.04 and -0.10, which
        // sum to -0.18.
        var towerShieldCost1 = Tree.AddNode("own11192", "Tower Shields", NodeSize.Normal, Branch.EscapeComfort, new Vector2(-3010f, -2360f), new List<Mod> { new Mod(Stat.CostPct, -0.04f) { Overs = new[] { Subject.Block, Subject.TowerShield } } });
        // Because Overs includes Subject.Block, the terms gain "block" and "when blocking"; the
        // other two cost nodes repeat this.
        towerShieldCost1.Extra = null; towerShieldCost1.Icon = "v2:block"; towerShieldCost1.Category = "Tower Shields"; towerShieldCost1.TopicTerms = new() { "Tower Shields", "Башенные щиты", "block", "when blocking", "tower shield", "with tower shields" };
        var wind3 = Tree.AddNode("own11193", "own11193", NodeSize.Small, Branch.Wind, new Vector2(3549f, -1427f));
        wind3.Extra = null; wind3.Icon = null; wind3.Category = null;
        var staves3 = Tree.AddNode("own11194", "Staves", NodeSize.Normal, Branch.Combat, new Vector2(-539f, 3787f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Overs = new[] { Subject.Staves } } });
        staves3.Extra = null; staves3.Icon = "v2:weapon-staves"; staves3.Category = "Staves"; staves3.TopicTerms = new() { "Staves", "Посохи", "staff", "with staves" };
        var towerShield3 = Tree.AddNode("own11195", "Tower Shields", NodeSize.Normal, Branch.EscapeComfort, new Vector2(-3150f, -2200f), new List<Mod> { new Mod(Stat.BlockPowerPct, 0.06f) { Overs = new[] { Subject.TowerShield } } });
        towerShield3.Extra = null; towerShield3.Icon = "v2:block"; towerShield3.Category = "Tower Shields"; towerShield3.TopicTerms = new() { "Tower Shields", "Башенные щиты", "tower shield", "with tower shields" };
        var wind4 = Tree.AddNode("own11196", "own11196", NodeSize.Small, Branch.Wind, new Vector2(3480f, -1628f));
        wind4.Extra = null; wind4.Icon = null; wind4.Category = null;
        // The crit nodes are the only plain staff nodes that set Form, here Form.Inc on CritChance
        // 0.12f; the plain damage staff nodes leave Form unset.
        var stavesCrit1 = Tree.AddNode("own11197", "Staves", NodeSize.Normal, Branch.Combat, new Vector2(-330f, 3828f), new List<Mod> { new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Staves } } });
        stavesCrit1.Extra = null; stavesCrit1.Icon = "v2:weapon-staves"; stavesCrit1.Category = "Staves"; stavesCrit1.TopicTerms = new() { "Staves", "Посохи", "staff", "with staves" };
        var towerShield4 = Tree.AddNode("own11198", "Tower Shields", NodeSize.Normal, Branch.EscapeComfort, new Vector2(-3230f, -2230f), new List<Mod> { new Mod(Stat.BlockPowerPct, 0.06f) { Overs = new[] { Subject.TowerShield } } });
        towerShield4.Extra = null; towerShield4.Icon = "v2:block"; towerShield4.Category = "Tower Shields"; towerShield4.TopicTerms = new() { "Tower Shields", "Башенные щиты", "tower shield", "with tower shields" };
        var wind5 = Tree.AddNode("own11199", "own11199", NodeSize.Small, Branch.Wind, new Vector2(3546f, -1682f));
        wind5.Extra = null; wind5.Icon = null; wind5.Category = null;
        var stavesCrit2 = Tree.AddNode("own11200", "Staves", NodeSize.Normal, Branch.Combat, new Vector2(-316f, 3912f), new List<Mod> { new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Staves } } });
        stavesCrit2.Extra = null; stavesCrit2.Icon = "v2:weapon-staves"; stavesCrit2.Category = "Staves"; stavesCrit2.TopicTerms = new() { "Staves", "Посохи", "staff", "with staves" };
        // Notables keep their group's icon, category and terms and differ by NodeSize.Notable and
        // a larger value, 0.15f BlockPowerPct against 0.06f.
        var oakenBastion = Tree.AddNode("own11201", "Oaken Bastion", NodeSize.Notable, Branch.EscapeComfort, new Vector2(-3280f, -2290f), new List<Mod> { new Mod(Stat.BlockPowerPct, 0.15f) { Overs = new[] { Subject.TowerShield } } });
        oakenBastion.Extra = null; oakenBastion.Icon = "v2:block"; oakenBastion.Category = "Tower Shields"; oakenBastion.TopicTerms = new() { "Tower Shields", "Башенные щиты", "tower shield", "with tower shields" };
        // Wind notables match the small Wind nodes except for their size.
        var windNotable1 = Tree.AddNode("own11202", "own11202", NodeSize.Notable, Branch.Wind, new Vector2(3623f, -1696f));
        windNotable1.Extra = null; windNotable1.Icon = null; windNotable1.Category = null;
        // Two mods with different forms: CritChance 0.30f as Form.Inc and CritDamagePct 0.20f as
        // Form.Flat, both over Subject.Staves.
        var runekeepersGaze = Tree.AddNode("own11203", "Runekeeper's Gaze", NodeSize.Notable, Branch.Combat, new Vector2(-343f, 3986f), new List<Mod> { new Mod(Stat.CritChance, 0.30f) { Form = Form.Inc, Overs = new[] { Subject.Staves } }, new Mod(Stat.CritDamagePct, 0.20f) { Form = Form.Flat, Overs = new[] { Subject.Staves } } });
        runekeepersGaze.Extra = null; runekeepersGaze.Icon = "v2:weapon-staves"; runekeepersGaze.Category = "Staves"; runekeepersGaze.TopicTerms = new() { "Staves", "Посохи", "staff", "with staves" };
        var towerShieldCost2 = Tree.AddNode("own11204", "Tower Shields", NodeSize.Normal, Branch.EscapeComfort, new Vector2(-3030f, -2430f), new List<Mod> { new Mod(Stat.CostPct, -0.04f) { Overs = new[] { Subject.Block, Subject.TowerShield } } });
        towerShieldCost2.Extra = null; towerShieldCost2.Icon = "v2:block"; towerShieldCost2.Category = "Tower Shields"; towerShieldCost2.TopicTerms = new() { "Tower Shields", "Башенные щиты", "block", "when blocking", "tower shield", "with tower shields" };
        var wind6 = Tree.AddNode("own11205", "own11205", NodeSize.Small, Branch.Wind, new Vector2(3619f, -1409f));
        wind6.Extra = null; wind6.Icon = null; wind6.Category = null;
        var staves4 = Tree.AddNode("own11206", "Staves", NodeSize.Normal, Branch.Combat, new Vector2(-589f, 3839f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Overs = new[] { Subject.Staves } } });
        staves4.Extra = null; staves4.Icon = "v2:weapon-staves"; staves4.Category = "Staves"; staves4.TopicTerms = new() { "Staves", "Посохи", "staff", "with staves" };
        // CostPct -0.10f over Block and TowerShield, 2.5 times the -0.04f of each plain cost node.
        var guardsBurden = Tree.AddNode("own11207", "Guard's Burden", NodeSize.Notable, Branch.EscapeComfort, new Vector2(-3090f, -2480f), new List<Mod> { new Mod(Stat.CostPct, -0.10f) { Overs = new[] { Subject.Block, Subject.TowerShield } } });
        guardsBurden.Extra = null; guardsBurden.Icon = "v2:block"; guardsBurden.Category = "Tower Shields"; guardsBurden.TopicTerms = new() { "Tower Shields", "Башенные щиты", "block", "when blocking", "tower shield", "with tower shields" };
        var windNotable2 = Tree.AddNode("own11208", "own11208", NodeSize.Notable, Branch.Wind, new Vector2(3693f, -1436f));
        windNotable2.Extra = null; windNotable2.Icon = null; windNotable2.Category = null;
        // DamagePct leaves Form unset while CostPct sets Form.Inc; Enchanter's Knothole sets
        // Form.Inc on both, with the same 0.20f and -0.10f values.
        var wanderingStaff = Tree.AddNode("own11209", "Wandering Staff", NodeSize.Notable, Branch.Combat, new Vector2(-603f, 3916f), new List<Mod> { new Mod(Stat.DamagePct, 0.20f) { Overs = new[] { Subject.Staves } }, new Mod(Stat.CostPct, -0.10f) { Form = Form.Inc, Overs = new[] { Subject.Staves } } });
        wanderingStaff.Extra = null; wanderingStaff.Icon = "v2:weapon-staves"; wanderingStaff.Category = "Staves"; wanderingStaff.TopicTerms = new() { "Staves", "Посохи", "staff", "with staves" };
        var towerShield5 = Tree.AddNode("own11210", "Tower Shields", NodeSize.Normal, Branch.EscapeComfort, new Vector2(-3170f, -2360f), new List<Mod> { new Mod(Stat.BlockPowerPct, 0.06f) { Overs = new[] { Subject.TowerShield } } });
        towerShield5.Extra = null; towerShield5.Icon = "v2:block"; towerShield5.Category = "Tower Shields"; towerShield5.TopicTerms = new() { "Tower Shields", "Башенные щиты", "tower shield", "with tower shields" };
        var wind7 = Tree.AddNode("own11211", "own11211", NodeSize.Small, Branch.Wind, new Vector2(3629f, -1565f));
        wind7.Extra = null; wind7.Icon = null; wind7.Category = null;
        var staves5 = Tree.AddNode("own11212", "Staves", NodeSize.Normal, Branch.Combat, new Vector2(-459f, 3925f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Overs = new[] { Subject.Staves } } });
        staves5.Extra = null; staves5.Icon = "v2:weapon-staves"; staves5.Category = "Staves"; staves5.TopicTerms = new() { "Staves", "Посохи", "staff", "with staves" };
        var shieldAtTheBreach = Tree.AddNode("own11213", "Shield at the Breach", NodeSize.Notable, Branch.EscapeComfort, new Vector2(-3230f, -2420f), new List<Mod> { new Mod(Stat.BlockPowerPct, 0.15f) { Overs = new[] { Subject.TowerShield } } });
        shieldAtTheBreach.Extra = null; shieldAtTheBreach.Icon = "v2:block"; shieldAtTheBreach.Category = "Tower Shields"; shieldAtTheBreach.TopicTerms = new() { "Tower Shields", "Башенные щиты", "tower shield", "with tower shields" };
        // A mastery notable sets MasteryNotable, names its mastery in MasteryId and lists choices
        // in Options. Each option has its own Id, a "v2m:" icon key, Broken set to false and one
        // mod of 1f on its own stat, MasteryTower1 or MasteryTower2.
        shieldAtTheBreach.MasteryNotable = true; shieldAtTheBreach.MasteryId = "cat:pov:plan-tower"; shieldAtTheBreach.Options = new() { new() { Name = "Open the Gap", Id = "o1912", Icon = "v2m:plan-tower-m-aa502982", Broken = false, Extra = null, Mods = new() { new Mod(Stat.MasteryTower1, 1f) } }, new() { Name = "Sealed Wall", Id = "o1913", Icon = "v2m:plan-tower-m-a84aa252", Broken = false, Extra = null, Mods = new() { new Mod(Stat.MasteryTower2, 1f) } } };
        var windMastery = Tree.AddNode("own11214", "own11214", NodeSize.Notable, Branch.Wind, new Vector2(3711f, -1587f));
        // Unlike the two masteries with options, this Wind node only sets MasteryNotable;
        // MasteryId and Options stay unassigned here.
        windMastery.Extra = null; windMastery.Icon = null; windMastery.Category = null; windMastery.MasteryNotable = true;
        // At y 4007 this is the highest-y staff node, next to Runekeeper's Gaze at 3986.
        var enchantersKnothole = Tree.AddNode("own11215", "Enchanter's Knothole", NodeSize.Notable, Branch.Combat, new Vector2(-481f, 4007f), new List<Mod> { new Mod(Stat.DamagePct, 0.20f) { Form = Form.Inc, Overs = new[] { Subject.Staves } }, new Mod(Stat.CostPct, -0.10f) { Form = Form.Inc, Overs = new[] { Subject.Staves } } });
        enchantersKnothole.Extra = null; enchantersKnothole.Icon = "v2:weapon-staves"; enchantersKnothole.Category = "Staves"; enchantersKnothole.TopicTerms = new() { "Staves", "Посохи", "staff", "with staves" };
        // The fire group starts here, still EscapeComfort but at more negative y, -2580 to -2831,
        // than the tower shields. Its mods target Subject.Burning: Ignite nodes give
        // AilmentBuildPct 0.16f, Burning nodes AilmentDamagePct 0.08f, and this first Ignite node
        // carries both.
        var ignite1 = Tree.AddNode("own11216", "Ignite", NodeSize.Normal, Branch.EscapeComfort, new Vector2(-2900f, -2610f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f) { Overs = new[] { Subject.Burning } }, new Mod(Stat.AilmentDamagePct, 0.08f) { Overs = new[] { Subject.Burning } } });
        ignite1.Extra = null; ignite1.Icon = "v2:fire"; ignite1.Category = "Fire and Burning"; ignite1.TopicTerms = new() { "Fire and Burning", "Огонь и горение", "burning", "горение" };
        var ignite2 = Tree.AddNode("own11217", "Ignite", NodeSize.Normal, Branch.EscapeComfort, new Vector2(-3051f, -2630f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f) { Overs = new[] { Subject.Burning } } });
        ignite2.Extra = null; ignite2.Icon = "v2:fire"; ignite2.Category = "Fire and Burning"; ignite2.TopicTerms = new() { "Fire and Burning", "Огонь и горение", "burning", "горение" };
        var burning1 = Tree.AddNode("own11218", "Burning", NodeSize.Normal, Branch.EscapeComfort, new Vector2(-2887f, -2700f), new List<Mod> { new Mod(Stat.AilmentDamagePct, 0.08f) { Overs = new[] { Subject.Burning } } });
        burning1.Extra = null; burning1.Icon = "v2:fire"; burning1.Category = "Fire and Burning"; burning1.TopicTerms = new() { "Fire and Burning", "Огонь и горение", "burning", "горение" };
        var burning2 = Tree.AddNode("own11219", "Burning", NodeSize.Normal, Branch.EscapeComfort, new Vector2(-2967f, -2752f), new List<Mod> { new Mod(Stat.AilmentDamagePct, 0.08f) { Overs = new[] { Subject.Burning } } });
        burning2.Extra = null; burning2.Icon = "v2:fire"; burning2.Category = "Fire and Burning"; burning2.TopicTerms = new() { "Fire and Burning", "Огонь и горение", "burning", "горение" };
        // The only use of AilmentDurationPct in the method, 0.10f over Subject.Burning, on the
        // fire group's mastery notable.
        var smoulderingTrail = Tree.AddNode("own11220", "Smouldering Trail", NodeSize.Notable, Branch.EscapeComfort, new Vector2(-3050f, -2720f), new List<Mod> { new Mod(Stat.AilmentDurationPct, 0.10f) { Overs = new[] { Subject.Burning } } });
        smoulderingTrail.Extra = null; smoulderingTrail.Icon = "v2:fire"; smoulderingTrail.Category = "Fire and Burning"; smoulderingTrail.TopicTerms = new() { "Fire and Burning", "Огонь и горение", "burning", "горение" };
        // Options follow the tower mastery's layout, with MasteryId "cat:pov:plan-ignite", ids
        // o1756 and o1757 and one MasteryIgnite stat of 1f each.
        smoulderingTrail.MasteryNotable = true; smoulderingTrail.MasteryId = "cat:pov:plan-ignite"; smoulderingTrail.Options = new() { new() { Name = "Зола к золе", Id = "o1756", Icon = "v2m:plan-ignite-m-32a62cfc", Broken = false, Extra = null, Mods = new() { new Mod(Stat.MasteryIgnite1, 1f) } }, new() { Name = "Вспышка", Id = "o1757", Icon = "v2m:plan-ignite-m-5d9e70b7", Broken = false, Extra = null, Mods = new() { new Mod(Stat.MasteryIgnite2, 1f) } } };
        var ignite3 = Tree.AddNode("own11221", "Ignite", NodeSize.Normal, Branch.EscapeComfort, new Vector2(-2981f, -2580f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f) { Overs = new[] { Subject.Burning } } });
        ignite3.Extra = null; ignite3.Icon = "v2:fire"; ignite3.Category = "Fire and Burning"; ignite3.TopicTerms = new() { "Fire and Burning", "Огонь и горение", "burning", "горение" };
        // wind8 and wind9 sit further out than the other Wind nodes, at y -1292 and -1172.
        var wind8 = Tree.AddNode("own11222", "own11222", NodeSize.Small, Branch.Wind, new Vector2(3725f, -1292f));
        wind8.Extra = null; wind8.Icon = null; wind8.Category = null;
        // The only Combat node outside the staves category: DamagePct 0.06f over Subject.Lightning
        // with its own icon, category and terms, at x -744, left of every staff node.
        var lightningDamage = Tree.AddNode("own11223", "Lightning Damage", NodeSize.Normal, Branch.Combat, new Vector2(-744f, 3872f), new List<Mod> { new Mod(Stat.DamagePct, 0.06f) { Overs = new[] { Subject.Lightning } } });
        lightningDamage.Extra = null; lightningDamage.Icon = "v2:shock"; lightningDamage.Category = "Lightning and Shock"; lightningDamage.TopicTerms = new() { "Lightning and Shock", "Молния и шок", "lightning" };
        // At y -2831 this is the lowest node of the fire group.
        var burning3 = Tree.AddNode("own11224", "Burning", NodeSize.Normal, Branch.EscapeComfort, new Vector2(-2988f, -2831f), new List<Mod> { new Mod(Stat.AilmentDamagePct, 0.08f) { Overs = new[] { Subject.Burning } } });
        burning3.Extra = null; burning3.Icon = "v2:fire"; burning3.Category = "Fire and Burning"; burning3.TopicTerms = new() { "Fire and Burning", "Огонь и горение", "burning", "горение" };
        // The last call adds the Wind node farthest out, at (3946, -1172), again with no mods.
        var wind9 = Tree.AddNode("own11225", "own11225", NodeSize.Small, Branch.Wind, new Vector2(3946f, -1172f));
        wind9.Extra = null; wind9.Icon = null; wind9.Category = null;
    }
}
