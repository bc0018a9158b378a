/*
 * Builds the character page as its own tree of Unity UI objects and keeps it up to date: a header
 * with name, level and three attribute chips, three strips of stat tiles, and a tabbed, scrolling
 * list of rows. The owner calls Fit to place and size it, Show to switch it on and off, and Tick
 * every frame. Tick refreshes when something marks the page dirty, when the weapon in hand
 * changes, or every quarter second. A refresh rereads the tiles and rebuilds the fixed rows. It
 * regenerates the stat-driven rows only when the stat set or its version changes, then hides empty
 * tabs and redraws the open list with pooled row views. Hover text is built on demand by Compose
 * or a Reading's Explain, both fed by Tally, which sums each source's flat, increased and more
 * parts. Clicking a term opens the wiki on the root canvas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // The character page's own window: not the vanilla panel and not the skin, so it can never fall
    // half over one, and it is easy to resize.
    //
    // Everything in it is hovered and clicked, and clicking a term opens the wiki beside it.
    internal sealed class CharacterSheet
    {
        /// <summary>
        /// The inventory screen the page lives in. Its craft panel, player grid and tab buttons
        /// supply the visuals that are cloned or copied, and the canvas above it is where the wiki
        /// opens.
        /// </summary>
        private readonly InventoryGui gui;
        private readonly RectTransform root;
        private readonly TMP_FontAsset font;
        /// <summary>
        /// Null when the borrowed slot carries no tooltip; AddTip then leaves each new UITooltip
        /// with the prefab it already has.
        /// </summary>
        private readonly GameObject tooltipPrefab;
        public RectTransform Root => root;

        /// <summary>
        /// The size last accepted by Fit. Tick does nothing while its width is below 1, so nothing
        /// is computed before the first Fit.
        /// </summary>
        private Vector2 size;
        private bool shown;
        /// <summary>
        /// Starts true so the first Tick after construction refreshes at once instead of waiting
        /// for nextRefresh.
        /// </summary>
        private bool dirty = true;
        /// <summary>
        /// Unscaled time before which a clean Tick skips the refresh, so pausing the game does not
        /// stop the quarter-second updates.
        /// </summary>
        private float nextRefresh;
        /// <summary>
        /// Compared by reference in Tick, so drawing or swapping a weapon refreshes the page on
        /// that frame rather than up to 0.25 s later.
        /// </summary>
        private ItemDrop.ItemData lastWeapon;

        private RectTransform header, headerLine;
        private TMP_Text nameText, levelText;
        /// <summary>
        /// Slot 0 shows strength or ferocity, slot 1 dexterity or prescience, slot 2 intelligence
        /// or augury, as FillHeader chooses each refresh.
        /// </summary>
        private readonly AttrChip[] attrs = new AttrChip[3];

        private RectTransform vitalsRow, defencesRow, resistRow;
        /// <summary>
        /// Tiles are created on demand by index and kept. A tile whose Live is false is hidden by
        /// Lay, not destroyed.
        /// </summary>
        private readonly List<Tile> vitals = new List<Tile>(), defences = new List<Tile>(), resists = new List<Tile>();

        // --- the lists ---
        private RectTransform tabsRow, tabBorder, listBox, viewport, content;
        private Scrollbar scrollbar;
        private ScrollRect scroll;
        private readonly GameObject[] tabs = new GameObject[4];
        /// <summary>
        /// The tab the user chose. SyncTabs moves it to the first tab with rows when it empties.
        /// </summary>
        private TabId currentTab = TabId.Damage;
        /// <summary>
        /// The tab last drawn by ApplyList. Starting it on Other, unlike currentTab, makes the
        /// first draw count as a tab change and scroll to the top.
        /// </summary>
        private TabId shownTab = TabId.Other;
        /// <summary>
        /// The ids of the last drawn list joined with '|'. Setting it to "" forces ApplyList to
        /// place every row again, which Layout, tab clicks and SelectTab rely on.
        /// </summary>
        private string listSignature = "";

        /// <summary>
        /// Rebuilt from scratch on every refresh: fixed rows are added first, then the cached
        /// generated rows are appended after them.
        /// </summary>
        private readonly Dictionary<TabId, List<Entry>> lists = new Dictionary<TabId, List<Entry>>();
        /// <summary>
        /// Row views only ever grow in number; ApplyList hides the ones past the end of the current
        /// list.
        /// </summary>
        private readonly List<RowView> rows = new List<RowView>();

        /// <summary>
        /// The stat set the generated rows were built from; together with autoVersion it decides
        /// whether RebuildAuto must run again. autoVersion starts at -1 so the first refresh always
        /// builds.
        /// </summary>
        private StatSet autoSet;
        private int autoVersion = -1;
        /// <summary>
        /// Generated rows per tab, kept between refreshes until the stat set or its version
        /// changes.
        /// </summary>
        private readonly Dictionary<TabId, List<Entry>> autoRows = new Dictionary<TabId, List<Entry>>();
        /// <summary>
        /// The generated lines whose values are recomputed on every refresh, even while their rows
        /// are reused from autoRows.
        /// </summary>
        private readonly List<AttrLine> attributes = new List<AttrLine>();

        /// <summary>
        /// The dim colour for lines whose conditions do not hold and for zero values.
        /// </summary>
        private const string Waits = "#8C8270";

        // Every row, and its meaning: the phrase before the value, the line pointed at, and the word the
        // wiki opens for.
        private sealed class Entry
        {
            /// <summary>
            /// Id must be unique within a tab, because ApplyList's signature and RowView's fast
            /// path both compare it. Ids starting "h:" are headers and "auto:" are generated rows.
            /// Topic is the label without tags, used as the tooltip heading and the sort key.
            /// </summary>
            public string Id, Label, Value, Topic;
            public string Meaning;                       // the word the wiki opens for and the line's topic
            public string Term;
            public string Group;                         // the headed section it sits under
            /// <summary>
            /// A section heading: it has no value, no hovers and a taller row.
            /// </summary>
            public bool Header;
            public (Stat stat, Subjects doing)[] Sources;   // what its value is added up from
            /// <summary>
            /// Set only on generated rows that stand for a single rule; Compose then breaks down
            /// that rule alone instead of Sources.
            /// </summary>
            public Mod? Row;                                // a row read from its own rule
            public AttrLine Live;                           // one of the attribute lines, which knows what it is counting
            /// <summary>
            /// When set, it replaces Compose as the value's tooltip. RefreshAttributes points it
            /// either at a hand reading or at OwnSources.
            /// </summary>
            public Func<string> Explain;
            /// <summary>
            /// Position in insertion order from nextOrder, which EntryOrder uses to keep fixed rows
            /// in the order they were added.
            /// </summary>
            public int Order;
        }

        // What each source gives, summed once and kept so it can be sliced however the page wants to show it.
        internal sealed class Tally
        {
            /// <summary>
            /// Keys in first-seen order. Block walks this list, so sources keep the order they were
            /// added within a group. A key is a source kind plus the item it came from, null when
            /// no single item is named.
            /// </summary>
            private readonly List<(StatSource, ItemDrop.ItemData)> order = new List<(StatSource, ItemDrop.ItemData)>();
            private readonly Dictionary<(StatSource, ItemDrop.ItemData), SourcePart> parts = new Dictionary<(StatSource, ItemDrop.ItemData), SourcePart>();

            /// <summary>
            /// A new key starts at More 1, the neutral multiplier, and enters order right away. The
            /// part itself is only stored in parts by the caller's write-back.
            /// </summary>
            private SourcePart Get((StatSource, ItemDrop.ItemData) k)
            {
                if (!parts.TryGetValue(k, out SourcePart p)) { p = new SourcePart { More = 1f }; order.Add(k); }
                return p;
            }

            /// <summary>
            /// Form picks the bucket for v: More compounds as 1 + v floored at 0, Flat and Inc add,
            /// and every other form adds to Native. More values of 0.2 and -0.5 give 1.2 × 0.5 =
            /// 0.6, and a More of -1.5 makes the factor 0.
            /// </summary>
            public void Add(StatSource g, ItemDrop.ItemData item, Form f, float v)
            {
                (StatSource, ItemDrop.ItemData) k = (g, item);
                SourcePart p = Get(k);
                if (f == Form.More) { p.More *= Mathf.Max(0f, 1f + v); }
                else if (f == Form.Flat) { p.Flat += v; }
                else if (f == Form.Inc) { p.Inc += v; }
                else { p.Native += v; }
                // The changed part is stored back under its key; a key added by Get only reaches
                // parts here.
                parts[k] = p;
            }

            /// <summary>
            /// Folds another tally in, moving each source's values to the bucket that prints in the
            /// right format. A native value goes to Native when pct is true, else to Flat; a flat
            /// value goes to Native when points is true, else to Flat. Compose and OwnSources print
            /// with Lines(true, false), so Native reads as a per cent and Flat as a plain number;
            /// with pct false and points true the two swap places. Inc adds and More multiplies
            /// unchanged.
            /// </summary>
            public void Merge(Tally one, bool pct, bool points)
            {
                foreach ((StatSource, ItemDrop.ItemData) k in one.order)
                {
                    SourcePart q = one.parts[k];
                    SourcePart p = Get(k);
                    p.Native += (pct ? q.Native : 0f) + (points ? q.Flat : 0f);
                    p.Flat += (points ? 0f : q.Flat) + (pct ? 0f : q.Native);
                    p.Inc += q.Inc;
                    p.More *= q.More;
                    parts[k] = p;
                }
            }

            /// <summary>
            /// Native and Flat both count toward the flat total; Inc adds up and More multiplies
            /// across every source, so two sources at ×1.2 and ×0.5 give 0.6. An empty tally gives
            /// 0, 0 and 1.
            /// </summary>
            public void Sum(out float flat, out float inc, out float more)
            {
                flat = 0f; inc = 0f; more = 1f;
                foreach (SourcePart p in parts.Values) { flat += p.Native + p.Flat; inc += p.Inc; more *= p.More; }
            }

            /// <summary>
            /// Items are matched by reference, so two equal-looking items are still separate
            /// sources.
            /// </summary>
            public bool Has(ItemDrop.ItemData item) => order.Any(k => ReferenceEquals(k.Item2, item));

            // `split` puts what is added to the base apart from what increases and multiplies it
            public string Lines(bool pctNative, bool pctFlat, bool split = false)
            {
                // With split false every part of each source prints on one line. With split true,
                // two headed blocks print: added parts first, then increased and more. Each block
                // is left out when empty, so an empty tally gives "".
                string Head(string h) => "<color=#9A9080>" + h + "</color>\n";
                if (!split) { return Block(pctNative, pctFlat, 0); }
                string flat = Block(pctNative, pctFlat, 1), more = Block(pctNative, pctFlat, 2);
                StringBuilder sb = new StringBuilder();
                if (flat.Length > 0) { sb.Append(Head(L.Id("charsheet.loadout.added", "Added to the base"))).Append(flat); }
                if (more.Length > 0) { if (sb.Length > 0) { sb.Append("\n"); } sb.Append(Head(L.Id("charsheet.loadout.increases", "Increased and more"))).Append(more); }
                return sb.ToString();
            }

            // part 0 shows everything, part 1 the added parts, part 2 the increased and more
            private string Block(bool pctNative, bool pctFlat, int part)
            {
                // Sources print in the fixed order of GroupNames. Within a group the entry without
                // an item comes before the per-item ones. A source whose parts are all near zero
                // prints nothing.
                StringBuilder sb = new StringBuilder();
                (StatSource group, string key, string fallback)[] groups = GroupNames;
                foreach ((StatSource group, string key, string fallback) in groups)
                {
                    foreach ((StatSource, ItemDrop.ItemData) k in order.Where(x => x.Item1 == group).OrderBy(x => x.Item2 != null ? 1 : 0))
                    {
                        string amount = Amount(parts[k], pctNative, pctFlat, part);
                        if (amount.Length == 0) { continue; }
                        if (sb.Length > 0) { sb.Append('\n'); }
                        // Gear rows are named after the item itself; every other row uses the
                        // group's localized name.
                        string label = k.Item2 != null ? Localization.instance.Localize(k.Item2.m_shared.m_name) : L.Id("charsheet.source." + key, fallback);
                        sb.Append(TipRow(label, amount));
                    }
                }
                return sb.ToString();
            }
        }

        // the same sums the chance is built from, so the loadout readings and the chance above cannot
        // come apart
        internal static float CritChanceForTest(Player p, Subject[] overs, out float recomposed)
        {
            // Both results stay at -1 when no weapon is in hand. Otherwise the return is the
            // clamped chance combat reports, and recomposed rebuilds it from the same source sums
            // the tooltip prints.
            recomposed = -1f;
            Hand h = Hand.Of(p, Progress.Current?.Stats);
            if (h == null) { return -1f; }
            SplitChips(overs, out _, out Subjects target, out _, out bool _);
            float shown = Mathf.Clamp01(CriticalHits.Weapon(h.Profile, h.S, target, false, null, h.Action));
            float basis, own, localFlat, localBasis;
            CritChanceSources(h, false, h.Action, target, out basis, out own, out localFlat, out localBasis).Sum(out float flat, out float inc, out float more);
            recomposed = CriticalHits.ChanceFromBase(basis, flat, inc, more, CriticalHits.Ceiling);
            return shown;
        }

        /// <summary>
        /// The tooltip prefab must be fetched before Build, because the attribute chips made there
        /// already call AddTip with it.
        /// </summary>
        public CharacterSheet(InventoryGui gui, RectTransform parent, TMP_FontAsset font)
        {
            this.gui = gui;
            this.font = font;
            root = Rect("Character stats", parent);
            tooltipPrefab = TooltipPrefab();
            Build();
        }

        /// <summary>
        /// Returns null when the inventory, its grid or the grid's slot prefab is missing, or when
        /// the slot carries no tooltip.
        /// </summary>
        private GameObject TooltipPrefab()
        {
            // borrowed from the game's own slots, so it looks like every other tooltip
            GameObject slot = gui && gui.m_playerGrid ? gui.m_playerGrid.m_elementPrefab : null;
            UITooltip t = slot ? slot.GetComponentInChildren<UITooltip>(true) : null;
            return t ? t.m_tooltipPrefab : null;
        }

        /// <summary>
        /// Showing marks the page dirty, so the next Tick redraws it at once with current values.
        /// </summary>
        public void Show(bool on)
        {
            if (root) { root.gameObject.SetActive(on); }
            shown = on;
            if (on) { dirty = true; }
        }

        public bool Shown => shown;

        /// <summary>
        /// Hides the wiki only when its window hangs directly under this page's root canvas, so a
        /// wiki opened elsewhere stays open.
        /// </summary>
        public void Closed()
        {
            if (WikiWindow.IsOpen && WikiWindow.Instance != null && RootCanvas &&
                WikiWindow.Instance.transform.parent == RootCanvas.transform)
            {
                WikiWindow.Hide();
            }
        }

        /// <summary>
        /// Hides any wiki this page opened before the whole object tree goes.
        /// </summary>
        public void Dispose()
        {
            Closed();
            if (root) { UnityEngine.Object.Destroy(root.gameObject); }
        }

        // the wiki opens onto the whole HUD canvas rather than being squeezed inside this window
        private Canvas RootCanvas => gui ? gui.GetComponentInParent<Canvas>() : null;

        /// <summary>
        /// The position always follows. A size change whose squared length is under 1 is ignored,
        /// so going from 500×600 to 500.5×600 (0.25) neither relayouts nor forces a refresh.
        /// </summary>
        public void Fit(Vector2 pos, Vector2 newSize)
        {
            if (!root) { return; }
            root.anchoredPosition = pos;
            if ((newSize - size).sqrMagnitude < 1f) { return; }
            size = newSize;
            root.sizeDelta = newSize;
            Layout();
            dirty = true;
        }

        /// <summary>
        /// Runs every frame while shown and sized. A refresh happens when something marked the page
        /// dirty, the weapon in hand changed, or 0.25 s passed since the last one, so live values
        /// such as current health tick four times a second.
        /// </summary>
        public void Tick(Player p)
        {
            if (!shown || !p || size.x < 1f) { return; }
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            if (!ReferenceEquals(weapon, lastWeapon)) { lastWeapon = weapon; dirty = true; }
            if (!dirty && Time.unscaledTime < nextRefresh) { return; }
            // Cleared before Refresh runs, so a refresh that throws is logged and tried again a
            // quarter second later rather than on every frame.
            dirty = false;
            nextRefresh = Time.unscaledTime + 0.25f;
            try { Refresh(p); }
            catch (Exception e) { Plugin.Log?.LogWarning("[CharacterSheet] " + e); }
        }

        // built once, laid out again on resize
        private static RectTransform Rect(string name, Transform parent)
        {
            // Pivot and both anchors sit at the top left, so Place's positive y moves down from
            // the parent's top edge. The layer is copied so the new object draws on its parent's
            // layer.
            RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            r.SetParent(parent, false);
            r.gameObject.layer = parent.gameObject.layer;
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0, 1);
            return r;
        }

        // Every piece of text the page shows draws its font and colours from the game's own panels.
        private TMP_Text Text(Transform parent, float size, PassiveTree.Gems.GemBoardLook.Text kind,
                              TextAlignmentOptions align = TextAlignmentOptions.Left)
        {
            // Font and style come from GemBoardLook for the kind asked for; the size, alignment
            // and flags below are set after them, so the caller's size always wins. Raycasts are
            // off so clicks reach the hit zones behind the text, and long text ends in an ellipsis
            // instead of wrapping.
            TextMeshProUGUI t = UiKit.TextOn(Rect("Text", parent).gameObject,
                PassiveTree.Gems.GemBoardLook.FontOf(gui, kind, font));
            PassiveTree.Gems.GemBoardLook.Style(t, gui, kind);
            t.fontSize = size;
            t.alignment = align;
            t.richText = true;
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        // position and size in ONE call
        private static void Place(RectTransform r, float x, float y, float w, float h)
        {
            // y is measured downward, so it is negated for Unity's upward anchored position.
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
        }
        /// <summary>
        /// The cast needs the component to sit on a RectTransform, which holds for everything made
        /// through Rect.
        /// </summary>
        private static void Place(Component c, float x, float y, float w, float h)
            => Place((RectTransform)c.transform, x, y, w, h);

        private Image Sunken(Transform parent, string name)
        {
            RectTransform r = Rect(name, parent);
            Image im = PassiveTree.Gems.GemBoardLook.Sunken(gui, r);
            // The frame takes raycasts so the tile it backs can be hovered anywhere on its face.
            im.raycastTarget = true;
            return im;
        }

        private UITooltip AddTip(GameObject go)
        {
            UITooltip t = go.AddComponent<UITooltip>();
            // When no game prefab was found, the component keeps the prefab it comes with.
            if (tooltipPrefab) { t.m_tooltipPrefab = tooltipPrefab; }
            return t;
        }

        // --- the fixed top --------------------------------------------------------------------

        private void Build()
        {
            // Everything is created once here at zero size. Layout gives the pieces their
            // positions and sizes later, on every Fit that changes the size.
            header = Rect("Header", root);
            nameText = Text(header, 26, PassiveTree.Gems.GemBoardLook.Text.Name, TextAlignmentOptions.Left);
            levelText = Text(header, 14, PassiveTree.Gems.GemBoardLook.Text.Accent, TextAlignmentOptions.Left);
            for (int i = 0; i < attrs.Length; i++) { attrs[i] = new AttrChip(this, header, i); }
            headerLine = Rect("Header line", root);
            // The game's separator is looked up once and copied under the header and under the
            // tabs.
            Image line = PassiveTree.Gems.GemBoardLook.FindImage(gui.m_crafting, "panel_separator");
            PassiveTree.Gems.GemBoardLook.Copy(line, headerLine, new Color(0.15f, 0.12f, 0.07f, 1f));

            vitalsRow = Rect("Vitals", root);
            defencesRow = Rect("Defences", root);
            resistRow = Rect("Resistances", root);
            tabsRow = Rect("Tabs", root);
            // Tab objects are stored at the index of their TabId, which LayoutTabs, SyncTabs and
            // the test seams all rely on.
            foreach ((TabId id, string label) in new[] {
                (TabId.Damage, L.Id("charsheet.tab.damage", "Damage")),
                (TabId.Defence, L.Id("charsheet.tab.defence", "Defence")),
                (TabId.Minions, L.Id("charsheet.tab.minions", "Minions & Constructs")),
                (TabId.Other, L.Id("charsheet.tab.other", "Other"))})
            {
                // A fresh copy for the closure, so each button selects its own tab.
                TabId captured = id;
                // A click also clears the signature, so the new tab's list is placed from the top
                // on the very next Tick.
                tabs[(int)id] = MakeTab(tabsRow, label, () => { currentTab = captured; dirty = true; listSignature = ""; });
            }
            tabBorder = Rect("Tab border", root);
            PassiveTree.Gems.GemBoardLook.Copy(line, tabBorder, new Color(0.15f, 0.12f, 0.07f, 1f));

            listBox = Rect("List", root);
            PassiveTree.Gems.GemBoardLook.Sunken(gui, listBox).raycastTarget = true;
            scrollbar = PassiveTree.Gems.GemBoardLook.ScrollbarFor(gui, listBox);
            viewport = Rect("Viewport", listBox);
            // The mask clips rows that scroll out of view. The almost transparent Image gives the
            // viewport a raycast surface, so the wheel and drags over empty space still reach the
            // ScrollRect.
            viewport.gameObject.AddComponent<RectMask2D>();
            viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.005f);
            content = Rect("Content", viewport);
            scroll = listBox.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.verticalScrollbar = scrollbar;
            UiKit.Wheel(scroll, 110f);
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // The scrollbar is pinned to the right edge, 10 wide and 8 shorter than the list.
            // Layout keeps the viewport 16 clear of that edge to leave room for it.
            if (scrollbar)
            {
                RectTransform sb = (RectTransform)scrollbar.transform;
                sb.anchorMin = new Vector2(1, 0); sb.anchorMax = new Vector2(1, 1);
                sb.pivot = new Vector2(1, 0.5f); sb.anchoredPosition = new Vector2(-2, 0);
                sb.sizeDelta = new Vector2(10, -8);
            }
        }

        // A tab is a clone of the game's own tab button, with its gamepad hint switched off.
        private GameObject MakeTab(Transform parent, string title, Action onClick)
        {
            // The craft tab is cloned when the inventory has one, else the craft button. The click
            // listener goes on the clone's own button through NativeVisual.
            Button src = gui.m_tabCraft ? gui.m_tabCraft : gui.m_craftButton;
            PassiveTree.Gear.NativeVisual slot = new PassiveTree.Gear.NativeVisual((RectTransform)src.transform, parent);
            RectTransform t = slot.Root;
            t.name = "Tab " + title;
            t.pivot = t.anchorMin = t.anchorMax = new Vector2(0, 1);
            t.localScale = Vector3.one;
            t.gameObject.SetActive(true);
            Transform hint = t.Find("gamepad_hint");
            if (hint) { hint.gameObject.SetActive(false); }
            slot.Button(src).onClick.AddListener(() => onClick());
            // Every text in the clone gets the title and shrinks between 8 and 15 points to fit,
            // so long titles stay on one line.
            foreach (TMP_Text tx in t.GetComponentsInChildren<TMP_Text>(true))
            {
                tx.text = title;
                tx.enabled = true;
                tx.enableAutoSizing = true;
                tx.fontSizeMin = 8; tx.fontSizeMax = 15;
                tx.textWrappingMode = TextWrappingModes.NoWrap;
            }
            // The clone's "Selected" child is switched off; TabMarks.Mark shows the open tab by
            // colour instead.
            TabMarks.Prepare(t);
            return t.gameObject;
        }

        /// <summary>
        /// Stacks the fixed parts from the top, never smaller than 360×420. For a height of 700:
        /// header at 6, line at 66, vitals at 72, defences at 136, resistances at 216, tabs at 276,
        /// border at 308. The list starts at 312 with 700 − 312 − 22 = 366 of height, never less
        /// than 80.
        /// </summary>
        private void Layout()
        {
            float w = Mathf.Max(360, size.x), h = Mathf.Max(420, size.y);
            float pad = 22;
            float y = 6;

            Place(header, 0, y, w, 60);
            Place(nameText, pad, 0, w * 0.55f, 34);
            Place(levelText, pad, 32, w * 0.55f, 22);
            // Three chips share the right 45% of the width less the padding, each at most 86. At
            // width 500 that is (225 − 22) / 3 ≈ 67.7 per chip, right-aligned against the padding.
            float chip = Mathf.Min(86, (w * 0.45f - pad) / 3f);
            for (int i = 0; i < attrs.Length; i++) { attrs[i].Place(w - pad - (attrs.Length - i) * chip, 2, chip, 54); }
            y += 60;

            Place(headerLine, pad, y, w - 2 * pad, 2);
            y += 6;
            float tile = 58, status = 74, res = 52, gap = 6;
            Place(vitalsRow, pad, y, w - 2 * pad, tile);
            y += tile + gap;
            Place(defencesRow, pad, y, w - 2 * pad, status);
            y += status + gap;
            Place(resistRow, pad, y, w - 2 * pad, res);
            y += res + 8;

            Place(tabsRow, pad, y, w - 2 * pad, 32);
            y += 32;
            Place(tabBorder, pad, y, w - 2 * pad, 2);
            y += 4;
            float listH = Mathf.Max(80, h - y - 22);
            Place(listBox, pad, y, w - 2 * pad, listH);
            // The viewport fills the list less 4 on each side and 16 on the right for the
            // scrollbar; the content stretches across it and grows downward from the top.
            viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one;
            viewport.pivot = new Vector2(0, 1); viewport.offsetMin = new Vector2(4, 4);
            viewport.offsetMax = new Vector2(-16, -4);
            content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1);
            content.offsetMin = content.offsetMax = Vector2.zero;

            LayoutTiles();
            LayoutTabs();
            // The rows were placed at the old width, so the next ApplyList must place them again.
            listSignature = "";
        }

        // Three even strips.
        private void LayoutTiles()
        {
            // Each strip's width and height come from the sizeDelta Layout gave it. Refresh calls
            // this after filling the tiles, because their Live flags and second lines may have
            // changed.
            float W(RectTransform r) => r.sizeDelta.x;
            Lay(vitals, W(vitalsRow), vitalsRow.sizeDelta.y);
            Lay(defences, W(defencesRow), defencesRow.sizeDelta.y);
            Lay(resists, W(resistRow), resistRow.sizeDelta.y);
        }

        /// <summary>
        /// Live tiles share the width evenly with 6 between them, and hidden tiles take no room:
        /// four live tiles in 456 get (456 − 18) / 4 = 109.5 each. With no live tile nothing is
        /// moved.
        /// </summary>
        private static void Lay(List<Tile> tiles, float w, float h)
        {
            int live = 0;
            foreach (Tile t in tiles) { if (t.Live) { live++; } }
            if (live == 0) { return; }
            float gap = 6, each = (w - gap * (live - 1)) / live;
            float x = 0;
            foreach (Tile t in tiles)
            {
                if (!t.Live) { t.Root.gameObject.SetActive(false); continue; }
                t.Root.gameObject.SetActive(true);
                t.Place(x, 0, each, h);
                x += each + gap;
            }
        }

        /// <summary>
        /// Visible tabs are placed from the left and hidden ones take no room. In a 456-wide strip
        /// three tabs get (456 − 8) / 3 ≈ 149.3 each, while two would get 226 and are held at 155.
        /// </summary>
        private void LayoutTabs()
        {
            int live = 0;
            foreach (TabId id in Enum.GetValues(typeof(TabId)))
            {
                if (tabs[(int)id] && tabs[(int)id].activeSelf) { live++; }
            }
            float x = 0, gap = 4, w = tabsRow ? tabsRow.sizeDelta.x : 500;
            // the visible tabs share the strip, none wider than 155
            float tabW = Mathf.Min(155, (w - gap * Mathf.Max(0, live - 1)) / Mathf.Max(1, live));
            foreach (TabId id in Enum.GetValues(typeof(TabId)))
            {
                GameObject t = tabs[(int)id];
                if (!t || !t.activeSelf) { continue; }
                RectTransform rt = (RectTransform)t.transform;
                rt.anchoredPosition = new Vector2(x, 0);
                rt.sizeDelta = new Vector2(tabW, 32);
                x += tabW + gap;
            }
        }

        // --- the numbers ----------------------------------------------------------------------

        private void Refresh(Player p)
        {
            // Nothing is drawn without the tree's stats. Tiles are filled first and laid out
            // again; then the four lists are rebuilt, tabs synced and the open list drawn.
            Progress progress = Progress.Current;
            StatSet s = progress?.Stats;
            if (s == null) { return; }

            FillHeader(p, progress, s);
            FillVitals(p, s);
            FillDefences(p, s);
            FillResists(p, s);
            LayoutTiles();

            // The order counter restarts each refresh. Generated rows built in an earlier refresh
            // keep their old numbers, but EntryOrder never compares them with fixed rows.
            nextOrder = 0;
            lists[TabId.Damage] = new List<Entry>();
            lists[TabId.Defence] = new List<Entry>();
            lists[TabId.Minions] = new List<Entry>();
            lists[TabId.Other] = new List<Entry>();
            // the generated rows are only rebuilt when the stats themselves change
            if (!ReferenceEquals(s, autoSet) || s.Version != autoVersion)
            {
                autoSet = s; autoVersion = s.Version;
                RebuildAuto(s);
            }
            // Must follow RebuildAuto, which fills the attribute lines updated here. The hand is
            // read fresh each refresh, so its cached blows never outlive one.
            RefreshAttributes(s, Hand.Of(p, s));
            FillDefenceRows(p, s);
            FillUtilityRows(p, s);
            // Generated rows go after each tab's fixed rows, already sorted by RebuildAuto.
            foreach (KeyValuePair<TabId, List<Entry>> a in autoRows)
            {
                lists[a.Key].AddRange(a.Value);
            }
            // SyncTabs may switch currentTab, so it must run before ApplyList picks the list to
            // draw.
            SyncTabs();
            ApplyList();
        }

        private void FillHeader(Player p, Progress progress, StatSet s)
        {
            Sync(nameText, p.GetPlayerName());
            TreePaths.Def path = TreePaths.Chosen;
            Subclasses.Def sub = Subclasses.Active;
            // The level line adds the subclass name when one is active, otherwise the chosen
            // path's name, after a middle dot.
            string level = string.Format(CultureInfo.InvariantCulture, L.Id("charsheet.level", "Level {0}"), progress.Level);
            if (sub != null) { level += "  ·  " + sub.Shown; }
            else if (path != null) { level += "  ·  " + path.Shown; }
            Sync(levelText, level);

            // a renounced attribute shows the one that replaces it
            if (s.Has(Stat.RenounceStrength))
            { Attr(attrs[0], Stat.AttrFerocity, "ferocity", "stat:strength", L.Id("charsheet.attr.ferocity", "Ferocity"), p, s); }
            else
            { Attr(attrs[0], Stat.AttrStrength, "might", "stat:strength", L.Id("charsheet.attr.strength", "Strength"), p, s); }
            if (s.Has(Stat.RenounceDexterity))
            { Attr(attrs[1], Stat.AttrPrescience, "prescience", "stat:dexterity", L.Id("charsheet.attr.prescience", "Prescience"), p, s); }
            else
            { Attr(attrs[1], Stat.AttrDexterity, "finesse", "stat:dexterity", L.Id("charsheet.attr.dexterity", "Dexterity"), p, s); }
            if (s.Has(Stat.RenounceIntelligence))
            { Attr(attrs[2], Stat.AttrAugury, "augury", "stat:intelligence", L.Id("charsheet.attr.augury", "Augury"), p, s); }
            else
            { Attr(attrs[2], Stat.AttrIntelligence, "spirit", "stat:intelligence", L.Id("charsheet.attr.intelligence", "Intelligence"), p, s); }
        }

        private void Attr(AttrChip chip, Stat stat, string term, string icon, string name, Player p, StatSet s)
        {
            // The value is the stat's total rounded to a whole number with the invariant culture.
            chip.SetIcon(AttrLook.SheetIcon(stat));
            float total = s.Get(stat);
            chip.Set(total.ToString("0", CultureInfo.InvariantCulture), name, term);
        }

        // Life, shield, stamina, eitr, movement, read off the character so they change the instant gear does.
        private void FillVitals(Player p, StatSet s)
        {
            // Tiles are fetched by fixed index and created when missing: 0 health, 1 rune shield,
            // 2 stamina, 3 eitr, 4 movement.
            Tile T(int i, string icon)
            {
                while (vitals.Count <= i) { vitals.Add(new Tile(this, vitalsRow, false)); }
                Tile t = vitals[i];
                t.SetIcon(icon);
                return t;
            }
            float health = p.GetMaxHealth(), stamina = p.GetMaxStamina(),
                  eitr = p.GetMaxEitr(), shield = EnergyShield.Max;
            Tile th = T(0, "stat:health");
            th.Live = true;
            th.Set(F0(p.GetHealth()) + " / " + F0(health),
                L.Id("charsheet.health", "Health"), "health-regen",
                L.Id("charsheet.tip.health", "The damage you can take before you fall."),
                    From(Stat.MaxHealthPct, Stat.MaxHealthFlat));

            Tile ts = T(1, "stat:rune-shield");
            // The shield and eitr tiles also show at zero once any rule mentions their per-cent
            // stat, so a build that invests in them sees the tile before it has a value.
            ts.Live = shield > 0 || s.Mentions(Stat.ShieldPct);
            ts.Set(F0(EnergyShield.Current) + " / " + F0(shield),
                L.Id("charsheet.shield", "Rune shield"), "shield",
                string.Format(L.Id("charsheet.tip.shield", "Maximum {0}, recharges {1} per second"),
                              F1(shield), F1(EnergyShield.RechargePerSecond(s, shield))),
                From(Stat.ShieldPct, Stat.ShieldFlat));

            Tile tst = T(2, "stat:stamina");
            tst.Live = stamina > 0;
            tst.Set(F0(p.GetStamina()) + " / " + F0(stamina),
                L.Id("charsheet.stamina", "Stamina"), "stamina",
                L.Id("charsheet.tip.stamina", "Spent on attacks, blocks, dodges and running."),
                    From(Stat.MaxStaminaPct, Stat.MaxStaminaFlat));

            Tile te = T(3, "stat:eitr");
            te.Live = eitr > 0 || s.Mentions(Stat.MaxEitrPct);
            te.Set(F0(p.GetEitr()) + " / " + F0(eitr),
                L.Id("charsheet.eitr", "Eitr"), "eitr",
                L.Id("charsheet.tip.eitr", "Spent on spells and magic weapons."),
                    From(Stat.MaxEitrPct, Stat.MaxEitrFlat));

            Tile tm = T(4, "stat:movement");
            tm.Live = true;
            // Run speed is the base times the character's factor, then passed through the status
            // effects' speed changes for the forward direction.
            float run = p.m_runSpeed * p.GetRunSpeedFactor();
            p.GetSEMan()?.ApplyStatusEffectSpeedMods(ref run, Vector3.forward);
            tm.Set(F1(run) + " " + L.Id("charsheet.unit.ms", "m/s"),
                L.Id("charsheet.movement", "Movement"), "movement-speed",
                string.Format(L.Id("charsheet.tip.movement", "Running speed with all of its bonuses and penalties. Base {0}."), F1(p.m_runSpeed)),
                    From(Stat.MoveSpeedPct));
        }

        /// <summary>
        /// Each stat is paired with no subjects, meaning its unscoped sums; for these Compose also
        /// adds the game's own values.
        /// </summary>
        private static (Stat, Subjects)[] From(params Stat[] stats) => stats.Select(x => (x, Subjects.None)).ToArray();

        // one number and its own per-cent signs
        private static string Amount(SourcePart p, bool pctNative, bool pctFlat, int part = 0)
        {
            // Parts under 0.0005 in size are left out, and negative signs use a true minus. With
            // Flat 12, Inc 0.15, More 1.2 and pctFlat false it reads "+12, +15%, ×1.2". Part 1
            // keeps only flat and native; part 2 keeps only increased and more.
            string S(float v, string body) => (v >= 0f ? "+" : "−") + body;
            List<string> bits = new List<string>(3);
            if (part != 2 && Mathf.Abs(p.Flat) > 0.0005f) { bits.Add(S(p.Flat, pctFlat ? P1(Mathf.Abs(p.Flat)) : F1(Mathf.Abs(p.Flat)))); }
            if (part != 2 && Mathf.Abs(p.Native) > 0.0005f) { bits.Add(S(p.Native, pctNative ? P1(Mathf.Abs(p.Native)) : F1(Mathf.Abs(p.Native)))); }
            if (part != 1 && Mathf.Abs(p.Inc) > 0.0005f) { bits.Add(S(p.Inc, P1(Mathf.Abs(p.Inc)))); }
            if (part != 1 && Mathf.Abs(p.More - 1f) > 0.0005f) { bits.Add("×" + F2(p.More)); }
            return string.Join(", ", bits);
        }

        // What a shown number is made of, followed by the bonuses that are waiting on a condition.
        internal static string Compose(string meaning, (Stat stat, Subjects doing)[] sources, Mod? row)
        {
            // A row with its own rule shows that rule's sources alone. Otherwise each source stat
            // is tallied separately and merged, so stats of different units can share one list.
            // Conditional bonuses not in force follow after a blank line, and the meaning, when
            // given, heads everything. Without stats only the meaning comes back.
            StatSet s = Progress.Current?.Stats;
            string nums = "";
            if (s != null)
            {
                if (row.HasValue)
                {
                    Tally t = new Tally();
                    s.SourceRows(row.Value, t.Add);
                    nums = t.Lines(StatText.FormatInfo(row.Value.Key).Item2, Attrs.Unit(row.Value.Key) != AttrUnit.Quantity, false);
                }
                else if (sources != null && sources.Length > 0)
                {
                    Tally t = new Tally();
                    foreach ((Stat stat, Subjects doing) in sources)
                    {
                        Tally one = new Tally();
                        s.SourceRows(stat, doing, one.Add);
                        // The game's base, food, gear and effect values apply to the stat as a
                        // whole, so they are added only to an unscoped lookup.
                        if (doing.Empty) { Outside(stat, one); }
                        t.Merge(one, StatText.FormatInfo(stat).Item2, Attrs.Unit(stat) != AttrUnit.Quantity);
                    }
                    nums = t.Lines(true, false);
                }
            }
            string waiting = s != null && sources != null ? Waiting(s, sources) : "";
            if (waiting.Length > 0) { nums = nums.Length > 0 ? nums + "\n\n" + waiting : waiting; }
            if (string.IsNullOrEmpty(meaning)) { return nums; }
            return nums.Length > 0 ? meaning + "\n\n" + nums : meaning;
        }

        // the conditional bonuses on these stats whose conditions do not hold now
        private static string Waiting(StatSet s, (Stat stat, Subjects doing)[] sources)
        {
            // Scans every rule of the set and keeps at most four lines. A rule counts when its
            // canonical stat matches a source and it has no subjects or doing fits them all. It is
            // left out when all its gates already hold, because it is then already in the numbers
            // above.
            List<string> lines = new List<string>();
            foreach (Mod m in s.Rules.ToList())
            {
                if (!m.AnyCond || m.Gates == null || lines.Count >= 4) { continue; }
                bool here = false;
                foreach ((Stat stat, Subjects doing) in sources)
                {
                    if (Attrs.Canon(m.Key) != Attrs.Canon(stat)) { continue; }
                    if (m.Overs == null || doing.FitsAll(m.Overs)) { here = true; }
                }
                if (!here) { continue; }
                if (m.Gates.All(Conditions.Active)) { continue; }
                string phrase = StatText.DescribeMod(m);
                // Tags are stripped so the phrase shows in a single dim colour.
                if (!string.IsNullOrEmpty(phrase)) { lines.Add("<color=#9A9080>" + Tags.Replace(phrase, "") + "</color>"); }
            }
            return lines.Count == 0 ? ""
                : "<color=#C9BFA8>" + L.Id("charsheet.tip.waiting", "Not active now:") + "</color>\n" + string.Join("\n", lines);
        }

        // The rest of what the game applies outside the tree: base values, food, worn gear and status effects.
        private static void Outside(Stat stat, Tally t)
        {
            // Each case adds what the game itself contributes to one stat, under the source it
            // comes from. Values under 0.00001 are dropped so empty sources print nothing. Stats
            // with no case get nothing, and without a local player nothing is added.
            void Flat(StatSource g, float v, ItemDrop.ItemData item = null) { if (Mathf.Abs(v) > 1e-05f) { t.Add(g, item, Form.Flat, v); } }
            void Native(StatSource g, float v, ItemDrop.ItemData item = null) { if (Mathf.Abs(v) > 1e-05f) { t.Add(g, item, Form.Native, v); } }
            Player p = Player.m_localPlayer;
            if (p == null) { return; }
            switch (stat)
            {
                case Stat.MaxHealthFlat:
                    Flat(StatSource.Base, p.m_baseHP);
                    foreach (Player.Food f in p.m_foods) { Flat(StatSource.Food, f.m_health); }
                    break;
                case Stat.MaxStaminaFlat:
                    Flat(StatSource.Base, p.m_baseStamina);
                    foreach (Player.Food f in p.m_foods) { Flat(StatSource.Food, f.m_stamina); }
                    break;
                case Stat.MaxEitrFlat:
                    foreach (Player.Food f in p.m_foods) { Flat(StatSource.Food, f.m_eitr); }
                    break;
                case Stat.ArmorFlat:
                    // The four worn armour slots count item by item; empty slots are skipped.
                    foreach (ItemDrop.ItemData item in new[] { p.m_chestItem, p.m_legItem, p.m_helmetItem, p.m_shoulderItem })
                    { if (item != null) { Flat(StatSource.Equipment, item.GetArmor(), item); } }
                    foreach ((SE_Stats se, StatSource src, ItemDrop.ItemData gearHeld) in GameEffects(p))
                    {
                        Flat(src, se.m_addArmor, gearHeld);
                        // An effect's armour multiplier is added as More, so a value of 0.1
                        // multiplies by 1.1 through Tally.Add.
                        if (se.m_armorMultiplier != 0f) { t.Add(src, gearHeld, Form.More, se.m_armorMultiplier); }
                    }
                    break;
                case Stat.EvasionRatingPct:
                    foreach ((ItemDrop.ItemData item, DefenceValues d) in WornDefences(p))
                    { Flat(StatSource.Equipment, d.Evasion, item); }
                    break;
                case Stat.ShieldFlat:
                    Flat(StatSource.Base, Plugin.ShieldBase.Value);
                    foreach ((ItemDrop.ItemData item, DefenceValues d) in WornDefences(p))
                    { Flat(StatSource.Equipment, d.RuneShield, item); }
                    Flat(StatSource.Food, ResourceOps.FoodShield);
                    break;
                case Stat.BlockPowerPct:
                    ItemDrop.ItemData weapon = p.GetCurrentBlocker();
                    if (weapon != null) { Flat(StatSource.Equipment, weapon.GetBaseBlockPower(weapon.m_quality), weapon); }
                    break;
                case Stat.MoveSpeedPct:
                    float eq = 0f;
                    foreach (ItemDrop.ItemData item in p.GetInventory().GetEquippedItems())
                    {
                        // Each equipped item's movement modifier counts at 1.5 times under its own
                        // name, while its raw value is summed in eq.
                        Native(StatSource.Equipment, item.m_shared.m_movementModifier * 1.5f, item);
                        eq += item.m_shared.m_movementModifier;
                    }
                    // Whatever the character's total equipment modifier holds beyond the items'
                    // own is shown without an item. Items at −0.05 and −0.03 with a total of −0.1
                    // leave −0.02, shown as −0.03.
                    Native(StatSource.Equipment, (p.GetEquipmentMovementModifier() - eq) * 1.5f);
                    foreach ((SE_Stats se, StatSource src, ItemDrop.ItemData gearHeld) in GameEffects(p))
                    { Native(src, se.m_speedModifier, gearHeld); }
                    break;
                case Stat.CarryWeightFlat:
                    Flat(StatSource.Base, p.m_maxCarryWeight);
                    foreach ((SE_Stats se, StatSource src, ItemDrop.ItemData gearHeld) in GameEffects(p))
                    { Flat(src, se.m_addMaxCarryWeight, gearHeld); }
                    break;
                case Stat.HealthRegenPct:
                    foreach ((SE_Stats se, StatSource src, ItemDrop.ItemData gearHeld) in GameEffects(p))
                    { Native(src, se.m_healthRegenMultiplier - 1f, gearHeld); }
                    break;
                case Stat.StaminaRegenPct:
                    foreach ((SE_Stats se, StatSource src, ItemDrop.ItemData gearHeld) in GameEffects(p))
                    { Native(src, se.m_staminaRegenMultiplier - 1f, gearHeld); }
                    break;
                case Stat.EitrRegenPct:
                    foreach ((SE_Stats se, StatSource src, ItemDrop.ItemData gearHeld) in GameEffects(p))
                    { Native(src, se.m_eitrRegenMultiplier - 1f, gearHeld); }
                    break;
                case Stat.SteadfastThresholdFlat:
                    StatSet st = Progress.Current?.Stats;
                    if (st != null)
                    {
                        // The threshold gains from blood strength and from carried weight only
                        // when the matching mastery stats are held.
                        if (st.Has(Stat.MasteryAttrs2)) { Flat(StatSource.Attribute, Endurance.BloodStrength(st)); }
                        if (st.Has(Stat.MasteryCarry1)) { Flat(StatSource.Tree, Endurance.BearerTrade(p, st) * Tunables.Of("endurance.carry-to-threshold")); }
                    }
                    break;
            }
        }
        // the number beside an outside row is read from the same sum its line is
        private static float OutsideFlat(Stat stat) { Tally t = new Tally(); Outside(stat, t); t.Sum(out float f, out _, out _); return f; }

        /// <summary>
        /// The name sits on the left and the bold white value starts at 70% of the tooltip's width,
        /// so the rows of a breakdown line up in two columns.
        /// </summary>
        private static string TipRow(string name, string value)
            => "<color=#C9BFA8>" + name + "</color><pos=70%><color=#FFFFFF><b>" + value + "</b></color>";

        // --- defences -------------------------------------------------------------------------

        private void FillDefences(Player p, StatSet s)
        {
            // These tiles are the big kind: 0 armour, 1 evasion, 2 block.
            Tile T(int n, string icon)
            {
                while (defences.Count <= n) { defences.Add(new Tile(this, defencesRow, true)); }
                Tile t = defences[n];
                t.SetIcon(icon);
                return t;
            }

            // armour means nothing on its own, so the tile also says how much of a hit it keeps
            float difficulty = EnemyDifficulty.DifficultyHitAt(p.transform.position);
            float baseArmor = p.GetBodyArmor();
            // The tile's number is the bare body armour. Effective armour also applies the armour
            // effect factor and the local difficulty, and the difficulty grows the test hit too:
            // with difficulty 1.5 the second line measures a hit of 150 against the effective
            // armour.
            float armor = baseArmor * ArmorEffect.Factor(s) * difficulty;
            Tile ta = T(0, "stat:armour");
            ta.Live = baseArmor > 0 || s.Mentions(Stat.ArmorPct) || s.Mentions(Stat.ArmorFlat);
            ta.Set(F1(baseArmor), L.Id("charsheet.armour", "Armour"), "armor",
                ArmourTip(baseArmor, armor, difficulty),
                    From(Stat.ArmorPct, Stat.ArmorFlat, Stat.DefencesPct));
            ta.Sub(string.Format(L.Id("charsheet.reduction", "{0} less from a {1} hit"),
                P0(Reduction(100f * difficulty, armor)), F0(100f * difficulty)));

            // measured against the accuracy of the enemies around the character
            int area = CreatureLevels.AreaLevel(p);
            float rating = Evasion.Rating(p, s);
            float accuracy = Evasion.AccuracyAt(area, 0);
            float chance = Evasion.Chance(rating, accuracy);
            Tile tev = T(1, "stat:evasion");
            tev.Live = rating > 0 || s.Mentions(Stat.EvasionRatingPct);
            tev.Set(F0(rating), L.Id("charsheet.evasion", "Evasion rating"), "evade",
                string.Format(L.Id("charsheet.tip.evasion", "Against accuracy {0} (enemies here are level {1})."),
                    F0(accuracy), area.ToString()),
                    From(Stat.EvasionRatingPct, Stat.DefencesPct));
            tev.Sub(string.Format(L.Id("charsheet.evadechance", "{0} chance here"), P0(chance)));

            ItemDrop.ItemData weapon = p.GetCurrentBlocker();
            Tile tb = T(2, "stat:block");
            tb.Live = weapon != null;
            // Without a blocker both numbers are zero and the tile is hidden.
            float block = weapon != null ? Preview.HeldBlock(weapon, weapon.m_quality, s) : 0f;
            float parry = weapon != null ? Preview.Parry(weapon, s) : 0f;
            tb.Set(F0(block), L.Id("charsheet.block", "Block power"), "block",
                BlockTip(block, parry),
                    From(Stat.BlockPowerPct));
            tb.Sub(weapon != null ? string.Format(L.Id("charsheet.parry", "Parry ×{0}"), F1(parry)) : "");
        }

        /// <summary>
        /// The share of a hit that armour removes, clamped to 0..1; a hit of 0 or less gives 0
        /// instead of dividing by zero. If a hit of 100 drops to 60, the result is 0.4.
        /// </summary>
        private static float Reduction(float hit, float ac) => hit <= 0f ? 0f : Mathf.Clamp01(1f - HitData.DamageTypes.ApplyArmor(hit, ac) / hit);

        // what is left of three hit sizes, scaled by the difficulty here
        private string ArmourTip(float armour, float effective, float k)
        {
            // Each of 50, 100 and 200 is scaled by k first, so with k at 1.5 the rows read hits of
            // 75, 150 and 300 with what is left of each.
            StringBuilder sb = new StringBuilder();
            sb.Append(L.Id("charsheet.tip.armour", "Damage left after armour:"));
            foreach (float n in new[] { 50f, 100f, 200f })
            {
                sb.Append("\n").Append(TipRow(string.Format(L.Id("charsheet.tip.hit", "A hit of {0}"), F0(n * k)),
                                              F0(HitData.DamageTypes.ApplyArmor(n * k, effective))));
            }
            return sb.ToString();
        }

        // Block power and the parry multiplier, side by side and named
        private string BlockTip(float block, float parry)
            => TipRow(L.Id("charsheet.tip.block-power", "Block power"), F1(block)) + "\n"
             + TipRow(L.Id("charsheet.tip.parry", "Parry"), "×" + F1(parry));

        // --- resistances ----------------------------------------------------------------------

        // The game's own resistances are one more ledger feeding the same pot and the same cap.
        private void FillResists(Player p, StatSet s)
        {
            // One tile per ResistDefs entry, in that order, all always shown. Points from the tree
            // and from the game's own gear and effects are added before Resistances turns them
            // into the shown share, so both feed the same cap.
            VanillaResists.Ledger ledger = VanillaResists.Read(p);
            for (int i = 0; i < ResistDefs.Length; i++)
            {
                ResistDef d = ResistDefs[i];
                while (resists.Count <= i) { resists.Add(new Tile(this, resistRow, false)); }
                Tile t = resists[i];
                t.SetIcon(d.Icon);
                t.Live = true;

                float ownPts = d.Own(s);
                float vanillaPts = ledger.Of(d.Vanilla);
                float pts = ownPts + vanillaPts;
                float value = Resistances.Of(s, d.Type, pts);
                float cap = Resistances.Cap(s, d.Type);
                float over = Resistances.Over(s, d.Type, pts);
                string name = Localization.instance.Localize(d.Token);
                StringBuilder tip = new StringBuilder();
                tip.Append(TipRow(L.Id("charsheet.resist.current", "Current"), P0(value)));
                tip.Append("\n").Append(TipRow(L.Id("charsheet.resist.cap", "Maximum"), P0(cap)));
                // The amount above the maximum shows only when there is some.
                if (over > 0f) { tip.Append("\n").Append(TipRow(L.Id("charsheet.resist.over", "Above the maximum"), "+" + P0(over))); }
                if (vanillaPts > 0f) { tip.Append("\n").Append(TipRow(L.Id("charsheet.resist.things", "From gear and effects"), VanillaResists.PointsValue(vanillaPts))); }

                float weak = ledger.WeakFactor(d.Vanilla);
                if (weak != 1f) { tip.Append("\n").Append(TipRow(L.Id("charsheet.row.taken", "Damage taken"), VanillaResists.WeakValue(weak))); }

                // The breakdown sums the general resistance over this type's subjects, the type's
                // own stat, and for fire, frost and lightning the elemental resistance as well.
                Subjects resVs = Resistances.Of(d.Type);
                List<(Stat, Subjects)> resSrc = new List<(Stat, Subjects)> { (Stat.ResistancePct, resVs) };
                if (d.OwnStat.HasValue) { resSrc.Add((d.OwnStat.Value, Subjects.None)); }
                if (d.Type != Subject.Poison && d.Type != Subject.Spirit) { resSrc.Add((Stat.ElementalResistPct, Subjects.None)); }
                t.Set(P0(value), name, d.Term,
                    L.Id("charsheet.tip.resist", "The share of this damage your resistance removes.") + "\n" + tip,
                    resSrc.ToArray());
                t.Sub("/ " + P0(cap));
            }
        }

        /// <summary>
        /// These formats use the invariant culture, so the decimal point is always a dot. F0 rounds
        /// to whole numbers; F1 and F2 keep up to one and two decimals and drop trailing zeros.
        /// </summary>
        private static string F0(float v) => v.ToString("0", CultureInfo.InvariantCulture);
        private static string F1(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
        private static string F2(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// P0 and P1 take a fraction: 0.256 reads "26%" and "25.6%".
        /// </summary>
        private static string P0(float v) => (v * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
        private static string P1(float v) => (v * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%";

        // The defence rows, each read from the character the way the game reads it, so equipment,
        // set bonuses, food and status effects all count.
        private void FillDefenceRows(Player p, StatSet s)
        {
            // Signed turns a multiplier into a change: 1.2 reads "+20%" and 0.85 reads "−15%".
            // Every Put below passes a skip flag, so rows with nothing to say are left out.
            string Signed(float r) => (r >= 1f ? "+" : "−") + P0(Mathf.Abs(r - 1f));
            List<Entry> list = lists[TabId.Defence];
            Head(list, "defence", L.Id("charsheet.group.defence", "Defences"));
            float baseArmor = p.GetBodyArmor();
            float difficulty = EnemyDifficulty.DifficultyHitAt(p.transform.position);
            float armor = baseArmor * ArmorEffect.Factor(s) * difficulty;
            float eff = ArmorEffect.Factor(s);

            // Armour hides with no body armour. Effective armour also hides while the effect
            // factor is 1, even where difficulty alone changes it.
            Put(list, "defence", "armour", L.Id("charsheet.armour", "Armour"),
                "armor", F1(baseArmor), null, From(Stat.ArmorPct, Stat.ArmorFlat, Stat.DefencesPct), baseArmor <= 0f);
            Put(list, "defence", "armour.eff", L.Id("charsheet.row.armour-eff", "Effective armour"),
                "armour-effectiveness", F1(armor),
                L.Id("charsheet.tip.armour-eff", "The armour a hit of enemies here actually meets: with armour effectiveness, and grown as much as the difficulty grows their hits."),
                null, baseArmor <= 0f || Mathf.Approximately(eff, 1f));

            // Damage taken shows as a whole multiplier, so +0.1 reads "110%". It hides at 100%
            // unless some rule mentions the stat.
            float taken = 1f + s.Get(Stat.DamageTakenPct);
            Put(list, "defence", "taken", L.Id("charsheet.row.taken", "Damage taken"),
                "damage-taken", P0(taken), null, From(Stat.DamageTakenPct), Mathf.Approximately(taken, 1f) && !s.Mentions(Stat.DamageTakenPct));

            // the physical resistances the game's own effects give, and the weaknesses beside them
            VanillaResists.Ledger ledger = VanillaResists.Read(p);
            // Blunt, slash and pierce each get a resistance row, hidden near 0, and a weakness
            // row, hidden at a factor of exactly 1.
            foreach (HitData.DamageType v in new[] { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce })
            {
                float pts = Resistances.Of(s, VanillaResists.SubjectOf(v), ledger.Of(v));
                Put(list, "defence", "resist." + v, VanillaResists.Label(v),
                    "resist", P0(pts), null, null, Mathf.Abs(pts) < 0.0001f);
                float weak = ledger.WeakFactor(v);
                Put(list, "defence", "taken." + v, VanillaResists.WeakLabel(v),
                    "damage-taken", VanillaResists.WeakValue(weak), null, null, weak == 1f);
            }

            float rating = Evasion.Rating(p, s);
            Put(list, "defence", "evasion", L.Id("charsheet.evasion", "Evasion rating"),
                "evade", F0(rating), null, From(Stat.EvasionRatingPct, Stat.DefencesPct), rating <= 0f && !s.Mentions(Stat.EvasionRatingPct));
            // All three rune shield rows appear only when the shield has a maximum.
            if (EnergyShield.Max > 0f)
            {
                Put(list, "defence", "shield", L.Id("charsheet.shield", "Rune shield"),
                    "shield", F1(EnergyShield.Max), null, From(Stat.ShieldPct, Stat.ShieldFlat), false);
                Put(list, "defence", "shield.rate", L.Id("charsheet.row.shield-rate", "Rune shield recharge"),
                    "shield", F1(EnergyShield.RechargePerSecond(s, EnergyShield.Max)) + L.Id("charsheet.unit.persec", "/s"),
                    null, From(Stat.ShieldRegenPct), false);
                Put(list, "defence", "shield.delay", L.Id("charsheet.row.shield-delay", "Recharge delay"),
                    "shield", F1(EnergyShield.Delay) + " " + L.Id("charsheet.unit.sec", "s"), null, null, false);
            }
            ItemDrop.ItemData weapon = p.GetCurrentBlocker();
            if (weapon != null)
            {
                Put(list, "defence", "block", L.Id("charsheet.block", "Block power"),
                    "block", F1(Preview.HeldBlock(weapon, weapon.m_quality, s)), null, From(Stat.BlockPowerPct), false);
                Put(list, "defence", "parry", L.Id("charsheet.row.parry", "Parry multiplier"),
                    "parry", "×" + F1(Preview.Parry(weapon, s)), null, From(Stat.ParryBonusPct), false);
            }

            // Regeneration, as the game's status effects change it
            float h = 1f, st = 1f, ei = 1f;
            // The three multipliers start at 1 and the status effects change them in place.
            SEMan man = p.GetSEMan();
            man.ModifyHealthRegen(ref h); man.ModifyStaminaRegen(ref st); man.ModifyEitrRegen(ref ei);
            bool regen = !Mathf.Approximately(h, 1f) || !Mathf.Approximately(st, 1f) || !Mathf.Approximately(ei, 1f);
            // The header appears only when a row will follow, since each row below is skipped when
            // its own multiplier is about 1.
            if (regen) { Head(list, "recovery", L.Id("charsheet.group.recovery", "Recovery")); }
            Put(list, "recovery", "regen.health", L.Id("charsheet.row.regen-health", "Health regeneration"),
                "health-regen", Signed(h), null, From(Stat.HealthRegenPct), Mathf.Approximately(h, 1f));
            Put(list, "recovery", "regen.stamina", L.Id("charsheet.row.regen-stamina", "Stamina regeneration"),
                "stamina", Signed(st), null, From(Stat.StaminaRegenPct), Mathf.Approximately(st, 1f));
            Put(list, "recovery", "regen.eitr", L.Id("charsheet.row.regen-eitr", "Eitr regeneration"),
                "eitr", Signed(ei), null, From(Stat.EitrRegenPct), Mathf.Approximately(ei, 1f));
        }

        /// <summary>
        /// The carried weight row is always shown, under its own header on the Other tab.
        /// </summary>
        private void FillUtilityRows(Player p, StatSet s)
        {
            List<Entry> list = lists[TabId.Other];  Head(list, "utility", L.Id("charsheet.group.utility", "Carrying and speed"));
            float carried = p.GetInventory().GetTotalWeight(), capacity = p.GetMaxCarryWeight();
            Put(list, "utility", "carry", L.Id("charsheet.row.carry", "Carried weight"),
                "weight", F0(carried) + " / " + F0(capacity), null, From(Stat.CarryWeightFlat), false);
        }

        /// <summary>
        /// Shared by Head, Put, RebuildAuto and MadeRow, and reset at the start of each Refresh.
        /// </summary>
        private int nextOrder;

        /// <summary>
        /// Header ids are "h:" plus the group, the same form RebuildAuto's HeadOnce checks for.
        /// </summary>
        private void Head(List<Entry> list, string group, string title)
            => list.Add(new Entry { Id = "h:" + group, Group = group, Label = title, Header = true, Order = nextOrder++ });

        // `meaning`, when given, is what the row's hover reads; otherwise the term's own text
        private void Put(List<Entry> list, string group, string id, string label, string term, string value, string meaning, (Stat stat, Subjects doing)[] sources = null, bool skip = false)
        {
            // A skipped row takes no order number. The label becomes a wiki link only when the
            // term exists in the wiki, and the id joins the group and the row's own id with a
            // colon.
            if (skip) { return; }
            string lead = term != null && Wiki.Find(term) != null ? Wiki.Wrap(term, label) : label;
            list.Add(new Entry { Id = group + ":" + id, Group = group, Label = lead, Topic = label, Value = value, Meaning = meaning ?? (term != null ? TermText(term, label) : ""), Term = term, Sources = sources, Order = nextOrder++ });
        }

        // --- the list, generated from the stats ------------------------------------------------

        // a rule is a piece of the value only if it ADDS
        private static bool Sums(Mod m)
        {
            // Flags, conversions and Restore give no number to add. Neither does a rule with an
            // event gate whose threshold is 0 or less, unless that gate waits for the next attack.
            if (StatText.IsFlag(m.Key) || StatText.IsConversion(m.Key) || Attrs.Canon(m.Key) == Stat.Restore) { return false; }
            if (m.Gates != null)
            {
                foreach (Gate c in m.Gates)
                {
                    if (c.IsEvent && c.Threshold <= 0f && c.When != Condition.NextAttackAfter) { return false; }
                }
            }
            return true;
        }

        // one subject per subject group
        private static Subjects DoingOf(Subject[] overs)
        {
            // Only the first subject of each subject group is kept; a later subject of the same
            // group is dropped. Null subjects give an empty set.
            Subjects doing = default(Subjects);
            if (overs == null) { return doing; }
            HashSet<SubjectGroup> seen = new HashSet<SubjectGroup>();
            foreach (Subject x in overs)
            {
                if (seen.Add(SubjectGroups.Of(x))) { doing.Add(x); }
            }
            return doing;
        }

        // a resistance against one of the tiles' own types is already shown by that tile
        internal static bool ResistTileRow(Stat canon, Mod m)
        {
            // Only resistance stats qualify, and only rules whose subjects are all tile types and
            // that have no conditions. A fire resistance over fire is dropped; one over fire and
            // something else stays.
            if (canon != Stat.ResistancePct && canon != Stat.FireResistPct && canon != Stat.FrostResistPct && canon != Stat.LightningResistPct
                && canon != Stat.PoisonResistPct && canon != Stat.ElementalResistPct) { return false; }
            if (m.Overs == null || m.Overs.Length == 0) { return false; }
            return m.Overs.All(ResistTiles.Contains) && !m.AnyCond;
        }

        /// <summary>
        /// Subjects are sorted by their number, so the same subjects in any order give the same
        /// key.
        /// </summary>
        private static string OversKey(Subject[] overs)
            => overs != null && overs.Length > 0 ? ":" + string.Join(",", overs.OrderBy(x => (int)x)) : "";

        /// <summary>
        /// Each gate is spelt out with its negation, event, condition, threshold to two decimals
        /// and subject. The parts are sorted ordinally so gate order does not matter, then joined
        /// with '&amp;' after a '?'. No gates give "".
        /// </summary>
        private static string GatesKey(Gate[] gates)
        {
            string One(Gate g)
                => (g.Not ? "not-" : "")
                 + (g.IsEvent ? "after-" + g.After + (g.When != Condition.None ? "-" + g.When : "") : g.When.ToString())
                 + (g.Threshold != 0f ? "/" + g.Threshold.ToString("0.##", CultureInfo.InvariantCulture) : "")
                 + (g.Over != Subject.None ? "@" + g.Over : "");
            if (gates == null || gates.Length == 0) { return ""; }
            return "?" + string.Join("&", gates.Select(One).OrderBy(x => x, StringComparer.Ordinal));
        }

        // Built once per set of stats and then indexed per row.
        private void RebuildAuto(StatSet s)
        {
            // Builds every tab's generated rows from every value and rule of the set. Rules that
            // add become summed lines, shared by all rules with the same key, subjects and gates;
            // the rest get one described row each. Each tab is sorted with EntryOrder at the end.
            foreach (TabId id in Enum.GetValues(typeof(TabId))) { autoRows[id] = new List<Entry>(); }
            attributes.Clear();
            HashSet<string> ids = new HashSet<string>();
            string group = null, title = null;
            List<Entry> list = null;
            // Reads the group, title and list of the rule being handled, so it may only run after
            // TabOf has set them.
            void HeadOnce()
            {
                string hid = "h:" + group;
                if (!list.Any(e => e.Id == hid)) { list.Add(new Entry { Id = hid, Group = group, Label = title, Header = true, Order = nextOrder++ }); }
            }
            foreach (Mod m in AllMods(s))
            {
                // Retired, gone and gem-scoped stats, and values under 0.00001, never get a row.
                if (Attrs.Gone.Contains(m.Key) || Attrs.IsRetired(m.Key) || PassiveTree.Gems.GemScope.Names(m)) { continue; }
                if (Mathf.Abs(m.Value) < 0.00001f) { continue; }
                Stat canon = Attrs.Canon(m.Key);
                // a plain stat the tiles and fixed rows already show is not repeated
                if (!m.AnyOver && !(m.AnyCond && Sums(m)) && (OnSheet.Contains(canon) || OnSheet.Contains(m.Key))) { continue; }
                if (ResistTileRow(canon, m)) { continue; }
                TabId tab = TabOf(m, out group, out title);
                list = autoRows[tab];
                // A rule that adds becomes a summed line. When TryAttribute cannot word it, the
                // rule falls through to a described row of its own.
                if (Sums(m) && TryAttribute(s, canon, m, out AttrLine made))
                {
                    // A later rule with the same line id is already counted by that line's own
                    // sum, so it adds no second row.
                    if (!ids.Add(made.Entry.Id)) { continue; }
                    HeadOnce();
                    made.Entry.Group = group;
                    made.Entry.Order = nextOrder++;
                    list.Add(made.Entry);
                    attributes.Add(made);
                    continue;
                }

                // The id joins key, form number, subjects and gate count. A repeat gets "#2", "#3"
                // and so on, so two plain rules with the same key and form still get separate
                // rows.
                string id = "auto:" + m.Key + ":" + (int)m.Form + (m.Overs != null ? ":" + string.Join(",", m.Overs) : "")
                    + (m.Gates != null ? ":" + m.Gates.Length : "");
                if (!ids.Add(id)) { int n = 2; while (!ids.Add(id + "#" + n)) { n++; } id += "#" + n; }
                string phrase = StatText.DescribeMod(m);   // the full wording the tooltip opens on, and what names the row

                // A rule the describer cannot word gets no row.
                if (!string.IsNullOrEmpty(phrase))
                {
                    Split(phrase, out string value, out string plainLabel);
                    HeadOnce();
                    list.Add(MadeRow(id, group, plainLabel, value, phrase, m));
                }
            }

            // Sorting once here lets every refresh append these lists as they stand.
            foreach (KeyValuePair<TabId, List<Entry>> pair in autoRows) { pair.Value.Sort(EntryOrder); }
        }

        private Entry MadeRow(string id, string group, string label, string value, string phrase, Mod m)
        {
            // The row's wiki term is the target of the first link in the phrase, when there is
            // one.
            Match link = FirstLink.Match(phrase);
            string term = link.Success ? link.Groups[1].Value : null;
            return new Entry
            {
                Id = id, Group = group, Label = label, Topic = Tags.Replace(label, ""),
                Value = value, Meaning = TermText(term, phrase), Term = term, Row = m, Order = nextOrder++,
            };
        }

        // One stat over one set of subjects and conditions, summed from every rule that matches it.
        private sealed class AttrLine
        {
            public Stat Key;
            public Subject[] Overs;
            public Gate[] Gates;
            public bool More;               // read as a multiplier
            public Subjects Doing;
            public Entry Entry;
            public bool Paired;             // the stat has a flat partner summed on the same row
            public bool Vs;                 // only applies against something
            public string ShownText;
            public string ShownHint;
            public string Name;
            /// <summary>
            /// NaN never equals anything, so RefreshAttributes' first comparison always writes the
            /// line.
            /// </summary>
            public float Shown = float.NaN;  // the numbers it was last written with
            public float ShownFlat = float.NaN;
            public bool ShownOn = true;
            public bool Gated => Gates != null && Gates.Length > 0;
            /// <summary>
            /// Only a plain line, with no gates and no subjects, also counts the game's own outside
            /// values.
            /// </summary>
            public bool Plain => !Gated && (Overs == null || Overs.Length == 0);
            /// <summary>
            /// A rule carrying this line's subjects and gates with the given key, value and form;
            /// it exists only to be worded by the describer.
            /// </summary>
            public Mod Proto(Stat key, float value, Form form) => new Mod(key, value, false) { Overs = Overs, Gates = Gates, Form = form };
            /// <summary>
            /// True with no gates, false as soon as one gate is not active now.
            /// </summary>
            public bool On()
            {
                if (Gates != null) { foreach (Gate c in Gates) { if (!Conditions.Active(c)) { return false; } } }
                return true;
            }
        }

        /// <summary>
        /// Words a one-unit rule to learn the line's name and value format; with no wording or no
        /// leading figure it gives up, and the rule becomes a described row. A More rule on a stat
        /// whose own form is not More becomes a multiplier line of its own, marked ":more" in its
        /// id.
        /// </summary>
        private bool TryAttribute(StatSet s, Stat canon, Mod m, out AttrLine made)
        {
            made = null;
            Stat? pair = Attrs.PairFlat(canon);
            AttrLine a = new AttrLine { Key = canon, Overs = m.AnyOver ? m.Overs : null, Gates = m.AnyCond ? m.Gates : null,
                More = m.Form == Form.More || Attrs.NativeForm(canon) == Form.More };
            bool asMore = a.More && Attrs.NativeForm(canon) != Form.More;
            // The line is bare unless the stat has a flat partner and the rule is that partner,
            // read normally; only then is the wording taken from the partner.
            bool bare = !pair.HasValue || m.Key != pair.Value || asMore;
            string whole = StatText.DescribeMod(a.Proto(bare ? canon : pair.Value, 1f, asMore ? Form.More : Form.Native));
            if (string.IsNullOrEmpty(whole)) { return false; }
            Split(whole, out string lead, out string line);
            if (lead.Length == 0) { return false; }   // no figure to show

            // For a partner rule, the line is named from the stat itself when that wording has a
            // figure, so both halves sit under one name.
            if (pair.HasValue && !bare)
            {
                Split(StatText.DescribeMod(a.Proto(canon, 1f, Form.Native)) ?? "", out string plain, out string asNative);
                if (plain.Length > 0) { line = asNative; }
            }

            string leadUp = asMore ? line : NameOf(a, canon, line);
            Match valueHead = FirstLink.Match(whole);
            string term = valueHead.Success ? valueHead.Groups[1].Value : null;
            Subjects doing = DoingOf(a.Overs);
            // Only whether the subjects include a target is needed here.
            SplitChips(a.Overs, out _, out _, out _, out _, out bool vs, out _);
            (Stat, Subjects)[] sources = pair.HasValue
                ? new[] { (canon, doing), (pair.Value, doing) }
                : new[] { (canon, doing) };
            a.Doing = doing;
            a.Paired = pair.HasValue;
            a.Name = leadUp;
            a.Vs = vs;
            // The id leaves out the rule's value and form, so every matching rule lands on the
            // same line.
            a.Entry = new Entry { Id = "auto:" + canon + OversKey(a.Overs) + GatesKey(a.Gates) + (asMore ? ":more" : ""),
                Label = leadUp, Topic = Tags.Replace(leadUp, ""), Value = "", Meaning = TermText(term, whole), Term = term, Sources = sources };
            a.Entry.Live = a;
            made = a;
            return true;
        }

        // What this line's own rules give, summed once.
        private static void OwnSum(StatSet s, AttrLine a, out float total, out float flat, out Form form)
        {
            // A multiplier line shows the product minus 1: ×1.2 and ×1.1 give 0.32. A stat with a
            // flat partner keeps its native sum and the partner's apart. A flat stat scales by
            // increases, 20 with +50% giving 30, plus the game's own value on a plain line. A
            // plain-unit stat keeps native and flat apart; any other compounds them, so flat 0.1
            // and native 0.2 give 0.32.
            Stat c = a.Key;
            Parts(s, c, a, out float nat, out float ownFlat, out float inc, out float mul);
            flat = 0f;
            form = Form.Native;
            Stat? pair = Attrs.PairFlat(c);
            if (a.More)
            {
                total = mul - 1f;
                if (Attrs.NativeForm(c) != Form.More) { form = Form.More; }
            }
            else if (pair.HasValue)
            {
                Parts(s, pair.Value, a, out flat, out _, out _, out _);
                total = nat;
            }
            else if (Attrs.NativeForm(c) == Form.Flat)
            {
                total = nat * Mathf.Max(0f, 1f + inc);
                if (a.Plain) { total += OutsideFlat(c); }
                // A flat stat with only increases shows the increase instead, marked Inc, so the
                // line does not read a bare 0.
                if (Mathf.Abs(total) < 0.0005f) { total = inc; form = Form.Inc; }
            }
            else if (Attrs.Unit(c) == AttrUnit.Quantity) { total = nat; flat = ownFlat; }
            else { total = (1f + ownFlat) * (1f + nat) - 1f; }
            // The total is clamped to the stat's range before it is shown.
            total = StatText.Clamp(c, total);
        }

        /// <summary>
        /// Sums the rows matching the line's subjects, gates and multiplier reading, with More
        /// compounding the same way Tally.Add does.
        /// </summary>
        private static void Parts(StatSet s, Stat stat, AttrLine a, out float native, out float flat, out float inc, out float mul)
        {
            float n = 0, f = 0, i = 0, u = 1f;
            s.LineRows(stat, a.Overs, a.Gates, a.More, (src, item, form, v) =>
            {
                if (form == Form.More) { u *= Mathf.Max(0f, 1f + v); return; }
                if (form == Form.Flat) { f += v; return; }
                if (form == Form.Inc) { i += v; return; }
                n += v;
            });
            native = n; flat = f; inc = i; mul = u;
        }

        // The rules that give the line, each with what it gives.
        private string OwnSources(AttrLine a, string hint, bool on)
        {
            // The tooltip of a line read from its own sums. Each source stat is tallied with the
            // line's subjects and gates, and the game's values are added only on a plain additive
            // line, just as OwnSum does. The inactive note and the hand's hint follow.
            StatSet s = Progress.Current?.Stats;
            StringBuilder sb = new StringBuilder();
            void Note(string text) { if (sb.Length > 0) { sb.Append("\n\n"); } sb.Append(text); }
            if (s != null)
            {
                Tally t = new Tally();
                foreach ((Stat stat, Subjects) src in a.Entry.Sources)
                {
                    Tally one = new Tally();
                    s.LineRows(src.stat, a.Overs, a.Gates, a.More, one.Add);
                    if (a.Plain && !a.More) { Outside(src.stat, one); }
                    t.Merge(one, StatText.FormatInfo(src.stat).Item2, Attrs.Unit(src.stat) != AttrUnit.Quantity);
                }
                sb.Append(t.Lines(true, false));
            }
            if (!on) { Note("<color=#C9BFA8>" + L.Id("charsheet.tip.waiting", "Not active now:") + "</color>\n<color=#9A9080>" + a.Entry.Topic + "</color>"); }
            if (hint != null) { Note("<color=#9A9080>" + hint + "</color>"); }
            return sb.ToString();
        }

        // A line that the weapon in hand can answer is read off the hand; the rest show their own sum,
        // dimmed while their conditions do not hold.
        private void RefreshAttributes(StatSet s, Hand hand)
        {
            // Gated, multiplier and against-something lines are never read from the hand. A
            // reading with a value replaces the line's text and resets its stored numbers, so the
            // line is reworded if the hand stops answering. Otherwise the line shows its own sum,
            // with any hint of why the hand cannot answer.
            foreach (AttrLine a in attributes)
            {
                Stat c = a.Key;
                Entry ea = a.Entry;
                Reading r = a.Gated || a.More || a.Vs ? null : Read(c, a.Overs, hand, () => Compose("", ea.Sources, null));
                if (r != null && r.Value != null)
                {
                    // The hand reading's tooltip ends with the line's own unscoped breakdown from
                    // Compose.
                    ea.Explain = r.Explain;
                    if (a.ShownText != r.Value)
                    { a.ShownText = r.Value; a.ShownHint = null; a.Shown = a.ShownFlat = float.NaN; ea.Value = r.Value; ea.Label = a.Name; ea.Topic = Tags.Replace(a.Name, ""); ea.Meaning = TermText(ea.Term, a.Name); }
                    continue;
                }

                string hint = r != null ? r.NotHere : null;
                bool on = a.On();
                // The tooltip keeps the hint and active state as they were in this refresh.
                ea.Explain = () => OwnSources(a, hint, on);
                OwnSum(s, a, out float total, out float flat, out Form form);
                // The line is reworded only when its numbers, hint or active state changed, or
                // when it last showed a hand reading.
                if (a.ShownText != null || total != a.Shown || flat != a.ShownFlat || hint != a.ShownHint || on != a.ShownOn)
                {
                    a.Shown = total; a.ShownFlat = flat; a.ShownText = null; a.ShownHint = hint; a.ShownOn = on;
                    LineOf(a, c, Attrs.PairFlat(c), total, flat, a.Name, out string value, out string label, out string phrase, form);
                    ea.Topic = Tags.Replace(label, ""); ea.Meaning = TermText(ea.Term, phrase);
                    ea.Value = on ? value : "<color=" + Waits + ">" + value + "</color>";
                    ea.Label = on ? label : "<color=" + Waits + ">" + label + "</color>";
                }
            }
        }

        // the line's name as the game words it, when a negative value would word it differently
        private static string NameOf(AttrLine a, Stat canon, string up)
        {
            // When −1 is worded differently from +1, one fixed name would read wrong for one sign.
            // The line is then named by the flat wording, from the partner stat or the stat in
            // flat form, when that wording has a figure; otherwise the +1 wording stands.
            Split(StatText.DescribeMod(a.Proto(canon, -1f, Form.Native)) ?? "", out string down, out string downLine);
            if (down.Length == 0 || downLine == up) { return up; }
            Stat? pair = Attrs.PairFlat(canon);
            Split(StatText.DescribeMod(a.Proto(pair ?? canon, 1f, pair.HasValue ? Form.Native : Form.Flat)) ?? "", out string flat, out string flatLine);
            return flat.Length > 0 ? flatLine : up;
        }

        // the value and label a line is written with, worded by the game's own describer
        private static void LineOf(AttrLine a, Stat c, Stat? pair, float total, float flat, string name, out string value, out string label, out string phrase, Form totalForm = Form.Native)
        {
            // With both sums near zero the value is a dim "0%" or "0", depending on whether the
            // stat's wording for 1 shows a per cent. With one sum, value and label come from that
            // sum's phrase. With both, the value reads "flat, total", such as "+10, +25%", and the
            // total gains a sign when its wording starts with a digit.
            string Say(Stat key, float v, Form form) => StatText.DescribeMod(a.Proto(key, v, form)) ?? "";
            bool noFlat = Mathf.Abs(flat) < 0.0005f;
            bool noTotal = Mathf.Abs(total) < 0.0005f;
            label = name;
            if (noFlat && noTotal)
            {
                phrase = Say(c, 1f, totalForm == Form.More ? Form.More : Form.Native);
                Split(phrase, out string head, out _);
                value = "<color=" + Waits + ">" + (head.Contains("%") ? "0%" : "0") + "</color>";
                return;
            }
            string flatPhrase = noFlat ? null : pair.HasValue ? Say(pair.Value, flat, Form.Native) : Say(c, flat, Form.Flat);
            string totalPhrase = noTotal ? null : Say(c, total, totalForm);
            if (noFlat || noTotal)
            {
                phrase = noFlat ? totalPhrase : flatPhrase;
                Split(phrase, out value, out string line);
                if (value.Length > 0) { label = line; }
                return;
            }
            phrase = totalPhrase;
            Split(flatPhrase, out string flatValue, out _);
            Split(totalPhrase, out string totalValue, out _);
            if (totalValue.Length > 0 && char.IsDigit(totalValue[0])) { totalValue = (total >= 0f ? "+" : "−") + totalValue; }
            value = flatValue + ", " + totalValue;
        }

        /// <summary>
        /// Null when there are no stats or no line with that id; the hand is never consulted.
        /// </summary>
        internal string OwnValueForTest(string id)
        {
            StatSet s = Progress.Current?.Stats;
            AttrLine a = attributes.FirstOrDefault(x => x.Entry.Id == id);
            if (s == null || a == null) { return null; }
            OwnSum(s, a, out float total, out float flat, out Form form);
            LineOf(a, a.Key, Attrs.PairFlat(a.Key), total, flat, a.Name, out string value, out _, out _, form);
            return value;
        }

        /// <summary>
        /// True only for a line that shows its own sum while its conditions do not hold.
        /// </summary>
        internal bool LineDimmedForTest(string id)
        {
            AttrLine a = attributes.FirstOrDefault(x => x.Entry.Id == id);
            return a != null && a.ShownText == null && !a.ShownOn;
        }

        // groups in rank order, headers first, fixed rows before generated ones, generated rows by topic
        private int EntryOrder(Entry a, Entry b)
        {
            // Minion groups come first, then constructs, then every other group, with special
            // rules last. Groups of the same rank are ordered by name, and generated rows with
            // equal topics keep their build order.
            int rank = GroupRank(a.Group) - GroupRank(b.Group);
            if (rank != 0) { return rank; }
            int byGroup = string.Compare(a.Group, b.Group, StringComparison.Ordinal);
            if (byGroup != 0) { return byGroup; }
            if (a.Header != b.Header) { return a.Header ? -1 : 1; }
            bool aFixed = !a.Id.StartsWith("auto:"), bFixed = !b.Id.StartsWith("auto:");
            if (aFixed != bFixed) { return aFixed ? -1 : 1; }
            if (aFixed) { return a.Order - b.Order; }
            int byTopic = string.Compare(a.Topic, b.Topic, StringComparison.CurrentCulture);
            return byTopic != 0 ? byTopic : a.Order - b.Order;
        }

        private static int GroupRank(string g)
        {
            if (g == "minion") { return 1; }
            if (g == "construct") { return 2; }
            if (g == "special") { return 9; }
            return 3;
        }

        // a described phrase split into its leading value and the rest
        private static void Split(string phrase, out string value, out string label)
        {
            // A leading figure counts only when the phrase does not open with a tag. "+15%
            // increased damage" splits into "+15%" and "Increased damage"; a phrase without a
            // figure gives an empty value and the whole phrase as label.
            Match head = ValueHead.Match(phrase);
            if (head.Success && phrase.IndexOf('<') != 0)
            {
                value = head.Groups[1].Value.Trim();
                label = Cap(phrase.Substring(head.Length));
                return;
            }
            value = "";
            label = Cap(phrase);
        }

        // the first visible letter upper-cased, past any leading tags
        private static string Cap(string s)
        {
            // "<b>fire</b>" becomes "<b>Fire</b>". An unclosed '<' stops the skipping, and a
            // string of nothing but tags comes back unchanged.
            if (string.IsNullOrEmpty(s)) { return s; }
            int i = 0;
            while (i < s.Length && s[i] == '<')
            {
                int close = s.IndexOf('>', i);
                if (close < 0) { break; }
                i = close + 1;
            }
            if (i >= s.Length) { return s; }
            return s.Substring(0, i) + char.ToUpper(s[i]) + s.Substring(i + 1);
        }

        /// <summary>
        /// A leading number with an optional plus, true minus or hyphen and an optional per cent or
        /// short unit, or a × followed by a number; whitespace must follow it.
        /// </summary>
        private static readonly Regex ValueHead = new Regex(
            "^\\s*([+−-]?\\d[\\d.,]*\\s*(?:%|(?:s|m|sn|с|м)\\b)?|×\\s*\\d[\\d.,]*)\\s+", RegexOptions.Compiled);
        private static readonly Regex Tags = new Regex("<[^>]+>", RegexOptions.Compiled);
        /// <summary>
        /// The capture is the link's target, used as a row's wiki term.
        /// </summary>
        private static readonly Regex FirstLink = new Regex("<link=\"([^\"]+)\">", RegexOptions.Compiled);

        // the wording a row opens on: the term's own wiki text when there is one, else the phrase
        private static string TermText(string term, string phrase)
        {
            // The wiki text can be overridden by a localized string and is passed through
            // Wiki.Live. Without a term or a wiki entry, the phrase is shown with its tags
            // removed.
            Wiki.Term w = term != null ? Wiki.Find(term) : null;
            string live = w != null ? Wiki.Live(L.Id("wiki." + term + ".text", w.Text)) : null;
            return live ?? Tags.Replace(phrase, "");
        }

        // The tab a rule belongs to, and the group it is under on it.
        private TabId TabOf(Mod m, out string group, out string title)
        {
            // Checks run in fixed precedence: minion subjects, construct or ballista subjects,
            // flags, minion tags, defence tags, damage tags, defence words in the stat's name,
            // damage words, and last the first tag. A flag scoped to minions therefore lands on
            // Minions, and a name holding both "Resist" and "Damage" lands under Survival.
            bool Over(Subject x) => m.Overs != null && Array.IndexOf(m.Overs, x) >= 0;
            if (Over(Subject.Minion) || m.Key == Stat.MinionDamagePct)
            { group = "minion"; title = L.Id("charsheet.group.minions", "Minions"); return TabId.Minions; }
            if (Over(Subject.Construct) || Over(Subject.Ballista))
            { group = "construct"; title = L.Id("charsheet.group.constructs", "Constructs"); return TabId.Minions; }
            string[] tags = StatText.Tags(m.Key);
            if (StatText.IsFlag(m.Key)) { group = "special"; title = L.Id("charsheet.group.special", "Special rules"); return TabId.Other; }
            foreach (string t in tags) { if (t == "minion" || t == "pets" || t == "taming") { group = "minion"; title = L.Id("charsheet.group.minions", "Minions"); return TabId.Minions; } }
            foreach (string t in tags)
            {
                if (DefenceTags.Contains(t))
                { group = "t:" + t; title = Upper(StatText.TagName(t)); return TabId.Defence; }
            }
            foreach (string t in tags)
            {
                if (DamageTagNames.Contains(t) || t.StartsWith("weapon-")) { group = "t:" + t; title = Upper(StatText.TagName(t)); return TabId.Damage; }
            }
            string name = m.Key.ToString();
            if (DefenceWords.Any(w => name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
            { group = "defence-more"; title = L.Id("charsheet.group.defence-more", "Survival"); return TabId.Defence; }
            if (DamageWords.Any(w => name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
            { group = "damage-more"; title = L.Id("charsheet.group.damage-more", "Combat"); return TabId.Damage; }
            string first = tags.Length > 0 ? tags[0] : null;
            group = first != null ? "t:" + first : "other";
            title = first != null ? Upper(StatText.TagName(first)) : L.Id("charsheet.group.other", "Other");
            return TabId.Other;
        }

        /// <summary>
        /// Only the first character changes; the rest keeps its case.
        /// </summary>
        private static string Upper(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);

        // a tab with no rows is hidden, and if the open one empties, the first with rows opens instead
        private void SyncTabs()
        {
            // A tab shows only when it has a row other than a header. If no tab has rows, Damage
            // becomes the fallback. Tabs are laid out again only when one appeared or vanished, or
            // the open tab moved.
            bool relayout = false;
            TabId first = TabId.Damage;
            bool found = false;
            foreach (TabId id in Enum.GetValues(typeof(TabId)))
            {
                bool has = HasRows(lists[id]);
                GameObject g = tabs[(int)id];
                if (g && g.activeSelf != has) { g.SetActive(has); relayout = true; }
                if (has && !found) { first = id; found = true; }
            }
            if (!HasRows(lists[currentTab])) { currentTab = first; listSignature = ""; relayout = true; }
            if (relayout) { LayoutTabs(); }
            foreach (TabId id in Enum.GetValues(typeof(TabId)))
            {
                GameObject g = tabs[(int)id];
                if (g) { TabMarks.Mark(g, id == currentTab); }
            }
        }

        private static bool HasRows(List<Entry> list) => list != null && list.Any(e => !e.Header);

        /// <summary>
        /// When the ids match the last drawn list, rows keep their places and only their text and
        /// hovers update. A new signature places every row from the top and sizes the content to
        /// the total height plus 4. The scroll returns to the top only when the tab changed.
        /// </summary>
        private void ApplyList()
        {
            List<Entry> list = lists[currentTab];
            string signature = string.Join("|", list.Select(e => e.Id));
            // Until the viewport has a laid-out rect, the width comes from the page size less 32,
            // never below 100.
            float width = Mathf.Max(100, viewport.rect.width > 1 ? viewport.rect.width : size.x - 32);
            bool rebuilt = signature != listSignature;
            bool tabChanged = currentTab != shownTab;
            if (rebuilt) { listSignature = signature; }
            shownTab = currentTab;
            // rows are reused, never destroyed
            while (rows.Count < list.Count) { rows.Add(new RowView(this, content)); }
            float y = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                RowView row = rows[i];
                if (i >= list.Count) { row.Root.gameObject.SetActive(false); continue; }
                Entry e = list[i];
                row.Root.gameObject.SetActive(true);
                if (rebuilt) { y = row.Place(e, y, width); }
                else { y += e.Header ? RowView.HeaderH : RowView.RowH; }
                row.Set(e, rebuilt);
            }
            if (rebuilt)
            {
                content.sizeDelta = new Vector2(content.sizeDelta.x, y + 4);
                if (scroll && tabChanged) { scroll.normalizedPosition = new Vector2(0, 1); }
            }
        }

        // --- click-to-wiki -------------------------------------------------------------------

        private void OpenWiki(string key)
        {
            // Unknown terms and a missing canvas do nothing. The tooltip is hidden before the wiki
            // opens.
            if (Wiki.Find(key) == null) { return; }
            Canvas canvas = RootCanvas;
            if (!canvas) { return; }
            UITooltip.HideTooltip();            // a tooltip cannot usefully hang over a wiki page
            WikiWindow.Open(canvas.transform, key);
        }

        /// <summary>
        /// Returns whether the text changed. A missing text object or an equal string leaves it
        /// untouched, so unchanged values are not set again each refresh.
        /// </summary>
        private static bool Sync(TMP_Text t, string text)
        {
            if (t == null || t.text == text) { return false; }
            t.text = text;
            return true;
        }

        // --- test seams ------

        internal string TabOfForTest => currentTab.ToString();
        /// <summary>
        /// Unknown names change nothing. A match clears the signature and marks the page dirty for
        /// the next Tick.
        /// </summary>
        internal void SelectTab(string name) { foreach (TabId t in Enum.GetValues(typeof(TabId))) { if (t.ToString() == name) { currentTab = t; listSignature = ""; dirty = true; } } }
        internal IEnumerable<string> LiveTabs => Enum.GetValues(typeof(TabId)).Cast<TabId>()
            .Where(t => tabs[(int)t] != null && tabs[(int)t].activeSelf).Select(t => t.ToString());
        internal string RowLabel(string id)
        { foreach (List<Entry> l in lists.Values) { Entry e = l.FirstOrDefault(x => x.Id == id); if (e != null) { return Tags.Replace(e.Label ?? "", ""); } } return null; }
        internal string RowValue(string id)
        { foreach (List<Entry> l in lists.Values) { Entry e = l.FirstOrDefault(x => x.Id == id); if (e != null) { return e.Value; } } return null; }
        internal string RowDrawn(string id) => RowFor(id)?.Drawn;
        internal bool RowExists(string id) => lists.Values.Any(l => l.Any(e => e.Id == id));
        internal bool RowShownInView(string id) => rows.Any(r => r.Root && r.Root.gameObject.activeSelf && r.IdForTest == id);
        internal IEnumerable<string> AllRowIds => lists.Values.SelectMany(l => l.Select(e => e.Id));
        internal string TileValue(string group, int index)
        {
            List<Tile> t = group == "vitals" ? vitals : group == "defences" ? defences : resists;
            return index >= t.Count ? null : t[index].ValueForTest;
        }
        internal bool TileLive(string group, int index) { List<Tile> t = group == "vitals" ? vitals : group == "defences" ? defences : resists; return index < t.Count && t[index].Live; }
        /// <summary>
        /// Marks dirty first so Tick refreshes despite the quarter-second wait; it still needs the
        /// page shown and sized.
        /// </summary>
        internal void ForceRefresh(Player p) { dirty = true; Tick(p); }
        internal void OpenWikiForTest(string key) => OpenWiki(key);
        /// <summary>
        /// The hover text of a row's label and value together: the meaning plus the explanation, or
        /// Compose when no explanation is set.
        /// </summary>
        internal string RowTip(string id)
        { foreach (List<Entry> l in lists.Values) { Entry e = l.FirstOrDefault(x => x.Id == id); if (e != null) { return e.Explain != null ? e.Meaning + "\n\n" + e.Explain() : Compose(e.Meaning, e.Sources, e.Row); } } return null; }
        internal string ValueTip(string id)
        { foreach (List<Entry> l in lists.Values) { Entry e = l.FirstOrDefault(x => x.Id == id); if (e != null) { return e.Explain != null ? e.Explain() : Compose("", e.Sources, e.Row); } } return null; }
        internal string TileTip(string group, int index)
        { List<Tile> t = group == "vitals" ? vitals : group == "defences" ? defences : resists; return index >= t.Count ? null : t[index].Hover.Text?.Invoke(); }
        internal IEnumerable<string> RowIdsOfTab => lists[currentTab].Select(e => e.Id);
        private RowView RowFor(string id) => rows.FirstOrDefault(r => r.Root && r.Root.gameObject.activeSelf && r.IdForTest == id);
        internal GameObject RowLabelObject(string id) => RowFor(id)?.LabelHover;
        internal GameObject RowLineObject(string id) => RowFor(id)?.Line;
        internal bool RowLineHasTip(string id) => RowFor(id)?.LineHasTip ?? false;
        internal GameObject RowObject(string id) => RowFor(id)?.Hover;
        internal GameObject TileObject(string group, int index)
        { List<Tile> t = group == "vitals" ? vitals : group == "defences" ? defences : resists; return index >= t.Count ? null : t[index].Root.gameObject; }
        internal GameObject AttrObject(int index) => attrs[index].RootObject;

        internal float ScrollY { get => content ? content.anchoredPosition.y : 0f; }

        // scrolled the way a mouse wheel scrolls it
        internal void ScrollForTest(float delta)
        { PointerEventData e = new PointerEventData(EventSystem.current) { scrollDelta = new Vector2(0, delta) }; scroll.OnScroll(e); }

        // the subjects a rule applies to, split by what they say: the hand, the target, damage types and ailments
        private static void SplitChips(Subject[] overs, out List<Subject> hand, out Subjects target, out List<Subject> types, out bool foreign)
            => SplitChips(overs, out hand, out target, out types, out foreign, out _, out _);

        /// <summary>
        /// Hand subjects are those in HandChips. A target subject sets vs; a damage type goes both
        /// to types and to target; ailments and stagger go to ails; anything else sets foreign.
        /// Null subjects leave everything empty.
        /// </summary>
        private static void SplitChips(Subject[] overs, out List<Subject> hand, out Subjects target, out List<Subject> types, out bool foreign, out bool vs, out List<Subject> ails)
        {
            hand = new List<Subject>(); target = new Subjects(); types = new List<Subject>(); foreign = false; vs = false;
            ails = new List<Subject>();
            if (overs == null) { return; }
            foreach (Subject x in overs)
            {
                SubjectGroup g = SubjectGroups.Of(x);
                if (HandChips.Contains(x)) { hand.Add(x); }
                else if (g == SubjectGroup.Target) { target.Add(x); vs = true; }
                else if (g == SubjectGroup.DamageType) { types.Add(x); target.Add(x); }
                else if (g == SubjectGroup.Ailment || g == SubjectGroup.Stagger) { ails.Add(x); }
                else { foreign = true; }
            }
        }

        // A reading is the value the line has with the weapon in hand, or the reason there is none.
        private Reading Read(Stat c, Subject[] overs, Hand h, Func<string> lineSources)
        {
            // No reading without a weapon, for lines with subjects outside these groups, or for
            // ailments on anything but ailment build-up. The line's hand subjects must all fit the
            // action in hand; if not, the reading only says what the line needs and what is held.
            if (h == null) { return null; }
            SplitChips(overs, out List<Subject> hand, out Subjects target, out List<Subject> types, out bool foreign,
                       out bool vs, out List<Subject> ails);
            if (foreign || (ails.Count > 0 && c != Stat.AilmentBuildPct)) { return null; }
            bool alt = hand.Contains(Subject.AltAttack);
            Attack attack = h.Attack;
            if (alt)
            {
                // A line for the alternate attack reads the effective alternate attack; a weapon
                // without one shows the not-held hint.
                attack = AltAttacks.Effective(h.Item, h.S);
                if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) { return NotHeld(hand, h); }
            }
            Subjects action = h.ActionOf(alt, attack);
            if (hand.Count > 0 && !action.FitsAll(hand.ToArray())) { return NotHeld(hand, h); }
            switch (c)
            {
                case Stat.CritChance:
                    return CritChance(h, alt, attack, action, target);
                case Stat.CritDamagePct:
                    return CritMultiplier(h, alt, action, target);
                case Stat.AttackSpeedPct:
                    // Attack speed answers only for weapons that are not spells and for lines with
                    // no target; cast speed answers the other way round, for spells.
                    return h.Profile.Combat != CombatCategory.Spell && target.Empty ? Pace(h, alt, attack, action, false) : null;
                case Stat.CastSpeedPct:
                    return h.Profile.Combat == CombatCategory.Spell && target.Empty ? Pace(h, alt, attack, action, true) : null;
                case Stat.DamagePct:
                    return vs ? null : Damage(h, alt, attack, types, lineSources);
                case Stat.AilmentBuildPct:
                    // one ailment per line, built up by the weapon in hand
                    if (ails.Count != 1 || vs || types.Count != 0) { return null; }
                    return Ailment(h, alt, attack, ails[0], lineSources);
                case Stat.ExtraProjectiles:
                case Stat.AdditionalProjectileChance:
                    return vs ? null : Shots(h, alt, attack, lineSources);
                case Stat.ProjectileChain:
                case Stat.ProjectileChainChance:
                    return vs ? null : Flight(h, Stat.ProjectileChain, Stat.ProjectileChainChance, lineSources);
                case Stat.ProjectileBounce:
                case Stat.ProjectileBounceChance:
                    return vs ? null : Flight(h, Stat.ProjectileBounce, Stat.ProjectileBounceChance, lineSources);
                case Stat.ProjectilePierce:
                case Stat.ProjectilePierceChance:
                    return vs ? null : Flight(h, Stat.ProjectilePierce, Stat.ProjectilePierceChance, lineSources);
                case Stat.AreaPct:
                    return !vs && target.Empty && hand.Count != 0 ? Area(h, alt, attack, false, lineSources) : null;
                case Stat.RangePct:
                    return !vs && target.Empty && hand.Contains(Subject.Melee) ? Area(h, alt, attack, true, lineSources) : null;
                case Stat.CostPct:
                    return hand.Count != 0 && target.Empty ? Stamina(h, alt, attack, lineSources) : null;
                case Stat.EitrCostPct:
                    return target.Empty ? (alt ? AltEitrCost(h, attack, lineSources) : EitrCost(h, lineSources)) : null;
                default: return null;
            }
        }

        /// <summary>
        /// The tooltip is built only on hover: the header, then each row with a name, then the
        /// line's own sources. An empty name adds the value alone as a note, and a null name adds
        /// nothing.
        /// </summary>
        private Reading Plain(Hand h, string value, Func<string> lineSources, params (string name, string value)[] rows)
        {
            return new Reading
            {
                Value = value,
                Explain = () =>
                {
                    StringBuilder sb = new StringBuilder(Header(h));
                    foreach ((string name, string v) in rows) { if (name != null) { sb.Append('\n').Append(name.Length == 0 ? v : TipRow(name, v)); } }
                    string rise = lineSources?.Invoke() ?? "";
                    if (rise.Length > 0) { sb.Append("\n\n").Append(rise); }
                    return sb.ToString();
                }
            };
        }

        private static string Dim(string s) => "<color=#9A9080>" + s + "</color>";

        /// <summary>
        /// A hint, not a value, so the line falls back to its own sum and shows this beneath.
        /// </summary>
        private Reading NoneOfIt(Hand h) => new Reading { NotHere = string.Format(L.Id("charsheet.loadout.no-type", "{0} deals none of this damage."), h.Name) };

        // Stagger shows what a blow adds to the bar; bleeding and poison show their chance; burning,
        // chill and shock show the build-up each blow adds.
        private Reading Ailment(Hand h, bool alt, Attack attack, Subject ail, Func<string> lineSources)
        {
            // Reads one dry blow of the weapon in hand; with no blow there is no reading.
            HitData hit = h.Blow(alt, attack);
            if (hit == null) { return null; }
            HitData.DamageTypes d = hit.m_damage;
            if (ail == Subject.Staggering)
            {
                // Stagger of one blow is its total stagger damage times the hit's stagger
                // multiplier; 0.05 or less means the weapon adds none.
                float stagger = d.GetTotalStaggerDamage() * hit.m_staggerMultiplier;
                if (stagger <= 0.05f) { return NoneOfIt(h); }
                return Plain(h, F1(stagger), lineSources,
                    (L.Id("charsheet.loadout.stagger", "Stagger per blow"), F1(stagger)),
                    ("", Dim(L.Id("charsheet.loadout.stagger-note", "Before the enemy's armour and resistances; it staggers when its bar fills."))));
            }
            if (ail == Subject.Bleeding || ail == Subject.Poisoning)
            {
                AilmentGauges.Kind kind = ail == Subject.Bleeding ? AilmentGauges.Kind.Bleed : AilmentGauges.Kind.Poison;
                // a bleed may also come from pierce damage when the tree allows it
                if (AilmentDamage.Component(d, ail) <= 0.05f &&
                    (kind != AilmentGauges.Kind.Bleed || d.m_pierce <= 0.05f
                     || !h.S.Has(Stat.AilmentSource))) { return NoneOfIt(h); }
                float chance = AilmentGauges.ShownChance(kind, hit, h.P, out float from, out float flat,
                    out float inc, out float more);
                // The breakdown runs base chance, added chance (shown only when not near zero),
                // increases and more, and the result.
                return Plain(h, P0(chance), lineSources,
                    (L.Id("charsheet.loadout.base-chance", "Base chance"), P0(from)),
                    (Mathf.Abs(flat) > 0.0005f ? L.Id("charsheet.loadout.added", "Added to the base") : null,
                        (flat >= 0f ? "+" : "−") + P1(Mathf.Abs(flat))),
                    (L.Id("charsheet.loadout.increases", "Increased and more"),
                        (inc >= 0f ? "+" : "−") + P0(Mathf.Abs(inc)) + (Mathf.Abs(more - 1f) > 0.0005f ? ", ×" + F2(more) : "")),
                    (L.Id("charsheet.loadout.result", "Result"), P0(chance)),
                    ("", Dim(L.Id("charsheet.loadout.chance-note", "Against an enemy with no resistance to it; every full 100% is one more for sure."))));
            }
            if (ail != Subject.Burning && ail != Subject.Chill && ail != Subject.Shock) { return null; }
            // Each elemental ailment reads its own damage share; 0.05 or less means the weapon
            // cannot build it.
            float share = ail == Subject.Chill ? d.m_frost : ail == Subject.Burning ? d.m_fire : d.m_lightning;
            if (share <= 0.05f) { return NoneOfIt(h); }
            float time = AilmentGauges.ShownBuild(ail, hit, h.P, out _, out _);
            return Plain(h, "×" + F2(time), lineSources,
                (L.Id("charsheet.loadout.build", "Build-up of each blow"), "×" + F2(time)),
                ("", Dim(L.Id("charsheet.loadout.build-note", "Its chance is the share of the enemy's threshold a blow fills, so it is the enemy's."))));
        }

        // How many fly: crossbows show their magazine, everything else the extra projectiles and the
        // chance of one more.
        private Reading Shots(Hand h, bool alt, Attack attack, Func<string> lineSources)
        {
            // Only projectile weapons answer; anything else shows the line's own sum.
            if (!h.Ranged) { return null; }
            Attack a = h.Swung(alt, attack);
            if (h.Profile.Kind == WeaponKind.Crossbows)
            {
                // A crossbow with a whole count of 3 and an exact capacity of 3.4 reads "3 + 40%".
                int whole = CrossbowMagazine.Capacity(h.Item, h.S, false, out float exact);
                float fraction = exact - Mathf.Floor(exact);
                string shown = whole.ToString() + (fraction > 0.0005f ? " + " + P0(fraction) : "");
                return Plain(h, shown, lineSources, (L.Id("charsheet.loadout.magazine", "Bolts per reload"), shown));
            }
            // Flat extra projectiles become a sure count through Discrete.Count, and the chance is
            // added on top by Overflowing.
            int sure = Discrete.Count(ProjectileMods.AdditionalFlat(h.Profile.Kind, h.S, a));
            float chance = ProjectileMods.AdditionalChance(h.Profile.Kind, h.S, a);
            return Plain(h, Overflowing(sure, chance), lineSources,
                (L.Id("charsheet.loadout.extra-shots", "Additional projectiles"), Overflowing(sure, chance)),
                ("", Dim(L.Id("charsheet.loadout.overflow-note", "Every full 100% of the chance is one more for sure; the rest is rolled once per attack."))));
        }

        /// <summary>
        /// Whole chances turn into sure projectiles and the remainder shows as a per cent: 2 sure
        /// with a chance of 1.3 reads "+3 · 30%". The tiny addition keeps a chance that float
        /// rounding leaves a hair under a whole number counted as that whole.
        /// </summary>
        private static string Overflowing(int sure, float chance)
        {
            int whole = Mathf.FloorToInt(Mathf.Max(0f, chance) + 0.00001f);
            float fraction = Mathf.Max(0f, chance) - whole;
            return "+" + (sure + whole) + (fraction > 0.0005f ? " · " + P0(fraction) : "");
        }

        // chain, bounce and pierce of the projectiles in hand; piercing is crossbows only
        private Reading Flight(Hand h, Stat count, Stat chance, Func<string> lineSources)
        {
            // Projectile weapons and bombs answer; piercing answers only for crossbows and
            // otherwise says so.
            if (!h.Ranged && h.Profile.Kind != WeaponKind.Bombs) { return null; }
            if (count == Stat.ProjectilePierce && h.Profile.Kind != WeaponKind.Crossbows)
            { return new Reading { NotHere = string.Format(L.Id("charsheet.loadout.not-held", "Only {0}. In hand now: {1}."), SubjectText.Say(Subject.Crossbows), h.Name) }; }
            WeaponKind w = h.Profile.Kind;
            int sure = Discrete.Count(ProjectileMods.Of(h.S, count, w));
            float p = ProjectileMods.Of(h.S, chance, w);
            // The breakdown has no row of its own, only the note and the line's sources.
            return Plain(h, Overflowing(sure, p), lineSources,
                (null, null),
                ("", Dim(L.Id("charsheet.loadout.overflow-note", "Every full 100% of the chance is one more for sure; the rest is rolled once per attack."))));
        }

        // The area or reach of a swing, from the scope the swing in hand is counted in.
        private Reading Area(Hand h, bool alt, Attack attack, bool reach, Func<string> lineSources)
        {
            // Pickaxes and attacks other than horizontal, vertical and area swings give no
            // reading.
            Attack a = alt ? attack : h.Attack;
            if (a == null || h.Profile.Kind == WeaponKind.Pickaxes) { return null; }
            Attack.AttackType t = a.m_attackType;
            if (t != Attack.AttackType.Horizontal && t != Attack.AttackType.Vertical && t != Attack.AttackType.Area) { return null; }
            if (reach && t == Attack.AttackType.Area) { return null; }   // centred on the target, so no reach
            Subjects scope = Blasts.SwingScope(h.Profile, alt, Slams.IsSlam(a));
            float factor = reach ? Blasts.RangeFactor(h.S, scope) : Blasts.AreaFactor(h.S, scope);
            string what = reach ? L.Id("charsheet.loadout.reach", "Reach of the swing") : L.Id("charsheet.loadout.area", "Area of the swing");
            return Plain(h, "×" + F2(factor), lineSources, (what, "×" + F2(factor)));
        }

        // the stamina of the attack in hand, read with the primary or secondary attack assumed
        private Reading Stamina(Hand h, bool alt, Attack attack, Func<string> lineSources)
        {
            // Works on a clone of the attack, so the game's own attack is left as it is.
            Attack a = h.Swung(alt, attack);
            if (a == null || a.m_attackStamina <= 0f) { return null; }
            bool? old = SecondaryAttacks.Assume;
            // The assumption is set while the game prices the attack and restored in finally, even
            // if pricing throws.
            SecondaryAttacks.Assume = alt;
            float stamina;
            try { stamina = a.GetAttackStamina(); }
            finally { SecondaryAttacks.Assume = old; }
            // The breakdown shows the attack's base stamina and what it costs after every change.
            return Plain(h, F1(stamina), lineSources, (L.Id("charsheet.row.stamina", "Stamina per attack"), F1(a.m_attackStamina) + " → " + F1(stamina)));
        }

        // a sceptre's primary attack is priced as the Smite it triggers
        private Reading EitrCost(Hand h, Func<string> lineSources)
        {
            // Attacks that cost no eitr give no reading.
            Attack a = h.Attack;
            if (a == null || a.m_attackEitr <= 0f) { return null; }
            // A sceptre's primary attack, one not made by an alternate attack, is priced as the
            // Smite it triggers.
            bool smite = Sceptres.Is(h.Item) && AltAttacks.MadeBy(a) == null;
            float eitr = smite ? PassiveTree.Gems.SmiteGem.Price(h.P, h.Item) : a.GetAttackEitr(h.P, h.Item);
            string what = smite ? L.Id("charsheet.row.eitr-smite", "Eitr per Smite trigger") : L.Id("charsheet.row.eitr", "Eitr per attack");
            return Plain(h, F1(eitr), lineSources, (what, F1(a.m_attackEitr) + " → " + F1(eitr)));
        }

        // the eitr of the alternate attack in hand, read with the secondary attack assumed
        private Reading AltEitrCost(Hand h, Attack a, Func<string> lineSources)
        {
            if (a == null || a.m_attackEitr <= 0f) { return null; }
            bool? old = SecondaryAttacks.Assume;
            SecondaryAttacks.Assume = true;
            float eitr;
            try { eitr = a.GetAttackEitr(h.P, h.Item); }
            finally { SecondaryAttacks.Assume = old; }
            return Plain(h, F1(eitr), lineSources, (L.Id("charsheet.row.eitr", "Eitr per attack"), F1(a.m_attackEitr) + " → " + F1(eitr)));
        }

        /// <summary>
        /// Subjects with no wording are dropped and repeats merged. When none is left there is no
        /// reading, and the line shows its own sum with no hint.
        /// </summary>
        private Reading NotHeld(List<Subject> chips, Hand h)
        {
            List<string> say = chips.Select(SubjectText.Say).Where(x => x.Length > 0).Distinct().ToList();
            return say.Count == 0 ? null
                : new Reading { NotHere = string.Format(L.Id("charsheet.loadout.not-held", "Only {0}. In hand now: {1}."), string.Join(", ", say), h.Name) };
        }

        private string Header(Hand h) => "<color=#E8C77A>" + string.Format(L.Id("charsheet.loadout.with", "With {0} in hand"), h.Name) + "</color>";

        /// <summary>
        /// The shown chance is clamped to 0..1; its breakdown is built only on hover.
        /// </summary>
        private Reading CritChance(Hand h, bool alt, Attack attack, Subjects action, Subjects target)
        {
            StatSet s = h.S;
            // what the game's own hit-side query answers for this action
            float chance = Mathf.Clamp01(CriticalHits.Weapon(h.Profile, s, target, alt, null, action));
            return new Reading { Value = P1(chance), Explain = () => CritChanceTip(h, alt, action, target, chance) };
        }

        // the arithmetic combat uses, source by source
        internal static Tally CritChanceSources(Hand h, bool alt, Subjects action, Subjects target,
            out float basis, out float own, out float localFlat, out float localBasis)
        {
            // The weapon's own base is its rolled value, or the profile's base when the roll is
            // negative. basis = (own + local flat) × local basis, so 5% with +2% and ×1.5 gives
            // 10.5%. The tally collects crit chance rules unscoped, for the fighting subjects
            // (plus alt), for the target, and for the rest of the action through HitContext.Except
            // with the scopes already asked left out.
            StatSet s = h.S;
            own = PassiveTree.Loot.ItemBaseRolls.CritChance(h.Item);
            if (own < 0f) { own = CritBase.Of(h.Profile); }
            localFlat = PassiveTree.Loot.GearEvaluator.CritFlat(s);
            localBasis = PassiveTree.Loot.GearEvaluator.CritBasis(s);
            basis = (own + localFlat) * localBasis;
            Subjects fighting = Subjects.Fighting(h.Profile);
            if (alt) { fighting.Add(Subject.AltAttack); }
            Subjects actionAndTarget = action; actionAndTarget.AddAll(target);
            Tally t = new Tally();
            s.SourceRows(Stat.CritChance, Subjects.None, t.Add);
            s.SourceRows(Stat.CritChance, fighting.Slotted(), t.Add);
            if (!target.Empty) { s.SourceRows(Stat.CritChance, target.Slotted(), t.Add); }
            s.SourceRows(Stat.CritChance, HitContext.Except(actionAndTarget, fighting.Slotted(), Subjects.Fighting(h.Profile).Slotted(), target.Slotted()), t.Add);
            return t;
        }

        /// <summary>
        /// The last line writes the formula out: basis 10.5%, flat 2% and an increase of 50% read
        /// "(10.5% + 2%) × (1 + 50%)". The multiplier and the game's ceiling appear only when they
        /// change the result.
        /// </summary>
        private string CritChanceTip(Hand h, bool alt, Subjects action, Subjects target, float chance)
        {
            float basis, own, localFlat, localBasis;
            Tally t = CritChanceSources(h, alt, action, target, out basis, out own, out localFlat, out localBasis);
            StringBuilder sb = new StringBuilder(Header(h));
            sb.Append('\n').Append(TipRow(L.Id("charsheet.loadout.weapon-base", "Weapon base"), P1(own)));
            List<string> own_bits = new List<string>();
            if (Mathf.Abs(localFlat) > 0.00005f) { own_bits.Add((localFlat >= 0f ? "+" : "−") + P1(Mathf.Abs(localFlat))); }
            if (Mathf.Abs(localBasis - 1f) > 0.0005f) { own_bits.Add("×" + F2(localBasis)); }
            if (own_bits.Count > 0) { sb.Append('\n').Append(TipRow(L.Id("charsheet.loadout.weapon-own", "The weapon's own modifiers"), string.Join(", ", own_bits))); }
            t.Sum(out float flat, out float inc, out float more);
            string rise = t.Lines(true, true, true);
            if (rise.Length > 0) { sb.Append("\n\n").Append(rise); }
            sb.Append("\n\n").Append(TipRow(L.Id("charsheet.loadout.result", "Result"), P1(chance)));
            // the worked formula, and the game's ceiling when it bites before 100%
            sb.Append('\n').Append("<color=#9A9080>(" + P1(basis) + " + " + P1(flat) + ") × (1 + " + P0(inc) + ")"
                + (Mathf.Abs(more - 1f) > 0.0005f ? " × " + F2(more) : "")
                + (CriticalHits.Ceiling < 1f ? "  ≤ " + P0(CriticalHits.Ceiling) : "") + "</color>");
            return sb.ToString();
        }

        /// <summary>
        /// With CritNoBonus held the multiplier is 1; otherwise the bonus scales it. The tooltip
        /// collects the rules over the same scopes, each asked once.
        /// </summary>
        private Reading CritMultiplier(Hand h, bool alt, Subjects action, Subjects target)
        {
            StatSet s = h.S;
            Subjects ctx = action; ctx.AddAll(target);
            float bonus = CriticalHits.Bonus(h.Profile, s, target, alt, ctx);
            float mult = s.Has(Stat.CritNoBonus) ? 1f : CriticalHits.Scale(1f, bonus);
            return new Reading
            {
                Value = "×" + F2(mult),
                Explain = () =>
                {
                    Tally t = new Tally();
                    s.SourceRows(Stat.CritDamagePct, Subjects.None, t.Add);
                    if (!target.Empty) { s.SourceRows(Stat.CritDamagePct, target.Slotted(), t.Add); }
                    s.SourceRows(Stat.CritDamagePct, Subjects.Fighting(h.Profile).Slotted(), t.Add);
                    if (alt) { s.SourceRows(Stat.CritDamagePct, Subjects.Of(Subject.AltAttack).Slotted(), t.Add); }
                    s.SourceRows(Stat.CritDamagePct, HitContext.Except(ctx, Subjects.Fighting(h.Profile).Slotted(),
                        target.Slotted(), Subjects.Of(Subject.AltAttack).Slotted()), t.Add);
                    StringBuilder sb = new StringBuilder(Header(h));
                    sb.Append('\n').Append(TipRow(L.Id("charsheet.loadout.mult-base", "Base multiplier"), "×" + F2(1.5f)));
                    string rise = t.Lines(true, true, false);
                    if (rise.Length > 0) { sb.Append("\n\n").Append(rise); }
                    sb.Append("\n\n").Append(TipRow(L.Id("charsheet.loadout.result", "Result"), "×" + F2(mult)));
                    sb.Append('\n').Append("<color=#9A9080>×" + F2(1.5f) + " + " + P1(bonus) + "</color>");
                    return sb.ToString();
                }
            };
        }

        /// <summary>
        /// The value is blows per second, 1 / swing, so 0.8 s reads "1.25/s", with "~" when the
        /// swing is sustained. A swing of 0 or less gives no reading. Cast speed leaves out the
        /// action-scoped rules in its tooltip.
        /// </summary>
        private Reading Pace(Hand h, bool alt, Attack attack, Subjects action, bool cast)
        {
            StatSet s = h.S;
            Attack a = alt ? attack : null;
            float swing = Preview.Swing(h.Item, s, out bool sustained, a);
            if (swing <= 0f) { return null; }
            float factor = Effects.SwingFactor(h.P, s, h.Item, h.Profile, h.Profile.Combat, alt, ProjectileMods.IsProjectileAttack(attack), attack != null && Slams.IsSlam(attack), attack != null && attack.m_harvest);
            Stat stat = cast ? Stat.CastSpeedPct : Stat.AttackSpeedPct;
            return new Reading
            {
                Value = (sustained ? "~" : "") + F2(1f / swing) + L.Id("charsheet.unit.persec", "/s"),
                Explain = () =>
                {
                    Tally t = new Tally();
                    s.SourceRows(stat, Subjects.None, t.Add);
                    s.SourceRows(stat, Subjects.WeaponOnly(h.Profile).Slotted(), t.Add);
                    if (alt) { s.SourceRows(stat, Subjects.Of(Subject.AltAttack).Slotted(), t.Add); }
                    if (!cast) { s.SourceRows(stat, HitContext.Except(action, Subjects.WeaponOnly(h.Profile).Slotted(),
                        Subjects.Of(Subject.AltAttack).Slotted(),
                        Subjects.Of(Subject.Reap).Slotted()), t.Add); }
                    StringBuilder sb = new StringBuilder(Header(h));
                    string rise = t.Lines(true, true, false);
                    if (rise.Length > 0) { sb.Append("\n\n").Append(rise); }
                    sb.Append("\n\n").Append(TipRow(L.Id("charsheet.loadout.speed", "Speed of the swing"), "×" + F2(factor)));
                    sb.Append('\n').Append(TipRow(L.Id("charsheet.loadout.swing", "Time between blows"), F2(swing) + " " + L.Id("charsheet.unit.sec", "s")));
                    return sb.ToString();
                }
            };
        }

        /// <summary>
        /// Total sums the base damage and every typed share. The line's value is the share of its
        /// own types, or all of it when it names none; 0.05 or less gives a hint instead. The
        /// tooltip lists each chosen type as the weapon's value → the blow's value.
        /// </summary>
        private Reading Damage(Hand h, bool alt, Attack attack, List<Subject> types, Func<string> lineSources)
        {
            HitData hit = h.Blow(alt, attack);
            if (hit == null) { return null; }
            HitData.DamageTypes typed = hit.m_damage;
            float total = typed.m_damage;
            foreach (DmgType t in DamageModel.All) { total += DamageModel.Get(ref typed, t); }
            if (total <= 0f) { return null; }
            float part = 0f;
            foreach (DmgType t in DamageModel.All) { if (Selected(t)) { part += DamageModel.Get(ref typed, t); } }
            if (types.Count == 0) { part = total; }
            if (part <= 0.05f) { return new Reading { NotHere = string.Format(L.Id("charsheet.loadout.no-type", "{0} deals none of this damage."), h.Name) }; }
            return new Reading { Value = F1(part), Explain = () =>
            {
                StringBuilder sb = new StringBuilder(Header(h));
                HitData.DamageTypes hc = h.Item.GetDamage();
                foreach (DmgType t in DamageModel.All)
                {
                    float share = DamageModel.Get(ref typed, t);
                    if (share <= 0.05f || !Selected(t)) { continue; }
                    sb.Append('\n').Append(TipRow(TypeLabel(t), F1(DamageModel.Get(ref hc, t)) + " → " + F1(share)));
                }
                string rise = lineSources?.Invoke() ?? "";
                if (rise.Length > 0) { sb.Append("\n\n").Append(rise); }
                sb.Append("\n\n").Append(TipRow(L.Id("charsheet.loadout.result", "Result"), F1(part)));
                sb.Append('\n').Append("<color=#9A9080>" + L.Id("charsheet.loadout.damage-note", "One blow, before the enemy's armour and resistances; skill spread at its middle.") + "</color>");
                return sb.ToString();
            } };
            // A type counts when any listed subject fits the subjects built from that type; with
            // no types listed every type counts.
            bool Selected(DmgType t) { if (types.Count == 0) { return true; } Subjects k = new Subjects(); HitContext.AddType(ref k, t); return types.Any(k.Fits); }
        }

        /// <summary>
        /// Any type not listed reads as spirit.
        /// </summary>
        internal static string TypeLabel(DmgType t)
        {
            switch (t)
            {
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

        // --- the stats this page walks ---------------------------------------------------------

        private IEnumerable<Mod> AllMods(StatSet s)
        {
            // Totals come as native values, multiplier totals as More, then alternate mods and
            // rules as they are. Each collection is copied to a list before it is walked.
            foreach (KeyValuePair<Stat, float> kv in s.All.ToList()) { yield return new Mod(kv.Key, kv.Value, false); }
            foreach (KeyValuePair<Stat, float> kv in s.AllMore.ToList()) { yield return new Mod(kv.Key, kv.Value, false) { Form = Form.More }; }
            foreach (Mod m in s.AllAlt.ToList()) { yield return m; }
            foreach (Mod m in s.Rules.ToList()) { yield return m; }
        }

        // the game's status effects, each marked as coming from worn gear or from a buff
        private static IEnumerable<(SE_Stats, StatSource, ItemDrop.ItemData)> GameEffects(Player p)
        {
            // Effects of equipped items map to that item by name hash. Set effects map to no
            // single item unless an item's own effect has the same hash. The tree's own effect and
            // effects without stats are left out; the rest count as buffs.
            Dictionary<int, ItemDrop.ItemData> fromGear = new Dictionary<int, ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in p.GetInventory().GetEquippedItems())
            {
                if (item.m_shared.m_equipStatusEffect != null) { fromGear[item.m_shared.m_equipStatusEffect.NameHash()] = item; }
                if (item.m_shared.m_setStatusEffect != null && !fromGear.ContainsKey(item.m_shared.m_setStatusEffect.NameHash()))
                { fromGear[item.m_shared.m_setStatusEffect.NameHash()] = null; }
            }
            foreach (StatusEffect effect in p.GetSEMan().GetStatusEffects())
            {
                SE_Stats stats = effect as SE_Stats;
                if (stats == null || effect is SE_PassiveTree) { continue; }
                int hash = effect.NameHash();
                yield return (stats, fromGear.ContainsKey(hash) ? StatSource.Equipment : StatSource.Buff,
                              fromGear.TryGetValue(hash, out ItemDrop.ItemData gear) ? gear : null);
            }
        }

        /// <summary>
        /// Nothing when equipment defences are off, and only items that count are listed.
        /// </summary>
        private static IEnumerable<(ItemDrop.ItemData, DefenceValues)> WornDefences(Player p)
        {
            if (!EquipmentDefences.Enabled) { yield break; }
            StatSet s = Progress.Current?.Stats;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetEquippedItems())
            {
                if (!EquipmentDefences.Counts(item)) { continue; }
                yield return (item, EquipmentDefences.Local(item, s));
            }
        }

        // --- tables -----------------------------------------------------------------------------

        private static readonly (StatSource, string, string)[] GroupNames =
        {
            (StatSource.Base, "base", "Base"),
            (StatSource.Tree, "tree", "Skill tree"),
            (StatSource.Craft, "craft", "Craft tree"),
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
        /// Tile order. Fire, frost and lightning count the elemental stat in their own points;
        /// spirit has no stat and no points of its own. Terms are the wiki keys the tiles open.
        /// </summary>
        private static readonly ResistDef[] ResistDefs =
        {
            new ResistDef { OwnStat = Stat.FireResistPct, Type = Subject.Fire, Term = "fire-frost", Icon = "stat:resist-fire", Token = "$inventory_fire",
                Own = s => s.Get(Stat.FireResistPct) + s.Get(Stat.ElementalResistPct), Vanilla = HitData.DamageType.Fire },
            new ResistDef { OwnStat = Stat.FrostResistPct, Type = Subject.Frost, Term = "frost", Icon = "stat:resist-frost", Token = "$inventory_frost",
                Own = s => s.Get(Stat.FrostResistPct) + s.Get(Stat.ElementalResistPct), Vanilla = HitData.DamageType.Frost },
            new ResistDef { OwnStat = Stat.LightningResistPct, Type = Subject.Lightning, Term = "shock", Icon = "stat:resist-lightning", Token = "$inventory_lightning",
                Own = s => s.Get(Stat.LightningResistPct) + s.Get(Stat.ElementalResistPct), Vanilla = HitData.DamageType.Lightning },
            new ResistDef { OwnStat = Stat.PoisonResistPct, Type = Subject.Poison, Term = "poison", Icon = "stat:resist-poison", Token = "$inventory_poison",
                Own = s => s.Get(Stat.PoisonResistPct), Vanilla = HitData.DamageType.Poison },
            new ResistDef { Type = Subject.Spirit, Term = "spirit-damage", Icon = "stat:resist-spirit", Token = "$inventory_spirit",
                Own = s => 0f, Vanilla = HitData.DamageType.Spirit },
        };

        // stats the tiles and fixed rows already show
        private static readonly HashSet<Stat> OnSheet = new HashSet<Stat>
        {
            Stat.MaxHealthPct, Stat.MaxStaminaPct, Stat.MaxEitrPct, Stat.ShieldPct, Stat.MoveSpeedPct, Stat.ArmorPct, Stat.DefencesPct,
            Stat.EvasionRatingPct, Stat.BlockPowerPct, Stat.ParryBonusPct, Stat.DamageTakenPct, Stat.ShieldRegenPct, Stat.HealthRegenPct,
            Stat.StaminaRegenPct, Stat.EitrRegenPct, Stat.CarryWeightFlat, Stat.AttrStrength, Stat.AttrDexterity, Stat.AttrIntelligence,
            Stat.AttrFerocity, Stat.AttrPrescience, Stat.AttrAugury, Stat.ResistancePct, Stat.FireResistPct, Stat.FrostResistPct,
            Stat.LightningResistPct, Stat.PoisonResistPct, Stat.ElementalResistPct,
        };

        /// <summary>
        /// The types that have their own resistance tile, plus elemental; rules over only these are
        /// shown by the tiles instead of as rows.
        /// </summary>
        private static readonly HashSet<Subject> ResistTiles = new HashSet<Subject>
        { Subject.Fire, Subject.Frost, Subject.Lightning, Subject.Poison, Subject.Spirit, Subject.Elemental };

        /// <summary>
        /// Tags match exactly; a damage tag also matches anything starting with "weapon-".
        /// </summary>
        private static readonly string[] DefenceTags = { "defense", "armor", "block", "parry", "dodge", "shield", "weather" };
        private static readonly string[] DamageTagNames = { "damage", "crit", "melee", "magic", "proj", "ailment", "bleed", "stun", "onslaught", "strike", "thorns", "area", "combo", "unarmed", "bomb", "sprint" };
        /// <summary>
        /// Defence and damage words are searched for in the stat's enum name, ignoring case, with
        /// defence words tried first.
        /// </summary>
        private static readonly string[] DefenceWords = { "Resist", "Armor", "Armour", "Evasion", "Dodge", "Block", "Parry", "Stagger", "Fortif", "Endurance", "Steadfast", "DamageTaken", "Reflect", "Regen", "Restore", "MaxHealth", "MaxStamina", "MaxEitr", "Immun", "Glanc", "Shield" };
        private static readonly string[] DamageWords = { "Dmg", "Damage", "Crit", "Attack", "Spd_", "Cast", "Spell", "Skill", "Proj", "Arrow", "Bolt", "Chain", "Pierce", "Ailment", "Bleed", "Burn", "Poison", "Shock", "Stun", "Leech", "Lifesteal", "Execute", "Penetration", "Conversion", "Area", "Knockback" };

        // subjects that say which weapon or action is in hand
        private static readonly HashSet<Subject> HandChips = new HashSet<Subject>
        {
            Subject.Swords, Subject.Knives, Subject.Clubs, Subject.Polearms, Subject.Spears, Subject.Axes, Subject.Bows, Subject.Crossbows,
            Subject.ElementalMagic, Subject.BloodMagic, Subject.Scepters, Subject.Traps, Subject.Pickaxes, Subject.Bombs, Subject.Torch,
            Subject.Fists, Subject.Staves, Subject.OneHanded, Subject.TwoHanded, Subject.Paired, Subject.Shooting, Subject.Magical,
            Subject.Throwing, Subject.TwoHandedMelee, Subject.Melee, Subject.Ranged, Subject.Spell, Subject.Projectile, Subject.Strike,
            Subject.Slam, Subject.Attack, Subject.Cast, Subject.PrimaryAttack, Subject.AltAttack,
        };

        // --- views ------------------------------------------------------------------------------

        // One line of a list: a label with its own hover and wiki click, and a value with its sources.
        private sealed class RowView
        {
            /// <summary>
            /// ApplyList also adds these heights for rows it does not place again, so they must
            /// stay equal to what Place uses.
            /// </summary>
            public const float RowH = 25f;
            public const float HeaderH = 30f;
            private readonly CharacterSheet owner;
            public readonly RectTransform Root;
            private readonly RectTransform line;
            private readonly TMP_Text label;
            private readonly TMP_Text value;
            private readonly TermSense sense;
            private readonly RectTransform labelZone;
            private readonly RectTransform valueZone;
            private readonly UITooltip labelTip;
            private readonly UITooltip valueTip;
            private readonly StatHover labelHover;
            private readonly StatHover valueHover;
            private readonly RowGlow glow;
            private float width;
            private Entry last;

            /// <summary>
            /// The plate behind the row lights on hover and catches the pointer. Label and value
            /// draw no raycasts, so the two invisible zones carry the hovers, and TermSense watches
            /// the label for its link.
            /// </summary>
            public RowView(CharacterSheet owner, Transform parent)
            {
                this.owner = owner;
                Root = CharacterSheet.Rect("Row", parent);
                Image plate = Root.gameObject.AddComponent<Image>();
                glow = Root.gameObject.AddComponent<RowGlow>();
                glow.Plate = plate;
                glow.Off();
                label = owner.Text(Root, 15f, PassiveTree.Gems.GemBoardLook.Text.Body, TextAlignmentOptions.Left);
                value = owner.Text(Root, 15f, PassiveTree.Gems.GemBoardLook.Text.Accent, TextAlignmentOptions.Right);
                line = CharacterSheet.Rect("Separator", Root);
                PassiveTree.Gems.GemBoardLook.Copy(PassiveTree.Gems.GemBoardLook.FindImage(owner.gui.m_crafting, "panel_separator"), line, new Color(0.15f, 0.12f, 0.07f, 1f));
                value.raycastTarget = false;
                labelZone = Zone("LabelZone", out labelHover, out labelTip);
                valueZone = Zone("ValueZone", out valueHover, out valueTip);
                sense = TermSense.Attach((TextMeshProUGUI)label, null);
            }

            // an invisible hit area with its own hover and tooltip
            private RectTransform Zone(string name, out StatHover hover, out UITooltip zoneTip)
            {
                // A fully transparent Image still receives raycasts, which lets an empty-looking
                // area hold a hover and a tooltip.
                RectTransform r = CharacterSheet.Rect(name, Root);
                r.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
                hover = r.gameObject.AddComponent<StatHover>();
                hover.Owner = owner;
                zoneTip = owner.AddTip(r.gameObject);
                hover.Tooltip = zoneTip;
                return r;
            }

            // the hit areas cover the text actually drawn
            private void FitZones()
            {
                // Zones exist only on value rows, and the value zone only when there is a value.
                // The label zone covers the drawn label plus 2, at most the width less 146; the
                // value zone covers the drawn value plus 4, at most 134, flush right.
                bool live = last != null && !last.Header;
                labelZone.gameObject.SetActive(live);
                valueZone.gameObject.SetActive(live && !string.IsNullOrEmpty(last.Value));
                if (!live) { return; }
                float lw = Mathf.Min(label.GetPreferredValues(label.text).x + 2f, width - 6f - 140f);
                float vw = Mathf.Min(value.GetPreferredValues(value.text).x + 4f, 134f);
                CharacterSheet.Place(labelZone, 6f, 2f, lw, 21f);
                CharacterSheet.Place(valueZone, width - 8f - vw + 2f, 2f, vw, 21f);
            }

            public string IdForTest => last?.Id;
            internal string Drawn => CharacterSheet.Tags.Replace(label.text ?? "", "") + " | " + CharacterSheet.Tags.Replace(value.text ?? "", "");
            internal GameObject Hover => valueZone.gameObject;
            internal GameObject LabelHover => labelZone.gameObject;
            internal GameObject Line => Root.gameObject;
            internal bool LineHasTip => Root.GetComponent<UITooltip>() != null;

            // rebound on every Set, so the hovers always carry the row's current source
            private void Bind(Entry e)
            {
                // The label hover carries the term, so clicking the label opens the wiki; the
                // value hover has no term and shows the breakdown. Both read the entry when
                // hovered, so the text is current at that moment.
                labelHover.Term = e.Term;
                labelHover.Topic = e.Topic ?? "";
                labelHover.Text = e.Header ? null : (Func<string>)(() => e.Meaning);
                valueHover.Term = null;
                valueHover.Topic = e.Topic ?? "";
                valueHover.Text = e.Header ? null : (Func<string>)(() => e.Explain != null ? e.Explain() : CharacterSheet.Compose("", e.Sources, e.Row));
            }

            public float Place(Entry e, float y, float w)
            {
                // Headers are 30 high with the separator along their bottom and no value. Rows are
                // 25 high, with the label on the left up to the width less 146 and the value in
                // 130 on the right. Returns the y just below the row.
                float h = e.Header ? HeaderH : RowH;
                Root.pivot = Root.anchorMin = Root.anchorMax = new Vector2(0, 1);
                Root.anchoredPosition = new Vector2(2, -y);
                Root.sizeDelta = new Vector2(w - 2, h);
                if (e.Header)
                {
                    CharacterSheet.Place(label, 6, 6, w - 12, 22);
                    line.gameObject.SetActive(true);
                    line.anchorMin = new Vector2(0, 0);
                    line.anchorMax = new Vector2(1, 0);
                    line.pivot = new Vector2(0.5f, 0);
                    line.anchoredPosition = new Vector2(0, 0);
                    line.sizeDelta = new Vector2(-4, 2);
                    value.gameObject.SetActive(false);
                }
                else
                {
                    line.gameObject.SetActive(false);
                    value.gameObject.SetActive(true);
                    CharacterSheet.Place(label, 6, 2, w - 6 - 140, 21);
                    CharacterSheet.Place(value, w - 138, 2, 130, 21);
                }
                width = w;
                FitZones();
                return y + h;
            }

            public void Set(Entry e, bool placed)
            {
                // nothing drawn changed: only the hovers follow the new entry
                if (!placed && last != null && last.Id == e.Id && label.text == e.Label
                    && (e.Header || value.text == (e.Value ?? "")))
                {
                    last = e;
                    Bind(e);
                    return;
                }
                // A row taking a different entry loses its glow, so it does not stay lit from the
                // pointer of the row it showed before.
                if (last == null || last.Id != e.Id) { glow.Off(); }
                last = e;
                if (e.Header)
                {
                    PassiveTree.Gems.GemBoardLook.Style(label, owner.gui, PassiveTree.Gems.GemBoardLook.Text.Name);
                    label.fontSize = 17;
                    label.text = e.Label;
                    sense.enabled = false;
                    Bind(e);
                    sense.Underline(false);
                    // Headers take no raycasts, so they neither glow nor catch the pointer.
                    Root.GetComponent<Image>().raycastTarget = false;
                    FitZones();
                    return;
                }
                Root.GetComponent<Image>().raycastTarget = true;
                PassiveTree.Gems.GemBoardLook.Style(label, owner.gui, PassiveTree.Gems.GemBoardLook.Text.Body);
                label.fontSize = 15;
                label.text = e.Label;
                label.raycastTarget = false;
                value.text = e.Value ?? "";
                value.color = PassiveTree.Gems.GemBoardLook.ColourOf(PassiveTree.Gems.GemBoardLook.Text.Accent);
                Bind(e);
                // Links underline only on rows that have a term.
                sense.enabled = e.Term != null;
                sense.Underline(false);
                FitZones();
            }
        }

        // lights the row under the pointer
        private sealed class RowGlow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            /// <summary>
            /// Idle keeps the plate almost clear and Lit is a faint warm wash. OnDisable resets it,
            /// so a hidden row that is reused comes back unlit.
            /// </summary>
            private static readonly Color Idle = new Color(0, 0, 0, 0.005f);
            private static readonly Color Lit = new Color(1f, 0.82f, 0.5f, 0.07f);
            public Image Plate;

            public void Off() { if (Plate != null) { Plate.color = Idle; } }
            public void OnPointerEnter(PointerEventData e) { if (Plate != null) { Plate.color = Lit; } }
            public void OnPointerExit(PointerEventData e) => Off();
            private void OnDisable() => Off();
        }

        // fills the tooltip when hovered and opens the wiki on a left click
        private sealed class StatHover : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler
        {
            /// <summary>
            /// Term is what a left click opens, Topic the tooltip's heading, and Text builds the
            /// tooltip body when the pointer enters.
            /// </summary>
            public CharacterSheet Owner;
            public string Term;
            public string Topic;
            public Func<string> Text;
            public UITooltip Tooltip;

            public void OnPointerEnter(PointerEventData e)
            {
                if (Text == null || !Tooltip) { return; }
                string text = Text() ?? "";
                // An empty text leaves the heading empty too. Otherwise the heading is the row's
                // topic, or the tooltip's own topic when no topic is set.
                Tooltip.Set(text.Length != 0 ? Topic ?? Tooltip.m_topic : "", text, null, default(Vector2));
            }

            public void OnPointerClick(PointerEventData e)
            {
                // Only the left button opens the wiki, and only when there is a term.
                if (e.button == PointerEventData.InputButton.Left && Term != null) { Owner?.OpenWiki(Term); }
            }
        }

        // One statistic in a strip: icon, value, name and an optional second line.
        private sealed class Tile
        {
            /// <summary>
            /// A big tile stacks value, name and second line beside a centred icon; a small one
            /// puts its name and second line along the bottom.
            /// </summary>
            private readonly CharacterSheet owner;
            private readonly bool big;
            public readonly RectTransform Root;
            private readonly Image frame;
            private readonly Image icon;
            private readonly TMP_Text value;
            private readonly TMP_Text label;
            private readonly TMP_Text sub;
            private readonly UITooltip tip;
            private readonly StatHover click;
            public bool Live;
            private string iconKey;
            private float x, y, w, h;

            public string ValueForTest => value ? value.text : null;

            /// <summary>
            /// Each text shrinks to fit between its starting size and 55% of it, never below 8.
            /// </summary>
            public Tile(CharacterSheet owner, Transform parent, bool big)
            {
                this.owner = owner;
                this.big = big;
                Root = CharacterSheet.Rect("Tile", parent);
                frame = owner.Sunken(Root, "Frame");
                RectTransform fr = (RectTransform)frame.transform;
                fr.anchorMin = Vector2.zero;
                fr.anchorMax = Vector2.one;
                fr.offsetMin = fr.offsetMax = Vector2.zero;
                frame.raycastTarget = true;
                icon = CharacterSheet.Rect("Icon", Root).gameObject.AddComponent<Image>();
                icon.raycastTarget = false;
                icon.preserveAspect = true;
                value = owner.Text(Root, big ? 26 : 18, PassiveTree.Gems.GemBoardLook.Text.Name, TextAlignmentOptions.Left);
                label = owner.Text(Root, big ? 14 : 12, PassiveTree.Gems.GemBoardLook.Text.Accent, TextAlignmentOptions.Left);
                sub = owner.Text(Root, 12, PassiveTree.Gems.GemBoardLook.Text.Body, TextAlignmentOptions.Left);
                foreach (TMP_Text t in new[] { value, label, sub })
                {
                    t.enableAutoSizing = true;
                    t.fontSizeMax = t.fontSize;
                    t.fontSizeMin = Mathf.Max(8, t.fontSize * 0.55f);
                }
                click = Root.gameObject.AddComponent<StatHover>();
                click.Owner = owner;
                tip = owner.AddTip(Root.gameObject);
                click.Tooltip = tip;
            }

            internal StatHover Hover => click;

            /// <summary>
            /// An unchanged key does nothing; a key with no sprite hides the icon.
            /// </summary>
            public void SetIcon(string key)
            {
                if (key == iconKey) { return; }
                iconKey = key;
                icon.sprite = IconRegistry.Maybe(key);
                icon.enabled = icon.sprite;
            }

            /// <summary>
            /// A small tile's icon is min(30, h − 26), so 26 in a 52-high resistance tile. Layout
            /// reads sub.text, so Sub must be called before the tiles are laid out, as Refresh does
            /// by filling them before LayoutTiles.
            /// </summary>
            public void Place(float nx, float ny, float nw, float nh)
            {
                x = nx; y = ny; w = nw; h = nh;
                Root.pivot = Root.anchorMin = Root.anchorMax = new Vector2(0, 1);
                Root.anchoredPosition = new Vector2(x, -y);
                Root.sizeDelta = new Vector2(w, h);
                float side = big ? 44 : Mathf.Min(30, h - 26);
                float left = big ? 10 : 6;
                CharacterSheet.Place(icon, left, big ? (h - side) / 2f : 4, side, side);
                float textX = left + side + 8;
                float textW = Mathf.Max(20, w - textX - 6);
                if (big)
                {
                    CharacterSheet.Place(value, textX, 4, textW, 32);
                    CharacterSheet.Place(label, textX, 36, textW, 18);
                    CharacterSheet.Place(sub, textX, 54, textW, 16);
                    return;
                }
                // a small tile puts its second line beside the name, at the bottom
                bool hasSub = !string.IsNullOrEmpty(sub.text);
                float subW = hasSub ? 46 : 0;
                CharacterSheet.Place(value, textX, 6, textW, 26);
                CharacterSheet.Place(label, 6, h - 20, w - 12 - subW, 18);
                sub.gameObject.SetActive(hasSub);
                CharacterSheet.Place(sub, w - subW - 6, h - 20, subW, 18);
                sub.alignment = TextAlignmentOptions.Right;
            }

            /// <summary>
            /// The tooltip's topic and text are a plain fallback. On hover, StatHover replaces them
            /// with Compose's breakdown of the given sources.
            /// </summary>
            public void Set(string v, string name, string term, string meaning, (Stat stat, Subjects doing)[] sources = null)
            {
                CharacterSheet.Sync(value, v);
                CharacterSheet.Sync(label, name);
                tip.m_topic = name;
                tip.m_text = meaning ?? "";
                click.Term = term;
                click.Text = () => CharacterSheet.Compose(meaning, sources, null);
            }

            /// <summary>
            /// Small tiles hide an empty second line so the name gets the whole bottom; big tiles
            /// keep the space.
            /// </summary>
            public void Sub(string line)
            {
                CharacterSheet.Sync(sub, line ?? "");
                if (!big) { sub.gameObject.SetActive(!string.IsNullOrEmpty(line)); }
            }
        }

        // One attribute beside the name.
        private sealed class AttrChip
        {
            /// <summary>
            /// A chip shows one attribute's icon, value and name, with its own tooltip and wiki
            /// click.
            /// </summary>
            private readonly RectTransform root;
            private readonly Image icon;
            private readonly TMP_Text value;
            private readonly TMP_Text label;
            private readonly CharacterSheet owner;
            private readonly UITooltip tip;
            private readonly StatHover click;
            private string iconKey;

            public GameObject RootObject => root.gameObject;

            public AttrChip(CharacterSheet owner, Transform parent, int index)
            {
                this.owner = owner;
                root = CharacterSheet.Rect("Attribute " + index, parent);
                root.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.005f);
                icon = CharacterSheet.Rect("Icon", root).gameObject.AddComponent<Image>();
                icon.raycastTarget = false;
                icon.preserveAspect = true;
                value = owner.Text(root, 20, PassiveTree.Gems.GemBoardLook.Text.Name, TextAlignmentOptions.Left);
                label = owner.Text(root, 11, PassiveTree.Gems.GemBoardLook.Text.Accent, TextAlignmentOptions.Center);
                click = root.gameObject.AddComponent<StatHover>();
                click.Owner = owner;
                tip = owner.AddTip(root.gameObject);
                click.Tooltip = tip;
            }

            public void SetIcon(string key)
            {
                if (key == iconKey) { return; }
                iconKey = key;
                icon.sprite = IconRegistry.Maybe(key);
                icon.enabled = icon.sprite;
            }

            public void Place(float x, float y, float w, float h)
            {
                root.pivot = root.anchorMin = root.anchorMax = new Vector2(0, 1);
                root.anchoredPosition = new Vector2(x, -y);
                root.sizeDelta = new Vector2(w, h);
                CharacterSheet.Place(icon, 4, 3, 26, 26);
                CharacterSheet.Place(value, 34, 2, w - 36, 28);
                CharacterSheet.Place(label, 0, 32, w, 16);
            }

            /// <summary>
            /// The term picks the stat whose summary and breakdown the tooltip shows; any term not
            /// listed counts as intelligence.
            /// </summary>
            public void Set(string v, string name, string term)
            {
                CharacterSheet.Sync(value, v);
                CharacterSheet.Sync(label, name);
                Stat stat = term == "might" ? Stat.AttrStrength
                          : term == "finesse" ? Stat.AttrDexterity
                          : term == "ferocity" ? Stat.AttrFerocity
                          : term == "prescience" ? Stat.AttrPrescience
                          : term == "augury" ? Stat.AttrAugury
                          : Stat.AttrIntelligence;
                string meaning = StatText.AttributeSummary(stat);
                tip.m_topic = name;
                tip.m_text = meaning;
                click.Term = term;
                click.Text = () => CharacterSheet.Compose(meaning, CharacterSheet.From(stat), null);
            }
        }

        // The look of the open tab and the others.
        internal static class TabMarks
        {
            /// <summary>
            /// Hides the clone's own selection marker so only Mark's colouring shows.
            /// </summary>
            public static void Prepare(RectTransform tab)
            {
                Transform selected = tab.Find("Selected");
                if (selected) { selected.gameObject.SetActive(false); }
            }

            /// <summary>
            /// The open tab cannot be clicked and is tinted warm; the others are white with muted
            /// text.
            /// </summary>
            public static void Mark(GameObject tab, bool on)
            {
                Button b = tab.GetComponent<Button>();
                if (!b) { return; }
                b.interactable = !on;
                if (b.targetGraphic) { b.targetGraphic.color = on ? new Color(1f, 0.78f, 0.42f) : Color.white; }
                TMP_Text text = tab.transform.Find("Text")?.GetComponent<TMP_Text>();
                if (text) { text.color = on ? new Color(1f, 0.82f, 0.5f) : new Color(0.82f, 0.78f, 0.7f); }
            }
        }

        /// <summary>
        /// A snapshot of the weapon in hand with everything the loadout readings need, made fresh
        /// by Hand.Of on every refresh.
        /// </summary>
        internal sealed class Hand
        {
            public Player P;
            public StatSet S;
            public ItemDrop.ItemData Item;
            public bool Bare, Ranged;
            public Attack Attack;
            public WeaponProfile Profile;
            public HitSource Source;
            public HitTag Tags;
            public Subjects Action;
            public string Name;

            /// <summary>
            /// Null without a weapon, its shared data or stats. Bare is true when the weapon is the
            /// unarmed item; projectile attacks count as ranged, and spells hit as magic.
            /// </summary>
            public static Hand Of(Player p, StatSet s)
            {
                ItemDrop.ItemData weapon = p ? p.GetCurrentWeapon() : null;
                if (weapon?.m_shared == null || s == null) { return null; }
                Hand h = new Hand { P = p, S = s, Item = weapon, Attack = weapon.m_shared.m_attack };
                h.Bare = p.m_unarmedWeapon && weapon == p.m_unarmedWeapon.m_itemData;
                h.Ranged = ProjectileMods.IsProjectileAttack(h.Attack);
                h.Profile = WeaponAffixes.For(weapon, h.Ranged, h.Bare, p);
                h.Source = h.Profile.Combat == CombatCategory.Spell ? HitSource.Magic : HitSource.Primary;
                h.Tags = Preview.TagsOf(h.Profile, h.Attack);
                h.Action = HitContext.Of(h.Profile, h.Source, false, h.Ranged, false, h.Tags);
                h.Name = h.Bare ? L.Id("ui.preview.bare-hands", "Unarmed") : Localization.instance.Localize(weapon.m_shared.m_name);
                return h;
            }

            /// <summary>
            /// One cached blow for the primary attack and one for the alternate, kept for the life
            /// of this hand.
            /// </summary>
            private readonly HitData[] blows = new HitData[2];

            // what the weapon does with nothing between it and the character
            public HitData Blow(bool alt, Attack a)
            {
                // The skill is taken at its middle when its skill type has an attribute, else 1.
                // The primary blow is made without an attack override.
                int i = alt ? 1 : 0;
                if (blows[i] == null) { float skillCenter = StatText.HasAttribute(Item.m_shared.m_skillType) ? StatText.SkillCenter(Item.m_shared.m_skillType, S, Item) : 1f; blows[i] = Effects.DryBlow(P, Item, alt ? a : null, S, skillCenter, false); }
                return blows[i];
            }

            // A copy of the right attack, owned by this weapon and character
            public Attack Swung(bool alt, Attack a)
            {
                // A clone given this character and weapon, so the weapon's own attack object is
                // left untouched.
                Attack copy = (alt ? a : Attack)?.Clone();
                if (copy == null) { return null; }
                copy.m_character = P;
                copy.m_weapon = Item;
                return copy;
            }

            /// <summary>
            /// The primary attack returns the action worked out in Of; the alternate is worked out
            /// from the given attack.
            /// </summary>
            public Subjects ActionOf(bool alt, Attack a)
                => alt ? HitContext.Of(Profile, Source, true, ProjectileMods.IsProjectileAttack(a), false, Preview.TagsOf(Profile, a)) : Action;
        }

        /// <summary>
        /// Value is set when the hand answers the line, NotHere explains why it cannot, and Explain
        /// builds the tooltip.
        /// </summary>
        internal sealed class Reading { public string Value, NotHere; public Func<string> Explain; }

        /// <summary>
        /// One resistance tile: its subject, wiki term, icon, localization token, own stat, own
        /// points and the game's damage type.
        /// </summary>
        private struct ResistDef
        {
            public Subject Type;
            public string Term;
            public string Icon;
            public string Token;
            public Stat? OwnStat;
            public Func<StatSet, float> Own;
            public HitData.DamageType Vanilla;
        }

        /// <summary>
        /// The numbers index the tabs array, and this order is both the left-to-right order and the
        /// fallback order in SyncTabs.
        /// </summary>
        private enum TabId { Damage, Defence, Minions, Other }
    }
}
