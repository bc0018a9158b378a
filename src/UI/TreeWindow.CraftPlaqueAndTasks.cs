/*
 * Builds and refreshes the tree window's craft-points plaque, its hover help window and the
 * daily-quest panel, and logs frame timings every five seconds. BuildCraftPlaque creates the
 * plaque and a hidden help window with three cards kept in craftHelpRows. The plaque's info icon
 * calls ShowCraftPointsInfo on hover to fill and place that window, and hides it again on exit.
 * RefreshCraftTasks hides the quest panel or builds it lazily, reuses row widgets through
 * CraftTaskRow, and stacks them top-down with Put. The Drop methods destroy the objects and null
 * the fields, so a later build starts from nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Object = UnityEngine.Object;
using Math = System.Math;
using UnityVector2 = UnityEngine.Vector2;
using UnityVector3 = UnityEngine.Vector3;


namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost {
        /// <summary>
        /// Each call adds one unscaledDeltaTime, so the counts are right only if it runs once per
        /// frame. For example, 300 frames summing 5.1 s log an average of 17.0 ms.
        /// </summary>
        private void CraftFrameStats() {
            float dt = Time.unscaledDeltaTime;
            craftFrames++;
            craftFrameSum += dt;
            if (dt > craftFrameWorst) craftFrameWorst = dt;
            if (zooming) craftZoomFrames++;
            // Unscaled time keeps the five-second window independent of Time.timeScale, including
            // a paused game.
            if (Time.unscaledTime - craftFrameSince >= 5f) {
                if (craftFrames > 0 && CurrentStyleValid()) CraftFog.DevLog(
                    $"[CraftTree] frames over {Time.unscaledTime - craftFrameSince:0} s: {craftFrames}, avg {craftFrameSum / craftFrames * 1000f:0.0} ms, worst {craftFrameWorst * 1000f:0.0} ms"
                    + (craftFog != null && craftFog.Animating ? ", reveal running" : "")
                    + (craftZoomFrames > 0 ? $", frames with zoom {craftZoomFrames}" : "")
                    + ", style " + CraftFog.StyleIds[CraftFog.CurrentStyle]);
                // The counters reset even when nothing was logged, so every window starts from
                // zero.
                craftFrameSince = Time.unscaledTime;
                craftFrames = 0;
                craftFrameSum = 0;
                craftFrameWorst = 0;
                craftZoomFrames = 0;
            }
        }

        /// <summary>The passive points and a small info icon, at the lower middle of the tree frame.</summary>
        private void BuildCraftPlaque() {
            // Without craftRoot nothing is built, and fields from any earlier build stay as they
            // were.
            if (craftRoot == null) return;
            // Rebuilding first destroys the old plaque and help window, so repeated builds leave
            // no duplicates.
            DropCraftPlaque();
            craftPlaque = PointsFrame(craftRoot, "CraftPlaque", Pq(PlaqueDesignW), Pq(PlaqueDesignH), 0.6f);
            craftPlaque.anchorMin = craftPlaque.anchorMax = new UnityVector2(0.5f, 0.5f);
            craftPlaque.pivot = new UnityVector2(0.5f, 0.5f);
            craftPlaque.anchoredPosition = new UnityVector2(0, -230);
            craftPlaqueBig = PtsText(craftPlaque, "Big", 26, 50, 110, CraftButtonHeight, PtsBig, 0.6f, autosize: true);
            // RefreshCraftPlaque moves this label right after the spent number.
            craftPlaqueOf = PtsText(craftPlaque, "Of", 26, 50, 110, 24, PtsOf, 0.6f);
            Image info = UiKit.Image(
                craftPlaque,
                "Info",
                UiKit.Pts("help-info-icon", 0.6f),
                Color.white);
            UiKit.Rect(info.gameObject, new UnityVector2(0f, 1f), new UnityVector2(Pq(194), -Pq(20)), new UnityVector2(Pq(36), Pq(36)), new UnityVector2(0f, 1f));
            // The icon must take raycasts, or HoverShow would get no enter or exit events.
            info.raycastTarget = true;
            HoverShow hoverInfo = info.gameObject.AddComponent<HoverShow>();
            // Enter fills and places the window each time. Exit only hides it.
            hoverInfo.Enter = () => ShowCraftPointsInfo();
            hoverInfo.Exit = () => {
                if (craftPointsInfo != null) craftPointsInfo.gameObject.SetActive(false);
            };
            // As the last sibling the plaque is drawn over the rest of craftRoot and is hit first
            // by raycasts.
            craftPlaque.SetAsLastSibling();
            // The help window is parented to root, not to the plaque, so ShowCraftPointsInfo
            // converts the plaque's position into root space.
            craftPointsInfo = RefinedUI.Window(root.transform, "CraftPointsInfo", Hp(620), Hp(476), out _, L.Id("ui.craft.where-points-come-from", "Where craft points come from"));
            // A bottom-left anchor and pivot make the anchoredPosition set in ShowCraftPointsInfo
            // an offset from root's bottom-left corner.
            craftPointsInfo.anchorMin = craftPointsInfo.anchorMax = new UnityVector2(0, 0);
            craftPointsInfo.pivot = new UnityVector2(0, 0);
            craftHelpRows.Clear();
            // Order matters. ShowCraftPointsInfo treats card 0 as levels, card 1 as Eureka and the
            // last card as runestones. The first two share the same icon key.
            string[] sources = { "craft-levels", "craft-levels", "runestones" };
            for (int i = 0; i < sources.Length; i++) {
                // Cards are 96 high and placed 104 apart, which leaves an 8-unit gap. For example,
                // card 2 starts at BuildFrames + 208.
                float y = BuildFrames + i * 104;
                Image card = UiKit.Image(
                    craftPointsInfo,
                    "Card" + i,
                    UiKit.White,
                    Color.clear);
                card.preserveAspect = false;
                UiKit.Rect(card.gameObject, new UnityVector2(0f, 1f), new UnityVector2(Hp(28), -Hp(y)), new UnityVector2(Hp(564), Hp(96)), new UnityVector2(0f, 1f));
                // Every card except the last gets a divider at its 96-unit bottom.
                if (i < sources.Length - 1) CardRule(card.transform, 96);
                Image icon = UiKit.Image(
                    card.transform,
                    "SourceIcon",
                    IconRegistry.Get("source:source-" + sources[i]),
                    Color.white);
                icon.preserveAspect = true;
                UiKit.Rect(icon.gameObject, new UnityVector2(0f, .5f), new UnityVector2(Hp(28), 0f), new UnityVector2(Hp(50), Hp(60)));
                var t = PtsText(card.transform, "Title", PlaqueDesignH, 25, 245, 21, RowTitle, HelpScale, autosize: true);
                var num = PtsText(card.transform, "Value", 248, 25, 300, 21, PtsBig, HelpScale, autosize: true, align: TextAlignmentOptions.TopRight);
                var why = PtsText(card.transform, "L2", PlaqueDesignH, 49, 472, 16, RowL2, HelpScale);
                var how = PtsText(card.transform, "L3", PlaqueDesignH, 77, 472, 14, RowL3, HelpScale);
                why.rectTransform.sizeDelta = new UnityVector2(Hp(472), Hp(30));
                why.fontSize = Hp(14);
                how.fontSize = Hp(12);
                // The third line never wraps. Auto-sizing shrinks it from Hp(12) to Hp(10) to fit
                // the width.
                how.enableAutoSizing = true;
                how.fontSizeMin = Hp(10);
                how.fontSizeMax = Hp(12);
                how.textWrappingMode = TextWrappingModes.NoWrap;
                // The tuple order (title, value, second line, third line) is what
                // ShowCraftPointsInfo reads as Item1 to Item4.
                craftHelpRows.Add(new ValueTuple<TextMeshProUGUI, TextMeshProUGUI, TextMeshProUGUI, TextMeshProUGUI>(t, num, why, how));
            }
            craftHelpFree = PtsText(craftPointsInfo, "Free", 28, 446, 560, ZoomSpeed, PtsNum, HelpScale, autosize: true);
            // The window neither blocks raycasts nor takes input, so while it shows, the pointer
            // still reaches what lies under it.
            var group = craftPointsInfo.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            // The window starts hidden. Only ShowCraftPointsInfo activates it.
            craftPointsInfo.gameObject.SetActive(false);
            RefreshCraftPlaque();
        }

        /// <summary>Opens the CraftTree help window the way the info icon does, for /pov_test.</summary>
        internal bool TestShowCraftPointsInfo() {
            // Returns false when ShowCraftPointsInfo returned early or a parent of the window is
            // inactive.
            ShowCraftPointsInfo();
            return craftPointsInfo != null && craftPointsInfo.gameObject.activeInHierarchy;
        }

        /// <summary>Where the info icon sits and what a raycast at its centre actually returns.</summary>
        internal string TestCraftInfoHit() {
            // The icon is found by its object name "Info", as given in BuildCraftPlaque.
            var icon = craftPlaque != null ? craftPlaque.Find("Info") as RectTransform : null;
            if (icon == null) return "no info icon (plaque " + (craftPlaque != null) + ")";
            var corners = new UnityVector3[4];
            icon.GetWorldCorners(corners);
            // Corners 0 and 2 are opposite corners, so their midpoint is the centre. A null camera
            // is passed for a screen-space overlay canvas.
            var centre = RectTransformUtility.WorldToScreenPoint(canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null, (corners[0] + corners[2]) * 0.5f);
            var es = EventSystem.current;
            if (es == null) return "no event system";
            var eCraftInfoHit = new PointerEventData(es) { position = centre };
            var hits = new List<RaycastResult>();
            // RaycastAll fills the list sorted by hit order. Only the first four are reported,
            // each as name<parent.
            es.RaycastAll(eCraftInfoHit, hits);
            return "icon at " + centre + ", active " + icon.gameObject.activeInHierarchy + ", top hits: " + string.Join(" | ", hits.Take(4).Select(h => h.gameObject.name + "<" + (h.gameObject.transform.parent != null ? h.gameObject.transform.parent.name : "")).ToArray());
        }

        /// <summary>
        /// Nulling the fields makes RefreshCraftPlaque and ShowCraftPointsInfo return early until
        /// BuildCraftPlaque runs again.
        /// </summary>
        private void DropCraftPlaque() {
            if (craftPointsInfo != null) Object.Destroy(craftPointsInfo.gameObject);
            if (craftPlaque != null) Object.Destroy(craftPlaque.gameObject);
            craftPointsInfo = null; craftPlaque = null;
            craftPlaqueBig = null; craftPlaqueOf = null; craftHelpFree = null;
            craftHelpRows.Clear();
        }

        /// <summary>
        /// For 12 spent of 40, Big shows "12" and Of shows " / 40", placed at Pq(26) plus the
        /// measured width of "12" so the two read as one line.
        /// </summary>
        private void RefreshCraftPlaque() {
            CraftProgress p = Craft;
            // Only Big is checked, since BuildCraftPlaque creates Of together with it.
            if (craftPlaqueBig == null || p == null) return;
            craftPlaqueBig.text = p.Spent.ToString();
            // The width is measured with a 200-unit limit, and that width moves the Of label.
            float bw = craftPlaqueBig.GetPreferredValues(craftPlaqueBig.text, 200, 0).x;
            craftPlaqueOf.text = string.Format(" / {0}", p.MaxTotalPoints);
            craftPlaqueOf.rectTransform.anchoredPosition = new UnityVector2(Pq(26) + bw, -Pq(26));
        }

        private void ShowCraftPointsInfo() {
            CraftProgress p = Craft;
            // Fewer than three cards means the plaque was dropped or not fully built, so there is
            // nothing to fill.
            if (craftPointsInfo == null || p == null || craftHelpRows.Count < 3) return;
            craftPointsInfo.gameObject.SetActive(true);
            craftPointsInfo.SetAsLastSibling();
            int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            int areas = CraftProgressionCatalog.Areas.Values.Count(a => !a.Reserved);
            var levelRow = craftHelpRows[0];
            int levelCap = CraftProgress.LevelCap;
            // Level points above the cap are shown separately. For example, 32 points with a cap
            // of 30 show "30 / 30" plus a note about 2 carried points.
            int carried = Math.Max(0, p.LevelPoints - levelCap);
            levelRow.Item1.text = L.Id("ui.craft.points.levels", "Craft levels");
            levelRow.Item2.text = $"{Math.Min(p.LevelPoints, levelCap)} / {levelCap}";
            levelRow.Item3.text = string.Format(L.Id("ui.craft.points.levels-l2", "Craft level {0} · a point for each level gained."), p.Level) + (carried > 0 ? $"\n{string.Format(L.Id("ui.craft.points.levels-carried", "+{0} points spent before the level cap: they stay yours, and new points from other sources first cover them"), carried)}" : "");
            levelRow.Item4.text = L.Id("ui.craft.points.levels-peace", "Experience: peaceful work - gathering, mining, chopping, crafting, building, farming, fishing, taming, travel.");
            var eurekaRow = craftHelpRows[1];
            eurekaRow.Item1.text = L.Id("ui.craft.points.eureka", "Eureka!");
            eurekaRow.Item2.text = $"{p.EurekaPoints} / {Eureka.TotalCap}";
            eurekaRow.Item3.text = L.Id("ui.craft.points.eureka-l2c", "Any craft work can end in a discovery: +1 point.");
            eurekaRow.Item4.text = string.Format(L.Id("ui.craft.points.eureka-l3c", "Up to {0} discoveries in each profession."), Eureka.Cap);
            // The runestone card is taken as the last row, not as index 2.
            var runeRow = craftHelpRows[craftHelpRows.Count - 1];
            runeRow.Item1.text = L.Id("ui.craft.points.runestones", "Runestones");
            runeRow.Item2.text = $"{p.RunePoints} / {Runestones.CraftCap}";
            runeRow.Item3.text = string.Format(L.Id("ui.craft.points.runestones-l2", "+{0} point for everyone on the server for each stone read."), Runestones.CraftPerRune);
            runeRow.Item4.text = string.Format(L.Id("ui.craft.points.runestones-l3c", "Read: {0} · up to {1} points per biome."), Runestones.Found, Runestones.PointsPerBiome);
            // Negative Available is shown as Free 0.
            craftHelpFree.text = string.Format(L.Id("ui.tree.free", "Free {0}"), Mathf.Max(0, p.Available));
            // Dress runs after all texts are set, on both lower lines of every card.
            foreach (var row in craftHelpRows) {
                Dress(row.Item3);
                Dress(row.Item4);
            }
            // The anchor is a point Pq(112)/2 above the plaque's centre, in the plaque's local
            // space turned into world space.
            var anchor = craftPlaque.TransformPoint(new UnityVector3(0f, Pq(112) / 2f, 0f));
            // Both conversions pass a null camera, which Unity treats as a screen-space overlay
            // canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, RectTransformUtility.WorldToScreenPoint(null, anchor), null, out var local);
            var size = rootRect.rect.size;
            // Adding half the root size turns the pivot-relative point into an offset from the
            // bottom-left corner when root's pivot is centred. -Hp(310) is half the window width
            // Hp(620), which centres the window over the anchor, and Pq(ZoomSpeed) lifts it.
            var pos = local + size * .5f + new UnityVector2(-Hp(310), Pq(ZoomSpeed));
            // Keeps an 8-unit margin at both sides. For a 1920-wide root and a 620-wide window, x
            // stays between 8 and 1292.
            pos.x = Mathf.Clamp(pos.x, 8f, size.x - Hp(620) - 8f);
            // Only the top edge is limited. A window pushed below the bottom is not moved back.
            pos.y = Mathf.Min(pos.y, size.y - craftPointsInfo.rect.height - 8f);
            craftPointsInfo.anchoredPosition = pos;
        }

        /// <summary>The panel under the craft plaque: the daily quests with their progress.</summary>
        private void BuildCraftTasks() {
            // Builds only once, while craftPoints exists and no panel does. Later calls do nothing
            // until DropCraftTasks.
            if (craftPoints == null || craftTasks != null) return;
            // Cached rows belonged to an earlier panel, so they are cleared before new ones are
            // made.
            craftTaskRows.Clear();
            GameObject go = UiKit.Go("CraftTasks", craftPoints);
            craftTasks = go.GetComponent<RectTransform>();
            craftTasks.anchorMin = craftTasks.anchorMax = new UnityVector2(0, 1);
            craftTasks.pivot = new UnityVector2(0, 1);
            craftTasks.anchoredPosition = UnityVector2.zero;
            craftTasksBg = UiKit.Image(
                go.transform,
                "Surface",
                RefinedUI.Utility,
                Color.white,
                Image.Type.Sliced);
            UiKit.Stretch(craftTasksBg.gameObject, 0, 0, 0, 0);
            craftTasksBg.raycastTarget = true; //The panel eats the scroll wheel, or it would turn the tree while it is over the panel.
            craftTasksBg.preserveAspect = false;
            //Taken after the background, or the background would be drawn over it.
            craftTasksHead = UiKit.Text(
                go.transform,
                "Head",
                "",
                15,
                RefinedUI.Gold,
                TextAlignmentOptions.TopLeft,
                true);
            craftTasksHead.raycastTarget = false;
            Image trackImg = UiKit.Image(go.transform, "Track", UiKit.Ctl("selector-normal"), Color.white);
            trackImg.preserveAspect = true;
            trackImg.raycastTarget = true;
            // The toggle calls ToggleTaskTrack. RefreshCraftTasks shows the tick from
            // p.Quests.Track.
            craftTrack = trackImg.gameObject.AddComponent<Button>();
            craftTrack.targetGraphic = trackImg;
            craftTrack.transition = Selectable.Transition.None;
            craftTrack.onClick.AddListener(ToggleTaskTrack);
            craftTrackTick = UiKit.Image(trackImg.transform, "Tick", UiKit.Ctl("selector-checkmark"), Color.white);
            craftTrackTick.preserveAspect = true;
            craftTrackTick.raycastTarget = false;
            UiKit.Stretch(craftTrackTick.gameObject, 0, 0, 0, 0);
            craftTrackLabel = UiKit.Text(go.transform, "TrackLabel", "", 13, TipDimC, TextAlignmentOptions.Right, false);
            craftTrackLabel.raycastTarget = false;
            craftTrackLabel.textWrappingMode = TextWrappingModes.NoWrap;
            // The rule text is shown only when no quest row is shown.
            craftTasksRule = UiKit.Text(go.transform, "Rule", "", 12, TipDimC, TextAlignmentOptions.TopLeft, false);
            craftTasksRule.raycastTarget = false;
            craftTasksRule.textWrappingMode = TextWrappingModes.Normal;
        }

        /// <summary>
        /// After this call, the next RefreshCraftTasks rebuilds the panel through BuildCraftTasks.
        /// </summary>
        private void DropCraftTasks() {
            if (craftTasks != null) Object.Destroy(craftTasks.gameObject);
            craftTasks = null;
            craftTasksBg = null;
            craftTasksHead = null;
            craftTasksRule = null;
            craftTrack = null;
            craftTrackTick = null;
            craftTrackLabel = null;
            craftTaskRows.Clear();
        }

        /// <summary>
        /// Rows are created lazily up to index i and reused across refreshes. For example, with 0
        /// rows, asking for row 1 creates rows 0 and 1.
        /// </summary>
        private TaskRow CraftTaskRow(int i) {
            while (craftTaskRows.Count <= i) {
                // Each created row captures its own copy of index, so its reroll button passes
                // that row's position, not the quest key.
                int index = craftTaskRows.Count;
                var row = new TaskRow();
                GameObject go = UiKit.Image(
                    craftTasks,
                    "Follow",
                    UiKit.Ctl("selector-normal"),
                    Color.white).gameObject;
                Image imgFol = go.GetComponent<Image>();
                imgFol.preserveAspect = true;
                imgFol.raycastTarget = true;
                row.Follow = go.AddComponent<Button>();
                row.Follow.targetGraphic = imgFol;
                row.Follow.transition = Selectable.Transition.None;
                // The follow button is not interactable and its image takes no raycasts, so it
                // only displays the finished tick.
                row.Follow.interactable = false;
                imgFol.raycastTarget = false;
                row.Check = UiKit.Image(
                    imgFol.transform,
                    "Tick",
                    UiKit.Ctl("selector-checkmark"),
                    Color.white);
                row.Check.preserveAspect = true;
                row.Check.raycastTarget = false;
                UiKit.Stretch(row.Check.gameObject, 0, 0, 0, 0);
                row.Text = UiKit.Text(
                    craftTasks,
                    "Task",
                    "",
                    14,
                    TipTextC,
                    TextAlignmentOptions.TopLeft,
                    false);
                row.Text.raycastTarget = false;
                row.Text.textWrappingMode = TextWrappingModes.Normal;
                row.Count = UiKit.Text(
                    craftTasks,
                    "Count",
                    "",
                    12,
                    TipDimC,
                    TextAlignmentOptions.TopLeft,
                    false);
                row.Count.raycastTarget = false;
                row.Count.textWrappingMode = TextWrappingModes.NoWrap;
                // The button is created at zero position and size. RefreshCraftTasks sizes and
                // places it with LayoutTaskReroll and Put.
                row.Reroll = UiKit.Button(
                    craftTasks,
                    "",
                    UnityVector2.zero,
                    UnityVector2.zero,
                    new UnityVector2(96, 26),
                    () => RerollGlobalTask(index),
                    12,
                    false);
                craftTaskRows.Add(row);
            }
            return craftTaskRows[i];
        }

        /// <summary>
        /// Measures from the parent's top-left with y growing downward. For example, Put(rt, 22,
        /// 16, 100, 22) puts the top-left corner at (22, -16).
        /// </summary>
        private static void Put(RectTransform rt, float x, float y, float w, float h) {
            rt.anchorMin = rt.anchorMax = new UnityVector2(0, 1);
            rt.pivot = new UnityVector2(0, 1);
            rt.anchoredPosition = new UnityVector2(x, -y);
            rt.sizeDelta = new UnityVector2(w, h);
        }

        internal void RefreshCraftTasks() {
            CraftProgress p = Craft;
            // The panel shows only in craft mode, with points, a balanced progress and quest
            // points not yet full. Otherwise any built panel is hidden.
            if (!craftMode || craftPoints == null || p == null || !p.Balanced || p.QuestPointsFull) {
                if (craftTasks != null) craftTasks.gameObject.SetActive(false);
                return;
            }
            BuildCraftTasks();
            craftTasks.gameObject.SetActive(true);
            UnifiedInfoLayout layout = UnifiedInfoLayout.For(rootRect.rect.width, rootRect.rect.height, UiKit.BarScale);
            craftTasks.localScale = UnityVector3.one * layout.Scale;
            // With fewer than two tasks, all are issued again before layout.
            if (p.Quests.Tasks.Count < 2) CraftWorkRuntime.IssueAll(p);
            int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            const float PanelW = 396;
            const float Gap = 16;
            float y = Gap;
            // The header counts quests done today out of a fixed two.
            craftTasksHead.text = string.Format(L.Id("ui.craft.tasks.daily", "Daily quests ({0}/{1})"), p.Quests.DoneOn(today), 2);
            craftTrackLabel.text = L.Id("ui.craft.tasks.track", "Track");
            float labelW = craftTrackLabel.GetPreferredValues(craftTrackLabel.text).x;
            // The header leaves room for the Track label plus a 16-unit gap, and is at least 22
            // high.
            float headH = Mathf.Max(22, craftTasksHead.GetPreferredValues(craftTasksHead.text, PanelW - 22 - labelW - 16, 0).y);
            Put(craftTasksHead.rectTransform, 22, y, PanelW - 22 - labelW - 16, headH);
            // The toggle's left edge sits at PanelW, and the label ends 6 units before it.
            Put(craftTrack.transform as RectTransform, 22 + PanelW - 22, y, 22, 22);
            Put(craftTrackLabel.rectTransform, 22 + PanelW - 22 - 6 - labelW, y, labelW, 22);
            craftTrackTick.enabled = p.Quests.Track;
            y += headH + 10;
            // Sorting by Serial keeps the row order stable between refreshes.
            var quests = p.Quests.Tasks.OrderBy(kv => kv.Value.Serial).ToList();
            int shown = 0;
            // A quest whose task is missing from CraftTaskCatalog is skipped and uses no row.
            foreach (var kv in quests) if (CraftTaskCatalog.All.TryGetValue(kv.Value.Task, out CraftTaskSpec def)) {
                var q = kv.Value;
                var row = CraftTaskRow(shown++);
                row.Key = kv.Key;
                row.Follow.gameObject.SetActive(true);
                row.Text.gameObject.SetActive(true);
                row.Count.gameObject.SetActive(true);
                row.Reroll.gameObject.SetActive(true);
                row.Check.enabled = q.Finished;
                Put(row.Follow.transform as RectTransform, 22, y + 1, 22, 22);
                // The reroll button's right edge is at 22 + PanelW.
                float rolBtn = LayoutTaskReroll(row.Reroll, PanelW);
                Put(row.Reroll.transform as RectTransform, 22 + PanelW - rolBtn, y, rolBtn, 26);
                float x = 22 + 30;
                // With PanelW 396 and a 96-wide button, the text column is 396 - 22 - 8 - 96 - 8 =
                // 262 wide.
                float tw = PanelW - 22 - 8 - rolBtn - 8;
                string prof = CraftQuestJournal.ProfessionOf(kv.Key);
                row.Text.text = $"<color=#a6a18a>{L.Id("craft.prof." + prof, ProfNames.TryGetValue(prof, out string profName) ? profName : prof)}:</color> {CraftQuestComposer.Text(def, q, false)}";
                float txtH = row.Text.GetPreferredValues(row.Text.text, tw, 0).y;
                Put(row.Text.rectTransform, x, y, tw, txtH);
                bool waiting = CraftQuestJournal.Waiting(q);
                // Reroll is offered only for quests that are neither finished nor waiting for the
                // next day.
                row.Reroll.gameObject.SetActive(!waiting && !q.Finished);
                string cnt = q.Finished ? L.Id("ui.craft.tasks.done", "Done") : (waiting ? L.Id("ui.craft.badge.task-waiting", "Done - counts tomorrow (daily limit)") : string.Format(L.Id("ui.craft.badge.task-count", "{0:N0} / {1:N0} {2}"), q.Done, q.Count, CraftQuestComposer.Unit(def, q.Count)));
                row.Count.text = cnt;
                row.Count.color = q.Finished || waiting ? RefinedUI.Good : TipDimC;
                row.Text.alpha = q.Finished ? .6f : 1f;
                Put(row.Count.rectTransform, x, y + txtH + 2, tw, ZoomSpeed);
                // A row is at least 26 high plus a 10 gap. For example, text 18 high advances y by
                // max(38, 26) + 10 = 48.
                y += Mathf.Max(txtH + 20, 26) + 10;
            }
            // Unused rows are hidden, not destroyed. Check is a child of Follow and hides with it.
            for (int j = shown; j < craftTaskRows.Count; j++) foreach (var c in new Component[] { craftTaskRows[j].Follow, craftTaskRows[j].Text, craftTaskRows[j].Count, craftTaskRows[j].Reroll }) c.gameObject.SetActive(false);
            craftTasksRule.gameObject.SetActive(shown == 0);
            if (shown == 0) {
                craftTasksRule.text = L.Id("ui.craft.badge.no-task", "No task available right now.");
                float r = craftTasksRule.GetPreferredValues(craftTasksRule.text, PanelW, 0).y;
                Put(craftTasksRule.rectTransform, 22, y, PanelW, r);
                y += r;
            }
            y += Gap;
            // The panel's height follows the content, with Gap added at the bottom. Its width is
            // TasksW.
            craftTasks.sizeDelta = new UnityVector2(TasksW, y);
        }
    }
}
