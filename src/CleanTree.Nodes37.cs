/*
 * Builds forty passive nodes in one pass. Each node comes from a Tree.AddNode call that takes an
 * id, display name, size, branch, position and a list of stat mods, and the code then sets icon,
 * category and search terms on the object that call returns. The nodes form theme groups, each on
 * a single branch: fists, spells, slams, quivers, shock and pickaxes, then attack combo, bows,
 * ground effects, charged attacks, evasion and cold. Every small node carries one mod. Notables
 * carry bigger values or two mods, and some become masteries offering options the player chooses
 * between. No node reads what another set, so the only ordering rule is that each node's
 * properties are assigned after its own AddNode call.
 */
using System.Collections.Generic;
using UnityEngine;
using static PassiveTree.Branch;

namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// Registers one batch of passive nodes. Ids run own10856 to own10895 with no gaps, so a node
    /// added here should take the next free id rather than reuse one. Several theme groups appear
    /// more than once, each time further along the same line on the tree.
    /// </summary>
    private static void Nodes37()
    {
        // Fists
        var fists = Tree.AddNode("own10856", "Fists", NodeSize.Small, Wind, new Vector2(2643, -298), new List<Mod>
        {
            new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = [Subject.Fists] },
        });
        // Every node here sets Extra to null explicitly, so its tooltip shows no extra text beyond
        // what its mods produce.
        fists.Extra = null;
        // Nodes use icon keys with the "v2:" prefix, while mastery option icons further down use
        // "v2m:". Every node in a theme group reuses one icon key.
        fists.Icon = "v2:fists";
        // On every node in this batch, Category repeats the first TopicTerms entry word for word.
        // Renaming a group means changing both strings on each of its nodes.
        fists.Category = "Fists";
        // TopicTerms are search keys. Each list mixes the English category name, its Russian form
        // and the phrases a player would type, so both languages find the node.
        fists.TopicTerms = new List<string> { "Fists", "Кулаки", "unarmed", "with fists" };

        // Spells
        var spells = Tree.AddNode("own10857", "Spells", NodeSize.Small, Branch.Fire, new Vector2(-1063, 2438), new List<Mod>
        {
            new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = [Subject.ElementalMagic] },
        });
        // Spells nodes target Subject.ElementalMagic, not spells in general, which is why their
        // search terms point to elemental staves.
        spells.Extra = null;
        spells.Icon = "v2:spell";
        spells.Category = "Spells";
        spells.TopicTerms = new List<string> { "Spells", "Заклинания", "elemental staff", "with elemental staves" };

        // Slams
        var slams = Tree.AddNode("own10858", "Slam Shockwave", NodeSize.Small, War, new Vector2(-2643, -298), new List<Mod>
        {
            new Mod(Stat.KnockbackPct, 0.04f, false) { Overs = [Subject.Slam] },
        });
        // This slam mod sets no Form, while the Fists and Spells mods above set Form.Inc. Whatever
        // Mod applies when Form is left unset is used here.
        slams.Extra = null;
        // Slams sits at (-2643, -298), the x-mirror of the first Fists node at (2643, -298). In
        // this batch every War node has negative x, every Wind node positive x, and both have
        // negative y.
        slams.Icon = "v2:slam";
        slams.Category = "Slams";
        slams.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };

        // Quivers — equipment affix effectiveness
        var quiver = Tree.AddNode("own10859", "Quivers", NodeSize.Small, Wind, new Vector2(1580, -2140), new List<Mod>
        {
            new Mod(Stat.EquipmentAffixEffectPct, 0.06f, false) { Overs = [Subject.ItemQuiver] },
        });
        // Quiver nodes raise EquipmentAffixEffectPct on Subject.ItemQuiver rather than a combat
        // stat. Each of the three small ones gives 0.06, so all three together sum to 0.18.
        quiver.Extra = null;
        quiver.Icon = "v2:quiver";
        quiver.Category = "Quivers";
        quiver.TopicTerms = new List<string> { "Quivers", "Колчаны", "quiver", "колчан" };

        // Shock
        var shock = Tree.AddNode("own10860", "Shock", NodeSize.Small, Branch.Fire, new Vector2(1063, 2438), new List<Mod>
        {
            new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = [Subject.Shock] },
        });
        // Fire nodes all have positive y, on both sides of the y axis. At 0.16, this
        // AilmentBuildPct shares with Frost the largest value on any small node in this batch.
        shock.Extra = null;
        shock.Icon = "v2:shock";
        shock.Category = "Lightning and Shock";
        shock.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "shock" };

        // Pickaxes
        var picks = Tree.AddNode("own10861", "Pickaxes", NodeSize.Small, War, new Vector2(-1630, -2210), new List<Mod>
        {
            new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = [Subject.Pickaxes] },
        });
        // Each of the first two small Pickaxes nodes gives 0.08 increased damage. The third,
        // picks2, gives attack speed instead.
        picks.Extra = null;
        picks.Icon = "v2:weapon-pickaxes";
        picks.Category = "Pickaxes";
        picks.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };

        // Fists
        var fists2 = Tree.AddNode("own10862", "Fists", NodeSize.Small, Wind,
            new Vector2(2729, -307),
            [new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = [Subject.Fists] }]);
        // Mods are passed here as a collection expression instead of new List<Mod>. The compiler
        // builds the parameter's type from it, so the two styles give the same argument.
        fists2.Extra = null;
        // fists2 copies the first Fists node's mod exactly. Together the two give -0.08 CostPct on
        // Fists, and Hands Without Steel adds -0.10, for -0.18 in total.
        fists2.Icon = "v2:fists";
        fists2.Category = "Fists";
        fists2.TopicTerms = new List<string> { "Fists", "Кулаки", "unarmed", "with fists" };

        // Spells
        var spells2 = Tree.AddNode("own10863", "Spells", NodeSize.Small, Branch.Fire,
            new Vector2(-1099, 2517),
            [new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = [Subject.ElementalMagic] }]);
        // Identical to the first Spells node apart from id and position. Summed, the two give 0.16
        // increased ElementalMagic damage.
        spells2.Extra = null;
        spells2.Icon = "v2:spell";
        spells2.Category = "Spells";
        spells2.TopicTerms = new List<string> { "Spells", "Заклинания", "elemental staff", "with elemental staves" };

        // Slams
        var slams2 = Tree.AddNode("own10864", "Slam Shockwave", NodeSize.Small, War,
            new Vector2(-2729, -307),
            [new Mod(Stat.KnockbackPct, 0.04f, false) { Overs = [Subject.Slam] }]);
        // Second copy of the knockback Slams node, again with no Form on its mod.
        slams2.Extra = null;
        slams2.Icon = "v2:slam";
        slams2.Category = "Slams";
        slams2.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };

        // Quivers
        var quiver2 = Tree.AddNode("own10865", "Quivers", NodeSize.Small, Wind,
            new Vector2(1630, -2210),
            [new Mod(Stat.EquipmentAffixEffectPct, 0.06f, false) { Overs = [Subject.ItemQuiver] }]);
        // quiver2 sits at (1630, -2210), the exact x-mirror of the first Pickaxes node at (-1630,
        // -2210).
        quiver2.Extra = null;
        quiver2.Icon = "v2:quiver";
        quiver2.Category = "Quivers";
        quiver2.TopicTerms = new List<string> { "Quivers", "Колчаны", "quiver", "колчан" };

        // Shock
        var shock2 = Tree.AddNode("own10866", "Shock", NodeSize.Small, Branch.Fire,
            new Vector2(1099, 2517),
            [new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = [Subject.Shock] }]);
        // Second 0.16 shock build node. With the first one and Sky's Sting the values sum to 0.72.
        shock2.Extra = null;
        shock2.Icon = "v2:shock";
        shock2.Category = "Lightning and Shock";
        shock2.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "shock" };

        // Pickaxes
        var ironBeak = Tree.AddNode("own10867", "Iron Beak", NodeSize.Notable, War,
            new Vector2(-1680, -2270),
            [
                new Mod(Stat.DamagePct, 0.20f, false) { Form = Form.Inc, Overs = [Subject.Pickaxes] },
                new Mod(Stat.AttackSpeedPct, 0.05f, false) { Form = Form.Inc, Overs = [Subject.Pickaxes] },
            ]);
        // Iron Beak is the first notable. Both its mods target Subject.Pickaxes with Form.Inc,
        // giving 0.20 damage and 0.05 attack speed, against 0.08 damage on each small Pickaxes
        // node.
        ironBeak.Extra = null;
        ironBeak.Icon = "v2:weapon-pickaxes";
        ironBeak.Category = "Pickaxes";
        ironBeak.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };

        // Fists
        var handsWithoutSteel = Tree.AddNode("own10868", "Hands Without Steel", NodeSize.Notable, Wind,
            new Vector2(2806, -320),
            [
                new Mod(Stat.AttackSpeedPct, 0.05f, false) { Form = Form.Inc, Overs = [Subject.Fists] },
                new Mod(Stat.CostPct, -0.10f, false) { Form = Form.Inc, Overs = [Subject.Fists] },
            ]);
        // Hands Without Steel pairs a 0.05 attack speed increase with a -0.10 cost increase, both
        // limited to Subject.Fists.
        handsWithoutSteel.Extra = null;
        handsWithoutSteel.Icon = "v2:fists";
        handsWithoutSteel.Category = "Fists";
        handsWithoutSteel.TopicTerms = new List<string> { "Fists", "Кулаки", "unarmed", "with fists" };

        // Spells path
        var mightOfTheSign = Tree.AddNode("own10869", "Might of the Sign", NodeSize.Notable, Branch.Fire,
            new Vector2(-1126, 2590),
            [new Mod(Stat.DamagePct, 0.20f, false) { Form = Form.Inc, Overs = [Subject.ElementalMagic] }]);
        // Might of the Sign gives 0.20 increased ElementalMagic damage, two and a half times a
        // small Spells node's 0.08.
        mightOfTheSign.Extra = null;
        mightOfTheSign.Icon = "v2:spell";
        mightOfTheSign.Category = "Spells";
        // Tags is set only on some spell nodes (here, spells3 and Frugal Word). Anything that
        // filters by the "spell" tag will not see the other Spells nodes.
        mightOfTheSign.Tags = new List<string> { "spell" };
        mightOfTheSign.TopicTerms = new List<string> { "Spells", "Заклинания", "elemental staff", "with elemental staves" };

        // Slams — AoE/knockback
        var jotunsTread = Tree.AddNode("own10870", "Jotun's Tread", NodeSize.Notable, War,
            new Vector2(-2806, -320),
            [
                new Mod(Stat.AreaPct, 0.10f, false) { Form = Form.Inc, Overs = [Subject.Slam] },
                new Mod(Stat.KnockbackPct, 0.10f, false) { Form = Form.Inc, Overs = [Subject.Slam] },
            ]);
        // Jotun's Tread sets Form.Inc on both slam mods, while the small Slams nodes leave Form
        // unset.
        jotunsTread.Extra = null;
        jotunsTread.Icon = "v2:slam";
        jotunsTread.Category = "Slams";
        jotunsTread.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };

        // Quivers
        var fletchersHand = Tree.AddNode("own10871", "Fletcher's Hand", NodeSize.Notable, Wind,
            new Vector2(1680, -2270),
            [new Mod(Stat.EquipmentAffixEffectPct, 0.375f, false)
            {
                // Subject.None leaves the crit trigger unrestricted to any particular subject.
                Gates = [Gate.On(Trigger.Crit, 3f, Subject.None)],
                Overs = [Subject.ItemQuiver],
            }]);
        // At 0.375, this is the largest EquipmentAffixEffectPct in the batch. It is also the only
        // quiver mod with a Gates entry, built by Gate.On with Trigger.Crit and 3f. The ungated
        // Tracker's Quiver gives 0.15.
        fletchersHand.Extra = null;
        fletchersHand.Icon = "v2:quiver";
        fletchersHand.Category = "Quivers";
        // The list adds "on crit" to match the Crit gate. No other quiver node has that term.
        fletchersHand.TopicTerms = new List<string> { "Quivers", "Колчаны", "quiver", "колчан", "on crit" };
        // With MasteryNotable set, the player picks one entry from Options. This node sets no
        // MasteryId, unlike Stone Tooth, Stout Fist and Fractured Plains.
        fletchersHand.MasteryNotable = true;
        // These two options repeat the ones on Tracker's Quiver, with the same names, icons, text
        // and stats, but under different Ids (o1650/o1651 against o1877/o1878). Option Ids must
        // stay unique across the tree even when the content is the same.
        fletchersHand.Options = new List<NodeOption>
        {
            new()
            {
                // Option names and Extra text are player-facing strings in Russian. Extra
                // describes what the Mods stat does, so edit the two together.
                Name = "Колчан болтов",
                Id = "o1650",
                Icon = "v2m:newtry-EquipmentQuiverBolts",
                Broken = false,
                Extra = "Боевые числовые аффиксы колчана для лука и стрел действуют также на арбалет и болты. Количество снарядов, вместимость и уникальные правила не копируются.",
                Mods = [new(Stat.EquipmentQuiverBolts, 1f, false)],
            },
            new()
            {
                Name = "Тяжёлое оперение",
                Id = "o1651",
                Icon = "v2m:newtry-EquipmentQuiverImpulse",
                Broken = false,
                Extra = "Прибавка скорости снарядов от колчана вместо скорости даёт столько же увеличения отталкивания подходящих стрел и болтов. Другие источники скорости сохраняются.",
                Mods = [new(Stat.EquipmentQuiverImpulse, 1f, false)],
            },
        };

        // Shock
        var skysSting = Tree.AddNode("own10872", "Sky's Sting", NodeSize.Notable, Branch.Fire,
            new Vector2(1126, 2590),
            [
                new Mod(Stat.AilmentBuildPct, 0.40f, false) { Overs = [Subject.Shock] },
                new Mod(Stat.AilmentEffectPct, 0.25f, false) { Form = Form.Inc, Overs = [Subject.Shock] },
            ]);
        // Sky's Sting leaves Form unset on the build mod (0.40) but sets Form.Inc on the effect
        // mod (0.25).
        skysSting.Extra = null;
        skysSting.Icon = "v2:shock";
        skysSting.Category = "Lightning and Shock";
        skysSting.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "shock" };

        // Pickaxes
        var picks2 = Tree.AddNode("own10873", "Pickaxes", NodeSize.Small, War,
            new Vector2(-1550, -2210),
            [new Mod(Stat.AttackSpeedPct, 0.02f, false) { Form = Form.Inc, Overs = [Subject.Pickaxes] }]);
        // picks2 gives 0.02 attack speed, the only small Pickaxes node without a damage mod.
        picks2.Extra = null;
        picks2.Icon = "v2:weapon-pickaxes";
        picks2.Category = "Pickaxes";
        picks2.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };

        // Fists
        var fistsUnarmed = Tree.AddNode("own10874", "Fists and Unarmed", NodeSize.Small, Wind,
            new Vector2(2689, -237), [new Mod(Stat.BareHandDamagePct, 0.08f, false) { Form = Form.Inc },]);
        // BareHandDamagePct here has no Overs, unlike the other Fists mods. Stout Fist uses the
        // same stat the same way.
        fistsUnarmed.Extra = null;
        fistsUnarmed.Icon = "v2:fists";
        fistsUnarmed.Category = "Fists";
        // This list lacks "unarmed" and "with fists". Searching those words matches the other
        // Fists nodes' terms but not this node's.
        fistsUnarmed.TopicTerms = new List<string> { "Fists", "Кулаки" };

        // Spells
        var spells3 = Tree.AddNode("own10875", "Spells", NodeSize.Small, Branch.Fire,
            new Vector2(-1139, 2447),
            [
                new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = [Subject.ElementalMagic] },
            ]);
        // spells3 lowers cost instead of raising damage. Its -0.04 matches the small Fists cost
        // nodes.
        spells3.Extra = null;
        spells3.Icon = "v2:spell";
        spells3.Category = "Spells";
        spells3.Tags = new List<string> { "spell" };
        spells3.TopicTerms = new List<string> { "Spells", "Заклинания", "elemental staff", "with elemental staves" };

        // Slams
        var slams3 = Tree.AddNode("own10876", "Slam Shockwave", NodeSize.Small, War,
            new Vector2(-2689, -237),
            [new Mod(Stat.AreaPct, 0.04f, false) { Overs = [Subject.Slam] }]);
        // slams3 gives 0.04 AreaPct, with Form unset like the other small Slams mods.
        slams3.Extra = null;
        slams3.Icon = "v2:slam";
        slams3.Category = "Slams";
        slams3.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };

        // Quivers
        var quiver3 = Tree.AddNode("own10877", "Quivers", NodeSize.Small, Wind,
            new Vector2(1550, -2210),
            [new Mod(Stat.EquipmentAffixEffectPct, 0.06f, false) { Overs = [Subject.ItemQuiver] }]);
        // Third small Quivers node, identical in mod to the first two.
        quiver3.Extra = null;
        quiver3.Icon = "v2:quiver";
        quiver3.Category = "Quivers";
        quiver3.TopicTerms = new List<string> { "Quivers", "Колчаны", "quiver", "колчан" };

        // Shock
        var shock3 = Tree.AddNode("own10878", "Shock", NodeSize.Small, Branch.Fire,
            new Vector2(1139, 2447),
            [new Mod(Stat.AilmentDurationPct, 0.04f, false) { Overs = [Subject.Shock] }]);
        // shock3 changes ailment duration, not build-up. Lingering Storm Echo extends the same
        // stat, for 0.14 in total.
        shock3.Extra = null;
        shock3.Icon = "v2:shock";
        shock3.Category = "Lightning and Shock";
        shock3.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "shock" };

        // Pickaxes
        var stoneTooth = Tree.AddNode("own10879", "Stone Tooth", NodeSize.Notable, War,
            new Vector2(-1590, -2280),
            [
                new Mod(Stat.DamagePct, 0.20f, false) { Overs = [Subject.Pickaxes] },
                new Mod(Stat.AttackSpeedPct, 0.05f, false) { Overs = [Subject.Pickaxes] },
            ]);
        // Stone Tooth repeats Iron Beak's 0.20 damage and 0.05 attack speed on Pickaxes but sets
        // no Form on either mod.
        stoneTooth.Extra = null;
        stoneTooth.Icon = "v2:weapon-pickaxes";
        stoneTooth.Category = "Pickaxes";
        stoneTooth.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };
        // This flag turns the node into a choice point. The Options list below it holds the
        // choices.
        stoneTooth.MasteryNotable = true;
        // MasteryId groups this node's options into a mastery category. Nodes that share an id
        // would share that category.
        stoneTooth.MasteryId = "cat:pov:plan-pickaxes";
        // Each option's only mod is its own MasteryPickaxes stat at 1f, so the stat marks which
        // choice was taken rather than scaling anything.
        stoneTooth.Options = new List<NodeOption>
        {
            new()
            {
                // Option Ids skip from o1651 to o1837 and later jump to o2440. The Ids only need
                // to be unique, not consecutive.
                Name = "Зацеп", Id = "o1837", Icon = "v2m:plan-pickaxes-m-b0e00c2a", Broken = false, Extra = null,
                Mods = [new(Stat.MasteryPickaxes1, 1f, false)]
            },
            new()
            {
                Name = "Раскрошить лёд",
                Id = "o1838",
                Icon = "v2m:plan-pickaxes-m-5bd9a273",
                Broken = false,
                Extra = null,
                Mods = [new(Stat.MasteryPickaxes2, 1f, false)]
            },
        };

        // Fists
        var stoutFist = Tree.AddNode("own10880", "Stout Fist", NodeSize.Notable, Wind,
            new Vector2(2770, -237),
            [
                new Mod(Stat.CritChance, 0.30f, false) { Form = Form.Inc, Overs = [Subject.Fists] },
                new Mod(Stat.BareHandDamagePct, 0.20f, false) { Form = Form.Inc },
            ]);
        // The CritChance mod (0.30, Form.Inc) is limited to Subject.Fists, while the
        // BareHandDamagePct mod has no Overs.
        stoutFist.Extra = null;
        stoutFist.Icon = "v2:fists";
        stoutFist.Category = "Fists";
        stoutFist.TopicTerms = new List<string> { "Fists", "Кулаки", "unarmed", "with fists" };
        stoutFist.MasteryNotable = true;
        stoutFist.MasteryId = "cat:pov:partial-dex-fists";
        // Both options use Form.Flat at 1f. Phantom Fist lists two Overs, Subject.Fists and
        // Subject.ChargedAttack.
        stoutFist.Options = new List<NodeOption>
        {
            new()
            {
                // Unlike the quiver options, the Name and Extra text here are in English.
                Name = "Dash Punch",
                Id = "o1634",
                Icon = "v2m:newtry-FistDash",
                Broken = false,
                Extra = "Charged fist and unarmed attacks dash towards the aimed target, stopping at striking range when the hit is released. Obstacles stop the dash; area modifiers do not increase its range.",
                Mods = [new(Stat.FistDash, 1f, false) { Form = Form.Flat }]
            },
            new()
            {
                Name = "Phantom Fist",
                Id = "o2440",
                Icon = "v2m:newtry-PhantomFist",
                Broken = false,
                Extra = null,
                Mods = [new(Stat.PhantomStrikeChance, 1f, false) { Form = Form.Flat, Overs = [Subject.Fists, Subject.ChargedAttack] }]
            },
        };

        // Spells
        var frugalWord = Tree.AddNode("own10881", "Frugal Word", NodeSize.Notable, Branch.Fire,
            new Vector2(-1180, 2517),
            [new Mod(Stat.CostPct, -0.10f, false) { Form = Form.Inc, Overs = [Subject.ElementalMagic] }]);
        // Frugal Word gives -0.10 cost on ElementalMagic. Together with spells3 that sums to
        // -0.14.
        frugalWord.Extra = null;
        frugalWord.Icon = "v2:spell";
        frugalWord.Category = "Spells";
        frugalWord.Tags = new List<string> { "spell" };
        frugalWord.TopicTerms = new List<string> { "Spells", "Заклинания", "elemental staff", "with elemental staves" };

        // Slams
        var fracturedPlains = Tree.AddNode("own10882", "Fractured Plains", NodeSize.Notable, War,
            new Vector2(-2770, -237),
            [
                new Mod(Stat.AreaPct, 0.10f, false) { Overs = [Subject.Slam] },
            ]);
        // Fractured Plains' own mod is a single 0.10 AreaPct on slams, with Form unset.
        fracturedPlains.Extra = null;
        fracturedPlains.Icon = "v2:slam";
        fracturedPlains.Category = "Slams";
        fracturedPlains.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };
        fracturedPlains.MasteryNotable = true;
        fracturedPlains.MasteryId = "cat:pov:plan-slam";
        // A mastery may offer more than two options. This one has three, each tied to its own
        // MasterySlam stat.
        fracturedPlains.Options = new List<NodeOption>
        {
            new()
            {
                // Each slam option sets only the key properties, with Extra null. The player sees
                // just the name and icon.
                Name = "Ground Strike", Id = "o1899", Icon = "v2m:plan-slam-m-8dd67acb", Broken = false, Extra = null,
                Mods = [new(Stat.MasterySlam1, 1f, false)]
            },
            new()
            {
                Name = "Fault Line", Id = "o1900", Icon = "v2m:plan-slam-m-60194fe9", Broken = false, Extra = null,
                Mods = [new(Stat.MasterySlam2, 1f, false)]
            },
            new()
            {
                Name = "Raise the Earth",
                Id = "o1901",
                Icon = "v2m:plan-slam-m-c6419868",
                Broken = false,
                Extra = null,
                Mods = [new(Stat.MasterySlam3, 1f, false)]
            },
        };

        // Quivers
        var trackersQuiver = Tree.AddNode("own10883", "Tracker's Quiver", NodeSize.Notable, Wind,
            new Vector2(1590, -2280),
            [new Mod(Stat.EquipmentAffixEffectPct, 0.15f, false) { Overs = [Subject.ItemQuiver] }]);
        // Tracker's Quiver gives 0.15 EquipmentAffixEffectPct, two and a half times a small
        // Quivers node's 0.06.
        trackersQuiver.Extra = null;
        trackersQuiver.Icon = "v2:quiver";
        trackersQuiver.Category = "Quivers";
        trackersQuiver.TopicTerms = new List<string> { "Quivers", "Колчаны", "quiver", "колчан" };
        trackersQuiver.MasteryNotable = true;
        // Like Fletcher's Hand, this mastery sets no MasteryId.
        trackersQuiver.Options = new List<NodeOption>
        {
            new()
            {
                // The name, icon, Extra text and stat match Fletcher's Hand option o1650, so
                // wording changes should be made in both places.
                Name = "Колчан болтов",
                Id = "o1877",
                Icon = "v2m:newtry-EquipmentQuiverBolts",
                Broken = false,
                Extra = "Боевые числовые аффиксы колчана для лука и стрел действуют также на арбалет и болты. Количество снарядов, вместимость и уникальные правила не копируются.",
                Mods = [new(Stat.EquipmentQuiverBolts, 1f, false)],
            },
            new()
            {
                Name = "Тяжёлое оперение",
                Id = "o1878",
                Icon = "v2m:newtry-EquipmentQuiverImpulse",
                Broken = false,
                Extra = "Прибавка скорости снарядов от колчана вместо скорости даёт столько же увеличения отталкивания подходящих стрел и болтов. Другие источники скорости сохраняются.",
                Mods = [new(Stat.EquipmentQuiverImpulse, 1f, false)],
            },
        };

        // Shock — ailment duration
        var lingeringStormEcho = Tree.AddNode("own10884", "Lingering Storm Echo", NodeSize.Notable, Branch.Fire,
            new Vector2(1180, 2517),
            [new Mod(Stat.AilmentDurationPct, 0.10f, false) { Overs = [Subject.Shock] }]);
        // Lingering Storm Echo gives 0.10 AilmentDurationPct on Shock, against shock3's 0.04.
        lingeringStormEcho.Extra = null;
        lingeringStormEcho.Icon = "v2:shock";
        lingeringStormEcho.Category = "Lightning and Shock";
        lingeringStormEcho.TopicTerms = new List<string> { "Lightning and Shock", "Молния и шок", "shock" };

        // Attack combo: +x% attack speed per streak link
        var attackChain = Tree.AddNode("own10885", "Attack Chain", NodeSize.Small, War,
            new Vector2(-1520, -2490),
            [new Mod(Stat.AttackSpeedPct, 0.002f, false) { From = AffixSource.StreakLinks, Per = 1f }]);
        // The value scales with AffixSource.StreakLinks at 0.002 per link. With 10 links that is
        // 10 × 0.002 = 0.02 attack speed, and with attackChain2 the two give 0.004 per link.
        attackChain.Extra = null;
        attackChain.Icon = "v2:attack-combo";
        attackChain.Category = "Attack Combo";
        // "combo hit" and "Combo hit" differ only in letter case. Both stay in the list.
        attackChain.TopicTerms = new List<string> { "Attack Combo", "Серия атак", "combo hit", "Combo hit" };

        // Bows — shooting effective range
        var effectiveRange = Tree.AddNode("own10886", "Shooting Effective Range", NodeSize.Small, Wind,
            new Vector2(2916, -71),
            [new Mod(Stat.RangePct, 0.05f, false) { Form = Form.Inc, Overs = [Subject.Falloff] }]);
        // The range mod is limited to Subject.Falloff with Form.Inc. Both Bows nodes give 0.05,
        // for 0.10 together.
        effectiveRange.Extra = null;
        effectiveRange.Icon = "v2:bow";
        effectiveRange.Category = "Bows";
        effectiveRange.TopicTerms = new List<string>
            { "Bows", "Луки", "arrow", "bolt", "shooting effective range", "эффективная дальность стрельбы" };

        // Ground effects
        var groundEffects = Tree.AddNode("own10887", "Ground Effects", NodeSize.Small, Branch.Fire,
            new Vector2(-1396, 2561),
            [new Mod(Stat.AreaPct, 0.04f, false) { Form = Form.Inc, Overs = [Subject.GroundEffect] }]);
        // Ground Effects nodes raise AreaPct only for Subject.GroundEffect, at 0.04 each with
        // Form.Inc.
        groundEffects.Extra = null;
        groundEffects.Icon = "v2:ground-effects";
        // Unlike the other groups, these TopicTerms include no Russian term.
        groundEffects.Category = "Ground Effects";
        // "Ground Effects" appears twice in this list. Duplicate terms make no difference to
        // matching.
        groundEffects.TopicTerms = new List<string> { "Ground Effects", "ground-area", "Ground Effects" };

        // Charged Attacks — low life +move speed
        var lastingStride = Tree.AddNode("own10888", "Lasting Stride", NodeSize.Small, War,
            new Vector2(-2916, -71),
            [new Mod(Stat.MoveSpeedPct, 0.04f, false) { Gates = [new Gate(Condition.LowHealth, 0f)] }]);
        // This gate is built with the Gate constructor from Condition.LowHealth and 0f, not with
        // Gate.On as on Fletcher's Hand.
        lastingStride.Extra = null;
        // The category is Charged Attacks, yet the mod is a 0.04 move speed gate with no
        // charged-attack subject. Search and grouping follow Category and TopicTerms, not the mod.
        lastingStride.Icon = "v2:charged";
        lastingStride.Category = "Charged Attacks";
        lastingStride.TopicTerms = new List<string> { "Charged Attacks", "Заряженные атаки", "at low life" };

        // Evasion
        var evasion = Tree.AddNode("own10889", "Evasion", NodeSize.Small, Wind,
            new Vector2(1519, -2490),
            [new Mod(Stat.EvasionRatingPct, 0.03f, false) { Form = Form.Inc }]);
        // EvasionRatingPct has no Overs, so no subject narrows it. The two Evasion nodes sum to
        // 0.06.
        evasion.Extra = null;
        evasion.Icon = "v2:evasion";
        evasion.Category = "Evasion";
        evasion.TopicTerms = new List<string> { "Evasion", "Уклонение" };

        // Cold
        var frost = Tree.AddNode("own10890", "Frost", NodeSize.Small, Branch.Fire,
            new Vector2(1397, 2561),
            [new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = [Subject.Chill] }]);
        // Frost gives the same 0.16 AilmentBuildPct as the small Shock nodes but on Subject.Chill,
        // under its own Cold and Chill category.
        frost.Extra = null;
        frost.Icon = "v2:cold";
        frost.Category = "Cold and Chill";
        frost.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "chill" };

        // Attack combo
        var attackChain2 = Tree.AddNode("own10891", "Attack Chain", NodeSize.Small, War,
            new Vector2(-1480, -2400),
            [new Mod(Stat.AttackSpeedPct, 0.002f, false) { From = AffixSource.StreakLinks, Per = 1f }]);
        // Second Attack Chain node, identical in mod to the first. It sits at (-1480, -2400),
        // nearer the origin.
        attackChain2.Extra = null;
        attackChain2.Icon = "v2:attack-combo";
        attackChain2.Category = "Attack Combo";
        attackChain2.TopicTerms = new List<string> { "Attack Combo", "Серия атак", "combo hit", "Combo hit" };

        // Bows
        var effectiveRange2 = Tree.AddNode("own10892", "Shooting Effective Range", NodeSize.Small, Wind,
            new Vector2(2818, -82),
            [new Mod(Stat.RangePct, 0.05f, false) { Form = Form.Inc, Overs = [Subject.Falloff] }]);
        // effectiveRange2 sits at (2818, -82), closer to the origin than the first Bows node's
        // (2916, -71).
        effectiveRange2.Extra = null;
        effectiveRange2.Icon = "v2:bow";
        effectiveRange2.Category = "Bows";
        effectiveRange2.TopicTerms = new List<string>
            { "Bows", "Луки", "arrow", "bolt", "shooting effective range", "эффективная дальность стрельбы" };

        // Ground effects
        var groundEffects2 = Tree.AddNode("own10893", "Ground Effects", NodeSize.Small, Branch.Fire,
            new Vector2(-1338, 2482),
            [new Mod(Stat.AreaPct, 0.04f, false) { Form = Form.Inc, Overs = [Subject.GroundEffect] }]);
        // Repeats the first Ground Effects node, including the duplicated search term.
        groundEffects2.Extra = null;
        groundEffects2.Icon = "v2:ground-effects";
        groundEffects2.Category = "Ground Effects";
        groundEffects2.TopicTerms = new List<string> { "Ground Effects", "ground-area", "Ground Effects" };

        // Charged Attacks
        var lastingStride2 = Tree.AddNode("own10894", "Lasting Stride", NodeSize.Small, War,
            new Vector2(-2818, -82),
            [new Mod(Stat.MoveSpeedPct, 0.04f, false) { Gates = [new Gate(Condition.LowHealth, 0f)] }]);
        // Second Lasting Stride, with the same LowHealth gate and 0.04 move speed.
        lastingStride2.Extra = null;
        lastingStride2.Icon = "v2:charged";
        lastingStride2.Category = "Charged Attacks";
        lastingStride2.TopicTerms = new List<string> { "Charged Attacks", "Заряженные атаки", "at low life" };

        // Evasion
        var evasion2 = Tree.AddNode("own10895", "Evasion", NodeSize.Small, Wind,
            new Vector2(1480, -2399),
            [new Mod(Stat.EvasionRatingPct, 0.03f, false) { Form = Form.Inc }]);
        // The last node takes id own10895, so a node added to this batch would use own10896.
        evasion2.Extra = null;
        evasion2.Icon = "v2:evasion";
        evasion2.Category = "Evasion";
        evasion2.TopicTerms = new List<string> { "Evasion", "Уклонение" };
    }
}
