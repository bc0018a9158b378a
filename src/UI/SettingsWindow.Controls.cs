/*
 * Builds the settings window's controls: an anchored choice list with a click-away shade and
 * optional per-entry tips, slider rows whose values snap to a 1, 2, 2.5, 5 ladder of steps, button
 * rows, a one-way level-lowering slider, modal confirmations and the world-admin page. Each row
 * adds a repaint delegate to building.Refresh. Sliders also add a restore delegate to
 * building.Reset, and BuildWorldAdmin cuts that list back to a saved count so chosen rows stay out
 * of the page reset. Lowering the level and the full reset both go through Confirm, which replaces
 * any open confirmation, and afterwards refresh the tree window, the HUD and the open pages. The
 * level slider, Tell and the confirm callback share state through downTarget and downNote.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class SettingsWindow : MonoBehaviour
    {
        /// <summary>A choice list anchored under `under`, one entry per name.
        /// It opens flush at the button's right edge and runs down from its
        /// bottom; near the window's bottom edge it flips upward over the
        /// button instead, and it is shifted lower when it crosses the top
        /// edge.
        /// Entries have a fixed 34-unit pitch; `tips` gives each entry its own
        /// anchored explanation beside the list when supplied.
        /// </summary>
        internal static RectTransform CreateChoiceList(
            RectTransform win, RectTransform under, string[] names, int chosen,
            Action<int> pick, string[] tips = null)
        {
            // ItemH is the pitch from one entry to the next and RowH is each entry's drawn height,
            // so neighbouring entries have a 2-unit gap. Inset pads the list at top and bottom,
            // and the list is never narrower than 212 units.
            const float ItemH = 34f, RowH = 32f, Inset = 4f;
            float width = Mathf.Max(212f, under.rect.width);
            // A transparent full-window image that takes raycasts, so a click anywhere off the
            // list hits its Button and destroys the popup. The list and the tip are its children
            // and are destroyed with it.
            Image shade = UiKit.Image(win, "DropShade", UiKit.White,
                Color.clear, Image.Type.Simple);
            shade.preserveAspect = false;
            shade.raycastTarget = true;
            UiKit.Stretch(shade.gameObject, 0, 0, 0, 0);
            Button dismiss = shade.gameObject.AddComponent<Button>();
            dismiss.transition = Selectable.Transition.None;
            dismiss.onClick.AddListener(() => Destroy(shade.gameObject));

            Image list = UiKit.Image(shade.transform, "List",
                RefinedUI.Utility, Color.white, Image.Type.Sliced);
            list.preserveAspect = false;
            list.raycastTarget = true;
            // The list's right edge sits under the button's bottom-right
            // corner.  InverseTransformPoint keeps this correct even if an
            // ancestor is scaled.
            Vector3 buttonBottomRight = win.InverseTransformPoint(
                under.TransformPoint(new Vector3(
                    under.rect.xMax, under.rect.yMin, 0)));
            // For example, 5 names give 5 * 34 + 8 = 178 units.
            float height = names.Length * ItemH + Inset * 2f;
            // topY is the list's top edge in the window's local space, whose origin is the window
            // centre. It starts 2 units below the button.
            float topY = buttonBottomRight.y - 2f;
            // If the list would end within 8 units of the window's bottom edge, it moves above the
            // button. Its top becomes the button's top plus the list height plus 2, so its bottom
            // sits 2 units above the button.
            if (topY - height < -win.rect.height * 0.5f + 8f)
            {
                Vector3 buttonTopRight = win.InverseTransformPoint(
                    under.TransformPoint(new Vector3(
                        under.rect.xMax, under.rect.yMax, 0)));
                topY = buttonTopRight.y + height + 2f;
            }
            // This cap runs after the flip, so a flipped list that is too tall for the space above
            // is pushed back down, 8 units under the window's top edge, and may then cover the
            // button.
            topY = Mathf.Min(topY, win.rect.height * 0.5f - 8f);
            // Anchored at the window centre, so the position is the list's centre: its right edge
            // lands on buttonBottomRight.x and its centre half a height below topY.
            UiKit.Rect(list.gameObject, new Vector2(.5f, .5f),
                new Vector2(buttonBottomRight.x - width * 0.5f,
                    topY - height * 0.5f),
                new Vector2(width, height));

            // showTip stays null unless tips holds exactly one entry per name. The hover handler
            // calls it with ?., so with a missing or mismatched array no tips appear.
            Action<int, bool> showTip = null;
            if (tips != null && tips.Length == names.Length)
            {
                const float TipW = 330f;
                const float TipH = 72f;
                const float Gap = 10f;
                const float EdgeMargin = 8f;
                Image tipShade = UiKit.Image(shade.transform, "OptionTip",
                    RefinedUI.Utility, Color.white, Image.Type.Sliced);
                tipShade.preserveAspect = false;
                tipShade.raycastTarget = false;
                // One tip box serves every entry; each hover rewrites its text and moves it.
                RectTransform tipBox = UiKit.Rect(tipShade.gameObject,
                    new Vector2(.5f, .5f), Vector2.zero,
                    new Vector2(TipW, TipH), new Vector2(.5f, .5f));
                TextMeshProUGUI tipText = UiKit.Text(tipShade.transform, "Text",
                    "", 14, RefinedUI.Ink,
                    TextAlignmentOptions.MidlineLeft);
                UiKit.Rect(tipText.gameObject, new Vector2(.5f, .5f), Vector2.zero,
                    new Vector2(TipW - 28f, TipH - 18f), new Vector2(.5f, .5f));
                tipText.textWrappingMode = TextWrappingModes.Normal;
                tipText.raycastTarget = false;
                // Hidden until the first hover.
                tipBox.gameObject.SetActive(false);
                showTip = (index, on) =>
                {
                    tipText.text = tips[index];
                    // These are the list's edges, not the button's, because the list may be wider
                    // than the button.
                    float buttonLeftLocal = buttonBottomRight.x - width;
                    float buttonRightLocal = buttonBottomRight.x;
                    float tipX;
                    // The tip goes right of the list if the window has room for it plus the gap,
                    // otherwise left, otherwise centred. Example: window xMax 500 and list right
                    // edge 100 give 400 >= 340, so tipX = 100 + 10 + 165 = 275.
                    if (win.rect.xMax - buttonRightLocal >= TipW + Gap)
                    {
                        tipX = buttonRightLocal + Gap + TipW * 0.5f;
                    }
                    else if (buttonLeftLocal - win.rect.xMin >= TipW + Gap)
                    {
                        tipX = buttonLeftLocal - Gap - TipW * 0.5f;
                    }
                    else
                    {
                        // No clear side gap: centre the tip on the list,
                        // kept inside the window.
                        tipX = Mathf.Clamp((buttonLeftLocal + buttonRightLocal) * 0.5f,
                            win.rect.xMin + TipW * 0.5f + EdgeMargin,
                            win.rect.xMax - TipW * 0.5f - EdgeMargin);
                    }
                    // outside is true when the tip's centre lies off the list horizontally. In
                    // that case the tip can sit level with the hovered entry without covering it.
                    bool outside = tipX > buttonRightLocal || tipX < buttonLeftLocal;

                    // Entry index's top is Inset plus index pitches below the list top. With topY
                    // 120 and index 2: 120 - 4 - 68 = 48, so its centre is 48 - 16 = 32.
                    float itemTopLocal = topY - Inset - index * ItemH;
                    float itemCenterLocal = itemTopLocal - RowH * 0.5f;
                    float tipY;
                    if (outside)
                    {
                        tipY = itemCenterLocal;
                    }
                    else
                    {
                        // A tip that overlaps the list horizontally goes above the list. If that
                        // would cross the window's top margin, it goes below the list instead.
                        tipY = topY + Gap + TipH * 0.5f;
                        if (tipY + TipH * 0.5f > win.rect.yMax - EdgeMargin)
                        {
                            tipY = topY - height - Gap - TipH * 0.5f;
                        }
                    }
                    // Whichever branch chose tipY, this keeps the tip inside the window
                    // vertically. Horizontally only the centred branch clamps.
                    tipY = Mathf.Clamp(tipY,
                        win.rect.yMin + TipH * 0.5f + EdgeMargin,
                        win.rect.yMax - TipH * 0.5f - EdgeMargin);
                    tipBox.anchoredPosition = new Vector2(tipX, tipY);
                    // Passing false hides the shared box but leaves its position; the next hover
                    // places it again.
                    tipBox.gameObject.SetActive(on);
                };
            }

            for (int i = 0; i < names.Length; i++)
            {
                // A copy of the loop variable, so each closure keeps its own index rather than the
                // final value of i.
                int index = i;
                // chosen is fixed when the list is built. The chosen entry keeps the selected
                // sprite even on hover, while the others switch between hover and normal.
                Sprite normal = UiKit.Ctl(chosen == i ? "option-selected" : "option-normal");
                Image item = UiKit.Image(list.transform, "Item" + i,
                    normal, Color.white, Image.Type.Sliced);
                item.preserveAspect = false;
                item.raycastTarget = true;
                // Entries hang from the list's top, one pitch apart and 8 units narrower than the
                // list.
                UiKit.Rect(item.gameObject, new Vector2(.5f, 1f),
                    new Vector2(0, -Inset - i * ItemH), new Vector2(width - 8f, RowH), new Vector2(.5f, 1f));
                UiKit.Rect(UiKit.Text(item.transform, "Name", names[i], 15,
                    chosen == i ? RefinedUI.Gold : RefinedUI.Ink,
                    TextAlignmentOptions.MidlineLeft)
                    .gameObject, new Vector2(0, .5f), new Vector2(14f, 0),
                    new Vector2(width - 28f, RowH - 4f), new Vector2(0, .5f));
                // The flag passed to On picks the hover sprite and shows or hides this entry's
                // tip.
                item.gameObject.AddComponent<Hover>().On = on =>
                {
                    item.sprite = UiKit.Ctl(chosen == index
                        ? "option-selected" : (on ? "option-hover"
                        : "option-normal"));
                    showTip?.Invoke(index, on);
                };
                Button pickButton = item.gameObject.AddComponent<Button>();
                pickButton.transition = Selectable.Transition.None;
                // pick runs before the shade is destroyed, so the callback sees the popup still in
                // place. Destroying the shade removes the list, the tip and the click catcher
                // together.
                pickButton.onClick.AddListener(() =>
                { pick(index); Destroy(shade.gameObject); });
            }
            // Returns the shade rather than the list, so a caller that destroys the returned
            // object removes the whole popup.
            return shade.rectTransform;
        }

        private void CloseDrop()
        {
            // Does nothing when no list is open; clearing the field after Destroy makes repeated
            // calls harmless.
            if (dropList == null) return;
            Destroy(dropList.gameObject);
            dropList = null;
        }

        /// <summary>One slider row: a gold diamond on a track and the number.
        /// Dragging it snaps to round steps and writes the value to `entry`,
        /// or through `set` when given.</summary>
        private void Slider(string key, string label, string about,
            float min, float max, ConfigEntry<float> entry, Action after,
            string fmt, Func<bool> canEdit = null, Action<float> set = null)
        {
            RectTransform row;
            // Row creates the labelled row and returns its transform for the controls placed
            // below.
            Row(key, label, about, out row);
            Image trackImg = UiKit.Image(row, "Track", RefinedUI.SearchInset,
                Color.white, Image.Type.Sliced);
            trackImg.preserveAspect = false;
            trackImg.raycastTarget = true;
            // The track is anchored to the row's right edge, 64 units in, which leaves room for
            // the 54-wide value text at the far right.
            RectTransform trackRt = UiKit.Rect(trackImg.gameObject,
                new Vector2(1, .5f), new Vector2(-64f, 0), new Vector2(176f, ScrollW), new Vector2(1, .5f));
            Image fillImg = UiKit.Image(trackImg.transform, "Fill",
                RefinedUI.ExperienceFill, Color.white, Image.Type.Sliced);
            fillImg.preserveAspect = false;
            fillImg.raycastTarget = false;
            // The fill starts 3 units inside the track's left edge and is 6 units high; show sets
            // its width.
            RectTransform fillRt = UiKit.Rect(fillImg.gameObject,
                new Vector2(0, .5f), new Vector2(3f, 0), new Vector2(10f, 6f), new Vector2(0, .5f));
            Image knobImg = UiKit.Image(trackImg.transform, "Knob",
                UiKit.Diamond, RefinedUI.Gold, Image.Type.Simple);
            knobImg.raycastTarget = false;
            // The knob is anchored at the track's left middle with a centred pivot, so show's x
            // offset places its centre.
            RectTransform knobRt = UiKit.Rect(knobImg.gameObject,
                new Vector2(0, .5f), Vector2.zero,
                new Vector2(FootH, FootH), new Vector2(.5f, .5f));
            TextMeshProUGUI num = UiKit.Text(row, "Value", "", 15,
                RefinedUI.Ink, TextAlignmentOptions.MidlineRight);
            UiKit.Rect(num.gameObject, new Vector2(1, .5f), Vector2.zero, new Vector2(54f, 26f), new Vector2(1, .5f));

            // The pointer's share of the track width maps linearly onto min..max; a zero-width
            // track yields min. Example: min 1, max 5, share 0.37 gives raw 2.48, and Snap with
            // step 0.05 makes it 2.5.
            trackImg.gameObject.AddComponent<SliderDrag>().OnSet = e =>
            {
                float raw = trackRt.rect.width <= 0.001f
                    ? min : Mathf.Lerp(min, max, TrackShare(trackRt, e));
                float value = Snap(raw, min, max);
                // canEdit is checked on every drag. When it refuses, nothing is written and after
                // is skipped, but show still repaints, so the knob returns to the stored value.
                bool ok = canEdit == null || canEdit();
                // A given set replaces the direct write to entry; show reads entry.Value whichever
                // path wrote.
                if (ok) (set ?? (v => entry.Value = v))(value);
                if (ok) after?.Invoke();
                show();
            };
            // Registered so each later refresh redraws from the stored value; the call after it
            // draws the row's first state.
            building.Refresh.Add(show);
            show();
            // The page reset writes the entry's default through the same path and lock that dragging uses.
            building.Reset.Add(() => { if (canEdit != null && !canEdit()) return; (set ?? (v => entry.Value = v))((float)entry.DefaultValue); after?.Invoke(); });
            void show()
            {
                float now = entry.Value;
                // share is the value's fraction of the range, forced to 0 when min equals max to
                // avoid dividing by zero. Example: 2.5 in 1..5 gives 0.375, so a 176-wide track
                // gets a fill of (176 - 6) * 0.375 = 63.75.
                float share = Mathf.Approximately(max, min)
                    ? 0 : Mathf.Clamp01((now - min) / (max - min));
                fillRt.sizeDelta = new Vector2(
                    Mathf.Max(0f, (trackRt.rect.width - 6f) * share), 6f);
                // u is the knob's travel: the track width minus the knob size, offset 3 from the
                // left. On a track narrower than the knob, u is negative and the knob sits at u /
                // 2.
                float u = trackRt.rect.width - FootH;
                knobRt.anchoredPosition = new Vector2(
                    u > 0 ? 3 + u * share : u * 0.5f, 0);
                num.text = now.ToString(fmt);
            }
        }

        /// <summary>
        /// A slider's pitch: the finest step on the 1, 2, 2.5, 5 ladder of
        /// powers of ten that leaves at most a hundred notches across its
        /// range, so a 1-5 slider moves .05 per notch.
        /// </summary>
        internal static float StepOf(float min, float max)
        {
            // A zero span returns 0.01, so Snap never divides by zero.
            float span = Mathf.Abs(max - min);
            if (span <= 0f) return 0.01f;
            float[] ladder = { 1f, 2f, 2.5f, 5f };
            // Powers -2 to 6 make the steps run from 0.01 to 5,000,000. The 100.001 bound lets a
            // span of exactly 100 steps through despite float error. Example: span 10 rejects 0.01
            // to 0.05 (1000 to 200 notches) and returns 0.1 at 100.
            for (int power = -2; power <= 6; power++)
            {
                foreach (float rung in ladder)
                {
                    float step = rung * Mathf.Pow(10f, power);
                    if (span / step <= 100.001f) return step;
                }
            }
            // Reached only when the span is above 500,000,000, the most the 5,000,000 step allows
            // at 100 notches.
            return span / 100f;
        }

        /// <summary>Holds a slider to its notches. Rounded first so that 1
        /// plus 50 notches of 0.1 reads 6 and not 6.0000001.</summary>
        internal static float Snap(float value, float min, float max)
        {
            // Notches are counted from zero, not from min, so snapped values are whole multiples
            // of the step.
            float step = StepOf(min, max);
            // The second rounding keeps four decimals and removes float residue from the multiply.
            float snapped = Mathf.Round(Mathf.Round(value / step) * step *
                10000f) / 10000f;
            // The clamp uses the smaller and larger of min and max, so it works for reversed
            // bounds too.
            return Mathf.Clamp(snapped, Mathf.Min(min, max), Mathf.Max(min, max));
        }

        /// <summary>A row whose control is a button with `caption`.</summary>
        private RectTransform Act(string key, string label, string about,
            string caption, Action click)
        {
            RectTransform row;
            Row(key, label, about, out row);
            // The caption goes through L.Id under the key settings.<key>.act. The button is TabsW
            // wide, and the button's transform is returned, not the row's.
            return RightButton(row, L.Id("settings." + key + ".act", caption),
                TabsW, click).GetComponent<RectTransform>();
        }


        private Button RightButton(Transform parent, string caption,
            float width, Action click, bool primary = false)
        {
            // The click is wrapped in a lambda so the Action can be passed in as the button's
            // handler.
            Button b = UiKit.Button(parent, caption, new Vector2(1, .5f), new Vector2(-4f, 0),
                new Vector2(width, 34f), () => click(), 15, primary);
            RectTransform rt = b.GetComponent<RectTransform>();
            // Setting the pivot to the right edge and reapplying the position puts the button's
            // right edge, not its centre, 4 units inside the row.
            rt.pivot = new Vector2(1, .5f);
            rt.anchoredPosition = new Vector2(-4f, 0);
            return b;
        }


        /// <summary>
        /// The player's own level, one-way: a slider that only goes down
        /// from the current level, applied behind a confirmation.
        /// </summary>
        private void DownLevelRows()
        {
            Note(L.Id("ui.settings.the-level-can-only-be",
                "The level can only be lowered. Experience for the levels you lived will not come back, and you cannot raise it from here."));
            RectTransform down;
            Row("level-up-2", "Level up", "The slider goes down from the current level",
                out down);
            Image trackImg = UiKit.Image(down, "Track", RefinedUI.SearchInset,
                Color.white, Image.Type.Sliced);
            trackImg.preserveAspect = false;
            trackImg.raycastTarget = true;
            // Same track, fill and knob layout as Slider, but the value is a whole level in
            // 1..current level, held in downTarget rather than in a config entry.
            RectTransform trackRt = UiKit.Rect(trackImg.gameObject,
                new Vector2(1f, 0.5f), new Vector2(-64f, 0), new Vector2(176f, ScrollW), new Vector2(1f, 0.5f));
            Image fillImg = UiKit.Image(trackImg.transform, "Fill",
                RefinedUI.ExperienceFill, Color.white, Image.Type.Sliced);
            fillImg.preserveAspect = false;
            fillImg.raycastTarget = false;
            RectTransform fillRt = UiKit.Rect(fillImg.gameObject, new Vector2(0f, .5f), new Vector2(3f, 0), new Vector2(10f, 6f), new Vector2(0f, .5f));
            Image knobImg = UiKit.Image(trackImg.transform, "Knob",
                UiKit.Diamond, RefinedUI.Gold, Image.Type.Simple);
            knobImg.raycastTarget = false;
            RectTransform knobRt = UiKit.Rect(knobImg.gameObject,
                new Vector2(0f, .5f), Vector2.zero,
                new Vector2(FootH, FootH), new Vector2(.5f, .5f));
            TextMeshProUGUI num = UiKit.Text(down, "Value", "", 15,
                RefinedUI.Ink, TextAlignmentOptions.MidlineRight);
            UiKit.Rect(num.gameObject, new Vector2(1f, .5f), Vector2.zero, new Vector2(54f, 26f), new Vector2(1f, .5f));
            trackImg.gameObject.AddComponent<SliderDrag>().OnSet =
                e =>
                {
                    // Example: current level 40 and a share of 0.25 give 1 + 39 * 0.25 = 10.75,
                    // rounded to 11. Dragging can only produce 1..Now().
                    downTarget = Mathf.RoundToInt(Mathf.Lerp(1f, Now(), TrackShare(trackRt, e)));
                    // Tell updates the preview text before the knob is repainted.
                    Tell();
                    show();
                };
            building.Refresh.Add(show);
            show();

            // The button only opens the confirmation; nothing changes until the player accepts
            // there.
            Act("lower-the-level", "Lower the level",
                "Surplus nodes are refunded from the edge inwards", "Accept",
                () => AskDownLevel());

            // Tell writes into downNote, so the first message can only be written once this note
            // row exists.
            downNote = Note("");
            Tell();

            // The chosen level on the track.
            void show()
            {
                int top = Now();
                int low = 1;
                // When the current level is 1 or lower, share is 1 and the knob rests at the right
                // end. Otherwise downTarget is placed between level 1 and the current level.
                float share = top <= low ? 1f
                    : Mathf.Clamp01((downTarget - low) / (float)(top - low));
                fillRt.sizeDelta = new Vector2(
                    Mathf.Max(0f, (trackRt.rect.width - 6f) * share), 6f);
                float u = trackRt.rect.width - FootH;
                knobRt.anchoredPosition = new Vector2(
                    u > 0 ? 3 + u * share : u * .5f, 0);
                // The shown number is clamped into 1..current level, so a downTarget left above
                // the current level reads as the current level.
                num.text = Mathf.Clamp(downTarget, 1, top).ToString();
            }
        }

        /// <summary>
        /// Without a loaded character this reports level 1.
        /// </summary>
        private static int Now() => Progress.Current?.Level ?? 1;

        private void Tell()
        {
            Progress p = Progress.Current;
            if (p == null)
            {
                Say(downNote, L.Id("ui.settings.the-character-is-not-loaded",
                    "The character is not loaded yet."));
                return;
            }
            if (downTarget >= p.Level)
            {
                Say(downNote, L.Id("ui.settings.that-is-the-current-level",
                    "That is the current level - nothing to change."));
                return;
            }
            int lost = p.WouldLose(downTarget);
            Say(downNote, string.Format(L.Id("ui.settings.level-becomes-nodes-refunded-2",
                "Level {0} becomes {1}. Nodes refunded: {2}."),
                p.Level, downTarget, lost));
        }

        private void AskDownLevel()
        {
            Progress p = Progress.Current;
            if (p == null) { Alert(L.Id(
                "ui.settings.the-character-is-not-loaded",
                "The character is not loaded yet.")); return; }
            // The target is clamped again here because downTarget may be stale from an earlier
            // level.
            int target = Mathf.Clamp(downTarget, 1, p.Level);
            if (target >= p.Level) { Alert(L.Id("ui.settings.pick-a-level-below-the",
                "Pick a level below the current one.")); return; }
            int lost = p.WouldLose(target);
            // The callback captures p and target as they are now, not whatever the slider holds
            // when the player accepts.
            Confirm(string.Format(L.Id("ui.settings.level-becomes-nodes-refunded",
                "Level {0} becomes {1}, nodes refunded: {2}."),
                p.Level, target, lost) + "\n\n" + L.Id("ui.settings.this-will-not-raise-the",
                "This will not raise the level back: experience for the levels you lived is not returned."),
                L.Id("ui.settings.lower", "Lower"), () =>
                {
                    // The final message uses LowerLevel's returned count, not the earlier
                    // WouldLose preview.
                    int lostCount = p.LowerLevel(target);
                    // Resetting downTarget to the new level puts the slider back at its top end.
                    downTarget = p.Level;
                    TreeWindow.Instance?.Refresh();
                    HudWidget.Rebuild();
                    // Refreshes run before the message so that the note's own refresh cannot
                    // overwrite the result text.
                    RefreshOpen();
                    Say(downNote, string.Format(L.Id("ui.settings.done-level-nodes-refunded",
                        "Done: level {0}, nodes refunded: {1}."),
                        p.Level, lostCount));
                });
        }

        private void AskResetCharacter()
        {
            Progress p = Progress.Current;
            if (p == null) { Alert(L.Id(
                "ui.settings.the-character-is-not-loaded",
                "The character is not loaded yet.")); return; }
            Confirm(L.Id("ui.settings.reset-character-warning",
                "This permanently resets this character's Path of Selnotix levels, experience, tree, professions and personal marks. World progress is not changed."),
                L.Id("ui.settings.full-reset", "Full reset"), () =>
                {
                    // ResetAll's returned text is what the alert shows after the windows are
                    // refreshed.
                    string text = p.ResetAll();
                    downTarget = p.Level;
                    TreeWindow.Instance?.Refresh();
                    HudWidget.Rebuild();
                    RefreshOpen();
                    Alert(text);
                });
        }

        /// <summary>A modal question: a message and the word that goes ahead,
        /// over a dimmed shade; Cancel backs out.</summary>
        private void Confirm(string what, string caption, Action yes)
        {
            // Any open confirmation is closed first, so only one exists at a time.
            CloseConfirm();
            // The dimmed shade takes raycasts, which blocks the window beneath. It has no click
            // handler, so only Cancel or the action button close it.
            Image shade = UiKit.Image(win, "ConfirmShade", UiKit.White,
                new Color(0, 0, 0, 0.55f), Image.Type.Simple);
            shade.preserveAspect = false;
            shade.raycastTarget = true;
            UiKit.Stretch(shade.gameObject, 0, 0, 0, 0);
            // confirmBox holds the shade, so CloseConfirm removes the shade, the box and its
            // buttons together.
            confirmBox = shade.rectTransform;
            RectTransform box = RefinedUI.Window(shade.transform, "Confirm",
                460f, 240f, out TextMeshProUGUI title, L.Id(
                    "ui.settings.are-you-sure", "Are you sure?"));
            box.anchorMax = box.anchorMin = new Vector2(.5f, .5f);
            box.pivot = new Vector2(.5f, .5f);
            box.anchoredPosition = Vector2.zero;
            UiKit.Rect(UiKit.Text(box, "What", what, 16, RefinedUI.Ink,
                TextAlignmentOptions.Top)
                .gameObject, new Vector2(.5f, 1f), new Vector2(0, -70f),
                new Vector2(396f, 110f), new Vector2(.5f, 1f));
            UiKit.Button(box, L.Id("ui.settings.cancel", "Cancel"),
                new Vector2(.5f, 0), new Vector2(-96f, 22f),
                new Vector2(180f, 38f), CloseConfirm, 16);
            UiKit.Button(box, caption, new Vector2(.5f, 0),
                new Vector2(96f, 22f), new Vector2(180f, 38f), () =>
                {
                    // Closing comes before yes(), so a yes that opens another confirmation is not
                    // destroyed by this close.
                    CloseConfirm();
                    yes();
                }, 16, true);
        }

        private void CloseConfirm()
        {
            if (confirmBox == null) return;
            Destroy(confirmBox.gameObject);
            confirmBox = null;
        }

        /// <summary>The share of a track's width under a pointer.</summary>
        private static float TrackShare(RectTransform track, PointerEventData e)
        {
            Vector2 local;
            // The screen point is converted into the track's local space using the press event's
            // camera.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(track, e.position,
                e.pressEventCamera, out local);
            // The offset from the left edge is divided by a width of at least 1, then clamped.
            // Example: 44 units in on a 176-wide track gives 0.25.
            return Mathf.Clamp01((local.x - track.rect.xMin) / Mathf.Max(1f, track.rect.width));
        }

        /// <summary>Opens every permadeath-rules group, or folds them back.</summary>
        private void ShowPermadeathRules(bool on)
        {
            // Does nothing when no page is open. Groups are matched by the key suffix
            // /permadeath-rules.
            Page page = open;
            if (page == null) return;
            foreach (Group g in page.Groups)
                if (g.Key != null && g.Key.EndsWith("/permadeath-rules"))
                {
                    g.Open = on;
                    // folded records the inverse of open, so a rebuilt page keeps the state.
                    folded[g.Key] = !on;
                    PaintGroup(g);
                    Relayout(page);
                }
        }


        /// <summary>
        /// The settings that shape the whole world, in one page of the right
        /// column: the world mode and difficulty, the experience rates,
        /// achievement recipients, the player and tree rules, and the world's
        /// content.
        /// </summary>
        private void BuildWorldAdmin()
        {
            // sliders records the Reset count before the world-mode rows; later the reset entries
            // added by those rows are cut off.
            Section("world-admin", "World admin", Scope.World);
            // World mode: the system off and a difficulty preset to choose.
            int sliders = building.Reset.Count;
            GroupHeading("world-mode", "World mode");
            InvertedToggle("disable-addon-creatures", "Disable addon creature difficulty",
                "Vanilla creatures; no biome scaling, rarity, modifiers or extra loot",
                EnemyDifficulty.SystemEnabled, () => DifficultyAdmin.CanEdit);
            Func<bool> creatureControls = () => DifficultyAdmin.CanEdit &&
                EnemyDifficulty.SystemOn;
            // Five presets; while no choice has been read, the list shows preset 2.
            string[] presetNames = new string[5];
            string[] presetTips = new string[5];
            for (int preset = 0; preset < 5; preset++)
            {
                presetNames[preset] = DifficultyPreset.Name(preset);
                presetTips[preset] = DifficultyPreset.Tip(preset);
            }
            // A client may change it only once the host's reading has arrived.
            Choice("addon-difficulty", "Addon difficulty",
                "Applies to the whole world", presetNames,
                () => DifficultyPreset.Chosen == null
                    ? 2 : DifficultyPreset.Chosen.Value,
                i => DifficultyAdmin.Select(i), () => creatureControls() &&
                    (!DifficultyAdmin.IsClient || DifficultyAdmin.Ready),
                presetTips);
            // The drop-rate row is built before the trim, so any reset entries it adds are cut off
            // with the others.
            DropRateChoice("world-drop-preset");
            // The vanilla combat row exists only when VanillaCombat.Level is non-null. It has six
            // levels and the same host-ready lock as the preset row.
            if (VanillaCombat.Level != null)
            {
                string[] names = new string[6];
                for (int i = 0; i < names.Length; i++) names[i] = VanillaCombat.Name(i);
                Choice("vanilla-combat", "Vanilla combat difficulty",
                    "Valheim's own Combat world modifier for this world, on top of the addon difficulty", names,
                    () => VanillaCombat.Current,
                    i => DifficultyAdmin.Set(VanillaCombat.Level, i),
                    () => DifficultyAdmin.CanEdit &&
                        (!DifficultyAdmin.IsClient || DifficultyAdmin.Ready));
            }
            // These rows are left out of the page's reset.
            if (building.Reset.Count > sliders)
                building.Reset.RemoveRange(sliders, building.Reset.Count - sliders);
            // The note is empty at build time and gets MonsterPower.Summary() on each refresh.
            TextMeshProUGUI monsterPower = Note("");
            building.Refresh.Add(() => monsterPower.text = MonsterPower.Summary());
            // Built after the first trim and before the count is taken again, so its reset entry
            // stays.
            AdminSlider("death-xp-loss", "Experience lost on death", "In levels: 0.5 is half a level's XP, 7 is seven whole levels",
                Plugin.DeathXpLossPct, "0.##", null);
            // A new mark: the permadeath rows added from here are cut off by the second trim.
            sliders = building.Reset.Count;
            if (Permadeath.Enabled != null)
            {
                WorldToggle("permadeath", "Permadeath mode",
                    "Off by default. On: the rules below apply to every death in this world",
                    Permadeath.Enabled, null,
                    on => ShowPermadeathRules(on));
                // Set before GroupHeading, so the rules group starts open only while permadeath is
                // on. The key ends in the same suffix ShowPermadeathRules matches.
                folded[building.Key + "/permadeath-rules"] = !Permadeath.On;
                GroupHeading("permadeath-rules", "Permadeath rules");
                // Each rule toggle gets this as its condition argument; the main toggle passes
                // null there.
                Func<bool> permadeathOn = () => Permadeath.On;
                WorldToggle("permadeath-items", "Destroy all items on death",
                    "No tombstone: everything carried and worn is gone", Permadeath.WipeItems, permadeathOn);
                WorldToggle("permadeath-combat", "Reset the combat tree on death",
                    "Level 1, no experience, no nodes, no bonus points", Permadeath.WipeCombat, permadeathOn);
                WorldToggle("permadeath-craft", "Reset the craft tree on death",
                    "The craft tree starts over", Permadeath.WipeCraft, permadeathOn);
                WorldToggle("permadeath-quiet", "No Blink and Mirror creatures",
                    "Creatures never carry the Blink and Mirror (reflect) modifiers", Permadeath.NoBlinkMirror, permadeathOn);
                WorldToggle("permadeath-guard", "One-shot guard",
                    "A single hit for more than 95% of maximum health that would kill leaves 1 health, once per 30 minutes", Permadeath.OneShotGuard, permadeathOn);
                WorldToggle("permadeath-mercy", "Right to a mistake",
                    "A death while the right is held is an ordinary death; the right comes back after 2 hours of play", Permadeath.SecondChance, permadeathOn);
            }
            if (building.Reset.Count > sliders)
                building.Reset.RemoveRange(sliders, building.Reset.Count - sliders);
            // Rows from here to the end are not trimmed, so their reset entries stay in the page
            // reset.
            GroupHeading("experience", "Experience");
            // One slider per rate, its kind named in the title.
            AdminMultiplier("global-xp", "Experience", "All experience gained",
                Plugin.XpMultiplier, null);
            AdminMultiplier("combat-xp", "Combat experience", "Actions and kills",
                Plugin.CombatXpMultiplier, null);
            AdminMultiplier("work-xp", "Work experience", "Gathering, crafting, building",
                Plugin.WorkXpMultiplier, null);
            AdminMultiplier("travel-xp", "Travel experience", "Movement and map exploration",
                Plugin.TravelXpMultiplier, null);
            GroupHeading("achievement-recipients", "Achievement recipients");
            AwardRecipients("boss-recipients",
                L.Id("settings.boss-recipients.name", "Boss victories"), ProgressAwards.Boss);
            AwardRecipients("dungeon-recipients",
                L.Id("settings.dungeon-recipients.name", "Dungeon clears"), ProgressAwards.Dungeon);
            AwardRecipients("monolith-recipients",
                L.Id("settings.monolith-recipients.name", "Rune monoliths"), ProgressAwards.Monolith);
            AwardRecipients("runestone-recipients",
                L.Id("settings.runestone-recipients.name", "Runestones"), ProgressAwards.Runestone);
            GroupHeading("player-and-tree", "Player and tree");
            // The pause row is built only when TreePause.Enabled exists.
            if (TreePause.Enabled != null)
            {
                WorldToggle("pause-in-tree", "Pause while the tree is open",
                    "Alone — at once. With others — only when everyone has it open",
                    TreePause.Enabled, null, null);
            }
            AdminMultiplier("food-power", "Food nourishment", "Base health, stamina and eitr",
                Plugin.FoodBaseMultiplier, null);
            AdminMultiplier("rested-power", "Rested strength", "Vanilla Rested regeneration",
                Plugin.RestedBaseMultiplier, null);
            AdminMultiplier("rested-duration", "Rested duration", "Vanilla Rested duration",
                Plugin.RestedDurationMultiplier, null);
            AdminMultiplier("tree-power", "Tree power", "Numeric node bonuses",
                Plugin.TreePower, null);
            // AdminSteps is given a fixed list of allowed values in place of a continuous range.
            AdminSteps("max-level", "Maximum level", "The character level stops here",
                Plugin.MaxLevel, new[] { 100, 150, 200, 250, 300, 400, 500, 750, 1000 });

            AdminSteps("craft-level-points", "Craft points from levels", "Craft levels stop here",
                Plugin.CraftLevelPoints, new[] { 100, 150, 200, 250, 300, 400, 500, 750, 1000 });
            AdminSteps("craft-task-points", "Craft points from tasks", "One per daily quest; no quests once reached",
                Plugin.CraftTaskPoints, new[] { 0, 50, 100, 150, 200, 300, 500, 1000 });
            // Crafting masteries and skill limits open in their own lists
            // rather than as rows in this long one.
            Act("craft-masteries", "Craft tree masteries",
                "Turn single mastery options off for everyone on the server",
                "Open", () => OpenCraftMasteries());
            // Opens a separate list, like the masteries row above.
            Act("skill-limits", "Vanilla skill limits",
                "Freeze single skills or cap their level for everyone on the server", "Open",
                () => OpenSkillLimits());
            GroupHeading("world-content", "World content");
            // Filled from MonolithWorldStatus() on each refresh.
            TextMeshProUGUI monoliths = Note("");
            building.Refresh.Add(() => monoliths.text = MonolithWorldStatus());
            // The page ends with ResetRow and PermissionNote, after every row that could register
            // a reset entry.
            ResetRow();
            PermissionNote();
        }
    }
}
