using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PassiveTree.UI
{
    // The always-visible quest tracker: one compact block per profession with
    // its active tasks - a state marker, the task text and its count chip.
    // Hidden when tracking is off, the player is dead, or quest points are
    // full. Draggable while the inventory is open.
    static class CraftQuestTracker
    {
        static RectTransform panel, hotbar;
        static Hud owner;
        static Player player;
        static float next;
        static string signature;
        /// <summary>Rebuild on the next tick and forget the cached row heights.</summary>
        public static void Invalidate()
        {
            signature = null;
            next = 0f;
            heights.Clear();
        }
        static readonly Dictionary<string, float> heights = new Dictionary<string, float>();
        static readonly List<TextMeshProUGUI> rows = new List<TextMeshProUGUI>();
        static readonly List<TextMeshProUGUI> descriptions = new List<TextMeshProUGUI>();
        static readonly List<TextMeshProUGUI> counters = new List<TextMeshProUGUI>();
        static readonly List<Image> stageTracks = new List<Image>();
        static readonly List<Image> stageFills = new List<Image>();
        static readonly List<TextMeshProUGUI> stagePercent = new List<TextMeshProUGUI>();
        static readonly Vector3[] corners = new Vector3[4];

        [HarmonyPatch(typeof(Hud), "Update")]
        static class UpdateHud { static void Postfix(Hud __instance) { Tick(__instance); } }

        [HarmonyPatch(typeof(Hud), "OnDestroy")]
        static class DestroyHud
        {
            static void Prefix(Hud __instance) { if (owner == __instance) Clear(); }
        }

        static void Clear()
        {
            if (panel != null) UnityEngine.Object.Destroy(panel.gameObject);
            panel = null; hotbar = null; owner = null; player = null;
            rows.Clear(); descriptions.Clear(); counters.Clear();
            stageTracks.Clear(); stageFills.Clear(); stagePercent.Clear();
            signature = null; next = 0f;
        }

        static string Name(string id)
        {
            return L.Id("craft.prof." + id, TreeWindow.ProfNames.TryGetValue(id, out string n) ? n : id);
        }


        static void PlaceRow(RectTransform rt, float x, float y, float width, float height)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, y); rt.sizeDelta = new Vector2(width, height);
        }

        // The dragged position lives in memory until the drag ends: writing the
        // BepInEx config triggers an async save (disk write) every tick.
        static Vector2 dragOff;

        // The anchor under the hotbar is automatic; this offset, saved in the
        // config, is how the player moves the tracker.
        static bool dragging;
        static Vector2 grab, home;
        static Vector2 Offset => dragging
            ? dragOff
            : new Vector2(Plugin.TrackerOffsetX?.Value ?? 0f, Plugin.TrackerOffsetY?.Value ?? 0f);

        static void Drag()
        {
            if (panel == null || !panel.gameObject.activeSelf) { dragging = false; return; }
            var parentRt = panel.parent as RectTransform; if (parentRt == null) return;
            bool inv = InventoryGui.IsVisible();
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRt, Input.mousePosition, null,
                    out var local)) return;
            if (!dragging && inv && Input.GetMouseButtonDown(0) &&
                RectTransformUtility.RectangleContainsScreenPoint(panel, Input.mousePosition, null))
            {
                // The grab point is stored relative to the panel's current position, so the block
                // does not jump under the cursor when a drag starts.
                dragOff = Offset; grab = local - (home + dragOff);
                dragging = true;
            }
            if (dragging)
            {
                dragOff = local - grab - home;
                // Releasing the button or closing the inventory ends the drag. Only then is the
                // rounded offset written to the config, once per drag.
                if (!inv || !Input.GetMouseButton(0))
                {
                    dragging = false;
                    if (Plugin.TrackerOffsetX != null) Plugin.TrackerOffsetX.Value = Mathf.Round(dragOff.x);
                    if (Plugin.TrackerOffsetY != null) Plugin.TrackerOffsetY.Value = Mathf.Round(dragOff.y);
                }
            }
            panel.anchoredPosition = Clamped(home + Offset);
        }

        // Keep the block fully on screen: a saved offset can be left over from a
        // different layout.
        static Vector2 Clamped(Vector2 at)
        {
            var parent = panel != null ? panel.parent as RectTransform : null;
            if (parent == null) return at;
            var r = parent.rect; var sd = panel.sizeDelta;
            // The upper bound is never below the lower one, so a panel wider than the screen
            // sticks to the left margin instead of clamping in reverse.
            at.x = Mathf.Clamp(at.x, r.xMin + 8, Mathf.Max(r.xMin + 8, r.xMax - sd.x - 8));
            // With the pivot at the top, the top edge stays at least 8px below the parent's top,
            // and the bottom stays above the parent's floor where the height allows.
            at.y = Mathf.Clamp(at.y, Mathf.Min(r.yMax - 8, r.yMin + sd.y + 8), r.yMax - 8);
            return at;
        }

        static void Tick(Hud hud)
        {
            // Lifecycle is per Hud and local player: a new Hud would otherwise
            // leave the old panel orphaned.
            if (owner != hud || player != Player.m_localPlayer) { Clear(); owner = hud; player = Player.m_localPlayer; }
            Drag();
            var c = Progress.Current?.Craft;
            if (player == null || player.IsDead() || c?.Balanced != true ||
                !c.Quests.Track || c.QuestPointsFull || hud.m_rootObject == null)
            {
                if (panel != null) panel.gameObject.SetActive(false);
                return;
            }
            // Refreshed four times a second even when nothing changed: the block
            // follows the hotbar.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.25f;
            var root = hud.m_rootObject.transform as RectTransform;
            if (root == null) return;
            if (hotbar == null)
            {
                // Tried in order: the direct child by name, then any matching name among inactive
                // children, then the first HotkeyBar found at all.
                var bar = root.Find("HotKeyBar")?.GetComponent<HotkeyBar>()
                          ?? hud.GetComponentsInChildren<HotkeyBar>(true).FirstOrDefault(b => b.name == "HotKeyBar")
                          ?? hud.GetComponentInChildren<HotkeyBar>(true);
                if (bar != null) hotbar = bar.transform as RectTransform;
            }
            if (hotbar == null) { if (panel != null) panel.gameObject.SetActive(false); return; }
            // One group per profession, each holding its active tasks.
            var groups = new List<(string Profession, List<(string Text, string Count, bool Waiting)> Lines)>();
            // Serial order is kept inside each group, and the groups appear in the order of their
            // first task's serial.
            foreach (var group in c.Quests.Tasks.Where(kv => !kv.Value.Finished)
                         .OrderBy(kv => kv.Value.Serial).GroupBy(kv => CraftQuestJournal.ProfessionOf(kv.Key)))
            {
                var taskEntries = new List<(string Text, string Count, bool Waiting)>();
                foreach (var kv in group)
                {
                    var a = kv.Value;
                    // Tasks whose id is not in the catalog are skipped; a profession with none
                    // left produces no group.
                    if (!CraftTaskCatalog.All.TryGetValue(a.Task, out var task)) continue;
                    string t = CraftQuestComposer.Text(task, a, anonymous: true);
                    bool waiting = CraftQuestJournal.Waiting(a);
                    // A waiting task shows a short hint instead of its count.
                    taskEntries.Add((t,
                        waiting ? L.Id("ui.craft.badge.task-waiting-short", "(done · tomorrow)")
                                : "(" + a.Done.ToString("N0") + " / " + a.Count.ToString("N0") + ")",
                        waiting));
                }
                if (taskEntries.Count > 0) groups.Add((Name(group.Key), taskEntries));
            }
            if (groups.Count == 0) { if (panel != null) panel.gameObject.SetActive(false); return; }
            if (panel == null)
            {
                panel = UiKit.Go("FollowedProfessions", root).transform as RectTransform;
                var cg = panel.gameObject.AddComponent<CanvasGroup>();
                // The whole panel ignores raycasts, so clicks reach the game. Dragging uses a
                // screen-rect test instead of UI events.
                cg.blocksRaycasts = false; cg.interactable = false;
                // A dark card; raycasts pass through.
                Image bg = UiKit.Image(panel, "Background", UiKit.White,
                    new Color(0.035f, 0.06f, 0.065f, 0.82f));
                bg.raycastTarget = false;
                UiKit.Stretch(bg.gameObject, 0, 0, 0, 0);
            }
            panel.gameObject.SetActive(true);
            // Above the hotbar's left edge, sized to its content.
            hotbar.GetWorldCorners(corners);
            Vector3 bl = root.InverseTransformPoint(corners[0]);
            Vector3 br = root.InverseTransformPoint(corners[3]);
            float left = Mathf.Min(bl.x, br.x);
            float x = left; float top = Mathf.Min(bl.y, br.y) - 8; float minHeight = 80f;
            // The room between the anchor and the bottom of the HUD, never less
            // than a minimum.
            float maxHeight = Mathf.Max(minHeight, top - root.rect.yMin - 16f);
            int total = groups.Sum(g => g.Lines.Count);
            // The label pools only ever grow. Surplus entries are hidden further down rather than
            // destroyed, so they can be reused.
            while (rows.Count < groups.Count)
            {
                var prof = UiKit.Text(panel, "Profession", "", 15f,
                    new Color(0.89f, 0.75f, 0.47f), // gold type on the dark card
                    TextAlignmentOptions.TopLeft);
                prof.raycastTarget = false;
                prof.textWrappingMode = TextWrappingModes.NoWrap;
                prof.overflowMode = TextOverflowModes.Ellipsis;
                rows.Add(prof);
            }
            while (descriptions.Count < total)
            {
                var line = UiKit.Text(panel, "Objective", "", 13f, UiText, TextAlignmentOptions.TopLeft);
                line.raycastTarget = false; line.textWrappingMode = TextWrappingModes.Normal;
                line.overflowMode = TextOverflowModes.Overflow;
                descriptions.Add(line);
                // TaskCheck marks the task's state: empty while running, filled
                // while waiting.
                Image vial = UiKit.Image(panel, "TaskCheck", UiKit.Ctl("selector-normal"), Color.white);
                vial.raycastTarget = false;
                stageTracks.Add(vial);
                // The same Image is stored in both lists, so stageTracks and stageFills index the
                // same object.
                stageFills.Add(vial);
                var barText = UiKit.Text(panel, "Progress", "", 13f,
                    new Color(0.73f, 0.79f, 0.6f),
                    TextAlignmentOptions.TopLeft);
                barText.raycastTarget = false;
                barText.textWrappingMode = TextWrappingModes.NoWrap;
                counters.Add(barText);
            }
            // Row 0 always exists here because groups is non-empty, so total is at least 1 and the
            // pools were grown above; TaskHeight and TitleWidth need these labels set before they
            // are called.
            measure = descriptions[0]; countMeasure = counters[0];
            // Pick the column width by doing it: the groups are stacked into
            // columns until the block would grow taller than the room allows,
            // so the box gets wider before it gets taller.
            var columnOf = new List<(int Column, float Top)>();
            int cols = 1; float height = 0f;
            const float maxWidth = 360f;
            float width = Mathf.Min(maxWidth, root.rect.width - 32f);
            // A second pass re-measures with the column width the column count
            // leaves room for.
            for (int pass = 0; pass < 2; pass++)
            {
            columnOf.Clear(); cols = 1; float y = 8f; height = 0f;
            foreach (var grp in groups)
            {
                float rowHeight = 24f;
                foreach (var line in grp.Lines) rowHeight += TaskHeight(width, line);
                // A group starts a new column only when the current one already holds something (y
                // > 8), so a single group taller than maxHeight still gets a column of its own
                // rather than looping forever.
                if (y > 8f && y + rowHeight > maxHeight) { height = Mathf.Max(height, y); cols++; y = 8f; }
                columnOf.Add((cols - 1, y)); y += rowHeight + 8f;
            }
            // Only the bottom edge's 8px of padding is added back here, after the loop counted one
            // gap too many; the result is the tallest column's height including the top 8px
            // padding.
            height = Mathf.Max(height, y) - 8f + 8f;
            // The width each column can have once the count is known, capped at 360; for example a
            // 1000px-wide HUD with 3 columns gives min(360, 968 / 3) = 322.67. If this equals the
            // width just measured, the layout is stable and the loop stops.
            float opt = Mathf.Min(maxWidth, (root.rect.width - 32f) / cols);
            if (Mathf.Approximately(opt, width) || pass == 1) break;
            width = opt;
            }
            float panelWidth = width * cols;
            // The block can be several columns wide: never let the left edge
            // run off the screen.
            x = Mathf.Clamp(x, root.rect.xMin + 8f, root.rect.xMax - panelWidth - 8f);
            // Anchoring to the root's pivot keeps home, which is computed in the root's local
            // space, consistent with anchoredPosition.
            panel.anchorMin = panel.anchorMax = root.pivot;
            panel.pivot = new Vector2(0, 1);
            home = new Vector2(x, top);
            panel.sizeDelta = new Vector2(panelWidth, height);
            // The anchor above is automatic; the saved offset picks an
            // alternative position, clamped back on screen.
            panel.anchoredPosition = Clamped(home + Offset);
            // The control characters separate groups, professions and lines so that differing
            // texts cannot join into the same key. Width and maxHeight are included so that a
            // resize also forces the rows to be re-laid out.
            string sig = string.Join("\x1F", groups.Select(g => g.Profession + "\x1E" +
                string.Join("\x1D", g.Lines.Select(t => t.Text + t.Count + t.Waiting))))
                + "|" + width + "|" + maxHeight;
            // The panel size and position were already updated above on every tick; only the row
            // contents and their placement are skipped when nothing has changed.
            if (signature == sig) return;
            signature = sig;
            // Counters and stageTracks share an index with descriptions, because they are created
            // together in the same loop.
            foreach (var t in stagePercent) t.gameObject.SetActive(false);
            for (int i = 0; i < rows.Count; i++) rows[i].gameObject.SetActive(i < groups.Count);
            for (int i = 0; i < descriptions.Count; i++)
            {
                bool active = i < total;
                descriptions[i].gameObject.SetActive(active);
                counters[i].gameObject.SetActive(active);
                stageTracks[i].gameObject.SetActive(active);
            }
            int index = 0;
            for (int g = 0; g < groups.Count; g++)
            {
                var grp = groups[g];
                // Every column is width wide and the contents are inset 12px; the profession label
                // takes width - 24 so there is a 12px inset on each side.
                float blockX = columnOf[g].Column * width + 12f;
                float blockY = -columnOf[g].Top;
                rows[g].text = grp.Profession;
                PlaceRow(rows[g].rectTransform, blockX, blockY, width - 24f, 21f);
                blockY -= 24f;
                foreach (var task in grp.Lines)
                {
                    // State marker first, then the task text and its count beside it.
                    stageTracks[index].sprite = UiKit.Ctl(task.Waiting ? "selector-selected"
                        : "selector-normal");
                    PlaceRow(stageTracks[index].rectTransform, blockX, blockY - 1f, 16f, 16f);
                    // Text after the check, 6px gap.
                    float txX = blockX + 16f + 6f;
                    float descW = TitleWidth(width, task.Count);
                    float taskHeight = TaskHeight(width, task);
                    counters[index].text = task.Count;
                    counters[index].color = task.Waiting
                        ? new Color(0.65f, 0.8f, 0.52f) : new Color(0.73f, 0.79f, 0.6f);
                    descriptions[index].text = task.Text;
                    descriptions[index].color = task.Waiting
                        ? new Color(0.7f, 0.7f, 0.66f) : new Color(0.92f, 0.9f, 0.84f);
                    // The description is narrowed to its natural width so the count chip sits
                    // right after short texts rather than at the column edge.
                    float countW = counters[index].GetPreferredValues(task.Count).x + 2f;
                    float actualDescW = Mathf.Min(
                        descriptions[index].GetPreferredValues(task.Text).x, descW);
                    PlaceRow(descriptions[index].rectTransform, txX, blockY,
                        actualDescW, taskHeight - 2f);
                    PlaceRow(counters[index].rectTransform,
                        txX + actualDescW + TaskTrackGap, blockY, countW, 20f);
                    blockY -= taskHeight; index++;
                }
            }
        }

        // Labels used to measure text for the layout.
        static TextMeshProUGUI measure;
        static TextMeshProUGUI countMeasure;

        static readonly Color UiText = new Color(0.92f, 0.9f, 0.84f);
        const float TaskTrackGap = 6f;
        const float TrackDotSize = 16f;
        const float MinProgressTrackWidth = 40f;

        static float TitleWidth(float columnWidth, string count)
        {
            // This is the text room left after the insets, the marker, two gaps and the count's
            // width. It never drops below 40px, even when the count is long.
            return Mathf.Max(MinProgressTrackWidth,
                columnWidth - 24f - TrackDotSize - TaskTrackGap -
                (countMeasure.GetPreferredValues(count).x + 2f) - TaskTrackGap);
        }

        // Row height of a task's text at the given column width, cached.
        // Bounded: the widths are exact floats, so the keys are not reusable
        // across resizes.
        static float TaskHeight(float columnWidth, (string Text, string Count, bool Waiting) task)
        {
            string key = task.Text + "\x1E" + task.Count + "\x1E" + columnWidth;
            if (heights.TryGetValue(key, out float cached)) return cached;
            // When the cache grows past 256 entries it is emptied all at once instead of being
            // pruned.
            if (heights.Count > 256) heights.Clear(); // widths drift by float jitter
            float layout = heights[key] = Mathf.Max(22f,
                measure.GetPreferredValues(task.Text, TitleWidth(columnWidth, task.Count), 0).y + 5f);
            return layout;
        }
    }
}
