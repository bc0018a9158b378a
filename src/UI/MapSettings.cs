/*
 * Adds a settings cog and a hidden settings window to the large map, and resizes map pins and the
 * player's own marker from config values. A Harmony postfix on Minimap.Start builds the UI under
 * the large map root. A postfix on Minimap.Update rebuilds it every three seconds while the large
 * map is shown without the cog, raises the cog and window when the large map opens, and repaints
 * an open window every 15 frames. Each row builder adds a painter closure to a shared list, and
 * Paint runs them to match the controls to the config entries. Build relies on static layout
 * state: box must be set before any row is added, and y moves downward as rows are placed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Jotunn.Managers;
using BepInEx.Configuration;
using HarmonyLib;

namespace PassiveTree.UI
{
    // Map customisation. A small cog in the corner of the large map opens a
    // panel of map settings: mark icons, their size and names, merging of
    // nearby marks, player marker sizes and quick mark sharing.
    public static class MapSettings
    {
        /// <summary>
        /// Multiplier applied on top of every user size, so a setting of 1 draws pins at 1.2 times
        /// the map's own size.
        /// </summary>
        public const float BaseScale = 1.2f;

        /// <summary>
        /// A missing entry counts as 1, and the value is clamped to the slider's 0.5–2 range; for
        /// example, 3 in the config gives 1.2 × 2 = 2.4.
        /// </summary>
        public static float IconScale => BaseScale * Mathf.Clamp(Plugin.MapIconSize?.Value ?? 1f, 0.5f, 2f);
        /// <summary>
        /// The arrow range is wider, 0.5–2.5, matching its slider, so the largest setting gives 1.2
        /// × 2.5 = 3.0.
        /// </summary>
        public static float ArrowScale => BaseScale * Mathf.Clamp(Plugin.MapPlayerArrowSize?.Value ?? 1f, 0.5f, 2.5f);
        public static float OthersScale => BaseScale * Mathf.Clamp(Plugin.MapOtherPlayersSize?.Value ?? 1f, 0.5f, 2.5f);

        private static readonly Color Hair = new Color32(30, 38, 43, 255);
        /// <summary>
        /// The window's GameObject and RectTransform are both null until a build succeeds, and are
        /// reset to null after a failed one; the cog click and Paint check panel for this.
        /// </summary>
        private static GameObject panel;
        private static RectTransform box;
        /// <summary>
        /// Closures that copy current config values into the controls, one per toggle, cycle or
        /// slider.
        /// </summary>
        private static readonly List<Action> painters = new List<Action>();
        /// <summary>
        /// The size each player marker had when first seen, so scaling always starts from that size
        /// and never compounds from frame to frame.
        /// </summary>
        private static readonly Dictionary<RectTransform, Vector2> markerBase = new Dictionary<RectTransform, Vector2>();

        private const float Width = 460f;
        private const float Pad = 24f;   // inset from the panel edges
        private const float RowH = 38f;
        /// <summary>
        /// Layout cursor: the top offset, negative and growing downward, of the next heading or row
        /// in the window.
        /// </summary>
        private static float y;

        /// <summary>
        /// Time.time before which Update will not attempt another build.
        /// </summary>
        private static float retryAt;
        /// <summary>
        /// Whether the map was in large mode on the previous Update, used to catch the frame it
        /// switches into large mode.
        /// </summary>
        private static bool wasLarge;

        [HarmonyPatch(typeof(Minimap), "Start")]
        private static class Minimap_Start
        {
            private static void Postfix(Minimap __instance) => TryBuild(__instance);
        }

        private static void TryBuild(Minimap map)
        {
            // A child named PT_MapGear marks the UI as built, so repeated calls change nothing.
            Transform root = map != null && map.m_largeRoot != null ? map.m_largeRoot.transform : null;
            if (root == null || root.Find("PT_MapGear") != null)
                return;
            try
            {
                Build(map);
            }
            catch (Exception e)
            {
                // A partial build would otherwise be accepted by the "already
                // built" check forever. Drop the pieces so the next try starts
                // clean.
                Transform gear = root.Find("PT_MapGear");
                // Destroy is deferred to the end of the frame, but the retry in Update waits three
                // seconds, so the old pieces are gone by then.
                if (gear != null) UnityEngine.Object.Destroy(gear.gameObject);
                Transform panelTf = root.Find("PT_MapSettings");
                if (panelTf != null) UnityEngine.Object.Destroy(panelTf.gameObject);
                panel = null;
                box = null;
                Guard.Report("карта: настройки карты", e);
            }
        }

        private static void Build(Minimap map)
        {
            Transform root = map.m_largeRoot != null ? map.m_largeRoot.transform : null;
            if (root == null || root.Find("PT_MapGear") != null)
                return;
            // Closures from an earlier build would point at destroyed widgets, so the list starts
            // empty.
            painters.Clear();

            // Settings gear in the top right corner of the map.
            Image gear = UiKit.Image(root, "PT_MapGear", UiKit.SettingsGear,
                Color.white, Image.Type.Simple);
            gear.preserveAspect = true;
            gear.raycastTarget = true;
            // Pinned to the map's top-right corner, 26 units in, 52 units square.
            UiKit.Rect(gear.gameObject, new Vector2(1f, 1f), new Vector2(-26f, -26f),
                new Vector2(52f, 52f), new Vector2(1f, 1f));
            Button gearButton = gear.gameObject.AddComponent<Button>();
            gearButton.targetGraphic = gear;
            gearButton.onClick.AddListener(() =>
            {
                if (panel == null) return;
                panel.SetActive(!panel.activeSelf);
                // When the window has just opened, its controls show current values; when it has
                // just closed, Paint returns at once.
                Paint();
            });

            // A labelled window rather than a strip of the map.
            box = RefinedUI.Window(root, "PT_MapSettings", Width, 600f, out _,
                L.Id("ui.map.settings", "Map settings"));

            // Pinned top right, just under the cog, whose bottom edge sits at -78.
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(1f, 1f);
            box.anchoredPosition = new Vector2(-26f, -86f);
            panel = box.gameObject;
            // The first heading starts 70 units below the window top, below the window's title.
            y = -70f;

            Section("Marks", L.Id("ui.map.section-marks", "Marks"));

            Toggle("Icons", L.Id("ui.map.custom-icons", "PoV icons"),
                () => Plugin.CustomMapIcons?.Value ?? true,
                () =>
                {
                    if (Plugin.CustomMapIcons == null) return;
                    Plugin.CustomMapIcons.Value = !Plugin.CustomMapIcons.Value;
                    MapIcons.Refresh();
                });
            Slider("Size", L.Id("ui.map.icon-size", "Icon size"),
                Plugin.MapIconSize, 0.5f, 2f);
            Toggle("Names", L.Id("ui.map.mark-names", "Mark names"),
                () => Plugin.MapMarkNames?.Value ?? true,
                () =>
                {
                    if (Plugin.MapMarkNames == null) return;
                    Plugin.MapMarkNames.Value = !Plugin.MapMarkNames.Value;
                    MapSnap.Refresh();
                });
            Cycle("Snap", L.Id("ui.map.snap", "Merge nearby marks"),
                () =>
                {
                    // A missing entry reads as Off.
                    float m = Plugin.MapSnapDistance?.Value ?? 0f;
                    return m <= 0f ? L.Id("ui.map.snap-off", "Off")
                                   : Mathf.RoundToInt(m) + " m";
                },
                () =>
                {
                    if (Plugin.MapSnapDistance == null) return;
                    // Off, then a few reasonable merge ranges.
                    float[] steps = { 0f, 25f, 50f, 100f, 200f };
                    // A stored value that matches no step leaves current at 0, so the next click
                    // gives 25. For example, 50 is index 2 and goes to 100, and 200 wraps back to
                    // 0 (Off).
                    int current = 0;
                    for (int i = 0; i < steps.Length; i++)
                        if (Mathf.Approximately(steps[i], Plugin.MapSnapDistance.Value)) current = i;
                    Plugin.MapSnapDistance.Value = steps[(current + 1) % steps.Length];
                    MapSnap.Refresh();
                });
            // Rune monolith zones on the map, on and off here.
            if (Plugin.ShowMonolithZones != null)
                Toggle("Monoliths", L.Id("ui.monolith-zones.show-rune-monoliths", "Show rune monoliths"),
                       () => Plugin.ShowMonolithZones?.Value ?? true,
                       () => { var e = Plugin.ShowMonolithZones; if (e != null) e.Value = !e.Value; });

            Section("Players", L.Id("ui.map.section-players", "Players"));
            Slider("Arrow", L.Id("ui.map.player-arrow", "Your arrow"),
                Plugin.MapPlayerArrowSize, 0.5f, 2.5f);
            Slider("Others", L.Id("ui.map.other-players", "Other players"),
                Plugin.MapOtherPlayersSize, 0.5f, 2.5f);

            Section("Quick", L.Id("ui.map.quick-mark", "Quick Mark"));
            Toggle("Share", L.Id("ui.map.share-quick-marks", "Share quick marks"),
                () => Plugin.ShareQuickMarks?.Value ?? true,
                () =>
                {
                    if (Plugin.ShareQuickMarks == null) return;
                    Plugin.ShareQuickMarks.Value = !Plugin.ShareQuickMarks.Value;
                });

            // Height comes from the cursor plus an 18-unit bottom margin; for example, a cursor at
            // -400 gives a window 418 tall.
            box.sizeDelta = new Vector2(Width, -y + 18f);
            panel.SetActive(false);
        }

        // A small gold section heading in the settings style.
        private static void Section(string id, string title)
        {
            // Every heading except the first gets an extra 10-unit gap above it, because only the
            // first sits at -70, above -76.
            if (y < -76f) y -= 10f;
            var head = UiKit.Text(box, id + "Head", title, 15f, RefinedUI.Gold,
                TextAlignmentOptions.BottomLeft, false);
            UiKit.Rect(head.gameObject, new Vector2(0f, 1f), new Vector2(Pad, y),
                new Vector2(Width - Pad * 2f, 24f), new Vector2(0f, 1f));
            var rule = UiKit.Image(box, id + "Line", UiKit.White, Hair);
            rule.raycastTarget = false;
            UiKit.Rect(rule.gameObject, new Vector2(0f, 1f), new Vector2(Pad, y - 26f),
                new Vector2(Width - Pad * 2f, 1f), new Vector2(0f, 1f));
            // Steps past the 24-unit heading and the rule placed 26 units below its top.
            y -= 32f;
        }

        private static RectTransform Row(string id, string label, out TextMeshProUGUI text,
                                         Action click = null)
        {
            RectTransform row = UiKit.Go("Row" + id, box).GetComponent<RectTransform>();
            // Rows are inset 16 units from each side of the window.
            UiKit.Rect(row.gameObject, new Vector2(0f, 1f), new Vector2(16f, y),
                new Vector2(Width - 32f, RowH), new Vector2(0f, 1f));
            // A faintly lit row under the pointer marks it as a setting.
            Image hover = UiKit.Image(row, "Hover", RefinedUI.Row("hover"),
                new Color(1f, 1f, 1f, 0f), Image.Type.Sliced);
            hover.preserveAspect = false;
            // The hover plate catches the pointer for the whole row, so it also carries the row's
            // Button.
            hover.raycastTarget = true;
            UiKit.Stretch(hover.gameObject, 0, 0, 0, 0);
            hover.gameObject.AddComponent<RowHover>().Plate = hover;
            if (click != null)
            {
                Button b = hover.gameObject.AddComponent<Button>();
                b.transition = Selectable.Transition.None;
                // After the setting changes, every control repaints, so a cycle row shows its new
                // step at once.
                b.onClick.AddListener(() => { click(); Paint(); });
            }
            text = UiKit.Text(row, "Label", label, 17f, RefinedUI.Ink,
                TextAlignmentOptions.MidlineLeft, false);
            text.raycastTarget = false;
            UiKit.Rect(text.gameObject, new Vector2(0f, 0.5f), new Vector2(8f, 0f),
                new Vector2(220f, RowH), new Vector2(0f, 0.5f));
            // Each row takes 38 units plus a 2-unit gap.
            y -= RowH + 2f;
            return row;
        }

        // A checkbox at the right of its row: the control lives within the
        // row's hover area, so the whole row is the click target.
        private static void Toggle(string id, string label, Func<bool> on, Action flip)
        {
            // This local names the checkbox image and hides the static window field inside this
            // method.
            Image box;
            box = UiKit.Image(Row(id, label, out _, flip), "Box", UiKit.Ctl("selector-normal"), Color.white, Image.Type.Simple);
            box.preserveAspect = true;
            box.raycastTarget = false;
            UiKit.Rect(box.gameObject, new Vector2(1f, 0.5f), new Vector2(-8f, 0f),
                new Vector2(28f, 28f), new Vector2(1f, 0.5f));
            var tick = UiKit.Image(box.transform, "Tick", UiKit.Ctl("selector-checkmark"),
                Color.white, Image.Type.Simple);
            tick.preserveAspect = true;
            tick.raycastTarget = false;
            UiKit.Stretch(tick.gameObject, 0, 0, 0, 0);
            // The tick is shown or hidden from the getter on each paint.
            painters.Add(() => tick.enabled = on());
        }

        private static void Cycle(string id, string label, Func<string> shown, Action next)
        {
            RectTransform row = Row(id, label, out _, next);
            var value = UiKit.Text(row, "Value", "", 17f, RefinedUI.Gold,
                TextAlignmentOptions.MidlineRight, false);
            value.raycastTarget = false;
            UiKit.Rect(value.gameObject, new Vector2(1f, 0.5f), new Vector2(-8f, 0f),
                new Vector2(140f, RowH), new Vector2(1f, 0.5f));
            // The arrows either side of the value show that each click steps to the next choice.
            painters.Add(() => value.text = "‹  " + shown() + "  ›");
        }

        // A draggable bar; dragging is handled by the track's SliderDrag
        // component, which sets the value from the pointer position.
        private static void Slider(string id, string label, ConfigEntry<float> entry,
                                   float min, float max)
        {
            // Slider rows get no click action; their only input is a drag on the track.
            RectTransform row = Row(id, label, out _);

            // Filled carved bar, with a diamond handle riding its end.
            Image track = UiKit.Image(row, "Track", RefinedUI.SearchInset,
                Color.white, Image.Type.Sliced);
            track.preserveAspect = false;
            track.raycastTarget = true;
            // The track is 150 wide, with its right edge 76 units in from the row's right, leaving
            // room for the percentage text.
            var trackRt = UiKit.Rect(track.gameObject, new Vector2(1f, 0.5f), new Vector2(-76f, 0f),
                new Vector2(150f, 12f), new Vector2(1f, 0.5f));

            Image fill = UiKit.Image(track.transform, "Fill", RefinedUI.ExperienceFill, Color.white, Image.Type.Sliced);
            fill.preserveAspect = false;
            fill.raycastTarget = false;
            // The fill starts 3 units inside the track's left edge; the painter sets its width.
            var fillRt = UiKit.Rect(fill.gameObject, new Vector2(0f, 0.5f), new Vector2(3f, 0f),
                new Vector2(10f, 6f), new Vector2(0f, 0.5f));

            Image dot = UiKit.Image(track.transform, "Knob", UiKit.Diamond,
                RefinedUI.Gold, Image.Type.Simple);
            dot.raycastTarget = false;
            var dotRt = UiKit.Rect(dot.gameObject, new Vector2(0f, 0.5f), Vector2.zero,
                new Vector2(16f, 16f), new Vector2(0.5f, 0.5f));

            var value = UiKit.Text(row, "Value", "", 16f, RefinedUI.Ink,
                TextAlignmentOptions.MidlineRight, false);
            value.raycastTarget = false;
            UiKit.Rect(value.gameObject, new Vector2(1f, 0.5f), new Vector2(-8f, 0f),
                new Vector2(60f, RowH), new Vector2(1f, 0.5f));

            track.gameObject.AddComponent<SettingsWindow.SliderDrag>().OnSet = e =>
            {
                if (entry == null) return;
                Vector2 local;
                // Converts the pointer to the track's local space, so x can be measured from the
                // track's left edge.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(trackRt, e.position, e.pressEventCamera, out local);
                // Gives the pointer's fraction along the track. Max(1, width) keeps a track that
                // has no layout yet from dividing by zero.
                float nf = Mathf.Clamp01((local.x - trackRt.rect.xMin) / Mathf.Max(1f, trackRt.rect.width));
                // Rounds to steps of 0.05; for example, a fraction of 0.4 on 0.5–2 gives 1.1, and
                // 1.234 becomes 24.68, then 25, then 1.25.
                entry.Value = Mathf.Round(Mathf.Lerp(min, max, nf) * 20f) / 20f;
                Paint();
            };

            painters.Add(() =>
            {
                // A missing entry shows as 1, that is 100%.
                float v = Mathf.Clamp(entry != null ? entry.Value : 1f, min, max);
                value.text = Mathf.RoundToInt(v * 100f) + "%";
                // For example, 1.1 on 0.5–2 gives 0.4; with a 150-wide track, the inner width is
                // 144, the fill is 57.6 wide and the knob sits at 60.6.
                float f = Mathf.InverseLerp(min, max, v);
                float inner = trackRt.rect.width - 6f;
                // The fill never drops below 2 units, so some fill still shows at the minimum.
                fillRt.sizeDelta = new Vector2(Mathf.Max(2f, inner * f), 6f);
                dotRt.anchoredPosition = new Vector2(3f + inner * f, 0f);
            });
        }

        private static void Paint()
        {
            // Painters only run while the window is visible, so a closed window updates when it is
            // next opened.
            if (panel == null || !panel.activeSelf) return;
            foreach (Action p in painters)
            {
                // An exception from one painter is swallowed, so the remaining controls still
                // update.
                try { p(); } catch { }
            }
        }

        private sealed class RowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public Image Plate;
            public void OnPointerEnter(PointerEventData e)
            { if (Plate != null) Plate.color = Color.white; }
            /// <summary>
            /// The plate stays fully transparent until the pointer enters, then shows untinted.
            /// </summary>
            public void OnPointerExit(PointerEventData e)
            { if (Plate != null) Plate.color = new Color(1f, 1f, 1f, 0f); }
        }

        // Resize the map's pins to the chosen icon and player sizes.
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class Minimap_UpdatePins
        {
            private static void Postfix(Minimap __instance)
            {
                var map = __instance;
                if (map == null || map.m_pins == null) return;
                // Pins are sized from the map's own size for the current mode before any scaling.
                float baseSize = map.m_mode == Minimap.MapMode.Large
                    ? map.m_pinSizeLarge : map.m_pinSizeSmall;
                float scale = MapSettings.IconScale;
                float others = MapSettings.OthersScale;
                foreach (Minimap.PinData pin in map.m_pins)
                {
                    if (pin == null || pin.m_uiElement == null || pin.m_iconElement == null)
                        continue;
                    if (pin.m_animate) continue; // animated pins keep their size
                    // Pins with a world size are skipped and keep the size the map gives them.
                    if (pin.m_worldSize > 0f) continue;
                    // Players scale separately; loot marks are drawn smaller.
                    float size = (pin.m_doubleSize ? baseSize * 2f : baseSize)
                        * (pin.m_type == Minimap.PinType.Player ? others : scale)
                        * (LootMarks.IsLoot(pin) ? 0.7f : 1f);
                    // Pins already within half a unit of the target are left alone, so sizes are
                    // not set again on every update.
                    if (Mathf.Abs(pin.m_uiElement.rect.width - size) < 0.5f) continue;
                    pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
                    pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class Minimap_Update_Marker
        {
            // Fit the player's map marker to the chosen arrow size. The
            // original size is remembered, so the marker is only resized.
            private static void Fit(RectTransform rt)
            {
                if (rt == null) return;
                Vector2 baseSize;
                if (!markerBase.TryGetValue(rt, out baseSize))
                    markerBase[rt] = baseSize = rt.sizeDelta;
                Vector2 want = baseSize * ArrowScale;
                // The 0.25 squared threshold means a gap of 0.5 units, so an unchanged marker is
                // not reassigned every frame.
                if ((rt.sizeDelta - want).sqrMagnitude > 0.25f)
                    rt.sizeDelta = want;
            }

            private static void Postfix(Minimap __instance)
            {
                // Both the small and the large map markers follow the same arrow setting.
                Fit(__instance.m_smallMarker);
                Fit(__instance.m_largeMarker);
                // Keep an open panel up to date with setting changes.
                if (panel != null && panel.activeSelf && Time.frameCount % 15 == 0)
                    Paint();
                // Bring the gear and settings panel to the front on the way
                // into the large map, so the map's own widgets don't cover
                // them.
                bool nowLarge = __instance.m_mode == Minimap.MapMode.Large;
                // True only on the first frame in large mode, so siblings are not reordered every
                // frame.
                if (nowLarge && !wasLarge)
                {
                    Transform mr = __instance.m_largeRoot != null ? __instance.m_largeRoot.transform : null;
                    Transform gear = mr != null ? mr.Find("PT_MapGear") : null;
                    if (gear != null)
                    {
                        gear.SetAsLastSibling();
                        // The window goes last, after the cog, so it draws above it.
                        if (box != null) box.SetAsLastSibling();
                    }
                }
                // While the large map is open and the panel is missing, retry
                // building it every few seconds.
                if (nowLarge && Time.time >= retryAt
                    && __instance.m_largeRoot != null
                    && __instance.m_largeRoot.transform.Find("PT_MapGear") == null)
                {
                    // The next attempt is set before building, so a build that throws waits three
                    // seconds instead of retrying every frame.
                    retryAt = Time.time + 3f;
                    TryBuild(__instance);
                }
                // Saved for the next frame's check for entering large mode.
                wasLarge = nowLarge;
            }
        }
    }
}
