/*
 * Two coroutine steps of the in-game self-test, each alternating game actions, yielded waits and
 * checks. EquipUiStep runs one fixed sequence on the same player: talent rows, save repair, the
 * open inventory, the doll, the wisp cell, then the HUD. Each part relies on the items and rows
 * the part before it left in place. EssQ1028Step gives a fresh sword for each recipe, applies the
 * recipe and logs what changed. Both steps count failures in check.bad, wrap the run in ErrStart
 * and ErrStop, and end with a summary line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gear;
using PassiveTree.Loot;
using TMPro;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The equipment-window check's state: its failure count, the wisp it gives, and the two
        /// tests that find the wisp's effect and its copies.
        /// </summary>
        private sealed class EquipUiScope
        {
            public int bad;
            public ItemDrop.ItemData wisp;
            public void Verify(bool ok, string what) { if (!ok) bad++; Line("  " + what + (ok ? "" : "  ! FAIL")); }
            public bool IsWispEffect(StatusEffect se) => se != null && wisp?.m_shared.m_equipStatusEffect != null && se.NameHash() == wisp.m_shared.m_equipStatusEffect.NameHash();
            public bool IsWisp(ItemDrop.ItemData it) => it != null && wisp != null && it.m_shared.m_name == wisp.m_shared.m_name;
        }

        private static IEnumerator EquipUiStep(Player p)
        {
            var check = new EquipUiScope();
            ErrStart();
            check.bad = 0;

            // The module is switched on before any row or cell is read, and the wait gives it time
            // to set up before Gear.Module.On is checked.
            if (!Gear.Module.Enabled.Value)
            {
                Gear.Module.Enabled.Value = true;
                yield return W(1f);
            }
            check.Verify(Gear.Module.On, String.Format("equipment system on: {0} (foreign mod: {1})", Gear.Module.On, Gear.Module.Foreign ?? AgNone));
            var inv = InventoryGui.instance;
            var backpack = p.GetInventory();
            var rowWasOpen = Gear.Module.UtilityRowOpen;
            // The backpack is emptied first so that the helmet is the only item and its equipped
            // cell can be compared with EquipRows.Pos later.
            Clear(p);
            var helmet = Give(p, "HelmetBronze");
            yield return W(ArenaBumpsMax);
            p.EquipItem(helmet, true);
            yield return W(1.5f);

            int width = backpack.GetWidth();
            var visibleBefore = EquipRows.Visible(backpack);
            var talentRows = EquipRows.TalentRows;
            var heightBefore = backpack.GetHeight();
            // This is the part of the visible backpack that does not come from talent rows; every
            // later row count is expected to equal this base plus the talent rows.
            var underVisible = visibleBefore - talentRows;
            var helmetPos = helmet.m_gridPos;
            Line(String.Format("  rows: backpack {0} (talent {1}), height {2}, helmet at {3}", visibleBefore, talentRows, heightBefore, helmetPos));

            var history = new List<string>();
            // The sequence grows, shrinks, grows past the start and shrinks again, then ends at
            // the original talent count so the check after the loop can compare against the
            // starting state.
            foreach (int talent in new[] { 1, 0, 2, 0, 1, talentRows })
            {
                int cats = EquipRows.SetTalentRows(p, talent);
                history.Add(String.Format("{0}->{1}/{2}", talent, EquipRows.Visible(backpack), backpack.GetHeight()));
                // Mismatches go straight into check.bad instead of a message. Example: base 4 and
                // SetTalentRows returning 2 require 6 visible rows and a height of 14, because the
                // height must always be exactly 8 above the visible rows.
                if (EquipRows.Visible(backpack) != underVisible + cats || backpack.GetHeight() != EquipRows.Visible(backpack) + 8)
                {
                    check.bad++;
                }
            }
            check.Verify(EquipRows.Visible(backpack) == visibleBefore && backpack.GetHeight() == heightBefore && helmet.m_gridPos == EquipRows.Pos(backpack, Slot.Helmet),
                String.Format("talent rows 1,0,2,0,1,back: backpack/height {0}; back to {1}/{2}, helmet in its cell {3} (expected {4}/{5}, True)",
                    String.Join(" ", history), EquipRows.Visible(backpack), backpack.GetHeight(), helmet.m_gridPos == EquipRows.Pos(backpack, Slot.Helmet), visibleBefore, heightBefore));
            // After the tick the visible rows may change only by the difference between the
            // current TalentRows and the count captured before the loop.
            TradeMechanics.TickRows(p);
            check.Verify(EquipRows.Visible(backpack) == visibleBefore + (EquipRows.TalentRows - talentRows),
                String.Format("talent tick with the rows attached: backpack {0}, height {1} (the talent goes through the rows, never sets the height)", EquipRows.Visible(backpack), backpack.GetHeight()));

            // a save from the grown backpack: the rows are placed again and an item from a grown row
            // must end up inside the visible backpack
            visibleBefore = EquipRows.Visible(backpack);
            // All reference values are captured again because the tick may have changed the talent
            // rows.
            heightBefore = backpack.GetHeight();
            talentRows = EquipRows.TalentRows;
            underVisible = visibleBefore - talentRows;
            // The wood is placed two rows below the last visible row, which only exists in the
            // grown backpack. With 6 visible rows it sits at y 8 and must end up at a row below 6
            // after PlaceForTest.
            EquipRows.SimulateGrownSave(p, 5);
            var woodFar = backpack.AddItem("Wood", 10, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            if (woodFar != null)
            {
                woodFar.m_gridPos = new Vector2i(3, visibleBefore + 2);
            }
            int grown = EquipRows.Visible(backpack);
            EquipRows.PlaceForTest(p, underVisible);
            // The repair passes only if the row count returns, the helmet keeps its slot cell, and
            // the wood is still in the backpack but moved into a visible row.
            var saveRepaired = EquipRows.Visible(backpack) == visibleBefore
                && helmet.m_gridPos == EquipRows.Pos(backpack, Slot.Helmet)
                && woodFar != null && backpack.ContainsItem(woodFar) && woodFar.m_gridPos.y < visibleBefore;
            check.Verify(saveRepaired,
                String.Format("grown save repaired: backpack {0} -> {1} (expected {2}), helmet in its cell {3}, wood from a grown row now at {4} (expected a row < {5})",
                    grown, EquipRows.Visible(backpack), visibleBefore, helmet.m_gridPos == EquipRows.Pos(backpack, Slot.Helmet), woodFar == null ? null : (Vector2i?)woodFar.m_gridPos, visibleBefore));

            // the item grid must stay inside the fixed window at any state
            inv.Show(null, 1);
            yield return W(ArenaFlat);
            var grid = inv.m_playerGrid;
            var panel = ScreenRectOf(inv.m_player);
            int elements = 0;
            int outside = 0;
            // Inactive or destroyed cells are skipped, so only drawn cells count toward the
            // expected visible rows times width. For example, 6 rows of width 8 need exactly 48
            // cells.
            foreach (var e in grid.m_elements)
            {
                if (e == null || !e.gameObject.activeInHierarchy) continue;
                elements++;
                var r = ScreenRectOf(e.transform as RectTransform);
                // A 4 pixel tolerance on either side keeps borders and rounding from counting as
                // outside.
                if (r.yMin < panel.yMin - 4f || r.yMax > panel.yMax + 4f) outside++;
            }
            check.Verify(elements == EquipRows.Visible(backpack) * width && outside == 0,
                String.Format("inventory open: {0} backpack cells drawn (expected {1}), {2} outside the panel {3} (expected 0)", elements, EquipRows.Visible(backpack) * width, outside, R(panel)));

            yield return Shot("equipui-inventory", 0.4f);
            var awayUi = new List<string>();
            var uiCanvas = inv.m_player.GetComponentInParent<Canvas>();
            if (uiCanvas != null)
            {
                // For an overlay canvas, Unity expects a null camera in WorldToScreenPoint; other
                // render modes use the canvas camera.
                var cam = uiCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? (Camera)null : uiCanvas.worldCamera;
                foreach (var label in uiCanvas.rootCanvas.GetComponentsInChildren<TMP_Text>(false))
                {
                    // Disabled, empty and almost fully transparent labels are skipped because
                    // nothing of them shows on screen.
                    if (!label.enabled || String.IsNullOrEmpty(label.text) || label.color.a <= 0.01f) continue;
                    var r = ScreenRectOf(label.rectTransform);
                    if (r.width <= 0f || r.height <= 0f) continue;
                    // textBounds covers only the rendered glyphs in the label's local space. Its
                    // minimum corner, turned into a screen point, gives the left edge of the
                    // visible text rather than of the rect.
                    var visibleLeft = label.textBounds;
                    if (visibleLeft.size.x <= 0f) continue;
                    float left = RectTransformUtility.WorldToScreenPoint(cam, label.rectTransform.TransformPoint(visibleLeft.min)).x;
                    float right = RectTransformUtility.WorldToScreenPoint(cam, label.rectTransform.TransformPoint(visibleLeft.max)).x;
                    if (left < -1f || right > Screen.width + 1f)
                    {
                        // Each entry names the parent and label, the trimmed text and its left x,
                        // and the report shows at most six of them.
                        awayUi.Add(String.Format("{0}/{1} '{2}' x {3:0}", label.transform.parent?.name, label.name, label.text.Trim(), left));
                    }
                }
            }
            check.Verify(awayUi.Count == 0, String.Format("inventory texts off the screen: {0} [{1}] (expected none)", awayUi.Count, String.Join("; ", awayUi.Take(6))));
            yield return Shot("equipui-topleft", ArenaBumpsMax);

            // the doll: hair and beard must sit on the head bone
            var sheet = Gear.Module.CurrentSheet;
            var doll = sheet?.Doll;
            // The helmet from the row checks is taken off before the hair and beard are set up and
            // measured.
            p.UnequipItem(helmet, true);
            var hairWas = p.m_hairItem;
            var beardWas = p.m_beardItem;
            // A missing or none hair or beard is replaced so there is something to measure. The
            // originals are restored after the doll checks, whether or not the doll exists.
            if (String.IsNullOrEmpty(p.m_hairItem) || p.m_hairItem == "HairNone")
            {
                p.m_hairItem = "Hair3";
                Line("  (character had no hair: Hair3 for the check)");
            }
            if (String.IsNullOrEmpty(p.m_beardItem) || p.m_beardItem == "BeardNone")
            {
                p.m_beardItem = "Beard5";
            }
            p.SetupVisEquipment(p.m_visEquipment, false);
            yield return W(1.5f);
            if (doll != null)
            {
                // The doll is framed with these values only for the measurements and screenshots;
                // Frame(0f, 0f) is called after them.
                doll.Frame(0.45f, 1.62f);
                var atHead = doll.HeadAttachment();
                // Per the message, Item2 is the hair's distance from the head and Item4 the
                // beard's. The hair distance must lie in [0, 0.35) m.
                check.Verify(atHead.Item2 >= 0f && atHead.Item2 < 0.35f && (atHead.Item4 < 0f || atHead.Item4 < 0.35f),
                    String.Format("doll head: hair {0} {1:0.00} m from the head, beard {2} {3:0.00} m, cloths measured from the portrait camera {4} (expected < 0.35 m)",
                        atHead.Item1, atHead.Item2, atHead.Item3, atHead.Item4, doll.AnchoredCloths));
                yield return Shot("equipui-doll-head", 0.6f);
                // Turning by 90 and then by -90 brings the portrait back to its first angle, so
                // the second measurement checks that turning did not detach the hair.
                sheet.TurnPortrait(90f);
                yield return Shot("equipui-doll-head-side", 0.6f);
                sheet.TurnPortrait(-90f);
                atHead = doll.HeadAttachment();
                check.Verify(atHead.Item2 >= 0f && atHead.Item2 < 0.35f,
                    String.Format("doll head after turning: hair {0:0.00} m from the head", atHead.Item2));
                doll.Frame(0f, 0f);
            }
            else
            {
                check.Verify(false, "equipment window with the doll not open");
            }
            p.m_hairItem = hairWas;
            p.m_beardItem = beardWas;
            p.SetupVisEquipment(p.m_visEquipment, false);

            // the signature item: a wisp equipped through a right click
            Gear.Module.UtilityRowOpen = false;
            check.wisp = Give(p, "Demister");
            yield return W(0.6f);
            if (check.wisp != null)
            {
                inv.OnRightClickItem(inv.m_playerGrid, check.wisp, check.wisp.m_gridPos);
                yield return W(ArenaFlat);
                // The wisp must be in its slot cell and still counted in the backpack. The cell
                // must also be drawn on the sheet, and an active status effect must match
                // check.IsWispEffect.
                bool cell = EquipRows.At(p, Slot.UtilityWisp) == check.wisp;
                bool drawn = sheet != null && sheet.CellShown(Slot.UtilityWisp);
                bool dot = p.GetSEMan().GetStatusEffects().Any(check.IsWispEffect);
                check.Verify(backpack.ContainsItem(check.wisp) && cell && Gear.Module.UtilityRowOpen && drawn && dot,
                    String.Format("wisp right-clicked: in the inventory {0}, in its cell {1}, utility row opened {2}, cell drawn {3}, its effect on {4} (expected all True)",
                        backpack.ContainsItem(check.wisp), cell, Gear.Module.UtilityRowOpen, drawn, dot));
                yield return Shot("equipui-wisp", 0.4f);

                // taking the wisp out and putting it into its cell again is the same item
                State.Clear(p, Slot.UtilityWisp);
                yield return W(0.5f);
                // Clearing the slot must keep the item in the backpack and leave the cell empty.
                // Assigning it again must return true and put back the very same item instance.
                bool taken = backpack.ContainsItem(check.wisp) && EquipRows.At(p, Slot.UtilityWisp) == null;
                bool back = State.Assign(p, Slot.UtilityWisp, check.wisp);
                yield return W(0.5f);
                // Exactly one item in the backpack may match check.IsWisp, so taking the wisp out
                // and putting it back creates no copy.
                check.Verify(taken && back && EquipRows.At(p, Slot.UtilityWisp) == check.wisp
                    && backpack.GetAllItems().Count(check.IsWisp) == 1,
                    String.Format("wisp taken out ({0}) and put into its cell again ({1}): the same item, one wisp in the inventory", taken, back));
            }

            inv.Hide();
            yield return W(0.8f);

            // the HUD block must not cover the Forsaken power, the health or the food
            p.SetGuardianPower("GP_Eikthyr");
            p.m_guardianPowerCooldown = 0f;
            yield return W(1f);
            var huds = Hud.instance;
            var cornerAway = HudCells.ScreenRect;
            var powerCell = DrawnRect(huds.m_gpRoot);
            var healthAway = DrawnRect(huds.m_healthPanel);
            var foodAway = DrawnRect(huds.m_foodBarRoot);
            // The food bar counts only when it has a width; a zero-width rect means it is not
            // drawn, and its overlap is not checked.
            bool betweenLines = cornerAway.width > 0f && !cornerAway.Overlaps(powerCell) && !cornerAway.Overlaps(healthAway) && (foodAway.width <= 0f || !cornerAway.Overlaps(foodAway));
            check.Verify(betweenLines, String.Format("HUD block {0}; Forsaken power {1}, health {2}, food {3}; corner's right edge x {4:0} (expected no overlap)",
                R(cornerAway), R(powerCell), R(healthAway), R(foodAway), HudCells.VanillaRightOnScreen));
            yield return Shot("equipui-hud", 0.4f);

            // the block must not cover the power's timer either
            p.m_guardianPowerCooldown = 300f;
            yield return Shot("equipui-hud-cooldown", 0.6f);
            cornerAway = HudCells.ScreenRect;
            powerCell = DrawnRect(huds.m_gpRoot);
            check.Verify(cornerAway.width > 0f && !cornerAway.Overlaps(powerCell),
                "HUD block " + R(cornerAway) + " with the power's timer " + R(powerCell));

            Gear.Module.UtilityRowOpen = rowWasOpen;
            Line("  equipui: " + (check.bad == 0 ? "OK" : check.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        private static IEnumerator EssQ1028Step(Player p)
        {
            // applying an essence must keep a sword's quality; every application is logged with its
            // quality, item level, properties and damage before and after
            var check = new EssQ1028Tally();
            ErrStart();
            check.bad = 0;
            // The first four recipes must keep quality; PT_BrandEikthyr is applied and logged but
            // its quality is not checked.
            var applications = new[] { "PT_EssenceOfFire", "PT_EssenceOfFrost", "PT_EssenceOfLightning", "PT_EssenceOfPoison", "PT_BrandEikthyr" };
            for (int i = 0; i < applications.Length; i++)
            {
                var recipe = applications[i];
                // Each recipe starts from an emptied inventory and a new sword, so earlier
                // applications cannot affect later results.
                Clear(p);
                var sword = Give(p, "SwordIron");
                if (sword == null)
                {
                    Line("  no SwordIron");
                    continue;
                }
                // Quality 3 and full durability give a known starting point, so any change in
                // quality comes from the application.
                sword.m_quality = 3;
                sword.m_durability = sword.GetMaxDurability();
                Give(p, recipe);
                yield return W(ArenaBumpsMax);

                int quality = sword.m_quality;
                var envelopeBefore = GearEnvelope.Of(sword);
                // Without an envelope the level falls back to CraftLevel.Of and the property count
                // is 0, so unenchanted swords are still logged.
                int levelBefore = envelopeBefore != null ? envelopeBefore.ItemLevel : CraftLevel.Of(sword);
                int propsBefore = envelopeBefore != null ? envelopeBefore.Affixes.Count : 0;
                float damageBefore = sword.GetDamage().GetTotalDamage();
                // The log shows why, or warning when why is null, next to the result, so a refused
                // application can be told apart from a lost quality.
                bool applied = Identify.ApplyIn(p.GetInventory(), recipe, sword, out var why, out var warning);
                yield return W(ArenaBumpsMax);

                var envelope = GearEnvelope.Of(sword);
                int level = envelope != null ? envelope.ItemLevel : CraftLevel.Of(sword);
                int props = envelope != null ? envelope.Affixes.Count : 0;
                float damage = sword.GetDamage().GetTotalDamage();
                Line(String.Format("  {0}: applied {1} ({2}); quality {3}->{4}, item level {5}->{6}, properties {7}->{8}, damage {9:0.#}->{10:0.#}",
                    recipe, applied, why ?? warning, quality, sword.m_quality, levelBefore, level, propsBefore, props, damageBefore, damage));
                if (recipe != "PT_BrandEikthyr")
                {
                    Check(sword.m_quality == quality, String.Format("{0} keeps quality {1}", recipe, quality), ref check);
                }
            }
            Line("  essq1028: " + (check.bad == 0 ? "OK" : check.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
