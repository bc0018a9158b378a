/*
 * Switches one window between the skill tree and the craft tree, and holds most of the craft
 * tree's view logic. SetCraftMode hides or restores the layers of the shared content, gives each
 * tree its own saved pan and zoom, and drops every queued mark. When no craft view exists it
 * starts BuildCraftViewAsync, which PrebuildCraft can also start early; the craftBuilding flag
 * keeps two builds from running at once. CullCraft then finishes node views a few milliseconds at
 * a time as the viewport moves. The seen, shown and reach tests feed CraftCommit, which applies
 * refunds, area openings and buys against CraftProgress, in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using UnityEngine.UI;
using UnityEngine.EventSystems;
namespace PassiveTree.UI
{
    public partial class TreeWindow
    {
        // ============================== UI / LOD ==============================
        void CullCraft()
        {
            // While a build is running the views are still being made, so culling waits until it
            // ends.
            if (content == null || craftBuilding) return;
            // No work unless the pan or zoom moved since the last pass.
            if (!craftCullPending && craftCullPan == content.anchoredPosition
                && craftCullZoom == zoom) return;
            // The pose is recorded before the work, so a pass cut short by the budget is resumed
            // through craftCullPending rather than through a change of pose.
            craftCullPending = false;
            craftCullPan = content.anchoredPosition;
            craftCullZoom = zoom;
            Rect view = CraftViewport();
            // Building only within a small time budget per pass keeps a large
            // unlock from freezing the game.
            double budget = Time.realtimeSinceStartupAsDouble;
            // Each view is checked every pass, and only views that are seen, inside the viewport
            // and not yet initialized need building.
            foreach (CraftNodeView v in craftViews.Values)
            {
                if (v.Shown && view.Contains(v.Node.Pos) && !v.Initialized)
                {
                    // The budget is measured in real seconds, so 0.004 is about 4 ms of build work
                    // per pass. Skipped views keep the pending flag set, so the next call runs
                    // again even with no pan or zoom change.
                    if (Time.realtimeSinceStartupAsDouble - budget >= 0.004)
                    {
                        craftCullPending = true;
                        continue;
                    }
                    // The view's GameObject is rebuilt under its existing parent, then restyled to
                    // match current progress.
                    CraftNode(v.Go.transform.parent, v.Node, true);
                    RestyleCraft(v, true);
                }
                // Views skipped by the budget never reach this line in this pass and keep their
                // present active state.
                PlaceCraft(v, v.Shown, view.Contains(v.Node.Pos));
            }
        }
        void PaintTab(Image tab, bool on)
        {
            // A tab without feedback, or no tab at all, is left as it is.
            if (tab == null) return;
            TreeSwitchFeedback feedback = tab.GetComponent<TreeSwitchFeedback>();
            if (feedback != null) feedback.SetChosen(on);
        }
        // Two equal tabs: neither mode outranks the other.
        void BuildCraftToggle()
        {
            // Every craft field is reset to the state before any build, so the first visit or
            // PrebuildCraft starts a fresh view.
            craftMode = false;
            craftRoot = null;
            craftFog = null;
            craftHidden.Clear(); craftHiddenUi.Clear(); craftBadges.Clear();
            craftBuilding = false; craftWait = null;
            CraftFog.Prewarm();
            // The box is anchored to the bottom centre, 10 px up. At 348 px wide it fits two 170
            // px tabs placed at x 0 and x 178, which leaves an 8 px gap.
            GameObject box = UiKit.Go("TreeSwitch", root.transform);
            UiKit.Rect(box, new Vector2(0.5f, 0f), new Vector2(0f, 10f),
                new Vector2(348f, TabH), new Vector2(0.5f, 0f));
            treeSwitchBox = (RectTransform)box.transform;
            customTabs.Clear();
            // Both tabs first leave any custom tab that is showing, so a built-in tab always ends
            // up lit on its own.
            craftTabMain = Tab(box.transform, L.Id("ui.crafttree.skill-tree", "Skill tree"), 0f,
                () => { LeaveCustom(null); SetCraftMode(false); });
            craftTabCraft = Tab(box.transform, L.Id("ui.crafttree.craft-tree", "Craft tree"),
                178f, () => { LeaveCustom(null); SetCraftMode(true); });
            // Custom tabs are rebuilt only after the two built-in ones, and customTabs was emptied
            // just before.
            RefreshCustomTabs();
        }
        Image Tab(Transform parent, string label, float x, UnityAction click)
        {
            // The tab image is the raycast target, and every overlay below turns raycasts off so
            // clicks reach the button.
            Image img = UiKit.Image(parent, "Tab", UiKit.ArtButton("normal"),
                Color.white, Image.Type.Sliced);
            img.raycastTarget = true;
            UiKit.Rect(img.gameObject, new Vector2(0f, 0.5f), new Vector2(x, 0f),
                new Vector2(170f, TabH), new Vector2(0f, 0.5f));
            // The warmth layer starts clear; TreeSwitchFeedback is handed it and the other
            // overlays in Bind.
            Image warmth = UiKit.Image(img.transform, "SelectionWarmth", UiKit.White,
                Color.clear, Image.Type.Simple);
            // A selected marker follows the tab's own rounded mask. It avoids
            // painting a large rectangular plaque under the retro button.
            UiKit.Stretch(warmth.gameObject, 11f, 11f, 7f, 7f);
            warmth.raycastTarget = false;
            // A gold underline 142 px wide sits 5 px above the tab's bottom edge, with its height
            // taken from TreeOverflow.
            Image line = UiKit.Image(img.transform, "SelectionLine", UiKit.White,
                RefinedUI.Gold, Image.Type.Simple);
            UiKit.Rect(line.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, 5f),
                new Vector2(142f, TreeOverflow), null);
            line.raycastTarget = false;
            // A 1 px ink line near the top edge, with the same 142 px width as the underline.
            Image focus = UiKit.Image(img.transform, "KeyboardFocus", UiKit.White,
                RefinedUI.Ink, Image.Type.Simple);
            UiKit.Rect(focus.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -5f),
                new Vector2(142f, 1f), null);
            focus.raycastTarget = false;
            // ZoomSpeed serves as the starting font size and as the autosize ceiling, with 15 as
            // the floor, so a long localized label shrinks and never wraps.
            TextMeshProUGUI text = UiKit.Text(img.transform, "Label", label, ZoomSpeed, RefinedUI.Ink,
                TextAlignmentOptions.Center, title: true);
            UiKit.Stretch(text.gameObject, 13f, 13f, 5f, 5f);
            text.raycastTarget = false;
            text.enableAutoSizing = true; text.fontSizeMin = 15f; text.fontSizeMax = ZoomSpeed;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // The Button's own colour transition is turned off; TreeSwitchFeedback alone changes
            // how the tab looks.
            Button b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img; b.transition = Selectable.Transition.None;
            TreeSwitchFeedback feedback = img.gameObject.AddComponent<TreeSwitchFeedback>();
            feedback.Bind(b, img, warmth, line, focus, text);
            // Clearing the EventSystem selection first means the click leaves no selected tab
            // behind before the mode switch runs.
            b.onClick.AddListener(() =>
            {
                EventSystem.current?.SetSelectedGameObject(null);
                click();
            });
            return img;
        }
        // One tab lit is enough: never two lit at once.
        void PaintTabs()
        {
            // While customShown names a custom tab, both built-in tabs go dark whatever craftMode
            // holds.
            PaintTab(craftTabMain, !craftMode && customShown == null);
            PaintTab(craftTabCraft, craftMode && customShown == null);
            foreach ((Image tab, string name) in customTabs)
                PaintTab(tab, name == customShown);
        }
        // Per-frame upkeep; the tab calls refresh twice a second.
        internal void TickTabCalls()
        {
            // HideForCustom runs every call; only the attention check below is held back to every
            // 0.5 s of unscaled time, so it keeps running while the game is paused.
            HideForCustom();
            if (craftTabMain == null || craftTabCraft == null
                || Time.unscaledTime < tabCallAt) return;
            tabCallAt = Time.unscaledTime + 0.5f;
            // Only the tab for the tree that is not on screen can ask for attention. The craft tab
            // asks when craft work waits, and the main tab asks when the skill tree has points; a
            // missing bound counts as 0 points.
            craftTabCraft.GetComponent<TreeSwitchFeedback>()
                ?.SetAttention(!craftMode && CraftHasWork());
            craftTabMain.GetComponent<TreeSwitchFeedback>()
                ?.SetAttention(craftMode && (bound?.AvailablePoints ?? 0) > 0);
        }
        // The other tree has a point to spend RIGHT NOW — bought routes still
        // reveal nodes for free, so new nodes alone must not call the tab.
        bool CraftHasWork()
        {
            // With no craft progress there is never work. Free craft points count even before the
            // tree has loaded.
            CraftProgress prog = Craft;
            if (prog == null) return false;
            if (prog.Available > 0) return true;
            if (!CraftTree.Loaded) return false;
            // Otherwise work is an area that is not yet opened but is ready to open, with
            // future-profession areas left out.
            foreach (CraftTree.Chunk c in CraftTree.Chunks)
                if (!FutureProfession(c) && !prog.IsOpened(c.Id)
                    && prog.AreaReady(c.Id)) return true;
            return false;
        }
        internal void TestCraftMode(bool on) => SetCraftMode(on);
        void SetCraftMode(bool on)
        {
            // A repeat request, or one made before content exists, only repaints the tabs.
            if (on == craftMode || content == null) { PaintTabs(); return; }
            // Without a fog layout the craft view cannot show; saying so beats
            // a tab that does nothing.
            if (on && CraftFog.Failed)
            {
                Plugin.Log?.LogWarning("[CraftTree] draft or fog layout not computed - staying in the main tree");
                PaintTabs();
                return;
            }
            // Leaving without confirming withdraws the marks. Otherwise a later
            // confirmation could buy them while no pending state is visible.
            if (craftMode && !on && craftFog != null) CraftClosePending();
            // Every queued mark from either tree is dropped, so marks never carry across a switch
            // into the other tree's Confirm.
            craftMode = on;
            pendingAdd.Clear(); pendingChoice.Clear(); refundSel.Clear(); switchOpt.Clear();
            pendingAreas.Clear();
            if (confirmBar != null) confirmBar.SetActive(false);
            ClearConfirmation();
            craftSearchList = null;
            // Each tree keeps its own search field; the contract must never
            // query the craft tree (the same id would answer twice).
            UseIndexOf(on);
            HideTooltip();
            CraftTipHide();
            // A craft tree source that changed since the view was built is read
            // again before the view appears; a view built for another character
            // is dropped.
            if (on && (CraftTree.SourceChanged() || CraftViewStale)) ReloadCraft();
            else if (on && CraftOwnerChanged) DropCraftView();
            if (on)
            {
                // The base view's pose must travel with it; the other tree's
                // stick from the last visit otherwise.
                craftMainPan = content.anchoredPosition;
                craftMainZoom = zoom;
                // With no view, or a build in progress, the wait overlay stands in. A build
                // already running only brings its wait bar forward at half fill (share 0.5), and
                // no second coroutine is started.
                if (craftRoot == null || craftBuilding)
                {
                    // The building coroutine owns the visit while it runs:
                    // restarting after its token swap would run both at once
                    // and let the stale pass overwrite the new draft.
                    if (!craftBuilding)
                    {
                        craftBuilding = true;
                        StartCoroutine(BuildCraftViewAsync());
                    }
                    else CraftWaitProgress(0.5f);
                }
                else
                {
                    craftRoot.gameObject.SetActive(true);
                    RefreshCraftStateNow();
                }
                // The main tree's layers are hidden after the craft root is active, so
                // HideMainLayers skips that root and the confirmation effect and records only what
                // it turned off.
                if (craftPoints != null) craftPoints.gameObject.SetActive(true);
                HideMainLayers();
                zooming = false;
                // Entering restores the craft pose saved when craft mode was last left. On a first
                // visit the saved zoom is 0, so the main tree's zoom is kept.
                content.anchoredPosition = craftSavedPan;
                // A remembered zoom of zero stays unset.
                if (craftSavedZoom > 0f) { zoom = craftSavedZoom; content.localScale = Vector3.one * zoom; }
                // Forcing a cull pass makes the new pose place and build the visible nodes even
                // though the pose was set directly.
                craftCullPending = true;
                RefreshCraftBadges();
            }
            else
            {
                // On leaving, the craft pose is saved before the main pose is restored, which
                // mirrors the entering branch.
                craftSavedPan = content.anchoredPosition;
                craftSavedZoom = zoom;
                zooming = false;
                if (craftRoot != null) craftRoot.gameObject.SetActive(false);
                if (craftPoints != null) craftPoints.gameObject.SetActive(false);
                if (craftWait != null) craftWait.gameObject.SetActive(false);
                // Only objects this mode turned off are turned back on; anything already hidden
                // before entering stays hidden.
                foreach (GameObject h in craftHidden) if (h != null) h.SetActive(true);
                foreach (GameObject h in craftHiddenUi) if (h != null) h.SetActive(true);
                craftHidden.Clear(); craftHiddenUi.Clear();
                content.anchoredPosition = craftMainPan;
                if (craftMainZoom > 0f) { zoom = craftMainZoom; content.localScale = Vector3.one * zoom; }
                // Both dirty flags plus a forced LOD pass redraw the main tree at the restored
                // pose.
                cullDirty = true; visibleDirty = true; ApplyLod(force: true);
            }
            // Entering also forces an LOD pass, after the main layers are hidden.
            if (on) ApplyLod(force: true);
            PaintTabs();
            Refresh();
            CraftHeader();
        }
        // The craft tree source changed: forget the view and read again. The
        // next visit builds the fog and view from the new data.
        void ReloadCraft()
        {
            // Dropping the view first means nothing still points at nodes from the old data when
            // it is read again.
            CraftFog.DevLog("[CraftTree] craft tree source changed - rereading");
            DropCraftView();
            // The geometry key is compared across the reload. Only a change in geometry throws
            // away and re-prewarms the fog layout; a change in content alone keeps it.
            string geometry = CraftTree.GeometryKey;
            CraftTree.Reset();
            CraftTree.Load();
            if (CraftTree.GeometryKey != geometry) { CraftFog.Invalidate(); CraftFog.Prewarm(); }
        }
        // True when the live character is not the one this map was built for.
        bool CraftOwnerChanged
        {
            get
            {
                // False while a build is running or when no character is loaded, so an unfinished
                // view is never dropped for an owner change. craftOwner is 0 after a drop.
                return craftRoot != null && !craftBuilding
                    && Player.m_localPlayer != null
                    && craftOwner != Player.m_localPlayer.GetPlayerID();
            }
        }
        void DropCraftView()
        {
            // Every object is destroyed and every cache keyed by node or area is emptied, so a
            // rebuild cannot mix old and new state. This also resets craftBuilding, which lets a
            // new build start.
            if (craftRoot != null) Destroy(craftRoot.gameObject);
            if (craftSharedTip) HideTooltip();
            if (craftPoints != null) Destroy(craftPoints.gameObject);
            DropCraftPlaque();
            DropCraftTasks();
            craftRoot = null; craftHaloLayer = null; craftTip = null; craftPoints = null;
            craftFog = null; craftSketch = null; craftSketchTip = null; craftEntryLog = false; craftModeLabel = null; craftSliders = null; craftDebug = null;
            craftInfLabel = craftDeedsLabel = null; craftTintLabel = null; craftTintArea = craftTintSector = -1f;
            // craftCurveCache and craftChunkIndex are cleared here, which makes CachedCraftPath
            // and ChunkOf rebuild from the current tree.
            craftStrokes.Clear(); craftArrows.Clear(); craftArrowsFor = null; craftArrowLayer = null; craftCurveCache.Clear(); craftAreaEntranceCache.Clear(); craftFogVisibility.Clear(); craftViews.Clear(); craftNodeParts.Clear();
            craftBadges.Clear(); craftTaken.Clear();
            craftCorridors.Clear(); craftClusterFog.Clear();
            craftAdj.Clear(); craftAnchors.Clear(); craftDepth.Clear(); craftChunkIndex.Clear();
            craftBuilding = false; chunkEarned.Clear(); craftOwner = 0;
        }
        void HideMainLayers()
        {
            if (!craftMode || content == null) return;
            // Does nothing outside craft mode. Each active child of content apart from the craft
            // root and the confirmation effect is turned off and recorded in craftHidden.
            for (int i = 0; i < content.childCount; i++)
            {
                GameObject g = content.GetChild(i).gameObject;
                if (craftRoot != null && g == craftRoot.gameObject) continue;
                if (confirmationVfx != null && g == confirmationVfx.gameObject) continue;
                if (g.activeSelf) { g.SetActive(false); craftHidden.Add(g); }
            }
        }
        void HideUi(Transform t)
        {
            // Only an active object is recorded, so restoring later never shows something that was
            // hidden before.
            if (t == null || !t.gameObject.activeSelf) return;
            t.gameObject.SetActive(false); craftHiddenUi.Add(t.gameObject);
        }
        static void PlaceCraft(CraftNodeView v, bool seen, bool inView)
        {
            // A view appears only if it is seen, inside the viewport and already built. SetActive
            // is called only when the state actually changes.
            bool active = seen && inView && v.Initialized;
            if (v.Go.activeSelf != active) v.Go.SetActive(active);
        }
        // ================================ CRAFT ================================
        static bool IsStart(CraftTree.CNode n) { return n.Size == NodeSize.Mastery || n.Entry; }
        /// <summary>
        /// The sprite is kept in a static field, so every window shares one loaded copy.
        /// </summary>
        static Sprite CraftCentreArt
        {
            get
            {
                // Lazy: loaded on first use.
                return craftCenter ?? (craftCenter = UiKit.LoadSprite("PassiveTree.craft-center.png", 100f));
            }
        }
        void CraftCentre()
        {
            // Without the art or a mastery node, the centre is simply not drawn.
            Sprite art = CraftCentreArt;
            if (art == null) return;
            CraftTree.CNode hub = null;
            float reach = 0; int arms = 0;
            // With several mastery nodes, the last one in iteration order becomes the hub.
            foreach (CraftTree.CNode n in CraftTree.Nodes.Values) if (n.Size == NodeSize.Mastery) hub = n;
            if (hub == null) return;
            // The medallion's size comes from the mean distance from the hub to the entry nodes.
            foreach (CraftTree.CNode n in CraftTree.Nodes.Values)
                if (n.Entry) { reach += (n.Pos - hub.Pos).magnitude; arms++; }
            // For example, a mean reach of 140 gives 140 / 0.4375 × 0.5 = 160, so a 320 px square.
            // With no entry nodes, 160 is used as the reach instead.
            float d = (arms > 0 ? reach / arms : 160f) / 0.4375f * 0.5f;
            GameObject g = UiKit.Go("CraftCentre", craftRoot);
            UiKit.Rect(g, new Vector2(0.5f, 0.5f), hub.Pos, new Vector2(d * 2f, d * 2f), null);
            Image glow = UiKit.Image(g.transform, "Glow", UiKit.SoftGlow,
                new Color(1f, 0.78f, 0.42f, 0.22f));
            // Negative insets of 0.2 d push the glow past the medallion box, by 32 px per side
            // when d is 160.
            UiKit.Stretch(glow.gameObject, -d * .2f, -d * .2f, -d * .2f, -d * .2f);
            glow.raycastTarget = false;
            Image medallion = UiKit.Image(g.transform, "Medallion", art, Color.white);
            UiKit.Stretch(medallion.gameObject, 0, 0, 0, 0);
            medallion.preserveAspect = true; medallion.raycastTarget = false;
        }
        static bool IsAnchor(CraftTree.CNode n) { return IsStart(n); }
        // Index of the chunk a node belongs to, or -1.
        int ChunkOf(CraftTree.CNode n)
        {
            // A node with no chunk id answers -1 without touching the index.
            if (string.IsNullOrEmpty(n.Chunk)) return -1;
            // The id-to-index map is filled on first use and emptied by DropCraftView, so it
            // follows the chunk list that was loaded.
            if (craftChunkIndex.Count == 0)
                for (int i = 0; i < CraftTree.Chunks.Count; i++)
                    craftChunkIndex[CraftTree.Chunks[i].Id] = i;
            return craftChunkIndex.TryGetValue(n.Chunk, out int o) ? o : -1;
        }
        // Shown while the craft view is built: a label with a progress bar.
        void CraftWaitShow()
        {
            // The label is placed at the window centre, and is active only in craft mode, so a
            // prebuild stays out of sight.
            craftWait = UiKit.Text(root.transform, "CraftWait",
                L.Id("ui.crafttree.fog-gathering", "The fog is gathering…"),
                26f, RefinedUI.Gold,
                TextAlignmentOptions.Center, title: true);
            UiKit.Rect(craftWait.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(TileSize, 40f), null);
            craftWait.raycastTarget = false;
            // A 360 × 6 px dark track hangs 22 px below the label's bottom edge.
            Image track = UiKit.Image(craftWait.transform, "Track", null,
                new Color(0, 0, 0, 0.55f));
            UiKit.Rect(track.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, -22f),
                new Vector2(360f, 6f), null);
            track.raycastTarget = false;
            craftWaitFill = UiKit.Image(track.transform, "Fill", null, RefinedUI.Gold);
            craftWaitFill.raycastTarget = false;
            // With anchorMax.x at 0 and zero offsets the fill starts with no width. Its width is
            // anchorMax.x times the track width.
            var fill = craftWaitFill.rectTransform;
            fill.anchorMin = Vector2.zero; fill.anchorMax = new Vector2(0f, 1f);
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            craftWait.gameObject.SetActive(craftMode);
        }
        // `share` is how much of the view's build is done.
        void CraftWaitProgress(float share)
        {
            // Does nothing when no wait label exists, for example before CraftWaitShow has run.
            if (craftWait == null) return;
            // Moving it to the last sibling draws it over the rest of the window.
            craftWait.transform.SetAsLastSibling();
            craftWait.gameObject.SetActive(craftMode);
            // Share is clamped to 0–1. A share of 0.5 moves anchorMax.x to 0.5, which fills 180 of
            // the 360 px.
            if (craftWaitFill != null)
                craftWaitFill.rectTransform.anchorMax = new Vector2(
                    Mathf.Clamp01(share), 1f);
        }
        void CraftWaitHide() { if (craftWait != null) Destroy(craftWait.gameObject); craftWait = null; craftWaitFill = null; }
        // Builds the view ahead of time, so opening the tab builds nothing.
        // Needs a character.
        internal void PrebuildCraft()
        {
            // Skips the build when a view already exists, one is already building, no character or
            // craft progress is loaded, or the fog layout failed.
            if (craftRoot != null || craftBuilding || Player.m_localPlayer == null
                || Craft == null || CraftFog.Failed) return;
            craftBuilding = true;
            StartCoroutine(BuildCraftViewAsync());
        }
        // The view was built from an older generation of the craft tree.
        bool CraftViewStale => craftRoot != null && craftViewGen != CraftTree.Generation;
        bool CraftSeen(CraftTree.CNode n)
        {
            // Start nodes and no-fog play are always seen. A sketched node counts as seen only
            // once the fog depth at its position is below a quarter of its size.
            if (IsStart(n) || CraftProgress.NoFog) return true;
            if (Sketched(n)) return craftFog.Depth(n.Pos) < TreeStyle.Size(n.Size) * 0.25f;
            int cid = ChunkOf(n);
            // A node in an area is seen as a whole once its area or its cluster is open, whatever
            // the local depth.
            if (cid >= 0) return craftFog.IsOpen(cid) || ClusterOpen(CraftClusters.Of(n.Id));
            // Any other node is seen only where the depth is negative.
            return craftFog.Depth(n.Pos) < 0f;
        }
        // The node exists this visit: a sketch point, or anywhere inside or in
        // front of the wall.
        bool CraftShown(CraftTree.CNode n)
        {
            // A sketched node may be shown but not yet seen. At size 40 it is shown below a depth
            // of 40 (40 × 0.5 + 20) but seen only below 10.
            if (IsStart(n) || CraftProgress.NoFog) return true;
            if (!Sketched(n))
            {
                int cid = ChunkOf(n);
                // A node of a closed area stays hidden; showing it here would
                // paint the whole tree at once.
                if (cid >= 0)
                    return craftFog.IsOpen(cid) || ClusterOpen(CraftClusters.Of(n.Id));
            }
            // Sketched nodes and nodes outside any area fall through to this wider margin.
            return craftFog.Depth(n.Pos) < TreeStyle.Size(n.Size) * 0.5f + 20f;
        }
        // Held: taken, or an anchor that pays no point of its own.
        bool CraftHeld(string id) { return craftTaken.Contains(id) || IsAnchor(CraftTree.Nodes[id]); }
        // Closes the corridors opened for pending picks that were never bought.
        internal void CraftClosePending()
        {
            // Only picks that were never bought close their corridors; a node that is already
            // taken keeps its corridor open.
            foreach (string id in pendingAdd)
                if (!craftTaken.Contains(id) && CraftTree.Nodes.TryGetValue(id, out var n))
                    CloseAround(n);
        }
        // Held for clash detection, but not while its removal is still pending:
        // that would forbid pairing with another direction just cleared.
        bool CraftHeldAfterPending(string id)
        {
            // Pending adds count as held even when their id is also in refundSel.
            return (CraftHeld(id) && !refundSel.Contains(id)) || pendingAdd.Contains(id);
        }
        bool CraftHeldOrPending(string id)
        {
            // A pending removal is still held here, so a clearing that hangs
            // on it stays lit and cannot buy it back between the confirms.
            return CraftHeld(id) || pendingAdd.Contains(id);
        }
        // The catalogue node behind a tree id (the boss clearing has no
        // catalogue twin and answers null).
        static Node CraftNodeOf(string id)
        {
            // A null id answers null without a lookup.
            return id != null && CraftTree.SearchNodes.TryGetValue(id, out Node n) ? n : null;
        }
        void CraftQueued(CraftTree.CNode n, bool on)
        {
            if (on)
            {
                // The corridor is stored by node id, so queueing the same node again opens nothing
                // new. Outside path mode 0, or for a node that is not sketched, no corridor opens.
                if (CraftPathMode == 0 && Sketched(n) && !craftCorridors.ContainsKey(n.Id)) craftCorridors[n.Id] = OpenAround(n);
            }
            else CloseAround(n);
            CheckClearings();
        }
        //  A choice variant off a shared id competes with the node's own
        // pending and (if the flag is on) committed choice, so no two nodes
        // on screen, bought or pending, grant the same thing.
        bool CraftOptionTaken(Node n, int index, string except)
        {
            // The node's own id is the default exception, so a node never clashes with its own
            // choice.
            except = except ?? n.Id;
            // With no craft progress, committed choices cannot clash.
            if (Craft?.UsedElsewhere(n, index, except) ?? false) return true;
            // A pending choice counts only while its node is also queued for purchase.
            foreach (KeyValuePair<string, int> c in pendingChoice)
                if (c.Key != except && pendingAdd.Contains(c.Key)
                    && CraftProgress.SameEffect(n, index, CraftNodeOf(c.Key), c.Value)) return true;
            // Switch options count whether or not their node is pending.
            foreach (KeyValuePair<string, int> s in switchOpt)
                if (s.Key != except && CraftProgress.SameEffect(n, index, CraftNodeOf(s.Key), s.Value))
                    return true;
            return false;
        }
        // A pending pick the route no longer reaches from a held node is dead
        // work: it would buy and refund inside one Confirm pass. Withdrawn
        // here, not confirmed.
        void CraftDropOrphanPending()
        {
            // Breadth-first search seeded with anchors and with taken nodes that are not being
            // refunded.
            var reach = new HashSet<string>();
            var queue = new Queue<string>();
            // A node marked for refund seeds nothing, so every pick that hangs on it is dropped
            // along with it.
            foreach (CraftTree.CNode n in CraftTree.Nodes.Values)
                if (IsAnchor(n) || (craftTaken.Contains(n.Id) && !refundSel.Contains(n.Id)))
                { reach.Add(n.Id); queue.Enqueue(n.Id); }
            // The search moves only into pending picks. A mastery hub reached this way does not
            // spread, which matches CraftAvailable's rule that a hub does not open its rim.
            while (queue.Count > 0)
            {
                string id = queue.Dequeue();
                // Example: pending B next to taken A, and pending C next only to B, are both
                // reached. If A is marked for refund, both are withdrawn.
                if (CraftTree.Nodes[id].Size == NodeSize.Mastery) continue;
                if (!craftAdj.TryGetValue(id, out var list)) continue;
                foreach (string a in list)
                    if (pendingAdd.Contains(a) && reach.Add(a)) queue.Enqueue(a);
            }
            // A copy is walked because picks are removed from pendingAdd during the loop.
            foreach (string id in new List<string>(pendingAdd))
            {
                if (reach.Contains(id)) continue;
                pendingAdd.Remove(id); pendingChoice.Remove(id);
                if (CraftTree.Nodes.TryGetValue(id, out var n)) CloseAround(n);
            }
        }
        // Confirm: refunds before buys (a swap never flickers), every queued pick
        // in order, retried until nothing more can be bought. False when nothing
        // could change; the reason went out through the game.
        bool CraftCommit(List<string> bought)
        {
            CraftProgress prog = Craft;
            if (prog == null) return false;
            // Nothing below runs when the switch step fails, so refunds, areas and buys stay
            // queued.
            if (!CommitSwitches()) return false;             // a differing switch is open
            // A choice variant goes first and off its own budget, so a repick
            // works when the tree's points are spent.
            foreach (string id in new List<string>(refundOpt))
                if (!refundSel.Contains(id) && prog.HasBoughtOption(id))
                { prog.DropOption(id); RestyleCraft(id); }
            // Option refunds skip nodes that are being refunded whole; refundOpt is emptied either
            // way.
            refundOpt.Clear();
            // Only refund marks on nodes that are really taken are paid back.
            var frees = new List<string>();
            foreach (string id in refundSel) if (craftTaken.Contains(id)) frees.Add(id);
            if (frees.Count > 0)
            {
                // If DropPaid fails, the method returns with refundSel and every later queue left
                // as it was.
                if (!prog.DropPaid(frees)) return false;
                foreach (string id in frees)
                {
                    craftTaken.Remove(id);
                    if (CraftTree.Nodes.TryGetValue(id, out CraftTree.CNode n))
                    { CraftStrokes(n, false); CloseAround(n); }
                }
                // Every node prog no longer lists as taken also leaves craftTaken and loses its
                // strokes and corridor, so the view follows prog.Taken.
                foreach (string id in new List<string>(craftTaken))
                    if (!prog.Taken.Contains(id))
                    {
                        craftTaken.Remove(id);
                        if (CraftTree.Nodes.TryGetValue(id, out CraftTree.CNode n))
                        { CraftStrokes(n, false); CloseAround(n); RestyleCraft(id); }
                    }
                Sfx.Unpick();
            }
            // From here on the refund marks are used up, even when frees was empty.
            refundSel.Clear();
            // An area that fails to open shows a centre-screen message formatted with 3. Failures
            // while showing the message are swallowed, and the loop goes on to the next area.
            foreach (string areaId in new List<string>(pendingAreas))
                if (!prog.OpenPaid(areaId))
                {
                    try { Player.m_localPlayer?.Message(global::MessageHud.MessageType.Center,
                          string.Format(L.Id("ui.craft.area-cost",
                          "Opening an area costs {0} craft points"), 3), 0,
                          null); }
                    catch { }
                }
            // Any queued area, opened or not, resets chunkEarned.
            if (pendingAreas.Count > 0) chunkEarned.Clear();
            pendingAreas.Clear();
            // Buying in passes keeps foresight legal: a pick may rest on a node
            // queued an instant earlier. Each pass leaves what no held node
            // reaches yet; the cap is the node count, which no chain can beat.
            int rounds = pendingAdd.Count + 2;
            // Batch until the commit is processed, not only until Add lands.
            prog.BeginBatch();
            // EndBatch runs in finally, so the batch closes even when a purchase throws.
            try
            {
                // Example: C rests on B, and B rests on taken A. With C listed first, round one
                // fails on C and buys B, and round two buys C; rounds starts at 4 for these 2
                // picks.
                while (pendingAdd.Count > 0 && rounds-- > 0)
                {
                    string buy = null;
                    // Each round buys only the first pick that succeeds, using TakeWith when a
                    // choice was queued. Take must return exactly true for the pick to count.
                    foreach (string id in pendingAdd)
                        if ((pendingChoice.TryGetValue(id, out int ch)
                             ? prog.TakeWith(id, ch) : prog.Take(id)) == true)
                        { buy = id; break; }
                    // Picks that could not be bought stay in pendingAdd.
                    if (buy == null) break;                  // no held neighbour left
                    pendingAdd.Remove(buy); pendingChoice.Remove(buy);
                    bought.Add(buy);
                }
                // A queued variant on a node that is already held, with no
                // option bought yet, is bought on its own.
                foreach (KeyValuePair<string, int> c in
                         new List<KeyValuePair<string, int>>(pendingChoice))
                    if (!pendingAdd.Contains(c.Key) && craftTaken.Contains(c.Key)
                        && !prog.HasBoughtOption(c.Key) && prog.BuyOption(c.Key, c.Value))
                    {
                        // A choice bought on its own is recorded in bought just like a node
                        // purchase.
                        pendingChoice.Remove(c.Key);
                        RestyleCraft(c.Key);
                        bought.Add(c.Key);
                    }
            }
            finally { prog.EndBatch(); }
            // True even when some picks stayed unbought, since refunds or areas may already have
            // changed.
            return true;
        }
        // The spendable frontier; everything beyond it explains instead of buys.
        // A held hub does not open its rim.
        bool CraftAvailable(CraftTree.CNode n)
        {
            // A mastered map takes nothing.
            if (CraftPointsLeft <= 0 || (Craft?.MasteredAccess(n.Id) ?? false)) return false;
            // A consumed clearing stays a wall for good; false also for a
            // catalogue NODE that shares the id (never in the craft tree).
            if (CraftNodeOf(n.Id)?.Broken ?? false) return false;
            // Anchors, held or queued nodes, and unsketched nodes that are not yet seen are never
            // offered. A node with no adjacency entry is not offered either.
            if (IsAnchor(n) || craftTaken.Contains(n.Id) || pendingAdd.Contains(n.Id)
                || (!Sketched(n) && !CraftSeen(n) ) || !craftAdj.TryGetValue(n.Id, out var list)) return false;
            // A node is offered when any neighbour is held or pending, but not when that neighbour
            // is a mastery hub.
            foreach (string a in list)
                if (CraftHeldOrPending(a) && CraftTree.Nodes[a].Size != NodeSize.Mastery) return true;
            // Having neighbours does not mean being offered; every neighbour can be unheld.
            return false;
        }
        // Exact thread centreline between two nodes, memoized — PathOf is pure per
        // pair and rebuilds every art frame otherwise. Cleared with craftCurveCache.
        Vector2[] CachedCraftPath(string a, string b)
        {
            // The key keeps the pair's order, so (a, b) and (b, a) are cached as separate entries.
            string k = a + "|" + b;
            if (!craftCurveCache.TryGetValue(k, out Vector2[] p)) craftCurveCache[k] = p = CraftTree.PathOf(a, b);
            return p;
        }
    }
}
