/*
 * Builds the whole header of the tree window from code, once: a title group holding the wordmark
 * and close button, corner controls parented straight to root, a phantom banner that is built and
 * then left inactive, and one framed info surface holding the attribute cells, the search field
 * and the level bar. Every element is made through UiKit helpers. References the class needs
 * later, such as attrCells, searchInput, searchCount, searchClear, levelText, xpText, xpFillBar,
 * the phantom texts and the group rects, are stored in fields here. Button and input callbacks
 * only update shared fields such as query, searchDirty, searchFocused and escFrame, or call other
 * members of the class. The method ends by resetting lastHeaderWidth and calling LayoutHeader.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        /// <summary>
        /// Requires root to exist, since most objects are parented to root.transform; a second call
        /// would add another full set of objects and three more entries to attrCells.
        /// </summary>
        private void BuildTopBar()
        {
            // Top corridor: title wordmark and close control share one group; the Settings gear stays independent
            // and keeps its 52px hit area.
            const float HeadStripW = 700f, HeadStripH = 80f;
            // The group is 740 wide while the wordmark inside it is 700 and shifted 12px left,
            // leaving room at the right for the close button anchored to the group's right edge at
            // -20.
            topTitleGroup = HeaderGroup("TitleCartouche", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(740f, HeadStripH), false);
            // Wordmark artwork top-centered in the 80px strip.
            var band = UiKit.Go("TitleWordmark", topTitleGroup).AddComponent<TitleBannerGraphic>();
            band.SetArtwork(RefinedUI.Art("title-wordmark"));
            // With raycastTarget on, the wordmark catches pointer events over the banner instead
            // of letting them reach whatever lies beneath.
            band.raycastTarget = true;
            UiKit.Rect(band.gameObject, new Vector2(0.5f, 1f), new Vector2(-12f, 0f), new Vector2(HeadStripW, HeadStripH),
                new Vector2(0.5f, 1f));
            var closeI = UiKit.Image(topTitleGroup, "Close", RefinedUI.Art("close-round"), Color.white);
            closeI.raycastTarget = true;
            UiKit.Rect(closeI.gameObject, new Vector2(1f, 0.5f), new Vector2(-20f, 0f), new Vector2(48f, 48f));
            var closeBtn = closeI.gameObject.AddComponent<Button>();
            closeBtn.targetGraphic = closeI;
            // ColorBlock is a struct, so it is copied, edited and assigned back; setting a field
            // of closeBtn.colors directly would not compile, because the property returns a copy.
            var cColors = closeBtn.colors;
            cColors.highlightedColor = new Color(1f, 0.8f, 0.6f);
            cColors.pressedColor = new Color(0.55f, 0.5f, 0.4f);
            cColors.fadeDuration = 0.1f;
            closeBtn.colors = cColors;
            closeBtn.onClick.AddListener(Close);

            // Settings gear, pinned to the top-right corner.
            var gearI = UiKit.Image(root.transform, "Settings", UiKit.SettingsGear, Color.white);
            gearI.preserveAspect = true;
            gearI.raycastTarget = true;
            UiKit.Rect(gearI.gameObject, new Vector2(1f, 1f), new Vector2(-26f, -26f), new Vector2(52f, 52f), new Vector2(1f, 1f));
            var gearBtn = gearI.gameObject.AddComponent<Button>();
            gearBtn.targetGraphic = gearI;
            // Same copy, edit and assign pattern as the close button, with a slightly warmer
            // highlight.
            var gearColors = gearBtn.colors;
            gearColors.highlightedColor = new Color(1f, 0.87f, 0.68f);
            gearColors.pressedColor = new Color(0.6f, 0.55f, 0.45f);
            gearColors.fadeDuration = 0.1f;
            gearBtn.colors = gearColors;
            gearBtn.onClick.AddListener(() => SettingsWindow.Toggle(root.transform));

            // Launchers: Builds Manager and PoV Wiki.
            UiKit.Button(root.transform, L.Id("ui.tree.builds-manager", "Builds Manager"), new Vector2(1f, 1f), new Vector2(DockX, -52f), new Vector2(190f, 44f),
                () => BuildsWindow.Toggle(root.transform)).name = "BuildsManager";
            UiKit.Button(root.transform, L.Id("ui.tree.pov-wiki", "PoV Wiki"), new Vector2(1f, 1f), new Vector2(-358f, -52f), new Vector2(140f, 44f), () => WikiWindow.Toggle(root.transform)).name = "PovWiki";

            // Phantom banner, tinted with the phantom ring color.
            phantomBar = UiKit.Rect(UiKit.Go("PhantomBar", root.transform), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(640f, 62f), new Vector2(0.5f, 1f));
            // The sliced frame is stretched over the whole bar and, with raycastTarget on, becomes
            // the click target for the banner Button added further down.
            var fr = UiKit.Image(phantomBar, "Frame", RefinedUI.InfoFrame, Color.white, Image.Type.Sliced);
            fr.preserveAspect = false;
            fr.raycastTarget = true;
            UiKit.Stretch(fr.gameObject, 0f, 0f, 0f, 0f);
            // The 3x40 accent strip uses PhantomRing's RGB with alpha forced to 0.85, whatever
            // alpha the style color carries.
            var pbAccent = UiKit.Image(phantomBar, "Accent", UiKit.White,
                new Color(TreeStyle.PhantomRing.r, TreeStyle.PhantomRing.g, TreeStyle.PhantomRing.b, 0.85f));
            pbAccent.preserveAspect = false;
            pbAccent.raycastTarget = false;
            UiKit.Rect(pbAccent.gameObject, new Vector2(0f, 0.5f), new Vector2(4f, 0f), new Vector2(3f, 40f), new Vector2(0f, 0.5f));
            // Overrides the zero position passed to Rect above, moving the bar to DockTop under
            // its top-centre anchor.
            phantomBar.anchoredPosition = new Vector2(0f, DockTop);
            // LEFT-aligned text lines beside the accent.
            phantomText = UiKit.Text(phantomBar, "Title", "", 18f, TreeStyle.PhantomRing, TextAlignmentOptions.BottomLeft, true);
            // Title and stats share x 72, just right of the accent; the title's last vector puts
            // its bottom edge 2px above the bar's centre line and the stats' puts its top edge 1px
            // below, so the two lines stack with a 3px gap.
            UiKit.Rect(phantomText.gameObject, new Vector2(0f, 0.5f), new Vector2(72f, 2f), new Vector2(550f, 28f), new Vector2(0f, 0f));
            phantomText.textWrappingMode = TextWrappingModes.NoWrap;
            // NoWrap with Ellipsis keeps each line to one row within 550px, cutting long text with
            // an ellipsis instead of spilling out of the 62px bar.
            phantomText.overflowMode = TextOverflowModes.Ellipsis;
            phantomSub = UiKit.Text(phantomBar, "Stats", "", 14f, RefinedUI.Muted, TextAlignmentOptions.TopLeft);
            UiKit.Rect(phantomSub.gameObject, new Vector2(0f, 0.5f), new Vector2(72f, -1f), new Vector2(550f, 22f), new Vector2(0f, 1f));
            phantomSub.textWrappingMode = TextWrappingModes.NoWrap;
            phantomSub.overflowMode = TextOverflowModes.Ellipsis;
            phantomSeat = UiKit.Text(phantomBar, "Seat", "", 14f, RefinedUI.Muted, TextAlignmentOptions.TopLeft);
            UiKit.Rect(phantomSeat.gameObject, new Vector2(0f, 0.5f), new Vector2(72f, -12f), new Vector2(550f, 22f), new Vector2(0f, 1f));
            phantomSeat.textWrappingMode = TextWrappingModes.NoWrap;
            phantomSeat.overflowMode = TextOverflowModes.Ellipsis;
            // Seat uses the stats line's slot 11px lower and starts hidden.
            phantomSeat.gameObject.SetActive(false);
            // The Button goes on the frame because the frame is the raycast target that covers the
            // whole bar; the IsOpen check means a click never closes an open Builds window, which
            // a bare Toggle would do.
            var pbBtn = fr.gameObject.AddComponent<Button>();
            pbBtn.targetGraphic = fr;
            pbBtn.transition = Selectable.Transition.None;
            // Clicking the banner opens Builds if it isn't open yet.
            pbBtn.onClick.AddListener(() => { if (!BuildsWindow.IsOpen) BuildsWindow.Toggle(root.transform); });

            // Small local helper for the info surface's hairline dividers.
            void Rule(float m) { var r = UiKit.Image(topInfoGroup, "Separator", UiKit.White, Hex("#66543A")); r.preserveAspect = false; UiKit.Rect(r.gameObject, new Vector2(0f, 1f), new Vector2(5f, -m), new Vector2(TasksW - 10f, 1f), new Vector2(0f, 1f)); }

            // The eye is built while the banner still exists; the deactivation below leaves the
            // banner's text fields assigned but keeps them from being drawn.
            BuildPhantomEye();
            phantomBar.gameObject.SetActive(false); // the eye owns phantom warnings now; the top banner stays dormant

            // UNIFIED INFO: one backed surface owns Attributes, Search, and LevelAndExperience, segmented by Rule() seams.
            topInfoGroup = UiKit.Rect(UiKit.Go("UnifiedInfo", root.transform), new Vector2(0f, 1f), Vector2.zero, new Vector2(TasksW, 194f), new Vector2(0f, 1f));
            UiKit.SurfaceShadow(topInfoGroup, 8f);
            var ifr = UiKit.Image(topInfoGroup, "InfoFrame", RefinedUI.InfoFrame, Color.white, Image.Type.Sliced);
            ifr.preserveAspect = false;
            ifr.raycastTarget = true;
            UiKit.Stretch(ifr.gameObject, 0f, 0f, 0f, 0f);
            // One pass per side: true gives the left knot, anchored and pivoted at the top-left
            // corner; false gives the mirrored right knot at the top-right corner.
            foreach (var leftSide in new[] { true, false })
            {
                var k = UiKit.Image(topInfoGroup, leftSide ? "LeftKnot" : "RightKnot",
                    RefinedUI.Art(leftSide ? "header-left" : "header-right"));
                k.preserveAspect = false;
                UiKit.Rect(k.gameObject, new Vector2(leftSide ? 0f : 1f, 1f), Vector2.zero, new Vector2(44f, 41f), new Vector2(leftSide ? 0f : 1f, 1f));
            }
            UiKit.Rect(UiKit.Image(topInfoGroup, "Clasp", RefinedUI.Art("clasp")).gameObject, new Vector2(0.5f, 1f), new Vector2(0f, 1f), new Vector2(21f, 22f));
            // Rule reads topInfoGroup when it runs, so these calls must stay after the group is
            // assigned above. Each draws a 1px line at depth m, inset 5px on both sides (width
            // TasksW - 10); the line at 193 sits 1px inside the bottom of the 194px surface.
            Rule(PlaqueDesignH);
            Rule(125f);
            Rule(193f);

            // Three attribute cells, each with hover tooltips; a shared button supplies expand/collapse.
            topAttrGroup = UiKit.Rect(UiKit.Go("Attributes", topInfoGroup), new Vector2(0f, 1f), new Vector2(12f, -130f), new Vector2(416f, 58f), new Vector2(0f, 1f));
            // The three arrays are index-aligned: entry i of stats, names and colors describes
            // cell i.
            var attrStats = new[] { Stat.AttrStrength, Stat.AttrDexterity, Stat.AttrIntelligence };
            var attrNames = new[] { L.Id("ui.tree.strength", "Strength"), L.Id("ui.tree.dexterity", "Dexterity"), L.Id("ui.tree.intelligence", "Intelligence") };
            var attrColors = new Color[] { AttrLook.Value(Stat.AttrStrength), AttrLook.Value(Stat.AttrDexterity), AttrLook.Value(Stat.AttrIntelligence) };
            for (int attrIndex = 0; attrIndex < 3; attrIndex++)
            {
                // Each cell spans 0.305 of the 416px row: cell 0 covers 0 to 126.9px, cell 1
                // covers 126.9 to 253.8px and cell 2 covers 253.8 to 380.6px, leaving about 35px
                // on the right for the expand control.
                float anchorLeft = attrIndex * 0.305f;
                float anchorRight = (attrIndex + 1) * 0.305f;
                // A clear Image with raycastTarget on is invisible but still receives pointer
                // events, and the HoverShow added below depends on those events.
                var card = UiKit.Image(topAttrGroup, "Attribute" + attrIndex, UiKit.White, Color.clear);
                card.preserveAspect = false;
                card.raycastTarget = true;
                var crt = card.rectTransform;
                crt.anchorMin = new Vector2(anchorLeft, 0f); crt.anchorMax = new Vector2(anchorRight, 1f);
                crt.offsetMin = new Vector2(2f, 3f); crt.offsetMax = new Vector2(-3f, -3f);
                var an = UiKit.Text(card.transform, "Name", attrNames[attrIndex], BadgeStep, RefinedUI.Ink, TextAlignmentOptions.Left);
                UiKit.Rect(an.gameObject, new Vector2(0f, 1f), new Vector2(28f, -1f), new Vector2(94f, 23f), new Vector2(0f, 1f));
                // Auto-sizing shrinks the name from BadgeStep down to 12 so it fits 94px; the
                // value below shrinks from 23 down to 16 within 88px.
                an.textWrappingMode = TextWrappingModes.NoWrap; an.enableAutoSizing = true; an.fontSizeMin = 12f; an.fontSizeMax = BadgeStep;
                var av = UiKit.Text(card.transform, "Value", "", 23f, attrColors[attrIndex], TextAlignmentOptions.Left);
                UiKit.Rect(av.gameObject, new Vector2(0f, 1f), new Vector2(28f, -24f), new Vector2(88f, 27f), new Vector2(0f, 1f));
                av.textWrappingMode = TextWrappingModes.NoWrap; av.enableAutoSizing = true; av.fontSizeMin = 16f; av.fontSizeMax = 23f;
                // Each cell owns one outlined diamond.
                UiKit.Rect(UiKit.Image(card.transform, "AttributeDiamond", UiKit.DiamondRing, attrColors[attrIndex]).gameObject,
                    new Vector2(0f, 0.5f), new Vector2(12f, 0f), new Vector2(21f, 25f));
                // Only cells 0 and 1 get a right-edge divider, so no divider follows the last cell
                // beside the toggle.
                if (attrIndex < 2)
                {
                    var dv = UiKit.Image(card.transform, "Divider", UiKit.White, Hex("#353C3B"));
                    dv.preserveAspect = false;
                    UiKit.Rect(dv.gameObject, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(1f, TabH));
                }
                var underline = UiKit.Image(card.transform, "Underline", UiKit.White, RefinedUI.Gold);
                underline.preserveAspect = false;
                var urt = underline.rectTransform;
                urt.anchorMin = new Vector2(0f, 0f); urt.anchorMax = new Vector2(1f, 0f);
                urt.offsetMin = new Vector2(2f, 0f); urt.offsetMax = new Vector2(-2f, 1f);
                // The gold underline starts hidden; attrCells stores it together with the card,
                // name text, value text and stat, in that tuple order.
                underline.gameObject.SetActive(false);
                attrCells.Add((card, underline, an, av, attrStats[attrIndex]));
                // Copying the loop variable gives each closure its own index; if the closures
                // captured attrIndex directly, every handler would see 3, its value after the
                // loop, which is past the last cell.
                int idx = attrIndex;
                var attrHover = card.gameObject.AddComponent<HoverShow>();
                attrHover.Enter = () => ShowAttrTip(idx);
                attrHover.Exit = () => HideAttrTip(idx);
            }
            var toggle = UiKit.Image(topAttrGroup, "Expand", UiKit.White, Color.clear);
            toggle.raycastTarget = true;
            toggle.preserveAspect = false;
            UiKit.Rect(toggle.gameObject, new Vector2(1f, 0.5f), new Vector2(-10f, 0f), new Vector2(28f, 40f));
            // Two 10x1.6 gold strokes, offset by ±3.5 and rotated by -45 and +45 degrees, meet at
            // the centre to form a chevron.
            for (int strokeIndex = 0; strokeIndex < 2; strokeIndex++)
            {
                var stroke = UiKit.Image(toggle.transform, "ChevronStroke" + strokeIndex, UiKit.White, RefinedUI.Gold);
                stroke.preserveAspect = false;
                UiKit.Rect(stroke.gameObject, new Vector2(0.5f, 0.5f), new Vector2(strokeIndex == 0 ? -3.5f : 3.5f, 0f), new Vector2(10f, 1.6f));
                stroke.rectTransform.localRotation = Quaternion.Euler(0f, 0f, strokeIndex == 0 ? -45f : 45f);
            }
            attrToggle = toggle;
            var tBtn = toggle.gameObject.AddComponent<Button>();
            // No targetGraphic is set and the transition is None, so the toggle gives no press
            // feedback of its own; the clear Image still takes the clicks.
            tBtn.transition = Selectable.Transition.None;
            tBtn.onClick.AddListener(ToggleAttrs);

            // Search: magnifier, a masked editable viewport, a placeholder, a result count and a clear affordance.
            topSearchGroup = UiKit.Rect(UiKit.Go("Search", topInfoGroup), new Vector2(0f, 1f), new Vector2(14f, DockTop), new Vector2(TasksW - 28f, 33f), new Vector2(0f, 1f));
            searchBox = UiKit.Image(topSearchGroup, "SearchSurface", RefinedUI.SearchInset, Color.white, Image.Type.Sliced);
            // The group stays inactive while the input component is added and wired, so Unity
            // enables those components only at the SetActive(true) further down, once the
            // viewport, text and placeholder are assigned.
            topSearchGroup.gameObject.SetActive(false);
            searchBox.preserveAspect = false;
            searchBox.raycastTarget = true; // small empty box clicks focus the field like any text input
            UiKit.Stretch(searchBox.gameObject, 0f, 0f, 0f, 0f);
            // Magnifier at 18px.
            var mag = UiKit.Image(topSearchGroup, "Magnifier", UiKit.Bar("18-search-icon"), RefinedUI.Ink);
            UiKit.Rect(mag.gameObject, new Vector2(0f, 0.5f), new Vector2(19f, 0f), new Vector2(18f, 18f));

            // The masked viewport keeps the single text line clipped inside the box.
            searchViewport = UiKit.Rect(UiKit.Go("TextViewport", topSearchGroup), Vector2.zero, Vector2.zero, Vector2.zero);
            UiKit.Stretch(searchViewport.gameObject, 38f, 12f, 2f, 2f);
            searchViewport.gameObject.AddComponent<RectMask2D>();
            searchText = UiKit.Text(searchViewport, "SearchText", "", 16f, RefinedUI.Ink, TextAlignmentOptions.Left);
            UiKit.Stretch(searchText.gameObject, 0f, 0f, 0f, 0f);
            searchText.textWrappingMode = TextWrappingModes.NoWrap;
            searchText.overflowMode = TextOverflowModes.Masking;
            // Rich text is off here and on the input, so typed angle-bracket tags are shown
            // literally instead of being parsed as markup.
            searchText.richText = false;
            // The empty state has its own placeholder component.
            var searchPlaceholder = UiKit.Text(searchViewport, "Placeholder", L.Id("ui.tree.search-the-tree-poison-torch", "Search the tree: poison, torch, crit…"), 16f, RefinedUI.Muted, TextAlignmentOptions.Left);
            UiKit.Stretch(searchPlaceholder.gameObject, 0f, 0f, 0f, 0f);
            searchPlaceholder.textWrappingMode = TextWrappingModes.NoWrap;
            searchPlaceholder.overflowMode = TextOverflowModes.Ellipsis;
            searchPlaceholder.richText = false;
            searchInput = topSearchGroup.gameObject.AddComponent<TreeSearchInput>();
            searchInput.targetGraphic = searchBox;
            searchInput.transition = Selectable.Transition.None;
            searchInput.textViewport = searchViewport;
            searchInput.textComponent = searchText;
            searchInput.placeholder = searchPlaceholder;
            searchInput.contentType = TMP_InputField.ContentType.Standard;
            searchInput.lineType = TMP_InputField.LineType.SingleLine;
            // In TMP_InputField a characterLimit of 0 means the length is unlimited.
            searchInput.characterLimit = 0;
            searchInput.richText = false;
            // These three settings keep the typed query intact: focusing does not select it all,
            // deactivation does not clear it, and Escape does not roll it back to the text from
            // the start of editing.
            searchInput.onFocusSelectAll = false;
            searchInput.resetOnDeActivation = false;
            searchInput.restoreOriginalTextOnEscape = false;
            searchInput.customCaretColor = true;
            searchInput.caretColor = Hex("#F4C76F"); // the found-match amber, so the caret reads like the match cursor
            searchInput.caretWidth = 2;
            searchInput.selectionColor = new Color(1f, 0.72f, 0.28f, 0.30f);
            searchInput.caretBlinkRate = 0.85f;
            // No keyboard navigation to other selectables.
            searchInput.navigation = new Navigation { mode = Navigation.Mode.None };
            // SetTextWithoutNotify puts the existing query back without firing onValueChanged, so
            // building the field does not set searchDirty.
            searchInput.SetTextWithoutNotify(query);
            // One value path serves typing, paste, and autofill. Identical committed text performs no model work.
            searchInput.onValueChanged.AddListener(value =>
            {
                // For example, pasting text equal to the current query returns here and leaves
                // searchDirty unchanged; any other value is stored and flagged dirty.
                if (query == value) return;
                query = value;
                searchDirty = true;
            });
            // Select, deselect and end-edit all set searchFocused and then call
            // UpdateSearchVisual, so every change of focus refreshes the field's look.
            searchInput.onSelect.AddListener(_ => { searchFocused = true; UpdateSearchVisual(); });
            searchInput.onDeselect.AddListener(_ => { searchFocused = false; UpdateSearchVisual(); });
            searchInput.onEndEdit.AddListener(_ => { searchFocused = false; UpdateSearchVisual(); });
            // Cancel runs the search escape; otherwise editing ends and focus is released. Escape records its frame.
            searchInput.FinishEditing = cancel => { if (cancel) SearchEscape(); else FocusSearch(false); };
            searchInput.EscapeKey = () => escFrame = Time.frameCount;
            // The count sits left of the clear affordance.
            searchCount = UiKit.Text(topSearchGroup, "SearchCount", "", 12f, RefinedUI.Muted, TextAlignmentOptions.Right);
            // The count is right-aligned and pivoted on its right edge at -32, so longer counts
            // grow leftward.
            UiKit.Rect(searchCount.gameObject, new Vector2(1f, 0.5f), new Vector2(-32f, 0f), new Vector2(98f, 24f), new Vector2(1f, 0.5f));
            // The clear control: a 20px hit area drawing a × from two strokes.
            searchClear = UiKit.Image(topSearchGroup, "SearchClear", UiKit.White, Color.clear);
            searchClear.raycastTarget = true;
            searchClear.preserveAspect = false;
            UiKit.Rect(searchClear.gameObject, new Vector2(1f, 0.5f), new Vector2(-16f, 0f), new Vector2(20f, 20f), new Vector2(1f, 0.5f));
            // Two 12x1.6 strokes rotated by +45 and -45 degrees cross to draw the ×; their
            // raycastTarget is off, so clicks reach the clear Image beneath them.
            for (int strokeIndex = 0; strokeIndex < 2; strokeIndex++)
            {
                var stroke = UiKit.Image(searchClear.transform, "ClearStroke" + strokeIndex, UiKit.White, RefinedUI.Muted);
                stroke.preserveAspect = false;
                stroke.raycastTarget = false;
                UiKit.Rect(stroke.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(12f, 1.6f));
                stroke.rectTransform.localRotation = Quaternion.Euler(0f, 0f, strokeIndex == 0 ? 45f : -45f);
            }
            var cBtn = searchClear.gameObject.AddComponent<Button>();
            cBtn.transition = Selectable.Transition.None;
            cBtn.onClick.AddListener(ClearSearch);
            // The clear control starts hidden, and the search group is activated only after
            // everything inside it is built.
            searchClear.gameObject.SetActive(false);
            topSearchGroup.gameObject.SetActive(true);

            // Level and experience: level on the left, XP on the right, above a 12px fill track.
            topXpGroup = UiKit.Rect(UiKit.Go("LevelAndExperience", topInfoGroup), new Vector2(0f, 1f), new Vector2(14f, -12f), new Vector2(TasksW - 28f, 58f), new Vector2(0f, 1f));
            // The level and XP texts mirror each other 29px in from the left and right edges; only
            // the XP text auto-sizes, from 16 down to 11.
            levelText = UiKit.Text(topXpGroup, "Level", "", 20f, RefinedUI.Ink, TextAlignmentOptions.Left);
            UiKit.Rect(levelText.gameObject, new Vector2(0f, 1f), new Vector2(29f, -4f), new Vector2(175f, 30f), new Vector2(0f, 1f));
            xpText = UiKit.Text(topXpGroup, "Experience", "", 16f, RefinedUI.Muted, TextAlignmentOptions.Right);
            UiKit.Rect(xpText.gameObject, new Vector2(1f, 1f), new Vector2(-29f, -4f), new Vector2(174f, 30f), new Vector2(1f, 1f));
            xpText.enableAutoSizing = true;
            xpText.fontSizeMin = 11f;
            xpText.fontSizeMax = 16f;
            xpText.textWrappingMode = TextWrappingModes.NoWrap;
            var track = UiKit.Image(topXpGroup, "XpTrack", RefinedUI.SearchInset, Color.white, Image.Type.Sliced);
            track.preserveAspect = false;
            UiKit.Rect(track.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, 9f), new Vector2(TasksW - 60f, 12f));
            // A horizontal Filled image with a left origin draws the share set by its fillAmount,
            // so 0.25 shows the left quarter. It is stretched 3px inside the track on every side
            // so the track's sliced border stays visible.
            xpFillBar = UiKit.Image(track.transform, "XpFill", RefinedUI.ExperienceFill, Color.white, Image.Type.Filled);
            xpFillBar.preserveAspect = false;
            xpFillBar.fillMethod = Image.FillMethod.Horizontal;
            xpFillBar.fillOrigin = (int)Image.OriginHorizontal.Left;
            UiKit.Stretch(xpFillBar.gameObject, 3f, 3f, 3f, 3f);
            // lastHeaderWidth is reset to -1, a value no real width equals, just before
            // LayoutHeader runs on the newly built elements.
            lastHeaderWidth = -1f;
            LayoutHeader();
        }
    }
}
