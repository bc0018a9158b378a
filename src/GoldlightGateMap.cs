/*
 * Lets the player pick a destination for a gate on the large Minimap. It draws temporary pins for
 * the portals that GoldlightGate supplies, colours the gate itself, its current link and the
 * chosen candidate, and dims every other pin. Open stores the gate in static state, fills the map
 * from the local list and asks the host, whose answer comes back through Fill with fromHost true.
 * Inscribed handles the host's answer to an inscribe request. Harmony patches on Minimap restyle
 * pins, redraw the link beam, animate the focus fly, handle keys and clicks, and close the mode. A
 * ZNetScene patch clears most static state when the scene is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree;

/// <summary>Карта выбора цели Gold Light Gate: маркеры порталов мира поверх приглушенных прочих.</summary>
public static class GoldlightGateMap
{
    /// <summary>
    /// The gate the map was opened at. It is null while closed, and it is used for the distance
    /// check, the start of the beam, the access check and the link lookup.
    /// </summary>
    private static TeleportWorld gate;
    /// <summary>
    /// The chosen candidate, always an Entry from gates. Fill replaces every entry, so focus is
    /// found again by Id after each refill.
    /// </summary>
    private static Entry focus;
    /// <summary>
    /// Checked by every patch; while false, each Minimap hook lets the normal map behaviour run.
    /// </summary>
    private static bool open;
    /// <summary>
    /// Icon and GoldIcon fill these caches on first use; the ZNetScene OnDestroy patch clears them.
    /// </summary>
    private static Sprite icon;
    private static Sprite goldIcon;
    /// <summary>
    /// Upper bound for the zoom a fly ends at: FocusOn takes Mathf.Min(current, 0.04), so a zoom of
    /// 0.1 goes to 0.04 and a zoom of 0.02 stays at 0.02. A fly therefore only zooms in.
    /// </summary>
    private const float CloseZoom = 0.04f;
    private const float FlyTime = 0.35f;
    /// <summary>
    /// FocusOn writes the fly state and the Update prefix reads it. flyFrom and flyTo are map
    /// offsets, not world positions.
    /// </summary>
    private static bool flying;
    private static float flyStart;
    private static Vector3 flyFrom;
    private static Vector3 flyTo;
    private static float zoomFrom;
    private static float zoomTo;
    /// <summary>
    /// Overlay that draws the link line. Beam creates it lazily under the large pin root and
    /// creates a new one if its parent no longer matches.
    /// </summary>
    private static UI.PortalBeams beams;
    /// <summary>
    /// Panel widgets made by Build. Paint rewrites the two texts and toggles the two buttons.
    /// </summary>
    private static GameObject panel;
    private static TextMeshProUGUI linkedText;
    private static TextMeshProUGUI focusText;
    private static Button inscribe;
    private static Button choose;
    /// <summary>
    /// Dropdown overlay; it is non-null only while the list is shown.
    /// </summary>
    private static GameObject choices;

    public static bool IsOpen => open;

    public static void Open(TeleportWorld at)
    {
        // Returns without opening when there is no map, no gate, or no valid network view, because
        // gateId has to come from the gate's ZDO.
        Minimap map = Minimap.instance;
        if (map == null || at == null)
        {
            return;
        }
        ZNetView nview = at.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid())
        {
            return;
        }
        gate = at;
        gateId = nview.GetZDO().m_uid;
        open = true;
        focus = null;
        // The local list is shown first so pins appear at once. Ask then requests the host's list,
        // which arrives later through Fill with fromHost true.
        Fill(GoldlightGate.Local(), false);
        GoldlightGate.Ask();
        map.SetMapMode(Minimap.MapMode.Large);
        Panel(map, true);
        // Flies to the linked target if one is found, otherwise to the gate itself.
        FocusOn(LinkedEntry() ?? Self(), false);
        Paint();
    }

    /// <summary>Закрывает карту и убирает только временную информацию выбора.</summary>
    private static void Close()
    {
        Minimap map = Minimap.instance;
        // The dropdown is destroyed first, because its clicks would call FocusOn on a closed map.
        HideChoices();
        open = false;
        focus = null;
        gate = null;
        gateId = ZDOID.None;
        flying = false;
        // Clear has to run while gates still holds the entries, since it finds the pins to remove
        // through them.
        Clear(map);
        if (beams != null)
        {
            beams.Lines.Clear();
            beams.Shown = false;
            beams.gameObject.SetActive(false);
        }
        if (map != null)
        {
            Panel(map, false);
            // Switches to the small map only if the map is still large. When Close runs because
            // the player left Large mode, the mode already chosen is left alone.
            if (map.m_mode == Minimap.MapMode.Large)
            {
                map.SetMapMode(Minimap.MapMode.Small);
            }
        }
    }

    private static GoldlightGate.Link Linked()
    {
        // If the gate is gone or its view is invalid, null is passed and the result is whatever
        // LinkOf returns for that.
        ZNetView nview = gate != null ? gate.GetComponent<ZNetView>() : null;
        return GoldlightGate.LinkOf(nview != null && nview.IsValid() ? nview.GetZDO() : null);
    }

    private static Entry LinkedEntry()
    {
        GoldlightGate.Link link = Linked();
        // The link is matched by position through GoldlightGate.Same, not by Id, and the gate's
        // own entry is skipped. The result is null when no listed portal sits at the link's
        // position.
        return link.Valid ? gates.Find(e => e.G.Id != gateId && GoldlightGate.Same(e.G.Pos, link.Pos)) : null;
    }

    private static Entry Self() => gates.Find(e => e.G.Id == gateId);

    /// <summary>Заполняет карту переданными порталами; из ответа хоста держит текущий фокус.</summary>
    internal static void Fill(List<GoldlightGate.Gate> list, bool fromHost)
    {
        // Lists that arrive after the map has closed, such as a late host reply, are dropped.
        if (!open)
        {
            return;
        }
        Minimap map = Minimap.instance;
        HideChoices();
        // The focus is remembered by Id, because Clear throws away the Entry objects.
        ZDOID keep = focus != null ? focus.G.Id : ZDOID.None;
        Clear(map);
        Vector3 from = gate != null ? gate.transform.position : Vector3.zero;
        // Sorts the caller's list in place by horizontal distance from the gate, or from the world
        // origin if there is no gate. The dropdown and Step both follow this nearest-first order.
        list.Sort((a, b) => Utils.DistanceXZ(a.Pos, from).CompareTo(Utils.DistanceXZ(b.Pos, from)));
        foreach (GoldlightGate.Gate g in list)
        {
            gates.Add(new Entry { G = g });
        }
        if (map != null)
        {
            foreach (Entry e in gates)
            {
                // Each entry keeps its pin in Entry.Pin so Clear and Style can find it again. Gold
                // gates use the gold icon.
                e.Pin = new Minimap.PinData
                {
                    m_name = GoldlightGate.NameOf(e.G.Tag),
                    m_type = Minimap.PinType.None,
                    m_icon = e.G.Gold ? GoldIcon() : Icon(),
                    m_pos = e.G.Pos,
                    m_save = false
                };
                // Name data is attached so the pin shows a label, which Style recolours to match
                // the icon.
                e.Pin.m_NamePinData = new Minimap.PinNameData(e.Pin);
                map.m_pins.Add(e.Pin);
            }
            map.m_pinUpdateRequired = true;
        }
        // A focus that is no longer listed becomes null here.
        focus = gates.Find(e => e.G.Id == keep);
        // Only a host reply redirects the focus, and only when it is empty or on the gate itself.
        // The focus then moves to the linked target without a fly.
        if (fromHost && (focus == null || focus.G.Id == gateId) && LinkedEntry() != null)
        {
            focus = LinkedEntry();
        }
        Paint();
    }

    /// <summary>
    /// Removes only this class's pins, both the marker and the list item, and leaves other map pins
    /// alone. gates is emptied even when there is no map.
    /// </summary>
    private static void Clear(Minimap map)
    {
        if (map != null && map.m_pins != null)
        {
            foreach (Entry e in gates)
            {
                if (e.Pin != null)
                {
                    map.DestroyPinMarker(e.Pin);
                    map.m_pins.Remove(e.Pin);
                }
            }
        }
        gates.Clear();
        if (map != null)
        {
            map.m_pinUpdateRequired = true;
        }
    }

    private static Sprite Icon()
    {
        if (icon != null)
        {
            return icon;
        }
        /// <summary>Иконка портала своего класса; если не нашлась — штатная иконка карты.</summary>
        Sprite s = ZNetScene.instance?.GetPrefab("portal_wood")?.GetComponent<Piece>()?.m_icon ??
                   Minimap.instance?.GetSprite(Minimap.PinType.Icon4);
        icon = s;
        return s;
    }

    private static Sprite GoldIcon()
    {
        if (goldIcon != null)
        {
            return goldIcon;
        }
        // Falls back to the plain portal icon.
        Sprite s = ZNetScene.instance?.GetPrefab("PT_GoldlightGate")?.GetComponent<Piece>()?.m_icon ?? Icon();
        goldIcon = s;
        return s;
    }

    private static void Style(Minimap __instance)
    {
        // Runs after every UpdatePins and from the Update postfix, but only while the mode is open
        // in Large view.
        if (!open || __instance.m_mode != Minimap.MapMode.Large)
        {
            return;
        }
        // Rebuilt on every call, so it holds exactly the pins in gates that have a pin.
        mine.Clear();
        GoldlightGate.Link link = Linked();
        foreach (Entry e in gates)
        {
            if (e.Pin == null)
            {
                continue;
            }
            mine.Add(e.Pin);
            Image img = e.Pin.m_iconElement;
            if (img == null)
            {
                continue;
            }
            // Colour priority is self, then picked, then linked, then gold, then plain. A focused
            // linked target shows the picked colour. Scale uses another order: picked 2.1, linked
            // 1.8, self 1.3, others 1.6. So the gate itself while focused is drawn at 2.1 but in
            // its half-transparent colour.
            bool self = e.G.Id == gateId, pick = e == focus, linkedTo = link.Valid && !self && GoldlightGate.Same(e.G.Pos, link.Pos);
            img.color = self ? Here : pick ? Picked : linkedTo ? LinkedTo : e.G.Gold ? Gold : Portal;
            img.rectTransform.localScale = Vector3.one * (pick ? 2.1f : linkedTo ? 1.8f : self ? 1.3f : 1.6f);
            if (e.Pin.m_NamePinData?.PinNameText != null)
            {
                e.Pin.m_NamePinData.PinNameText.color = img.color;
            }
        }
        foreach (Minimap.PinData pd in __instance.m_pins)
        {
            if (!mine.Contains(pd) && pd.m_iconElement != null)
            {
                /// <summary>Прочие маркеры карты приглушены, но остаются видимыми как ориентиры.</summary>
                Color c = pd.m_iconElement.color;
                // Pins that are not ours keep their hue, but alpha is capped at 0.3 and scale set
                // to 0.6. Because Min is used, running this every frame gives the same result.
                pd.m_iconElement.color = new Color(c.r, c.g, c.b, Mathf.Min(c.a, Muted.a));
                pd.m_iconElement.rectTransform.localScale = Vector3.one * 0.6f;
                TMP_Text t = pd.m_NamePinData?.PinNameText;
                if (t != null)
                {
                    t.color = new Color(t.color.r, t.color.g, t.color.b, Muted.a);
                }
            }
        }
    }

    /// <summary>Выбор пункта назначения и короткий плавный полет без резкого телепорта карты.</summary>
    private static void FocusOn(Entry e, bool instant)
    {
        // Closes the dropdown and updates the panel text before any early return, so the text is
        // updated even without a map or player.
        HideChoices();
        focus = e;
        Paint();
        Minimap map = Minimap.instance;
        Player p = Player.m_localPlayer;
        if (e == null || map == null || p == null)
        {
            return;
        }
        // The code treats m_mapOffset as an offset from the local player, so the target is the
        // portal position minus the player position, flattened to y = 0.
        flyFrom = offset(map);
        flyTo = e.G.Pos - p.transform.position;
        flyTo.y = 0;
        zoomFrom = map.LargeZoom;
        zoomTo = Mathf.Min(map.LargeZoom, CloseZoom);
        flyStart = Time.unscaledTime;
        // With instant, the values are set at once; otherwise the Update prefix animates them from
        // flyStart.
        flying = !instant;
        if (instant)
        {
            offset(map) = flyTo;
            map.LargeZoom = zoomTo;
        }
        map.m_pinUpdateRequired = true;
    }

    private static void Step(int dir)
    {
        // Cycles only through other portals, in the nearest-first order of gates.
        List<Entry> list = gates.FindAll(e => e.G.Id != gateId);
        if (list.Count == 0)
        {
            return;
        }
        int i = focus != null ? list.IndexOf(focus) : -1;
        // With no usable focus, +1 picks the first entry and -1 the last. Otherwise the index
        // wraps: with 3 entries, index 0 and dir -1 gives ((0-1)%3+3)%3 = 2.
        i = i < 0 ? dir > 0 ? 0 : list.Count - 1 : ((i + dir) % list.Count + list.Count) % list.Count;
        FocusOn(list[i], false);
    }

    private static Vector2 Gui(Minimap map, Vector3 world)
    {
        // WorldToMapPoint writes the map point into args[1] and args[2]. These, with the large map
        // image's uvRect and rect, go to MapPointToLocalGuiPos to get a local GUI position.
        object[] args = { world, 0f, 0f };
        worldToMap.Invoke(map, args);
        RawImage img = map.m_mapImageLarge;
        return (Vector2)mapToGui.Invoke(map, new[] { args[1], args[2], (object)img.uvRect, (object)img.rectTransform.rect });
    }

    /// <summary>Слой луча к связанной цели; каждый кадр перестраивает собственные сегменты.</summary>
    private static void Beam(Minimap map)
    {
        GoldlightGate.Link link = Linked();
        RectTransform root = map.m_pinRootLarge;
        if (root == null)
        {
            return;
        }
        // A new overlay is built when there is none or when the pin root has changed.
        if (beams == null || beams.transform.parent != root)
        {
            GameObject go = new GameObject("PT_GoldGateBeam", typeof(RectTransform));
            go.transform.SetParent(root, false);
            beams = go.AddComponent<UI.PortalBeams>();
            beams.Standalone = true;
            beams.LitDim = new Color32(90, 20, 96, 255);
            beams.LitCore = new Color32(236, 92, 214, 255);
            beams.LitBright = new Color32(255, 214, 248, 255);
            // The overlay fills the pin root exactly, with its pivot at the bottom-left corner.
            RectTransform rt = beams.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = Vector2.zero;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }
        beams.gameObject.SetActive(true);
        // As first sibling it renders before the pins, so they are drawn over the beam.
        beams.transform.SetAsFirstSibling();
        // Lines are rebuilt every frame. There is at most one line, from the gate to the linked
        // position.
        beams.Lines.Clear();
        if (link.Valid && gate != null)
        {
            beams.Lines.Add(new UI.PortalBeams.Beam { From = Gui(map, gate.transform.position), To = Gui(map, link.Pos), Lit = true });
        }
        beams.Shown = beams.Lines.Count > 0;
        // Forces a mesh rebuild, since the line ends move with every pan and zoom.
        beams.SetVerticesDirty();
    }

    private static void Panel(Minimap map, bool show)
    {
        Transform root = map != null && map.m_largeRoot != null ? map.m_largeRoot.transform : null;
        if (root == null)
        {
            return;
        }
        // The panel is built only when it is being shown. Hiding a panel that does not exist does
        // nothing.
        if (panel == null || panel.transform.parent != root)
        {
            if (!show)
            {
                return;
            }
            // On a failed build, the partly built panel is destroyed and the error is reported.
            // panel stays null, so the next show tries again.
            try { Build(root); } catch (Exception e) { if (panel != null) { UnityEngine.Object.Destroy(panel); } panel = null; Guard.Report("карта Врат начертаний", e); return; }
        }
        panel.SetActive(show);
        if (show)
        {
            // Put last so it draws above the rest of the large map UI.
            panel.transform.SetAsLastSibling();
        }
    }

    private static void Build(Transform root)
    {
        /// <summary>Единая панель: текущая связь, выпадающий выбор и кнопки действий.</summary>
        RectTransform r = UI.RefinedUI.Window(root, "PT_GoldGate", 620, 210, out _, L.Id("piece.PT_GoldlightGate.name", "Inscription Gate"));
        // Anchored at bottom centre, 60 units above the bottom edge.
        r.anchorMin = r.anchorMax = new Vector2(.5f, 0);
        r.pivot = new Vector2(.5f, 0);
        r.anchoredPosition = new Vector2(0, 60);
        panel = r.gameObject;
        linkedText = UI.UiKit.Text(r, "Linked", "", 16, UI.UiKit.Dim, TextAlignmentOptions.Center, false);
        UI.UiKit.Rect(linkedText.gameObject, new Vector2(.5f, 1), new Vector2(0, -74), new Vector2(560, 24));
        linkedText.textWrappingMode = TextWrappingModes.NoWrap;
        linkedText.enableAutoSizing = true;
        linkedText.fontSizeMin = 12;
        linkedText.fontSizeMax = 16;
        choose = UI.UiKit.Button(r, "", new Vector2(.5f, 1), new Vector2(0, -110), new Vector2(420, 40), ToggleChoices, 20);
        choose.gameObject.name = "PT_GoldGateChoose";
        // The text of the choose button shows the focused portal. Paint rewrites it.
        focusText = choose.GetComponentInChildren<TextMeshProUGUI>();
        UI.UiKit.Stretch(focusText.gameObject, 16, 34, 3, 3);
        TextMeshProUGUI arrow = UI.UiKit.Text(choose.transform, "DropdownArrow", "▶", 16, UI.UiKit.Gold, TextAlignmentOptions.Center, false);
        UI.UiKit.Rect(arrow.gameObject, new Vector2(1, .5f), new Vector2(-20, 0), new Vector2(22, 22));
        // The right-pointing glyph is turned by -90 degrees so it points down.
        arrow.rectTransform.localRotation = Quaternion.Euler(0, 0, -90);
        focusText.textWrappingMode = TextWrappingModes.NoWrap;
        focusText.enableAutoSizing = true;
        focusText.fontSizeMin = 14;
        focusText.fontSizeMax = 22;
        UI.UiKit.Button(r, "◀", new Vector2(.5f, 1), new Vector2(-250, -110), new Vector2(56, 40), () => Step(-1), 22);
        UI.UiKit.Button(r, "▶", new Vector2(.5f, 1), new Vector2(250, -110), new Vector2(56, 40), () => Step(1), 22);
        inscribe = UI.UiKit.Button(r, L.Id("ui.goldgate.inscribe", "Inscribe link"), new Vector2(.5f, 0), new Vector2(-105, 34), new Vector2(190, 44), DoInscribe, 18, true);
        UI.UiKit.Button(r, L.Id("ui.goldgate.close", "Close"), new Vector2(.5f, 0), new Vector2(105, 34), new Vector2(190, 44), Close, 18);
    }

    /// <summary>
    /// The distance is measured horizontally from the player, not from the gate, and rounded. It
    /// shows 0 when there is no local player.
    /// </summary>
    private static string ChoiceLabel(Entry e) => string.Format(L.Id("ui.goldgate.focus", "{0} · {1} m"), GoldlightGate.NameOf(e.G.Tag), Player.m_localPlayer != null ? Mathf.RoundToInt(Utils.DistanceXZ(Player.m_localPlayer.transform.position, e.G.Pos)) : 0);

    private static void HideChoices()
    {
        if (choices != null)
        {
            // Deactivated first because Object.Destroy only takes effect at the end of the frame,
            // and until then the overlay would still catch clicks.
            choices.SetActive(false);
            UnityEngine.Object.Destroy(choices);
            choices = null;
        }
    }

    private static void ToggleChoices()
    {
        // A second press on the choose button closes the list.
        if (choices != null)
        {
            HideChoices();
            return;
        }
        List<Entry> list = gates.FindAll(e => e.G.Id != gateId);
        if (!open || panel == null || list.Count == 0)
        {
            return;
        }
        // A transparent full-screen button under the list. Clicking anywhere outside a row closes
        // the dropdown.
        choices = new GameObject("PT_GoldGateChoices", typeof(RectTransform), typeof(Image), typeof(Button));
        choices.transform.SetParent(panel.transform.parent, false);
        UI.UiKit.Stretch(choices, 0, 0, 0, 0);
        Image blocker = choices.GetComponent<Image>();
        blocker.color = Color.clear;
        blocker.raycastTarget = true;
        Button b = choices.GetComponent<Button>();
        b.targetGraphic = blocker;
        b.transition = Selectable.Transition.None;
        b.onClick.AddListener(HideChoices);
        // Each row is 40 high plus 12 of padding, capped at 330: 5 portals give 212, 9 give 372,
        // which is cut to 330 and scrolls.
        float popH = Mathf.Min(330, list.Count * 40 + 12);
        Image pop = UI.UiKit.DarkPanel(choices.transform, "PortalList", new Color32(14, 20, 25, 255), UI.UiKit.Gold, 1.5f);
        RectTransform pr = pop.rectTransform;
        pr.anchorMin = pr.anchorMax = new Vector2(.5f, 0);
        pr.pivot = new Vector2(.5f, 0);
        pr.anchoredPosition = new Vector2(0, 220);
        pr.sizeDelta = new Vector2(480, popH);
        GameObject view = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D), typeof(Image));
        view.transform.SetParent(pop.transform, false);
        UI.UiKit.Stretch(view, 6, 6, 6, 6);
        view.GetComponent<Image>().color = Color.clear;
        GameObject content = new GameObject("Content", typeof(RectTransform));
        content.transform.SetParent(view.transform, false);
        RectTransform cr = (RectTransform)content.transform;
        cr.anchorMin = new Vector2(0, 1);
        cr.anchorMax = Vector2.one;
        cr.pivot = new Vector2(.5f, 1);
        cr.sizeDelta = new Vector2(0, list.Count * 40);
        cr.anchoredPosition = Vector2.zero;
        ScrollRect sr = pop.gameObject.AddComponent<ScrollRect>();
        sr.viewport = (RectTransform)view.transform;
        sr.content = cr;
        sr.horizontal = false;
        sr.vertical = true;
        sr.movementType = ScrollRect.MovementType.Clamped;
        UI.UiKit.Wheel(sr, 40);
        for (int i = 0; i < list.Count; i++)
        {
            Entry entry = list[i];
            // Each loop run has its own entry variable, so every row's lambda focuses its own
            // portal. The row matching focus gets the last argument true.
            UI.UiKit.Button(cr, ChoiceLabel(entry), new Vector2(.5f, 1), new Vector2(0, -20 - i * 40), new Vector2(460, 38), () => FocusOn(entry, false), 18, entry == focus).gameObject.name = "PortalChoice_" + i;
        }
        int fi = focus == null ? 0 : Mathf.Max(0, list.IndexOf(focus));
        // Canvases are updated before the scroll position is set, so the content height just set
        // is used.
        Canvas.ForceUpdateCanvases();
        // Scrolls so the focused row is in view: 1 is the top, and with 5 rows and focus at index
        // 2 this gives 1 - 2/4 = 0.5. If focus is the gate itself, IndexOf gives -1, which is
        // raised to 0 (top).
        sr.verticalNormalizedPosition = list.Count <= 1 ? 1 : 1 - (float)fi / (list.Count - 1);
    }

    private static void DoInscribe()
    {
        // Inscribing needs an open map and a focused portal other than the gate itself.
        if (!open || focus == null || focus.G.Id == gateId)
        {
            return;
        }
        if (gate != null && !PrivateArea.CheckAccess(gate.transform.position, 0, true))
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return;
        }
        // The button stays disabled until a later Paint, such as the one in Inscribed, enables it
        // again based on the link state.
        GoldlightGate.Inscribe(gateId, focus.G.Id);
        if (focusText != null)
        {
            focusText.text = L.Id("ui.goldgate.inscribing", "Inscribing…");
        }
        if (inscribe != null)
        {
            inscribe.interactable = false;
        }
    }

    /// <summary>Ответ хоста. Пустой target — целевой портал уже снесли до окончания запроса.</summary>
    internal static void Inscribed(ZDOID g, ZDOID target)
    {
        // Replies for another gate, or replies that arrive after closing, are ignored.
        if (!open || g != gateId)
        {
            return;
        }
        Player p = Player.m_localPlayer;
        if (target.IsNone())
        {
            if (p != null)
            {
                p.Message(MessageHud.MessageType.Center, L.Id("ui.goldgate.failed", "The link could not be inscribed: the portal is gone"));
            }
        }
        else
        {
            // The target may not be in the current list; NameOf then receives null.
            Entry e = gates.Find(x => x.G.Id == target);
            if (p != null)
            {
                p.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.goldgate.done", "The gate now leads to {0}"), GoldlightGate.NameOf(e != null ? e.G.Tag : null)));
            }
            GameObject fx = WaveFx.Resolve("vfx_offering");
            if (fx != null && gate != null)
            {
                UnityEngine.Object.Instantiate(fx, gate.transform.position + Vector3.up * 1.5f, Quaternion.identity);
            }
        }
        // Requests a fresh list. Its Fill with fromHost true can move the focus to the new link.
        GoldlightGate.Ask();
        Paint();
    }

    private static void Paint()
    {
        Minimap map = Minimap.instance;
        if (map != null)
        {
            map.m_pinUpdateRequired = true;
        }
        if (linkedText == null || focusText == null)
        {
            return;
        }
        GoldlightGate.Link link = Linked();
        // The link is read again from the gate's ZDO each time, so the text follows changes made
        // by the host.
        linkedText.text = link.Valid ? string.Format(L.Id("ui.goldgate.linked", "Linked to: {0}"), "<color=#F07AE0>" + GoldlightGate.NameOf(link.Name) + "</color>") : L.Id("ui.goldgate.no-link-short", "No link inscribed");
        // The gate itself is not counted as a candidate.
        int count = gates.Count(e => e.G.Id != gateId);
        if (focus == null || focus.G.Id == gateId)
        {
            focusText.text = count > 0 ? L.Id("ui.goldgate.pick", "Pick a portal from the list or map") : L.Id("ui.goldgate.alone", "No other portals in this world");
        }
        else
        {
            focusText.text = ChoiceLabel(focus);
        }
        if (choose != null)
        {
            choose.interactable = count > 0;
        }
        if (inscribe != null)
        {
            // Enabled only for another portal that is not already the linked position, so
            // inscribing the current link again is not offered.
            inscribe.interactable = focus != null && focus.G.Id != gateId && (!link.Valid || !GoldlightGate.Same(link.Pos, focus.G.Pos));
        }
    }

    /// <summary>
    /// Entries in the order of the last Fill, nearest to the gate first.
    /// </summary>
    private static readonly List<Entry> gates = new List<Entry>();
    private static ZDOID gateId = ZDOID.None;
    private static readonly Color Portal = new Color(.85f, .90f, 1f, 1), Gold = new Color(.85f, .5f, 1f, 1);
    private static readonly Color Picked = new Color(1f, .95f, .55f, 1), LinkedTo = new Color(1f, .45f, .9f, 1), Here = new Color(1, 1, 1, .5f);
    private static readonly Color Muted = new Color(1f, 1f, 1f, .3f);
    /// <summary>
    /// The set of pins this class owns, used by Style to tell them from all other map pins.
    /// </summary>
    private static readonly HashSet<Minimap.PinData> mine = new HashSet<Minimap.PinData>();
    /// <summary>
    /// Read and write access by ref to Minimap's private map offset; both FocusOn and the fly use
    /// it.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, Vector3> offset = AccessTools.FieldRefAccess<Minimap, Vector3>("m_mapOffset");
    private static readonly Func<Minimap, Vector3, Vector3> screenToWorld = AccessTools.MethodDelegate<Func<Minimap, Vector3, Vector3>>(AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint"));
    /// <summary>Перевод мирового пути в экран той же формулой, что у штатных пинов.</summary>
    private static readonly System.Reflection.MethodInfo worldToMap = AccessTools.Method(typeof(Minimap), "WorldToMapPoint");
    /// <summary>
    /// The parameter types pick one exact overload of MapPointToLocalGuiPos.
    /// </summary>
    private static readonly System.Reflection.MethodInfo mapToGui = AccessTools.Method(typeof(Minimap), "MapPointToLocalGuiPos", new[] { typeof(float), typeof(float), typeof(Rect), typeof(Rect) });
    /// <summary>
    /// Pin is null when Fill ran without a map.
    /// </summary>
    private sealed class Entry { public GoldlightGate.Gate G; public Minimap.PinData Pin; }

    /// <summary>Подкраска маркеров карты, открытой у Gold Light Gate.</summary>
    [HarmonyPatch(typeof(Minimap), "UpdatePins")] private static class Pins { private static void Postfix(Minimap __instance) => GoldlightGateMap.Style(__instance); }

    [HarmonyPatch(typeof(Minimap), "Update")] private static class Tick
    {
        /// <summary>Плавный полет короткие 0.35 c; зажатая левая кнопка мыши прерывает полет.</summary>
        private static void Prefix(Minimap __instance)
        {
            // Does nothing unless a fly is running.
            if (!GoldlightGateMap.open || !GoldlightGateMap.flying)
            {
                return;
            }
            // Holding the left button cancels the fly so the user's drag takes over. The 0.05 s
            // grace lets a button still held from the click that started the fly pass.
            if (ZInput.GetMouseButton(0) && Time.unscaledTime - GoldlightGateMap.flyStart > .05f)
            {
                GoldlightGateMap.flying = false;
                return;
            }
            float k = Mathf.Clamp01((Time.unscaledTime - GoldlightGateMap.flyStart) / .35f);
            // Quadratic ease-out: k = 0.5 gives e = 0.75, so most of the movement happens early.
            float e = 1 - (1 - k) * (1 - k);
            GoldlightGateMap.offset(__instance) = Vector3.Lerp(GoldlightGateMap.flyFrom, GoldlightGateMap.flyTo, e);
            __instance.LargeZoom = Mathf.Lerp(GoldlightGateMap.zoomFrom, GoldlightGateMap.zoomTo, e);
            __instance.m_pinUpdateRequired = true;
            if (k >= 1)
            {
                GoldlightGateMap.flying = false;
            }
        }

        private static void Postfix(Minimap __instance)
        {
            if (!GoldlightGateMap.open)
            {
                return;
            }
            Player p = Player.m_localPlayer;
            /// <summary>Выход кнопкой карты, смертью или отходом автоматически отменяет режим.</summary>
            if (__instance.m_mode != Minimap.MapMode.Large || (UnityEngine.Object)p == null || p.IsDead() ||
                (UnityEngine.Object)GoldlightGateMap.gate == null || Vector3.Distance(p.transform.position, GoldlightGateMap.gate.transform.position) > 10)
            {
                GoldlightGateMap.Close();
                return;
            }
            if (ZInput.GetKeyDown(KeyCode.LeftArrow))
            {
                GoldlightGateMap.Step(-1);
            }
            else if (ZInput.GetKeyDown(KeyCode.RightArrow))
            {
                GoldlightGateMap.Step(1);
            }
            // Runs every frame as well as after UpdatePins, so pins created or reset by the map
            // are restyled at once.
            GoldlightGateMap.Style(__instance);
            GoldlightGateMap.Beam(__instance);
        }
    }

    /// <summary>Клик фиксирует ближайший портал; правый клик не удаляет маркеры.</summary>
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")] private static class Click
    {
        private static bool Prefix(Minimap __instance)
        {
            if (!GoldlightGateMap.open)
            {
                return true;
            }
            Vector3 sp = ZInput.pointerPosition, at = GoldlightGateMap.screenToWorld(__instance, sp);
            // The pick radius is the world distance covered by 40 screen pixels at the current
            // zoom.
            float scale = Utils.DistanceXZ(at, GoldlightGateMap.screenToWorld(__instance, sp + new Vector3(40, 0, 0)));
            GoldlightGateMap.Entry best = null;
            float bd = float.MaxValue;
            foreach (GoldlightGateMap.Entry e in GoldlightGateMap.gates)
            {
                // The gate itself can never be picked.
                if (e.G.Id == GoldlightGateMap.gateId)
                {
                    continue;
                }
                float d = Utils.DistanceXZ(at, e.G.Pos);
                if (d < bd)
                {
                    bd = d;
                    best = e;
                }
            }
            // The nearest portal is taken only if it lies within the radius, with a floor of 1
            // unit. If 40 pixels span 250 units, a portal 200 units from the click is picked.
            if (best != null && bd <= Mathf.Max(scale, 1))
            {
                GoldlightGateMap.FocusOn(best, false);
            }
            // While open, the normal left-click handler is always skipped, even when nothing was
            // picked.
            return false;
        }
    }
    [HarmonyPatch(typeof(Minimap), "OnMapDblClick")] private static class DblClick
    {
        /// <summary>
        /// While open, double clicks do nothing.
        /// </summary>
        private static bool Prefix() => !GoldlightGateMap.open;
    }
    [HarmonyPatch(typeof(Minimap), "RemovePinUnderPointer")] private static class RightClick
    {
        /// <summary>
        /// Pins are kept while open, so this class's markers cannot be removed.
        /// </summary>
        private static bool Prefix() => !GoldlightGateMap.open;
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")] private static class Exit
    {
        /// <summary>
        /// Drops scene references and caches when the scene is torn down, so a later Open starts
        /// with nothing left over from it.
        /// </summary>
        private static void Prefix()
        { GoldlightGateMap.HideChoices(); GoldlightGateMap.open = false; GoldlightGateMap.gates.Clear(); GoldlightGateMap.focus = null; GoldlightGateMap.gate = null; GoldlightGateMap.icon = null; GoldlightGateMap.goldIcon = null; GoldlightGateMap.panel = null; GoldlightGateMap.beams = null; }
    }
}
