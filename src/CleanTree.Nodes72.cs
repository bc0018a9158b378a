/*
 * Registers one batch of passive-tree nodes through repeated Tree.AddNode calls, then sets each
 * returned node's display and search fields (Extra, Icon, Category, Tags, TopicTerms) and, for a
 * few notables, mastery data and choosable options. Most placements come in mirrored pairs, with X
 * negated and a different Branch: own12364 sits at (3210, 479) on Toil and own12368 at (-3210,
 * 479) on Steel. Ids run consecutively from own12362 to own12401, and each node is configured
 * right after it is created, so the blocks follow the id order. Nodes72 is one part of the partial
 * CleanTree class and holds no state of its own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// Takes no input and returns nothing; its only effect is the nodes it adds through Tree and
    /// the fields it sets on them. Each local n96 through n135 is used just to configure its node
    /// right after the AddNode call.
    /// </summary>
    private static void Nodes72()
    {
        // This small node and its twins own12366 and own12368 carry the same 0.03 MaxHealthFlat
        // mod with Form.Inc. Form is set explicitly on these Mod objects, whereas tuple-based
        // nodes such as own12364 give only a stat and a value.
        var n96 = Tree.AddNode("own12362", "Health and Armour", NodeSize.Small, Branch.Steel, new Vector2(-3300f, 485f), new List<Mod>(){
        new Mod(Stat.MaxHealthFlat, 0.03f, false){Form=Form.Inc}});
        // Extra is null on every node in this batch; the only Extra text is on option o2131
        // further down.
        n96.Extra=null;
        n96.Icon="v2:composite-health-armour";
        n96.Category="Health and Armour";
        // TopicTerms pair the English category with its Russian form; some lists add phrases such
        // as "while fed" or "at night" that match the node's gate.
        n96.TopicTerms=new List<string>(){"Health and Armour", "Здоровье и броня"};
        // Overs restricts the attack-speed mod to Subject.AltAttack; the notable own12369 keeps
        // that filter and raises the value to 0.075, which is 2.5 times 0.03.
        var n97 = Tree.AddNode("own12363", "Alternate Attacks", NodeSize.Small, Branch.Flesh, new Vector2(-1190f, -3020f), new List<Mod>(){
        new Mod(Stat.AttackSpeedPct, 0.03f, false){Overs=new []{Subject.AltAttack}}});
        n97.Extra=null;
        n97.Icon="v2:alternative";
        n97.Category="Alternative Attacks";
        n97.TopicTerms=new List<string>(){"Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks"};
        // Uses the tuple-array overload: each (Stat, value) pair sets no Form, Gates or Overs. The
        // matching notable own12370 raises StealthPct from 0.08 to 0.4, but only under
        // Condition.Night.
        var n98 = Tree.AddNode("own12364", "Cover of Night", NodeSize.Small, Branch.Toil, new Vector2(3210f, 479f), new []{
            (Stat.StealthPct, 0.08f)});
        n98.Extra=null;
        n98.Icon="v2:night";
        n98.Category="Night";
        n98.TopicTerms=new List<string>(){"Night", "Ночь"};
        // The Fed gate with threshold 0f makes this ShieldPct increase conditional. The notable
        // own12371 repeats the same gate at 0.15625, which is 2.5 times 0.0625.
        var n99 = Tree.AddNode("own12365", "Food", NodeSize.Small, Branch.Steel, new Vector2(-2020f, 2541f), new List<Mod>(){
        new Mod(Stat.ShieldPct, 0.0625f, false){Form=Form.Inc, Gates=new []{new Gate(Condition.Fed, 0f)}}});
        n99.Extra=null;
        n99.Icon="v2:fed";
        n99.Category="Food";
        n99.TopicTerms=new List<string>(){"Food", "Еда", "while fed"};
        var n100 = Tree.AddNode("own12366", "Health and Armour", NodeSize.Small, Branch.Flesh, new Vector2(1190f, -3020f), new List<Mod>(){
        new Mod(Stat.MaxHealthFlat, 0.03f, false){Form=Form.Inc}});
        n100.Extra=null;
        n100.Icon="v2:composite-health-armour";
        n100.Category="Health and Armour";
        n100.TopicTerms=new List<string>(){"Health and Armour", "Здоровье и броня"};
        // Damage nodes fill Tags as well as Category, while the health and armour nodes leave Tags
        // unset.
        var n101 = Tree.AddNode("own12367", "Damage", NodeSize.Small, Branch.Toil, new Vector2(2020f, 2541f), new []{
            (Stat.DamagePct, 0.08f)});
        n101.Extra=null;
        n101.Icon="v2:general-combat";
        n101.Category="Damage";
        n101.Tags=new List<string>(){"Damage"};
        n101.TopicTerms=new List<string>(){"Damage"};
        var n102 = Tree.AddNode("own12368", "Health and Armour", NodeSize.Small, Branch.Steel, new Vector2(-3210f, 479f), new List<Mod>(){
        new Mod(Stat.MaxHealthFlat, 0.03f, false){Form=Form.Inc}});
        n102.Extra=null;
        n102.Icon="v2:composite-health-armour";
        n102.Category="Health and Armour";
        n102.TopicTerms=new List<string>(){"Health and Armour", "Здоровье и броня"};
        // Both mods use Overs = AltAttack, so attack speed and area apply only to alternative
        // attacks. The area mod sets Form.Inc, while the attack-speed mod leaves Form unset, as
        // the small own12363 does.
        var n103 = Tree.AddNode("own12369", "Sweeping Reply", NodeSize.Notable, Branch.Flesh, new Vector2(-1270f, -2990f), new List<Mod>(){
        new Mod(Stat.AttackSpeedPct, 0.075f, false){Overs=new []{Subject.AltAttack}},
        new Mod(Stat.AreaPct, 0.1f, false){Form=Form.Inc, Overs=new []{Subject.AltAttack}}});
        n103.Extra=null;
        n103.Icon="v2:alternative";
        n103.Category="Alternative Attacks";
        n103.TopicTerms=new List<string>(){"Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks"};
        // This is the only node in the batch with a MasteryId. own12388 and own12391 set
        // MasteryNotable without giving one.
        n103.MasteryNotable=true;
        n103.MasteryId="cat:pov:plan-alternative";
        // Three options, each holding one mod of value 1f with Broken=false. The first two raise
        // mastery stats. The third uses a flat ChargeNextAttack gated on Trigger.Hit and limited
        // to AltAttack; its consumption and 2 s cooldown rules appear only in the Extra text, not
        // in any mod field.
        n103.Options=new List<NodeOption>(){
            new NodeOption(){Name="Смена акцента", Id="o2129", Icon="v2m:plan-alternative-m-82bba830", Broken=false, Extra=null, Mods=new List<Mod>(){new Mod(Stat.MasteryAlternative1, 1f, false)}},
            new NodeOption(){Name="Альтернатива ведёт", Id="o2130", Icon="v2m:plan-alternative-m-311c8e05", Broken=false, Extra=null, Mods=new List<Mod>(){new Mod(Stat.MasteryAlternative2, 1f, false)}},
            new NodeOption(){Name="Second Edge", Id="o2131", Icon="v2m:newtry-ChargeNextAttack-Hit", Broken=false, Extra="Your alternative attack hitting an enemy charges your next attack. The charge is consumed when that attack is performed, even if it misses; spells do not consume it. Cooldown: 2 s.", Mods=new List<Mod>(){new Mod(Stat.ChargeNextAttack, 1f, false){Form=Form.Flat, Gates=new []{Gate.On(Trigger.Hit, 0f, Subject.None)}, Overs=new []{Subject.AltAttack}}}}};
        // Stealth here requires Condition.Night. The Tags list holds a Russian label next to
        // "stealth".
        var n104 = Tree.AddNode("own12370", "Black Forest's Veil", NodeSize.Notable, Branch.Toil, new Vector2(3224f, 395f), new List<Mod>(){
        new Mod(Stat.StealthPct, 0.4f, false){Gates=new []{new Gate(Condition.Night, 0f)}}});
        n104.Extra=null;
        n104.Icon="v2:night";
        n104.Category="Night";
        n104.Tags=new List<string>(){"Покров ночи", "stealth"};
        n104.TopicTerms=new List<string>(){"Night", "Ночь", "at night"};
        var n105 = Tree.AddNode("own12371", "Rune at the Feast", NodeSize.Notable, Branch.Steel, new Vector2(-1954f, 2595f), new List<Mod>(){
        new Mod(Stat.ShieldPct, 0.15625f, false){Form=Form.Inc, Gates=new []{new Gate(Condition.Fed, 0f)}}});
        n105.Extra=null;
        n105.Icon="v2:fed";
        n105.Category="Food";
        n105.TopicTerms=new List<string>(){"Food", "Еда", "while fed"};
        // Holds two MaxHealthFlat mods: a 0.075 Form.Inc increase, and a Form.Flat 1.25 drawn from
        // AffixSource.ItemArmourHelmet with Per=1f. own12374 uses the same 1.25 value but draws
        // from AffixSource.Armour with Per=100f.
        var n106 = Tree.AddNode("own12372", "Life Beneath the Helm", NodeSize.Notable, Branch.Flesh, new Vector2(1270f, -2990f), new List<Mod>(){
        new Mod(Stat.MaxHealthFlat, 0.075f, false){Form=Form.Inc},
        new Mod(Stat.MaxHealthFlat, 1.25f, false){Form=Form.Flat, From=AffixSource.ItemArmourHelmet, Per=1f}});
        n106.Extra=null;
        n106.Icon="v2:composite-health-armour";
        n106.Category="Health and Armour";
        n106.TopicTerms=new List<string>(){"Health and Armour", "Здоровье и броня", "armour from equipped helmet", "брони надетого шлема"};
        // Follows the same pattern as own12370, a 0.4 value under Condition.Night, but applies it
        // to DamagePct. It also sits at the X-mirrored spot of own12371.
        var n107 = Tree.AddNode("own12373", "Night Beast's Feast", NodeSize.Notable, Branch.Toil, new Vector2(1954f, 2595f), new List<Mod>(){
        new Mod(Stat.DamagePct, 0.4f, false){Gates=new []{new Gate(Condition.Night, 0f)}}});
        n107.Extra=null;
        n107.Icon="v2:general-combat";
        n107.Category="Damage";
        n107.Tags=new List<string>(){"Damage"};
        n107.TopicTerms=new List<string>(){"Damage"};
        // Unlike the other health mods, this one sets neither Form nor Gates; only From and Per
        // qualify it. The TopicTerms add "current armour".
        var n108 = Tree.AddNode("own12374", "Flesh and Steel", NodeSize.Notable, Branch.Steel, new Vector2(-3224f, 395f), new List<Mod>(){
        new Mod(Stat.MaxHealthFlat, 1.25f, false){From=AffixSource.Armour, Per=100f}});
        n108.Extra=null;
        n108.Icon="v2:composite-health-armour";
        n108.Category="Health and Armour";
        n108.TopicTerms=new List<string>(){"Health and Armour", "Здоровье и броня", "current armour"};
        // own12375 and own12381 give EvasionRatingPct 0.03 plus ArmorPct 0.06. The later smalls
        // own12393 and own12399 give the evasion part alone.
        var n109 = Tree.AddNode("own12375", "Armour and Evasion", NodeSize.Small, Branch.Flesh, new Vector2(-810f, -3270f), new []{
            (Stat.EvasionRatingPct, 0.03f),
            (Stat.ArmorPct, 0.06f)});
        n109.Extra=null;
        n109.Icon="v2:composite-armour-evasion";
        n109.Category="Armour and Evasion";
        n109.TopicTerms=new List<string>(){"Armour and Evasion", "Броня и уклонение"};
        // These nodes are created without any mod list and with Icon null. Either the name repeats
        // the id and Category is null, or both the name and Category are empty. They still take
        // mirrored positions, for example own12376 at (3237, 934) and own12380 at (-3237, 934).
        var n110 = Tree.AddNode("own12376", "own12376", NodeSize.Small, Branch.Toil, new Vector2(3237f, 934f));
        n110.Extra=null; n110.Icon=null; n110.Category=null;
        var n111 = Tree.AddNode("own12377", "", NodeSize.Small, Branch.Steel, new Vector2(-2427f, 2336f));
        n111.Extra=null; n111.Icon=null; n111.Category="";
        // The Flesh entries of this group sit at X-mirrored spots of the Armour and Evasion
        // smalls. For example, own12378 at (810, -3270) mirrors own12375 at (-810, -3270).
        var n112 = Tree.AddNode("own12378", "", NodeSize.Small, Branch.Flesh, new Vector2(810f, -3270f));
        n112.Extra=null; n112.Icon=null; n112.Category="";
        var n113 = Tree.AddNode("own12379", "own12379", NodeSize.Small, Branch.Toil, new Vector2(2427f, 2336f));
        n113.Extra=null; n113.Icon=null; n113.Category=null;
        var n114 = Tree.AddNode("own12380", "own12380", NodeSize.Small, Branch.Steel, new Vector2(-3237f, 934f));
        n114.Extra=null; n114.Icon=null; n114.Category=null;
        var n115 = Tree.AddNode("own12381", "Armour and Evasion", NodeSize.Small, Branch.Flesh, new Vector2(-820f, -3130f), new []{
            (Stat.EvasionRatingPct, 0.03f),
            (Stat.ArmorPct, 0.06f)});
        n115.Extra=null;
        n115.Icon="v2:composite-armour-evasion";
        n115.Category="Armour and Evasion";
        n115.TopicTerms=new List<string>(){"Armour and Evasion", "Броня и уклонение"};
        var n116 = Tree.AddNode("own12382", "own12382", NodeSize.Small, Branch.Toil, new Vector2(3121f, 855f));
        n116.Extra=null; n116.Icon=null; n116.Category=null;
        var n117 = Tree.AddNode("own12383", "", NodeSize.Small, Branch.Steel, new Vector2(-2301f, 2275f));
        n117.Extra=null; n117.Icon=null; n117.Category="";
        var n118 = Tree.AddNode("own12384", "", NodeSize.Small, Branch.Flesh, new Vector2(820f, -3130f));
        n118.Extra=null; n118.Icon=null; n118.Category="";
        var n119 = Tree.AddNode("own12385", "own12385", NodeSize.Small, Branch.Toil, new Vector2(2301f, 2275f));
        n119.Extra=null; n119.Icon=null; n119.Category=null;
        var n120 = Tree.AddNode("own12386", "own12386", NodeSize.Small, Branch.Steel, new Vector2(-3121f, 855f));
        n120.Extra=null; n120.Icon=null; n120.Category=null;
        // Both mods list Subject.FromEquipped and Subject.ItemBody in Overs, in line with the
        // "from equipped" and "body armour" TopicTerms. Evasion at 0.225 is more than twice the
        // 0.1 armour value.
        var n121 = Tree.AddNode("own12387", "Traveller's Mail", NodeSize.Notable, Branch.Flesh, new Vector2(-900f, -3030f), new List<Mod>(){
        new Mod(Stat.ArmorPct, 0.1f, false){Overs=new []{Subject.FromEquipped, Subject.ItemBody}},
        new Mod(Stat.EvasionRatingPct, 0.225f, false){Overs=new []{Subject.FromEquipped, Subject.ItemBody}}});
        n121.Extra=null;
        n121.Icon="v2:composite-armour-evasion";
        n121.Category="Armour and Evasion";
        n121.TopicTerms=new List<string>(){"Armour and Evasion", "Броня и уклонение", "from equipped", "от надетого", "body armour", "нагрудник"};
        // Notable slots with no mods. own12388 and own12391 set MasteryNotable=true, while
        // own12389, own12390 and own12392 leave it unset.
        var n122 = Tree.AddNode("own12388", "own12388", NodeSize.Notable, Branch.Toil, new Vector2(3074f, 736f));
        n122.Extra=null; n122.Icon=null; n122.Category=null; n122.MasteryNotable=true;
        var n123 = Tree.AddNode("own12389", "", NodeSize.Notable, Branch.Steel, new Vector2(-2174f, 2294f));
        n123.Extra=null; n123.Icon=null; n123.Category="";
        var n124 = Tree.AddNode("own12390", "", NodeSize.Notable, Branch.Flesh, new Vector2(900f, -3030f));
        n124.Extra=null; n124.Icon=null; n124.Category="";
        var n125 = Tree.AddNode("own12391", "own12391", NodeSize.Notable, Branch.Toil, new Vector2(2174f, 2294f));
        n125.Extra=null; n125.Icon=null; n125.Category=null; n125.MasteryNotable=true;
        var n126 = Tree.AddNode("own12392", "own12392", NodeSize.Notable, Branch.Steel, new Vector2(-3074f, 736f));
        n126.Extra=null; n126.Icon=null; n126.Category=null;
        // From here the Flesh smalls drop the ArmorPct part and give EvasionRatingPct 0.03 only.
        // Their X-mirrors own12396 and own12402-side slots follow as mod-less nodes.
        var n127 = Tree.AddNode("own12393", "Armour and Evasion", NodeSize.Small, Branch.Flesh, new Vector2(-770f, -3060f), new []{
            (Stat.EvasionRatingPct, 0.03f)});
        n127.Extra=null;
        n127.Icon="v2:composite-armour-evasion";
        n127.Category="Armour and Evasion";
        n127.TopicTerms=new List<string>(){"Armour and Evasion", "Броня и уклонение"};
        var n128 = Tree.AddNode("own12394", "own12394", NodeSize.Small, Branch.Toil, new Vector2(3035f, 863f));
        n128.Extra=null; n128.Icon=null; n128.Category=null;
        var n129 = Tree.AddNode("own12395", "", NodeSize.Small, Branch.Steel, new Vector2(-2265f, 2197f));
        n129.Extra=null; n129.Icon=null; n129.Category="";
        var n130 = Tree.AddNode("own12396", "", NodeSize.Small, Branch.Flesh, new Vector2(770f, -3060f));
        n130.Extra=null; n130.Icon=null; n130.Category="";
        var n131 = Tree.AddNode("own12397", "own12397", NodeSize.Small, Branch.Toil, new Vector2(2265f, 2197f));
        n131.Extra=null; n131.Icon=null; n131.Category=null;
        var n132 = Tree.AddNode("own12398", "own12398", NodeSize.Small, Branch.Steel, new Vector2(-3035f, 863f));
        n132.Extra=null; n132.Icon=null; n132.Category=null;
        var n133 = Tree.AddNode("own12399", "Armour and Evasion", NodeSize.Small, Branch.Flesh, new Vector2(-810f, -2980f), new []{
            (Stat.EvasionRatingPct, 0.03f)});
        n133.Extra=null;
        n133.Icon="v2:composite-armour-evasion";
        n133.Category="Armour and Evasion";
        n133.TopicTerms=new List<string>(){"Armour and Evasion", "Броня и уклонение"};
        // The last nodes of the batch, own12400 on Toil and own12401 on Steel, follow the same
        // mod-less, null-Icon pattern. That leaves own12401 with no configured twin in this
        // method.
        var n134 = Tree.AddNode("own12400", "own12400", NodeSize.Small, Branch.Toil, new Vector2(2986f, 789f));
        n134.Extra=null; n134.Icon=null; n134.Category=null;
        var n135 = Tree.AddNode("own12401", "", NodeSize.Small, Branch.Steel, new Vector2(-2176f, 2191f));
        n135.Extra=null; n135.Icon=null; n135.Category="";
    }
}
