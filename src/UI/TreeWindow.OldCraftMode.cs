using System;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;


namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        private void PlacePhantomSeat(string line)
        {
            // An empty line hides the seat text, and the bar shrinks from 84 to 62. The title and
            // subtitle sit 11 units lower than they do with a seat line.
            bool has = line.Length > 0;
            phantomSeat.gameObject.SetActive(has);
            phantomSeat.text = line;
            phantomBar.sizeDelta = new Vector2(phantomBar.sizeDelta.x, has ? 84f : 62f);
            float dy = has ? 11f : 0f;
            phantomText.rectTransform.anchoredPosition = new Vector2(72f, 2f + dy);
            phantomSub.rectTransform.anchoredPosition = new Vector2(72f, -1f + dy);
        }
        // ====================================================================== class nodes

        private void ClassNodeClicked(ClassNodeView v, bool right)
        {
            var me = Player.m_localPlayer;
            var def = v.Def; var cn = v.Class;
            var ours = ClassTrees.Choices(me, def);
            // The left button acts only on a node not yet chosen, and the right button only on a
            // chosen one. A mismatched click just shows the tooltip.
            if (ours.Contains(cn.Local) != right)
            {
                ShowClassTooltip(v); return;
            }
            // Toggle reports whether anything changed; only then are the sound, preview and full
            // refresh run. The class tree and tooltip refresh either way, so a refused pick still
            // shows why.
            if (ClassTrees.Toggle(def, cn))
            {
                Sfx.Pick();
                Subclasses.Preview = def.Key;
                Refresh();
            }
            RefreshClassTree();
            ShowClassTooltip(v);
        }
        // ---------------------------------------------------------------- tooltips

        private void ShowClassTooltip(ClassNodeView v)
        {
            if (tooltip == null || v == null) return;
            var n = v.Class.Node;
            var def = v.Def; var cn = v.Class;

            tipNode = n;
            tipStats = null;
            trailSocket = null;
            tooltip.SetAsLastSibling();
            tooltip.gameObject.SetActive(true);

            var sub = Subclasses.Find(def.Key);
            tipTitle.text = cn.Start ? (sub?.Shown ?? def.Name) : n.Title;
            tipKind.text  = (cn.Start ? L.Id("ui.tree.ascendancy-class", "Ascendancy class") : KindWord(n.Size)) + " · " + (sub?.Shown ?? def.Name);
            string said;
            // If building the full tooltip body throws, it falls back to the plain description of
            // the node's mods.
            try { said = cn.Start ? (Subclasses.Find(def.Key)?.Said ?? def.Sub ?? "")
                       : TooltipBody(n); }
            catch { said = StatText.DescribeAll(n.Mods); }
            // A non-start node with no mods shows its extra text in italics, or a greyed "not in
            // yet" note when it has none.
            if (!cn.Start && n.Mods.Count == 0)
                said = string.IsNullOrEmpty(n.Extra)
                    ? "<i><color=#8E8470>" + L.Id("ui.class-tree.no-effect-yet", "Its effect is not in yet.") + "</color></i>" : "<i>" + n.Told + "</i>";
            tipBody.text = Wiki.Mark(said);

            var me = Player.m_localPlayer;
            var mine = ClassTrees.Choices(me, def);
            var why = ClassTrees.Check(me, def, cn, mine);
            switch (why)
            {
                case ClassTrees.Can.Start:
                    tipFoot.text = L.Id("ui.class-tree.start", "The heart of the class: pick its nodes around it. They cost ascendancy points."); break;
                case ClassTrees.Can.Taken:
                    // Giving a node back also gives back the nodes that hang past it, so the
                    // refund is priced for 1 + hangs nodes. With 2 hanging nodes, three are
                    // refunded.
                    int hangs = ClassTrees.GoesWith(def, cn, mine);
                    tipFoot.text =            L.Id("ui.class-tree.taken", "Taken. RMB - give it back")
                        + (hangs > 0 ? " " + string.Format(L.Id("ui.class-tree.taken-cascade", "(the {0} node(s) past it go back with it)."), hangs) : ".")
                        + " " + string.Format(L.Id("ui.class-tree.taken-price", "Refund price: {0}."), ClassTrees.RefundCost(1 + hangs)); break;
                case ClassTrees.Can.NotChosen:
                    tipFoot.text = L.Id("ui.class-tree.altar", "This class is taken at the altar in the Halls of Oaths."); break;
                case ClassTrees.Can.Yes:
                    tipFoot.text = L.Id("ui.class-tree.take", "LMB - take it. Class nodes cost ascendancy points."); break;
                case ClassTrees.Can.NotConnected:
                    tipFoot.text = L.Id("ui.tree.unavailable-not-connected-to-your", "Unavailable: not connected to your allocated nodes."); break;
                case ClassTrees.Can.NoPointsLeft:
                    tipFoot.text = string.Format(L.Id("ui.class-tree.no-points", "All {0} ascendancy points are spent: give a node back first."), ClassTrees.Budget(Player.m_localPlayer, def)); break;
                default:
                    tipFoot.text = Subclasses.Locked(Subclasses.Find(def.Key))
                        ?? L.Id("ui.class-tree.locked", "This class is not open to you yet."); break;
            }
            // The footer is rewritten by FootRich and wiki marking after the switch, so every case
            // above gets the same treatment.
            tipFoot.text = Wiki.Mark(FootRich(tipFoot.text));
            // The phantom note goes in front of the already marked footer, so it is not marked
            // twice.
            if (!cn.Start && IsClassPhantom(def, cn.Local))
                tipFoot.text = "<color=" + TreeStyle.Hex(TreeStyle.PhantomRing) + ">"
                    + L.Id("ui.tree.present-in-the-shown-build", "Present in the shown build.") + "</color>\n\n" + tipFoot.text;

            if (tipRunes   != null) tipRunes.gameObject.SetActive(false);
            if (tipCorrupt != null) tipCorrupt.gameObject.SetActive(false);
            if (dmgPanel   != null) dmgPanel.gameObject.SetActive(false);

            // A sticky tooltip opens already pinned. Layout must come before positioning, because
            // the position depends on the laid out size.
            tipPinned = tipSticky;
            LayoutTooltip();
            PositionTooltip();
            TintTip();
        }
        // ---------------------------------------------------------------- craft tree

        /// <summary>
        /// The visible world grown by one badge on every side, so nodes at the edge are
        /// built before they slide into view.
        /// </summary>
        private Rect CraftViewport()
        {
            Rect r = VisibleWorld(); float m = PaperBadgeD;
            return new Rect(r.x - m, r.y - m, r.width + m * 2f, r.height + m * 2f);
        }

        /// <summary>
        /// Builds the craft nodes that came into view and shows or hides every view. Runs only
        /// when the pan or zoom moved or a cull is pending; building stops after a few
        /// milliseconds and leaves the rest pending for the next call.
        /// </summary>
        private void CullCraft()
        {
            // While the coroutine is still building the view, the views are not all there yet, so
            // culling waits.
            if (content == null || craftBuilding) return;
            // Nothing to do when the pan and zoom match the last pass and no earlier pass left
            // work behind.
            if (!craftCullPending && craftCullPan == content.anchoredPosition && craftCullZoom == zoom) return;
            craftCullPending = false;
            craftCullPan = content.anchoredPosition; craftCullZoom = zoom;
            // Culls against the visible rect padded by one badge, so nodes are built before they
            // reach the edge.
            Rect r = CraftViewport();
            // Real time, not scaled game time, so the 4 ms budget holds while the game is paused
            // or slowed.
            double t0 = Time.realtimeSinceStartupAsDouble;
            foreach (var v in craftViews.Values)
            {
                if (v.Shown && r.Contains(v.Node.Pos) && !v.Initialized)
                {
                    // After 4 ms of building, further unbuilt nodes in view are skipped and the
                    // cull is marked pending; the next call finishes them even if pan and zoom
                    // have not moved.
                    if (Time.realtimeSinceStartupAsDouble - t0 >= 0.004)
                    {
                        craftCullPending = true;
                        // The skipped node still reaches PlaceCraft below, which keeps it hidden
                        // because it is not initialized.
                        continue;
                    }
                    CraftNode(v.Go.transform.parent, v.Node, true);
                    RestyleCraft(v, true);
                }
                // Every view is placed on every pass, so nodes that left the padded rect are
                // switched off, and views hidden by the fog are off whether built or not.
                PlaceCraft(v, v.Shown, r.Contains(v.Node.Pos));
            }
        }
        private void PaintTab(Image tab, bool on)
        {
            if (tab != null) tab.GetComponent<TreeSwitchFeedback>()?.SetChosen(on);
        }
        private void BuildCraftToggle()
        {
            // The craft state starts out reset, so a window built again never reuses views from an
            // earlier build.
            craftMode = false;
            craftRoot = null; craftFog = null; craftHidden.Clear(); craftHiddenUi.Clear();
            craftBadges.Clear(); craftBuilding = false; craftWait = null;
            // Warming the fog here lets CraftFog.Failed be known before the first switch to the
            // craft tree.
            CraftFog.Prewarm();
            var box = UiKit.Go("TreeSwitch", root.transform);
            UiKit.Rect(box, new Vector2(0.5f, 0f), new Vector2(0f, 10f), new Vector2(348f, TabH), new Vector2(0.5f, 0f));
            treeSwitchBox = box.transform as RectTransform;
            customTabs.Clear();
            // Either tab first leaves any custom tab, so at most one of the three kinds of tree is
            // on show.
            craftTabMain = Tab(box.transform, L.Id("ui.crafttree.skill-tree", "Skill tree"), 0f,   () => { LeaveCustom(null); SetCraftMode(false); });
            craftTabCraft = Tab(box.transform, L.Id("ui.crafttree.craft-tree", "Craft tree"), 178f, () => { LeaveCustom(null); SetCraftMode(true);  });
            RefreshCustomTabs();
        }
        private Image Tab(Transform parent, string label, float x, UnityAction click)
        {
            var img = UiKit.Image(parent, "Tab", UiKit.ArtButton("normal"), Color.white, Image.Type.Sliced);
            img.raycastTarget = true;
            UiKit.Rect(img.gameObject, new Vector2(0f, 0.5f), new Vector2(x, 0f), new Vector2(170f, TabH), new Vector2(0f, 0.5f));
            var warmth = UiKit.Image(img.transform, "SelectionWarmth", UiKit.White, Color.clear, Image.Type.Simple);
            // The decorations ignore raycasts, so clicks land on the tab image that owns the
            // Button.
            UiKit.Stretch(warmth.gameObject, 11f, 11f, 7f, 7f); warmth.raycastTarget = false;
            var rule = UiKit.Image(img.transform, "SelectionLine", UiKit.White, RefinedUI.Gold, Image.Type.Simple);
            UiKit.Rect(rule.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, 5f), new Vector2(142f, TreeOverflow));
            rule.raycastTarget = false;
            var focus = UiKit.Image(img.transform, "KeyboardFocus", UiKit.White, RefinedUI.Ink, Image.Type.Simple);
            UiKit.Rect(focus.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -5f), new Vector2(142f, 1f));
            focus.raycastTarget = false;
            var txt = UiKit.Text(img.transform, "Label", label, ZoomSpeed, RefinedUI.Ink, TextAlignmentOptions.Center, true);
            UiKit.Stretch(txt.gameObject, 13f, 13f, 5f, 5f);
            txt.raycastTarget = false;
            txt.enableAutoSizing = true; txt.fontSizeMin = 15f; txt.fontSizeMax = ZoomSpeed;
            txt.textWrappingMode = TextWrappingModes.NoWrap;
            var b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img; b.transition = Selectable.Transition.None;
            img.gameObject.AddComponent<TreeSwitchFeedback>().Bind(b, img, warmth, rule, focus, txt);
            b.onClick.AddListener(() => {
                // Clearing the selection keeps the clicked tab from holding keyboard focus, which
                // would leave its focus line drawn.
                EventSystem.current?.SetSelectedGameObject(null);
                click();
            });
            return img;
        }
        private void PaintTabs()
        {
            PaintTab(craftTabMain, !craftMode && customShown == null);
            PaintTab(craftTabCraft, craftMode && customShown == null);
            foreach (var ct in customTabs) PaintTab(ct.Item1, ct.Item2 == customShown);
        }
        /// <summary>
        /// Polled every frame. The attention marks on the two switches are re-evaluated at
        /// most twice a second.
        /// </summary>
        internal void TickTabCalls()
        {
            HideForCustom();
            if (craftTabMain == null || craftTabCraft == null) return;
            // Throttled on unscaled time, so it still ticks while the game is paused.
            if (Time.unscaledTime < tabCallAt) return;
            tabCallAt = Time.unscaledTime + 0.5f;
            // Each tab gets an attention mark only while the other tree is shown and has work:
            // craft work for the craft tab, spare skill points for the main tab.
            craftTabCraft.GetComponent<TreeSwitchFeedback>()?.SetAttention(!craftMode && CraftHasWork());
            craftTabMain.GetComponent<TreeSwitchFeedback>()?.SetAttention(craftMode && (bound?.AvailablePoints ?? 0) > 0);
        }
        /// <summary>
        /// True when the craft tree has something to do right now: a point to spend, or a
        /// chunk whose area is ready but not yet opened. Chunks of a profession still to come
        /// do not count.
        /// </summary>
        private bool CraftHasWork()
        {
            var p = Craft; if (p == null) return false;
            if (p.Available > 0) return true;
            if (!CraftTree.Loaded) return false;
            foreach (var c in CraftTree.Chunks)
                if (!FutureProfession(c) && !p.IsOpened(c.Id) && p.AreaReady(c.Id)) return true;
            return false;
        }
        private void SetCraftMode(bool on)
        {
            // A repeated or early switch still repaints the tabs, so the tab highlight matches the
            // mode.
            if (on == craftMode || content == null)
            {
                PaintTabs(); return;
            }
            // If the fog failed to build, the craft tree is never entered and the window stays on
            // the main tree.
            if (on && CraftFog.Failed)
            {
                Plugin.Log?.LogWarning("[CraftTree] черновик или разметка тумана не посчитались - остаёмся в основном дереве");
                PaintTabs(); return;
            }
            // Leaving the craft tree closes the fog opened around picks that were queued but never
            // taken, before those picks are cleared below.
            if (craftMode && !on && craftFog != null) CraftClosePending();
            craftMode = on;
            // A click scratched on the other map is not to be fulfilled here.
            pendingAdd.Clear(); pendingChoice.Clear();
            refundSel.Clear(); switchOpt.Clear(); pendingAreas.Clear();
            if (confirmBar != null) confirmBar.SetActive(false);
            ClearConfirmation();

            craftSearchList = null;
            UseIndexOf(on); HideTooltip(); CraftTipHide();

            // A changed source or tree generation reloads everything. A different player only
            // drops the view, which is then built again below.
            if (on && (CraftTree.SourceChanged() || CraftViewStale)) ReloadCraft();
            else if (on && CraftOwnerChanged) DropCraftView();

            if (on)
            {
                // The window remembers where each tree was last seen.
                craftMainPan = content.anchoredPosition; craftMainZoom = zoom;
                // With no view yet, a build is started. If a build is already running, the
                // progress bar is shown at half while it finishes.
                if (craftRoot == null || craftBuilding)
                {
                    if (!craftBuilding) { craftBuilding = true; StartCoroutine(BuildCraftViewAsync()); }
                    else CraftWaitProgress(0.5f);
                }
                else { craftRoot.gameObject.SetActive(true); RefreshCraftStateNow(); }
                if (craftPoints != null) craftPoints.gameObject.SetActive(true);
                HideMainLayers();
                // The pan and zoom saved on the last exit are restored. A saved zoom of 0 means
                // none was saved, and the current zoom is kept.
                zooming = false; content.anchoredPosition = craftSavedPan;
                if (craftSavedZoom > 0f) { zoom = craftSavedZoom; content.localScale = Vector3.one * zoom; }
                // Forces the first cull after entering, even though the pan may equal the last
                // culled one.
                craftCullPending = true;
                RefreshCraftBadges();
            }
            else
            {
                craftSavedPan = content.anchoredPosition; craftSavedZoom = zoom;
                zooming = false;
                if (craftRoot != null) craftRoot.gameObject.SetActive(false);
                if (craftPoints != null) craftPoints.gameObject.SetActive(false);
                if (craftWait != null) craftWait.gameObject.SetActive(false);
                // Only objects recorded as hidden by HideMainLayers or HideUi are shown again, so
                // anything the player had already hidden stays hidden.
                foreach (var go in craftHidden) if (go != null) go.SetActive(true);
                foreach (var go in craftHiddenUi) if (go != null) go.SetActive(true);
                craftHidden.Clear(); craftHiddenUi.Clear();
                content.anchoredPosition = craftMainPan;
                if (craftMainZoom > 0f) { zoom = craftMainZoom; content.localScale = Vector3.one * zoom; }
                // Showing the layers again does not restore the main tree's culling, so it is
                // marked dirty and the level of detail is applied again.
                cullDirty = true; visibleDirty = true; ApplyLod(true);
            }
            if (on) ApplyLod(true);

            PaintTabs();
            Refresh(); CraftHeader();
        }
        private void ReloadCraft()
        {
            CraftFog.DevLog("[CraftTree] источник ремесленного дерева изменился - перечитываю");
            // The geometry key is read before the reset, so the fog is rebuilt only when the
            // geometry changed.
            DropCraftView(); string geo = CraftTree.GeometryKey; CraftTree.Reset(); CraftTree.Load();
            // The fog is rebuilt only when the geometry actually differs.
            if (CraftTree.GeometryKey != geo) { CraftFog.Invalidate(); CraftFog.Prewarm(); }
        }
        /// <summary>
        /// A view still being built is not counted as owned by another player, so a running build
        /// is not dropped.
        /// </summary>
        private bool CraftOwnerChanged =>
            craftRoot != null && !craftBuilding && Player.m_localPlayer != null && !craftOwner.Equals(Player.m_localPlayer.GetPlayerID());
        private void DropCraftView()
        {
            // Every cache that refers to objects under the root is cleared together with it, so
            // nothing points at destroyed objects. craftOwner set to 0 marks that there is no
            // view.
            if (craftRoot != null) Destroy(craftRoot.gameObject);
            if (craftSharedTip) HideTooltip();
            if (craftPoints != null) Destroy(craftPoints.gameObject);
            DropCraftPlaque(); DropCraftTasks();
            craftRoot = null; craftHaloLayer = null; craftTip = null; craftPoints = null; craftFog = null;
            craftSketch = null; craftSketchTip = null; craftEntryLog = false; craftModeLabel = null;
            craftSliders = null; craftDebug = null; craftInfLabel = null; craftDeedsLabel = null; craftTintLabel = null; craftTintArea = craftTintSector = -1f; craftStrokes.Clear(); craftArrows.Clear(); craftArrowsFor = null; craftArrowLayer = null; craftCurveCache.Clear(); craftAreaEntranceCache.Clear(); craftFogVisibility.Clear(); craftViews.Clear(); craftNodeParts.Clear(); craftBadges.Clear();
            craftTaken.Clear(); craftCorridors.Clear(); craftClusterFog.Clear(); craftAdj.Clear(); craftAnchors.Clear(); craftDepth.Clear(); craftChunkIndex.Clear();
            craftBuilding = false;
            chunkEarned.Clear();
            craftOwner = 0L;
        }
        /// <summary>
        /// Hides every current child of the viewport except the craft root and the confirmation
        /// effect, and records what it hid so toggling back restores it.
        /// </summary>
        private void HideMainLayers()
        {
            if (!craftMode || content == null) return;
            // Only direct children of content are hidden. The craft root and the confirmation
            // effect stay visible.
            for (int i = 0; i < content.childCount; i++)
            {
                var go = content.GetChild(i).gameObject;
                if (craftRoot != null && go == craftRoot.gameObject) continue;
                if (confirmationVfx != null && go == confirmationVfx.gameObject) continue;
                // Only children that were active are recorded, so restoring them does not show
                // layers that were already off.
                if (go.activeSelf) { go.SetActive(false); craftHidden.Add(go); }
            }
        }
        /// <summary>
        /// Hides one of the window's own children while the craft tree is up. It is noted in a
        /// list separate from craftHidden, and only if it was showing, so toggling back shows
        /// again exactly what was hidden here.
        /// </summary>
        private void HideUi(Transform t)
        {
            if (t == null || !t.gameObject.activeSelf) return;
            t.gameObject.SetActive(false);
            craftHiddenUi.Add(t.gameObject);
        }
        /// <summary>
        /// Switches a view's GameObject only when that changes.
        /// </summary>
        private static void PlaceCraft(CraftNodeView v, bool seen, bool inView)
        {
            // A view is active only when it is out of the fog, inside the padded viewport and
            // already built; any one failing hides it.
            bool show = seen && inView && v.Initialized;
            if (v.Go.activeSelf != show) v.Go.SetActive(show);
        }
        private static bool IsStart(CraftTree.CNode n) => (int)n.Size == 0 || n.Entry;

        /// <summary>
        /// The medallion drawn at the craft tree's centre, loaded once.
        /// </summary>
        private static Sprite CraftCentreArt => craftCenter ?? (craftCenter =
            UiKit.LoadSprite("PassiveTree.craft-center.png", 100f));
        private void CraftCentre()
        {
            var art = CraftCentreArt;
            if (art == null) return;
            CraftTree.CNode centre = null;
            float faces = 0f; int reach = 0;
            // If several nodes have size 0, the last one found is taken as the centre.
            foreach (var n in CraftTree.Nodes.Values) if ((int)n.Size == 0) centre = n;
            if (centre == null) return;
            foreach (var n in CraftTree.Nodes.Values) if (n.Entry) { faces += (n.Pos - centre.Pos).magnitude; reach++; }
            // With no entry nodes, a spacing of 160 is used. The side is step / 0.4375 / 2, so a
            // step of 160 gives a side of about 182.9 and a medallion about 365.7 across.
            float step = reach > 0 ? faces / reach : 160f;
            // Sized from the mean distance between the centre and the entry nodes.
            float side = step / 0.4375f * 0.5f;
            var host = UiKit.Go("CraftCentre", craftRoot);
            UiKit.Rect(host, new Vector2(0.5f, 0.5f), centre.Pos, new Vector2(2f * side, 2f * side));
            var glow = UiKit.Image(host.transform, "Glow", UiKit.SoftGlow, new Color(1f, 0.78f, 0.42f, 0.22f), Image.Type.Simple);
            // Negative insets let the glow extend 20% of the side past the medallion on every
            // side.
            UiKit.Stretch(glow.gameObject, -0.2f * side, -0.2f * side, -0.2f * side, -0.2f * side);
            glow.raycastTarget = false;
            var img = UiKit.Image(host.transform, "Medallion", art, Color.white, Image.Type.Simple);
            UiKit.Stretch(img.gameObject, 0f, 0f);
            img.preserveAspect = true; img.raycastTarget = false;
        }

        /// <summary>
        /// A node that counts as held without being taken: every start node.
        /// </summary>
        private static bool IsAnchor(CraftTree.CNode n) => IsStart(n);
        /// <summary>
        /// Which chunk a node belongs to, as an index into CraftTree.Chunks, looked up by
        /// chunk id from a cache filled on first use.
        /// </summary>
        private int ChunkOf(CraftTree.CNode n)
        {
            if (string.IsNullOrEmpty(n.Chunk)) return -1;
            // The index is filled once, from the chunk list, the first time it is needed. It is
            // emptied again in DropCraftView.
            if (craftChunkIndex.Count == 0)
                for (int i = 0; i < CraftTree.Chunks.Count; i++) craftChunkIndex[CraftTree.Chunks[i].Id] = i;
            // Returns -1 for a node with no chunk or with an unknown chunk id.
            return craftChunkIndex.TryGetValue(n.Chunk, out int idx) ? idx : -1;
        }
        // ---- the wait while the craft view is built ----

        /// <summary>
        /// The "fog is gathering" line with a filling bar under it, shown while the craft view
        /// is still being built.
        /// </summary>
        private void CraftWaitShow()
        {
            craftWait = UiKit.Text(root.transform, "CraftWait", L.Id("ui.crafttree.fog-gathering", "The fog is gathering…"), 26f, RefinedUI.Gold, TextAlignmentOptions.Center, true);
            UiKit.Rect(craftWait.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(TileSize, 40f));
            craftWait.raycastTarget = false;
            // A filling bar under the line, so the build is seen to move.
            var bar = UiKit.Image(craftWait.transform, "Track", null, new Color(0f, 0f, 0f, 0.55f));
            UiKit.Rect(bar.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, -22f), new Vector2(360f, 6f));
            bar.raycastTarget = false;
            craftWaitFill = UiKit.Image(bar.transform, "Fill", null, RefinedUI.Gold);
            craftWaitFill.raycastTarget = false;
            var fr = craftWaitFill.rectTransform;
            // The fill is anchored to the left edge. Its width follows anchorMax.x, which
            // CraftWaitProgress clamps to 0..1.
            fr.anchorMin = Vector2.zero; fr.anchorMax = new Vector2(0f, 1f);
            fr.offsetMin = fr.offsetMax = Vector2.zero;
            // Created hidden if the craft tree is not showing, so a build run ahead of time stays
            // invisible.
            craftWait.gameObject.SetActive(craftMode);
        }
        private void CraftWaitProgress(float share)
        {
            if (craftWait == null) return;
            // Put last among the siblings so it draws over layers added during the build.
            craftWait.transform.SetAsLastSibling();
            craftWait.gameObject.SetActive(craftMode);
            if (craftWaitFill != null) craftWaitFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(share), 1f);
        }
        private void CraftWaitHide()
        {
            if (craftWait != null) Destroy(craftWait.gameObject);
            craftWait = null; craftWaitFill = null;
        }

        /// <summary>
        /// Starts building the craft view ahead of time, unless it exists, is being built, or
        /// there is no player, no craft progress, or no fog to draw.
        /// </summary>
        internal void PrebuildCraft()
        {
            if (craftRoot != null || craftBuilding || Player.m_localPlayer == null || Craft == null || CraftFog.Failed) return;
            craftBuilding = true; StartCoroutine(BuildCraftViewAsync());
        }
        private bool CraftViewStale => craftRoot != null && craftViewGen != CraftTree.Generation;
        /// <summary>
        /// Whether a node is out of the fog: start nodes and the no-fog switch always, sketched
        /// nodes once the fog is thin at their centre, the rest once their chunk or cluster is open.
        /// </summary>
        private bool CraftSeen(CraftTree.CNode n)
        {
            if (IsStart(n) || CraftProgress.NoFog) return true;
            // Sketched nodes clear the fog sooner for being seen, at a quarter of their size, than
            // for being shown, at half their size plus 20.
            if (Sketched(n)) return craftFog.Depth(n.Pos) < TreeStyle.Size(n.Size) * 0.25f;
            int ci = ChunkOf(n);
            // A node outside any chunk is seen only where the fog depth is below zero.
            if (ci < 0) return craftFog.Depth(n.Pos) < 0f;
            return craftFog.IsOpen(ci) || ClusterOpen(CraftClusters.Of(n.Id));
        }
        private bool CraftShown(CraftTree.CNode n)
        {
            if (IsStart(n) || CraftProgress.NoFog) return true;
            if (!Sketched(n) && ChunkOf(n) is int ci && ci >= 0)
                return craftFog.IsOpen(ci) || ClusterOpen(CraftClusters.Of(n.Id));
            // Shown once the fog over it is thinner than half the node's width, with a margin.
            return craftFog.Depth(n.Pos) < TreeStyle.Size(n.Size) * 0.5f + 20f;
        }
        /// <summary>Held: already taken, or the chunk's anchor.</summary>
        private bool CraftHeld(string id) => craftTaken.Contains(id) || IsAnchor(CraftTree.Nodes[id]);
        /// <summary>Closes the fog opened around every pending pick that was never taken.</summary>
        internal void CraftClosePending()
        {
            foreach (var id in pendingAdd)
                if (!craftTaken.Contains(id) && CraftTree.Nodes.TryGetValue(id, out var n)) CloseAround(n);
        }
        /// <summary>Held once the pending refunds are given back and the pending picks taken.</summary>
        private bool CraftHeldAfterPending(string id)
            => CraftHeld(id) && !refundSel.Contains(id) || pendingAdd.Contains(id);

        /// <summary>Held, or waiting among the pending picks.</summary>
        private bool CraftHeldOrPending(string id) => CraftHeld(id) || pendingAdd.Contains(id);

        // ---------------------------------------------------------------- actions

        private static Node CraftNodeOf(string id)
            => id != null && CraftTree.SearchNodes.TryGetValue(id, out var n) ? n : null;
        private void CraftQueued(CraftTree.CNode n, bool on)
        {
            // A corridor is opened only for sketched nodes in path mode 0, and only once per node,
            // because of the ContainsKey check.
            if (on) { if (CraftPathMode == 0 && Sketched(n) && !craftCorridors.ContainsKey(n.Id)) craftCorridors[n.Id] = OpenAround(n); }
            else CloseAround(n);
            CheckClearings();
        }
        /// <summary>
        /// True when the same effect is already taken elsewhere, queued as a pending pick on
        /// another node, or chosen in a pending switch on another node.
        /// </summary>
        private bool CraftOptionTaken(Node n, int index, string except)
        {
            // With no except given, the node's own id is excluded, so a node never clashes with
            // itself.
            except = except ?? n.Id;
            if (Craft?.UsedElsewhere(n, index, except) ?? false) return true;
            foreach (var kv in pendingChoice)
                if (kv.Key != except && pendingAdd.Contains(kv.Key) && CraftProgress.SameEffect(n, index, CraftNodeOf(kv.Key), kv.Value)) return true;
            foreach (var kv in switchOpt)
                if (kv.Key != except && CraftProgress.SameEffect(n, index, CraftNodeOf(kv.Key), kv.Value)) return true;
            return false;
        }
    }
}
