/*
 * Registers a fixed batch of forty passive-tree nodes by calling AddNode once per node and then
 * setting display and search fields on each returned node. Most nodes pass a List of Mod objects
 * whose Form, Gates, Overs and, once, From and Per fields narrow what a stat applies to. Three
 * nodes also become mastery notables carrying a list of selectable NodeOption entries. The only
 * state touched is whatever AddNode records plus the fields set on the returned nodes, so a node's
 * fields are written only after AddNode has returned it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using static PassiveTree.Tree;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Private static part of the partial static CleanTree class. Each local nodeN is used only
        /// to finish configuring the node just added, and the number in each local name plus 12162
        /// gives the key passed to AddNode, so node120 gets own12282 and node159 gets own12321.
        /// Keep that one-step pattern when inserting nodes, or keys and locals stop lining up.
        /// </summary>
        private static void Nodes70()
        {
            // Uses the AddNode overload that takes a single (Stat, float) tuple instead of a List
            // of Mod. Here that is GlancingChance with 0.05f and no Form, Gates or Overs.
            var node120 = AddNode("own12282", "Passing Blow", NodeSize.Notable, Branch.Flesh, new UnityEngine.Vector2(1260, -3270), (Stat.GlancingChance, 0.05f));
            node120.Extra = null;
            node120.Icon = "v2:glancing";
            node120.Category = "Glancing Blows";
            // TopicTerms pair the English category name with a Russian phrase. Some nodes add
            // lower-case search phrases after that pair.
            node120.TopicTerms = new List<string> { "Glancing Blows", "Скользящие удары" };
            // MasteryNotable, MasteryId and Options are set together on only three nodes in this
            // method: this one, node144 and node150. Each of the two options here carries one Mod
            // with value 1 on a different mastery stat.
            node120.MasteryNotable = true;
            node120.MasteryId = "cat:pov:plan-glancing";
            // Each option's Id must differ from the others. Here o1781 and o1782 are the only
            // options attached to the glancing mastery id.
            node120.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Edge of the Block", Id = "o1781", Icon = "v2m:plan-glancing-m-39c63e48", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.MasteryGlancing1, 1, false) } },
                new NodeOption { Name = "Sharp Reply", Id = "o1782", Icon = "v2m:plan-glancing-m-6b890e69", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.MasteryGlancing2, 1, false) } },
            };

            // An Enchanted node whose single CritChance mod is marked Form.Inc and limited by
            // Overs to the Projectile subject. Its TopicTerms add the phrases "projectile" and
            // "with projectiles" alongside the category pair.
            var node121 = AddNode("own12283", "Eye Behind the Fletching", NodeSize.Enchanted, Branch.ToolboxFar, new UnityEngine.Vector2(2202, 2726), new List<Mod> { new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc, Overs = new Subject[1] { Subject.Projectile } } });
            node121.Extra = null;
            node121.Icon = "v2:projectiles";
            node121.Category = "Projectiles";
            node121.TopicTerms = new List<string> { "Projectiles", "Снаряды", "projectile", "with projectiles" };

            // Carries two mods: an unrestricted AreaPct and a DamagePct that Overs limits to the
            // Area subject. Both are marked Form.Inc.
            var node122 = AddNode("own12284", "Far Circles", NodeSize.Enchanted, Branch.Shield, new UnityEngine.Vector2(-3462, 544), new List<Mod> { new Mod(Stat.AreaPct, 0.1f, false) { Form = Form.Inc }, new Mod(Stat.DamagePct, 0.15f, false) { Form = Form.Inc, Overs = new Subject[1] { Subject.Area } } });
            node122.Extra = null;
            node122.Icon = "v2:area";
            node122.Category = "Area";
            node122.TopicTerms = new List<string> { "Area", "Область действия", "area" };

            // One of three nodes named "Charge". This one holds both the AreaPct of 0.08f and the
            // CostPct of -0.08f, and both are restricted to ChargedAttack. node129 has only the
            // first mod and node135 only the second. Positions mirror across the vertical axis
            // with node126: (-1880, -3430) here and (1880, -3430) there.
            var node123 = AddNode("own12285", "Charge", NodeSize.Notable, Branch.Toil, new UnityEngine.Vector2(-1880, -3430), new List<Mod> { new Mod(Stat.AreaPct, 0.08f, false) { Overs = new Subject[1] { Subject.ChargedAttack } }, new Mod(Stat.CostPct, -0.08f, false) { Overs = new Subject[1] { Subject.ChargedAttack } } });
            node123.Extra = null;
            node123.Icon = "v2:charged";
            node123.Category = "Charged Attacks";
            node123.TopicTerms = new List<string> { "Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks" };

            // Overs lists two subjects, Ring and Prefixes. node130 swaps Prefixes for Suffixes at
            // the same 0.03f, and node142 keeps only Ring at 0.08f. Its position (3910, 87)
            // mirrors node128 at (-3910, 87).
            var node124 = AddNode("own12286", "Ring prefixes", NodeSize.Notable, Branch.ToolboxFar, new UnityEngine.Vector2(3910, 87), new List<Mod> { new Mod(Stat.EquipmentAffixEffectPct, 0.03f, false) { Form = Form.Inc, Overs = new Subject[2] { Subject.Ring, Subject.Prefixes } } });
            node124.Extra = null;
            node124.Icon = "v2m:newtry-ring-polished-bands";
            node124.Category = "Rings";
            node124.TopicTerms = new List<string> { "Rings", "Кольца", "ring affixes", "аффиксы колец" };

            // Combines a negative DamageTakenPct of -0.015f and a MaxHealthPct of 0.03f, both
            // limited to Pet. node131 carries only the first mod and node137 only the second. The
            // position (-2030, 3343) mirrors node127 at (2030, 3343).
            var node125 = AddNode("own12287", "Pets", NodeSize.Notable, Branch.Shield, new UnityEngine.Vector2(-2030, 3343), new List<Mod> { new Mod(Stat.DamageTakenPct, -0.015f, false) { Form = Form.Inc, Overs = new Subject[1] { Subject.Pet } }, new Mod(Stat.MaxHealthPct, 0.03f, false) { Form = Form.Inc, Overs = new Subject[1] { Subject.Pet } } });
            node125.Extra = null;
            node125.Icon = "v2:pets";
            node125.Category = "Pets";
            node125.TopicTerms = new List<string> { "Pets", "Питомцы", "pet", "for pets", "для питомцев" };

            // The first mod is gated by Gate.On(Trigger.Parry) and directed at OfStamina. The
            // second cuts CostPct for the Block and Buckler subjects. Its TopicTerms list phrases
            // for both halves. node132 keeps only the stamina half and node138 only the cost half,
            // and each trims its TopicTerms to match.
            var node126 = AddNode("own12288", "Parry and Buckler", NodeSize.Notable, Branch.Toil, new UnityEngine.Vector2(1880, -3430), new List<Mod> { new Mod(Stat.Restore, 6, false) { Form = Form.Flat, Gates = new Gate[1] { Gate.On(Trigger.Parry) }, Overs = new Subject[1] { Subject.OfStamina } }, new Mod(Stat.CostPct, -0.04f, false) { Overs = new Subject[2] { Subject.Block, Subject.Buckler } } });
            node126.Extra = null;
            node126.Icon = "v2:parry";
            node126.Category = "Parrying";
            node126.TopicTerms = new List<string> { "Parrying", "Парирование", "stamina", "on parry", "block", "when blocking", "buckler", "with bucklers" };

            // The AilmentDamagePct mod's Overs lists Poisoning and VsLowLife. AilmentDurationPct
            // lists Poisoning alone and has no Form set. That is why TopicTerms include "against
            // low life enemies".
            var node127 = AddNode("own12289", "Poisoning", NodeSize.Notable, Branch.ToolboxFar, new UnityEngine.Vector2(2030, 3343), new List<Mod> { new Mod(Stat.AilmentDamagePct, 0.04f, false) { Form = Form.Inc, Overs = new Subject[2] { Subject.Poisoning, Subject.VsLowLife } }, new Mod(Stat.AilmentDurationPct, 0.04f, false) { Overs = new Subject[1] { Subject.Poisoning } } });
            node127.Extra = null;
            node127.Icon = "v2:poison";
            node127.Category = "Poison and Poisoning";
            node127.TopicTerms = new List<string> { "Poison and Poisoning", "Яд и отравление", "poisoning", "against low life enemies" };

            // Here CritDamagePct is marked Form.Flat while DamagePct is Form.Inc, and both are
            // restricted to AltAttack. node134 takes only the damage mod and node140 only the crit
            // mod.
            var node128 = AddNode("own12290", "Alternate Attacks", NodeSize.Notable, Branch.Shield, new UnityEngine.Vector2(-3910, 87), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Form = Form.Inc, Overs = new Subject[1] { Subject.AltAttack } }, new Mod(Stat.CritDamagePct, 0.1f, false) { Form = Form.Flat, Overs = new Subject[1] { Subject.AltAttack } } });
            node128.Extra = null;
            node128.Icon = "v2:alternative";
            node128.Category = "Alternative Attacks";
            // Tags is set on node128, node146 and node152 in this method, each with the single
            // entry "alternative". node134 and node140 share the category but leave Tags unset.
            node128.Tags = new List<string> { "alternative" };
            node128.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks" };

            // Same name, branch, category and icon as node123, but only the AreaPct mod, at
            // (-1880, -3350). That is 80 units from node123's y of -3430.
            var node129 = AddNode("own12291", "Charge", NodeSize.Notable, Branch.Toil, new UnityEngine.Vector2(-1880, -3350), new List<Mod> { new Mod(Stat.AreaPct, 0.08f, false) { Overs = new Subject[1] { Subject.ChargedAttack } } });
            node129.Extra = null;
            node129.Icon = "v2:charged";
            node129.Category = "Charged Attacks";
            node129.TopicTerms = new List<string> { "Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks" };

            // Identical to node124 except that Overs uses Suffixes instead of Prefixes. Its
            // position (3841, 47) mirrors node134 at (-3841, 47).
            var node130 = AddNode("own12292", "Ring suffixes", NodeSize.Notable, Branch.ToolboxFar, new UnityEngine.Vector2(3841, 47), new List<Mod> { new Mod(Stat.EquipmentAffixEffectPct, 0.03f, false) { Form = Form.Inc, Overs = new Subject[2] { Subject.Ring, Subject.Suffixes } } });
            node130.Extra = null;
            node130.Icon = "v2m:newtry-ring-polished-bands";
            node130.Category = "Rings";
            node130.TopicTerms = new List<string> { "Rings", "Кольца", "ring affixes", "аффиксы колец" };

            // Carries only the DamageTakenPct half of node125. It sits at (-1961, 3303), mirroring
            // node133 at (1961, 3303).
            var node131 = AddNode("own12293", "Pets", NodeSize.Notable, Branch.Shield, new UnityEngine.Vector2(-1961, 3303), new List<Mod> { new Mod(Stat.DamageTakenPct, -0.015f, false) { Form = Form.Inc, Overs = new Subject[1] { Subject.Pet } } });
            node131.Extra = null;
            node131.Icon = "v2:pets";
            node131.Category = "Pets";
            node131.TopicTerms = new List<string> { "Pets", "Питомцы", "pet", "for pets", "для питомцев" };

            // Only the parry-gated stamina Restore of 6. Accordingly, TopicTerms stop after
            // "stamina" and "on parry", with no block or buckler phrases.
            var node132 = AddNode("own12294", "Parry and Buckler", NodeSize.Notable, Branch.Toil, new UnityEngine.Vector2(1880, -3350), new List<Mod> { new Mod(Stat.Restore, 6, false) { Form = Form.Flat, Gates = new Gate[1] { Gate.On(Trigger.Parry) }, Overs = new Subject[1] { Subject.OfStamina } } });
            node132.Extra = null;
            node132.Icon = "v2:parry";
            node132.Category = "Parrying";
            node132.TopicTerms = new List<string> { "Parrying", "Парирование", "stamina", "on parry" };

            // Only the AilmentDamagePct half of node127, still limited by both Poisoning and
            // VsLowLife. The low-life phrase therefore stays in TopicTerms.
            var node133 = AddNode("own12295", "Poisoning", NodeSize.Notable, Branch.ToolboxFar, new UnityEngine.Vector2(1961, 3303), new List<Mod> { new Mod(Stat.AilmentDamagePct, 0.04f, false) { Form = Form.Inc, Overs = new Subject[2] { Subject.Poisoning, Subject.VsLowLife } } });
            node133.Extra = null;
            node133.Icon = "v2:poison";
            node133.Category = "Poison and Poisoning";
            node133.TopicTerms = new List<string> { "Poison and Poisoning", "Яд и отравление", "poisoning", "against low life enemies" };

            // Only the Form.Inc DamagePct half of node128. This node leaves Tags unset.
            var node134 = AddNode("own12296", "Alternate Attacks", NodeSize.Notable, Branch.Shield, new UnityEngine.Vector2(-3841, 47), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Form = Form.Inc, Overs = new Subject[1] { Subject.AltAttack } } });
            node134.Extra = null;
            node134.Icon = "v2:alternative";
            node134.Category = "Alternative Attacks";
            node134.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks" };

            // Only the CostPct cut of -0.08f for ChargedAttack. Its position (-1810, -3470)
            // mirrors node138 at (1810, -3470).
            var node135 = AddNode("own12297", "Charge", NodeSize.Notable, Branch.Toil, new UnityEngine.Vector2(-1810, -3470), new List<Mod> { new Mod(Stat.CostPct, -0.08f, false) { Overs = new Subject[1] { Subject.ChargedAttack } } });
            node135.Extra = null;
            node135.Icon = "v2:charged";
            node135.Category = "Charged Attacks";
            node135.TopicTerms = new List<string> { "Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks" };

            // Same mod, icon and TopicTerms as node124. The only differences are the key and the
            // position, which is (3910, 167) instead of (3910, 87).
            var node136 = AddNode("own12298", "Ring prefixes", NodeSize.Notable, Branch.ToolboxFar, new UnityEngine.Vector2(3910, 167), new List<Mod> { new Mod(Stat.EquipmentAffixEffectPct, 0.03f, false) { Form = Form.Inc, Overs = new Subject[2] { Subject.Ring, Subject.Prefixes } } });
            node136.Extra = null;
            node136.Icon = "v2m:newtry-ring-polished-bands";
            node136.Category = "Rings";
            node136.TopicTerms = new List<string> { "Rings", "Кольца", "ring affixes", "аффиксы колец" };

            // Only the MaxHealthPct half of node125. It sits at (-2100, 3303), mirroring node139
            // at (2100, 3303).
            var node137 = AddNode("own12299", "Pets", NodeSize.Notable, Branch.Shield, new UnityEngine.Vector2(-2100, 3303), new List<Mod> { new Mod(Stat.MaxHealthPct, 0.03f, false) { Form = Form.Inc, Overs = new Subject[1] { Subject.Pet } } });
            node137.Extra = null;
            node137.Icon = "v2:pets";
            node137.Category = "Pets";
            node137.TopicTerms = new List<string> { "Pets", "Питомцы", "pet", "for pets", "для питомцев" };

            // Only the CostPct cut for Block and Buckler. TopicTerms therefore list the block and
            // buckler phrases but neither "stamina" nor "on parry".
            var node138 = AddNode("own12300", "Parry and Buckler", NodeSize.Notable, Branch.Toil, new UnityEngine.Vector2(1810, -3470), new List<Mod> { new Mod(Stat.CostPct, -0.04f, false) { Overs = new Subject[2] { Subject.Block, Subject.Buckler } } });
            node138.Extra = null;
            node138.Icon = "v2:parry";
            node138.Category = "Parrying";
            node138.TopicTerms = new List<string> { "Parrying", "Парирование", "block", "when blocking", "buckler", "with bucklers" };

            // Only the AilmentDurationPct mod for Poisoning, so TopicTerms drop "against low life
            // enemies".
            var node139 = AddNode("own12301", "Poisoning", NodeSize.Notable, Branch.ToolboxFar, new UnityEngine.Vector2(2100, 3303), new List<Mod> { new Mod(Stat.AilmentDurationPct, 0.04f, false) { Overs = new Subject[1] { Subject.Poisoning } } });
            node139.Extra = null;
            node139.Icon = "v2:poison";
            node139.Category = "Poison and Poisoning";
            node139.TopicTerms = new List<string> { "Poison and Poisoning", "Яд и отравление", "poisoning" };

            // An Enchanted node for charged attacks. It holds an AreaPct of 0.2f and an
            // AilmentBuildPct of 0.8f. The second mod's Overs requires both ChargedAttack and
            // Ailment, which is why "ailment" and its Russian term are appended to TopicTerms.
            var node140 = AddNode("own12302", "Alternate Attacks", NodeSize.Notable, Branch.Shield, new UnityEngine.Vector2(-3910, 167), new List<Mod> { new Mod(Stat.CritDamagePct, 0.1f, false) { Form = Form.Flat, Overs = new Subject[1] { Subject.AltAttack } } });
            node140.Extra = null;
            node140.Icon = "v2:alternative";
            node140.Category = "Alternative Attacks";
            node140.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks" };

            // Two mods, both limited to ChargedAttack. One is a CostPct cut of -0.1f with no Form;
            // the other is a SplashDamagePct of 0.3f marked Form.Flat.
            var node141 = AddNode("own12303", "Circle of the Heavy Blow", NodeSize.Enchanted, Branch.Toil, new UnityEngine.Vector2(-1820, -3300), new List<Mod> { new Mod(Stat.AreaPct, 0.2f, false) { Overs = new Subject[1] { Subject.ChargedAttack } }, new Mod(Stat.AilmentBuildPct, 0.8f, false) { Form = Form.Inc, Overs = new Subject[2] { Subject.ChargedAttack, Subject.Ailment } } });
            node141.Extra = null;
            node141.Icon = "v2:charged";
            node141.Category = "Charged Attacks";
            node141.TopicTerms = new List<string> { "Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks", "ailment", "недуг" };

            // Overs on this mod lists only Ring, with no Prefixes or Suffixes subject, at 0.08f.
            // Its position (3768, 74) mirrors node146 at (-3768, 74).
            var node142 = AddNode("own12304", "Polished Bands", NodeSize.Enchanted, Branch.ToolboxFar, new UnityEngine.Vector2(3768, 74), new List<Mod> { new Mod(Stat.EquipmentAffixEffectPct, 0.08f, false) { Form = Form.Inc, Overs = new Subject[1] { Subject.Ring } } });
            node142.Extra = null;
            node142.Icon = "v2m:newtry-ring-polished-bands";
            node142.Category = "Rings";
            node142.TopicTerms = new List<string> { "Rings", "Кольца", "ring affixes", "аффиксы колец" };

            // Pet DamageTakenPct at -0.0375f, which is 2.5 times the -0.015f on node125 and
            // node131.
            var node143 = AddNode("own12305", "Faithful Beast's Hide", NodeSize.Enchanted, Branch.Shield, new UnityEngine.Vector2(-1948, 3226), new List<Mod> { new Mod(Stat.DamageTakenPct, -0.0375f, false) { Form = Form.Inc, Overs = new Subject[1] { Subject.Pet } } });
            node143.Extra = null;
            node143.Icon = "v2:pets";
            node143.Category = "Pets";
            node143.TopicTerms = new List<string> { "Pets", "Питомцы", "pet", "for pets", "для питомцев" };

            // The Restore value is 15 under the same Parry gate and OfStamina subject that node126
            // and node132 use with 6.
            var node144 = AddNode("own12306", "Duelist's Breath", NodeSize.Enchanted, Branch.Toil, new UnityEngine.Vector2(1820, -3300), new List<Mod> { new Mod(Stat.Restore, 15, false) { Form = Form.Flat, Gates = new Gate[1] { Gate.On(Trigger.Parry) }, Overs = new Subject[1] { Subject.OfStamina } } });
            node144.Extra = null;
            node144.Icon = "v2:parry";
            node144.Category = "Parrying";
            node144.TopicTerms = new List<string> { "Parrying", "Парирование", "stamina", "on parry" };
            // Shares MasteryId "cat:pov:plan-parry" with node150, so two nodes in this method
            // point at the same mastery id.
            node144.MasteryNotable = true;
            node144.MasteryId = "cat:pov:plan-parry";
            // Six options, matching node150's list one for one by Name, Icon and Mods. Only the
            // Ids differ: o16xx here and o17xx there. Barbed Riposte is the only option whose Mod
            // passes true as the third constructor argument.
            node144.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Готовый ответ", Id = "o1625", Icon = "v2m:plan-parry-m-d91c6907", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.ChargeNextAttack, 1, false) { Gates = new Gate[] { Gate.On(Trigger.Parry) } } } },
                new NodeOption { Name = "Quick Riposte", Id = "o1627", Icon = "v2m:newtry-ParryRecoverPct", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.ParryRecoverPct, 0.15f, false) { Form = Form.Flat } } },
                new NodeOption { Name = "Stunning Answer", Id = "o1628", Icon = "v2m:newtry-ParryStunArea", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.ParryStunArea, 1, false) { Form = Form.Flat } } },
                new NodeOption { Name = "Barbed Riposte", Id = "o1629", Icon = "v2m:newtry-Thorns", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.Thorns, 1.5f, true) { Overs = new Subject[] { Subject.ParryResponse } } } },
                new NodeOption { Name = "Projectile Reflection", Id = "o1630", Icon = "v2m:newtry-ParryReflectProjectile", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.ParryReflectProjectile, 1, false) { Form = Form.Flat } } },
                new NodeOption { Name = "◇ Свободный вариант 1", Id = "o1631", Icon = null, Broken = false, Extra = "Резерв темы. Игрового эффекта пока нет.", Mods = new List<Mod> { new Mod(Stat.MasterySlot, 1, false) { Form = Form.Flat } } },
            };

            // Both mods target Poisoning. AilmentBuildPct has no Form set, while AilmentDamagePct
            // is Form.Inc, each at 0.2f.
            var node145 = AddNode("own12307", "Mire's Bite", NodeSize.Enchanted, Branch.ToolboxFar, new UnityEngine.Vector2(1948, 3226), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.2f, false) { Overs = new Subject[1] { Subject.Poisoning } }, new Mod(Stat.AilmentDamagePct, 0.2f, false) { Form = Form.Inc, Overs = new Subject[1] { Subject.Poisoning } } });
            node145.Extra = null;
            node145.Icon = "v2:poison";
            node145.Category = "Poison and Poisoning";
            node145.TopicTerms = new List<string> { "Poison and Poisoning", "Яд и отравление", "poisoning" };

            // DamagePct of 0.15f limited to AltAttack, 2.5 times the 0.06f on node128 and node134.
            // It also sets the "alternative" tag.
            var node146 = AddNode("own12308", "Signature Blow", NodeSize.Enchanted, Branch.Shield, new UnityEngine.Vector2(-3768, 74), new List<Mod> { new Mod(Stat.DamagePct, 0.15f, false) { Form = Form.Inc, Overs = new Subject[1] { Subject.AltAttack } } });
            node146.Extra = null;
            node146.Icon = "v2:alternative";
            node146.Category = "Alternative Attacks";
            node146.Tags = new List<string> { "alternative" };
            node146.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks" };

            // Adds SplashDamagePct, which appears only on this node in this method, next to a
            // CostPct cut of -0.1f for charged attacks.
            var node147 = AddNode("own12309", "Fist's Release", NodeSize.Enchanted, Branch.Toil, new UnityEngine.Vector2(-1730, -3430), new List<Mod> { new Mod(Stat.CostPct, -0.1f, false) { Overs = new Subject[1] { Subject.ChargedAttack } }, new Mod(Stat.SplashDamagePct, 0.3f, false) { Form = Form.Flat, Overs = new Subject[1] { Subject.ChargedAttack } } });
            node147.Extra = null;
            node147.Icon = "v2:charged";
            node147.Category = "Charged Attacks";
            node147.TopicTerms = new List<string> { "Charged Attacks", "Заряженные атаки", "charged attack", "with charged attacks" };

            // EquipmentSlots with value 1, Form.Flat and Overs Ring. It uses its own icon key
            // rather than the polished-bands icon of the other Rings nodes.
            var node148 = AddNode("own12310", "One More Ring", NodeSize.Enchanted, Branch.ToolboxFar, new UnityEngine.Vector2(3835, 217), new List<Mod> { new Mod(Stat.EquipmentSlots, 1, false) { Form = Form.Flat, Overs = new Subject[1] { Subject.Ring } } });
            node148.Extra = null;
            node148.Icon = "v2m:newtry-ring-one-more";
            node148.Category = "Rings";
            node148.TopicTerms = new List<string> { "Rings", "Кольца", "ring affixes", "аффиксы колец" };

            // Pet MaxHealthPct of 0.075f, 2.5 times the 0.03f on node125 and node137.
            var node149 = AddNode("own12311", "Faithful Beast's Blood", NodeSize.Enchanted, Branch.Shield, new UnityEngine.Vector2(-2105, 3213), new List<Mod> { new Mod(Stat.MaxHealthPct, 0.075f, false) { Form = Form.Inc, Overs = new Subject[1] { Subject.Pet } } });
            node149.Extra = null;
            node149.Icon = "v2:pets";
            node149.Category = "Pets";
            node149.TopicTerms = new List<string> { "Pets", "Питомцы", "pet", "for pets", "для питомцев" };

            // CostPct of -0.1f for Block and Buckler, 2.5 times the -0.04f on node126 and node138.
            var node150 = AddNode("own12312", "Light Rim", NodeSize.Enchanted, Branch.Toil, new UnityEngine.Vector2(1730, -3430), new List<Mod> { new Mod(Stat.CostPct, -0.1f, false) { Overs = new Subject[2] { Subject.Block, Subject.Buckler } } });
            node150.Extra = null;
            node150.Icon = "v2:parry";
            node150.Category = "Parrying";
            node150.TopicTerms = new List<string> { "Parrying", "Парирование", "block", "when blocking", "buckler", "with bucklers" };
            // Mastery fields set after TopicTerms, the same order used for node144 and node120.
            node150.MasteryNotable = true;
            node150.MasteryId = "cat:pov:plan-parry";
            // Same six option names, icons and mods as node144, under Ids o1787 to o1793.
            node150.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Готовый ответ", Id = "o1787", Icon = "v2m:plan-parry-m-d91c6907", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.ChargeNextAttack, 1, false) { Gates = new Gate[] { Gate.On(Trigger.Parry) } } } },
                new NodeOption { Name = "Quick Riposte", Id = "o1789", Icon = "v2m:newtry-ParryRecoverPct", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.ParryRecoverPct, 0.15f, false) { Form = Form.Flat } } },
                new NodeOption { Name = "Stunning Answer", Id = "o1790", Icon = "v2m:newtry-ParryStunArea", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.ParryStunArea, 1, false) { Form = Form.Flat } } },
                new NodeOption { Name = "Barbed Riposte", Id = "o1791", Icon = "v2m:newtry-Thorns", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.Thorns, 1.5f, true) { Overs = new Subject[] { Subject.ParryResponse } } } },
                new NodeOption { Name = "Projectile Reflection", Id = "o1792", Icon = "v2m:newtry-ParryReflectProjectile", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.ParryReflectProjectile, 1, false) { Form = Form.Flat } } },
                new NodeOption { Name = "◇ Свободный вариант 1", Id = "o1793", Icon = null, Broken = false, Extra = "Резерв темы. Игрового эффекта пока нет.", Mods = new List<Mod> { new Mod(Stat.MasterySlot, 1, false) { Form = Form.Flat } } },
            };

            // AilmentDurationPct of 0.1f for Poisoning, 2.5 times node139's 0.04f. No Form is set,
            // matching the other duration mods.
            var node151 = AddNode("own12313", "Slow Withering", NodeSize.Enchanted, Branch.ToolboxFar, new UnityEngine.Vector2(2105, 3213), new List<Mod> { new Mod(Stat.AilmentDurationPct, 0.1f, false) { Overs = new Subject[1] { Subject.Poisoning } } });
            node151.Extra = null;
            node151.Icon = "v2:poison";
            node151.Category = "Poison and Poisoning";
            node151.TopicTerms = new List<string> { "Poison and Poisoning", "Яд и отравление", "poisoning" };

            // CritDamagePct of 0.25f, Form.Flat, for AltAttack, 2.5 times the 0.1f on node128 and
            // node140. It also carries the "alternative" tag.
            var node152 = AddNode("own12314", "Fatal Swing", NodeSize.Enchanted, Branch.Shield, new UnityEngine.Vector2(-3835, 217), new List<Mod> { new Mod(Stat.CritDamagePct, 0.25f, false) { Form = Form.Flat, Overs = new Subject[1] { Subject.AltAttack } } });
            node152.Extra = null;
            node152.Icon = "v2:alternative";
            node152.Category = "Alternative Attacks";
            node152.Tags = new List<string> { "alternative" };
            node152.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks" };

            // A DamagePct of 0.06f restricted to Throwing with no Form given. node159 pairs with
            // it as AttackSpeedPct for the same subject.
            var node153 = AddNode("own12315", "Throwing Weapons", NodeSize.Notable, Branch.Toil, new UnityEngine.Vector2(-1674, -3086), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[1] { Subject.Throwing } } });
            node153.Extra = null;
            node153.Icon = "v2:throwing";
            node153.Category = "Throwing Weapons";
            node153.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие", "throwing", "when throwing" };

            // Uses the tuple overload with Array.Empty, so the node is added with no stats at all.
            // The second string repeats the key, and Icon and Category are both null. TopicTerms
            // is never assigned for this node. Its position (3527, 50) mirrors node158 at (-3527,
            // 50).
            var node154 = AddNode("own12316", "own12316", NodeSize.Small, Branch.Toil, new UnityEngine.Vector2(3527, 50), Array.Empty<(Stat, float)>());
            node154.Extra = null;
            node154.Icon = null;
            node154.Category = null;

            // The only mod in this method that sets From and Per. It is gated by
            // Gate.On(Trigger.WasHit), targets OfHealth and reads
            // AffixSource.PreventedPhysicalDamage with Per = 1 at a value of 0.01f. Its TopicTerms
            // include matching phrases about prevented physical damage and "when hit".
            var node155 = AddNode("own12317", "Recovery Through Defence", NodeSize.Notable, Branch.Shield, new UnityEngine.Vector2(-1807, 3030), new List<Mod> { new Mod(Stat.Restore, 0.01f, false) { Gates = new Gate[1] { Gate.On(Trigger.WasHit) }, Overs = new Subject[1] { Subject.OfHealth }, From = AffixSource.PreventedPhysicalDamage, Per = 1 } });
            node155.Extra = null;
            node155.Icon = "v2:composite-health-armour";
            node155.Category = "Health and Armour";
            node155.TopicTerms = new List<string> { "Health and Armour", "Здоровье и броня", "health", "physical damage prevented by defence", "физический урон, предотвращённый защитой", "when hit" };

            // AttackSpeedPct of 0.02f, Form.Inc, for Axes. It sits at (1720, -3080), close to but
            // not an exact mirror of node153 at (-1674, -3086).
            var node156 = AddNode("own12318", "Axes", NodeSize.Notable, Branch.Toil, new UnityEngine.Vector2(1720, -3080), new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.02f, false) { Form = Form.Inc, Overs = new Subject[1] { Subject.Axes } } });
            node156.Extra = null;
            node156.Icon = "v2:weapon-axes";
            node156.Category = "Axes";
            node156.TopicTerms = new List<string> { "Axes", "Топоры", "axe", "with axes" };

            // CritChance of 0.12f, Form.Inc, for Knives. Its position (1807, 3030) mirrors node155
            // at (-1807, 3030).
            var node157 = AddNode("own12319", "Knives", NodeSize.Notable, Branch.ToolboxFar, new UnityEngine.Vector2(1807, 3030), new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[1] { Subject.Knives } } });
            node157.Extra = null;
            node157.Icon = "v2:weapon-knives";
            node157.Category = "Knives";
            node157.TopicTerms = new List<string> { "Knives", "Ножи", "knife", "with knives" };

            // A Small node on the Steel branch, built with the single-tuple overload and
            // MaxEitrFlat of 5f. It is the only Steel node in this method.
            var node158 = AddNode("own12320", "Eitr and Rune Shield", NodeSize.Small, Branch.Steel, new UnityEngine.Vector2(-3527, 50), (Stat.MaxEitrFlat, 5f));
            node158.Extra = null;
            node158.Icon = "v2:composite-eitr-rune";
            node158.Category = "Eitr and Rune Shield";
            node158.TopicTerms = new List<string> { "Eitr and Rune Shield", "Эйтр и рунный щит" };

            // AttackSpeedPct of 0.02f for Throwing with no Form set, unlike the Form.Inc
            // attack-speed mod on node156.
            var node159 = AddNode("own12321", "Throwing Weapons", NodeSize.Notable, Branch.Toil, new UnityEngine.Vector2(-1653, -3156), new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.02f, false) { Overs = new Subject[1] { Subject.Throwing } } });
            node159.Extra = null;
            node159.Icon = "v2:throwing";
            node159.Category = "Throwing Weapons";
            node159.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие", "throwing", "when throwing" };
        }
    }
}
