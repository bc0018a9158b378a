/*
 * Builds a character stat panel inside the inventory window and keeps it current from the StatSet
 * of Progress.Current. The constructor builds every widget once, Fit sizes the panel and runs
 * Layout, and Tick runs Refresh when something is dirty, the held weapon has changed, or a quarter
 * second has passed. Refresh fills the header, the vitals, defence and resistance tiles, then
 * builds a fresh entry list per tab: fixed defence and utility rows, plus automatic rows that are
 * rebuilt only when the set or its version changes and whose summed attribute rows are read again
 * against the weapon in hand. SyncTabs hides tabs with no rows before ApplyList draws the open tab
 * through a pool of RowView objects, placing rows again only when the list of ids changes. Tooltip
 * text is built only when the pointer enters a tile or row, through Compose or a Reading's
 * Explain, with each source's share gathered in a Tally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PassiveTree.Gems;
using PassiveTree.Gear;
using PassiveTree.Loot;

namespace PassiveTree.UI {
    /// <summary>The character stat screen: vitals, defences and resistances at a glance, and every rule
    /// the tree gives grouped in tabs. Values are read from the StatSet; clicking a name opens its wiki entry.</summary>
    internal sealed class CharacterSheet {
        /// <summary>
        /// The host inventory GUI: its crafting panel gives the separator image, its craft tab or
        /// craft button is copied for the tabs, its player grid supplies the tooltip prefab, and
        /// its parent canvas hosts the wiki window.
        /// </summary>
        private readonly InventoryGui gui;
        private readonly RectTransform root;
        private RectTransform header;
        private RectTransform headerLine;
        private TMP_Text nameText, levelText;
        /// <summary>
        /// Three chips, filled by FillHeader in the order Strength, Dexterity, Intelligence.
        /// </summary>
        private readonly AttrChip[] attrs = new AttrChip[3];
        private RectTransform vitalsRow, defencesRow, resistRow, tabsRow, tabBorder, listBox;
        /// <summary>
        /// Tile pools grow on demand in the Fill methods and are never shrunk; a tile leaves the
        /// row by having Live set to false, which makes Lay deactivate it.
        /// </summary>
        private readonly List<Tile> vitals = new List<Tile>(), defences = new List<Tile>(), resists = new List<Tile>();
        private RectTransform viewport, content;
        private Scrollbar scrollbar;
        private ScrollRect scroll;
        private readonly TMP_FontAsset font;
        /// <summary>
        /// Indexed by the integer value of TabId, so the array length has to match the four members
        /// of that enum.
        /// </summary>
        private readonly GameObject[] tabs = new GameObject[4];
        /// <summary>
        /// Replaced with new empty lists at every Refresh, then filled with fixed rows and the
        /// automatic rows; ApplyList and the test accessors read it.
        /// </summary>
        private readonly Dictionary<TabId, List<Entry>> lists = new Dictionary<TabId, List<Entry>>();
        private readonly GameObject tooltipPrefab;
        /// <summary>
        /// Pooled row views shared by all tabs; the pool grows to the longest list shown and extra
        /// views are deactivated rather than destroyed.
        /// </summary>
        private readonly List<RowView> rows = new List<RowView>();
        /// <summary>
        /// Zero until the first Fit, and Tick does nothing while its width is under one unit, so
        /// nothing refreshes before the panel has a size.
        /// </summary>
        private Vector2 size;
        /// <summary>
        /// Starts dirty so the first Tick after a size is known refreshes at once instead of
        /// waiting for nextRefresh.
        /// </summary>
        private bool shown, dirty = true;
        private float nextRefresh;
        /// <summary>
        /// shownTab starts on a different tab than currentTab, so the first ApplyList counts as a
        /// tab change and scrolls the list to the top.
        /// </summary>
        private TabId currentTab = TabId.Damage, shownTab = TabId.Other;
        /// <summary>
        /// The row ids last placed, joined with "|". Setting it to empty forces ApplyList to place
        /// every row again, which tab clicks, Layout and SyncTabs do.
        /// </summary>
        private string listSignature = "";
        /// <summary>
        /// Compared by reference in Tick, so equipping a different item, even an identical one,
        /// counts as a change.
        /// </summary>
        private ItemDrop.ItemData lastWeapon;
        /// <summary>
        /// Stamped on every Entry as it is made and reset to zero at each Refresh; EntryOrder uses
        /// it to keep fixed rows in the order they were added.
        /// </summary>
        private int nextOrder;
        /// <summary>The set the automatic rows were read from, and its version; the rows are rebuilt only
        /// when either changes.</summary>
        private StatSet autoSet;
        /// <summary>
        /// Together with a null autoSet this makes the first Refresh rebuild the automatic rows,
        /// because no set is reference-equal to null.
        /// </summary>
        private int autoVersion = -1;
        /// <summary>
        /// Survives between refreshes and is copied into lists at each Refresh; only RebuildAuto
        /// replaces its lists.
        /// </summary>
        private readonly Dictionary<TabId, List<Entry>> autoRows = new Dictionary<TabId, List<Entry>>();
        /// <summary>
        /// The summed attribute rows from the last RebuildAuto. RefreshAttributes rewrites their
        /// Entry objects in place, and those same objects sit in autoRows, so the change shows
        /// without a rebuild.
        /// </summary>
        private readonly List<AttrLine> attributes = new List<AttrLine>();

        /// <summary>
        /// Everything is created here but nothing is sized; widgets stay at zero size until Fit
        /// gives the panel a size and calls Layout.
        /// </summary>
        public CharacterSheet(InventoryGui gui, RectTransform parent, TMP_FontAsset font) {
            this.gui = gui;
            this.font = font;
            root = Rect("Character stats", parent);
            // Must run before Build, because the attribute chips made in Build call AddTip, which
            // reads tooltipPrefab.
            tooltipPrefab = TooltipPrefab();
            Build();
        }

        /// <summary>Reuses the tooltip panel the game shows for inventory items.</summary>
        private GameObject TooltipPrefab() {
            // Each step goes through Unity's object truth test, so a missing or destroyed GUI,
            // grid or prefab yields null instead of throwing.
            GameObject item = gui && gui.m_playerGrid ? gui.m_playerGrid.m_elementPrefab : null;
            UITooltip found = item ? item.GetComponentInChildren<UITooltip>(true) : null;
            // When nothing is found AddTip leaves each new UITooltip with whatever prefab it
            // already has.
            return found ? found.m_tooltipPrefab : null;
        }
        public RectTransform Root { get { return root; } }

        public void Show(bool on) {
            // The root is hidden or shown first; Show(true) also marks the sheet dirty so the next
            // Tick refreshes without waiting for the quarter-second timer.
            if (root) root.gameObject.SetActive(on);
            shown = on;
            if (on) dirty = true;
        }
        public bool Shown { get { return shown; } }

        public void Closed() {
            // The wiki window is hidden only when it was parented to this GUI's root canvas, which
            // is where OpenWiki puts it; a wiki window opened under another parent stays open.
            if (WikiWindow.IsOpen && WikiWindow.Instance != null && RootCanvas &&
                WikiWindow.Instance.transform.parent == RootCanvas.transform) WikiWindow.Hide();
        }

        public void Dispose() {
            Closed();
            if (root) UnityEngine.Object.Destroy(root.gameObject);
        }

        private Canvas RootCanvas { get { return gui ? gui.GetComponentInParent<Canvas>() : null; } }

        /// <summary>
        /// The position is applied on every call, but layout only runs when the size moves by at
        /// least one unit squared; going from 600×800 to 600.5×800.5 gives 0.5 and is ignored.
        /// </summary>
        public void Fit(Vector2 pos, Vector2 newSize) {
            if (!root) return;
            root.anchoredPosition = pos;
            if ((newSize - size).sqrMagnitude < 1f) return;
            size = newSize; root.sizeDelta = newSize; Layout(); dirty = true;
        }

        public void Tick(Player p) {
            // Nothing happens while hidden, without a player, or before Fit has given a width.
            if (!shown || !p || size.x < 1f) return;
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            // A new weapon forces an immediate refresh because the summed attribute rows and their
            // tooltips are read against the hand.
            if (!ReferenceEquals(weapon, lastWeapon)) { lastWeapon = weapon; dirty = true; }
            // Without a change, refresh at most four times a second; unscaledTime keeps this going
            // when the game's time scale is zero.
            if (!dirty && Time.unscaledTime < nextRefresh) return; dirty = false;
            // The timer is set before Refresh runs, so a refresh that throws is tried again a
            // quarter second later rather than on every call.
            nextRefresh = Time.unscaledTime + 0.25f;
            // Failures are logged as warnings and swallowed so one bad stat cannot break the host
            // window's update.
            try { Refresh(p); } catch (Exception e) { Plugin.Log?.LogWarning("[CharacterSheet] " + e); }
        }

        // ------------------------------------------------------------------ construction
        private static RectTransform Rect(string name, Transform parent) {
            // Every element is anchored and pivoted at its parent's top-left corner and takes the
            // parent's layer, so Place can position all of them from that corner.
            RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            r.SetParent(parent, false);
            r.gameObject.layer = parent.gameObject.layer;
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            return r;
        }

        /// <summary>
        /// Text that neither wraps nor takes pointer hits; long text ends in an ellipsis, and
        /// hovers fall through to the zones and frames beneath.
        /// </summary>
        private TMP_Text Text(Transform parent, float size, GemBoardLook.Text kind, TextAlignmentOptions align = TextAlignmentOptions.Left) {
            TextMeshProUGUI t = UiKit.TextOn(Rect("Text", parent).gameObject, GemBoardLook.FontOf(gui, kind, font));
            GemBoardLook.Style(t, gui, kind);
            t.fontSize = size; t.alignment = align; t.richText = true; t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        private static void Place(RectTransform r, float x, float y, float w, float h) {
            // y is a distance down from the parent's top edge, so it is negated for the top-left
            // anchoring that Rect sets up.
            r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(w, h);
        }

        private static void Place(Component c, float x, float y, float w, float h) { Place((RectTransform)c.transform, x, y, w, h); }

        private Image Sunken(Transform parent, string name) {
            RectTransform r = Rect(name, parent);
            Image img = GemBoardLook.Sunken(gui, r);
            // The frame is a raycast target so the whole tile, not only its text, receives pointer
            // events for its hover and tooltip.
            img.raycastTarget = true;
            return img;
        }

        private UITooltip AddTip(GameObject go) {
            UITooltip tip = go.AddComponent<UITooltip>();
            // The prefab is replaced only when one was found in the player grid.
            if (tooltipPrefab) tip.m_tooltipPrefab = tooltipPrefab;
            return tip;
        }

        /// <summary>
        /// Creates the header, separators, tile rows, tabs and scroll list in drawing order; sizes
        /// come later from Layout.
        /// </summary>
        private void Build() {
            header = Rect("Header", root);
            nameText = Text(header, 26f, GemBoardLook.Text.Name, TextAlignmentOptions.Left);
            levelText = Text(header, 14f, GemBoardLook.Text.Accent, TextAlignmentOptions.Left);
            for (int i = 0; i < attrs.Length; i++) attrs[i] = new AttrChip(this, header, i);

            headerLine = Rect("Header line", root);
            // One separator image from the crafting panel is copied for both the header line and
            // the tab border, tinted the same dark brown.
            Image regionLine = GemBoardLook.FindImage(gui.m_crafting, "panel_separator");
            GemBoardLook.Copy(regionLine, headerLine, new Color(0.15f, 0.12f, 0.07f, 1f));

            vitalsRow = Rect("Vitals", root);
            defencesRow = Rect("Defences", root);
            resistRow = Rect("Resistances", root);

            tabsRow = Rect("Tabs", root);
            // Each tab is stored at the index of its TabId, which LayoutTabs, SyncTabs and the
            // test accessors rely on.
            foreach ((TabId id, string title) in new[] {
                (TabId.Damage, L.Id("charsheet.tab.damage", "Damage")),
                (TabId.Defence, L.Id("charsheet.tab.defence", "Defence")),
                (TabId.Minions, L.Id("charsheet.tab.minions", "Minions & Constructs")),
                (TabId.Other, L.Id("charsheet.tab.other", "Other"))}) {
                TabId captured = id;
                // A click only records the tab, marks the sheet dirty and clears the signature;
                // the list is redrawn by the next Tick.
                tabs[(int)id] = MakeTab(tabsRow, title, () => {
                    currentTab = captured; dirty = true; listSignature = ""; });
            }
            tabBorder = Rect("Tab border", root);
            GemBoardLook.Copy(regionLine, tabBorder, new Color(0.15f, 0.12f, 0.07f, 1f));

            listBox = Rect("List", root);
            // The sunken frame is a raycast target so pointer events over the list land on the
            // ScrollRect rather than on what lies behind the panel.
            Image listFrame = GemBoardLook.Sunken(gui, listBox);
            listFrame.raycastTarget = true;
            // May be null; the block below positions it only when it exists.
            scrollbar = GemBoardLook.ScrollbarFor(gui, listBox);
            viewport = Rect("Viewport", listBox);
            viewport.gameObject.AddComponent<RectMask2D>();
            // A nearly invisible Image gives the masked viewport a raycast target, so drags and
            // the wheel still scroll over gaps between rows.
            viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.005f);
            content = Rect("Content", viewport);
            scroll = listBox.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false; scroll.vertical = true;
            // Clamped movement keeps the content from being dragged past its ends.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.viewport = viewport; scroll.content = content;
            scroll.verticalScrollbar = scrollbar;
            UiKit.Wheel(scroll, 110f);
            // The scrollbar hides itself when the content fits in the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            if (scrollbar) {
                // The scrollbar is pinned to the list's right edge, 10 wide, 2 in from the edge
                // and 8 shorter than the list; the viewport's 16-unit right inset in Layout keeps
                // rows clear of it.
                RectTransform sr = (RectTransform)scrollbar.transform;
                sr.anchorMin = new Vector2(1f, 0f); sr.anchorMax = new Vector2(1f, 1f);
                sr.pivot = new Vector2(1f, 0.5f); sr.anchoredPosition = new Vector2(-2f, 0f);
                sr.sizeDelta = new Vector2(10f, -8f);
            }
        }

        /// <summary>A tab is a copy of the game's own Craft tab with the group's title written over it;
        /// the gamepad hint badge is hidden.</summary>
        private GameObject MakeTab(Transform parent, string title, Action onClick) {
            // The craft button is used when the GUI has no craft tab.
            Button src = gui.m_tabCraft ? gui.m_tabCraft : gui.m_craftButton;
            NativeVisual visual = new NativeVisual((RectTransform)src.transform, parent);
            RectTransform tab = visual.Root;
            tab.name = "Tab " + title;
            // The copy is given the same top-left pivot and anchors as Rect's elements, so
            // LayoutTabs can place it by anchoredPosition.
            tab.pivot = tab.anchorMax = tab.anchorMin = new Vector2(0f, 1f);
            tab.localScale = Vector3.one;
            tab.gameObject.SetActive(true);
            Transform hint = tab.Find("gamepad_hint");
            // The gamepad hint is found by name; a copy without that child is left as it is.
            if (hint) hint.gameObject.SetActive(false);
            // The listener calls the given action on each click; the copied button keeps its own
            // look and transitions.
            visual.Button(src).onClick.AddListener(() => onClick());

            // AutoSize shrinks a title that does not fit and leaves the rest of the tab alone.
            foreach (TMP_Text t in tab.GetComponentsInChildren<TMP_Text>(true)) {
                t.text = title; t.enabled = true;
                // Titles shrink from 15 down to 8 to fit, and never grow past 15.
                t.enableAutoSizing = true; t.fontSizeMin = 8f; t.fontSizeMax = 15f;
                t.textWrappingMode = TextWrappingModes.NoWrap;
            }
            // Hides the copied selection bar; TabMarks.Mark later shows which tab is open by tint
            // instead.
            TabMarks.Prepare(tab);
            return tab.gameObject;
        }

        // ------------------------------------------------------------------ layout
        private void Layout() {
            // Stacks the sections from the top. With an 800-high panel: header at 6, line at 66,
            // vitals at 72, defences at 136, resistances at 216, tabs at 276, border at 308, and
            // the list from 312 down to 22 from the bottom, 466 high.
            const float pad = 22f;
            // Sizes below 360×420 are laid out as if they were that size, so narrow panels
            // overflow instead of squeezing their rows.
            float w = Mathf.Max(360f, size.x), h = Mathf.Max(420f, size.y);

            float y = 6f;
            Place(this.header, 0f, y, w, 60f);
            Place(nameText, pad, 0f, w * 0.55f, 34f);
            Place(levelText, pad, 32f, w * 0.55f, 22f);
            // Chips are at most 86 wide and share 45% of the width less the pad; at width 600 each
            // is (270 − 22) / 3 ≈ 82.7, and the three sit flush against the right pad, the first
            // at x ≈ 330.
            float chipW = Mathf.Min(86f, (w * 0.45f - pad) / 3f);
            for (int i = 0; i < attrs.Length; i++)
                attrs[i].Place(w - pad - (attrs.Length - i) * chipW, 2f, chipW, 54f);
            y += 60f;
            Place(headerLine, pad, y, w - 2f * pad, 2f);
            y += 6f;

            const float tileH = 58f, defH = 74f, resH = 52f, rowGap = 6f;
            Place(vitalsRow, pad, y, w - 2f * pad, tileH); y += tileH + rowGap;
            Place(defencesRow, pad, y, w - 2f * pad, defH); y += defH + rowGap;
            Place(resistRow, pad, y, w - 2f * pad, resH); y += resH + 8f;

            Place(tabsRow, pad, y, w - 2f * pad, 32f); y += 32f;
            Place(tabBorder, pad, y, w - 2f * pad, 2f);
            y += 4f;

            float above = y;
            // The list gets what is left after a 22-unit bottom margin, but never less than 80.
            float listH = Mathf.Max(80f, h - above - 22f);
            Place(listBox, pad, above, w - 2f * pad, listH);
            // The viewport fills the list frame, inset 4 on the left, top and bottom and 16 on the
            // right for the scrollbar.
            viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one;
            viewport.pivot = new Vector2(0f, 1f); viewport.offsetMin = new Vector2(4f, 4f);
            viewport.offsetMax = new Vector2(-16f, -4f);
            // The content spans the viewport's width and hangs from its top; ApplyList sets its
            // height.
            content.anchorMin = new Vector2(0f, 1f); content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f); content.offsetMin = content.offsetMax = Vector2.zero;

            LayoutTiles();
            LayoutTabs();
            // Cleared so the next ApplyList places every row again at the new width.
            listSignature = "";
        }

        /// <summary>The three graphic rows share their width among the tiles that are live.</summary>
        private void LayoutTiles() {
            // Each row's width is taken from its rect, as set by the Place calls in Layout.
            float W(RectTransform r) { return r.sizeDelta.x; }
            Lay(vitals, W(vitalsRow), vitalsRow.sizeDelta.y);
            Lay(defences, W(defencesRow), defencesRow.sizeDelta.y);
            Lay(resists, W(resistRow), resistRow.sizeDelta.y);
        }

        /// <summary>
        /// Splits the width evenly between live tiles with 6-unit gaps and hides the others; at
        /// width 556 with four live tiles each is (556 − 18) / 4 = 134.5 wide.
        /// </summary>
        private static void Lay(List<Tile> tiles, float w, float h) {
            int shown = 0;
            foreach (Tile t in tiles) if (t.Live) shown++;
            if (shown == 0) return;
            const float gap = 6f;
            // shown is at least one here, because a row with no live tiles has already returned.
            float tile = (w - gap * (shown - 1)) / shown;
            float x = 0f;
            foreach (Tile t in tiles) {
                if (!t.Live) { t.Root.gameObject.SetActive(false); continue; }
                t.Root.gameObject.SetActive(true);
                t.Place(x, 0f, tile, h);
                x += tile + gap;
            }
        }

        /// <summary>Tabs with nothing in them are taken away rather than left empty.</summary>
        private void LayoutTabs() {
            // Only tabs that SyncTabs has left active are counted and placed.
            int live = 0;
            foreach (TabId id in Enum.GetValues(typeof(TabId))) if (tabs[(int)id] && tabs[(int)id].activeSelf) live++;
            const float gap = 4f;
            float x = 0f, w = tabsRow ? tabsRow.sizeDelta.x : 500f;
            // Each tab is at most 155 wide: at 556 units, four tabs get (556 − 12) / 4 = 136 each,
            // while three would get 182.7 and are capped at 155. Max keeps the sum and the divisor
            // sane with zero live tabs.
            float each = Mathf.Min(155f, (w - gap * Mathf.Max(0, live - 1)) / Mathf.Max(1, live));
            foreach (TabId id in Enum.GetValues(typeof(TabId))) {
                GameObject tab = tabs[(int)id]; if (!tab || !tab.activeSelf) continue;
                RectTransform t = (RectTransform)tab.transform;
                t.anchoredPosition = new Vector2(x, 0f); t.sizeDelta = new Vector2(each, 32f);
                x += each + gap;
            }
        }

        // ------------------------------------------------------------------ refresh
        private void Refresh(Player p) {
            // The order matters: tiles are filled before LayoutTiles so their Live flags decide
            // placement, and tabs are synced before ApplyList because SyncTabs may change the open
            // tab.
            Progress progress = Progress.Current;
            StatSet s = progress?.Stats;
            // Without a stat set nothing is touched and the sheet keeps showing what it last drew.
            if (s == null) return;

            FillHeader(p, progress, s);
            FillVitals(p, s);
            FillDefences(p, s);
            FillResists(p, s);
            LayoutTiles();
            // Fixed rows are numbered from zero at every refresh; an automatic rebuild in the same
            // refresh numbers its rows after them.
            nextOrder = 0;
            foreach (TabId id in Enum.GetValues(typeof(TabId))) lists[id] = new List<Entry>();

            // The automatic rows are rebuilt only when the set or its version changes.
            if (!ReferenceEquals(s, autoSet) || s.Version != autoVersion) {
                // Rebuilding the automatic rows also replaces the attribute lines that
                // RefreshAttributes reads next.
                autoSet = s; autoVersion = s.Version; RebuildAuto(s);
            }
            // Hand.Of gives null when nothing is held, and every attribute line then takes its
            // value from the set.
            RefreshAttributes(s, Hand.Of(p, s));
            FillDefenceRows(p, s);
            FillUtilityRows(p, s);
            // Automatic rows follow the fixed rows in each tab; the automatic lists were sorted
            // when built, and the fixed rows keep the order they were added in.
            foreach (KeyValuePair<TabId, List<Entry>> tab in autoRows) lists[tab.Key].AddRange(tab.Value);
            // Tabs are shown or hidden and the open tab chosen before ApplyList reads
            // lists[currentTab].
            SyncTabs();
            ApplyList();
        }

        private void FillHeader(Player p, Progress progress, StatSet s) {
            // Sync writes only when the text differs, so unchanged TextMeshPro text is not
            // rebuilt.
            Sync(nameText, p.GetPlayerName());
            TreePaths.Def path = TreePaths.Chosen;
            Subclasses.Def sub = Subclasses.Active;
            // The level is formatted with the invariant culture, then the subclass name is
            // appended after a dot, or the chosen tree path when there is no subclass.
            string level = string.Format(CultureInfo.InvariantCulture, L.Id("charsheet.level", "Level {0}"), progress.Level);
            if (sub != null) level += "  ·  " + sub.Shown;
            else if (path != null) level += "  ·  " + path.Shown;
            Sync(levelText, level);

            // Each chip gets its stat, the wiki term it opens, its icon key and its shown name.
            Attr(attrs[0], Stat.AttrMight, "might", "stat:strength", L.Id("charsheet.attr.strength", "Strength"), p, s);
            Attr(attrs[1], Stat.AttrFinesse, "finesse", "stat:dexterity", L.Id("charsheet.attr.dexterity", "Dexterity"), p, s);
            Attr(attrs[2], Stat.AttrSpirit, "spirit", "stat:intelligence", L.Id("charsheet.attr.intelligence", "Intelligence"), p, s);
        }

        /// <summary>
        /// The attribute total is read from the set and shown rounded to a whole number, e.g. 23.6
        /// as "24".
        /// </summary>
        private void Attr(AttrChip chip, Stat stat, string term, string icon, string name, Player p, StatSet s) {
            chip.SetIcon(icon);
            float total = s.Get(stat);
            chip.Set(total.ToString("0", CultureInfo.InvariantCulture), name, term);
        }

        /// <summary>
        /// Five vital tiles in fixed slots: health, rune shield, stamina, eitr and movement. The
        /// local T creates missing tiles up to the index and sets the icon, which SetIcon skips
        /// when unchanged.
        /// </summary>
        private void FillVitals(Player p, StatSet s) {
            // HP, stamina and eitr come from the game so they agree with its own bars; the shield is ours.
            Tile T(int i, string icon) {
                while (vitals.Count <= i) vitals.Add(new Tile(this, vitalsRow, false));
                Tile t = vitals[i]; t.SetIcon(icon); return t;
            }
            // Maximum health, stamina and eitr come from the player object; the shield maximum
            // comes from EnergyShield.
            float hp = p.GetMaxHealth(), sta = p.GetMaxStamina(), eitr = p.GetMaxEitr();
            float shield = EnergyShield.Max;

            Tile health = T(0, "stat:health");
            health.Live = true;
            // Health is always shown; the value is current over maximum rounded to whole numbers,
            // and the tooltip sources are the health percent and flat stats.
            health.Set(F0(p.GetHealth()) + " / " + F0(hp),
                L.Id("charsheet.health", "Health"), "health-regen",
                L.Id("charsheet.tip.health", "The damage you can take before you fall."), From(Stat.MaxHealthPct, Stat.MaxHealthFlat));

            Tile sh = T(1, "stat:rune-shield");
            // The shield tile is shown when there is a maximum or when any line mentions
            // ShieldPct, so a build that raises the shield without a base still shows "0 / 0".
            sh.Live = shield > 0f || s.Mentions(Stat.ShieldPct);
            // The recharge in the tooltip is the per-second rate times the maximum: a rate of 0.2
            // on a 150 shield reads "recharges 30 per second".
            sh.Set(F0(EnergyShield.Current) + " / " + F0(shield),
                L.Id("charsheet.shield", "Rune shield"), "shield",
                string.Format(L.Id("charsheet.tip.shield", "Maximum {0}, recharges {1} per second"),
                    F1(shield), F1(EnergyShield.RechargeRate(s) * shield)),
                From(Stat.ShieldPct, Stat.ShieldFlat));

            Tile stamina = T(2, "stat:stamina");
            stamina.Live = sta > 0f;
            stamina.Set(F0(p.GetStamina()) + " / " + F0(sta),
                L.Id("charsheet.stamina", "Stamina"), "stamina",
                L.Id("charsheet.tip.stamina", "Spent on attacks, blocks, dodges and running."),
                From(Stat.MaxStaminaPct, Stat.MaxStaminaFlat));

            Tile mana = T(3, "stat:eitr");
            // Eitr is shown when the player has some, or when a line mentions MaxEitrPct.
            mana.Live = eitr > 0f || s.Mentions(Stat.MaxEitrPct);
            mana.Set(F0(p.GetEitr()) + " / " + F0(eitr),
                L.Id("charsheet.eitr", "Eitr"), "eitr",
                L.Id("charsheet.tip.eitr", "Spent on spells and magic weapons."),
                From(Stat.MaxEitrPct, Stat.MaxEitrFlat));

            Tile move = T(4, "stat:movement");
            move.Live = true;
            // Speed starts as run speed times the player's own run factor, then status effects
            // adjust it for a forward movement; the SEMan call is skipped when there is none.
            float speed = p.m_runSpeed * p.GetRunSpeedFactor();
            p.GetSEMan()?.ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
            move.Set(F1(speed) + " " + L.Id("charsheet.unit.ms", "m/s"),
                L.Id("charsheet.movement", "Movement"), "movement-speed",
                string.Format(L.Id("charsheet.tip.movement", "Running speed with all of its bonuses and penalties. Base {0}."), F1(p.m_runSpeed)),
                From(Stat.MoveSpeedPct));
        }

        /// <summary>
        /// Pairs each stat with an empty subject set, which Compose reads as unscoped; it also
        /// brings in the game's own values through Outside.
        /// </summary>
        private static (Stat, Subjects)[] From(params Stat[] stats) { return stats.Select(x => (x, Subjects.None)).ToArray(); }

        /// <summary>A stat's parts, kept per source (and per item where one gave it).</summary>
        internal sealed class Tally {
            /// <summary>
            /// Keys in first-seen order, so tooltip rows keep a stable order; the dictionary holds
            /// the values. A key is a source paired with the item that gave it, null when no item
            /// did.
            /// </summary>
            private readonly List<(StatSource, ItemDrop.ItemData)> order = new List<(StatSource, ItemDrop.ItemData)>();
            private readonly Dictionary<(StatSource, ItemDrop.ItemData), SourcePart> parts = new Dictionary<(StatSource, ItemDrop.ItemData), SourcePart>();
            /// <summary>
            /// A new part starts with More at 1, the neutral multiplier, and is recorded in order;
            /// the caller writes it back into parts after changing it.
            /// </summary>
            private SourcePart Get((StatSource, ItemDrop.ItemData) k) {
                SourcePart p;
                if (!parts.TryGetValue(k, out p)) { p = new SourcePart { More = 1f }; order.Add(k); }
                return p;
            }
            /// <summary>
            /// More values multiply as 1 + v and never go below zero, so 0.2 and 0.5 give 1.2 × 1.5
            /// = 1.8 and −1.5 gives 0; flat and increased values add, and every other form adds to
            /// Native.
            /// </summary>
            public void Add(StatSource g, ItemDrop.ItemData item, Form f, float v) {
                (StatSource, ItemDrop.ItemData) k = (g, item);
                SourcePart p = Get(k);
                if (f == Form.More) p.More *= Mathf.Max(0f, 1f + v);
                else if (f == Form.Flat) p.Flat += v;
                else if (f == Form.Inc) p.Inc += v;
                else p.Native += v;
                parts[k] = p;
            }

            /// <summary>Folds another tally in, moving native and flat amounts into the column they are read in.</summary>
            public void Merge(Tally one, bool pct, bool points) {
                // Moves each source's amounts into two columns: after merging, Native holds what
                // prints as a percent and Flat what prints as a number, which is how Compose
                // prints the merged tally with Lines(true, false).
                foreach ((StatSource, ItemDrop.ItemData) k in one.order) {
                    SourcePart p = one.parts[k];
                    SourcePart j = Get(k);
                    // Native stays native for a percent stat and moves to Flat otherwise; Flat
                    // moves to Native when points is true and stays Flat when it is false.
                    j.Native += (pct ? p.Native : 0f) + (points ? p.Flat : 0f);
                    j.Flat += (points ? 0f : p.Flat) + (pct ? 0f : p.Native);
                    j.Inc += p.Inc;
                    // Increases add and multipliers multiply, the same as in Add.
                    j.More *= p.More;
                    parts[k] = j;
                }
            }

            /// <summary>
            /// Totals across every source: both added columns sum into flat, increases sum,
            /// multipliers multiply; e.g. parts with flat 2, inc 0.1, more 1.2 and flat 3, inc 0.2
            /// give 5, 0.3 and 1.2.
            /// </summary>
            public void Sum(out float flat, out float inc, out float more) {
                flat = 0f; inc = 0f; more = 1f;
                // The added columns are summed together here, whichever of the two they are kept
                // in.
                foreach (SourcePart p in parts.Values) { flat += p.Native + p.Flat; inc += p.Inc; more *= p.More; }
            }

            /// <summary>Whether this came from a particular item.</summary>
            public bool Has(ItemDrop.ItemData item) { return order.Any(k => ReferenceEquals(k.Item2, item)); }

            /// <summary>The parts as tooltip rows, grouped by source; split puts added amounts and
            /// increases under separate headings.</summary>
            public string Lines(bool pctNative, bool pctFlat, bool split = false) {
                // Headings are dimmed and end with their own line break, so a block can follow
                // straight on.
                string Head(string h) { return "<color=#9A9080>" + h + "</color>\n"; }
                // Unsplit, one block carries every column of every source.
                if (!split) return Block(pctNative, pctFlat, 0);
                string add = Block(pctNative, pctFlat, 1), percent = Block(pctNative, pctFlat, 2);
                StringBuilder o = new StringBuilder();
                if (add.Length > 0) o.Append(Head(L.Id("charsheet.loadout.added", "Added to the base"))).Append(add);
                if (percent.Length > 0) { if (o.Length > 0) o.Append("\n"); o.Append(Head(L.Id("charsheet.loadout.increases", "Increased and more"))).Append(percent); }
                return o.ToString();
            }

            /// <summary>
            /// Writes one row per source that has a non-empty amount, sources in GroupNames order,
            /// and within a source rows with no item before item rows, which keep the order they
            /// were added in.
            /// </summary>
            private string Block(bool pctNative, bool pctFlat, int part) {
                StringBuilder sb = new StringBuilder();
                // A source absent from GroupNames never prints here, though Sum still counts it.
                foreach ((StatSource group, string, string)g in CharacterSheet.GroupNames)
                foreach ((StatSource, ItemDrop.ItemData) k in order.Where(x => x.Item1 == g.group).OrderBy(x => x.Item2 != null ? 1 : 0)) {
                    // An amount that is empty for this part, all of it under the 5e-4 threshold,
                    // gives no row.
                    string v = CharacterSheet.Amount(parts[k], pctNative, pctFlat, part);
                    if (v.Length == 0) continue;
                    if (sb.Length > 0) sb.Append('\n');
                    // An item row is named by the item's localized name, any other by the
                    // localized source name.
                    string name = k.Item2 != null ? Localization.instance.Localize(k.Item2.m_shared.m_name) : L.Id("charsheet.source." + g.Item2, g.Item3);
                    sb.Append(CharacterSheet.TipRow(name, v));
                }
                return sb.ToString();
            }
        }

        /// <summary>One source's part as text. Part 1 is only the added amounts, part 2 only the
        /// increases and multipliers, 0 both.</summary>
        private static string Amount(SourcePart p, bool pctNative, bool pctFlat, int part = 0) {
            // The sign is written separately and the magnitude formatted, with the typographic
            // minus for negatives.
            string S(float v, string body) { return (v >= 0f ? "+" : "−") + body; }
            var o = new System.Collections.Generic.List<string>(3);
            // Each column is shown only when its size exceeds 5e-4, which hides rounding noise;
            // flat and native print as percent or number as the flags say.
            if (part != 2 && Mathf.Abs(p.Flat) > 5e-4f) o.Add(S(p.Flat, pctFlat ? P1(Mathf.Abs(p.Flat)) : F1(Mathf.Abs(p.Flat))));
            if (part != 2 && Mathf.Abs(p.Native) > 5e-4f) o.Add(S(p.Native, pctNative ? P1(Mathf.Abs(p.Native)) : F1(Mathf.Abs(p.Native))));
            if (part != 1 && Mathf.Abs(p.Inc) > 5e-4f) o.Add(S(p.Inc, P1(Mathf.Abs(p.Inc))));
            // Multipliers show as "×" with up to two decimals, and only when they differ from 1.
            if (part != 1 && Mathf.Abs(p.More - 1f) > 5e-4f) o.Add("×" + F2(p.More));
            // Columns join with commas: flat −4, inc 0.25 and more 1.2 read "−4, +25%, ×1.2"; an
            // all-neutral part gives an empty string.
            return string.Join(", ", o);
        }

        /// <summary>A row's tooltip: its meaning, then where its value comes from, then any conditional
        /// rules that are not active right now.</summary>
        private string Compose(string meaning, (Stat, Subjects)[] sources, Mod? row) {
            // Reads the current set when called, so a tooltip built on hover reflects the stats of
            // that moment rather than of the last refresh.
            StatSet s = Progress.Current?.Stats;
            string lines = "";
            if (s != null) {
                // A row with its own line shows that one line's sources; otherwise each (stat,
                // subjects) pair is tallied and merged.
                if (row.HasValue) {
                    Tally t = new Tally();
                    s.SourceRows(row.Value, t.Add);
                    // The second item of FormatInfo decides whether this line's native amounts
                    // print as percent; the unit decides whether flat amounts do.
                    bool pct = StatText.FormatInfo(row.Value.Key).Item2;
                    lines = t.Lines(pct, Attrs.Unit(row.Value.Key) != Attrs.UnitKind.Point);
                } else if (sources != null && sources.Length > 0) {
                    Tally t = new Tally();
                    // Each pair gets its own tally first so Merge can move its columns by that
                    // stat's own format before they combine with the others.
                    foreach ((Stat key, Subjects doing) in sources) {
                        Tally part = new Tally();
                        s.SourceRows(key, doing, part.Add);
                        // The player's own base values, food and vanilla effects are read from the game here.
                        if (doing.Empty) Outside(key, part);
                        bool pct = StatText.FormatInfo(key).Item2;
                        // The points flag passed to Merge is true for every unit that is not a
                        // point.
                        t.Merge(part, pct, Attrs.Unit(key) != Attrs.UnitKind.Point);
                    }
                    // The merged tally prints its Native column as percent and its Flat column as
                    // a number.
                    lines = t.Lines(true, false);
                }
            }
            // Rules waiting on a condition are listed only for tiles and summed rows, which pass
            // sources; rows tied to a single line do not.
            string waiting = s != null && sources != null ? Waiting(s, sources) : "";
            if (waiting.Length > 0) lines = lines.Length > 0 ? lines + "\n\n" + waiting : waiting;
            // With no meaning the breakdown stands alone; with one, the meaning comes first and a
            // blank line separates them.
            if (string.IsNullOrEmpty(meaning)) return lines;
            return lines.Length > 0 ? meaning + "\n\n" + lines : meaning;
        }

        /// <summary>Conditional rules for this stat whose condition is not met right now (at most four),
        /// shown as waiting rather than left looking switched off.</summary>
        private static string Waiting(StatSet s, (Stat, Subjects)[] sources) {
            // Works on a copy of the rule list, so rules changing in the set while this runs do
            // not disturb the loop.
            var lines = new System.Collections.Generic.List<string>();
            foreach (Mod r in s.Rules.ToList()) {
                // Only rules that have a condition and gates are considered; once four lines are
                // collected the remaining rules are passed over.
                if (!r.AnyCond || r.Gates == null || lines.Count >= 4) continue;
                bool applies = false;
                foreach ((Stat key, Subjects doing) in sources)
                    if (Attrs.Canon(r.Key) == Attrs.Canon(key) && (r.Overs == null || doing.FitsAll(r.Overs))) applies = true;
                // A rule is listed when it is for one of the given stats by canonical key, its
                // subjects, if any, fit that stat's subjects, and at least one of its gates is not
                // active.
                if (!applies || r.Gates.All(Conditions.Active)) continue;
                string text = StatText.DescribeMod(r);
                // The description is stripped of markup and dimmed; a rule with no description is
                // left out.
                if (!string.IsNullOrEmpty(text)) lines.Add("<color=#9A9080>" + Tags.Replace(text, "") + "</color>");
            }
            // Empty when nothing waits; otherwise a heading and one line per rule.
            return lines.Count == 0 ? "" : "<color=#C9BFA8>" + L.Id("charsheet.tip.waiting", "Not active now:") + "</color>\n" + string.Join("\n", lines);
        }

        /// <summary>What the game itself gives a stat outside the StatSet: base values, food, worn armour,
        /// held blocker, equipment movement modifiers and vanilla status effects.</summary>
        private static void Outside(Stat stat, Tally t) {
            // Without a local player nothing is added.
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Once adds to the Flat column and Each to the Native column; both drop values of 1e-5
            // or less so that zero contributions make no row.
            void Once(StatSource g, float v, ItemDrop.ItemData item = null) { if (Mathf.Abs(v) > 1e-5f) t.Add(g, item, Form.Flat, v); }
            // Native amounts are what Merge later shows as percent when the stat is a percent
            // stat.
            void Each(StatSource g, float v, ItemDrop.ItemData item = null) { if (Mathf.Abs(v) > 1e-5f) t.Add(g, item, Form.Native, v); }
            switch (stat) {
                case Stat.MaxHealthFlat:
                    Once(StatSource.Base, p.m_baseHP);
                    foreach (Player.Food f in p.m_foods) Once(StatSource.Food, f.m_health);
                    break;
                case Stat.MaxStaminaFlat:
                    Once(StatSource.Base, p.m_baseStamina);
                    foreach (Player.Food f in p.m_foods) Once(StatSource.Food, f.m_stamina);
                    break;
                case Stat.MaxEitrFlat:
                    foreach (Player.Food f in p.m_foods) Once(StatSource.Food, f.m_eitr);
                    break;
                case Stat.ArmorFlat:
                    // The four worn armour slots; empty slots are skipped and each piece is
                    // credited by name.
                    foreach (ItemDrop.ItemData piece in new[] { p.m_chestItem, p.m_legItem, p.m_helmetItem, p.m_shoulderItem })
                        if (piece != null) Once(StatSource.Equipment, piece.GetArmor(), piece);
                    foreach ((SE_Stats e, StatSource group, ItemDrop.ItemData carrier) in GameEffects(p)) {
                        Once(group, e.m_addArmor, carrier);
                        // A status effect's armour multiplier is added as More, which multiplies
                        // by 1 + value.
                        if (e.m_armorMultiplier != 0f) t.Add(group, carrier, Form.More, e.m_armorMultiplier);
                    }
                    break;
                case Stat.EvasionRatingPct:
                    // Yields nothing when equipment defences are turned off.
                    foreach ((ItemDrop.ItemData piece, DefenceValues d) in WornDefences(p)) Once(StatSource.Equipment, d.Evasion, piece);
                    break;
                case Stat.ShieldFlat:
                    // The shield's base amount is read from the plugin's configuration entry.
                    Once(StatSource.Base, Plugin.ShieldBase.Value);
                    foreach ((ItemDrop.ItemData piece, DefenceValues d) in WornDefences(p)) Once(StatSource.Equipment, d.RuneShield, piece);
                    Once(StatSource.Food, ResourceOps.FoodShield);
                    break;
                case Stat.BlockPowerPct: {
                    ItemDrop.ItemData held = p.GetCurrentBlocker();
                    // The held blocker's base block power at its own quality level.
                    if (held != null) Once(StatSource.Equipment, held.GetBaseBlockPower(held.m_quality), held);
                    break; }
                case Stat.MoveSpeedPct: {
                    float spent = 0f;
                    // Each equipped item's movement modifier is credited to it, scaled by 1.5, and
                    // the raw values are summed for the check below.
                    foreach (ItemDrop.ItemData piece in p.GetInventory().GetEquippedItems()) {
                        Each(StatSource.Equipment, piece.m_shared.m_movementModifier * 1.5f, piece);
                        spent += piece.m_shared.m_movementModifier;
                    }
                    // Whatever the game's total movement modifier holds beyond the items' own
                    // values is added as one unnamed equipment row on the same scale: items at
                    // −0.05 each with a game total of −0.15 leave −0.05 × 1.5 = −0.075 here.
                    Each(StatSource.Equipment, (p.GetEquipmentMovementModifier() - spent) * 1.5f);
                    // Status effect speed modifiers are added unscaled, under the effect's group
                    // and carrier.
                    foreach ((SE_Stats e, StatSource group, ItemDrop.ItemData carrier) in GameEffects(p))
                        Each(group, e.m_speedModifier, carrier);
                    break; }
                case Stat.CarryWeightFlat:
                    Once(StatSource.Base, p.m_maxCarryWeight);
                    foreach ((SE_Stats e, StatSource group, ItemDrop.ItemData carrier) in GameEffects(p)) Once(group, e.m_addMaxCarryWeight, carrier);
                    break;
                case Stat.HealthRegenPct:
                    // Regeneration multipliers are stored as changes from 1, so a ×1.25 effect
                    // shows as +25% and ×1 adds nothing.
                    foreach ((SE_Stats e, StatSource group, ItemDrop.ItemData carrier) in GameEffects(p))
                        Each(group, e.m_healthRegenMultiplier - 1f, carrier);
                    break;
                case Stat.StaminaRegenPct:
                    foreach ((SE_Stats e, StatSource group, ItemDrop.ItemData carrier) in GameEffects(p))
                        Each(group, e.m_staminaRegenMultiplier - 1f, carrier);
                    break;
                case Stat.EitrRegenPct:
                    foreach ((SE_Stats e, StatSource group, ItemDrop.ItemData carrier) in GameEffects(p))
                        Each(group, e.m_eitrRegenMultiplier - 1f, carrier);
                    break;
            }
        }

        /// <summary>
        /// A lazy sequence: each equipped piece that EquipmentDefences wears yields its values
        /// computed against the current set, which may be null.
        /// </summary>
        private static IEnumerable<(ItemDrop.ItemData, DefenceValues)> WornDefences(Player p) {
            // Disabled equipment defences yield an empty sequence rather than null.
            if (!EquipmentDefences.Enabled) yield break;
            StatSet s = Progress.Current?.Stats;
            foreach (ItemDrop.ItemData piece in p.GetInventory().GetEquippedItems())
                if (EquipmentDefences.Wear(piece)) yield return (piece, EquipmentDefences.Local(piece, s));
        }

        /// <summary>Status effects with their own numbers, the group they count under, and the item that carries them (when there is one).</summary>
        private static IEnumerable<(SE_Stats, StatSource, ItemDrop.ItemData)> GameEffects(Player p) {
            // Maps each status effect's name hash to the item that carries it; set effects map to
            // null, since a set has no single item.
            var wornSets = new Dictionary<int, ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData piece in p.GetInventory().GetEquippedItems()) {
                // An item's own equip effect always claims its hash, even over a set entry added
                // earlier.
                if (piece.m_shared.m_equipStatusEffect != null) wornSets[piece.m_shared.m_equipStatusEffect.NameHash()] = piece;
                // A set effect is recorded only when no item already claims that hash.
                if (piece.m_shared.m_setStatusEffect != null && !wornSets.ContainsKey(piece.m_shared.m_setStatusEffect.NameHash()))
                    wornSets[piece.m_shared.m_setStatusEffect.NameHash()] = null;
            }
            // Every active status effect of the stats kind is yielded; the tree's own effects are
            // left out.
            foreach (StatusEffect status in p.GetSEMan().GetStatusEffects()) {
                if (!(status is SE_Stats e) || status is SE_PassiveTree) continue;
                // Effects found in the map count as equipment and carry their item, if any; all
                // others count as buffs with no item.
                yield return (e, wornSets.ContainsKey(status.NameHash()) ? StatSource.Equipment : StatSource.Buff,
                    wornSets.TryGetValue(status.NameHash(), out ItemDrop.ItemData worn) ? worn : null);
            }
        }

        private static string TipRow(string name, string value) {
            // The name in a muted colour and the value in bold white starting at 70% of the
            // tooltip width, so values line up down the tooltip.
            return "<color=#C9BFA8>" + name + "</color><pos=70%><color=#FFFFFF><b>" + value + "</b></color>";
        }

        /// <summary>
        /// Three large tiles: armour, evasion and block; each has a second line under its value.
        /// </summary>
        private void FillDefences(Player p, StatSet s) {
            Tile T(int i, string icon) {
                while (defences.Count <= i) defences.Add(new Tile(this, defencesRow, true));
                Tile t = defences[i]; t.SetIcon(icon); return t;
            }
            // Armour comes from the game, then is scaled by the armour effectiveness factor for
            // the sub-line and tooltip.
            float armour = p.GetBodyArmor();
            float effective = armour * ArmorEffect.Factor(s);

            Tile a = T(0, "stat:armour");
            // Shown when the player has armour or when any line mentions the armour stats.
            a.Live = armour > 0f || s.Mentions(Stat.ArmorPct) || s.Mentions(Stat.ArmorFlat);
            a.Set(F1(armour), L.Id("charsheet.armour", "Armour"), "armor",
                ArmourTip(armour, effective), From(Stat.ArmorPct, Stat.ArmorFlat, Stat.DefencesPct));
            // The sub-line is the share removed from a hit of 100: if armour leaves 60 of it, it
            // reads "40% less from a 100 hit".
            a.Sub(string.Format(L.Id("charsheet.reduction", "{0} less from a {1} hit"), P0(Reduction(100f, effective)), "100"));

            // The level of the area the player stands in, and the accuracy that level brings.
            int level = CreatureLevels.AreaLevel(p.transform.position);
            // The evasion chance is worked out against the accuracy that enemies at this spot's
            // level would have.
            float rating = Evasion.Rating(p, s);
            float accuracy = Evasion.AccuracyAt(level, 0);
            float chance = Evasion.Chance(rating, accuracy);
            Tile ev = T(1, "stat:evasion");
            // Shown when there is a rating or a line mentions the evasion stat.
            ev.Live = rating > 0f || s.Mentions(Stat.EvasionRatingPct);
            ev.Set(F0(rating), L.Id("charsheet.evasion", "Evasion rating"), "evade",
                string.Format(L.Id("charsheet.tip.evasion", "Against accuracy {0} (enemies here are level {1})."), F0(accuracy), level.ToString()),
                From(Stat.EvasionRatingPct, Stat.DefencesPct));
            ev.Sub(string.Format(L.Id("charsheet.evadechance", "{0} chance here"), P0(chance)));

            ItemDrop.ItemData held = p.GetCurrentBlocker();
            Tile bl = T(2, "stat:block");
            bl.Live = held != null;
            // Block and parry are previewed for the held blocker at its own quality; both are zero
            // without one.
            float block = held != null ? Preview.Block(held, held.m_quality, s) : 0f;
            float parry = held != null ? Preview.Parry(held, s) : 0f;
            bl.Set(F0(block), L.Id("charsheet.block", "Block power"), "block", BlockTip(block, parry), From(Stat.BlockPowerPct));
            // The sub-line is cleared when nothing is held.
            bl.Sub(held != null ? string.Format(L.Id("charsheet.parry", "Parry ×{0}"), F1(parry)) : "");
        }

        /// <summary>The share of a single hit of this size that armour takes away.</summary>
        private static float Reduction(float hit, float ac) {
            // The share of a hit that armour removes, 1 − remaining / hit, kept to 0..1; a hit of
            // 0 or less returns 0 instead of dividing by zero. A hit of 100 that armour leaves at
            // 60 gives 0.4.
            return hit <= 0f ? 0f : Mathf.Clamp01(1f - HitData.DamageTypes.ApplyArmor(hit, ac) / hit);
        }

        private string ArmourTip(float armour, float effective) {
            StringBuilder sb = new StringBuilder();
            sb.Append(L.Id("charsheet.tip.armour", "Damage left after armour:"));
            // Three sample hits of 50, 100 and 200 show what remains after the effective armour.
            foreach (float hit in new[] { 50f, 100f, 200f })
                sb.Append("\n").Append(TipRow(string.Format(L.Id("charsheet.tip.hit", "A hit of {0}"), F0(hit)), F0(HitData.DamageTypes.ApplyArmor(hit, effective))));
            return sb.ToString();
        }

        /// <summary>
        /// Two tooltip rows, block power with one decimal and parry as a multiplier.
        /// </summary>
        private string BlockTip(float block, float parry) {
            return TipRow(L.Id("charsheet.tip.block-power", "Block power"), F1(block)) + "\n" +
                TipRow(L.Id("charsheet.tip.parry", "Parry"), "×" + F1(parry));
        }

        // Our resistance stats and the vanilla damage type each is tied to; the vanilla value is read
        // off the player, so its own food, sets and effects count.
        private struct ResistDef {
            /// <summary>
            /// Type is the resistance subject, Term the wiki entry, Icon the icon key and Token the
            /// game's localization token for the damage type's name.
            /// </summary>
            public Subject Type; public string Term, Icon, Token;
            /// <summary>
            /// OwnStat is the type's own resistance stat, null for spirit; Own reads the set's own
            /// resistance for this type.
            /// </summary>
            public Stat? OwnStat; public Func<StatSet, float> Own;
            public HitData.DamageType Vanilla;
        }

        /// <summary>
        /// One tile per entry of ResistDefs, in its order; each is always shown.
        /// </summary>
        private void FillResists(Player p, StatSet s) {
            // The game's own resistances, from gear, food and effects, read once for all types.
            VanillaResists.Ledger vl = VanillaResists.Read(p);
            for (int i = 0; i < ResistDefs.Length; i++) {
                ResistDef d = ResistDefs[i];
                while (resists.Count <= i) resists.Add(new Tile(this, resistRow, false));
                Tile t = resists[i]; t.SetIcon(d.Icon); t.Live = true;
                float itemV = vl.Of(d.Vanilla);
                // The set's own resistance plus what the game gives: 0.3 from the set and 0.1 from
                // gear go into Resistances.Of as 0.4.
                float own = d.Own(s) + itemV;
                float effective = Resistances.Of(s, d.Type, own);
                // The cap and any amount over it are worked out from the same combined value.
                float cap = Resistances.Cap(s, d.Type), over = Resistances.Over(s, d.Type, own);
                string type = Localization.instance.Localize(d.Token);
                StringBuilder tip = new StringBuilder();
                tip.Append(TipRow(L.Id("charsheet.resist.current", "Current"), P0(effective)));
                tip.Append("\n").Append(TipRow(L.Id("charsheet.resist.cap", "Maximum"), P0(cap)));
                if (over > 0f) tip.Append("\n").Append(TipRow(L.Id("charsheet.resist.over", "Above the maximum"), "+" + P0(over)));
                // The gear row appears only when the game's value is positive.
                if (itemV > 0f) tip.Append("\n").Append(TipRow(L.Id("charsheet.resist.things", "From gear and effects"), VanillaResists.PointsValue(itemV)));
                float weak = vl.WeakFactor(d.Vanilla);
                // A weak factor of exactly 1 means the type's damage taken is unchanged, and no
                // row is added.
                if (weak != 1f) tip.Append("\n").Append(TipRow(L.Id("charsheet.row.taken", "Damage taken"), VanillaResists.WeakValue(weak)));
                Subjects against = Resistances.Of(d.Type);
                // The tooltip's sources are the general resistance stat scoped to this type, the
                // type's own stat when it has one, and the elemental stat for every type but
                // poison and spirit.
                var shown = new List<(Stat, Subjects)> { (Stat.ResistancePct, against) };
                if (d.OwnStat != null) shown.Add((d.OwnStat.Value, Subjects.None));
                if (d.Type != Subject.Poison && d.Type != Subject.Spirit) shown.Add((Stat.ElementalResistPct, Subjects.None));
                t.Set(P0(effective), type, d.Term, L.Id("charsheet.tip.resist", "The share of this damage your resistance removes.") + "\n" + tip,
                    shown.ToArray());
                // The sub-line shows the cap, e.g. "/ 75%".
                t.Sub("/ " + P0(cap));
            }
        }

        /// <summary>
        /// F0 rounds to whole numbers, F1 and F2 keep up to one and two decimals without trailing
        /// zeros, and P0 and P1 turn a fraction into a percent: P0(0.456) is "46%" and F1(2) is
        /// "2". All use the invariant culture.
        /// </summary>
        private static string F0(float v) { return v.ToString("0", CultureInfo.InvariantCulture); }
        private static string F1(float v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }
        private static string F2(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
        private static string P0(float v) { return (v * 100f).ToString("0", CultureInfo.InvariantCulture) + "%"; }
        private static string P1(float v) { return (v * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%"; }

        // ------------------------------------------------------------------ our own rows, grouped

        private enum TabId { Damage, Defence, Minions, Other }

        /// <summary>
        /// Matches a leading value and the whitespace after it: a signed number with an optional
        /// percent sign or unit word, or a "×" multiplier. "+12% increased area" gives "+12%"; a
        /// phrase that is only a number has no trailing space and does not match.
        /// </summary>
        private static readonly Regex ValueHead = new Regex(@"^\s*([+−-]?\d[\d.,]*\s*(?:%|(?:s|m|sn|с|м)\b)?|×\s*\d[\d.,]*)\s+", RegexOptions.Compiled);
        /// <summary>
        /// Matches any rich-text tag, used to strip markup from labels and tooltips.
        /// </summary>
        private static readonly Regex Tags = new Regex(@"<[^>]+>", RegexOptions.Compiled);

        /// <summary>One line of the sheet: its value apart from what it is, and what it means on request.</summary>
        private sealed class Entry {
            /// <summary>
            /// Id must be unique within a tab, since the list signature and the row lookups use it;
            /// Label may carry link markup, and Topic is the plain name used as the tooltip heading
            /// and the sort key.
            /// </summary>
            public string Id, Label, Value, Topic, Meaning, Term;
            public string Group;
            public bool Header;
            /// <summary>
            /// Sources and Row feed Compose; Explain, when set, replaces Compose for the value's
            /// tooltip.
            /// </summary>
            public (Stat, Subjects)[] Sources;
            public Mod? Row;
            /// <summary>
            /// Points back to the summed attribute line that owns this entry, when there is one.
            /// </summary>
            public AttrLine Live;
            public Func<string> Explain;
            /// <summary>
            /// Insertion stamp from nextOrder, used by EntryOrder for fixed rows and for ties.
            /// </summary>
            public int Order;
        }

        /// <summary>
        /// A pooled line of the list that can show a heading or a name-and-value row, and is bound
        /// to a new Entry at each refresh.
        /// </summary>
        private sealed class RowView {
            /// <summary>
            /// Row heights; ApplyList uses them to advance y without placing rows again.
            /// </summary>
            public const float RowH = 25f, HeaderH = 30f;
            private readonly CharacterSheet owner;
            public readonly RectTransform Root;
            private readonly RectTransform line;
            private readonly TMP_Text label, value;
            private readonly TermSense sense;
            private readonly RectTransform labelZone, valueZone;
            private readonly UITooltip labelTip, valueTip;
            private readonly StatHover labelHover, valueHover;
            private readonly RowGlow glow;
            /// <summary>
            /// The width of the last placement, which FitZones needs when Set runs without placing.
            /// </summary>
            private float width;
            /// <summary>
            /// The entry shown last, compared in Set to skip redrawing unchanged rows.
            /// </summary>
            private Entry last;

            public RowView(CharacterSheet owner, Transform parent) {
                this.owner = owner;
                Root = Rect("Row", parent);
                // The row's own Image is the hover plate that RowGlow tints and, for normal rows,
                // a raycast target.
                Image plate = Root.gameObject.AddComponent<Image>();
                glow = Root.gameObject.AddComponent<RowGlow>();
                glow.Plate = plate;
                // Starts unlit.
                glow.Off();
                this.label = owner.Text(Root, 15f, GemBoardLook.Text.Body, TextAlignmentOptions.Left);
                this.value = owner.Text(Root, 15f, GemBoardLook.Text.Accent, TextAlignmentOptions.Right);
                line = Rect("Separator", Root);
                Image rule = GemBoardLook.FindImage(owner.gui.m_crafting, "panel_separator");
                GemBoardLook.Copy(rule, line, new UnityEngine.Color(0.15f, 0.12f, 0.07f, 1f));
                this.value.raycastTarget = false;

                // Two zones, so the name and the number show different tooltips.
                labelZone = Zone("LabelZone", out labelHover, out labelTip);
                valueZone = Zone("ValueZone", out valueHover, out valueTip);
                sense = TermSense.Attach((TextMeshProUGUI)label, null);
            }

            /// <summary>
            /// An invisible raycast-target Image makes the zone catch the pointer; its StatHover
            /// fills its own tooltip on hover.
            /// </summary>
            private RectTransform Zone(string name, out StatHover hover, out UITooltip zoneTip) {
                RectTransform r = Rect(name, Root);
                r.gameObject.AddComponent<Image>().color = new UnityEngine.Color(0, 0, 0, 0);
                hover = r.gameObject.AddComponent<StatHover>();
                hover.Owner = owner;
                zoneTip = owner.AddTip(r.gameObject);
                hover.Tooltip = zoneTip;
                return r;
            }

            /// <summary>Fits the zones to the drawn name and number, inset from the row's edges.</summary>
            private void FitZones() {
                // Zones are off for headings and before any entry is set; the value zone is also
                // off while the value is empty.
                bool on = last != null && !last.Header;
                labelZone.gameObject.SetActive(on);
                valueZone.gameObject.SetActive(on && !string.IsNullOrEmpty(last.Value));
                if (!on) return;
                // The name zone is as wide as the drawn name plus 2, but never reaches into the
                // 140 units kept for the value: at width 400 it is capped at 254.
                float labelW = Mathf.Min(label.GetPreferredValues(label.text).x + 2f, width - 6f - 140f);
                // The value zone fits the drawn number plus 4, capped at 134.
                float valueW = Mathf.Min(value.GetPreferredValues(value.text).x + 4f, 134f);
                CharacterSheet.Place(labelZone, 6f, 2f, labelW, RowH - 4f);
                // The value zone ends 6 units from the row's right edge, over the right-aligned
                // number.
                CharacterSheet.Place(valueZone, width - 8f - valueW + 2f, 2f, valueW, RowH - 4f);
            }

            /// <summary>
            /// The id of the entry shown last, null before any.
            /// </summary>
            public string IdForTest { get { return last?.Id; } }

            /// <summary>
            /// Name and value with markup removed, joined by " | ".
            /// </summary>
            internal string Drawn {
                get { return CharacterSheet.Tags.Replace(label.text ?? "", "") + " | " +
                    CharacterSheet.Tags.Replace(value.text ?? "", ""); }
            }
            internal GameObject Hover { get { return valueZone.gameObject; } }
            internal GameObject LabelHover { get { return labelZone.gameObject; } }
            internal GameObject Line { get { return Root.gameObject; } }
            internal bool LineHasTip { get { return Root.GetComponent<UITooltip>() != null; } }

            /// <summary>
            /// The name's hover shows the meaning and opens the wiki on a click; the value's hover
            /// has no term, so a click does nothing, and builds its breakdown only when hovered.
            /// </summary>
            private void Bind(Entry e) {
                labelHover.Term = e.Term; labelHover.Topic = e.Topic ?? "";
                // Headings get no text, and StatHover shows nothing when its text is null.
                labelHover.Text = e.Header ? null : () => e.Meaning;
                // The value's hover prefers the entry's Explain and falls back to Compose on the
                // entry's sources or line.
                valueHover.Term = null; valueHover.Topic = e.Topic ?? "";
                valueHover.Text = e.Header ? null : () => e.Explain != null ? e.Explain() : owner.Compose("", e.Sources, e.Row);
            }

            /// <summary>
            /// Places the row at y and returns the y below it. A heading has a full-width name and
            /// a separator at its foot; a normal row has a name area that stops 140 from the right
            /// and a 130-wide number at the right.
            /// </summary>
            public float Place(Entry e, float y, float w) {
                float h = e.Header ? HeaderH : RowH;
                Root.anchorMin = Root.anchorMax = Root.pivot = new Vector2(0f, 1f);
                // Rows start 2 in from the content's left and are 2 narrower than the width given.
                Root.anchoredPosition = new Vector2(2f, -y); Root.sizeDelta = new Vector2(w - 2f, h);
                if (e.Header) {
                    CharacterSheet.Place(label, 6f, 6f, w - 12f, 22f);
                    line.gameObject.SetActive(true);
                    line.anchorMin = new Vector2(0f, 0f); line.anchorMax = new Vector2(1f, 0f);
                    line.pivot = new Vector2(0.5f, 0f); line.anchoredPosition = new Vector2(0f, 0f);
                    line.sizeDelta = new Vector2(-4f, 2f);
                    value.gameObject.SetActive(false);
                } else {
                    line.gameObject.SetActive(false); value.gameObject.SetActive(true);
                    CharacterSheet.Place(label, 6f, 2f, w - 6f - 140f, RowH - 4f);
                    CharacterSheet.Place(value, w - 138f, 2f, 130f, RowH - 4f);
                }
                // The width is kept for FitZones calls from Set, which run without a placement.
                width = w;
                FitZones();
                return y + h;
            }

            /// <summary>
            /// When the row was not just placed and nothing drawn has changed, only the entry and
            /// hover bindings are refreshed; fixed rows are new Entry objects at each refresh, so
            /// the hovers must be pointed at the new one.
            /// </summary>
            public void Set(Entry e, bool placed) {
                if (!placed && last != null && last.Id == e.Id && label.text == e.Label && (e.Header || value.text == (e.Value ?? ""))) {
                    last = e; Bind(e); return; // nothing that shows on the line has changed
                }
                // A row view taking a different entry clears its glow, so a light left from the
                // previous entry does not show on this one.
                if (last == null || last.Id != e.Id) glow.Off();
                last = e;
                if (e.Header) {
                    GemBoardLook.Style(label, owner.gui, GemBoardLook.Text.Name);
                    // Headings are restyled each time as well, since the same view may have shown
                    // a normal row before.
                    label.fontSize = 17f; label.text = e.Label;
                    // Headings get no term highlight: the sense is disabled and the underline
                    // refreshed.
                    sense.enabled = false; Bind(e); sense.Underline();
                    ((Image)Root.GetComponent<Image>()).raycastTarget = false;
                    FitZones();
                } else {
                    ((Image)Root.GetComponent<Image>()).raycastTarget = true;
                    // A normal row's plate takes pointer hits for the glow; its name text does
                    // not, so the zones receive the hovers.
                    GemBoardLook.Style(label, owner.gui, GemBoardLook.Text.Body);
                    label.fontSize = 15f; label.text = e.Label;
                    label.raycastTarget = false;
                    value.text = e.Value ?? "";
                    value.color = GemBoardLook.ColourOf(GemBoardLook.Text.Accent);
                    Bind(e);
                    // The term highlight is on only for rows that have a wiki term.
                    sense.enabled = e.Term != null; sense.Underline();
                    FitZones();
                }
            }
        }

        /// <summary>Lights the row's plate while the pointer is over it.</summary>
        private sealed class RowGlow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
            /// <summary>
            /// Idle is almost fully transparent; Lit is a faint warm tint.
            /// </summary>
            private static readonly UnityEngine.Color Idle = new UnityEngine.Color(0f, 0f, 0f, 0.005f);
            private static readonly UnityEngine.Color Lit = new UnityEngine.Color(1f, 0.82f, 0.5f, 0.07f);
            public Image Plate;
            /// <summary>
            /// Does nothing while no plate is set.
            /// </summary>
            public void Off() { if (Plate != null) Plate.color = Idle; }
            public void OnPointerEnter(PointerEventData e) { if (Plate != null) Plate.color = Lit; }
            public void OnPointerExit(PointerEventData e) { Off(); }
            /// <summary>
            /// Also unlit when disabled, so a pooled row hidden under the pointer is not lit when
            /// it is used again.
            /// </summary>
            private void OnDisable() { Off(); }
        }

        /// <summary>Fills the tooltip when hovered, and opens the wiki entry for its term on a left click.</summary>
        private sealed class StatHover : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler {
            /// <summary>
            /// All fields are set by the tile, chip or row that adds this component.
            /// </summary>
            public CharacterSheet Owner;
            public string Term;
            public string Topic;
            public Func<string> Text;
            public UITooltip Tooltip;
            /// <summary>
            /// The text is built only on entering, so it reflects the stats of that moment; with no
            /// text function or no tooltip nothing is set.
            /// </summary>
            public void OnPointerEnter(PointerEventData e) {
                if (Text == null || !Tooltip) return;
                string meaning = Text() ?? "";
                // With text, the heading is this hover's topic, or the tooltip's own when the
                // topic is null; with empty text both heading and text are emptied.
                Tooltip.Set(meaning.Length != 0 ? Topic ?? Tooltip.m_topic : "", meaning);
            }

            public void OnPointerClick(PointerEventData e) {
                // Only a left click on a hover with a term opens the wiki; OpenWiki ignores terms
                // the wiki does not know.
                if (e.button == PointerEventData.InputButton.Left && Term != null) Owner?.OpenWiki(Term);
            }
        }

        /// <summary>One of the at-a-glance tiles: a live number over a label, with its breakdown as the
        /// tooltip and its wiki entry opened on a click.</summary>
        private sealed class Tile {
            /// <summary>
            /// Big tiles make the defence row: larger text, a centred 44-unit icon and a sub-line
            /// under the label; small tiles make the vitals and resistance rows.
            /// </summary>
            private readonly CharacterSheet owner;
            private readonly bool big;
            public readonly RectTransform Root;
            private readonly Image frame, icon;
            private readonly TMP_Text value, label, sub;
            private readonly UITooltip tip;
            private readonly StatHover click;
            /// <summary>
            /// Set by the Fill methods at each refresh and read by Lay to decide placement.
            /// </summary>
            public bool Live;
            private string iconKey;
            private float x, y, w, h;
            public string ValueForTest { get { return value ? value.text : null; } }

            /// <summary>
            /// The frame fills the whole tile and takes the pointer, so the hover covers every part
            /// of it.
            /// </summary>
            public Tile(CharacterSheet owner, Transform parent, bool big) {
                this.owner = owner; this.big = big;
                Root = Rect("Tile", parent);
                frame = owner.Sunken(Root, "Frame");
                ((RectTransform)frame.transform).anchorMin = Vector2.zero; ((RectTransform)frame.transform).anchorMax = Vector2.one;
                ((RectTransform)frame.transform).offsetMin = ((RectTransform)frame.transform).offsetMax = Vector2.zero;
                frame.raycastTarget = true;
                icon = Rect("Icon", Root).gameObject.AddComponent<Image>();
                icon.raycastTarget = false; icon.preserveAspect = true;
                value = owner.Text(Root, big ? 26f : 18f, GemBoardLook.Text.Name, TextAlignmentOptions.Left);
                label = owner.Text(Root, big ? 14f : 12f, GemBoardLook.Text.Accent, TextAlignmentOptions.Left);
                sub = owner.Text(Root, 12f, GemBoardLook.Text.Body, TextAlignmentOptions.Left);
                // Each text shrinks to fit, from its starting size down to 55% of it but not below
                // 8: 26 can go to 14.3, while 12 stops at 8.
                foreach (TMP_Text t in new[] { value, label, sub }) { t.enableAutoSizing = true; t.fontSizeMax = t.fontSize; t.fontSizeMin = Mathf.Max(8f, t.fontSize * 0.55f); }
                // The same component serves as the hover and the click handler, for the tooltip
                // and the wiki.
                click = Root.gameObject.AddComponent<StatHover>();
                click.Owner = owner;
                tip = owner.AddTip(Root.gameObject);
                click.Tooltip = tip;
            }

            /// <summary>The stat hover behind it.</summary>
            internal StatHover Hover { get { return click; } }

            public void SetIcon(string key) {
                if (key == iconKey) return;
                // The icon is hidden when the registry has no sprite for the key; an unchanged key
                // skips the lookup.
                iconKey = key; icon.sprite = IconRegistry.Maybe(key); icon.enabled = icon.sprite;
            }

            /// <summary>
            /// The position and size are kept for reference, then the text and icon are laid out
            /// inside.
            /// </summary>
            public void Place(float nx, float ny, float nw, float nh) {
                x = nx; y = ny; w = nw; h = nh;
                Root.anchorMin = Root.anchorMax = Root.pivot = new Vector2(0f, 1f);
                Root.anchoredPosition = new Vector2(x, -y); Root.sizeDelta = new Vector2(w, h);
                // Small icons are at most 30 and leave 26 for the label under them: a 58-high
                // vitals tile gets 30, a 52-high resistance tile 26.
                float is_ = big ? 44f : Mathf.Min(30f, h - 26f);
                float pad = big ? 10f : 6f;
                // Big icons are centred vertically, (74 − 44) / 2 = 15 from the top of a defence
                // tile; small icons sit 4 from the top.
                CharacterSheet.Place(icon, pad, big ? (h - is_) / 2f : 4f, is_, is_);
                // Text starts right of the icon with an 8-unit gap and is at least 20 wide.
                float tx = pad + is_ + 8f, tw = Mathf.Max(20f, w - tx - 6f);
                if (big) {
                    // The number, what it is, and the detail a line beneath.
                    CharacterSheet.Place(value, tx, 4f, tw, 32f);
                    CharacterSheet.Place(label, tx, 36f, tw, 18f);
                    CharacterSheet.Place(sub, tx, 54f, tw, 16f);
                } else {
                    bool hasSub = !string.IsNullOrEmpty(sub.text);
                    // A small tile's sub-line, when it has one, takes 46 units at the right end of
                    // the label line and the label narrows to make room.
                    float subW = hasSub ? 46f : 0f;
                    CharacterSheet.Place(value, tx, 6f, tw, 26f);
                    CharacterSheet.Place(label, 6f, h - 20f, w - 12f - subW, 18f);
                    sub.gameObject.SetActive(hasSub);
                    CharacterSheet.Place(sub, w - subW - 6f, h - 20f, subW, 18f); // its own space, right of the label
                    sub.alignment = TextAlignmentOptions.Right;
                }
            }

            /// <summary>
            /// Sets the number and label, the tooltip's plain topic and meaning, and the hover's
            /// text function, which runs Compose with the captured meaning and sources only when
            /// hovered.
            /// </summary>
            public void Set(string v, string name, string term, string meaning, (Stat, Subjects)[] sources = null) {
                Sync(value, v); Sync(label, name);
                tip.m_topic = name; tip.m_text = meaning ?? "";
                click.Term = term;
                click.Text = () => owner.Compose(meaning, sources, null);
            }

            /// <summary>
            /// Small tiles hide an empty sub-line; big tiles keep it active with empty text.
            /// </summary>
            public void Sub(string line) { Sync(sub, line ?? ""); if (!big) sub.gameObject.SetActive(!string.IsNullOrEmpty(line)); }
        }

        /// <summary>One attribute count with its glyph and name.</summary>
        private sealed class AttrChip {
            /// <summary>
            /// A chip in the header that shows one attribute's value, name and icon, and explains
            /// it on hover.
            /// </summary>
            private readonly RectTransform root;
            private readonly Image icon;
            private readonly TMP_Text value, label;
            private readonly CharacterSheet owner;
            private readonly UITooltip tip;
            private readonly StatHover click;
            private string iconKey;

            public GameObject RootObject { get { return root.gameObject; } }

            /// <summary>
            /// The index only names the object; the chip's place comes from Layout.
            /// </summary>
            public AttrChip(CharacterSheet owner, Transform parent, int index) {
                this.owner = owner;
                root = Rect("Attribute " + index, parent);
                // A backing so the whole chip trips the tooltip, not just the letters.
                root.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.005f);
                icon = Rect("Icon", root).gameObject.AddComponent<Image>();
                icon.raycastTarget = false; icon.preserveAspect = true;
                value = owner.Text(root, 20f, GemBoardLook.Text.Name, TextAlignmentOptions.Left);
                // The name is centred under the icon and value.
                label = owner.Text(root, 11f, GemBoardLook.Text.Accent, TextAlignmentOptions.Center);
                click = root.gameObject.AddComponent<StatHover>();
                click.Owner = owner;
                tip = owner.AddTip(root.gameObject);
                click.Tooltip = tip;
            }

            public void SetIcon(string key) {
                if (key == iconKey) return;
                iconKey = key; icon.sprite = IconRegistry.Maybe(key); icon.enabled = icon.sprite;
            }

            public void Place(float x, float y, float w, float h) {
                root.anchorMin = root.anchorMax = root.pivot = new Vector2(0f, 1f);
                root.anchoredPosition = new Vector2(x, -y); root.sizeDelta = new Vector2(w, h);
                CharacterSheet.Place(icon, 4f, 3f, 26f, 26f);
                CharacterSheet.Place(value, 34f, 2f, w - 36f, 28f);
                CharacterSheet.Place(label, 0f, 32f, w, 16f);
            }

            public void Set(string v, string name, string term) {
                Sync(value, v); Sync(label, name);
                // The term picks the stat; any term other than might and finesse maps to spirit.
                Stat stat = term == "might" ? Stat.AttrMight : term == "finesse" ? Stat.AttrFinesse : Stat.AttrSpirit;
                string meaning = StatText.AttributeSummary(stat);
                tip.m_topic = name; tip.m_text = meaning;
                click.Term = term;
                // The hover composes the attribute's summary with its sources when shown.
                click.Text = () => owner.Compose(meaning, CharacterSheet.From(stat), null);
            }
        }

        /// <summary>The selected look of a tab: its button tint and title colour.</summary>
        internal static class TabMarks {
            /// <summary>
            /// Works on the copied tab before it is used.
            /// </summary>
            internal static void Prepare(RectTransform tab) {
                // The copied tab's own selection bar is hidden; Mark shows which page is open.
                Transform t = tab.Find("Selected"); if (t) t.gameObject.SetActive(false);
            }

            /// <summary>
            /// The open tab is not interactable, so clicking it again does nothing; its tint and
            /// title turn gold, and the others go back to white with a muted title.
            /// </summary>
            internal static void Mark(GameObject tab, bool on) {
                Button b = tab.GetComponent<Button>();
                if (!b) return;
                b.interactable = !on;
                if (b.targetGraphic) b.targetGraphic.color = on ? new UnityEngine.Color(1f, 0.78f, 0.42f) : UnityEngine.Color.white;
                // The title is looked up as a direct child named Text; without one only the button
                // tint changes.
                TMP_Text t = tab.transform.Find("Text")?.GetComponent<TMP_Text>();
                if (t) t.color = on ? new UnityEngine.Color(1f, 0.82f, 0.5f) : new UnityEngine.Color(0.82f, 0.78f, 0.7f);
            }
        }

        /// <summary>The weapon in hand and how its attack is read. Null while there is no weapon in hand.</summary>
        internal sealed class Hand {
            /// <summary>
            /// A snapshot of the held weapon made once per refresh, with the attack, profile, hit
            /// source, tags and action subjects that every reading shares.
            /// </summary>
            public Player P; public StatSet S; public ItemDrop.ItemData Item;
            public bool Bare, Ranged;
            public Attack Attack;
            public WeaponProfile Profile;
            public HitSource Source;
            public HitTag Tags;
            public Subjects Action;
            public string Name;
            /// <summary>
            /// Index 0 is the primary blow and 1 the alternative; a Hand lasts one refresh, so each
            /// blow is made at most once per refresh.
            /// </summary>
            private readonly HitData[] blows = new HitData[2]; // made once per hand, not on every refresh

            /// <summary>
            /// Returns null when there is no player weapon, the weapon has no shared data, or there
            /// is no set.
            /// </summary>
            public static Hand Of(Player p, StatSet s) {
                ItemDrop.ItemData item = p ? p.GetCurrentWeapon() : null;
                if (item?.m_shared == null || s == null) return null;
                Hand h = new Hand { P = p, S = s, Item = item, Attack = item.m_shared.m_attack };
                // Bare hands are recognised when the current weapon is the player's unarmed weapon
                // item itself.
                h.Bare = p.m_unarmedWeapon != null && ReferenceEquals(item, p.m_unarmedWeapon.m_itemData);
                // Ranged is true when the primary attack fires projectiles.
                h.Ranged = ProjectileMods.IsProjectileAttack(h.Attack);
                h.Profile = WeaponAffixes.For(item, h.Ranged, h.Bare, p);
                // Spell weapons hit as magic, all others as weapons.
                h.Source = h.Profile.Combat == CombatCategory.Spell ? HitSource.Magic : HitSource.Weapon;
                h.Tags = Preview.TagsOf(h.Profile, h.Attack);
                // The primary attack's subjects, used to check which lines fit the hand.
                h.Action = HitContext.Of(h.Profile, h.Source, false, h.Ranged, false, h.Tags);
                h.Name = h.Bare ? L.Id("ui.preview.bare-hands", "Unarmed") : Localization.instance.Localize(item.m_shared.m_name);
                return h;
            }

            /// <summary>The blow of the primary or the alternative attack, made without hitting anything.</summary>
            public HitData Blow(bool alt, Attack a) {
                // The alternative attack passed on the first call decides the cached alternative
                // blow; later calls return that blow.
                int i = alt ? 1 : 0;
                if (blows[i] == null) {
                    Skills.SkillType skill = Item.m_shared.m_skillType;
                    // The skill's spread is taken at its centre, or 1 for skills with no
                    // attribute.
                    float center = StatText.HasAttribute(skill) ? StatText.SkillCenter(skill, S, Item) : 1f;
                    // The primary blow is made with a null attack.
                    blows[i] = Effects.DryBlow(P, Item, alt ? a : null, S, center, false);
                }
                return blows[i];
            }

            /// <summary>The attack as it would swing, copied so measuring stamina and eitr never drains the player.</summary>
            public Attack Swung(bool alt, Attack a) {
                // Clone returns null when the chosen attack is null.
                Attack r = (alt ? a : Attack)?.Clone();
                // The clone is tied to this player and weapon so cost calculations run as for a
                // real swing.
                if (r != null) { r.m_character = P; r.m_weapon = Item; }
                return r;
            }

            /// <summary>What the blow counts as: the hand's own action, or the alternative attack's.</summary>
            public Subjects ActionOf(bool alt, Attack a) => alt
                ? HitContext.Of(Profile, Source, true, ProjectileMods.IsProjectileAttack(a), false, Preview.TagsOf(Profile, a)) : Action;
        }

        /// <summary>One line read against the hand: its value, or that the hand does none of it.</summary>
        internal sealed class Reading {
            /// <summary>
            /// Either Value with an optional Explain, or NotHere, a note that the hand does none of
            /// it; RefreshAttributes treats a missing Value as unread.
            /// </summary>
            public string Value, NotHere;
            public Func<string> Explain;
        }

        /// <summary>
        /// Short names for the row heights, used by ApplyList.
        /// </summary>
        private const float RowH = RowView.RowH, HeaderH = RowView.HeaderH;

        /// <summary>
        /// Subjects that describe the weapon or the attack itself; SplitChips sorts these into the
        /// hand list.
        /// </summary>
        private static readonly HashSet<Subject> HandChips = new HashSet<Subject> {
            Subject.Swords, Subject.Knives, Subject.Clubs, Subject.Polearms, Subject.Spears, Subject.Axes, Subject.Bows, Subject.Crossbows,
            Subject.ElementalMagic, Subject.BloodMagic, Subject.Scepters, Subject.Traps, Subject.Pickaxes, Subject.Bombs, Subject.Torch,
            Subject.Fists, Subject.Staves, Subject.OneHanded, Subject.TwoHanded, Subject.Paired, Subject.Shooting, Subject.Magical,
            Subject.Throwing, Subject.TwoHandedMelee, Subject.Melee, Subject.Ranged, Subject.Spell, Subject.Projectile, Subject.Strike,
            Subject.Slam, Subject.Attack, Subject.Cast, Subject.PrimaryAttack, Subject.AltAttack };

        /// <summary>Sorts a line's subjects into what the hand must be, the target, damage types and ailments.</summary>
        private static void SplitChips(Subject[] overs, out List<Subject> hand,
            out Subjects target, out List<Subject> types, out bool foreign) {
            // The same sort, with the target flag and the ailment list thrown away.
            SplitChips(overs, out hand, out target, out types, out foreign, out _, out _);
        }

        /// <summary>
        /// Sorts each subject: hand chips first, then targets (which set vs), damage types (which
        /// count as both a type and a target), ailments and stagger; anything else marks the line
        /// foreign. {Swords, Fire} gives hand [Swords], types [Fire], target {Fire}, vs false.
        /// </summary>
        private static void SplitChips(Subject[] overs, out List<Subject> hand,
            out Subjects target, out List<Subject> types, out bool foreign, out bool vs, out List<Subject> ails) {
            // All outputs are set before the null check, so a line with no subjects reads as
            // unscoped.
            hand = new List<Subject>(); target = default; types = new List<Subject>(); foreign = false; vs = false; ails = new List<Subject>();
            if (overs == null) return;
            foreach (Subject x in overs) {
                SubjectGroup g = SubjectGroups.Of(x);
                if (HandChips.Contains(x)) hand.Add(x);
                else if (g == SubjectGroup.Target) { target.Add(x); vs = true; }
                else if (g == SubjectGroup.DamageType) { types.Add(x); target.Add(x); }
                else if (g == SubjectGroup.Ailment || g == SubjectGroup.Stagger) ails.Add(x);
                else foreign = true;
            }
        }

        /// <summary>Works out what a line is worth in the hand. null means the line is not read against the hand.</summary>
        private Reading Read(Stat c, Subject[] overs, Hand h, Func<string> lineSources) {
            // Without a hand no line is read, and the set value is used.
            if (h == null) return null;
            SplitChips(overs, out List<Subject> hand, out Subjects target, out List<Subject> types, out bool foreign, out bool vs, out List<Subject> ails);
            // Lines with foreign subjects, or ailment subjects on anything but ailment build-up,
            // are not read.
            if (foreign || ((ails.Count > 0 && c != Stat.AilmentBuildPct))) return null;
            // The AltAttack chip switches the reading to the alternative attack.
            bool alt = hand.Contains(Subject.AltAttack);
            Attack attack = h.Attack;
            if (alt) {
                // A line for the alternative attack reads that attack, or is left unread where the hand has none.
                attack = AltAttacks.Effective(h.Item, h.S);
                // With no usable alternative attack the line names what it needs instead of a
                // value.
                if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) return NotHeld(hand, h);
            }
            Subjects action = h.ActionOf(alt, attack);
            // Every hand chip must fit the chosen attack's subjects; otherwise the line says which
            // weapons it is for.
            if (hand.Count > 0 && !action.FitsAll(hand.ToArray())) return NotHeld(hand, h);
            // From here each stat has its own reader, and the first match wins; a stat with no
            // match returns null and the set value is used.
            if (c == Stat.CritChance) return CritChance(h, alt, attack, action, target);
            if (c == Stat.CritDamagePct) return CritMultiplier(h, alt, action, target);
            // Attack speed is read only for non-spell weapons and cast speed only for spells, and
            // neither when the line names a target.
            if (c == Stat.AttackSpeedPct && h.Profile.Combat != CombatCategory.Spell && target.Empty) return Pace(h, alt, attack, action, false);
            if (c == Stat.CastSpeedPct && h.Profile.Combat == CombatCategory.Spell && target.Empty) return Pace(h, alt, attack, action, true);
            // Damage can name damage types but not a target.
            if (c == Stat.DamagePct && !vs) return Damage(h, alt, attack, types, lineSources);
            // Ailment build-up is read only for a line naming one ailment, with no target or
            // damage type.
            if (c == Stat.AilmentBuildPct && ails.Count == 1 && !vs && types.Count == 0) return Ailment(h, alt, attack, ails[0], lineSources);
            if ((c == Stat.ExtraProjectiles || c == Stat.AdditionalProjectileChance) && !vs) return Shots(h, alt, attack, lineSources);
            if ((c == Stat.ProjectileChain || c == Stat.ProjectileChainChance) && !vs) return Flight(h, Stat.ProjectileChain, Stat.ProjectileChainChance, lineSources);
            if ((c == Stat.ProjectileBounce || c == Stat.ProjectileBounceChance) && !vs) return Flight(h, Stat.ProjectileBounce, Stat.ProjectileBounceChance, lineSources);
            if ((c == Stat.ProjectilePierce || c == Stat.ProjectilePierceChance) && !vs) return Flight(h, Stat.ProjectilePierce, Stat.ProjectilePierceChance, lineSources);
            // Area is read only for lines scoped to some weapon or attack; reach only for lines
            // naming melee.
            if (c == Stat.AreaPct && !vs && target.Empty && hand.Count != 0) return Area(h, alt, attack, false, lineSources);
            if (c == Stat.RangePct && !vs && target.Empty && hand.Contains(Subject.Melee)) return Area(h, alt, attack, true, lineSources);
            // Stamina cost needs some hand chip; eitr cost is read for any line without a target.
            if (c == Stat.CostPct && hand.Count != 0 && target.Empty) return Stamina(h, alt, attack, lineSources);
            if (c == Stat.EitrCostPct && target.Empty) return EitrCost(h, alt, attack, lineSources);
            return null;
        }

        /// <summary>A reading whose explanation is the hand, the given rows (a row with an empty name is
        /// written as it is, a null name is skipped) and the line's sources.</summary>
        private Reading Plain(Hand h, string value, Func<string> lineSources, params (string, string)[] rows) =>
            new Reading { Value = value, Explain = () => {
                // Each explanation starts with the "in hand" header.
                StringBuilder sb = new StringBuilder(Header(h));
                // A row with a null name is skipped, an empty name appends its text alone, and any
                // other becomes a tooltip row.
                foreach ((string name, string shown) in rows)
                    if (name != null) sb.Append('\n').Append(name.Length == 0 ? shown : TipRow(name, shown));
                // The line's own sources follow after a blank line, when there are any.
                string left = lineSources?.Invoke() ?? "";
                if (left.Length > 0) sb.Append("\n\n").Append(left);
                return sb.ToString();
            } };

        /// <summary>
        /// Muted colour for notes under a reading.
        /// </summary>
        private static string Dim(string s) => "<color=#9A9080>" + s + "</color>";

        /// <summary>
        /// Said of a damage or ailment line when the hand's blow has none of what it is about.
        /// </summary>
        private Reading NoneOfIt(Hand h) => new Reading { NotHere = string.Format(L.Id("charsheet.loadout.no-type", "{0} deals none of this damage."), h.Name) };

        /// <summary>An ailment this blow builds: stagger per blow, the chance for bleeding and poison, and
        /// the build-up for fire, frost and shock.</summary>
        private Reading Ailment(Hand h, bool alt, Attack attack, Subject ail, Func<string> lineSources) {
            // A blow that cannot be made gives no reading.
            HitData d = h.Blow(alt, attack); if (d == null) return null;
            HitData.DamageTypes times = d.m_damage;
            if (ail == Subject.Staggering) {
                // Stagger per blow is the blow's total stagger damage times its stagger
                // multiplier; 0.05 or less counts as none.
                float p = times.GetTotalStaggerDamage() * d.m_staggerMultiplier;
                if (p <= 0.05f) return NoneOfIt(h);
                return Plain(h, F1(p), lineSources, (L.Id("charsheet.loadout.stagger", "Stagger per blow"), F1(p)),
                    ("", Dim(L.Id("charsheet.loadout.stagger-note", "Before the enemy's armour and resistances; it staggers when its bar fills."))));
            }
            // Bleeding and poison read the chance the gauge would show, with its base, added part,
            // increases and multiplier.
            if (ail == Subject.Bleeding || ail == Subject.Poisoning) {
                // Bleeding uses the bleed gauge; poisoning uses the poison gauge.
                AilmentGauges.Kind kind = ail == Subject.Bleeding ? AilmentGauges.Kind.Bleed : AilmentGauges.Kind.Poison;
                // Bleeding can also come from pierce damage when the set allows it.
                if (AilmentDamage.Component(times, ail) <= 0.05f && !(kind == AilmentGauges.Kind.Bleed && times.m_pierce > 0.05f && h.S.Has(Stat.AilmentSource))) return NoneOfIt(h);
                // The added row is hidden when its size is under 5e-4, since a null name skips it.
                float chance = AilmentGauges.ShownChance(kind, d, h.P, out float b, out float add, out float pct, out float more);
                return Plain(h, P0(chance), lineSources,
                    (L.Id("charsheet.loadout.base-chance", "Base chance"), P0(b)),
                    (Mathf.Abs(add) > 5e-4f ? L.Id("charsheet.loadout.added", "Added to the base") : null, (add >= 0f ? "+" : "−") + P1(Mathf.Abs(add))),
                    (L.Id("charsheet.loadout.increases", "Increased and more"), (pct >= 0f ? "+" : "−") + P0(Mathf.Abs(pct)) + (Mathf.Abs(more - 1f) > 5e-4f ? ", ×" + F2(more) : "")),
                    (L.Id("charsheet.loadout.result", "Result"), P0(chance)),
                    ("", Dim(L.Id("charsheet.loadout.chance-note", "Against an enemy with no resistance to it; every full 100% is one more for sure."))));
            }
            // Burning, chill and shock read the build-up multiplier of each blow.
            if (ail == Subject.Burning || ail == Subject.Chill || ail == Subject.Shock) {
                // Chill reads frost damage and burning reads fire; anything else here, which is
                // shock, reads lightning.
                float t = ail == Subject.Chill ? times.m_frost : ail == Subject.Burning ? times.m_fire : times.m_lightning;
                if (t <= 0.05f) return NoneOfIt(h);
                float x = AilmentGauges.ShownBuild(ail, d, h.P, out float build, out float area);
                return Plain(h, "×" + F2(x), lineSources,
                    (L.Id("charsheet.loadout.build", "Build-up of each blow"), "×" + F2(x)),
                    ("", Dim(L.Id("charsheet.loadout.build-note", "Its chance is the share of the enemy's threshold a blow fills, so it is the enemy's."))));
            }
            // Any other ailment is not read against the hand.
            return null;
        }

        /// <summary>Additional projectiles: the sure ones, and the chance left over. A crossbow shows the
        /// bolts per reload instead.</summary>
        private Reading Shots(Hand h, bool alt, Attack attack, Func<string> lineSources) {
            // Only ranged weapons are read.
            if (!h.Ranged) return null;
            // The cloned attack is used so reading the projectile count cannot change the player's
            // own attack.
            Attack a = h.Swung(alt, attack);
            if (h.Profile.Kind == WeaponKind.Crossbows) {
                // Crossbows show bolts per reload: the whole count, and the fraction of the read
                // value left over.
                int whole = CrossbowMagazine.Capacity(h.Item, h.S, false, out float read);
                float part = read - Mathf.Floor(read);
                // With a whole count of 3 and a read value of 3.4 this is "3 + 40%"; a fraction of
                // 5e-4 or less is not shown.
                string value = whole.ToString() + (part > 5e-4f ? " + " + P0(part) : "");
                return Plain(h, value, lineSources,
                    (L.Id("charsheet.loadout.magazine", "Bolts per reload"), value));
            }
            // The sure projectiles, counted from the flat amount, and the chance for one more.
            int sure = Discrete.Count(ProjectileMods.AdditionalFlat(h.Profile.Kind, h.S, a));
            float chance = ProjectileMods.AdditionalChance(h.Profile.Kind, h.S, a);
            return Plain(h, Overflowing(sure, chance), lineSources,
                (L.Id("charsheet.loadout.extra-shots", "Additional projectiles"), Overflowing(sure, chance)),
                ("", Dim(L.Id("charsheet.loadout.overflow-note", "Every full 100% of the chance is one more for sure; the rest is rolled once per attack."))));
        }

        private static string Overflowing(int sure, float chance) {
            // Whole chance above 100% becomes sure projectiles; the tiny addition lets 0.99999
            // count as one.
            int over = Mathf.FloorToInt(Mathf.Max(0f, chance) + 1e-5f);
            float frac = Mathf.Max(0f, chance) - over;
            // Sure 2 with chance 1.35 gives "+3 · 35%"; a negative chance counts as zero.
            return "+" + (sure + over) + (frac > 5e-4f ? " · " + P0(frac) : "");
        }

        /// <summary>Chain, bounce and pierce: the sure count and the chance added to it. Pierce is for crossbows only.</summary>
        private Reading Flight(Hand h, Stat count, Stat chance, Func<string> lineSources) {
            // Ranged weapons and bombs are read; anything else is not read.
            if (!h.Ranged && h.Profile.Kind != WeaponKind.Bombs) return null;
            // Pierce names crossbows as the only weapon it is for when something else is held.
            if (count == Stat.ProjectilePierce && h.Profile.Kind != WeaponKind.Crossbows) return new Reading { NotHere = string.Format(L.Id("charsheet.loadout.not-held", "Only {0}. In hand now: {1}."), SubjectText.Say(Subject.Crossbows), h.Name) };
            WeaponKind kind = h.Profile.Kind;
            // Both the count and the chance are read for the held weapon's kind, then combined as
            // in Overflowing.
            int sure = Discrete.Count(ProjectileMods.Of(h.S, count, kind));
            float ch = ProjectileMods.Of(h.S, chance, kind);
            // The (null, null) row is skipped, so the tooltip has the header, the overflow note
            // and the line's sources.
            return Plain(h, Overflowing(sure, ch), lineSources,
                (null, null),
                ("", Dim(L.Id("charsheet.loadout.overflow-note", "Every full 100% of the chance is one more for sure; the rest is rolled once per attack."))));
        }

        /// <summary>Area and reach of a melee swing, as multipliers.</summary>
        private Reading Area(Hand h, bool alt, Attack attack, bool reach, Func<string> lineSources) {
            // The alternative attack when the line is for it, otherwise the hand's primary.
            Attack a = alt ? attack : h.Attack;
            // Pickaxes are not read.
            if (a == null || h.Profile.Kind == WeaponKind.Pickaxes) return null;
            Attack.AttackType t = a.m_attackType;
            // Only horizontal, vertical and area attacks are swings here; other attacks are not
            // read.
            if (t != Attack.AttackType.Horizontal && t != Attack.AttackType.Vertical && t != Attack.AttackType.Area) return null;
            // Area attacks have no reach reading.
            if (reach && t == Attack.AttackType.Area) return null;
            Subjects action = Blasts.SwingScope(h.Profile, alt, Slams.IsSlam(a));
            // The factor is read for the swing's own subjects, which include whether it is a slam.
            float factor = reach ? Blasts.RangeFactor(h.S, action) : Blasts.AreaFactor(h.S, action);
            string k = reach ? L.Id("charsheet.loadout.reach", "Reach of the swing") : L.Id("charsheet.loadout.area", "Area of the swing");
            return Plain(h, "×" + F2(factor), lineSources, (k, "×" + F2(factor)));
        }

        /// <summary>Stamina per attack, from the game's own cost calculation.</summary>
        private Reading Stamina(Hand h, bool alt, Attack attack, Func<string> lineSources) {
            // A clone, so the cost is measured without touching the player's attack.
            Attack a = h.Swung(alt, attack);
            // Attacks that cost no stamina are not read.
            if (a == null || a.m_attackStamina <= 0f) return null;
            // The cost is measured as the primary or secondary attack, whichever this line is about.
            bool? keep = SecondaryAttacks.Assume;
            // The flag is set to this line's attack and restored in finally, even when the cost
            // calculation throws.
            SecondaryAttacks.Assume = alt;
            float v;
            try { v = a.GetAttackStamina(); }
            finally { SecondaryAttacks.Assume = keep; }
            // The row shows the attack's base stamina and the cost after modifiers.
            return Plain(h, F1(v), lineSources, (L.Id("charsheet.row.stamina", "Stamina per attack"), F1(a.m_attackStamina) + " → " + F1(v)));
        }

        private Reading EitrCost(Hand h, bool alt, Attack attack, Func<string> lineSources) {
            // Attacks that cost no eitr are not read.
            Attack a = alt ? attack : h.Attack;
            if (a == null || a.m_attackEitr <= 0f) return null;
            // The alternative attack is priced as the secondary attack it is fired as.
            bool? keep = SecondaryAttacks.Assume;
            // For the primary attack the flag is left as it is; only the alternative sets it.
            if (alt) SecondaryAttacks.Assume = true;
            float v;
            // The previous flag is put back afterwards, whatever happens.
            try { v = a.GetAttackEitr(h.P, h.Item); }
            finally { SecondaryAttacks.Assume = keep; }
            return Plain(h, F1(v), lineSources, (L.Id("charsheet.row.eitr", "Eitr per attack"), F1(a.m_attackEitr) + " → " + F1(v)));
        }

        /// <summary>
        /// Names the hand chips this line needs; without any nameable chip it returns null and the
        /// set value is used.
        /// </summary>
        private Reading NotHeld(List<Subject> chips, Hand h) {
            // Chips with no words are dropped and repeated words appear once.
            List<string> say = chips.Select(SubjectText.Say).Where(x => x.Length > 0).Distinct().ToList();
            return say.Count == 0 ? null : new Reading { NotHere = string.Format(L.Id("charsheet.loadout.not-held", "Only {0}. In hand now: {1}."), string.Join(", ", say), h.Name) };
        }

        /// <summary>
        /// The gold header naming the item in hand.
        /// </summary>
        private string Header(Hand h) {
            return "<color=#E8C77A>" + string.Format(L.Id("charsheet.loadout.with", "With {0} in hand"), h.Name) + "</color>";
        }

        private Reading CritChance(Hand h, bool alt, Attack attack, Subjects action, Subjects target) {
            StatSet s = h.S;
            // Crit chance for this hand, alternative attack and target, kept to 0..1 and shown
            // with one decimal.
            float chance = Mathf.Clamp01(CriticalHits.Weapon(h.Profile, s, target, alt, null, action));
            return new Reading { Value = P1(chance), Explain = () => CritChanceTip(h, alt, action, target, chance) };
        }

        /// <summary>The crit chance in hand, and the same value recomposed from its parts.</summary>
        internal static float CritChanceForTest(Player p, Subject[] overs, out float recomposed) {
            // −1 in both outputs means there was no hand to read.
            recomposed = -1f;
            Hand h = Hand.Of(p, Progress.Current?.Stats);
            if (h == null) return -1f;
            SplitChips(overs, out _, out Subjects target, out _, out _);
            // The same chance as CritChance gives for the primary attack, compared with the value
            // rebuilt from its parts below.
            float chance = Mathf.Clamp01(CriticalHits.Weapon(h.Profile, h.S, target, false, null, h.Action));
            CritChanceSources(h, false, h.Action, target, out float basis, out _, out _, out _)
                .Sum(out float flat, out float inc, out float more);
            // Recomposes the chance from the weapon's basis and the summed parts under the crit
            // ceiling.
            recomposed = CriticalHits.ChanceFromBase(basis, flat, inc, more, CriticalHits.Ceiling);
            return chance;
        }

        /// <summary>What a weapon's crit chance is made of: its own base and local modifiers, and every
        /// source that reaches it. The rule is <c>chance = (basis + flat) × (1 + inc) × more</c>.</summary>
        internal static Tally CritChanceSources(Hand h, bool alt, Subjects action, Subjects target, out float basis, out float own, out float localFlat, out float localBasis) {
            StatSet s = h.S;
            // A negative roll means the item has none, so the profile's base is used.
            own = ItemBaseRolls.CritChance(h.Item);
            if (own < 0f) own = CritBase.Of(h.Profile); // no roll on this item
            localFlat = GearEvaluator.CritFlat(s);
            localBasis = GearEvaluator.CritBasis(s);
            // The weapon's basis: its own chance plus local flat, times the local basis; 5% own,
            // +2% flat and ×1.5 give 10.5%.
            basis = (own + localFlat) * localBasis;
            // The weapon's fighting subjects, with the alternative attack added when the line is
            // for it.
            Subjects doing = Subjects.Fighting(h.Profile);
            if (alt) doing.Add(Subject.AltAttack);
            Subjects ctx = action; ctx.AddAll(target);
            Tally t = new Tally();
            // Unscoped rows are read first, then rows for the weapon's subjects, then for the
            // target when one is named.
            s.SourceRows(Stat.CritChance, Subjects.None, t.Add);
            s.SourceRows(Stat.CritChance, doing.Slotted(), t.Add);
            if (!target.Empty) s.SourceRows(Stat.CritChance, target.Slotted(), t.Add);
            // Last, rows for the rest of the action and target context, passing Except the three
            // scopes already read.
            s.SourceRows(Stat.CritChance, HitContext.Except(ctx,
                doing.Slotted(), Subjects.Fighting(h.Profile).Slotted(), target.Slotted()), t.Add);
            return t;
        }

        /// <summary>
        /// The crit tooltip: the weapon's own chance and modifiers, every source split into added
        /// and increased, the result and the formula.
        /// </summary>
        private string CritChanceTip(Hand h, bool alt, Subjects action, Subjects target, float chance) {
            float basis, own, localFlat, localBasis;
            Tally t = CritChanceSources(h, alt, action, target, out basis, out own, out localFlat, out localBasis);
            StringBuilder sb = new StringBuilder(Header(h));
            sb.Append('\n').Append(TipRow(L.Id("charsheet.loadout.weapon-base", "Weapon base"), P1(own)));
            List<string> ownParts = new List<string>();
            if (Mathf.Abs(localFlat) > 5e-5f) ownParts.Add((localFlat >= 0f ? "+" : "−") + P1(Mathf.Abs(localFlat)));
            // The local basis shows only when it differs from 1.
            if (Mathf.Abs(localBasis - 1f) > 5e-4f) ownParts.Add("×" + F2(localBasis));
            if (ownParts.Count > 0) sb.Append('\n').Append(TipRow(L.Id("charsheet.loadout.weapon-own", "The weapon's own modifiers"), string.Join(", ", ownParts)));
            float aFlat, aInc, aMore;
            t.Sum(out aFlat, out aInc, out aMore);
            // Split mode puts added amounts under one heading and increases and multipliers under
            // another.
            string lines = t.Lines(true, true, true);
            if (lines.Length > 0) sb.Append("\n\n").Append(lines);
            sb.Append("\n\n").Append(TipRow(L.Id("charsheet.loadout.result", "Result"), P1(chance)));
            // The formula line, e.g. basis 10.5%, flat 5%, increased 40% and more 1 give "(10.5% +
            // 5%) × (1 + 40%)"; the multiplier and the ceiling show only when they differ from 1.
            sb.Append('\n').Append("<color=#9A9080>(" + P1(basis) + " + " + P1(aFlat) + ") × (1 + " + P0(aInc) + ")" +
                (Mathf.Abs(aMore - 1f) > 5e-4f ? " × " + F2(aMore) : "") + (CriticalHits.Ceiling < 1f ? "  ≤ " + P0(CriticalHits.Ceiling) : "") + "</color>");
            return sb.ToString();
        }

        /// <summary>The critical multiplier in hand: the game's base 1.5 with the matching bonuses on top.</summary>
        private Reading CritMultiplier(Hand h, bool alt, Subjects action, Subjects target) {
            // The context is the action plus any target.
            StatSet s = h.S;
            Subjects ctx = action; ctx.AddAll(target);
            // The bonus from every matching source, for this weapon, target and attack.
            float bonus = CriticalHits.Bonus(h.Profile, s, target, alt, ctx);
            // A set with CritNoBonus makes the multiplier exactly ×1; otherwise Scale works it out
            // from the bonus.
            float mult = s.Has(Stat.CritNoBonus) ? 1f : CriticalHits.Scale(1f, bonus);
            return new Reading { Value = "×" + F2(mult), Explain = () => {
                Tally t = new Tally();
                s.SourceRows(Stat.CritDamagePct, Subjects.None, t.Add);
                if (!target.Empty) s.SourceRows(Stat.CritDamagePct, target.Slotted(), t.Add);
                s.SourceRows(Stat.CritDamagePct, Subjects.Fighting(h.Profile).Slotted(), t.Add);
                if (alt) s.SourceRows(Stat.CritDamagePct, Subjects.Of(Subject.AltAttack).Slotted(), t.Add);
                s.SourceRows(Stat.CritDamagePct, HitContext.Except(ctx,
                    Subjects.Fighting(h.Profile).Slotted(), target.Slotted(), Subjects.Of(Subject.AltAttack).Slotted()), t.Add);
                StringBuilder sb = new StringBuilder(Header(h));
                // The base is always shown as ×1.5.
                sb.Append('\n').Append(TipRow(L.Id("charsheet.loadout.mult-base", "Base multiplier"), "×" + F2(1.5f)));
                string left = t.Lines(true, true);
                if (left.Length > 0) sb.Append("\n\n").Append(left);
                sb.Append("\n\n").Append(TipRow(L.Id("charsheet.loadout.result", "Result"), "×" + F2(mult)));
                sb.Append('\n').Append("<color=#9A9080>×" + F2(1.5f) + " + " + P1(bonus) + "</color>");
                return sb.ToString();
            } };
        }

        /// <summary>Attack and cast speed in hand: blows per second, with the swing factor and the time between blows.</summary>
        private Reading Pace(Hand h, bool alt, Attack attack, Subjects action, bool cast) {
            // Swing is the time between blows; clamped is set when the preview hit a limit.
            StatSet s = h.S;
            float swing = Preview.Swing(h.Item, s, out bool clamped, alt ? attack : null);
            // A non-positive swing time gives no reading.
            if (swing <= 0f) return null;
            float factor = Effects.SwingFactor(h.P, s, h.Item, h.Profile, h.Profile.Combat, alt,
                ProjectileMods.IsProjectileAttack(attack), attack != null && Slams.IsSlam(attack), attack != null && attack.m_harvest);
            Stat stat = cast ? Stat.CastSpeedPct : Stat.AttackSpeedPct;
            // Blows per second are the inverse of the swing time: 0.8 s gives "1.25/s", and a "~"
            // marks a clamped time.
            return new Reading { Value = (clamped ? "~" : "") + F2(1f / swing) + L.Id("charsheet.unit.persec", "/s"), Explain = () => {
                Tally t = new Tally();
                s.SourceRows(stat, Subjects.None, t.Add);
                s.SourceRows(stat, Subjects.WeaponOnly(h.Profile).Slotted(), t.Add);
                if (alt) s.SourceRows(stat, Subjects.Of(Subject.AltAttack).Slotted(), t.Add);
                // For attack speed, rows for the rest of the action's subjects are read as well;
                // cast speed reads only the unscoped, weapon and alternative rows.
                if (!cast) s.SourceRows(stat, HitContext.Except(action,
                    Subjects.WeaponOnly(h.Profile).Slotted(), Subjects.Of(Subject.AltAttack).Slotted(), Subjects.Of(Subject.Reap).Slotted()), t.Add);
                StringBuilder sb = new StringBuilder(Header(h));
                string lines = t.Lines(true, true);
                if (lines.Length > 0) sb.Append("\n\n").Append(lines);
                sb.Append("\n\n").Append(TipRow(L.Id("charsheet.loadout.speed", "Speed of the swing"), "×" + F2(factor)));
                sb.Append('\n').Append(TipRow(L.Id("charsheet.loadout.swing", "Time between blows"), F2(swing) + " " + L.Id("charsheet.unit.sec", "s")));
                return sb.ToString();
            } };
        }

        /// <summary>One blow in hand, before the enemy's armour: the part of it of the line's damage types,
        /// or all of it when the line names none.</summary>
        private Reading Damage(Hand h, bool alt, Attack attack, List<Subject> types, Func<string> lineSources) {
            // The blow as the hand would deal it, cached for this refresh.
            HitData d = h.Blow(alt, attack);
            if (d == null) return null;
            HitData.DamageTypes typed = d.m_damage;
            // The total counts the blow's untyped damage and every damage type; a blow with
            // nothing gives no reading.
            float total = typed.m_damage;
            // The typed damage is passed by reference to DamageModel.Get.
            foreach (DmgType t in DamageModel.All) total += DamageModel.Get(ref typed, t);
            if (total <= 0f) return null;
            float part = 0f;
            foreach (DmgType t in DamageModel.All)
            if (Fits(t)) part += DamageModel.Get(ref typed, t);
            // A line naming no type reads the whole blow: slash 40 and fire 10 give 50, while a
            // fire line gives 10.
            if (types.Count == 0) part = total;
            // 0.05 or less of the line's types means this hand deals none of it.
            if (part <= 0.05f) return new Reading { NotHere = string.Format(L.Id("charsheet.loadout.no-type", "{0} deals none of this damage."), h.Name) };
            return new Reading { Value = F1(part), Explain = () => {
                StringBuilder sb = new StringBuilder(Header(h));
                // The weapon's own damage before the blow's modifiers, for the before-and-after
                // rows.
                HitData.DamageTypes before = h.Item.GetDamage();
                // Each type of the blow, from the weapon's own number to what the blow deals.
                foreach (DmgType t in DamageModel.All) {
                    // Types the blow does not deal, or the line is not about, get no row.
                    float after = DamageModel.Get(ref typed, t);
                    if (after <= 0.05f || !Fits(t)) continue;
                    sb.Append('\n').Append(TipRow(TypeLabel(t), F1(DamageModel.Get(ref before, t)) + " → " + F1(after)));
                }
                string left = lineSources?.Invoke() ?? "";
                if (left.Length > 0) sb.Append("\n\n").Append(left);
                sb.Append("\n\n").Append(TipRow(L.Id("charsheet.loadout.result", "Result"), F1(part)));
                sb.Append('\n').Append("<color=#9A9080>" + L.Id("charsheet.loadout.damage-note", "One blow, before the enemy's armour and resistances; skill spread at its middle.") + "</color>");
                return sb.ToString();
            } };
            // True for every type when the line names none; otherwise the type is put in a subject
            // set and checked against each named type.
            bool Fits(DmgType t) {
                if (types.Count == 0) return true;
                Subjects blow = default;
                HitContext.AddType(ref blow, t);
                return types.Any(blow.Fits);
            }
        }

        /// <summary>
        /// Type names come from the game's own localization tokens; any type not listed is named
        /// spirit.
        /// </summary>
        private static string TypeLabel(DmgType t) {
            switch (t) {
                case DmgType.Blunt: return Localization.instance.Localize("$inventory_blunt");
                case DmgType.Slash: return Localization.instance.Localize("$inventory_slash");
                case DmgType.Pierce: return Localization.instance.Localize("$inventory_pierce");
                case DmgType.Fire: return Localization.instance.Localize("$inventory_fire");
                case DmgType.Frost: return Localization.instance.Localize("$inventory_frost");
                case DmgType.Lightning: return Localization.instance.Localize("$inventory_lightning");
                case DmgType.Poison: return Localization.instance.Localize("$inventory_poison");
                default: return Localization.instance.Localize("$inventory_spirit");
            }
        }

        /// <summary>
        /// Sources in the order tooltips group them; the middle text forms the localization key
        /// "charsheet.source." plus it, and the last is the fallback name.
        /// </summary>
        private static readonly (StatSource, string, string)[] GroupNames = {
            (StatSource.Base, "base", "Base"),
            (StatSource.TreeNode, "tree", "Skill tree"),
            (StatSource.CraftingNode, "craft", "Craft tree"),
            (StatSource.Class, "class", "Class"),
            (StatSource.Equipment, "equipment", "Equipment"),
            (StatSource.Gem, "gem", "Gems"),
            (StatSource.Jewel, "jewel", "Jewels"),
            (StatSource.Food, "food", "Food"),
            (StatSource.Buff, "buff", "Effects"),
            (StatSource.Attribute, "attribute", "Attributes"),
            (StatSource.Other, "other", "Other"),
        };

        /// <summary>
        /// One entry per resistance tile, in tile order. Fire, frost and lightning add the
        /// elemental stat to their own; poison reads only its own stat, and spirit has no own stat
        /// and reads zero.
        /// </summary>
        private static readonly ResistDef[] ResistDefs = {
            new ResistDef { OwnStat = Stat.FireResistPct, Type = Subject.Fire, Term = "fire-frost",
                Icon = "stat:resist-fire", Token = "$inventory_fire", Own = s => s.Get(Stat.FireResistPct) + s.Get(Stat.ElementalResistPct), Vanilla = HitData.DamageType.Fire },
            new ResistDef { OwnStat = Stat.FrostResistPct, Type = Subject.Frost, Term = "frost",
                Icon = "stat:resist-frost", Token = "$inventory_frost", Own = s => s.Get(Stat.FrostResistPct) + s.Get(Stat.ElementalResistPct), Vanilla = HitData.DamageType.Frost },
            new ResistDef { OwnStat = Stat.LightningResistPct, Type = Subject.Lightning, Term = "shock",
                Icon = "stat:resist-lightning", Token = "$inventory_lightning", Own = s => s.Get(Stat.LightningResistPct) + s.Get(Stat.ElementalResistPct), Vanilla = HitData.DamageType.Lightning },
            new ResistDef { OwnStat = Stat.PoisonResistPct, Type = Subject.Poison, Term = "poison",
                Icon = "stat:resist-poison", Token = "$inventory_poison", Own = s => s.Get(Stat.PoisonResistPct), Vanilla = HitData.DamageType.Poison },
            new ResistDef { Type = Subject.Spirit, Term = "spirit-damage",
                Icon = "stat:resist-spirit", Token = "$inventory_spirit", Own = s => 0f, Vanilla = HitData.DamageType.Spirit },
        };

        // ------------------------------------------------------------------ rows

        private void FillDefenceRows(Player p, StatSet s) {
            // Turns a regeneration factor into a signed change: 1.25 reads "+25%" and 0.8 reads
            // "−20%".
            string Signed(float r) { return (r >= 1f ? "+" : "−") + P0(Mathf.Abs(r - 1f)); }
            List<Entry> list = lists[TabId.Defence];
            Head(list, "defence", L.Id("charsheet.group.defence", "Defences"));
            // Armour is scaled by the effectiveness factor, as on the tile.
            float armour = p.GetBodyArmor(), effective = armour * ArmorEffect.Factor(s);
            float factor = ArmorEffect.Factor(s);
            Put(list, "defence", "armour", L.Id("charsheet.armour", "Armour"), "armor", F1(armour), null,
                From(Stat.ArmorPct, Stat.ArmorFlat, Stat.DefencesPct), skip: armour <= 0f);
            // Effective armour is shown only when there is armour and the factor differs from 1.
            Put(list, "defence", "armour.eff", L.Id("charsheet.row.armour-eff", "Effective armour"), "armour-effectiveness",
                F1(effective), L.Id("charsheet.tip.armour-eff", "The armour a hit actually meets, with armour effectiveness."), null,
                skip: armour <= 0f || Mathf.Approximately(factor, 1f));
            // Damage taken as a factor of 1 plus the stat: −0.1 reads "90%". It shows when it
            // differs from 1, or when a line mentions the stat.
            float taken = 1f + s.Get(Stat.DamageTakenPct);
            Put(list, "defence", "taken", L.Id("charsheet.row.taken", "Damage taken"), "damage-taken", P0(taken), null,
                From(Stat.DamageTakenPct), skip: Mathf.Approximately(taken, 1f) && !s.Mentions(Stat.DamageTakenPct));
            // The physical types: the resistance gear and effects give against each, and the damage taken from it.
            VanillaResists.Ledger vl = VanillaResists.Read(p);
            // For each physical type: the resistance from gear and effects, hidden when it is
            // about zero, and the damage taken from it, hidden when its factor is exactly 1.
            foreach (HitData.DamageType weak in new[] { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce }) {
                float yours = Resistances.Of(s, VanillaResists.SubjectOf(weak), vl.Of(weak));
                Put(list, "defence", "resist." + weak, VanillaResists.Label(weak), "resist",
                    P0(yours), null, skip: Mathf.Abs(yours) < 1e-4f);
                float got = vl.WeakFactor(weak);
                Put(list, "defence", "taken." + weak, VanillaResists.WeakLabel(weak), "damage-taken",
                    VanillaResists.WeakValue(got), null, skip: got == 1f);
            }
            // Evasion shows when there is a rating or a line mentions it.
            float rating = Evasion.Rating(p, s);
            Put(list, "defence", "evasion", L.Id("charsheet.evasion", "Evasion rating"), "evade", F0(rating), null,
                From(Stat.EvasionRatingPct, Stat.DefencesPct), skip: rating <= 0f && !s.Mentions(Stat.EvasionRatingPct));
            // The shield rows, maximum, recharge rate and delay, appear only with a shield.
            if (EnergyShield.Max > 0f) {
                Put(list, "defence", "shield", L.Id("charsheet.shield", "Rune shield"), "shield",
                    F1(EnergyShield.Max), null, From(Stat.ShieldPct, Stat.ShieldFlat));
                Put(list, "defence", "shield.rate", L.Id("charsheet.row.shield-rate", "Rune shield recharge"), "shield",
                    P0(EnergyShield.RechargeRate(s)) + L.Id("charsheet.unit.persec", "/s"), null, From(Stat.ShieldRegenPct));
                Put(list, "defence", "shield.delay", L.Id("charsheet.row.shield-delay", "Recharge delay"), "shield",
                    F1(EnergyShield.Delay) + " " + L.Id("charsheet.unit.sec", "s"), null, null);
            }
            // Block and parry rows appear only with a blocker held.
            ItemDrop.ItemData held = p.GetCurrentBlocker();
            if (held != null) {
                Put(list, "defence", "block", L.Id("charsheet.block", "Block power"), "block",
                    F1(Preview.Block(held, held.m_quality, s)), null, From(Stat.BlockPowerPct));
                Put(list, "defence", "parry", L.Id("charsheet.row.parry", "Parry multiplier"), "parry",
                    "×" + F1(Preview.Parry(held, s)), null, From(Stat.ParryBonusPct));
            }
            // Regeneration as the game's status effects modify it.
            float hp = 1f, st = 1f, em = 1f;
            // Each factor starts at 1 and the status effects modify it, so 1 means no change.
            SEMan sem = p.GetSEMan();
            sem.ModifyHealthRegen(ref hp); sem.ModifyStaminaRegen(ref st); sem.ModifyEitrRegen(ref em);
            // The Recovery heading is added only when some factor differs from 1, and each of the
            // rows below shows only then as well.
            if ((!Mathf.Approximately(hp, 1f) || !Mathf.Approximately(st, 1f) || !Mathf.Approximately(em, 1f)))
                Head(list, "recovery", L.Id("charsheet.group.recovery", "Recovery"));
            Put(list, "recovery", "regen.health", L.Id("charsheet.row.regen-health", "Health regeneration"), "health-regen",
                Signed(hp), null, From(Stat.HealthRegenPct), skip: Mathf.Approximately(hp, 1f));
            Put(list, "recovery", "regen.stamina", L.Id("charsheet.row.regen-stamina", "Stamina regeneration"), "stamina",
                Signed(st), null, From(Stat.StaminaRegenPct), skip: Mathf.Approximately(st, 1f));
            Put(list, "recovery", "regen.eitr", L.Id("charsheet.row.regen-eitr", "Eitr regeneration"), "eitr",
                Signed(em), null, From(Stat.EitrRegenPct), skip: Mathf.Approximately(em, 1f));
        }

        private void FillUtilityRows(Player p, StatSet s) {
            List<Entry> list = lists[TabId.Other];
            Head(list, "utility", L.Id("charsheet.group.utility", "Carrying and speed"));
            // Carried weight over the game's maximum, both in whole units.
            float carried = p.GetInventory().GetTotalWeight(), carry = p.GetMaxCarryWeight();
            Put(list, "utility", "carry", L.Id("charsheet.row.carry", "Carried weight"), "weight",
                F0(carried) + " / " + F0(carry), null, From(Stat.CarryWeightFlat));
        }

        private void Head(List<Entry> list, string group, string title) {
            // Heading ids are "h:" plus the group, which HeadOnce looks for.
            list.Add(new Entry { Id = "h:" + group, Group = group, Label = title, Header = true, Order = nextOrder++ });
        }

        /// <summary>Adds the group's heading unless the list already has it.</summary>
        private void HeadOnce(List<Entry> list, string group, string title) {
            // A linear search of the list; only used when adding automatic rows.
            if (!list.Any(e => e.Id == "h:" + group)) Head(list, group, title);
        }

        /// <summary>
        /// Adds a fixed row unless skip is set. Its id is the group and id joined by a colon, so
        /// ids are unique only as long as callers use different ids within a group.
        /// </summary>
        private void Put(List<Entry> list, string group, string id, string label, string term, string value, string meaning,
                         (Stat, Subjects)[] sources = null, bool skip = false) {
            if (skip) return;
            // Known wiki terms wrap the label in their link markup; the topic keeps the plain
            // label.
            string shown = term != null && Wiki.Find(term) != null ? Wiki.Wrap(term, label) : label;
            // With no meaning given, the term's wiki text is used; with no term either, the
            // meaning is empty.
            list.Add(new Entry {
                Id = group + ":" + id, Group = group, Label = shown, Topic = label,
                Value = value, Meaning = meaning ?? (term != null ? TermText(term, label) : ""),
                Term = term, Sources = sources, Order = nextOrder++ });
        }

        /// <summary>The subjects a line is counted under, one per subject group.</summary>
        private static Subjects DoingOf(Subject[] overs) {
            // Keeps the first subject of each subject group; a later subject of a group already
            // seen is dropped.
            Subjects o = default;
            if (overs == null) return o;
            var seen = new System.Collections.Generic.HashSet<SubjectGroup>();
            foreach (Subject x in overs)
                if (seen.Add(SubjectGroups.Of(x))) o.Add(x);
            return o;
        }

        private static string OversKey(Subject[] overs) {
            // Subjects are sorted by value, so the same subjects in any order give the same key;
            // none gives an empty string.
            return overs != null && overs.Length != 0 ? ":" + string.Join(",", overs.OrderBy(x => (int)x)) : "";
        }

        /// <summary>Whether a line can be folded into its attribute's summed row: not a flag, conversion or
        /// restore, and not gated on an event.</summary>
        private static bool Sums(Mod m) {
            // Flags, conversions and restore lines are never summed.
            if (StatText.IsFlag(m.Key) || StatText.IsConversion(m.Key) || Attrs.Canon(m.Key) == Stat.Restore) return false;
            // A line gated on an event with a threshold of zero or less is kept apart, except a
            // next-attack-after condition.
            if (m.Gates != null) foreach (Gate g in m.Gates)
                if (g.IsEvent && g.Threshold <= 0f && g.When != Condition.NextAttackAfter) return false;
            return true;
        }

        /// <summary>A summed attribute row: the stat, what it is counted under, and the values last shown.</summary>
        private sealed class AttrLine {
            /// <summary>
            /// The canonical stat the row sums.
            /// </summary>
            public Stat Key;
            public Subject[] Overs;
            public Subjects Doing;
            public Entry Entry;
            /// <summary>
            /// Paired is true when the stat has a flat partner, which is summed into the same row.
            /// </summary>
            public bool Paired;
            /// <summary>
            /// The hand's text last shown, null when the value came from the set.
            /// </summary>
            public string ShownText;
            public string ShownHint;
            public string Name;
            /// <summary>
            /// NaN never equals anything, so the first set-based value always counts as a change.
            /// </summary>
            public float Shown = float.NaN, ShownFlat = float.NaN;
        }

        /// <summary>Builds the automatic rows from every line of the set, each in its tab and group.</summary>
        private void RebuildAuto(StatSet s) {
            // Every tab gets a fresh list, and the attribute lines start over.
            foreach (TabId id in Enum.GetValues(typeof(TabId))) autoRows[id] = new List<Entry>();
            attributes.Clear();
            // Ids already used in this rebuild, across all tabs.
            HashSet<string> used = new HashSet<string>();
            foreach (Mod m in AllMods(s)) {
                // Removed, retired and near-zero lines are skipped.
                if (Attrs.Gone.Contains(m.Key) || Attrs.IsRetired(m.Key) || Mathf.Abs(m.Value) < 1e-5f) continue;
                Stat canon = Attrs.Canon(m.Key);
                // Stats with a fixed row on the sheet stay off the automatic lists unless the line is scoped.
                if (!m.AnyOver && (OnSheet.Contains(canon) || OnSheet.Contains(m.Key))) continue;
                TabId tab = TabOf(m, out string group, out string title);
                List<Entry> list = autoRows[tab];
                // A line that sums into an attribute row is shown through that row.
                if (Sums(m) && TryAttribute(s, canon, m, out AttrLine made)) {
                    // A second line for the same attribute and subjects shares the first row,
                    // whose id is the same.
                    if (!used.Add(made.Entry.Id)) continue;
                    HeadOnce(list, group, title);
                    made.Entry.Group = group;
                    made.Entry.Order = nextOrder++;
                    list.Add(made.Entry);
                    attributes.Add(made);
                    continue;
                }
                // Everything else keeps a row of its own.
                string id = "auto:" + m.Key + ":" + (int)m.Form + (m.Overs != null ? ":" + string.Join(",", m.Overs) : "") + (m.Gates != null ? ":" + m.Gates.Length : "");
                // A repeated id gets "#2", then "#3" and so on.
                if (!used.Add(id)) { int n = 2; while (!used.Add(id + "#" + n)) n++; id = id + "#" + n; }
                string phrase = StatText.DescribeMod(m);
                // A line with no description gets no row.
                if (string.IsNullOrEmpty(phrase)) continue;
                Split(phrase, out string value, out string label);
                HeadOnce(list, group, title);
                list.Add(MadeRow(id, group, label, value, phrase, m));
            }
            // Each tab's automatic rows are sorted by EntryOrder once built.
            foreach (KeyValuePair<TabId, List<Entry>> tab in autoRows) tab.Value.Sort(EntryOrder);
        }

        /// <summary>A row of its own for a line, with the first glossary link in its text as its term.</summary>
        private Entry MadeRow(string id, string group, string label, string value, string phrase, Mod m) {
            // The first link target in the phrase becomes the row's wiki term.
            Match word = FirstLink.Match(phrase);
            string help = word.Success ? word.Groups[1].Value : null;
            return new Entry {
                Id = id, Group = group, Label = label, Topic = Tags.Replace(label, ""),
                Value = value, Meaning = TermText(help, phrase), Term = help,
                Row = m, Order = nextOrder++ };
        }

        /// <summary>
        /// A plain native line for the stat and subjects, used only to get its description.
        /// </summary>
        private static Mod Plain(Stat key, Subject[] overs, float value) => new Mod(key, value, false) { Overs = overs };

        /// <summary>Makes a summed row for an attribute (and its flat pair where it has one), named the way
        /// the stat describes itself. False when the line cannot be described with a value.</summary>
        private bool TryAttribute(StatSet s, Stat canon, Mod m, out AttrLine made) {
            // Describes the stat at a value of 1 to find its name; a description with no leading
            // value means the row cannot show a value and false is returned.
            made = null;
            Stat? flat = Attrs.PairFlat(canon);
            // pct is false only when the line itself is the stat's flat partner.
            bool pct = !flat.HasValue || m.Key != flat.Value;
            string whole = StatText.DescribeMod(Plain(pct ? canon : flat.Value, m.Overs, 1f));
            if (string.IsNullOrEmpty(whole)) return false;
            Split(whole, out string amount, out string label);
            if (amount.Length == 0) return false;
            // A line for the flat partner takes the name from the percent stat's description, when
            // that description has a value.
            if (flat.HasValue && !pct) {
                Split(StatText.DescribeMod(Plain(canon, m.Overs, 1f)) ?? "", out string canonAmount, out string name);
                if (canonAmount.Length > 0) label = name;
            }
            string up = NameOf(canon, m.Overs, label);
            Match head = FirstLink.Match(whole);
            string help = head.Success ? head.Groups[1].Value : null;
            // The subjects the row is counted under, one per group.
            Subjects doing = DoingOf(m.Overs);
            (Stat, Subjects)[] sources = flat.HasValue
                ? new[] { (canon, doing), (flat.Value, doing) }
                : new[] { (canon, doing) };
            // The entry's value starts empty; RefreshAttributes fills it at each refresh.
            made = new AttrLine { Key = canon, Overs = m.Overs, Doing = doing,
                Paired = flat.HasValue, Name = up, Entry = new Entry {
                Id = "auto:" + canon + OversKey(m.Overs), Label = up, Topic = Tags.Replace(up, ""),
                Value = "", Meaning = TermText(help, whole), Term = help, Sources = sources } };
            // The entry points back at its line.
            made.Entry.Live = made;
            return true;
        }

        /// <summary>
        /// For each summed row: a reading against the hand when one applies, otherwise a value from
        /// the set, redrawn only when it has changed.
        /// </summary>
        private void RefreshAttributes(StatSet s, Hand hand) {
            foreach (AttrLine a in attributes) {
                Stat key = a.Key;
                Entry self = a.Entry;
                // The hand reading's sources fall back to the row's own sources at hover time.
                Reading read = Read(key, a.Overs, hand, () => Compose("", self.Sources, null));
                if (read != null && read.Value != null) {
                    // Read against the hand in use.
                    self.Explain = read.Explain;
                    // Only a new reading text rewrites the row; clearing the set-based cache makes
                    // a later return to the set value redraw.
                    if (a.ShownText != read.Value) {
                        a.ShownText = read.Value;
                        a.ShownHint = null;
                        a.Shown = a.ShownFlat = float.NaN;
                        self.Value = read.Value;
                        self.Label = a.Name;
                        self.Topic = Tags.Replace(a.Name, "");
                        self.Meaning = TermText(self.Term, a.Name);
                    }
                } else {
                    // Not read against the hand: the value comes from the set itself.
                    string hint = read?.NotHere;
                    // With a note, the value's tooltip adds it under the set's breakdown; without
                    // one, Compose is used.
                    self.Explain = hint == null ? null : () => {
                        string left = Compose("", self.Sources, null);
                        string tip = "<color=#9A9080>" + hint + "</color>";
                        return left.Length > 0 ? left + "\n\n" + tip : tip;
                    };
                    // mul is the combined multiplier for this stat and these subjects.
                    float mul = s.MulOf(key, a.Doing), flat = 0f;
                    Form form = Form.Native;
                    Stat? pair = Attrs.PairFlat(key);
                    float value;
                    if (pair.HasValue) {
                        // With a flat partner: the partner's total is shown beside the percent
                        // value (1 + total) × mul − 1; total 0.2 and mul 1.1 give 0.32.
                        flat = s.Total(pair.Value, a.Doing);
                        value = (1f + s.Total(key, a.Doing)) * mul - 1f;
                    } else if (Attrs.NativeForm(key) == Form.Flat) {
                        // A natively flat stat shows its applied value, and its increased form
                        // when the flat value is about zero.
                        value = s.Apply(key, 0f, a.Doing);
                        if (Mathf.Abs(value) < 5e-4f) {
                            value = (1f + s.Alt(key, Form.Inc, a.Doing)) * mul - 1f;
                            form = Form.Inc;
                        }
                    } else if (Attrs.NativeForm(key) == Form.More) {
                        // A natively multiplying stat shows only its multiplier minus 1.
                        value = mul - 1f;
                    } else if (Attrs.Unit(key) == Attrs.UnitKind.Point) {
                        // Point stats show the percent and their own flat form side by side.
                        value = (1f + s.Total(key, a.Doing)) * mul - 1f;
                        flat = s.Alt(key, Form.Flat, a.Doing);
                    } else {
                        // Every other stat folds its flat form in: flat 0.1, total 0.2 and mul 1
                        // give 1.1 × 1.2 − 1 = 0.32.
                        value = (1f + s.Alt(key, Form.Flat, a.Doing)) * (1f + s.Total(key, a.Doing)) * mul - 1f;
                    }
                    // StatText.Clamp keeps the value in the stat's range.
                    value = StatText.Clamp(key, value);
                    // Skipped when the row last showed a set value and nothing changed: value,
                    // flat and note are all the same.
                    if (a.ShownText == null && value == a.Shown && flat == a.ShownFlat && hint == a.ShownHint) continue;
                    a.Shown = value; a.ShownFlat = flat; a.ShownText = null; a.ShownHint = hint;
                    // LineOf turns the numbers into the row's value, name and meaning phrase.
                    LineOf(a.Overs, key, pair, value, flat, a.Name, out string l, out string u, out string p, form);
                    self.Value = l; self.Label = u; self.Topic = Tags.Replace(u, ""); self.Meaning = TermText(self.Term, p);
                }
            }
        }

        /// <summary>What a row is called: the given name, unless the stat's negative reads differently,
        /// in which case the flat line's name (or the stat's own flat form) is used.</summary>
        private static string NameOf(Stat canon, Subject[] overs, string up) {
            // The stat is described at −1 to see whether its negative reads with a different name.
            Split(StatText.DescribeMod(Plain(canon, overs, -1f)) ?? "", out string amount, out string gone);
            // When the negative has no value, or reads with the same name, the given name stands.
            if (amount.Length == 0 || gone == up) return up;
            Stat? f = Attrs.PairFlat(canon);
            // Otherwise the name comes from the flat partner, or from the stat itself in flat
            // form.
            Mod mod = Plain(f ?? canon, overs, 1f);
            if (f == null) mod.Form = Form.Flat;
            Split(StatText.DescribeMod(mod) ?? "", out string nameAmount, out string name);
            // If that description has no value, the given name is kept.
            return nameAmount.Length > 0 ? name : up;
        }

        /// <summary>A value from its multiplier and its flat line: either alone when the other is zero, both
        /// separated by a comma otherwise, and a dimmed zero when both are.</summary>
        private static void LineOf(Subject[] overs, Stat c, Stat? pair, float total, float flat, string name, out string value, out string label, out string phrase, Form totalForm = Form.Native) {
            // Describes the stat at a value and form with the row's subjects.
            string Say(Stat key, float v, Form form) {
                Mod l = Plain(key, overs, v);
                l.Form = form;
                return StatText.DescribeMod(l) ?? "";
            }
            // Sizes under 5e-4 count as zero.
            bool noFlat = Mathf.Abs(flat) < 5e-4f, noAdd = Mathf.Abs(total) < 5e-4f;
            label = name;
            if (noFlat && noAdd) {
                phrase = Say(c, 1f, Form.Native);
                Split(phrase, out string zero, out _);
                // Both zero: a dimmed "0%" when the stat's description uses a percent, "0"
                // otherwise.
                value = zero.Contains("%") ? "<color=#8C8270>0%</color>" : "<color=#8C8270>0</color>";
                return;
            }
            string p = noFlat ? null : pair.HasValue ? Say(pair.Value, flat, Form.Native) : Say(c, flat, Form.Flat);
            string a = noAdd ? null : Say(c, total, totalForm);
            // With one of the two, its own phrase supplies the value and, when it has one, the
            // name.
            if (noFlat || noAdd) {
                phrase = noFlat ? a : p;
                Split(phrase, out value, out string word);
                if (value.Length > 0) label = word;
                return;
            }
            // With both, the meaning is the percent phrase and the value is the flat value, a
            // comma and the percent value.
            phrase = a;
            Split(p, out string pValue, out _);
            Split(a, out string aValue, out _);
            // A percent value starting with a digit gets its sign, so flat 5 and +20% read "+5,
            // +20%".
            if (aValue.Length > 0 && char.IsDigit(aValue[0])) aValue = (total >= 0f ? "+" : "−") + aValue;
            value = pValue + ", " + aValue;
        }

        /// <summary>Order: by group rank, then group, heading first, fixed rows in their order before
        /// automatic rows, which sort by their name.</summary>
        private int EntryOrder(Entry a, Entry b) {
            // Minions rank 1, constructs 2, special rules 9 and everything else 3, so minions come
            // first and special rules last.
            int ga = GroupRank(a.Group), gb = GroupRank(b.Group);
            if (ga != gb) return ga - gb;
            // Groups of the same rank sort by name, ordinally.
            int g = string.Compare(a.Group, b.Group, StringComparison.Ordinal);
            if (g != 0) return g;
            // A heading comes before its group's rows.
            if (a.Header != b.Header) return a.Header ? -1 : 1;
            // Rows whose id does not start with "auto:" are fixed rows, and they come before
            // automatic ones in insertion order.
            bool aa = !a.Id.StartsWith("auto:"), ba = !b.Id.StartsWith("auto:");
            if (aa != ba) return aa ? -1 : 1;
            if (aa) return a.Order - b.Order;
            // Automatic rows sort by plain name in the current culture, then by insertion order.
            int t = string.Compare(a.Topic, b.Topic, StringComparison.CurrentCulture);
            return t == 0 ? a.Order - b.Order : t;
        }

        private static int GroupRank(string g) {
            if (g == "minion") return 1; if (g == "construct") return 2; if (g == "special") return 9; return 3;
        }

        /// <summary>Every line of the set: its totals, its multipliers, its alternative forms and its rules.</summary>
        private IEnumerable<Mod> AllMods(StatSet s) {
            // Totals come as native lines; each collection is copied before the lazy loop reads
            // it.
            foreach (KeyValuePair<Stat, float> kv in s.All.ToList()) yield return new Mod(kv.Key, kv.Value, false);
            // Multipliers come as lines of the More form.
            foreach (KeyValuePair<Stat, float> kv in s.AllMore.ToList()) {
                Mod more = new Mod(kv.Key, kv.Value, false);
                more.Form = Form.More;
                yield return more;
            }
            foreach (Mod alt in s.AllAlt.ToList()) yield return alt;
            // Rules come last, as they are.
            foreach (Mod rule in s.Rules.ToList()) yield return rule;
        }

        /// <summary>A described line in its columns: the leading value, if there is one, and the rest as the label.</summary>
        private static void Split(string phrase, out string value, out string label) {
            // A phrase that starts with markup is never split, so all of it becomes the label.
            Match m = ValueHead.Match(phrase);
            // "+12% increased area" splits into "+12%" and "Increased area"; a phrase with no
            // leading value gives an empty value and the whole phrase, capitalised, as label.
            if (m.Success && phrase.IndexOf('<') != 0) {
                value = m.Groups[1].Value.Trim();
                label = Cap(phrase.Substring(m.Length));
                return;
            }
            value = ""; label = Cap(phrase);
        }

        /// <summary>Capitalises the first letter after any leading markup.</summary>
        private static string Cap(string s) {
            if (string.IsNullOrEmpty(s)) return s;
            // Skips any leading tags before capitalising: "<b>fire</b>" becomes "<b>Fire</b>". An
            // unclosed tag stops the skip where it starts.
            int i = 0; while (i < s.Length && s[i] == '<') { int e = s.IndexOf('>', i); if (e < 0) break; i = e + 1; }
            return i >= s.Length ? s : s.Substring(0, i) + char.ToUpper(s[i]) + s.Substring(i + 1);
        }

        /// <summary>The term's wiki description, read each time so the language is current; the phrase without markup otherwise.</summary>
        private static string TermText(string term, string phrase) {
            // Looked up on every call, so a language change shows at once.
            Wiki.Term t = term != null ? Wiki.Find(term) : null;
            string text = t != null ? Wiki.Live(L.Id("wiki." + term + ".text", t.Text)) : null;
            // Without a wiki entry, the phrase with its markup removed.
            return text ?? Tags.Replace(phrase, "");
        }

        /// <summary>
        /// Captures the target of the first double-quoted link tag.
        /// </summary>
        private static readonly Regex FirstLink = new Regex(@"<link=""([^""]+)"">", RegexOptions.Compiled);

        // Stats already shown by the tiles or the fixed rows.
        private static readonly HashSet<Stat> OnSheet = new HashSet<Stat> {
            Stat.MaxHealthPct, Stat.MaxStaminaPct, Stat.MaxEitrPct, Stat.ShieldPct, Stat.MoveSpeedPct, Stat.ArmorPct, Stat.DefencesPct,
            Stat.EvasionRatingPct, Stat.BlockPowerPct, Stat.ParryBonusPct, Stat.DamageTakenPct, Stat.ShieldRegenPct, Stat.HealthRegenPct, Stat.StaminaRegenPct, Stat.EitrRegenPct,
            Stat.CarryWeightFlat, Stat.AttrMight, Stat.AttrFinesse, Stat.AttrSpirit, Stat.ResistancePct,
            Stat.FireResistPct, Stat.FrostResistPct, Stat.LightningResistPct, Stat.PoisonResistPct, Stat.ElementalResistPct };

        /// <summary>
        /// Tag and word lists TabOf checks in turn: defence tags, then damage tags, then defence
        /// words, then damage words.
        /// </summary>
        private static readonly string[] DefenceTags = { "defense", "armor", "block", "parry", "dodge", "shield", "weather" };
        private static readonly string[] DamageTagNames = { "damage", "crit", "melee", "magic", "proj", "ailment", "bleed", "stun", "onslaught", "strike", "thorns", "area", "combo", "unarmed", "bomb", "sprint" };
        /// <summary>
        /// Words are matched as parts of the stat's name, ignoring case.
        /// </summary>
        private static readonly string[] DefenceWords = { "Resist", "Armor", "Armour", "Evasion", "Dodge", "Block", "Parry", "Stagger", "Fortif", "Endurance", "Steadfast", "DamageTaken", "Reflect", "Regen", "Restore", "MaxHealth", "MaxStamina", "MaxEitr", "Immun", "Glanc", "Shield" };
        private static readonly string[] DamageWords = { "Dmg", "Damage", "Crit", "Attack", "Spd_", "Cast", "Spell", "Skill", "Proj", "Arrow", "Bolt", "Chain", "Pierce", "Ailment", "Bleed", "Burn", "Poison", "Shock", "Stun", "Leech", "Lifesteal", "Execute", "Penetration", "Conversion", "Area", "Knockback" };

        /// <summary>
        /// Minion and construct scopes come first, then flags, then tags, then words in the stat's
        /// name, and the first tag or Other last.
        /// </summary>
        private TabId TabOf(Mod m, out string group, out string title) {
            // A line is for minions when its subjects name minions, or its stat is minion damage.
            if (m.Overs != null && Array.IndexOf(m.Overs, Subject.Minion) >= 0 || m.Key == Stat.MinionDamagePct) {
                group = "minion"; title = L.Id("charsheet.group.minions", "Minions"); return TabId.Minions;
            }
            // Constructs and ballistas go under the Constructs group on the minion tab.
            if (m.Overs != null && (Array.IndexOf(m.Overs, Subject.Construct) >= 0 || Array.IndexOf(m.Overs, Subject.Ballista) >= 0)) {
                group = "construct"; title = L.Id("charsheet.group.constructs", "Constructs"); return TabId.Minions;
            }
            string[] tags = StatText.Tags(m.Key);
            // Flags always go to special rules on the Other tab, before tags are looked at.
            if (StatText.IsFlag(m.Key)) { group = "special"; title = L.Id("charsheet.group.special", "Special rules"); return TabId.Other; }
            foreach (string t in tags) {
                if (t == "minion" || t == "pets" || t == "taming") {
                    group = "minion"; title = L.Id("charsheet.group.minions", "Minions"); return TabId.Minions;
                }
            }
            foreach (string t in tags) {
                // A defence tag, or below it a damage tag or one starting with "weapon-", gives a
                // group for that tag.
                if (DefenceTags.Contains(t)) { group = "t:" + t; title = Upper(StatText.TagName(t)); return TabId.Defence; }
            }
            foreach (string t in tags) {
                if (DamageTagNames.Contains(t) || t.StartsWith("weapon-")) { group = "t:" + t; title = Upper(StatText.TagName(t)); return TabId.Damage; }
            }
            string name = m.Key.ToString();
            // A stat whose name contains, say, "Regen" goes to Survival on the defence tab.
            if (DefenceWords.Any(w => name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) {
                group = "defence-more"; title = L.Id("charsheet.group.defence-more", "Survival"); return TabId.Defence;
            }
            if (DamageWords.Any(w => name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) {
                group = "damage-more"; title = L.Id("charsheet.group.damage-more", "Combat"); return TabId.Damage;
            }
            // Anything left goes under its first tag on the Other tab, or under Other when it has
            // none.
            string first = tags.Length != 0 ? tags[0] : null;
            group = first != null ? "t:" + first : "other";
            title = first != null ? Upper(StatText.TagName(first)) : L.Id("charsheet.group.other", "Other");
            return TabId.Other;
        }

        /// <summary>
        /// Capitalises the first character.
        /// </summary>
        private static string Upper(string s) { return string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1); }

        /// <summary>Only tabs with rows are shown, and the open tab moves to the first one with rows when
        /// its own empties.</summary>
        private void SyncTabs() {
            // changed records whether any tab was shown or hidden, so tabs are laid out again only
            // then.
            bool changed = false;
            TabId first = TabId.Damage;
            bool found = false;
            foreach (TabId id in Enum.GetValues(typeof(TabId))) {
                bool has = HasRows(lists[id]);
                GameObject tab = tabs[(int)id];
                // A tab is shown exactly when its list has a row besides headings.
                if (tab && tab.activeSelf != has) { tab.SetActive(has); changed = true; }
                if (has && !found) { first = id; found = true; }
            }
            // An empty open tab gives way to the first tab with rows, or to Damage when none has
            // any.
            if (!HasRows(lists[currentTab])) { currentTab = first; listSignature = ""; changed = true; }
            if (changed) LayoutTabs();
            // Marked on every refresh, not only on a change.
            foreach (TabId id in Enum.GetValues(typeof(TabId))) {
                GameObject tab = tabs[(int)id];
                if (tab) {
                    bool on = id == currentTab;
                    TabMarks.Mark(tab, on);
                }
            }
        }

        /// <summary>
        /// Headings alone do not count as rows; a null list has none.
        /// </summary>
        private static bool HasRows(List<Entry> list) { return list != null && list.Any(e => !e.Header); }

        private void ApplyList() {
            TabId tab = currentTab;
            List<Entry> list = lists[tab];
            // Rows are placed again only when the list of ids changes; otherwise only their contents are updated.
            string sig = string.Join("|", list.Select(e => e.Id));
            // The viewport's width once it is laid out, otherwise the panel width less 32, never
            // under 100.
            float rowWidth = Mathf.Max(100f,
                viewport.rect.width > 1f ? viewport.rect.width : size.x - 32f);
            // A change of the open tab also scrolls to the top, below.
            bool changed = sig != listSignature, tabChanged = tab != shownTab;
            if (changed) listSignature = sig;
            shownTab = tab;
            while (rows.Count < list.Count) rows.Add(new RowView(this, content));
            float y = 0f;
            // Views beyond the list are hidden, not destroyed.
            for (int i = 0; i < rows.Count; i++) {
                RowView rv = rows[i];
                if (i >= list.Count) { rv.Root.gameObject.SetActive(false); continue; }
                Entry e = list[i];
                rv.Root.gameObject.SetActive(true);
                // Without a change, y still advances by each row's height, but rows keep their
                // places.
                if (changed) y = rv.Place(e, y, rowWidth); else y += e.Header ? HeaderH : RowH;
                // Set is told whether the row was just placed, so a placed row is always redrawn.
                rv.Set(e, changed);
            }
            if (changed) {
                // The content's height is the rows' total plus 4, which the ScrollRect scrolls
                // over.
                content.sizeDelta = new Vector2(content.sizeDelta.x, y + 4f);
                // Only a tab change scrolls to the top; a list changing within the same tab keeps
                // its scroll position.
                if (scroll && tabChanged) scroll.normalizedPosition = new Vector2(0f, 1f);
            }
        }

        private void OpenWiki(string key) {
            // Unknown terms and a missing canvas do nothing.
            if (Wiki.Find(key) == null) return;
            Canvas canvas = RootCanvas;
            if (!canvas) return;
            // Hide the hover tooltip so it is not left behind the wiki window.
            UITooltip.HideTooltip();
            // The wiki window opens under the GUI's root canvas, which is the parent Closed checks
            // before hiding it.
            WikiWindow.Open(canvas.transform, key);
        }

        /// <summary>
        /// Returns false when the text is missing or already the same, true when it was written.
        /// </summary>
        private static bool Sync(TMP_Text t, string text) { if (t == null || t.text == text) return false; t.text = text; return true; }

        // ------------------------------------------------------------------ test seams

        /// <summary>The open tab, by name.</summary>
        internal string TabOfForTest { get { return currentTab.ToString(); } }
        /// <summary>Opens a tab by name.</summary>
        internal void SelectTab(string name) {
            // Opens the named tab and forces a redraw at the next Tick; a name that matches no tab
            // does nothing.
            foreach (TabId id in Enum.GetValues(typeof(TabId))) if (id.ToString() == name) { currentTab = id; listSignature = ""; dirty = true; }
        }
        /// <summary>Tabs that carry rows right now, by name.</summary>
        internal IEnumerable<string> LiveTabs {
            // Active tabs only, in enum order.
            get { foreach (TabId id in Enum.GetValues(typeof(TabId))) if (tabs[(int)id] && tabs[(int)id].activeSelf) yield return id.ToString(); }
        }
        /// <summary>The printed name of a row, without markup.</summary>
        internal string RowLabel(string id) {
            foreach (KeyValuePair<TabId, List<Entry>> t in lists) {
                Entry e = t.Value.FirstOrDefault(x => x.Id == id);
                if (e != null) return Tags.Replace(e.Label ?? "", "");
            }
            return null;
        }

        /// <summary>What the row actually draws, with markup off.</summary>
        internal string RowDrawn(string id) { var r = RowFor(id); return r == null ? null : r.Drawn; }

        internal string RowValue(string id) {
            foreach (KeyValuePair<TabId, List<Entry>> t in lists) {
                Entry e = t.Value.FirstOrDefault(x => x.Id == id);
                if (e != null) return e.Value;
            }
            return null;
        }
        /// <summary>Whether any list carries a row with this id.</summary>
        internal bool RowExists(string id) {
            return lists.Values.Any(l => l.Any(e => e.Id == id));
        }
        /// <summary>Whether the visible list draws a row with this id.</summary>
        internal bool RowShownInView(string id) {
            return rows.Any(r => r.Root && r.Root.gameObject.activeSelf && r.IdForTest == id);
        }
        /// <summary>Every row id on every tab.</summary>
        internal IEnumerable<string> AllRowIds { get { return lists.Values.SelectMany(l => l.Select(e => e.Id)); } }
        /// <summary>A tile's own number.</summary>
        internal string TileValue(string group, int index) {
            // Any group name other than "vitals" or "defences" reads the resistance tiles.
            List<Tile> ts = group == "vitals" ? vitals : group == "defences" ? defences : resists;
            return index < ts.Count ? ts[index].ValueForTest : null;
        }
        internal bool TileLive(string group, int index) {
            List<Tile> ts = group == "vitals" ? vitals : group == "defences" ? defences : resists;
            return index < ts.Count && ts[index].Live;
        }
        /// <summary>Forces the next Tick to rebuild rows and tiles.</summary>
        internal void ForceRefresh(Player p) { dirty = true; Tick(p); }
        /// <summary>Opens a term's wiki entry the way a click does; null/unknown is a no-op.</summary>
        internal void OpenWikiForTest(string key) { OpenWiki(key); }
        /// <summary>A row's meaning with its breakdown.</summary>
        internal string RowTip(string id) {
            foreach (KeyValuePair<TabId, List<Entry>> t in lists) {
                Entry e = t.Value.FirstOrDefault(x => x.Id == id);
                // With an Explain, its breakdown follows the meaning; otherwise Compose builds the
                // full tooltip.
                if (e != null) return e.Explain != null ? e.Meaning + "\n\n" + e.Explain() : Compose(e.Meaning, e.Sources, e.Row);
            }
            return null;
        }
        /// <summary>The number's own hover, which carries the breakdown.</summary>
        internal string ValueTip(string id) {
            foreach (KeyValuePair<TabId, List<Entry>> t in lists) {
                Entry e = t.Value.FirstOrDefault(x => x.Id == id);
                // The value hover's text as it would be built on hover.
                if (e != null) return e.Explain != null ? e.Explain() : Compose("", e.Sources, e.Row);
            }
            return null;
        }
        /// <summary>A tile's own hover text.</summary>
        internal string TileTip(string group, int index) {
            List<Tile> ts = group == "vitals" ? vitals : group == "defences" ? defences : resists;
            // The tile's hover text function, run now; null without one.
            return index < ts.Count ? ts[index].Hover.Text?.Invoke() : null;
        }
        /// <summary>Every row id of the open tab.</summary>
        internal IEnumerable<string> RowIdsOfTab { get { return lists[currentTab].Select(e => e.Id); } }
        /// <summary>The pooled view that currently shows a row, by its row id.</summary>
        private RowView RowFor(string id) {
            // Only an active view showing that id counts.
            return rows.FirstOrDefault(r => r.Root && r.Root.gameObject.activeSelf && r.IdForTest == id);
        }
        /// <summary>The hover zone over a row's name.</summary>
        internal GameObject RowLabelObject(string id) { return RowFor(id)?.LabelHover; }
        /// <summary>The row's own object.</summary>
        internal GameObject RowLineObject(string id) { return RowFor(id)?.Line; }
        internal bool RowLineHasTip(string id) { return RowFor(id)?.LineHasTip ?? false; }
        /// <summary>The hover zone over a row's number.</summary>
        internal GameObject RowObject(string id) { return RowFor(id)?.Hover; }
        /// <summary>A tile by group ("vitals", "defences" or resistances) and index.</summary>
        internal GameObject TileObject(string group, int index) {
            List<Tile> ts = group == "vitals" ? vitals : group == "defences" ? defences : resists;
            return index < ts.Count ? ts[index].Root.gameObject : null;
        }
        /// <summary>The attribute chip at index (0..2).</summary>
        internal GameObject AttrObject(int index) { return attrs[index].RootObject; }
        /// <summary>Where the list is scrolled to.</summary>
        internal float ScrollY { get { return content ? content.anchoredPosition.y : 0f; } }
        /// <summary>Drives the scroll rect by a wheel tick.</summary>
        internal void ScrollForTest(float delta) {
            // A synthetic wheel event with only a vertical delta.
            PointerEventData e = new PointerEventData(UnityEngine.EventSystems.EventSystem.current) { scrollDelta = new Vector2(0f, delta) };
            // Passed straight to the ScrollRect, as a real wheel event would be.
            scroll.OnScroll(e);
        }
    }
}
