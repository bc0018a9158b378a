using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// The in-game settings window: pages of grouped options, a settings search across them, the
    /// world-modifier slider rows and the vanilla skill limits panel.
    /// </summary>
    public partial class SettingsWindow : MonoBehaviour
    {
        /// <summary>
        /// One modifier row: a label, a slider track with its fill and knob, and the value at the right.
        /// </summary>
        private void KnobRow(ModifierTuning.Knob knob, float w)
        {
            var row = UiKit.Rect(UiKit.Go("Knob_" + knob.Id, modsContent), new Vector2(0f, 1f), new Vector2(0f, modsY), new Vector2(w, KnobRowH), new Vector2(0f, 1f));
            var seam = UiKit.Image(row, "Seam", UiKit.White, Seam, Image.Type.Simple); seam.preserveAspect = false; seam.raycastTarget = false;
            UiKit.Rect(seam.gameObject, new Vector2(0f, 0.5f), new Vector2(30f, 0f), new Vector2(1f, 34f), new Vector2(0f, 0.5f));
            var label = UiKit.Text(row, "Label", knob.Shown, 15f, RefinedUI.Ink, TextAlignmentOptions.MidlineLeft, false);
            UiKit.Rect(label.gameObject, new Vector2(0f, 0.5f), new Vector2(46f, 0f), new Vector2(w - 330f, 22f), new Vector2(0f, 0.5f));
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            var track = UiKit.Image(row, "Track", RefinedUI.SearchInset, Color.white, Image.Type.Sliced);
            track.preserveAspect = false; track.raycastTarget = true;
            var trackRt = UiKit.Rect(track.gameObject, new Vector2(1f, 0.5f), new Vector2(-78f, 0f), new Vector2(176f, ScrollW), new Vector2(1f, 0.5f));
            var fillImg = UiKit.Image(track.transform, "Fill", RefinedUI.ExperienceFill, Color.white, Image.Type.Sliced);
            fillImg.preserveAspect = false; fillImg.raycastTarget = false;
            var fillRt = UiKit.Rect(fillImg.gameObject, new Vector2(0f, 0.5f), new Vector2(3f, 0f), new Vector2(10f, 6f), new Vector2(0f, 0.5f));
            var dot = UiKit.Image(track.transform, "Knob", UiKit.Diamond, RefinedUI.Gold, Image.Type.Simple);
            dot.raycastTarget = false;
            var dotRt = UiKit.Rect(dot.gameObject, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(FootH, FootH), new Vector2(0.5f, 0.5f));
            var num = UiKit.Text(row, "Value", "", 15f, RefinedUI.Ink, TextAlignmentOptions.MidlineRight, false);
            UiKit.Rect(num.gameObject, new Vector2(1f, 0.5f), new Vector2(-14f, 0f), new Vector2(60f, 24f), new Vector2(1f, 0.5f));

            void Paint()
            {
                int pill = knob.Pill(knob.Value);
                float f = knob.Fraction(knob.Value);
                // A non-zero pill marks a value the slider cannot show as a number; the pill's
                // text and the quest colour replace the figure.
                bool broken = pill != 0;
                // The fill never drops below 10 px, so a value at the bottom of the range still
                // shows a sliver of fill under the knob.
                fillRt.sizeDelta = new Vector2(Mathf.Max(10f, (176f - ScrollW) * f), ScrollW);
                dotRt.anchoredPosition = new Vector2((176f - ScrollW) * f, 0f);
                num.text = broken ? ModifierTuning.PillText(pill) : ModifierTuning.OneDecimal(knob.Value);
                num.color = broken ? RefinedUI.Quest : RefinedUI.Ink;
            }

            void SetFromX(PointerEventData data)
            {
                if (!CanEdit)
                {
                    return;
                }

                float screenX = data.position.x;
                var r = trackRt.rect;
                // lossyScale.x converts local track widths into screen pixels, so the drag maps
                // the same way whatever scale the window is drawn at.
                float half = trackRt.lossyScale.x;
                float center = (trackRt.TransformPoint(r.center)).x;
                // The fraction spans the track less one knob width, so the knob's centre stays
                // inside the track at both ends; Max(1, ...) keeps a zero-width or unscaled track
                // from dividing by zero. Example: a 176 px track at scale 1 with ScrollW of 16
                // gives a 160 px run, so a press 80 px right of the left edge reads 0.5.
                float frac = Mathf.Clamp01((screenX - (center - half * r.width / 2f)) / Mathf.Max(1f, half * (r.width - ScrollW)));
                // The value is snapped before it is stored, and the row repaints only when Set
                // reports a change, so a drag that stays inside one step redraws nothing.
                if (Set(knob, Snap(knob, knob.At(frac))))
                {
                    Paint();
                }
            }

            // The drag handler sits on the track itself, the only raycast target in the row, since
            // the fill and the knob ignore rays.
            track.gameObject.AddComponent<SliderDrag>().OnSet = SetFromX;
            // The row's Paint joins modsPaint so an outside change to the modifier redraws every
            // row together.
            modsPaint.Add(Paint);
            // Rows stack downward, each KnobRowH below the one before it.
            modsY -= KnobRowH;
        }
        // --- settings search -----------------------------------------------------------------

        /// <summary>
        /// Whether a query stands. An empty query is a word list with no words, which must read as
        /// "nothing typed" rather than as a query that matches nothing at all.
        /// </summary>
        internal bool Searching => query.Length > 0;

        /// <summary>The open search box, or null while none is.</summary>
        internal TMP_InputField SearchBox => searchBox;

        private void BuildSearch(Vector2 pos, Vector2 size)
        {
            searchBox = MakeSearchField(win, pos, size, L.Id("ui.settings.search", "Search settings"), SetQuery, out searchClear);
        }

        /// <summary>
        /// The search box, its viewport and its clear button as one control.
        ///
        /// The viewport clips the typed text; the placeholder shows while the box is empty.
        ///
        /// <paramref name="makeField"/> lets a caller supply its own field; left null, a plain one is
        /// added. The clear button starts hidden; the caller shows <paramref name="clear"/> once the box
        /// holds something.
        /// </summary>
        internal static TMP_InputField MakeSearchField(Transform parent, Vector2 pos, Vector2 size,
            string hintText, Action<string> onChanged, out Image clear, Func<GameObject, TMP_InputField> makeField = null)
        {
            var shell = UiKit.Image(parent, "Search", RefinedUI.SearchInset, Color.white, Image.Type.Sliced);
            shell.preserveAspect = false; shell.raycastTarget = true;
            UiKit.Rect(shell.gameObject, new Vector2(0f, 1f), pos, size, new Vector2(0f, 1f));

            // The clip. The placeholder and the live text are one field's children, so filling the box
            // hides the placeholder on its own.
            var viewport = UiKit.Rect(UiKit.Go("Viewport", shell.transform), Vector2.zero, Vector2.zero, Vector2.zero);
            UiKit.Stretch(viewport.gameObject, ScrollW, 36f, 2f, 2f);
            viewport.gameObject.AddComponent<RectMask2D>();

            var text = UiKit.Text(viewport, "Text", "", FootH, RefinedUI.Ink, TextAlignmentOptions.Left, false);
            UiKit.Stretch(text.gameObject, 0f, 0f, 0f, 0f);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.richText = false;
            text.overflowMode = TextOverflowModes.Masking;

            var placeholder = UiKit.Text(viewport, "Placeholder", hintText, FootH, RefinedUI.Muted, TextAlignmentOptions.Left, false);
            UiKit.Stretch(placeholder.gameObject, 0f, 0f, 0f, 0f);
            placeholder.textWrappingMode = TextWrappingModes.NoWrap;
            placeholder.richText = false;
            placeholder.overflowMode = TextOverflowModes.Ellipsis;

            // Inactive while the field is configured, so it is enabled with everything in place.
            shell.gameObject.SetActive(false);
            // The field is added while the shell is inactive. Otherwise the input field would wake
            // up before its viewport, text and placeholder are set.
            var input = makeField != null ? makeField(shell.gameObject) : shell.gameObject.AddComponent<TMP_InputField>();
            input.targetGraphic = shell;
            input.transition = Selectable.Transition.None;
            input.textViewport = viewport;
            input.textComponent = text;
            input.placeholder = placeholder;
            input.contentType = TMP_InputField.ContentType.Standard;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.richText = false;
            input.onFocusSelectAll = false;
            input.restoreOriginalTextOnEscape = false;
            input.customCaretColor = true;
            input.caretColor = new Color32(244, 199, 111, 255);
            input.caretWidth = 2;
            input.selectionColor = new Color(1f, 0.72f, 0.28f, 0.45f);
            input.caretBlinkRate = 0.85f;
            input.navigation = new Navigation { mode = Navigation.Mode.None };
            // The box takes at most 60 characters.
            input.characterLimit = 60;

            // One line, so tab and newline are not text.
            input.onValidateInput = (string t, int i, char c) =>
                c == '\t' || c == '\n' || c == '\r' ? '\0' : c;

            if (onChanged != null)
            {
                // The listener goes in before the shell is turned on, so no change made after
                // set-up is missed.
                input.onValueChanged.AddListener(v => onChanged(v));
            }

            shell.gameObject.SetActive(true);

            // A clear button at the field's right. Emptying the field runs the same path a typed change
            // does, so the caller hears of it once.
            var x = UiKit.Image(shell.transform, "Clear", RefinedUI.Art("close-round"), Color.white, Image.Type.Simple);
            x.raycastTarget = true;
            UiKit.Rect(x.gameObject, new Vector2(1f, 0.5f), new Vector2(-6f, 0f), new Vector2(22f, 22f), new Vector2(1f, 0.5f));
            var btn = x.gameObject.AddComponent<Button>();
            btn.targetGraphic = x;
            // Clearing sets the text, which fires onValueChanged, so the caller hears the change
            // through the same path as typing.
            btn.onClick.AddListener(() => input.text = "");
            // The clear button starts hidden; the caller shows it once the box has text.
            x.gameObject.SetActive(false);

            clear = x;
            return input;
        }

        private void EnsureResults()
        {
            if (results != null)
            {
                return;
            }

            // The results panel is made once, on the first search, and then reused.
            results = UiKit.Go("SearchResults", viewport).GetComponent<RectTransform>();
            results.anchorMin = new Vector2(0f, 1f);
            results.anchorMax = new Vector2(1f, 1f);
            results.pivot = new Vector2(0f, 1f);
            results.anchoredPosition = Vector2.zero;
            results.sizeDelta = new Vector2(0f, 432f);

            nothingFound = UiKit.Text(results, "Nothing", L.Id("ui.settings.search-none", "No settings match"), FootH, RefinedUI.Muted, TextAlignmentOptions.Center, false);
            UiKit.Rect(nothingFound.gameObject, new Vector2(0f, 1f), new Vector2(0f, -40f), new Vector2(PageW, 30f), new Vector2(0f, 1f));
            results.gameObject.SetActive(false);
        }

        private TextMeshProUGUI ResultHead(Page page)
        {
            // Heads are cached per page. A destroyed head compares equal to null in Unity, so one
            // lost with its parent is built again.
            if (resultHeads.TryGetValue(page, out var head) && head != null)
            {
                return head;
            }

            head = UiKit.Text(results, "Head_" + page.Key, "", 17f, RefinedUI.Gold, TextAlignmentOptions.MidlineLeft, false);
            UiKit.Rect(head.gameObject, new Vector2(0f, 1f), Vector2.zero, new Vector2(558f, 28f), new Vector2(0f, 1f));
            head.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
            head.textWrappingMode = TextWrappingModes.NoWrap;
            head.overflowMode = TextOverflowModes.Ellipsis;
            resultHeads[page] = head;
            return head;
        }

        /// <summary>
        /// A committed query, or the view coming back to the page that was open when it began.
        /// </summary>
        private void SetQuery(string raw)
        {
            // The earlier state is kept so the scroll jumps to the top only when a search begins,
            // not on every keystroke.
            bool was = Searching;
            query = Words(raw);

            if (searchClear != null)
            {
                // The clear button follows the raw text, so a box holding only spaces still shows
                // it even though no query stands.
                searchClear.gameObject.SetActive(!string.IsNullOrEmpty(raw));
            }

            if (Searching)
            {
                ApplySearch();
                if (!was)
                {
                    scroll.verticalNormalizedPosition = 1f;
                }
            }
            else if (was)
            {
                // Emptying the query after a search puts the pages back; a query that was already
                // empty does nothing.
                Restore();
            }
        }

        /// <summary>
        /// The clear button. A field holding text empties, and reaches <see cref="SetQuery"/> through its
        /// own change event; one already empty steps the search aside.
        /// </summary>
        private void ClearSearch()
        {
            // A field holding text is emptied and reaches SetQuery through its own change event.
            // Calling Restore here as well would run it twice.
            if (searchBox != null && searchBox.text.Length > 0)
            {
                searchBox.text = "";
            }
            else if (Searching)
            {
                // The query is emptied before Restore, so Searching already reads false when the
                // pages come back.
                query = Array.Empty<string>();
                Restore();
            }
        }

        /// <summary>Puts every page's rows, paint and layout back as the open window has them.</summary>
        private void Restore()
        {
            if (results != null)
            {
                results.gameObject.SetActive(false);
            }

            foreach (var page in pages)
            {
                // Search moved each page's content under the results panel; this moves it back
                // under the page viewport at its top.
                page.Content.SetParent(viewport, false);
                page.Content.anchoredPosition = Vector2.zero;
                foreach (var g in page.Groups)
                {
                    if (g.Head != null)
                    {
                        g.Head.gameObject.SetActive(true);
                    }

                    // The group repaints itself, which undoes the rows that search hid and the
                    // group marks it turned.
                    PaintGroup(g);
                }

                Relayout(page);
            }

            if (open != null)
            {
                Select(open);
                return;
            }

            foreach (var page in pages)
            {
                // Without a page to return to, the first page of the scope that is showing opens.
                if (page.Where == scope)
                {
                    Select(page);
                    return;
                }
            }
        }

        private void ApplySearch()
        {
            if (viewport == null || scroll == null)
            {
                return;
            }

            EnsureResults();
            results.gameObject.SetActive(true);

            float y = -6f;
            int count = 0;
            foreach (var page in pages)
            {
                var title = ResultHead(page);
                page.Content.SetParent(results, false);

                float rel = -6f;
                int matched = 0;
                foreach (var g in page.Groups)
                {
                    bool any = false;
                    foreach (var item in g.Items)
                    {
                        // A group counts as matching when any one of its rows matches; rows
                        // without a transform are skipped.
                        if (item.Rt != null && Matches(item.Rt))
                        {
                            any = true;
                            break;
                        }
                    }

                    if (g.Head != null)
                    {
                        g.Head.gameObject.SetActive(any);
                        if (any)
                        {
                            rel -= 8f;
                            g.Head.anchoredPosition = new Vector2(0f, rel);
                            rel -= 38f;
                            if (g.Mark != null)
                            {
                                // A matching group is drawn open, so its mark is turned back to
                                // its resting angle.
                                g.Mark.localRotation = Quaternion.identity;
                            }
                        }
                    }

                    foreach (var item in g.Items)
                    {
                        if (item.Rt == null)
                        {
                            continue;
                        }

                        // Rows of a group with no match at all are hidden without testing them a
                        // second time.
                        bool wanted = any && Matches(item.Rt);
                        item.Rt.gameObject.SetActive(wanted);
                        if (!wanted)
                        {
                            continue;
                        }

                        matched++;
                        // Each row keeps its own gap above it and its own height, so the stacked
                        // results keep the spacing the page had.
                        rel -= item.Lead;
                        item.Rt.anchoredPosition = new Vector2(0f, rel);
                        rel -= item.Advance;
                    }
                }

                bool shown = matched > 0;
                title.gameObject.SetActive(shown);
                page.Content.gameObject.SetActive(shown);
                if (!shown)
                {
                    continue;
                }

                count += matched;

                // A world page's heading carries its scope's label in front of the page name.
                string name = page.Label != null ? page.Label.text : page.Name;
                // The world scope's label sits at index 1, so this prefix is used only when that
                // label exists.
                title.text = page.Where == Scope.World && scopeLabels.Count > 1
                    ? scopeLabels[1].text + " · " + name
                    : name;

                y -= 8f;
                title.rectTransform.anchoredPosition = new Vector2(16f, y);
                y -= 30f;

                // The block is as tall as its matching rows, so the next block starts below it.
                float blocks = -rel + 4f;
                page.Content.anchoredPosition = new Vector2(0f, y);
                page.Content.sizeDelta = new Vector2(0f, blocks);
                y -= blocks + 6f;
            }

            nothingFound.gameObject.SetActive(count == 0);
            if (count == 0)
            {
                // With no match, the panel only needs room for the "nothing found" line.
                y = -80f;
            }

            // The panel is never shorter than 432 px, the height it starts with.
            results.sizeDelta = new Vector2(0f, Mathf.Max(432f, -y + 10f));
            // Drawn last, the results panel sits above the page content that stays in the
            // viewport.
            results.SetAsLastSibling();
            // The scroll view now moves the results panel; Restore does not set this back itself,
            // it relies on Select.
            scroll.content = results;

            foreach (var page in pages)
            {
                PaintTab(page);
            }

            RefreshOpen();
        }

        /// <summary>Whether every word of the query appears in what the row shows.</summary>
        private bool Matches(RectTransform row)
        {
            var text = new StringBuilder();
            for (int i = 0; i < row.childCount; i++)
            {
                var t = row.GetChild(i).GetComponent<TextMeshProUGUI>();

                // A row's state text is left out of the search.
                if (t != null && t.name != "State")
                {
                    text.Append(t.text).Append('\n');
                }
            }

            string hay = Fold(text.ToString());
            foreach (var word in query)
            {
                // Both sides went through Fold, and the comparison ignores case, so the two
                // spellings and any casing all match.
                if (hay.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A blank or whitespace-only box gives no words, which Searching reads as no query.
        /// </summary>
        private static string[] Words(string raw) =>
            string.IsNullOrWhiteSpace(raw)
                ? Array.Empty<string>()
                : Fold(raw).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// The letter variants a player types for each other, so one spelling finds them both.
        /// </summary>
        private static string Fold(string s) => s.Replace('ё', 'е').Replace('Ё', 'Е');

        // --- vanilla skill limits ----------------------------------------------------

        /// <summary>
        /// Whether this client may change the published skill limits.
        /// </summary>
        private static bool SkillCanEdit() => DifficultyAdmin.CanEdit;

        /// <summary>
        /// The rules as they read now. A field write is not evidence that the server accepted the
        /// value, so a few seconds after a write the live value wins; otherwise a slider nudged by
        /// an admin on another machine would show stale rules.
        /// </summary>
        private string SkillRaw()
        {
            string live = SkillLimits.Rules?.Value ?? "";
            // The draft is dropped once the live value matches it or its few seconds run out,
            // whichever comes first; until then a write shows at once, even before the live value
            // reflects it.
            if (skillDraft != null && (skillDraft == live || UnityEngine.Time.unscaledTime > skillDraftUntil))
            {
                skillDraft = null;
            }

            return skillDraft ?? live;
        }

        /// <summary>Builds and opens the vanilla skill limits window.</summary>
        public void OpenSkillLimits()
        {
            // Any earlier window is taken down first, so opening twice never leaves two shades or
            // stale paint callbacks.
            CloseSkillLimits();

            // The shade blocks the mods page underneath it while it is up; the window closes on the
            // small button at its corner.
            var shade = UiKit.Image(win, "SkillShade", UiKit.White, new Color(0f, 0f, 0f, 0.55f), Image.Type.Simple);
            shade.preserveAspect = false; shade.raycastTarget = true;
            UiKit.Stretch(shade.gameObject, 0f, 0f, 0f, 0f);
            skillShade = shade.rectTransform;

            // The panel, centred on the shade.
            var panel = RefinedUI.Window(shade.transform, "SkillLimits", ModsW, ModsH,
                out TextMeshProUGUI _, L.Id("ui.settings.skill-limits", "Vanilla skill limits"));
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;

            // The close button at the panel's corner.
            var closeImg = UiKit.Image(panel, "Close", RefinedUI.Art("close-round"), Color.white, Image.Type.Simple);
            closeImg.raycastTarget = true;
            UiKit.Rect(closeImg.gameObject, new Vector2(1f, 1f), new Vector2(-28f, -26f), new Vector2(34f, 34f));
            var close = closeImg.gameObject.AddComponent<Button>();
            close.targetGraphic = closeImg;
            close.onClick.AddListener(CloseSkillLimits);

            // A 26 px heading line, then the board below it.
            float headY = -64f;
            const float innerW = 752f;
            float boardH = 408f;

            var head = UiKit.Text(panel, "Head", "", 14f, RefinedUI.Muted, TextAlignmentOptions.MidlineLeft, false);
            UiKit.Rect(head.gameObject, new Vector2(0f, 1f), new Vector2(18f, headY), new Vector2(innerW, 26f), new Vector2(0f, 1f));
            head.textWrappingMode = TextWrappingModes.NoWrap;
            head.overflowMode = TextOverflowModes.Ellipsis;
            headY -= 30f;
            float boardY = headY;
            float innerH = boardH - 30f;

            // The scrollbar sits 4 px right of the board: a dark track with a gold handle.
            var viewport = UiKit.Rect(UiKit.Go("SkillViewport", panel), new Vector2(0f, 1f),
                new Vector2(18f, boardY), new Vector2(innerW, innerH), new Vector2(0f, 1f));
            viewport.gameObject.AddComponent<RectMask2D>();
            // A clear image makes the whole viewport catch the wheel and drag, even where no row
            // lies.
            var touch = viewport.gameObject.AddComponent<Image>();
            touch.color = Color.clear;
            touch.raycastTarget = true;

            skillContent = UiKit.Rect(UiKit.Go("SkillContent", viewport), new Vector2(0f, 1f), Vector2.zero,
                new Vector2(innerW, innerH), new Vector2(0f, 1f));
            skillContent.anchorMin = new Vector2(0f, 1f);
            skillContent.anchorMax = new Vector2(1f, 1f);
            skillContent.sizeDelta = new Vector2(0f, innerH);

            var board = panel.gameObject.AddComponent<ScrollRect>();
            board.viewport = viewport;
            board.content = skillContent;
            board.horizontal = false;
            board.vertical = true;
            board.movementType = ScrollRect.MovementType.Clamped;
            UiKit.Wheel(board, 110f);

            var track = UiKit.Image(panel, "SkillScrollTrack", UiKit.White, new Color(0.07f, 0.1f, 0.12f, 0.9f), Image.Type.Simple);
            track.preserveAspect = false;
            UiKit.Rect(track.gameObject, new Vector2(0f, 1f),
                new Vector2(18f + innerW + 4f, boardY), new Vector2(ScrollW - 7f, innerH), new Vector2(0f, 1f));
            var handle = UiKit.Image(track.transform, "Handle", UiKit.White, RefinedUI.Gold, Image.Type.Simple);
            handle.preserveAspect = false; handle.raycastTarget = true;
            UiKit.Stretch(handle.gameObject, 0f, 0f, 0f, 0f);
            var bar = track.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = handle.rectTransform;
            bar.targetGraphic = handle;
            bar.direction = Scrollbar.Direction.BottomToTop;
            board.verticalScrollbar = bar;
            board.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            var skills = SkillLimits.All();
            FillSkillLimits(skills, innerW);

            // The footer: counter beside the reset button, 14 px above the panel edge.
            var counter = UiKit.Text(panel, "Counter", "", 15f, RefinedUI.Muted, TextAlignmentOptions.MidlineLeft, false);
            UiKit.Rect(counter.gameObject, new Vector2(0f, 0f), new Vector2(18f, 14f), new Vector2(innerW - TabsW, 34f), new Vector2(0f, 0f));

            skillHeadPaint = () =>
            {
                head.text = skills.Count == 0
                    ? L.Id("ui.settings.skills.none", "No character is loaded: there are no skills to list yet.")
                    : SkillCanEdit()
                        ? L.Id("ui.settings.skills.editable", "Applies to everyone on the server. A frozen skill gains no experience; no skill grows past its level.")
                        : L.Id("ui.settings.mods.read-only", "These are the host's settings. Only the host or a server administrator may change them.");
                var map = SkillLimits.Parse(SkillRaw());
                // A rule that is not frozen can only be a lowered maximum, so every listed skill
                // with a rule counts exactly once between the two totals. Skills in the rules but
                // not in the list are left out of both counts.
                int frozen = skills.Count(s => map.TryGetValue((int)s.Type, out var r) && r.Frozen);
                int lowered = skills.Count(s => map.TryGetValue((int)s.Type, out var r) && !r.Frozen);
                counter.text = string.Format(
                    L.Id("ui.settings.skills.count", "{0} skills: {1} frozen, {2} with a lower maximum"),
                    skills.Count, frozen, lowered);
            };

            var reset = UiKit.Button(panel, L.Id("ui.settings.skills.reset", "Remove all limits"),
                new Vector2(1f, 0f), new Vector2(-18f, 14f), new Vector2(190f, 34f), () =>
                {
                    if (!SkillCanEdit())
                    {
                        return;
                    }

                    if (!SkillLimits.ResetAll())
                    {
                        Alert(L.Id("ui.settings.mods.refused", "The server did not accept that change."));
                    }
                    else
                    {
                        // After a reset the expected rules are the empty string, held as a draft
                        // so the view shows no limits at once.
                        skillDraft = "";
                        skillDraftUntil = UnityEngine.Time.unscaledTime + 3f;
                    }

                    PaintSkillLimits();
                }, 15f, false);
            var resetRt = reset.GetComponent<RectTransform>();
            resetRt.pivot = new Vector2(1f, 0f);
            resetRt.anchoredPosition = new Vector2(-18f, 14f);
            skillResetBtn = reset;

            // SkillTick lives on the shade, so destroying the shade in CloseSkillLimits also stops
            // the ticking.
            shade.gameObject.AddComponent<SkillTick>().Owner = this;
            PaintSkillLimits();
        }

        /// <summary>Takes the window down and clears everything keyed off it.</summary>
        public void CloseSkillLimits()
        {
            if (skillShade != null)
            {
                Destroy(skillShade.gameObject);
            }

            skillShade = null;
            skillContent = null;
            skillPaint.Clear();
            // The paint callbacks capture the destroyed window's texts, so they are dropped
            // together with it.
            skillHeadPaint = null;
            skillResetBtn = null;
            // The draft belonged to the closed window; the next one starts from the live rules.
            skillDraft = null;
        }

        /// <summary>
        /// Repaint what does not rebuild itself: the heading, the reset button and the per-row states.
        /// </summary>
        private void PaintSkillLimits()
        {
            skillHeadPaint?.Invoke();
            if (skillResetBtn != null)
            {
                // Reset stays disabled while no rule is set, since an empty rules string means
                // there is nothing to remove.
                skillResetBtn.interactable = SkillCanEdit() && SkillRaw().Length > 0;
            }

            foreach (var p in skillPaint)
            {
                p();
            }
        }

        /// <summary>
        /// Write one skill's rule. A refused write raises an alert and leaves the live rules in place.
        /// </summary>
        private void SetSkillRule(Skills.SkillType t, SkillLimits.Rule r)
        {
            // Without a rules entry there is nothing to write into, so the call does nothing.
            if (!SkillCanEdit() || SkillLimits.Rules == null)
            {
                return;
            }

            // The new rules are built on what the view shows now, a pending draft included, so two
            // quick edits in a row both survive.
            string next = SkillLimits.With(SkillRaw(), t, r);
            if (!DifficultyAdmin.Set(SkillLimits.Rules, next))
            {
                Alert(L.Id("ui.settings.mods.refused", "The server did not accept that change."));
            }
            else
            {
                skillDraft = next;
                skillDraftUntil = UnityEngine.Time.unscaledTime + 3f;
            }

            PaintSkillLimits();
        }

        /// <summary>Lays the rows down by hand.</summary>
        private void FillSkillLimits(List<SkillLimits.Info> skills, float w)
        {
            if (skillContent == null)
            {
                return;
            }

            // Children are destroyed in reverse, so removing one never shifts the index of one
            // still to be removed.
            for (int i = skillContent.childCount - 1; i >= 0; i--)
            {
                Destroy(skillContent.GetChild(i).gameObject);
            }
            skillPaint.Clear();

            skillY = -6f;
            bool headed = false;
            foreach (var s in skills)
            {
                // The heading goes in front of the first non-vanilla skill only. This splits the
                // list in two only if the vanilla skills come first.
                if (!s.Vanilla && !headed)
                {
                    headed = true;
                    UiKit.Rect(UiKit.Text(skillContent, "ModsHeading",
                        L.Id("ui.settings.skills.mods", "Skills added by other mods"),
                        FootH, RefinedUI.Gold, TextAlignmentOptions.BottomLeft, false).gameObject,
                        new Vector2(0f, 1f), new Vector2(14f, skillY - 6f), new Vector2(w - 28f, 28f), new Vector2(0f, 1f));
                    skillY -= 38f;
                }

                SkillRow(s, w);
            }

            // Max(0, ...) keeps the content height from going negative when the list is empty.
            skillContent.sizeDelta = new Vector2(0f, Mathf.Max(0f, -skillY + 10f));
        }
    }
}
