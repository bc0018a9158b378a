/*
 * Four coroutine probes drive the live game and report pass or fail lines. Each one sets up the
 * player, the windows or the stats, yields waits so the game can react, then compares what it sees
 * with expected values. Each probe brackets its work with ErrStart and ErrStop and prints the
 * ErrStop result last. It keeps a local failure tally, either a check value's bad field or a plain
 * counter, which picks between "OK" and a problem count in the summary. The steps inside each
 * probe depend on their order: the mode is armed before marking, windows are opened before
 * searching, and mods are applied before stats are read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.UI;
using Object = UnityEngine.Object;
using ItemDataData = ItemDrop.ItemData;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Trash mode (t1195): arm it with the button, mark the spares, cancel on escape, then accept.
        private static IEnumerator T1195Step(Player p)
        {
            awt check = default(awt);
            ErrStart();
            // The summary line at the end reports OK only while bad is zero, so it is zeroed
            // before any probe line runs.
            check.bad = 0;
            // Clear runs before the gifts, and the later expectation of exactly three marks
            // assumes only these stacks get marked.
            Clear(p);
            Inventory inventory = p.GetInventory();
            ItemDataData resin = Give(p, "Resin");
            ItemDataData stone = Give(p, "Stone");
            ItemDataData wood = Give(p, "Wood");
            ItemDataData chest = Give(p, "ArmorLeatherChest");
            // The chest is worn so that marking worn gear can be tested; if Give returned null,
            // the chest checks pass trivially (chestMarked false, c true).
            if (chest != null) p.EquipItem(chest, true);
            // The inventory window is opened and given a second to settle before the mode button
            // is pressed.
            InventoryGui.instance.Show(null, 1);
            yield return W(1f);

            TrashMode.Press();
            yield return W(ArenaBumpsMax);

            bool active = TrashMode.Active;
            // Each stack is toggled exactly once from unmarked, so the returned value is expected
            // to be True for all three.
            bool resinMarked = TrashMode.Toggle(resin);
            bool stoneMarked = TrashMode.Toggle(stone);
            bool woodMarked = TrashMode.Toggle(wood);
            // The chest stays where it is, worn gear has no check box at all.
            bool chestMarked = chest != null && TrashMode.Toggle(chest);
            yield return W(0.4f);

            // The pass condition needs the mode on, the three stacks marked, the chest refused and
            // a count of exactly 3; PlateShowsCheck is printed but takes no part in the verdict.
            jpy("marking", active && resinMarked && stoneMarked && woodMarked && !chestMarked && TrashMode.Count == 3,
                string.Format("mode {0}, marked resin/stone/wood {1}/{2}/{3}, worn chest refused {4}, count {5}, plate shows check {6} (expected True, True/True/True, True, 3)",
                    active, resinMarked, stoneMarked, woodMarked, !chestMarked, TrashMode.Count, TrashMode.PlateShowsCheck), ref check);
            yield return Shot("t1195-marked", 0.4f);

            // The second Press, made with marks present, is expected to raise the confirmation
            // popup rather than just switch the mode off.
            TrashMode.Press();
            yield return W(0.6f);

            // dialog is read before Accept, because accepting is expected to close the popup.
            bool dialog = TrashMode.PopupOpen && UnifiedPopup.IsVisible();
            yield return Shot("t1195-dialog", 0.4f);

            TrashMode.Accept();
            yield return W(0.5f);

            // b needs all three stacks gone; c needs the chest still in the inventory and still
            // worn, or no chest at all.
            bool b = !inventory.ContainsItem(resin) && !inventory.ContainsItem(stone) && !inventory.ContainsItem(wood);
            bool c = chest == null || (inventory.ContainsItem(chest) && p.IsItemEquiped(chest));
            // The mode must also be off after accepting, which is why the escape case below arms
            // it again with Press.
            jpy("confirm deletes", dialog && b && c && !TrashMode.Active,
                string.Format("dialog {0}, resin/stone/wood gone {1}, worn chest kept and worn {2}, mode after {3} (expected True, True, True, False)",
                    dialog, b, c, TrashMode.Active), ref check);
            // Flint is given after the deletion, so it is the only item marked in the escape case.
            ItemDataData flint = Give(p, "Flint");
            // A second marking with escape: the flint must survive.
            TrashMode.Press();
            yield return W(0.2f);

            TrashMode.Toggle(flint);
            yield return W(0.2f);

            // Count is captured before Exit, because Exit is expected to clear the marks; the
            // check then sees both the single mark and its removal.
            int marked = TrashMode.Count;
            TrashMode.Exit();
            yield return W(ArenaBumpsMax);

            // Escape must cancel only the mode, so the inventory window staying visible is part of
            // the pass condition.
            jpy("escape cancels",
                marked == 1 && !TrashMode.Active && TrashMode.Count == 0 && inventory.ContainsItem(flint) && InventoryGui.IsVisible(),
                string.Format("marked {0}, mode {1}, marks {2}, flint kept {3}, inventory still open {4} (expected 1, False, 0, True, True)",
                    marked, TrashMode.Active, TrashMode.Count, inventory.ContainsItem(flint), InventoryGui.IsVisible()), ref check);
            InventoryGui.instance.Hide();
            Line("  t1195 item deletion: " + (check.bad == 0 ? "OK" : check.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // t1214: master's marks are ordinary tooltip facts, not a second log.
        private static IEnumerator T1214Step(Player p)
        {
            awu check = default(awu);
            ErrStart();
            check.bad = 0;
            ItemDataData itemData = Give(p, "SwordIron");
            if (itemData != null)
            {
                // The affix row (id smith.damage, a 0.15 DamagePct mod over Subject.Item) is
                // written straight into the item's custom data under the versioned key, and
                // Invalidate follows before the item is inspected.
                itemData.m_customData["PathOfSelnotix.ItemAffixes.v1"] = ItemAffixCodec.Encode(new List<ItemAffixCodec.Row> { new ItemAffixCodec.Row("smith.damage", Mod.Over_(Stat.DamagePct, 0.15f, new Subject[] { Subject.Item })) });
                ItemAffixes.Invalidate(itemData);
                jpz("craft affix on a sword", itemData, 1, ref check);
            }
            ItemDataData itemData2 = Give(p, "AxeBronze");
            if (itemData2 != null)
            {
                // Crafter id and name are set to the player, and the durability value is written
                // with "R" and the invariant culture, so it is stored as 0.27 whatever the
                // machine's decimal separator.
                itemData2.m_crafterID = p.GetPlayerID();
                itemData2.m_crafterName = p.GetPlayerName();
                itemData2.m_customData["pt.dur"] = (0.27f).ToString("R", CultureInfo.InvariantCulture);
                ItemAffixes.Invalidate(itemData2);
                jpz("smith's durability work on an axe", itemData2, 1, ref check);
            }
            // A master-brewed oil: its power and keep show as ordinary fact rows in the master's beige,
            // and it picks up no affix marks.
            ItemDataData itemData3 = Give(p, "PT_OilFire");
            if (itemData3 != null)
            {
                // A power of 0.2 is expected to appear among the facts as "+20%".
                Brewing.Write(itemData3, "pt.oilbrew", 0.2f);
                Brewing.Write(itemData3, "pt.oilkeep", ArenaBumpsMax);
                List<string> list = ItemTooltip.MarkProbe(itemData3);
                List<string> list2 = ItemTooltip.FactProbe(itemData3);
                string q = string.Join(" | ", list2.ToArray());
                // The oil passes only with zero affix marks, both percentages somewhere in the
                // joined facts, and exactly two fact rows carrying the beige colour tag.
                bool flag = list.Count == 0 && q.Contains("+20%") && q.Contains("+30%")
                    && list2.FindAll(delegate (string m) { return m.Contains("colour #D8C3A0"); }).Count == 2;
                if (!flag) check.bad++;
                // The report prints kind, power and keep as read back through Brewing, so a wrong
                // write shows even when the text checks pass.
                Line(string.Format("  t1214 master-brewed oil (consumable): kind {0}, power {1:0.##}, keep {2:0.##}; facts [{3}]; affix marks {4} (expected facts '+20%' and '+30%' one row each, both beige like master's marks, 0 affix marks){5}",
                    Brewing.Kind(itemData3), Brewing.Power(itemData3), Brewing.Keep(itemData3), q, list.Count, flag ? "" : "  ! FAIL"));
            }
            else Line("  t1214 PT_OilFire: no such item, skipped");
            // The sword's tooltip is shot with the inventory open.
            if (itemData != null)
            {
                InventoryGui gui = InventoryGui.instance;
                // The window is opened only if it is not already visible and is given half a
                // second to lay out; it is hidden again after the shot.
                if (gui != null && !InventoryGui.IsVisible())
                {
                    gui.Show(null, 1);
                    yield return W(0.5f);
                }
                yield return Shot("t1214-mark-tooltip", 0.25f);
                if (InventoryGui.IsVisible()) gui.Hide();
            }
            string descr = Wiki.Mark("+5% chance for extra honey and resins");
            // The check only looks for the honey-resins link id in what Wiki.Mark returns, not for
            // the exact markup.
            Line("  honey and resins term: '" + descr + "' (expected a link=\"honey-resins\")" + (descr.Contains("honey-resins") ? "" : "  ! FAIL"));
            if (!descr.Contains("honey-resins")) check.bad++;
            Line("  t1214 master's marks: " + (check.bad == 0 ? "OK" : check.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // t1219: the search box filters the open window's own sections, not a search window.
        private static IEnumerator T1219Step(Player p)
        {
            awv check = default(awv);
            ErrStart();
            check.bad = 0;
            // The settings window is opened with the tree window's Root, so the tree window must
            // exist and be open first.
            TreeWindow.Ensure();
            if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            yield return W(0.6f);

            if (!SettingsWindow.IsOpen) SettingsWindow.Toggle(TreeWindow.Instance.Root);
            yield return W(0.5f);

            // The window is kept in check.sw, which jqb and jqa receive by reference along with
            // the tally.
            check.sw = SettingsWindow.Instance;
            TMP_InputField search = check.sw != null ? check.sw.SearchBox : null;
            Traverse traverse = check.sw != null ? Traverse.Create(check.sw) : null;
            // scroll is a non-public field read through Harmony's Traverse; a null here, like a
            // missing search box, ends the probe early with one FAIL line.
            ScrollRect scroll = traverse?.Field("scroll").GetValue<ScrollRect>();
            if (search == null || scroll == null)
            {
                Line("  ! t1219: settings window or its search box not found  ! FAIL");
                Line("  errors: " + ErrStop());
                yield break;
            }

            // target is the row the search should reveal, and other is a row the same query should
            // hide.
            RectTransform target = jqb("enemy-health-numbers", "Enemy health numbers", ref check);
            RectTransform other = jqb("tree-sounds", "Tree sounds", ref check);
            if (target == null || other == null)
            {
                Line(string.Format("  ! t1219: rows not found (target {0}, other {1})  ! FAIL", target != null, other != null));
                SettingsWindow.Hide();
                Line("  errors: " + ErrStop());
                yield break;
            }

            // The page list is read by reflection, and the first page whose Where prints as
            // "Player" is chosen; if none matches, page stays null and Select is skipped.
            IList pages = traverse.Field("pages").GetValue() as IList;
            object page = null;
            foreach (object item in pages)
            {
                if (Traverse.Create(item).Field("Where").GetValue().ToString() == "Player")
                {
                    page = item;
                    break;
                }
            }
            if (page != null) traverse.Method("Select", new Type[] { page.GetType() }, new object[] { page }).GetValue();
            // One frame lets the page switch take effect before any visibility is read.
            yield return null;

            RectTransform content = Traverse.Create(page).Field("Content").GetValue<RectTransform>();
            // This is the baseline: the target row lies outside the open page's content and is
            // inactive, so any later visibility can only come from the search.
            jqa("target on another page", !target.IsChildOf(content) && !target.gameObject.activeInHierarchy,
                string.Format("open page '{0}', target row visible before search {1} (expected False)", content?.name, target.gameObject.activeInHierarchy), ref check);

            // The box is both selected in the EventSystem and activated, and two frames pass
            // before isFocused is read.
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(search.gameObject);
            search.ActivateInputField();
            yield return null;
            yield return null;

            // While the box has focus, Typing must be set and Plugin.KeysFree must be false, so
            // typed letters do not reach game hotkeys.
            jqa("focus blocks hotkeys", search.isFocused && SettingsWindow.Typing && !Plugin.KeysFree(),
                string.Format("focused {0}, Typing {1}, KeysFree {2} (expected True, True, False)", search.isFocused, SettingsWindow.Typing, Plugin.KeysFree()), ref check);

            // The query is the target's own label in upper case, so a pass also shows that
            // matching ignores case; for example, "Enemy health numbers" becomes "ENEMY HEALTH
            // NUMBERS".
            string query = target.Find("Label").GetComponent<TextMeshProUGUI>().text.ToUpperInvariant();
            search.text = query;
            // The canvases are forced to rebuild and a frame passes, so the filtered layout is in
            // place before it is checked.
            Canvas.ForceUpdateCanvases();
            yield return null;

            // While a search is running, the scroll view must show a results container instead of
            // the page content, with the target row active.
            jqa("query shows the row", check.sw.Searching && target.gameObject.activeInHierarchy && scroll.content != content,
                string.Format("query '{0}', searching {1}, target visible {2}, scroll content '{3}' (expected True, True, results)", query, check.sw.Searching, target.gameObject.activeInHierarchy, scroll.content?.name), ref check);
            jqa("query hides others", !other.gameObject.activeInHierarchy,
                string.Format("'{0}' visible {1} (expected False)", other.Find("Label").GetComponent<TextMeshProUGUI>().text, other.gameObject.activeInHierarchy), ref check);

            // Clearing the text should put the page content back into the scroll view and under
            // its viewport, and hide the target again since it belongs to another page.
            search.text = "";
            Canvas.ForceUpdateCanvases();
            yield return null;

            jqa("clear restores the page", !check.sw.Searching && scroll.content == content && content.gameObject.activeInHierarchy && !target.gameObject.activeInHierarchy && content.parent == scroll.viewport,
                string.Format("searching {0}, scroll content '{1}' (expected '{2}'), target visible {3} (expected False)", check.sw.Searching, scroll.content?.name, content?.name, target.gameObject.activeInHierarchy), ref check);

            // Focus is dropped and the selection cleared before the window is hidden, undoing the
            // focus steps above.
            search.DeactivateInputField(false);
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);
            SettingsWindow.Hide();
            Line("  t1219 settings search: " + (check.bad == 0 ? "OK" : check.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // t1221: Cleaving Thorns turns half of the thorns answer into slash, and only the slash part bleeds.
        private static IEnumerator T1221ThornsStep(Player p)
        {
            // This probe counts failures in num instead of a check value.
            ErrStart();
            Clear(p);
            // cleaving converts 0.5 over Piercing, Slashing and Thorns; thorns is a flat 100;
            // bleed is a flat 1 AilmentBuildPct over Bleeding.
            Mod cleaving = new Mod(Stat.Conversion, 0.5f, false) { Overs = new Subject[] { Subject.Piercing, Subject.Slashing, Subject.Thorns } };
            Mod thorns = new Mod(Stat.Thorns, 100f, false) { Form = Form.Flat };
            Mod bleed = new Mod(Stat.AilmentBuildPct, 1f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Bleeding } };
            int num = 0;
            // Only thorns and cleaving are applied first, and the probe waits before reading
            // Progress.Current.Stats.
            Rows(new Mod[] { thorns, cleaving });
            yield return RcWait(ArenaBumpsMax);

            StatSet stats = Progress.Current.Stats;
            HitData.DamageTypes split = Conversion.Thorns(100f, stats);
            // Worked case: 100 thorns with a 0.5 conversion should split into 50 pierce and 50
            // slash; each part is allowed a 0.5 tolerance, and blunt is only printed.
            bool flag = Mathf.Abs(split.m_pierce - 50f) < 0.5f && Mathf.Abs(split.m_slash - 50f) < 0.5f;
            if (!flag) num++;
            Line(string.Format("  t1221 Conversion.Thorns(100) with Cleaving Thorns: pierce {0:0.#}, slash {1:0.#}, blunt {2:0.#} (expected 50 / 50 / 0){3}",
                split.m_pierce, split.m_slash, split.m_blunt, flag ? "" : "  ! FAIL"));

            HitData answer = new HitData();
            // The response hit built by Fill must carry slash, be recognised as a thorns hit, and
            // not count as an attack hit.
            Combat.Thorns.Fill(answer, Combat.Thorns.Amount(stats), stats);
            bool flag2 = answer.m_damage.m_slash > 0f && Combat.Thorns.IsHit(answer) && !HitKinds.IsAttackHit(answer);
            if (!flag2) num++;
            Line(string.Format("  t1221 thorns response blow: {0}, thorns hit {1}, IsAttackHit {2} (expected slash > 0, True, False - thorns stay a non-attack hit){3}",
                D(answer), Combat.Thorns.IsHit(answer), HitKinds.IsAttackHit(answer), flag2 ? "" : "  ! FAIL"));

            // God mode is saved and turned off so the boar's hit can land; it is restored after
            // the loop, even if a spawn fails.
            bool godMode = p.InGodMode();
            p.SetGodMode(false);
            // The loop makes two passes with bleed present in both, so only the conversion
            // differs: without it no bleed is expected, and with it bleed must remain.
            foreach (bool withCleaving in new bool[] { false, true })
            {
                Rows(withCleaving ? new Mod[] { thorns, cleaving, bleed } : new Mod[] { thorns, bleed });
                yield return RcWait(ArenaBumpsMax);

                Vector3 dir = RcOpen(p, 6f);
                // The boar spawns 1.6 units out along the cleared direction, facing the player; if
                // it cannot spawn, the loop stops and the later checks are skipped.
                Character boar = RcSpawn("Boar", p.transform.position + dir * 1.6f, -dir);
                if (boar == null)
                {
                    Line("  t1221 SKIP: no boar");
                    break;
                }
                List<Character> spawned = new List<Character> { boar };
                yield return RcWait(1f);

                Tough(spawned);
                Calm(spawned);
                // After the one-second wait, the boar is put back on the same spot and transforms
                // are synced so the hit uses current positions.
                RcPut(boar, p.transform.position + dir * 1.6f);
                Physics.SyncTransforms();
                float healthBefore = boar.GetHealth();
                // Health is refilled before each pass so the small hit starts from the same state
                // in both.
                p.SetHealth(p.GetMaxHealth());
                // A 2 blunt EnemyHit with the boar set as attacker is applied directly to the
                // player, and the boar is then read for the thorns answer.
                HitData hit = new HitData { m_point = p.GetCenterPoint(), m_dir = -dir, m_hitType = HitData.HitType.EnemyHit };
                hit.m_damage.m_blunt = 2f;
                hit.SetAttacker(boar);
                p.Damage(hit);
                yield return RcWait(0.6f);

                float gauge = AilmentGauges.Level(boar, AilmentGauges.Kind.Bleed);
                float left = Combat.BleedLeft(boar);
                // Health and gauge are printed for the record; the verdict rests on BleedLeft
                // alone.
                bool flag3 = withCleaving ? left > 0f : left <= 0f;
                if (!flag3) num++;
                Line(string.Format("  t1221 boar hits you, thorns answer {0} Cleaving Thorns: boar health {1:0} -> {2:0}, bleed gauge {3:0.00}, bleed left {4:0.#} (expected {5}){6}",
                    withCleaving ? "WITH" : "without", healthBefore, boar.GetHealth(), gauge, left,
                    withCleaving ? "bleed left > 0 - the slash part bleeds" : "no bleed - pure pierce thorns", flag3 ? "" : "  ! FAIL"));
                // The boar is removed, and the probe waits before the next pass spawns a fresh
                // one.
                Gone(spawned);
                yield return RcWait(ArenaBumpsMax);
            }
            p.SetGodMode(godMode);
            p.SetHealth(p.GetMaxHealth());
            // An empty mod set is applied last, so later probes start without thorns, conversion
            // or bleed.
            Rows(Array.Empty<Mod>());
            Line(string.Format("  t1221 thorns: {0} failed check(s); errors in log: {1}", num, ErrStop()));
        }
    }
}
