/*
 * Two coroutine steps of a self-test, each run as a timed sequence of waits. Each step starts
 * error capture, zeroes the bad counter that Check raises, resets the player with Clear and Rows,
 * and ends by reporting OK or a problem count along with the captured errors. TipCornerStep equips
 * gear and photographs the inventory window in several states. Tips1019Step checks computed
 * bonuses, stat text, wiki links and which worn items a hovered item compares against. Harmony
 * patches and module settings are changed inside try blocks, and the finally blocks undo them
 * whenever the loop ends or throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gear;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Equipment and tooltips: equip one of every kind of item, look at the equipment window, with
        /// compact mode off and on, at a chest's grid, and with the equipment system turned off, taking shots each
        /// time; if no shot was taken, hover an item at its top right corner and photograph its tooltip</summary>
        private static IEnumerator TipCornerStep(Player p)
        {
            ErrStart();
            bad = 0;
            // The same Clear and Rows() pair runs at the end of the step, so the step leaves the
            // player as it found them.
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return W(ArenaBumpsMax);
            var inv = p.GetInventory();
            foreach (var name in new[] {"HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide", "TrinketBronzeHealth", "SwordIron", "ShieldWood"})
            {
                // GiveRaw can return null, so only items that were given get equipped, and a
                // missing one just leaves its slot empty.
                var it = GiveRaw(p, name);
                if (it != null) p.EquipItem(it);
            }
            yield return W(0.8f);
            // The current Compact and TestForeign values are saved so the finally block can
            // restore them whatever the step changed.
            var compact = Module.Compact;
            var foreign = Module.TestForeign;
            var gui = InventoryGui.instance;
            GameObject joined = null;
            var harmony = new Harmony("pov.selftest.tipcorner");
            // The TcPointer postfix on ZInput's pointer lookup lets the step place the pointer
            // while tcOn is set. The check below confirms this: tcPointer (123, 45, 0) must read
            // back as pointerPosition (123, 45) before any hover relies on it.
            harmony.Patch(AccessTools.Method(typeof(ZInput), "Internal_GetPointerPosition"), postfix: new HarmonyMethod(typeof(SelfTest), nameof(TcPointer)));
            // Zeroed so the fallback further down can tell whether any ShotAll in this step took a
            // picture.
            shots = 0;
            try
            {
                tcPointer = new Vector3(123f, 45f, 0);
                tcOn = true;
                Check(ZInput.pointerPosition == new Vector2(123f, 45f), "the patched pointer value reaches ZInput.pointerPosition");
                tcOn = false;

                Module.Compact = false;
                gui.Show(null);
                // Polls every 0.2 s for up to 4 s, about 20 rounds, until the window is visible
                // and its grid has elements. If the grid never fills, the loop simply ends and the
                // step carries on.
                for (var t = 0f; t < 4f && !(InventoryGui.IsVisible() && gui.m_playerGrid != null && gui.m_playerGrid.m_elements.Count > 0); t += 0.2f) yield return W(0.2f);
                yield return W(1f);
                HoverGrid(gui.m_playerGrid, inv);
                yield return W(1f);
                yield return ShotAll("equipment window open");
                // Compact is switched while the window stays open and hovered, so the folded shot
                // shows the same view. It is set back to false before the chest part.
                Module.Compact = true;
                yield return W(1f);
                yield return ShotAll("equipment window folded");
                Module.Compact = false;
                yield return W(0.5f);

                gui.Hide();
                yield return W(0.5f);
                // The chest is spawned two units in front of the player and kept in joined, so the
                // finally block destroys it even if a later step throws.
                joined = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + p.transform.forward * 2f, Quaternion.identity);
                yield return W(0.5f);
                var chest = joined.GetComponent<Container>();
                gui.Show(chest);
                for (var t = 0f; t < 4f && !(InventoryGui.IsVisible() && gui.m_containerGrid != null && gui.m_containerGrid.m_elements.Count > 0); t += 0.2f) yield return W(0.2f);
                yield return W(0.5f);
                // If the container grid never filled, a SKIP line is written instead of a Check,
                // so bad is not raised.
                if (gui.m_containerGrid != null && gui.m_containerGrid.m_elements.Count > 0)
                {
                    HoverGrid(gui.m_containerGrid, chest.GetInventory());
                    yield return W(0.8f);
                    yield return ShotAll("chest open");
                }
                else
                {
                    Line("  chest did not open: SKIP");
                }
                gui.Hide();
                yield return W(0.5f);

                // A non-null TestForeign gives the equipment-system-off view for the third set of
                // shots; finally puts the saved value back.
                Module.TestForeign = "tipcorner (test)";
                yield return W(1f);
                gui.Show(null);
                yield return W(1.5f);
                HoverGrid(gui.m_playerGrid, inv);
                yield return W(1f);
                yield return ShotAll("equipment system off");

                if (shots == 0)
                {
                    // Picks the first active grid element whose tooltip has non-empty text.
                    var el = gui.m_playerGrid.m_elements.FirstOrDefault(e => e != null && e.gameObject.activeInHierarchy && e.m_tooltip != null && e.m_tooltip.m_text != "");
                    if (el != null)
                    {
                        var ir = PassiveTree.Gear.TooltipBeside.ScreenRect(el.transform as RectTransform);
                        // Places the pointer 3 pixels inside the element's top right corner. For
                        // example, a screen rect with xMax 400 and yMax 300 gives a pointer at
                        // (397, 297).
                        tcPointer = new Vector2(ir.xMax - 3f, ir.yMax - 3f);
                        tcOn = true;
                        el.m_tooltip.OnHoverStart(el.gameObject);
                        // The shared tooltip object is forced active so it appears in the shot.
                        if (UITooltip.m_tooltip != null) UITooltip.m_tooltip.SetActive(true);
                        yield return Shot("tipcorner-top-right", 0.5f);
                        UITooltip.HideTooltip();
                        tcOn = false;
                    }
                }
            }
            finally
            {
                // These steps repeat the cleanup inside the try because an exception there would
                // skip them.
                tcOn = false;
                UITooltip.HideTooltip();
                harmony.UnpatchSelf();
                Module.Compact = compact;
                Module.TestForeign = foreign;
                if (joined != null) Object.Destroy(joined);
            }
            gui.Hide();
            yield return W(0.5f);
            Clear(p);
            Rows();
            Line("  tipcorner: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }


        #region 10.19 set: compare-everything wiring

        /// <summary>T1393: melee attack rows give a sword its damage bonus and the swing its area. T1392: the Ember
        /// of the Maul line reads as blunt damage as extra fire «after parry». T1399: the endurance line is a wiki
        /// link with an article. T1398: the worn items a helmet and a ring compare against, then each one's
        /// comparison windows are counted and photographed</summary>
        private static IEnumerator Tips1019Step(Player p)
        {
            ErrStart();
            bad = 0;
            Clear(p);
            // Two rows: +15% damage over Melee and Attack, and a 0.1 Inc area row over Attack and
            // Melee. The check below expects a sword damage bonus of exactly 0.15 and an area
            // factor above 1.09, that is x1.10.
            Rows(new Mod(Stat.DamagePct, 0.15f) { Overs = new[] {Subject.Melee, Subject.Attack} }, new Mod(Stat.AreaPct, 0.1f) { Form = Form.Inc, Overs = new[] {Subject.Attack, Subject.Melee} });
            yield return W(0.4f);
            var eff = Progress.Current.Stats;
            var dmg = CombatCategories.DamageBonus(Skills.SkillType.Swords, false, eff);
            var subj = Subjects.Fighting(WeaponAffixes.For(GiveRaw(p, "SwordIron")));
            // Attack is added to the subjects taken from the iron sword's affixes, so the set
            // names both subjects the area row lists.
            subj.Add(Subject.Attack);
            var area = Blasts.AreaFactor(eff, subj);
            Check(Mathf.Abs(dmg - 0.15f) < 0.001f && area > 1.09f, $"t1393 melee attack rows: damage bonus with a sword {dmg:P0} (expected 15%), swing area x{area:0.00} (expected x1.10)");
            // Takes the first Major option in any node that carries a MeleeDamagePct mod. mcap is
            // a nullable Mod, hence the .Value below.
            var mcap = Tree.Nodes.Values.SelectMany(n => n.Options).FirstOrDefault(o => o.Detail == PassiveTree.Progression.NodeDetail.Major && o.Mods != null && o.Mods.Any(m => m.Stat == Stat.MeleeDamagePct))?.Mods?.FirstOrDefault(m => m.Stat == Stat.MeleeDamagePct);
            // Rich-text tags are stripped so the Contains checks see plain words. A missing option
            // yields "(no option)", which fails the check.
            var mtxt = mcap == null ? "(no option)" : Regex.Replace(StatText.DescribeMod(mcap.Value), @"<[^>]+>", "");
            Check(mtxt.Contains("blunt damage as extra fire") && mtxt.Contains("after parry") && !mtxt.Contains("with blunt damage"), $"t1392 Ember of the Maul line: «{mtxt}»");
            // Binds the described endurance mod to the article key from FormatInfo's first item.
            // The check needs a <link= tag in the result and an article found by Wiki.Find.
            var hov = Wiki.Bind(StatText.DescribeMod(new Mod(Stat.SteadfastReductionPct, 0.1f)), StatText.FormatInfo(Stat.SteadfastReductionPct).Item1);
            Check(hov.Contains("<link=") && Wiki.Find("endurance") != null, $"t1399 endurance line is a wiki link {hov.Contains("<link=")}, article {Wiki.Find("endurance") != null}: «{hov}»");
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);

            var helm = GiveRaw(p, "HelmetBronze");
            p.EquipItem(helm);
            var helm2 = GiveRaw(p, "HelmetLeather");
            // Only ring1 is worn; ring2 and helm2 stay in the bag as the hovered items to compare.
            var ring1 = GiveRaw(p, "PT_Ring_Fire");
            var ring2 = GiveRaw(p, "PT_Ring_Frost");
            if (ring1 != null) p.EquipItem(ring1);
            yield return W(1.5f);
            var helmWorn = PassiveTree.UI.ItemTooltip.Compare.Worn(p, helm2);
            var ringWorn = ring2 == null ? new List<ItemDrop.ItemData>() : PassiveTree.UI.ItemTooltip.Compare.Worn(p, ring2);
            // The helmet must compare against exactly one worn item named like the bronze helmet.
            // The ring part is only enforced when both rings exist, and then it looks for the worn
            // ring1 by reference.
            Check(helmWorn.Count == 1 && helmWorn[0].m_shared.m_name == helm.m_shared.m_name && (ring2 == null || ring1 == null || ringWorn.Any(w => System.Object.ReferenceEquals(w, ring1))), $"t1398 worn to compare: helmet -> {string.Join(",", helmWorn.Select(w => w.m_shared.m_name).ToArray())}, ring -> {string.Join(",", ringWorn.Select(w => w.m_shared.m_name).ToArray())}");

            var gui = InventoryGui.instance;
            gui?.Show(null);
            for (var t = 0f; t < 4f && !(InventoryGui.IsVisible() && InventoryGui.instance.m_playerGrid != null && InventoryGui.instance.m_playerGrid.m_elements.Count > 0); t += 0.2f) yield return W(0.2f);
            yield return W(1f);
            var grid = InventoryGui.instance.m_playerGrid;
            var harmony = new Harmony("pov.selftest.tips1019");
            try
            {
                // The SgFreezeTip prefix on UITooltip.LateUpdate is active while sgFreeze is set.
                // If patching fails, the error is only logged and the panels are still attempted.
                harmony.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), prefix: new HarmonyMethod(typeof(SelfTest), "SgFreezeTip"));
                sgFreeze = true;
            }
            catch (Exception ex) { Line("  ! patch: " + ex.Message); }
            try
            {
                // ForceShift stands in for holding shift
                PassiveTree.UI.ItemTooltip.Compare.ForceShift = true;
                var panels = new[] {("helmet", helm2), ("ring", ring2)};
                foreach (var entry in panels)
                {
                    if (entry.Item2 == null) continue;
                    // Up to three SgShow attempts, stopping as soon as the tooltip object is
                    // active.
                    for (var t = 0; t < 3 && (UITooltip.m_tooltip == null || !UITooltip.m_tooltip.activeInHierarchy); t++) yield return SgShow(grid, entry.Item2);
                    var c = UITooltip.m_current;
                    // One Tick on the current tooltip builds the comparison windows before
                    // Compare.Count is read for the report line.
                    if (c != null) PassiveTree.UI.ItemTooltip.Compare.Tick(c);
                    yield return W(0.4f);
                    Line($"  t1398 {entry.Item1}: comparison windows {PassiveTree.UI.ItemTooltip.Compare.Count}");
                    yield return Shot("tips-compare-" + entry.Item1, ArenaBumpsMax);
                    // Compare.Clear runs before the next panel, so each panel's count and shot
                    // cover only its own windows.
                    PassiveTree.UI.ItemTooltip.Compare.Clear();
                    UITooltip.HideTooltip();
                    yield return W(ArenaBumpsMax);
                }
            }
            finally
            {
                PassiveTree.UI.ItemTooltip.Compare.ForceShift = false;
                sgFreeze = false;
                UITooltip.HideTooltip();
                harmony.UnpatchSelf();
            }
            InventoryGui.instance?.Hide();
            yield return W(ArenaBumpsMax);
            Clear(p);
            Rows();
            Line($"  tips1019: {(bad == 0 ? "OK" : bad + " problem(s)")}");
            Line($"  errors: {ErrStop()}");
        }


        #endregion
    }
}
