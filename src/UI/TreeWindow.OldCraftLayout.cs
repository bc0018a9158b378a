/*
 * Builds and positions the craft-task part of a shared tooltip, and also handles pointer tracking,
 * frame statistics and the points plaque of the craft board. The tooltip layout works top-down on
 * a running y offset, where larger y means further down. LayoutCraftProgress first hides every
 * pooled element. It then places a divider, the follow button, a header and one row per task, and
 * each helper returns the next y or a width the caller subtracts. Buttons, check images and text
 * lines sit in lists that grow on demand and are reused by index on later layouts.
 * TrackCraftPointer resolves what the mouse is over only when the mouse has moved, but pushes the
 * hovered piece to the fog on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        /// <summary>
        /// Gets or creates the reroll button for a task slot, prices it and places it right-aligned
        /// on row y. It returns the button's width so the caller can narrow the task text beside
        /// it. The pool grows until it has an entry at index slot.
        /// </summary>
        private float LayoutCraftReroll(int slot, float y, float pad, float width)
        {
            while (craftRerollButtons.Count <= slot)
            {
                // A fresh copy of Count is taken on each pass, so each lambda keeps its own slot.
                // With one button pooled and slot 2 requested, two buttons are made, bound to
                // slots 1 and 2.
                int index = craftRerollButtons.Count;
                craftRerollButtons.Add(UiKit.Button(tooltip, "", Vector2.zero, Vector2.zero,
                    new Vector2(96f, 26f), () => RerollCraftTask(index), 12f));
            }
            Button reroll = craftRerollButtons[slot];
            int price = CraftWorkRuntime.RerollPrice(Craft);
            // Affordability decides both whether the button can be clicked and which colour the
            // price takes.
            bool canDecline = CraftWorkRuntime.CanAffordReroll(Craft);
            reroll.gameObject.SetActive(true);
            reroll.interactable = canDecline;
            // A price of zero or less shows the free label in the Good colour. A positive price is
            // formatted with N0 (1200 becomes "1,200") and shown in gold when affordable, or in a
            // fixed colour otherwise.
            string priceText = price <= 0
                ? "<color=#" + ColorUtility.ToHtmlStringRGB(RefinedUI.Good) + ">"
                    + L.Id("ui.craft.reroll-free", "free") + "</color>"
                : "<color=#" + (canDecline
                    ? ColorUtility.ToHtmlStringRGB(RefinedUI.Gold) : "d0503c")
                    + ">" + price.ToString("N0") + "</color>";
            float width2 = CraftButtonLabel(reroll,
                L.Id("ui.craft.reroll", "New task") + " · " + priceText, 12f, 96f,
                (width - 8f) / 2f, price > 0 ? CraftButtonHeight : 16f);
            // The Greydwarf Eye marks the price: a small eye on the button itself,
            // shown only when the reroll costs something.
            Image eye = reroll.transform.Find("RerollEye")?.GetComponent<Image>();
            // The eye is looked up by name and created only on the first layout, so repeated
            // layouts reuse one image per button.
            if (eye == null)
            {
                eye = UiKit.Image(reroll.transform, "RerollEye",
                    EyeSprite(), Color.white, Image.Type.Simple);
                eye.raycastTarget = false;
                eye.preserveAspect = true;
            }
            // The eye also stays hidden when EyeSprite supplied no sprite.
            eye.gameObject.SetActive(price > 0 && eye.sprite != null);
            RectTransform er = eye.rectTransform;
            er.anchorMin = er.anchorMax = new Vector2(1f, 0.5f);
            er.pivot = new Vector2(1f, 0.5f);
            er.sizeDelta = new Vector2(20f, 20f);
            er.anchoredPosition = new Vector2(-8f, 0f);
            eye.color = Color.white;
            // The button's right edge sits at pad + width. For example, with pad 10, width 300 and
            // width2 100, it starts at x 210 and ends at 310.
            Place((RectTransform)reroll.transform, pad + width - width2, -y, width2, 26f,
                new Vector2(0f, 1f));
            return width2;
        }

        /// <summary>
        /// Creates the follow button once, with its check box, pole and flag drawn as plain images,
        /// then relabels it, updates the check and places it right-aligned at y. The width it
        /// stores in craftFollowWidth is read by LayoutCraftProgress to narrow the header text
        /// beside it.
        /// </summary>
        private void LayoutCraftFollow(float y, float pad, float width)
        {
            if (craftFollowButton == null)
            {
                craftFollowButton = UiKit.Button(tooltip, "", Vector2.zero, Vector2.zero,
                    new Vector2(140f, CraftButtonHeight), ToggleCraftFollow, 13f);
                craftFollowCheck = UiKit.Image(craftFollowButton.transform, "FollowCheck",
                    UiKit.Ctl("selector-normal"), Color.white, Image.Type.Simple);
                craftFollowCheck.raycastTarget = false;
                Place(craftFollowCheck.rectTransform, 12f, -8f, 16f, 16f, new Vector2(0f, 1f));
                Image pole = UiKit.Image(craftFollowButton.transform, "FlagPole",
                    UiKit.White, TipTitleC, Image.Type.Simple);
                pole.raycastTarget = false;
                Place(pole.rectTransform, 34f, -9f, 1f, 14f, new Vector2(0f, 1f));
                Image flag = UiKit.Image(craftFollowButton.transform, "Flag",
                    UiKit.White, TipTitleC, Image.Type.Simple);
                flag.raycastTarget = false;
                Place(flag.rectTransform, 35f, -9f, 7f, 5f, new Vector2(0f, 1f));
            }
            craftFollowButton.gameObject.SetActive(true);
            // The width comes from the localized label, so a longer translation widens the button
            // and shrinks the header space.
            craftFollowWidth = CraftButtonLabel(craftFollowButton,
                L.Id("ui.craft.follow", "Follow"), 48f, 140f, (width - 8f) / 2f, 16f);
            // The check shows whether this chunk's profession is followed.
            craftFollowCheck.sprite = UiKit.Ctl(
                Craft.Quests.Followed.Contains(ChunkProf(craftTipChunk))
                    ? "selector-selected" : "selector-normal");
            Place((RectTransform)craftFollowButton.transform, pad + width - craftFollowWidth, -y,
                craftFollowWidth, CraftButtonHeight, new Vector2(0f, 1f));
        }

        /// <summary>
        /// Writes text into the pooled line at index, places it at (pad, y) with the given width,
        /// and returns the line's bottom y. The pool grows until that index exists, so callers can
        /// count indexes upward from zero across one layout.
        /// </summary>
        private float CraftBadgeLine(int index, string text, float y, float pad, float width,
            Color color, float size = 18f)
        {
            while (craftBadgeLines.Count <= index)
            {
                var line = UiKit.Text(tooltip, "ProfessionDetail", "", size, color,
                    TextAlignmentOptions.TopLeft, false);
                line.raycastTarget = false;
                craftBadgeLines.Add(line);
            }
            TextMeshProUGUI label = craftBadgeLines[index];
            label.gameObject.SetActive(true);
            // Hover state is reset only when the text actually changes, so hovering an unchanged
            // line survives a relayout.
            if (label.text != text) label.GetComponent<TermSense>()?.ResetHover();
            label.text = text;
            // The scaled font size is set before measuring, so the height below matches what is
            // drawn.
            label.fontSize = S(size);
            label.color = color;
            // The height is measured at the given width, so text that wraps yields a taller line
            // and pushes later rows down.
            float h = label.GetPreferredValues(text, width, 0f).y;
            Place(label.rectTransform, pad, -y, width, h, new Vector2(0f, 1f));
            // Lines with links get term hovering and underlines; plain lines let
            // the pointer pass through.
            if (text.Contains("<link="))
                TermSense.Attach(label, this).Underline();
            else
            {
                // A pooled line that once held links keeps its TermSense component but stops
                // catching the pointer.
                label.GetComponent<TermSense>()?.Underline();
                label.raycastTarget = false;
            }
            return y + h;
        }

        /// <summary>
        /// Hides all task widgets, then rebuilds the task section from y and returns the y below
        /// it. Past the early return, it places the divider, follow button and daily header, issues
        /// a task when fewer than two exist, and then lays out one row per task: check box,
        /// heading, progress line and an optional reroll button. It closes with the reroll cost
        /// rule.
        /// </summary>
        private float LayoutCraftProgress(float y, float pad, float width)
        {
            bool any = false;
                // Destroyed Unity objects compare equal to null, so purging them keeps each pool
                // indexable by position without touching dead objects.
                craftRerollButtons.RemoveAll(x => x == null);
                craftSlotTracks.RemoveAll(x => x == null); craftSlotFills.RemoveAll(x => x == null);
                craftProgressTicks.RemoveAll(x => x == null); craftProgressLabels.RemoveAll(x => x == null);
                craftBadgeLines.RemoveAll(x => x == null);

            if (craftFollowButton != null) craftFollowButton.gameObject.SetActive(false);

            // Every pooled widget is hidden first. Widgets the current layout needs are switched
            // back on one by one, and leftovers from a longer earlier layout stay hidden.
            foreach (Button b in craftRerollButtons) b.gameObject.SetActive(false);
            foreach (Image b in craftSlotTracks) b.gameObject.SetActive(false);
            if (craftProgressTrack != null) craftProgressTrack.gameObject.SetActive(false);
            if (craftQuestRule != null) craftQuestRule.gameObject.SetActive(false);
            foreach (Image b in craftProgressTicks) b.gameObject.SetActive(false);
            foreach (TextMeshProUGUI b in craftProgressLabels) b.gameObject.SetActive(false);
            foreach (TextMeshProUGUI b in craftBadgeLines) b.gameObject.SetActive(false);
            if (!any) return y;

            CraftProgressionModel.TryArea(craftTipChunk.Id, out CraftProgressionModel.Area area);
            string antlerProf = area.Profession;
            // Day 0 is used when no environment manager exists.
            int antlerDay = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            int badgeIndex = 0;
            if (craftQuestRule == null)
            {
                craftQuestRule = UiKit.Image(tooltip, "ProfessionTaskDivider",
                UiKit.White,
                TipRuleC, Image.Type.Simple);
                craftQuestRule.raycastTarget = false;
            }
            craftQuestRule.gameObject.SetActive(true);
            Place(craftQuestRule.rectTransform, pad, -y, width, S(1f), new Vector2(0f, 1f));
            y += S(10f);
            // The follow button shares the row with the header that starts just below the divider.
            LayoutCraftFollow(y, pad, width);
            string antlerHead = string.Format(L.Id("ui.craft.badge.tasks-today",
                "Tasks · {0} of {1} done today · +1 craft point each"), Craft.Quests.DoneOn(antlerDay), 2);
            // The row ends at whichever is lower, the header text or the follow button. For
            // example, with y 100, a header ending at 130 and 100 + CraftButtonHeight at 134, the
            // next y is 134 plus S(8).
            y = Mathf.Max(CraftBadgeLine(badgeIndex++, antlerHead,
                y + 6f, pad, width - craftFollowWidth - 12f, TipDimC, 19f),
                y + CraftButtonHeight) + S(8f);

            // Tasks in the order they were issued; with fewer than two, one more is
            // issued for this chunk's profession.
            craftSlotKeys.Clear();
            // Ordering by Serial keeps the rows in issue order regardless of dictionary order.
            var antlers = Craft.Quests.Tasks.OrderBy(kv => kv.Value.Serial).ToList();
            if (antlers.Count < 2)
            {
                // The list is rebuilt after issuing, because the issue call changes
                // Craft.Quests.Tasks.
                CraftWorkRuntime.IssueNow(Craft, antlerProf);
                antlers = Craft.Quests.Tasks.OrderBy(kv => kv.Value.Serial).ToList();
            }
            // This can happen when issuing added nothing.
            if (antlers.Count == 0)
            {
                y = CraftBadgeLine(badgeIndex++, L.Id("ui.craft.badge.no-task", "No task available right now."),
                    y, pad, width, TipDimC, 19f) + S(8f);
            }

            float iconSize = S(26f);
            float checkoff = iconSize + S(10f);
            for (int slot = 0; slot < antlers.Count; slot++)
            {
                CraftQuestJournal.Active q = antlers[slot].Value;
                // Tasks whose spec is missing from the catalog are skipped without using a pool
                // slot. Because track is taken from craftSlotKeys.Count, the pools stay
                // contiguous: if the second of three tasks is skipped, the third uses track 1.
                if (!CraftTaskCatalog.All.TryGetValue(q.Task, out CraftTaskSpec a)) continue;
                int track = craftSlotKeys.Count; craftSlotKeys.Add(antlers[slot].Key);
                var fin = q.Finished;

                float buttonWidth = 0f;
                // Finished tasks get no reroll button, so their text spans to the right edge.
                if (!fin)
                {
                    buttonWidth = LayoutCraftReroll(track, y, pad, width)
                        + S(8f);
                }
                while (craftSlotTracks.Count <= track)
                {
                    var b = UiKit.Image(tooltip, "TaskCheck", UiKit.Ctl("selector-normal"),
                        Color.white, Image.Type.Simple);
                    b.raycastTarget = false;
                    craftSlotTracks.Add(b);
                    craftSlotFills.Add(b);
                }
                Image box = craftSlotTracks[track];
                box.gameObject.SetActive(true);
                // The same image shows an empty or ticked selector depending on whether the task
                // is finished.
                box.sprite = UiKit.Ctl(fin ? "selector-selected" : "selector-normal");
                Place(box.rectTransform, pad, -y - S(2f), iconSize, iconSize, new Vector2(0f, 1f));

                // The profession label falls back from the localized key to ProfNames to the raw
                // profession id.
                string prof = CraftQuestJournal.ProfessionOf(antlers[slot].Key);
                string heading = "<color=#a6a18a>" + L.Id("craft.prof." + prof,
                    ProfNames.TryGetValue(prof, out string hn) ? hn : prof)
                    + ":</color> " + CraftQuestComposer.Text(a, q, false);
                float headingBottom = CraftBadgeLine(badgeIndex++, heading, y,
                    pad + checkoff, width - checkoff - buttonWidth, fin ? TipDimC : TipTextC, 21f);
                string unit = CraftQuestComposer.Unit(a, q.Count);
                // Progress reads "Done" when finished, the daily-limit notice when the journal
                // says the task is waiting, and otherwise a count such as "3 / 10" plus the unit.
                string progress = fin ? L.Id("ui.craft.badge.task-done", "Done")
                    : CraftQuestJournal.Waiting(q)
                    ? L.Id("ui.craft.badge.task-waiting", "Done - counts tomorrow (daily limit)")
                    : string.Format(L.Id("ui.craft.badge.task-count", "{0:N0} / {1:N0} {2}"),
                    q.Done, q.Count, unit);
                // A finished row is at least the icon tall, and an open row at least 26 units
                // tall, so the check box and reroll button never overlap the next row.
                y = Mathf.Max(CraftBadgeLine(badgeIndex++, progress, headingBottom + S(2f),
                    pad + checkoff, width - checkoff - buttonWidth, fin ? RefinedUI.Good : TipDimC,
                    BadgeStep),
                    y + (fin ? iconSize : 26f)) + S(10f);
            }

            // While a task is open, explain what a new task costs.
            if (antlers.Any(kv => !kv.Value.Finished))
            {
                // The rule line uses the full width because no button sits beside it.
                y = CraftBadgeLine(badgeIndex++, L.Id("ui.craft.reroll-rule",
                    "The first new task each day is free, then 1, 2, 4… greydwarf eyes - each one twice the last."),
                    y, pad, width, TipDimC, 15f) + S(6f);
            }

            return y;
        }

        // ── Activity: fewer rebuilds, better readout ─────────────────────
        private void CraftTookNode(CraftTree.CNode n)
        {
            // The node is recorded as taken before strokes and state refresh, so both already see
            // it as taken.
            craftTaken.Add(n.Id);
            // In the sketch route a taken node opens its surroundings once.
            if (CraftPathMode == 0 && Sketched(n) && !craftCorridors.ContainsKey(n.Id))
                craftCorridors[n.Id] = OpenAround(n);
            CraftStrokes(n, true);
            RefreshCraftState();
        }

        /// <summary>A name as a term key: lower-cased, anything else dashed, so
        /// "Lumberjaw (Quick)" becomes craft-lumberjaw--quick-. Stable across
        /// languages, since the key is what a translation is written against.</summary>
        private static string CraftTermKey(string name)
        {
            // A null legacy name yields just "craft-". char.IsLetterOrDigit accepts any Unicode
            // letter, so non-Latin letters are kept rather than dashed.
            var sb = new System.Text.StringBuilder("craft-");
            // The English key is locale-independent; the display name is not.
            string key = (CraftMasteries.LegacyName(name) ?? "").ToLowerInvariant();
            foreach (char ch in key)
                sb.Append(char.IsLetterOrDigit(ch) ? ch : '-');
            return sb.ToString();
        }

        /// <summary>Redraws one node's look by its id.</summary>
        private void RestyleCraft(string id)
        {
            // Ids without a view are ignored.
            if (craftViews.TryGetValue(id, out CraftNodeView v)) RestyleCraft(v, true);
        }

        /// <summary>Pins a tooltip the way a click does, for links inside one:
        /// nothing may dismiss it until both the pointer has left and Alt is let go.</summary>
        private void CraftPinChunk(CraftTree.Chunk chunk)
        {
            // The flags are cleared before the show call and set only after it, so the show call
            // sees an unpinned tip and the tip is held from then on.
            tipSticky = false;
            tipPinned = false;
            CraftTipShow(null, chunk, Input.mousePosition);
            tipPinned = true;
            tipSticky = true;
            TintTip();
        }

        internal void CraftTipHide()
        {
            // Only the shared tip is hidden here, and a sticky tip is never hidden by this call.
            if (!craftSharedTip || tipSticky) return;
            // While Alt is held the tip stays, pinned, instead of hiding.
            if (AltHeld && tooltip.gameObject.activeSelf) { tipPinned = true; return; }
            HideTooltip();
        }

        private void TrackCraftPointer()
        {
            // Nothing is tracked until both the fog and the board root exist.
            if (craftFog == null || craftRoot == null) return;
            bool animating = craftFog.Animating;
            // This watches for the moment the fog animation stops and refreshes the craft state
            // exactly once at that point.
            if (craftFogWasAnimating && !animating) RefreshCraftState();
            craftFogWasAnimating = animating;

            Vector3 m = Input.mousePosition;
            // Raycasting and sketch lookup run only when the mouse has moved since the last call.
            if (m != craftLastMouse)
            {
                craftLastMouse = m;
                int piece = -1;
                EventSystem es = EventSystem.current;
                bool live = !CraftPointerOverTooltip();
                if (es != null)
                {
                    craftHits.Clear();
                    if (craftPointer == null) craftPointer = new PointerEventData(es);
                    craftPointer.position = m;
                    es.RaycastAll(craftPointer, craftHits);
                    if (craftHits.Count > 0)
                    {
                        var top = craftHits[0].gameObject.transform;
                        // The pointer counts as on the board only when it is off the tooltip and
                        // the topmost hit is the viewport itself or something under the board
                        // root.
                        live = live && (top == viewportRect.transform || top.IsChildOf(craftRoot));
                    }
                }
                CraftTree.CNode sketchHit = null;
                // A null camera is passed, which fits a screen-space overlay canvas.
                if (live && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    craftRoot, m, null, out Vector2 p))
                {
                    // A sketch is looked up only where no hover target or node view is on top, so
                    // real node widgets take precedence.
                    piece = craftFog.PieceAt(p);
                    // Hover is measured in board coordinates, so a node's sketch is
                    // found even where no UI element covers it.
                    if (craftHits.Count == 0
                        || craftHits[0].gameObject.GetComponentInParent<CraftHover>() == null
                        && craftHits[0].gameObject.GetComponentInParent<NodeView>() == null)
                        sketchHit = CraftSketchAt(p);
                }
                craftPointerPiece = piece;

                // Sketches of nodes that are neither available nor taken show no tooltip.
                if (sketchHit != null && !CraftAvailable(sketchHit) && !craftTaken.Contains(sketchHit.Id))
                    sketchHit = null;
                // The tooltip is shown or hidden only when the hovered sketch changes, not on
                // every mouse move.
                if (sketchHit != craftSketchTip)
                {
                    if (sketchHit != null)
                    {
                        Node zn = CraftNodeOf(sketchHit.Id);
                        if (zn != null) ShowTooltip(zn);
                    }
                    else if (craftSketchTip != null) HideTooltipIfFree();
                    craftSketchTip = sketchHit;
                }
            }
            // A hovered badge takes priority over the pointer's piece. This runs on every call,
            // even when the mouse is still.
            craftFog.Hover(craftBadgeHover >= 0 ? craftBadgeHover : craftPointerPiece);
        }

        /// <summary>Whether the current fog style index points into the style list.</summary>
        private static bool CurrentStyleValid()
            => CraftFog.CurrentStyle >= 0
            && CraftFog.CurrentStyle < CraftFog.StyleIds.Length;

        /// <summary>
        /// Accumulates frame count, total time, worst frame and zoom frames, then every five
        /// seconds of unscaled time writes one developer log line and resets the counters.
        /// </summary>
        private void CraftFrameStats()
        {
            float dt = Time.unscaledDeltaTime;
            craftFrames++; craftFrameSum += dt;
            if (dt > craftFrameWorst) craftFrameWorst = dt;
            if (zooming) craftZoomFrames++;
            if (Time.unscaledTime - craftFrameSince >= 5f)
            {
                // The style check guards the StyleIds index used at the end of the message. The
                // line reports the window length, frame count, average and worst frame in
                // milliseconds, any running unfold, zoom frames and the style id.
                if (craftFrames > 0 && CurrentStyleValid()) CraftFog.DevLog(
                    $"[CraftTree] кадры за {Time.unscaledTime - craftFrameSince:0} с: {craftFrames}, " +
                    $"в среднем {craftFrameSum / craftFrames * 1000f:0.0} мс, " +
                    $"худший {craftFrameWorst * 1000f:0.0} мс" +
                    (craftFog != null && craftFog.Animating ? ", шло раскрытие" : "") +
                    (craftZoomFrames > 0 ? $", кадров с зумом {craftZoomFrames}" : "") +
                    $", стиль {CraftFog.StyleIds[CraftFog.CurrentStyle]}");
                craftFrameSince = Time.unscaledTime; craftFrames = 0; craftFrameSum = 0f; craftFrameWorst = 0f;
                craftZoomFrames = 0;
            }
        }

        /// <summary>
        /// Rebuilds the points plaque from scratch: the previous one is dropped first, so calling
        /// this again does not stack plaques. It also builds the hidden help sheet that the
        /// plaque's info icon opens.
        /// </summary>
        private void BuildCraftPlaque()
        {
            if (craftRoot == null) return;
            DropCraftPlaque();
            craftPlaque = PointsFrame(craftRoot, "CraftPlaque",
                Pq(PlaqueDesignW), Pq(PlaqueDesignH), 0.6f);
            craftPlaque.anchorMin = craftPlaque.anchorMax = new Vector2(0.5f, 0.5f);
            craftPlaque.pivot = new Vector2(0.5f, 0.5f);
            // The plaque is centred on the board root and shifted 230 units down.
            craftPlaque.anchoredPosition = new Vector2(0f, -230f);
            craftPlaqueBig = PtsText(craftPlaque, "Big", 26f, 50f, 110f, CraftButtonHeight,
                PtsBig, 0.6f, bold: true, align: TextAlignmentOptions.TopLeft);
            craftPlaqueOf = PtsText(craftPlaque, "Of", 26f, 50f, 110f, 24f,
                PtsOf, 0.6f, false, align: TextAlignmentOptions.TopLeft);
            // The plaque carries no legend of its own; hovering the (i) icon opens
            // the points sheet.
            Image pIcon = UiKit.Image(craftPlaque, "Info",
                UiKit.Pts("help-info-icon", 0.6f), Color.white);
            UiKit.Rect(pIcon.gameObject, new Vector2(0f, 1f),
                new Vector2(Pq(194f), -Pq(20f)), new Vector2(Pq(36f), Pq(36f)),
                new Vector2(0f, 1f));
            // Raycasts are enabled on this image so the hover component receives enter and exit
            // events.
            pIcon.raycastTarget = true;
            var pHover = pIcon.gameObject.AddComponent<HoverShow>();
            pHover.Enter = ShowCraftPointsInfo;
            // Leaving the icon only hides the sheet, and the sheet stays built for the next hover.
            pHover.Exit = () => { if (craftPointsInfo != null) craftPointsInfo.gameObject.SetActive(false); };
            craftPlaque.SetAsLastSibling();

            // The sheet lists the sources of craft points, one card each.
            craftPointsInfo = RefinedUI.Window(root.transform, "CraftPointsInfo",
                Hp(620f), Hp(476f), out _,
                L.Id("ui.craft.where-points-come-from", "Where craft points come from"));
            // The sheet is anchored and pivoted at its bottom-left corner.
            craftPointsInfo.anchorMin = craftPointsInfo.anchorMax = new Vector2(0f, 0f);
            craftPointsInfo.pivot = new Vector2(0f, 0f);
            craftHelpRows.Clear();
            string[] kinds = { "craft-levels", "craft-levels", "runestones" };
            // Builds one card per entry in kinds, with each card's icon chosen from the entry's
            // source key.
            for (int i = 0; i < kinds.Length; i++)
            {
                // Cards sit 104 units apart, 8 more than their 96 height. Card 2 starts at
                // BuildFrames + 208.
                float cardY = BuildFrames + i * 104;
                Image card = UiKit.Image(craftPointsInfo, "Card" + i, UiKit.White, Color.clear, Image.Type.Simple);
                card.preserveAspect = false;
                UiKit.Rect(card.gameObject, new Vector2(0f, 1f),
                    new Vector2(Hp(28f), -Hp(cardY)), new Vector2(Hp(564f), Hp(96f)), new Vector2(0f, 1f));
                // A divider is drawn under every card except the last.
                if (i < kinds.Length - 1) CardRule(card.transform, 96f);

                Image icon = UiKit.Image(card.transform, "SourceIcon",
                    IconRegistry.Get("source:source-" + kinds[i]), Color.white, Image.Type.Simple);
                icon.preserveAspect = true;
                UiKit.Rect(icon.gameObject, new Vector2(0f, 0.5f), new Vector2(Hp(28f), 0f), new Vector2(Hp(50f), Hp(60f)));
                var rowTitle = PtsText(card.transform, "Title", PlaqueDesignH, 25f, 245f, 21f,
                    RowTitle, HelpScale, bold: true);
                var rowValue = PtsText(card.transform, "Value", 248f, 25f, 300f, 21f,
                    PtsBig, HelpScale, bold: true, align: TextAlignmentOptions.TopRight);
                var rowL2 = PtsText(card.transform, "L2", PlaqueDesignH, 49f, 472f, 16f, RowL2, HelpScale);
                var rowL3 = PtsText(card.transform, "L3", PlaqueDesignH, 77f, 472f, 14f, RowL3, HelpScale);
                // The second line may wrap to two rows; the third shrinks to fit
                // on one.
                rowL2.rectTransform.sizeDelta = new Vector2(Hp(472f), Hp(30f));
                // The second line is given a 30-unit tall box and a smaller font so it can wrap
                // onto two rows.
                rowL2.fontSize = Hp(14f);
                rowL3.fontSize = Hp(12f);
                rowL3.enableAutoSizing = true;
                rowL3.fontSizeMin = Hp(10f);
                rowL3.fontSizeMax = Hp(12f);
                rowL3.textWrappingMode = TextWrappingModes.NoWrap;
                // Each card's four texts are stored in craftHelpRows, in card order.
                craftHelpRows.Add((rowTitle, rowValue, rowL2, rowL3));
            }
            craftHelpFree = PtsText(craftPointsInfo, "Free", 28f, 446f, 560f, ZoomSpeed,
                PtsNum, HelpScale, bold: true, align: TextAlignmentOptions.TopLeft);
            var pSheetCg = craftPointsInfo.gameObject.AddComponent<CanvasGroup>();
            // The sheet neither blocks raycasts nor takes input, so it never catches the pointer
            // while it is open.
            pSheetCg.blocksRaycasts = false; pSheetCg.interactable = false;
            // The sheet starts hidden, and the plaque values are filled in right away.
            craftPointsInfo.gameObject.SetActive(false);
            RefreshCraftPlaque();
        }

        /// <summary>Test hook: shows the points sheet and reports whether it is up.</summary>
        internal bool TestShowCraftPointsInfo()
        {
            // Reports true only when the sheet exists and is active in the hierarchy after the
            // show call.
            ShowCraftPointsInfo();
            return craftPointsInfo != null && craftPointsInfo.gameObject.activeInHierarchy;
        }

        /// <summary>Reports what the pointer would hit at the centre of the (i) icon.</summary>
        internal string TestCraftInfoHit()
        {
            // The info icon is found by its child name "Info" under the plaque.
            var icon = (craftPlaque != null ? craftPlaque.Find("Info") : null) as RectTransform;
            if (icon == null)
                return "no info icon (plaque " + (craftPlaque != null) + ")";
            var wc = new Vector3[4];
            icon.GetWorldCorners(wc);
            // The icon's centre is the midpoint of its bottom-left and top-right world corners. It
            // is converted with the canvas camera, or with no camera for an overlay canvas.
            Vector2 sp = RectTransformUtility.WorldToScreenPoint(
                canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera : null, (wc[0] + wc[2]) * 0.5f);
            var es = EventSystem.current;
            if (es == null) return "no event system";
            var data = new PointerEventData(es) { position = sp };
            var hits = new List<RaycastResult>();
            es.RaycastAll(data, hits);
            // Lists up to four hits in raycast order, each as its name followed by "<" and its
            // parent's name.
            return "icon at " + sp + ", active " + icon.gameObject.activeInHierarchy
                + ", top hits: " + string.Join(" | ", hits.Take(4).Select(h =>
                    h.gameObject.name + "<" + (h.gameObject.transform.parent != null
                        ? h.gameObject.transform.parent.name : "")).ToArray());
        }
    }
}
