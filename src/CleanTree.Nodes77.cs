/*
 * Creates forty passive-tree nodes, with ids running from own12562 to own12601 and none repeated.
 * Each node comes from one Tree.AddNode call that sets its id, name, NodeSize, Branch, position
 * and stat modifiers; the lines after the call set Extra, Icon, Category, Tags, TopicTerms and
 * mastery data on the returned object. All nodes but two come in pairs whose x coordinates are
 * mirrored across zero. For example, the Steel Healing node at (-4059, 69) pairs with the Toil
 * Sneak Attack node at (4059, 69). Iron Skin and the first Bombs node have no partner.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Color = UnityEngine.Color;
using UI = UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no input and returns nothing. Its whole effect is the AddNode calls and property
        /// assignments below, so calling it twice calls AddNode again with the same forty ids.
        /// </summary>
        private static void Nodes77()
        {
            // This call uses the List<Mod> form of AddNode because the modifier needs Form and
            // Overs set. Calls that need only a stat and a value pass a (Stat, float)[] instead.
            // Hunter's Pit sits at (3051, 1276), opposite Echo of Presence at (-3051, 1276).
            var h = Tree.AddNode("own12562", "Hunter's Pit", NodeSize.Notable, Branch.Toil, new Vector2(3051f, 1276f), new List<Mod> { new Mod(Stat.DamagePct, 0.2f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Traps } } });
            // Every node in this batch sets Extra to null straight after creation.
            h.Extra = null;
            h.Icon = "v2:traps";
            h.Category = "Traps";
            h.Tags = new List<string>() { "traps" };
            // Each TopicTerms list starts with the English category and its Russian label.
            // Hunter's Pit adds the phrases "trap" and "with mines and traps".
            h.TopicTerms = new List<string>() { "Traps", "Ловушки", "trap", "with mines and traps" };
            // Hunter's Pit and Grave Affliction set MasteryNotable but leave MasteryId and Options
            // unset. Healer's Gift and Warmth in the Veins set all three.
            h.MasteryNotable = true;
            // The tuple overload carries only (Stat, value) pairs, with no Form or Overs. This
            // Healing notable gets 0.15 HealingEffectPct, against 0.06 on the small Healing nodes.
            var n = Tree.AddNode("own12563", "Healer's Gift", NodeSize.Notable, Branch.Steel, new Vector2(-2631f, 2004f), new (Stat, float)[] { (Stat.HealingEffectPct, 0.15f) });
            n.Extra = null;
            n.Icon = "v2:healing";
            n.Category = "Healing";
            n.TopicTerms = new List<string>() { "Healing", "Лечение" };
            n.MasteryNotable = true;
            // Warmth in the Veins (own12584) sets this same MasteryId.
            n.MasteryId = "cat:pov:plan-healing";
            // These two options match the two on Warmth in the Veins in Name, Icon and Mods; only
            // the Ids differ, o1902/o1903 here and o1614/o1615 there. Changing the name or stats
            // of one pair means editing both to keep them in step.
            n.Options = new List<NodeOption>() { new NodeOption() { Name = "Give the Excess", Id = "o1902", Icon = "v2m:plan-healing-m-ad9fa9f2", Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.MasteryHealing1, 1f, false) } }, new NodeOption() { Name = "Battle Medic", Id = "o1903", Icon = "v2m:plan-healing-m-3fec97f2", Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.MasteryHealing2, 1f, false) } } };
            // Iron Skin passes two tuples, ArmorPct 0.15 and ArmorFlat 5. It is the only node here
            // placed near the vertical axis, at x = 420, and it has no mirrored partner.
            var z = Tree.AddNode("own12564", "Iron Skin", NodeSize.Notable, Branch.Flesh, new Vector2(420f, -3280f), new (Stat, float)[] { (Stat.ArmorPct, 0.15f), (Stat.ArmorFlat, 5f) });
            z.Extra = null;
            z.Icon = "v2:armour";
            z.Category = "Armour";
            z.TopicTerms = new List<string>() { "Armour", "Броня" };
            // Grave Affliction at (2631, 2004) on Toil mirrors Healer's Gift at (-2631, 2004) on
            // Steel.
            var bf = Tree.AddNode("own12565", "Grave Affliction", NodeSize.Notable, Branch.Toil, new Vector2(2631f, 2004f), new List<Mod> { new Mod(Stat.AilmentDamagePct, 0.1f, false) { Form = Form.Inc } });
            bf.Extra = null;
            bf.Icon = "v2:general-ailments";
            bf.Category = "Ailments";
            bf.Tags = new List<string>() { "general-ailments" };
            bf.TopicTerms = new List<string>() { "Ailments", "Недуги" };
            bf.MasteryNotable = true;
            // AuraLingerSeconds uses Form.Flat with value 3. Most other modifiers here that set a
            // Form use Form.Inc.
            var ch = Tree.AddNode("own12566", "Echo of Presence", NodeSize.Notable, Branch.Steel, new Vector2(-3051f, 1276f), new List<Mod> { new Mod(Stat.AuraLingerSeconds, 3f, false) { Form = Form.Flat } });
            ch.Extra = null;
            ch.Icon = "v2:auras";
            ch.Category = "Auras";
            ch.TopicTerms = new List<string>() { "Auras", "Ауры" };
            // This is the first of five Flesh nodes with an empty name, an empty stats array, a
            // null Icon, an empty Category and no TopicTerms; the others are go, mb, ry and vy.
            // They all sit at negative x, each mirrored by a named Stagger node at positive x, for
            // example (-1970, -3550) against (1970, -3550).
            var cl = Tree.AddNode("own12567", "", NodeSize.Small, Branch.Flesh, new Vector2(-1970f, -3550f), new (Stat, float)[] { });
            cl.Extra = null;
            cl.Icon = null;
            cl.Category = "";
            // Sneak Attack scopes AilmentBuildPct 0.16 with two Overs subjects, VsSneak and
            // Ailment. The identical modifier is repeated on hh, sk and xb, and the Wound From the
            // Gloom notable uses 0.4.
            var db = Tree.AddNode("own12568", "Sneak Attack", NodeSize.Small, Branch.Toil, new Vector2(4059f, 69f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.VsSneak, Subject.Ailment } } });
            db.Extra = null;
            db.Icon = "v2:stealth";
            db.Category = "Stealth";
            // The English and Russian words for ailment are added so the node is listed under both
            // Stealth and ailment terms.
            db.TopicTerms = new List<string>() { "Stealth", "Скрытность", "on an unaware target", "ailment", "недуг" };
            // The Rest and Vigour and General Melee modifiers leave Form unset, unlike the Sneak
            // Attack and Offensive Stagger ones, which set Form.Inc.
            var el = Tree.AddNode("own12569", "Rest and Vigour", NodeSize.Small, Branch.Steel, new Vector2(-2089f, 3481f), new List<Mod> { new Mod(Stat.DurationPct, 0.06f, false) { Overs = new Subject[] { Subject.RestedBonus } } });
            el.Extra = null;
            el.Icon = "v2:comfort";
            el.Category = "Comfort and Rest";
            el.TopicTerms = new List<string>() { "Comfort and Rest", "Комфорт и отдых", "Rested bonus" };
            var fl = Tree.AddNode("own12570", "Offensive Stagger", NodeSize.Small, Branch.Flesh, new Vector2(1970f, -3550f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.VsStaggered } } });
            fl.Extra = null;
            fl.Icon = "v2:stagger";
            fl.Category = "Stagger";
            fl.TopicTerms = new List<string>() { "Stagger", "Оглушение", "against staggered targets" };
            // Of the five melee-category nodes, only ga and Shoulder-to-Shoulder Strike set Tags.
            // Both tag lists mix the Russian label with English "Melee" and "Attack".
            var ga = Tree.AddNode("own12571", "General Melee", NodeSize.Small, Branch.Toil, new Vector2(2089f, 3481f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Overs = new Subject[] { Subject.Melee, Subject.Attack } } });
            ga.Extra = null;
            ga.Icon = "v2:melee";
            ga.Category = "Melee";
            ga.Tags = new List<string>() { "ближний бой", "Melee", "Attack" };
            ga.TopicTerms = new List<string>() { "Melee", "Ближний бой", "melee", "in melee", "attack", "with attacks" };
            // The small Healing nodes step along the Steel side at (-4059, 69), (-4089, 178),
            // (-3993, 423) and (-3907, 512). They mirror the Stealth nodes on the Toil side.
            var gg = Tree.AddNode("own12572", "Healing", NodeSize.Small, Branch.Steel, new Vector2(-4059f, 69f), new (Stat, float)[] { (Stat.HealingEffectPct, 0.06f) });
            gg.Extra = null;
            gg.Icon = "v2:healing";
            gg.Category = "Healing";
            gg.TopicTerms = new List<string>() { "Healing", "Лечение" };
            var go = Tree.AddNode("own12573", "", NodeSize.Small, Branch.Flesh, new Vector2(-1890f, -3630f), new (Stat, float)[] { });
            go.Extra = null;
            go.Icon = null;
            go.Category = "";
            // This is the second Sneak Attack, with the same modifier as db.
            var hh = Tree.AddNode("own12574", "Sneak Attack", NodeSize.Small, Branch.Toil, new Vector2(4089f, 178f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.VsSneak, Subject.Ailment } } });
            hh.Extra = null;
            hh.Icon = "v2:stealth";
            hh.Category = "Stealth";
            hh.TopicTerms = new List<string>() { "Stealth", "Скрытность", "on an unaware target", "ailment", "недуг" };
            // The name @if needs the verbatim prefix because if is a C# keyword.
            var @if = Tree.AddNode("own12575", "Rest and Vigour", NodeSize.Small, Branch.Steel, new Vector2(-2199f, 3452f), new List<Mod> { new Mod(Stat.DurationPct, 0.06f, false) { Overs = new Subject[] { Subject.RestedBonus } } });
            @if.Extra = null;
            @if.Icon = "v2:comfort";
            @if.Category = "Comfort and Rest";
            @if.TopicTerms = new List<string>() { "Comfort and Rest", "Комфорт и отдых", "Rested bonus" };
            var ks = Tree.AddNode("own12576", "Offensive Stagger", NodeSize.Small, Branch.Flesh, new Vector2(1890f, -3630f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.VsStaggered } } });
            ks.Extra = null;
            ks.Icon = "v2:stagger";
            ks.Category = "Stagger";
            ks.TopicTerms = new List<string>() { "Stagger", "Оглушение", "against staggered targets" };
            var ls = Tree.AddNode("own12577", "General Melee", NodeSize.Small, Branch.Toil, new Vector2(2199f, 3452f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Overs = new Subject[] { Subject.Melee, Subject.Attack } } });
            ls.Extra = null;
            ls.Icon = "v2:melee";
            ls.Category = "Melee";
            ls.TopicTerms = new List<string>() { "Melee", "Ближний бой", "melee", "in melee", "attack", "with attacks" };
            var lx = Tree.AddNode("own12578", "Healing", NodeSize.Small, Branch.Steel, new Vector2(-4089f, 178f), new (Stat, float)[] { (Stat.HealingEffectPct, 0.06f) });
            lx.Extra = null;
            lx.Icon = "v2:healing";
            lx.Category = "Healing";
            lx.TopicTerms = new List<string>() { "Healing", "Лечение" };
            // mb is the only empty node created with NodeSize.Notable; the other four empty nodes
            // are Small.
            var mb = Tree.AddNode("own12579", "", NodeSize.Notable, Branch.Flesh, new Vector2(-1760f, -3680f), new (Stat, float)[] { });
            mb.Extra = null;
            mb.Icon = null;
            mb.Category = "";
            // The notable sits in the middle of the Toil Stealth chain. Traced by y, the chain
            // runs (4059, 69), (4089, 178), (4067, 316), (3993, 423), (3907, 512). It uses the
            // Sneak Attack modifier shape with 0.4 in place of 0.16.
            var mt = Tree.AddNode("own12580", "Wound From the Gloom", NodeSize.Notable, Branch.Toil, new Vector2(4067f, 316f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.VsSneak, Subject.Ailment } } });
            mt.Extra = null;
            mt.Icon = "v2:stealth";
            mt.Category = "Stealth";
            mt.TopicTerms = new List<string>() { "Stealth", "Скрытность", "on an unaware target", "ailment", "недуг" };
            // The second modifier is the only one in this batch with Gates. It is StaminaRegenPct
            // 0.175, Form.Inc, behind a single Gate(Condition.Rested, 0f). TopicTerms adds "while
            // rested" to match that gate.
            var nx = Tree.AddNode("own12581", "Evening by the Fireplace", NodeSize.Notable, Branch.Steel, new Vector2(-2307f, 3364f), new List<Mod> { new Mod(Stat.DurationPct, 0.15f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.RestedBonus } }, new Mod(Stat.StaminaRegenPct, 0.175f, false) { Form = Form.Inc, Gates = new Gate[] { new Gate(Condition.Rested, 0f) } } });
            nx.Extra = null;
            nx.Icon = "v2:comfort";
            nx.Category = "Comfort and Rest";
            nx.TopicTerms = new List<string>() { "Comfort and Rest", "Комфорт и отдых", "Rested bonus", "while rested" };
            // Exposed Temple is the notable on the Stagger chain. It gives DamagePct 0.2 against
            // VsStaggered, where the small nodes give 0.08, and it mirrors the empty notable mb at
            // (-1760, -3680).
            var op = Tree.AddNode("own12582", "Exposed Temple", NodeSize.Notable, Branch.Flesh, new Vector2(1760f, -3680f), new List<Mod> { new Mod(Stat.DamagePct, 0.2f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.VsStaggered } } });
            op.Extra = null;
            op.Icon = "v2:stagger";
            op.Category = "Stagger";
            op.TopicTerms = new List<string>() { "Stagger", "Оглушение", "against staggered targets" };
            // Two modifiers: DamagePct 0.2 scoped to Melee and Attack, and AilmentBuildPct 0.4
            // scoped to Melee and Staggering. The second is why TopicTerms ends with "stagger".
            var pm = Tree.AddNode("own12583", "Shoulder-to-Shoulder Strike", NodeSize.Notable, Branch.Toil, new Vector2(2307f, 3364f), new List<Mod> { new Mod(Stat.DamagePct, 0.2f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Melee, Subject.Attack } }, new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Melee, Subject.Staggering } } });
            pm.Extra = null;
            pm.Icon = "v2:melee";
            pm.Category = "Melee";
            pm.Tags = new List<string>() { "ближний бой", "Melee", "Attack" };
            pm.TopicTerms = new List<string>() { "Melee", "Ближний бой", "melee", "in melee", "attack", "with attacks", "stagger" };
            // Warmth in the Veins at (-4067, 316) mirrors Wound From the Gloom at (4067, 316).
            var pt = Tree.AddNode("own12584", "Warmth in the Veins", NodeSize.Notable, Branch.Steel, new Vector2(-4067f, 316f), new (Stat, float)[] { (Stat.HealingEffectPct, 0.15f) });
            pt.Extra = null;
            pt.Icon = "v2:healing";
            pt.Category = "Healing";
            pt.TopicTerms = new List<string>() { "Healing", "Лечение" };
            pt.MasteryNotable = true;
            pt.MasteryId = "cat:pov:plan-healing";
            // Option Ids o1614 and o1615 keep these options apart from the matching pair on
            // Healer's Gift.
            pt.Options = new List<NodeOption>() { new NodeOption() { Name = "Give the Excess", Id = "o1614", Icon = "v2m:plan-healing-m-ad9fa9f2", Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.MasteryHealing1, 1f, false) } }, new NodeOption() { Name = "Battle Medic", Id = "o1615", Icon = "v2m:plan-healing-m-3fec97f2", Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.MasteryHealing2, 1f, false) } } };
            // ry is the fourth empty Flesh node, opposite Offensive Stagger at (1630, -3670).
            var ry = Tree.AddNode("own12585", "", NodeSize.Small, Branch.Flesh, new Vector2(-1630f, -3670f), new (Stat, float)[] { });
            ry.Extra = null;
            ry.Icon = null;
            ry.Category = "";
            var sk = Tree.AddNode("own12586", "Sneak Attack", NodeSize.Small, Branch.Toil, new Vector2(3993f, 423f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.VsSneak, Subject.Ailment } } });
            sk.Extra = null;
            sk.Icon = "v2:stealth";
            sk.Category = "Stealth";
            sk.TopicTerms = new List<string>() { "Stealth", "Скрытность", "on an unaware target", "ailment", "недуг" };
            // The Rest and Vigour nodes step along the Steel side at (-2089, 3481), (-2199, 3452),
            // (-2363, 3247) and (-2397, 3128), with the notable at (-2307, 3364). The General
            // Melee chain mirrors them.
            var sx = Tree.AddNode("own12587", "Rest and Vigour", NodeSize.Small, Branch.Steel, new Vector2(-2363f, 3247f), new List<Mod> { new Mod(Stat.DurationPct, 0.06f, false) { Overs = new Subject[] { Subject.RestedBonus } } });
            sx.Extra = null;
            sx.Icon = "v2:comfort";
            sx.Category = "Comfort and Rest";
            sx.TopicTerms = new List<string>() { "Comfort and Rest", "Комфорт и отдых", "Rested bonus" };
            var tr = Tree.AddNode("own12588", "Offensive Stagger", NodeSize.Small, Branch.Flesh, new Vector2(1630f, -3670f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.VsStaggered } } });
            tr.Extra = null;
            tr.Icon = "v2:stagger";
            tr.Category = "Stagger";
            tr.TopicTerms = new List<string>() { "Stagger", "Оглушение", "against staggered targets" };
            var ve = Tree.AddNode("own12589", "General Melee", NodeSize.Small, Branch.Toil, new Vector2(2363f, 3247f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Overs = new Subject[] { Subject.Melee, Subject.Attack } } });
            ve.Extra = null;
            ve.Icon = "v2:melee";
            ve.Category = "Melee";
            ve.TopicTerms = new List<string>() { "Melee", "Ближний бой", "melee", "in melee", "attack", "with attacks" };
            var vh = Tree.AddNode("own12590", "Healing", NodeSize.Small, Branch.Steel, new Vector2(-3993f, 423f), new (Stat, float)[] { (Stat.HealingEffectPct, 0.06f) });
            vh.Extra = null;
            vh.Icon = "v2:healing";
            vh.Category = "Healing";
            vh.TopicTerms = new List<string>() { "Healing", "Лечение" };
            // vy is the last empty Flesh node, paired with Offensive Stagger acc at (1510, -3640).
            var vy = Tree.AddNode("own12591", "", NodeSize.Small, Branch.Flesh, new Vector2(-1510f, -3640f), new (Stat, float)[] { });
            vy.Extra = null;
            vy.Icon = null;
            vy.Category = "";
            var xb = Tree.AddNode("own12592", "Sneak Attack", NodeSize.Small, Branch.Toil, new Vector2(3907f, 512f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.VsSneak, Subject.Ailment } } });
            xb.Extra = null;
            xb.Icon = "v2:stealth";
            xb.Category = "Stealth";
            xb.TopicTerms = new List<string>() { "Stealth", "Скрытность", "on an unaware target", "ailment", "недуг" };
            var yy = Tree.AddNode("own12593", "Rest and Vigour", NodeSize.Small, Branch.Steel, new Vector2(-2397f, 3128f), new List<Mod> { new Mod(Stat.DurationPct, 0.06f, false) { Overs = new Subject[] { Subject.RestedBonus } } });
            yy.Extra = null;
            yy.Icon = "v2:comfort";
            yy.Category = "Comfort and Rest";
            yy.TopicTerms = new List<string>() { "Comfort and Rest", "Комфорт и отдых", "Rested bonus" };
            // The five Offensive Stagger and Exposed Temple positions are the empty-node positions
            // with x negated.
            var acc = Tree.AddNode("own12594", "Offensive Stagger", NodeSize.Small, Branch.Flesh, new Vector2(1510f, -3640f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.VsStaggered } } });
            acc.Extra = null;
            acc.Icon = "v2:stagger";
            acc.Category = "Stagger";
            acc.TopicTerms = new List<string>() { "Stagger", "Оглушение", "against staggered targets" };
            var aoe = Tree.AddNode("own12595", "General Melee", NodeSize.Small, Branch.Toil, new Vector2(2397f, 3128f), new List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Overs = new Subject[] { Subject.Melee, Subject.Attack } } });
            aoe.Extra = null;
            aoe.Icon = "v2:melee";
            aoe.Category = "Melee";
            aoe.TopicTerms = new List<string>() { "Melee", "Ближний бой", "melee", "in melee", "attack", "with attacks" };
            var arc = Tree.AddNode("own12596", "Healing", NodeSize.Small, Branch.Steel, new Vector2(-3907f, 512f), new (Stat, float)[] { (Stat.HealingEffectPct, 0.06f) });
            arc.Extra = null;
            arc.Icon = "v2:healing";
            arc.Category = "Healing";
            arc.TopicTerms = new List<string>() { "Healing", "Лечение" };
            // This modifier alone sets From = AffixSource.Comfort and Per = 10, on HealthRegenPct
            // 0.01 with Form.Inc. Its Tags list holds only the Russian label.
            var bas = Tree.AddNode("own12597", "Comfort", NodeSize.Small, Branch.Flesh, new Vector2(-1900f, -3750f), new List<Mod> { new Mod(Stat.HealthRegenPct, 0.01f, false) { Form = Form.Inc, From = AffixSource.Comfort, Per = 10f } });
            bas.Extra = null;
            bas.Icon = "v2:comfort";
            bas.Category = "Comfort and Rest";
            bas.Tags = new List<string>() { "Комфорт" };
            bas.TopicTerms = new List<string>() { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            // This Bombs node gives CritChance 0.12 scoped to Subject.Bombs. At (4198, 230) it
            // lies just outside the Stealth chain and has no mirrored partner.
            var bit = Tree.AddNode("own12598", "Bombs", NodeSize.Small, Branch.Toil, new Vector2(4198f, 230f), new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Bombs } } });
            bit.Extra = null;
            bit.Icon = "v2:bombs";
            bit.Category = "Bombs";
            bit.TopicTerms = new List<string>() { "Bombs", "Бомбы", "bomb", "with bombs" };
            // CostPct -0.04 is the only negative value in this batch. The icon string spells
            // "sceptres", while Category and TopicTerms spell "Scepters".
            var can = Tree.AddNode("own12599", "Sceptres", NodeSize.Small, Branch.Steel, new Vector2(-2298f, 3520f), new List<Mod> { new Mod(Stat.CostPct, -0.04f, false) { Overs = new Subject[] { Subject.Scepters, Subject.Attack } } });
            can.Extra = null;
            can.Icon = "v2:weapon-sceptres";
            can.Category = "Scepters";
            can.TopicTerms = new List<string>() { "Scepters", "Скипетры", "scepter", "with scepters", "attack", "with attacks" };
            // Weapon Oils at (1900, -3750) mirrors Comfort at (-1900, -3750). It scopes PotencyPct
            // 0.06 to Subject.AppliedOil.
            var col = Tree.AddNode("own12600", "Weapon Oils", NodeSize.Small, Branch.Flesh, new Vector2(1900f, -3750f), new List<Mod> { new Mod(Stat.PotencyPct, 0.06f, false) { Overs = new Subject[] { Subject.AppliedOil } } });
            col.Extra = null;
            col.Icon = "v2:oils";
            col.Category = "Weapon Oils";
            col.TopicTerms = new List<string>() { "Weapon Oils", "Оружейные масла", "applied oil" };
            // This second Bombs node mirrors Sceptres at (-2298, 3520). It uses a different stat
            // from the first Bombs node: DoubleBlastChance 0.04 with Form.Flat and no Overs.
            var dmg = Tree.AddNode("own12601", "Bombs", NodeSize.Small, Branch.Toil, new Vector2(2298f, 3520f), new List<Mod> { new Mod(Stat.DoubleBlastChance, 0.04f, false) { Form = Form.Flat } });
            dmg.Extra = null;
            dmg.Icon = "v2:bombs";
            dmg.Category = "Bombs";
            dmg.Tags = new List<string>() { "bombs" };
            // Unlike the first Bombs node, its TopicTerms omit "bomb" and "with bombs"; it is also
            // the only one of the two that sets Tags.
            dmg.TopicTerms = new List<string>() { "Bombs", "Бомбы" };
        }
    }
}
