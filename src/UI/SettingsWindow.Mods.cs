/*
 * Builds the settings window's pop-up editors for loot sources and creature rarity modifiers.
 * SourcesList opens a checkbox list beside a field, and each click writes one allow entry for the
 * loot group. DropRateChoice adds the drop rate preset choice with a note under it that is
 * rewritten on each selection and on each refresh. OpenMonsterMods builds a scrolling overlay with
 * one card per modifier and stores a paint callback per card in modsPaint. Each click then writes
 * through DifficultyAdmin, RarityMods or BossStars and calls PaintMonsterMods, which re-runs those
 * callbacks; expanding or collapsing a card's values rebuilds the whole list instead.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using PassiveTree.Loot;

namespace PassiveTree.UI
{
    public partial class SettingsWindow : MonoBehaviour
    {
        // ---- Where a loot group may draw from, checkboxes in a list ---
        //
        // Opens beside the field it belongs to; a click outside the list
        // closes it.
        RectTransform SourcesList(RectTransform under, LootSystem.Group group, Func<bool> canEdit, Action changed)
        {
            // The list is never narrower than 212 units; a wider field widens it to match.
            float w = Mathf.Max(212f, under.rect.width);

            // The clear, full-window shade catches clicks that land outside the list, and the list
            // is built as its child so both are destroyed together.
            Image shade = UiKit.Image(win, "DropShade", UiKit.White, Color.clear);
            shade.preserveAspect = false;
            shade.raycastTarget = true;
            UiKit.Stretch(shade.gameObject, 0f, 0f, 0f, 0f);

            Button close = shade.gameObject.AddComponent<Button>();
            close.transition = Selectable.Transition.None;
            // Closing also calls changed, so the caller refreshes after the last toggle even if no
            // toggle reported.
            close.onClick.AddListener(() => { CloseDrop(); changed(); });

            Image panel = UiKit.Image(shade.transform, "List", RefinedUI.Utility, Color.white, Image.Type.Sliced);
            panel.preserveAspect = false;
            panel.raycastTarget = true;

            // Takes the field's bottom-right corner into the window's local space so the list can
            // hang from that corner.
            Vector3 right = win.InverseTransformPoint(under.TransformPoint(
                new Vector3(under.rect.xMax, under.rect.yMin, 0f)));
            // Each row takes 34 units (32 of item plus a 2-unit gap) and 8 more pad the list:
            // three sources give 3 × 34 + 8 = 110.
            float h = lootFroms.Length * 34f + 8f;
            float top = right.y - 2f;
            // If the list would end within 8 units of the window's bottom edge, it is placed above
            // the field instead, with its bottom 2 units over the field's top edge.
            if (top - h < -win.rect.height * 0.5f + 8f)
                top = win.InverseTransformPoint(under.TransformPoint(new Vector3(under.rect.xMax, under.rect.yMax, 0f))).y
                    + h + 2f;
            // The pivot is the centre, so x = right.x − w/2 lines up the list's right edge with
            // the field's right edge, and top − h/2 puts its top edge at top.
            UiKit.Rect(panel.gameObject, new Vector2(0.5f, 0.5f),
                new Vector2(right.x - w * 0.5f, top - h * 0.5f), new Vector2(w, h));

            for (int i = 0; i < lootFroms.Length; i++)
            {
                LootSystem.From from = lootFroms[i];
                // Each source has its own boolean config entry for this group; the checkbox reads
                // and writes that entry directly.
                ConfigEntry<bool> entry = LootSystem.AllowEntry(group, from);
                Image item = UiKit.Image(panel.transform, "Item" + i, UiKit.Ctl("option-normal"), Color.white, Image.Type.Sliced);
                item.preserveAspect = false;
                item.raycastTarget = true;
                // Rows hang from the list's top: row i starts at −4 − 34i, so row 0 is at −4 and
                // row 2 at −72.
                UiKit.Rect(item.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -4f - i * 34f), new Vector2(w - 8f, 32f), new Vector2(0.5f, 1f));

                Image box = UiKit.Image(item.transform, "Box", UiKit.Ctl("selector-normal"), Color.white);
                box.preserveAspect = true;
                box.raycastTarget = false;
                UiKit.Rect(box.gameObject, new Vector2(0f, 0.5f), new Vector2(8f, 0f), new Vector2(22f, 22f), new Vector2(0f, 0.5f));
                Image tick = UiKit.Image(box.transform, "Tick", UiKit.Ctl("selector-checkmark"), Color.white);
                tick.preserveAspect = true;
                tick.raycastTarget = false;
                UiKit.Stretch(tick.gameObject, 0f, 0f, 0f, 0f);

                TextMeshProUGUI label = UiKit.Text(item.transform, "Name", FromName(from), 15, RefinedUI.Ink,
                    TextAlignmentOptions.MidlineLeft);
                UiKit.Rect(label.gameObject, new Vector2(0f, 0.5f), new Vector2(38f, 0f), new Vector2(w - 50f, 28f), new Vector2(0f, 0.5f));

                // Reads the entry again on each call, so the tick follows the stored value and not
                // a cached flag; rows fade to 55% alpha while editing is not allowed.
                void paint()
                {
                    bool on = entry.Value;
                    tick.enabled = on;
                    item.color = canEdit() ? Color.white : new Color(1f, 1f, 1f, 0.55f);
                }
                paint();
                // The hover tint also checks canEdit at the moment of hovering, so a locked list
                // brightens only from 0.55 to 0.75 alpha and never to full.
                item.gameObject.AddComponent<Hover>().On = on => item.color = canEdit()
                    ? (on ? new Color(1f, 1f, 1f, 1.15f) : Color.white)
                    : new Color(1f, 1f, 1f, on ? 0.75f : 0.55f);
                Button b = item.gameObject.AddComponent<Button>();
                b.transition = Selectable.Transition.None;
                // A click when editing is not allowed does nothing, not even a repaint; otherwise
                // the stored value is flipped, the row is redrawn and the caller is told.
                b.onClick.AddListener(() => { if (canEdit()) { DifficultyAdmin.Set<bool>(entry, !entry.Value); paint(); changed(); } });
            }

            // The caller gets the shade, not the list, because destroying the shade removes the
            // whole pop-up.
            return shade.rectTransform;
        }

        // The drop rate preset, with a note beneath it that follows the choice
        void DropRateChoice(string key)
        {
            // Without a drop rate config entry the control is left out of the page.
            if (LootSystem.DropRateEntry == null)
                return;

            // The choice's callback needs the note, but the note is created after the choice, so
            // the variable is declared first and filled in below.
            TextMeshProUGUI about = null;
            Choice(key, "Drop rate", "Sets equipment, currency and gems together; unique items never depend on it",
                DropRatePreset.NamesMarked(), () => DropRatePreset.Current, i =>
            {
                DropRatePreset.Select(i);
                Say(about, DropRatePreset.About());
            }, () => DropRatePreset.CanEdit, DropRatePreset.Tips());
            // The note starts with the current preset's text.
            about = Note(DropRatePreset.About());
            // The page's refresh pass rewrites the note as well, so a preset changed elsewhere is
            // also shown.
            building.Refresh.Add(() => Say(about, DropRatePreset.About()));
        }

        // ---- Creature rarity modifiers ----------------------------------
        //
        // Every modifier a creature rarity can roll, each switchable for
        // ordinary creatures and for bosses, with its tuning values shown
        // beneath it on request.
        static bool ModsCanEdit()
        { return DifficultyAdmin.CanEdit && EnemyDifficulty.SystemOn && RarityRoll.Enabled != null && RarityRoll.Enabled.Value; }

        /// <summary>
        /// Builds the whole overlay. The card list depends on modsContent, so FillMonsterMods must
        /// run after the content rect exists, and the paint pass needs modsHeadPaint and
        /// modsResetBtn set first.
        /// </summary>
        public void OpenMonsterMods()
        {
            // Destroys any overlay that is already open, so only one set of cards and paint
            // callbacks exists.
            CloseMonsterMods();

            // A 55% black shade over the whole window dims the settings behind the overlay and
            // takes their clicks.
            Image shade = UiKit.Image(win, "ModsShade", UiKit.White, new Color(0f, 0f, 0f, 0.55f));
            shade.preserveAspect = false;
            shade.raycastTarget = true;
            UiKit.Stretch(shade.gameObject, 0f, 0f, 0f, 0f);
            modsShade = shade.rectTransform;

            RectTransform panel = RefinedUI.Window(shade.transform, "MonsterMods", ModsW, ModsH, out _,
                L.Id("ui.settings.monster-modifiers", "Monster modifiers"));
            panel.anchorMax = panel.anchorMin = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;

            Image x = UiKit.Image(panel, "Close", RefinedUI.Art("close-round"), Color.white);
            x.raycastTarget = true;
            UiKit.Rect(x.gameObject, new Vector2(1f, 1f), new Vector2(-28f, -26f), new Vector2(34f, 34f));
            Button close = x.gameObject.AddComponent<Button>();
            close.targetGraphic = x;
            close.onClick.AddListener(CloseMonsterMods);

            // The header line sits 64 units below the panel's top; the viewport then loses 30
            // units of height to it.
            float top = -64f;
            float viewW = ModsW - 48f;
            float viewH = ModsH - 120f;
            TextMeshProUGUI head = UiKit.Text(panel, "Head", "", 14, RefinedUI.Muted, TextAlignmentOptions.MidlineLeft);
            UiKit.Rect(head.gameObject, new Vector2(0f, 1f), new Vector2(18f, top), new Vector2(viewW, 26f), new Vector2(0f, 1f));
            top -= 30f; viewH -= 30f;

            RectTransform view = UiKit.Rect(UiKit.Go("ModsViewport", panel), new Vector2(0f, 1f),
                new Vector2(18f, top), new Vector2(viewW, viewH), new Vector2(0f, 1f));
            // RectMask2D clips cards outside the viewport; the clear Image is a raycast target so
            // wheel and drag input over empty space still reach the scroll view.
            view.gameObject.AddComponent<RectMask2D>();
            Graphic vg = view.gameObject.AddComponent<Image>();
            vg.color = Color.clear;
            vg.raycastTarget = true;

            // The content is anchored to the top and stretched across the viewport's width; its
            // height is only a placeholder until FillMonsterMods measures the cards.
            modsContent = UiKit.Rect(UiKit.Go("ModsContent", view), new Vector2(0f, 1f),
                Vector2.zero, new Vector2(viewW, viewH), new Vector2(0f, 1f));
            modsContent.anchorMin = new Vector2(0f, 1f);
            modsContent.anchorMax = new Vector2(1f, 1f);
            modsContent.sizeDelta = new Vector2(0f, viewH);

            // The scroll view goes on the panel; it scrolls only vertically and is clamped, so the
            // list cannot be dragged past either end.
            ScrollRect scroll = panel.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view;
            scroll.content = modsContent;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            UiKit.Wheel(scroll, 110f);

            Image bar = UiKit.Image(panel, "ModsScrollTrack", UiKit.White, new Color(0.07f, 0.1f, 0.12f, 0.90f));
            bar.preserveAspect = false;
            // The track is 5 units wide and sits 4 units right of the viewport, at the same top
            // and height.
            UiKit.Rect(bar.gameObject, new Vector2(0f, 1f), new Vector2(18f + viewW + 4f, top), new Vector2(5f, viewH), new Vector2(0f, 1f));
            Image handle = UiKit.Image(bar.transform, "Handle", UiKit.White, RefinedUI.Gold);
            handle.preserveAspect = false;
            handle.raycastTarget = true;
            UiKit.Stretch(handle.gameObject, 0f, 0f, 0f, 0f);
            Scrollbar baru = bar.gameObject.AddComponent<Scrollbar>();
            baru.handleRect = handle.rectTransform;
            baru.targetGraphic = handle;
            // BottomToTop matches how the scroll view reports vertical position; AutoHide hides
            // the bar when the cards fit.
            baru.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = baru;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            FillMonsterMods(viewW);

            // The header shows the first reason that applies, in this order: add-on difficulty
            // off, rarity off, editable by this player, read only.
            modsHeadPaint = () => head.text = !EnemyDifficulty.SystemOn
                ? L.Id("ui.settings.mods.system-off", "Add-on creature difficulty is off: nothing here takes effect.")
                : RarityRoll.Enabled != null && !RarityRoll.Enabled.Value
                    ? L.Id("ui.settings.mods.rarity-off", "Creature rarity is off: no creature wears a modifier.")
                    : DifficultyAdmin.CanEdit
                        ? L.Id("ui.settings.mods.editable", "Changes are sent to the server. Modifier strength above pulls all of these at once.")
                        : L.Id("ui.settings.mods.read-only", "These are the host's settings. Only the host or a server administrator may change them.");

            // The button's pivot and position are set again below so it stays 18 units in from the
            // bottom-right corner.
            Button reset = UiKit.Button(panel, L.Id("ui.settings.mods.reset", "Reset all"), new Vector2(1f, 0f), new Vector2(-18f, 14f),
                new Vector2(180f, 34f), ResetMonsterMods, 15, false);
            RectTransform rr = reset.GetComponent<RectTransform>();
            rr.pivot = new Vector2(1f, 0f);
            rr.anchoredPosition = new Vector2(-18f, 14f);
            modsResetBtn = reset;

            // Attached to the shade, so it is destroyed with the overlay.
            shade.gameObject.AddComponent<ModsTick>().Owner = this;
            // The first paint sets ticks, colours, header text and button states before the
            // overlay is seen.
            PaintMonsterMods();
        }

        public void CloseMonsterMods()
        {
            // Destroying the shade also removes the panel, the cards and the scroll view.
            if (modsShade != null) Destroy(modsShade.gameObject);
            modsShade = null; modsContent = null;
            // Clearing the callbacks keeps a later paint from reaching destroyed objects; modsOpen
            // is kept, so expanded cards stay expanded when the overlay is opened again.
            modsPaint.Clear(); modsHeadPaint = null; modsResetBtn = null;
        }

        // Repaints what one click can change, without rebuilding the lines
        void PaintMonsterMods()
        {
            // The paint pass runs in this order: header, Reset button, then one callback per card
            // in list order.
            if (modsHeadPaint != null) modsHeadPaint();
            if (modsResetBtn != null) modsResetBtn.interactable = ModsCanEdit();
            foreach (Action a in modsPaint)
                a();
        }

        // Back to the defaults: every modifier on for creatures, the shipped
        // list off on bosses, and every tuning value at its default.
        void ResetMonsterMods()
        {
            // The boss default list is given in full, so the reset writes that exact text.
            const string bossModsOff = "bound, deathward, glutton, leaper, magmatic, mirror, rootcaller, splitting, totemic, unbreakable, unseen";
            if (!ModsCanEdit()) return;
            // Each value is written only when it differs, so a reset with nothing changed sends no
            // writes.
            if (!string.IsNullOrEmpty(CreatureRarity.ModsOff.Value))
                DifficultyAdmin.Set<string>(CreatureRarity.ModsOff, "");
            // Skipped when the boss list has no config entry.
            if (BossStars.ModsOff != null && BossStars.ModsOff.Value != bossModsOff)
                DifficultyAdmin.Set<string>(BossStars.ModsOff, bossModsOff);
            // A knob listed under more than one modifier is reset once, because the set's Add
            // returns false for a knob already seen.
            var seen = new HashSet<ModifierTuning.Knob>();
            foreach (RarityMods.Listed mod in RarityMods.All())
                foreach (ModifierTuning.Knob knob in ModifierTuning.Of(mod.Id))
                    if (knob.Entry != null && seen.Add(knob) && !Mathf.Approximately(knob.Entry.Value, knob.Default))
                        DifficultyAdmin.Set<float>(knob.Entry, knob.Default);
            // Only the paint pass runs, which updates the ticks and states; the cards themselves
            // are not rebuilt.
            PaintMonsterMods();
        }

        void FillMonsterMods(float w)
        {
            if (modsContent == null) return;
            // Walks the children from last to first and destroys each, so the rebuild starts from
            // an empty content rect.
            for (int i = modsContent.childCount - 1; i >= 0; i--)
                Destroy(modsContent.GetChild(i).gameObject);
            // The old callbacks point at the destroyed cards, so they are dropped before the new
            // cards add theirs.
            modsPaint.Clear();
            // modsY is the running top of the next card; it starts 6 units down and each card
            // moves it lower.
            modsY = -6f;
            foreach (RarityMods.Listed mod in RarityMods.All())
                ModCard(mod, w);
            // The content height is the distance used plus 10 units: if the cards end at modsY =
            // −500 the height is 510. Max keeps it from going negative.
            modsContent.sizeDelta = new Vector2(0f, Mathf.Max(0f, -modsY + 10f));
        }

        void ModCard(RarityMods.Listed mod, float w)
        {
            string id = mod.Id;
            bool tunable = ModifierTuning.Any(id);
            // A card can be open only if it has tuning values and its id is in modsOpen.
            bool open = tunable && modsOpen.Contains(id);

            // The card is placed at the current modsY, at full width and ModRowH tall, hanging
            // from the content's top.
            RectTransform rt = UiKit.Rect(UiKit.Go("Mod_" + id, modsContent), new Vector2(0f, 1f),
                new Vector2(0f, modsY), new Vector2(w, ModRowH), new Vector2(0f, 1f));

            Image back = UiKit.Image(rt, "Hover", RefinedUI.Row("hover"), new Color(1f, 1f, 1f, 0f), Image.Type.Sliced);
            back.preserveAspect = false;
            back.raycastTarget = true;
            UiKit.Stretch(back.gameObject, 0f, 0f, 0f, 0f);
            // The row background is invisible until hovered, then shows at half alpha.
            back.gameObject.AddComponent<Hover>().On = on => back.color = new Color(1f, 1f, 1f, on ? 0.5f : 0f);

            Image box = UiKit.Image(rt, "Box", UiKit.Ctl("selector-normal"), Color.white);
            box.preserveAspect = true;
            box.raycastTarget = true;
            UiKit.Rect(box.gameObject, new Vector2(0f, 0.5f), new Vector2(14f, 0f), new Vector2(30f, 30f), new Vector2(0f, 0.5f));
            Image tick = UiKit.Image(box.transform, "Tick", UiKit.Ctl("selector-checkmark"), Color.white);
            tick.preserveAspect = true;
            tick.raycastTarget = false;
            UiKit.Stretch(tick.gameObject, 0f, 0f, 0f, 0f);

            // A modifier with no icon sprite gets no Icon child; the paint callback handles that
            // case.
            Sprite icon = IconRegistry.Maybe(mod.Icon);
            if (icon != null)
            {
                Image im = UiKit.Image(rt, "Icon", icon, Color.white);
                im.preserveAspect = true;
                im.raycastTarget = false;
                UiKit.Rect(im.gameObject, new Vector2(0f, 0.5f), new Vector2(58f, 0f), new Vector2(34f, 34f), new Vector2(0f, 0.5f));
            }

            const float textX = 102f;
            // The text column starts at 102 and leaves 190 units for the boss checkbox and label
            // and 130 for the state word or Values button; for w = 900 it is 900 − 102 − 190 − 130
            // = 478 wide.
            float textW = w - textX - 190f - 130f;
            TextMeshProUGUI name = UiKit.Text(rt, "Name", mod.Name, 17, RefinedUI.Ink, TextAlignmentOptions.MidlineLeft);
            UiKit.Rect(name.gameObject, new Vector2(0f, 1f), new Vector2(textX, -8f), new Vector2(textW, 24f), new Vector2(0f, 1f));
            name.textWrappingMode = TextWrappingModes.NoWrap;
            name.overflowMode = TextOverflowModes.Ellipsis;
            TextMeshProUGUI about = UiKit.Text(rt, "About", mod.About, 13, RefinedUI.Muted, TextAlignmentOptions.MidlineLeft);
            UiKit.Rect(about.gameObject, new Vector2(0f, 1f), new Vector2(textX, -32f), new Vector2(textW, 22f), new Vector2(0f, 1f));
            about.textWrappingMode = TextWrappingModes.NoWrap;
            about.overflowMode = TextOverflowModes.Ellipsis;

            TextMeshProUGUI word = UiKit.Text(rt, "State", "", 15, RefinedUI.Muted, TextAlignmentOptions.MidlineRight);
            // The state word moves 150 units in from the right when a Values button takes the
            // right edge; otherwise it sits 14 units in.
            UiKit.Rect(word.gameObject, new Vector2(1f, 0.5f), new Vector2(tunable ? -150f : -14f, 0f), new Vector2(120f, 24f), new Vector2(1f, 0.5f));

            // Whether the modifier may also roll on bosses: a second checkbox
            // beside the text, kept in the bosses' own list on the server.
            Image bossBox = UiKit.Image(rt, "BossBox", UiKit.Ctl("selector-normal"), Color.white);
            bossBox.preserveAspect = true;
            bossBox.raycastTarget = true;
            // The boss checkbox starts 10 units after the text column, and its label 42 units
            // after it.
            UiKit.Rect(bossBox.gameObject, new Vector2(0f, 0.5f), new Vector2(textX + textW + 10f, 0f), new Vector2(26f, 26f), new Vector2(0f, 0.5f));
            Image bossTick = UiKit.Image(bossBox.transform, "Tick", UiKit.Ctl("selector-checkmark"), Color.white);
            bossTick.preserveAspect = true;
            bossTick.raycastTarget = false;
            UiKit.Stretch(bossTick.gameObject, 0f, 0f, 0f, 0f);
            TextMeshProUGUI bossWord = UiKit.Text(rt, "BossLabel", L.Id("ui.settings.mods.on-bosses", "on bosses"), 14, RefinedUI.Muted, TextAlignmentOptions.MidlineLeft);
            UiKit.Rect(bossWord.gameObject, new Vector2(0f, 0.5f), new Vector2(textX + textW + 42f, 0f), new Vector2(90f, 22f), new Vector2(0f, 0.5f));
            bossWord.textWrappingMode = TextWrappingModes.NoWrap;
            bossWord.overflowMode = TextOverflowModes.Ellipsis;
            Button bossToggle = bossBox.gameObject.AddComponent<Button>();
            bossToggle.targetGraphic = bossBox;
            bossToggle.onClick.AddListener(() =>
            {
                if (!ModsCanEdit()) return;
                // The boss flag is flipped from the value read now; if the write is refused an
                // alert appears, and the repaint still shows the stored value.
                if (!BossStars.Silence(id, !BossStars.Silenced(id)))
                    Alert(L.Id("ui.settings.mods.refused", "The server did not accept that change."));
                // Every card is repainted, not just this one, because the header and other cards
                // share the same state checks.
                PaintMonsterMods();
            });

            Button toggle = box.gameObject.AddComponent<Button>();
            toggle.targetGraphic = box;
            toggle.onClick.AddListener(() =>
            {
                if (!ModsCanEdit()) return;
                // Same flow as the boss toggle, for the list that applies to ordinary creatures.
                if (!RarityMods.Silence(id, !RarityMods.Silenced(id)))
                    Alert(L.Id("ui.settings.mods.refused", "The server did not accept that change."));
                PaintMonsterMods();
            });

            if (tunable)
            {
                string label = open ? L.Id("ui.settings.mods.hide", "Hide values") : L.Id("ui.settings.mods.show", "Values");
                // Expanding or collapsing changes how tall the list is, so the whole list is
                // rebuilt and repainted and not just this card; open was captured when the card
                // was built, and each rebuild builds it again.
                Button show = UiKit.Button(rt, label, new Vector2(1f, 0.5f), new Vector2(-14f, 0f), new Vector2(128f, 32f),
                    () => { if (open) modsOpen.Remove(id); else modsOpen.Add(id); FillMonsterMods(w); PaintMonsterMods(); }, 14);
                RectTransform br = show.GetComponent<RectTransform>();
                br.pivot = new Vector2(1f, 0.5f);
                br.anchoredPosition = new Vector2(-14f, 0f);
            }

            // A 1-unit divider along the card's bottom edge, 4 units short of each side.
            Image hair = UiKit.Image(rt, "Hair", UiKit.White, ModCardHair);
            hair.preserveAspect = false;
            hair.raycastTarget = false;
            UiKit.Rect(hair.gameObject, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(w - 8f, 1f), new Vector2(0.5f, 0f));

            modsPaint.Add(() =>
            {
                bool on = !RarityMods.Silenced(id);
                bool edit = ModsCanEdit();
                tick.enabled = on;
                bool bossOn = !BossStars.Silenced(id);
                bossTick.enabled = bossOn;
                bossBox.color = edit ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.75f);
                // The boss checkbox also stays locked when the boss list has no config entry to
                // write to.
                bossToggle.interactable = edit && BossStars.ModsOff != null;
                // The boss label fades to 45% alpha when the modifier is off for bosses.
                bossWord.color = bossOn
                    ? RefinedUI.Muted
                    : new Color(RefinedUI.Muted.r, RefinedUI.Muted.g, RefinedUI.Muted.b, 0.45f);
                word.text = on ? L.Id("ui.settings.on", "on") : L.Id("ui.settings.off", "off");
                word.color = on ? RefinedUI.Good : RefinedUI.Muted;
                box.color = edit ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.75f);
                toggle.interactable = edit;
                // Dims the whole row instead of just the tick mark, so a mod
                // that has been silenced reads as out of the pool and not as
                // an inactive checkbox. The icon follows the same rule.
                Color cover = on ? Color.white : new Color(1f, 1f, 1f, 0.45f);
                name.color = on ? RefinedUI.Ink : new Color(RefinedUI.Ink.r, RefinedUI.Ink.g, RefinedUI.Ink.b, 0.45f);
                about.color = on ? RefinedUI.Muted : new Color(RefinedUI.Muted.r, RefinedUI.Muted.g, RefinedUI.Muted.b, 0.45f);
                // The icon is found by name because it exists only on some cards; cards without
                // one skip the step.
                Transform iconAt = rt.Find("Icon");
                if (iconAt != null)
                {
                    Image im = iconAt.GetComponent<Image>();
                    if (im != null) im.color = cover;
                }
            });

            // The card's own height is used up here; the tuning rows below begin at the new modsY.
            modsY -= ModRowH;
            // A closed card ends here with no gap after it.
            if (!open)
                return;

            // An open card lists one row per tuning knob under it, then an 8-unit gap before the
            // next card.
            foreach (ModifierTuning.Knob knob in ModifierTuning.Of(id))
                KnobRow(knob, w);
            modsY -= 8f;
        }
    }
}
