/*
 * Shows a passive HUD panel that lists unfinished crafting tasks grouped by profession, driven by
 * a Harmony postfix on Hud.Update that calls Tick every frame. Tick handles dragging first and
 * hides the panel when tracking does not apply. At most every 0.25 s it then finds the hotbar,
 * rebuilds the cached groups only when the journal fingerprint changes, and lays out columns below
 * the hotbar. Text and image objects are pooled in static lists that only grow, and each refresh
 * shows or hides them. All state is static and tied to one Hud and local player, and Clear tears
 * it down when either changes or the Hud is destroyed.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

internal static class CraftQuestTracker
{
    /// <summary>
    /// Built lazily by Tick; null means there is nothing on screen to update.
    /// </summary>
    private static RectTransform panel;
    private static RectTransform hotbar;
    /// <summary>
    /// The Hud and player the panel was built for; Tick compares both every frame and clears
    /// everything when either differs.
    /// </summary>
    private static Hud owner;
    private static Player player;
    /// <summary>
    /// Unscaled time before which Tick skips layout; setting it to zero forces the next frame to
    /// refresh.
    /// </summary>
    private static float next;
    /// <summary>
    /// Digest of the texts, column width and panel height last written to the pooled objects; null
    /// forces a rewrite.
    /// </summary>
    private static string signature;
    // Groups are rebuilt only when the journal fingerprint changes; task heights are memoized.
    private static long groupsPrint;
    /// <summary>
    /// Inputs of the last completed layout: the journal print, the hotbar's bottom corners and the
    /// canvas rect.
    /// </summary>
    private static long laidPrint;
    private static bool groupsValid;
    private static Vector3 laidLeft, laidRight;
    private static Rect laidRect;
    /// <summary>
    /// Memoized description heights, keyed by text, count label and width.
    /// </summary>
    private static readonly Dictionary<string, float> heights = new();
    /// <summary>
    /// Folds the journal's identity, its task count, the localization state and each entry's
    /// identity and progress fields into one 64-bit value, so replacing the journal or an entry
    /// counts as a change even when the values are equal.
    /// </summary>
    private static long JournalPrint(CraftQuestJournal j)
    {
        long h = unchecked((long)14695981039346656037UL);
        void Mix(long v) { h = (h ^ v) * 1099511628211L; } // FNV-1a
        Mix(RuntimeHelpers.GetHashCode(j)); Mix(j.Tasks.Count); Mix(L.Version);
        Mix(L.Raw ? 1 : 0); Mix(L.CurrentLanguage().GetHashCode());
        foreach (var kv in j.Tasks)
        {
            var a = kv.Value;
            Mix(kv.Key.GetHashCode());
            // A null entry still mixes a value, so its key's position keeps affecting the print.
            if (a == null) { Mix(0); continue; }
            Mix(RuntimeHelpers.GetHashCode(a)); Mix(a.Task?.GetHashCode() ?? 0);
            Mix(a.Count); Mix(a.Done); Mix(a.Serial); Mix(a.Finished ? 1 : 0);
        }
        return h;
    }
    /// <summary>
    /// One entry per profession: its title, then each task's text, count label and done flag.
    /// </summary>
    private static readonly List<(string Title, List<(string Text, string Count, bool Done)> Tasks)> cachedGroups = new();
    /// <summary>
    /// One row per group; descriptions, counters and stageTracks are parallel lists indexed by task
    /// slot.
    /// </summary>
    private static readonly List<TextMeshProUGUI> rows = new(), descriptions = new(), counters = new();
    private static readonly List<Image> stageTracks = new(), stageFills = new();
    private static readonly List<TextMeshProUGUI> stagePercent = new();
    /// <summary>
    /// Reused buffer for GetWorldCorners, which fills bottom-left, top-left, top-right,
    /// bottom-right.
    /// </summary>
    private static readonly Vector3[] corners = new Vector3[4];

    /// <summary>
    /// Forces the next Tick to regroup, remeasure and rewrite text while keeping the built objects.
    /// </summary>
    public static void Invalidate()
    {
        signature = null;
        next = 0;
        heights.Clear();
        groupsValid = false;
    }

    /// <summary>
    /// Destroying the panel also destroys every pooled child, so the pools must be emptied with it.
    /// </summary>
    private static void Clear()
    {
        if (panel != null) UnityEngine.Object.Destroy(panel.gameObject);
        panel = null; hotbar = null; owner = null; player = null;
        rows.Clear(); descriptions.Clear(); counters.Clear();
        stageTracks.Clear(); stageFills.Clear(); stagePercent.Clear();
        signature = null; next = 0; groupsValid = false;
    }
    /// <summary>
    /// Localized profession title, falling back to the ProfNames entry and then to the raw id.
    /// </summary>
    private static string Name(string id) =>
        L.Id("craft.prof." + id, TreeWindow.ProfNames.TryGetValue(id, out var n) ? n : id);

    /// <summary>
    /// Anchors and pivots at the parent's top-left, so y is zero or negative going down.
    /// </summary>
    private static void PlaceRow(RectTransform rt, float x, float y, float width, float height)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(width, height);
    }

    // The panel can be dragged while the inventory is open; the offset is saved in the config.
    private static Vector2 Offset => dragging ? dragOff
        : new Vector2(Plugin.TrackerOffsetX?.Value ?? 0, Plugin.TrackerOffsetY?.Value ?? 0);
    private static bool dragging;
    /// <summary>
    /// home is the computed layout position, grab is the cursor's offset from the panel's top-left
    /// at press time, and dragOff is the live offset.
    /// </summary>
    private static Vector2 home, grab, dragOff;

    /// <summary>
    /// Runs every frame, before Tick's throttle, so dragging tracks the cursor smoothly. Example:
    /// home (100,-200), saved offset (10,0), press at (130,-210) gives grab (20,-10); moving to
    /// (150,-220) gives dragOff (30,-10), which keeps the grab point under the cursor.
    /// </summary>
    private static void Drag()
    {
        if (panel == null || !panel.gameObject.activeSelf) { dragging = false; return; }
        var parent = panel.parent as RectTransform;
        if (parent == null) return;
        bool bag = InventoryGui.IsVisible();
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Input.mousePosition, null, out var cursor))
            return;
        // A drag starts only while the inventory is visible and the left button goes down over the
        // panel.
        if (!dragging && bag && Input.GetMouseButtonDown(0)
            && RectTransformUtility.RectangleContainsScreenPoint(panel, Input.mousePosition, null))
        {
            dragOff = Offset;
            grab = cursor - (home + dragOff);
            dragging = true;
        }
        if (dragging)
        {
            dragOff = cursor - grab - home;
            // Releasing the button or closing the inventory ends the drag and saves the rounded
            // offset.
            if (!bag || !Input.GetMouseButton(0))
            {
                dragging = false;
                if (Plugin.TrackerOffsetX != null) Plugin.TrackerOffsetX.Value = Mathf.Round(dragOff.x);
                if (Plugin.TrackerOffsetY != null) Plugin.TrackerOffsetY.Value = Mathf.Round(dragOff.y);
            }
        }
        // Applied every frame so offset changes show at once.
        panel.anchoredPosition = Clamped(home + Offset);
    }

    // Keeps the panel inside its parent with an 8 px margin.
    private static Vector2 Clamped(Vector2 at)
    {
        // With the top-left pivot, x is the left edge and y the top edge. Max and Min keep the
        // bounds ordered, so a panel larger than its parent is pinned to the left and top margins.
        // Example: parent x from -960 to 960 with a 400 wide panel clamps x to [-952, 552].
        var parent = panel != null ? panel.parent as RectTransform : null;
        if (parent == null) return at;
        Rect pr = parent.rect;
        Vector2 size = panel.sizeDelta;
        at.x = Mathf.Clamp(at.x, pr.xMin + 8f, Mathf.Max(pr.xMin + 8f, pr.xMax - size.x - 8f));
        at.y = Mathf.Clamp(at.y, Mathf.Min(pr.yMax - 8f, pr.yMin + size.y + 8f), pr.yMax - 8f);
        return at;
    }
    private static void Tick(Hud hud)
    {
        // A new Hud or player means the existing objects belong to a stale hierarchy.
        if (owner != hud || player != Player.m_localPlayer) { Clear(); owner = hud; player = Player.m_localPlayer; }
        Drag();
        var craft = Progress.Current?.Craft;
        if (player == null || player.IsDead() || craft?.Balanced != true || !craft.Quests.Track
            || craft.QuestPointsFull || hud.m_rootObject == null)
        { if (panel != null) panel.gameObject.SetActive(false); return; }
        // Layout is recomputed a few times per second and the panel remains passive;
        // an absent hotbar hides it entirely.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.25f;
        var canvas = hud.m_rootObject.transform as RectTransform;
        if (canvas == null) return;
        if (hotbar == null)
        {
            // Lookup order: a direct child named HotKeyBar, then any descendant with that name,
            // then the first HotkeyBar found, with inactive ones included.
            var bar = canvas.Find("HotKeyBar");
            var handle = bar != null ? bar.GetComponent<HotkeyBar>() : null;
            if (handle == null)
            {
                handle = hud.GetComponentsInChildren<HotkeyBar>(true).FirstOrDefault(b => b.name == "HotKeyBar")
                    ?? hud.GetComponentInChildren<HotkeyBar>(true);
            }
            if (handle != null) hotbar = handle.transform as RectTransform;
        }
        if (hotbar == null) { if (panel != null) panel.gameObject.SetActive(false); return; }
        long print = JournalPrint(craft.Quests);
        if (!groupsValid || print != groupsPrint)
        {
            groupsValid = true; groupsPrint = print;
            cachedGroups.Clear();
            // Sorting by Serial before GroupBy orders groups by their earliest task and orders
            // tasks within each group, since GroupBy keeps first-appearance order.
            foreach (var g in craft.Quests.Tasks.Where(kv => !kv.Value.Finished).OrderBy(kv => kv.Value.Serial)
                .GroupBy(kv => CraftQuestJournal.ProfessionOf(kv.Key)))
            {
                var tasks = new List<(string, string, bool)>();
                foreach (var kv in g)
                {
                    var a = kv.Value;
                    // Tasks missing from the catalog are skipped, and a group left empty is
                    // dropped.
                    if (!CraftTaskCatalog.All.TryGetValue(a.Task, out var spec)) continue;
                    string text = CraftQuestComposer.Text(spec, a, true);
                    bool waiting = CraftQuestJournal.Waiting(a);
                    // Waiting tasks get the badge and the done flag; others read like "(3 / 10)",
                    // using culture-formatted N0 numbers.
                    tasks.Add((text, waiting
                        ? L.Id("ui.craft.badge.task-waiting-short", "(done · tomorrow)")
                        : "(" + a.Done.ToString("N0") + " / " + a.Count.ToString("N0") + ")", waiting));
                }
                if (tasks.Count > 0) cachedGroups.Add((Name(g.Key), tasks));
            }
        }
        var groups = cachedGroups;
        if (groups.Count == 0) { if (panel != null) panel.gameObject.SetActive(false); return; }
        if (panel == null)
        {
            panel = (RectTransform)UiKit.Go("FollowedProfessions", canvas).transform;
            var group = panel.gameObject.AddComponent<CanvasGroup>();
            // The panel never receives clicks; dragging uses a rectangle test instead of raycasts.
            group.blocksRaycasts = false; group.interactable = false;
            var shade = UiKit.Image(panel, "Background", UiKit.White, new Color(0.035f, 0.060f, 0.065f, 0.82f));
            shade.raycastTarget = false;
            UiKit.Stretch(shade.gameObject, 0f, 0f, 0f, 0f);
        }
        panel.gameObject.SetActive(true);
        hotbar.GetWorldCorners(corners);
        // The hotbar's bottom-left and bottom-right corners in canvas space.
        Vector3 left = canvas.InverseTransformPoint(corners[0]);
        Vector3 right = canvas.InverseTransformPoint(corners[3]);
        Rect cr = canvas.rect;
        if (signature != null && print == laidPrint && left.Equals(laidLeft) && right.Equals(laidRight) && cr.Equals(laidRect))
            return; // nothing the layout reads has changed
        laidPrint = print; laidLeft = left; laidRight = right; laidRect = cr;
        // Space from 8 px below the hotbar down to the canvas bottom, minus 16, with 80 as the
        // floor. Example: hotbar bottom -400, canvas yMin -540 gives 116.
        float panelHeight = Mathf.Max(80f, Mathf.Min(left.y, right.y) - 8f - canvas.rect.yMin - 16f);
        float width = Mathf.Min(360f, canvas.rect.width - 32f), columnWidth, total;
        int rowCount = groups.Sum(g => g.Tasks.Count), columns = 1;
        float maxHeight = 0;
        // Pools grow to the current demand and are never trimmed.
        while (rows.Count < groups.Count)
        {
            var rowText = UiKit.Text(panel, "Profession", "", 15f, new Color(0.89f, 0.75f, 0.47f), TextAlignmentOptions.TopLeft);
            rowText.raycastTarget = false;
            rowText.textWrappingMode = TextWrappingModes.NoWrap;
            rowText.overflowMode = TextOverflowModes.Ellipsis;
            rows.Add(rowText);
        }
        while (descriptions.Count < rowCount)
        {
            var description = UiKit.Text(panel, "Objective", "", 13f, new Color(0.92f, 0.90f, 0.84f), TextAlignmentOptions.TopLeft);
            description.raycastTarget = false;
            description.textWrappingMode = TextWrappingModes.Normal;
            description.overflowMode = TextOverflowModes.Overflow;
            descriptions.Add(description);
            var track = UiKit.Image(panel, "TaskCheck", UiKit.Ctl("selector-normal"), Color.white);
            track.raycastTarget = false;
            stageTracks.Add(track); stageFills.Add(track);
            var count = UiKit.Text(panel, "Progress", "", 13f, new Color(0.73f, 0.79f, 0.6f), TextAlignmentOptions.TopLeft);
            count.raycastTarget = false;
            count.textWrappingMode = TextWrappingModes.NoWrap;
            counters.Add(count);
        }
        // Measurement uses the first pooled text objects, which share their font settings with the
        // rest.
        var measure = descriptions[0];
        var countMeasure = counters[0];
        var rowPos = new List<(int Column, float Y)>();
        // The first pass measures at single-column width. If the columns it needs no longer fit
        // the canvas, width narrows and the second pass remeasures, because wrapping changes.
        // Example: a canvas 632 wide starts at 360; two columns narrow it to 300.
        for (int pass = 0; pass <= groups.Count; pass++)
        {
            rowPos.Clear();
            columns = 1;
            float y = 8f;
            maxHeight = 0f;
            foreach (var g in groups)
            {
                float rowHeight = 24f;
                foreach (var t in g.Tasks) rowHeight += MeasuredTaskHeight(width, t);
                // A group that would pass panelHeight starts a new column, unless it is first in
                // its column, so an oversized group is still placed.
                if (y > 8f && y + rowHeight > panelHeight)
                {
                    maxHeight = Mathf.Max(maxHeight, y);
                    columns++; y = 8f;
                }
                rowPos.Add((columns - 1, y));
                y += rowHeight + 8f;
            }
            // The tallest column's running y already holds the 8 px gap after its last group,
            // which serves as bottom padding.
            maxHeight = Mathf.Max(maxHeight, y) - 8f + 8f;
            float narrowed = Mathf.Min(360f, (canvas.rect.width - 32f) / columns);
            if (Mathf.Approximately(narrowed, width) || pass == groups.Count) break;
            width = narrowed;
        }
        columnWidth = width;
        total = columnWidth * columns;
        // Left-aligned with the hotbar, but shifted so the full width stays inside the canvas.
        float x0 = Mathf.Clamp(Mathf.Min(left.x, right.x), canvas.rect.xMin + 8f, canvas.rect.xMax - total - 8f);
        // Anchoring at the canvas pivot makes anchoredPosition use the same local coordinates as
        // InverseTransformPoint.
        panel.anchorMin = panel.anchorMax = canvas.pivot;
        panel.pivot = new Vector2(0, 1);
        // The panel's top sits 8 px below the hotbar's lower edge.
        home = new Vector2(x0, Mathf.Min(left.y, right.y) - 8f);
        panel.sizeDelta = new Vector2(total, maxHeight);
        panel.anchoredPosition = Clamped(home + Offset);

        static string Key(List<(string, string, bool)> tasks) =>
            string.Join("\u001D", tasks.Select(t => t.Item1 + t.Item2 + t.Item3));

        // Column width minus 24 padding, 16 check, 6 gap, counter width plus 2, and another 6 gap,
        // with 40 as the floor. Example: 360 with a 60 px counter gives 246.
        float DescriptionWidth(float forWidth, string count) =>
            Mathf.Max(40f, forWidth - 24f - 16f - 6f - (countMeasure.GetPreferredValues(count).x + 2f) - 6f);

        // Preferred wrapped height plus 5, at least 22. The cache is wiped once it passes 256
        // entries.
        float MeasuredTaskHeight(float forWidth, (string Text, string Count, bool Done) task)
        {
            string key = task.Text + "\u001E" + task.Count + "\u001E" + forWidth;
            if (heights.TryGetValue(key, out var known)) return known;
            if (heights.Count > 256) heights.Clear();
            return heights[key] = Mathf.Max(22f, measure.GetPreferredValues(task.Text, DescriptionWidth(forWidth, task.Count), 0f).y + 5f);
        }

        // Column width and panel height are included because row positions depend on them.
        var digest = string.Join("\u001F", groups.Select(g => g.Title + "\u001E" + Key(g.Tasks))) + "|" + columnWidth + "|" + panelHeight;
        if (signature == digest) return;
        signature = digest;
        foreach (var percent in stagePercent) percent.gameObject.SetActive(false);
        for (int i = 0; i < rows.Count; i++) rows[i].gameObject.SetActive(i < groups.Count);
        for (int i = 0; i < descriptions.Count; i++)
        {
            bool active = i < rowCount;
            descriptions[i].gameObject.SetActive(active);
            counters[i].gameObject.SetActive(active);
            stageTracks[i].gameObject.SetActive(active);
        }
        int slot = 0;
        for (int r = 0; r < groups.Count; r++)
        {
            var g = groups[r];
            // Each group's x comes from its column, inset by 12 px.
            float groupLeft = rowPos[r].Column * columnWidth + 12f;
            // rowPos stores distances going down, so they are negated for the top-anchored rows.
            float y = -rowPos[r].Y;
            rows[r].text = g.Title;
            PlaceRow(rows[r].rectTransform, groupLeft, y, columnWidth - 24f, 21f);
            // Matches the 24 px title allowance used in the measurement pass.
            y -= 24f;
            foreach (var t in g.Tasks)
            {
                stageTracks[slot].sprite = UiKit.Ctl(t.Done ? "selector-selected" : "selector-normal");
                PlaceRow(stageTracks[slot].rectTransform, groupLeft, y - 1f, 16f, 16f);
                float textLeft = groupLeft + 16f + 6f;
                float descriptionWidth = DescriptionWidth(columnWidth, t.Count), rowHeight = MeasuredTaskHeight(columnWidth, t);
                counters[slot].text = t.Count;
                counters[slot].color = t.Done ? new Color(0.65f, 0.8f, 0.52f) : new Color(0.73f, 0.79f, 0.6f);
                descriptions[slot].text = t.Text;
                descriptions[slot].color = t.Done ? new Color(0.70f, 0.70f, 0.66f) : new Color(0.92f, 0.90f, 0.84f);
                float countWidth = counters[slot].GetPreferredValues(t.Count).x + 2f;
                // Short text shrinks its box so the counter sits right after it.
                float textWidth = Mathf.Min(descriptions[slot].GetPreferredValues(t.Text).x, descriptionWidth);
                PlaceRow(descriptions[slot].rectTransform, textLeft, y, textWidth, rowHeight - 2f);
                PlaceRow(counters[slot].rectTransform, textLeft + textWidth + 6f, y, countWidth, 20f);
                // Slots advance in the same task order rowCount counted, keeping the pools
                // aligned.
                y -= rowHeight; slot++;
            }
        }
    }

    [HarmonyPatch(typeof(Hud), "Update")]
    private static class UpdateHud
    {
        /// <summary>
        /// Runs after the game's own HUD update every frame.
        /// </summary>
        private static void Postfix(Hud __instance) => Tick(__instance);
    }

    [HarmonyPatch(typeof(Hud), "OnDestroy")]
    private static class DestroyHud
    {
        private static void Prefix(Hud __instance)
        {
            // Only the Hud that owns the panel triggers teardown.
            if (owner == __instance) Clear();
        }
    }
}
