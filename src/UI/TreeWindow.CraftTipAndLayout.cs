/*
 * Builds the crafting half of the skill-tree window: one shared hover card that serves both craft
 * nodes and whole crafting areas, the profession task list laid out inside that card, and pointer
 * tracking over the fog map. Node hovers go to the ordinary skill tooltip, while area hovers fill
 * the same card with area text through CraftTipShow. Clicks pin the card, and Alt or a click-pin
 * keeps later hovers from replacing it. The task list redraws its controls from pools on every
 * layout pass. Follow and reroll clicks change the saved quest state and then lay the card out
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        /// <summary>Shows the shared hover card for a craft node, or for a chunk when the
        /// pointer is on its bundle but not on a node.</summary>
        /// <param name="n">The node under the pointer, or null.</param>
        /// <param name="c">The chunk, when the pointer is on its bundle but not a node.</param>
        /// <param name="screen">The pointer position.</param>
        internal void CraftTipShow(CraftTree.CNode n, CraftTree.Chunk c, Vector2 screen)
        {
            // With no chunk this is a plain node hover, which goes to the regular skill tooltip; a
            // null node or an id with no matching Node shows nothing.
            if (c == null)
            {
                Node en = n != null ? CraftNodeOf(n.Id) : null;
                if (en != null) { ShowTooltip(en); }
                return;
            }
            if (tooltip == null) { return; }
            // A sticky card, or a pinned card while Alt is held, stays frozen against other
            // hovers. The same chunk's shared card may still redraw, so a pinned area card can
            // refresh itself.
            if ((tipSticky || (tipPinned && AltHeld)) && (!craftSharedTip || craftTipChunk != c)) { return; }
            // The card is drawn above the window's own canvas.
            Canvas cv = tooltip.GetComponent<Canvas>();
            if (cv != null)
            {
                // Overriding sorting one step above the window canvas keeps the card above the
                // tree even when the card's own hierarchy would put it lower.
                cv.overrideSorting = true;
                cv.sortingOrder = canvas.sortingOrder + 1;
            }
            // These three fields mark the card as an area card. CraftTipHide and the follow/reroll
            // handlers rely on craftSharedTip and craftTipChunk.
            craftSharedTip = true; craftTipChunk = c; tipNode = null;
            tipStats = bound?.Stats;
            // A chunk card is not a skill: reset whatever the last node left behind.
            markerAt.Clear(); rowsOf.Clear(); blocksOf.Clear(); extraKeys = extraVals = "";
            tipKind.text = "";
            if (tipRunes != null) tipRunes.gameObject.SetActive(false);
            if (dmgPanel != null) dmgPanel.gameObject.SetActive(false);
            var body = new StringBuilder();
            tipFoot.text = "";
            if (c != null)
            {
                string prof = ChunkProf(c);
                // The title is the profession's display name when the chunk maps to a known
                // profession, otherwise the chunk's own localized name. A matching area entry
                // below overwrites it.
                tipTitle.text = prof != null && ProfNames.TryGetValue(prof, out string pn) ? L.Id("craft.prof." + prof, pn) : L.Id("craft.chunk." + c.Id + ".name", c.Name);
                if (FutureProfession(c))
                {
                    // Professions that are not available yet get only this notice and no footer.
                    body.Append(L.Id("ui.crafttree.profession-not-available", "This profession is not available in the game yet."));
                }
                else
                {
                    int idx = craftFog != null ? craftFog.ChunkIndex(c) : -1;
                    // Footer used when the chunk has no progression area entry. The order of
                    // checks is revealed first, then fog piece ready to clear, then still hidden.
                    tipFoot.text = Craft?.IsOpened(c.Id) == true ? L.Id("ui.craft.area-open", "Area revealed.") : idx >= 0 && ChunkReady(idx) ? L.Id("ui.crafttree.click-to-reveal", "Done! Click to clear the fog") : L.Id("ui.crafttree.hidden-in-fog", "Hidden in fog. To reveal:");
                    if (Craft != null && CraftProgressionModel.TryArea(c.Id, out var area))
                    {
                        tipTitle.text = L.Id("craft.prof." + area.Profession, ProfNames.TryGetValue(area.Profession, out var pNameArea) ? pNameArea : area.Profession);
                        // Only the profession's non-reserved areas are gathered here, ordered by
                        // their number.
                        var areas = CraftProgressionCatalog.Areas.Values.Where(a => a.Profession == area.Profession && !a.Reserved).OrderBy(a => a.Number).ToArray();
                        bool opened = Craft.IsOpened(c.Id);
                        int dispIdx = craftFog != null ? craftFog.ChunkIndex(c) : -1;
                        bool ready = dispIdx >= 0 && ChunkReady(dispIdx);
                        if (DebugAllDeeds && !opened) { L.Id("ui.craft.badge.test", "test access"); }
                        else
                        {
                            if (!opened) { if (!ready) L.Id("ui.craft.badge.locked", "locked"); else L.Id("ui.craft.badge.ready", "ready to reveal"); }
                            else L.Id("ui.craft.badge.open", "revealed");
                        }
                        // Muted lore line.
                        string professionLore = !string.IsNullOrEmpty(c.Hint) ? $"<i><color={CDim}>{L.Id("craft.area." + c.Id + ".lore", c.Hint)}</color></i>" : "";
                        if (professionLore.Length > 0) body.Append(professionLore);
                        // The discovery counter appears only when Eureka.Cap is positive. A
                        // newline is added only if lore was written first.
                        if (Eureka.Cap > 0) { if (body.Length > 0) body.Append('\n'); body.Append(string.Format(L.Id("ui.craft.badge.eureka", "Eureka! discoveries: <b>{0} / {1}</b>"), Craft.EurekaOf(area.Profession), Eureka.Cap)); }
                        int taken = CraftClusters.In(c.Id).Count(f => ClusterOpen(f));
                        // The footer follows these priorities: test access for an unopened area
                        // under DebugAllDeeds, then revealed, then marked in pendingAreas, then
                        // the plan hint.
                        tipFoot.text = DebugAllDeeds && !opened ? L.Id("ui.craft.badge.debug", "Test access · click the badge to reveal") : opened ? L.Id("ui.craft.badge.access", "Area revealed · spend craft points to learn its nodes")
                            : pendingAreas.Contains(c.Id) ? string.Format(L.Id("ui.craft.badge.area-marked", "Marked to open for {0} craft points - Apply to confirm, click again to unmark"), 3)
                            : string.Format(L.Id("ui.craft.badge.area-plan", "Click the badge to plan opening this area for {0} craft points; Apply opens it"), 3);
                    }
                    else body.Append(L.Id("ui.crafttree.no-condition", "No condition set yet"));
                }
            }
            // Trailing whitespace is trimmed before Wiki.Mark, so an empty lore and no counter
            // leave an empty body.
            tipBody.text = Wiki.Mark(body.ToString().TrimEnd());
            // SetAsLastSibling draws the card above its sibling controls inside the tooltip
            // parent.
            tooltip.gameObject.SetActive(true); tooltip.SetAsLastSibling();
            LayoutTooltip();
            // A pinned or sticky card keeps its place; only a free card moves to the pointer.
            if (!tipPinned && !tipSticky) PositionTooltip();
            TintTip();
        }

        /// <summary>
        /// Toggles whether the profession of the card's chunk is followed. It does nothing with no
        /// craft state, no card chunk, no profession or a profession that is not available yet.
        /// </summary>
        private void ToggleCraftFollow()
        {
            if (Craft == null || craftTipChunk == null) { return; }
            string prof = ChunkProf(craftTipChunk);
            if (string.IsNullOrEmpty(prof) || FutureProfession(craftTipChunk)) { return; }
            // Clearing the UI selection drops focus from the clicked button.
            EventSystem.current?.SetSelectedGameObject(null);
            // Remove returns false when the profession was not followed, so the same line both
            // unfollows and follows.
            if (!Craft.Quests.Followed.Remove(prof)) { Craft.Quests.Followed.Add(prof); }
            Craft.Save();
            // The quest tracker is invalidated after saving so that it rebuilds from the new
            // follow list; the card is then laid out again to show the new check state.
            CraftQuestTracker.Invalidate();
            LayoutTooltip();
        }

        /// <summary>
        /// Rerolls the task stored at a layout slot. The slot indexes craftSlotKeys, which
        /// LayoutCraftProgress fills in display order, so the slot must come from the current
        /// layout pass.
        /// </summary>
        private void RerollCraftTask(int slot)
        {
            EventSystem.current?.SetSelectedGameObject(null);
            if (Craft == null || craftTipChunk == null || slot < 0 || slot >= craftSlotKeys.Count)
            { return; }
            if (FutureProfession(craftTipChunk))
            { return; }
            // The price is read before the reroll so the "too poor" message quotes what the
            // attempt needed.
            int price = CraftWorkRuntime.RerollPrice(Craft);
            var outcome = CraftWorkRuntime.Reroll(Craft, craftSlotKeys[slot]);
            if (outcome == CraftWorkRuntime.RerollResult.Poor)
            {
                // Message failures are swallowed so that a missing HUD or localization cannot
                // break the click.
                try { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.craft.reroll-poor", "A new task costs {0} {1}"), price, Localization.instance.Localize(Progress.EyeName())), 0, null); } catch { }
                return;
            }
            if (outcome == CraftWorkRuntime.RerollResult.NoTask)
            {
                try { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Id("ui.craft.reroll-none", "No other task fits right now"), 0, null); } catch { }
                return;
            }
            // Feedback and a relayout happen only on success. Both failure branches return with
            // the card unchanged.
            Sfx.Pick();
            CraftQuestTracker.Invalidate();
            LayoutTooltip();
        }

        /// <summary>
        /// Sets a button's label and returns the button width: the label's natural width plus
        /// insets, clamped to at least minimum and at most available. For example, natural 180,
        /// minimum 96 and available 150 give 150 and switch on auto-sizing between 11 and 13
        /// points; natural 60 gives 96 with fixed 13-point text.
        /// </summary>
        private float CraftButtonLabel(Button button, string value, float leftInset, float minimum, float available, float rightInset = 16f)
        {
            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>();
            label.text = value;
            label.fontSize = 13f;
            label.enableAutoSizing = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            float natural = label.GetPreferredValues(value).x + leftInset + rightInset;
            float width = Mathf.Min(available, Mathf.Max(minimum, natural));
            // Auto-sizing is on only when the text was clipped by the available cap, so short
            // labels never shrink.
            label.enableAutoSizing = natural > width;
            label.fontSizeMin = 11f;
            label.fontSizeMax = 13f;
            UiKit.Stretch(label.gameObject, leftInset, rightInset, 5f, 5f);
            // The press-feedback component, when present, re-reads the label's rest state after
            // the text and size change.
            button.GetComponent<PaintedButtonFeedback>()?.RefreshLabelRest();
            return width;
        }

        /// <summary>The glowing greydwarf eye, fetched once from its real item prefab so
        /// the reroll button's graphic is never a text symbol.</summary>
        private static Sprite EyeSprite()
        {
            // The sprite is cached in a static. A failed lookup stores null, so the next call
            // tries again.
            if (eyeSprite != null) { return eyeSprite; }
            var drop = ObjectDB.instance?.GetItemPrefab("GreydwarfEye")?.GetComponent<ItemDrop>();
            eyeSprite = drop != null ? drop.m_itemData.GetIcon() : null;
            return eyeSprite;
        }

        /// <summary>Places a task's reroll button at the right edge of its row; returns its width.</summary>
        private float LayoutCraftReroll(int slot, float y, float pad, float width)
        {
            // The pool only grows. Copying the count into index gives each button's callback its
            // own slot number, not the loop's final count.
            while (craftRerollButtons.Count <= slot)
            {
                int index = craftRerollButtons.Count;
                craftRerollButtons.Add(UiKit.Button(tooltip, "", Vector2.zero, Vector2.zero,
                    new Vector2(96f, 26f), () => RerollCraftTask(index), 12f, false));
            }
            var b = craftRerollButtons[slot];
            int price = CraftWorkRuntime.RerollPrice(Craft);
            // An unaffordable button stays visible but cannot be clicked, and its price turns red.
            bool afford = CraftWorkRuntime.CanAffordReroll(Craft);
            b.gameObject.SetActive(true);
            b.interactable = afford;
            // A zero or negative price shows "free" in the good colour. Otherwise the price is
            // gold when affordable and red when not.
            string cost = price <= 0
                ? "<color=#" + ColorUtility.ToHtmlStringRGB(RefinedUI.Good) + ">" + L.Id("ui.craft.reroll-free", "free") + "</color>"
                : "<color=#" + (afford ? ColorUtility.ToHtmlStringRGB(RefinedUI.Gold) : "d0503c") + ">" + price.ToString("N0") + "</color>";
            // Two buttons share a row, so each is capped at half of width minus an 8-unit gap. A
            // priced label keeps a right inset of CraftButtonHeight to leave room for the eye
            // sprite.
            float buttonWidth = CraftButtonLabel(b, L.Id("ui.craft.reroll", "New task") + " · " + cost,
                12f, 96f, (width - 8f) / 2f, price > 0 ? CraftButtonHeight : 16f);
            // The glowing greydwarf-eye sprite sits INSIDE the button at its right end
            // (no text symbol). Only shown when a price shows. Every size/pivot is set
            // each pass.
            Image rerollEye = b.transform.Find("RerollEye")?.GetComponent<Image>();
            if (rerollEye == null)
            {
                // The eye image is created once per button and found again by name on later
                // passes.
                rerollEye = UiKit.Image(b.transform, "RerollEye", EyeSprite(), Color.white);
                rerollEye.raycastTarget = false;
                rerollEye.preserveAspect = true;
            }
            // The eye stays hidden when the task is free or the prefab icon could not be loaded.
            rerollEye.gameObject.SetActive(price > 0 && rerollEye.sprite != null);
            RectTransform eyeRt = rerollEye.rectTransform;
            eyeRt.anchorMin = eyeRt.anchorMax = new Vector2(1f, 0.5f);
            eyeRt.pivot = new Vector2(1f, 0.5f);
            eyeRt.sizeDelta = new Vector2(20f, 20f);
            eyeRt.anchoredPosition = new Vector2(-8f, 0f);
            rerollEye.color = Color.white;
            // Right-aligned: the button's left edge is pad + width - buttonWidth, with the
            // top-left pivot and y growing downward.
            Place(b.transform as RectTransform, pad + width - buttonWidth, -y, buttonWidth, 26f, new Vector2(0f, 1f));
            return buttonWidth;
        }

        /// <summary>A follow checkbox with a flag, right-aligned the same way as a reroll button.</summary>
        private void LayoutCraftFollow(float y, float pad, float width)
        {
            // The follow button, its check box and its flag are built once and reused.
            if (craftFollowButton == null)
            {
                craftFollowButton = UiKit.Button(tooltip, "", Vector2.zero, Vector2.zero, new Vector2(140f, CraftButtonHeight), ToggleCraftFollow, 13f, false);
                craftFollowCheck = UiKit.Image(craftFollowButton.transform, "FollowCheck", UiKit.Ctl("selector-normal"), Color.white);
                craftFollowCheck.raycastTarget = false;
                // The check sits 12 to 28 units from the left and the flag at 34 to 42. The
                // label's 48-unit left inset below keeps text clear of both.
                Place(craftFollowCheck.rectTransform, 12f, -8f, 16f, 16f, new Vector2(0f, 1f));
                // A small flag drawn beside the label.
                Graphic pole = UiKit.Image(craftFollowButton.transform, "FlagPole", UiKit.White, TipTitleC);
                pole.raycastTarget = false;
                Place(pole.rectTransform, 34f, -9f, 1f, 14f, new Vector2(0f, 1f));
                Graphic pennant = UiKit.Image(craftFollowButton.transform, "Flag", UiKit.White, TipTitleC);
                pennant.raycastTarget = false;
                Place(pennant.rectTransform, 35f, -9f, 7f, 5f, new Vector2(0f, 1f));
            }
            craftFollowButton.gameObject.SetActive(true);
            // The label width is stored in craftFollowWidth, which LayoutCraftProgress uses to
            // narrow the status line beside the button.
            craftFollowWidth = CraftButtonLabel(craftFollowButton, L.Id("ui.craft.follow", "Follow"),
                48f, 140f, (width - 8f) / 2f, 16f);
            // The check sprite reflects whether the card's profession is currently followed.
            craftFollowCheck.sprite = UiKit.Ctl(Craft.Quests.Followed.Contains(ChunkProf(craftTipChunk)) ? "selector-selected" : "selector-normal");
            Place(craftFollowButton.transform as RectTransform, pad + width - craftFollowWidth, -y, craftFollowWidth, CraftButtonHeight, new Vector2(0f, 1f));
        }

        /// <summary>A pooled badge label, sized and measured to its text; returns the new bottom edge.</summary>
        private float CraftBadgeLine(int index, string text, float y, float pad, float width, Color color, float size = 18f)
        {
            // Labels are pooled by index and only created when a new index is needed, so each
            // layout pass must hand out indices from zero upward.
            while (craftBadgeLines.Count <= index)
            {
                var label = UiKit.Text(tooltip, "ProfessionDetail", "", size, color, TextAlignmentOptions.TopLeft, false);
                label.raycastTarget = false;
                craftBadgeLines.Add(label);
            }
            var t = craftBadgeLines[index];
            t.gameObject.SetActive(true);
            // The hover state is reset only when the text actually changes, so an unchanged line
            // keeps an open term hover.
            if ((t as TMPro.TMP_Text).text != text) { t.GetComponent<TermSense>()?.ResetHover(); }
            (t as TMPro.TMP_Text).text = text;
            (t as TMPro.TMP_Text).fontSize = S(size);
            (t as Graphic).color = color;
            // The height is measured at the given width, so wrapped text pushes later lines down.
            float h = (t as TMPro.TMP_Text).GetPreferredValues(text, width, 0f).y;
            Place(t.rectTransform, pad, -y, width, h, new Vector2(0f, 1f));
            // Text carrying a link tag gets term hovering. Any other line turns off the underline
            // and stops catching the pointer.
            if (text.Contains("<link="))
            {
                // A badge quoting a deed/word is hoverable the same way prose is.
                TermSense.Attach(t, this).Underline(false);
            }
            else
            {
                t.GetComponent<TermSense>()?.Underline(false);
                (t as Graphic).raycastTarget = false;      // plain text passes clicks through
            }
            // Returns the bottom edge, which callers use as the next line's top.
            return y + h;
        }

        /// <summary>
        /// Lays out the profession task section starting at y and returns the y below it.
        /// </summary>
        private float LayoutCraftProgress(float y, float pad, float width)
        {
            bool craftProfession = false;
            // Purge destroyed UI objects from the pools before any of them is touched.
            craftRerollButtons.RemoveAll(x => x == null); craftSlotTracks.RemoveAll(x => x == null); craftSlotFills.RemoveAll(x => x == null); craftProgressTicks.RemoveAll(x => x == null); craftProgressLabels.RemoveAll(x => x == null); craftBadgeLines.RemoveAll(x => x == null);
            // Every pooled control is hidden up front; the passes below show again only the ones
            // they use.
            if (craftFollowButton != null) craftFollowButton.gameObject.SetActive(false);
            foreach (var b in craftRerollButtons) b.gameObject.SetActive(false);
            foreach (var track in craftSlotTracks) { track.gameObject.SetActive(false); }
            if (craftProgressTrack != null) { craftProgressTrack.gameObject.SetActive(false); }
            if (craftQuestRule != null) { craftQuestRule.gameObject.SetActive(false); }
            foreach (var tick in craftProgressTicks) tick.gameObject.SetActive(false);
            foreach (var text in craftProgressLabels) { text.gameObject.SetActive(false); }
            foreach (var badge in craftBadgeLines) { badge.gameObject.SetActive(false); }
            if (!craftProfession)
            { return y; }
            CraftProgressionModel.TryArea(craftTipChunk.Id, out var areaEntry);
            var structuredProfession = areaEntry.Profession;
            // Without an environment manager the day is 0 for the done-today count.
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            int badgeLine = 0;
            if (craftQuestRule == null)
            {
                craftQuestRule = UiKit.Image(tooltip, "ProfessionTaskDivider", UiKit.White, TipRuleC);
                craftQuestRule.raycastTarget = false;
            }
            craftQuestRule.gameObject.SetActive(true);
            Place(craftQuestRule.rectTransform, pad, -y, width, S(1f), new Vector2(0f, 1f));
            // The divider is one scaled unit high and the follow row starts 10 scaled units below
            // it.
            y += S(10f);
            LayoutCraftFollow(y, pad, width);
            string status = string.Format(L.Id("ui.craft.badge.tasks-today", "Tasks · {0} of {1} done today · +1 craft point each"), Craft.Quests.DoneOn(day), 2);
            // The status line is narrowed by the follow button width plus 12 so it never runs
            // under the button.
            float statusBottom = CraftBadgeLine(badgeLine++, status, y + 6f, pad, width - craftFollowWidth - 12f, TipDimC, 19f);
            // The row ends at whichever is lower, the wrapped status text or the follow button.
            y = Mathf.Max(statusBottom, y + CraftButtonHeight) + S(8f);
            craftSlotKeys.Clear();
            // Tasks are shown in Serial order, and craftSlotKeys is rebuilt in the same order so
            // reroll slots match the rows.
            var displayed = Craft.Quests.Tasks.OrderBy(kv => kv.Value.Serial).ToList();
            // A profession card shows two tasks at once; another is issued when fewer are active.
            if (displayed.Count < 2)
            {
                // Issuing can change the task list, so it is read again afterwards.
                CraftWorkRuntime.IssueNow(Craft, structuredProfession);
                displayed = Craft.Quests.Tasks.OrderBy(kv => kv.Value.Serial).ToList();
            }
            if (displayed.Count == 0)
            { y = CraftBadgeLine(badgeLine++, L.Id("ui.craft.badge.no-task", "No task available right now."), y, pad, width, TipDimC, 19f) + S(8f); }
            // taskIndent is the check size plus a 10-unit gap, giving task text a column of its
            // own.
            float taskMark = S(26f), taskIndent = taskMark + S(10f);
            for (int k = 0; k < displayed.Count; k++)
            {
                var task = displayed[k].Value;
                // A task with no catalog spec is skipped and takes no slot, so slots stay dense.
                if (!CraftTaskCatalog.All.TryGetValue(task.Task, out var spec))
                { continue; }
                int slot = craftSlotKeys.Count;
                craftSlotKeys.Add(displayed[k].Key);
                bool done = task.Finished;
                // Finished tasks get no reroll button, so their text uses the full width. The 8
                // extra units are the gap before the button.
                float rerollWidth = done ? 0f : LayoutCraftReroll(slot, y, pad, width) + S(8f);
                while (craftSlotTracks.Count <= slot)
                {
                    Image marker = UiKit.Image(tooltip, "TaskCheck", UiKit.Ctl("selector-normal"), Color.white);
                    marker.raycastTarget = false;
                    craftSlotTracks.Add(marker);
                    craftSlotFills.Add(marker);
                }
                Image mark = craftSlotTracks[slot];
                mark.gameObject.SetActive(true);
                mark.sprite = UiKit.Ctl(done ? "selector-selected" : "selector-normal");
                Place(mark.rectTransform, pad, -y - S(2f), taskMark, taskMark, new Vector2(0f, 1f));
                string area = CraftQuestJournal.ProfessionOf(displayed[k].Key);
                // An unknown profession falls back to its raw id for the prefix.
                string prefixUnit = L.Id("craft.prof." + area, ProfNames.TryGetValue(area, out var pu) ? pu : area);
                string taskText = "<color=#a6a18a>" + prefixUnit + ":</color> " + CraftQuestComposer.Text(spec, task, false);
                float taskBottom = CraftBadgeLine(badgeLine++, taskText, y, pad + taskIndent, width - taskIndent - rerollWidth, done ? TipDimC : TipTextC, 21f);
                string unit = CraftQuestComposer.Unit(spec, task.Count);
                // Progress reads "Done" for finished tasks, then the waiting note when the daily
                // limit holds progress back, then a count such as "12 / 30" plus the unit.
                string progress = done ? L.Id("ui.craft.badge.task-done", "Done")
                    : CraftQuestJournal.Waiting(task) ? L.Id("ui.craft.badge.task-waiting", "Done - counts tomorrow (daily limit)")
                    : string.Format(L.Id("ui.craft.badge.task-count", "{0:N0} / {1:N0} {2}"), task.Done, task.Count, unit);
                float progressBottom = CraftBadgeLine(badgeLine++, progress, taskBottom + S(2f), pad + taskIndent, width - taskIndent - rerollWidth, done ? RefinedUI.Good : TipDimC, BadgeStep);
                // A row is at least as tall as its check (finished) or the 26-unit reroll button,
                // plus 10 units spacing.
                y = Mathf.Max(progressBottom, y + (done ? taskMark : 26f)) + S(10f);
            }
            // The reroll pricing rule is shown only while some task can still be rerolled.
            if (displayed.Any(kv => !kv.Value.Finished))
            { y = CraftBadgeLine(badgeLine++, L.Id("ui.craft.reroll-rule", "The first new task each day is free, then 1, 2, 4… greydwarf eyes - each one twice the last."), y, pad, width, TipDimC, 15f) + S(6f); }
            return y;
        }

        private void CraftTookNode(CraftTree.CNode n)
        {
            // The node is recorded as taken before strokes and state refresh run, since they may
            // read craftTaken.
            craftTaken.Add(n.Id);
            // A sketched node taken in the default path mode opens the ground around it once.
            if (CraftPathMode == 0 && Sketched(n) && !craftCorridors.ContainsKey(n.Id))
            { craftCorridors[n.Id] = OpenAround(n); }
            CraftStrokes(n, true);
            RefreshCraftState();
        }

        // A profession term key: "craft-" plus the legacy name, lower-cased, with
        // every non-alphanumeric character replaced by '-'.
        private static string CraftTermKey(string name)
        {
            StringBuilder b = new StringBuilder("craft-");
            string key = (CraftMasteries.LegacyName(name) ?? "").ToLowerInvariant();
            for (int i = 0; i < key.Length; i++)
            {
                char ch = key[i];
                // Letters and digits are kept in any script; each other character, spaces
                // included, becomes one '-'.
                b.Append(char.IsLetterOrDigit(ch) ? ch : '-');
            }
            return b.ToString();
        }

        private void RestyleCraft(string id)
        {
            // Unknown ids are ignored.
            if (craftViews.TryGetValue(id, out var v))
                RestyleCraft(v, true);
        }

        /// <summary>Pins the shared profession detail card to its badge.</summary>
        /// <remarks>
        /// A click holds the card where it landed until the next click (tipSticky),
        /// even with Alt up.
        /// </remarks>
        private void CraftPinChunk(CraftTree.Chunk chunk)
        {
            // Both flags are cleared first so that CraftTipShow passes its frozen-card guard and
            // places the card at the pointer before it is pinned.
            tipSticky = false;
            tipPinned = false;
            CraftTipShow(null, chunk, (Vector2)Input.mousePosition);
            tipPinned = true;
            tipSticky = true;
            TintTip();
        }

        internal void CraftTipHide()
        {
            // A click-pinned card waits for its next click; hover callbacks are ignored.
            if (!craftSharedTip || tipSticky) { return; }
            // Holding Alt over a visible card pins it instead of hiding it.
            if (AltHeld && tooltip.gameObject.activeSelf) { tipPinned = true; return; }
            HideTooltip();
        }

        private void TrackCraftPointer()
        {
            // Runs every frame but does nothing until the fog and craft root exist.
            if (craftFog == null || craftRoot == null) { return; }
            bool animating = craftFog.Animating;
            // The state is refreshed once when a fog animation finishes, caught by comparing with
            // last frame's flag.
            if (craftFogWasAnimating && !animating) { RefreshCraftState(); }
            craftFogWasAnimating = animating;
            Vector3 mouse = Input.mousePosition;
            // Raycasting and sketch lookups run only when the pointer moved. The fog hover at the
            // end still runs every call.
            if (mouse != craftLastMouse)
            {
                craftLastMouse = mouse;
                int piece = -1;
                EventSystem eventData = EventSystem.current;
                // The board only reacts when the pointer is not over the card and the
                // topmost hit is the viewport or something inside the craft root.
                bool inspectorFree = !CraftPointerOverTooltip();
                if (eventData != null)
                {
                    craftHits.Clear();
                    // The pointer data and hit list are reused across frames to avoid allocation.
                    if (craftPointer == null) { craftPointer = new PointerEventData(eventData); }
                    craftPointer.position = mouse;
                    eventData.RaycastAll(craftPointer, craftHits);
                    if (craftHits.Count > 0)
                    {
                        var under = craftHits[0].gameObject.transform;
                        // Only the topmost hit counts, and it must be the viewport itself or
                        // something under the craft root.
                        inspectorFree = inspectorFree && (under == viewportRect || under.IsChildOf(craftRoot));
                    }
                }
                CraftTree.CNode skHover = null;
                if (inspectorFree && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                        craftRoot, mouse, null, out Vector2 craftLocal))
                {
                    piece = craftFog.PieceAt(craftLocal);
                    // The sketch hover is checked only when nothing was hit, or when the top hit
                    // is neither a craft hover target nor a node view, so real nodes take
                    // precedence.
                    if (craftHits.Count == 0 || craftHits[0].gameObject.GetComponentInParent<CraftHover>() == null
                        && craftHits[0].gameObject.GetComponentInParent<NodeView>() == null)
                    { skHover = CraftSketchAt(craftLocal); }
                }
                craftPointerPiece = piece;
                // A sketch node that is neither available nor taken shows no card.
                if (skHover != null && !CraftAvailable(skHover) && !craftTaken.Contains(skHover.Id))
                { skHover = null; }
                if (skHover != craftSketchTip)    // the shared tooltip owns this, so
                {                                  // only ever (re)write it on change
                    if (skHover != null) { Node en = CraftNodeOf(skHover.Id); if (en != null) { ShowTooltip(en); } }
                    else if (craftSketchTip != null) { HideTooltipIfFree(); }
                    craftSketchTip = skHover;
                }
            }
            // A hovered area badge overrides the piece under the pointer, so the badge's area
            // lights up even when the pointer is elsewhere.
            craftFog.Hover(craftBadgeHover >= 0 ? craftBadgeHover : craftPointerPiece);
        }

        /// <summary>True when the current fog style index lies inside the known style ids.</summary>
        private static bool CurrentStyleValid()
        { return CraftFog.CurrentStyle >= 0 && CraftFog.CurrentStyle < CraftFog.StyleIds.Length; }
    }
}
