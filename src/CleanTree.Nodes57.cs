/*
 * Registers passive tree nodes in a fixed sequence of Tree.AddNode calls, each with a string id,
 * display name, size, branch, 2D position and its mods. Each call's result is chained into the
 * NodeSet.Set extension at the bottom, which runs a lambda on that node to fill Icon, Category and
 * search terms before handing the node back. Most nodes have a partner at the same position with x
 * negated, such as Spears at (-953, -1861) and Crossbow fire rate at (953, -1861). Stats named Pct
 * carry fractions such as 0.08f, not whole numbers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// Adds the forty nodes with ids own11750 through own11789, in id order. Display names repeat,
    /// with three "Combat Accessories" nodes for example, so the id is the only field here that
    /// tells nodes apart.
    /// </summary>
    private static void Nodes57()
    {
        // The mod sets no Form, so whatever default Mod uses applies, while other nodes set
        // Form.Inc explicitly. Overs lists two subjects for the one mod. TopicTerms holds both
        // English and Russian words, so a search in either language can reach the node. Extra is
        // set to null in every dress lambda in this method.
        Tree.AddNode("own11750", "Combat Accessories", NodeSize.Small, Branch.Toil, new Vector2(1084f, 1812f), new List<Mod>
        {
            new(Stat.EquipmentAffixEffectPct, 0.06f) { Overs = new[] { Subject.ItemAccessory, Subject.EquipmentOffensiveAffixes } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:utility-equipment"; e.Category = "Equipment and Accessories"; e.TopicTerms = new List<string>
        {
            "Equipment and Accessories", "Экипировка и аксессуары", "accessory", "аксессуар", "for offensive affixes",
        }; });
        // The display name is "Sceptres" but Category and the first TopicTerm are "Scepters". Code
        // that groups or matches on Category has to use the Category spelling, not the name.
        Tree.AddNode("own11751", "Sceptres", NodeSize.Small, Branch.Life, new Vector2(-2111f, 33f), new List<Mod>
        {
            new(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.Scepters, Subject.Ailment } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:weapon-sceptres"; e.Category = "Scepters"; e.TopicTerms = new List<string>
        {
            "Scepters", "Скипетры", "scepter", "with scepters", "ailment", "недуг",
        }; });
        Tree.AddNode("own11752", "Spears", NodeSize.Small, Branch.Flesh, new Vector2(-953f, -1861f), new List<Mod>
        {
            new(Stat.DamagePct, 0.08f) { Overs = new[] { Subject.Spears } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:weapon-spears"; e.Category = "Spears"; e.TopicTerms = new List<string>
        {
            "Spears", "Копья", "spear", "with spears",
        }; });
        Tree.AddNode("own11753", "Knives", NodeSize.Small, Branch.Toil, new Vector2(2088f, 105f), new List<Mod>
        {
            new(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Knives } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:weapon-knives"; e.Category = "Knives"; e.TopicTerms = new List<string>
        {
            "Knives", "Ножи", "knife", "with knives",
        }; });
        Tree.AddNode("own11754", "Meads", NodeSize.Small, Branch.Life, new Vector2(-1135f, 1756f), new List<Mod>
        {
            new(Stat.ConsumedBrewEffectPct, 0.06f) { Overs = new[] { Subject.Mead } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:mead"; e.Category = "Meads"; e.TopicTerms = new List<string>
        {
            "Meads", "Медовухи", "fermented mead",
        }; });
        // The mod has no Overs, so no subject narrows it. Crossbows appear only in the name, Icon,
        // Category and TopicTerms, so anything that reads the mod alone sees a plain fire rate
        // increase.
        Tree.AddNode("own11755", "Crossbow fire rate", NodeSize.Small, Branch.Flesh, new Vector2(953f, -1861f), new List<Mod>
        {
            new(Stat.FireRatePct, 0.02f) { Form = Form.Inc },
        }).Set(e => { e.Extra = null; e.Icon = "v2:weapon-crossbows"; e.Category = "Crossbows"; e.TopicTerms = new List<string>
        {
            "Crossbows", "Crossbow fire rate", "Скорострельность арбалета",
        }; });
        // Carries the same mod, icon, category and terms as own11750 and own11762. Only the id and
        // position differ, so editing one copy does not change the others.
        Tree.AddNode("own11756", "Combat Accessories", NodeSize.Small, Branch.Toil, new Vector2(1135f, 1756f), new List<Mod>
        {
            new(Stat.EquipmentAffixEffectPct, 0.06f) { Overs = new[] { Subject.ItemAccessory, Subject.EquipmentOffensiveAffixes } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:utility-equipment"; e.Category = "Equipment and Accessories"; e.TopicTerms = new List<string>
        {
            "Equipment and Accessories", "Экипировка и аксессуары", "accessory", "аксессуар", "for offensive affixes",
        }; });
        Tree.AddNode("own11757", "Sceptres", NodeSize.Small, Branch.Life, new Vector2(-2088f, 105f), new List<Mod>
        {
            new(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.Scepters, Subject.Ailment } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:weapon-sceptres"; e.Category = "Scepters"; e.TopicTerms = new List<string>
        {
            "Scepters", "Скипетры", "scepter", "with scepters", "ailment", "недуг",
        }; });
        Tree.AddNode("own11758", "Spears", NodeSize.Small, Branch.Flesh, new Vector2(-959f, -1977f), new List<Mod>
        {
            new(Stat.DamagePct, 0.08f) { Overs = new[] { Subject.Spears } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:weapon-spears"; e.Category = "Spears"; e.TopicTerms = new List<string>
        {
            "Spears", "Копья", "spear", "with spears",
        }; });
        Tree.AddNode("own11759", "Knives", NodeSize.Small, Branch.Toil, new Vector2(2192f, 158f), new List<Mod>
        {
            new(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Knives } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:weapon-knives"; e.Category = "Knives"; e.TopicTerms = new List<string>
        {
            "Knives", "Ножи", "knife", "with knives",
        }; });
        Tree.AddNode("own11760", "Meads", NodeSize.Small, Branch.Life, new Vector2(-1233f, 1819f), new List<Mod>
        {
            new(Stat.ConsumedBrewEffectPct, 0.06f) { Overs = new[] { Subject.Mead } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:mead"; e.Category = "Meads"; e.TopicTerms = new List<string>
        {
            "Meads", "Медовухи", "fermented mead",
        }; });
        Tree.AddNode("own11761", "Crossbow fire rate", NodeSize.Small, Branch.Flesh, new Vector2(959f, -1977f), new List<Mod>
        {
            new(Stat.FireRatePct, 0.02f) { Form = Form.Inc },
        }).Set(e => { e.Extra = null; e.Icon = "v2:weapon-crossbows"; e.Category = "Crossbows"; e.TopicTerms = new List<string>
        {
            "Crossbows", "Crossbow fire rate", "Скорострельность арбалета",
        }; });
        Tree.AddNode("own11762", "Combat Accessories", NodeSize.Small, Branch.Toil, new Vector2(1233f, 1819f), new List<Mod>
        {
            new(Stat.EquipmentAffixEffectPct, 0.06f) { Overs = new[] { Subject.ItemAccessory, Subject.EquipmentOffensiveAffixes } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:utility-equipment"; e.Category = "Equipment and Accessories"; e.TopicTerms = new List<string>
        {
            "Equipment and Accessories", "Экипировка и аксессуары", "accessory", "аксессуар", "for offensive affixes",
        }; });
        Tree.AddNode("own11763", "Sceptres", NodeSize.Small, Branch.Life, new Vector2(-2192f, 158f), new List<Mod>
        {
            new(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.Scepters, Subject.Ailment } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:weapon-sceptres"; e.Category = "Scepters"; e.TopicTerms = new List<string>
        {
            "Scepters", "Скипетры", "scepter", "with scepters", "ailment", "недуг",
        }; });
        Tree.AddNode("own11764", "Dawn Spear", NodeSize.Notable, Branch.Flesh, new Vector2(-897f, -1921f), new List<Mod>
        {
            new(Stat.DamagePct, 0.20f) { Overs = new[] { Subject.Spears } },
            new(Stat.ProjectileSpeedPct, 0.10f) { Form = Form.Inc, Overs = new[] { Subject.Spears } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:weapon-spears"; e.Category = "Spears"; e.TopicTerms = new List<string>
        {
            "Spears", "Копья", "spear", "with spears",
        }; });
        Tree.AddNode("own11765", "Trickster's Grin", NodeSize.Notable, Branch.Toil, new Vector2(2112f, 184f), new List<Mod>
        {
            new(Stat.CritChance, 0.30f) { Form = Form.Inc, Overs = new[] { Subject.Knives } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:weapon-knives"; e.Category = "Knives"; e.Tags = new List<string> { "Ножи", "Knives", "Шанс крита" }; e.TopicTerms = new List<string>
        {
            "Knives", "Ножи", "knife", "with knives",
        }; });
        Tree.AddNode("own11766", "Potent Mead Horn", NodeSize.Notable, Branch.Life, new Vector2(-1215f, 1737f), new List<Mod>
        {
            new(Stat.ConsumedBrewEffectPct, 0.15f) { Form = Form.Inc, Overs = new[] { Subject.Mead } },
            new(Stat.DurationPct, 0.20f) { Form = Form.Inc, Overs = new[] { Subject.Mead, Subject.ConsumedMead } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:mead"; e.Category = "Meads"; e.TopicTerms = new List<string>
        {
            "Meads", "Медовухи", "fermented mead", "consumed mead",
        }; });
        // A notable with a single 0.05f Form.Inc fire rate mod and, like the crossbow smalls, no
        // Overs.
        Tree.AddNode("own11767", "Iron Cadence", NodeSize.Notable, Branch.Flesh, new Vector2(897f, -1921f), new List<Mod>
        {
            new(Stat.FireRatePct, 0.05f) { Form = Form.Inc },
        }).Set(e => { e.Extra = null; e.Icon = "v2:weapon-crossbows"; e.Category = "Crossbows"; e.TopicTerms = new List<string>
        {
            "Crossbows", "Crossbow fire rate", "Скорострельность арбалета",
        }; });
        // Uses the same stat and subjects as the Combat Accessories smalls, at 0.15f instead of
        // 0.06f, and like them sets no Form.
        Tree.AddNode("own11768", "Talisman's Point", NodeSize.Notable, Branch.Toil, new Vector2(1215f, 1737f), new List<Mod>
        {
            new(Stat.EquipmentAffixEffectPct, 0.15f) { Overs = new[] { Subject.ItemAccessory, Subject.EquipmentOffensiveAffixes } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:utility-equipment"; e.Category = "Equipment and Accessories"; e.TopicTerms = new List<string>
        {
            "Equipment and Accessories", "Экипировка и аксессуары", "accessory", "аксессуар", "for offensive affixes",
        }; });
        // Its 0.40f matches the Sceptres smalls' stat and subjects at 0.16f.
        Tree.AddNode("own11769", "Rune of Judgement", NodeSize.Notable, Branch.Life, new Vector2(-2112f, 184f), new List<Mod>
        {
            new(Stat.AilmentBuildPct, 0.40f) { Form = Form.Inc, Overs = new[] { Subject.Scepters, Subject.Ailment } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:weapon-sceptres"; e.Category = "Scepters"; e.TopicTerms = new List<string>
        {
            "Scepters", "Скипетры", "scepter", "with scepters", "ailment", "недуг",
        }; });
        Tree.AddNode("own11770", "Parry and Buckler", NodeSize.Small, Branch.Flesh, new Vector2(-1160f, -2140f), new List<Mod>
        {
            new(Stat.Restore, 3f) { Form = Form.Flat, Gates = new Gate[] { Gate.On(Trigger.Parry, 0f) }, Overs = new[] { Subject.OfHealth } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:parry"; e.Category = "Parrying"; e.TopicTerms = new List<string>
        {
            "Parrying", "Парирование", "health", "on parry",
        }; });
        Tree.AddNode("own11771", "Projectile Crits", NodeSize.Small, Branch.Toil, new Vector2(2433f, 65f), new List<Mod>
        {
            new(Stat.CritDamagePct, 0.08f) { Overs = new[] { Subject.Projectile } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:projectiles"; e.Category = "Projectiles"; e.TopicTerms = new List<string>
        {
            "Projectiles", "Снаряды", "projectile", "with projectiles",
        }; });
        Tree.AddNode("own11772", "Polearms", NodeSize.Small, Branch.Life, new Vector2(-1273f, 2075f), new List<Mod>
        {
            new(Stat.AilmentBuildPct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.Polearms, Subject.Staggering } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:weapon-polearms"; e.Category = "Polearms"; e.TopicTerms = new List<string>
        {
            "Polearms", "Древковое оружие", "polearm", "with polearms", "stagger",
        }; });
        // The value 0.04f is Form.Flat, not Inc, so it is added as-is rather than as an increase.
        Tree.AddNode("own11773", "Ailment Build-up Resistance", NodeSize.Small, Branch.Flesh, new Vector2(1160f, -2140f), new List<Mod>
        {
            new(Stat.AilmentResistPct, 0.04f) { Form = Form.Flat, Overs = new[] { Subject.Poisoning } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:poison-defence"; e.Category = "Ailment Resistance"; e.TopicTerms = new List<string>
        {
            "Ailment Resistance", "Сопротивление недугам", "poisoning",
        }; });
        Tree.AddNode("own11774", "Attribute", NodeSize.Small, Branch.Toil, new Vector2(1273f, 2075f), new List<Mod>
        {
            new(Stat.AttrFinesse, 0.04f) { Form = Form.Inc },
        }).Set(e => { e.Extra = null; e.Icon = "v2:attribute-dexterity"; e.Category = "Attributes"; e.TopicTerms = new List<string>
        {
            "Attributes", "Атрибуты",
        }; });
        // A flat 0.002f leech of Eitr. It is the smallest value in this method, and its scale is
        // easy to get wrong when editing.
        Tree.AddNode("own11775", "Leech", NodeSize.Small, Branch.Life, new Vector2(-2433f, 65f), new List<Mod>
        {
            new(Stat.ResourceLeechPct, 0.002f) { Form = Form.Flat, Overs = new[] { Subject.OfEitr } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:life-leech"; e.Category = "Leech"; e.TopicTerms = new List<string>
        {
            "Leech", "Похищение ресурсов", "eitr",
        }; });
        // Uses the AddNode overload that takes a single (Stat, float) tuple instead of a mod list.
        // No Form, Gates or Overs can be given this way, and TopicTerms lacks the "on parry" term
        // that its neighbours carry.
        Tree.AddNode("own11776", "Parry and Buckler", NodeSize.Small, Branch.Flesh, new Vector2(-1110f, -2080f), (Stat.ParryBonusPct, 0.05f)).Set(e => { e.Extra = null; e.Icon = "v2:parry"; e.Category = "Parrying"; e.TopicTerms = new List<string>
        {
            "Parrying", "Парирование",
        }; });
        Tree.AddNode("own11777", "Projectile Crits", NodeSize.Small, Branch.Toil, new Vector2(2356f, 79f), new List<Mod>
        {
            new(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Projectile } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:projectiles"; e.Category = "Projectiles"; e.TopicTerms = new List<string>
        {
            "Projectiles", "Снаряды", "projectile", "with projectiles",
        }; });
        // A negative value, -0.04f, on CostPct, scoped to Polearm attacks. It is the only negative
        // mod in this method.
        Tree.AddNode("own11778", "Polearms", NodeSize.Small, Branch.Life, new Vector2(-1246f, 2001f), new List<Mod>
        {
            new(Stat.CostPct, -0.04f) { Overs = new[] { Subject.Polearms, Subject.Attack } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:weapon-polearms"; e.Category = "Polearms"; e.TopicTerms = new List<string>
        {
            "Polearms", "Древковое оружие", "polearm", "with polearms", "attack", "with attacks",
        }; });
        Tree.AddNode("own11779", "Ailment Build-up Resistance", NodeSize.Small, Branch.Flesh, new Vector2(1110f, -2080f), new List<Mod>
        {
            new(Stat.AilmentResistPct, 0.04f) { Form = Form.Flat, Overs = new[] { Subject.Poisoning } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:poison-defence"; e.Category = "Ailment Resistance"; e.TopicTerms = new List<string>
        {
            "Ailment Resistance", "Сопротивление недугам", "poisoning",
        }; });
        Tree.AddNode("own11780", "Attribute", NodeSize.Small, Branch.Toil, new Vector2(1246f, 2001f), new List<Mod>
        {
            new(Stat.AttrFinesse, 0.04f) { Form = Form.Inc },
        }).Set(e => { e.Extra = null; e.Icon = "v2:attribute-dexterity"; e.Category = "Attributes"; e.TopicTerms = new List<string>
        {
            "Attributes", "Атрибуты",
        }; });
        Tree.AddNode("own11781", "Leech", NodeSize.Small, Branch.Life, new Vector2(-2356f, 79f), new List<Mod>
        {
            new(Stat.ResourceLeechPct, 0.002f) { Form = Form.Flat, Overs = new[] { Subject.OfEitr } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:life-leech"; e.Category = "Leech"; e.TopicTerms = new List<string>
        {
            "Leech", "Похищение ресурсов", "eitr",
        }; });
        Tree.AddNode("own11782", "Parry and Buckler", NodeSize.Small, Branch.Flesh, new Vector2(-1090f, -2160f), new List<Mod>
        {
            new(Stat.Restore, 7.5f) { Form = Form.Flat, Gates = new Gate[] { Gate.On(Trigger.Parry, 0f) }, Overs = new[] { Subject.OfEitr } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:parry"; e.Category = "Parrying"; e.TopicTerms = new List<string>
        {
            "Parrying", "Парирование", "eitr", "on parry",
        }; });
        Tree.AddNode("own11783", "Projectile Crits", NodeSize.Small, Branch.Toil, new Vector2(2416f, 136f), new List<Mod>
        {
            new(Stat.CritDamagePct, 0.08f) { Overs = new[] { Subject.Projectile } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:projectiles"; e.Category = "Projectiles"; e.TopicTerms = new List<string>
        {
            "Projectiles", "Снаряды", "projectile", "with projectiles",
        }; });
        Tree.AddNode("own11784", "Polearms", NodeSize.Small, Branch.Life, new Vector2(-1326f, 2024f), new List<Mod>
        {
            new(Stat.DamagePct, 0.16f) { Form = Form.Inc, Overs = new[] { Subject.Polearms } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:weapon-polearms"; e.Category = "Polearms"; e.TopicTerms = new List<string>
        {
            "Polearms", "Древковое оружие", "polearm", "with polearms",
        }; });
        // The third identical Ailment Build-up Resistance small.
        Tree.AddNode("own11785", "Ailment Build-up Resistance", NodeSize.Small, Branch.Flesh, new Vector2(1090f, -2160f), new List<Mod>
        {
            new(Stat.AilmentResistPct, 0.04f) { Form = Form.Flat, Overs = new[] { Subject.Poisoning } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:poison-defence"; e.Category = "Ailment Resistance"; e.TopicTerms = new List<string>
        {
            "Ailment Resistance", "Сопротивление недугам", "poisoning",
        }; });
        // The tuple overload passes 6f with no Form. The list-based Attribute nodes instead use
        // 0.04f with Form.Inc, so the scale comes from the overload, not from this call.
        Tree.AddNode("own11786", "Attribute", NodeSize.Small, Branch.Toil, new Vector2(1326f, 2024f), (Stat.AttrFinesse, 6f)).Set(e => { e.Extra = null; e.Icon = "v2:attribute-dexterity"; e.Category = "Attributes"; e.TopicTerms = new List<string>
        {
            "Attributes", "Атрибуты",
        }; });
        // Builds the Gate with a target-typed constructor on Condition.LowHealth, not Gate.On with
        // a Trigger. This gates on a state rather than an event, and the "at low life" term
        // matches it.
        Tree.AddNode("own11787", "Leech", NodeSize.Small, Branch.Life, new Vector2(-2416f, 136f), new List<Mod>
        {
            new(Stat.LifestealPct, 0.004f) { Form = Form.Flat, Gates = new Gate[] { new(Condition.LowHealth, 0f) } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:life-leech"; e.Category = "Leech"; e.TopicTerms = new List<string>
        {
            "Leech", "Похищение ресурсов", "at low life",
        }; });
        // The Gate's argument is 3f here, while the parry gates use 0f. The block-bodied lambda
        // that follows is needed because this node sets more fields than the one-line form holds.
        Tree.AddNode("own11788", "Gliding Riposte", NodeSize.Notable, Branch.Flesh, new Vector2(-1020f, -2050f), new List<Mod>
        {
            new(Stat.ParryBonusPct, 0.1875f) { Gates = new Gate[] { Gate.On(Trigger.Glancing, 3f) } },
        }).Set(e =>
        {
            // Sets the same base fields as every other node first, so the mastery fields below
            // come on top of a normally dressed node.
            e.Extra = null; e.Icon = "v2:parry"; e.Category = "Parrying"; e.TopicTerms = new List<string>
            {
                "Parrying", "Парирование", "on glancing blow",
            };
            // The only node in this method with mastery fields. MasteryId is a string key that
            // nothing in this method reads back.
            e.MasteryNotable = true; e.MasteryId = "cat:pov:plan-parry";
            // Six choices, each with its own Id, Icon and Mods list. Only the last has a null Icon
            // and a non-null Extra, and its sole mod is MasterySlot. The Barbed Riposte mod passes
            // a third constructor argument, true, that no other mod here uses.
            e.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Готовый ответ", Id = "o1697", Icon = "v2m:plan-parry-m-d91c6907", Broken = false, Extra = null, Mods = new List<Mod>
                {
                    new(Stat.ChargeNextAttack, 1f) { Gates = new Gate[] { Gate.On(Trigger.Parry, 0f) } },
                } },
                new NodeOption { Name = "Quick Riposte", Id = "o1699", Icon = "v2m:newtry-ParryRecoverPct", Broken = false, Extra = null, Mods = new List<Mod>
                {
                    new(Stat.ParryRecoverPct, 0.15f) { Form = Form.Flat },
                } },
                new NodeOption { Name = "Stunning Answer", Id = "o1700", Icon = "v2m:newtry-ParryStunArea", Broken = false, Extra = null, Mods = new List<Mod>
                {
                    new(Stat.ParryStunArea, 1f) { Form = Form.Flat },
                } },
                new NodeOption { Name = "Barbed Riposte", Id = "o1701", Icon = "v2m:newtry-Thorns", Broken = false, Extra = null, Mods = new List<Mod>
                {
                    new(Stat.Thorns, 1.5f, true) { Overs = new[] { Subject.ParryResponse } },
                } },
                new NodeOption { Name = "Projectile Reflection", Id = "o1702", Icon = "v2m:newtry-ParryReflectProjectile", Broken = false, Extra = null, Mods = new List<Mod>
                {
                    new(Stat.ParryReflectProjectile, 1f) { Form = Form.Flat },
                } },
                new NodeOption { Name = "◇ Свободный вариант 1", Id = "o1703", Icon = null, Broken = false, Extra = "Резерв темы. Игрового эффекта пока нет.", Mods = new List<Mod>
                {
                    new(Stat.MasterySlot, 1f) { Form = Form.Flat },
                } },
            };
        });
        // The last node added, with no mirrored partner in this method. Its two Overs narrow the
        // crit bonus to projectiles against distant targets.
        Tree.AddNode("own11789", "Beyond the Horizon", NodeSize.Notable, Branch.Toil, new Vector2(2285f, 142f), new List<Mod>
        {
            new(Stat.CritChance, 0.30f) { Form = Form.Inc, Overs = new[] { Subject.Projectile, Subject.VsFar } },
        }).Set(e => { e.Extra = null; e.Icon = "v2:projectiles"; e.Category = "Projectiles"; e.TopicTerms = new List<string>
        {
            "Projectiles", "Снаряды", "projectile", "with projectiles", "against distant enemies",
        }; });
    }
}

/// <summary>Runs <paramref name="dress"/> on a node just added and hands the node back.</summary>
static class NodeSet
{
    /// <summary>
    /// Runs dress on n and returns that same instance, so the call chains straight after AddNode.
    /// AddNode has already run, so if dress throws, or is null and throws NullReferenceException,
    /// the node stays in the tree only partly dressed.
    /// </summary>
    internal static Node Set(this Node n, Action<Node> dress) { dress(n); return n; }
}
