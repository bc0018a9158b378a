/*
 * Builds the two heavy parts of the tree window as coroutines that spread their work across
 * frames. BuildTreeStaged steps the BuildTree enumerator one slice per frame and abandons it when
 * the build generation moves on or the root is gone. On success it reveals the window and calls
 * PrebuildCraft. BuildCraftViewAsync waits for the fog layout, then creates the map-style view
 * under an inactive root: layers, nodes in timed batches, sector labels and badges. It switches
 * that root on at the end only if craft mode is active. Shared caches are cleared during each
 * craft build, so a rebuild starts from nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace PassiveTree.UI
{
    public partial class TreeWindow
    {
        IEnumerator BuildCraftViewAsync()
        {
            var sw = Stopwatch.StartNew();
            // Captured before any yield, so the closing log line reports whether craft mode was
            // already open when the build began.
            bool bg = craftMode && IsOpen;
            CraftWaitShow();
            // Nothing below can run until the fog layout is ready. On failure the wait display is
            // removed, craftBuilding is cleared and craft mode is turned off, leaving the normal
            // tree.
            while (!CraftFog.Ready)
            {
                if (CraftFog.Failed) { CraftWaitHide(); craftBuilding = false; SetCraftMode(false); yield break; }
                // Fog layout fills the first half of the wait indicator, so a LayoutProgress of
                // 0.6 shows as 0.3.
                CraftWaitProgress(0.5f * CraftFog.LayoutProgress);
                yield return null;
            }
            // Records which CraftTree generation this view was built from.
            craftViewGen = CraftTree.Generation;
            CraftWaitProgress(0.5f);

            var croot = UiKit.Go("CraftTree", content);
            // The root stays inactive for the whole build, so half-built layers are never drawn.
            // It is switched on near the end only when craftMode is set.
            croot.SetActive(false);
            craftRoot = croot.GetComponent<RectTransform>();
            craftRoot.anchorMin = craftRoot.anchorMax = new Vector2(0.5f, 0.5f);
            craftRoot.pivot = new Vector2(0.5f, 0.5f);
            craftRoot.anchoredPosition = Vector2.zero;
            craftRoot.sizeDelta = Vector2.zero;
            croot.AddComponent<CraftKeeper>().Window = this;

            // Seconds of real time allowed between yields in the node loop, about 4 ms per frame.
            double budget = 0.004;
            // pack radius covers every node, not just entries
            float pack = 0f;
            // Largest node distance from the origin. For example, nodes at (300,400) and (-100,0)
            // give 500, and that value is passed to every layer built below.
            foreach (var cn in CraftTree.Nodes.Values) pack = Mathf.Max(pack, cn.Pos.magnitude);
            craftHaloLayer = UiKit.Go("CraftHalos", craftRoot).transform;
            BuildCraftLinkParts(pack);
            CraftCentre();
            var nodes = UiKit.Go("Nodes", craftRoot).transform;
            craftFog = CraftFog.Create(craftRoot);
            // One frame break between creating the fog and filling its layers.
            yield return null;

            var dashes = Layer<CraftDashes>("FogSeams", pack);
            dashes.Segments = craftFog.Dashes;
            craftFog.DashGraphic = dashes;
            dashes.SetVerticesDirty();
            craftFog.EdgeRunes = Layer<CraftRunes>("EdgeRunes", pack);
            var seamRunes = Layer<CraftRunes>("SeamRunes", pack);
            craftFog.EdgeRunes.Tint = new Color(HelpScale, 0.9f, 1f, 0.95f);
            seamRunes.Tint = new Color(AttrScale, 0.82f, 1f, 0.55f);
            craftFog.SeamRunes = seamRunes;
            craftFog.SeamGraphic = Layer<CraftSeams>("SeamLines", pack);
            craftSketch = Layer<CraftSketch>("PathSketch", pack);
            craftFog.Sketch = craftSketch;
            // The empty key holds the main sketch. Each sector with a non-empty Id gets its own
            // sketch layer, and sectors whose Id is null or empty are skipped.
            craftSketchParts.Clear();
            craftSketchParts[""] = craftSketch;
            foreach (var zm in CraftTree.Sectors)
                if (!string.IsNullOrEmpty(zm.Id)) craftSketchParts[zm.Id] = Layer<CraftSketch>("PathSketch_" + zm.Id, pack);
            craftChunkSig.Clear();
            craftFog.SketchStrokes = Layer<CraftSketch>("PathStrokes", pack);
            craftStrokes.Clear();
            craftPlannedGlow = Layer<CraftPlannedGlow>("PlannedAreas", pack);
            // With NoFog the fog, seams, runes and planned-area glow are still created, so their
            // fields are set, but they are hidden.
            if (CraftProgress.NoFog)
            {
                foreach (Component part in new Component[] { craftFog, dashes, craftFog.EdgeRunes, seamRunes, craftFog.SeamGraphic, craftPlannedGlow })
                    if (part != null) part.gameObject.SetActive(false);
            }
            var craftBadges = UiKit.Go("Badges", craftRoot).transform;
            if (CraftProgress.NoFog) craftBadges.gameObject.SetActive(false);
            if (CraftProgress.NoFog)
            {
                foreach (var sk in craftSketchParts.Values) if (sk != null) sk.gameObject.SetActive(false);
                if (craftFog.SketchStrokes != null) craftFog.SketchStrokes.gameObject.SetActive(false);
            }
            // The badges get their own Canvas without override sorting, plus a GraphicRaycaster.
            // This lets them take pointer events while drawing in the parent's order.
            craftBadges.gameObject.AddComponent<Canvas>().overrideSorting = false;
            craftBadges.gameObject.AddComponent<GraphicRaycaster>();
            var sectorLabels = UiKit.Go("SectorLabels", craftRoot).transform;
            craftArrowLayer = UiKit.Go("StartArrows", craftRoot).transform;
            // Entries from a previous build are emptied here, so a rebuild does not mix stale
            // curves, entrances, visibility or adjacency with new ones.
            craftCurveCache.Clear(); craftAreaEntranceCache.Clear(); craftFogVisibility.Clear(); craftAdj.Clear();
            // craftAdj is undirected: a link A-B adds B to A's list and A to B's list. A link
            // listed twice appears twice in both lists.
            foreach (var link in CraftTree.Links)
            {
                if (!craftAdj.TryGetValue(link.Key, out var from)) craftAdj[link.Key] = from = new List<string>();
                if (!craftAdj.TryGetValue(link.Value, out var to)) craftAdj[link.Value] = to = new List<string>();
                from.Add(link.Value);
                to.Add(link.Key);
            }
            craftViews.Clear();
            double lastYield = Time.realtimeSinceStartupAsDouble;
            int i = 0;
            int capMs = UnityEngine.Mathf.Max(1, CraftTree.Nodes.Count);
            foreach (var cn in CraftTree.Nodes.Values)
            {
                CraftNode(CraftNodePart(nodes, cn), cn, !craftMode);
                i++;
                // born dormant, so SetActive(false) when its chunk closes is a no-op
                craftViews[cn.Id].Go.SetActive(false);
                // The clock is read only at every 64th node, since i & 63 is zero at 64, 128 and
                // so on. A frame is yielded when more than the budget has passed since the last
                // yield.
                if ((i & 63) == 0 && Time.realtimeSinceStartupAsDouble - lastYield > budget)
                {
                    yield return null;
                    lastYield = Time.realtimeSinceStartupAsDouble;
                }
            }

            craftCorridors.Clear(); craftClusterFog.Clear(); craftTaken.Clear(); craftAnchors.Clear();
            // Each entry node gets a fog corridor of radius 120 that starts and ends at its own
            // position.
            foreach (var cn in CraftTree.Nodes.Values) if (cn.Entry) craftFog.AddCorridor(cn.Pos, cn.Pos, 120f, true);
            // Assigned after the entry corridors are added, so those additions happen before the
            // handler is set.
            craftFog.Changed = CraftFogChanged;
            foreach (var zm in CraftTree.Sectors)
            {
                // A sector's label is placed from its first entry node, otherwise from the node
                // with id Id + "_in". A sector with neither gets no label.
                CraftTree.CNode en = null;
                foreach (var c in CraftTree.Nodes.Values) if (c.Entry && c.Sector == zm.Id) { en = c; break; }
                if (en == null) CraftTree.Nodes.TryGetValue(zm.Id + "_in", out en);
                if (en == null) continue;
                // Labels sit 124 units beyond the entry, pointing outward from the origin, and an
                // entry within 1 unit of the origin uses straight up. For example, an entry at
                // (0,200) puts the label at (0,324).
                Vector2 sdir = en.Pos.sqrMagnitude > 1f ? en.Pos.normalized : Vector2.up;
                string lname = L.Id("craft.sector." + zm.Id + ".name", zm.Name);
                Vector2 sat = en.Pos + sdir * 124f;
                // shadow + tint behind the name
                var lb = UiKit.Image(sectorLabels, "SectorGlow_" + zm.Id, UiKit.SoftGlow,
                    new Color(0f, 0f, 0f, 0.55f));
                UiKit.Rect(lb.gameObject, new Vector2(0.5f, 0.5f), sat, new Vector2(340f, 90f));
                lb.raycastTarget = false;
                // Dark copy of the name offset by (2,-3), so it shows as a drop shadow behind the
                // name drawn next.
                var ls = UiKit.Text(sectorLabels, "SectorShadow_" + zm.Id, lname, TabH, new Color(0, 0, 0, ArrowMinScale),
                    TextAlignmentOptions.Center, true);
                UiKit.Rect(ls.gameObject, new Vector2(0.5f, 0.5f), sat + new Vector2(2, -3), new Vector2(460, HeadH));
                ls.characterSpacing = 2f; ls.raycastTarget = false;
                var ln = UiKit.Text(sectorLabels, "Sector_" + zm.Id, lname, TabH,
                    new Color(0.96f, 0.84f, 0.58f, 1f), TextAlignmentOptions.Center, true);
                UiKit.Rect(ln.gameObject, new Vector2(0.5f, 0.5f), sat, new Vector2(460, HeadH));
                ln.characterSpacing = 2f; ln.raycastTarget = false;
            }

            yield return null;
            // Badge ci gets the fog's badge position for index ci, so Chunks and the fog's badge
            // slots must share one order.
            for (int ci = 0; ci < CraftTree.Chunks.Count; ci++) CraftBadge(craftBadges, CraftTree.Chunks[ci], craftFog.BadgeAt(ci));
            BuildCraftTip();
            BuildCraftPoints();
            // Earned chunks are opened and taken nodes restored before RefreshCraftState, so the
            // first state refresh sees both.
            OpenEarnedChunks(true);
            RestoreCraftTaken();
            RefreshCraftState();
            craftBuilding = false;
            // Remembers which player the view was built for; this is 0 when there is no local
            // player.
            craftOwner = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            CheckClearings();
            CraftWaitHide();
            // A view built in the background stays hidden unless craft mode is on at this point.
            croot.SetActive(craftMode);
            if (craftPoints != null) craftPoints.gameObject.SetActive(craftMode);
            BuildCraftPlaque();
            RefreshCraftBadges();
            if (CraftFog.Dev) StartCoroutine(CraftLayerProbe());
            Plugin.Log?.LogInfo($"[Craft] view built in {sw.Elapsed.TotalSeconds:0.0} s wall clock, nodes {CraftTree.Nodes.Count}, " +
                (bg ? "in view (tab opened earlier)" : "in background"));
        }

        /// <summary>
        /// Runs BuildTree by hand so each step can be timed, failures caught and stale builds
        /// dropped. gen is the generation this run belongs to, and it must still equal buildGen for
        /// the result to be used.
        /// </summary>
        IEnumerator BuildTreeStaged(int gen)
        {
            IEnumerator build = BuildTree();
            Stopwatch work = Stopwatch.StartNew();
            var slice = new Stopwatch();
            double maxMs = 0;
            int frames = 0;
            while (true)
            {
                slice.Restart();
                bool more;
                // An exception ends this attempt: the failure count and time are recorded and the
                // build is abandoned. The log counts the attempt against 3.
                try { more = build.MoveNext(); }
                catch (Exception e)
                {
                    buildFails++; lastFail = Time.realtimeSinceStartup;
                    Plugin.Log?.LogError($"Tree build failed (attempt {buildFails} of 3): {e}");
                    Abandon(gen);
                    yield break;
                }
                // maxMs adds up every slice, so the logged work figure is the total time spent
                // inside BuildTree, not wall time.
                maxMs += slice.Elapsed.TotalMilliseconds;
                if (!more) break;
                buildPulse = Time.unscaledTime;
                frames++;
                // Whatever BuildTree yields is passed on to Unity, so a null waits one frame and
                // other yield instructions keep their meaning.
                yield return build.Current;
                buildClock.Restart();
                // Checked after every frame: a newer build or a destroyed root ends this one.
                if (gen != buildGen || root == null) { Abandon(gen); yield break; }
            }
            // Rechecked once the enumerator has finished, before any window state is changed.
            if (gen != buildGen) { Abandon(gen); yield break; }

            buildFails = 0;
            Building = false;
            // loaded hidden behind the veil, never switched on until a build has gone through
            if (!shown && root != null && !root.activeSelf)
            {
                // canvas off while activating
                if (canvas != null) canvas.enabled = false;
                var grc = GetComponent<GraphicRaycaster>();
                if (grc != null) grc.enabled = false;
                root.SetActive(true);
            }
            PauseInside();
            Plugin.Log?.LogInfo($"[Tree] built in {work.Elapsed.TotalSeconds:0.0} s wall clock, " +
                               $"work {maxMs / 1000.0:0.00} s, frames {frames}, nodes {Tree.Nodes.Count}, " +
                               $"window {(IsOpen ? "open" : "closed")}");

            // Refresh runs only when bound is set, and the first such refresh also fits the tree
            // to the screen once.
            if (bound != null)
            {
                Refresh();
                if (firstOpen) { FitToScreen(); firstOpen = false; }
            }
            if (loading != null) loading.gameObject.SetActive(false);
            if (loadTrack != null) loadTrack.gameObject.SetActive(false);
            Veil(false);
            // PrebuildCraft is called only after the main tree has built and the veil has lifted.
            PrebuildCraft();
        }

        /// <summary>
        /// The window's code asks for tree state through these members: holdings, choices, point
        /// costs, commits, refunds and the text for node rows. OptionRow gives one row's callback,
        /// name and RowPick for a chosen index.
        /// </summary>
        internal interface ITreeModel
        {
            bool IsHeld(string id);
            int ChoiceOf(string id);
            bool IsAnchor(string id);
            int Available { get; }
            int ExtraPendingCost { get; }
            bool CanQueue(Node n);
            void DropOrphanPending();
            bool OptionTaken(Node n, int index, string except);
            List<string> Hanging(ICollection<string> removing);
            bool Commit(List<string> bought);
            IEnumerable<string> Refundable { get; }
            int RefundCost(ICollection<string> ids);
            void Celebrate(List<string> bought);
            void Queued(string id, bool on);
            void Changed();
            bool Choose(string id, int index);
            bool CycleChoice(string id);
            int SwitchCost(Node n);
            bool TakeNow(string id);
            bool CanDropNow(string id);
            bool DropNow(string id);
            string TitleOf(Node n);
            string KindLine(Node n, string kind);
            string ShelfOf(Node n);
            string FootNote(Node n);
            int ChosenFor(Node n);
            (string key, string val, RowPick pick) OptionRow(Node n, int index, int chosen);
            string AllTakenNote(Node n, int chosen);
        }
        internal enum RowPick { Free, Here, Elsewhere, Broken, Disabled }

    }
}
