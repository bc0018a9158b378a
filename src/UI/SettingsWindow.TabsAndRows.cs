/*
 * Builds the settings window's section tabs, the Player/Admin scope switch, and the rows that fill
 * each section: toggles, drop-downs, notes and a reset button. Row builders always add to the page
 * held in `building`, stacking downward from that page's Y and growing its content height to
 * match. Toggles register a Refresh action and a Reset action on the page, drop-downs only a
 * Refresh action, so ResetPage and the reset row work purely through those two lists. Only tabs
 * whose page belongs to the current scope are laid out and shown, and changing scope relayouts the
 * tabs, repaints them and selects a page of that scope. Select shows one page's content in the
 * scroll view, except while a search is active, when it only records the page and clears the
 * search.
 */
using System;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI;

public partial class SettingsWindow : MonoBehaviour
{
    /// <summary>
    /// Creates a plate and label for each page in list order, stores them on the page, and wires
    /// clicks to Select and hover to repaint. Positions set here are provisional: LayoutTabs at the
    /// end places and hides plates by scope, so this must run before SetScope or LayoutTabs, which
    /// both dereference Plate.
    /// </summary>
    private void BuildTabs(RectTransform tabs)
    {
        tabsHost = tabs;
        for (int i = 0; i < pages.Count; i++)
        {
            Page page = pages[i];
            Image plate = UiKit.Image(tabs, "Tab_" + page.Name, UiKit.Ctl("option-normal"), Color.white);
            plate.preserveAspect = false;
            plate.raycastTarget = true;
            UiKit.Rect(plate.gameObject, new Vector2(0f, 1f), Vector2.zero, new Vector2(TabsW, TabH),
                new Vector2(0f, 1f));

            TextMeshProUGUI label = UiKit.Text(plate.transform, "Name", L.Id("settings." + page.Key + ".name", page.Name), 17f,
                RefinedUI.Ink, TextAlignmentOptions.MidlineLeft);
            UiKit.Rect(label.gameObject, new Vector2(0f, 0.5f), new Vector2(Pad, 0f), new Vector2(168f, 38f),
                new Vector2(0f, 0.5f));
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;

            page.Plate = plate;
            page.Label = label;

            Button button = plate.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            Page target = page;
            button.onClick.AddListener(() => Select(target));
            // The hover flag is stored on the page so PaintTab can choose the hover sprite, unless
            // the tab is the selected one.
            plate.gameObject.AddComponent<Hover>().On = on => { target.Hover = on; PaintTab(target); };

            // Painted once now so each tab starts in its correct normal or selected look.
            PaintTab(page);
        }
        LayoutTabs();
    }

    // Only the section list changes with the scope.
    private void LayoutTabs()
    {
        int shown = 0;
        foreach (Page page in pages) if (page.Where == scope) shown++;
        // With no section in this scope the plates are left exactly as they were.
        if (shown == 0) return;

        // Every section always has a place.
        float slot = Mathf.Min(52f, 432f / shown);

        int i = 0;
        foreach (Page page in pages)
        {
            bool visible = page.Where == scope;
            page.Plate.gameObject.SetActive(visible);
            if (!visible) continue;

            RectTransform r = page.Plate.rectTransform;
            // i counts only visible plates, so hidden sections leave no gaps in the column.
            r.anchoredPosition = new Vector2(0f, -(i * slot));
            r.sizeDelta = new Vector2(TabsW, slot - 4f);
            page.Label.rectTransform.sizeDelta = new Vector2(168f, Mathf.Min(38f, slot - 8f));
            i++;
        }
    }

