using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Registers one batch of passive tree nodes, each as AddNode followed by property
        /// assignments on the returned node. Every node sets Extra, Icon, Category and TopicTerms
        /// explicitly, and several nodes carry Tags or mastery options on top. The order of AddNode
        /// calls is the order nodes are added, so moving a block changes registration order but not
        /// any node's own data.
        /// </summary>
        private static void Nodes88()
        {
            // Small nodes come in repeating groups of five: Spores, Armour, Spears, Sneak Attack
            // and Spirit Resistance. Each group sits at a slightly shifted position, and the
            // Toil/Stubborn pairs mirror each other on the x axis, as with 3530,1126 here and
            // -3530,1126 for Spirit Resistance. Editing one coordinate without its mirror breaks
            // that symmetry.
            Node node = Tree.AddNode("own13018", "Spores", NodeSize.Small, Branch.Toil, new Vector2(3530f, 1126f),
                new List<Mod> { new Mod(Stat.Limit, 1f, false) { Overs = new[] { Subject.Spore } } });
            node.Extra = null;
            node.Icon = "v2:spores";
            node.Category = "Spores";
            node.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };

            // This overload takes a plain (Stat, value) tuple array instead of a Mod list, and is
            // used where a node needs no Form, Overs or Gates. Here 0.06f applies to ArmorPct with
            // no subject restriction.
            node = Tree.AddNode("own13019", "Armour and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-2740f, 2494f),
                new[] { (Stat.ArmorPct, 0.06f) });
            node.Extra = null;
            node.Icon = "v2:armour";
            node.Category = "Armour";
            node.TopicTerms = new List<string> { "Armour", "Броня" };

            node = Tree.AddNode("own13020", "Spears", NodeSize.Small, Branch.Flower, new Vector2(790f, -3620f),
                new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.02f, false) { Overs = new[] { Subject.Spears } } });
            node.Extra = null;
            node.Icon = "v2:weapon-spears";
            node.Category = "Spears";
            node.TopicTerms = new List<string> { "Spears", "Копья", "spear", "with spears" };

            node = Tree.AddNode("own13021", "Sneak Attack", NodeSize.Small, Branch.Toil, new Vector2(2740f, 2494f),
                new[] { (Stat.BackstabPct, 0.12f) });
            node.Extra = null;
            node.Icon = "v2:stealth";
            node.Category = "Stealth";
            node.TopicTerms = new List<string> { "Stealth", "Скрытность" };

            // Form.Flat is set explicitly on resistance mods. A value of 0.03f on ResistancePct,
            // scoped to Subject.Spirit, is the small-node step; the notable at own13042 gives
            // 0.075f, which is 2.5 times that step.
            node = Tree.AddNode("own13022", "Spirit Resistance", NodeSize.Small, Branch.Stubborn, new Vector2(-3530f, 1126f),
                new List<Mod> { new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new[] { Subject.Spirit } } });
            node.Extra = null;
            node.Icon = "v2:spirit-defence";
            node.Category = "Damage Resistances";
            node.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "spirit" };

            node = Tree.AddNode("own13023", "Spores", NodeSize.Small, Branch.Toil, new Vector2(3421f, 1096f),
                new List<Mod> { new Mod(Stat.Limit, 1f, false) { Overs = new[] { Subject.Spore } } });
            node.Extra = null;
            node.Icon = "v2:spores";
            node.Category = "Spores";
            node.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };

            node = Tree.AddNode("own13024", "Armour and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-2660f, 2415f),
                new[] { (Stat.ArmorPct, 0.06f) });
            node.Extra = null;
            node.Icon = "v2:armour";
            node.Category = "Armour";
            node.TopicTerms = new List<string> { "Armour", "Броня" };

            node = Tree.AddNode("own13025", "Spears", NodeSize.Small, Branch.Flower, new Vector2(761f, -3511f),
                new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.02f, false) { Overs = new[] { Subject.Spears } } });
            node.Extra = null;
            node.Icon = "v2:weapon-spears";
            node.Category = "Spears";
            node.TopicTerms = new List<string> { "Spears", "Копья", "spear", "with spears" };

            node = Tree.AddNode("own13026", "Sneak Attack", NodeSize.Small, Branch.Toil, new Vector2(2660f, 2415f),
                new[] { (Stat.BackstabPct, 0.12f) });
            node.Extra = null;
            node.Icon = "v2:stealth";
            node.Category = "Stealth";
            node.TopicTerms = new List<string> { "Stealth", "Скрытность" };

            node = Tree.AddNode("own13027", "Spirit Resistance", NodeSize.Small, Branch.Stubborn, new Vector2(-3421f, 1096f),
                new List<Mod> { new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new[] { Subject.Spirit } } });
            node.Extra = null;
            node.Icon = "v2:spirit-defence";
            node.Category = "Damage Resistances";
            node.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "spirit" };

            node = Tree.AddNode("own13028", "Spores", NodeSize.Small, Branch.Toil, new Vector2(3561f, 1019f),
                new List<Mod> { new Mod(Stat.Limit, 1f, false) { Overs = new[] { Subject.Spore } } });
            node.Extra = null;
            node.Icon = "v2:spores";
            node.Category = "Spores";
            node.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };

            node = Tree.AddNode("own13029", "Armour and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-2663f, 2574f),
                new[] { (Stat.ArmorPct, 0.06f) });
            node.Extra = null;
            node.Icon = "v2:armour";
            node.Category = "Armour";
            node.TopicTerms = new List<string> { "Armour", "Броня" };

            node = Tree.AddNode("own13030", "Spears", NodeSize.Small, Branch.Flower, new Vector2(898f, -3593f),
                new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.02f, false) { Overs = new[] { Subject.Spears } } });
            node.Extra = null;
            node.Icon = "v2:weapon-spears";
            node.Category = "Spears";
            node.TopicTerms = new List<string> { "Spears", "Копья", "spear", "with spears" };

            node = Tree.AddNode("own13031", "Sneak Attack", NodeSize.Small, Branch.Toil, new Vector2(2663f, 2574f),
                new[] { (Stat.BackstabPct, 0.12f) });
            node.Extra = null;
            node.Icon = "v2:stealth";
            node.Category = "Stealth";
            node.TopicTerms = new List<string> { "Stealth", "Скрытность" };

            node = Tree.AddNode("own13032", "Spirit Resistance", NodeSize.Small, Branch.Stubborn, new Vector2(-3561f, 1019f),
                new List<Mod> { new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new[] { Subject.Spirit } } });
            node.Extra = null;
            node.Icon = "v2:spirit-defence";
            node.Category = "Damage Resistances";
            node.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "spirit" };

            node = Tree.AddNode("own13033", "Spores", NodeSize.Small, Branch.Toil, new Vector2(3455f, 996f),
                new List<Mod> { new Mod(Stat.Limit, 1f, false) { Overs = new[] { Subject.Spore } } });
            node.Extra = null;
            node.Icon = "v2:spores";
            node.Category = "Spores";
            node.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };

            node = Tree.AddNode("own13034", "Armour and Rune Shield", NodeSize.Small, Branch.Steel, new Vector2(-2590f, 2494f),
                new[] { (Stat.ArmorPct, 0.06f) });
            node.Extra = null;
            node.Icon = "v2:armour";
            node.Category = "Armour";
            node.TopicTerms = new List<string> { "Armour", "Броня" };

            node = Tree.AddNode("own13035", "Spears", NodeSize.Small, Branch.Flower, new Vector2(865f, -3490f),
                new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.02f, false) { Overs = new[] { Subject.Spears } } });
            node.Extra = null;
            node.Icon = "v2:weapon-spears";
            node.Category = "Spears";
            node.TopicTerms = new List<string> { "Spears", "Копья", "spear", "with spears" };

            node = Tree.AddNode("own13036", "Sneak Attack", NodeSize.Small, Branch.Toil, new Vector2(2590f, 2494f),
                new[] { (Stat.BackstabPct, 0.12f) });
            node.Extra = null;
            node.Icon = "v2:stealth";
            node.Category = "Stealth";
            node.TopicTerms = new List<string> { "Stealth", "Скрытность" };

            node = Tree.AddNode("own13037", "Spirit Resistance", NodeSize.Small, Branch.Stubborn, new Vector2(-3455f, 996f),
                new List<Mod> { new Mod(Stat.ResistancePct, 0.03f, false) { Form = Form.Flat, Overs = new[] { Subject.Spirit } } });
            node.Extra = null;
            node.Icon = "v2:spirit-defence";
            node.Category = "Damage Resistances";
            node.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "spirit" };

            // This is a mastery notable. MasteryNotable, MasteryId and Options are set together,
            // and Options lists the alternatives offered for this node. Its base bonus doubles the
            // small Spores node, with Limit 2f against 1f, under the same Subject.Spore scope.
            node = Tree.AddNode("own13038", "Swamp Garden", NodeSize.Notable, Branch.Toil, new Vector2(3495f, 1065f),
                new List<Mod> { new Mod(Stat.Limit, 2f, false) { Overs = new[] { Subject.Spore } } });
            node.Extra = null;
            node.Icon = "v2:spores";
            node.Category = "Spores";
            node.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };
            node.MasteryNotable = true;
            // The mastery id groups options under a topic key. Nodes in this file use both
            // "newtry-" and "plan-" prefixes, and the key is kept exactly as written because other
            // code may look it up.
            node.MasteryId = "cat:pov:newtry-spores";
            node.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // Option ids such as o1986 are distinct across this file, with gaps at o1991
                    // and o1772–o1773 coming from another range. Reusing an id would make two
                    // options indistinguishable to anything that keys on Id.
                    Name = "Засеять ударом", Id = "o1986",
                    Icon = "v2m:newtry-SporeOnImpact", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.SporeOnImpact, 1f, false) { Form = Form.Flat } }
                },
                new NodeOption
                {
                    Name = "Лопнуть по цепи", Id = "o1987",
                    Icon = "v2m:newtry-SporeRelay", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.SporeRelay, 1f, false) { Form = Form.Flat } }
                },
            };

            // Two ArmorPct mods stack here. The first is an unconditional 0.15f, and the second
            // adds 0.1f only when both FromEquipped and ItemHelmet subjects apply. Both entries
            // stay as separate Mods so the scoped part keeps its own Overs.
            node = Tree.AddNode("own13039", "Old Guard's Helm", NodeSize.Notable, Branch.Steel, new Vector2(-2670f, 2494f),
                new List<Mod>
                {
                    new Mod(Stat.ArmorPct, 0.15f, false),
                    new Mod(Stat.ArmorPct, 0.1f, false) { Overs = new[] { Subject.FromEquipped, Subject.ItemHelmet } },
                });
            node.Extra = null;
            node.Icon = "v2:armour";
            node.Category = "Armour";
            node.TopicTerms = new List<string> { "Armour", "Броня", "from equipped", "от надетого", "helmet", "шлем" };

            // Both mods use Form.Inc and are scoped to Spears. CostPct is negative, so -0.1f
            // lowers cost rather than raising it.
            node = Tree.AddNode("own13040", "Tracker's Grip", NodeSize.Notable, Branch.Flower, new Vector2(825f, -3559f),
                new List<Mod>
                {
                    new Mod(Stat.AttackSpeedPct, 0.05f, false) { Form = Form.Inc, Overs = new[] { Subject.Spears } },
                    new Mod(Stat.CostPct, -0.1f, false) { Form = Form.Inc, Overs = new[] { Subject.Spears } },
                });
            node.Extra = null;
            node.Icon = "v2:weapon-spears";
            node.Category = "Spears";
            // Tags mix Russian and English labels. Only some nodes in this file set Tags, and
            // nodes without them leave the property as AddNode created it.
            node.Tags = new List<string> { "Копья", "Spears", "Скорость и расход стамины" };
            node.TopicTerms = new List<string> { "Spears", "Копья", "spear", "with spears" };

            // Form.Inc is set on both mods. The crit bonus applies only against Subject.VsSneak,
            // while the backstab bonus is unscoped.
            node = Tree.AddNode("own13041", "Unseen Hunter's Fang", NodeSize.Notable, Branch.Toil, new Vector2(2670f, 2494f),
                new List<Mod>
                {
                    new Mod(Stat.BackstabPct, 0.3f, false) { Form = Form.Inc },
                    new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc, Overs = new[] { Subject.VsSneak } },
                });
            node.Extra = null;
            node.Icon = "v2:stealth";
            node.Category = "Stealth";
            node.Tags = new List<string> { "backstab" };
            node.TopicTerms = new List<string> { "Stealth", "Скрытность", "on an unaware target" };
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:newtry-backstab";
            node.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // This option's Extra text describes its effect to the player in place of a
                    // numeric mod. The mod itself is a 1f flag on ConcealedKill.
                    Name = "Не раскрыть замысел", Id = "o1988",
                    Icon = "v2m:newtry-ConcealedKill", Broken = false,
                    Extra = "Убийство врага, который вас не заметил, не раскрывает вашу скрытность соседним врагам звуком этого удара. Другие способы обнаружения сохраняются.",
                    Mods = new List<Mod> { new Mod(Stat.ConcealedKill, 1f, false) }
                },
                new NodeOption
                {
                    Name = "Скрыться в движении", Id = "o1989",
                    Icon = "v2m:newtry-StealthDodge", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.StealthDodge, 1f, false) }
                },
            };

            // The base value is 0.075f, which is 2.5 times the 0.03f of the small Spirit
            // Resistance node.
            node = Tree.AddNode("own13042", "Ward Against the Dead", NodeSize.Notable, Branch.Stubborn, new Vector2(-3495f, 1065f),
                new List<Mod> { new Mod(Stat.ResistancePct, 0.075f, false) { Form = Form.Flat, Overs = new[] { Subject.Spirit } } });
            node.Extra = null;
            node.Icon = "v2:spirit-defence";
            node.Category = "Damage Resistances";
            node.TopicTerms = new List<string> { "Damage Resistances", "Сопротивления урону", "spirit" };
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:plan-resists";
            node.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // The two options under this mastery differ in shape. One is a single
                    // MasteryResists1 flag, while the other is a pair of gated ResistancePct mods.
                    Name = "Residual Resistance", Id = "o1772",
                    Icon = "v2m:plan-resists-m-3e1374b3", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.MasteryResists1, 1f, false) }
                },
                new NodeOption
                {
                    Name = "Runic Ward", Id = "o1773",
                    Icon = "v2m:plan-resists-m-b6381079", Broken = false, Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.ResistancePct, 0.1125f, false) { Form = Form.Flat, Gates = new[] { new Gate(Condition.FullShield, 0f) } },
                        new Mod(Stat.ResistancePct, -0.1125f, true) { Gates = new[] { new Gate(Condition.EmptyShield, 0f) } },
                    }
                },
            };

            // This node and own13048 share identical stats, but only this one sets Tags, so the
            // two differ in what tag-based lookups find.
            node = Tree.AddNode("own13043", "Health Regeneration", NodeSize.Small, Branch.Toil, new Vector2(3213f, 1807f),
                new[] { (Stat.HealthRegenPct, 0.06f) });
            node.Extra = null;
            node.Icon = "v2:night";
            node.Category = "Night";
            node.Tags = new List<string> { "Исцеление ночью", "health" };
            node.TopicTerms = new List<string> { "Night", "Ночь" };

            node = Tree.AddNode("own13044", "Pets", NodeSize.Small, Branch.Stubborn, new Vector2(-3172f, 1879f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.Pet } } });
            node.Extra = null;
            node.Icon = "v2:pets";
            node.Category = "Pets";
            node.TopicTerms = new List<string> { "Pets", "Питомцы", "pet", "for pets", "для питомцев" };

            node = Tree.AddNode("own13045", "Parry and Buckler", NodeSize.Small, Branch.Flesh, new Vector2(41f, -3686f),
                new[] { (Stat.StaggerRecoveryPct, 0.04f) });
            node.Extra = null;
            node.Icon = "v2:parry";
            node.Category = "Parrying";
            node.TopicTerms = new List<string> { "Parrying", "Парирование" };

            node = Tree.AddNode("own13046", "Projectile Paths", NodeSize.Small, Branch.Toil, new Vector2(3172f, 1879f),
                new[] { (Stat.ProjectileSpeedPct, 0.04f) });
            node.Extra = null;
            node.Icon = "v2:projectiles";
            node.Category = "Projectiles";
            node.TopicTerms = new List<string> { "Projectiles", "Снаряды" };

            node = Tree.AddNode("own13047", "Wet Resistance", NodeSize.Small, Branch.Steel, new Vector2(-3213f, 1807f),
                new List<Mod> { new Mod(Stat.WetResistPct, 0.06f, false) { Form = Form.Flat } });
            node.Extra = null;
            node.Icon = "v2:wet-defence";
            node.Category = "Wet Resistance";
            node.TopicTerms = new List<string> { "Wet Resistance", "Сопротивление влажности" };

            node = Tree.AddNode("own13048", "Health Regeneration", NodeSize.Small, Branch.Toil, new Vector2(3143f, 1718f),
                new[] { (Stat.HealthRegenPct, 0.06f) });
            node.Extra = null;
            node.Icon = "v2:night";
            node.Category = "Night";
            node.TopicTerms = new List<string> { "Night", "Ночь" };

            node = Tree.AddNode("own13049", "Pets", NodeSize.Small, Branch.Stubborn, new Vector2(-3059f, 1863f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.Pet } } });
            node.Extra = null;
            node.Icon = "v2:pets";
            node.Category = "Pets";
            node.TopicTerms = new List<string> { "Pets", "Питомцы", "pet", "for pets", "для питомцев" };

            node = Tree.AddNode("own13050", "Parry and Buckler", NodeSize.Small, Branch.Flesh, new Vector2(84f, -3581f),
                new[] { (Stat.StaggerRecoveryPct, 0.04f) });
            node.Extra = null;
            node.Icon = "v2:parry";
            node.Category = "Parrying";
            node.TopicTerms = new List<string> { "Parrying", "Парирование" };

            node = Tree.AddNode("own13051", "Projectile Paths", NodeSize.Small, Branch.Toil, new Vector2(3059f, 1863f),
                new[] { (Stat.ProjectileSpeedPct, 0.04f) });
            node.Extra = null;
            node.Icon = "v2:projectiles";
            node.Category = "Projectiles";
            node.TopicTerms = new List<string> { "Projectiles", "Снаряды" };

            node = Tree.AddNode("own13052", "Wet Resistance", NodeSize.Small, Branch.Steel, new Vector2(-3143f, 1718f),
                new List<Mod> { new Mod(Stat.WetResistPct, 0.06f, false) { Form = Form.Flat } });
            node.Extra = null;
            node.Icon = "v2:wet-defence";
            node.Category = "Wet Resistance";
            node.TopicTerms = new List<string> { "Wet Resistance", "Сопротивление влажности" };

            // The 0.3f regeneration applies only under the Night gate, while the small Night nodes
            // give an ungated 0.06f.
            node = Tree.AddNode("own13053", "Rest Beneath the Moon", NodeSize.Notable, Branch.Toil, new Vector2(3235f, 1673f),
                new List<Mod> { new Mod(Stat.HealthRegenPct, 0.3f, false) { Gates = new[] { new Gate(Condition.Night, 0f) } } });
            node.Extra = null;
            node.Icon = "v2:night";
            node.Category = "Night";
            node.Tags = new List<string> { "Исцеление ночью", "health" };
            node.TopicTerms = new List<string> { "Night", "Ночь", "at night" };

            node = Tree.AddNode("own13054", "Faithful Beast's Fang", NodeSize.Notable, Branch.Stubborn, new Vector2(-3066f, 1965f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.2f, false) { Form = Form.Inc, Overs = new[] { Subject.Pet } } });
            node.Extra = null;
            node.Icon = "v2:pets";
            node.Category = "Pets";
            node.TopicTerms = new List<string> { "Pets", "Питомцы", "pet", "for pets", "для питомцев" };

            node = Tree.AddNode("own13055", "Recovered Stance", NodeSize.Notable, Branch.Flesh, new Vector2(169f, -3638f),
                new[] { (Stat.StaggerRecoveryPct, 0.1f) });
            node.Extra = null;
            node.Icon = "v2:parry";
            node.Category = "Parrying";
            node.TopicTerms = new List<string> { "Parrying", "Парирование" };
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:plan-parry";
            node.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // This option triggers on Parry through Gate.On with a 0f value and
                    // Subject.None, instead of using a Condition gate like the other gated mods in
                    // this file.
                    Name = "Готовый ответ", Id = "o1990",
                    Icon = "v2m:plan-parry-m-d91c6907", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.ChargeNextAttack, 1f, false) { Gates = new[] { Gate.On(Trigger.Parry, 0f, Subject.None) } } }
                },
                new NodeOption
                {
                    Name = "Quick Riposte", Id = "o1992",
                    Icon = "v2m:newtry-ParryRecoverPct", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.ParryRecoverPct, 0.15f, false) { Form = Form.Flat } }
                },
                new NodeOption
                {
                    Name = "Stunning Answer", Id = "o1993",
                    Icon = "v2m:newtry-ParryStunArea", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.ParryStunArea, 1f, false) { Form = Form.Flat } }
                },
                new NodeOption
                {
                    Name = "Barbed Riposte", Id = "o1994",
                    Icon = "v2m:newtry-Thorns", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.Thorns, 1.5f, true) { Overs = new[] { Subject.ParryResponse } } }
                },
                new NodeOption
                {
                    Name = "Projectile Reflection", Id = "o1995",
                    Icon = "v2m:newtry-ParryReflectProjectile", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.ParryReflectProjectile, 1f, false) { Form = Form.Flat } }
                },
                new NodeOption
                {
                    Name = "◇ Свободный вариант 1", Id = "o1996",
                    Icon = null, Broken = false,
                    Extra = "Резерв темы. Игрового эффекта пока нет.",
                    Mods = new List<Mod> { new Mod(Stat.MasterySlot, 1f, false) { Form = Form.Flat } }
                },
            };

            // This notable carries three base mods. Speed and projectile-scoped damage use
            // Form.Inc, while the bounce is a flat +1 count, so the bounce value is a whole number
            // and not a fraction.
            node = Tree.AddNode("own13056", "Path Through Stones", NodeSize.Notable, Branch.Toil, new Vector2(3066f, 1965f),
                new List<Mod>
                {
                    new Mod(Stat.ProjectileSpeedPct, 0.1f, false) { Form = Form.Inc },
                    new Mod(Stat.DamagePct, 0.15f, false) { Form = Form.Inc, Overs = new[] { Subject.Projectile } },
                    new Mod(Stat.ProjectileBounce, 1f, false) { Form = Form.Flat },
                });
            node.Extra = null;
            node.Icon = "v2:projectiles";
            node.Category = "Projectiles";
            node.TopicTerms = new List<string> { "Projectiles", "Снаряды", "projectile", "with projectiles" };
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:newtry-projectile-routes";
            node.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // The three route options are 1f flags with no Form set, unlike the flat
                    // reserve slots that follow them in the same list.
                    Name = "Цепь через боевые цели", Id = "o2116",
                    Icon = "v2m:n-relay", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.ProjectileChainCreated, 1f, false) }
                },
                new NodeOption
                {
                    Name = "Обратная траектория", Id = "o2117",
                    Icon = "v2m:n-return", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.ProjectileReturn, 1f, false) }
                },
                new NodeOption
                {
                    Name = "От стены к цели", Id = "o2118",
                    Icon = "v2m:newtry-ProjectileWallChain", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.ProjectileWallChain, 1f, false) }
                },
                new NodeOption
                {
                    Name = "◇ Свободный вариант 1", Id = "o2119",
                    Icon = null, Broken = false,
                    Extra = "Резерв темы. Игрового эффекта пока нет.",
                    Mods = new List<Mod> { new Mod(Stat.MasterySlot, 1f, false) { Form = Form.Flat } }
                },
                new NodeOption
                {
                    Name = "◇ Свободный вариант 2", Id = "o2120",
                    Icon = null, Broken = false,
                    Extra = "Резерв темы. Игрового эффекта пока нет.",
                    Mods = new List<Mod> { new Mod(Stat.MasterySlot, 1f, false) { Form = Form.Flat } }
                },
            };

            // This node repeats the Wet Resistance pattern at 2.5 times the small step, 0.15f
            // against 0.06f, and it has no mastery options.
            node = Tree.AddNode("own13057", "Rainwatch Cloak", NodeSize.Notable, Branch.Steel, new Vector2(-3235f, 1673f),
                new List<Mod> { new Mod(Stat.WetResistPct, 0.15f, false) { Form = Form.Flat } });
            node.Extra = null;
            node.Icon = "v2:wet-defence";
            node.Category = "Wet Resistance";
            node.TopicTerms = new List<string> { "Wet Resistance", "Сопротивление влажности" };
        }
    }
}
