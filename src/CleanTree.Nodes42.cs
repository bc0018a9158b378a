/*
 * Registers forty passive-tree nodes, with ids own11146 through own11185. Each node comes from one
 * Tree.AddNode call that passes an id, a display name, a size, a branch, a position and its stat
 * modifiers. Display and search properties are then set on the returned node. Two AddNode
 * overloads are used: (Stat, float) tuples for plain bonuses, and a List<Mod> when a modifier
 * needs a Form, Overs subjects, Gates, or From and Per. Four mastery notables also get
 * MasteryNotable, a MasteryId and a list of NodeOption choices, each option carrying its own mods.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Straight-line code with no loops or branches, run entirely for the side effects of
        /// Tree.AddNode. Every block declares its locals in this single method scope. A copied
        /// block must therefore rename all of its locals, or it will not compile.
        /// </summary>
        private static void Nodes42()
        {
            // The tuple overload carries only a stat and a value, with nothing to set Form, Overs
            // or Gates. Here AttrSpirit gets a whole-number 6, while the Inc-form Attribute smalls
            // further down use fractions such as 0.04 on the same stat.
            var c = Tree.AddNode("own11146", "Attribute", NodeSize.Small, Branch.Eitr, new Vector2(113f, 4205f), new(Stat, float)[]{(Stat.AttrSpirit, 6f)});
            // Extra, Icon, Category and TopicTerms are not AddNode arguments; they are assigned
            // after the call returns. Every node in this method sets Extra to null explicitly.
            c.Extra = null;
            c.Icon = "v2:attribute-intelligence";
            c.Category = "Attributes";
            // TopicTerms pairs the English category name with its Russian counterpart. Nodes whose
            // mods target a subject or carry a gate append lowercase phrases for it, such as
            // "shooting" or "on stagger".
            c.TopicTerms = new List<string>
            {
                "Attributes",
                "Атрибуты"
            };
            // The fw knockback small later repeats this stat and value at a nearby position. The
            // two share content only and remain separate nodes with their own ids.
            var e = Tree.AddNode("own11147", "Outgoing Knockback", NodeSize.Small, Branch.War, new Vector2(-3660f, -2070f), new(Stat, float)[]{(Stat.KnockbackPct, 0.04f)});
            e.Extra = null;
            e.Icon = "v2:knockback";
            e.Category = "Knockback";
            e.TopicTerms = new List<string>
            {
                "Knockback",
                "Отталкивание"
            };
            // The List<Mod> path first spreads the AddNode arguments over locals. Size and branch
            // are plain ints cast to NodeSize and Branch at the call. Renumbering either enum
            // therefore moves these nodes silently, while calls written with named members such as
            // NodeSize.Small follow the rename.
            var g = "own11148"; var h = "Ranged Combat"; var i = 1; var j = 12; var k = new Vector2(3623f, -2135f);
            // a is declared once here and rebound to a new list before each later Mod-based node.
            // That way, mods for one node are never appended to a list already handed to an
            // earlier AddNode call.
            var a = new List<Mod>();
            // Form.Inc with Overs set to Shooting ties the crit bonus to that subject. The third
            // constructor argument is false here, as in every Mod in this method.
            a.Add(new Mod(Stat.CritChance, 0.12f, false){Form = Form.Inc, Overs = new []{Subject.Shooting}});
            var m = Tree.AddNode(g, h, (NodeSize)i, (Branch)j, k, a);
            m.Extra = null;
            m.Icon = "v2:projectiles";
            m.Category = "Projectiles";
            m.TopicTerms = new List<string>
            {
                "Projectiles",
                "Снаряды",
                "shooting",
                "when shooting"
            };
            // Same stat as the 6-point tuple nodes, but as a Mod with Form.Inc and value 0.04. The
            // tuple overload has no way to express a Form, so the List<Mod> overload is required
            // whenever Form, Overs, Gates, From or Per matters.
            var u = Tree.AddNode("own11149", "Attribute", NodeSize.Small, Branch.Eitr, new Vector2(37f, 4205f), new List<Mod>(){new Mod(Stat.AttrSpirit, 0.04f, false){Form = Form.Inc}});
            u.Extra = null;
            u.Icon = "v2:attribute-intelligence";
            u.Category = "Attributes";
            u.TopicTerms = new List<string>
            {
                "Attributes",
                "Атрибуты"
            };
            // This node combines two mods: a subject-restricted damage mod and a value-1
            // AlwaysBurning mod.
            var w = "own11150"; var x = "Eternal Pyre"; var y = 3; var z = 9; var ac = new Vector2(-3798f, -1994f);
            a = new List<Mod>();
            // Unlike the fraction-valued Pct mods elsewhere, this one is 4 with Form.Flat and also
            // sets From to AffixSource.Health and Per to 100. Its amount therefore depends on how
            // consumers of Mod read those two fields, so they should be changed together.
            a.Add(new Mod(Stat.AilmentDamagePct, 4f, false){Form = Form.Flat, Overs = new []{Subject.Burning}, From = AffixSource.Health, Per = 100f});
            // No initializer is given, so this mod keeps Mod's default Form and has no Overs or
            // Gates. Only the stat and the value 1 describe it.
            a.Add(new Mod(Stat.AlwaysBurning, 1f, false));
            var an = Tree.AddNode(w, x, (NodeSize)y, (Branch)z, ac, a);
            an.Extra = null;
            // Icons with the "v2m:" prefix name art specific to one node or option, here embedding
            // the node id. "v2:" icons are shared across many nodes of a category.
            an.Icon = "v2m:newtry-keystone-own11150";
            an.Category = "Fire and Burning";
            an.TopicTerms = new List<string>
            {
                "Fire and Burning",
                "Огонь и горение",
                "burning",
                "горение"
            };
            // A keystone built through the tuple overload, with three pairs in one array. Two
            // values are negative, -100 carry weight and -0.25 fall damage, beside a +0.15 jump
            // value. The signs carry the direction, since tuples cannot set a Form.
            var at = Tree.AddNode("own11151", "Featherlight", NodeSize.Keystone, Branch.Wind, new Vector2(3260f, -2010f), new(Stat, float)[]{(Stat.CarryWeightFlat, -100f), (Stat.JumpPct, 0.15f), (Stat.FallDamagePct, -0.25f)});
            at.Extra = null;
            at.Icon = "v2m:newtry-keystone-own11151";
            at.Category = "Jumping";
            // Tags is set on only some nodes: this keystone, the Airborne smalls lf, ny and re,
            // and Runes on the Wind. Where present it holds Russian labels alone, unlike the
            // bilingual TopicTerms.
            at.Tags = new List<string>
            {
                "прыжок и движение",
                "кейстоун"
            };
            at.TopicTerms = new List<string>
            {
                "Jumping",
                "Прыжки"
            };
            // Notable counterpart of the 6-point Attribute smalls: the same AttrSpirit stat at 15,
            // still through the tuple overload.
            var bg = Tree.AddNode("own11152", "Allfather's Spark", NodeSize.Notable, Branch.Eitr, new Vector2(172f, 4286f), new(Stat, float)[]{(Stat.AttrSpirit, 15f)});
            bg.Extra = null;
            bg.Icon = "v2:attribute-intelligence";
            bg.Category = "Attributes";
            bg.TopicTerms = new List<string>
            {
                "Attributes",
                "Атрибуты"
            };
            // Cast size 2 is shared by the four mastery notables and by True Shot, which sets no
            // mastery fields. Mastery status comes from the properties assigned after AddNode, not
            // from the size argument.
            var bi = "own11153"; var bl = "Giant's Press"; var bp = 2; var br = 9; var by = new Vector2(-3596f, -1988f);
            a = new List<Mod>();
            // Gate.On builds a gate from a trigger plus a number, whereas the Airborne nodes use
            // new Gate(Condition). The matching phrase "on primary attack hit" in TopicTerms is
            // written out literally below.
            a.Add(new Mod(Stat.KnockbackPct, 0.15f, false){Gates = new []{Gate.On(Trigger.PrimaryAttackHit, 3f)}});
            var cb = Tree.AddNode(bi, bl, (NodeSize)bp, (Branch)br, by, a);
            cb.Extra = null;
            cb.Icon = "v2:knockback";
            cb.Category = "Knockback";
            cb.TopicTerms = new List<string>
            {
                "Knockback",
                "Отталкивание",
                "on primary attack hit",
                "при попадании основной атакой"
            };
            // Only four nodes in this method set these mastery fields: Giant's Press, Faltering
            // Ranks, Shards of Winter and Runes on the Wind. Each MasteryId starts with
            // "cat:pov:".
            cb.MasteryNotable = true;
            cb.MasteryId = "cat:pov:plan-knockback";
            // Each NodeOption has its own Mods list, kept apart from the node's own mods passed to
            // AddNode. Broken is false and Extra is null on every option in this method.
            cb.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // Option names are kept exactly as given, some in English and some in Russian.
                    // The option Ids o1874 to o1876 use their own "o" numbering, separate from the
                    // node ids. Of the three options, only Toppling Blow's mod sets a Form, Flat;
                    // the other two use an empty initializer.
                    Name = "Knockback Wave",
                    Id = "o1874",
                    Icon = "v2m:plan-knockback-m-56fed205",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.KnockbackWave, 1f, false){}
                    }
                },
                new NodeOption
                {
                    Name = "Обратный импульс",
                    Id = "o1875",
                    Icon = "v2m:newtry-KnockbackInvert",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.KnockbackInvert, 1f, false){}
                    }
                },
                new NodeOption
                {
                    Name = "Toppling Blow",
                    Id = "o1876",
                    Icon = "v2m:newtry-KnockbackStagger",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.KnockbackStagger, 1f, false){Form = Form.Flat}
                    }
                }
            };
            // True Shot repeats the Ranged Combat crit mod with the same Form.Inc and Shooting
            // subject, raising the value from 0.12 to 0.3.
            var dv = "own11154"; var dx = "True Shot"; var dy = 2; var el = 12; var em = new Vector2(3520f, -2120f);
            a = new List<Mod>();
            a.Add(new Mod(Stat.CritChance, 0.3f, false){Form = Form.Inc, Overs = new []{Subject.Shooting}});
            var ep = Tree.AddNode(dv, dx, (NodeSize)dy, (Branch)el, em, a);
            ep.Extra = null;
            ep.Icon = "v2:projectiles";
            ep.Category = "Projectiles";
            ep.TopicTerms = new List<string>
            {
                "Projectiles",
                "Снаряды",
                "shooting",
                "when shooting"
            };
            // Notable form of the 0.04 Inc Attribute small: the same stat and Form at 0.1.
            var fr = Tree.AddNode("own11155", "Raven's Thought", NodeSize.Notable, Branch.Eitr, new Vector2(76f, 4108f), new List<Mod>(){new Mod(Stat.AttrSpirit, 0.1f, false){Form = Form.Inc}});
            fr.Extra = null;
            fr.Icon = "v2:attribute-intelligence";
            fr.Category = "Attributes";
            fr.TopicTerms = new List<string>
            {
                "Attributes",
                "Атрибуты"
            };
            // Identical in stat and value to the first knockback small; only the id and position
            // differ.
            var fw = Tree.AddNode("own11156", "Outgoing Knockback", NodeSize.Small, Branch.War, new Vector2(-3470f, -1910f), new(Stat, float)[]{(Stat.KnockbackPct, 0.04f)});
            fw.Extra = null;
            fw.Icon = "v2:knockback";
            fw.Category = "Knockback";
            fw.TopicTerms = new List<string>
            {
                "Knockback",
                "Отталкивание"
            };
            var fz = "own11157"; var ga = "Shot Preparation"; var gb = 1; var gc = 12; var gd = new Vector2(3389f, -2050f);
            a = new List<Mod>();
            // One node, two subjects: draw speed over Bows and reload speed over Crossbows, each
            // 0.04. Both are left at Mod's default Form rather than an explicit Inc.
            a.Add(new Mod(Stat.DrawSpeedPct, 0.04f, false){Overs = new []{Subject.Bows}});
            a.Add(new Mod(Stat.ReloadSpeedPct, 0.04f, false){Overs = new []{Subject.Crossbows}});
            var go = Tree.AddNode(fz, ga, (NodeSize)gb, (Branch)gc, gd, a);
            go.Extra = null;
            go.Icon = "v2:projectiles";
            go.Category = "Projectiles";
            go.TopicTerms = new List<string>
            {
                "Projectiles",
                "Снаряды",
                "shooting",
                "when shooting"
            };
            // Third 6-point AttrSpirit small, placed lower than the others at y 3960.
            var gs = Tree.AddNode("own11158", "Attribute", NodeSize.Small, Branch.Eitr, new Vector2(81f, 3960f), new(Stat, float)[]{(Stat.AttrSpirit, 6f)});
            gs.Extra = null;
            gs.Icon = "v2:attribute-intelligence";
            gs.Category = "Attributes";
            gs.TopicTerms = new List<string>
            {
                "Attributes",
                "Атрибуты"
            };
            // The stagger smalls sit close together, roughly between x -3510 and -3259 and between
            // y -2314 and -2013.
            var gy = "own11159"; var gz = "Offensive Stagger"; var hd = 1; var hh = 9; var hi = new Vector2(-3300f, -2030f);
            a = new List<Mod>();
            // Stagger smalls alternate between AilmentBuildPct 0.16 and AilmentDurationPct 0.04,
            // both over Staggering with default Form. The Faltering Ranks notable raises the build
            // value to 0.4 and sets Form.Inc.
            a.Add(new Mod(Stat.AilmentBuildPct, 0.16f, false){Overs = new []{Subject.Staggering}});
            var hr = Tree.AddNode(gy, gz, (NodeSize)hd, (Branch)hh, hi, a);
            hr.Extra = null;
            hr.Icon = "v2:stagger";
            hr.Category = "Stagger";
            hr.TopicTerms = new List<string>
            {
                "Stagger",
                "Оглушение",
                "stagger"
            };
            // The @ prefix makes keywords usable as local names: @if, @in and @int here and
            // further down, and @or, whose word is a contextual keyword.
            var hz = "own11160"; var ic = "Ice Crystals"; var id = 1; var @if = 12; var @in = new Vector2(3408f, -1843f);
            a = new List<Mod>();
            // Limit with value 1 over IceCrystal. The three smalls it, ss and wa carry this exact
            // mod, and Shards of Winter carries it with value 2.
            a.Add(new Mod(Stat.Limit, 1f, false){Overs = new []{Subject.IceCrystal}});
            var it = Tree.AddNode(hz, ic, (NodeSize)id, (Branch)@if, @in, a);
            it.Extra = null;
            it.Icon = "v2:ice-crystals";
            it.Category = "Ice Crystals";
            it.TopicTerms = new List<string>
            {
                "Ice Crystals",
                "Ледяные кристаллы",
                "ice crystal",
                "for ice crystals"
            };
            var jz = "own11161"; var kb = "Airborne"; var kg = 1; var ks = 13; var kv = new Vector2(-108f, 3873f);
            a = new List<Mod>();
            // new Gate(Condition.Airborne) attaches the Airborne condition to this bonus.
            // EitrRegenPct 0.24 Inc with this gate appears on three smalls: lf, ti and yy.
            a.Add(new Mod(Stat.EitrRegenPct, 0.24f, false){Form = Form.Inc, Gates = new []{new Gate(Condition.Airborne)}});
            var lf = Tree.AddNode(jz, kb, (NodeSize)kg, (Branch)ks, kv, a);
            lf.Extra = null;
            lf.Icon = "v2:air";
            lf.Category = "Airborne";
            lf.Tags = new List<string>
            {
                "В воздухе"
            };
            lf.TopicTerms = new List<string>
            {
                "Airborne",
                "В воздухе",
                "airborne"
            };
            // Same content as the earlier Offensive Stagger build node, at a nearby position.
            var lr = "own11162"; var ls = "Offensive Stagger"; var lv = 1; var lx = 9; var lz = new Vector2(-3377f, -2013f);
            a = new List<Mod>();
            a.Add(new Mod(Stat.AilmentBuildPct, 0.16f, false){Overs = new []{Subject.Staggering}});
            var md = Tree.AddNode(lr, ls, (NodeSize)lv, (Branch)lx, lz, a);
            md.Extra = null;
            md.Icon = "v2:stagger";
            md.Category = "Stagger";
            md.TopicTerms = new List<string>
            {
                "Stagger",
                "Оглушение",
                "stagger"
            };
            var mf = "own11163"; var mm = "Ice Crystals"; var mr = 1; var ms = 12; var mt = new Vector2(3432f, -1918f);
            a = new List<Mod>();
            // AreaPct 0.04 over IceCrystal with default Form. The Airborne area nodes instead use
            // 0.12 with Form.Inc and a gate rather than a subject.
            a.Add(new Mod(Stat.AreaPct, 0.04f, false){Overs = new []{Subject.IceCrystal}});
            var nh = Tree.AddNode(mf, mm, (NodeSize)mr, (Branch)ms, mt, a);
            nh.Extra = null;
            nh.Icon = "v2:ice-crystals";
            nh.Category = "Ice Crystals";
            nh.TopicTerms = new List<string>
            {
                "Ice Crystals",
                "Ледяные кристаллы",
                "ice crystal",
                "for ice crystals"
            };
            var nr = "own11164"; var ns = "Airborne"; var nt = 1; var nv = 13; var nw = new Vector2(-55f, 3931f);
            a = new List<Mod>();
            // ProjectileSpeedPct 0.12 Inc under the Airborne gate. The hot node later repeats this
            // mod.
            a.Add(new Mod(Stat.ProjectileSpeedPct, 0.12f, false){Form = Form.Inc, Gates = new []{new Gate(Condition.Airborne)}});
            var ny = Tree.AddNode(nr, ns, (NodeSize)nt, (Branch)nv, nw, a);
            ny.Extra = null;
            ny.Icon = "v2:air";
            ny.Category = "Airborne";
            ny.Tags = new List<string>
            {
                "В воздухе"
            };
            ny.TopicTerms = new List<string>
            {
                "Airborne",
                "В воздухе",
                "airborne"
            };
            var of = "own11165"; var ok = "Offensive Stagger"; var on = 1; var op = 9; var @or = new Vector2(-3259f, -2098f);
            a = new List<Mod>();
            // The duration variant of the stagger smalls: 0.04 over Staggering, repeated later by
            // des.
            a.Add(new Mod(Stat.AilmentDurationPct, 0.04f, false){Overs = new []{Subject.Staggering}});
            var ox = Tree.AddNode(of, ok, (NodeSize)on, (Branch)op, @or, a);
            ox.Extra = null;
            ox.Icon = "v2:stagger";
            ox.Category = "Stagger";
            ox.TopicTerms = new List<string>
            {
                "Stagger",
                "Оглушение",
                "stagger"
            };
            var pa = "own11166"; var pf = "Ice Crystals"; var pk = 1; var pl = 12; var pm = new Vector2(3446f, -1773f);
            a = new List<Mod>();
            // StatusDurationPct 0.08 over IceCrystal, also carried by dst further down.
            a.Add(new Mod(Stat.StatusDurationPct, 0.08f, false){Overs = new []{Subject.IceCrystal}});
            var pr = Tree.AddNode(pa, pf, (NodeSize)pk, (Branch)pl, pm, a);
            pr.Extra = null;
            pr.Icon = "v2:ice-crystals";
            pr.Category = "Ice Crystals";
            pr.TopicTerms = new List<string>
            {
                "Ice Crystals",
                "Ледяные кристаллы",
                "ice crystal",
                "for ice crystals"
            };
            var pt = "own11167"; var pv = "Airborne"; var px = 1; var ra = 13; var rb = new Vector2(-187f, 3871f);
            a = new List<Mod>();
            // AreaPct 0.12 Inc under the Airborne gate, repeated by eye.
            a.Add(new Mod(Stat.AreaPct, 0.12f, false){Form = Form.Inc, Gates = new []{new Gate(Condition.Airborne)}});
            var re = Tree.AddNode(pt, pv, (NodeSize)px, (Branch)ra, rb, a);
            re.Extra = null;
            re.Icon = "v2:air";
            re.Category = "Airborne";
            re.Tags = new List<string>
            {
                "В воздухе"
            };
            re.TopicTerms = new List<string>
            {
                "Airborne",
                "В воздухе",
                "airborne"
            };
            // Another 0.16 build small over Staggering at its own position.
            var ru = "own11168"; var rx = "Offensive Stagger"; var ry = 1; var rz = 9; var sb = new Vector2(-3344f, -2099f);
            a = new List<Mod>();
            a.Add(new Mod(Stat.AilmentBuildPct, 0.16f, false){Overs = new []{Subject.Staggering}});
            var se = Tree.AddNode(ru, rx, (NodeSize)ry, (Branch)rz, sb, a);
            se.Extra = null;
            se.Icon = "v2:stagger";
            se.Category = "Stagger";
            se.TopicTerms = new List<string>
            {
                "Stagger",
                "Оглушение",
                "stagger"
            };
            var sh = "own11169"; var sk = "Ice Crystals"; var sl = 1; var sm = 12; var sp = new Vector2(3490f, -1846f);
            a = new List<Mod>();
            // Second of the three Limit 1 IceCrystal smalls.
            a.Add(new Mod(Stat.Limit, 1f, false){Overs = new []{Subject.IceCrystal}});
            var ss = Tree.AddNode(sh, sk, (NodeSize)sl, (Branch)sm, sp, a);
            ss.Extra = null;
            ss.Icon = "v2:ice-crystals";
            ss.Category = "Ice Crystals";
            ss.TopicTerms = new List<string>
            {
                "Ice Crystals",
                "Ледяные кристаллы",
                "ice crystal",
                "for ice crystals"
            };
            var sw = "own11170"; var sx = "Airborne"; var sz = 1; var ta = 13; var tb = new Vector2(-146f, 3945f);
            a = new List<Mod>();
            a.Add(new Mod(Stat.EitrRegenPct, 0.24f, false){Form = Form.Inc, Gates = new []{new Gate(Condition.Airborne)}});
            var ti = Tree.AddNode(sw, sx, (NodeSize)sz, (Branch)ta, tb, a);
            ti.Extra = null;
            ti.Icon = "v2:air";
            ti.Category = "Airborne";
            // No Tags are assigned to this Airborne small, so only TopicTerms carry its Airborne
            // labels. The same holds for yy, eye and hot.
            ti.TopicTerms = new List<string>
            {
                "Airborne",
                "В воздухе",
                "airborne"
            };
            var to = "own11171"; var tr = "Offensive Stagger"; var tu = 1; var tv = 9; var tw = new Vector2(-3413f, -2202f);
            a = new List<Mod>();
            // A further repeat of the 0.16 Staggering build small.
            a.Add(new Mod(Stat.AilmentBuildPct, 0.16f, false){Overs = new []{Subject.Staggering}});
            var up = Tree.AddNode(to, tr, (NodeSize)tu, (Branch)tv, tw, a);
            up.Extra = null;
            up.Icon = "v2:stagger";
            up.Category = "Stagger";
            up.TopicTerms = new List<string>
            {
                "Stagger",
                "Оглушение",
                "stagger"
            };
            var vd = "own11172"; var ve = "Ice Crystals"; var vg = 1; var vh = 12; var vs = new Vector2(3613f, -1855f);
            a = new List<Mod>();
            // Third Limit 1 IceCrystal small.
            a.Add(new Mod(Stat.Limit, 1f, false){Overs = new []{Subject.IceCrystal}});
            var wa = Tree.AddNode(vd, ve, (NodeSize)vg, (Branch)vh, vs, a);
            wa.Extra = null;
            wa.Icon = "v2:ice-crystals";
            wa.Category = "Ice Crystals";
            wa.TopicTerms = new List<string>
            {
                "Ice Crystals",
                "Ледяные кристаллы",
                "ice crystal",
                "for ice crystals"
            };
            var wg = "own11173"; var wk = "Airborne"; var wp = 1; var wr = 13; var xb = new Vector2(-200f, 4057f);
            a = new List<Mod>();
            // Third EitrRegenPct 0.24 Inc small under the Airborne gate.
            a.Add(new Mod(Stat.EitrRegenPct, 0.24f, false){Form = Form.Inc, Gates = new []{new Gate(Condition.Airborne)}});
            var yy = Tree.AddNode(wg, wk, (NodeSize)wp, (Branch)wr, xb, a);
            yy.Extra = null;
            yy.Icon = "v2:air";
            yy.Category = "Airborne";
            yy.TopicTerms = new List<string>
            {
                "Airborne",
                "В воздухе",
                "airborne"
            };
            var zd = "own11174"; var zl = "Faltering Ranks"; var zs = 2; var zw = 9; var acc = new Vector2(-3462f, -2280f);
            a = new List<Mod>();
            // The two mods on this notable differ in kind. The first is build 0.4 Inc over
            // Staggering. The second is knockback 0.15 Inc gated by Gate.On(Trigger.Stagger, 3f),
            // which matches the added term "on stagger". Giant's Press uses the same 0.15 and 3
            // with PrimaryAttackHit and no Form.
            a.Add(new Mod(Stat.AilmentBuildPct, 0.4f, false){Form = Form.Inc, Overs = new []{Subject.Staggering}});
            a.Add(new Mod(Stat.KnockbackPct, 0.15f, false){Form = Form.Inc, Gates = new []{Gate.On(Trigger.Stagger, 3f)}});
            var adj = Tree.AddNode(zd, zl, (NodeSize)zs, (Branch)zw, acc, a);
            adj.Extra = null;
            adj.Icon = "v2:stagger";
            adj.Category = "Stagger";
            adj.TopicTerms = new List<string>
            {
                "Stagger",
                "Оглушение",
                "stagger",
                "on stagger"
            };
            // Mastery fields for the stagger notable, with MasteryId "cat:pov:plan-stagger".
            adj.MasteryNotable = true;
            adj.MasteryId = "cat:pov:plan-stagger";
            adj.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // Each option holds a single mod with value 1 and an empty initializer,
                    // MasteryStagger1 or MasteryStagger2.
                    Name = "Crushing Blow",
                    Id = "o1623",
                    Icon = "v2m:plan-stagger-m-59133c56",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.MasteryStagger1, 1f, false){}
                    }
                },
                new NodeOption
                {
                    Name = "Precise Control",
                    Id = "o1624",
                    Icon = "v2m:plan-stagger-m-f62a8ece",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.MasteryStagger2, 1f, false){}
                    }
                }
            };
            var any = "own11175"; var aoe = "Shards of Winter"; var api = 2; var arc = 12; var arg = new Vector2(3706f, -1858f);
            a = new List<Mod>();
            // Limit 2 over IceCrystal, twice the value used by each small.
            a.Add(new Mod(Stat.Limit, 2f, false){Overs = new []{Subject.IceCrystal}});
            // CrystalOnFreeze has value 1 and no initializer, so it carries no subject or gate.
            a.Add(new Mod(Stat.CrystalOnFreeze, 1f, false));
            var ask = Tree.AddNode(any, aoe, (NodeSize)api, (Branch)arc, arg, a);
            ask.Extra = null;
            ask.Icon = "v2:ice-crystals";
            ask.Category = "Ice Crystals";
            ask.TopicTerms = new List<string>
            {
                "Ice Crystals",
                "Ледяные кристаллы",
                "ice crystal",
                "for ice crystals"
            };
            ask.MasteryNotable = true;
            ask.MasteryId = "cat:pov:newtry-crystals";
            ask.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // Two options, each holding a single value-1 mod: CrystalObstacle and
                    // CrystalImpact.
                    Name = "Ледяная преграда",
                    Id = "o1948",
                    Icon = "v2m:n-ice",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.CrystalObstacle, 1f, false){}
                    }
                },
                new NodeOption
                {
                    Name = "Раздробить лёд",
                    Id = "o1949",
                    Icon = "v2m:newtry-CrystalImpact",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.CrystalImpact, 1f, false){}
                    }
                }
            };
            var box = "own11176"; var btn = "Runes on the Wind"; var buf = 2; var buy = 13; var cam = new Vector2(-244f, 4138f);
            a = new List<Mod>();
            // Both mods use the Airborne gate, but each builds its own Gate array. The regen mod
            // is 0.6 Inc, against 0.24 on the smalls.
            a.Add(new Mod(Stat.EitrRegenPct, 0.6f, false){Form = Form.Inc, Gates = new []{new Gate(Condition.Airborne)}});
            // ExtraProjectiles is Flat 1, the only Flat mod on an Airborne node in this method.
            a.Add(new Mod(Stat.ExtraProjectiles, 1f, false){Form = Form.Flat, Gates = new []{new Gate(Condition.Airborne)}});
            var cat = Tree.AddNode(box, btn, (NodeSize)buf, (Branch)buy, cam, a);
            cat.Extra = null;
            // The icon here is v2:additional-projectiles, unlike the v2:air icon on the other
            // Airborne nodes, while Category stays "Airborne".
            cat.Icon = "v2:additional-projectiles";
            cat.Category = "Airborne";
            cat.Tags = new List<string>
            {
                "В воздухе"
            };
            cat.TopicTerms = new List<string>
            {
                "Airborne",
                "В воздухе",
                "airborne"
            };
            cat.MasteryNotable = true;
            cat.MasteryId = "cat:pov:newtry-airborne";
            // Only one option is offered here, a single AirCastRecoil mod at 1.
            cat.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    Name = "Воздушная отдача",
                    Id = "o1950",
                    Icon = "v2m:v2-recoil",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.AirCastRecoil, 1f, false){}
                    }
                }
            };
            var cur = "own11177"; var cut = "Offensive Stagger"; var day = 1; var def = 9; var deg = new Vector2(-3398f, -2314f);
            a = new List<Mod>();
            // Second AilmentDurationPct 0.04 small over Staggering.
            a.Add(new Mod(Stat.AilmentDurationPct, 0.04f, false){Overs = new []{Subject.Staggering}});
            var des = Tree.AddNode(cur, cut, (NodeSize)day, (Branch)def, deg, a);
            des.Extra = null;
            des.Icon = "v2:stagger";
            des.Category = "Stagger";
            des.TopicTerms = new List<string>
            {
                "Stagger",
                "Оглушение",
                "stagger"
            };
            var dim = "own11178"; var dir = "Ice Crystals"; var dmg = 1; var dot = 12; var dps = new Vector2(3703f, -1786f);
            a = new List<Mod>();
            // Second StatusDurationPct 0.08 small over IceCrystal.
            a.Add(new Mod(Stat.StatusDurationPct, 0.08f, false){Overs = new []{Subject.IceCrystal}});
            var dst = Tree.AddNode(dim, dir, (NodeSize)dmg, (Branch)dot, dps, a);
            dst.Extra = null;
            dst.Icon = "v2:ice-crystals";
            dst.Category = "Ice Crystals";
            dst.TopicTerms = new List<string>
            {
                "Ice Crystals",
                "Ледяные кристаллы",
                "ice crystal",
                "for ice crystals"
            };
            var dur = "own11179"; var ems = "Airborne"; var end = 1; var env = 13; var eps = new Vector2(-305f, 4100f);
            a = new List<Mod>();
            // Second AreaPct 0.12 Inc small under the Airborne gate.
            a.Add(new Mod(Stat.AreaPct, 0.12f, false){Form = Form.Inc, Gates = new []{new Gate(Condition.Airborne)}});
            var eye = Tree.AddNode(dur, ems, (NodeSize)end, (Branch)env, eps, a);
            eye.Extra = null;
            eye.Icon = "v2:air";
            eye.Category = "Airborne";
            eye.TopicTerms = new List<string>
            {
                "Airborne",
                "В воздухе",
                "airborne"
            };
            var far = "own11180"; var fed = "Offensive Stagger"; var fit = 1; var fix = 9; var fmt = new Vector2(-3510f, -2232f);
            a = new List<Mod>();
            // Last of the 0.16 Staggering build smalls.
            a.Add(new Mod(Stat.AilmentBuildPct, 0.16f, false){Overs = new []{Subject.Staggering}});
            var fog = Tree.AddNode(far, fed, (NodeSize)fit, (Branch)fix, fmt, a);
            fog.Extra = null;
            fog.Icon = "v2:stagger";
            fog.Category = "Stagger";
            fog.TopicTerms = new List<string>
            {
                "Stagger",
                "Оглушение",
                "stagger"
            };
            var fov = "own11181"; var fwd = "Ice Crystals"; var gap = 1; var gem = 12; var gen = new Vector2(3688f, -1924f);
            a = new List<Mod>();
            // Second AreaPct 0.04 small over IceCrystal.
            a.Add(new Mod(Stat.AreaPct, 0.04f, false){Overs = new []{Subject.IceCrystal}});
            var got = Tree.AddNode(fov, fwd, (NodeSize)gap, (Branch)gem, gen, a);
            got.Extra = null;
            got.Icon = "v2:ice-crystals";
            got.Category = "Ice Crystals";
            got.TopicTerms = new List<string>
            {
                "Ice Crystals",
                "Ледяные кристаллы",
                "ice crystal",
                "for ice crystals"
            };
            var had = "own11182"; var has = "Airborne"; var hay = 1; var hex = 13; var hid = new Vector2(-178f, 4156f);
            a = new List<Mod>();
            // Second ProjectileSpeedPct 0.12 Inc small under the Airborne gate.
            a.Add(new Mod(Stat.ProjectileSpeedPct, 0.12f, false){Form = Form.Inc, Gates = new []{new Gate(Condition.Airborne)}});
            var hot = Tree.AddNode(had, has, (NodeSize)hay, (Branch)hex, hid, a);
            hot.Extra = null;
            hot.Icon = "v2:air";
            hot.Category = "Airborne";
            hot.TopicTerms = new List<string>
            {
                "Airborne",
                "В воздухе",
                "airborne"
            };
            var hub = "own11183"; var hud = "Tower Shields"; var hue = 1; var hum = 9; var ice = new Vector2(-3070f, -2270f);
            a = new List<Mod>();
            // BlockPowerPct 0.06 over TowerShield with default Form. Its icon and category are
            // separate from the stagger nodes near it.
            a.Add(new Mod(Stat.BlockPowerPct, 0.06f, false){Overs = new []{Subject.TowerShield}});
            var idx = Tree.AddNode(hub, hud, (NodeSize)hue, (Branch)hum, ice, a);
            idx.Extra = null;
            idx.Icon = "v2:block";
            idx.Category = "Tower Shields";
            idx.TopicTerms = new List<string>
            {
                "Tower Shields",
                "Башенные щиты",
                "tower shield",
                "with tower shields"
            };
            // Passing Array.Empty<(Stat, float)>() selects the tuple overload with no bonuses. The
            // node reuses its id as its name, and Icon and Category are null. Unlike every other
            // node in this method, no TopicTerms are assigned.
            var img = Tree.AddNode("own11184", "own11184", NodeSize.Small, Branch.Wind, new Vector2(3501f, -1524f), Array.Empty<(Stat, float)>());
            img.Extra = null;
            img.Icon = null;
            img.Category = null;
            var imp = "own11185"; var inc = "Staves"; var ink = 1; var @int = 13; var inv = new Vector2(-431f, 3794f);
            a = new List<Mod>();
            // DamagePct 0.08 over Staves with default Form, the last node registered by this
            // method.
            a.Add(new Mod(Stat.DamagePct, 0.08f, false){Overs = new []{Subject.Staves}});
            var job = Tree.AddNode(imp, inc, (NodeSize)ink, (Branch)@int, inv, a);
            job.Extra = null;
            job.Icon = "v2:weapon-staves";
            job.Category = "Staves";
            job.TopicTerms = new List<string>
            {
                "Staves",
                "Посохи",
                "staff",
                "with staves"
            };
        }
    }
}