    /// <summary>
    /// Lays two 97px plates side by side with a 6px gap, at x = 0 and x = 103. Clicking a plate
    /// calls SetScope, and hovering sets its scopeHover slot.
    /// </summary>
    private void BuildScopeSwitch(RectTransform host)
    {
        // Two tabs, so the switch reads like the sections.
        Scope[] scopes = { Scope.Player, Scope.World };
        string[] names = { L.Id("ui.settings.scope.player", "Player"), L.Id("ui.settings.scope.admin", "Admin") };

        float pw = 97f, step = pw + 6f;
        for (int i = 0; i < scopes.Length; i++)
        {
            Image plate = UiKit.Image(host, "Scope_" + scopes[i], UiKit.Ctl("option-normal"), Color.white);
            plate.preserveAspect = false;
            plate.raycastTarget = true;
            UiKit.Rect(plate.gameObject, new Vector2(0f, 1f), new Vector2(i * step, 0f), new Vector2(pw, 30f),
                new Vector2(0f, 1f));

            TextMeshProUGUI label = UiKit.Text(plate.transform, "Name", names[i], 15f,
                RefinedUI.Ink, TextAlignmentOptions.Center);
            UiKit.Rect(label.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(pw - 10f, 22f),
                new Vector2(0.5f, 0.5f));
            label.textWrappingMode = TextWrappingModes.NoWrap;

            Button button = plate.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            // The for-loop variable is shared by all iterations, so the scope and the index are
            // copied; a closure reading i would see 2 after the loop.
            Scope pick = scopes[i];
            button.onClick.AddListener(() => SetScope(pick));
            int slot = i;
            plate.gameObject.AddComponent<Hover>().On = on => { scopeHover[slot] = on; PaintScope(); };

            scopePlates.Add(plate);
            scopeLabels.Add(label);
        }
        PaintScope();
    }

    /// <summary>
    /// Keeps the open page if it belongs to the new scope; otherwise selects the first page of that
    /// scope in list order. If the scope has no pages, open is left unchanged.
    /// </summary>
    private void SetScope(Scope where)
    {
        scope = where;
        LayoutTabs();
        PaintScope();

        // Only a repaint here, not Select, so the open page keeps its scroll position.
        if (open != null && open.Where == scope) { PaintTab(open); return; }
        foreach (Page page in pages) if (page.Where == scope) { Select(page); return; }
    }

    private void PaintScope()
    {
        for (int i = 0; i < scopePlates.Count; i++)
        {
            // Index 0 is compared with Player and index 1 with World, following the array order
            // above.
            bool chosen = (Scope)i == scope;
            // Selected wins over hover, and hover wins over normal; the label colours follow the
            // same order.
            scopePlates[i].sprite = UiKit.Ctl(chosen ? "option-selected" : scopeHover[i] ? "option-hover" : "option-normal");
            scopeLabels[i].color = chosen ? RefinedUI.Gold : scopeHover[i] ? RefinedUI.Ink : RefinedUI.Muted;
        }
    }

    /// <summary>
    /// Switches to the page's scope first so its tab is laid out, then selects it. SetScope may
    /// briefly select a different page of that scope before this Select runs. Returns false,
    /// changing nothing, for an unknown key.
    /// </summary>
    internal bool OpenPage(string key)
    {
        foreach (Page page in pages) if (page.Key == key) { SetScope(page.Where); Select(page); return true; }
        return false;
    }

    internal int ResetCountForTest(string key)
    {
        // -1 tells an unknown key apart from a page that has no resettable controls.
        foreach (Page page in pages) if (page.Key == key) return page.Reset.Count;
        return -1;
    }

    internal bool ResetPageForTest(string key)
    {
        foreach (Page page in pages) if (page.Key == key) { ResetPage(page); return true; }
        return false;
    }

    /// <summary>
    /// Clamped to 0 (bottom) through 1 (top). Does nothing before the scroll view exists.
    /// </summary>
    internal void ScrollTo(float v) { if (scroll != null) scroll.verticalNormalizedPosition = Mathf.Clamp01(v); }

    private void Select(Page page)
    {
        // While searching, only open is recorded and ClearSearch takes over; no content or tabs
        // are switched here.
        if (Searching) { open = page; ClearSearch(); return; }

        open = page;
        foreach (Page p in pages)
        {
            // Every page is visited so exactly one content is active and every tab is repainted,
            // clearing the old selection.
            p.Content.gameObject.SetActive(p == page);
            PaintTab(p);
        }
        // The scroll view is pointed at the new content and sent back to the top, where 1 is the
        // top.
        scroll.content = page.Content;
        scroll.verticalNormalizedPosition = 1f;
        RefreshOpen();
    }

