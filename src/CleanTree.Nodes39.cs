/*
 * Registers forty passive-tree nodes, ids own10936 through own10975 in order, by calling
 * Tree.AddNode with an id, display name, size, branch, 2D position and either a List<Mod> or a
 * single (Stat, value) tuple, then setting display and search fields on each node it returns. Most
 * nodes fall into clusters of repeated Small nodes plus one Notable whose value is 2.5 times a
 * Small's value. For example, each Ranged Combat small has RefundChance 0.08 and Frugal Archer has
 * 0.2. Many positions mirror another node across the vertical axis, so the War node at (-3295,
 * -188) faces the Wind node at (3295, -188). Every property write follows the AddNode call that
 * produced that node, and no node is read again after its own block.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
public static partial class CleanTree
{
    /// <summary>
    /// Takes no arguments and returns nothing, so its only effects are the AddNode calls and the
    /// writes to the nodes they return. Local names such as movementA or eitrAA often do not match
    /// the category a node is given. To find a node, search by its id string rather than its
    /// variable.
    /// </summary>
    static void Nodes39()
    {
        // Strength small on War has one AttrMight mod with Form.Inc at 0.04. Blood of Giants below
        // carries 0.1 Inc, which is 0.04 × 2.5.
        var strN = Tree.AddNode("own10936", "Strength", NodeSize.Small, Branch.War, new Vector2(-3423, -229),
            new List<Mod>() { new(Stat.AttrMight, 0.04f) { Form = Form.Inc } });
        // Every node in this method sets Extra to null explicitly, and most then set Icon,
        // Category and TopicTerms in that order, so copying a whole block is the simplest way to
        // add a node.
        strN.Extra = null;
        strN.Icon = "v2:attribute-strength";
        strN.Category = "Attributes";
        // TopicTerms pairs an English category term with a Russian one. Some lists also add
        // lowercase terms that match the mod's subject or gate.
        strN.TopicTerms = new() { "Attributes", "Атрибуты" };
        // DamagePct 0.06 is narrowed by Overs to Subject.Piercing, and no Form is set. Steel's
        // Tooth carries 0.15, which is 0.06 × 2.5.
        var pierceA = Tree.AddNode("own10937", "Pierce Damage", NodeSize.Small, Branch.Wind, new Vector2(1910, -2850),
            new List<Mod>() { new(Stat.DamagePct, 0.06f) { Overs = new[] { Subject.Piercing } } });
        pierceA.Extra = null;
        pierceA.Icon = "v2:physical-pierce";
        pierceA.Category = "Piercing Damage";
        // The lowercase "piercing" here matches the Subject.Piercing restriction on this node's
        // mod.
        pierceA.TopicTerms = new() { "Piercing Damage", "Колющий урон", "piercing" };
        // Restore 10 is gated on Trigger.Kill and applies over Subject.OfEitr, with no Form set.
        // Rune of Hunger's kill restore is 25, which is 10 × 2.5.
        var spellLeechA = Tree.AddNode("own10938", "Spell Leech", NodeSize.Small, Branch.Eitr, new Vector2(1513, 3079),
            new List<Mod>()
            {
                new(Stat.Restore, 10) { Gates = new[] { Gate.On(Trigger.Kill) }, Overs = new[] { Subject.OfEitr } }
            });
        spellLeechA.Extra = null;
        spellLeechA.Icon = "v2:life-leech";
        spellLeechA.Category = "Leech";
        spellLeechA.TopicTerms = new() { "Leech", "Похищение ресурсов", "eitr", "on kill" };
        // This Reserve node is created with no mod argument, a null Icon and no TopicTerms. It
        // sits at (-1810, -2760), mirroring the Impale small at (1810, -2760).
        var reserveA = Tree.AddNode("own10939", "Reserve", NodeSize.Small, Branch.War, new Vector2(-1810, -2760));
        reserveA.Extra = null;
        reserveA.Icon = null;
        reserveA.Category = "";
        // One MoveSpeedPct 0.06 mod is gated by new Gate(Condition.Airborne), the constructor form
        // used for state conditions in this method. Event gates here use Gate.On(Trigger.…)
        // instead.
        var movementHub = Tree.AddNode("own10940", "Movement and Stamina", NodeSize.Small, Branch.Wind,
            new Vector2(3295, -188),
            new List<Mod>() { new(Stat.MoveSpeedPct, 0.06f) { Gates = new[] { new Gate(Condition.Airborne) } } });
        movementHub.Extra = null;
        movementHub.Icon = "v2:movement";
        movementHub.Category = "Movement";
        movementHub.TopicTerms = new() { "Movement", "Передвижение", "airborne" };
        // Flat Restore 7.5 over OfEitr is gated on Trigger.Ignite. Sip of Wisdom's ignite restore
        // is 18.75, which is 7.5 × 2.5. The node sits at (-1485, 2948), mirroring spellLeechA2 at
        // (1485, 2948).
        var eitrMasteryA = Tree.AddNode("own10941", "Eitr", NodeSize.Small, Branch.Eitr, new Vector2(-1485, 2948),
            new List<Mod>()
            {
                new(Stat.Restore, 7.5f) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Ignite) }, Overs = new[] { Subject.OfEitr } }
            });
        eitrMasteryA.Extra = null;
        eitrMasteryA.Icon = "v2:eitr";
        eitrMasteryA.Category = "Eitr";
        eitrMasteryA.TopicTerms = new() { "Eitr", "Эйтр", "eitr", "on inflicting burning", "при наложении горения" };
        // Uses the tuple overload (Stat.AttrMight, 6) instead of a mod list, and gives a
        // whole-number value rather than the 0.04 Inc on strN. Blood of Giants takes 15 from this,
        // which is 6 × 2.5.
        var strN2 = Tree.AddNode("own10942", "Strength", NodeSize.Small, Branch.War, new Vector2(-3295, -188),
            (Stat.AttrMight, 6));
        strN2.Extra = null;
        strN2.Icon = "v2:attribute-strength";
        strN2.Category = "Attributes";
        strN2.TopicTerms = new() { "Attributes", "Атрибуты" };
        // AilmentBuildPct 0.16 is restricted to Subject.Impale. Steel's Tooth carries 0.4, which
        // is 0.16 × 2.5.
        var pierceA2 = Tree.AddNode("own10943", "Pierce Damage", NodeSize.Small, Branch.Wind, new Vector2(1810, -2760),
            new List<Mod>() { new(Stat.AilmentBuildPct, 0.16f) { Overs = new[] { Subject.Impale } } });
        pierceA2.Extra = null;
        pierceA2.Icon = "v2:physical-pierce";
        pierceA2.Category = "Piercing Damage";
        pierceA2.TopicTerms = new() { "Piercing Damage", "Колющий урон", "impale" };
        // Tuple form with EitrRegenPct 0.08 and no gate. Rune of Hunger carries 0.2 of the same
        // stat.
        var spellLeechA2 = Tree.AddNode("own10944", "Spell Leech", NodeSize.Small, Branch.Eitr, new Vector2(1485, 2948),
            (Stat.EitrRegenPct, 0.08f));
        spellLeechA2.Extra = null;
        spellLeechA2.Icon = "v2:life-leech";
        spellLeechA2.Category = "Leech";
        spellLeechA2.TopicTerms = new() { "Leech", "Похищение ресурсов" };
        // A Notable Reserve with no mods, at (-1840, -2820), nearly mirroring Steel's Tooth at
        // (1839, -2820).
        var reserveN = Tree.AddNode("own10945", "Reserve", NodeSize.Notable, Branch.War, new Vector2(-1840, -2820));
        reserveN.Extra = null;
        reserveN.Icon = null;
        reserveN.Category = "";
        // This notable's single MoveSpeedPct 0.05 comes from the tuple overload and has no gate.
        // The small Movement node's 0.06 only applies while airborne.
        var movementN = Tree.AddNode("own10946", "Wanderer's Path", NodeSize.Notable, Branch.Wind,
            new Vector2(3362, -183), (Stat.MoveSpeedPct, 0.05f));
        movementN.Extra = null;
        movementN.Icon = "v2:movement";
        movementN.Category = "Movement";
        movementN.TopicTerms = new() { "Movement", "Передвижение" };
        // One of four notables here flagged MasteryNotable. Only this node and Blood of Giants
        // also get a MasteryId and an Options list; Sip of Wisdom and Frugal Archer set the flag
        // alone.
        movementN.MasteryNotable = true;
        movementN.MasteryId = "cat:pov:mastery-movement";
        // Four options with ids o1944 to o1947 in sequence, each holding one mod and Broken set to
        // false. The last option is a placeholder with a null Icon, an Extra text and a Flat
        // MasterySlot mod of 1 instead of a gameplay stat.
        movementN.Options = new()
        {
            new()
            {
                // Option names are Russian display text. The third option gates MoveSpeedPct 0.5
                // Inc on Condition.Encumbered.
                Name = "Поднять импульс",
                Id = "o1944",
                Icon = "v2m:newtry-JumpFromSprint",
                Broken = false,
                Extra = null,
                Mods = new() { new(Stat.JumpFromSprint, 1) }
            },
            new()
            {
                Name = "Набрать ход",
                Id = "o1945",
                Icon = "v2m:newtry-SprintGuard",
                Broken = false,
                Extra = null,
                Mods = new() { new(Stat.SprintGuard, 1) }
            },
            new()
            {
                Name = "Идти с ношей",
                Id = "o1946",
                Icon = "v2m:newtry-MoveSpeedPct",
                Broken = false,
                Extra = null,
                Mods = new()
                    { new(Stat.MoveSpeedPct, 0.5f) { Form = Form.Inc, Gates = new[] { new Gate(Condition.Encumbered) } } }
            },
            new() { Name = "◇ Свободный вариант 1", Id = "o1947", Icon = null, Broken = false, Extra = "Резерв темы. Игрового эффекта пока нет.", Mods = new() { new(Stat.MasterySlot, 1) { Form = Form.Flat } } },
        };
        // Both Flat Restore mods apply over OfEitr: 12.5 gated on Trigger.Block and 18.75 on
        // Trigger.Ignite. The Block value has no small counterpart among these nodes.
        var eitrN = Tree.AddNode("own10947", "Sip of Wisdom", NodeSize.Notable, Branch.Eitr, new Vector2(-1522, 3003),
            new List<Mod>()
            {
                new(Stat.Restore, 12.5f) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Block) }, Overs = new[] { Subject.OfEitr } },
                new(Stat.Restore, 18.75f) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Ignite) }, Overs = new[] { Subject.OfEitr } }
            });
        eitrN.Extra = null;
        eitrN.Icon = "v2:eitr";
        eitrN.Category = "Eitr";
        // The only node among these forty that sets Tags.
        eitrN.Tags = new() { "eitr" };
        // The term list names both gates, block and burning, because this node carries two
        // triggered restores.
        eitrN.TopicTerms = new() { "Eitr", "Эйтр", "eitr", "on block", "on inflicting burning", "при наложении горения" };
        eitrN.MasteryNotable = true;
        // Combines both strength small variants into one notable: flat 15 is strN2's 6 × 2.5, and
        // Inc 0.1 is strN's 0.04 × 2.5. It sits at (-3362, -183), mirroring Wanderer's Path at
        // (3362, -183).
        var strN3 = Tree.AddNode("own10948", "Blood of Giants", NodeSize.Notable, Branch.War, new Vector2(-3362, -183),
            new List<Mod>() { new(Stat.AttrMight, 15), new(Stat.AttrMight, 0.1f) { Form = Form.Inc } });
        strN3.Extra = null;
        strN3.Icon = "v2:attribute-strength";
        strN3.Category = "Attributes";
        strN3.TopicTerms = new() { "Attributes", "Атрибуты" };
        strN3.MasteryNotable = true;
        strN3.MasteryId = "cat:pov:plan-attrs";
        // Two options, o1604 and o1605, each a single mod of value 1 on MasteryAttrs1 or
        // MasteryAttrs2. Their ids do not continue the o1944 run used by Wanderer's Path.
        strN3.Options = new()
        {
            new()
            {
                // Icon strings after the "v2m:" prefix are passed through as given.
                Name = "Shifted Requirements", Id = "o1604", Icon = "v2m:plan-attrs-m-631eb28f", Broken = false, Extra = null,
                Mods = new() { new(Stat.MasteryAttrs1, 1) }
            },
            new()
            {
                Name = "Blood Strength", Id = "o1605", Icon = "v2m:plan-attrs-m-df83ecfb", Broken = false, Extra = null,
                Mods = new() { new(Stat.MasteryAttrs2, 1) }
            },
        };
        // Merges both pierce smalls into one notable: DamagePct 0.15 over Piercing is 0.06 × 2.5,
        // and AilmentBuildPct 0.4 over Impale is 0.16 × 2.5.
        var pierceA5 = Tree.AddNode("own10949", "Steel's Tooth", NodeSize.Notable, Branch.Wind, new Vector2(1839, -2820),
            new List<Mod>()
            {
                new(Stat.DamagePct, 0.15f) { Overs = new[] { Subject.Piercing } },
                new(Stat.AilmentBuildPct, 0.4f) { Overs = new[] { Subject.Impale } }
            });
        pierceA5.Extra = null;
        pierceA5.Icon = "v2:physical-pierce";
        pierceA5.Category = "Piercing Damage";
        pierceA5.TopicTerms = new() { "Piercing Damage", "Колющий урон", "piercing", "impale" };
        // Three mods. LifestealPct 0.005 over Spell has no small counterpart here. EitrRegenPct
        // 0.2 is 0.08 × 2.5, and the kill Restore 25 is 10 × 2.5.
        var spellLeechN = Tree.AddNode("own10950", "Rune of Hunger", NodeSize.Notable, Branch.Eitr, new Vector2(1523,3003),
            new List<Mod>()
            {
                new(Stat.LifestealPct, 0.005f) { Overs = new[] { Subject.Spell } },
                new(Stat.EitrRegenPct, 0.2f),
                new(Stat.Restore, 25) { Gates = new[] { Gate.On(Trigger.Kill) }, Overs = new[] { Subject.OfEitr } }
            });
        spellLeechN.Extra = null;
        spellLeechN.Icon = "v2:life-leech";
        spellLeechN.Category = "Leech";
        spellLeechN.TopicTerms = new() { "Leech", "Похищение ресурсов", "spell", "with spells", "eitr", "on kill" };
        // First of three identical War smalls, together with movementA4 and movementA7, each
        // giving MaxHealthFlat 0.03 with Form.Inc. Positions step by (-60, +60): (-1870, -3080),
        // (-1930, -3020), then (-1990, -2960).
        var movementA = Tree.AddNode("own10951", "Health and Stamina", NodeSize.Small, Branch.War, new Vector2(-1870, -3080), new List<Mod>() {
            new(Stat.MaxHealthFlat, 0.03f) { Form = Form.Inc }
        });
        movementA.Extra = null;
        movementA.Icon = "v2:composite-health-stamina";
        movementA.Category = "Health and Stamina";
        movementA.TopicTerms = new() { "Health and Stamina", "Здоровье и стамина" };
        // First of three Ranged Combat smalls, with movementA5 and movementA8, each giving Flat
        // RefundChance 0.08 over Shooting. Positions step by (-22, -82): 3602,-79 then 3580,-161
        // then 3558,-243.
        var movementA2 = Tree.AddNode("own10952", "Ranged Combat", NodeSize.Small, Branch.Wind, new Vector2(3602, -79), 
            new List<Mod>() { new(Stat.RefundChance, 0.08f) { Form = Form.Flat, Overs = new[] { Subject.Shooting } } });
        movementA2.Extra = null;
        movementA2.Icon = "v2:projectiles";
        movementA2.Category = "Projectiles";
        movementA2.TopicTerms = new() { "Projectiles", "Снаряды", "shooting", "when shooting" };
        // First of three Shock smalls giving AilmentEffectPct 0.1 Inc over Shock. Positions step
        // by (+82, +22): (-1732, 3159), (-1650, 3181), then (-1568, 3203).
        var eitrAA = Tree.AddNode("own10953", "Shock", NodeSize.Small, Branch.Eitr, new Vector2(-1732, 3159),
            new List<Mod>()
            {
                new(Stat.AilmentEffectPct, 0.1f) { Form = Form.Inc, Overs = new[] { Subject.Shock } }
            });
        eitrAA.Extra = null;
        eitrAA.Icon = "v2:shock";
        eitrAA.Category = "Lightning and Shock";
        // Unlike most nodes here, this TopicTerms list has no Russian term.
        eitrAA.TopicTerms = new() { "Shock", "shock-effect", "Shock" };
        // First of three Fortitude smalls using the tuple form with SteadfastThresholdFlat 5. Each
        // one mirrors a Ranged Combat small in x, for example (-3602, -79) against (3602, -79).
        var staminaA = Tree.AddNode("own10954", "Fortitude", NodeSize.Small, Branch.War, new Vector2(-3602, -79),
            (Stat.SteadfastThresholdFlat, 5));
        staminaA.Extra = null;
        staminaA.Icon = "v2:steadfast";
        staminaA.Category = "Endurance";
        staminaA.TopicTerms = new() { "Endurance", "Стойкость" };
        // First of three Ailments smalls giving AilmentBuildPct 0.16 Inc, with Overs naming both
        // VsLowLife and Ailment. Each sits one unit from the mirror of a health small, for example
        // (1869, -3080) against (-1870, -3080).
        var movementA3 = Tree.AddNode("own10955", "Ailments", NodeSize.Small, Branch.Wind, new Vector2(1869, -3080), new List<Mod>() {
            new(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.VsLowLife, Subject.Ailment } }
        });
        movementA3.Extra = null;
        movementA3.Icon = "v2:general-ailments";
        movementA3.Category = "Ailments";
        movementA3.TopicTerms = new() { "Ailments", "Недуги", "against low life enemies", "ailment", "недуг" };
        // First of three Eitr smalls giving ArmorPct 0.09, gated by Condition.FullEitr. Each
        // mirrors a Shock small, for example (1733, 3159) against (-1732, 3159).
        var eitrA = Tree.AddNode("own10956", "Eitr", NodeSize.Small, Branch.Eitr, new Vector2(1733, 3159),
            new List<Mod>()
            {
                new(Stat.ArmorPct, 0.09f) { Gates = new[] { new Gate(Condition.FullEitr) } }
            });
        eitrA.Extra = null;
        eitrA.Icon = "v2:eitr";
        eitrA.Category = "Eitr";
        eitrA.TopicTerms = new() { "Eitr", "Эйтр", "at full eitr" };
        // Second and third copies of the six small types follow in the same order. Each block
        // matches its first copy except for the id and position.
        var movementA4 = Tree.AddNode("own10957", "Health and Stamina", NodeSize.Small, Branch.War, new Vector2(-1930, -3020), new List<Mod>() {
            new(Stat.MaxHealthFlat, 0.03f) { Form = Form.Inc }
        });
        movementA4.Extra = null;
        movementA4.Icon = "v2:composite-health-stamina";
        movementA4.Category = "Health and Stamina";
        movementA4.TopicTerms = new() { "Health and Stamina", "Здоровье и стамина" };
        var movementA5 = Tree.AddNode("own10958", "Ranged Combat", NodeSize.Small, Branch.Wind, new Vector2(3580, -161), 
            new List<Mod>() { new(Stat.RefundChance, 0.08f) { Form = Form.Flat, Overs = new[] { Subject.Shooting } } });
        movementA5.Extra = null;
        movementA5.Icon = "v2:projectiles";
        movementA5.Category = "Projectiles";
        movementA5.TopicTerms = new() { "Projectiles", "Снаряды", "shooting", "when shooting" };
        var eitrAA2 = Tree.AddNode("own10959", "Shock", NodeSize.Small, Branch.Eitr, new Vector2(-1650, 3181),
            new List<Mod>()
            {
                new(Stat.AilmentEffectPct, 0.1f) { Form = Form.Inc, Overs = new[] { Subject.Shock } }
            });
        eitrAA2.Extra = null;
        eitrAA2.Icon = "v2:shock";
        eitrAA2.Category = "Lightning and Shock";
        eitrAA2.TopicTerms = new() { "Shock", "shock-effect", "Shock" };
        var staminaA2 = Tree.AddNode("own10960", "Fortitude", NodeSize.Small, Branch.War, new Vector2(-3580, -161),
            (Stat.SteadfastThresholdFlat, 5));
        staminaA2.Extra = null;
        staminaA2.Icon = "v2:steadfast";
        staminaA2.Category = "Endurance";
        staminaA2.TopicTerms = new() { "Endurance", "Стойкость" };
        var movementA6 = Tree.AddNode("own10961", "Ailments", NodeSize.Small, Branch.Wind, new Vector2(1929, -3020), new List<Mod>() {
            new(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.VsLowLife, Subject.Ailment } }
        });
        movementA6.Extra = null;
        movementA6.Icon = "v2:general-ailments";
        movementA6.Category = "Ailments";
        movementA6.TopicTerms = new() { "Ailments", "Недуги", "against low life enemies", "ailment", "недуг" };
        var eitrA2 = Tree.AddNode("own10962", "Eitr", NodeSize.Small, Branch.Eitr, new Vector2(1651, 3181),
            new List<Mod>()
            {
                new(Stat.ArmorPct, 0.09f) { Gates = new[] { new Gate(Condition.FullEitr) } }
            });
        eitrA2.Extra = null;
        eitrA2.Icon = "v2:eitr";
        eitrA2.Category = "Eitr";
        eitrA2.TopicTerms = new() { "Eitr", "Эйтр", "at full eitr" };
        var movementA7 = Tree.AddNode("own10963", "Health and Stamina", NodeSize.Small, Branch.War, new Vector2(-1990, -2960), new List<Mod>() {
            new(Stat.MaxHealthFlat, 0.03f) { Form = Form.Inc }
        });
        movementA7.Extra = null;
        movementA7.Icon = "v2:composite-health-stamina";
        movementA7.Category = "Health and Stamina";
        movementA7.TopicTerms = new() { "Health and Stamina", "Здоровье и стамина" };
        var movementA8 = Tree.AddNode("own10964", "Ranged Combat", NodeSize.Small, Branch.Wind, new Vector2(3558, -243),
            new List<Mod>() { new(Stat.RefundChance, 0.08f) { Form = Form.Flat, Overs = new[] { Subject.Shooting } } });
        movementA8.Extra = null;
        movementA8.Icon = "v2:projectiles";
        movementA8.Category = "Projectiles";
        movementA8.TopicTerms = new() { "Projectiles", "Снаряды", "shooting", "when shooting" };
        var eitrAA3 = Tree.AddNode("own10965", "Shock", NodeSize.Small, Branch.Eitr, new Vector2(-1568, 3203),
            new List<Mod>()
            {
                new(Stat.AilmentEffectPct, 0.1f) { Form = Form.Inc, Overs = new[] { Subject.Shock } }
            });
        eitrAA3.Extra = null;
        eitrAA3.Icon = "v2:shock";
        eitrAA3.Category = "Lightning and Shock";
        eitrAA3.TopicTerms = new() { "Shock", "shock-effect", "Shock" };
        var staminaA3 = Tree.AddNode("own10966", "Fortitude", NodeSize.Small, Branch.War, new Vector2(-3558, -243),
            (Stat.SteadfastThresholdFlat, 5));
        staminaA3.Extra = null;
        staminaA3.Icon = "v2:steadfast";
        staminaA3.Category = "Endurance";
        staminaA3.TopicTerms = new() { "Endurance", "Стойкость" };
        var movementA9 = Tree.AddNode("own10967", "Ailments", NodeSize.Small, Branch.Wind, new Vector2(1989, -2960), new List<Mod>() {
            new(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.VsLowLife, Subject.Ailment } }
        });
        movementA9.Extra = null;
        movementA9.Icon = "v2:general-ailments";
        movementA9.Category = "Ailments";
        movementA9.TopicTerms = new() { "Ailments", "Недуги", "against low life enemies", "ailment", "недуг" };
        var eitrAA4 = Tree.AddNode("own10968", "Eitr", NodeSize.Small, Branch.Eitr, new Vector2(1569, 3203),
            new List<Mod>()
            {
                new(Stat.ArmorPct, 0.09f) { Gates = new[] { new Gate(Condition.FullEitr) } }
            });
        eitrAA4.Extra = null;
        eitrAA4.Icon = "v2:eitr";
        eitrAA4.Category = "Eitr";
        eitrAA4.TopicTerms = new() { "Eitr", "Эйтр", "at full eitr" };
        // Health notable with 0.075 Inc, which is 0.03 × 2.5. It sits at (-2010, -3060), near the
        // three health smalls, and is not flagged MasteryNotable.
        var movementN2 = Tree.AddNode("own10969", "Blood of the Long Road", NodeSize.Notable, Branch.War,
            new Vector2(-2010, -3060), new List<Mod>() { new(Stat.MaxHealthFlat, 0.075f) { Form = Form.Inc } });
        movementN2.Extra = null;
        movementN2.Icon = "v2:composite-health-stamina";
        movementN2.Category = "Health and Stamina";
        movementN2.TopicTerms = new() { "Health and Stamina", "Здоровье и стамина" };
        // RefundChance 0.2 is 0.08 × 2.5. MasteryNotable is set without a MasteryId or Options.
        var movementN3 = Tree.AddNode("own10970", "Frugal Archer", NodeSize.Notable, Branch.Wind, new Vector2(3655, -211),
            new List<Mod>() { new(Stat.RefundChance, 0.2f) { Form = Form.Flat, Overs = new[] { Subject.Shooting } } });
        movementN3.Extra = null;
        movementN3.Icon = "v2:projectiles";
        movementN3.Category = "Projectiles";
        movementN3.TopicTerms = new() { "Projectiles", "Снаряды", "shooting", "when shooting" };
        movementN3.MasteryNotable = true;
        // AilmentEffectPct 0.25 Inc over Shock, which is 0.1 × 2.5.
        var eitrN2 = Tree.AddNode("own10971", "Charged Vulnerability", NodeSize.Notable, Branch.Eitr,
            new Vector2(-1645, 3271),
            new List<Mod>()
            {
                new(Stat.AilmentEffectPct, 0.25f) { Form = Form.Inc, Overs = new[] { Subject.Shock } }
            });
        eitrN2.Extra = null;
        eitrN2.Icon = "v2:shock";
        eitrN2.Category = "Lightning and Shock";
        eitrN2.TopicTerms = new() { "Shock", "shock-effect", "Shock" };
        // Tuple form with SteadfastThresholdFlat 12.5, which is 5 × 2.5. It sits at (-3655, -211),
        // mirroring Frugal Archer at (3655, -211).
        var staminaN = Tree.AddNode("own10972", "Cliff's Stubbornness", NodeSize.Notable, Branch.War,
            new Vector2(-3655, -211), (Stat.SteadfastThresholdFlat, 12.5f));
        staminaN.Extra = null;
        staminaN.Icon = "v2:steadfast";
        staminaN.Category = "Endurance";
        staminaN.TopicTerms = new() { "Endurance", "Стойкость" };
        // AilmentBuildPct 0.4 is 0.16 × 2.5, with the same two Overs subjects as its smalls. It
        // mirrors the health notable at (-2010, -3060).
        var movementN4 = Tree.AddNode("own10973", "Sickness of the Last Hour", NodeSize.Notable, Branch.Wind, new Vector2(2010, -3060),
            new List<Mod>() { new(Stat.AilmentBuildPct, 0.4f) { Form = Form.Inc, Overs = new[] { Subject.VsLowLife, Subject.Ailment } } });
        movementN4.Extra = null;
        movementN4.Icon = "v2:general-ailments";
        movementN4.Category = "Ailments";
        movementN4.TopicTerms = new() { "Ailments", "Недуги", "against low life enemies", "ailment", "недуг" };
        // ArmorPct 0.225 at full eitr is 0.09 × 2.5. It mirrors Charged Vulnerability at (-1645,
        // 3271).
        var eitrN3 = Tree.AddNode("own10974", "Clear Thought", NodeSize.Notable, Branch.Eitr, new Vector2(1645, 3271),
            new List<Mod>()
            {
                new(Stat.ArmorPct, 0.225f) { Gates = new[] { new Gate(Condition.FullEitr) } }
            });
        eitrN3.Extra = null;
        eitrN3.Icon = "v2:eitr";
        eitrN3.Category = "Eitr";
        eitrN3.TopicTerms = new() { "Eitr", "Эйтр", "at full eitr" };
        // Shares the Health and Stamina category and icon with the health smalls but gives
        // StaminaRegenPct 0.04 Inc instead. No notable in this method scales this stat.
        var movementA10 = Tree.AddNode("own10975", "Stamina Recovery", NodeSize.Small, Branch.War, new Vector2(-2060, -2970), new List<Mod>() {
            new(Stat.StaminaRegenPct, 0.04f) { Form = Form.Inc }
        });
        movementA10.Extra = null;
        movementA10.Icon = "v2:composite-health-stamina";
        movementA10.Category = "Health and Stamina";
        movementA10.TopicTerms = new() { "Health and Stamina", "Здоровье и стамина" };
    }
}
}
