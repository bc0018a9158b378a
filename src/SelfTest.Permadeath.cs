/*
 * Runs the permadeath part of the self-test as a coroutine against a live player. It turns every
 * permadeath switch on, then drives the rules directly: two deaths through Decide, a lethal hit
 * through Character.ApplyDamage, and a spawned dummy whose modifiers are read with the
 * Blink/Mirror rule on and off. It then turns the master switch off and checks that nothing acts,
 * and finally opens the settings window to count the rule rows on the world page. Each check is
 * passed to jhp with report, whose bad count decides the OK line at the end, and all switches are
 * turned off again before returning.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Turns every permadeath switch on through the host and checks each rule while the mode is on,
        // then checks that the rules stay inert with the mode switched off.
        private static IEnumerator PermadeathStep(Player p)
        {
            ErrStart();
            // report.bad starts at zero; the summary prints OK only when it is still zero at the
            // end.
            PermadeathTally report = default;
            report.bad = 0;
            var all = new ConfigEntry<bool>[]
            {
                Permadeath.Enabled, Permadeath.WipeItems, Permadeath.WipeCombat, Permadeath.WipeCraft,
                Permadeath.NoBlinkMirror, Permadeath.OneShotGuard, Permadeath.SecondChance,
            };
            // Every switch must have a non-null entry with a default of false, and the mode must
            // read off before anything is changed.
            Check(all.All(e => e != null && !(bool)e.DefaultValue) && !Permadeath.On,
                "defaults: every switch off by default, mode on now " + Permadeath.On, ref report);
            // Each switch goes through DifficultyAdmin.Set rather than being assigned directly.
            foreach (var e in all) DifficultyAdmin.Set(e, true);

            // The yield hands control back before the derived flags are read.
            yield return W(0.5f);
            Check(Permadeath.On && Permadeath.Items && Permadeath.Combat && Permadeath.Craft
                && Permadeath.QuietCreatures && Permadeath.Guard && Permadeath.Mercy,
                "all rules on through the host", ref report);

            // Sets level 12 and three bonus points, so the wipe check can see level fall back to
            // 1.
            var pg = Progress.Current;
            pg.Level = 12;
            pg.AddBonusPoints(3);
            // This craft record must be gone after the wipe.
            p.m_customData["pt.craft.selftest"] = "1";
            // Removes the stored mercy entry so the first death below can use the second chance.
            p.m_customData.Remove("pov.perma.mercy");
            Give(p, "SwordIron");
            Give(p, "Wood");
            yield return W(ArenaBumpsMax);

            // The first death uses up the second chance; the second one wipes the character.
            var pCount = p.GetInventory().GetAllItems().Count;
            // The first Decide should forgive the death and leave Dying false. MercyLeft is in
            // seconds, so the 7000 threshold is about 1.9 hours, and the message divides by 3600
            // to show hours.
            Permadeath.Decide(p);
            Check(!Permadeath.Dying && Permadeath.LastDeath == "forgiven" && Permadeath.MercyLeft(p) > 7000f,
                $"first death: {Permadeath.LastDeath}, right comes back in {Permadeath.MercyLeft(p)/3600f:0.0} h, items kept {p.GetInventory().GetAllItems().Count}/{pCount}", ref report);
            Permadeath.Decide(p);
            var perma = Permadeath.Dying;
            // The item destroy and the wipe run only when the second Decide set Dying, and items
            // are destroyed before the wipe.
            if (perma) { Permadeath.DestroyItems(p); Permadeath.Wipe(p); }
            // Dying is cleared here so that the later checks start from a death that is not
            // pending.
            Permadeath.Dying = false;
            yield return W(ArenaBumpsMax);
            // Passes only with an empty inventory, level 1, exactly one allocated node and the
            // craft record removed.
            Check(perma && p.GetInventory().GetAllItems().Count == 0 && pg.Level == 1 && pg.Allocated.Count == 1 && !p.m_customData.ContainsKey("pt.craft.selftest"),
                $"second death: permadeath {perma}; items left {p.GetInventory().GetAllItems().Count}, level {pg.Level}, nodes {pg.Allocated.Count}, craft record gone {!p.m_customData.ContainsKey("pt.craft.selftest")}", ref report);

            // One-shot guard: a killing hit out of full health leaves the player at 1 health and starts the recharge.
            LetDie = true;
            // God mode is turned off so the hit can land, and it is turned back on once the guard
            // values are read.
            p.SetGodMode(false);
            p.m_customData.Remove("pov.perma.guard");
            p.SetHealth(p.GetMaxHealth());
            var full = p.GetMaxHealth();
            // ApplyDamage is reached by reflection through AccessTools, which also finds
            // non-public methods.
            var applyDamage = AccessTools.Method(typeof(Character), "ApplyDamage");
            var hit = new HitData();
            // Twice the maximum health, for example 200 damage on 100 health, is a killing hit
            // from full health.
            hit.m_damage.m_damage = full * 2f;
            hit.m_point = p.GetCenterPoint();
            applyDamage.Invoke(p, new object[] { hit, false, false, HitData.DamageModifier.Normal });
            // The next charge is more than 1700 seconds away, and a 60% hit does not count as a one-shot.
            var hp = p.GetHealth();
            // The guard must not be ready again for more than 1700 seconds of network time.
            var recharge = Permadeath.GuardReadyAt(p) > ZNet.instance.GetTimeSeconds() + 1700d;
            p.SetHealth(full * 0.5f);
            var small = new HitData();
            small.m_damage.m_damage = full * 0.6f;
            small.m_point = p.GetCenterPoint();
            p.m_customData.Remove("pov.perma.guard");
            // The small hit is not applied, since at half health it would kill; only the guard's
            // own prefix sees it, and 60 of 100 is not above the 95 threshold, so no recharge starts.
            AccessTools.Method(AccessTools.Inner(typeof(Permadeath), "OneShot"), "Prefix").Invoke(null, new object[] { p, small });
            var quiet = !(Permadeath.GuardReadyAt(p) > ZNet.instance.GetTimeSeconds() + 1700d);
            p.SetGodMode(true);
            p.SetHealth(p.GetMaxHealth());
            Check(Mathf.Abs(hp - 1f) < 0.01f && recharge && quiet,
                $"one-shot guard: {full*2f:0} damage on {full:0} health -> {hp:0.#} health left, next ready in {(Permadeath.GuardReadyAt(p)-ZNet.instance.GetTimeSeconds())/60d:0} min; a 60% hit is not a one-shot", ref report);

            // Forward direction flattened onto the ground plane, so the dummy is placed 4 units
            // ahead at the player's height and faces back.
            var ahead = p.transform.forward;
            ahead.y = 0f;
            ahead.Normalize();

            // The Blink/Mirror rule: on, those two modifiers are gone; off, they are back.
            var ghost = GhostDummy(p.transform.position + ahead * 4f, -ahead);
            yield return W(0.5f);
            // The two creature system switches are saved here, forced on so modifiers apply, and
            // restored after the master-switch check.
            var once = EnemyDifficulty.SystemEnabled != null && EnemyDifficulty.SystemEnabled.Value;
            var twiceR = RarityRoll.Enabled != null && RarityRoll.Enabled.Value;
            if (EnemyDifficulty.SystemEnabled != null) DifficultyAdmin.Set(EnemyDifficulty.SystemEnabled, true);
            if (RarityRoll.Enabled != null) DifficultyAdmin.Set(RarityRoll.Enabled, true);
            yield return W(ArenaBumpsMax);
            // The same value is written to the dummy's ZDO before each read, so every read starts
            // from the same modifiers.
            ghost.m_nview.GetZDO().Set("pt.crmod", 786432);
            // Read with the rule on, then with it off, and the rule is turned back on for the
            // master-switch check.
            var withRule = RarityMods.On(ghost);
            DifficultyAdmin.Set(Permadeath.NoBlinkMirror, false);
            yield return W(0.2f);
            var withoutRule = RarityMods.On(ghost);
            DifficultyAdmin.Set(Permadeath.NoBlinkMirror, true);
            Check((withRule & (RarityMods.Mod.Blink | RarityMods.Mod.Mirror)) == 0 && (withoutRule & RarityMods.Mod.Blink) != 0, $"Blink/Mirror with the rule: {withRule}; without it: {withoutRule}", ref report);

            // Master switch off means off, even with every rule ticked: every rule reads off, a death is left alone and Blink comes back.
            DifficultyAdmin.Set(Permadeath.Enabled, false);
            yield return W(0.2f);
            ghost.m_nview.GetZDO().Set("pt.crmod", 786432);
            var muted = RarityMods.On(ghost);
            var inert = !Permadeath.Items && !Permadeath.Combat && !Permadeath.Craft && !Permadeath.QuietCreatures && !Permadeath.Guard && !Permadeath.Mercy;
            var lastBefore = Permadeath.LastDeath;
            Permadeath.Decide(p);
            var untouched = !Permadeath.Dying && Permadeath.LastDeath == lastBefore;
            Check(inert && untouched && (muted & RarityMods.Mod.Blink) != 0, $"mode off with every rule ticked: rules inert {inert}, death untouched {!Permadeath.Dying}, Blink back {muted}", ref report);
            // Turns the master switch back on before the system switches are restored and the
            // dummy is destroyed.
            DifficultyAdmin.Set(Permadeath.Enabled, true);
            if (EnemyDifficulty.SystemEnabled != null) DifficultyAdmin.Set(EnemyDifficulty.SystemEnabled, once);
            if (RarityRoll.Enabled != null) DifficultyAdmin.Set(RarityRoll.Enabled, twiceR);
            ZNetScene.instance.Destroy(ghost.gameObject);

            // Settings: the switches live on the world page and the rules unfold under the mode switch.
            TreeWindow.Ensure();
            // The tree window is opened first because the settings window is toggled with its
            // Root.
            if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            yield return W(0.6f);
            SettingsWindow.Toggle(TreeWindow.Instance.Root);
            yield return W(0.5f);
            // pages, Select, Content and scroll are read through Traverse, which reaches private
            // members by name.
            var tt = Traverse.Create(SettingsWindow.Instance);
            object page = null;
            var pages = tt.Field("pages").GetValue() as System.Collections.IList;
            // Finds the page whose Key is world-admin; if several match, the last one wins.
            if (pages != null) foreach (var q in pages) if (Traverse.Create(q).Field<string>("Key").Value == "world-admin") page = q;
            if (page != null)
            {
                tt.Method("Select", new[] { page.GetType() }, new[] { page }).GetValue();
                // Forces a layout pass so that the content and viewport sizes are current before
                // they are measured.
                Canvas.ForceUpdateCanvases();
                yield return W(0.4f);
                var content = Traverse.Create(page).Field<RectTransform>("Content").Value;
                var title = content.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).FirstOrDefault(t => t.text.Contains("Permadeath rules") || t.text.Contains("Permadeath"));
                var scroll = tt.Field<UnityEngine.UI.ScrollRect>("scroll").Value;
                if (title != null && scroll != null && scroll.viewport != null)
                {
                    // Negates the local y, so a title lower in the content gives a larger distance
                    // from the top.
                    var ly = -(float)content.InverseTransformPoint(title.transform.position).y;
                    var view = scroll.viewport.rect.height;
                    var total = content.rect.height;
                    // Scrolls so the title sits about 40 units below the top. With a total of
                    // 1000, a view of 400 and ly 340, (340 - 40) / 600 = 0.5, so the position is
                    // 0.5. Content that fits the view stays at the top (1).
                    scroll.verticalNormalizedPosition = total > view ? 1f - Mathf.Clamp01((ly - 40f) / (total - view)) : 1f;
                }
                // Only active texts are counted, so rule rows that are not unfolded under the mode
                // switch do not count.
                var shown = content.GetComponentsInChildren<TMPro.TextMeshProUGUI>(false).Count(t => t.text.Contains("on death") || t.text.Contains("One-shot") || t.text.Contains("mistake") || t.text.Contains("Blink"));
                Check(shown >= 6, $"settings: permadeath rules shown {shown} (expected 6, unfolded with the switch on)", ref report);
                yield return Shot("permadeath-settings", 0.4f);
            }
            else Check(false, "settings: World admin page not found", ref report);
            SettingsWindow.Hide();
            if (TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            // Every permadeath switch ends off, matching the defaults checked at the start.
            foreach (var e in all) DifficultyAdmin.Set(e, false);
            Line("  permadeath: " + (report.bad == 0 ? "OK" : report.bad + " problem(s)"));
            // ErrStop closes the error capture opened by ErrStart at the top of this step.
            Line("  errors: " + ErrStop());
        }
    }
}