    private void PaintTab(Page page)
    {
        // No tab looks selected during a search, not even the open one.
        bool chosen = page == open && !Searching;
        page.Plate.sprite = UiKit.Ctl(chosen ? "option-selected" : page.Hover ? "option-hover" : "option-normal");
        page.Label.color = chosen ? RefinedUI.Gold : page.Hover ? RefinedUI.Ink : RefinedUI.Muted;
    }

    private void ResetPage(Page page)
    {
        // Every reset runs before any refresh, so each refresh draws the final values.
        foreach (Action reset in page.Reset) reset();
        foreach (Action refresh in page.Refresh) refresh();
    }

    /// <summary>
    /// Checks Reset.Count at build time, so it must be called after the page's other controls are
    /// added; a page with no resettable control gets no reset row.
    /// </summary>
    private void ResetRow()
    {
        // Built from the same two lists everything else on the page reports
        // itself through, so the button is the page - nothing to wire up.
        Page page = building;
        if (page.Reset.Count == 0) return;

        Row("reset-this-section", "Reset this section", "Return the section to the settings the mod ships with", out RectTransform right);
        RightButton(right, L.Id("ui.settings.reset", "Reset"), TabsW, () => ResetPage(page));
    }

    private static string CornerName(HudCorner c)
    {
        // Any corner not named here, BottomLeft included, is labelled "Bottom left".
        return c switch
        {
            HudCorner.TopLeft => L.Id("ui.settings.top-left", "Top left"), HudCorner.TopRight => L.Id("ui.settings.top-right", "Top right"), HudCorner.BottomRight => L.Id("ui.settings.bottom-right", "Bottom right"), HudCorner.LeftOfMinimap => L.Id("ui.settings.by-the-map", "By the map"), _ => L.Id("ui.settings.bottom-left", "Bottom left")
        };
    }

    // ----- rows ---------------------------------------------------------------

    // Every row is the same height, with a 1px hairline at the bottom. The
    // right edge keeps the control column, so controls stand in a straight
    // line down the page.
    private RectTransform Row(string key, string label, string about, out RectTransform right)
    {
        // Places a 54px row at the page's Y, then moves Y down 54 and regrows the content. The
        // right rectangle returned through `right` is the control area: CtlW wide and 40 high,
        // inset FootH from the row's right edge.
        Page page = building;

        RectTransform row = UiKit.Rect(UiKit.Go("Row", page.Content), new Vector2(0f, 1f),
            new Vector2(0f, page.Y), new Vector2(PageW, 54f), new Vector2(0f, 1f));

        // Hover highlight.
        Image back = UiKit.Image(row, "Hover", RefinedUI.Row("hover"), new Color(1, 1, 1, 0f));
        back.preserveAspect = false;
        back.raycastTarget = true;
        UiKit.Stretch(back.gameObject);
        // The overlay fades between alpha 0 and 0.5 as the pointer enters and leaves the row.
        back.gameObject.AddComponent<Hover>().On = on => back.color = new Color(1f, 1f, 1f, on ? 0.5f : 0f);

        // Two lines when there is something worth saying - the label, then
        // what it will actually do. The control stays centred either way.
        bool detailed = !string.IsNullOrEmpty(about);
        float left = 324f;      // 324: against the control column's right edge
        TextMeshProUGUI text = UiKit.Text(row, "Label", L.Id("settings." + key + ".name", label), 17f,
            RefinedUI.Ink, TextAlignmentOptions.MidlineLeft);
        // With a description, the label sits 6px from the top and the note at 28px; without one,
        // the single label drops to 14px.
        UiKit.Rect(text.gameObject, new Vector2(0f, 1f), new Vector2(FootH, detailed ? -6f : -14f),
            new Vector2(left, detailed ? 24f : 28f), new Vector2(0f, 1f));
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;

        if (detailed)
        {
            TextMeshProUGUI note = UiKit.Text(row, "About", L.Id("settings." + key + ".about", about), 13f,
                RefinedUI.Muted, TextAlignmentOptions.MidlineLeft);
            UiKit.Rect(note.gameObject, new Vector2(0f, 1f), new Vector2(FootH, -28f),
                new Vector2(left, 22f), new Vector2(0f, 1f));
            note.textWrappingMode = TextWrappingModes.NoWrap;
            note.overflowMode = TextOverflowModes.Ellipsis;
        }

        // Hairline - present on every row, including the first.
        Image line = UiKit.Image(row, "Hair", UiKit.White, Hair, Image.Type.Simple);
        line.preserveAspect = false;
        line.raycastTarget = false;
        UiKit.Rect(line.gameObject, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(582f, 1f),
            new Vector2(0.5f, 0f));

        right = UiKit.Rect(UiKit.Go("Control", row), new Vector2(1f, 0.5f),
            new Vector2(-FootH, 0f), new Vector2(CtlW, 40f), new Vector2(1f, 0.5f));

        // Moving Y keeps the next row directly underneath, since every row is exactly 54 high.
        page.Y -= 54f;
        Keep(row, 0f, 54f);
        Grow();
        return row;
    }

