/*
 * Builds and runs an overlay window for editing loot-filter groups. The window is created lazily
 * and opened from a button cloned into the inventory panel. Toggle creates the window once, Build
 * lays out the fixed frame and a hidden item picker, and each Show(true) rebuilds the group rows
 * from LootFilter's current state through Refill. A "+" chip opens the picker for its group, and
 * choosing a catalog item calls LootFilter.Set and rebuilds both lists; clicking an existing chip
 * sends that item back to Normal. Harmony patches on InventoryGui add the button after Show, close
 * the window on Hide, and take Escape and typed keys while the window is open.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// Окно лутфильтра. Шесть групп, в каждой свои предметы. Unique и Legendary задаются
    /// редкостью и здесь не правятся.
    /// </summary>
    public class LootFilterWindow : MonoBehaviour
    {
        /// <summary>
        /// The one live window. It is assigned only after Build succeeds and cleared in OnDestroy.
        /// The static helpers and the Harmony patches all reach the window through it and treat
        /// null as closed.
        /// </summary>
        public static LootFilterWindow Instance;

        /// <summary>
        /// Size in canvas reference units. The 712-wide list plus 24 of padding on each side adds
        /// up to exactly this 760 width.
        /// </summary>
        private const float Width = 760f, Height = 640f;
        private const float Pad = 24f;
        /// <summary>
        /// One chip step is 46 units, so a group row with 684 usable units fits floor(684 / 46) =
        /// 14 chips.
        /// </summary>
        private const float Cell = 40f, CellGap = 6f;
        /// <summary>Размер кнопок отметки и звука группы.</summary>
        private const float Corner = 42f;

        private Canvas canvas;
        /// <summary>
        /// win is the window root, and its active flag is what IsOpen reports. content holds the
        /// group rows and is hidden while the picker covers it. picker and pickerGrid are the item
        /// chooser and its scrolling grid.
        /// </summary>
        private RectTransform win, content, picker, pickerGrid;
        private TextMeshProUGUI status;
        private TextMeshProUGUI pickerTitle;
        private TMP_InputField search;
        /// <summary>
        /// The group that picker clicks add items to. OpenPicker sets it, so a click always targets
        /// the group whose "+" opened the picker.
        /// </summary>
        private LootFilter.Group pickFor;

        /// <summary>
        /// Open means the window exists and its root is active; a destroyed or never-built window
        /// counts as closed.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.win != null && Instance.win.gameObject.activeSelf;

        public static void Toggle()
        {
            // The window is built on first use. Later calls reuse the same object and only flip
            // its visibility.
            if (Instance == null)
            {
                var go = new GameObject("PT_LootFilter");
                // Keeps the window object alive across scene loads so the static Instance does not
                // point at a destroyed object.
                DontDestroyOnLoad(go);
                var win = go.AddComponent<LootFilterWindow>();
                // If the build throws, the half-built object is destroyed and Instance stays null,
                // so the next Toggle tries again from scratch.
                try { win.Build(); }
                catch (Exception e)
                {
                    Plugin.Log?.LogError("[Лутфильтр] окно не собралось: " + e);
                    Destroy(go);
                    return;
                }
                Instance = win;
            }
            // IsOpen is read before Show runs, so this flips the state: open becomes closed and
            // closed becomes open.
            Instance.Show(!IsOpen);
        }

        public static void Hide() { if (Instance != null) Instance.Show(false); }

        private void Show(bool on)
        {
            if (on)
            {
                var gui = InventoryGui.instance != null ? InventoryGui.instance.GetComponent<Canvas>() : null;
                // Draws above the inventory canvas, and always at 620 or higher. For example, an
                // inventory canvas at 700 gives 720, while a missing or lower canvas gives 600 +
                // 20.
                canvas.sortingOrder = Mathf.Max(gui != null ? gui.sortingOrder : 600, 600) + 20;
                // Rows are rebuilt on every open, so changes made to LootFilter elsewhere show up
                // without reopening the game.
                Refill();
            }
            else
            {
                // Closing resets the picker first, so the next open starts on the group list, and
                // then drops keyboard focus from the search field.
                ClosePicker();
                Blur();
            }
            win.gameObject.SetActive(on);
        }

        /// <summary>
        /// Clears the static reference only when it still points at this object, so a newer window
        /// is never cleared by an older one.
        /// </summary>
        private void OnDestroy() { if (Instance == this) Instance = null; }

        // ── окно ───────────────────────────────────────────────────────────────

        private void Build()
        {
            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 620;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            // Scales with screen height against a 1080 reference because the match value is 1. A
            // 1440-tall screen draws everything about 1.33 times larger.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;
            gameObject.AddComponent<GraphicRaycaster>();

            // The second return value of the window helper is discarded. Centring anchors and
            // pivot then place the window in the middle of the screen.
            win = RefinedUI.Window(transform, "Window", Width, Height, out _, L.Id("ui.lootfilter.title", "Loot filter"));
            win.anchorMin = win.anchorMax = new Vector2(0.5f, 0.5f);
            win.pivot = new Vector2(0.5f, 0.5f);
            win.anchoredPosition = Vector2.zero;

            // прозрачная подложка окна ловит клики
            var frame = win.gameObject.AddComponent<Image>();
            frame.color = Color.clear;
            frame.raycastTarget = true;

            var close = UiKit.Image(win, "Close", RefinedUI.Art("close-round"), Color.white);
            close.raycastTarget = true;
            UiKit.Rect(close.gameObject, new Vector2(1f, 1f), new Vector2(-28f, -26f), new Vector2(34f, 34f));
            // The close button hides the window the same way Esc and Toggle do, which also closes
            // the picker.
            close.gameObject.AddComponent<Button>().onClick.AddListener(() => Show(false));

            // Строка управления: ползунок громкости (полоса + ручка), справа флаг фильтра:
            // пустая рамка — выкл., та же рамка с галочкой — вкл.
            float top = -66f;
            UiKit.Text(win, "MasterLabel", L.Id("ui.lootfilter.master", "Loot filter volume"), 16f, RefinedUI.Ink, TextAlignmentOptions.MidlineLeft).gameObject.Rect(
                new Vector2(0f, 1f), new Vector2(Pad, top), new Vector2(260f, 30f), new Vector2(0f, 1f));
            // The master slider starts at 24 + 10 + 260 = 294, just right of its label. It is
            // centred vertically at top - 15 = -81, the middle of the 30-high label row.
            Volume(win, new Vector2(Pad + 10f + 260f, top - 15f), 260f,
                () => LootFilter.Master, v => LootFilter.Master = v);

            var onFlag = UiKit.Image(win, "FilterOn", UiKit.Ctl("selector-normal"), Color.white);
            onFlag.preserveAspect = true;
            onFlag.raycastTarget = true;
            // The checkbox is anchored to the top-right corner, 24 units in from the edge. Its
            // label sits 30 units further left and is right-aligned so it ends beside the box.
            UiKit.Rect(onFlag.gameObject, new Vector2(1f, 1f), new Vector2(-24f, -66f - 4f), new Vector2(22f, 22f), new Vector2(1f, 1f));
            var onTick = UiKit.Image(onFlag.transform, "Tick", UiKit.Ctl("selector-checkmark"), Color.white);
            onTick.preserveAspect = true;
            onTick.raycastTarget = false;
            UiKit.Stretch(onTick.gameObject);
            // The tick copies the flag only here and in the click handler below; any change made
            // elsewhere appears only after the window is rebuilt.
            onTick.enabled = LootFilter.On;
            var onLabel = UiKit.Text(win, "FilterOnLabel", L.Id("ui.lootfilter.on", "Filter on"), 16f, RefinedUI.Ink, TextAlignmentOptions.MidlineRight);
            onLabel.raycastTarget = false;
            UiKit.Rect(onLabel.gameObject, new Vector2(1f, 1f), new Vector2(-24f - 30f, -66f - 4f), new Vector2(150f, 22f), new Vector2(1f, 1f));
            var onButton = onFlag.gameObject.AddComponent<Button>();
            onButton.targetGraphic = onFlag;
            onButton.onClick.AddListener(() =>
            {
                // Flips the stored flag and then mirrors the new value onto the tick, so the
                // picture always follows the stored state.
                LootFilter.On = !LootFilter.On;
                onTick.enabled = LootFilter.On;
            });
            Hover(onFlag.gameObject, L.Id("ui.lootfilter.on-tip",
                "Turns the whole loot filter on or off. Off: ignored items are picked up and drop again, nothing is marked. The groups stay as they are and work again when you turn it back on."));

            // Высота вьюпорта = Height − верх − низ(44).
            top -= Cell;
            // top is now -106, so the viewport height is 640 - 106 - 44 = 490, which leaves room
            // for the status line at the bottom.
            float viewH = Height + top - 44f;
            var view = UiKit.Rect(UiKit.Go("View", win), new Vector2(0f, 1f), new Vector2(Pad, top), new Vector2(712f, viewH), new Vector2(0f, 1f));
            // The mask clips rows that scroll past the viewport edges.
            view.gameObject.AddComponent<RectMask2D>();
            var viewBase = view.gameObject.AddComponent<Image>();
            viewBase.color = Color.clear;
            // The clear image makes the gaps between rows count as the scroll area, so wheel and
            // drag work anywhere inside the viewport.
            viewBase.raycastTarget = true;
            // Starts at the viewport height. Refill later sets the real height from the rows it
            // lays out.
            content = UiKit.Rect(UiKit.Go("Content", view), new Vector2(0f, 1f), Vector2.zero, new Vector2(712f, viewH), new Vector2(0f, 1f));
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view;
            scroll.content = content;
            scroll.horizontal = false;
            // Clamped scrolling stops at the ends instead of bouncing, and with horizontal
            // scrolling off only vertical movement remains.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            UiKit.Wheel(scroll, 90f);

            // строка подсказки внизу окна
            status = UiKit.Text(win, "Status", "", 14f, RefinedUI.Muted, TextAlignmentOptions.MidlineLeft);
            UiKit.Rect(status.gameObject, new Vector2(0f, 0f), new Vector2(Pad, 12f), new Vector2(712f, Pad), new Vector2(0f, 0f));

            // The picker is created as a child of the window after the list, and it starts hidden.
            BuildPicker();
            // The window stays hidden after Build. Toggle decides visibility right afterwards
            // through Show.
            win.gameObject.SetActive(false);
        }

        // ── страница групп ─────────────────────────────────────────────────────

        /// <summary>Подпись строки группы.</summary>
        private static string Title(LootFilter.Group g)
        {
            // The row caption for each group. Every value not listed, including anything past
            // Unique, falls through to the Legendary text.
            switch (g)
            {
                case LootFilter.Group.Ignore: return L.Id("ui.lootfilter.ignore", "Ignore");
                case LootFilter.Group.Normal: return L.Id("ui.lootfilter.normal", "Normal");
                case LootFilter.Group.Rare: return L.Id("ui.lootfilter.rare", "Rare");
                case LootFilter.Group.UberRare: return L.Id("ui.lootfilter.uber", "Very rare");
                case LootFilter.Group.Unique: return L.Id("ui.lootfilter.unique", "Unique");
                default: return L.Id("ui.lootfilter.legendary", "Legendary");
            }
        }

        /// <summary>Пояснение под заголовком строки.</summary>
        private static string Note(LootFilter.Group g)
        {
            // The explanation line under each caption; like Title, its default branch covers
            // Legendary.
            switch (g)
            {
                case LootFilter.Group.Ignore: return L.Id("ui.lootfilter.ignore-note", "Not marked in any way and never picked up automatically.");
                case LootFilter.Group.Normal: return L.Id("ui.lootfilter.normal-note", "Not marked, picked up as usual. Every item not placed in another group.");
                case LootFilter.Group.Rare: return L.Id("ui.lootfilter.rare-note", "Marked on the map, plays a sound when it drops.");
                case LootFilter.Group.UberRare: return L.Id("ui.lootfilter.uber-note", "Its own map mark and its own drop sound.");
                case LootFilter.Group.Unique: return L.Id("ui.lootfilter.unique-note", "Every unique item. Set by rarity, cannot be edited.");
                default: return L.Id("ui.lootfilter.legendary-note", "Every legendary item. Set by rarity, cannot be edited.");
            }
        }

        private void Refill()
        {
            // Destroy takes effect at the end of the frame. The old rows linger for that frame,
            // but the new rows are placed by explicit coordinates, so they do not shift.
            foreach (Transform row in content) Destroy(row.gameObject);

            float y = 0f;
            float width = 712f;
            // Walks every integer from Ignore to Legendary and casts it to a group, one row per
            // value.
            for (int g = (int)LootFilter.Group.Ignore; g <= (int)LootFilter.Group.Legendary; g++)
            {
                var group = (LootFilter.Group)g;
                // Normal never lists its members because it holds every item not placed elsewhere.
                // Groups that are not editable also get an empty list.
                var custom = LootFilter.Editable(group) && group != LootFilter.Group.Normal
                    ? LootFilter.In(group) : new List<string>();
                // Works out to 14 chips per row for the 712 width: (712 - 28) / 46 = 14.87,
                // floored.
                int perRow = Mathf.Max(1, Mathf.FloorToInt((width - 28f) / (Cell + CellGap)));
                // Editable groups get one chip per item plus a trailing "+" chip. Groups that are
                // not editable get no chips and no way to add items.
                int chips = LootFilter.Editable(group) ? custom.Count + 1 : 0;
                float cellsH = chips > 0 ? Mathf.CeilToInt(chips / (float)perRow) * (Cell + CellGap) : 0f;
                // The row has a 62-unit header, and when chips exist, a 10-unit gap and the chip
                // rows, plus a 12-unit bottom margin. For example, 3 items give 4 chips, one row
                // of 46, and h = 62 + 56 + 12 = 130; 15 items give 16 chips, two rows, and h =
                // 176.
                float h = 62f + (cellsH > 0f ? 10f + cellsH : 0f) + 12f;
                var panel = UiKit.Image(content, "Group" + g, UiKit.White, Panel);
                panel.raycastTarget = false;   // строка сама не кликается; иначе слоты ниже не получат клики
                // Rows stack downward from the top of content, each placed at the running offset
                // y.
                panel.gameObject.Rect(new Vector2(0f, 1f), new Vector2(0f, -y), new Vector2(width, h), new Vector2(0f, 1f));

                var mark = panel.transform;
                // The caption starts with the group's numeric value, the same number the picker
                // shows as a badge on item cells.
                UiKit.Text(mark, "Title", ((int)group) + " · " + Title(group), 19f, RefinedUI.Ink, TextAlignmentOptions.MidlineLeft, true)
                    .gameObject.Rect(new Vector2(0f, 1f), new Vector2(Pad - 10f, -14f), new Vector2(width - 140f, 26f), new Vector2(0f, 1f));
                UiKit.Text(mark, "Note", Note(group), 14f, RefinedUI.Muted, TextAlignmentOptions.MidlineLeft)
                    .gameObject.Rect(new Vector2(0f, 1f), new Vector2(Pad - 10f, -40f), new Vector2(width - 140f, 22f), new Vector2(0f, 1f));

                // справа значок отметки группы на карте и кнопка прослушки звука.
                const float buttonY = -12f;
                var flag = UiKit.Image(mark, "Mark", UiKit.White, Seam);
                flag.raycastTarget = false;
                // The map-mark box is anchored top-right, one 42-unit corner plus an 8-unit gap
                // (50 units) left of the play button, which sits 14 units from the edge.
                flag.gameObject.Rect(new Vector2(1f, 1f), new Vector2(-14f - (Corner + 8f), buttonY), new Vector2(Corner, Corner), new Vector2(1f, 1f));
                var flagIcon = LootFilter.MapIcon(group);
                if (flagIcon != null)
                {
                    var img = UiKit.Image(flag.transform, "Icon", flagIcon, Color.white);
                    img.preserveAspect = true;
                    UiKit.Stretch(img.gameObject, 5f, 5f, 5f, 5f);
                }
                else
                {
                    // Without a map icon the box shows a dash instead of an image.
                    UiKit.Stretch(UiKit.Text(flag.transform, "None", "—", 18f, RefinedUI.Muted, TextAlignmentOptions.Center).gameObject);
                }
                // Прослушка звука группы.
                var sound = LootFilter.SoundOf(group);
                // Only groups with a sound get the darker play colour, a raycast target and a
                // button. Others get an inert box with a muted dash.
                var play = UiKit.Image(mark, "Play", UiKit.White, sound != null ? new Color32(70, 84, 88, 255) : Seam);
                play.raycastTarget = sound != null;
                play.gameObject.Rect(new Vector2(1f, 1f), new Vector2(-14f, buttonY), new Vector2(Corner, Corner), new Vector2(1f, 1f));
                UiKit.Stretch(UiKit.Text(play.transform, "Glyph", sound != null ? "▶" : "—", 18f, sound != null ? RefinedUI.Ink : RefinedUI.Muted, TextAlignmentOptions.Center).gameObject);
                if (sound != null)
                {
                    var playButton = play.gameObject.AddComponent<Button>();
                    playButton.targetGraphic = play;
                    // Each row captures its own copy of the group, so every play button previews
                    // its own row's sound.
                    var pg = group;
                    playButton.onClick.AddListener(() => LootMarks.Preview(pg));
                    Hover(play.gameObject, L.Id("ui.lootfilter.play", "Play the drop sound"));
                }
                Hover(flag.gameObject, flagIcon != null ? L.Id("ui.lootfilter.mark", "Map mark of this group") : L.Id("ui.lootfilter.no-mark", "No map mark"));

                // громкость звука группы, слева от кнопок. У групп без звука ползунка нет.
                if (sound != null)
                {
                    var vg = group;
                    // The group slider starts at x = 712 - 14 - 84 - 8 - 48 = 558 and is 92 wide.
                    // Its percentage text starts at 558 + 92 + 8 = 658, and the box is 46 wide.
                    Volume(mark, new Vector2(width - 14f - 84f - 8f - 48f, -70f), 92f,
                        () => LootFilter.VolumeOf(vg), v => LootFilter.SetVolume(vg, v));
                }
                // Turned back on so the map box receives pointer enter and exit and shows the
                // hover hint added above.
                flag.raycastTarget = true;

                // выключатель дропа: только у Ignore, рамка та же что у флага фильтра.
                if (group == LootFilter.Group.Ignore)
                {
                    var drop = UiKit.Image(mark, "NoDrop", UiKit.Ctl("selector-normal"), Color.white);
                    drop.preserveAspect = true;
                    drop.raycastTarget = true;
                    // The drop switch for Ignore sits 122 units in from the right edge, left of
                    // the slider area, and its label is right-aligned 30 units further left.
                    drop.gameObject.Rect(new Vector2(1f, 1f), new Vector2(-122f, -18f), new Vector2(22f, 22f), new Vector2(1f, 1f));
                    var dropTick = UiKit.Image(drop.transform, "Tick", UiKit.Ctl("selector-checkmark"), Color.white);
                    dropTick.preserveAspect = true;
                    dropTick.raycastTarget = false;
                    UiKit.Stretch(dropTick.gameObject);
                    dropTick.enabled = LootFilter.NoDrop;
                    var dropLabel = UiKit.Text(mark, "NoDropLabel", L.Id("ui.lootfilter.no-drop", "Disable drop"), 14f, RefinedUI.Ink, TextAlignmentOptions.MidlineRight);
                    dropLabel.raycastTarget = false;
                    dropLabel.gameObject.Rect(new Vector2(1f, 1f), new Vector2(-122f - 30f, -18f), new Vector2(160f, 22f), new Vector2(1f, 1f));
                    var dropButton = drop.gameObject.AddComponent<Button>();
                    dropButton.targetGraphic = drop;
                    dropButton.onClick.AddListener(() =>
                    {
                        // Same pattern as the master checkbox: flip the stored flag, then mirror
                        // it onto the tick.
                        LootFilter.NoDrop = !LootFilter.NoDrop;
                        dropTick.enabled = LootFilter.NoDrop;
                    });
                    Hover(drop.gameObject, L.Id("ui.lootfilter.no-drop-tip",
                        "Items of this group do not drop at all from your kills, chopping, mining and gathering. Other players still get them. They are still rolled as usual, so the drop chances of other items do not change."));
                }

                if (chips > 0)
                {
                    float rowTop = -(62f + 10f);
                    for (int c = 0; c < chips; c++)
                    {
                        // Chips fill rows left to right. Chip c = 15 with 14 per row lands in
                        // column 1 of row 1, so cx = 14 + 46 = 60 and cy = -72 - 46 = -118.
                        float cx = Pad - 10f + c % perRow * (Cell + CellGap);
                        float cy = rowTop - c / perRow * (Cell + CellGap);
                        var cell = UiKit.Image(mark, "Cell", UiKit.White, Seam);
                        cell.raycastTarget = true;
                        cell.gameObject.Rect(new Vector2(0f, 1f), new Vector2(cx, cy), new Vector2(Cell, Cell), new Vector2(0f, 1f));
                        var cb = cell.gameObject.AddComponent<Button>();
                        cb.targetGraphic = cell;
                        var grp = group;
                        // Indexes below custom.Count are item chips; the one extra index at the
                        // end is the "+" chip.
                        if (c < custom.Count)
                        {
                            var prefab = custom[c];
                            var (name, icon) = Describe(prefab);
                            if (icon != null)
                            {
                                var img = UiKit.Image(cell.transform, "Icon", icon, Color.white);
                                img.preserveAspect = true;
                                img.raycastTarget = false;
                                UiKit.Stretch(img.gameObject, 3f, 3f, 3f, 3f);
                            }
                            // Clicking an item chip moves it to Normal and rebuilds every row,
                            // including the chip that was clicked.
                            cb.onClick.AddListener(() => { LootFilter.Set(prefab, LootFilter.Group.Normal); Refill(); });
                            Hover(cell.gameObject, name + "  ·  " + L.Id("ui.lootfilter.click-remove", "click - back to Normal"));
                        }
                        else
                        {
                            // The plus glyph reuses Pad (24) as its font size.
                            UiKit.Stretch(UiKit.Text(cell.transform, "Plus", "+", Pad, RefinedUI.Ink, TextAlignmentOptions.Center).gameObject);
                            cb.onClick.AddListener(() => OpenPicker(grp));
                            Hover(cell.gameObject, string.Format(L.Id("ui.lootfilter.add", "Add items to «{0}»"), Title(grp)));
                        }
                    }
                }

                // Rows are separated by 10 units, and y ends at the total stacked height.
                y += h + 10f;
            }
            // Sets only the content height, so ScrollRect can scroll exactly over the stacked
            // rows.
            content.sizeDelta = new Vector2(content.sizeDelta.x, y);
        }

        /// <summary>Ползунок громкости 0–300%: ручка и полоса. Потяни любое место полосы.</summary>
        private void Volume(Transform parent, Vector2 leftMid, float width, System.Func<float> get, System.Action<float> set)
        {
            // Builds a slider for values from 0 to 3, shown as 0–300%. get reads the current value
            // and set stores a new one. The slider keeps no value of its own; it redraws from get
            // after every change.
            var track = UiKit.Image(parent, "Volume", RefinedUI.SearchInset, Color.white, Image.Type.Sliced);
            track.preserveAspect = false;
            track.raycastTarget = true;
            var trackRt = track.gameObject.Rect(new Vector2(0f, 1f), leftMid, new Vector2(width, 12f), new Vector2(0f, 0.5f));
            var fill = UiKit.Image(track.transform, "Fill", RefinedUI.ExperienceFill, Color.white, Image.Type.Sliced);
            fill.preserveAspect = false;
            fill.raycastTarget = false;
            // The fill starts 3 units inside the track, matching the 3-unit inset used for the
            // knob below.
            var fillRt = fill.gameObject.Rect(new Vector2(0f, 0.5f), new Vector2(3f, 0f), new Vector2(10f, 6f), new Vector2(0f, 0.5f));
            var dot = UiKit.Image(track.transform, "Knob", UiKit.Diamond, RefinedUI.Gold);
            dot.raycastTarget = false;
            var dotRt = dot.gameObject.Rect(new Vector2(0f, 0.5f), Vector2.zero, new Vector2(16f, 16f), new Vector2(0.5f, 0.5f));
            var value = UiKit.Text(parent, "VolumeValue", "", 14f, RefinedUI.Ink, TextAlignmentOptions.MidlineLeft);
            value.raycastTarget = false;
            value.gameObject.Rect(new Vector2(0f, 1f), leftMid + new Vector2(width + 8f, 0f), new Vector2(46f, 20f), new Vector2(0f, 0.5f));

            // Redraws the fill width, knob position and percentage text from the current value.
            void Refill()
            {
                float v = get();
                // v is scaled over the track length minus 6. For width 260 and v = 1.5: n = 0.5, w
                // = 254, the fill is 127, the knob sits at 130, and the text reads 150%. Values
                // above 3 pin to the end, but the text still shows the true percentage.
                float n = Mathf.Clamp01(v / 3f);
                float w = width - 6f;
                value.text = Mathf.RoundToInt(v * 100f) + "%";
                fillRt.sizeDelta = new Vector2(Mathf.Max(2f, w * n), 6f);
                dotRt.anchoredPosition = new Vector2(3f + w * n, 0f);
            }

            void Set(PointerEventData e)
            {
                // Turns the pointer's screen position into a 0–1 fraction along the track. The
                // Max(1, width) guard avoids dividing by zero on a collapsed rect. The value is
                // then rounded to steps of 0.05: a pointer at 40% gives 0.4 * 60 = 24, and 24 / 20
                // = 1.2, shown as 120%.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(trackRt, e.position, e.pressEventCamera, out var p);
                var n = Mathf.Clamp01((p.x - trackRt.rect.xMin) / Mathf.Max(1f, trackRt.rect.width));
                set(Mathf.Round(n * 3f * 20f) / 20f);   // шаг 5%
                Refill();
            }

            // The drag component from SettingsWindow forwards pointer events to Set, so both
            // pressing and dragging anywhere on the track set the value.
            track.gameObject.AddComponent<SettingsWindow.SliderDrag>().OnSet = Set;
            // The first draw happens here, so the slider shows the stored value before any input.
            Refill();
        }

        /// <summary>Имя и иконка префаба из ObjectDB.</summary>
        private static (string, Sprite) Describe(string prefab)
        {
            // Either lookup may miss. Without ObjectDB or an ItemDrop component, the raw prefab
            // name is returned with no icon, and the chip shows just an empty cell with that name
            // in its hint.
            var go = ObjectDB.instance?.GetItemPrefab(prefab);
            var data = go?.GetComponent<ItemDrop>();
            if (data == null) return (prefab, null);
            var name = Localization.instance.Localize(data.m_itemData.m_shared.m_name);
            return (name, data.m_itemData.GetIcon());
        }

        /// <summary>Подсказка внизу окна: текст в строке статуса, пока курсор на
        /// элементе, и пусто, когда уходит.</summary>
        private void Hover(GameObject go, string text)
        {
            // Reuses an existing trigger, so repeated calls on one object add more enter and exit
            // entries instead of replacing them.
            var trig = go.GetComponent<EventTrigger>() ?? go.AddComponent<EventTrigger>();
            var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enter.callback.AddListener(_ => status.text = text);
            var exit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            // The exit handler clears only its own text. If the pointer enters a new element
            // before leaving the old one is reported, the newer hint survives.
            exit.callback.AddListener(_ => { if (status.text == text) status.text = ""; });
            trig.triggers.Add(enter);
            trig.triggers.Add(exit);
        }

        // ── выбор предмета ──────────────────────────────────────────────────────

        private void BuildPicker()
        {
            // подложка окна выбора: почти непрозрачная, ловит клики.
            picker = UiKit.Rect(UiKit.Go("Picker", win), Vector2.zero, Vector2.zero, Vector2.zero);
            // The picker is stretched over the window with insets, so it lies on top of the group
            // list area.
            UiKit.Stretch(picker.gameObject, 14f, 14f, 60f, Cell);
            var pickerBase = picker.gameObject.AddComponent<Image>();
            pickerBase.sprite = UiKit.White;
            pickerBase.color = new Color32(16, 20, 22, 248);
            // The nearly opaque backing takes every click, so the hidden list underneath can't be
            // reached through gaps.
            pickerBase.raycastTarget = true;

            pickerTitle = UiKit.Text(picker, "Title", "", 18f, RefinedUI.Ink, TextAlignmentOptions.MidlineLeft, true);
            pickerTitle.gameObject.Rect(new Vector2(0f, 1f), new Vector2(14f, -10f), new Vector2(330f, 30f), new Vector2(0f, 1f));

            search = SearchField(picker, new Vector2(350f, -8f), new Vector2(322f, 34f));
            // Every edit rebuilds the grid, so filtering is live as the user types.
            search.onValueChanged.AddListener(_ => FillPicker());

            var picker_close = UiKit.Image(picker, "Back", RefinedUI.Art("close-round"), Color.white);
            picker_close.raycastTarget = true;
            UiKit.Rect(picker_close.gameObject, new Vector2(1f, 1f), new Vector2(-12f, -8f), new Vector2(32f, 32f), new Vector2(1f, 1f));
            // Returns to the group list without closing the window.
            picker_close.gameObject.AddComponent<Button>().onClick.AddListener(ClosePicker);

            var view = UiKit.Rect(UiKit.Go("GridView", picker), Vector2.zero, Vector2.zero, Vector2.zero);
            UiKit.Stretch(view.gameObject, 14f, 14f, 52f, 10f);
            view.gameObject.AddComponent<RectMask2D>();
            var viewBase = view.gameObject.AddComponent<Image>();
            viewBase.color = Color.clear;
            viewBase.raycastTarget = true;
            // The grid is 704 wide; FillPicker sets its height.
            pickerGrid = UiKit.Rect(UiKit.Go("Grid", view), new Vector2(0f, 1f), Vector2.zero, new Vector2(704f, 10f), new Vector2(0f, 1f));
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view;
            scroll.content = pickerGrid;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            UiKit.Wheel(scroll, 90f);
            // The picker stays hidden until OpenPicker shows it.
            picker.gameObject.SetActive(false);
        }

        private TMP_InputField SearchField(RectTransform parent, Vector2 pos, Vector2 size)
        {
            var box = UiKit.Image(parent, "Search", RefinedUI.SearchInset, Color.white, Image.Type.Sliced);
            box.preserveAspect = false;
            box.raycastTarget = true;
            box.gameObject.Rect(new Vector2(0f, 1f), pos, size, new Vector2(0f, 1f));

            var vp = UiKit.Rect(UiKit.Go("Viewport", box.transform), Vector2.zero, Vector2.zero, Vector2.zero);
            UiKit.Stretch(vp.gameObject, 12f, 12f, 2f, 2f);
            vp.gameObject.AddComponent<RectMask2D>();

            var text = UiKit.Text(vp, "Text", "", 16f, RefinedUI.Ink, TextAlignmentOptions.Left);
            UiKit.Stretch(text.gameObject);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // Rich text is off here and on the input, so typed angle-bracket tags show as plain
            // characters.
            text.richText = false;

            var placeholder = UiKit.Text(vp, "Placeholder", L.Id("ui.lootfilter.search", "Search items…"), 16f, RefinedUI.Muted, TextAlignmentOptions.Left);
            UiKit.Stretch(placeholder.gameObject);
            placeholder.textWrappingMode = TextWrappingModes.NoWrap;

            // поле собирается на выключенном объекте, чтобы оно включилось уже настроенным.
            box.gameObject.SetActive(false);
            // A component added to an inactive object does not get OnEnable until the object is
            // activated, so the input first starts up with its viewport, text and placeholder
            // already set.
            var input = box.gameObject.AddComponent<TMP_InputField>();
            input.targetGraphic = box;
            input.transition = Selectable.Transition.None;
            input.textViewport = vp;
            input.textComponent = text;
            input.placeholder = placeholder;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.richText = false;
            input.customCaretColor = true;
            input.caretColor = new Color32(244, 199, 111, 255);
            input.caretWidth = 2;
            // No navigation, so arrow keys move the caret instead of selection jumping to other
            // controls.
            input.navigation = new Navigation { mode = Navigation.Mode.None };
            // Search text is capped at 40 characters.
            input.characterLimit = 40;
            box.gameObject.SetActive(true);
            return input;
        }

        private void OpenPicker(LootFilter.Group g)
        {
            pickFor = g;
            pickerTitle.text = string.Format(L.Id("ui.lootfilter.add", "Add items to «{0}»"), Title(g));
            // The catalog is built lazily, once, on first open. If it comes out empty, it is built
            // again on the next open.
            if (catalog.Count == 0) Catalog();
            // Clears the search without firing onValueChanged, so the grid is filled once below
            // rather than twice.
            search.SetTextWithoutNotify("");
            picker.gameObject.SetActive(true);
            // Moved to the end of the window's children so it draws above the list and the close
            // button.
            picker.SetAsLastSibling();
            // пока открыт выбор, список групп под ним скрыт.
            if (content != null) content.gameObject.SetActive(false);
            FillPicker();
            // Focuses the search field so typing starts at once; while it has focus, the Update
            // patch keeps keys away from the inventory.
            search.ActivateInputField();
        }

        private void ClosePicker()
        {
            // The null checks let this run from Show(false) even when Build stopped before the
            // picker or content existed.
            if (picker != null) picker.gameObject.SetActive(false);
            if (content != null) content.gameObject.SetActive(true);
            Blur();
        }

        /// <summary>Открыто ли окно выбора.</summary>
        private bool PickerOpen => picker != null && picker.gameObject.activeSelf;

        /// <summary>Каталог: все предметы из ObjectDB с иконкой, по секциям, внутри секции по имени.</summary>
        private readonly List<(string prefab, string name, Sprite icon, int section, string sectionName)> catalog =
            new List<(string, string, Sprite, int, string)>();

        /// <summary>
        /// Fills the cached catalog from ObjectDB. It skips missing prefabs, items without shared
        /// data or icons, names that are empty or still untranslated (starting with "$"), and
        /// repeated localized names, where the first one in ObjectDB order wins. Names and sections
        /// are read once, so a later language change is not reflected.
        /// </summary>
        private void Catalog()
        {
            var seen = new HashSet<string>();
            foreach (var go in ObjectDB.instance.m_items)
            {
                var data = go != null ? go.GetComponent<ItemDrop>() : null;
                if (data?.m_itemData?.m_shared == null) continue;
                if (data.m_itemData.m_shared.m_icons == null || data.m_itemData.m_shared.m_icons.Length == 0) continue;
                var name = Localization.instance.Localize(data.m_itemData.m_shared.m_name);
                if (string.IsNullOrEmpty(name) || name.StartsWith("$")) continue;
                if (!seen.Add(name)) continue;
                var (section, sectionName) = Section(data.m_itemData);
                catalog.Add((go.name, name, data.m_itemData.GetIcon(), section, sectionName));
            }
            // Sorts by section number, then by name, ignoring case. FillPicker relies on this:
            // each section's items are contiguous, so a header appears only when the section name
            // changes.
            catalog.Sort((a, b) => a.section != b.section ? a.section.CompareTo(b.section) : string.Compare(a.name, b.name, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>Секция каталога: самоцветы первыми, трофеи отдельно, прочее по
        /// категориям крафта.</summary>
        private static (int, string) Section(ItemDrop.ItemData it)
        {
            // Jewels get -1, so they sort before every other section; trophies get 50. All other
            // items take their section from CraftCategories.
            if (Jewels.Is(it)) return (-1, L.Id("ui.lootfilter.sec.jewels", "Jewels"));
            if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) return (50, L.Id("ui.lootfilter.sec.trophies", "Trophies"));
            return CraftCategories.SectionOf(it);
        }

        private void FillPicker()
        {
            foreach (Transform row in pickerGrid) Destroy(row.gameObject);
            // Filtering is a case-insensitive substring match on the localized name; blank or
            // whitespace-only input shows everything.
            var filter = (search.text ?? "").Trim();
            float width = 704f, cell = 48f, gap = 6f;
            // 704 / 54 = 13.04, so 13 cells per row.
            int perRow = Mathf.Max(1, Mathf.FloorToInt(width / (cell + gap)));
            int shown = 0;
            float y = 0f;
            string section = null;
            // shown counts the cells placed in the current section, and y is the top of that
            // section's cell block.
            foreach (var (prefab, name, icon, _, sectionName) in catalog)
            {
                if (filter.Length > 0 && name.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                // A header is only created when an item passes the filter, so sections with no
                // matches disappear completely.
                if (sectionName != section)
                {
                    // Конец предыдущей секции: отступ после её рядов.
                    if (section != null && shown > 0) y -= Mathf.CeilToInt(shown / (float)perRow) * (cell + gap) + 6f;
                    section = sectionName;
                    shown = 0;
                    var head = UiKit.Text(pickerGrid, "Section", sectionName, 16f, RefinedUI.Ink, TextAlignmentOptions.BottomLeft);
                    head.raycastTarget = false;
                    head.gameObject.Rect(new Vector2(0f, 1f), new Vector2(2f, y), new Vector2(width, 22f), new Vector2(0f, 1f));
                    var rule = UiKit.Image(pickerGrid, "Rule", UiKit.White, Seam);
                    rule.raycastTarget = false;
                    // The header takes 22 units, the rule sits 24 units below the section top, and
                    // cells start 30 units down. A finished section with 20 cells uses 2 rows, so
                    // y drops by 108 + 6 = 114 before the next header.
                    rule.gameObject.Rect(new Vector2(0f, 1f), new Vector2(0f, y - 26f + 2f), new Vector2(width, 1f), new Vector2(0f, 1f));
                    y -= 30f;
                }
                // Looks up the item's current group for each cell, so the grid always reflects the
                // latest assignments.
                var group = LootFilter.OfPrefab(prefab);
                // Items already in the target group get a warm highlight.
                var cellGo = UiKit.Image(pickerGrid, "Item", UiKit.White, group == pickFor ? new Color32(90, 74, 40, 255) : Seam);
                cellGo.raycastTarget = true;
                // Cell 14 in a section goes to column 1 of row 1: x = 54, y = section top - 54.
                cellGo.gameObject.Rect(new Vector2(0f, 1f), new Vector2(shown % perRow * (cell + gap), y - shown / perRow * (cell + gap)), new Vector2(cell, cell), new Vector2(0f, 1f));
                if (icon != null)
                {
                    var img = UiKit.Image(cellGo.transform, "Icon", icon, Color.white);
                    img.preserveAspect = true;
                    img.raycastTarget = false;
                    UiKit.Stretch(img.gameObject, 4f, 4f, 4f, 4f);
                }
                if (group != LootFilter.Group.Normal)
                {
                    // Every group except Normal shows a small numeric badge in the corner,
                    // matching the numbers in the row captions.
                    UiKit.Stretch(UiKit.Text(cellGo.transform, "Group", ((int)group).ToString(), 13f, RefinedUI.Ink, TextAlignmentOptions.TopRight).gameObject, 2f, 4f, 1f, 2f);
                }
                var button = cellGo.gameObject.AddComponent<Button>();
                button.targetGraphic = cellGo;
                var p = prefab;
                // Assigns the item to the picker's group and rebuilds both the rows and the grid.
                // Clicking a highlighted item assigns the same group again; it does not remove it.
                button.onClick.AddListener(() => { LootFilter.Set(p, pickFor); Refill(); FillPicker(); });
                Hover(cellGo.gameObject, name + (group != LootFilter.Group.Normal ? "  ·  " + Title(group) : ""));
                shown++;
            }
            // Adds the rows of the last section, which the section-change branch never reached.
            if (shown > 0) y -= Mathf.CeilToInt(shown / (float)perRow) * (cell + gap);
            // Контент длиннее панели — ScrollRect его листает и маскирует.
            pickerGrid.sizeDelta = new Vector2(pickerGrid.sizeDelta.x, -y);
        }

        // ── общее ───────────────────────────────────────────────────────────────

        private void Blur()
        {
            // Clears UI selection only when the selected object is inside this window. This drops
            // focus from the search field without touching selection elsewhere.
            var current = EventSystem.current;
            if (current != null && current.currentSelectedGameObject != null &&
                current.currentSelectedGameObject.transform.IsChildOf(transform))
                current.SetSelectedGameObject(null);
        }

        /// <summary>Поле поиска в фокусе: клавиши идут в текст.</summary>
        private bool Typing => search != null && search.isFocused;

        // ── кнопка на панели ────────────────────────────────────────────────────

        private const float BarScale = 0.7f, BarStep = 84f;

        /// <summary>Кнопка лутфильтра в панели инвентаря: клон кнопки навыков с новым
        /// нажатием, значком и подсказкой. Кнопки панели уменьшаются и расставляются по центру.</summary>
        private static void Bar(InventoryGui gui)
        {
            // Adds the filter button to the inventory's info bar and re-centres the bar. The early
            // return on an existing PT_LootFilter child makes repeated inventory Shows harmless.
            var bar = gui.m_info;
            if (bar == null || bar.Find("PT_LootFilter") != null) return;

            string[] names = { "Texts", "Skills", "Trophies", "Achievements", "PVP" };
            var buttons = new List<RectTransform>();
            // Collects the known bar buttons that exist, in this fixed order, and skips any that
            // are missing.
            foreach (var n in names)
                if (bar.Find(n) is RectTransform rt) buttons.Add(rt);

            // Without a Skills button there is nothing to clone, and the bar is left unchanged.
            var template = bar.Find("Skills") as RectTransform;
            if (template == null) return;

            var clone = Instantiate(template.gameObject, bar).GetComponent<RectTransform>();
            clone.name = "PT_LootFilter";
            // клон Skills рождается уже привязанным к окну навыков: сняли старую привязку и повесили свою
            var cloneButton = clone.GetComponent<Button>();
            // A new event object also drops the listeners stored on the prefab, which
            // RemoveAllListeners would leave in place.
            cloneButton.onClick = new Button.ButtonClickedEvent();
            cloneButton.onClick.AddListener(Toggle);
            // The icon is swapped only if the clone has an Icon child with an Image.
            if (clone.Find("Icon")?.GetComponent<Image>() is { } cloneIcon)
                cloneIcon.sprite = Funnel;

            // У клона подсказка от навыков: заменить своей.
            if (clone.GetComponent<UITooltip>() is { } tip)
            {
                tip.m_text = L.Id("ui.lootfilter.title", "Loot filter");
                // The topic is cleared so the tooltip shows only the filter title.
                tip.m_topic = "";
            }

            buttons.Add(clone);
            // Buttons are spread 84 units apart around the centre. Six buttons start at -84 * 5 *
            // 0.5 = -210 and give -210, -126, -42, 42, 126 and 210.
            float start = -BarStep * (buttons.Count - 1) * 0.5f;
            for (int i = 0; i < buttons.Count; i++)
            {
                var rt = buttons[i];
                rt.localScale = Vector3.one * BarScale;
                // Only x is changed, so each button keeps its own vertical position.
                rt.anchoredPosition = new Vector2(start + BarStep * i, rt.anchoredPosition.y);
            }
        }

        /// <summary>Воронка — значок кнопки, рисуется один раз и живёт между сценами.</summary>
        private static Sprite funnel;
        /// <summary>
        /// Draws a 128-square funnel icon into a texture the first time it is needed and caches the
        /// sprite in a static field.
        /// </summary>
        private static Sprite Funnel
        {
            get
            {
                if (funnel != null) return funnel;
                const int S = 128;
                var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { name = "PT_LootFilterIcon" };
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                var gold = new Color(0.9f, 0.62f, 0.27f, 1f);
                var shadow = new Color(0.36f, 0.22f, 0.08f, 1f);
                for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // Pixel centres are mapped to 0–1. v is flipped, so small v means the top rows
                    // of the image.
                    float u = (x + 0.5f) / S, v = 1f - (y + 0.5f) / S;
                    float even = Shape(u, v);
                    // Shape gives the distance inside the outline. Pixels deeper than 0.035 are
                    // gold, the thin edge band is shadow colour, and everything outside is
                    // transparent.
                    var c = even > 0.035f ? gold : (even > 0f ? shadow : new Color(0f, 0f, 0f, 0f));
                    // A shadow stripe is drawn across the wide rim for v between 0.205 and 0.245.
                    if (even > 0.035f && v is > 0.205f and < 0.245f) c = shadow;   // полоса
                    tex.SetPixel(x, y, c);
                }
                // Returns half-width minus the distance from the centre line. Rows with v outside
                // 0.18–0.86 are empty. From 0.18 to 0.27 the rim is 0.38 wide. From 0.27 to 0.55
                // the cone narrows along the lerp (0.141 at v ≈ 0.496). Below that, a stem of
                // 0.085 remains.
                float Shape(float px, float py)
                {
                    float side = Mathf.Abs(px - 0.5f);
                    if (py < 0.18f || py > 0.86f) return -1f;
                    float limit = py < 0.55f ? Mathf.Lerp(0.38f, 0.1f, (py - 0.18f) / 0.37f) : 0.085f;
                    if (py < 0.27f) limit = 0.38f;
                    return limit - side;
                }
                tex.Apply();
                // The texture is kept across scene loads like the sprite cached in funnel;
                // otherwise the cached sprite would lose its texture.
                DontDestroyOnLoad(tex);
                // The sprite covers the whole texture, with a centre pivot and 100 pixels per
                // unit.
                return funnel = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
            }
        }

        /// <summary>
        /// Panel is the translucent row background. Seam is the colour for inert boxes, cells and
        /// section rules.
        /// </summary>
        private static readonly Color Panel = new Color32(24, 29, 31, 235);
        private static readonly Color Seam = new Color32(52, 62, 66, 255);

        // ── escape и панели ─────────────────────────────────────────────────────

        /// <summary>Пока окно открыто, Esc закрывает сначала выбор предмета, потом само окно,
        /// не трогая инвентарь; пока печатают в поиск, инвентарь клавиш не получает.</summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class InventoryGui_Update
        {
            /// <summary>
            /// Returning false skips the inventory's own Update. While the window is open, Esc
            /// closes the picker first and the window second, each time without reaching the
            /// inventory. While the search field has focus, the inventory gets no update at all.
            /// When the window is closed, the inventory runs as usual.
            /// </summary>
            private static bool Prefix()
            {
                if (!IsOpen) return true;
                var instance = Instance;
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    if (instance.PickerOpen) instance.ClosePicker();
                    else instance.Show(false);
                    return false;   // иначе InventoryGui.Update по Esc закрыл бы и инвентарь
                }
                // Покуда печатают в поиск, клавиши идут в текст, а не в инвентарь.
                return !instance.Typing;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static class InventoryGui_Hide
        {
            /// <summary>
            /// Hiding the inventory also hides the filter window. Hide does nothing when the window
            /// was never built.
            /// </summary>
            private static void Postfix() => Hide();
        }

        /// <summary>Кнопка в панели инвентаря ставится после его Show.</summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        private static class InventoryGui_Show
        {
            private static void Postfix(InventoryGui __instance)
            {
                // Failures only log a warning, so a missing or changed bar never stops the
                // inventory from showing.
                try { Bar(__instance); }
                catch (Exception e) { Plugin.Log?.LogWarning("[Лутфильтр] кнопка не встала: " + e.Message); }
            }
        }
    }
}
