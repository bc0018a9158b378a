/*
 * Builds the screen-space overlay window for the passive tree and its class plaque. It stacks the
 * background, a pan-and-zoom viewport, the side controls, the refund plate, the confirm window,
 * the loading veil and bar, and the tooltip, then starts a staged build coroutine tagged with a
 * generation number. BeginBuild delays all of this until a local player exists and no loading
 * screen has been visible for three seconds. The class plaque lives inside the zoomed content
 * until DockPlaques moves it and the player plaque to the root's top-right corner. While they are
 * docked, popups are placed with PlaceBelowDocked.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        private void BuildCanvas()
        {
            // Sort order 1000 puts this overlay above overlay canvases with lower orders. The
            // scaler treats 1920x1080 as the design size, and a match of 0.5 weighs width and
            // height changes equally.
            canvas = this.Part<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 1000; var cs = this.Part<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; cs.referenceResolution = new Vector2(1920f, 1080f); cs.matchWidthOrHeight = 0.5f;
            this.Part<GraphicRaycaster>();
            root = UiKit.Go("Root", transform); rootRect = UiKit.Stretch(root, 0, 0, 0, 0);
            BuildBottomControls();

            // Later siblings of root draw over earlier ones, so the call order below sets the
            // visual layering. The solid base is a raycast target so that pointer events over
            // empty areas stop here.
            bgBase = UiKit.Image(root.transform, "Bg", UiKit.White, BgDeep);
            UiKit.Stretch(bgBase.gameObject, 0, 0, 0, 0); bgBase.raycastTarget = true; bgBase.preserveAspect = false;

            var tex = UiKit.PaintedBackground;
            // The painted texture, the ambience sky and the vignette are built only when a painted
            // background exists. Otherwise the flat BgDeep base is all that shows.
            if (tex != null)
            {
                var go = UiKit.Go("BgTexture", root.transform);
                bgTextureRect = UiKit.Stretch(go, 0, 0, 0, 0);
                bgTexture = go.AddComponent<RawImage>();
                bgTexture.texture = tex;
                bgTexture.raycastTarget = false;
                lastBgRect = new Rect();
                // The configured opacity is clamped to 0..1 before tinting, so a setting of 1.4
                // acts as 1.
                bgTexture.color = ClassTheme.TextureTint(Mathf.Clamp01(Plugin.BackgroundTextureOpacity.Value));
                BuildAmbienceSky();
                var vig = UiKit.Image(root.transform, "BgVignette", UiKit.TreeVignette, new Color(1f, 1f, 1f, 0.28f));
                UiKit.Stretch(vig.gameObject, 0, 0, 0, 0);
                vig.raycastTarget = false; vig.preserveAspect = false;
            }
            themeSeen = -1;

            var v = UiKit.Go("Viewport", root.transform); viewportRect = UiKit.Stretch(v, 0, 0, 0, 0);
            // The image is fully transparent but still a raycast target, so PanZoom on this object
            // receives drag and scroll events across the whole screen.
            var mask = v.AddComponent<Image>(); Graphic mGraphic = mask; mGraphic.color = new Color(0f, 0f, 0f, 0f); mask.raycastTarget = true;
            v.AddComponent<PanZoom>().window = this;
            var c = UiKit.Go("Content", v.transform);
            // Content is anchored to the viewport centre with zero size, so child positions are
            // offsets from the centre. Its uniform scale is the current zoom.
            content = UiKit.Rect(c, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            content.localScale = Vector3.one * zoom;

            BuildTopBar();
            BuildCraftToggle();
            controlsHelp = TreeControlsHelp.Create(root.transform);
            // The help box is sized from the root's current rect and the bar scale. The debug flag
            // is passed so it can allow for the debug block.
            controlsHelp.Place(UnifiedInfoLayout.For(rootRect.rect.width, rootRect.rect.height,
                UiKit.BarScale).Scale, Plugin.DebugButtons.Value);

            var side = UiKit.Go("Controls", root.transform);
            // The side panel is anchored and pivoted at the bottom-right, 24 units in from the
            // right edge and 16 up, WikiTipW wide and 420 tall.
            sidePanel = UiKit.Rect(side, new Vector2(1f, 0f), new Vector2(-24f, 16f), new Vector2(WikiTipW, 420f), new Vector2(1f, 0f));
            if (Plugin.DebugButtons.Value)
            {
                var st = UiKit.Text(side.transform, "DebugTitle", L.Id("ui.tree.debug", "DEBUG"), 16f, UiKit.Danger, TextAlignmentOptions.Center, true);
                st.characterSpacing = 3f;
                UiKit.Rect(st.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, 296f), new Vector2(300f, 24f));
                // Each Row call places a button at the current y and then lowers y by 38. The six
                // rows therefore land at 258, 220, 182, 144, 106 and 68, under the title at 296.
                float y = 258f;
                void Row(string label, UnityAction act)
                {
                    UiKit.Button(side.transform, label, new Vector2(0.5f, 0f), new Vector2(0f, y), new Vector2(300f, 34f), act);
                    y -= 38f;
                }
                Row(L.Id("ui.tree.1-point", "+1 point"), () => ModAPI.AddPoints(1));
                Row(L.Id("ui.tree.10-points", "+10 points"), () => ModAPI.AddPoints(10));
                Row(L.Id("ui.tree.1000-xp", "+1000 XP"), () => ModAPI.AddXP(1000));
                Row(L.Id("ui.tree.level-1", "Level +1"), () => ModAPI.AddLevel(1));
                Row(L.Id("ui.tree.reset-the-tree", "Reset the tree"), () => ModAPI.ResetTree());
                Row(L.Id("ui.tree.reset-all", "Reset all"), () => ModAPI.ResetAll());
            }
            BuildAttrBox();

            // The refund controls start above the debug block when it exists. With debug on, the
            // buttons sit at 338, otherwise at 28.
            float tail = Plugin.DebugButtons.Value ? 330f : 20f;
            respecBtn = UiKit.Button(side.transform, L.Id("ui.tree.refund-points", "Refund points"), new Vector2(0.5f, 0f), new Vector2(0f, tail + 8f), new Vector2(300f, 38f), ToggleRespec);
            // The "Refund all" button sits 310 units left of the refund button and starts hidden.
            resetAllBtn = UiKit.Button(side.transform, L.Id("ui.tree.refund-all", "Refund all"), new Vector2(0.5f, 0f), new Vector2(-310f, tail + 8f), new Vector2(300f, 38f), MarkAllRefunds);
            resetAllBtn.gameObject.SetActive(false);

            respecPanel = UiKit.Go("PayPlate", side.transform);
            // The pay plate is pinned bottom-right just above the refund button. Its size comes
            // from S(CurW) and S(CurH).
            UiKit.Rect(respecPanel, new Vector2(1f, 0f), new Vector2(-10f, tail + 35f), new Vector2(S(CurW), S(CurH)), new Vector2(1f, 0f));
            UiKit.SurfaceShadow(respecPanel.transform, S(8f));
            payPlate = UiKit.Image(respecPanel.transform, "Plate", UiKit.ArtPanel, Color.white, Image.Type.Sliced);
            payPlate.preserveAspect = false;
            payPlate.raycastTarget = false; // the plate must not swallow clicks on the windows behind it
            UiKit.Stretch(payPlate.gameObject, 0f, 0f, 0f, 0f);
            RefinedUI.Header(respecPanel.transform, S(CurW), HeadH, true);
            payTitle = UiKit.Text(respecPanel.transform, "PayTitle", L.Id("ui.tree.refund-currency", "Refund currency"), 20f, TipTitleC, TextAlignmentOptions.Center);
            UiKit.Rect(payTitle.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -28f), new Vector2(S(CurW) - 120f, 48f));
            // The plate is split into two halves, 0..0.5 and 0.5..1, for the two payment kinds.
            // RefreshPayChoice then syncs the current choice before the panel is hidden.
            PlateHalf("HitCoins", 0f, 0.5f, Progress.RespecPay.Coins);
            PlateHalf("HitEyes", 0.5f, 1f, Progress.RespecPay.Eyes);
            BuildPayStrip(side.transform, tail + 33f);
            RefreshPayChoice();
            respecPanel.SetActive(false);

            var confirmBarRT = RefinedUI.Window(root.transform, "ConfirmWindow", 560f, 152f, out confirmText);
            confirmBar = confirmBarRT.gameObject;
            // The confirm window is anchored at bottom-centre and raised by HeadH, so it sits
            // above that band.
            UiKit.Rect(confirmBar, new Vector2(0.5f, 0f), new Vector2(0f, HeadH), new Vector2(560f, 152f), new Vector2(0.5f, 0f));
            confirmText.fontSize = 19f; confirmText.fontSizeMax = 19f; confirmText.fontSizeMin = 14f;
            confirmCost = UiKit.Text(confirmBarRT, "Cost", "", 14f, TipDimC, TextAlignmentOptions.Center);
            UiKit.Rect(confirmCost.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -76f), new Vector2(500f, 30f));
            // Apply uses a top-left pivot and Cancel a top-right pivot. Both sit 26 units in from
            // their edges and 78 down, so they mirror each other across the 560-wide window.
            confirmApply = UiKit.Button(confirmBarRT, L.Id("ui.tree.apply-points", "Apply points"), new Vector2(0f, 1f), new Vector2(26f, -78f), new Vector2(244f, 46f), ApplyPending, 18f, true);
            confirmApply.GetComponent<RectTransform>().pivot = new Vector2(0f, 1f);
            confirmCancel = UiKit.Button(confirmBarRT, L.Id("ui.settings.cancel", "Cancel"), new Vector2(1f, 1f), new Vector2(-26f, -78f), new Vector2(244f, 46f), CancelPending, 18f);
            confirmCancel.GetComponent<RectTransform>().pivot = new Vector2(1f, 1f);
            confirmBar.SetActive(false);

            // The veil dims the screen but is not a raycast target, so input still passes through
            // while it shows.
            loadVeil = UiKit.Image(root.transform, "LoadVeil", UiKit.White, new Color(0.03f, 0.04f, 0.06f, 0.62f));
            UiKit.Stretch(loadVeil.gameObject, 0f, 0f, 0f, 0f);
            loadVeil.raycastTarget = false;
            loadVeil.gameObject.SetActive(false);
            loading = UiKit.Text(root.transform, "Loading", L.Id("ui.tree.the-tree-is-being-built", "The tree is being built…"), 26f, UiKit.Gold, TextAlignmentOptions.Center, true);
            UiKit.Rect(loading.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(700f, 40f));
            loading.raycastTarget = false;
            loading.gameObject.SetActive(false);

            var trackOuter = new Color(0.75f, 0.62f, 0.34f, 0.75f);
            loadTrack = UiKit.Image(root.transform, "LoadTrack", UiKit.White, trackOuter);
            UiKit.Rect(loadTrack.gameObject, new Vector2(0.5f, 0.5f), new Vector2(0f, -38f), new Vector2(440f, 16f));
            loadTrack.raycastTarget = false;
            var well = UiKit.Image(loadTrack.transform, "Well", UiKit.White, new Color(0.09f, 0.08f, 0.07f, 0.95f));
            // The well is inset 2 units on every side, so the outer track colour shows as a 2-unit
            // border.
            UiKit.Stretch(well.gameObject, 2f, 2f, 2f, 2f); well.raycastTarget = false;
            loadFill = UiKit.Image(well.transform, "Fill", UiKit.White, new Color(0.96f, 0.78f, 0.42f, 0.95f));
            // The fill is anchored to the well's left edge with zero width and a left pivot.
            // Increasing its sizeDelta.x later makes the bar grow rightwards.
            var fr = loadFill.rectTransform; fr.anchorMin = new Vector2(0f, 0f); fr.anchorMax = new Vector2(0f, 1f); fr.pivot = new Vector2(0f, 0.5f); fr.offsetMin = Vector2.zero; fr.offsetMax = Vector2.zero; fr.sizeDelta = Vector2.zero;
            loadTrack.gameObject.SetActive(false);

            BuildTooltip();
            BuildDmgPanel();
            // Moving bugsBtn to last sibling draws it above everything created in this method.
            if (bugsBtn != null) bugsBtn.SetAsLastSibling();
            Building = true;
            buildPulse = Time.unscaledTime;
            // The pre-increment gives this coroutine a new generation. A build started earlier
            // holds a smaller number, which Abandon ignores.
            StartCoroutine(BuildTreeStaged(++buildGen));
        }

        private void Veil(bool on)
        {
            if (loadVeil != null) loadVeil.gameObject.SetActive(on);
            if (content == null) return;
            // The CanvasGroup is found or added once and cached. It is kept interactable and
            // raycast-blocking, so only the alpha changes (0.45 veiled, 1 clear).
            if (contentFade == null)
            {
                var cg = content.GetComponent<CanvasGroup>();
                contentFade = cg != null ? cg : content.gameObject.AddComponent<CanvasGroup>();
                contentFade.interactable = true;
                contentFade.blocksRaycasts = true;
            }
            contentFade.alpha = on ? 0.45f : 1f;
        }

        private void Abandon(int gen)
        {
            // Only the current build generation may demolish. A stale coroutine with an older
            // number returns without effect.
            if (gen != buildGen) return;
            Demolish();
        }

        public void BeginBuild()
        {
            // This is meant to be called repeatedly and returns early until all conditions hold.
            // After three failed builds it stops trying.
            if (built || Env.Headless || Player.m_localPlayer == null || buildFails >= 3) return;
            var hud = Hud.instance;
            // While a loading screen is visible, settledAt is reset to 0. This makes the
            // three-second settle wait restart after the screen closes.
            if (hud != null && hud.m_loadingScreen != null && hud.m_loadingScreen.gameObject.activeSelf) { settledAt = 0f; return; }
            if (settledAt <= 0f) settledAt = Time.unscaledTime;
            if (Time.unscaledTime - settledAt < 3f) return;
            UiKit.FindFonts();
            BuildCanvas();
            // The window is built hidden. built prevents a second construction.
            built = true; shown = false; root.SetActive(false);
        }

        private RectTransform TipFrame(Transform parent, string name, float w, float h, List<Image> edges = null)
        {
            var go = UiKit.Go(name, parent);
            var rt = go.GetComponent<RectTransform>(); rt.sizeDelta = new Vector2(w, h);
            // A shadow offset of 0 matches the panel's exact footprint. The panel is inset S(4) on
            // each side so the sliced border art overlaps its edges.
            UiKit.SurfaceShadow(go.transform, 0f); // exact panel footprint
            var panel = UiKit.Image(go.transform, "Panel", UiKit.TipPanel, Color.white);
            panel.preserveAspect = false; panel.raycastTarget = true;
            UiKit.Stretch(panel.gameObject, S(4f), S(4f), S(4f), S(4f));
            var border = UiKit.Image(go.transform, "Border", UiKit.ArtPanel, Color.white, Image.Type.Sliced);
            border.preserveAspect = false; border.raycastTarget = false;
            UiKit.Stretch(border.gameObject, 0f, 0f, 0f, 0f);
            // When a list is supplied, the border image is added to it for the caller to recolour
            // or adjust later.
            edges?.Add(border);
            return rt;
        }

        /// <summary>
        /// For example, 250 design units become 150 and 44 become 26.4.
        /// </summary>
        private static float Pq(float d) { return d * 0.6f; } // points design -> rig
        private static float Hp(float d) { return d * HelpScale; } // help box design -> rig

        /// <summary>A quiet card panel with a sliced border; the stats
        /// are the actual information.</summary>
        private RectTransform PointsFrame(Transform parent, string name, float w, float h, float scale)
        {
            var go = UiKit.Go(name, parent);
            var rt = go.GetComponent<RectTransform>(); rt.sizeDelta = new Vector2(w, h);
            var panel = UiKit.Image(go.transform, "Panel", UiKit.White, PtsPanel);
            panel.preserveAspect = false; panel.raycastTarget = true; // behind-click guard
            // The fill is inset 3 units times scale, so 1.8 at a scale of 0.6, letting the border
            // frame cover its edge.
            UiKit.Stretch(panel.gameObject, 3f * scale, 3f * scale, 3f * scale, 3f * scale);
            var border = UiKit.Image(go.transform, "Border", RefinedUI.Panel, Color.white, Image.Type.Sliced);
            border.preserveAspect = false;
            UiKit.Stretch(border.gameObject, 0f, 0f, 0f, 0f);
            return rt;
        }
        private TextMeshProUGUI PtsText(Transform parent, string name, float designX, float designY, float designW, float size, Color c, float scale, bool bold = false,
            TextAlignmentOptions align = TextAlignmentOptions.TopLeft, bool autosize = false)
        {
            // pivot left-top, faithful to the point card's own row geometry
            var t = UiKit.Text(parent, name, "", size * scale, c, align, bold);
            // An autosized text shrinks to its box on one line instead of wrapping.
            if (autosize) { t.enableAutoSizing = true; t.fontSizeMin = size * scale * 0.5f; t.fontSizeMax = size * scale; t.textWrappingMode = TextWrappingModes.NoWrap; }
            // designY acts as a baseline, so the top offset is designY minus the font size. For
            // the class name (22, 31, width 170, size 20, scale 0.6) this gives position (13.2,
            // -6.6), size (102, 15.6) and a 12-point font.
            UiKit.Rect(t.gameObject, new Vector2(0f, 1f), new Vector2(designX * scale, -(designY - size) * scale),
                new Vector2(designW * scale, size * 1.3f * scale), new Vector2(0f, 1f));
            return t;
        }

        /// <summary>The class plaque (sits above the player plaque over
        /// the root): hover over its info icon shows the class hint
        /// in a bottom popup.</summary>
        private void BuildClassPlaque()
        {
            // the same character as the points card
            float s = 0.6f, cw = Pq(250f), ch = Pq(44f);
            classPlaque = PointsFrame(content, "ClassPlaque", cw, ch, s);
            classPlaque.anchorMin = classPlaque.anchorMax = new Vector2(0.5f, 0.5f);
            classPlaque.pivot = new Vector2(0.5f, 0.5f);
            // The class plaque sits above the player plaque. The offset is PlaqueY, plus half the
            // plaque's scaled height, plus half its own 26.4 height (13.2), plus an 8-unit gap
            // scaled to 4.8.
            classPlaque.anchoredPosition = new Vector2(0f, PlaqueY + Pq(PlaqueDesignH) * 0.5f + ch * 0.5f + Pq(8f));
            className = PtsText(classPlaque, "Name", 22f, 31f, 170f, 20f, RowTitle, s, true);
            var info = UiKit.Image(classPlaque, "Info", UiKit.Pts("help-info-icon", s), Color.white);
            // The info icon is 120 units from the plaque's left edge and 18 units square,
            // vertically centred.
            UiKit.Rect(info.gameObject, new Vector2(0f, 0.5f), new Vector2(Pq(200f), 0f), new Vector2(Pq(30f), Pq(30f)), new Vector2(0f, 0.5f));
            info.raycastTarget = true;
            // The class popup: a titled window over a description text.
            {
                // The popup is parented to root, not to content, so zoom does not scale it. Its
                // bottom-left anchor and pivot make anchoredPosition a distance from the root's
                // bottom-left corner, which ShowClassInfo computes.
                classInfo = RefinedUI.Window(root.transform, "ClassInfo", Hp(520f), Hp(170f), out var ct, L.Id("ui.tree.class-plaque-title", "Path and starting point"));
                classInfo.anchorMin = classInfo.anchorMax = new Vector2(0f, 0f);
                classInfo.pivot = new Vector2(0f, 0f);
                var ctRT = classInfo;
                classInfoText = PtsText(ctRT, "Text", 28f, 92f, 464f, 16f, RowL2, HelpScale);
                classInfoText.textWrappingMode = TextWrappingModes.Normal;
                classInfoText.rectTransform.sizeDelta = new Vector2(Hp(464f), Hp(70f));
                var cg = classInfo.gameObject.AddComponent<CanvasGroup>();
                // With raycasts off, the popup cannot take the pointer from the icon beneath it,
                // which would fire Exit and hide it.
                cg.blocksRaycasts = false; cg.interactable = false;
                classInfo.gameObject.SetActive(false);
                // hover on the info icon shows and hides the popup
                var hv = info.gameObject.AddComponent<HoverShow>();
                hv.Enter = ShowClassInfo;
                hv.Exit = () => classInfo.gameObject.SetActive(false);
            }
        }

        private void ShowClassInfo()
        {
            if (classInfo == null) return;
            // The hint text is reassigned on every show rather than once at build.
            classInfoText.text = L.Id("ui.tree.class-plaque-hint", "Choose your path in the window at the bottom of the tree. To change it later, speak to the Oath Witness by the starting stones at the very beginning of the world.");
            classInfo.gameObject.SetActive(true);
            classInfo.SetAsLastSibling();
            // When the plaques are docked, placement is delegated and the rest is skipped.
            if (PlaceBelowDocked(classInfo, classPlaque, Hp(260f))) return;
            Vector3 p = classPlaque.TransformPoint(new Vector3(0f, Pq(44f) / 2f, 0f));
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, p);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, screen, null, out var local);
            Vector2 size = rootRect.rect.size;
            var ci = classInfo;
            // Root-local points are centred, so adding half the root size converts to the
            // bottom-left origin. The popup is then shifted left by half its width to centre it
            // and raised 7.2 units. On a 1920x1080 root, a point at local (100, 200) becomes (1060
            // - Hp(260), 747.2) before clamping.
            Vector2 want = local + size * 0.5f + new Vector2(-Hp(260f), Pq(12f));
            want.x = Mathf.Clamp(want.x, 8f, size.x - Hp(520f) - 8f);
            // X keeps an 8-unit margin on both sides. Y is only capped, so the popup's top stays
            // at least 8 units below the top edge.
            want.y = Mathf.Min(want.y, size.y - ci.rect.height - 8f);
            classInfo.anchoredPosition = want;
        }

        internal bool PlaquesDocked => plaquesDocked;

        private void DockPlaques(bool dock)
        {
            // The call does nothing when any part is missing or the requested state already holds,
            // so repeated calls are harmless.
            if (plaque == null || classPlaque == null || root == null || content == null || dock == plaquesDocked) return;
            plaquesDocked = dock;
            var centered = new Vector2(0.5f, 0.5f);
            if (dock)
            {
                // Sibling indices inside content are saved so undocking can restore the draw
                // order.
                plaqueSibling = plaque.GetSiblingIndex();
                classPlaqueSibling = classPlaque.GetSiblingIndex();
                var topRight = new Vector2(1f, 1f);
                foreach (var plaqueRect in new[] { classPlaque, plaque })
                {
                    // SetParent keeps local values, so scale is reset to 1 and anchors are set to
                    // the top-right with a top-centre pivot. DockX and DockTop are offsets from
                    // that corner.
                    plaqueRect.SetParent(root.transform, false);
                    plaqueRect.anchorMin = plaqueRect.anchorMax = topRight;
                    plaqueRect.pivot = new Vector2(0.5f, 1f);
                    plaqueRect.localScale = Vector3.one;
                }
                classPlaque.anchoredPosition = new Vector2(DockX, DockTop);
                // The player plaque is stacked below the class plaque with a 4-unit gap.
                plaque.anchoredPosition = new Vector2(DockX, DockTop - classPlaque.sizeDelta.y - 4f);
                var bm = root.transform.Find("BuildsManager");
                if (bm != null)
                {
                    int at = bm.GetSiblingIndex();
                    // When BuildsManager exists, the plaques are inserted right after it, so they
                    // draw above it and below anything later.
                    classPlaque.SetSiblingIndex(at + 1);
                    plaque.SetSiblingIndex(at + 2);
                }
            }
            else
            {
                foreach (var plaqueRect in new[] { classPlaque, plaque })
                {
                    plaqueRect.SetParent(content, false);
                    plaqueRect.anchorMin = plaqueRect.anchorMax = centered;
                    plaqueRect.pivot = centered;
                    plaqueRect.localScale = Vector3.one;
                }
                // This restores the same centred position that BuildClassPlaque computes.
                classPlaque.anchoredPosition = new Vector2(0f, PlaqueY + (Pq(PlaqueDesignH) + Pq(44f)) * 0.5f + Pq(8f));
                int last = content.childCount - 1;
                // The saved indices are clamped to the last child index, because content may now
                // hold fewer children.
                classPlaque.SetSiblingIndex(Mathf.Min(classPlaqueSibling, last));
                plaque.SetSiblingIndex(Mathf.Min(plaqueSibling, last));
            }
        }

        /// <summary>Below the given element, clamped to the window; only while the plaques are docked.</summary>
        private bool PlaceBelowDocked(RectTransform window, RectTransform from, float halfWidth)
        {
            if (!plaquesDocked) return false;
            // Local y equal to minus the height is the bottom edge when the pivot is at the top,
            // as it is while docked.
            Vector3 below = from.TransformPoint(new Vector3(0f, -from.sizeDelta.y, 0f));
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect,
                RectTransformUtility.WorldToScreenPoint(null, below), null, out var local);
            Vector2 sz = rootRect.rect.size;
            // The window is centred on that point horizontally and clamped to keep 8-unit margins,
            // using halfWidth twice as the full width.
            float x = Mathf.Clamp(local.x + sz.x * 0.5f - halfWidth, 8f, sz.x - halfWidth * 2f - 8f);
            // The window's top sits 8 units below the element, but its bottom never drops below 8
            // units from the root's bottom edge.
            float y = Mathf.Max(8f, local.y + sz.y * 0.5f - window.rect.height - 8f);
            window.anchoredPosition = new Vector2(x, y);
            return true;
        }
    }
}
