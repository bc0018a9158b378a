/*
 * Runs the in-game checks as coroutines. Each check clears the player, sets stat rows with Rows
 * and waits briefly before it reads anything. It then compares damage previews, catalog values,
 * hit counts or character-sheet text against expected numbers and logs the result through C1029 or
 * Ac. Combat1110Step runs three labelled checks in order and gives each one a fresh player and a
 * trip to the arena. Wherever a check changes shared state (a private static field, a Harmony
 * patch, the player's position), it restores that state in a finally block. The C12 helpers spawn
 * a prefab, measure LevitateStorm.Soak and destroy objects.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Gems;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Checks three things: crossbow damage raises only the Arbalest's preview, the bolt's
        /// preview ignores that bonus, and the ammo share of a shot leaves out chop and pickaxe
        /// damage.
        /// </summary>
        private static IEnumerator C1029Crossbow(Player p)
        {
            Clear(p);
            var xbow = GiveRaw(p, "CrossbowArbalest");
            // Falls back through three bolt kinds. If either item is still null, one failure names
            // which one is missing and the check ends.
            var bolt = GiveRaw(p, "BoltBlackmetal") ?? GiveRaw(p, "BoltIron") ?? GiveRaw(p, "BoltBone");
            if (xbow == null || bolt == null) { C1029(false, $"items: CrossbowArbalest {xbow != null}, bolt {bolt != null}"); yield break; }

            // No mods gives the baseline. The short wait lets the rows take effect before the
            // previews read Progress.Current.Stats.
            Rows();                                                   // bare
            yield return W(0.4f);
            float bare = Preview.Typed(xbow, Progress.Current.Stats).GetTotalDamage();
            float boltBare = Preview.Typed(bolt, Progress.Current.Stats).GetTotalDamage();

            // The increased bonus covers only the Crossbows subject, so the bolt's preview must
            // stay within 0.5 of its bare value.
            Rows(new Mod(Stat.DamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } });
            yield return W(0.4f);
            float dealt = Preview.Typed(xbow, Progress.Current.Stats).GetTotalDamage();
            float boltDealt = Preview.Typed(bolt, Progress.Current.Stats).GetTotalDamage();
            C1029(bare > 0 && dealt > bare * ArenaFlat, $"Arbalest tooltip with +50% crossbow damage: {bare:0.#} -> {dealt:0.#}");
            C1029(Mathf.Abs(boltDealt - boltBare) < 0.5f, $"bolt tooltip ignores crossbow damage: {boltBare:0.#} -> {boltDealt:0.#}");

            Rows();                                                   // and the shot's split of the two damages
            yield return W(ArenaBumpsMax);
            // The field is set to a test attack that carries both the weapon and the ammo just
            // before AmmoShare is called. The finally restores the previous value even if the call
            // throws.
            var field = AccessTools.Field(typeof(ProjectileMods), "creatingProjectile");
            var keep = field.GetValue(null);
            var atk = xbow.m_shared.m_attack.Clone();
            atk.m_weapon = xbow; atk.m_ammoItem = bolt;
            float share;
            try
            {
                field.SetValue(null, atk);
                share = ProjectileMods.AmmoShare();
            }
            finally { field.SetValue(null, keep); }
            var xd = xbow.GetDamage();
            var bd = bolt.GetDamage();
            // The expected share drops chop and pickaxe from both totals. For example, a crossbow
            // total of 120 with chop 20 gives arrow 100; with a bolt total of 50, expect is 50/150
            // = 0.333, and the share must land within 0.005 of it.
            float arrow = xd.GetTotalDamage() - xd.m_chop - xd.m_pickaxe;
            float mine = bd.GetTotalDamage() - bd.m_chop - bd.m_pickaxe;
            float expect = mine / (arrow + mine);
            Line($"  Arbalest damage: pierce {xd.m_pierce:0}, chop {xd.m_chop:0}; bolt pierce {bd.m_pierce:0}");
            C1029(Mathf.Abs(share - expect) < 0.005f, $"bolt share of the shot without chop: {share:0.###} (expected {expect:0.###}; with chop it would be {bd.GetTotalDamage() / (xd.GetTotalDamage() + bd.GetTotalDamage()):0.###})");
            Clear(p);
        }

        /// <summary>
        /// Runs the combat1110 checks in sequence, then logs one summary with the failure count and
        /// the errors collected since ErrStart.
        /// </summary>
        private static IEnumerator Combat1110Step(Player p)
        {
            ErrStart();
            // The summary reads acBad after the loop, so it is zeroed here so that it counts only
            // this run.
            acBad = 0;
            var steps = new (string, Func<Player, IEnumerator>)[]
            {
                ("t2194 ranks of drawbacks", T2194Ranks),
                ("t2188 off-hand butcher knife", T2188Pair),
                ("t2199 tempered on the sheet", T2199Tempered),
            };
            // Every step starts cleared, with no rows, in god mode and in the arena, so that items
            // or buffs from one step never reach the next. Safe runs each body under its label.
            foreach (var (label, body) in steps)
            {
                Clear(p);
                Rows();
                p.SetGodMode(true);
                yield return ToArena(p);
                yield return Safe(label, body(p));
            }
            Line("  combat1110: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>Every support's weaknesses are t2194's drawbacks, rank 1 and rank 5 in
        /// the game, and the chain text says what the chain does.</summary>
        private static IEnumerator T2194Ranks(Player _)
        {
            // Each row pairs a support gem id with the parameter that must count as its drawback.
            string[,] six = {
                { "extra-projectile", "less" }, { "chain", "less" }, { "pierce", "less" },
                { "wide", "less" }, { "duration", "cost" }, { "buildup", "less" },
                { "economy", "slower" }, { "minion-life", "less" }, { "knockback", "slower" },
                { "support-heart", "self" }, { "support-curse-power", "shorter" },
                { "poison-aura", "self" },
            };
            for (int t = 0; t < six.GetLength(0); t++)
            {
                string id = six[t, 0];
                string hurt = six[t, 1];
                var g = GemCatalog.Find(id);
                float r1 = GemCatalog.Value(g, hurt, 1);
                float r5 = GemCatalog.Value(g, hurt, 5);
                bool softer = true;
                // Requires a strict drop at every rank from 2 to 5. A single equal or higher value
                // makes softer false.
                for (int n = 2; n <= 5; n++) softer &= GemCatalog.Value(g, hurt, n) < GemCatalog.Value(g, hurt, n - 1);
                // Rank 1 must equal the base, and rank 5 must be 0.8 of it within 0.0005, for
                // example base 0.30 becomes 0.24: four steps of 5% of the base.
                Ac(g.Drawbacks.Contains(hurt) && Mathf.Approximately(r1, g.P(hurt))
                    && Mathf.Abs(r5 - g.P(hurt) * 0.8f) < 0.0005f && softer,
                    $"t2194 {id}.{hurt}: rank 1 {r1:0.###}, rank 5 {r5:0.###}, base {g.P(hurt):0.###} " +
                    "(a drawback softens 5% of itself per rank, never grows)");
            }
            // Scans every support for a parameter with a drawback-style key that is missing from
            // Drawbacks. Each one is listed as "id.key", and an empty list passes.
            var bad = GemCatalog.OfRole(Role.Support)
                .SelectMany(g => g.Params.Where(k =>
                    new[] { "less", "self", "shorter", "slower", "cost" }.Contains(k.Key) && !g.Drawbacks.Contains(k.Key))
                    .Select(k => g.Id + "." + k.Key))
                .ToList();
            Ac(bad.Count == 0, "t2194 every support drawback marked: " + (bad.Count == 0 ? "yes" : string.Join(AgComma, bad)));
            var chain = GemCatalog.Find("chain");
            string text = GemCatalog.Describe(chain, 5);
            Ac(text.Contains("12%") && text.Contains("340%") && !text.Contains("15%") && !text.Contains("21%"),
                "t2194 Leap at rank 5 says: " + text);
            // Puts the chain gem at rank 5 onto storm-proc. ChainMore must be 1 - less × 0.8 (less
            // 0.25 gives 0.8) and DamageMore must stay 1. The chain chance is stored as a
            // fraction: 3.4 prints as 340%, which is the same figure the description text must
            // show.
            var s = GemBoard.SupportOn(new GemInstance { Def = chain, Rank = 5 }, GemCatalog.Find("storm-proc"));
            bool dealtLess = Mathf.Approximately(s.DamageMore, 1f);
            float chainPct = s.Stats.Get(Stat.ProjectileChainChance);
            Ac(Mathf.Abs(s.ChainMore - (1f - chain.P("less") * 0.8f)) < 0.0005f && dealtLess
                && Mathf.Abs(chainPct - 3.4f) < 0.0005f,
                $"t2194 Leap at rank 5 in the game: later strikes x{s.ChainMore:0.###}, first x{s.DamageMore:0.###}, " +
                $"ProjectileChainChance {chainPct * 100f:0}% (the text and the effect agree)");
            var wide = GemCatalog.Find("wide");
            var ec = GemCatalog.Find("curse-enfeeble");
            // Non-drawback values must keep growing: at rank 5 they must exceed 1.3 times the
            // base.
            Ac(GemCatalog.Value(wide, "area", 5) > wide.P("area") * 1.3f
                && GemCatalog.Value(ec, "less", 5) > ec.P("less") * 1.3f,
                $"t2194 benefits still grow: Wide Echo area {wide.P("area"):0.##} -> {GemCatalog.Value(wide, "area", 5):0.##}, " +
                $"Broken Will less {ec.P("less"):0.##} -> {GemCatalog.Value(ec, "less", 5):0.##}");
            yield break;
        }

        /// <summary>
        /// Swings once at a fresh dummy. It counts hits through a temporary prefix patch on
        /// Character.ApplyDamage and counts off-hand blows as the change in Grips.OffHandBlows.
        /// </summary>
        private static IEnumerator T2188Swing(Player p, string name, bool wantsOff)
        {
            yield return W(ArenaBumpsMax);
            var wild = C1029Dummy(p, 1.4f);
            yield return W(0.4f);
            if (wild == null) { Ac(false, "t2188 " + name + ": no target"); yield break; }
            Face(p, wild, true);
            p.AddStamina(999f);
            // The probe collects hits and damage into these statics, so they are reset before the
            // swing.
            c1029Victim = wild;
            c1029VictimDamage = 0f;
            c1029VictimHits = 0;
            int blows = Grips.OffHandBlows;
            var victimProbe = new Harmony("pov.selftest.combat1110");
            victimProbe.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(C1029VictimProbe)));
            bool started;
            // The finally removes the patch and clears the victim whenever the iterator finishes
            // or is disposed, so the probe never outlives this swing.
            try { started = p.StartAttack(null, false); yield return W(1.4f); }
            finally { victimProbe.UnpatchSelf(); c1029Victim = null; }
            int offBlows = Grips.OffHandBlows - blows;
            // With wantsOff, a pass needs exactly one off-hand blow and at least two hits. Without
            // it, a pass needs no off-hand blow and a single hit under 300 damage.
            Ac(started && (wantsOff ? offBlows == 1 && c1029VictimHits >= 2 : offBlows == 0 && c1029VictimHits == 1 && c1029VictimDamage < 300f),
                $"t2188 {name}: started {started}, hits {c1029VictimHits}, off-hand blows {offBlows}, damage {c1029VictimDamage:0.#} " +
                $"(expected {(wantsOff ? "2 hits, one of them the off hand" : "1 hit, the off hand strikes nothing")})");
            ZNetScene.instance.Destroy(wild.gameObject);
        }

        /// <summary>t2199 numbers, on the screen the player reads: the equipment window opens, its
        /// second tab is the sheet, Defence names the endurance reduction, and breaking an enemy
        /// raises that row while tempered -- then the row and the reduction are back to what
        /// the scripted +51% gives.</summary>
        private static IEnumerator T2199Tempered(Player p)
        {
            // Reset first so that Tempers and Tempered start from a known state. The +1000 flat
            // threshold row sits alongside the 51% increase.
            Berserker.Reset();
            Rows(new Mod(Stat.TemperedOnFoe, 1f),
                new Mod(Stat.SteadfastReductionPct, 0.51f) { Form = Form.Inc },
                new Mod(Stat.SteadfastThresholdFlat, 1000f) { Form = Form.Flat });
            yield return W(0.4f);
            var s = Progress.Current.Stats;
            float more = 1f + Tunables.Of("berserker.temper-more");
            float red0 = Endurance.Reduction(s);
            // The sheet comes from Gear.Module, so the module is switched on (with a settling
            // wait) if it is off.
            if (!Gear.Module.Enabled.Value)
            {
                Gear.Module.Enabled.Value = true;
                yield return W(1f);
            }
            var gui = InventoryGui.instance;
            gui.Show(null, 1);
            yield return W(ArenaFlat);
            var table = Gear.Module.CurrentSheet;
            if (table == null) { Ac(false, "t2199 no equipment window"); yield break; }
            table.LayerButton(true).onClick.Invoke();
            table.CharTabButtonOf(2).onClick.Invoke();
            yield return W(0.6f);
            var sheet = table.StatsSheet;
            sheet.SelectTab("Defence");
            sheet.ForceRefresh(p);
            yield return W(ArenaBumpsMax);
            // The row text before the temper, compared later both for the raise and for the return
            // to exactly this string.
            string before = sheet.RowValue("auto:SteadfastReductionPct");
            var mob = C1029Dummy(p, 4f);
            yield return W(ArenaBumpsMax);
            var hit = new HitData();
            hit.SetAttacker(p);
            int tempers = Berserker.Tempers;
            // Calls Broke directly with the player as attacker. Tempers must rise by exactly one,
            // and the reduction ratio must be within 0.01 of more.
            Berserker.Broke(mob, hit);
            yield return W(0.2f);
            sheet.ForceRefresh(p);
            yield return W(0.2f);
            float red1 = Endurance.Reduction(s);
            string after = sheet.RowValue("auto:SteadfastReductionPct");
            Ac(Berserker.Tempers - tempers == 1 && Berserker.Tempered && Mathf.Abs(red1 / red0 - more) < 0.01f,
                $"t2199 the effect itself: endurance reduction {red0:P1} -> {red1:P1} (x{more:0.##})");
            // The row must show 126. For example, a more of 1.5 turns 1.51 into 2.265, which reads
            // as +126.5%.
            Ac(s.MulOf(Stat.SteadfastReductionPct) > more - 0.01f && before != null && after != null && before != after
                && after.Contains("126"),
                "t2199 the sheet's endurance row: " + before + " -> " + after + " while tempered (expected +51% -> +126.5%)");
            // Waits the remaining temper time plus 0.6 s. After that the row must match the
            // earlier text exactly and the reduction must be within 0.001 of red0.
            float left = Berserker.LastTemperSeconds;
            yield return W(left + 0.6f);
            sheet.ForceRefresh(p);
            yield return W(0.2f);
            string back = sheet.RowValue("auto:SteadfastReductionPct");
            Ac(!Berserker.Tempered && back == before && Mathf.Abs(Endurance.Reduction(s) - red0) < 0.001f,
                $"t2199 after {left:0.#} s the row and the reduction are back: {back}, {Endurance.Reduction(s):P1}");
            gui.Hide();
            ZNetScene.instance.Destroy(mob.gameObject);
        }

        /// <summary>
        /// Measures Soak with the player two units higher. The finally puts the player back even if
        /// Soak throws.
        /// </summary>
        private static int C12Soak(Player p)
        {
            var at = p.transform.position;
            p.transform.position = at + Vector3.up * 2f;
            try { return LevitateStorm.Soak(p, 8f); }
            finally { p.transform.position = at; }
        }

        private static void C12Drop(GameObject go)
        {
            // Does nothing for a null object or when there is no scene.
            if (go != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        }
    }
}
