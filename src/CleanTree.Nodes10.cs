/*
 * Registers one batch of passive-tree nodes through Tree.AddNode, each with an id, a display name,
 * a size, a branch, a 2D position and zero or more stat modifiers. Each node is created and then
 * immediately given its display metadata: Extra cleared, an icon key, a category and, for most
 * nodes, TopicTerms that pair the English category with its Russian form plus extra search words.
 * Plain bonuses use the (Stat, float) tuple overload; modifiers that need a Subject restriction or
 * a Form use the List<Mod> overload. Many positions come in left-right mirrored pairs across
 * branches.
 */
using System.Collections.Generic;
using UnityEngine;
namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// Each local node handle is used only for the metadata assignments right after its creation.
    /// Nothing in this method connects nodes to one another or keeps the handles afterwards.
    /// </summary>
    private static void Nodes10()
    {
        // === wind ===
        var n523 = Tree.AddNode("own9581", "Damage", NodeSize.Small, Branch.Wind, new(875f, -340f),
            (Stat.DamagePct, 0.08f));
        // Extra is set to null explicitly on every node in this method, and each non-null icon key
        // here uses the "v2:" prefix. The 0.08 DamagePct above is passed as a bare tuple, so it
        // carries no Subject restriction.
        n523.Extra = null; n523.Icon = "v2:projectiles"; n523.Category = "Projectiles";
        // TopicTerms holds the English category name followed by its Russian equivalent. Other
        // nodes append extra English words after this pair.
        n523.TopicTerms = new() { "Projectiles", "Снаряды" };

        // === toil ===
        var n539 = Tree.AddNode("own9582", "Critical damage", NodeSize.Small, Branch.Toil, new(678f, 565f),
            (Stat.CritDamagePct, 0.06f));
        // Toil's first small node sits at (678, 565). Later Toil smalls at (888, 663) and (1018,
        // 437) mirror Steel nodes at (-888, 663) and (-1018, 437).
        n539.Extra = null; n539.Icon = "v2:crit"; n539.Category = "Critical Strikes";
        n539.TopicTerms = new() { "Critical Strikes", "Критические удары" };

        // === forg ===
        var n555 = Tree.AddNode("own9583", "Spell damage", NodeSize.Small, Branch.Forg, new(-143f, 928f),
            new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Spell } } });
        // The List<Mod> form is needed here because Overs restricts the 0.06 DamagePct to
        // Subject.Spell, which the tuple overload cannot express.
        n555.Extra = null; n555.Icon = "v2:spell"; n555.Category = "Spells";
        // The lowercase "spell" and "with spells" entries widen the search terms beyond the
        // category name pair.
        n555.TopicTerms = new() { "Spells", "Заклинания", "spell", "with spells" };

        // === steel ===
        var n572 = Tree.AddNode("own9584", "Spell Lethality", NodeSize.Small, Branch.Steel, new(-828f, 305f),
            new List<Mod> {
                new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Spell } },
                new Mod(Stat.CritDamagePct, 0.08f, false) { Overs = new[] { Subject.Spell } } });
        // Both modifiers on this node are restricted to Subject.Spell: 0.06 DamagePct and 0.08
        // CritDamagePct. This node shares its icon, category and terms with the Forg spell node so
        // both match the same searches.
        n572.Extra = null; n572.Icon = "v2:spell"; n572.Category = "Spells";
        n572.TopicTerms = new() { "Spells", "Заклинания", "spell", "with spells" };

        // === bone ===
        var n589 = Tree.AddNode("own9585", "Attack area", NodeSize.Small, Branch.Bone, new(-936f, -708f),
            new List<Mod> { new Mod(Stat.AreaPct, 0.04f, false) { Overs = new[] { Subject.Attack } } });
        // The 0.04 AreaPct is restricted to Subject.Attack. This Bone node at (-936, -708) mirrors
        // the Wind ailment node at (936, -708).
        n589.Extra = null; n589.Icon = "v2:area"; n589.Category = "Area";
        n589.TopicTerms = new() { "Area", "Область действия", "attack", "with attacks" };

        // === flesh ===
        var n605 = Tree.AddNode("own9586", "Skill cooldown", NodeSize.Small, Branch.Flesh, new(130f, -1100f),
            (Stat.CooldownPct, -0.1f));
        // CooldownPct is given as -0.1, a negative value, where the other stats on this sheet use
        // positive ones. This Flesh node at (130, -1100) mirrors the Flesh health node at (-130,
        // -1100).
        n605.Extra = null; n605.Icon = "v2:skill-cooldown"; n605.Category = "Skill Cooldown";
        n605.TopicTerms = new() { "Skill Cooldown", "Перезарядка умений" };

        // === wind ===
        var n618 = Tree.AddNode("own9587", "own9587", NodeSize.Small, Branch.Wind, new(1081f, -457f));
        // This node is created without modifiers, and its display name is the same string as its
        // id. Icon and Category are null, and no TopicTerms are set, so it has no icon key or
        // search terms from this method.
        n618.Extra = null; n618.Icon = null; n618.Category = null;

        // === toil ===
        var n624 = Tree.AddNode("own9588", "Cast and attack speed", NodeSize.Small, Branch.Toil, new(888f, 663f),
            (Stat.SkillSpeedPct, 0.02f));
        // At 0.02, SkillSpeedPct is the smallest value on any node in this method. The Toil
        // notable further out gives 0.05 of the same stat.
        n624.Extra = null; n624.Icon = "v2:skill-speed"; n624.Category = "Skill Speed";
        // "Attack speed" and "Cast speed" are added so that searches for either wording reach this
        // node.
        n624.TopicTerms = new() { "Skill Speed", "Скорость умений", "Attack speed", "Cast speed" };

        // === forg ===
        var n641 = Tree.AddNode("own9589", "Elemental damage", NodeSize.Small, Branch.Forg, new(-145f, 1165f),
            new List<Mod> { new Mod(Stat.DamagePct, 0.1f, false) { Overs = new[] { Subject.Elemental } } });
        // The 0.1 DamagePct is restricted to Subject.Elemental. The Forg notable further out gives
        // 0.3 of the same restricted stat, three times as much.
        n641.Extra = null; n641.Icon = "v2:elemental"; n641.Category = "Elemental Damage";
        n641.TopicTerms = new() { "Elemental Damage", "Стихийный урон", "elemental" };

        // === steel ===
        var n653 = Tree.AddNode("own9590", "Critical Damage", NodeSize.Small, Branch.Steel, new(-1018f, 437f),
            (Stat.CritDamagePct, 0.06f));
        // This is the unrestricted tuple form of CritDamagePct, unlike the Spell-only crit damage
        // on the Steel node above.
        n653.Extra = null; n653.Icon = "v2:crit"; n653.Category = "Critical Strikes";
        n653.TopicTerms = new() { "Critical Strikes", "Критические удары" };

        // === war ===
        var n670 = Tree.AddNode("own9591", "Block power", NodeSize.Small, Branch.War, new(-1081f, -457f),
            (Stat.BlockPowerPct, 0.06f));
        // This War node at (-1081, -457) mirrors the modifier-less Wind node at (1081, -457).
        n670.Extra = null; n670.Icon = "v2:block"; n670.Category = "Blocking";
        n670.TopicTerms = new() { "Blocking", "Блокирование" };

        // === flesh ===
        var n690 = Tree.AddNode("own9592", "Health regeneration", NodeSize.Small, Branch.Flesh, new(-130f, -1100f),
            (Stat.HealthRegenPct, 0.06f));
        // This node sits at (-130, -1100), across the axis from the Flesh cooldown node at (130,
        // -1100).
        n690.Extra = null; n690.Icon = "v2:health"; n690.Category = "Health";
        n690.TopicTerms = new() { "Health", "Здоровье" };

        // === wind ===
        var n700 = Tree.AddNode("own9593", "Ailment resistance", NodeSize.Small, Branch.Wind, new(936f, -708f),
            (Stat.AilmentResistPct, 0.04f));
        // Wind and Eitr both carry AilmentResistPct nodes at the same values: 0.04 for small nodes
        // and 0.1 for notables.
        n700.Extra = null; n700.Icon = "v2:ailment-res"; n700.Category = "Ailment Resistance";
        n700.TopicTerms = new() { "Ailment Resistance", "Сопротивление недугам" };

        // === toil ===
        var n702 = Tree.AddNode("own9594", "Critical chance", NodeSize.Small, Branch.Toil, new(1018f, 437f),
            new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc } });
        // CritChance on this sheet always uses the List<Mod> form so that Form can be set to
        // Form.Inc. The tuple overload leaves Form at its default.
        n702.Extra = null; n702.Icon = "v2:crit"; n702.Category = "Critical Strikes";
        n702.TopicTerms = new() { "Critical Strikes", "Критические удары" };

        // === eitr ===
        var n716 = Tree.AddNode("own9595", "Ailment resistance", NodeSize.Small, Branch.Eitr, new(145f, 1165f),
            (Stat.AilmentResistPct, 0.04f));
        // This Eitr node at (145, 1165) mirrors the Forg elemental node at (-145, 1165).
        n716.Extra = null; n716.Icon = "v2:ailment-res"; n716.Category = "Ailment Resistance";
        n716.TopicTerms = new() { "Ailment Resistance", "Сопротивление недугам" };

        // === steel ===
        var n725 = Tree.AddNode("own9596", "Eitr Regeneration", NodeSize.Small, Branch.Steel, new(-888f, 663f),
            (Stat.EitrRegenPct, 0.08f));
        // Eitr Regeneration is set on Steel nodes rather than the Eitr branch. The small nodes
        // give 0.08 and the Steel notable gives 0.2.
        n725.Extra = null; n725.Icon = "v2:eitr"; n725.Category = "Eitr";
        n725.TopicTerms = new() { "Eitr", "Эйтр" };

        // === bone === notable
        var n747 = Tree.AddNode("own9597", "Rusting Sweep", NodeSize.Notable, Branch.Bone, new(-1044f, -720f),
            new List<Mod> {
                new Mod(Stat.AilmentBuildPct, 0.4f, false) { Overs = new[] { Subject.Corrosion } },
                new Mod(Stat.AreaPct, 0.1f, false) { Overs = new[] { Subject.Attack } } });
        // The first modifier raises AilmentBuildPct by 0.4 only for Subject.Corrosion. The second
        // raises AreaPct by 0.1 only for Subject.Attack. No TopicTerms are assigned for this node.
        n747.Extra = null; n747.Icon = "v2:area"; n747.Category = "Area";

        // === flesh === notable
        var n763 = Tree.AddNode("own9598", "Norns' Patience", NodeSize.Notable, Branch.Flesh, new(100f, -1200f),
            (Stat.CooldownPct, -0.25f));
        // This notable at (100, -1200) lies between the Flesh cooldown smalls at (130, -1100) and
        // (130, -1300), and gives -0.25 CooldownPct against their -0.1 each.
        n763.Extra = null; n763.Icon = "v2:skill-cooldown"; n763.Category = "Skill Cooldown";
        n763.TopicTerms = new() { "Skill Cooldown", "Перезарядка умений" };

        // === wind === notable
        var n782 = Tree.AddNode("own9599", "own9599", NodeSize.Notable, Branch.Wind, new(1146f, -544f));
        // Like the small Wind node at (1081, -457), this notable has no modifiers, uses its id as
        // its name, and has null Icon and Category.
        n782.Extra = null; n782.Icon = null; n782.Category = null;

        // === toil === notable
        var n788 = Tree.AddNode("own9600", "Nimble Fingers", NodeSize.Notable, Branch.Toil, new(989f, 687f),
            (Stat.SkillSpeedPct, 0.05f));
        // A single tuple gives 0.05 SkillSpeedPct with no restriction.
        n788.Extra = null; n788.Icon = "v2:skill-speed"; n788.Category = "Skill Speed";
        n788.TopicTerms = new() { "Skill Speed", "Скорость умений", "Attack speed", "Cast speed" };

        // === forg === notable
        var n803 = Tree.AddNode("own9601", "Muspell's Wrath", NodeSize.Notable, Branch.Forg, new(-102f, 1264f),
            new List<Mod> { new Mod(Stat.DamagePct, 0.3f, false) { Overs = new[] { Subject.Elemental } } });
        // At 0.3, this is the largest single DamagePct on the sheet, and it is restricted to
        // Subject.Elemental.
        n803.Extra = null; n803.Icon = "v2:elemental"; n803.Category = "Elemental Damage";
        n803.TopicTerms = new() { "Elemental Damage", "Стихийный урон", "elemental" };

        // === steel === notable
        var n824 = Tree.AddNode("own9602", "Keen Instinct", NodeSize.Notable, Branch.Steel, new(-1090f, 510f),
            new List<Mod> { new Mod(Stat.CritDamagePct, 0.15f, false), new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc } });
        // The first Mod has no Overs or Form set, so it stays an unrestricted 0.15 CritDamagePct.
        // The second is a 0.3 CritChance with Form.Inc.
        n824.Extra = null; n824.Icon = "v2:crit"; n824.Category = "Critical Strikes";
        n824.TopicTerms = new() { "Critical Strikes", "Критические удары" };

        // === war === notable
        var n849 = Tree.AddNode("own9603", "Shield Wall", NodeSize.Notable, Branch.War, new(-1146f, -544f),
            (Stat.BlockPowerPct, 0.15f), (Stat.StaggerResistPct, 0.2f));
        // The tuple overload accepts several (Stat, float) pairs: here 0.15 BlockPowerPct and 0.2
        // StaggerResistPct, neither restricted.
        n849.Extra = null; n849.Icon = "v2:block"; n849.Category = "Blocking";
        n849.TopicTerms = new() { "Blocking", "Блокирование" };

        // === flesh === notable
        var n865 = Tree.AddNode("own9604", "Hearth and Hound", NodeSize.Notable, Branch.Flesh, new(-100f, -1200f),
            new List<Mod> {
                new Mod(Stat.HealthRegenPct, 0.15f, false),
                new Mod(Stat.HealthRegenPct, 0.225f, false) { Overs = new[] { Subject.FedCompanion } } });
        // HealthRegenPct appears twice on this node: 0.15 unrestricted and 0.225 restricted to
        // Subject.FedCompanion. The restricted value is 1.5 times the base (0.15 × 1.5 = 0.225).
        n865.Extra = null; n865.Icon = "v2:health"; n865.Category = "Health";
        // "while fed" is added to the terms so that searches reach the FedCompanion-restricted
        // modifier.
        n865.TopicTerms = new() { "Health", "Здоровье", "while fed" };

        // === wind === notable
        var n899 = Tree.AddNode("own9605", "Iron Constitution", NodeSize.Notable, Branch.Wind, new(1044f, -720f),
            (Stat.AilmentResistPct, 0.1f));
        // This notable at (1044, -720) mirrors the Bone notable at (-1044, -720).
        n899.Extra = null; n899.Icon = "v2:ailment-res"; n899.Category = "Ailment Resistance";
        n899.TopicTerms = new() { "Ailment Resistance", "Сопротивление недугам" };

        // === toil === notable
        var n911 = Tree.AddNode("own9606", "Odin's Eye", NodeSize.Notable, Branch.Toil, new(1089f, 513f),
            new List<Mod> { new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc } });
        // The same 0.3 Form.Inc CritChance appears on the Steel notable, but this one has no crit
        // damage alongside it.
        n911.Extra = null; n911.Icon = "v2:crit"; n911.Category = "Critical Strikes";
        n911.TopicTerms = new() { "Critical Strikes", "Критические удары" };

        // === eitr === notable
        var n932 = Tree.AddNode("own9607", "Troll-Blooded", NodeSize.Notable, Branch.Eitr, new(102f, 1264f),
            (Stat.AilmentResistPct, 0.1f));
        // This notable at (102, 1264) mirrors the Forg notable at (-102, 1264).
        n932.Extra = null; n932.Icon = "v2:ailment-res"; n932.Category = "Ailment Resistance";
        n932.TopicTerms = new() { "Ailment Resistance", "Сопротивление недугам" };

        // === steel === notable
        var n995 = Tree.AddNode("own9608", "Hidden Wellspring", NodeSize.Notable, Branch.Steel, new(-989f, 687f),
            (Stat.EitrRegenPct, 0.2f));
        // This notable at (-989, 687) mirrors the Toil notable at (989, 687).
        n995.Extra = null; n995.Icon = "v2:eitr"; n995.Category = "Eitr";
        n995.TopicTerms = new() { "Eitr", "Эйтр" };

        // === bone ===
        var n1012 = Tree.AddNode("own9609", "Attack area", NodeSize.Small, Branch.Bone, new(-1104f, -804f),
            new List<Mod> { new Mod(Stat.AreaPct, 0.04f, false) { Overs = new[] { Subject.Attack } } });
        // This outer Bone small node repeats the inner one's 0.04 Attack-only AreaPct, further out
        // at (-1104, -804).
        n1012.Extra = null; n1012.Icon = "v2:area"; n1012.Category = "Area";
        n1012.TopicTerms = new() { "Area", "Область действия", "attack", "with attacks" };

        // === flesh ===
        var n1037 = Tree.AddNode("own9610", "Skill cooldown", NodeSize.Small, Branch.Flesh, new(130f, -1300f),
            (Stat.CooldownPct, -0.1f));
        // The outermost Flesh cooldown node, at y = -1300, completes the sequence of small,
        // notable and small nodes at y = -1100, -1200 and -1300.
        n1037.Extra = null; n1037.Icon = "v2:skill-cooldown"; n1037.Category = "Skill Cooldown";
        n1037.TopicTerms = new() { "Skill Cooldown", "Перезарядка умений" };

        // === wind ===
        var n1148 = Tree.AddNode("own9611", "own9611", NodeSize.Small, Branch.Wind, new(1248f, -554f));
        // The third modifier-less, id-named Wind node, placed at (1248, -554) as the mirror of the
        // War node at (-1248, -554).
        n1148.Extra = null; n1148.Icon = null; n1148.Category = null;

        // === toil ===
        var n1154 = Tree.AddNode("own9612", "Cast and attack speed", NodeSize.Small, Branch.Toil, new(1061f, 763f),
            (Stat.SkillSpeedPct, 0.02f));
        // At (1061, 763), this node mirrors the Steel eitr node at (-1061, 763).
        n1154.Extra = null; n1154.Icon = "v2:skill-speed"; n1154.Category = "Skill Speed";
        n1154.TopicTerms = new() { "Skill Speed", "Скорость умений", "Attack speed", "Cast speed" };

        // === forg ===
        var n1171 = Tree.AddNode("own9613", "Elemental damage", NodeSize.Small, Branch.Forg, new(-144f, 1358f),
            new List<Mod> { new Mod(Stat.DamagePct, 0.1f, false) { Overs = new[] { Subject.Elemental } } });
        // The Forg outer small node repeats the inner one's 0.1 Elemental-only DamagePct, at
        // (-144, 1358).
        n1171.Extra = null; n1171.Icon = "v2:elemental"; n1171.Category = "Elemental Damage";
        n1171.TopicTerms = new() { "Elemental Damage", "Стихийный урон", "elemental" };

        // === steel ===
        var n1183 = Tree.AddNode("own9614", "Critical Damage", NodeSize.Small, Branch.Steel, new(-1191f, 537f),
            (Stat.CritDamagePct, 0.06f));
        // This node mirrors the Toil crit chance node at (1191, 537) but gives crit damage
        // instead.
        n1183.Extra = null; n1183.Icon = "v2:crit"; n1183.Category = "Critical Strikes";
        n1183.TopicTerms = new() { "Critical Strikes", "Критические удары" };

        // === war ===
        var n1200 = Tree.AddNode("own9615", "Block power", NodeSize.Small, Branch.War, new(-1248f, -554f),
            (Stat.BlockPowerPct, 0.06f));
        // The War outer small node repeats the inner one's 0.06 BlockPowerPct.
        n1200.Extra = null; n1200.Icon = "v2:block"; n1200.Category = "Blocking";
        n1200.TopicTerms = new() { "Blocking", "Блокирование" };

        // === flesh ===
        var n1220 = Tree.AddNode("own9616", "Health regeneration", NodeSize.Small, Branch.Flesh, new(-130f, -1300f),
            (Stat.HealthRegenPct, 0.06f));
        // The Flesh outer health node sits at (-130, -1300), across the axis from the cooldown
        // node at (130, -1300).
        n1220.Extra = null; n1220.Icon = "v2:health"; n1220.Category = "Health";
        n1220.TopicTerms = new() { "Health", "Здоровье" };

        // === wind ===
        var n1230 = Tree.AddNode("own9617", "Ailment resistance", NodeSize.Small, Branch.Wind, new(1104f, -804f),
            (Stat.AilmentResistPct, 0.04f));
        // The Wind outer ailment node at (1104, -804) mirrors the Bone outer area node at (-1104,
        // -804).
        n1230.Extra = null; n1230.Icon = "v2:ailment-res"; n1230.Category = "Ailment Resistance";
        n1230.TopicTerms = new() { "Ailment Resistance", "Сопротивление недугам" };

        // === toil ===
        var n1232 = Tree.AddNode("own9618", "Critical chance", NodeSize.Small, Branch.Toil, new(1191f, 537f),
            new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc } });
        // The Toil outer crit node again uses Form.Inc with 0.12, matching the inner one.
        n1232.Extra = null; n1232.Icon = "v2:crit"; n1232.Category = "Critical Strikes";
        n1232.TopicTerms = new() { "Critical Strikes", "Критические удары" };

        // === eitr ===
        var n1246 = Tree.AddNode("own9619", "Ailment resistance", NodeSize.Small, Branch.Eitr, new(144f, 1358f),
            (Stat.AilmentResistPct, 0.04f));
        // The Eitr outer node at (144, 1358) mirrors the Forg outer elemental node at (-144,
        // 1358).
        n1246.Extra = null; n1246.Icon = "v2:ailment-res"; n1246.Category = "Ailment Resistance";
        n1246.TopicTerms = new() { "Ailment Resistance", "Сопротивление недугам" };

        // === steel ===
        var n1255 = Tree.AddNode("own9620", "Eitr Regeneration", NodeSize.Small, Branch.Steel, new(-1061f, 763f),
            (Stat.EitrRegenPct, 0.08f));
        // The last node of the batch; it repeats the inner Steel node's 0.08 EitrRegenPct, further
        // out.
        n1255.Extra = null; n1255.Icon = "v2:eitr"; n1255.Category = "Eitr";
        n1255.TopicTerms = new() { "Eitr", "Эйтр" };
    }
}
