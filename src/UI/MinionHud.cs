/*
 * Draws a widget under the hotkey bar for the local player's raised minions: one portrait, a
 * count, and a vertical health bar per minion, up to twenty. A Harmony postfix on Hud.Update calls
 * Tick every frame. Tick throttles itself to ten refreshes a second, collects minions with Mine,
 * builds the widget when needed, then sizes and colours each bar. All widgets live in static
 * fields, so Build replaces the whole tree and Bar creates missing bars lazily.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

public static class MinionHud
{
    private const float Icon = 46f;

    private const float BarW = 6f;

    private const float BarGap = 2f;

    private const float MaxBars = 20;

    public static int Shown { get; private set; }

    [HarmonyPatch(typeof(Hud), "Update")]
    private static class Ticker
    {
        private static void Postfix()
        {
            // Exceptions are caught here so a failure does not propagate out of the game's
            // Hud.Update.
            try { Tick(Player.m_localPlayer); }
            catch (Exception e) { LogOnce.Say("[MinionHud]", e.Message, true); }
        }
    }

    private static RectTransform root;

    private static Image portrait;

    private static TMPro.TMP_Text count;

    private static RectTransform bars;

    private static HotkeyBar bar;

    /// <summary>
    /// Time.time before which Tick skips work; each refresh pushes it 0.1 s ahead.
    /// </summary>
    private static float next;

    private static readonly List<Image> fills = new();

    private static readonly List<Image> backs = new();

    /// <summary>
    /// Shared result buffer for Mine. It is cleared on every call, so callers must not keep the
    /// returned list across calls.
    /// </summary>
    private static readonly List<Character> mine = new();

    public static List<Character> Mine(Player p)
    {
        mine.Clear();
        if (p == null) return mine;
        long id = p.GetPlayerID();
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead()) continue;
            var life = c.GetComponent<MinionLife>();
            // Only living characters with a MinionLife whose KeeperId equals the player's ID are
            // counted, and anything ForgeHost reports as a blade is excluded.
            if (ForgeHost.IsBlade(c) || life == null || life.KeeperId != id) continue;
            mine.Add(c);
        }
        return mine;
    }

    private static void Build()
    {
        // Destroying the old root also removes every bar under it, which is why both bar lists are
        // emptied.
        if (root) UnityEngine.Object.Destroy(root.gameObject);
        fills.Clear();
        backs.Clear();
        root = new GameObject("PT_MinionHud", typeof(RectTransform)).GetComponent<RectTransform>();
        root.SetParent(bar.transform, false);
        root.anchorMin = root.anchorMax = new(0f, 1f);
        root.pivot = new(0f, 1f);
        var frame = new GameObject("frame", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        frame.rectTransform.SetParent(root, false);
        frame.rectTransform.anchorMin = frame.rectTransform.anchorMax = new(0f, 1f);
        frame.rectTransform.pivot = new(0f, 1f);
        frame.rectTransform.sizeDelta = new(Icon + 4f, Icon + 4f);
        frame.color = new(0f, 0f, 0f, .55f);
        frame.raycastTarget = false;
        portrait = new GameObject("portrait", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        portrait.rectTransform.SetParent(root, false);
        portrait.rectTransform.anchorMin = portrait.rectTransform.anchorMax = new(0f, 1f);
        portrait.rectTransform.pivot = new(0f, 1f);
        portrait.rectTransform.anchoredPosition = new(2f, -2f);
        portrait.rectTransform.sizeDelta = new(Icon, Icon);
        portrait.preserveAspect = true;
        portrait.raycastTarget = false;
        var countGo = new GameObject("count", typeof(RectTransform));
        countGo.transform.SetParent(root, false);
        count = countGo.AddComponent<TMPro.TextMeshProUGUI>();
        // Borrows the hotkey bar's font and material so the count matches the game's text; the
        // search includes inactive children.
        var sample = bar.GetComponentInChildren<TMPro.TMP_Text>(true);
        if (sample != null)
        {
            count.font = sample.font;
            count.fontSharedMaterial = sample.fontSharedMaterial;
        }
        count.fontSize = 18f;
        count.alignment = TMPro.TextAlignmentOptions.BottomRight;
        count.raycastTarget = false;
        count.color = new(1f, .93f, .8f);
        count.outlineWidth = .25f;
        count.outlineColor = Color.black;
        count.rectTransform.anchorMin = count.rectTransform.anchorMax = new(0f, 1f);
        count.rectTransform.pivot = new(0f, 1f);
        count.rectTransform.anchoredPosition = new(2f, -2f);
        count.rectTransform.sizeDelta = new(Icon, Icon);
        bars = new GameObject("bars", typeof(RectTransform)).GetComponent<RectTransform>();
        bars.SetParent(root, false);
        bars.anchorMin = bars.anchorMax = new(0f, 1f);
        bars.pivot = new(0f, 1f);
        bars.anchoredPosition = new(Icon + 6f, -2f);
    }

    /// <summary>
    /// Bar pads both lists with nulls up to index i, then rebuilds the back/fill pair if either is
    /// missing or destroyed (Unity's bool test treats destroyed objects as false). Bars sit side by
    /// side: bar 3 starts at x = 3 × (6 + 2) = 24.
    /// </summary>
    private static Image Bar(int i)
    {
        while (fills.Count <= i)
        {
            fills.Add(null);
            backs.Add(null);
        }
        if (!fills[i] || !backs[i])
        {
            if (backs[i]) UnityEngine.Object.Destroy(backs[i].gameObject);
            var back = new GameObject("bar" + i, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            back.rectTransform.SetParent(bars, false);
            back.rectTransform.anchorMin = back.rectTransform.anchorMax = new(0f, 1f);
            back.rectTransform.pivot = new(0f, 1f);
            back.rectTransform.sizeDelta = new(BarW, Icon);
            back.rectTransform.anchoredPosition = new(i * (BarW + BarGap), 0f);
            back.color = new(0f, 0f, 0f, .6f);
            back.raycastTarget = false;
            var fill = new GameObject("fill", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            fill.rectTransform.SetParent(back.rectTransform, false);
            fill.rectTransform.anchorMin = new(0f, 0f);
            fill.rectTransform.anchorMax = new(1f, 0f);
            fill.rectTransform.pivot = new(.5f, 0f);
            fill.rectTransform.offsetMin = new(1f, 1f);
            // The fill is anchored to the bottom of its back, so setting its height later makes it
            // grow upward.
            fill.rectTransform.offsetMax = new(-1f, 1f);
            fill.raycastTarget = false;
            backs[i] = back;
            fills[i] = fill;
        }
        return fills[i];
    }

    private static Sprite Portrait(Character c) =>
        ObjectDB.instance?.GetItemPrefab("TrophySkeleton")?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();

    public static void Tick(Player p)
    {
        var h = Hud.instance;
        if (h == null || p == null) { Hide(); return; }
        if (bar == null) bar = h.GetComponentInChildren<HotkeyBar>(true);
        if (bar == null) return;
        if (Time.time < next) return;
        next = Time.time + .1f;
        var raised = Mine(p);
        Shown = raised.Count;
        // Shown is set before this check, but Hide resets it to 0 when there are no minions, the
        // player is dead or the hotkey bar is inactive.
        if (raised.Count <= 0 || p.IsDead() || !bar.gameObject.activeInHierarchy) { Hide(); return; }
        // Build depends on bar, which the checks above guarantee is set.
        if (!UiLive.Whole(root, portrait, count, bars)) Build();
        root.gameObject.SetActive(true);
        float elem = bar.m_elementSpace > 1f ? bar.m_elementSpace : 70f;
        // The widget drops one element height below the bar, or two when the gear toolbar is
        // shown: with the fallback of 70 that gives y = -76 or -146.
        root.localPosition = new Vector3(0f, -elem * (PassiveTree.Gear.ToolBar.Shown ? 2f : 1f) - 6f, 0f);
        if (portrait.sprite == null) portrait.sprite = Portrait(raised[0]);
        count.text = "x" + raised.Count;
        int rows = Mathf.Min(raised.Count, (int)MaxBars);
        for (int i = 0; i < rows; i++)
        {
            var c = raised[i];
            // Zero max health yields an empty bar instead of a division by zero.
            float frac = c.GetMaxHealth() > 0f ? Mathf.Clamp01(c.GetHealth() / c.GetMaxHealth()) : 0f;
            var img = Bar(i);
            backs[i].gameObject.SetActive(true);
            // Height is 44 px × fraction, at least 1: half health gives 22 px. The -2 width makes
            // the fill 2 px narrower than its 6 px back.
            img.rectTransform.sizeDelta = new(-2f, Mathf.Max(1, (Icon - 2f) * frac));
            // When CreatureBonuses.LowHealthRows is true, MinionLife.LowMarkColour is used.
            // Otherwise the bar is green above 60 %, orange above 30 % and red at or below 30 %.
            img.color = CreatureBonuses.LowHealthRows(c) ? MinionLife.LowMarkColour
                : frac > .6f ? new(.35f, .85f, .3f) : frac > .3f ? new(1f, .6f, .15f) : new(.95f, .2f, .15f);
        }
        // Bars beyond the current count are hidden rather than destroyed, so later refreshes reuse
        // them.
        for (int i = rows; i < backs.Count; i++)
            if (backs[i]) backs[i].gameObject.SetActive(false);
    }

    private static void Hide()
    {
        if (root != null && root.gameObject.activeSelf) root.gameObject.SetActive(false);
        Shown = 0;
    }
}
