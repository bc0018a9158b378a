/*
 * Builds the tree window's top chrome and header panel once, storing the pieces it must update
 * later in fields (phantom bar texts, attribute cells, search widgets, level and experience texts,
 * fill bar). Buttons and input callbacks only flip shared state or toggle other windows: search
 * edits write query and searchDirty, focus changes write searchFocused and call
 * UpdateSearchVisual, and Escape records escFrame. Attribute cells go into attrCells with their
 * underline, texts and Stat, and hover on a cell calls ShowAttrTip or HideAttrTip with its index.
 * Construction ends by resetting lastHeaderWidth and calling LayoutHeader, so the fields and
 * groups must exist before that call.
 */
using PassiveTree.Engine;
using PassiveTree.Feature;
using PassiveTree.State;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        /// <summary>
        /// Creates every header object in one pass; calling it again would add a second set of
        /// objects and listeners, and append three more entries to attrCells.
        /// </summary>
        private void BuildTopBar()
        {
            topTitleGroup = Group("TitleCartouche", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(740f, CorridorRadius), false);

            // The wordmark takes raycasts, so pointer events over the title art stop at it instead
            // of reaching whatever lies behind the cartouche.
            TitleBannerGraphic banner = UiKit.Go("TitleWordmark", topTitleGroup).AddComponent<TitleBannerGraphic>();
            banner.SetArtwork(RefinedUI.Art("title-wordmark"));
            banner.raycastTarget = true;
            UiKit.Rect(banner.gameObject, new Vector2(0.5f, 1f), new Vector2(-12f, 0f), new Vector2(TileSize, CorridorRadius), new Vector2(0.5f, 1f));

            Image x = UiKit.Image(topTitleGroup, "Close", RefinedUI.Art("close-round"));
            x.raycastTarget = true;
            UiKit.Rect(x.gameObject, new Vector2(1f, 0.5f), new Vector2(-20f, 0f), new Vector2(48f, 48f));
            Button xb = x.gameObject.AddComponent<Button>();
            xb.targetGraphic = x;
            // ColorBlock is a struct, so the copy is edited and then assigned back to xb.colors;
            // editing xb.colors in place would not compile.
            ColorBlock xcb = xb.colors;
            xcb.highlightedColor = new Color(1f, 0.8f, 0.6f);
            xcb.pressedColor = new Color(0.55f, 0.5f, 0.4f);
            xcb.fadeDuration = 0.1f;
            xb.colors = xcb;
            xb.onClick.AddListener(Close);

            // The settings gear and the two text buttons hang from the root's top-right corner,
            // not from the cartouche, with offsets of -26, -183 and -358 placing them leftward in
            // that order.
            Image settings = UiKit.Image(root.transform, "Settings", UiKit.SettingsGear);
            settings.preserveAspect = true;
            settings.raycastTarget = true;
            UiKit.Rect(settings.gameObject, new Vector2(1f, 1f), new Vector2(-26f, -26f), new Vector2(52f, 52f), new Vector2(1f, 1f));
            Button settingsButton = settings.gameObject.AddComponent<Button>();
            settingsButton.targetGraphic = settings;
            ColorBlock settingsColors = settingsButton.colors;
            settingsColors.highlightedColor = new Color(1f, 0.87f, 0.68f);
            settingsColors.pressedColor = new Color(0.6f, 0.55f, 0.45f);
            settingsColors.fadeDuration = 0.1f;
            settingsButton.colors = settingsColors;
            settingsButton.onClick.AddListener(() => SettingsWindow.Toggle(root.transform));
            Button buildsButton = UiKit.Button(root.transform, L.Id("ui.tree.builds-manager", "Builds Manager"),
                new Vector2(1f, 1f), new Vector2(-183f, -52f), new Vector2(190f, 44f),
                () => BuildsWindow.Toggle(root.transform), 16f);
            buildsButton.name = "BuildsManager";
            Button wikiButton = UiKit.Button(root.transform, L.Id("ui.tree.pov-wiki", "PoV Wiki"),
                new Vector2(1f, 1f), new Vector2(-358f, -52f), new Vector2(140f, 44f),
                () => WikiWindow.Toggle(root.transform), 16f);
            wikiButton.name = "PovWiki";

            // The bar is first placed at zero offset and then moved to DockTop below, once its
            // frame and accent are attached.
            phantomBar = UiKit.Rect(UiKit.Go("PhantomBar", root.transform), new Vector2(0.5f, 1f), Vector2.zero,
                new Vector2(640f, 62f), new Vector2(0.5f, 1f));
            Image phantomFrame = UiKit.Image(phantomBar, "Frame", RefinedUI.InfoFrame, type: Image.Type.Sliced);
            phantomFrame.preserveAspect = false;
            phantomFrame.raycastTarget = true;
            UiKit.Stretch(phantomFrame.gameObject, 0f, 0f, 0f, 0f);
            Image accent = UiKit.Image(phantomBar, "Accent", UiKit.White,
                new Color(TreeStyle.PhantomRing.r, TreeStyle.PhantomRing.g, TreeStyle.PhantomRing.b, 0.85f));
            accent.preserveAspect = false;
            accent.raycastTarget = false;
            // The accent is a thin 3 by 40 strip in the phantom ring colour at 0.85 alpha, pinned
            // 4 units in from the left edge; it ignores raycasts so clicks fall through to the
            // frame's button.
            UiKit.Rect(accent.gameObject, new Vector2(0f, 0.5f), new Vector2(4f, 0f), new Vector2(3f, 40f), new Vector2(0f, 0.5f));
            phantomBar.anchoredPosition = new Vector2(0f, DockTop);
            // Title and stats share the bar's vertical centre: the title's pivot sits at its
            // bottom, so it rises from the centre, and the stats line's pivot sits at its top, so
            // it hangs below. Both clip long strings with an ellipsis rather than wrapping.
            phantomText = UiKit.Text(phantomBar, "Title", "", 18f, TreeStyle.PhantomRing, TextAlignmentOptions.BottomLeft, true);
            UiKit.Rect(phantomText.gameObject, new Vector2(0f, 0.5f), new Vector2(72f, 2f), new Vector2(550f, 28f), new Vector2(0f, 0f));
            phantomText.textWrappingMode = TextWrappingModes.NoWrap;
            phantomText.overflowMode = TextOverflowModes.Ellipsis;
            phantomSub = UiKit.Text(phantomBar, "Stats", "", 14f, RefinedUI.Muted, TextAlignmentOptions.TopLeft);
            UiKit.Rect(phantomSub.gameObject, new Vector2(0f, 0.5f), new Vector2(72f, -1f), new Vector2(550f, 22f), new Vector2(0f, 1f));
            phantomSub.textWrappingMode = TextWrappingModes.NoWrap;
            phantomSub.overflowMode = TextOverflowModes.Ellipsis;
            phantomSeat = UiKit.Text(phantomBar, "Seat", "", 14f, RefinedUI.Muted, TextAlignmentOptions.TopLeft);
            UiKit.Rect(phantomSeat.gameObject, new Vector2(0f, 0.5f), new Vector2(72f, -12f), new Vector2(550f, 22f), new Vector2(0f, 1f));
            phantomSeat.textWrappingMode = TextWrappingModes.NoWrap;
            phantomSeat.overflowMode = TextOverflowModes.Ellipsis;
            // The seat line overlaps the stats area and starts hidden.
            phantomSeat.gameObject.SetActive(false);
            // The button sits on the frame image itself with no visual transition, and a click
            // only opens the builds window, never closes it, because the listener checks IsOpen
            // first.
            Button phantomButton = phantomFrame.gameObject.AddComponent<Button>();
            phantomButton.targetGraphic = phantomFrame;
            phantomButton.transition = Selectable.Transition.None;
            phantomButton.onClick.AddListener(() => {
                if (!BuildsWindow.IsOpen) BuildsWindow.Toggle(root.transform);
            });

            BuildPhantomEye();
            // The whole phantom bar starts hidden after BuildPhantomEye has added to it.
            phantomBar.gameObject.SetActive(false);

            // One framed panel holds the level and experience block, the search field and the
            // attribute row, stacked by their top offsets.
            topInfoGroup = UiKit.Rect(UiKit.Go("UnifiedInfo", root.transform), new Vector2(0f, 1f), Vector2.zero,
                new Vector2(TasksW, 194f), new Vector2(0f, 1f));
            UiKit.SurfaceShadow(topInfoGroup, 8f);
            Image infoFrame = UiKit.Image(topInfoGroup, "InfoFrame", RefinedUI.InfoFrame, type: Image.Type.Sliced);
            infoFrame.preserveAspect = false;
            infoFrame.raycastTarget = true;
            UiKit.Stretch(infoFrame.gameObject, 0f, 0f, 0f, 0f);
            // Runs twice, once per side, mirroring the anchor and pivot so each corner ornament
            // hugs its own top corner.
            foreach (bool left in new[] { true, false })
            {
                Image knot = UiKit.Image(topInfoGroup, left ? "LeftKnot" : "RightKnot", RefinedUI.Art(left ? "header-left" : "header-right"));
                knot.preserveAspect = false;
                UiKit.Rect(knot.gameObject, new Vector2(left ? 0f : 1f, 1f), Vector2.zero, new Vector2(44f, 41f), new Vector2(left ? 0f : 1f, 1f));
            }
            Image clasp = UiKit.Image(topInfoGroup, "Clasp", RefinedUI.Art("clasp"));
            UiKit.Rect(clasp.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, 1f), new Vector2(21f, 22f));
            // Local helper that draws one 430 by 1 separator line a given distance below the
            // panel's top.
            void Rule(float top)
            {
                Image rule = UiKit.Image(topInfoGroup, "Separator", UiKit.White, Hex("#66543A"));
                rule.preserveAspect = false;
                UiKit.Rect(rule.gameObject, new Vector2(0f, 1f), new Vector2(5f, -top), new Vector2(430f, 1f), new Vector2(0f, 1f));
            }
            // Rules at 76, 125 and 193 units down split the 194-high panel: the level block spans
            // 12 to 70, the attributes span 130 to 188, and the last rule lies on the bottom edge.
            Rule(76f);
            Rule(125f);
            Rule(193f);

            topAttrGroup = UiKit.Rect(UiKit.Go("Attributes", topInfoGroup), new Vector2(0f, 1f), new Vector2(12f, -130f),
                new Vector2(416f, 58f), new Vector2(0f, 1f));
            Stat[] attrIds = { Stat.AttrMight, Stat.AttrFinesse, Stat.AttrSpirit };
            string[] attrNames = {
                L.Id("ui.tree.strength", "Strength"),
                L.Id("ui.tree.dexterity", "Dexterity"),
                L.Id("ui.tree.intelligence", "Intelligence")
            };
            Color[] attrColors = { Hex("#D88E75"), RefinedUI.Good, Hex("#9ECFDF") };
            // The three arrays are indexed in step, so cell i pairs attrIds[i] with attrNames[i]
            // and attrColors[i].
            for (int i = 0; i < 3; i++)
            {
                // Each cell takes 0.305 of the row width: cell 0 spans 0 to 0.305, cell 1 spans
                // 0.305 to 0.61 and cell 2 spans 0.61 to 0.915, leaving the last 0.085 (about 35
                // of the 416 units) for the expand toggle.
                float l = i * 0.305f, r = (i + 1) * 0.305f;
                // A clear image gives the cell a raycast surface, so hover is detected over the
                // whole cell and not just over its text.
                Image cell = UiKit.Image(topAttrGroup, "Attribute" + i, UiKit.White, Color.clear);
                cell.preserveAspect = false;
                cell.raycastTarget = true;
                RectTransform cr = cell.rectTransform;
                cr.anchorMin = new Vector2(l, 0f);
                cr.anchorMax = new Vector2(r, 1f);
                cr.offsetMin = new Vector2(2f, 3f);
                cr.offsetMax = new Vector2(-3f, -3f);
                TextMeshProUGUI name = UiKit.Text(cell.transform, "Name", attrNames[i], 17f, RefinedUI.Ink, TextAlignmentOptions.Left);
                UiKit.Rect(name.gameObject, new Vector2(0f, 1f), new Vector2(28f, -1f), new Vector2(94f, 23f), new Vector2(0f, 1f));
                name.textWrappingMode = TextWrappingModes.NoWrap;
                // Auto-sizing lets longer localized names shrink from 17 down to 12 instead of
                // overflowing the 94-wide box; values shrink the same way from 23 to 16.
                name.enableAutoSizing = true;
                name.fontSizeMin = 12f;
                name.fontSizeMax = 17f;
                TextMeshProUGUI val = UiKit.Text(cell.transform, "Value", "", 23f, attrColors[i], TextAlignmentOptions.Left);
                UiKit.Rect(val.gameObject, new Vector2(0f, 1f), new Vector2(28f, -24f), new Vector2(88f, 27f), new Vector2(0f, 1f));
                val.textWrappingMode = TextWrappingModes.NoWrap;
                val.enableAutoSizing = true;
                val.fontSizeMin = 16f;
                val.fontSizeMax = 23f;
                UiKit.Rect(UiKit.Image(cell.transform, "AttributeDiamond", UiKit.DiamondRing, attrColors[i]).gameObject, new Vector2(0f, 0.5f), new Vector2(12f, 0f), new Vector2(21f, 25f));
                // Only cells 0 and 1 get a divider on their right edge, so lines appear between
                // cells and none after the last.
                if (i < 2)
                {
                    Image sep = UiKit.Image(cell.transform, "Divider", UiKit.White, Hex("#353C3B"));
                    sep.preserveAspect = false;
                    UiKit.Rect(sep.gameObject, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(1f, TabH));
                }
                Image underline = UiKit.Image(cell.transform, "Underline", UiKit.White, RefinedUI.Gold);
                underline.preserveAspect = false;
                RectTransform ul = underline.rectTransform;
                ul.anchorMin = new Vector2(0f, 0f);
                ul.anchorMax = new Vector2(1f, 0f);
                ul.offsetMin = new Vector2(2f, 0f);
                ul.offsetMax = new Vector2(-2f, 1f);
                // The underline starts hidden; keeping it in attrCells lets other code show it for
                // a chosen attribute.
                underline.gameObject.SetActive(false);
                attrCells.Add((cell, underline, name, val, attrIds[i]));
                // A fresh copy is required because a for loop shares one i across iterations;
                // lambdas capturing i would all see 3 after the loop and index past the arrays.
                int idx = i;
                HoverShow hs = cell.gameObject.AddComponent<HoverShow>();
                hs.Enter = () => ShowAttrTip(idx);
                hs.Exit = () => HideAttrTip(idx);
            }
            Image toggle = UiKit.Image(topAttrGroup, "Expand", UiKit.White, Color.clear);
            toggle.raycastTarget = true;
            toggle.preserveAspect = false;
            UiKit.Rect(toggle.gameObject, new Vector2(1f, 0.5f), new Vector2(-10f, 0f), new Vector2(28f, 40f));
            // Two thin strokes rotated opposite ways and offset 3.5 units from centre form the
            // chevron.
            for (int s = 0; s < 2; s++)
            {
                Image arm = UiKit.Image(toggle.transform, "ChevronStroke" + s, UiKit.White, RefinedUI.Gold);
                arm.preserveAspect = false;
                UiKit.Rect(arm.gameObject, new Vector2(0.5f, 0.5f), new Vector2(s == 0 ? -3.5f : 3.5f, 0f), new Vector2(10f, 1.6f));
                arm.rectTransform.localRotation = Quaternion.Euler(0f, 0f, s == 0 ? -45f : 45f); // ∨ pointing down
            }
            attrToggle = toggle;
            Button toggleButton = toggle.gameObject.AddComponent<Button>();
            // No transition here or on the clear button, since their targets are clear images and
            // tinting them would show nothing.
            toggleButton.transition = Selectable.Transition.None;
            toggleButton.onClick.AddListener(ToggleAttrs);

            topSearchGroup = UiKit.Rect(UiKit.Go("Search", topInfoGroup), new Vector2(0f, 1f), new Vector2(14f, DockTop),
                new Vector2(412f, 33f), new Vector2(0f, 1f));
            // The group is deactivated right away and reactivated only after the input is fully
            // wired, so its enable step runs once the viewport, text component and placeholder are
            // set, not while they are still null.
            searchBox = UiKit.Image(topSearchGroup, "SearchSurface", RefinedUI.SearchInset, type: Image.Type.Sliced);
            topSearchGroup.gameObject.SetActive(false);
            searchBox.preserveAspect = false;
            searchBox.raycastTarget = true;
            UiKit.Stretch(searchBox.gameObject, 0f, 0f, 0f, 0f);
            Image magnifier = UiKit.Image(topSearchGroup, "Magnifier", UiKit.Bar("18-search-icon"), RefinedUI.Ink);
            UiKit.Rect(magnifier.gameObject, new Vector2(0f, 0.5f), new Vector2(19f, 0f), new Vector2(18f, 18f));

            searchViewport = UiKit.Rect(UiKit.Go("TextViewport", topSearchGroup), Vector2.zero, Vector2.zero, Vector2.zero);
            // The viewport is inset 38 units on the left to clear the magnifier; RectMask2D
            // together with Masking overflow clips typed text to this box.
            UiKit.Stretch(searchViewport.gameObject, 38f, 12f, 2f, 2f);
            searchViewport.gameObject.AddComponent<RectMask2D>();
            searchText = UiKit.Text(searchViewport, "SearchText", "", 16f, RefinedUI.Ink, TextAlignmentOptions.Left);
            UiKit.Stretch(searchText.gameObject, 0f, 0f, 0f, 0f);
            searchText.textWrappingMode = TextWrappingModes.NoWrap;
            searchText.overflowMode = TextOverflowModes.Masking;
            // Rich text is off on the text, placeholder and input, so typed angle brackets show
            // literally instead of being parsed as tags.
            searchText.richText = false;
            TextMeshProUGUI placeholder = UiKit.Text(searchViewport, "Placeholder",
                L.Id("ui.tree.search-the-tree-poison-torch", "Search the tree: poison, torch, crit…"),
                16f, RefinedUI.Muted, TextAlignmentOptions.Left);
            UiKit.Stretch(placeholder.gameObject, 0f, 0f, 0f, 0f);
            placeholder.textWrappingMode = TextWrappingModes.NoWrap;
            placeholder.overflowMode = TextOverflowModes.Ellipsis;
            placeholder.richText = false;
            searchInput = topSearchGroup.gameObject.AddComponent<TreeSearchInput>();
            searchInput.targetGraphic = searchBox;
            searchInput.transition = Selectable.Transition.None;
            searchInput.textViewport = searchViewport;
            searchInput.textComponent = searchText;
            searchInput.placeholder = placeholder;
            searchInput.contentType = TMP_InputField.ContentType.Standard;
            searchInput.lineType = TMP_InputField.LineType.SingleLine;
            // In TMP_InputField a limit of 0 means no length limit.
            searchInput.characterLimit = 0;
            searchInput.richText = false;
            // Focus keeps the existing text unselected, losing focus keeps the text, and Escape
            // does not roll the text back; Escape is handled through FinishEditing and EscapeKey
            // instead.
            searchInput.onFocusSelectAll = false;
            searchInput.resetOnDeActivation = false;
            searchInput.restoreOriginalTextOnEscape = false;
            searchInput.customCaretColor = true;
            searchInput.caretColor = Hex("#F4C76F");
            searchInput.caretWidth = 2;
            searchInput.selectionColor = new Color(1f, 0.72f, 0.28f, 0.30f);
            searchInput.caretBlinkRate = 0.85f;
            // Navigation is off so arrow keys move the caret and never shift focus to another
            // control.
            searchInput.navigation = new Navigation { mode = Navigation.Mode.None };
            // Seeding without notify shows the current query without firing onValueChanged.
            searchInput.SetTextWithoutNotify(query);
            // The guard skips values equal to the stored query, so re-applied identical text does
            // not raise searchDirty. The listener only records the query and sets the flag; no
            // search runs here.
            searchInput.onValueChanged.AddListener(value => {
                if (query == value) return;
                query = value;
                searchDirty = true;
            });
            searchInput.onSelect.AddListener(_ => {
                searchFocused = true;
                UpdateSearchVisual();
            });
            searchInput.onDeselect.AddListener(_ => {
                searchFocused = false;
                UpdateSearchVisual();
            });
            // Ending an edit clears focus the same way deselection does, so the visual state is
            // reset whichever event arrives first.
            searchInput.onEndEdit.AddListener(_ => {
                searchFocused = false;
                UpdateSearchVisual();
            });
            // A cancelled finish goes through SearchEscape; any other finish just drops focus with
            // FocusSearch(false).
            searchInput.FinishEditing = cancel => {
                if (cancel) SearchEscape();
                else FocusSearch(false);
            };
            // Stores the frame on which Escape reached the field, so other code can compare it
            // with Time.frameCount.
            searchInput.EscapeKey = () => escFrame = Time.frameCount;

            searchCount = UiKit.Text(topSearchGroup, "SearchCount", "", 12f, RefinedUI.Muted, TextAlignmentOptions.Right);
            UiKit.Rect(searchCount.gameObject, new Vector2(1f, 0.5f), new Vector2(-32f, 0f), new Vector2(98f, 24f), new Vector2(1f, 0.5f));
            searchClear = UiKit.Image(topSearchGroup, "SearchClear", UiKit.White, Color.clear);
            searchClear.raycastTarget = true;
            searchClear.preserveAspect = false;
            UiKit.Rect(searchClear.gameObject, new Vector2(1f, 0.5f), new Vector2(-16f, 0f), new Vector2(20f, 20f), new Vector2(1f, 0.5f));
            // Two strokes at +45 and -45 degrees make an X; they ignore raycasts so clicks land on
            // searchClear's image, which carries the button.
            for (int slash = 0; slash < 2; slash++)
            {
                Image arm = UiKit.Image(searchClear.transform, "ClearStroke" + slash, UiKit.White, RefinedUI.Muted);
                arm.preserveAspect = false;
                arm.raycastTarget = false;
                UiKit.Rect(arm.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(12f, 1.6f));
                arm.rectTransform.localRotation = Quaternion.Euler(0f, 0f, slash == 0 ? 45f : -45f);
            }
            Button clearButton = searchClear.gameObject.AddComponent<Button>();
            clearButton.transition = Selectable.Transition.None;
            clearButton.onClick.AddListener(ClearSearch);
            // The clear control starts hidden while the group is still inactive; the group itself
            // is switched back on next.
            searchClear.gameObject.SetActive(false);
            topSearchGroup.gameObject.SetActive(true);

            topXpGroup = UiKit.Rect(UiKit.Go("LevelAndExperience", topInfoGroup), new Vector2(0f, 1f), new Vector2(14f, -12f),
                new Vector2(412f, 58f), new Vector2(0f, 1f));
            levelText = UiKit.Text(topXpGroup, "Level", "", 20f, RefinedUI.Ink, TextAlignmentOptions.Left);
            UiKit.Rect(levelText.gameObject, new Vector2(0f, 1f), new Vector2(29f, -4f), new Vector2(175f, 30f), new Vector2(0f, 1f));
            xpText = UiKit.Text(topXpGroup, "Experience", "", 16f, RefinedUI.Muted, TextAlignmentOptions.Right);
            UiKit.Rect(xpText.gameObject, new Vector2(1f, 1f), new Vector2(-29f, -4f), new Vector2(174f, 30f), new Vector2(1f, 1f));
            // The experience text shrinks from 16 to 11 rather than wrapping in its 174-wide slot.
            xpText.enableAutoSizing = true;
            xpText.fontSizeMin = 11f;
            xpText.fontSizeMax = 16f;
            xpText.textWrappingMode = TextWrappingModes.NoWrap;

            Image xpTrack = UiKit.Image(topXpGroup, "XpTrack", RefinedUI.SearchInset, type: Image.Type.Sliced);
            xpTrack.preserveAspect = false;
            UiKit.Rect(xpTrack.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, 9f), new Vector2(380f, 12f));
            // Horizontal fill from origin 0 grows the bar from the left edge as its fill amount
            // rises; the 3-unit inset keeps it inside the track's border.
            xpFillBar = UiKit.Image(xpTrack.transform, "XpFill", RefinedUI.ExperienceFill, type: Image.Type.Filled);
            xpFillBar.preserveAspect = false;
            xpFillBar.fillMethod = Image.FillMethod.Horizontal;
            xpFillBar.fillOrigin = 0;
            UiKit.Stretch(xpFillBar.gameObject, 3f, 3f, 3f, 3f);

            // Setting lastHeaderWidth to -1, a value no real width takes, comes right before
            // LayoutHeader places the groups built above.
            lastHeaderWidth = -1f;
            LayoutHeader();
        }
    }
}