    // Helper text under a toggle.
    private TextMeshProUGUI Note(string text)
    {
        Page page = building;
        // Leaves a 10px gap above the text and takes 66px, so Y advances 76 in total.
        RectTransform row = UiKit.Rect(UiKit.Go("Note", page.Content), new Vector2(0f, 1f),
            new Vector2(0f, page.Y - 10f), new Vector2(PageW, 66f), new Vector2(0f, 1f));
        TextMeshProUGUI label = UiKit.Text(row, "Text", text, 14f,
            RefinedUI.Muted, TextAlignmentOptions.TopLeft);
        UiKit.Rect(label.gameObject, new Vector2(0f, 1f), new Vector2(FootH, 0f), new Vector2(558f, 66f),
            new Vector2(0f, 1f));
        page.Y -= 76f;
        Keep(row, 10f, 66f);
        Grow();
        return label;
    }

    private static void Say(TextMeshProUGUI note, string text)
    {
        // Accepts a null note, so callers can pass a row that was never built.
        if (note != null) note.text = text;
    }

    /// <summary>
    /// Content height is the height used plus 10, but never under 432: Y = -540 gives 550, while Y
    /// = -200 gives 432.
    /// </summary>
    private void Grow() => building.Content.sizeDelta =
        new Vector2(0f, Mathf.Max(432f, -building.Y + 10f));

    /// <summary>
    /// A click is ignored when canEdit returns false; otherwise it flips the entry, runs `after`
    /// and saves the config. The page reset writes the default without running `after`.
    /// </summary>
    private void Toggle(string key, string label, string about, ConfigEntry<bool> entry, System.Action after,
        Func<bool> canEdit = null)
    {
        Row(key, label, about, out RectTransform right);

        Image box = UiKit.Image(right, "Box", UiKit.Ctl("selector-normal"), Color.white, Image.Type.Simple);
        box.preserveAspect = true;
        box.raycastTarget = true;
        UiKit.Rect(box.gameObject, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(30f, 30f), new Vector2(1f, 0.5f));

        Image tick = UiKit.Image(box.transform, "Tick", UiKit.Ctl("selector-checkmark"), Color.white, Image.Type.Simple);
        tick.preserveAspect = true;
        tick.raycastTarget = false;
        UiKit.Stretch(tick.gameObject);

        // On / off as a word, beside the box.
        TextMeshProUGUI state = UiKit.Text(right, "State", "", 15f,
            RefinedUI.Muted, TextAlignmentOptions.MidlineRight);
        UiKit.Rect(state.gameObject, new Vector2(1f, 0.5f), new Vector2(-42f, 0f), new Vector2(150f, 24f),
            new Vector2(1f, 0.5f));

        Button button = null;
        button = box.gameObject.AddComponent<Button>();
        button.targetGraphic = box;
        button.onClick.AddListener(() =>
        {
            if (canEdit != null && !canEdit()) return;
            entry.Value = !entry.Value;
            after?.Invoke();
            Plugin.SaveConfig();
        });

        void Refresh()
        {
            bool on = entry.Value;
            box.sprite = UiKit.Ctl(on ? "selector-on" : "selector-normal");
            tick.enabled = on;
            state.text = on ? L.Id("ui.settings.on", "On") : L.Id("ui.settings.off", "Off");
            state.color = on ? RefinedUI.Gold : RefinedUI.Muted;
        }
        // Registered for ResetPage and other refresh passes, and run once now so the row starts
        // out showing the current value.
        building.Refresh.Add(Refresh);
        Refresh();
        // Only the value is reset here; the refresh pass in ResetPage redraws the row.
        building.Reset.Add(() => entry.Value = (bool)entry.DefaultValue);
    }

