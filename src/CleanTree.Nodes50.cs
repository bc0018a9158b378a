/*
 * Registers forty passive-tree nodes, ids own11470 through own11509, through Tree.AddNode, then
 * sets display and search fields on each node it returns. Most positions come in pairs that differ
 * only in the sign of x. So Charged Attacks nodes face Axes nodes, Bleeding faces Spears, and the
 * Food Eitr and Recovery Rhythm groups face Stamina nodes. Each group of Medium or Small nodes
 * sits near one Big or Notable node whose matching mod value is 2.5 times theirs. Sixteen nodes
 * are unnamed placeholders with no mod list, and three Big nodes also get an Options list.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Each node is built inside its own brace block, so the local n can be declared again for
        /// the next node. The value AddNode returns is the only handle kept, and its fields are set
        /// right after creation.
        /// </summary>
        static void Nodes50()
        {
            { var n = Tree.AddNode("own11470", "Charged Attacks", NodeSize.Medium, Branch.Toil, new Vector2(-390f, -1690f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.32f) { Overs = new[] { Subject.ChargedAttack, Subject.Staggering } } });
                // Three Charged Attacks nodes (own11470, own11476, own11482) carry the same 0.32
                // AilmentBuildPct mod, with Overs ChargedAttack and Staggering. They lie around
                // Stored Fury at (-210, -1860).
                n.Extra = null; n.Icon = "v2:charged"; n.Category = "Charged Attacks";
                // TopicTerms holds the category name in English and Russian plus phrase fragments
                // and "stagger". The same list is repeated verbatim on every Charged Attacks node
                // and on Stored Fury.
                n.TopicTerms = new List<string> { "Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks", "stagger" };
            }
            { var n = Tree.AddNode("own11471", "", NodeSize.Small, Branch.Toil, new Vector2(1659f, 507f));
                // Unnamed placeholder: AddNode gets no mod list, Icon is null and Category is
                // empty. In this file every placeholder with positive x is on Branch.Toil and its
                // mirror with negative x is on Branch.Steel. For example, own11471 sits at (1659,
                // 507) and own11475 at (-1659, 507).
                n.Extra = null; n.Icon = null; n.Category = ""; }
            { var n = Tree.AddNode("own11472", "", NodeSize.Small, Branch.Steel, new Vector2(-1269f, 1183f));
                n.Extra = null; n.Icon = null; n.Category = ""; }
            { var n = Tree.AddNode("own11473", "Axes", NodeSize.Medium, Branch.Toil, new Vector2(390f, -1690f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Axes } } });
                // Axes nodes give 0.08 DamagePct as Form.Inc with Overs Axes. The three of them,
                // at x = 390, 220 and 70, mirror the Charged Attacks nodes at x = -390, -220 and
                // -70.
                n.Extra = null; n.Icon = "v2:weapon-axes"; n.Category = "Axes";
                // Tags holds a Russian label for axes, the English name and a Russian heading for
                // damage and stamina cost. The other two Axes nodes set TopicTerms but no Tags.
                n.Tags = new List<string> { "Топоры", "Axes", "Урон и расход стамины" };
                n.TopicTerms = new List<string> { "Axes", "Топоры", "axe", "with axes" };
            }
            { var n = Tree.AddNode("own11474", "", NodeSize.Small, Branch.Toil, new Vector2(1269f, 1183f));
                n.Extra = null; n.Icon = null; n.Category = ""; }
            { var n = Tree.AddNode("own11475", "", NodeSize.Small, Branch.Steel, new Vector2(-1659f, 507f));
                n.Extra = null; n.Icon = null; n.Category = ""; }
            { var n = Tree.AddNode("own11476", "Charged Attacks", NodeSize.Medium, Branch.Toil, new Vector2(-220f, -1750f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.32f) { Overs = new[] { Subject.ChargedAttack, Subject.Staggering } } });
                // Same mod as own11470. At (-220, -1750) this is the Charged Attacks node nearest
                // Stored Fury, 110 units away in y.
                n.Extra = null; n.Icon = "v2:charged"; n.Category = "Charged Attacks";
                n.TopicTerms = new List<string> { "Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks", "stagger" };
            }
            { var n = Tree.AddNode("own11477", "", NodeSize.Small, Branch.Toil, new Vector2(1626f, 684f));
                // Small placeholders own11477 at (1626, 684) and own11481 at (-1626, 684) form
                // another Toil/Steel mirror pair.
                n.Extra = null; n.Icon = null; n.Category = ""; }
            { var n = Tree.AddNode("own11478", "", NodeSize.Small, Branch.Steel, new Vector2(-1406f, 1066f));
                n.Extra = null; n.Icon = null; n.Category = ""; }
            { var n = Tree.AddNode("own11479", "Axes", NodeSize.Medium, Branch.Toil, new Vector2(220f, -1750f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Axes } } });
                // Mirror of own11476 at x = 220. Raider's Axe sits at (210, -1860), 110 units
                // further along y.
                n.Extra = null; n.Icon = "v2:weapon-axes"; n.Category = "Axes";
                n.TopicTerms = new List<string> { "Axes", "Топоры", "axe", "with axes" };
            }
            { var n = Tree.AddNode("own11480", "", NodeSize.Small, Branch.Toil, new Vector2(1406f, 1066f));
                n.Extra = null; n.Icon = null; n.Category = ""; }
            { var n = Tree.AddNode("own11481", "", NodeSize.Small, Branch.Steel, new Vector2(-1626f, 684f));
                n.Extra = null; n.Icon = null; n.Category = ""; }
            { var n = Tree.AddNode("own11482", "Charged Attacks", NodeSize.Medium, Branch.Toil, new Vector2(-70f, -1690f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.32f) { Overs = new[] { Subject.ChargedAttack, Subject.Staggering } } });
                // Third Charged Attacks node, at x = -70. Together with the three Axes nodes, this
                // gives six Medium nodes whose x values mirror exactly.
                n.Extra = null; n.Icon = "v2:charged"; n.Category = "Charged Attacks";
                n.TopicTerms = new List<string> { "Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks", "stagger" };
            }
            { var n = Tree.AddNode("own11483", "", NodeSize.Small, Branch.Toil, new Vector2(1499f, 784f));
                // own11483 at (1499, 784) pairs with own11487 at (-1499, 784), and own11484 at
                // (-1429, 906) pairs with own11486 at (1429, 906). The pairs are interleaved in
                // call order rather than added one after the other.
                n.Extra = null; n.Icon = null; n.Category = ""; }
            { var n = Tree.AddNode("own11484", "", NodeSize.Small, Branch.Steel, new Vector2(-1429f, 906f));
                n.Extra = null; n.Icon = null; n.Category = ""; }
            { var n = Tree.AddNode("own11485", "Axes", NodeSize.Medium, Branch.Toil, new Vector2(70f, -1690f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Axes } } });
                n.Extra = null; n.Icon = "v2:weapon-axes"; n.Category = "Axes";
                n.TopicTerms = new List<string> { "Axes", "Топоры", "axe", "with axes" };
            }
            { var n = Tree.AddNode("own11486", "", NodeSize.Small, Branch.Toil, new Vector2(1429f, 906f));
                n.Extra = null; n.Icon = null; n.Category = ""; }
            { var n = Tree.AddNode("own11487", "", NodeSize.Small, Branch.Steel, new Vector2(-1499f, 784f));
                n.Extra = null; n.Icon = null; n.Category = ""; }
            { var n = Tree.AddNode("own11488", "Stored Fury", NodeSize.Big, Branch.Toil, new Vector2(-210f, -1860f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.8f) { Form = Form.Inc, Overs = new[] { Subject.ChargedAttack, Subject.Staggering } },
                new Mod(Stat.DamagePct, 0.3f) { Form = Form.Inc, Overs = new[] { Subject.ChargedAttack } } });
                // Stored Fury stacks two Form.Inc mods. The first is 0.8 AilmentBuildPct on
                // ChargedAttack and Staggering, 2.5 times one Charged Attacks node (0.32 × 2.5 =
                // 0.8). The second is 0.3 DamagePct with ChargedAttack as its only Overs entry.
                n.Extra = null; n.Icon = "v2:charged"; n.Category = "Charged Attacks";
                n.TopicTerms = new List<string> { "Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks", "stagger" };
            }
            { var n = Tree.AddNode("own11489", "", NodeSize.Notable, Branch.Toil, new Vector2(1716f, 748f));
                // own11489, own11490, own11492 and own11493 are the only placeholders created with
                // NodeSize.Notable instead of Small, and they still receive no mods.
                n.Extra = null; n.Icon = null; n.Category = ""; }
            { var n = Tree.AddNode("own11490", "", NodeSize.Notable, Branch.Steel, new Vector2(-1506f, 1112f));
                n.Extra = null; n.Icon = null; n.Category = ""; }
            { var n = Tree.AddNode("own11491", "Raider's Axe", NodeSize.Big, Branch.Toil, new Vector2(210f, -1860f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.2f) { Form = Form.Inc, Overs = new[] { Subject.Axes } },
                new Mod(Stat.CostPct, -0.1f) { Form = Form.Inc, Overs = new[] { Subject.Axes } } });
                // Raider's Axe gives 0.2 DamagePct, 2.5 times an Axes node's 0.08. Its CostPct mod
                // is a negative Form.Inc value, -0.1, and both mods have Overs Axes.
                n.Extra = null; n.Icon = "v2:weapon-axes"; n.Category = "Axes";
                n.TopicTerms = new List<string> { "Axes", "Топоры", "axe", "with axes" };
                // MasteryNotable and MasteryId are set only on the three nodes in this file that
                // also get an Options list. Each MasteryId is the "cat:pov:plan-" prefix followed
                // by the topic.
                n.MasteryNotable = true; n.MasteryId = "cat:pov:plan-axes";
                // Options lists choices attached to this node, each with its own Id, Icon and
                // Mods, and Broken is false on every option here. "Метнуть топор" (throw axe)
                // grants WeaponThrow 1 as Form.Flat on Axes. Its Extra text says the alternate
                // attack throws the axe as a projectile that drops at the end of its flight, and
                // that return comes from the throwing-weapon mastery. Bloodied Charge gives 1.5
                // AilmentBuildPct as Form.Inc with Overs Axes, Bleeding and ChargedAttack.
                n.Options = new List<NodeOption> {
                    new NodeOption { Name = "Метнуть топор", Id = "o2453", Icon = "v2m:newtry-WeaponThrow-Axes", Broken = false,
                        Extra = "Альтернативная атака бросает топор как снаряд. В конце полёта он падает на землю. Возврат доступен в мастерстве метательного оружия.",
                        Mods = new List<Mod> { new Mod(Stat.WeaponThrow, 1f) { Form = Form.Flat, Overs = new[] { Subject.Axes } } } },
                    new NodeOption { Name = "Bloodied Charge", Id = "o2454", Icon = "v2m:newtry-BloodiedCharge", Broken = false, Extra = null,
                        Mods = new List<Mod> { new Mod(Stat.AilmentBuildPct, 1.5f) { Form = Form.Inc, Overs = new[] { Subject.Axes, Subject.Bleeding, Subject.ChargedAttack } } } }
                };
            }
            { var n = Tree.AddNode("own11492", "", NodeSize.Notable, Branch.Toil, new Vector2(1506f, 1112f));
                n.Extra = null; n.Icon = null; n.Category = ""; }
            { var n = Tree.AddNode("own11493", "", NodeSize.Notable, Branch.Steel, new Vector2(-1716f, 748f));
                n.Extra = null; n.Icon = null; n.Category = ""; }
            { var n = Tree.AddNode("own11494", "Bleeding", NodeSize.Medium, Branch.Toil, new Vector2(-650f, -1270f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsBleeding } } });
                // Bleeding nodes give 0.08 DamagePct with Overs VsBleeding rather than Bleeding.
                // This matches the "against bleeding enemies" topic term.
                n.Extra = null; n.Icon = "v2:bleed"; n.Category = "Bleeding";
                n.TopicTerms = new List<string> { "Bleeding", "Кровотечение", "against bleeding enemies" };
            }
            { var n = Tree.AddNode("own11495", "Food Eitr", NodeSize.Medium, Branch.Steel, new Vector2(1425f, 72f),
                new List<Mod> { new Mod(Stat.FoodPowerPct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.OfEitr } } });
                // Food Eitr raises FoodPowerPct by 0.08 with Overs OfEitr, and its Tags and
                // TopicTerms each hold only "Food".
                n.Extra = null; n.Icon = "v2:food"; n.Category = "Food"; n.Tags = new List<string> { "Food" }; n.TopicTerms = new List<string> { "Food" };
            }
            { var n = Tree.AddNode("own11496", "Recovery Rhythm", NodeSize.Small, Branch.Steel, new Vector2(-775f, 1198f),
                new List<Mod> { new Mod(Stat.HealthRegenTickRatePct, 0.06f) { Form = Form.Inc } });
                // Recovery Rhythm gives 0.06 HealthRegenTickRatePct with no Overs list. Living
                // Pulse at (-836, 1291) gives 0.15, 2.5 times as much.
                n.Extra = null; n.Icon = "v2:health"; n.Category = "Health"; n.TopicTerms = new List<string> { "Health", "Здоровье" };
            }
            { var n = Tree.AddNode("own11497", "Spears", NodeSize.Medium, Branch.Toil, new Vector2(650f, -1270f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.Spears, Subject.Ailment } } });
                // Spears nodes give 0.16 AilmentBuildPct with Overs Spears and Ailment together.
                n.Extra = null; n.Icon = "v2:weapon-spears"; n.Category = "Spears";
                n.TopicTerms = new List<string> { "Spears", "Копья", "spear", "with spears", "ailment", "недуг" };
            }
            { var n = Tree.AddNode("own11498", "Stamina Recovery", NodeSize.Small, Branch.Toil, new Vector2(775f, 1198f),
                new List<Mod> { new Mod(Stat.StaminaRegenPct, 0.04f) { Form = Form.Inc } });
                // Stamina Recovery appears twice with the same 0.04 StaminaRegenPct mod. One is on
                // Toil at (775, 1198) and the other on Steel at (-1425, 72), each near a different
                // Notable giving 0.1.
                n.Extra = null; n.Icon = "v2:stamina"; n.Category = "Stamina";
                // Tags mixes English and Russian words for stamina and regeneration, and all four
                // stamina nodes here carry the identical list.
                n.Tags = new List<string> { "stamina", "regeneration", "выносливость", "восстановление" };
                n.TopicTerms = new List<string> { "Stamina", "Стамина" };
            }
            { var n = Tree.AddNode("own11499", "Stamina Recovery", NodeSize.Small, Branch.Steel, new Vector2(-1425f, 72f),
                new List<Mod> { new Mod(Stat.StaminaRegenPct, 0.04f) { Form = Form.Inc } });
                n.Extra = null; n.Icon = "v2:stamina"; n.Category = "Stamina";
                n.Tags = new List<string> { "stamina", "regeneration", "выносливость", "восстановление" };
                n.TopicTerms = new List<string> { "Stamina", "Стамина" };
            }
            { var n = Tree.AddNode("own11500", "Blood Trail Hunt", NodeSize.Big, Branch.Toil, new Vector2(-700f, -1370f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.2f) { Form = Form.Inc, Overs = new[] { Subject.VsBleeding } } });
                // Blood Trail Hunt gives 0.2 DamagePct with Overs VsBleeding, 2.5 times a Bleeding
                // node's 0.08.
                n.Extra = null; n.Icon = "v2:bleed"; n.Category = "Bleeding";
                n.TopicTerms = new List<string> { "Bleeding", "Кровотечение", "against bleeding enemies" };
                n.MasteryNotable = true; n.MasteryId = "cat:pov:plan-bleed";
                // Five options. Two carry only a MasteryBleed1 or MasteryBleed2 value of 1 with no
                // Form. Unclosing Wound grants BleedWhileMoving 1 as Form.Flat. Its Extra says
                // bleeding on an enemy stops decaying while the enemy moves, knockback included,
                // resumes decaying once it stops, and is not applied by this effect itself. Blood
                // Burst adds 0.5 BleedBurstPct. "Кровь в движении" (blood in motion) adds 0.5
                // AilmentDamagePct with Overs Bleeding and VsMoving.
                n.Options = new List<NodeOption> {
                    new NodeOption { Name = "Пересадка раны", Id = "o1955", Icon = "v2m:plan-bleed-m-57288206", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.MasteryBleed1, 1f) } },
                    new NodeOption { Name = "Рана к земле", Id = "o1956", Icon = "v2m:plan-bleed-m-78fedad8", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.MasteryBleed2, 1f) } },
                    new NodeOption { Name = "Unclosing Wound", Id = "o1957", Icon = "v2m:newtry-BleedWhileMoving", Broken = false,
                        Extra = "Кровотечение на враге не затухает, пока он движется — самостоятельно или от внешнего воздействия, включая отталкивание. Когда цель останавливается, затухание возобновляется. Эффект сам не накладывает кровотечение.",
                        Mods = new List<Mod> { new Mod(Stat.BleedWhileMoving, 1f) { Form = Form.Flat } } },
                    new NodeOption { Name = "Blood Burst", Id = "o1958", Icon = "v2m:newtry-BleedBurstPct", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.BleedBurstPct, 0.5f) { Form = Form.Inc } } },
                    new NodeOption { Name = "Кровь в движении", Id = "o1959", Icon = "v2m:newtry-bleed-moving", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AilmentDamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Bleeding, Subject.VsMoving } } } }
                };
            }
            { var n = Tree.AddNode("own11501", "Feast Beneath Runes", NodeSize.Big, Branch.Steel, new Vector2(1536f, 79f),
                new List<Mod> { new Mod(Stat.FoodPowerPct, 0.2f) { Form = Form.Inc, Overs = new[] { Subject.OfEitr } },
                new Mod(Stat.ShieldFlat, 1.25f) { From = AffixSource.FoodEitr, Per = 50f },
                new Mod(Stat.DamagePct, 0.025f) { Form = Form.Inc, Overs = new[] { Subject.Elemental }, From = AffixSource.FoodEitr, Per = 15f } });
                // Feast Beneath Runes adds two mods to its 0.2 FoodPowerPct, each with From =
                // AffixSource.FoodEitr and a Per step. They give 1.25 ShieldFlat per 50 and 0.025
                // elemental DamagePct per 15. If Per counts units of the FoodEitr source, 150
                // would give 3 × 1.25 = 3.75 shield and 10 × 0.025 = 0.25 damage.
                n.Extra = null; n.Icon = "v2:food"; n.Category = "Food"; n.Tags = new List<string> { "Food" }; n.TopicTerms = new List<string> { "Food" };
                n.MasteryNotable = true; n.MasteryId = "cat:pov:plan-fed";
                // Undying Meal grants FoodNoDecay 1, and "Иная пища" (other food) grants
                // MasteryFed2 1. Neither sets Form, Overs or Extra.
                n.Options = new List<NodeOption> {
                    new NodeOption { Name = "Undying Meal", Id = "o2612", Icon = "v2m:plan-fed-m-6f449c12", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.FoodNoDecay, 1f) } },
                    new NodeOption { Name = "Иная пища", Id = "o2613", Icon = "v2m:plan-fed-m-0758cc10", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.MasteryFed2, 1f) } }
                };
            }
            { var n = Tree.AddNode("own11502", "Living Pulse", NodeSize.Notable, Branch.Steel, new Vector2(-836f, 1291f),
                new List<Mod> { new Mod(Stat.HealthRegenTickRatePct, 0.15f) { Form = Form.Inc } });
                // Living Pulse is the Notable beside the two Recovery Rhythm nodes, giving 0.15
                // against their 0.06 each.
                n.Extra = null; n.Icon = "v2:health"; n.Category = "Health"; n.TopicTerms = new List<string> { "Health", "Здоровье" };
            }
            { var n = Tree.AddNode("own11503", "Hunter's Tooth", NodeSize.Big, Branch.Toil, new Vector2(700f, -1370f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.4f) { Form = Form.Inc, Overs = new[] { Subject.Spears, Subject.Ailment } } });
                // Hunter's Tooth gives 0.4, which is 2.5 × 0.16, with the same Overs as the Spears
                // nodes. Like Stored Fury, it sets no Options or MasteryId.
                n.Extra = null; n.Icon = "v2:weapon-spears"; n.Category = "Spears";
                n.TopicTerms = new List<string> { "Spears", "Копья", "spear", "with spears", "ailment", "недуг" };
            }
            { var n = Tree.AddNode("own11504", "Fresh Wind", NodeSize.Notable, Branch.Toil, new Vector2(836f, 1291f),
                new List<Mod> { new Mod(Stat.StaminaRegenPct, 0.1f) { Form = Form.Inc } });
                // Fresh Wind (Toil, at 836, 1291) and Steady Breath (Steel, at -1536, 79) carry
                // the same 0.1 StaminaRegenPct mod on opposite branches.
                n.Extra = null; n.Icon = "v2:stamina"; n.Category = "Stamina";
                n.Tags = new List<string> { "stamina", "regeneration", "выносливость", "восстановление" };
                n.TopicTerms = new List<string> { "Stamina", "Стамина" };
            }
            { var n = Tree.AddNode("own11505", "Steady Breath", NodeSize.Notable, Branch.Steel, new Vector2(-1536f, 79f),
                new List<Mod> { new Mod(Stat.StaminaRegenPct, 0.1f) { Form = Form.Inc } });
                n.Extra = null; n.Icon = "v2:stamina"; n.Category = "Stamina";
                n.Tags = new List<string> { "stamina", "regeneration", "выносливость", "восстановление" };
                n.TopicTerms = new List<string> { "Stamina", "Стамина" };
            }
            { var n = Tree.AddNode("own11506", "Bleeding", NodeSize.Medium, Branch.Toil, new Vector2(-620f, -1440f),
                new List<Mod> { new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsBleeding } } });
                // Second Bleeding node, with the same 0.08 mod as own11494. With Blood Trail Hunt
                // at (-700, -1370), it completes the Bleeding group.
                n.Extra = null; n.Icon = "v2:bleed"; n.Category = "Bleeding";
                n.TopicTerms = new List<string> { "Bleeding", "Кровотечение", "against bleeding enemies" };
            }
            { var n = Tree.AddNode("own11507", "Food Eitr", NodeSize.Medium, Branch.Steel, new Vector2(1557f, 183f),
                new List<Mod> { new Mod(Stat.FoodPowerPct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.OfEitr } } });
                // Second Food Eitr node, at (1557, 183), about 106 units from Feast Beneath Runes
                // at (1536, 79).
                n.Extra = null; n.Icon = "v2:food"; n.Category = "Food"; n.Tags = new List<string> { "Food" }; n.TopicTerms = new List<string> { "Food" };
            }
            { var n = Tree.AddNode("own11508", "Recovery Rhythm", NodeSize.Small, Branch.Steel, new Vector2(-937f, 1257f),
                new List<Mod> { new Mod(Stat.HealthRegenTickRatePct, 0.06f) { Form = Form.Inc } });
                // Second Recovery Rhythm node, at (-937, 1257). Unlike own11496, no node mirrors
                // it at positive x.
                n.Extra = null; n.Icon = "v2:health"; n.Category = "Health"; n.TopicTerms = new List<string> { "Health", "Здоровье" };
            }
            { var n = Tree.AddNode("own11509", "Spears", NodeSize.Medium, Branch.Toil, new Vector2(620f, -1440f),
                new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.Spears, Subject.Ailment } } });
                // Last node of the batch: the second Spears node, mirroring own11506 at x = -620.
                n.Extra = null; n.Icon = "v2:weapon-spears"; n.Category = "Spears";
                n.TopicTerms = new List<string> { "Spears", "Копья", "spear", "with spears", "ailment", "недуг" };
            }
        }
    }
}
