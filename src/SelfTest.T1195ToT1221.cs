/*
 * Coroutine self-tests that drive the game's real entry points against the live player: trash mode
 * in the inventory, master's marks on items and the wiki term for honey and resins, search in the
 * settings window, and thorns with Cleaving Thorns against a spawned boar. Each test waits on
 * timers between steps so the UI and combat code can run, and it counts failures in a local `bad`
 * that Check and CheckMarks raise by ref. ErrStart at the top pairs with ErrStop at the end, and
 * ErrStop's result is printed as the errors line. Each test puts things back as it leaves: it
 * hides the windows it opened, clears the mod rows and restores god mode, so the next test does
 * not inherit its state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;

namespace PassiveTree
{
    // In-game checks through the real entry points, at the player's own position.
    public static partial class SelfTest
    {
        // t1195 The trash-mode path against the real inventory: mark, refuse a worn item,
        // several marks, the real confirm prompt, confirm deleting the marked run and
        // nothing else, and escape cancelling a run while the inventory stays open.
        private static IEnumerator T1195(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p);
            Inventory inv = p.GetInventory();
            ItemDrop.ItemData a = Give(p, "Resin");
            ItemDrop.ItemData b = Give(p, "Stone");
            ItemDrop.ItemData c = Give(p, "Wood");
            // The equipped chest is the item trash mode must refuse. If Give returns null, the
            // worn-item checks count as passed: refusedWorn stays false and wearStays is true.
            ItemDrop.ItemData worn = Give(p, "ArmorLeatherChest");
            if (worn != null) p.EquipItem(worn);
            // The inventory is opened before trash mode starts, and the escape check at the end
            // expects it to still be open.
            InventoryGui.instance.Show(null);
            yield return W(1f);

            // This first Press enters trash mode. The second Press, after marking, opens the
            // confirm prompt instead.
            PassiveTree.UI.TrashMode.Press();
            yield return W(0.3f);

            bool on = PassiveTree.UI.TrashMode.Active;
            // Toggle returns whether the item ended up marked, so each of the three loose items
            // should give true.
            bool markA = PassiveTree.UI.TrashMode.Toggle(a);
            bool markB = PassiveTree.UI.TrashMode.Toggle(b);
            bool markC = PassiveTree.UI.TrashMode.Toggle(c);
            // refusedWorn is true only when the worn chest actually got marked. The check
            // therefore needs it false, and the message prints its negation as "refused".
            bool refusedWorn = worn != null && PassiveTree.UI.TrashMode.Toggle(worn);
            yield return W(0.4f);
            // A count of 3 also proves the refused chest added no mark.
            Check("marking", on && markA && markB && markC && !refusedWorn
                     && PassiveTree.UI.TrashMode.Count == 3,
                  $"mode {on}, marked resin/stone/wood {markA}/{markB}/{markC}, worn chest refused {!refusedWorn}, count {PassiveTree.UI.TrashMode.Count}, plate shows check {PassiveTree.UI.TrashMode.PlateShowsCheck} (expected True, True/True/True, True, 3)", ref bad);
            yield return Shot("t1195-marked", 0.4f);

            // Confirm through the real prompt.
            PassiveTree.UI.TrashMode.Press();
            yield return W(0.6f);
            // The dialog counts only when the mod's own popup flag and the game's UnifiedPopup
            // both report visible.
            bool dialog = PassiveTree.UI.TrashMode.PopupOpen && UnifiedPopup.IsVisible();
            yield return Shot("t1195-dialog", 0.4f);
            // Accept stands in for the player pressing the prompt's confirm button.
            PassiveTree.UI.TrashMode.Accept();
            yield return W(0.5f);
            bool gone = !inv.ContainsItem(a) && !inv.ContainsItem(b) && !inv.ContainsItem(c);
            // The worn chest must still be in the inventory and still equipped.
            bool wearStays = worn == null || (inv.ContainsItem(worn) && p.IsItemEquiped(worn));
            Check("confirm deletes", dialog && gone && wearStays && !PassiveTree.UI.TrashMode.Active,
                  $"dialog {dialog}, resin/stone/wood gone {gone}, worn chest kept and worn {wearStays}, mode after {PassiveTree.UI.TrashMode.Active} (expected True, True, True, False)", ref bad);

            // Escape cancels a run and leaves the inventory open for the game to close.
            ItemDrop.ItemData d = Give(p, "Flint");
            // A new run with a single mark, so Count should read 1 just before the cancel.
            PassiveTree.UI.TrashMode.Press();
            yield return W(0.2f);
            PassiveTree.UI.TrashMode.Toggle(d);
            yield return W(0.2f);
            int marked = PassiveTree.UI.TrashMode.Count;
            // Exit stands in for Escape: the mark is dropped (Count 0), the flint stays, and the
            // inventory window stays open.
            PassiveTree.UI.TrashMode.Exit();
            yield return W(0.3f);
            Check("escape cancels", marked == 1 && !PassiveTree.UI.TrashMode.Active
                     && PassiveTree.UI.TrashMode.Count == 0 && inv.ContainsItem(d) && InventoryGui.IsVisible(),
                  $"marked {marked}, mode {PassiveTree.UI.TrashMode.Active}, marks {PassiveTree.UI.TrashMode.Count}, flint kept {inv.ContainsItem(d)}, inventory still open {InventoryGui.IsVisible()} (expected 1, False, 0, True, True)", ref bad);

            // The inventory is hidden so the next test starts with it closed.
            InventoryGui.instance.Hide();
            Line("  t1195 item deletion: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
        // t1214: master's marks on crafted gear and on a master-brewed oil, and the honey and resins term
        private static IEnumerator T1214(Player p)
        {
            ErrStart(); int bad = 0;

            // A craft affix on a sword.
            ItemDrop.ItemData mk = SelfTest.Give(p, "SwordIron");
            if (mk != null)
            {
                // A single craft-affix row is encoded into the item's custom data under the affix
                // key. Invalidate follows the write so the item's affixes are read again from the
                // new data, and CheckMarks then expects exactly 1 mark.
                List<ItemAffixCodec.Row> rk = new List<ItemAffixCodec.Row>()
                {
                    new ItemAffixCodec.Row("smith.damage", Mod.Over_(Stat.DamagePct, 0.15f, Subject.Item))
                };
                mk.m_customData["PathOfSelnotix.ItemAffixes.v1"] = ItemAffixCodec.Encode(rk);
                ItemAffixes.Invalidate(mk);
                SelfTest.CheckMarks("craft affix on a sword", mk, 1, ref bad);
            }
            // The pattern match skips the axe block entirely when Give returns null.
            if (SelfTest.Give(p, "AxeBronze") is ItemDrop.ItemData axe)
            {
                // The smith's durability work, crafted by the player.
                axe.m_crafterID = p.GetPlayerID();
                axe.m_crafterName = p.GetPlayerName();
                // "R" with InvariantCulture writes "0.27" in every locale. A comma-decimal culture
                // would otherwise write "0,27".
                axe.m_customData["pt.dur"] = 0.27f.ToString("R", CultureInfo.InvariantCulture);
                ItemAffixes.Invalidate(axe);
                SelfTest.CheckMarks("smith's durability work on an axe", axe, 1, ref bad);
            }

            // A master-brewed oil: its brewing keys show as facts, not as affix marks.
            ItemDrop.ItemData oil = SelfTest.Give(p, "PT_OilFire");
            if (oil != null)
            {
                // Brew power 0.2 and keep 0.3 are expected to appear as "+20%" and "+30%" in the
                // facts.
                Brewing.Write(oil, "pt.oilbrew", 0.2f);
                Brewing.Write(oil, "pt.oilkeep", 0.3f);
                System.Collections.Generic.List<string> oilMarks = PassiveTree.UI.ItemTooltip.MarkProbe(oil);
                System.Collections.Generic.List<string> oilBeneficial = PassiveTree.UI.ItemTooltip.FactProbe(oil);
                string oilFacts = string.Join(" | ", oilBeneficial.ToArray());
                // p34 needs zero affix marks, both percentages somewhere in the joined facts, and
                // exactly two fact rows carrying the beige colour tag.
                bool p34 = oilMarks.Count == 0
                    && oilFacts.Contains("+20%") && oilFacts.Contains("+30%")
                    // Both facts carry the master's beige.
                    && oilBeneficial.FindAll(row => row.Contains("colour #D8C3A0")).Count == 2;
                if (!p34) bad++;
                Line($"  t1214 master-brewed oil (consumable): kind {Brewing.Kind(oil)}, power {Brewing.Power(oil):0.##}, keep {Brewing.Keep(oil):0.##}; facts [{oilFacts}]; affix marks {oilMarks.Count} (expected facts '+20%' and '+30%' one row each, both beige like master's marks, 0 affix marks){(p34 ? "" : "  ! FAIL")}");
            }
            else Line("  t1214 PT_OilFire: no such item, skipped");

            // The screenshot is taken only when the sword exists. The inventory is opened if it is
            // closed and hidden again after the shot.
            if (mk != null)
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui != null && !InventoryGui.IsVisible()) { gui.Show(null); yield return W(0.5f); }
                yield return SelfTest.Shot("t1214-mark-tooltip", 0.25f);
                if (InventoryGui.IsVisible()) gui.Hide();
            }
            // Wiki.Mark should turn the phrase into a link. The check looks only for the
            // "honey-resins" substring in the result.
            string term = Wiki.Mark("+5% chance for extra honey and resins");
            Line($"  honey and resins term: '{term}' (expected a link=\"honey-resins\"){(term.Contains("honey-resins") ? "" : "  ! FAIL")}");
            if (!term.Contains("honey-resins")) bad++;

            Line("  t1214 master's marks: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // t1219: the settings window can search its entries. The page a hit belongs to is
        // swapped into the window's content area while searching and the page the player had
        // open comes back when the search ends, and keyboard focus in the box keeps the
        // mod's hotkeys off while a name is being typed.
        private static IEnumerator T1219(Player p)
        {
            ErrStart();
            int bad = 0;

            // The tree window is created and opened first, because the settings window is toggled
            // with the tree window's Root as its argument.
            PassiveTree.UI.TreeWindow.Ensure();
            if (!PassiveTree.UI.TreeWindow.IsOpen) PassiveTree.UI.TreeWindow.Instance.Toggle();
            yield return W(0.6f);
            if (!PassiveTree.UI.SettingsWindow.IsOpen)
                PassiveTree.UI.SettingsWindow.Toggle(PassiveTree.UI.TreeWindow.Instance.Root);
            yield return W(0.5f);

            PassiveTree.UI.SettingsWindow sw = PassiveTree.UI.SettingsWindow.Instance;
            TMP_InputField box = sw != null ? sw.SearchBox : null;
            // Traverse reads the window's private fields. A missing search box or scroll view ends
            // the test early, but ErrStop is still called on that path.
            Traverse sx = sw != null ? Traverse.Create(sw) : null;
            ScrollRect scroll = sx?.Field("scroll").GetValue<ScrollRect>();
            if (box == null || scroll == null)
            {
                Line("  ! t1219: settings window or its search box not found  ! FAIL");
                Line("  errors: " + ErrStop());
                yield break;
            }

            // EntryFor looks up a settings row by id and label, and it adds to bad itself when a
            // row is not found.
            RectTransform target = EntryFor("enemy-health-numbers", "Enemy health numbers", ref bad);
            RectTransform other = EntryFor("tree-sounds", "Tree sounds", ref bad);
            if (target == null || other == null)
            {
                Line($"  ! t1219: rows not found (target {target != null}, other {other != null})  ! FAIL");
                // The settings window is hidden before the early exit, so the next test does not
                // find it open.
                PassiveTree.UI.SettingsWindow.Hide();
                Line("  errors: " + ErrStop());
                yield break;
            }

            // The player page has none of those rows: that is the page a search has to swap out.
            System.Collections.IList rawPages = sx.Field("pages").GetValue() as System.Collections.IList;
            object playerPage = null;
            foreach (object pg in rawPages)
                if (Traverse.Create(pg).Field("Where").GetValue().ToString() == "Player")
                {
                    playerPage = pg;
                    break;
                }
            if (playerPage != null)
                sx.Method("Select", new System.Type[] { playerPage.GetType() }, new object[] { playerPage }).GetValue();
            // One frame lets the page switch take effect before its content is read.
            yield return null;

            RectTransform openContent = Traverse.Create(playerPage).Field("Content").GetValue<RectTransform>();
            // This precondition matters: the target row must sit outside the open page and be
            // inactive. Only then does a visible target after the query prove that the search
            // brought it in.
            Check("target on another page", !target.IsChildOf(openContent) && !target.gameObject.activeInHierarchy,
                  $"open page '{openContent?.name}', target row visible before search {target.gameObject.activeInHierarchy} (expected False)", ref bad);

            // Focus the box the way a click does; while it has focus the hotkeys stay off.
            EventSystem.current?.SetSelectedGameObject(box.gameObject);
            box.ActivateInputField();
            yield return null;
            yield return null;
            Check("focus blocks hotkeys", box.isFocused && PassiveTree.UI.SettingsWindow.Typing && !Plugin.KeysFree(),
                  $"focused {box.isFocused}, Typing {PassiveTree.UI.SettingsWindow.Typing}, KeysFree {Plugin.KeysFree()} (expected True, True, False)", ref bad);

            // One row kept and the other hidden, through the box, the way the player does.
            string query = ((TMP_Text)target.Find("Label").GetComponent<TextMeshProUGUI>()).text.ToUpperInvariant();
            box.text = query;
            // The canvases are forced to update and a frame passes, so the search has reacted to
            // the new text before anything is checked.
            Canvas.ForceUpdateCanvases();
            yield return null;
            // A scroll content different from the open page means the results view was swapped
            // into the content area.
            Check("query shows the row",
                  sw.Searching && target.gameObject.activeInHierarchy && scroll.content != openContent,
                  $"query '{query}', searching {sw.Searching}, target visible {target.gameObject.activeInHierarchy}, scroll content '{scroll.content?.name}' (expected True, True, results)", ref bad);
            Check("query hides others", !other.gameObject.activeInHierarchy,
                  $"'{((TMP_Text)other.Find("Label").GetComponent<TextMeshProUGUI>()).text}' visible {other.gameObject.activeInHierarchy} (expected False)", ref bad);

            // Empty text ends the search.
            box.text = "";
            Canvas.ForceUpdateCanvases();
            yield return null;
            // Restoring means scroll.content is the open page again, the page is active and
            // parented back under the viewport, and the target row is hidden once more.
            Check("clear restores the page", !sw.Searching && scroll.content == openContent
                  && openContent.gameObject.activeInHierarchy && !target.gameObject.activeInHierarchy
                  && openContent.parent == scroll.viewport,
                  $"searching {sw.Searching}, scroll content '{scroll.content?.name}' (expected '{openContent?.name}'), target visible {target.gameObject.activeInHierarchy} (expected False)", ref bad);

            // Leave no focus and no page behind for the session that follows.
            box.DeactivateInputField();
            EventSystem.current?.SetSelectedGameObject(null);
            PassiveTree.UI.SettingsWindow.Hide();

            Line("  t1219 settings search: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // t1221: thorns with Cleaving Thorns. Half the thorns damage turns from pierce into
        // slash, the answer blow stays a non-attack hit, and a real boar striking the player
        // bleeds from the thorns only when Cleaving Thorns is taken.
        private static IEnumerator T1221(Player p)
        {
            ErrStart();
            Clear(p);
            // Cleaving Thorns as a mod: conversion 0.5 with the subjects Piercing, Slashing and
            // Thorns. Thorns is a flat 100, and the bleed build is a flat 1 toward Bleeding.
            Mod cleaving = new Mod(Stat.Conversion, 0.5f, false) { Overs = new Subject[] { Subject.Piercing, Subject.Slashing, Subject.Thorns } };
            Mod thorns = new Mod(Stat.Thorns, 100f, false) { Form = Form.Flat };
            Mod bleedBuild = new Mod(Stat.AilmentBuildPct, 1f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Bleeding } };
            int bad = 0;
            // Only thorns and the conversion are active for the direct checks. RcWait gives the
            // new rows time to apply.
            Rows(new Mod[] { thorns, cleaving });
            yield return RcWait(0.3f);

            StatSet stats = Progress.Current.Stats;
            // Converting 100 thorns by 0.5 should give 50 pierce and 50 slash, each within 0.5,
            // and no blunt.
            HitData.DamageTypes split = Conversion.Thorns(100f, stats);
            bool splitOk = Mathf.Abs(split.m_pierce - 50f) < 0.5f && Mathf.Abs(split.m_slash - 50f) < 0.5f;
            if (!splitOk) bad++;
            Line($"  t1221 Conversion.Thorns(100) with Cleaving Thorns: pierce {split.m_pierce:0.#}, slash {split.m_slash:0.#}, blunt {split.m_blunt:0.#} (expected 50 / 50 / 0){(splitOk ? "" : "  ! FAIL")}");

            HitData blow = new HitData();
            // The answer blow is filled with the thorns amount from the current stats. It must
            // carry slash, be recognised as a thorns hit, and not count as an attack hit.
            Combat.Thorns.Fill(blow, Combat.Thorns.Amount(stats), stats);
            bool blowOk = blow.m_damage.m_slash > 0f && Combat.Thorns.IsHit(blow) && !HitKinds.IsAttackHit(blow);
            if (!blowOk) bad++;
            Line($"  t1221 thorns response blow: {D(blow)}, thorns hit {Combat.Thorns.IsHit(blow)}, IsAttackHit {HitKinds.IsAttackHit(blow)} (expected slash > 0, True, False - thorns stay a non-attack hit){(blowOk ? "" : "  ! FAIL")}");

            // A real boar strikes the player, once without and once with Cleaving Thorns.
            bool god = p.InGodMode();
            p.SetGodMode(false);
            // Two passes run, first without and then with Cleaving Thorns. The bleed build is
            // active in both, so the conversion is the only difference between them.
            foreach (bool withCleaving in new bool[] { false, true })
            {
                Rows(withCleaving ? new Mod[] { thorns, cleaving, bleedBuild } : new Mod[] { thorns, bleedBuild });
                yield return RcWait(0.3f);
                // The boar spawns 1.6 units along the open direction that RcOpen found, facing the
                // player.
                Vector3 dir = RcOpen(p, 6f);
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
                // The boar is placed again after the wait, and SyncTransforms lets physics see
                // that position before the hit.
                RcPut(boar, p.transform.position + dir * 1.6f);
                Physics.SyncTransforms();
                float before = boar.GetHealth();
                p.SetHealth(p.GetMaxHealth());
                // A 2-blunt EnemyHit with the boar set as attacker, so the player's thorns have a
                // target to answer.
                HitData hit = new HitData { m_point = p.GetCenterPoint(), m_dir = -dir, m_hitType = HitData.HitType.EnemyHit };
                hit.m_damage.m_blunt = 2f;
                hit.SetAttacker(boar);
                p.Damage(hit);
                yield return RcWait(0.6f);

                float gauge = AilmentGauges.Level(boar, AilmentGauges.Kind.Bleed);
                float bleedLeft = Combat.BleedLeft(boar);
                // Without Cleaving Thorns the thorns stay pure pierce and no bleed should remain.
                // With it, the slash part should leave bleed on the boar.
                bool ok = withCleaving ? bleedLeft > 0f : bleedLeft <= 0f;
                if (!ok) bad++;
                Line($"  t1221 boar hits you, thorns answer {(withCleaving ? "WITH" : "without")} Cleaving Thorns: boar health {before:0} -> {boar.GetHealth():0}, bleed gauge {gauge:0.00}, bleed left {bleedLeft:0.#} (expected {(withCleaving ? "bleed left > 0 - the slash part bleeds" : "no bleed - pure pierce thorns")}){(ok ? "" : "  ! FAIL")}");
                // The spawned boar goes through Gone at the end of each pass, so the next pass
                // spawns a fresh one.
                Gone(spawned);
                yield return RcWait(0.3f);
            }

            p.SetGodMode(god);
            p.SetHealth(p.GetMaxHealth());
            // An empty row set clears the test mods for the tests that follow.
            Rows(System.Array.Empty<Mod>());
            Line($"  t1221 thorns: {bad} failed check(s); errors in log: {ErrStop()}");
        }
    }
}