    /// <summary>Server-owned toggle: shows the host's value, won't let a client change it.</summary>
    private void WorldToggle(string key, string label, string about, ConfigEntry<bool> entry,
        Func<bool> canEdit = null, Action<bool> after = null)
    {
        // A missing canEdit means the row is always editable.
        Func<bool> may = () => canEdit == null || canEdit();
        Row(key, label, about, out RectTransform right);

        Image box = UiKit.Image(right, "Box", UiKit.Ctl("selector-normal"), Color.white, Image.Type.Simple);
        box.preserveAspect = true;
        box.raycastTarget = true;
        UiKit.Rect(box.gameObject, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(30f, 30f), new Vector2(1f, 0.5f));

        Image tick = UiKit.Image(box.transform, "Tick", UiKit.Ctl("selector-checkmark"), Color.white, Image.Type.Simple);
        tick.preserveAspect = true;
        tick.raycastTarget = false;
        UiKit.Stretch(tick.gameObject);

        TextMeshProUGUI state = UiKit.Text(right, "State", "", 15f,
            RefinedUI.Muted, TextAlignmentOptions.MidlineRight);
        UiKit.Rect(state.gameObject, new Vector2(1f, 0.5f), new Vector2(-42f, 0f), new Vector2(150f, 24f),
            new Vector2(1f, 0.5f));

        Button button = null;
        button = box.gameObject.AddComponent<Button>();
        button.targetGraphic = box;
        button.onClick.AddListener(() =>
        {
            if (!may()) return;
            entry.Value = !entry.Value;
            after?.Invoke(entry.Value);
            Plugin.SaveConfig();
        });

        // Whoever cannot edit this sees the word for what the shared value is.
        void Refresh()
        {
            bool mayNow = may();
            bool on = entry.Value;
            // Without edit rights the box shows the locked sprite instead of on or off, while the
            // tick and the word still show the shared value.
            box.sprite = UiKit.Ctl(mayNow ? on ? "selector-on" : "selector-normal" : "selector-locked");
            tick.enabled = on;
            state.text = on ? L.Id("ui.settings.on", "On") : L.Id("ui.settings.off", "Off");
            state.color = mayNow ? on ? RefinedUI.Gold : RefinedUI.Muted : RefinedUI.Faint;
        }
        building.Refresh.Add(Refresh);
        Refresh();
        // A locked row keeps its value on a page reset, as on a click.
        building.Reset.Add(() => { if (!may()) return; entry.Value = (bool)entry.DefaultValue; after?.Invoke(entry.Value); });
    }

