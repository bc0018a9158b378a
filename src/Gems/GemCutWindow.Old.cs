using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.Gems
{
    /// <summary>
    /// The cutting screen, a window of its own the way the socket and the bag are: stained timber,
    /// sunken panels, framed drawings and gold bands, on a canvas past the inventory's so it is
    /// never drawn underneath. The blank is on it, the catalog scrolls under a mask, a gem the
    /// blank cannot hold says why under its name, and gems below the blank's rank can be raised from it.
    /// Gamepad steps over every button including the close, Esc and the stage's B close it, and
    /// any other stage's gamepad and hover tooltip are ignored while it stands.
    /// </summary>
    public sealed class GemCutWindow : MonoBehaviour
    {
        private static GemCutWindow inst;

        private const float W = 620f, H = 600f;
        private const int Cols = 2;

        private Canvas canvas;
        private GameObject root;
        private RectTransform win, cutBody;

        /// <summary>The uncut ore hit, held by prefab name rather than by reference so the open
        /// screen cannot come to hold an inventory item that has been destroyed.</summary>
        private string uncut;
        private ItemDrop.ItemData blank;
        private int openedFrame;
        private readonly List<Entry> entries = new List<Entry>();
        private readonly Dictionary<string, GameObject> cutButtons = new Dictionary<string, GameObject>();

        private ScrollRect scroll;
        private RectTransform content;
        private UITooltip blankTip;
        private int sel = -1;

        public static bool IsOpen
            => inst != null && inst.root != null && inst.root.activeSelf;

        public static string OpenFor => IsOpen ? inst.uncut : null;

        public static void Toggle(string uncutPrefab)
        {
            // Hitting the same ore again closes the window, while a different ore refills it in
            // place.
            if (IsOpen && inst.uncut == uncutPrefab) Close();
            else Open(uncutPrefab);
        }

        public static void Open(string uncutPrefab)
        {
            if (string.IsNullOrEmpty(uncutPrefab) || Player.m_localPlayer == null) return;
            if (inst == null)
            {
                var go = new GameObject("PT_GemCutWindow");
                // The one instance survives scene loads and is reused by every open.
                DontDestroyOnLoad(go);
                inst = go.AddComponent<GemCutWindow>();
                // A failed build leaves no half-made instance behind, so the next open tries again
                // from scratch.
                try { inst.Build(); }
                catch (Exception e)
                {
                    Plugin.Log?.LogError("Gems: cutting window was not built: " + e);
                    Destroy(go);
                    inst = null;
                    return;
                }
            }
            inst.Fill(uncutPrefab);
        }

        public static void Close()
        {
            if (!IsOpen) return;
            UITooltip.HideTooltip();
            var es = EventSystem.current;
            // The event system's selection is cleared only when it lies inside this window,
            // leaving the native screen's focus alone.
            if (es != null && es.currentSelectedGameObject != null &&
                es.currentSelectedGameObject.transform.IsChildOf(inst.transform))
                es.SetSelectedGameObject(null);
            // The root is hidden rather than destroyed, so the next open only refills the body.
            inst.root.SetActive(false);
            inst.uncut = null;
            inst.blank = null;
            inst.sel = -1;
        }

        private void Build()
        {
            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Past the inventory's whatever it is, so the catalog never draws under the rows.
            canvas.sortingOrder = 630;
            var cs = gameObject.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920f, 1080f);
            cs.matchWidthOrHeight = 1f;
            gameObject.AddComponent<GraphicRaycaster>();

            root = UiKit.Go("Root", transform);
            UiKit.Stretch(root, 0f, 0f, 0f, 0f);

            win = UiKit.Go("Window", root.transform).GetComponent<RectTransform>();
            UiKit.Rect(win.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(W, H));
            var frame = win.gameObject.AddComponent<Image>();
            // The panel art carries its colour, so nothing behind it may tint the drawing.
            frame.color = new Color(0, 0, 0, 0);
            // The frame catches clicks, so presses on the panel's empty parts do not fall through
            // to the inventory beneath.
            frame.raycastTarget = true;
            GemBoardLook.Wood(Gui, win);

            cutBody = GemBoardLook.Child("Body", win);
            GemBoardLook.Stretch(cutBody, 0f);
            root.SetActive(false);
        }

        private static InventoryGui Gui => InventoryGui.instance;

        private void Fill(string uncutPrefab)
        {
            // The best blank of this kind in the pack. Every stack of it looks the same, so a stack
            // keeps the quality it was found with rather than the first one in the list.
            var inv = Player.m_localPlayer?.GetInventory();
            // Of several stacks of the same ore, the one with the highest quality is the blank.
            var b = inv?.GetAllItems()
                .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == uncutPrefab)
                .OrderByDescending(i => i.m_quality).FirstOrDefault();
            // With no such ore left in the pack, the window does not open, and one already open
            // shuts.
            if (b == null) { Close(); return; }
            UITooltip.HideTooltip();
            // Destroy takes effect at the end of the frame, so the old children are only gone once
            // the new rows have been built.
            foreach (Transform c in cutBody) Destroy(c.gameObject);
            entries.Clear();
            cutButtons.Clear();
            sel = -1;
            uncut = uncutPrefab;
            blank = b;
            // This frame count starts the input grace period that Update checks.
            openedFrame = Time.frameCount;

            var native = InventoryGui.instance != null
                ? InventoryGui.instance.GetComponentInParent<Canvas>() : null;
            // The window's canvas goes 30 above the inventory's root canvas, or above 600 if that
            // is lower or missing. A native order of 5 gives 630, and one of 700 gives 730.
            canvas.sortingOrder = Mathf.Max(native != null ? native.rootCanvas.sortingOrder : 600, 600) + 30;
            root.SetActive(true);

            var g = Gui;
            int rank = GemItems.RankOf(b);
            Label(cutBody, string.Format(
                      L.Id("gem.cut.title", "Cut: {0} (rank {1})"),
                      Localization.instance.Localize(b.m_shared.m_name), rank),
                  16, 14, 588, 34, 24, TextAlignmentOptions.Center, GemBoardLook.Text.Header);

            // The blank, with the tooltip a piece of gear gets: its seals, notes and sockets on one card.
            var well = Rect("Blank", cutBody, 18, 10, 40, 40);
            var icon = well.gameObject.AddComponent<Image>();
            icon.sprite = b.GetIcon();
            icon.preserveAspect = true;
            icon.raycastTarget = true;
            blankTip = ItemTooltip.ForItem(well.gameObject, b);

            var rule = Rect("Separator", cutBody, 12, 50, 596, 14);
            GemBoardLook.Separator(g, rule);

            // The catalog scrolls under a mask, with the gilt rail the rest of the screen uses.
            const float top = 68f;
            // The list takes what is left between the header band and the raise and close bands:
            // 600 - 68 - 118 = 414.
            float listH = H - top - 118f;
            var listBox = Rect("List box", cutBody, 12, top, 596, listH);
            // The sunken box takes raycasts so that the scroll wheel works over gaps between
            // cells.
            GemBoardLook.Sunken(g, listBox).raycastTarget = true;
            var viewport = Rect("Viewport", listBox, 6, 6, 570, listH - 12);
            viewport.gameObject.AddComponent<RectMask2D>();
            var vimg = viewport.gameObject.AddComponent<Image>();
            vimg.color = new Color(0, 0, 0, 0);
            // The content stretches to the viewport's width and grows only in height.
            content = Rect("Content", viewport, 0f, 0f, viewport.sizeDelta.x, 10f);
            content.anchorMax = new Vector2(1f, 1f);
            content.sizeDelta = new Vector2(0f, 10f);

            scroll = listBox.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            scroll.inertia = false;
            var bar = GemBoardLook.ScrollbarFor(g, listBox);
            if (bar)
            {
                // The scrollbar's own X is an anchored position in its parent, not a 0..1 fraction.
                var brt = (RectTransform)bar.transform;
                brt.anchorMin = new Vector2(1f, 0f);
                brt.anchorMax = new Vector2(1f, 1f);
                brt.pivot = new Vector2(1f, 0.5f);
                brt.anchoredPosition = new Vector2(-6f, 0f);
                // The bar is 10 wide and 12 shorter than the box, inset 6 from the right edge,
                // inside the space the viewport leaves.
                brt.sizeDelta = new Vector2(10f, -12f);
                brt.localScale = Vector3.one;
                scroll.verticalScrollbar = bar;
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            }

            // Two columns, which leaves each drawing room for an icon about the size of the blank's.
            var gems = GemCatalog.All.Where(gm => GemItems.Opens(uncut, gm)).ToList();
            var colW = viewport.sizeDelta.x;
            const int cols = Cols;
            float cellW = (colW - 8) / cols, cellH = 44f;
            int n = 0;
            foreach (var gm in gems)
            {
                var gg = gm;
                string why = GemCut.WhyNot(gm);
                // Cells fill left to right, then down. With a 570 viewport each cell is 281 wide,
                // so n = 3 sits at x = 289, y = 48.
                float x = n % cols * (cellW + 8), y = n / cols * (cellH + 4);
                var btn = Button(content, "", x, y, cellW, cellH,
                    () => { if (GemCut.Cut(blank, gg) == null) Close(); });

                var chip = new GameObject("Icon", typeof(RectTransform)).AddComponent<Image>();
                chip.transform.SetParent(btn.transform, false);
                var crt = chip.rectTransform;
                crt.anchorMin = crt.anchorMax = crt.pivot = new Vector2(0, 0.5f);
                crt.anchoredPosition = new Vector2(4, 0);
                crt.sizeDelta = new Vector2(36, 36);
                chip.sprite = GemArt.Cut(gm);
                chip.preserveAspect = true;
                chip.raycastTarget = false;
                var txt = btn.GetComponentInChildren<TMP_Text>(true);
                if (txt)
                {
                    // Once the blank is whole the buttons have nothing to do, so the reason moves
                    // into the row where the cut would have been rather than hiding behind it.
                    txt.text = $"<color={GemCatalog.Hex(GemCatalog.Colour(gm))}>{GemCatalog.Name(gm)}</color>" +
                               (why != null ? $"\n<size=10><color=#ff8a6a>{why}</color></size>" : "");
                    txt.richText = true;
                    txt.alignment = TextAlignmentOptions.Left;
                    // Left of the icon, so one and the other never cross.
                    txt.margin = new Vector4(44, 0, 4, 0);
                    txt.fontSize = 14;
                }

                // The card the gem would have when it lands, read from the same catalog the cut uses.
                var tip = ItemTooltip.ForItem(btn, GemItems.ItemOf(
                    new GemInstance { Def = gm, Iid = "preview", Rank = rank, Rev = 1 }));
                // An uncuttable gem reads greyed rather than pressable and saying no every time.
                if (why != null) btn.GetComponent<Button>().interactable = false;

                // A later gem with the same id replaces the earlier one in this lookup, though
                // both remain in entries.
                cutButtons[gm.Id] = btn;
                entries.Add(new Entry
                {
                    Go = btn,
                    Mark = Mark(btn),
                    Act = () => { if (GemCut.Cut(blank, gg) == null) Close(); },
                    Why = why,
                    InList = true,
                    Tip = tip
                });
                n++;
            }
            // The content is as tall as the number of rows rounded up, with a minimum of one row.
            // Five gems in two columns make 3 rows of 48, which is 144.
            content.sizeDelta = new Vector2(0f, Mathf.Max(1, (gems.Count + cols - 1) / cols) * (cellH + 4));
            // Each fill starts scrolled to the top of the catalog.
            scroll.verticalNormalizedPosition = 1f;

            // In place: the gem that was cut becomes one rank's worth of blank ground.
            float raiseY = 512 - 16;
            var raisable = GemCut.RaisableFor(uncut, rank);
            Label(cutBody,
                  raisable.Count > 0
                      ? L.Id("gem.cut.raise", "Or raise a gem by one rank:")
                      : L.Id("gem.cut.raise-none", "No gem of this kind below this rank to raise."),
                  16, raiseY - 4, 588, 22, 15, TextAlignmentOptions.Left, GemBoardLook.Text.Accent);
            int j = 0;
            float rw = 596f / 4;
            // Only the first four raisable gems get a button. Each slot is 149 wide, and the
            // button is 143 wide to leave a gap.
            foreach (var r in raisable.Take(4))
            {
                var rr = r;
                var rb = Button(cutBody, $"{GemCatalog.Name(r.Def)} {r.Rank}→{r.Rank + 1}",
                    12 + j * rw, raiseY + 20, rw - 6, 30, () =>
                        { if (GemCut.Raise(blank, rr) == null) Close(); });
                // A raisable gem with no item of its own is shown through an item built from its
                // socket cell's state.
                var shown = r.Item ?? GemItems.ItemOf(GemPlayer.State.At(r.Cell));
                entries.Add(new Entry
                {
                    Go = rb, Mark = Mark(rb),
                    Act = () => { if (GemCut.Raise(blank, rr) == null) Close(); },
                    Tip = ItemTooltip.ForItem(rb, shown)
                });
                j++;
            }

            Button(cutBody, L.Id("gem.cut.close", "Close"), 496, H - 46, 108, 32, Close);
            var hint = Label(cutBody, ZInput.IsGamepadActive()
                    ? L.Id("gem.cut.pad", "A: cut    B: close")
                    : L.Id("gem.cut.keys", "Esc or right-click: close"),
                16, H - 42, 460, 26, 13, TextAlignmentOptions.Left, GemBoardLook.Text.Body);
            hint.color = new Color(0.75f, 0.72f, 0.66f);

            // FindIndex returns -1 when every gem is refused, so the max falls back to the first
            // entry.
            if (ZInput.IsGamepadActive() && entries.Count > 0)
                Select(Math.Max(0, entries.FindIndex(e => e.Why == null)));
        }

        private static Image Mark(GameObject b)
        {
            var o = new GameObject("Selected", typeof(RectTransform)).AddComponent<Image>();
            o.transform.SetParent(b.transform, false);
            var rt = o.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(-2, -2);
            rt.offsetMax = new Vector2(2, 2);
            o.sprite = UiKit.White;
            o.color = new Color(1f, 0.8f, 0.35f, 0.28f);
            o.raycastTarget = false;
            o.gameObject.SetActive(false);
            return o;
        }

        /// <summary>Focus to a target, tooltip on with it, and scrolled into view when it is a catalog cell.</summary>
        private void Select(int i)
        {
            if (entries.Count == 0) return;
            // Out-of-range indices from pad steps are clamped, so left from 0 or right from the
            // last entry stays put.
            i = Mathf.Clamp(i, 0, entries.Count - 1);
            // Only one highlight is lit at a time. The previous one goes off before the new one
            // comes on.
            if (sel >= 0 && sel < entries.Count && entries[sel].Mark) entries[sel].Mark.gameObject.SetActive(false);
            sel = i;
            var s = entries[sel];
            if (s.Mark) s.Mark.gameObject.SetActive(true);
            if (s.InList) Reveal((RectTransform)s.Go.transform);
            // Our own tooltip on it, so it stays up while focus sits here rather than lasting a frame.
            if (s.Tip != null && s.Mark) s.Tip.m_gamepadFocusObject = s.Mark.gameObject;
        }

        /// <summary>Scroll the catalog just enough that the cell is in the viewport.</summary>
        private void Reveal(RectTransform item)
        {
            if (scroll == null || content == null) return;
            float view = scroll.viewport.rect.height, total = content.rect.height;
            // When the whole list fits, there is nothing to scroll and the division below would be
            // by zero or less.
            if (total <= view) return;
            // Cells hang down from the content's top, so the negated anchored Y is the distance of
            // the cell's top from the top of the list.
            float top = -item.anchoredPosition.y, bottom = top + item.rect.height;
            // The offset is how far the list is scrolled from its top, in pixels. Normalized 1 is
            // the top, so 0.25 of a 200 pixel overflow is 150 pixels.
            float offset = (1f - scroll.verticalNormalizedPosition) * (total - view);
            if (top < offset) offset = top;
            else if (bottom > offset + view) offset = bottom - view;
            // The new offset converts back to a normalized value, clamped so an edge cell cannot
            // overshoot the range.
            scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01(offset / (total - view));
        }

        private void Update()
        {
            if (!IsOpen) return;
            var p = Player.m_localPlayer;
            // Whatever took the blank away (the cut itself, a shatter, dying) takes this window down
            // with it rather than leaving it to cut something that is not there.
            if (p == null || p.IsDead() || !InventoryGui.IsVisible() || blank == null ||
                !p.GetInventory().ContainsItem(blank))
            {
                Close();
                return;
            }
            // Input waits out the opening frame and the one after it, so the click or button press
            // that opened the window is not read again here as a cut or a close.
            if (Time.frameCount <= openedFrame + 1) return;

            // A right-click on its own panel closes it.
            if (Input.GetMouseButtonDown(1) && RectTransformUtility.RectangleContainsScreenPoint(win, Input.mousePosition))
            {
                Close();
                return;
            }

            if (!ZInput.IsGamepadActive() || entries.Count == 0) return;
            // Catalog cells are always added to entries before raise buttons, so indices below
            // cuts are catalog cells. The close button is never an entry.
            int cuts = entries.Count(e => e.InList);
            if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown"))
                Select(Down(cuts));
            else if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp"))
                Select(sel < 0 ? 0 : sel >= cuts
                    ? Mathf.Max(0, Mathf.Min(cuts - 1, (cuts - 1) / 2 * 2 + (sel - cuts) % 2))
                    : Mathf.Max(sel % 2, sel - 2));
            else if (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight")) Select(sel + 1);
            else if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft")) Select(sel - 1);
            // Both faces, so nothing is reachable only from the other button's habit.
            if (ZInput.GetButtonDown("JoyButtonA") || ZInput.GetButtonDown("JoyButtonX"))
            {
                if (sel >= 0 && sel < entries.Count)
                {
                    // Both faces are cleared so the same press is not also read by the inventory
                    // or another pad handler this frame.
                    ZInput.ResetButtonStatus("JoyButtonA");
                    ZInput.ResetButtonStatus("JoyButtonX");
                    var s = entries[sel];
                    // A refused entry shows its reason in the centre of the screen rather than
                    // attempting the cut.
                    if (s.Why == null) s.Act();
                    else p.Message(MessageHud.MessageType.Center, s.Why);
                }
            }
        }

        /// <summary>One row or cell down, holding the column instead of meeting the cancel at the back.</summary>
        private int Down(int cuts)
        {
            // A negative sel means nothing is focused yet, so down starts at the first entry.
            if (sel < 0) return 0;
            // Entries at or past cuts are the raise buttons, which sit in one row, so down stays
            // put there.
            if (sel >= cuts) return sel;
            int next = sel + 2;
            if (next < cuts) return next;
            // This covers a short last row. With cuts = 5 and sel = 3, next would be 5, but row 1
            // lies above the last row 2, so focus drops to the lone cell 4.
            if (sel / 2 < (cuts - 1) / 2) return cuts - 1;
            // From the last catalog row, down enters the raise row only when raise entries exist.
            // Otherwise focus stays where it is.
            return cuts < entries.Count ? cuts : sel;
        }

        // ---------------------------------------------------------------- widgets

        private static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
            => GemBoardPanel.Rect(name, parent, x, y, w, h);

        /// <summary>A label on the stained timber, in the colour that reads on it rather than the bag's.</summary>
        private static TMP_Text Label(Transform parent, string text, float x, float y, float w, float h, float size,
            TextAlignmentOptions align, GemBoardLook.Text kind)
        {
            var g = Gui;
            var t = UiKit.TextOn(Rect("Label", parent, x, y, w, h).gameObject,
                GemBoardLook.FontOf(g, kind, UiKit.Font(kind == GemBoardLook.Text.Header)));
            GemBoardLook.Style(t, g, kind);
            t.fontSize = size;
            t.text = text;
            t.alignment = align;
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        /// <summary>A button in the game's own raised slab, with the pressed and focused states that carries.</summary>
        private static GameObject Button(Transform parent, string text, float x, float y, float w, float h, Action action)
        {
            var g = Gui;
            RectTransform rt;
            Button btn;
            // When the inventory's craft button exists, its visual is copied so the button matches
            // the game. Otherwise a plain slab is drawn.
            if (g != null && g.m_craftButton != null)
            {
                var visual = new Gear.NativeVisual((RectTransform)g.m_craftButton.transform, parent);
                rt = visual.Root;
                rt.gameObject.SetActive(true);
                btn = visual.Button(g.m_craftButton);
            }
            else
            {
                rt = Rect("Button", parent, x, y, w, h);
                var img = rt.gameObject.AddComponent<Image>();
                img.sprite = UiKit.White;
                img.color = new Color(0.28f, 0.22f, 0.16f, 0.95f);
                img.raycastTarget = true;
                btn = rt.gameObject.AddComponent<Button>();
                btn.targetGraphic = img;
                btn.navigation = new Navigation { mode = Navigation.Mode.None };
                var t = UiKit.TextOn(UiKit.Go("Text", rt), UiKit.Font(false));
                UiKit.Stretch(t.gameObject, 4, 4, 2, 2);
                t.alignment = TextAlignmentOptions.Center;
                t.color = GemBoardLook.NameC;
                t.raycastTarget = false;
            }
            rt.name = "Button";
            // Buttons are placed from the parent's top-left, with y counting downward.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            rt.localScale = Vector3.one;
            // The action is wrapped so the listener calls the delegate passed in at build time.
            btn.onClick.AddListener(() => action());
            var mainText = rt.GetComponentInChildren<TMP_Text>(true);
            // Text is set only when the copied visual actually carries a text child.
            if (mainText)
            {
                mainText.text = text;
                mainText.enabled = true;
                mainText.fontSize = 13;
            }
            return rt.gameObject;
        }

        /// <summary>Test seam: a catalog cell by gem id, or null while no window is open.</summary>
        internal static GameObject TestCutButton(string gem)
            => inst != null && inst.cutButtons.TryGetValue(gem, out var b) && b ? b : null;

        /// <summary>Test seam: where the window stands, and the middle of the screen.</summary>
        internal static (Vector2 pos, Vector2 screen) TestPlace()
        {
            if (!IsOpen) return (Vector2.zero, Vector2.zero);
            var c = new Vector3[4];
            inst.win.GetWorldCorners(c);
            return ((c[0] + c[2]) / 2f, new Vector2(Screen.width / 2f, Screen.height / 2f));
        }

        /// <summary>Test seam: has it built its own canvas rather than riding the inventory's?</summary>
        internal static bool TestOwnCanvas
            => inst != null && inst.transform.parent == null && Gui != null && !inst.transform.IsChildOf(Gui.transform);

        /// <summary>Test seam: the focused entry, in entry order and not the catalog's alone.</summary>
        internal static int TestSelected => IsOpen ? inst.sel : -1;

        /// <summary>Test seam: focus to one entry, as the pad's chevron would put it there.</summary>
        internal static void TestSelect(int i) { if (IsOpen) inst.Select(i); }

        /// <summary>Test seam: how many entries the window holds.</summary>
        internal static int TestEntries => IsOpen ? inst.entries.Count : 0;

        /// <summary>Test seam: the tooltip a cut cell brings, so a test can watch it follow the pad's focus.</summary>
        internal static UITooltip TestCutTip(string gem)
        {
            var b = TestCutButton(gem);
            return b != null ? b.GetComponent<UITooltip>() : null;
        }

        /// <summary>Test seam: the blank's own tooltip, which nothing may clear while it shows.</summary>
        internal static UITooltip TestBlankTip => IsOpen ? inst.blankTip : null;

        /// <summary>Test seam: the tooltip of whatever cell holds the focus.</summary>
        internal static UITooltip TestSelectedTip =>
            IsOpen && inst.sel >= 0 && inst.sel < inst.entries.Count ? inst.entries[inst.sel].Tip : null;

        private sealed class Entry
        {
            public GameObject Go;
            public Image Mark;
            public Action Act;
            public string Why;
            public bool InList;
            /// <summary>The card shown for this cell, held rather than re-found so one hover level can drive it.</summary>
            public UITooltip Tip;
        }

        // -------------------------------------------------------------- gamepad and staging

        /// <summary>Esc and the pad's B, caught before the native screen shuts.</summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class BagUpdate
        {
            private static bool Prefix()
            {
                if (!IsOpen) return true;
                // Escape and the pad's B are taken here before the inventory's own Update can shut
                // the bag.
                if (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB"))
                {
                    // Reset rather than having the native handler see it afterwards, which on this
                    // game shuts the bag under the catalog as the denial line goes up.
                    ZInput.ResetButtonStatus("JoyButtonB");
                    Close();
                    // Skipping the native Update for this frame keeps the same key from also
                    // closing the inventory.
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateGamepad")]
        private static class BagPad
        {
            /// <summary>
            /// The inventory's own pad navigation does not run while the window is up, so the two
            /// never fight over the D-pad.
            /// </summary>
            private static bool Prefix() => !IsOpen;
        }

        /// <summary>The grid's own pad reads do not only run while the inventory is up.</summary>
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
        private static class GridPad
        {
            /// <summary>
            /// The grid's pad reads are blocked for the same reason, whether or not the inventory
            /// is showing.
            /// </summary>
            private static bool Prefix() => !IsOpen;
        }

        /// <summary>TopLeft, D-pad, accept and the other keys are read by UIGamePad, which is not the bag's.</summary>
        [HarmonyPatch(typeof(UIGamePad), "ButtonPressed")]
        private static class OtherPadButtons
        {
            private static bool Prefix(UIGamePad __instance, ref bool __result)
            {
                // Pads inside this window still answer. Any other pad reports no press while the
                // window is open.
                if (!IsOpen || __instance == null || __instance.transform.IsChildOf(inst.transform)) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>A tooltip aimed at a fuel slot or a grid cell while the screen is up confuses more than it helps.</summary>
        [HarmonyPatch(typeof(UITooltip), "LateUpdate")]
        private static class OtherTooltips
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(UITooltip __instance)
                => !IsOpen || __instance == null || __instance.transform.IsChildOf(inst.transform);
        }

        // `return` anywhere else must not leave a window cutting ground nothing stands on.
        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static class BagHide
        {
            /// <summary>
            /// Whenever the inventory hides, by any route, the window goes with it.
            /// </summary>
            private static void Postfix() => Close();
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Leave
        {
            /// <summary>
            /// Leaving the world closes the window before the scene and its player are torn down.
            /// </summary>
            private static void Prefix() => Close();
        }
    }
}
