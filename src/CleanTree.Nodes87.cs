/*
 * Registers forty passive-tree nodes, ids own12978 through own13017, by calling Tree.AddNode once
 * per node and then setting display, search and mastery properties on the Node it returns. The
 * calls run in eight groups of five, each ordered Bone, Steel, Flesh, Bone, Steel and each group
 * all Small or all Notable. Within a group the first Bone node mirrors the last Steel node, and
 * the second Steel node mirrors the fourth Bone node: x is negated and y is equal. Flesh nodes sit
 * apart, at x between 1030 and 1250 and y between -4150 and -3720.
 */
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Keeps no state of its own. Each local only holds the Node returned by AddNode long
        /// enough to assign its properties, and no local is read after its own block, so reordering
        /// whole blocks changes only the order in which nodes reach Tree.AddNode.
        /// </summary>
        private static void Nodes87()
        {
            // Small Bone node at (3959, 842), mirrored by node five at (-3959, 842). The Mod-list
            // overload of AddNode is used because this Mod needs Form and Overs set through an
            // object initializer. The tuple overload used further down can only pass a Stat and an
            // amount.
            Node one = Tree.AddNode("own12978", "Knives", NodeSize.Small, Branch.Bone, new UnityEngine.Vector2(3959f, 842f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f, false){ Form = Form.Inc, Overs = new[] { Subject.Knives } }
            });
            // Every node in this method assigns Extra explicitly, and all of them set it to null.
            // Descriptive text appears only on one NodeOption, under Serpent's Cut.
            one.Extra = null;
            one.Icon = "v2:weapon-knives";
            one.Category = "Knives";
            // Search phrases for the node: the category name, its Russian form, then lower-case
            // phrases matching the mod's qualifiers, here knife and with knives for
            // Subject.Knives. Nodes whose mods add subjects or sources add matching phrases, as
            // later blocks show.
            one.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Knives",
                "Ножи",
                "knife",
                "with knives"
            };
            // Steel counterpart of node four, at (-2709, 3008). The Mod sets Overs to Subject.Area
            // but leaves Form unset, so it keeps whatever default the Mod constructor gives.
            Node two = Tree.AddNode("own12979", "Area of Effect", NodeSize.Small, Branch.Steel, new UnityEngine.Vector2(-2709f, 3008f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.BuffDurationPct, 0.06f, false){ Overs = new[] { Subject.Area } }
            });
            two.Extra = null;
            two.Icon = "v2:area";
            two.Category = "Area";
            two.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Area",
                "Область действия",
                "area"
            };
            // Unnamed Flesh node. Together with an empty (Stat, float) array, the empty name gives
            // it no stats and no label. Icon and Category are null and TopicTerms is never
            // assigned, so nothing is added for search on this node.
            Node three = Tree.AddNode("own12980", "", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(1250f, -3850f), new (Stat, float)[0]);
            three.Extra = null;
            three.Icon = null;
            three.Category = null;
            // Bone node mirroring node two at x 2709. Its single crit-chance Mod carries two
            // Overs, Projectile and VsFar, and TopicTerms lists one phrase for each of them.
            Node four = Tree.AddNode("own12981", "Critical Strikes", NodeSize.Small, Branch.Bone, new UnityEngine.Vector2(2709f, 3008f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false){ Form = Form.Inc, Overs = new[] { Subject.Projectile, Subject.VsFar } }
            });
            four.Extra = null;
            four.Icon = "v2:crit";
            four.Category = "Critical Strikes";
            four.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Critical Strikes",
                "Критические удары",
                "projectile",
                "with projectiles",
                "against distant enemies"
            };
            // Steel node mirroring node one. It raises companion maximum health by 0.03 in Inc
            // form, and TopicTerms adds both the English and Russian companion phrasing.
            Node five = Tree.AddNode("own12982", "Companion", NodeSize.Small, Branch.Steel, new UnityEngine.Vector2(-3959f, 842f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.MaxHealthPct, 0.03f, false){ Form = Form.Inc, Overs = new[] { Subject.Companion } }
            });
            five.Extra = null;
            five.Icon = "v2:companions";
            five.Category = "Companions";
            five.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Companions",
                "Компаньоны",
                "companion",
                "for your companion",
                "для вашего компаньона"
            };
            // First notable group: Short Edge sits at (4053, 920), just outside node one. Its
            // first Mod leaves Form unset. Its second Mod has a negative amount, -0.1 on CostPct,
            // the opposite sign from the bonuses around it, and both Mods apply only over Knives.
            Node six = Tree.AddNode("own12983", "Short Edge", NodeSize.Notable, Branch.Bone, new UnityEngine.Vector2(4053f, 920f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.DamagePct, 0.2f, false){ Overs = new[] { Subject.Knives } },
                new Mod(Stat.CostPct, -0.1f, false){ Form = Form.Inc, Overs = new[] { Subject.Knives } }
            });
            six.Extra = null;
            six.Icon = "v2:weapon-knives";
            six.Category = "Knives";
            six.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Knives",
                "Ножи",
                "knife",
                "with knives"
            };
            // Notable Steel node mirroring Horizon's Point. The second Mod has no Overs and is
            // instead tied to a source: From names the maximum-health source and Per is 100,
            // pairing the 0.025 area amount with steps of 100 of that source. TopicTerms adds
            // maximum health to match.
            Node seven = Tree.AddNode("own12984", "Reach of Living Strength", NodeSize.Notable, Branch.Steel, new UnityEngine.Vector2(-2823f, 3050f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.BuffDurationPct, 0.15f, false){ Overs = new[] { Subject.Area } },
                new Mod(Stat.AreaPct, 0.025f, false){ From = AffixSource.MaxHealth, Per = 100f }
            });
            seven.Extra = null;
            seven.Icon = "v2:area";
            seven.Category = "Area";
            seven.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Area",
                "Область действия",
                "area",
                "maximum health"
            };
            // MasteryNotable, MasteryId and Options are set together here. The id's plan-area part
            // also appears in each option's icon (v2m:plan-area-m-...), which links the options to
            // this mastery.
            seven.MasteryNotable = true;
            seven.MasteryId = "cat:pov:plan-area";
            seven.Options = new System.Collections.Generic.List<NodeOption>
            {
                new NodeOption
                {
                    // Each option needs its own Id, and the two here are consecutive, o1621 and
                    // o1622. Both hold one Mod of amount 1 on different stats, MasteryArea1 and
                    // MasteryArea2, so the options differ in which stat they grant, not in amount.
                    Name = "Corridor",
                    Id = "o1621",
                    Icon = "v2m:plan-area-m-23507065",
                    Broken = false,
                    Extra = null,
                    Mods = new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.MasteryArea1, 1f, false)
                    }
                },
                new NodeOption
                {
                    Name = "Twin Edges",
                    Id = "o1622",
                    Icon = "v2m:plan-area-m-c036a903",
                    Broken = false,
                    Extra = null,
                    Mods = new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.MasteryArea2, 1f, false)
                    }
                }
            };
            // Unnamed Flesh notable with the same empty pattern as node three: an empty name, no
            // stats, null Icon and Category, and no TopicTerms.
            Node eight = Tree.AddNode("own12985", "", NodeSize.Notable, Branch.Flesh, new UnityEngine.Vector2(1230f, -3970f), new (Stat, float)[0]);
            eight.Extra = null;
            eight.Icon = null;
            eight.Category = null;
            // Notable counterpart of small node four, with the same Projectile and VsFar Overs.
            // Crit chance rises from the small node's 0.12 to 0.3 and stays in Inc form, and a
            // crit damage Mod is added in Flat form.
            Node nine = Tree.AddNode("own12986", "Horizon's Point", NodeSize.Notable, Branch.Bone, new UnityEngine.Vector2(2823f, 3050f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.CritChance, 0.3f, false){ Form = Form.Inc, Overs = new[] { Subject.Projectile, Subject.VsFar } },
                new Mod(Stat.CritDamagePct, 0.15f, false){ Form = Form.Flat, Overs = new[] { Subject.Projectile, Subject.VsFar } }
            });
            nine.Extra = null;
            nine.Icon = "v2:crit";
            nine.Category = "Critical Strikes";
            // Tags is assigned on only four nodes in this method: nine, nineteen, twentyfour and
            // twentynine. Each of them gets the single tag crit.
            nine.Tags = new System.Collections.Generic.List<string>
            {
                "crit"
            };
            nine.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Critical Strikes",
                "Критические удары",
                "projectile",
                "with projectiles",
                "against distant enemies"
            };
            // Companion notable mirroring Short Edge at (-4053, 920). The transfer Mod lists two
            // Overs, Companion and HealthBonuses. TopicTerms therefore gains the health-bonus
            // phrases in both singular and plural, plus their Russian form.
            Node ten = Tree.AddNode("own12987", "Comrade's Life", NodeSize.Notable, Branch.Steel, new UnityEngine.Vector2(-4053f, 920f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.MaxHealthPct, 0.075f, false){ Form = Form.Inc, Overs = new[] { Subject.Companion } },
                new Mod(Stat.ModifierTransferPct, 0.25f, false){ Form = Form.Flat, Overs = new[] { Subject.Companion, Subject.HealthBonuses } }
            });
            ten.Extra = null;
            ten.Icon = "v2:companions";
            ten.Category = "Companions";
            ten.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Companions",
                "Компаньоны",
                "companion",
                "for your companion",
                "для вашего компаньона",
                "maximum health bonus",
                "maximum health bonuses",
                "прибавки к максимальному здоровью"
            };
            // Companion mastery with a single option. Its MasteryId follows the same cat:pov:plan-
            // pattern as Reach of Living Strength.
            ten.MasteryNotable = true;
            ten.MasteryId = "cat:pov:plan-companions";
            ten.Options = new System.Collections.Generic.List<NodeOption>
            {
                new NodeOption
                {
                    // The option Id o1738 is distinct from the area options above. Its Mod grants
                    // MasteryCompanions1 at 1, just as the area options each grant one mastery
                    // stat at 1.
                    Name = "Shield Mark",
                    Id = "o1738",
                    Icon = "v2m:plan-companions-m-0f4e1b7f",
                    Broken = false,
                    Extra = null,
                    Mods = new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.MasteryCompanions1, 1f, false)
                    }
                }
            };
            // Second small group, nodes eleven to fifteen. Its Mods and values repeat the first
            // group's, but each node moves to a new position. Here the Bone knife node sits at
            // (4122, 1040), mirrored by node fifteen.
            Node eleven = Tree.AddNode("own12988", "Knives", NodeSize.Small, Branch.Bone, new UnityEngine.Vector2(4122f, 1040f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f, false){ Form = Form.Inc, Overs = new[] { Subject.Knives } }
            });
            eleven.Extra = null;
            eleven.Icon = "v2:weapon-knives";
            eleven.Category = "Knives";
            eleven.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Knives",
                "Ножи",
                "knife",
                "with knives"
            };
            // Same BuffDurationPct Mod over Area as node two, placed at (-2962, 3050) and mirrored
            // by node fourteen.
            Node twelve = Tree.AddNode("own12989", "Area of Effect", NodeSize.Small, Branch.Steel, new UnityEngine.Vector2(-2962f, 3050f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.BuffDurationPct, 0.06f, false){ Overs = new[] { Subject.Area } }
            });
            twelve.Extra = null;
            twelve.Icon = "v2:area";
            twelve.Category = "Area";
            twelve.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Area",
                "Область действия",
                "area"
            };
            // Third unnamed, statless Flesh node, at (1160, -4090).
            Node thirteen = Tree.AddNode("own12990", "", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(1160f, -4090f), new (Stat, float)[0]);
            thirteen.Extra = null;
            thirteen.Icon = null;
            thirteen.Category = null;
            // Repeats node four's projectile and distant-enemy crit Mod at (2962, 3050).
            Node fourteen = Tree.AddNode("own12991", "Critical Strikes", NodeSize.Small, Branch.Bone, new UnityEngine.Vector2(2962f, 3050f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false){ Form = Form.Inc, Overs = new[] { Subject.Projectile, Subject.VsFar } }
            });
            fourteen.Extra = null;
            fourteen.Icon = "v2:crit";
            fourteen.Category = "Critical Strikes";
            fourteen.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Critical Strikes",
                "Критические удары",
                "projectile",
                "with projectiles",
                "against distant enemies"
            };
            // Repeats node five's 0.03 companion health Mod at (-4122, 1040).
            Node fifteen = Tree.AddNode("own12992", "Companion", NodeSize.Small, Branch.Steel, new UnityEngine.Vector2(-4122f, 1040f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.MaxHealthPct, 0.03f, false){ Form = Form.Inc, Overs = new[] { Subject.Companion } }
            });
            fifteen.Extra = null;
            fifteen.Icon = "v2:companions";
            fifteen.Category = "Companions";
            fifteen.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Companions",
                "Компаньоны",
                "companion",
                "for your companion",
                "для вашего компаньона"
            };
            // Second notable group. Serpent's Cut leaves Form unset on the attack-speed Mod but
            // sets Inc on the ailment-build Mod. That second Mod narrows to Knives plus Poisoning,
            // which is why TopicTerms ends with poisoning.
            Node sixteen = Tree.AddNode("own12993", "Serpent's Cut", NodeSize.Notable, Branch.Bone, new UnityEngine.Vector2(4109f, 1183f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.05f, false){ Overs = new[] { Subject.Knives } },
                new Mod(Stat.AilmentBuildPct, 0.4f, false){ Form = Form.Inc, Overs = new[] { Subject.Knives, Subject.Poisoning } }
            });
            sixteen.Extra = null;
            sixteen.Icon = "v2:weapon-knives";
            sixteen.Category = "Knives";
            sixteen.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Knives",
                "Ножи",
                "knife",
                "with knives",
                "poisoning"
            };
            // Unlike the plan-based masteries, this MasteryId uses a partial-di prefix, and its
            // option icons use the v2m:newtry- prefix rather than a per-mastery plan hash.
            sixteen.MasteryNotable = true;
            sixteen.MasteryId = "cat:pov:partial-di-knives";
            sixteen.Options = new System.Collections.Generic.List<NodeOption>
            {
                new NodeOption
                {
                    // The only option in this method with a non-null Extra. The text explains the
                    // throw behaviour that the single WeaponThrow Mod (Flat, amount 1, over
                    // Knives) grants.
                    Name = "Dagger Throw",
                    Id = "o2095",
                    Icon = "v2m:newtry-KnifeAltThrow",
                    Broken = false,
                    Extra = "Your equipped one-handed knife’s alternative attack becomes a weapon throw (dual knives such as Skoll and Hati are not thrown). The actual knife falls on the ground unless a weapon-return effect brings it back.",
                    Mods = new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.WeaponThrow, 1f, false){ Form = Form.Flat, Overs = new[] { Subject.Knives } }
                    }
                },
                new NodeOption
                {
                    Name = "Behind the Guard",
                    Id = "o2465",
                    Icon = "v2m:newtry-BehindTheGuard",
                    Broken = false,
                    Extra = null,
                    Mods = new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.GuardAttackTeleportBehind, 1f, false){ Form = Form.Flat, Overs = new[] { Subject.Knives, Subject.ChargedAttack } }
                    }
                }
            };
            // Uses the tuple overload, so the 0.1 AreaPct amount carries no Form, Overs or source.
            // Its TopicTerms stop after the two category names, without the lower-case area phrase
            // that the Mod-based area nodes with Subject.Area add.
            Node seventeen = Tree.AddNode("own12994", "Circle on the Plains", NodeSize.Notable, Branch.Steel, new UnityEngine.Vector2(-3079f, 2967f), new (Stat, float)[]
            {
                (Stat.AreaPct, 0.1f)
            });
            seventeen.Extra = null;
            seventeen.Icon = "v2:area";
            seventeen.Category = "Area";
            seventeen.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Area",
                "Область действия"
            };
            // Fourth unnamed Flesh notable, built with the same empty stat array as the others.
            Node eighteen = Tree.AddNode("own12995", "", NodeSize.Notable, Branch.Flesh, new UnityEngine.Vector2(1030f, -4150f), new (Stat, float)[0]);
            eighteen.Extra = null;
            eighteen.Icon = null;
            eighteen.Category = "";
            // Bone notable mirroring Circle on the Plains. Both Mods apply only against low-life
            // enemies: crit chance at 0.3 in Inc form and crit damage at 0.25 in Flat form.
            // TopicTerms therefore carries only that qualifier, with no projectile phrases.
            Node nineteen = Tree.AddNode("own12996", "Swan Song", NodeSize.Notable, Branch.Bone, new UnityEngine.Vector2(3079f, 2967f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.CritChance, 0.3f, false){ Form = Form.Inc, Overs = new[] { Subject.VsLowLife } },
                new Mod(Stat.CritDamagePct, 0.25f, false){ Form = Form.Flat, Overs = new[] { Subject.VsLowLife } }
            });
            nineteen.Extra = null;
            nineteen.Icon = "v2:crit";
            nineteen.Category = "Critical Strikes";
            nineteen.Tags = new System.Collections.Generic.List<string>
            {
                "crit"
            };
            nineteen.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Critical Strikes",
                "Критические удары",
                "against low life enemies"
            };
            nineteen.MasteryNotable = true;
            // Companion notable mirroring Serpent's Cut. The first Mod is negative, -0.0375 on
            // DamageTakenPct. The second grants 10 flat armour to the companion, tied to the
            // Armour source with Per 100, and TopicTerms adds current armour for it.
            Node twenty = Tree.AddNode("own12997", "Comrade's Cuirass", NodeSize.Notable, Branch.Steel, new UnityEngine.Vector2(-4109f, 1183f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.DamageTakenPct, -0.0375f, false){ Form = Form.Inc, Overs = new[] { Subject.Companion } },
                new Mod(Stat.ArmorFlat, 10f, false){ Form = Form.Flat, Overs = new[] { Subject.Companion }, From = AffixSource.Armour, Per = 100f }
            });
            twenty.Extra = null;
            twenty.Icon = "v2:companions";
            twenty.Category = "Companions";
            twenty.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Companions",
                "Компаньоны",
                "companion",
                "for your companion",
                "для вашего компаньона",
                "current armour"
            };
            // Third small group, nodes twenty-one to twenty-five. Here the knife node switches to
            // attack speed at 0.02, against 0.05 on the Light Blade notable in the next group.
            Node twentyone = Tree.AddNode("own12998", "Knives", NodeSize.Small, Branch.Bone, new UnityEngine.Vector2(4046f, 1031f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.02f, false){ Form = Form.Inc, Overs = new[] { Subject.Knives } }
            });
            twentyone.Extra = null;
            twentyone.Icon = "v2:weapon-knives";
            twentyone.Category = "Knives";
            twentyone.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Knives",
                "Ножи",
                "knife",
                "with knives"
            };
            // Tuple-built small area node with 0.04 AreaPct, the small-node amount beside the 0.1
            // of the tuple-built area notables seventeen and twenty-seven.
            Node twentytwo = Tree.AddNode("own12999", "Area of Effect", NodeSize.Small, Branch.Steel, new UnityEngine.Vector2(-2916f, 2989f), new (Stat, float)[]
            {
                (Stat.AreaPct, 0.04f)
            });
            twentytwo.Extra = null;
            twentytwo.Icon = "v2:area";
            twentytwo.Category = "Area";
            twentytwo.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Area",
                "Область действия"
            };
            // First named Flesh node. Restore 8 in Flat form over OfStamina is gated through
            // Gate.On with Trigger.Kill, 0 and Subject.None, and TopicTerms adds on kill to match
            // the gate. The Second Wind notable uses the same gate with 20.
            Node twentythree = Tree.AddNode("own13000", "Stamina", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(1130f, -4020f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.Restore, 8f, false){ Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Kill, 0f, Subject.None) }, Overs = new[] { Subject.OfStamina } }
            });
            twentythree.Extra = null;
            twentythree.Icon = "v2:stamina";
            twentythree.Category = "Stamina";
            twentythree.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Stamina",
                "Стамина",
                "stamina",
                "on kill"
            };
            // Crit chance at 0.12 limited to full-life enemies, the small-node amount set beside
            // the 0.3 on First Scar. This small crit node is the only one that gets the crit tag.
            Node twentyfour = Tree.AddNode("own13001", "Critical Strikes", NodeSize.Small, Branch.Bone, new UnityEngine.Vector2(2916f, 2989f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false){ Form = Form.Inc, Overs = new[] { Subject.VsFullLife } }
            });
            twentyfour.Extra = null;
            twentyfour.Icon = "v2:crit";
            twentyfour.Category = "Critical Strikes";
            twentyfour.Tags = new System.Collections.Generic.List<string>
            {
                "crit"
            };
            twentyfour.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Critical Strikes",
                "Критические удары",
                "against full life enemies"
            };
            // Companion node switching from health to damage: 0.08 DamagePct in Inc form over
            // Companion.
            Node twentyfive = Tree.AddNode("own13002", "Companion", NodeSize.Small, Branch.Steel, new UnityEngine.Vector2(-4046f, 1031f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f, false){ Form = Form.Inc, Overs = new[] { Subject.Companion } }
            });
            twentyfive.Extra = null;
            twentyfive.Icon = "v2:companions";
            twentyfive.Category = "Companions";
            twentyfive.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Companions",
                "Компаньоны",
                "companion",
                "for your companion",
                "для вашего компаньона"
            };
            // Light Blade starts the third notable group and has a single Mod: 0.05 knife attack
            // speed in Inc form, at (3962, 937), mirrored by Shared Fray.
            Node twentysix = Tree.AddNode("own13003", "Light Blade", NodeSize.Notable, Branch.Bone, new UnityEngine.Vector2(3962f, 937f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.05f, false){ Form = Form.Inc, Overs = new[] { Subject.Knives } }
            });
            twentysix.Extra = null;
            twentysix.Icon = "v2:weapon-knives";
            twentysix.Category = "Knives";
            twentysix.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Knives",
                "Ножи",
                "knife",
                "with knives"
            };
            // Tuple-built area notable with 0.1 AreaPct, the same stat and amount as Circle on the
            // Plains, at (-2792, 2963).
            Node twentyseven = Tree.AddNode("own13004", "Caster's Expanse", NodeSize.Notable, Branch.Steel, new UnityEngine.Vector2(-2792f, 2963f), new (Stat, float)[]
            {
                (Stat.AreaPct, 0.1f)
            });
            twentyseven.Extra = null;
            twentyseven.Icon = "v2:area";
            twentyseven.Category = "Area";
            twentyseven.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Area",
                "Область действия"
            };
            // Flesh notable. It repeats the kill-gated stamina restore of the small Stamina nodes,
            // raising the amount from 8 to 20.
            Node twentyeight = Tree.AddNode("own13005", "Second Wind", NodeSize.Notable, Branch.Flesh, new UnityEngine.Vector2(1170f, -3900f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.Restore, 20f, false){ Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Kill, 0f, Subject.None) }, Overs = new[] { Subject.OfStamina } }
            });
            twentyeight.Extra = null;
            twentyeight.Icon = "v2:stamina";
            twentyeight.Category = "Stamina";
            twentyeight.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Stamina",
                "Стамина",
                "stamina",
                "on kill"
            };
            // Full-life counterpart of Swan Song, using the same 0.3 Inc crit chance and 0.25 Flat
            // crit damage but with Overs set to VsFullLife.
            Node twentynine = Tree.AddNode("own13006", "First Scar", NodeSize.Notable, Branch.Bone, new UnityEngine.Vector2(2792f, 2963f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.CritChance, 0.3f, false){ Form = Form.Inc, Overs = new[] { Subject.VsFullLife } },
                new Mod(Stat.CritDamagePct, 0.25f, false){ Form = Form.Flat, Overs = new[] { Subject.VsFullLife } }
            });
            twentynine.Extra = null;
            twentynine.Icon = "v2:crit";
            twentynine.Category = "Critical Strikes";
            twentynine.Tags = new System.Collections.Generic.List<string>
            {
                "crit"
            };
            twentynine.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Critical Strikes",
                "Критические удары",
                "against full life enemies"
            };
            // Damage counterpart of Comrade's Life. Companion damage is 0.2 Inc, and the transfer
            // Mod, also 0.25 Flat, targets DamageBonuses instead of HealthBonuses. TopicTerms
            // carries the matching damage-bonus phrases.
            Node thirty = Tree.AddNode("own13007", "Shared Fray", NodeSize.Notable, Branch.Steel, new UnityEngine.Vector2(-3962f, 937f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.DamagePct, 0.2f, false){ Form = Form.Inc, Overs = new[] { Subject.Companion } },
                new Mod(Stat.ModifierTransferPct, 0.25f, false){ Form = Form.Flat, Overs = new[] { Subject.Companion, Subject.DamageBonuses } }
            });
            thirty.Extra = null;
            thirty.Icon = "v2:companions";
            thirty.Category = "Companions";
            thirty.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Companions",
                "Компаньоны",
                "companion",
                "for your companion",
                "для вашего компаньона",
                "damage bonus",
                "damage bonuses",
                "прибавки к урону"
            };
            // Fourth small group, nodes thirty-one to thirty-five. It repeats the third small
            // group's Mods and amounts, moved to new coordinates: here (3876, 887), mirrored by
            // node thirty-five.
            Node thirtyone = Tree.AddNode("own13008", "Knives", NodeSize.Small, Branch.Bone, new UnityEngine.Vector2(3876f, 887f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.02f, false){ Form = Form.Inc, Overs = new[] { Subject.Knives } }
            });
            thirtyone.Extra = null;
            thirtyone.Icon = "v2:weapon-knives";
            thirtyone.Category = "Knives";
            thirtyone.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Knives",
                "Ножи",
                "knife",
                "with knives"
            };
            // Tuple-built 0.04 area node at (-2706, 2913), mirrored by node thirty-four.
            Node thirtytwo = Tree.AddNode("own13009", "Area of Effect", NodeSize.Small, Branch.Steel, new UnityEngine.Vector2(-2706f, 2913f), new (Stat, float)[]
            {
                (Stat.AreaPct, 0.04f)
            });
            thirtytwo.Extra = null;
            thirtytwo.Icon = "v2:area";
            thirtytwo.Category = "Area";
            thirtytwo.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Area",
                "Область действия"
            };
            // Kill-gated restore of 8 stamina, at (1170, -3800). Its x equals Second Wind's, and
            // only y differs.
            Node thirtythree = Tree.AddNode("own13010", "Stamina", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(1170f, -3800f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.Restore, 8f, false){ Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Kill, 0f, Subject.None) }, Overs = new[] { Subject.OfStamina } }
            });
            thirtythree.Extra = null;
            thirtythree.Icon = "v2:stamina";
            thirtythree.Category = "Stamina";
            thirtythree.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Stamina",
                "Стамина",
                "stamina",
                "on kill"
            };
            // Full-life crit chance at 0.12, the same Mod as node twenty-four but without a Tags
            // assignment.
            Node thirtyfour = Tree.AddNode("own13011", "Critical Strikes", NodeSize.Small, Branch.Bone, new UnityEngine.Vector2(2706f, 2913f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false){ Form = Form.Inc, Overs = new[] { Subject.VsFullLife } }
            });
            thirtyfour.Extra = null;
            thirtyfour.Icon = "v2:crit";
            thirtyfour.Category = "Critical Strikes";
            thirtyfour.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Critical Strikes",
                "Критические удары",
                "against full life enemies"
            };
            // Companion damage at 0.08 Inc, at (-3876, 887).
            Node thirtyfive = Tree.AddNode("own13012", "Companion", NodeSize.Small, Branch.Steel, new UnityEngine.Vector2(-3876f, 887f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f, false){ Form = Form.Inc, Overs = new[] { Subject.Companion } }
            });
            thirtyfive.Extra = null;
            thirtyfive.Icon = "v2:companions";
            thirtyfive.Category = "Companions";
            thirtyfive.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Companions",
                "Компаньоны",
                "companion",
                "for your companion",
                "для вашего компаньона"
            };
            // Final small group, nodes thirty-six to forty. It again repeats the third small
            // group's amounts, at positions slightly inward, such as x 3777 here against 3876 for
            // node thirty-one.
            Node thirtysix = Tree.AddNode("own13013", "Knives", NodeSize.Small, Branch.Bone, new UnityEngine.Vector2(3777f, 899f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.02f, false){ Form = Form.Inc, Overs = new[] { Subject.Knives } }
            });
            thirtysix.Extra = null;
            thirtysix.Icon = "v2:weapon-knives";
            thirtysix.Category = "Knives";
            thirtysix.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Knives",
                "Ножи",
                "knife",
                "with knives"
            };
            // Tuple-built 0.04 area node at (-2667, 2821), mirrored by node thirty-nine.
            Node thirtyseven = Tree.AddNode("own13014", "Area of Effect", NodeSize.Small, Branch.Steel, new UnityEngine.Vector2(-2667f, 2821f), new (Stat, float)[]
            {
                (Stat.AreaPct, 0.04f)
            });
            thirtyseven.Extra = null;
            thirtyseven.Icon = "v2:area";
            thirtyseven.Category = "Area";
            thirtyseven.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Area",
                "Область действия"
            };
            // Last stamina node: the same 8-per-kill gated restore, at (1110, -3720).
            Node thirtyeight = Tree.AddNode("own13015", "Stamina", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(1110f, -3720f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.Restore, 8f, false){ Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Kill, 0f, Subject.None) }, Overs = new[] { Subject.OfStamina } }
            });
            thirtyeight.Extra = null;
            thirtyeight.Icon = "v2:stamina";
            thirtyeight.Category = "Stamina";
            thirtyeight.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Stamina",
                "Стамина",
                "stamina",
                "on kill"
            };
            // Full-life crit chance at 0.12, at (2667, 2821).
            Node thirtynine = Tree.AddNode("own13016", "Critical Strikes", NodeSize.Small, Branch.Bone, new UnityEngine.Vector2(2667f, 2821f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false){ Form = Form.Inc, Overs = new[] { Subject.VsFullLife } }
            });
            thirtynine.Extra = null;
            thirtynine.Icon = "v2:crit";
            thirtynine.Category = "Critical Strikes";
            thirtynine.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Critical Strikes",
                "Критические удары",
                "against full life enemies"
            };
            // Last registration in the method: companion damage at 0.08 Inc, at (-3777, 899),
            // mirroring node thirty-six. Nothing in this method runs after its TopicTerms
            // assignment.
            Node forty = Tree.AddNode("own13017", "Companion", NodeSize.Small, Branch.Steel, new UnityEngine.Vector2(-3777f, 899f), new System.Collections.Generic.List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f, false){ Form = Form.Inc, Overs = new[] { Subject.Companion } }
            });
            forty.Extra = null;
            forty.Icon = "v2:companions";
            forty.Category = "Companions";
            forty.TopicTerms = new System.Collections.Generic.List<string>
            {
                "Companions",
                "Компаньоны",
                "companion",
                "for your companion",
                "для вашего компаньона"
            };
        }
    }
}