    /// <summary>
    /// The box sprite never changes with the value, only between normal and locked, so the tick and
    /// the word alone show the state. Clicks save the config without any callback.
    /// </summary>
    private void InvertedToggle(string key, string label, string about, ConfigEntry<bool> entry,
        Func<bool> canEdit)
    {
        Row(key, label, about, out RectTransform right);

        Image box = UiKit.Image(right, "Box", UiKit.Ctl("selector-normal"), Color.white, Image.Type.Simple);
        box.preserveAspect = true;
        box.raycastTarget = true;
        UiKit.Rect(box.gameObject, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(30f, 30f), new Vector2(1f, 0.5f));

        Image tick = UiKit.Image(box.transform, "Tick", UiKit.Ctl("selector-checkmark"), Color.white, Image.Type.Simple);
        tick.preserveAspect = true;
        tick.raycastTarget = false;
        UiKit.Stretch(tick.gameObject);

        TextMeshProUGUI state = UiKit.Text(right, "State", "", 15f,
            RefinedUI.Muted, TextAlignmentOptions.MidlineRight);
        UiKit.Rect(state.gameObject, new Vector2(1f, 0.5f), new Vector2(-42f, 0f), new Vector2(150f, 24f),
            new Vector2(1f, 0.5f));

        Button button = null;
        button = box.gameObject.AddComponent<Button>();
        button.targetGraphic = box;
        button.onClick.AddListener(() =>
        {
            if (!(canEdit == null || canEdit())) return;
            entry.Value = !entry.Value;
            Plugin.SaveConfig();
        });

        void Refresh()
        {
            bool mayNow = canEdit == null || canEdit();
            bool on = entry.Value;
            box.sprite = UiKit.Ctl(mayNow ? "selector-normal" : "selector-locked");
            tick.enabled = on;
            state.text = on ? L.Id("ui.settings.on", "On") : L.Id("ui.settings.off", "Off");
            state.color = mayNow ? on ? RefinedUI.Gold : RefinedUI.Muted : RefinedUI.Faint;
        }
        building.Refresh.Add(Refresh);
        Refresh();
        // Locked rows are skipped on a page reset, just as they ignore clicks.
        building.Reset.Add(() => { if (canEdit == null || canEdit()) entry.Value = (bool)entry.DefaultValue; });
    }

    // A drop-down is a plate you click to open a short list. The list hangs
    // off the window, not the page, so the page's scrolling content cannot
    // clip it.
    private void Choice(string key, string label, string about, string[] names, Func<int> get, Action<int> set,
        Func<bool> canEdit = null, string[] tips = null)
    {
        // The button's callback is empty at first; the click handler below opens the list. No
        // Reset action is registered, so a page reset leaves this choice alone.
        Row(key, label, about, out RectTransform right);

        // Clamping keeps a stored index that is out of range from throwing: get() = 5 with three
        // names shows names[2]. names must not be empty.
        Button button = RightButton(right, names[Mathf.Clamp(get(), 0, names.Length - 1)], 212f, () => { });
        TextMeshProUGUI text = button.GetComponentInChildren<TextMeshProUGUI>();

        for (int i = 0; i < 2; i++)
        {
            // Two short gold bars, offset 3px up and down and rotated in opposite directions,
            // drawn near the button's right edge.
            Image arrow = UiKit.Image(button.transform, "Chevron" + i, UiKit.White, RefinedUI.Gold, Image.Type.Simple);
            arrow.preserveAspect = false;
            arrow.raycastTarget = false;
            UiKit.Rect(arrow.gameObject, new Vector2(1f, 0.5f), new Vector2(-14f, i == 0 ? 3f : -3f),
                new Vector2(9f, 1.6f), new Vector2(1f, 0.5f));
            arrow.rectTransform.localRotation = Quaternion.Euler(0f, 0f, i == 0 ? -45f : 45f);
        }

        button.onClick.AddListener(() =>
        {
            if (canEdit != null && !canEdit()) return;
            // Any open list, even one belonging to another row, is closed and the click ends
            // there, so a second click on the plate closes its own list.
            if (dropList != null)
            {
                CloseDrop();
                return;
            }
            DropList((RectTransform)button.transform, names, get(), picked =>
            {
                set(picked);
                // The label is refreshed straight away from get(), which now returns the picked
                // index.
                Refresh();
                Plugin.Log.LogDebug($"[settings] {key} = {names[picked]}");
            }, tips);
        });

        void Refresh()
        {
            if (text != null) text.text = names[Mathf.Clamp(get(), 0, names.Length - 1)];
        }
        building.Refresh.Add(Refresh);
    }

    private void DropList(RectTransform under, string[] names, int chosen, Action<int> pick, string[] tips = null)
    {
        // Only one list can be open at a time. It is built on the window, so the scrolling page
        // content cannot clip it.
        CloseDrop();
        dropList = CreateChoiceList(win, under, names, chosen, pick, tips);
    }
}
