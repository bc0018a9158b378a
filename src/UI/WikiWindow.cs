/*
 * Runs a single in-game wiki window: a foldable tree of sections and articles on the left, the
 * chosen article's rich text on the right, and a search field that swaps the tree for a flat list
 * of scored hits. Toggle builds the window under a parent (rebuilding it if the language or parent
 * changed) and flips it; Build makes every control once, and section children are only created
 * when a section first opens. Select renders a page, lays search-word highlight plates behind it
 * through MatchFill, and scrolls both the page and the tree to the match and the row. Fold state
 * sits in a static dictionary, so it outlives a destroyed and rebuilt window, and the internal
 * members at the end expose state for automated checks.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // The view is a tree, not a list: articles group into sections, and a section either
    // holds articles or splits into sub-sections that do. Search replaces the tree with a
    // flat hit list.
    public sealed class WikiWindow : MonoBehaviour
    {
        /// <summary>
        /// The one live window; Toggle replaces it and OnDestroy clears it only if it still points
        /// at the dying object.
        /// </summary>
        public static WikiWindow Instance;
        /// <summary>
        /// Both conditions are needed, because a built window can exist while hidden.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.shown;
        /// <summary>
        /// Hands the check to BuildsWindow.TypingInside, scoped to this window's transform, and
        /// only while the window is open.
        /// </summary>
        public static bool Typing => IsOpen && BuildsWindow.TypingInside(Instance.transform);

        /// <summary>
        /// Canvas units at scale 1; Fit scales the whole window down to the screen. FootH also
        /// serves as the article font size and as the per-depth indent of tree rows.
        /// </summary>
        private const float Width = 820f, Height = 980f, HeadH = 56f, FootH = 16f, Pad = 20f;
        private const float TreeW = 260f, Gap = 18f, ScrollW = 12f;
        private const float SearchH = 30f, SearchGap = 10f;
        /// <summary>
        /// Row heights: depth-0 groups use RowGroup, depth-1 sub-sections use RowSub, articles use
        /// RowTerm and search results use RowResult; Place and SetQuery advance by these values.
        /// </summary>
        private const float RowGroup = 34f, RowSub = 30f, RowTerm = 28f, RowResult = 64f;
        /// <summary>
        /// The widths add up to the window: Pad + TreeW + Gap + BodyW + ScrollW + Pad = 20 + 260 +
        /// 18 + 490 + 12 + 20 = 820. The article view sits under the search field, so ViewH = BodyH
        /// - SearchH - SearchGap = 892 - 30 - 10 = 852.
        /// </summary>
        private const float BodyW = 490f, BodyH = 892f, ViewH = 852f;

        // Folding survives a rebuild - switching themes must not re-fold what the player opened.
        private static readonly Dictionary<string, bool> folded = new();

        /// <summary>
        /// list is the tree's clipped viewport, and listContent and resultContent are the two
        /// contents it can scroll; only one of them is active at a time.
        /// </summary>
        private RectTransform win, viewport, list, listContent, resultContent, bodyContent;
        private ScrollRect listScroll, bodyScroll;
        private TextMeshProUGUI body, nothing;
        private MatchFill bodyFill;
        private TMP_InputField searchBox;
        private Image searchClear;
        /// <summary>
        /// selected holds the key of the page on show and stays null until the first successful
        /// Select; query is the trimmed search text.
        /// </summary>
        private string lang, query = "", selected;
        private bool shown;
        /// <summary>
        /// markWords are the words of the search hit that opened the page, or null when the page is
        /// not marked; firstMark is the character index of the first match in body, or -1.
        /// </summary>
        private string[] markWords;
        private int markCount, firstMark = -1;
        /// <summary>
        /// results is a pool of result rows that is reused across queries; rows beyond the current
        /// hit count are hidden, not destroyed.
        /// </summary>
        private readonly List<Row> roots = new(), results = new();

        /// <summary>
        /// One row of the tree or of the result list: section rows carry Sec and articles carry
        /// Term. Kids stays null until a section's children are built.
        /// </summary>
        private sealed class Row
        {
            public RectTransform Rt;
            public Wiki.Section Sec;
            public Wiki.Term Term;
            public int Depth;
            /// <summary>
            /// Height that Place adds to the running y when the row is visible.
            /// </summary>
            public float H;
            public bool Open, Hover;
            public bool IsTerm => Term != null;
            public Image Plate;
            public TextMeshProUGUI Label, Preview;
            public RectTransform Mark;
            public MatchFill LabelFill, PreviewFill;
            /// <summary>
            /// Set only on result rows; clicking passes its Words to Select so the page gets the
            /// same highlights.
            /// </summary>
            public Wiki.SearchHit Hit;
            public List<Row> Kids;
        }

        // Highlight plates drawn behind a text: for each matched span, one rectangle per line,
        // fitted to the span's visible glyphs and padded 2 px either side. The plates live on a
        // sibling layer placed just before the text, so the glyphs stay on top.
        internal sealed class MatchFill
        {
            private readonly TextMeshProUGUI text;
            private readonly RectTransform layer;
            private readonly List<Image> plates = new();
            /// <summary>
            /// Number of plates in use after the last Stamp; the plates past it stay pooled and
            /// inactive.
            /// </summary>
            public int Shown { get; private set; }

            public MatchFill(TextMeshProUGUI front)
            {
                text = front;
                // The layer takes the text's current sibling index, which pushes the text one
                // place later, so it draws after the plates.
                layer = UiKit.Go(front.name + "Fill", front.transform.parent).GetComponent<RectTransform>();
                layer.SetSiblingIndex(front.transform.GetSiblingIndex());
            }

            /// <summary>
            /// Sets the text, and only when there are matches copies the text's rect onto the
            /// layer, so plate coordinates in text space line up, and rebuilds the mesh so textInfo
            /// describes the new text. Leftover plates are always hidden, so a result with Count 0
            /// clears every old highlight.
            /// </summary>
            public void Stamp(in Wiki.Marked m)
            {
                text.text = m.Front;
                Shown = 0;
                if (m.Count > 0)
                {
                    var rt = text.rectTransform;
                    layer.anchorMin = rt.anchorMin; layer.anchorMax = rt.anchorMax;
                    layer.pivot = rt.pivot; layer.anchoredPosition = rt.anchoredPosition; layer.sizeDelta = rt.sizeDelta;
                    text.ForceMeshUpdate();
                    foreach (var span in m.Spans) Lay(span.Key, span.Value);
                }
                for (var i = Shown; i < plates.Count; i++) plates[i].gameObject.SetActive(false);
            }

            /// <summary>
            /// Draws the span [first, end), clamped to characterCount, one line at a time: the
            /// inner loop consumes the characters of one line and widens a box over the visible
            /// ones. A span "foo bar" wrapped after "foo " yields two plates, and a stretch of
            /// spaces alone leaves x1 &lt;= x0 and gets none.
            /// </summary>
            private void Lay(int first, int end)
            {
                var ti = text.textInfo;
                end = Mathf.Min(end, ti.characterCount);
                var i = first;
                while (i < end)
                {
                    var line = ti.characterInfo[i].lineNumber;
                    float x0 = float.MaxValue, x1 = float.MinValue, top = float.MinValue, bottom = float.MaxValue;
                    for (; i < end && ti.characterInfo[i].lineNumber == line; i++)
                    {
                        var ch = ti.characterInfo[i];
                        if (!ch.isVisible) continue;
                        x0 = Mathf.Min(x0, ch.origin);
                        x1 = Mathf.Max(x1, ch.xAdvance);
                        top = Mathf.Max(top, ch.ascender);
                        bottom = Mathf.Min(bottom, ch.descender);
                    }
                    if (x1 > x0) Plate(x0 - 2f, bottom, x1 + 2f, top);
                }
            }

            /// <summary>
            /// Grows the pool only when every plate is in use. Each plate is anchored at the text's
            /// pivot with a bottom-left pivot, so (x0, y0) is measured from the same origin as
            /// TextMeshPro's character metrics.
            /// </summary>
            private void Plate(float x0, float y0, float x1, float y1)
            {
                if (Shown == plates.Count)
                {
                    var made = UiKit.Image(layer, "Plate", UiKit.White, Wiki.MarkFillColor);
                    made.preserveAspect = false; made.raycastTarget = false;
                    plates.Add(made);
                }
                var img = plates[Shown++];
                img.gameObject.SetActive(true);
                var rt = img.rectTransform;
                rt.anchorMin = rt.anchorMax = text.rectTransform.pivot;
                rt.pivot = Vector2.zero;
                rt.anchoredPosition = new Vector2(x0, y0);
                rt.sizeDelta = new Vector2(x1 - x0, y1 - y0);
            }
        }

        /// <summary>
        /// Does nothing when no window exists.
        /// </summary>
        public static void Hide()
        {
            if (Instance != null) Instance.Show(false);
        }

        // Toggle(parent) means the same thing Settings and Builds get: make sure the window
        // exists under THIS parent and in the current language, then flip it.
        public static void Toggle(Transform parent)
        {
            // A window built for another language or under another parent is discarded. Instance
            // is cleared at once because Destroy only takes effect later, so the code below builds
            // a fresh window in this same call.
            if (Instance != null && (Instance.lang != L.CurrentLanguage()
                                     || Instance.transform.parent != parent))
            {
                var dead = Instance; Instance = null;
                Destroy(dead.gameObject);
            }

            if (Instance == null)
            {
                var go = UiKit.Go("WikiWindow", parent);
                var built = go.AddComponent<WikiWindow>();
                // On a failed build the error is logged and the half-made object is removed;
                // Instance stays null, so the next Toggle tries again.
                try { built.lang = L.CurrentLanguage(); built.Build(); }
                catch (System.Exception e)
                {
                    Plugin.Log.LogError("[Wiki] window build failed: " + e);
                    go.SetActive(false);
                    Destroy(go);
                    return;
                }
                Instance = built;
            }

            // A new window comes out of Build hidden with shown false, so its first Toggle opens
            // it.
            Instance.Show(!Instance.shown);
        }

        /// <summary>
        /// Opens the window if it is closed, then selects and reveals the key. If the build failed,
        /// Instance is null and nothing happens; an unknown key leaves the current page.
        /// </summary>
        public static void Open(Transform parent, string key)
        {
            if (!IsOpen) Toggle(parent);
            Instance?.Select(key, true);
        }

        /// <summary>
        /// Closing hides the wiki tooltip and empties the search field first. Opening hides the
        /// settings and builds windows, drops the search index, brings this window to the front,
        /// rescales it and shows the first catalogued page if none is selected yet.
        /// </summary>
        private void Show(bool on)
        {
            if (!on)
            {
                TreeWindow.Instance?.HideWikiTip();
                ClearSearch();
            }
            shown = on;
            if (win != null) win.gameObject.SetActive(on);
            if (on)
            {
                SettingsWindow.Hide();
                BuildsWindow.Hide();
                Wiki.ForgetSearchIndex();
                transform.SetAsLastSibling();
                Fit();
                if (selected == null) Select(FirstTerm(), true);
            }
        }

        /// <summary>
        /// Scale applied last; -1 makes the first Fit always apply.
        /// </summary>
        private float fitted = -1f;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Re-fits every frame while shown, so a resized canvas is picked up; Fit returns early
        /// when the scale has not changed.
        /// </summary>
        private void Update() { if (shown) Fit(); }

        private void Fit()
        {
            if (win == null) return;
            var canvas = win.GetComponentInParent<Canvas>();
            var ui = canvas != null ? canvas.transform as RectTransform : null;
            if (ui == null || ui.rect.width < 1f) return;
            // The scale is the smaller of the two fits with a 48-unit margin, capped at 1 and
            // floored at 0.45. A 1280x720 canvas gives (1280-48)/820 = 1.50 and (720-48)/980 =
            // 0.686, so s = 0.686.
            var s = Mathf.Max(0.45f, Mathf.Min(1f, (ui.rect.width - 48f) / Width,
                                                   (ui.rect.height - 48f) / Height));
            if (Mathf.Abs(s - fitted) < 0.001f) return;
            fitted = s;
            win.localScale = Vector3.one * s;
        }

        // ---------------------------------------------------------------- build

        private void Build()
        {
            // Builds the header window, close button, seam, tree scroller, search field and
            // article scroller, then the tree. It leaves win inactive, so Show alone decides
            // visibility.
            win = RefinedUI.Window(transform, "Window", Width, Height, out _,
                                   L.Id("ui.tree.pov-wiki", "PoV Wiki"));
            win.anchorMin = win.anchorMax = new Vector2(.5f, .5f);
            win.pivot = new Vector2(.5f, .5f);
            win.anchoredPosition = Vector2.zero;
            // A clear image that takes raycasts, so pointer events over the window's empty areas
            // land on the window.
            var blocker = win.gameObject.AddComponent<Image>(); blocker.color = Color.clear; blocker.raycastTarget = true;

            var close = UiKit.Image(win, "Close", RefinedUI.Art("close-round", null, 100f), Color.white);
            close.raycastTarget = true;
            UiKit.Rect(close.gameObject, new Vector2(1f, 1f), new Vector2(-28f, -26f), new Vector2(34f, 34f));
            var closeBtn = close.gameObject.AddComponent<Button>();
            closeBtn.targetGraphic = close;
            closeBtn.onClick.AddListener(() => Show(false));

            // Panels start under the header: top = -(56 + 10) = -66.
            var top = -(HeadH + SearchGap);
            var seam = UiKit.Image(win, "Seam", UiKit.White, SettingsWindow.Seam); seam.preserveAspect = false; seam.raycastTarget = false;
            // The seam sits in the middle of the gap between tree and page: x = 20 + 260 + 9 =
            // 289.
            UiKit.Rect(seam.gameObject, new Vector2(0f, 1f), new Vector2(Pad + TreeW + Gap / 2f, top), new Vector2(1f, BodyH), new Vector2(0f, 1f));

            listScroll = MakeScroll(
                list = UiKit.Rect(UiKit.Go("Contents", win), new Vector2(0f, 1f), new Vector2(Pad, top), new Vector2(TreeW, BodyH), new Vector2(0f, 1f)),
                BodyH, new Vector2(Pad + TreeW - 5f, top));
            listContent = MakeContent(list, "Tree");
            // Both contents share one viewport; SetQuery decides which one is active and which one
            // the ScrollRect moves.
            resultContent = MakeContent(list, "Results");
            resultContent.gameObject.SetActive(false);
            listScroll.content = listContent;

            // This label lives under resultContent, so it can only show while a search is active.
            nothing = UiKit.Text(resultContent, "Nothing", L.Id("ui.wiki.search-none", "No articles match"), 15f, RefinedUI.Muted, TextAlignmentOptions.Center, false);
            UiKit.Rect(nothing.gameObject, new Vector2(0f, 1f), new Vector2(0f, -24f), new Vector2(TreeW, 30f), new Vector2(0f, 1f));

            var bodyX = Pad + TreeW + Gap;
            var bodyTop = top - SearchH - SearchGap;
            // The field spans the page column plus its scroll gutter: x = 20 + 260 + 18 = 298,
            // width 490 + 12 = 502.
            searchBox = SettingsWindow.MakeSearchField(win, new Vector2(bodyX, top), new Vector2(BodyW + ScrollW, SearchH), L.Id("ui.wiki.search", "Search terms and articles"), SetQuery, out searchClear, null);

            // The page starts at bodyTop = -66 - 30 - 10 = -106 and ends at -106 - 852 = -958, the
            // same bottom edge as the tree (-66 - 892).
            viewport = UiKit.Rect(UiKit.Go("Article", win), new Vector2(0f, 1f), new Vector2(bodyX, bodyTop), new Vector2(BodyW, ViewH), new Vector2(0f, 1f));
            bodyScroll = MakeScroll(viewport, ViewH, new Vector2(bodyX + BodyW + 4f, bodyTop));
            bodyContent = MakeContent(viewport, "Page");
            bodyScroll.content = bodyContent;

            // The 470-unit text width leaves a 10-unit margin on each side inside the 490 view;
            // the height here is a placeholder that Select replaces.
            body = UiKit.Text(bodyContent, "Text", "", FootH, RefinedUI.Ink, TextAlignmentOptions.TopLeft, false);
            UiKit.Rect(body.gameObject, new Vector2(0f, 1f), new Vector2(10f, -4f), new Vector2(470f, 100f), new Vector2(0f, 1f));
            body.lineSpacing = 6f;
            // Created after body so its layer is placed behind the article text.
            bodyFill = new MatchFill(body);

            BuildRoots();
            Relayout();
            win.gameObject.SetActive(false);
        }

        // The content is scrolled; the viewport clips. Stretched full width so the article keeps
        // wrapping at the same column whether or not the vertical bar is showing.
        private RectTransform MakeContent(RectTransform parent, string name)
        {
            // With anchors stretched across the top and sizeDelta.x at 0, the content always
            // matches the viewport's width; callers set only its height.
            var rt = UiKit.Go(name, parent).GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0f, 1f); rt.anchoredPosition = Vector2.zero; rt.sizeDelta = Vector2.zero;
            return rt;
        }

        /// <summary>
        /// The track is parented to win rather than the viewport, so it is neither clipped nor
        /// scrolled. The clear image gives the viewport a raycast target, so wheel and drag
        /// register between rows. BottomToTop matches verticalNormalizedPosition, where 1 is the
        /// top.
        /// </summary>
        private ScrollRect MakeScroll(RectTransform view, float h, Vector2 trackPos)
        {
            view.gameObject.AddComponent<RectMask2D>();
            var bg = view.gameObject.AddComponent<Image>(); bg.color = Color.clear; bg.raycastTarget = true;
            var sr = view.gameObject.AddComponent<ScrollRect>();
            sr.viewport = view; sr.horizontal = false; sr.vertical = true; sr.movementType = ScrollRect.MovementType.Clamped;
            UiKit.Wheel(sr, 110f);

            var trackGo = UiKit.Image(win, "ScrollTrack", UiKit.White, new Color(0.07f, 0.1f, 0.12f, 0.9f)); trackGo.preserveAspect = false;
            UiKit.Rect(trackGo.gameObject, new Vector2(0f, 1f), trackPos, new Vector2(5f, h), new Vector2(0f, 1f));
            var handle = UiKit.Image(trackGo.transform, "Handle", UiKit.White, RefinedUI.Gold); handle.preserveAspect = false; handle.raycastTarget = true;
            UiKit.Stretch(handle.gameObject, 0f, 0f, 0f, 0f);
            var bar = trackGo.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = handle.rectTransform; bar.targetGraphic = handle;
            bar.direction = Scrollbar.Direction.BottomToTop;
            sr.verticalScrollbar = bar; sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            return sr;
        }

        // ---------------------------------------------------------------- the tree

        private void BuildRoots()
        {
            // A stored fold state wins; without one, only the first catalogued group starts open.
            // The dictionary stores "folded", so Open is its negation.
            foreach (var sec in Wiki.Catalog)
            {
                var g = MakeSection(listContent, sec, 0);
                g.Open = folded.TryGetValue(sec.Key, out var s) ? !s : ReferenceEquals(sec, Wiki.Catalog[0]);
                roots.Add(g);
            }

            // Articles that no catalogued section lists get their rows filled in here, directly at
            // depth 1 with no sub-section level, so EnsureKids never runs for that group. It stays
            // closed unless it was stored as unfolded.
            var loose = new List<Wiki.Term>(Wiki.Unlisted());
            if (loose.Count > 0)
            {
                // Articles that no catalogued section lists get a closing group of their own.
                var sec = new Wiki.Section { Key = "other", Name = () => Wiki.OtherGroup };
                var g = MakeSection(listContent, sec, 0);
                g.Kids = new List<Row>();
                foreach (var t in loose) g.Kids.Add(MakeTerm(listContent, t, 1));
                g.Open = folded.TryGetValue(sec.Key, out var s) && !s;
                roots.Add(g);
            }
        }

        /// <summary>
        /// Depth-0 rows are taller, bold and underlined by a hairline, and depth-1 rows are
        /// indented 16. The label begins after the chevron, which is centred at indent + 13. At
        /// depth 1 the label width is 252 - 16 - 34 = 202.
        /// </summary>
        private Row MakeSection(RectTransform host, Wiki.Section sec, int depth)
        {
            var row = new Row { Sec = sec, Depth = depth, H = depth == 0 ? RowGroup : RowSub };
            row.Rt = UiKit.Rect(UiKit.Go("Section_" + sec.Key, host), new Vector2(0f, 1f), Vector2.zero, new Vector2(TreeW - 8f, row.H), new Vector2(0f, 1f));
            row.Plate = UiKit.Image(row.Rt, "Hover", RefinedUI.Row("hover"), new Color(1, 1, 1, 0f), Image.Type.Sliced);
            row.Plate.preserveAspect = false; row.Plate.raycastTarget = true;
            UiKit.Stretch(row.Plate.gameObject, 0f, 0f, 0f, 0f);

            var indent = depth * FootH;
            row.Label = UiKit.Text(row.Rt, "Title", sec.Shown, depth == 0 ? 15f : 14f, RefinedUI.Gold, TextAlignmentOptions.Left, false);
            UiKit.Rect(row.Label.gameObject, new Vector2(0f, .5f), new Vector2(indent + 26f, 0f), new Vector2(TreeW - 8f - indent - RowGroup, row.H - 6f), new Vector2(0f, .5f));
            if (depth == 0) row.Label.fontStyle = FontStyles.Bold;
            row.Label.textWrappingMode = TextWrappingModes.NoWrap;
            row.Label.overflowMode = TextOverflowModes.Ellipsis;

            // A chevron of two strokes; Paint turns it as the section folds.
            row.Mark = UiKit.Rect(UiKit.Go("Mark", row.Rt), new Vector2(0f, .5f), new Vector2(indent + 13f, 0f), new Vector2(14f, 14f), new Vector2(.5f, .5f));
            for (var k = 0; k < 2; k++)
            {
                var s = UiKit.Image(row.Mark, "Stroke" + k, UiKit.White, RefinedUI.Gold);
                s.preserveAspect = false; s.raycastTarget = false;
                UiKit.Rect(s.gameObject, new Vector2(.5f, .5f), new Vector2(k == 0 ? -3f : 3f, 1f), new Vector2(9f, 1.6f), new Vector2(.5f, .5f));
                s.rectTransform.localRotation = Quaternion.Euler(0, 0, k == 0 ? -45f : 45f);
            }
            if (depth == 0)
            {
                var line = UiKit.Image(row.Rt, "Line", UiKit.White, SettingsWindow.Hair); line.preserveAspect = false; line.raycastTarget = false;
                UiKit.Rect(line.gameObject, new Vector2(0f, 0f), new Vector2(8f, 0f), new Vector2(TreeW - 24f, 1f), new Vector2(0f, 0f));
            }

            // The plate is both the click and the hover target; the Button's own transition is off
            // because Paint sets every colour.
            var btn = row.Plate.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(() => ToggleOpen(row));
            row.Plate.gameObject.AddComponent<SettingsWindow.Hover>().On = on => { row.Hover = on; Paint(row); };
            Paint(row);
            return row;
        }

        /// <summary>
        /// Reuses an article row under resultContent and restyles it: 64 tall, label on top, a
        /// two-line preview below, each with its own MatchFill. The text width is 260 - 8 - 10 - 8
        /// = 234.
        /// </summary>
        private Row MakeResult(Wiki.Term term)
        {
            var row = MakeTerm(resultContent, term, 0);
            row.H = RowResult;
            row.Rt.sizeDelta = new Vector2(TreeW - 8f, RowResult);
            const float indent = 10f;
            const float textW = TreeW - 8f - indent - 8f;
            UiKit.Rect(row.Label.gameObject, new Vector2(0f, 1f), new Vector2(indent, -4f), new Vector2(textW, 22f), new Vector2(0f, 1f));
            row.LabelFill = new MatchFill(row.Label);

            row.Preview = UiKit.Text(row.Rt, "Preview", "", 13f, RefinedUI.Muted, TextAlignmentOptions.TopLeft, false);
            UiKit.Rect(row.Preview.gameObject, new Vector2(0f, 1f), new Vector2(indent, -26f), new Vector2(textW, 34f), new Vector2(0f, 1f));
            row.Preview.overflowMode = TextOverflowModes.Ellipsis;
            row.PreviewFill = new MatchFill(row.Preview);
            return row;
        }

        /// <summary>
        /// Article rows indent 16 per depth plus 10. row.Hit is read when the click happens, so a
        /// pooled result row passes the words of the hit it holds now, while tree rows pass null
        /// and clear the page's marks.
        /// </summary>
        private Row MakeTerm(RectTransform host, Wiki.Term term, int depth)
        {
            var row = new Row { Term = term, Depth = depth, H = RowTerm };
            row.Rt = UiKit.Rect(UiKit.Go("Term_" + term.Key, host), new Vector2(0f, 1f), Vector2.zero, new Vector2(TreeW - 8f, RowTerm), new Vector2(0f, 1f));
            row.Plate = UiKit.Image(row.Rt, "Plate", RefinedUI.Row("hover"), new Color(1, 1, 1, 0f), Image.Type.Sliced);
            row.Plate.preserveAspect = false; row.Plate.raycastTarget = true;
            UiKit.Stretch(row.Plate.gameObject, 0f, 0f, 0f, 0f);

            var indent = depth * FootH + 10f;
            row.Label = UiKit.Text(row.Rt, "Name", term.Shown, 15f, RefinedUI.Muted, TextAlignmentOptions.Left, false);
            UiKit.Rect(row.Label.gameObject, new Vector2(0f, .5f), new Vector2(indent, 0f), new Vector2(TreeW - 8f - indent - 8f, 26f), new Vector2(0f, .5f));
            row.Label.textWrappingMode = TextWrappingModes.NoWrap;
            row.Label.overflowMode = TextOverflowModes.Ellipsis;

            var btn = row.Plate.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(() => { Select(row.Term.Key, false, row.Hit?.Words); });
            row.Plate.gameObject.AddComponent<SettingsWindow.Hover>().On = on => { row.Hover = on; Paint(row); };
            return row;
        }

        /// <summary>
        /// Sections show hover only and the chevron's fold angle. An article row gets the
        /// "option-selected" sprite at full opacity when it is the selected page; otherwise it gets
        /// the hover sprite at alpha 0.5 under the pointer and stays invisible when not hovered.
        /// Only result rows have a Preview to recolour.
        /// </summary>
        private void Paint(Row row)
        {
            if (row == null || row.Plate == null) return;

            if (!row.IsTerm)
            {
                if (row.Mark != null)
                    row.Mark.localRotation = Quaternion.Euler(0, 0, row.Open ? 0f : 90f);
                row.Plate.color = new Color(1, 1, 1, row.Hover ? .35f : 0f);
                row.Label.color = row.Hover ? RefinedUI.Ink : RefinedUI.Gold;
                return;
            }

            var on = row.Term.Key == selected;
            if (on)
            {
                row.Plate.sprite = UiKit.Ctl("option-selected");
                row.Plate.color = Color.white;
                row.Label.color = RefinedUI.Gold;
            }
            else
            {
                row.Plate.sprite = RefinedUI.Row("hover");
                row.Plate.color = new Color(1, 1, 1, row.Hover ? .5f : 0f);
                row.Label.color = row.Hover ? RefinedUI.Ink : RefinedUI.Muted;
            }
            if (row.Preview != null) row.Preview.color = on || row.Hover ? RefinedUI.Ink : RefinedUI.Muted;
        }

        // ---------------------------------------------------------------- folding

        private void ToggleOpen(Row row)
        {
            // Writing the fold into the static dictionary keeps it across rebuilds; Relayout
            // builds the children if this is the section's first opening.
            row.Open = !row.Open;
            folded[row.Sec.Key] = !row.Open;
            Paint(row);
            Relayout();
        }

        // Built the first time a section opens.
        private void EnsureKids(Row row)
        {
            // Runs once per section: groups get sub-section rows and sub-sections get article
            // rows. Keys that Wiki.Find does not resolve are skipped, so a sub-section can end up
            // with fewer rows than keys.
            if (row.Kids != null) return;
            row.Kids = new List<Row>();
            if (row.Depth == 0)
            {
                foreach (var sub in row.Sec.Subs) row.Kids.Add(MakeSub(sub));
                return;
            }
            foreach (var key in row.Sec.Keys)
            {
                var t = Wiki.Find(key);
                if (t != null) row.Kids.Add(MakeTerm(listContent, t, row.Depth + 1));
            }
        }

        private Row MakeSub(Wiki.Section sec)
        {
            var row = MakeSection(listContent, sec, 1);
            // Sub-sections open by default and close only if stored as folded. Paint runs again
            // because MakeSection painted before Open was set.
            row.Open = !folded.TryGetValue(sec.Key, out var s) || !s;
            Paint(row);
            return row;
        }

        // ---------------------------------------------------------------- layout

        private void Relayout()
        {
            // Stacks the visible rows from y = 0 downward. The content is at least BodyH tall,
            // with 6 units of bottom margin: one open group holding two open sub-sections of three
            // articles each spans 34 + 2 × (30 + 3 × 28) = 262 units, so the height stays 892.
            float y = 0f;
            foreach (var r in roots) y = Place(r, y, true);
            listContent.sizeDelta = new Vector2(0f, Mathf.Max(BodyH, y + 6f));
        }

        /// <summary>
        /// Returns the y for the next row. A hidden row and every built descendant are deactivated
        /// without moving y, and only open sections get their children built, so unopened branches
        /// stay unmade.
        /// </summary>
        private float Place(Row row, float y, bool visible)
        {
            row.Rt.gameObject.SetActive(visible);
            if (!visible)
            {
                if (row.Kids != null) foreach (var k in row.Kids) Place(k, 0f, false);
                return y;
            }
            row.Rt.anchoredPosition = new Vector2(0f, -y);
            y += row.H;
            if (row.IsTerm) return y;
            if (row.Open) EnsureKids(row);
            if (row.Kids != null) foreach (var k in row.Kids) y = Place(k, y, row.Open);
            return y;
        }

        // ---------------------------------------------------------------- selection

        // The first catalogued page: the first group that holds one.
        private string FirstTerm()
        {
            // Walks group, then sub-section, then key, and returns the first key that resolves, or
            // null, which Select ignores. Articles that sit only in the closing unlisted group are
            // never chosen here.
            foreach (var g in Wiki.Catalog)
                foreach (var s in g.Subs)
                    foreach (var k in s.Keys)
                        if (Wiki.Find(k) != null) return k;
            return null;
        }

        /// <summary>
        /// An unknown key returns early and leaves the page as it was. The page is a muted
        /// breadcrumb, a gold title and the article with its "## " lines recoloured. MarkWords is
        /// given crumb.Length as its offset argument, where result rows give 0.
        /// </summary>
        private void Select(string key, bool reveal, string[] marks = null)
        {
            var t = key == null ? null : Wiki.Find(key);
            if (t == null) return;
            selected = t.Key;
            markWords = marks;
            TreeWindow.Instance?.HideWikiTip();

            var gold = "#" + ColorUtility.ToHtmlStringRGB(RefinedUI.Gold);
            var muted = "#" + ColorUtility.ToHtmlStringRGB(RefinedUI.Muted);
            var md = Wiki.Full(t);
            // ## headings turn gold and bold, like a group in the tree.
            md = Regex.Replace(md, @"(?m)^## (.*)$", "<color=" + gold + "><b>$1</b></color>");
            var crumb = "<size=13><color=" + muted + ">" + Wiki.PathOf(t.Key) + "</color></size>\n";
            var marked = Wiki.MarkWords(crumb
                + "<size=24><color=" + gold + "><b>" + t.Shown + "</b></color></size>\n\n" + md,
                markWords, crumb.Length);
            markCount = marked.Count;
            firstMark = marked.First;

            // The page height is the measured text at width 470 plus 12, and the content adds 12
            // more with a floor of 852. Text measuring 1000 gives a body of 1012, a content of
            // 1024 and a scroll range of 172.
            var h = Mathf.Ceil(body.GetPreferredValues(marked.Front, 470f, 0f).y) + ScrollW;
            body.rectTransform.sizeDelta = new Vector2(470f, h);
            bodyContent.sizeDelta = new Vector2(0f, Mathf.Max(ViewH, h + ScrollW));
            // Stamped after resizing, so the plate layer copies the final rect and the mesh is
            // laid out at the final width.
            bodyFill.Stamp(marked);
            bodyScroll.verticalNormalizedPosition = 1f;

            var sense = TermSense.Attach(body, TreeWindow.Instance);
            sense.ResetHover();
            sense.Underline();
            if (body.GetComponent<WikiLinkClick>() == null) body.gameObject.AddComponent<WikiLinkClick>().Body = body;
            // Repaints every row, so the previous page's row loses its selected look.
            PaintAll();
            if (reveal) Reveal(t.Key);

            // Runs after Stamp, because it reads the character positions that Stamp's mesh update
            // produced.
            if (marked.Count > 0) ScrollToMark();
        }

        // Brings the first match to about a third of the way down the page view.
        private void ScrollToMark()
        {
            // y is the depth of the first match below the page top: the body's 4-unit offset minus
            // the ascender, which is negative below the pivot. With y = 400 and a range of 500 the
            // position becomes 1 - (400 - 255.6) / 500 = 0.711. A page that fits the view has no
            // range and is left alone.
            var ti = body.textInfo;
            if (firstMark < 0 || firstMark >= ti.characterCount) return;
            var y = -body.rectTransform.anchoredPosition.y - ti.characterInfo[firstMark].ascender;
            var range = bodyContent.sizeDelta.y - ViewH;
            if (range <= 0f) return;
            // Makes the ScrollRect see the new content size before the position is set.
            Canvas.ForceUpdateCanvases();
            bodyScroll.verticalNormalizedPosition = 1f - Mathf.Clamp01((y - ViewH * 0.3f) / range);
        }

        // Re-render the current page without the search marks, keeping its scroll position.
        private void DropMarks()
        {
            // Does nothing unless the page is marked. Select without marks sets markWords back to
            // null; the normalized position taken beforehand is put back afterwards.
            if (markWords == null) return;
            var y = bodyScroll.verticalNormalizedPosition;
            Select(selected, false);
            bodyScroll.verticalNormalizedPosition = y;
        }

        // ---------------------------------------------------------------- highlight

        private void PaintAll()
        {
            // Covers only rows already built, plus the whole result pool, hidden rows included.
            void Walk(Row r)
            {
                Paint(r);
                if (r.Kids != null) foreach (var k in r.Kids) Walk(k);
            }
            foreach (var r in roots) Walk(r);
            foreach (var r in results) Paint(r);
        }

        /// <summary>
        /// Opens the chain of sections that holds the key, then lays out so row positions are
        /// current. It stops when the row is not active, as while search results replace the tree.
        /// With top = 600 and content 1200 (range 308), the position becomes 1 - (600 - 356.8) /
        /// 308 ≈ 0.21.
        /// </summary>
        private void Reveal(string key)
        {
            Row found = null;
            foreach (var r in roots) if (Open(r, key, ref found)) break;
            Relayout();
            if (found == null || !found.Rt.gameObject.activeInHierarchy) return;

            // The selected row, two fifths of the way down the list.
            Canvas.ForceUpdateCanvases();
            var top = -found.Rt.anchoredPosition.y;
            var range = Mathf.Max(0f, listContent.sizeDelta.y - BodyH);
            if (range > 0f) listScroll.verticalNormalizedPosition = 1f - Mathf.Clamp01((top - BodyH * 0.4f) / range);
        }

        /// <summary>
        /// A sub-section matches by its own keys, a group matches through its sub-sections; a match
        /// opens and paints the row, builds its children and recurses, stopping at the first child
        /// that matches. Opening here is not written to the fold dictionary.
        /// </summary>
        private bool Open(Row row, string key, ref Row found)
        {
            if (row.IsTerm)
            {
                if (row.Term.Key != key) return false;
                found = row;
                return true;
            }
            if (row.Depth == 1 && Array.IndexOf(row.Sec.Keys, key) < 0) return false;
            if (row.Depth == 0 && !Contains(row.Sec, key)) return false;
            row.Open = true;
            Paint(row);
            EnsureKids(row);
            foreach (var k in row.Kids)
                if (Open(k, key, ref found)) break;
            return true;
        }

        /// <summary>
        /// True when any sub-section of the group lists the key.
        /// </summary>
        private static bool Contains(Wiki.Section g, string key)
        {
            foreach (var s in g.Subs)
                if (Array.IndexOf(s.Keys, key) >= 0) return true;
            return false;
        }

        // ---------------------------------------------------------------- search

        private void SetQuery(string raw)
        {
            // The clear button follows the raw text, so whitespace alone shows it even though the
            // trimmed query is empty. Each change swaps tree and results and scrolls back to the
            // top; an empty query drops the page's marks and lays the tree out again.
            query = (raw ?? "").Trim();
            if (searchClear != null) searchClear.gameObject.SetActive(!string.IsNullOrEmpty(raw));
            var searching = query.Length > 0;
            resultContent.gameObject.SetActive(searching);
            listContent.gameObject.SetActive(!searching);
            listScroll.content = searching ? resultContent : listContent;
            listScroll.verticalNormalizedPosition = 1f;

            if (!searching)
            {
                DropMarks();
                Relayout();
                return;
            }

            // At most 60 hits. Pool rows are reused by index and rewritten with the new term and
            // hit, then placed at 6 + i × 64: three hits sit at -6, -70 and -134, and the content
            // stays at the 892 minimum.
            var hits = Wiki.Search(query, 60);
            const float rowTop = 6f, pitch = RowResult;
            for (var i = 0; i < hits.Count; i++)
            {
                var hit = hits[i];
                Row row;
                if (i < results.Count) row = results[i];
                else { row = MakeResult(hit.Term); results.Add(row); }

                row.Term = hit.Term;
                row.Hit = hit;
                row.Rt.gameObject.SetActive(true);
                row.LabelFill.Stamp(Wiki.MarkWords(hit.Term.Shown, hit.Words, 0));
                row.PreviewFill.Stamp(Wiki.MarkWords(hit.Preview, hit.Words, 0));
                row.Rt.anchoredPosition = new Vector2(0f, -(rowTop + i * pitch));
                Paint(row);
            }
            for (var i = hits.Count; i < results.Count; i++) results[i].Rt.gameObject.SetActive(false);
            nothing.gameObject.SetActive(hits.Count == 0);
            resultContent.sizeDelta = new Vector2(0f, Mathf.Max(BodyH, rowTop + hits.Count * pitch + 6f));
        }

        /// <summary>
        /// Assigns only when there is text to clear.
        /// </summary>
        private void ClearSearch() { if (searchBox != null && !string.IsNullOrEmpty(searchBox.text)) searchBox.text = ""; }

        // ---------------------------------------------------------------- diagnostics

        internal TMP_InputField SearchBox => searchBox;
        /// <summary>
        /// Read-only views of state for automated checks.
        /// </summary>
        internal string Selected => selected;
        internal TextMeshProUGUI Body => body;
        internal void SelectForTest(string key) => Select(key, true);

        /// <summary>
        /// Reaches built rows only, but goes through ToggleOpen, so the fold is stored and children
        /// built by opening are walked too.
        /// </summary>
        internal void ToggleForTest(string sectionKey, bool open)
        {
            void Walk(Row r)
            {
                if (!r.IsTerm && r.Sec.Key == sectionKey && r.Open != open) ToggleOpen(r);
                if (r.Kids != null) foreach (var k in r.Kids) Walk(k);
            }
            foreach (var r in roots) Walk(r);
        }
        internal int ResultCount
        {
            // Counts active pool rows, which is the current hit count.
            get { var n = 0; foreach (var r in results) if (r.Rt.gameObject.activeSelf) n++; return n; }
        }
        internal string FirstResultKey
        {
            get { foreach (var r in results) if (r.Rt.gameObject.activeSelf) return r.Term.Key; return null; }
        }
        // How many fill rectangles the page's matches left behind, and where the page is
        // scrolled to.
        internal int BodyFills => bodyFill.Shown;
        internal float BodyScrollPos => bodyScroll.verticalNormalizedPosition;
        internal int MarkCount => markCount;
        internal bool Marking => markWords != null;
        internal IEnumerable<(string key, string preview, int shown)> ResultRows
        {
            get
            {
                foreach (var r in results)
                    if (r.Rt.gameObject.activeSelf) yield return (r.Term.Key, r.Preview.text, r.PreviewFill.Shown);
            }
        }
        internal void ClickResultForTest(string key)
        {
            foreach (var r in results)
                if (r.Rt.gameObject.activeSelf && r.Term.Key == key)
                { r.Plate.GetComponent<Button>().onClick.Invoke(); return; }
        }
        /// <summary>
        /// True when the first match's top lies within the 852-unit view at the current scroll.
        /// </summary>
        internal bool FirstMarkInView
        {
            get
            {
                var ti = body.textInfo;
                if (firstMark < 0 || firstMark >= ti.characterCount) return false;
                var ch = ti.characterInfo[firstMark];
                // Page text is measured from the page's top edge; the scroll offset moves the
                // content rect that carries it.
                var localY = -body.rectTransform.anchoredPosition.y - ch.ascender - bodyContent.anchoredPosition.y;
                return localY >= 0f && localY <= ViewH;
            }
        }

        internal float ResultTextWidthMax
        {
            // Rebuilds each active preview's mesh before measuring, so the width reflects the
            // current text.
            get { var w = 0f; foreach (var r in results) if (r.Rt.gameObject.activeSelf) { r.Preview.ForceMeshUpdate(); w = Mathf.Max(w, r.Preview.textBounds.size.x); } return w; }
        }
        /// <summary>
        /// Matches the text width given to result labels and previews in MakeResult: 260 - 8 - 10 -
        /// 8 = 234.
        /// </summary>
        internal float ResultRowW => 234f;
    }
}
