/*
 * Manages the lifecycle of the passive tree window: creating its persistent host object, building
 * the canvas once, opening and closing it, and tearing it down for a full rebuild. Open goes
 * through OpenNow, which builds the canvas on first use, binds the current Progress so its Changed
 * event drives Refresh, and then shows the window, pauses the game and hides the world behind it.
 * BuildCanvas creates every static panel synchronously and then starts the staged tree coroutine
 * tagged with an incremented buildGen. Demolish bumps the same counter, so a coroutine from an
 * older build can tell it is stale. Close undoes the open-time side effects, and Rebuild chains
 * Demolish and Open while keeping whether the window was visible.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Jotunn.Utils;
using TMPro;
using PathOfSelnotix;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        /// <summary>
        /// Returns the window to the never-built state, so the next OpenNow or BeginBuild builds
        /// from scratch. Close runs first, so hidden HUD canvases, the pause and the world behind
        /// come back before root is destroyed. StopAllCoroutines stops the running staged build,
        /// and the buildGen increment makes any code still holding the old generation fail the gen
        /// == buildGen check in Abandon.
        /// </summary>
        void Demolish()
        {
            Close();
            StopAllCoroutines();
            buildGen++;
            Building = false;
            buildDone = 0; buildTotal = 0;
            if (root != null) Destroy(root);
            // firstOpen goes back to true, so the rebuilt tree is fitted to the screen again on
            // its next open.
            root = null; built = false; firstOpen = true; reachCache = 0; shown = false;
            paused.Clear();
            views.Clear(); links.Clear(); tiles.Clear(); tileList.Clear(); pulsing.Clear(); asleep.Clear();
            lastCull = new Rect(0, 0, -1, -1);
            tipRows.Clear(); rowSelectors.Clear(); tipBlocks.Clear(); tipMarkers.Clear();
            beamLayer = null; beams = null; linkLayer = null; nodeLayer = null; zoneTopLayer = null; masteryBackLayer = null;
            zoneLayer = null; zoneMarkLayer = null;
            zoneField = null; zoneRunes = null; zoneMarks = null; zoneFlow = null; zoneKey = null; zoneBeat = 0;
            crimsonParts.Clear();
            // zoneSet itself is kept and only emptied, with Live switched off.
            zoneSet.Zones.Clear(); zoneSet.Halos.Clear(); zoneSet.Flows.Clear(); zoneSet.Live = false;
            ForgetJewelZones();
            attrCells.Clear(); badges.Clear(); helpRows.Clear(); helpIcons.Clear();
            ForgetIndexes();
            toWake.Clear(); scanning = false;
            arrows.Clear(); arrowsFor = null;
            tipNode = null; tipPin = null; tipPinned = false; tipSticky = false; hoveredOption = -1;
            dmgRows.Clear(); dmgPanel = null; dmgHead = null;
        }

        /// <summary>
        /// Static entry point for changes that alter displayed numbers. It does nothing while the
        /// window is unbuilt or a staged build is still running. Otherwise it drops the cached
        /// indexes first, so each view's Refresh against the bound Progress reads fresh values, and
        /// then re-renders the open tooltip for the same node.
        /// </summary>
        public static void NumbersChanged()
        {
            var w = Instance;
            if (w == null || !w.built || w.Building) return;
            w.ForgetIndexes();
            if (w.bound != null)
                foreach (var v in w.views.Values)
                    if (v != null) v.Refresh(w.bound);
            if (w.tipNode != null) w.ShowTooltip(w.tipNode);
        }

        /// <summary>
        /// Looks up Progress.Current only when the node is non-null and Empty, because the other
        /// overload reads pr in no other case.
        /// </summary>
        public static bool HiddenEmpty(Node n) =>
            HiddenEmpty(n, n != null && n.Empty ? Progress.Current : null);

        /// <summary>
        /// An empty node is hidden only when all of these hold: the show-empty setting exists and
        /// is off; the node is Small, Notable, Keystone or Mastery; it is not a gate; it is Empty;
        /// and no Progress is given or that Progress has not allocated it. Example: an Empty
        /// Notable the player allocated stays visible.
        /// </summary>
        public static bool HiddenEmpty(Node n, Progress pr)
        {
            // A missing config entry counts as showing empty nodes, so nothing is hidden.
            if (n == null || Plugin.ShowEmptyNodes == null || Plugin.ShowEmptyNodes.Value) return false;
            if (n.Size != NodeSize.Small && n.Size != NodeSize.Notable
                && n.Size != NodeSize.Keystone && n.Size != NodeSize.Mastery) return false;
            if (Tree.IsGate(n.Id)) return false;
            if (!n.Empty) return false;
            // With pr null the node is treated as unallocated and is hidden.
            return pr == null || !pr.IsAllocated(n.Id);
        }

        /// <summary>
        /// Tears down the whole built window and reopens it only if it was open before. Clearing
        /// buildFails lets that reopen try a build even after three earlier failures.
        /// </summary>
        public static void Rebuild()
        {
            if (Instance == null) return;
            // IsOpen must be read before Demolish, because Demolish closes the window.
            bool was = IsOpen;
            Instance.Demolish();
            Instance.buildFails = 0;
            if (was) Instance.Open();
        }
        #region boilerplate
        /// <summary>
        /// Creates the single host object once; later calls and headless runs do nothing.
        /// DontDestroyOnLoad keeps the window alive across scene loads.
        /// </summary>
        public static void Ensure()
        {
            if (Instance != null || Env.Headless) return;
            var go = new GameObject("PassiveTreeUI");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<TreeWindow>();
        }
        /// <summary>
        /// The tree data model is built when the component is added, before any UI exists.
        /// </summary>
        void Awake() => Tree.Build();

        public void Toggle()
        {
            if (IsOpen) Close(); else Open();
        }

        /// <summary>
        /// Pressing for the mode already shown closes the window. Otherwise it opens the window if
        /// needed and switches mode. The IsOpen check after Open is needed because Open can return
        /// without opening, with no local player or after repeated build failures.
        /// </summary>
        public void ToggleTree(bool craft)
        {
            if (IsOpen && craftMode == craft) { Close(); return; }
            if (!IsOpen) Open();
            if (IsOpen) SetCraftMode(craft);
        }

        /// <summary>
        /// Needs a local player. The finally block logs the open time only when the window actually
        /// ended up open.
        /// </summary>
        public void Open()
        {
            if (Player.m_localPlayer == null) return;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                OpenNow();
                // Foreign HUD canvases are hidden only after a successful open, so a failed build
                // leaves the HUD as it was.
                if (IsOpen) ForeignHud(false);
                if (IsOpen && TreeGeneration.Needs(Player.m_localPlayer, Progress.Current))
                    GenerationPrompt();
            }
            finally
            {
                if (IsOpen) Plugin.Log?.LogInfo($"[Дерево] окно открыто за {stopwatch.Elapsed.TotalMilliseconds:0} мс{(craftMode ? " (ремесленное)" : "")}");
            }
        }

        /// <summary>
        /// Builds a full-screen shade that catches clicks meant for the tree, with a centred plate
        /// on it. At most one prompt exists at a time, tracked through generationBox, and it needs
        /// root to attach to. "Later" closes both the prompt and the window, and the prompt appears
        /// again on the next open while TreeGeneration.Needs still holds.
        /// </summary>
        void GenerationPrompt()
        {
            if (generationBox != null || root == null) return;
            Image shade = UiKit.Image(root.transform, "GenerationShade", UiKit.White,
                new Color(0f, 0f, 0f, AttrScale), Image.Type.Simple);
            shade.preserveAspect = false;
            shade.raycastTarget = true;
            UiKit.Stretch(shade.gameObject, 0, 0, 0, 0);
            // Moving the shade to last sibling draws it above every panel built earlier under
            // root.
            shade.transform.SetAsLastSibling();
            generationBox = shade.rectTransform;
            RectTransform plate = RefinedUI.Window(shade.transform, "TreeGeneration", 560f, 270f,
                out _, L.Id("ui.tree-generation.title", "The skill tree has been updated"));
            plate.anchorMax = plate.anchorMin = new Vector2(0.5f, 0.5f);
            plate.pivot = new Vector2(0.5f, 0.5f);
            plate.anchoredPosition = Vector2.zero;
            UiKit.Rect(UiKit.Text(plate, "What", L.Id("ui.tree-generation.text",
                "This version brings a new skill tree. Updating resets every point in the skill tree and the craft tree and returns them all to you - nothing is lost. Your path stays chosen."),
                16, RefinedUI.Ink, TextAlignmentOptions.Top, false).gameObject, new Vector2(0.5f, 1f),
                new Vector2(0f, -70f), new Vector2(500f, 120f), new Vector2(0.5f, 1f));
            UiKit.Button(plate, L.Id("ui.tree-generation.later", "Later"), new Vector2(0.5f, 0f),
                new Vector2(-110f, 22f), new Vector2(200f, 38f), () => { CloseGenerationPrompt(); Close(); }, fs: 16);
            UiKit.Button(plate, L.Id("ui.tree-generation.update", "Update tree"), new Vector2(0.5f, 0f),
                new Vector2(110f, 22f), new Vector2(200f, 38f), () =>
                {
                    CloseGenerationPrompt();
                    TreeGeneration.Update(Player.m_localPlayer, Progress.Current);
                    // Bind returns early for the same instance, so this only rebinds if Update
                    // leaves a different Progress.Current.
                    Bind(Progress.Current);
                }, 16, true);
        }

        /// <summary>
        /// True only while the prompt exists and is active in the hierarchy.
        /// </summary>
        internal bool TestGenerationPromptShown =>
            generationBox != null && generationBox.gameObject.activeInHierarchy;

        /// <summary>
        /// Does nothing once the prompt is gone, so Close can call it every time.
        /// </summary>
        void CloseGenerationPrompt()
        {
            if (generationBox == null) return;
            Destroy(generationBox.gameObject);
            generationBox = null;
        }

        /// <summary>
        /// Does the opening work in a fixed order. It reloads the tree if gate edits changed it,
        /// builds the canvas if needed, binds progress and shows the window. It then syncs the
        /// loading visuals, class art, path picker and search before the final Refresh.
        /// </summary>
        void OpenNow()
        {
            L.EnsureLoaded();
            // Runs only when gates are freely editable, the draft reports a change and a tree was
            // already loaded.
            if (Tree.FreeGates && Draft.Changed() && Tree.Nodes.Count > 0)
            {
                // Перенаправление ворот: дерево в памяти было собрано до правки.
                // Пересобираем до сборки экрана, чтобы сразу открылся новый маршрут.
                Tree.Reset();
                Tree.Build();
                Progress.Current?.Load();
                // The canvas built from the old tree is torn down, so the build below uses the new
                // nodes.
                if (built) Demolish();
            }
            if (!built)
            {
                // After three failures, opens are refused until ten seconds pass since the last
                // failure; then one press resets the counter and retries. Example: third failure
                // at 100 s; a press at 105 s is refused with a message, and a press at 111 s
                // resets buildFails and builds again.
                if (buildFails >= 3 && Time.realtimeSinceStartup - lastFail > 10f)
                {
                    buildFails = 0;
                    Plugin.Log?.LogWarning("Дерево: новая попытка сборки по нажатию");
                }
                if (buildFails >= 3)
                {
                    Plugin.Log?.LogError("Дерево не собирается: окно не открыто. Причина - в строках выше.");
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        L.Id("ui.tree.build-failed", "The tree could not be built - try again in a few seconds"));
                    return;
                }
                try
                {
                    UiKit.FindFonts();
                    BuildCanvas();
                    // built is set only after BuildCanvas returns, so an exception leaves it
                    // false.
                    built = true;
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogError("Окно дерева не собралось: " + e);
                    buildFails++;
                    lastFail = Time.realtimeSinceStartup;
                    // Demolish discards the partly built hierarchy so the retry starts from
                    // nothing.
                    Demolish();
                    return;
                }
            }
            Bind(Progress.Current);
            Show(true);
            WorldBehind.Hide();
            TreePause.Mine(true);
            // Loading text, progress track and veil follow Building as it stands at open time.
            if (loading != null) loading.gameObject.SetActive(Building);
            if (loadTrack != null)
            {
                loadTrack.gameObject.SetActive(Building);
                ShowProgress();
            }
            Veil(Building);
            Subclasses.ClearPreview();
            RefreshClassArt();
            // The fit waits for a finished staged build. If the build is still running, firstOpen
            // stays true, so a later open does the fit.
            if (!Building && firstOpen) { FitToScreen(); firstOpen = false; }
            if (!Building) RefreshPathPicker();
            // craftResume was saved by Close, so the window reopens in the mode it was closed in.
            if (craftResume) SetCraftMode(true);
            // The invite is offered only when the setup wizard did not show and the settings
            // window is closed.
            if (!SetupWizard.MaybeShow(root.transform) && !SettingsWindow.IsOpen)
                DiscordInvite.MaybeShow(root.transform);
            FocusSearch(false);
            UpdateSearchVisual();
            arrowsFor = null;
            Refresh();
        }

        /// <summary>
        /// With show false, it deactivates every active root canvas whose object name starts with
        /// an entry in foreignHud and remembers it. With show true, it reactivates only those
        /// remembered canvases and forgets them. Canvases that were already inactive are never
        /// recorded, so restoring does not turn them on. Objects destroyed in between are skipped
        /// by the null check.
        /// </summary>
        static void ForeignHud(bool show)
        {
            if (show)
            {
                foreach (var hud in hiddenHud)
                    if (hud != null) hud.SetActive(true);
                hiddenHud.Clear();
                return;
            }
            foreach (var canvas in UnityEngine.Object.FindObjectsOfType<Canvas>())
            {
                if (canvas == null || !canvas.isRootCanvas ||
                    !canvas.gameObject.activeSelf) continue;
                foreach (var name in foreignHud)
                    if (canvas.gameObject.name.StartsWith(name))
                    {
                        canvas.gameObject.SetActive(false);
                        hiddenHud.Add(canvas.gameObject);
                    }
            }
        }

        /// <summary>
        /// Reverses what OpenNow set up. Pending point changes are cancelled, not applied. Demolish
        /// also calls Close, so every step here must cope with a window that was never built; root
        /// is hidden only when it exists.
        /// </summary>
        public void Close()
        {
            CloseGenerationPrompt();
            JewelsOnClose();
            ForeignHud(true);
            FocusSearch(false);
            LeaveCustom(null);
            // The mode is saved before SetCraftMode(false) clears it, so the next OpenNow can
            // restore it.
            craftResume = craftMode;
            SetCraftMode(false);
            ClearConfirmation();
            CancelPending();
            Subclasses.ClearPreview();
            RefreshClassArt();
            TreePaths.Swearing = false;
            TreePaths.Preview = null;
            TreePause.Mine(false);
            WorldBehind.Show();
            HideTooltip();
            if (wikiTip != null)
            {
                wikiTip.GetComponent<WikiArticleStack>()?.CloseNow();
                wikiTip.gameObject.SetActive(false);
            }
            if (root != null) Show(false);
            SettingsWindow.Hide();
            WikiWindow.Hide();
        }

        /// <summary>
        /// Moves the Changed subscription from the previous Progress to p, so one instance at most
        /// drives Refresh. Passing the same instance returns early, which avoids a double
        /// subscription and keeps a pending confirmation. A null p leaves nothing subscribed.
        /// </summary>
        void Bind(Progress p)
        {
            if (ReferenceEquals(bound, p)) return;
            ClearConfirmation();
            if (bound != null) bound.Changed -= Refresh;
            bound = p;
            if (bound != null) bound.Changed += Refresh;
        }
        #endregion
        #region построение UI

        /// <summary>
        /// Reuses a component already on the host object. Demolish destroys only root, so a rebuild
        /// does not stack a second Canvas, scaler or raycaster.
        /// </summary>
        T Part<T>() where T : Component
        {
            var existing = gameObject.GetComponent<T>();
            return existing != null ? existing : gameObject.AddComponent<T>();
        }

        /// <summary>
        /// Builds all static UI in one call, then sets Building and starts the staged tree build.
        /// Later siblings under root draw over earlier ones, so creation order decides layering:
        /// background, texture and vignette, viewport with content, then bars, side controls,
        /// confirm window, loading veil and tooltip.
        /// </summary>
        void BuildCanvas()
        {
            canvas = Part<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 1000;
            var scaler = Part<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With reference 1920×1080 and match 0.5, scale blends the width and height ratios. On
            // 2560×1440 both ratios are 1.333, so the UI draws 1.333 times larger.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            Part<GraphicRaycaster>();
            root = UiKit.Go("Root", transform);
            rootRect = UiKit.Stretch(root, 0, 0, 0, 0);
            BuildBottomControls();
            var bg = UiKit.Image(root.transform, "Bg", UiKit.White, BgDeep, Image.Type.Simple);
            UiKit.Stretch(bg.gameObject, 0, 0, 0, 0);
            bg.raycastTarget = true;
            bg.preserveAspect = false;
            Texture2D backdrop = UiKit.PaintedBackground;
            if (backdrop != null)
            {
                GameObject bgTextureObject = UiKit.Go("BgTexture", root.transform);
                bgTextureRect = UiKit.Stretch(bgTextureObject, 0, 0, 0, 0);
                bgTexture = bgTextureObject.AddComponent<RawImage>();
                bgTexture.texture = backdrop;
                bgTexture.raycastTarget = false;
                lastBgRect = default;
                // The opacity setting is clamped to 0..1, so out-of-range config values still give
                // a valid alpha.
                bgTexture.color = new Color(1f, 1f, 1f, Mathf.Clamp01(Plugin.BackgroundTextureOpacity.Value));
                var shade = UiKit.Image(root.transform, "BgVignette", UiKit.TreeVignette,
                    new Color(1, 1, 1, 0.28f), Image.Type.Simple);
                UiKit.Stretch(shade.gameObject, 0, 0, 0, 0);
                shade.raycastTarget = false;
                shade.preserveAspect = false;
            }
            var vp = UiKit.Go("Viewport", root.transform);
            viewportRect = UiKit.Stretch(vp, 0, 0, 0, 0);
            var mask = vp.AddComponent<Image>();
            mask.color = new Color(0, 0, 0, 0);
            // The fully transparent image makes pointer events over empty space hit the viewport
            // object, where PanZoom is attached.
            mask.raycastTarget = true;
            vp.AddComponent<PanZoom>().window = this;
            var cont = UiKit.Go("Content", vp.transform);
            content = UiKit.Rect(cont, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            // Content starts at the current zoom, so a rebuild keeps the zoom level.
            content.localScale = Vector3.one * zoom;

            BuildTopBar();
            BuildCraftToggle();

            controlsHelp = TreeControlsHelp.Create(root.transform);
            controlsHelp.Place(UnifiedInfoLayout.For(rootRect.rect.width, rootRect.rect.height,
                UiKit.BarScale).Scale, Plugin.DebugButtons.Value);

            // Правый столбик кнопок
            var side = UiKit.Go("Controls", root.transform);
            // The side column is anchored to the bottom-right corner, 24 units in from the right
            // edge and 16 up.
            var sideRt = UiKit.Rect(side, new Vector2(1, 0), new Vector2(-24, 16), new Vector2(WikiTipW, 420), new Vector2(1f, 0));
            sidePanel = sideRt;
            if (Plugin.DebugButtons.Value)
            {
                var dev = UiKit.Text(side.transform, "DebugTitle", L.Id("ui.tree.debug", "DEBUG"), 16f, UiKit.Danger, TextAlignmentOptions.Center, true);
                dev.characterSpacing = 3;
                UiKit.Rect(dev.gameObject, new Vector2(0.5f, 0), new Vector2(0, 296), new Vector2(300, 24));
                // Each debug button is placed at y through AddLeftButton, which takes y by ref,
                // starting at 258.
                float y = 258;
                void AddDebug(string label, UnityAction act) => AddLeftButton(side.transform, label, act, ref y);
                AddDebug(L.Id("ui.tree.1-point", "+1 point"), AddPoint);
                AddDebug(L.Id("ui.tree.10-points", "+10 points"), () => AddPoint(10));
                AddDebug(L.Id("ui.tree.1000-xp", "+1000 XP"), () => AddXp(1000f));
                AddDebug(L.Id("ui.tree.level-1", "Level +1"), () => LevelUp());
                AddDebug(L.Id("ui.tree.reset-the-tree", "Reset the tree"), ResetTree);
                AddDebug(L.Id("ui.tree.reset-all", "Reset all"), ResetAll);
            }

            BuildAttrBox();

            // With debug buttons, the refund controls start at 330 so they sit above them;
            // otherwise they start at 20. Example: actTop 330 puts "Refund points" at y 338 and
            // the pay plate at 365.
            float actTop = Plugin.DebugButtons.Value ? 330f : 20f;
            respecBtn = UiKit.Button(side.transform, L.Id("ui.tree.refund-points", "Refund points"), new Vector2(0.5f, 0),
                                     new Vector2(0, actTop + 8), new Vector2(300, 38), ToggleRespec, fs: 16);
            resetAllBtn = UiKit.Button(side.transform, L.Id("ui.tree.refund-all", "Refund all"), new Vector2(0.5f, 0),
                                       new Vector2(-310, actTop + 8), new Vector2(300, 38), MarkAllRefunds, fs: 16);
            // "Refund all" starts hidden.
            resetAllBtn.gameObject.SetActive(false);

            // Панель возврата: только стоимость и кнопка возврата.
            respecPanel = UiKit.Go("PayPlate", side.transform);
            UiKit.Rect(respecPanel, new Vector2(1, 0), new Vector2(-10, actTop + 35),
                       new Vector2(S(CurW), S(CurH)), new Vector2(1, 0));
            UiKit.SurfaceShadow(respecPanel.transform, S(8f));
            payPlate = UiKit.Image(respecPanel.transform, "Plate", UiKit.ArtPanel, Color.white, Image.Type.Sliced);
            payPlate.preserveAspect = false; payPlate.raycastTarget = false;
            UiKit.Stretch(payPlate.gameObject, 0, 0, 0, 0);
            RefinedUI.Header(respecPanel.transform, S(CurW), HeadH, true);
            payTitle = UiKit.Text(respecPanel.transform, "PayTitle", L.Id("ui.tree.refund-currency", "Refund currency"), 20f,
                TipTitleC, TextAlignmentOptions.Center, false);
            UiKit.Rect(payTitle.gameObject, new Vector2(0.5f, 1), new Vector2(0, -28), new Vector2(S(CurW) - 120, 48));
            // The two halves split the plate at 0.5, one for paying refunds in coins and one in
            // eyes.
            PlateHalf("HitCoins", 0f, 0.5f, Progress.RespecPay.Coins);
            PlateHalf("HitEyes", 0.5f, 1f, Progress.RespecPay.Eyes);
            BuildPayStrip(side.transform, actTop + 33);
            RefreshPayChoice();
            respecPanel.SetActive(false);

            // Окно подтверждения
            var cp = RefinedUI.Window(root.transform, "ConfirmWindow", 560f, 152f, out confirmText, "");
            confirmBar = cp.gameObject;
            // The confirm window sits at bottom centre, lifted by HeadH.
            UiKit.Rect(confirmBar, new Vector2(0.5f, 0f), new Vector2(0f, HeadH), new Vector2(560, 152f), new Vector2(0.5f, 0f));
            confirmText.fontSize = 19; confirmText.fontSizeMax = 19; confirmText.fontSizeMin = 14;
            confirmCost = UiKit.Text(cp, "Cost", "", 14f, TipDimC, TextAlignmentOptions.Center, false);
            UiKit.Rect(confirmCost.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -76f), new Vector2(500, 30));
            confirmApply = UiKit.Button(cp, L.Id("ui.tree.apply-points", "Apply points"), new Vector2(0f, 1f), new Vector2(26.0f, -78f), new Vector2(244.0f, 46.0f), ApplyPending, ZoomSpeed, true);
            confirmApply.GetComponent<RectTransform>().pivot = new Vector2(0f, 1f);
            confirmCancel = UiKit.Button(cp, L.Id("ui.settings.cancel", "Cancel"), new Vector2(1f, 1f), new Vector2(-26.0f, -78f), new Vector2(244.0f, 46.0f), CancelPending, ZoomSpeed, false);
            confirmCancel.GetComponent<RectTransform>().pivot = new Vector2(1f, 1f);
            confirmBar.SetActive(false);

            // Темная заставка поверх экрана при сборке дерева и шкала готовности.
            loadVeil = UiKit.Image(root.transform, "LoadVeil", UiKit.White, new Color(0.03f, 0.04f, 0.06f, AttrScale), Image.Type.Simple);
            UiKit.Stretch(loadVeil.gameObject, 0, 0, 0, 0);
            loadVeil.raycastTarget = false;
            loadVeil.gameObject.SetActive(false);
            loading = UiKit.Text(root.transform, "Loading", L.Id("ui.tree.the-tree-is-being-built", "The tree is being built…"), 26f, UiKit.Gold,
                TextAlignmentOptions.Center, true);
            UiKit.Rect(loading.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(TileSize, 40));
            loading.raycastTarget = false;
            loading.gameObject.SetActive(false);
            loadTrack = UiKit.Image(root.transform, "LoadTrack", UiKit.White, new Color(ArrowMinScale, AttrScale, GlowZoom, ArrowMinScale), Image.Type.Simple);
            UiKit.Rect(loadTrack.gameObject, new Vector2(0.5f, 0.5f), new Vector2(0f, -38), new Vector2(TasksW, 16));
            loadTrack.raycastTarget = false;
            var well = UiKit.Image(loadTrack.transform, "Well", UiKit.White, new Color(0.09f, 0.08f, 0.07f, 0.95f), Image.Type.Simple);
            UiKit.Stretch(well.gameObject, 2, 2, 2, 2);
            well.raycastTarget = false;
            loadFill = UiKit.Image(well.transform, "Fill", UiKit.White, new Color(0.96f, 0.78f, 0.42f, 0.95f), Image.Type.Simple);
            var fillRt = loadFill.rectTransform;
            // The fill is pinned to the left edge with zero width, so it grows rightward as its
            // width grows.
            fillRt.anchorMin = new Vector2(0f, 0f); fillRt.anchorMax = new Vector2(0f, 1f);
            fillRt.pivot = new Vector2(0f, 0.5f); fillRt.offsetMin = fillRt.offsetMax = Vector2.zero;
            fillRt.sizeDelta = Vector2.zero;
            loadTrack.gameObject.SetActive(false);

            BuildTooltip();
            BuildDmgPanel();
            // The bug button is moved last so it draws above the tooltip and damage panel created
            // just before.
            if (bugsBtn != null) bugsBtn.SetAsLastSibling();

            // Building is set before the coroutine starts, and this run's generation is what a
            // later Demolish invalidates.
            Building = true;
            buildPulse = Time.unscaledTime;
            ++buildGen;
            StartCoroutine(BuildTreeStaged(buildGen));
        }

        /// <summary>
        /// Dims the content through one CanvasGroup, created once and reused. Alpha drops to
        /// PlaqueMinScale while building but interaction stays enabled, and it returns to 1 when
        /// the veil is off.
        /// </summary>
        void Veil(bool on)
        {
            if (loadVeil != null) loadVeil.gameObject.SetActive(on);
            if (content == null) return;
            if (contentFade == null)
            {
                var reuse = content.GetComponent<CanvasGroup>();
                contentFade = reuse != null ? reuse : content.gameObject.AddComponent<CanvasGroup>();
                contentFade.interactable = true; contentFade.blocksRaycasts = true;
            }
            contentFade.alpha = on ? PlaqueMinScale : 1f;
        }

        /// <summary>
        /// Tears down only if the failing build is still the current one. An older generation that
        /// a newer build has already replaced does nothing, so it cannot destroy the newer window.
        /// </summary>
        void Abandon(int gen)
        {
            if (gen == buildGen) Demolish();
        }

        /// <summary>
        /// Builds the canvas ahead of the first open and then hides root, so nothing appears yet.
        /// Each call returns early while the loading screen is active, resetting the timer. After
        /// the screen goes, it waits 3 more seconds of unscaled time. Example: the first call after
        /// loading, at 50 s, stores settledAt 50; calls before 53 s return; a call at 53 s or later
        /// builds.
        /// </summary>
        public void BeginBuild()
        {
            if (built || Env.Headless || Player.m_localPlayer == null || buildFails >= 3) return;
            var loading = Hud.instance;
            if (loading != null && loading.m_loadingScreen != null &&
                loading.m_loadingScreen.gameObject.activeSelf)
            {
                settledAt = 0f;
                return;
            }
            if (settledAt <= 0) settledAt = Time.unscaledTime;
            if (Time.unscaledTime - settledAt < 3f) return; // дать экрану отстояться, а игре развернуться

            UiKit.FindFonts();
            BuildCanvas();
            built = true;
            // shown is false and root is inactive, so the first Open is what shows it.
            shown = false;
            root.SetActive(false);
        }
        #endregion

        /// <summary>
        /// Frame made of a shadow, a panel inset by S(4) on every side, and a sliced border
        /// stretched over both. The border is added to edges when the caller passes a list.
        /// </summary>
        RectTransform TipFrame(Transform parent, string name, float w, float h,
                               List<Image> edges = null)
        {
            var go = UiKit.Go(name, parent);
            var rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(w, h);
            UiKit.SurfaceShadow(go.transform, 0f);
            var panel = UiKit.Image(go.transform, "Panel", UiKit.TipPanel, Color.white, Image.Type.Simple);
            panel.preserveAspect = false; panel.raycastTarget = true;
            UiKit.Stretch(panel.gameObject, S(4), S(4), S(4), S(4));
            var border = UiKit.Image(go.transform, "Border", UiKit.ArtPanel, Color.white, Image.Type.Sliced);
            border.preserveAspect = false; border.raycastTarget = false;
            UiKit.Stretch(border.gameObject, 0, 0, 0, 0);
            edges?.Add(border);
            return rt;
        }

        /// <summary>
        /// Scales a size to 60 percent, e.g. 20 becomes 12.
        /// </summary>
        static float Pq(float d) => d * 0.6f;

        /// <summary>
        /// Scales a size by HelpScale.
        /// </summary>
        static float Hp(float d) => d * HelpScale;

        /// <summary>
        /// Like TipFrame, but with no shadow and a flat PtsPanel colour panel inset by 3 × scale;
        /// e.g. scale 2 gives a 6-unit inset.
        /// </summary>
        RectTransform PointsFrame(Transform parent, string name, float w, float h, float scale)
        {
            var frame = UiKit.Go(name, parent);
            var rt = frame.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(w, h);
            var panel = UiKit.Image(frame.transform, "Panel", UiKit.White, PtsPanel, Image.Type.Simple);
            panel.preserveAspect = false; panel.raycastTarget = true;
            UiKit.Stretch(panel.gameObject, 3f * scale, 3f * scale, 3f * scale, 3f * scale);
            var border = UiKit.Image(frame.transform, "Border", RefinedUI.Panel, Color.white, Image.Type.Sliced);
            border.preserveAspect = false;
            UiKit.Stretch(border.gameObject, 0f, 0f, 0f, 0f);
            return rt;
        }
    }
}
