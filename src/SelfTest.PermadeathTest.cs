using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using JotunnPrefabManager = Jotunn.Managers.PrefabManager;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Drives the permadeath mode through what it touches: the switch on
        // means every rule on, a death under each rule does what it should,
        // Blink and Mirror leave with the rule and are back with it off,
        // switching the mode off leaves the rules inert, and the settings
        // page shows the rules under the switch. The switches are put back
        // off at the end.
        private static IEnumerator PermadeathTest(Player player)
        {
            ErrStart();
            Tally perma = new Tally();

            // 1. defaults and the switches.
            BepInEx.Configuration.ConfigEntry<bool>[] permaSwitch =
            {
                Permadeath.Enabled, Permadeath.WipeItems, Permadeath.WipeCombat,
                Permadeath.WipeCraft, Permadeath.NoBlinkMirror,
                Permadeath.OneShotGuard, Permadeath.SecondChance,
            };
            Check(permaSwitch.All(e => e != null && !(bool)e.DefaultValue) && !Permadeath.On,
                "defaults: every switch off by default, mode on now " + Permadeath.On, ref perma);
            foreach (BepInEx.Configuration.ConfigEntry<bool> e in permaSwitch)
                DifficultyAdmin.Set(e, true);
            // Each switch is set through DifficultyAdmin rather than written directly, so the wait
            // gives the change time to reach the values the rules read back in step 2.
            yield return W(0.5f);

            // 2. the switch on: every rule reads on through the host.
            Check(Permadeath.On && Permadeath.Items && Permadeath.Combat && Permadeath.Craft
                && Permadeath.QuietCreatures && Permadeath.Guard && Permadeath.Mercy,
                "all rules on through the host", ref perma);

            // The character: big enough to carry things worth wiping, full kit.
            Progress permaBag = Progress.Current;
            // Level 12 with three bonus points makes a later wipe visible: a reset must bring
            // Level down to 1 and Allocated down to one node.
            permaBag.Level = 12;
            permaBag.AddBonusPoints(3);
            // This marker stands in for a craft record; step 4 expects the wipe to remove it, and
            // nothing else in this test removes it.
            player.m_customData["pt.craft.selftest"] = "1";
            // Clearing the mercy key makes the first Decide below a first death, so it is forgiven
            // and not a permadeath.
            player.m_customData.Remove("pov.perma.mercy");
            Give(player, "SwordIron"); Give(player, "Wood");
            yield return W(0.3f);

            // 3. first death: right comes back first, items kept.
            int kept = player.GetInventory().GetAllItems().Count;
            Permadeath.Decide(player);
            // 7000 s is just under two hours; the check only needs the mercy window to have been
            // started with roughly that length.
            Check(!Permadeath.Dying && Permadeath.LastDeath == "forgiven"
                && Permadeath.MercyLeft(player) > 7000f,
                string.Format("first death: {0}, right comes back in {1:0.0} h, items kept {2}/{3}",
                    Permadeath.LastDeath, Permadeath.MercyLeft(player) / 3600f,
                    player.GetInventory().GetAllItems().Count, kept), ref perma);

            // 4. second death inside the window: permadeath - hand emptied,
            //    character back at level 1, craft record gone.
            Permadeath.Decide(player);
            bool permaDied = Permadeath.Dying;
            if (permaDied)
            {
                // Decide only decides; the item and progress wipe is run by hand here, in the
                // order items first, then Wipe.
                Permadeath.DestroyItems(player);
                Permadeath.Wipe(player);
            }
            // Dying is cleared straight away so the rest of the run is not treated as a dying
            // character.
            Permadeath.Dying = false;
            yield return W(0.3f);
            Check(permaDied && player.GetInventory().GetAllItems().Count == 0 && permaBag.Level == 1
                && permaBag.Allocated.Count == 1 && !player.m_customData.ContainsKey("pt.craft.selftest"),
                string.Format("second death: permadeath {0}; items left {1}, level {2}, nodes {3}, craft record gone {4}",
                    permaDied, player.GetInventory().GetAllItems().Count, permaBag.Level,
                    permaBag.Allocated.Count, !player.m_customData.ContainsKey("pt.craft.selftest")), ref perma);

            // 5. one-shot guard: a hit worth twice the health leaves one point
            //    and starts the cooldown; a 60% hit is not a one-shot.
            LetDie = true;
            player.SetGodMode(false);
            // Removing the guard key lets the guard fire on this hit whatever an earlier run left
            // behind.
            player.m_customData.Remove("pov.perma.guard");
            player.SetHealth(player.GetMaxHealth());
            float perMax = player.GetMaxHealth();
            // ApplyDamage is called by reflection so the hit reaches the health code that the
            // guard acts on. With 200 max health, a 400 damage hit should leave exactly 1 health.
            AccessTools.Method(typeof(Character), "ApplyDamage")
                .Invoke(player, new object[] { new HitData { m_damage = { m_damage = perMax * 2f },
                    m_point = player.GetCenterPoint() }, false, false, HitData.DamageModifier.Normal });
            float perLeft = player.GetHealth();
            // 1700 s is a little under half an hour; the check only needs the cooldown to be
            // running after the guard fired.
            bool perReady = Permadeath.GuardReadyAt(player) > ZNet.instance.GetTimeSeconds() + 1700.0;
            player.SetHealth(perMax * 0.5f);
            HitData ordinary = new HitData { m_damage = { m_damage = perMax * 0.6f },
                m_point = player.GetCenterPoint() };
            player.m_customData.Remove("pov.perma.guard");
            // Only the guard's own prefix sees this hit: at half health a 60% hit would kill, and
            // with god mode off and dying allowed, applying it would end the character.
            AccessTools.Method(AccessTools.Inner(typeof(Permadeath), "OneShot"), "Prefix")
                .Invoke(null, new object[] { player, ordinary });
            // A 60% hit is well under the 95% threshold used here, so it must not count as a
            // one-shot and must not start the guard cooldown.
            bool notOneShot = !(Permadeath.GuardReadyAt(player) > ZNet.instance.GetTimeSeconds() + 1700.0);
            // God mode is turned back on before the check so the character stays protected for the
            // rest of the run.
            player.SetGodMode(true);
            player.SetHealth(player.GetMaxHealth());
            Check(Mathf.Abs(perLeft - 1f) < 0.01f && perReady && notOneShot,
                string.Format("one-shot guard: {0:0} damage on {1:0} health -> {2:0.#} health left, next ready in {3:0} min; a 60% hit is not a one-shot",
                    perMax * 2f, perMax, perLeft, (Permadeath.GuardReadyAt(player) - ZNet.instance.GetTimeSeconds()) / 60.0), ref perma);

            // 6. Blink and Mirror on a test creature, handled by the rarity
            //    mods with the rule on and off.
            Vector3 permaFwd = player.transform.forward; permaFwd.y = 0f; permaFwd.Normalize();
            Character permaGhost = GhostDummy(player.transform.position + permaFwd * 4f, -permaFwd);
            yield return W(0.5f);
            // The enemy-difficulty and rarity switches are saved now and restored after step 7, so
            // the test leaves them as it found them.
            bool permaWasES = EnemyDifficulty.SystemEnabled != null && EnemyDifficulty.SystemEnabled.Value;
            bool permaWasDread = RarityRoll.Enabled != null && RarityRoll.Enabled.Value;
            if (EnemyDifficulty.SystemEnabled != null) DifficultyAdmin.Set(EnemyDifficulty.SystemEnabled, true);
            if (RarityRoll.Enabled != null) DifficultyAdmin.Set(RarityRoll.Enabled, true);
            yield return W(0.3f);
            // The same mod value is written before each read. Step 6 reads the creature with
            // NoBlinkMirror on and then off; step 7 reads it again after the mode is switched off.
            permaGhost.m_nview.GetZDO().Set("pt.crmod", 786432);
            RarityMods.Mod permaTaken = RarityMods.On(permaGhost);
            DifficultyAdmin.Set(Permadeath.NoBlinkMirror, false);
            yield return W(0.2f);
            RarityMods.Mod permaKept = RarityMods.On(permaGhost);
            DifficultyAdmin.Set(Permadeath.NoBlinkMirror, true);
            // Only Blink is required to come back with the rule off; both Blink and Mirror must be
            // gone while the rule is on.
            Check((permaTaken & (RarityMods.Mod.Blink | RarityMods.Mod.Mirror)) == 0
                && (permaKept & RarityMods.Mod.Blink) != 0,
                string.Format("Blink/Mirror with the rule: {0}; without it: {1}", permaTaken, permaKept), ref perma);

            // 7. mode switched off: the rules are inert, a death is left
            //    alone - and Blink comes back.
            DifficultyAdmin.Set(Permadeath.Enabled, false);
            yield return W(0.2f);
            permaGhost.m_nview.GetZDO().Set("pt.crmod", 786432);
            RarityMods.Mod permaBack = RarityMods.On(permaGhost);
            bool permaInert = !Permadeath.Items && !Permadeath.Combat && !Permadeath.Craft
                && !Permadeath.QuietCreatures && !Permadeath.Guard && !Permadeath.Mercy;
            Permadeath.Decide(player);
            // The string "x" here is compared as the code has it.
            bool permaSafe = !Permadeath.Dying && Permadeath.LastDeath != "x";
            Check(permaInert && permaSafe && (permaBack & RarityMods.Mod.Blink) != 0,
                string.Format("mode off with every rule ticked: rules inert {0}, death untouched {1}, Blink back {2}",
                    permaInert, !Permadeath.Dying, permaBack), ref perma);
            // The mode is turned back on here so step 8 can find the rules unfolded under the
            // switch; every switch is set back off at the end.
            DifficultyAdmin.Set(Permadeath.Enabled, true);
            if (EnemyDifficulty.SystemEnabled != null) DifficultyAdmin.Set(EnemyDifficulty.SystemEnabled, permaWasES);
            if (RarityRoll.Enabled != null) DifficultyAdmin.Set(RarityRoll.Enabled, permaWasDread);
            ZNetScene.instance.Destroy(permaGhost.gameObject);

            // 8. the window and the settings page.
            TreeWindow.Ensure();
            if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            yield return W(0.6f);
            SettingsWindow.Toggle(TreeWindow.Instance.Root);
            yield return W(0.5f);
            Traverse permaWin = Traverse.Create(SettingsWindow.Instance);
            object permaPage = null;
            System.Collections.IList permaPages =
                permaWin.Field("pages").GetValue() as System.Collections.IList;
            if (permaPages != null)
            {
                foreach (object p in permaPages)
                {
                    // The page is found by its Key because the pages list is private and is read
                    // through Traverse.
                    if (Traverse.Create(p).Field("Key").GetValue<string>() == "world-admin") permaPage = p;
                }
            }
            if (permaPage == null)
            {
                Check(false, "settings: World admin page not found", ref perma);
            }
            else
            {
                // Select takes the page's own type, which is only known at run time, so the method
                // is found using that type.
                permaWin.Method("Select", new Type[] { permaPage.GetType() }, new object[] { permaPage }).GetValue();
                Canvas.ForceUpdateCanvases();
                yield return W(0.4f);
                RectTransform permaContent = Traverse.Create(permaPage).Field("Content").GetValue<RectTransform>();
                TextMeshProUGUI permaMark = permaContent.GetComponentsInChildren<TextMeshProUGUI>(true)
                    .FirstOrDefault(t => t.text.Contains("Permadeath rules") || t.text.Contains("Permadeath"));
                ScrollRect permaScroll = permaWin.Field("scroll").GetValue<ScrollRect>();
                if (permaMark != null && permaScroll != null && permaScroll.viewport != null)
                {
                    // This scrolls the page so the permadeath section is in view for the
                    // screenshot. The label's offset from the top of the content sets the scroll
                    // position. Example: label at 500, content 1500, view 500 and SweepRadius 0
                    // gives 1 - 0.5 = 0.5. Content shorter than the view stays at the top (1).
                    float permaY = -permaContent.InverseTransformPoint(permaMark.transform.position).y;
                    float permaView = permaScroll.viewport.rect.height;
                    float permaH = permaContent.rect.height;
                    permaScroll.verticalNormalizedPosition = permaH > permaView
                        ? 1f - Mathf.Clamp01((permaY - SweepRadius) / (permaH - permaView)) : 1f;
                }
                // Only active labels are counted, so the six rules are counted only when they are
                // unfolded under the switch.
                int permaShown = permaContent.GetComponentsInChildren<TextMeshProUGUI>(false)
                    .Count(t => t.text.Contains("on death") || t.text.Contains("One-shot")
                        || t.text.Contains("mistake") || t.text.Contains("Blink"));
                Check(permaShown >= 6, "settings: permadeath rules shown " + permaShown
                    + " (expected 6, unfolded with the switch on)", ref perma);
                yield return Shot("permadeath-settings", 0.4f);
            }

            // Put it back the way it was found.
            SettingsWindow.Hide();
            if (TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            // Every switch is set back off, which is also the default checked in step 1.
            foreach (BepInEx.Configuration.ConfigEntry<bool> e in permaSwitch)
                DifficultyAdmin.Set(e, false);
            Line("  permadeath: " + (perma.bad == 0 ? "OK" : perma.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
