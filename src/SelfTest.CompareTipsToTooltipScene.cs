/*
 * Two coroutine self-tests drive the game UI and log one "ok" or "!!" line per check through a
 * local Gate function, then print a summary built from the failure count and the result of
 * ErrStop. The first adds tree rows and checks the damage bonus and swing area they give a sword,
 * plus two stat-text lines. It then equips a helmet and a ring and checks which worn items the
 * comparison tooltip picks, taking screenshots while a Harmony prefix holds the tooltip. The
 * second opens the settings loot page and checks that a cut ellipsis caption gets a tooltip with
 * its whole localized text, while a caption that fits gets none.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // comparison tooltips next to worn gear, and a few stat lines
        public static IEnumerator CompareTipsSelfTest(Player p)
        {
            // ErrStart pairs with the ErrStop call in the summary at the end, whose result is
            // printed as the error count.
            ErrStart();
            // Each failed Gate check adds one here, and the summary prints "OK" only when it is
            // still zero.
            int bad = 0;
            ItemDrop.ItemData ringA = null;

            Clear(p);
            // A 15% damage row and a 10% area row with Form.Inc, both listing Melee and Attack in
            // opposite order; the checks below need both rows to apply to a melee attack with a
            // sword.
            Rows(
                new Mod(Stat.DamagePct, 0.15f, false)
                {
                    Overs = new[] { Subject.Melee, Subject.Attack }
                },
                new Mod(Stat.AreaPct, 0.1f, false)
                {
                    Form = Form.Inc,
                    Overs = new[] { Subject.Attack, Subject.Melee }
                });
            yield return W(0.4f);

            StatSet stats = Progress.Current.Stats;
            float dmg = CombatCategories.DamageBonus(Skills.SkillType.Swords, false, stats);
            // The subjects come from a plain iron sword's affixes, and Attack is added so that
            // both subjects listed on the area row are present.
            Subjects subj = Subjects.Fighting(
                WeaponAffixes.For(GiveRaw(p, "SwordIron"), false, false, null));
            subj.Add(Subject.Attack);
            float area = Blasts.AreaFactor(stats, subj);
            // Damage must equal the 0.15 row to within 0.001, and the area factor must pass 1.09,
            // so a 10% increase giving x1.10 passes.
            Gate(Mathf.Abs(dmg - 0.15f) < 0.001f && area > 1.09f,
                $"t1393 melee attack rows: damage bonus with a sword {dmg:P0} "
                + $"(expected 15%), swing area x{area:0.00} (expected x1.10)");

            // Takes the first option named "Ember of the Maul" across all nodes, then its first
            // mod whose text mentions "after parry"; it is null if either is missing.
            Mod? ember = Tree.Nodes.Values
                .SelectMany(n => n.Options)
                .FirstOrDefault(o => o.Name == "Ember of the Maul")
                ?.Mods?.FirstOrDefault(m => StatText.DescribeMod(m).Contains("after parry"));
            // Rich-text tags are stripped so the word checks see plain text, for example "<b>after
            // parry</b>" becomes "after parry".
            string emberLine = !ember.HasValue
                ? "(no option)"
                : Regex.Replace(StatText.DescribeMod(ember.Value), "<[^>]+>", "");
            Gate(emberLine.Contains("blunt damage as extra fire")
                && emberLine.Contains("after parry")
                && !emberLine.Contains("with blunt damage"),
                "t1392 Ember of the Maul line: «" + emberLine + "»");

            // The described endurance mod is passed to Wiki.Bind along with the first item of
            // FormatInfo; the check wants a "<link=" tag in the result and an "endurance" article
            // to exist.
            string endurance = Wiki.Bind(
                StatText.DescribeMod(new Mod(Stat.SteadfastReductionPct, 0.1f, false)),
                StatText.FormatInfo(Stat.SteadfastReductionPct).Item1);
            Gate(endurance.Contains("<link=") && Wiki.Find("endurance") != null,
                $"t1399 endurance line is a wiki link {endurance.Contains("<link=")}, "
                + $"article {Wiki.Find("endurance") != null}: «{endurance}»");

            // Rows are emptied again before the gear checks, as at the end of the test.
            Clear(p);
            Rows();
            yield return W(0.3f);

            // The bronze helmet is worn and the leather one stays in the inventory, so the
            // comparison should offer the bronze one.
            ItemDrop.ItemData wornHelmet = GiveRaw(p, "HelmetBronze");
            p.EquipItem(wornHelmet, true);
            ItemDrop.ItemData helmet = GiveRaw(p, "HelmetLeather");
            ringA = GiveRaw(p, "PT_Ring_Fire");
            ItemDrop.ItemData ringB = GiveRaw(p, "PT_Ring_Frost");
            // Ring A is worn only if it was given; ring B stays in the inventory as the item being
            // compared.
            if (ringA != null) p.EquipItem(ringA, true);
            yield return W(1.5f);

            List<ItemDrop.ItemData> forHelmet = ItemTooltip.Compare.Worn(p, helmet);
            List<ItemDrop.ItemData> forRing = ringB == null
                ? new List<ItemDrop.ItemData>()
                : ItemTooltip.Compare.Worn(p, ringB);
            // The helmet must match exactly one worn item, the bronze helmet; the ring part passes
            // by default when either ring is missing, otherwise ring A must be among the results.
            Gate(forHelmet.Count == 1
                && forHelmet[0].m_shared.m_name == wornHelmet.m_shared.m_name
                && (ringB == null || ringA == null
                    || forRing.Any(w => w.m_shared.m_name == ringA.m_shared.m_name)),
                "t1398 worn to compare: helmet -> "
                + string.Join(",", forHelmet.Select(w => w.m_shared.m_name).ToArray())
                + ", ring -> "
                + string.Join(",", forRing.Select(w => w.m_shared.m_name).ToArray()));

            // Polls every 0.2 until the inventory is visible with grid elements, giving up after 4
            // seconds (20 polls).
            InventoryGui.instance?.Show(null, 1);
            for (float waited = 0f; waited < 4f
                && (!InventoryGui.IsVisible()
                    || InventoryGui.instance.m_playerGrid == null
                    || InventoryGui.instance.m_playerGrid.m_elements.Count <= 0);
                waited += 0.2f)
            {
                yield return W(0.2f);
            }
            yield return W(1f);

            InventoryGrid grid = InventoryGui.instance.m_playerGrid;
            // The freeze flag is set only after the patch succeeds, so if patching throws, the
            // message is logged and the screenshots run without the tooltip being held.
            Harmony freeze = new Harmony("pov.selftest.tips1019");
            try
            {
                freeze.Patch(
                    AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
                sgFreeze = true;
            }
            catch (Exception e)
            {
                Line("  ! patch: " + e.Message);
            }
            try
            {
                // The finally block resets ForceShift and the freeze flag, hides the tooltip and
                // removes this Harmony id's patches, even if the loop throws.
                ItemTooltip.Compare.ForceShift = true;
                foreach (var c in new (string what, ItemDrop.ItemData item)[]
                    { ("helmet", helmet), ("ring", ringB) })
                {
                    // Ring B is null when it could not be given, and it is skipped here.
                    if (c.item == null) continue;
                    // Up to three show attempts, stopping as soon as the tooltip object exists and
                    // is active.
                    for (int tries = 0; tries < 3
                        && (UITooltip.m_tooltip == null
                            || !UITooltip.m_tooltip.activeInHierarchy); tries++)
                    {
                        yield return SgShow(grid, c.item);
                    }
                    UITooltip current = UITooltip.m_current;
                    // Tick runs on the current tooltip before Count is logged, so the count
                    // reflects windows built for this item.
                    if (current != null) ItemTooltip.Compare.Tick(current);
                    yield return W(0.4f);
                    Line($"  t1398 {c.what}: comparison windows {ItemTooltip.Compare.Count}");
                    yield return Shot("tips-compare-" + c.what, 0.3f);
                    // Clearing and hiding between items keeps the helmet's windows out of the
                    // ring's count.
                    ItemTooltip.Compare.Clear();
                    UITooltip.HideTooltip();
                    yield return W(0.3f);
                }
            }
            finally
            {
                ItemTooltip.Compare.ForceShift = false;
                sgFreeze = false;
                UITooltip.HideTooltip();
                freeze.UnpatchSelf();
            }

            InventoryGui.instance?.Hide();
            yield return W(0.3f);

            // Leaves the player and rows emptied, as they were before the gear checks.
            Clear(p);
            Rows();
            Line($"  tips1019: {(bad == 0 ? "OK" : bad + " problem(s)")}");
            Line($"  errors: {ErrStop()}");

            // Logs a pass or fail line and counts failures in bad, which the summary reads.
            void Gate(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok  " : "  !!  ") + what);
            }
        }

        // tooltips on the cut captions of the settings page
        public static IEnumerator TooltipSceneSelfTest()
        {
            ErrStart();
            int bad = 0;

            TreeWindow.Ensure();
            // Toggle is called only when the tree window is not open, so an open window is left as
            // it is.
            if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            yield return W(0.8f);
            // The settings window is toggled only when it is missing or inactive.
            if (SettingsWindow.Instance == null
                || !SettingsWindow.Instance.gameObject.activeInHierarchy)
            {
                SettingsWindow.Toggle(TreeWindow.Instance.Root);
            }
            yield return W(0.6f);
            SettingsWindow sw = SettingsWindow.Instance;
            // onLoot stays false when there is no window or OpenPage returns false.
            bool onLoot = sw != null && sw.OpenPage("loot");
            yield return W(1.5f);

            // Passing true includes inactive children in the search for the watcher.
            TruncatedTip watcher = sw != null
                ? sw.GetComponentInChildren<TruncatedTip>(true)
                : null;
            Gate(onLoot && watcher != null,
                $"settings page «Loot and drops» opened {onLoot}, the window has "
                + $"the cut-caption watcher {watcher != null}");
            if (watcher != null)
            {
                // Only active, non-empty captions in Ellipsis mode count; Cut then splits them
                // into the first cut one and the first one that fits.
                List<TMP_Text> caps = watcher.GetComponentsInChildren<TMP_Text>(false)
                    .Where(t => t.overflowMode == TextOverflowModes.Ellipsis
                        && t.isActiveAndEnabled && !String.IsNullOrEmpty(t.text))
                    .ToList();
                TMP_Text cut = caps.FirstOrDefault(TruncatedTip.Cut);
                TMP_Text small = caps.FirstOrDefault(t => !TruncatedTip.Cut(t));
                Line($"  ellipsis captions on the page {caps.Count}, "
                    + $"cut {caps.Count(TruncatedTip.Cut)}");

                if (cut == null)
                {
                    Gate(false, "no cut caption on the loot page to hover");
                }
                else
                {
                    // Any open tooltip is hidden and one frame passes, so the check starts with no
                    // tooltip.
                    UITooltip.HideTooltip();
                    yield return null;

                    // hold the tooltip in place while its text is read back
                    Harmony hold = new Harmony("pov.selftest.tips1021");
                    hold.Patch(
                        AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                        prefix: new HarmonyMethod(
                            typeof(SelfTest), nameof(HoldCutTip)));
                    // shown stays empty when there is no tooltip object or no child named "Text".
                    string shown = "";
                    bool up;
                    try
                    {
                        up = TruncatedTip.Show(cut);
                        if (UITooltip.m_tooltip != null)
                        {
                            // The tooltip is activated and placed 30 units below the caption for
                            // the screenshot, and its text is read from the first depth-first
                            // child named "Text".
                            UITooltip.m_tooltip.SetActive(true);
                            UITooltip.m_tooltip.transform.position =
                                cut.rectTransform.position
                                + new Vector3(0f, -30f, 0f);
                            Transform txt = Utils.FindChild(
                                UITooltip.m_tooltip.transform, "Text",
                                Utils.IterativeSearchType.DepthFirst);
                            shown = txt != null
                                ? txt.GetComponent<TMP_Text>().text : "";
                        }
                        yield return Shot("tips1021-cut-caption", 0.5f);
                        // Passes only if Show returned true and the tooltip text equals the whole
                        // caption after localization.
                        Gate(
                            up && shown == Localization.instance.Localize(cut.text),
                            $"cut caption «{Trim(cut.text)}»: tooltip started "
                            + $"{up}, it shows the whole text "
                            + $"{shown == Localization.instance.Localize(cut.text)} "
                            + $"({shown.Length} chars)");
                    }
                    finally
                    {
                        // The hold patch is removed even if the checks above throw.
                        hold.UnpatchSelf();
                    }
                    UITooltip.HideTooltip();
                    yield return null;
                }

                if (small == null)
                {
                    Line("  (no caption that fits on this page to compare)");
                }
                else
                {
                    // A caption that fits must make Show return false and leave no tooltip object.
                    bool smallUp = TruncatedTip.Show(small);
                    Gate(
                        !smallUp && UITooltip.m_tooltip == null,
                        $"caption that fits «{Trim(small.text)}»: no tooltip "
                        + $"{!smallUp && UITooltip.m_tooltip == null}");
                }
            }

            SettingsWindow.Hide();
            Line($"  tips1021: {(bad == 0 ? "OK" : bad + " problem(s)")}");
            Line($"  errors: {ErrStop()}");

            // Same pass or fail logger as in the first test, counting into this test's own bad.
            void Gate(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok  " : "  !!  ") + what);
            }
        }
    }
}
